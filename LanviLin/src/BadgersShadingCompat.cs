/*
 * Optional compatibility for the shading mod whose plugin GUID is BadgersShadingGuid. Resolve does
 * nothing unless that plugin is loaded and has an Update method; only then does it bind a config
 * entry and add a Harmony prefix. The prefix returns false, which makes Harmony skip that Update,
 * while the entry is on and a chest key is down, so the chest keys do not also open its menu.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace LanviLin
{
    internal static class BadgersShadingCompat
    {
        internal const string BadgersShadingGuid = "Badgers.ShadingOverhaul";
        private static ConfigEntry<bool> _enabled;

        public static void Resolve(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(BadgersShadingGuid, out info) || info.Instance == null)
            {
                return;
            }
            MethodInfo update = AccessTools.Method(info.Instance.GetType(), "Update");
            if (update == null)
            {
                log.LogWarning("Badgers Shading Overhaul has an unknown shape; Chest Keys Skip Badgers Shading Menu is off.");
                return;
            }
            // Bound only here, so the entry exists only when the patch is applied and BeforeUpdate
            // never sees a null entry.
            _enabled = cfg.Bind("Compatibility", "Chest Keys Skip Badgers Shading Menu", true,
                "With Badgers Shading Overhaul, Next Chest Key and Previous Chest Key with a chest open do not also open its shading menu when it uses the same key.");
            harmony.Patch(update, prefix: new HarmonyMethod(AccessTools.Method(typeof(BadgersShadingCompat), "BeforeUpdate")));
        }

        private static bool BeforeUpdate()
        {
            // Returning true lets the patched Update run normally.
            return !_enabled.Value || !CycleChests.ChestKeyDown;
        }
    }
}
