/*
 * Exercises the mod's equipment features through the game's Player: loadouts saved and equipped
 * with Ctrl and number keys, shields brought along by one-handed weapons, a cosmetics window
 * choosing what armor slots show, and a key that repairs nearby damaged pieces. Each test starts
 * and joins a world, builds items with the Gear, Shields, Dressable, Hammer and Wall helpers,
 * drives input through Kit, then checks equipped items, custom data, piece health and
 * World.Messages. xUnit makes a fresh instance per test and disposes it, so Kit.Clean runs after
 * each test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LanviLin.Tests;

public class EquipmentTests : IDisposable
{
    public void Dispose() => Kit.Clean();

    private static Player Me => World.Player;

    /// <summary>
    /// The durability and skill type are set after Kit.Give, letting tests tell same-named items
    /// apart by durability (30 against 90 below) and weapon families apart by skill; x goes to
    /// Kit.Give unchanged.
    /// </summary>
    private static ItemDrop.ItemData Gear(string name, ItemType type, int x, float durability = 100f, Skills.SkillType skill = Skills.SkillType.None)
    {
        ItemDrop.ItemData item = Kit.Give(Kit.Item(name, type), x, 1);
        item.m_durability = durability;
        item.m_shared.m_skillType = skill;
        return item;
    }

    [Fact]
    public void A_saved_loadout_is_equipped_again_best_durability_first()
    {
        World.Start();
        World.Join();
        ItemDrop.ItemData helmet = Gear("Helmet", ItemType.Helmet, 0);
        ItemDrop.ItemData worn = Gear("Sword", ItemType.OneHandedWeapon, 1, 30f);
        ItemDrop.ItemData fresh = Gear("Sword", ItemType.OneHandedWeapon, 2, 90f);
        ItemDrop.ItemData legs = Gear("Iron", ItemType.Legs, 3);
        Me.EquipItem(helmet);
        Me.EquipItem(worn);
        // With Shift held the number key saves the current equipment, here the helmet and the
        // 30-durability sword, giving "Loadout 1 saved".
        Kit.Keys(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Alpha1);
        // Without Shift the key equips; loadout 2 was never saved, so only "Loadout 2 is empty"
        // results.
        Kit.Keys(KeyCode.LeftControl, KeyCode.Alpha2);
        Me.UnequipAllItems();
        Me.EquipItem(legs);
        // Loadout 1 comes back with the 90-durability sword rather than the worn one it was saved
        // with, and the legs equipped in between are absent from the expected equipped list.
        Kit.Keys(KeyCode.LeftControl, KeyCode.Alpha1);
        Assert.Equal(new[] { helmet, fresh }, Me.GetInventory().GetEquippedItems());

        // With the helmet gone, equipping reports "1 not in your inventory" instead of failing.
        Me.GetInventory().RemoveItem(helmet);
        Me.UnequipAllItems();
        Kit.Keys(KeyCode.LeftControl, KeyCode.Alpha1);
        Me.UnequipAllItems();
        // Loadout 3 was never saved, yet clearing it still reports "Loadout 3 cleared".
        Kit.Keys(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Alpha3);
        Assert.Equal(new[] { "Loadout 1 saved", "Loadout 2 is empty", "Loadout 1 equipped", "Loadout 1 equipped, 1 not in your inventory", "Loadout 3 cleared" },
            World.Messages);
        // Entries are separated by semicolons and named by shared item name with no durability,
        // which is why the sword can be picked again by best durability.
        Assert.Equal("$item_helmet|1|0|0;$item_sword|1|0|0", Me.m_customData["cybedex.lanvilin.loadout1"]);
    }

    [Fact]
    public void The_hotbar_slot_is_not_used_while_a_loadout_key_is_held()
    {
        World.Start();
        World.Join();
        ItemDrop.ItemData axe = Kit.Give(Kit.Item("Axe", ItemType.OneHandedWeapon), 0, 0);
        Kit.Hold(KeyCode.LeftControl, KeyCode.Alpha1);
        // While Ctrl and 1 are held, hotbar slot 1 is not used; the same call after Kit.Let equips
        // the axe.
        Me.UseHotbarItem(1);
        Assert.False(axe.m_equipped);
        Kit.Let();
        Me.UseHotbarItem(1);
        Assert.True(axe.m_equipped);
    }

    /// <summary>
    /// Tuned so the choices disagree: the tower has the highest block power (30) and the largest
    /// movement penalty (-0.2), the buckler alone has a timed block bonus (6) and no penalty, and
    /// wood (10 block, -0.05) wins none of the theory rows.
    /// </summary>
    private static (ItemDrop.ItemData Wood, ItemDrop.ItemData Tower, ItemDrop.ItemData Buckler) Shields()
    {
        ItemDrop.ItemData wood = Gear("Wood", ItemType.Shield, 3);
        wood.m_shared.m_blockPower = 10f;
        wood.m_shared.m_movementModifier = -0.05f;
        ItemDrop.ItemData tower = Gear("Tower shield", ItemType.Shield, 4);
        tower.m_shared.m_blockPower = 30f;
        tower.m_shared.m_movementModifier = -0.2f;
        ItemDrop.ItemData buckler = Gear("Buckler", ItemType.Shield, 5);
        buckler.m_shared.m_blockPower = 8f;
        buckler.m_shared.m_timedBlockBonus = 6f;
        buckler.m_shared.m_movementModifier = 0f;
        return (wood, tower, buckler);
    }

    /// <summary>
    /// Each row sets Auto Shield Choice before joining; the axe, toggled on first, leaves the left
    /// hand empty, and the sword then brings the named shield.
    /// </summary>
    [Theory]
    [InlineData("LastUsed", "$item_towershield")]
    [InlineData("BestBlock", "$item_towershield")]
    [InlineData("BestParry", "$item_buckler")]
    [InlineData("LeastSlowdown", "$item_buckler")]
    public void A_one_handed_weapon_brings_the_shield_the_choice_names(string choice, string shield)
    {
        World.Start();
        World.Setting<ShieldChoice>("Inventory", "Auto Shield Choice").Value = Enum.Parse<ShieldChoice>(choice);
        World.Join();
        Shields();
        ItemDrop.ItemData axe = Gear("Axe", ItemType.OneHandedWeapon, 0, skill: Skills.SkillType.Axes);
        ItemDrop.ItemData sword = Gear("Sword", ItemType.OneHandedWeapon, 1, skill: Skills.SkillType.Swords);
        Me.ToggleEquipped(axe);
        Engine.Step();
        Assert.Null(Me.GetLeftItem());
        Me.ToggleEquipped(sword);
        Engine.Step();
        Assert.Equal(shield, Me.GetLeftItem()?.m_shared.m_name);
    }

    [Fact]
    public void A_shield_taken_off_by_hand_pauses_auto_shield_and_last_used_follows_the_hand()
    {
        World.Start();
        // Learning is off so taking the buckler off by hand writes no pair into the sword, as the
        // last assertion checks.
        World.Setting<bool>("Inventory", "Learn Shield Pairs").Value = false;
        World.Join();
        var (_, _, buckler) = Shields();
        ItemDrop.ItemData sword = Gear("Sword", ItemType.OneHandedWeapon, 1, skill: Skills.SkillType.Swords);
        // Equipping and then removing the buckler by hand pauses the auto shield, so the sword
        // arrives with nothing in the left hand.
        Me.ToggleEquipped(buckler);
        Me.ToggleEquipped(buckler);
        Me.ToggleEquipped(sword);
        Engine.Step();
        Assert.Null(Me.GetLeftItem());

        // After 10.5 s the sword is toggled off and on again, and the buckler, last used by hand,
        // comes with it.
        World.Wait(10.5f);
        Me.ToggleEquipped(sword);
        Me.ToggleEquipped(sword);
        Engine.Step();
        Assert.Same(buckler, Me.GetLeftItem());
        Assert.False(sword.m_customData.ContainsKey("cybedex_shield_pair"));
    }

    [Fact]
    public void The_pair_key_pairs_and_unpairs_and_pairs_are_learned_by_hand()
    {
        World.Start();
        World.Setting<ShieldChoice>("Inventory", "Auto Shield Choice").Value = ShieldChoice.LeastSlowdown;
        World.Join();
        var (wood, _, buckler) = Shields();
        ItemDrop.ItemData sword = Gear("Sword", ItemType.OneHandedWeapon, 1, skill: Skills.SkillType.Swords);
        // Pressed with no one-handed weapon equipped, the pair key only shows the hint message.
        Kit.Keys(KeyCode.Home);
        Me.EquipItem(sword, false);
        Me.EquipItem(buckler);
        // Equipping the buckler by hand while the sword is held learns the pair, stored under the
        // shield's shared name.
        Assert.Equal("$item_buckler|1|0", sword.m_customData["cybedex_shield_pair"]);
        // The key alternates: the first press unpairs the sword, the second pairs it with the
        // shield now held.
        Kit.Keys(KeyCode.Home);
        Kit.Keys(KeyCode.Home);
        // Removing the buckler by hand, with learning left on, replaces the pair with "none".
        Me.ToggleEquipped(buckler);
        Assert.Equal("none", sword.m_customData["cybedex_shield_pair"]);
        Kit.Keys(KeyCode.Home);
        Kit.Keys(KeyCode.Home);
        Assert.Equal(new[] { "Hold a one-handed weapon to pair it with a shield", "Sword unpaired: it follows the Shield With settings",
            "Sword paired with Buckler", "Sword unpaired: it follows the Shield With settings", "Sword paired with no shield" }, World.Messages);

        // The paired shield comes with the sword, whatever the choice would pick.
        Me.EquipItem(wood);
        // Equipping wood while the sword was still held made wood its pair; LeastSlowdown alone
        // would have chosen the buckler.
        Me.UnequipAllItems();
        Me.ToggleEquipped(sword);
        Engine.Step();
        Assert.Same(wood, Me.GetLeftItem());
    }

    /// <summary>
    /// Adds a VisEquipment and a database of four prefabs; the cape's two icons give it two styles,
    /// and the Circlet's name is left out of the known materials, so the helmet list shows only
    /// Bronze and Leather.
    /// </summary>
    private static (VisEquipment Look, ObjectDB Db) Dressable()
    {
        VisEquipment look = Me.gameObject.AddComponent<VisEquipment>();
        Me.m_visEquipment = look;
        ItemDrop Piece(string prefab, string name, ItemType type, int styles = 1)
        {
            ItemDrop.ItemData item = Kit.Item(name, type);
            item.m_shared.m_name = name;
            item.m_shared.m_icons = new Sprite[styles];
            return Kit.Prefab(prefab, item);
        }
        ObjectDB db = Kit.Db(Piece("HelmetBronze", "Bronze helmet", ItemType.Helmet), Piece("HelmetLeather", "Leather helmet", ItemType.Helmet),
            Piece("HelmetDverger", "Circlet", ItemType.Helmet), Piece("CapeLinen", "Linen cape", ItemType.Shoulder, 2));
        Me.m_knownMaterial.UnionWith(new[] { "Bronze helmet", "Leather helmet", "Linen cape" });
        return (look, db);
    }

    [Fact]
    public void The_cosmetics_window_chooses_what_each_slot_shows_and_keeps_it_on_the_character()
    {
        World.Start();
        World.Join();
        Kit.Add<Hud>("Hud");
        var (look, db) = Dressable();
        // A clone of the database's leather helmet is equipped so that "Armor Worn" has real armor
        // to show.
        ItemDrop.ItemData leather = Kit.Give(db.m_items[1].GetComponent<ItemDrop>().m_itemData.Clone(), 0, 1);
        Me.EquipItem(leather);
        Kit.Gui();
        GameObject window = Look.For<Canvas>("LanviLin_Cosmetics").gameObject;
        Assert.True(window.activeSelf);
        // Each slot's dropdown is an object named "select.pop"; the assertions show index 0 is the
        // helmet slot and index 3 the cape.
        Transform[] pops = window.GetComponentsInChildren<Transform>(true).Where(t => t.name == "select.pop").ToArray();
        string[] Names(int slot) => pops[slot].GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToArray();
        Assert.Equal(new[] { "Armor Worn", "Nothing", "Bronze helmet", "Leather helmet" }, Names(0));
        Assert.Equal(new[] { "Armor Worn", "Nothing", "Linen cape (style 1)", "Linen cape (style 2)" }, Names(3));

        void Pick(int slot, int row)
        {
            // The row's left-click handler is invoked directly; row 0 is "Armor Worn", row 1
            // "Nothing", and later rows the listed items.
            UIInputHandler click = pops[slot].Find("row" + row).GetComponent<UIInputHandler>();
            click.m_onLeftClick(click);
        }
        Pick(0, 2);
        Pick(3, 3);
        Assert.Equal("HelmetBronze".GetStableHashCode(), look.m_currentHelmetItemHash);
        // Row 3 is "Linen cape (style 2)", shown on the model as variant 1, since variants count
        // from 0.
        Assert.Equal(("CapeLinen".GetStableHashCode(), 1), (look.m_currentShoulderItemHash, look.m_currentShoulderItemVariant));
        Assert.Equal("Helmet=HelmetBronze;Cape=CapeLinen:1", Me.m_customData["cybedex.lanvilin.cosmetics"]);
        Pick(0, 1);
        Assert.Equal(0, look.m_currentHelmetItemHash);

        // Off, the worn armor shows again; at a crafting station the window is away.
        World.Setting<bool>("Cosmetics", "Cosmetic Equipment").Value = false;
        // Turning the setting off restores the worn leather helmet on the model at once; the
        // window closes after the next step.
        Assert.Equal("HelmetLeather".GetStableHashCode(), look.m_currentHelmetItemHash);
        Engine.Step();
        Assert.False(window.activeSelf);
        World.Setting<bool>("Cosmetics", "Cosmetic Equipment").Value = true;
        Me.m_currentStation = Kit.Add<CraftingStation>("Workbench");
        Engine.Step();
        Assert.False(window.activeSelf);
        // At the workbench the window is hidden, yet the "Nothing" helmet choice is still applied.
        Assert.Equal(0, look.m_currentHelmetItemHash);
    }

    /// <summary>
    /// The build table holds a piece marked as a repair piece; with durability use on and attack
    /// stamina 10, one repaired wall costs 10 stamina and 1 durability in the expected values.
    /// </summary>
    private static ItemDrop.ItemData Hammer()
    {
        GameObject repair = Kit.Obj("Repair", new Vector3(0f, -1000f, 0f));
        repair.AddComponent<Piece>().m_repairPiece = true;
        PieceTable table = Kit.Add<PieceTable>("HammerPieces");
        table.m_pieces.Add(repair);
        ItemDrop.ItemData hammer = Kit.Give(Kit.Item("Hammer", ItemType.Tool), 0, 0);
        hammer.m_shared.m_buildPieces = table;
        hammer.m_shared.m_useDurability = true;
        hammer.m_shared.m_attack.m_attackStamina = 10f;
        return hammer;
    }

    private static WearNTear Wall(string name, Vector3 at, float health)
    {
        GameObject go = Kit.Obj(name, at);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_healthNow = health;
        return wear;
    }

    [Fact]
    public void The_repair_key_repairs_the_damaged_pieces_in_range_paying_stamina_for_each()
    {
        World.Start();
        World.Join();
        ItemDrop.ItemData hammer = Hammer();
        WearNTear[] walls = { Wall("Near", new Vector3(3f, 0f, 0f), 40f), Wall("Warded", new Vector3(0f, 0f, 8f), 10f),
            Wall("Whole", new Vector3(2f, 0f, 0f), 100f), Wall("Far", new Vector3(30f, 0f, 0f), 50f) };
        // Without the hammer equipped the key does nothing, not even a message.
        Kit.Keys(KeyCode.U);
        Assert.Empty(World.Messages);

        Me.EquipItem(hammer);
        // A ward of radius 5 at z = 10 owned by creator 99 covers the wall at z = 8, so only Near
        // is repaired of the two damaged walls in range, and Far at 30 lies outside it.
        PrivateArea ward = Kit.Obj("Ward", new Vector3(0f, 0f, 10f)).AddComponent<PrivateArea>();
        ward.m_radius = 5f;
        ward.m_creatorID = 99L;
        Kit.Keys(KeyCode.U);
        Assert.Equal(new[] { 100f, 10f, 100f, 50f }, walls.Select(w => w.m_healthNow));
        Assert.Equal((90f, 99f), (Me.GetStamina(), hammer.m_durability));

        ward.m_enabled = false;
        World.Setting<float>("Building", "Repair Nearby Range").Value = 40f;
        // With 15 stamina one repair fits: Warded is repaired, Far is left at 50, and the messages
        // show "Out of stamina" before "Repaired 1 of 2".
        Me.m_stamina = 15f;
        Kit.Keys(KeyCode.U);
        Assert.Equal(new[] { 100f, 100f, 100f, 50f }, walls.Select(w => w.m_healthNow));
        Me.m_stamina = 100f;
        // Refilled, the first press repairs Far; the second finds nothing left and says so.
        Kit.Keys(KeyCode.U);
        Kit.Keys(KeyCode.U);
        Assert.Equal(new[] { "Repaired 1 of 2 damaged pieces", "Out of stamina", "Repaired 1 of 2 damaged pieces",
            "Repaired 1 of 1 damaged pieces", "Nothing nearby needs repair" }, World.Messages);
    }
}
