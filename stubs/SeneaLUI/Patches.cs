// Stand-in for SeneaL UI's game hooks (InventoryGuiPatches, the slot lock click, MapPatches): each frame they follow the game's inventory screen and map and keep SeneaL UI's windows beside them.
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using SeneaLUI.Map;
using UnityEngine;

namespace SeneaLUI.Patches
{
    /// <summary>SeneaL UI's windows of the inventory screen, made once the game's inventory screen is there.</summary>
    public static class InventoryGuiPatches
    {
        public static InventoryGui _gui;
        public static InventoryView View;
        public static ChestView Chest;
        public static PanelView Backpack;
        public static CraftView Craft;
        public static PanelView Tabs;
        public static PanelView Hints;
        public static SkillsView Skills;
        public static SplitView Split;
        public static SettingsView Settings;

        /// <summary>Whether a screen point lies over the panel while it is shown.</summary>
        public static bool Over(RectTransform panel, Vector2 point) =>
            panel != null && panel.gameObject.activeInHierarchy && Ui.Contains(panel, point);

        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                _gui = null;
                View = null;
                Chest = null;
                Backpack = Tabs = Hints = null;
                Craft = null;
                Skills = null;
                Split = null;
                Settings = null;
                Slots.Current = null;
                return;
            }
            if (gui != _gui)
            {
                _gui = gui;
                Transform host = gui.transform;
                View = new InventoryView(host);
                Chest = new ChestView(host);
                Backpack = new PanelView(host, "SeneaLUI_Backpack", 320f, 240f);
                Craft = new CraftView(host);
                Tabs = new PanelView(host, "SeneaLUI_Tabs", 640f, 40f);
                Hints = new PanelView(host, "SeneaLUI_Hints", 640f, 30f);
                Skills = new SkillsView(host);
                Split = new SplitView();
                Settings = new SettingsView(host);
            }
            bool open = InventoryGui.IsVisible();
            Slots.Current = open ? gui.m_currentContainer : null;
            View.Show(open);
            Chest.Show(open && gui.m_currentContainer != null);
            Craft._applied = open;
            if (open)
            {
                GridSkin.Of(gui.m_playerGrid);
                GridSkin.Of(gui.m_containerGrid);
                Skills.Fill(Player.m_localPlayer);
                Craft.TickDetail();
            }
            Split.Tick();
            Selection.Tick();
        }
    }

    /// <summary>SeneaL UI's slot lock: a left click on a cell with its LockSlot key held locks or unlocks the cell, and the game does not take the click.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    internal static class LockClickPatch
    {
        private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            KeyboardShortcut key = Plugin.LockSlot == null ? KeyboardShortcut.Empty : Plugin.LockSlot.Value;
            if (key.MainKey == KeyCode.None || !ZInput.GetKey(key.MainKey, true) || !key.Modifiers.All(k => ZInput.GetKey(k, true))) return true;
            Inventory inv = __instance.GetInventory();
            Vector2i pos = __instance.GetButtonPos(clickHandler.gameObject);
            bool lockable = Slots.IsPlayer(inv) ? Slots.Ready(inv) && !Slots.IsReserved(inv, pos.y) : Slots.IsContainer(inv) && !Mods.Muc.Remote(Slots.Current);
            if (lockable) Slots.ToggleLock(inv, pos.x, pos.y);
            return false;
        }
    }

    /// <summary>SeneaL UI's map over the game's, made once the game's map is there.</summary>
    public static class MapPatches
    {
        public static MapView View;

        public static void Tick()
        {
            Minimap mm = Minimap.instance;
            if (mm == null)
            {
                View = null;
                return;
            }
            if (View == null || View.Mm != mm)
            {
                View = new MapView(mm);
                MapPins.Uis.Clear();
                MapPins.Load(Player.m_localPlayer);
            }
            MapPins.Sync(mm);
        }
    }
}
