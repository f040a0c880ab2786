/*
 * Links the death preview to a skills plugin's checkpoint floor, if that plugin is loaded. Resolve
 * runs once: it finds the plugin's floor method by name and float signature, wraps it in a
 * delegate, and binds the setting. DeathReport's preview then calls After for each skill. After
 * raises the game's predicted level up to that floor whenever the floor is higher.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LanviLin;

// DadsSkills keeps a skill from dropping below a checkpoint on death; its patch exposes that
// floor, which the death preview needs to show the true cost.
internal static class DadsSkillsCompat
{
    internal const string DadsSkillsGuid = "com.dadisbored.dadsskills";
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Stays null when the plugin is missing or its method doesn't match. After then returns the
    /// game's value unchanged.
    /// </summary>
    private static Func<float, float> _floor;

    public static void Resolve(ConfigFile cfg, ManualLogSource log)
    {
        if (!Chainloader.PluginInfos.ContainsKey(DadsSkillsGuid))
        {
            return;
        }
        MethodInfo floor = AccessTools.Method(TypeLookup.Find("DadsSkills.SkillDeathCheckpointPatch"), "GetProtectedFloor", new[] { typeof(float) });
        // The return type is checked here because the lookup fixes only the parameters. A delegate
        // of the wrong type could not be created.
        if (floor == null || floor.ReturnType != typeof(float))
        {
            log.LogWarning("DadsSkills has an unknown shape; Death Preview Counts DadsSkills is off.");
            return;
        }
        _floor = (Func<float, float>)Delegate.CreateDelegate(typeof(Func<float, float>), floor);
        // This is bound only after the delegate exists, so After's _floor test also keeps it from
        // reading _enabled while null.
        _enabled = cfg.Bind("Compatibility", "Death Preview Counts DadsSkills", true,
            "With DadsSkills, the death preview on the Esc menu shows each skill stopping at the checkpoint DadsSkills keeps, instead of the game's full loss.");
    }

    /// <summary>
    /// Example: level 40, game result 38, floor 39 gives 39; with a floor of 30 it gives 38. The
    /// floor can only shrink a loss, never add one.
    /// </summary>
    public static float After(float level, float vanillaAfter) =>
        _floor != null && _enabled.Value ? Math.Max(vanillaAfter, _floor(level)) : vanillaAfter;
}
