// Stand-in for the mod SeneaL UI (BepInEx GUID seneaL.valheim.ui): its plugin, which asks the server for its policy on each new connection.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin(Guid, "SeneaL UI", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "seneaL.valheim.ui";

        /// <summary>Whether SeneaL UI's interface is up.</summary>
        public static bool Active;

        /// <summary>The running plugin.</summary>
        public static Plugin Instance;

        public static ConfigEntry<bool> ShiftSelect { get; private set; }
        public static ConfigEntry<bool> SortHotbar { get; private set; }
        public static ConfigEntry<bool> OreDetect { get; private set; }
        public static ConfigEntry<int> OreThreshold { get; private set; }
        public static ConfigEntry<string> OreTargets { get; private set; }
        public static ConfigEntry<bool> MapPortals { get; private set; }
        public static ConfigEntry<bool> MapShips { get; private set; }
        public static ConfigEntry<bool> MapCarts { get; private set; }
        public static ConfigEntry<string> CraftPins { get; private set; }
        public static ConfigEntry<bool> SrXpBar { get; private set; }
        public static ConfigEntry<bool> ChatStyle { get; private set; }
        public static ConfigEntry<bool> Smelters { get; private set; }
        public static ConfigEntry<KeyboardShortcut> LockSlot { get; private set; }

        private void Awake()
        {
            Instance = this;
            ConfigFile cfg = Config;
            ShiftSelect = cfg.Bind("Inventory", "ShiftSelect", false, "Select several items: a press and drag over slots selects their items.");
            SortHotbar = cfg.Bind("Inventory", "SortHotbar", false, "Sorting takes the hotbar row along with the rest.");
            OreDetect = cfg.Bind("Map", "OreDetect", true, "Pin the ore deposits and dungeons you come near.");
            OreThreshold = cfg.Bind("Map", "OreThreshold", 10, new ConfigDescription("A checked ore pin is forgotten once its deposit has this share (%) left.", new AcceptableValueRange<int>(0, 100)));
            OreTargets = cfg.Bind("Map", "OreTargets", "copper; tin; iron; silver; blackmetal; dungeon", "What Ore Detect looks for.");
            MapPortals = cfg.Bind("Map", "MapPortals", true, "Live marks of portals, with their link lines.");
            MapShips = cfg.Bind("Map", "MapShips", true, "Live marks of ships.");
            MapCarts = cfg.Bind("Map", "MapCarts", true, "Live marks of carts.");
            CraftPins = cfg.Bind("Crafting", "CraftPins", "", "The pinned recipes of the crafting window.");
            SrXpBar = cfg.Bind("HUD", "SrXpBar", true, "Show the skill experience bar.");
            ChatStyle = cfg.Bind("HUD", "ChatStyle", true, "Draw the chat in SeneaL UI's style.");
            Smelters = cfg.Bind("Automation", "Smelters", true, "Fill smelters, kilns and furnaces from nearby chests.");
            LockSlot = cfg.Bind("Keys", "LockSlot", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt), "Held with a left click on a slot to lock or unlock it.");
            Core.Prefs.Init(cfg);
            Hud.ModsView.Ensure();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Active = true;
        }

        private void Update()
        {
            Net.Policy.Tick();
            Net.PolicyNotice.Tick();
            Patches.InventoryGuiPatches.Tick();
            Patches.MapPatches.Tick();
        }

        private void OnDestroy()
        {
            Active = false;
        }

        /// <summary>Whether a shortcut was pressed this frame; one of a single key does not fire while Alt is held.</summary>
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!shortcut.Modifiers.Any() && (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true))) return false;
            return ZInput.GetKeyDown(shortcut.MainKey, true) && shortcut.Modifiers.All(key => ZInput.GetKey(key, true));
        }

        private static readonly Dictionary<KeyCode, string> Names = new Dictionary<KeyCode, string>
        {
            [KeyCode.LeftControl] = "Ctrl", [KeyCode.RightControl] = "Right Ctrl",
            [KeyCode.LeftShift] = "Shift", [KeyCode.RightShift] = "Right Shift",
            [KeyCode.LeftAlt] = "Alt", [KeyCode.RightAlt] = "Right Alt",
            [KeyCode.Mouse0] = "Left Mouse", [KeyCode.Mouse1] = "Right Mouse", [KeyCode.Mouse2] = "Middle Mouse",
            [KeyCode.Return] = "Enter", [KeyCode.KeypadEnter] = "Keypad Enter", [KeyCode.Escape] = "Esc",
            [KeyCode.Backspace] = "Backspace", [KeyCode.Space] = "Space",
        };

        /// <summary>A shortcut as SeneaL UI writes it: its modifiers, then its key, joined with " + ".</summary>
        public static string KeyName(KeyboardShortcut shortcut) =>
            string.Join(" + ", shortcut.Modifiers.Append(shortcut.MainKey).Select(Name));

        private static string Name(KeyCode key)
        {
            if (Names.TryGetValue(key, out string name)) return name;
            string text = key.ToString();
            if (text.StartsWith("Alpha") && text.Length == 6) return text.Substring(5);
            if (text.StartsWith("Keypad") && text.Length == 7) return "Keypad " + text.Substring(6);
            return text;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class ConnectPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer())
                {
                    Net.Policy.Ask(peer.m_rpc);
                }
            }
        }
    }
}

// Namespaces that some of the project's files name in a using directive but take nothing from.
namespace SeneaL.UI
{
    internal static class Unused
    {
    }
}

namespace SeneaL.UI.Input
{
    internal static class Unused
    {
    }
}
