/*
 * Checks chest features in a stubbed world built through the shared World, Kit and Engine helpers:
 * stepping between open chests with Page Down and Page Up, naming chests and ships with the L key,
 * the /find chat command with its glow, and counting chest contents toward crafting. Each test
 * starts the world and joins before it builds objects. Keys, settings and waits are fed in order,
 * and results are read back from World.Messages, World.Log, GUI fields or hover text.
 */
using System;
using System.Linq;
using SeneaLUI.Map;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LanviLin.Tests;

public class ChestTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it afterwards, so Kit.Clean runs
    /// after every test, even a failed one.
    /// </summary>
    public void Dispose() => Kit.Clean();

    private static Player Me => World.Player;

    [Fact]
    public void Next_and_previous_open_the_chests_within_reach_nearest_first()
    {
        World.Start();
        World.Join();
        InventoryGui gui = Kit.Gui(open: false);
        Container a = Kit.Chest("Chest A", new Vector3(1f, 0f, 0f));
        Kit.Chest("Chest B", new Vector3(0f, 0f, 2f));
        Container c = Kit.Chest("Chest C", new Vector3(-3f, 0f, 0f));
        // This chest is owned by another player id, so it stays out of the cycle even though it
        // sits at 1.5 m.
        Kit.Chest("Private", new Vector3(0f, 0f, 1.5f)).m_ownerID = 99L;
        Container busy = Kit.Chest("Busy", new Vector3(2.5f, 0f, 0f));
        // This chest is owned elsewhere and flagged in use, so it is skipped as well.
        busy.m_nview.GetZDO().SetOwner(99L);
        busy.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        // At 8 m this chest lies beyond the 4 m reach reported in the next test.
        Kit.Chest("Far", new Vector3(8f, 0f, 0f));
        a.Interact(Me, false, false);
        foreach (KeyCode key in new[] { KeyCode.PageDown, KeyCode.PageDown, KeyCode.PageDown, KeyCode.PageUp })
        {
            Kit.Keys(key);
        }
        // Sorted by distance, the reachable chests are A at 1 m, B at 2 m and C at 3 m. Starting
        // from A, Page Down gives B, then C, then wraps back to A, and Page Up steps back to C.
        // Each step is announced as the chest name and its place in the count.
        Assert.Equal(new[] { "Chest B, 2 of 3", "Chest C, 3 of 3", "Chest A, 1 of 3", "Chest C, 3 of 3" }, World.Messages);
        Assert.Same(c, gui.m_currentContainer);
    }

    [Fact]
    public void Chests_beyond_reach_open_only_with_the_cheat_and_a_lone_chest_says_so()
    {
        World.Start();
        World.Join();
        InventoryGui gui = Kit.Gui(open: false);
        Container a = Kit.Chest("Chest A", new Vector3(1f, 0f, 0f));
        Container far = Kit.Chest("Far", new Vector3(8f, 0f, 0f));
        a.Interact(Me, false, false);
        // Besides A there is only the chest at 8 m, so this Page Down leaves A open and reports
        // that no other chest is in reach.
        Kit.Keys(KeyCode.PageDown);
        World.Setting<bool>("Cheats: Inventory", "Cycle Chests Beyond Reach (Cheat)").Value = true;
        Kit.Keys(KeyCode.PageDown);
        World.Wait(1f);
        // With the cheat on, Page Down reaches Far at 8 m, and the auto-close distance is expected
        // to be 11, beyond that chest's distance.
        Assert.Same(far, gui.m_currentContainer);
        Assert.Equal(11f, gui.m_autoCloseDistance);
        Assert.Equal(new[] { "No other chest within 4 m", "Far, 2 of 2" }, World.Messages);

        World.Setting<bool>("Cheats: Inventory", "Cycle Chests Beyond Reach (Cheat)").Value = false;
        Engine.Step();
        Engine.Step();
        // Turning the cheat off restores the 4 m auto-close distance, and two frames later the far
        // chest, now out of range, has been closed.
        Assert.Equal(4f, gui.m_autoCloseDistance);
        Assert.Null(gui.m_currentContainer);
    }

    [Fact]
    public void The_name_key_names_the_hovered_chest_for_its_hover_and_window_title()
    {
        World.Start();
        World.Join();
        TextInput input = Kit.Add<TextInput>("TextInput");
        InventoryGui gui = Kit.Gui(open: false);
        Container chest = Kit.Chest("Wood chest", new Vector3(1f, 0f, 0f));
        Container other = Kit.Chest("Private", new Vector3(0f, 0f, 1f));
        other.m_ownerID = 99L;
        Me.m_hovering = other.gameObject;
        Kit.Keys(KeyCode.L);
        // Hovering the other player's chest and pressing L opens no text input.
        Assert.False(TextInput.IsVisible());

        Me.m_hovering = chest.gameObject;
        Kit.Keys(KeyCode.L);
        Assert.Equal("Chest name", input.m_topic);
        input.Submit("  Ore box ");
        // The padded name comes back trimmed, and the hover text shows it in bold above the
        // chest's own name.
        Assert.StartsWith("<b>Ore box</b>\nWood chest", chest.GetHoverText());
        chest.Interact(Me, false, false);
        Assert.Equal("Ore box", gui.m_currentContainer.GetInventory().m_name);

        gui.Hide();
        Kit.Keys(KeyCode.L);
        // Pressing L on a chest that already has a name fills the input with that name.
        Assert.Equal("Ore box", input.m_text);
        input.Submit("");
        // Submitting an empty name removes it, so the hover text and the window title fall back to
        // the chest's own name.
        Assert.StartsWith("Wood chest", chest.GetHoverText());
        chest.Interact(Me, false, false);
        Assert.Equal("Wood chest", chest.GetInventory().m_name);
    }

    [Fact]
    public void The_name_key_names_a_ship_for_its_hover_storage_and_map_pin_and_a_cart_in_use_refuses()
    {
        World.Start();
        World.Join();
        TextInput input = Kit.Add<TextInput>("TextInput");
        Kit.Add<Minimap>("Minimap");
        Kit.Gui(open: false);
        GameObject ship = Kit.Obj("Karve", new Vector3(3f, 0f, 0f));
        ship.AddComponent<ZNetView>();
        ZDO zdo = ship.AddComponent<Ship>().m_nview.GetZDO();
        ShipControlls rudder = Kit.Obj("rudder", ship.transform.position, ship.transform).AddComponent<ShipControlls>();
        // The rudder and the storage are children of the ship, and naming through the rudder has
        // to reach both of them and the map pin.
        Container storage = Kit.Obj("storage", ship.transform.position, ship.transform).AddComponent<Container>();
        storage.m_name = "Karve storage";
        // The pin is registered in LiveMarks under the ship's ZDO id, which is how the rename can
        // reach it.
        Minimap.PinData pin = LiveMarks.Add(zdo.m_uid, zdo, LiveMarks.PinShip, "Karve", ship.transform.position).Pin;
        try
        {
            Me.m_hovering = rudder.gameObject;
            Kit.Keys(KeyCode.L);
            input.Submit("Sea Wolf");
            Engine.Step();
            Assert.Equal("<b>Sea Wolf</b>\n$piece_ship_rudder", rudder.GetHoverText());
            Assert.StartsWith("<b>Sea Wolf</b>\nKarve storage", storage.GetHoverText());
            storage.Interact(Me, false, false);
            Assert.Equal("Sea Wolf", storage.GetInventory().m_name);
            // The name reaches both the pin's data and the label shown on the map.
            Assert.Equal(("Sea Wolf", "Sea Wolf"), (pin.m_name, pin.m_NamePinData.PinNameText.text));

            Kit.Keys(KeyCode.L);
            input.Submit("");
            Engine.Step();
            // Clearing the name puts the pin back to Karve and leaves the rudder's plain hover
            // text.
            Assert.Equal(("Karve", "$piece_ship_rudder"), (pin.m_name, rudder.GetHoverText()));

            GameObject cart = Kit.Obj("Cart", new Vector3(-2f, 0f, 0f));
            cart.AddComponent<ZNetView>().GetZDO().SetOwner(99L);
            cart.AddComponent<Vagon>().m_attachedTo = Kit.Add<Character>("Puller");
            Me.m_hovering = cart;
            Kit.Keys(KeyCode.L);
            // A cart owned by another id and attached to a character counts as in use: L opens no
            // input and shows the in-use message instead.
            Assert.False(TextInput.IsVisible());
            Assert.Equal(new[] { "$msg_inuse" }, World.Messages);
        }
        finally
        {
            // LiveMarks.Tracks is reached through the class, so the entry is removed in finally to
            // keep it out of later tests even when an assertion fails.
            LiveMarks.Tracks.Remove(zdo.m_uid);
        }
    }

    private static string[] Typed(Chat chat, string line)
    {
        // The buffer length is noted first so that only the lines this command adds are returned.
        int from = chat.m_chatBuffer.Count;
        chat.m_input.text = line;
        chat.InputText();
        // Chat Extras puts the time before each line.
        return chat.m_chatBuffer.Skip(from).Select(text => System.Text.RegularExpressions.Regex.Replace(text, "^<color=#\\w+>\\[.*?\\]</color> ", "")).ToArray();
    }

    [Fact]
    public void Find_lists_the_reachable_chests_holding_a_match_nearest_first_and_they_glow_a_while()
    {
        World.Start();
        World.Join();
        Chat chat = Kit.Add<Chat>("Chat");
        MaterialMan glow = Kit.Add<MaterialMan>("MaterialMan");
        Engine.Step();
        Container near = Kit.Chest("Wood chest", new Vector3(3f, 0f, 0f), Kit.Item("Iron scrap", stack: 20), Kit.Item("Wood", stack: 5));
        Container far = Kit.Chest("Iron chest", new Vector3(0f, 0f, 12f), Kit.Item("Iron", stack: 5));
        Container locked = Kit.Chest("Private", new Vector3(0f, 0f, 2f), Kit.Item("Iron", stack: 9));
        locked.m_ownerID = 99L;
        Kit.Chest("Beyond", new Vector3(50f, 0f, 0f), Kit.Item("Iron", stack: 1));
        // Seen from the origin, the Wood chest is at 3 m, Private at 2 m but owned by another id,
        // the Iron chest at 12 m, and Beyond at 50 m, past the 40 m range. Matching is by part of
        // the item name, so Iron scrap counts too: 20 + 5 gives 25 across two chests, listed
        // nearest first.
        Assert.Equal(new[] { "2 chests within 40 m hold \"iron\", 25 in all:", "  Wood chest 3 m: Iron scrap 20", "  Iron chest 12 m: Iron 5" },
            Typed(chat, "/find iron"));
        Engine.Step();
        // After one frame, only the two listed chests are registered with MaterialMan, and this is
        // how the glow is checked.
        Assert.Equal(new[] { near.gameObject, far.gameObject }, glow.m_values.Keys);
        World.Wait(15.5f);
        // After 15.5 s, the glow has been removed from both chests.
        Assert.Empty(glow.m_values);

        Assert.Equal(new[] { "No chest within 40 m holds \"gold\"." }, Typed(chat, "/find gold"));
        Assert.Equal(new[] { "Use /find and part of an item's name, for example /find iron" }, Typed(chat, "/find"));
        // Shrinking the range to 5 m drops the 12 m chest, leaving one chest and a total of 20.
        World.Setting<float>("Find In Chests", "Find Range").Value = 5f;
        Assert.Equal(new[] { "1 chest within 5 m holds \"iron\", 20 in all:", "  Wood chest 3 m: Iron scrap 20" }, Typed(chat, "/find iron"));
    }

    [Fact]
    public void SmartCraftStorage_chests_count_for_crafting_while_unlocked_until_the_server_runs_SeneaL_UI()
    {
        World.Start();
        World.Join();
        ItemDrop wood = Kit.Prefab("Wood", Kit.Item("Wood"));
        Kit.Db(wood);
        Recipe recipe = Kit.Recipe(Kit.Prefab("Club", Kit.Item("Axe", ItemType.OneHandedWeapon)), (wood, 30, 1));
        Kit.Give(Kit.Item("Wood", stack: 4), 0, 1);
        Kit.Chest("Near", new Vector3(10f, 0f, 0f), Kit.Item("Wood", stack: 7));
        // The player carries 4 wood, Near holds 7 at 10 m and Far holds 20 at 30 m, so each count
        // below shows which chests were used.
        Kit.Chest("Far", new Vector3(30f, 0f, 0f), Kit.Item("Wood", stack: 20));
        CraftingStation bench = Kit.Add<CraftingStation>("Workbench");
        Me.m_currentStation = bench;
        Kit.Gui();
        (int, int) Chip()
        {
            // Shows the recipe with its single requirement chip and reads what it last counted:
            // the total wood, and the part of it taken from chests.
            SeneaLUI.Patches.InventoryGuiPatches.Craft.Show(recipe, 1);
            SeneaLUI.Components.ReqChip chip = SeneaLUI.Patches.InventoryGuiPatches.Craft._chips.Single();
            return (chip._lastHave, chip._lastChests);
        }
        World.Wait(4f);
        Assert.DoesNotContain("SeneaL UI counts SmartCraftStorage's chests on this server.", World.Log);
        World.Wait(1.5f);
        // The log line is missing after 4 s and present after 5.5 s, so the check runs somewhere
        // between those times.
        Assert.Contains("SeneaL UI counts SmartCraftStorage's chests on this server.", World.Log);
        // Only Near counts here: 4 carried plus 7 gives (11, 7).
        Assert.Equal((11, 7), Chip());
        World.Setting<bool>("Compatibility", "Count SmartCraftStorage Chests").Value = false;
        Engine.Step();
        // With this compatibility setting off, both chests count: 4 + 7 + 20 gives (31, 27).
        Assert.Equal((31, 27), Chip());
        World.Setting<bool>("Compatibility", "Count SmartCraftStorage Chests").Value = true;
        Engine.Step();
        Me.m_currentStation = null;
        // Without a crafting station, no chest counts and only the 4 carried wood remain.
        Assert.Equal((4, 0), Chip());

        Me.m_currentStation = bench;
        var policy = new ZPackage();
        policy.Write(1);
        policy.Write("1.2.0");
        // An integer, a string, then 2, matching the two key and value pairs after it, which set
        // fromchests to 1 and chestrange to 100.
        policy.Write(2);
        foreach (string text in new[] { "fromchests", "1", "chestrange", "100" }) policy.Write(text);
        World.Far.Invoke("SeneaLUI_Policy", policy);
        World.Wait(0.5f);
        // Once SeneaL UI's policy arrives from the server, both chests count again, giving (31,
        // 27).
        Assert.Equal((31, 27), Chip());
    }
}
