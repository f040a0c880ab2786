using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Small pieces are gone the moment the hammer hits them: wear reaches zero in
/// WearNTear.Remove and Piece.DropResources hands back what is left.
/// Remember what was last removed and let a key put it back, paying its
/// materials: a little more feeling for a tool that is violent by design.
/// </summary>
internal static class UndoRemove
{
    private const string Section = "Building";
    private const int Kept = 20;

    private static ConfigEntry<bool> _on = null!;
    private static ConfigEntry<KeyboardShortcut> _key = null!;
    private static readonly List<(string prefab, Vector3 position, Quaternion rotation)> Removed = new();
    private static bool _removing;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind(Section, "Undo Remove", true,
            "Undo Remove Key puts back the last pieces you removed with the hammer, one per press, paying their materials again.");
        _key = cfg.Bind(Section, "Undo Remove Key", new KeyboardShortcut(KeyCode.Backspace),
            "Puts back the last piece you removed with the hammer, while Undo Remove is on and a building tool is in hand.");
    }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        if (!_on.Value || player == null || !player.InPlaceMode()) return;
        if (Removed.Count == 0 || InventoryFeatures.Typing() || !KeyInput.Down(_key.Value)) return;
        if (!ServerRules.Allows("UndoRemove")) return;

        var (prefabName, position, rotation) = Removed[Removed.Count - 1];
        var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefabName);
        var piece = prefab == null ? null : prefab.GetComponent<Piece>();
        if (piece == null) { Removed.RemoveAt(Removed.Count - 1); return; }
        var name = Localization.instance.Localize(piece.m_name);

        if (Vector3.Distance(player.transform.position, position) > player.m_maxPlaceDistance + 12f)
        {
            player.Message(MessageHud.MessageType.Center, Lang.F("UndoRemove.WalkBackToTheTo", "Walk back to the {0} to put it back", name));
            return; // keep it, walk closer and press again
        }

        if (!PrivateArea.CheckAccess(position, 0f, true, false)) return; // the area's guard explains it
        if (!player.m_noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
        {
            player.Message(MessageHud.MessageType.Center, Lang.F("UndoRemove.YouLackWhatTheNeeds", "You lack what the {0} needs", name));
            return; // keep it, gather and press again
        }

        Removed.RemoveAt(Removed.Count - 1);
        player.PlacePiece(piece, position, rotation, true, false);
        if (!player.m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            player.ConsumeResources(piece.m_resources, 0, -1, 1);

        player.Message(MessageHud.MessageType.TopLeft, Lang.F("UndoRemove.PutBackThe", "Put back the {0}", name));
        if (DebugLog.On) DebugLog.Write("undo", $"put back {prefabName} at {position}");
    }

    private static void Remember(Piece? piece)
    {
        if (!_removing || piece == null || _on == null || !_on.Value) return;
        _removing = false;

        Removed.Add((Utils.GetPrefabName(piece.gameObject), piece.transform.position, piece.transform.rotation));
        if (Removed.Count > Kept) Removed.RemoveAt(0);
    }

    // Player.RemovePiece runs only when the local player removes its own
    // piece, so the pieces the hammer takes from a crowd's arrive untouched.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class RemovePatch
    {
        private static void Prefix(Player __instance) => _removing = ReferenceEquals(__instance, Player.m_localPlayer);
        private static void Finalizer() => _removing = false;
    }

    // The hammer: wear reaching zero is the last chance to keep the prefab.
    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class WearPatch
    {
        private static void Prefix(WearNTear __instance) => Remember(__instance.GetComponent<Piece>());
    }

    // The piece handing back its materials, for removals that skip the wear.
    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class DropPatch
    {
        private static void Prefix(Piece __instance) => Remember(__instance);
    }
}
