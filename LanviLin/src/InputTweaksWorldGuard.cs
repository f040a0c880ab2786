using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// Input Tweaks looks for a chest, armor stand or item stand under the cursor to put a dragged item into. While the
    /// cursor is over one of SeneaL UI's inventory windows, that lookup finds nothing, so an item released over a window
    /// never goes to a container behind it. Stays off when Input Tweaks or SeneaL UI has an unknown shape.
    internal static class InputTweaksWorldGuard
    {
        private static readonly string[] Panels = new[] { "View", "Chest", "Backpack", "Craft", "Tabs", "Hints" };
        private static FieldInfo[] _views;
        private static MethodInfo _over;
        private static ConfigEntry<bool> _enabled;

        public static void Resolve(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            MethodInfo original = AccessTools.Method(TypeLookup.Find("InputTweaks.InputTweaks+InventoryGuiPatch"),
                "RaycastComponentForWorldInteraction");
            Type patches = TypeLookup.Find("SeneaLUI.Patches.InventoryGuiPatches");
            _over = patches == null ? null : AccessTools.Method(patches, "Over", new[] { typeof(RectTransform), typeof(Vector2) });
            _views = patches == null ? Array.Empty<FieldInfo>() : Panels.Select(name => AccessTools.Field(patches, name))
                .Where(field => field != null).ToArray();
            if (original == null || _over == null || _views.Length == 0)
            {
                log.LogWarning("Input Tweaks or SeneaL UI has an unknown shape; Input Tweaks ignores world behind panels is off.");
                return;
            }
            _enabled = cfg.Bind("Compatibility", "Input Tweaks Ignores World Behind Panels", defaultValue: true,
                "Input Tweaks puts a dragged item into the chest, armor stand or item stand under the cursor only when "
                + "the cursor is not over one of SeneaL UI's inventory windows, so releasing an item over a window never "
                + "sends it to a chest behind it.");
            harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(typeof(InputTweaksWorldGuard),
                nameof(RaycastPrefix))));
        }

        private static bool RaycastPrefix(ref Component __result)
        {
            if (!_enabled.Value || !OverSeneaLPanel()) return true;
            __result = null;
            return false;
        }

        private static bool OverSeneaLPanel()
        {
            Vector2 point = ZInput.pointerPosition;
            foreach (FieldInfo field in _views)
            {
                object view = field.GetValue(null);
                RectTransform panel = view == null ? null
                    : AccessTools.Property(view.GetType(), "Panel")?.GetValue(view) as RectTransform;
                if (panel != null && (bool)_over.Invoke(null, new object[] { panel, point })) return true;
            }
            return false;
        }
    }
}
