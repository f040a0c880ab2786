using System.Linq;
using SeneaLUI.Inv;
using SeneaLUI.Patches;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

// MultiCraft's craft amount and the multi-select key, beside SeneaL UI's inventory screen.
public class CompatibilityTests
{
    [Fact]
    public void SeneaL_UIs_craft_amount_outlasts_MultiCrafts_reset_while_Keep_is_on()
    {
        World.Start();
        InventoryGui gui = Inventory.Open();
        InventoryGuiPatches.Craft._amount = 4;
        Engine.Step();
        Assert.Equal(4, gui.m_multiCraftAmount);
        InventoryGuiPatches.Craft._amount = 7;
        Engine.Step();
        Assert.Equal(7, gui.m_multiCraftAmount);
        World.Setting<bool>("Compatibility", "Keep SeneaL UI Craft Amount").Value = false;
        Engine.Step();
        Assert.Equal(1, gui.m_multiCraftAmount);
        Inventory.Close(gui);
    }

    [Fact]
    public void The_multi_select_key_selects_a_slot_and_drags_over_more_and_Ctrl_click_no_longer_does()
    {
        World.Start();
        InventoryGui gui = Inventory.Open();
        global::Inventory bag = World.Player.GetInventory();
        ItemDrop.ItemData[] items = Enumerable.Range(0, 3).Select(_ => new ItemDrop.ItemData { m_stack = 1 }).ToArray();
        foreach (ItemDrop.ItemData item in items)
        {
            bag.AddItem(item);
        }
        SeneaLUI.Plugin.ShiftSelect.Value = false;

        // Over no slot the key does nothing.
        Page.Keys(KeyCode.Mouse2);
        Assert.False(SeneaLUI.Plugin.ShiftSelect.Value);

        // The first press over a slot turns on SeneaL UI's Select several items; held, it covers the slots it passes.
        Inventory.Hover(gui, 0);
        Input.Press(KeyCode.Mouse2);
        Engine.Step();
        Assert.True(SeneaLUI.Plugin.ShiftSelect.Value);
        Assert.Contains("Turned on SeneaL UI's \"Select several items\" setting for the Multi-Select Key.", World.Log);
        Assert.Equal(new[] { items[0] }, Selection.Items.Select(entry => entry.Item));
        Inventory.Hover(gui, 2);
        Engine.Step();
        Assert.Equal(items, Selection.Items.Select(entry => entry.Item));
        Input.Release(KeyCode.Mouse2);
        Engine.Run(0.3f);
        Assert.False(Selection._painting);

        // Ctrl with a left click over a slot no longer selects.
        Selection.Clear();
        Inventory.Hover(gui, 1);
        Input.Press(KeyCode.LeftControl);
        Page.Keys(KeyCode.Mouse0);
        Input.Release(KeyCode.LeftControl);
        Engine.Step();
        Assert.Empty(Selection.Items);

        Selection.Clear();
        SeneaLUI.Plugin.ShiftSelect.Value = false;
        Inventory.Close(gui);
    }

    /// <summary>The game's inventory screen with the player's inventory, as SeneaL UI dresses it.</summary>
    private static class Inventory
    {
        public static InventoryGui Open()
        {
            World.Join();
            InventoryGui gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            gui.Show(null);
            // The pointer starts away from the slots.
            GridSkin.HoverCell = null;
            GridSkin.HoverInv = null;
            Engine.Step();
            Engine.Step();
            return gui;
        }

        /// <summary>The pointer enters the slot x of the top row, or leaves the slots for -1.</summary>
        public static void Hover(InventoryGui gui, int x)
        {
            if (GridSkin.HoverCell != null)
            {
                GridSkin.HoverCell.El.GetComponent<UIInputHandler>().m_onPointerExit(null);
            }
            if (x >= 0)
            {
                gui.m_playerGrid.m_elements.First(e => e.Position.x == x && e.Position.y == 0).GetComponent<UIInputHandler>().m_onPointerEnter(null);
            }
        }

        public static void Close(InventoryGui gui)
        {
            Hover(gui, -1);
            Object.Destroy(gui.gameObject);
            World.Leave();
        }
    }
}
