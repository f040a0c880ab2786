using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI.Hud;
using UnityEngine;

namespace LanviLin
{
    /// Input Tweaks keeps lists of the inventory buttons it made for the player's and the container's grids. When a grid's
    /// cell count changes, the matching list is emptied so Input Tweaks builds it again for the new cells, and after each
    /// inventory update entries whose input handler is gone are dropped. Both run only while SeneaL UI's own Input Tweaks
    /// support is not on. HandlesSplitWheel tells when Input Tweaks already turns the mouse wheel into split amount steps.
    internal static class InputTweaksCompat
    {
        public const string InputTweaksGuid = "com.riintouge.inputtweaks";
        private const string Section = "Compatibility";

        private static readonly System.Collections.Generic.Dictionary<int, int> Counts = new System.Collections.Generic.Dictionary<int, int>(4);
        private static ConfigEntry<bool> _cells;
        private static ConfigEntry<bool> _wheel;
        private static FieldInfo _players;
        private static FieldInfo _containers;
        private static FieldInfo _handler;
        private static FieldInfo _mouseContext;
        private static PropertyInfo _enabledValue;
        private static object _enabledEntry;
        private static FieldInfo _seneaLOwnSupport;
        private static FieldInfo _splitPanel;

        public static bool Resolve(ConfigFile cfg, ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.ContainsKey(InputTweaksGuid)) return false;
            Type patch = TypeLookup.Find("InputTweaks.InputTweaks+InventoryGuiPatch");
            Type button = TypeLookup.Find("InputTweaks.InventoryButton");
            Type plugin = TypeLookup.Find("InputTweaks.InputTweaks");
            _players = patch == null ? null : AccessTools.Field(patch, "PlayerButtons");
            _containers = patch == null ? null : AccessTools.Field(patch, "ContainerButtons");
            _mouseContext = patch == null ? null : AccessTools.Field(patch, "MouseContext");
            _handler = button == null ? null : AccessTools.Field(button, "inputHandler");
            _enabledEntry = plugin == null ? null : AccessTools.Field(plugin, "IsEnabled")?.GetValue(null);
            _enabledValue = _enabledEntry == null ? null : AccessTools.Property(_enabledEntry.GetType(), "Value");
            if (_players == null || _containers == null || _handler == null || _mouseContext == null || _enabledValue == null)
            {
                log.LogWarning("Input Tweaks has an unknown shape; the Input Tweaks compatibility fixes are off.");
                return false;
            }

            Type ownSupport = TypeLookup.Find("SeneaLUI.Mods.InputTweaks");
            _seneaLOwnSupport = ownSupport == null ? null : AccessTools.Field(ownSupport, "On");
            _splitPanel = AccessTools.Field(typeof(SplitDialog), "m_panel");
            _cells = cfg.Bind(Section, "Input Tweaks Cell List Fix", defaultValue: true,
                "Keep Input Tweaks' list of inventory cells in step with SeneaL UI's inventory grid, as SeneaL UI's own "
                + "Input Tweaks support does for the Input Tweaks version it recognizes.");
            _wheel = cfg.Bind(Section, "Leave Split Wheel To Input Tweaks", defaultValue: true,
                "While the cursor is where Input Tweaks turns the mouse wheel into split amount steps, Split with Mouse "
                + "Wheel does nothing, so one wheel step changes the amount once.");
            return true;
        }

        /// True while Input Tweaks is on, has no mouse context, holds buttons in its lists, no mouse button is down and
        /// the cursor is over the open split dialog's panel.
        public static bool HandlesSplitWheel()
        {
            if (_wheel == null || !_wheel.Value || !(bool)_enabledValue.GetValue(_enabledEntry, null)) return false;
            if (_mouseContext.GetValue(null) != null) return false;
            if (ListCount(_players) == 0 && ListCount(_containers) == 0) return false;
            if (ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1)) return false;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_splitDialog == null || !gui.m_splitDialog.gameObject.activeInHierarchy) return false;
            RectTransform panel = _splitPanel == null ? null : _splitPanel.GetValue(gui.m_splitDialog) as RectTransform;
            return panel != null && RectTransformUtility.RectangleContainsScreenPoint(panel, ZInput.pointerPosition);
        }

        /// After Input Tweaks' own inventory update, drops list entries whose input handler is gone.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class GuiUpdatePatch
        {
            [HarmonyAfter(InputTweaksGuid)]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                if (!Active()) return;
                Clean(_players);
                Clean(_containers);
            }
        }

        /// When the player's or the container's grid changes its cell count, empties the matching Input Tweaks list.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class GridUpdatePatch
        {
            private static void Postfix(InventoryGrid __instance)
            {
                if (!Active()) return;
                int cells = __instance.m_elements == null ? 0 : __instance.m_elements.Count;
                int grid = __instance.GetInstanceID();
                if (Counts.TryGetValue(grid, out int last) && last == cells) return;
                Counts[grid] = cells;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return;
                FieldInfo list = (object)__instance == (object)gui.m_playerGrid ? _players
                    : (object)__instance == (object)gui.m_containerGrid ? _containers : null;
                if (list != null && list.GetValue(null) is IList entries) entries.Clear();
            }
        }

        private static bool Active()
            => _cells != null && _cells.Value && (_seneaLOwnSupport == null || !(bool)_seneaLOwnSupport.GetValue(null));

        private static int ListCount(FieldInfo field)
            => field.GetValue(null) is IList entries ? entries.Count : 0;

        private static void Clean(FieldInfo field)
        {
            if (!(field.GetValue(null) is IList entries)) return;
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                object button = entries[i];
                if ((button == null ? null : _handler.GetValue(button) as UnityEngine.Object) == null) entries.RemoveAt(i);
            }
        }
    }
}
