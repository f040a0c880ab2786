/*
 * Adds a Harmony prefix to a first-person camera plugin's per-frame camera update, but only if
 * that plugin is loaded. Resolve runs once at startup. It looks up the plugin's Update method by
 * its exact parameter list, and only if found does it bind the setting and attach the prefix.
 * BeforeUpdate then runs ahead of each call.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// DadsFPP lets the camera fly free while its free-fly flag is set, so the build camera only needs
// to set that flag while it is active.
internal static class DadsFppCompat
{
    internal const string DadsFppGuid = "com.dadisbored.dadsfpp";
    private static ConfigEntry<bool> _enabled;

    public static void Resolve(ConfigFile cfg, Harmony harmony, ManualLogSource log)
    {
        // If the plugin is absent, nothing is bound or patched, so the setting never appears.
        if (!Chainloader.PluginInfos.ContainsKey(DadsFppGuid))
        {
            return;
        }
        // The lookup must match all four parameter types. If the method's shape differs, update is
        // null and the feature turns off with a warning.
        MethodInfo update = AccessTools.Method(TypeLookup.Find("DadsFPP.FirstPersonCamera"), "Update",
            new[] { typeof(GameCamera), typeof(Camera), typeof(Player), typeof(bool) });
        if (update == null)
        {
            log.LogWarning("DadsFPP has an unknown shape; Build Camera In First Person is off.");
            return;
        }
        // This is bound before the patch is attached, so BeforeUpdate never runs while _enabled is
        // still null.
        _enabled = cfg.Bind("Compatibility", "Build Camera In First Person", true,
            "With DadsFPP in first person, Build Camera Key still lets the camera fly free around your build, and first person comes back when the build camera ends.");
        harmony.Patch(update, prefix: new HarmonyMethod(AccessTools.Method(typeof(DadsFppCompat), nameof(BeforeUpdate))));
    }

    /// <summary>
    /// Harmony binds the parameter by its name, so freeFly must keep the patched method's parameter
    /// name, and ref carries the change into it. The flag is only ever set, never cleared, so the
    /// plugin's own value passes through otherwise.
    /// </summary>
    private static void BeforeUpdate(ref bool freeFly)
    {
        if (_enabled.Value && BuildCamera.Active)
        {
            freeFly = true;
        }
    }
}
