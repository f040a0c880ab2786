/*
 * Links this plugin to two other BepInEx plugins through reflection, and holds two small data
 * types. MultiCraftCompat checks the chainloader for the multi-craft plugin and a bridge plugin,
 * binds its switch and resolves the craft view fields. Its two Harmony prefixes on
 * InventoryGui.UpdateRecipe share _seneaLAmount: the first saves the craft amount and the last
 * writes it back. MultiSelectKey resolves the selection and grid members once, in static
 * initialisers. Its Tick turns a press of the configured key over a hovered slot into a
 * Selection.PressAt call. OtherChoices maps config entries to a value and a text handler, and
 * PartyMember holds one peer's data.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // SeneaL UI 1.1.8's CraftView keeps the amount of a recipe in its own stepper. MultiCraft resets
    // InventoryGui.m_multiCraftAmount to 1 on every recipe update, which is what the craft button
    // reads, so it crafts one item. This puts the amount back after MultiCraft has done that.
    internal static class MultiCraftCompat
    {
        /// <summary>
        /// Matched against Chainloader.PluginInfos keys in Resolve; a loaded bridge plugin makes
        /// Resolve return false.
        /// </summary>
        public const string MultiCraftGuid = "maximods.valheim.multicraft";
        public const string BridgeGuid = "alkeari.valheim.multicraftforsenealui";

        /// <summary>
        /// _craftView is a static field read with a null target; _applied is an instance field read
        /// on that field's value.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static FieldInfo _craftView;
        private static FieldInfo _applied;

        // the amount set before the recipe update, saved ahead of MultiCraft's reset
        private static int _seneaLAmount;

        /// <summary>
        /// Returns true only when the multi-craft plugin is loaded, the bridge is not, and
        /// CraftView with its _applied and _stepOn fields and the static Craft field all resolve.
        /// _stepOn is only checked for, never kept. The switch is bound before the bridge check, so
        /// it exists even when the bridge makes this stand down.
        /// </summary>
        public static bool Resolve(ConfigFile cfg, ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.ContainsKey(MultiCraftGuid))
                return false;

            _on = cfg.Bind(
                "Compatibility",
                "Keep SeneaL UI Craft Amount",
                true,
                "With MultiCraft installed, SeneaL UI's crafting window crafts the amount its own " +
                "stepper shows (SeneaL UI 1.1.8 and later), rather than the single item MultiCraft " +
                "resets it to.");

            if (Chainloader.PluginInfos.ContainsKey(BridgeGuid))
            {
                log.LogInfo(
                    "MultiCraft for SeneaL UI is installed and keeps SeneaL UI's craft amount " +
                    "itself; Keep SeneaL UI Craft Amount stands down.");
                return false;
            }

            Type craftView = TypeLookup.Find("SeneaLUI.Inv.CraftView");
            _craftView = AccessTools.Field(
                TypeLookup.Find("SeneaLUI.Patches.InventoryGuiPatches"), "Craft");
            _applied = craftView == null ? null : AccessTools.Field(craftView, "_applied");
            if (craftView == null || AccessTools.Field(craftView, "_stepOn") == null ||
                _craftView == null || _applied == null)
            {
                return false;
            }

            return true;
        }

        // whether SeneaL UI's own crafting window is the one in use
        private static bool SeneaLCraftingActive()
        {
            // A null view counts as the window not being in use.
            object view = _craftView.GetValue(null);
            if (view == null) return false;
            // Anything but a boxed true counts as inactive.
            return _applied.GetValue(view) is bool applied && applied;
        }

        // Runs first to record what the player last asked for.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class SavePatch
        {
            /// <summary>
            /// Priority.First runs this before other plugins' prefixes, so it saves the amount from
            /// before any reset in this call.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(InventoryGui __instance)
            {
                _seneaLAmount = __instance.m_multiCraftAmount;
            }
        }

        // Runs last, after MultiCraft has reset m_multiCraftAmount to 1, and restores the saved value.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class RestorePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(InventoryGui __instance)
            {
                // Needs all three checks, or the amount another prefix set stays. Example: the
                // stepper showed 5 and a reset set 1, so this writes 5 back before UpdateRecipe's
                // body runs.
                if (_on.Value && ServerRules.Allows("MultiCraftAmount") && SeneaLCraftingActive())
                    __instance.m_multiCraftAmount = _seneaLAmount;
            }
        }
    }

    // Drives SeneaL UI's multi-select from its own key: TestCtrl is forced off so Ctrl + click no
    // longer selects, and a press over a slot goes through Selection.PressAt.
    internal static class MultiSelectKey
    {
        /// <summary>
        /// Each lookup gives null when its type or member is missing, and null types never reach
        /// AccessTools. ShiftSelect stays out of Available because TurnOnSelectSeveral copes with
        /// it being null.
        /// </summary>
        private static readonly Type SelectionType = TypeLookup.Find("SeneaLUI.Inv.Selection");
        private static readonly Type GridSkinType = TypeLookup.Find("SeneaLUI.Inv.GridSkin");
        private static readonly Type CellType = GridSkinType == null ? null : AccessTools.Inner(GridSkinType, "Cellv");

        private static readonly FieldInfo TestCtrl = Field(SelectionType, "TestCtrl");
        private static readonly FieldInfo TestHeld = Field(SelectionType, "TestHeld");
        private static readonly FieldInfo Painting = Field(SelectionType, "_painting");
        private static readonly FieldInfo HoverCell = Field(GridSkinType, "HoverCell");
        private static readonly FieldInfo HoverInv = Field(GridSkinType, "HoverInv");
        private static readonly FieldInfo CellX = Field(CellType, "X");
        private static readonly FieldInfo CellY = Field(CellType, "Y");
        private static readonly MethodInfo PressAt = SelectionType == null ? null : AccessTools.Method(
            SelectionType, "PressAt", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(Vector2i) });
        private static readonly PropertyInfo ShiftSelect = AccessTools.Property(
            TypeLookup.Find("SeneaLUI.Plugin"), "ShiftSelect");

        private static ConfigEntry<KeyboardShortcut> _key;
        private static ManualLogSource _log;
        /// <summary>
        /// True from a key press until _painting goes false; meanwhile this class, not Ctrl, feeds
        /// TestHeld.
        /// </summary>
        private static bool _driving;

        /// <summary>
        /// Tick uses these members without null checks, so it needs every one resolved.
        /// </summary>
        public static bool Available => TestCtrl != null && TestHeld != null && Painting != null
            && HoverCell != null && HoverInv != null && CellX != null && CellY != null && PressAt != null;

        public static void Bind(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _key = cfg.Bind("Hotkeys", "Multi-Select Key", new KeyboardShortcut(KeyCode.Mouse2),
                "Pressed over an inventory or chest slot to select or unselect it with SeneaL UI's " +
                "multi-select; held while moving the cursor to select every slot it passes over. Ctrl " +
                "+ left click no longer selects, so Ctrl stays the game's click modifier. Uses SeneaL " +
                "UI's own \"Select several items\" setting ([Inventory] ShiftSelect, off in a new " +
                "SeneaL UI install), which the setting \"Multi-Select Key turns on Select several " +
                "items\" switches on at the first press.");
            _turnOn = cfg.Bind("Hotkeys", "Multi-Select Key Turns On Select Several Items", true,
                "The first press of the Multi-Select Key over a slot turns on SeneaL UI's own " +
                "\"Select several items\" setting when it is off, so the key works without finding " +
                "that setting first.");
        }

        public static void Tick()
        {
            // Nothing runs until Bind has stored the key.
            if (_key == null) return;

            // Cleared on every call, so Ctrl + click never starts a selection.
            TestCtrl.SetValue(null, false);
            if (_driving)
            {
                // While painting continues, TestHeld follows the key, so dragging selects each
                // slot passed over. Once painting stops, TestHeld returns to null and driving ends
                // before a new press is looked for.
                if ((bool)Painting.GetValue(null))
                {
                    TestHeld.SetValue(null, KeyInput.Held(_key.Value));
                    return;
                }
                TestHeld.SetValue(null, null);
                _driving = false;
            }

            // Only a fresh press counts, and only while the inventory is open and the server rules
            // allow MultiSelect.
            if (!InventoryGui.IsVisible() || !ServerRules.Allows("MultiSelect") ||
                !KeyInput.Down(_key.Value)) return;

            object cell = HoverCell.GetValue(null);
            // A hovered cell and an Inventory are both needed; hovering anything else is ignored.
            if (cell == null || !(HoverInv.GetValue(null) is Inventory inv)) return;

            TurnOnSelectSeveral();
            var pos = new Vector2i((int)CellX.GetValue(cell), (int)CellY.GetValue(cell));
            // X and Y are boxed ints read by reflection; the slot's item is passed along with its
            // position.
            PressAt.Invoke(null, new object[] { inv, inv.GetItemAt(pos.x, pos.y), pos });

            // Hands later calls to the painting branch above.
            TestHeld.SetValue(null, true);
            _driving = true;
        }

        // The key does nothing of SeneaL UI's multi-select unless that switch is on; switching it
        // on here makes the first press of the key take effect.
        private static void TurnOnSelectSeveral()
        {
            // Returns early when the switch is off, when ShiftSelect is missing or not a
            // ConfigEntry<bool>, or when the setting is already on. So it sets and logs only when
            // the setting is off.
            if (!_turnOn.Value || !(ShiftSelect?.GetValue(null) is ConfigEntry<bool> shift) ||
                shift.Value) return;
            shift.Value = true;
            _log.LogInfo("Turned on SeneaL UI's \"Select several items\" setting for the Multi-Select Key.");
        }

        private static ConfigEntry<bool> _turnOn;

        /// <summary>
        /// Null for a null type, so the static initialisers chain lookups without throwing.
        /// </summary>
        private static FieldInfo Field(Type type, string name) =>
            type == null ? null : AccessTools.Field(type, name);
    }

    // Config entries with a value and a handler for text typed for them.
    internal static class OtherChoices
    {
        private static readonly System.Collections.Generic.Dictionary
            <ConfigEntryBase, (string Value, Action<string> Typed)> Entries
            = new System.Collections.Generic.Dictionary<ConfigEntryBase, (string Value, Action<string> Typed)>();

        public static void Add(ConfigEntryBase entry, string value, Action<string> typed)
        {
            // Assigns through the indexer, so adding an entry twice replaces its pair instead of
            // throwing.
            Entries[entry] = (value, typed);
        }

        public static bool Has(ConfigEntryBase entry) => Entries.ContainsKey(entry);

        public static bool Is(ConfigEntryBase entry, object value)
        {
            // False for an entry never added, and the comparison goes by object.Equals, so a boxed
            // int 3 does not equal the string "3".
            return Entries.TryGetValue(entry, out var choice) && Equals(value, choice.Value);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an entry never added; Has tells whether it was.
        /// </summary>
        public static void Typed(ConfigEntryBase entry, string text) => Entries[entry].Typed(text);
    }

    /// <summary>
    /// One peer's record: Level starts at -1, SeenStamina at 50 and Name empty rather than null,
    /// until set.
    /// </summary>
    internal sealed class PartyMember
    {
        public long Peer;
        public string Name = "";
        public ZNet.CrossNetworkUserInfo User;
        public int Level = -1;
        public float MaxStamina;

        public float SeenStamina = 50f;

        public bool HasMod;
    }
}
