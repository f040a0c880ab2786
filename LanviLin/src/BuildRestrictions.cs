#nullable enable
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// A softening of the game's own placement rules.
///
/// Accurate drops only the rule keeping station extensions apart while the local player is
/// placing; every other piece is exactly as in vanilla.
/// </summary>
internal static class BuildRestrictions
{
    private const string Section = "Building";
    internal const string Vanilla = "Vanilla";
    internal const string Accurate = "Accurate";

    private static ConfigEntry<string> _mode = null!;
    private static Player? _placing;

    public static void Bind(ConfigFile cfg)
    {
        _mode = cfg.Bind(Section, "Build Restrictions", Accurate, new ConfigDescription(
            "Vanilla = every placement rule of the game. Accurate = station extensions (Chopping "
            + "Block, Tanning Rack, Anvils and the like) may stand as close together as their own "
            + "shapes allow, instead of 2 m apart; every other rule stays.",
            new AcceptableValueList<string>(Vanilla, Accurate)));
    }

    /// <summary>The level in force, lowered where the server does not allow it.</summary>
    internal static string Mode()
    {
        var choice = _mode?.Value ?? Vanilla;
        if (choice == Accurate && !ServerRules.Allows("AccuratePlacement"))
        {
            choice = Vanilla;
        }
        return choice;
    }

    /// <summary>The spacing rule between station extensions, lifted only while
    /// <see cref="Player.UpdatePlacementGhost"/> of the local player is running.</summary>
    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange))]
    internal static class SpacingPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (_placing != null && Mode() != Vanilla)
            {
                __result = false;
            }
        }
    }

    /// <summary>Marks the local player's placement ghost update, for the spacing rule above.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class GhostPatch
    {
        private static void Prefix(Player __instance)
        {
            _placing = __instance == Player.m_localPlayer ? __instance : null;
        }

        private static void Postfix(Player __instance)
        {
            _placing = null;
        }
    }
}
