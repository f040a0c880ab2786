/*
 * Exercises SeneaL UI's inventory features in a game world that each test builds: sorting,
 * restocking from chests, drag selection with slot locks, trash refunds, auto-pickup exclusions,
 * split-dialog stepping, the portal stash button and low-durability tints. Each test starts and
 * joins the world and builds its items, chests and GUI through the Kit helpers. It drives them
 * with simulated key presses and engine steps, then asserts on grid cells, item counts and the
 * messages shown. Kit records each root object it makes and each key it holds, and InventoryTests'
 * Dispose calls Kit.Clean after each test to reset objects, selections, locks and held keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Inv;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LanviLin.Tests;

/// <summary>The world objects of the inventory, equipment and chest tests, and the keys they hold; Clean takes them away.</summary>
internal static class Kit
{
    /// <summary>
    /// Root objects that Clean destroys; objects made under a parent are left out because
    /// destroying the parent removes them too.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();
    /// <summary>
    /// Keys pressed by Hold and not yet released; Let and Clean release them.
    /// </summary>
    private static readonly List<KeyCode> Holding = new List<KeyCode>();

    static Kit()
    {
        // Registers the display word under the same token that Item builds, e.g. "Iron scrap"
        // becomes "$item_ironscrap", so messages such as "Recycled: Wood x15" show the word
        // instead of the token.
        foreach (string word in new[] { "Wood", "Stone", "Iron", "Iron scrap", "Copper ore", "Sword", "Axe", "Helmet", "Buckler", "Tower shield", "Hammer" })
        {
            Localization.instance.AddWord("$item_" + word.Replace(" ", "").ToLowerInvariant(), word);
        }
    }

    public static GameObject Obj(string name, Vector3 at = default, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // With a parent the world position is kept (worldPositionStays is true), and the object is
        // not tracked here.
        if (parent != null) go.transform.SetParent(parent, true);
        else Made.Add(go);
        return go;
    }

    public static T Add<T>(string name) where T : Component => Obj(name).AddComponent<T>();

    /// <summary>An item; the token is "$item_" and the name without spaces, lower case.</summary>
    public static ItemDrop.ItemData Item(string name, ItemType type = ItemType.Material, int stack = 1, int value = 0, float weight = 1f)
    {
        var item = new ItemDrop.ItemData { m_stack = stack };
        // Only materials stack, up to 50; every other item type gets a stack size of 1.
        item.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.Replace(" ", "").ToLowerInvariant(), m_itemType = type, m_value = value, m_weight = weight,
            m_maxStackSize = type == ItemType.Material ? 50 : 1
        };
        return item;
    }

    /// <summary>An item's prefab, out of everyone's reach, as the game's object list holds it.</summary>
    public static ItemDrop Prefab(string prefab, ItemDrop.ItemData item)
    {
        // Parked at y = -1000 so that Dropped, which only looks above -100, does not mistake a
        // prefab for an item lying on the ground.
        ItemDrop drop = Obj(prefab, new Vector3(0f, -1000f, 0f)).AddComponent<ItemDrop>();
        drop.m_itemData = item;
        item.m_dropPrefab = drop.gameObject;
        return drop;
    }

    public static ObjectDB Db(params ItemDrop[] prefabs)
    {
        ObjectDB db = Add<ObjectDB>("ObjectDB");
        db.m_items.AddRange(prefabs.Select(prefab => prefab.gameObject));
        return db;
    }

    public static Recipe Recipe(ItemDrop item, params (ItemDrop Item, int Amount, int PerLevel)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = item;
        // Each tuple becomes a requirement, with Amount for the first quality level and PerLevel
        // added for each further level; the trash tests rely on this to expect 15 wood for a
        // quality-2 sword built from (10, 5).
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_amountPerLevel = r.PerLevel }).ToArray();
        // Adds to the shared ObjectDB.instance, so a database must exist first, which the tests
        // make with Db.
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }

    public static ItemDrop.ItemData Give(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        // Adds straight to the inventory's item list with the grid position already set, so the
        // item sits exactly at (x, y) instead of wherever AddItem would place or stack it.
        World.Player.GetInventory().m_inventory.Add(item);
        return item;
    }

    public static Container Chest(string name, Vector3 at, params ItemDrop.ItemData[] items)
    {
        GameObject go = Obj(name, at);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>();
        Container chest = go.AddComponent<Container>();
        chest.m_name = name;
        // Unlike Give, these go through AddItem, so the inventory chooses their cells; the Off
        // sort case expects them in the order given.
        foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
        return chest;
    }

    public static InventoryGui Gui(bool open = true)
    {
        InventoryGui gui = InventoryGui.instance ?? Add<InventoryGui>("InventoryGui");
        // An existing InventoryGui is reused, but its object is still registered so that Clean
        // destroys it after the test either way.
        Made.Add(gui.gameObject);
        // Opening with no container shows just the player's own inventory; two engine steps follow
        // before the GUI is returned.
        if (open) gui.Show(null);
        Engine.Step();
        Engine.Step();
        return gui;
    }

    public static UIInputHandler Cell(InventoryGui gui, int x, int y) =>
        gui.m_playerGrid.m_elements.First(e => e.Position.x == x && e.Position.y == y).GetComponent<UIInputHandler>();

    /// <summary>Presses the keys together for one frame.</summary>
    public static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        // The keys are down together for one frame and up on the next, so a handler that checks a
        // combination sees it on a single frame.
        Engine.Step();
        foreach (KeyCode key in keys) Input.Release(key);
        Engine.Step();
    }

    /// <summary>Holds the keys until Let or Clean.</summary>
    public static void Hold(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        // No step happens here; callers step the engine themselves while the keys stay down.
        Holding.AddRange(keys);
    }

    public static void Let()
    {
        foreach (KeyCode key in Holding) Input.Release(key);
        Holding.Clear();
    }

    /// <summary>What lies on the ground of the given item.</summary>
    public static ItemDrop Dropped(string token) =>
        ItemDrop.s_instances.FirstOrDefault(d => d != null && d.transform.position.y > -100f && d.m_itemData.m_shared.m_name == token);

    public static void Clean()
    {
        // Held keys are released first so that a failed test cannot leave input down for the next
        // one.
        Let();
        // Items dropped during a test carry a "$item_" token but were not made through Obj, so
        // they are collected here; ToList takes a snapshot before the loop.
        foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d != null && d.m_itemData.m_shared.m_name.StartsWith("$item_")).ToList()) Made.Add(drop.gameObject);
        foreach (GameObject go in Made) UnityEngine.Object.Destroy(go);
        Made.Clear();
        // Selection, slot locks and the Shift-select setting are static state shared between
        // tests, so each is reset.
        Selection.Items.Clear();
        Slots.Locks.Clear();
        SeneaLUI.Plugin.ShiftSelect.Value = false;
        // Unity carries out Destroy at the end of a frame, so one more step lets the objects go.
        Engine.Step();
    }
}

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, which is where Kit.Clean
/// runs.
/// </summary>
public class InventoryTests : IDisposable
{
    public void Dispose() => Kit.Clean();

    private static Inventory Bag => World.Player.GetInventory();

    private static string At(Inventory inv, int x, int y) => inv.GetItemAt(x, y)?.m_shared.m_name;

    /// <summary>
    /// Lock key of a cell: the row times Slots.RowKey plus the column, e.g. (1, 1) gives RowKey +
    /// 1.
    /// </summary>
    private static int Key(int x, int y) => y * Slots.RowKey + x;

    [Fact]
    public void Sort_by_value_orders_the_unlocked_slots_below_the_hotbar()
    {
        World.Start();
        World.Join();
        // Stack values: stone 5 × 1 = 5, iron 1 × 10 = 10, wood 10 × 2 = 20; the copper ore sits
        // in row 0, the hotbar.
        Kit.Give(Kit.Item("Stone", stack: 5, value: 1), 4, 2);
        Kit.Give(Kit.Item("Iron", stack: 1, value: 10), 0, 3);
        Kit.Give(Kit.Item("Wood", stack: 10, value: 2), 0, 1);
        Kit.Give(Kit.Item("Copper ore", stack: 1, value: 99), 0, 0);
        Slots.LocksOf(Bag).Add(Key(1, 1));
        Kit.Gui(open: false);
        // With the GUI closed the sort key does nothing, and the stone stays in its cell.
        Kit.Keys(KeyCode.LeftShift, KeyCode.V);
        Assert.Equal("$item_stone", At(Bag, 4, 2));

        // With no chest open, the chest key (Ctrl+Shift+V) is not the inventory's exact Shift+V.
        Kit.Gui();
        Kit.Keys(KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.V);
        Assert.Equal("$item_stone", At(Bag, 4, 2));
        Kit.Keys(KeyCode.LeftShift, KeyCode.V);
        // Row 0 is left alone, so copper ore stays despite the highest value. The rest fill row 1
        // from the left in descending stack value (wood, iron, stone), skipping the locked (1, 1);
        // sorted by unit value, iron would come first.
        Assert.Equal("$item_copperore", At(Bag, 0, 0));
        Assert.Equal("$item_wood", At(Bag, 0, 1));
        Assert.Null(At(Bag, 1, 1));
        Assert.Equal("$item_iron", At(Bag, 2, 1));
        Assert.Equal("$item_stone", At(Bag, 3, 1));
    }

    [Theory]
    [InlineData("Off", "$item_stone", "$item_iron")]
    [InlineData("Value", "$item_wood", "$item_iron")]
    [InlineData("Name", "$item_iron", "$item_stone")]
    [InlineData("Weight", "$item_stone", "$item_wood")]
    public void A_chest_is_sorted_as_set_when_it_opens(string sort, string first, string second)
    {
        World.Start();
        World.Setting<ChestSort>("Inventory", "Auto Sort Chests").Value = Enum.Parse<ChestSort>(sort);
        World.Join();
        Container chest = Kit.Chest("Chest", Vector3.one, Kit.Item("Stone", stack: 40, value: 0, weight: 2f),
            Kit.Item("Iron", stack: 1, value: 10), Kit.Item("Wood", stack: 30, value: 1, weight: 1f));
        InventoryGui gui = Kit.Gui();
        gui.Show(chest);
        Engine.Step();
        Assert.Equal(new[] { first, second }, new[] { At(chest.GetInventory(), 0, 0), At(chest.GetInventory(), 1, 0) });
    }

    [Fact]
    public void Chest_sort_by_value_keeps_the_locked_chest_slots()
    {
        World.Start();
        World.Join();
        Container chest = Kit.Chest("Chest", Vector3.one, Kit.Item("Stone", stack: 40), Kit.Item("Iron", value: 10), Kit.Item("Wood", stack: 30, value: 1));
        // Key 0 is cell (0, 0), where the stone landed.
        Slots.LocksOf(chest.GetInventory()).Add(0);
        InventoryGui gui = Kit.Gui();
        gui.Show(chest);
        Kit.Keys(KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.V);
        // The chest key sorts the open chest: the locked stone keeps the first cell even with
        // value 0, then wood (30) comes before iron (10).
        Assert.Equal(new[] { "$item_stone", "$item_wood", "$item_iron" }, new[] { At(chest.GetInventory(), 0, 0), At(chest.GetInventory(), 1, 0), At(chest.GetInventory(), 2, 0) });
    }

    [Fact]
    public void Restock_tops_the_inventory_up_to_its_targets_from_nearby_chests()
    {
        World.Start();
        // Targets are "name: count" pairs split by ';', and the lower-case "iron" still matches.
        // "none" sets no target, so the stone in Near is not taken.
        World.Setting<string>("Inventory", "Restock Targets").Value = "Wood: 20; iron: 2; Stone: none";
        World.Join();
        World.Wait(5.5f);
        Kit.Gui(open: false);
        Kit.Give(Kit.Item("Wood", stack: 3), 0, 1);
        Container near = Kit.Chest("Near", new Vector3(2f, 0f, 0f), Kit.Item("Wood", stack: 15), Kit.Item("Stone", stack: 9));
        Container far = Kit.Chest("Far", new Vector3(5f, 0f, 0f), Kit.Item("Wood", stack: 10), Kit.Item("Iron", stack: 1));
        Container busy = Kit.Chest("Busy", new Vector3(3f, 0f, 0f), Kit.Item("Iron", stack: 5));
        // Near is 2 m away, Busy 3 m and Far 5 m. Busy belongs to another peer and is in use, so
        // it is skipped; Far also belongs to another peer but is free.
        busy.m_nview.GetZDO().SetOwner(99L);
        busy.m_inUse = true;
        far.m_nview.GetZDO().SetOwner(99L);
        Kit.Keys(KeyCode.LeftShift, KeyCode.R);
        // The 17 wood needed come as 15 from Near and 2 from Far, nearest first, and Far's single
        // iron is all that can be had; 17 + 1 = 18. Far keeps 8 wood, and its ZDO ends up owned by
        // this peer.
        Assert.Equal("Restocked 18 items to your targets", World.Messages.Last());
        Assert.Equal(new[] { 20, 1, 0 }, new[] { "$item_wood", "$item_iron", "$item_stone" }.Select(name => Bag.CountItems(name)));
        Assert.Equal(new[] { 0, 8, 5 }, new[] { near, far, busy }.Select(c => c.GetInventory().CountItems("$item_wood") + c.GetInventory().CountItems("$item_iron")));
        Assert.True(far.m_nview.IsOwner());

        // Wood is at 20 and the only other iron is in the busy chest, so the second press finds
        // nothing.
        Kit.Keys(KeyCode.LeftShift, KeyCode.R);
        Assert.Equal("Nothing to restock", World.Messages.Last());
        World.Player.transform.position = new Vector3(500f, 0f, 0f);
        Kit.Keys(KeyCode.LeftShift, KeyCode.R);
        Assert.Equal("No chest within SeneaL UI's quick stack range (100 m) to restock from", World.Messages.Last());
        // Without a colon the text yields no targets, and this is what gets reported even though
        // the player is still 500 m away.
        World.Setting<string>("Inventory", "Restock Targets").Value = "Wood 20";
        Kit.Keys(KeyCode.LeftShift, KeyCode.R);
        Assert.Equal("No Restock Targets set", World.Messages.Last());
    }

    [Fact]
    public void Restock_is_refused_where_SeneaL_UI_keeps_quick_stack_off()
    {
        World.Start();
        World.Setting<bool>("General", "Unlock SeneaL UI").Value = false;
        World.Setting<string>("Inventory", "Restock Targets").Value = "Wood: 20";
        World.Join();
        World.Wait(5.5f);
        Kit.Gui(open: false);
        Kit.Chest("Near", new Vector3(2f, 0f, 0f), Kit.Item("Wood", stack: 15));
        Kit.Keys(KeyCode.LeftShift, KeyCode.R);
        Assert.Equal("Restock is not allowed on this server", World.Messages.Last());
        // The refusal comes before any item moves, as the wood count of 0 shows.
        Assert.Equal(0, Bag.CountItems("$item_wood"));
    }

    [Fact]
    public void A_drag_selects_the_empty_and_locked_slots_it_covers_and_they_lock_together()
    {
        World.Start();
        World.Join();
        Kit.Give(Kit.Item("Wood"), 0, 1);
        Slots.LocksOf(Bag).Add(Key(1, 2));
        InventoryGui gui = Kit.Gui();
        // Counts the selection frames, inactive ones included.
        int Frames() => gui.m_playerGrid.GetComponentsInChildren<UnityEngine.UI.Image>(true).Count(i => i.gameObject.name == "unlocker.slotsel");
        UIInputHandler from = Kit.Cell(gui, 0, 1), to = Kit.Cell(gui, 2, 2);
        // Mouse2 is pressed over (0, 1) and released over (2, 2), covering columns 0 to 2 of rows
        // 1 and 2, six cells in all.
        from.m_onPointerEnter(from);
        Kit.Hold(KeyCode.Mouse2);
        Engine.Step();
        from.m_onPointerExit(from);
        to.m_onPointerEnter(to);
        Engine.Step();
        Kit.Let();
        Engine.Step();
        Engine.Step();
        // SeneaL UI selects the wood and highlights it itself; the five other cells of the rectangle get a frame.
        Assert.Equal(new[] { "$item_wood" }, Selection.Items.Select(entry => entry.Item.m_shared.m_name));
        Assert.Equal(5, Frames());
        // SeneaL UI's lock click on one selected slot brings the whole batch to that slot's new state.
        int[] Locks() => Slots.LocksOf(Bag).OrderBy(k => k).ToArray();
        void LockClick(int x, int y)
        {
            Kit.Hold(KeyCode.LeftAlt, KeyCode.Mouse0);
            Kit.Cell(gui, x, y).m_onLeftDown(Kit.Cell(gui, x, y));
            Engine.Step();
            Kit.Let();
            Engine.Step();
        }
        LockClick(0, 1);
        // (0, 1) was unlocked, so the batch locks: all six keys, including (1, 2), which was
        // already locked.
        Assert.Equal(new[] { Key(0, 1), Key(1, 1), Key(2, 1), Key(0, 2), Key(1, 2), Key(2, 2) }, Locks());
        LockClick(2, 2);
        // Clicking (2, 2), now locked, unlocks the whole batch; with Lock Selected Slots Together
        // off, only the clicked cell changes.
        Assert.Empty(Locks());
        World.Setting<bool>("Inventory", "Lock Selected Slots Together").Value = false;
        LockClick(1, 1);
        Assert.Equal(new[] { Key(1, 1) }, Locks());
        World.Setting<bool>("Inventory", "Select Empty And Locked Slots").Value = false;
        Engine.Step();
        // Turning Select Empty And Locked Slots off removes the frames after one step.
        Assert.Equal(0, Frames());
    }

    [Theory]
    [InlineData("Recycle", 100, 15)]
    [InlineData("Recycle", 50, 7)]
    [InlineData("Trash", 100, 0)]
    public void Trashing_through_SeneaL_UI_refunds_the_recipe_as_set(string mode, int percent, int wood)
    {
        World.Start();
        World.Setting<TrashMode>("Trash", "Trash Mode").Value = Enum.Parse<TrashMode>(mode);
        World.Setting<int>("Trash", "Recycle Refund Percent").Value = percent;
        World.Join();
        ItemDrop woodPrefab = Kit.Prefab("Wood", Kit.Item("Wood"));
        Kit.Db(woodPrefab);
        Kit.Recipe(Kit.Prefab("SwordIron", Kit.Item("Sword", ItemType.OneHandedWeapon)), (woodPrefab, 10, 5));
        ItemDrop.ItemData sword = Kit.Give(Kit.Item("Sword", ItemType.OneHandedWeapon), 0, 1);
        sword.m_quality = 2;
        // The refunded wood comes back into the same inventory the sword left.
        TrashView.RemoveOne(Bag, sword);
        Assert.False(Bag.ContainsItem(sword));
        Assert.Equal(wood, Bag.CountItems("$item_wood"));
        Assert.Equal(wood > 0 ? new[] { "Recycled: Wood x" + wood } : new string[0], World.Messages);
    }

    [Fact]
    public void Recycled_materials_that_do_not_fit_are_dropped_and_other_removals_refund_nothing()
    {
        World.Start();
        World.Setting<TrashMode>("Trash", "Trash Mode").Value = TrashMode.Recycle;
        World.Join();
        ItemDrop woodPrefab = Kit.Prefab("Wood", Kit.Item("Wood"));
        Kit.Db(woodPrefab);
        Kit.Recipe(Kit.Prefab("SwordIron", Kit.Item("Sword", ItemType.OneHandedWeapon)), (woodPrefab, 10, 5));
        ItemDrop.ItemData sword = Kit.Give(Kit.Item("Sword", ItemType.OneHandedWeapon), 0, 1);
        ItemDrop.ItemData other = Kit.Give(Kit.Item("Sword", ItemType.OneHandedWeapon), 1, 1);
        // A removal through the game's own RemoveItem is not treated as trashing, so it refunds
        // nothing and shows no message.
        Bag.RemoveItem(other, 1);
        Assert.Empty(World.Messages);
        // Fills every empty cell of the 8 × 4 grid with full stone stacks, including (1, 1), which
        // the removal just freed; cell % 8 is the column and cell / 8 the row.
        for (int cell = 0; cell < 32; cell++)
        {
            if (Bag.GetItemAt(cell % 8, cell / 8) == null) Kit.Give(Kit.Item("Stone", stack: 50), cell % 8, cell / 8);
        }
        TrashView.Trash(Bag, sword, 1);
        Assert.Equal("Recycled: Wood x10 (some dropped, inventory full)", World.Messages.Single());
        // The recipe's 10 wood end up on the ground as a single stack.
        Assert.Equal(10, Kit.Dropped("$item_wood").m_itemData.m_stack);
    }

    [Theory]
    [InlineData("CopperOre", true)]
    [InlineData("$item_copperore", true)]
    [InlineData("stone; copper ore", true)]
    [InlineData("Wood", false)]
    public void Listed_items_stay_on_the_ground_for_auto_pickup_but_not_by_hand(string listed, bool stays)
    {
        World.Start();
        World.Setting<string>("Auto Pickup", "Never Auto Pickup").Value = listed;
        World.Join();
        ItemDrop ore = Kit.Obj("CopperOre", Vector3.right).AddComponent<ItemDrop>();
        ore.m_itemData = Kit.Item("Copper ore", stack: 3);
        ore.m_itemData.m_dropPrefab = ore.gameObject;
        ItemDrop wood = Kit.Obj("Wood", Vector3.left).AddComponent<ItemDrop>();
        wood.m_itemData = Kit.Item("Wood", stack: 2);
        // A single auto-pickup tick with both items next to the player; only the item that is not
        // listed is taken.
        World.Player.AutoPickup(0.1f);
        Assert.Equal(stays ? 0 : 3, Bag.CountItems("$item_copperore"));
        Assert.Equal(stays ? 2 : 0, Bag.CountItems("$item_wood"));
        // A taken ore's object is destroyed and compares equal to null; a listed one stays on the
        // ground and can still be picked up by hand.
        Assert.Equal(stays, ore != null);
        Assert.True(!stays || ore.CanPickup());
    }

    [Fact]
    public void The_wheel_steps_the_split_amount_by_one_the_shift_step_or_a_tenth()
    {
        World.Start();
        World.Join();
        InventoryGui gui = Kit.Gui();
        gui.m_splitDialog.Show(40);
        Engine.Step();
        var amounts = new List<float>();
        void Wheel(float y, params KeyCode[] held)
        {
            Kit.Hold(held);
            Input.mouseScrollDelta = new Vector2(0f, y);
            Engine.Step();
            Kit.Let();
            amounts.Add(gui.m_splitDialog.SliderValue);
        }
        Wheel(1f);
        Wheel(1f, KeyCode.LeftShift);
        Wheel(-1f, KeyCode.LeftControl);
        Wheel(-1f, KeyCode.LeftShift);
        Wheel(-1f, KeyCode.LeftShift);
        Wheel(-1f, KeyCode.LeftShift);
        World.Setting<bool>("Inventory", "Split With Mouse Wheel").Value = false;
        Wheel(1f);
        // Show(40) opens at 20, since the first notch up gives 21. A plain notch steps by 1, Shift
        // by 10 (31), and Ctrl by a tenth of 40, i.e. 4 (27). Shift down then gives 17, 7 and
        // stops at the minimum of 1, and with the setting off the wheel leaves 1.
        Assert.Equal(new[] { 21f, 31f, 27f, 17f, 7f, 1f, 1f }, amounts);
    }

    [Theory]
    [InlineData(true, 21)]
    [InlineData(false, 22)]
    public void An_arrow_key_steps_the_split_amount_once_as_set(bool once, int amount)
    {
        World.Start();
        World.Setting<bool>("Inventory", "Split Arrow Keys Step By 1").Value = once;
        World.Join();
        InventoryGui gui = Kit.Gui();
        gui.m_splitDialog.Show(40);
        Engine.Step();
        Input.Press(KeyCode.RightArrow);
        Engine.Step();
        // Unity's event system moves the selected slider on the same press.
        gui.m_splitDialog.m_splitSlider.OnMove(new UnityEngine.EventSystems.AxisEventData(null) { moveDir = UnityEngine.EventSystems.MoveDirection.Right });
        Input.Release(KeyCode.RightArrow);
        Assert.Equal(amount, gui.m_splitDialog.SliderValue);
    }

    [Fact]
    public void The_stash_button_shows_while_carrying_what_cannot_teleport_and_stashes_it()
    {
        World.Start();
        World.Join();
        World.Wait(5.5f);
        Kit.Add<Hud>("Hud");
        ItemDrop.ItemData ore = Kit.Give(Kit.Item("Copper ore", stack: 20), 0, 1);
        ore.m_shared.m_teleportable = false;
        Kit.Give(Kit.Item("Wood", stack: 10), 1, 1);
        Container near = Kit.Chest("Near", new Vector3(2f, 0f, 0f));
        Container far = Kit.Chest("Far", new Vector3(6f, 0f, 0f));
        InventoryGui gui = Kit.Gui(open: false);
        GameObject canvas = Look.For<Canvas>("LanviLin_Stash").gameObject;
        // The canvas is hidden while the inventory is closed, shows once it opens while
        // non-teleportable ore is carried, and hides again when the Stash Button setting is off.
        Assert.False(canvas.activeSelf);
        gui.Show(null);
        Engine.Step();
        Assert.True(canvas.activeSelf);
        World.Setting<bool>("Portals", "Stash Button").Value = false;
        Engine.Step();
        Assert.False(canvas.activeSelf);

        World.Setting<bool>("Portals", "Stash Button").Value = true;
        Engine.Step();
        UIInputHandler button = canvas.GetComponentsInChildren<UIInputHandler>(true).First(h => h.gameObject.name == "stash");
        button.m_onLeftClick(button);
        // The ore goes to the nearer chest (2 m rather than 6 m), and the wood stays because it
        // can go through portals.
        Assert.Equal(20, near.GetInventory().CountItems("$item_copperore"));
        Assert.Equal(0, far.GetInventory().NrOfItems());
        Assert.Equal(new[] { 0, 10 }, new[] { Bag.CountItems("$item_copperore"), Bag.CountItems("$item_wood") });
        // The message counts stacks, so 20 ore make "1 items".
        Assert.Equal("Stashed 1 items that cannot go through portals", World.Messages.Last());
        Engine.Step();
        // With nothing left that cannot teleport, the canvas hides on the next step.
        Assert.False(canvas.activeSelf);
    }

    [Fact]
    public void Worn_items_cells_are_tinted_below_the_low_durability_percent()
    {
        World.Start();
        World.Join();
        // Durabilities of 10, 20 and 100; the stone has no durability and is not tinted.
        foreach (var (name, x, durability) in new[] { ("Sword", 0, 10f), ("Axe", 1, 20f), ("Hammer", 2, 100f) })
        {
            ItemDrop.ItemData item = Kit.Give(Kit.Item(name, ItemType.OneHandedWeapon), x, 1);
            item.m_shared.m_useDurability = true;
            item.m_durability = durability;
        }
        Kit.Give(Kit.Item("Stone"), 3, 1);
        InventoryGui gui = Kit.Gui();
        UnityEngine.UI.Image Tint(int x) => Kit.Cell(gui, x, 1).GetComponentsInChildren<UnityEngine.UI.Image>(true)
            .FirstOrDefault(i => i.gameObject.name == "SeneaL UI Unlocker Low Durability");
        bool[] Tinted() => Enumerable.Range(0, 4).Select(x => Tint(x) != null && Tint(x).enabled).ToArray();
        // At the default percent only the sword, at 10, is tinted, with alpha 0.35; raising it to
        // 60 adds the axe at 20, while the hammer at 100 stays plain.
        Assert.Equal(new[] { true, false, false, false }, Tinted());
        Assert.Equal(0.35f, Tint(0).color.a, 3);

        World.Setting<float>("Reminders", "Low Durability Percent").Value = 60f;
        Engine.Step();
        Assert.Equal(new[] { true, true, false, false }, Tinted());
        gui.Hide();
        Engine.Step();
        // Hiding the GUI disables every tint.
        Assert.Equal(new[] { false, false, false, false }, Tinted());
    }
}
