/*
 * Tests radar alerts and dots, station auto-repair, standing down for other mods, the hotbar swap
 * key and per-character recipe pins. Each test creates a Scene in a using declaration, so it is
 * disposed when the test ends. World.Setting writes the plugin's config entries, and World.Wait or
 * Scene.Press moves time forward. Results are read from World.Messages, World.Log, item fields,
 * the inventory grid and the radar's small Blips layer.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using SeneaLUI.Radar;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

public class RadarTests
{
    /// <summary>
    /// Adds a creature at ground level. The boss flag comes from the faction, so only
    /// Character.Faction.Boss creatures are bosses.
    /// </summary>
    private static Character Put(Scene scene, string name, float x, float z, Character.Faction faction, int level = 1)
    {
        var c = scene.Add<Character>(name, new Vector3(x, 0f, z));
        (c.m_name, c.m_faction, c.m_level, c.m_boss) = (name, faction, level, faction == Character.Faction.Boss);
        return c;
    }

    // Whether the radar shows a dot for the creature after this frame's layout.
    private static bool Dot(Character c)
    {
        // Scans the Made entries of the small layer for the creature's index. Single throws if the
        // creature appears zero times or more than once, which fails the test.
        Blips.Layer small = Blips.Current.Small;
        int i = Enumerable.Range(0, small.Made).Single(index => Blips.Current.Who(index) == c.transform);
        // Only the dot's RectTransform is kept, and its active state tells whether the dot is
        // drawn.
        small.Dot(i, out _, out _, out RectTransform dot);
        return dot.gameObject.activeSelf;
    }

    [Fact]
    public void Listed_boss_and_starred_creatures_on_the_radar_alert_once_and_ignored_or_unseen_ones_leave_it()
    {
        using var scene = new Scene();
        World.Setting<bool>("Radar", "Radar Alerts").Value = true;
        // The entry has padding, lower case and a trailing semicolon, yet Troll still alerts. Neck
        // raises no alert, so the empty trailing entry matches nothing.
        World.Setting<string>("Radar", "Radar Alert Creatures").Value = " troll ;";
        World.Setting<string>("Radar", "Radar Ignored Creatures").Value = "Deer";
        Character troll = Put(scene, "Troll", 30, 0, Character.Faction.ForestMonsters);
        Put(scene, "Eikthyr", 0, 40, Character.Faction.Boss);
        Character greyling = Put(scene, "Greyling", -50, 0, Character.Faction.ForestMonsters, 3);
        Character deer = Put(scene, "Deer", 20, 0, Character.Faction.AnimalsVeg, 2);
        Character neck = Put(scene, "Neck", 0, -30, Character.Faction.ForestMonsters);
        // This second Troll, 300 m out, appears in none of the expected alert messages.
        Put(scene, "Troll", 300, 0, Character.Faction.ForestMonsters);
        // A wall 10 m high and 1 m thick at x -25 lies on the line to the Greyling at x -50. While
        // it stands, the greyling has neither dot nor alert; both appear after it is destroyed.
        var wall = scene.Add<BoxCollider>("wall", new Vector3(-25f, 1f, 0f), false);
        wall.size = new Vector3(1f, 10f, 10f);
        wall.gameObject.layer = LayerMask.NameToLayer("static_solid");
        string[] Alerts() => World.Messages.Where(text => text.Contains("on the radar")).ToArray();
        // Nothing while the radar is off.
        RadarPlugin.On.Value = false;
        World.Wait(1f);
        Assert.Empty(Alerts());

        // Unlocked, SeneaL UI lets the radar show monsters.
        RadarPlugin.On.Value = true;
        World.Wait(5f);
        // Only the listed Troll and the boss alert. Neck has a dot but no alert, the ignored Deer
        // has no dot, and the Greyling is hidden behind the wall.
        Assert.Equal(new[] { "Troll on the radar, 30 m", "Boss Eikthyr on the radar, 40 m" }, Alerts());
        Assert.Equal((true, true, false, false), (Dot(troll), Dot(neck), Dot(deer), Dot(greyling)));
        UnityEngine.Object.Destroy(wall.gameObject);
        // Moving the troll 400 m out and back makes it alert again, now at 35 m. Meanwhile the
        // freed Greyling's alert reports 2 stars for level 3.
        troll.transform.position = new Vector3(400f, 0f, 0f);
        World.Wait(1f);
        troll.transform.position = new Vector3(0f, 0f, 35f);
        World.Wait(1f);
        Assert.Equal(new[] { "Troll on the radar, 30 m", "Boss Eikthyr on the radar, 40 m", "Greyling with 2 stars on the radar, 50 m", "Troll on the radar, 35 m" }, Alerts());
        Assert.True(Dot(greyling));
    }
}

public class RepairHotbarRecipeTests
{
    /// <summary>
    /// Makes an item that uses durability, set to 10, and puts it in the scene player's inventory.
    /// The repair below raises it to 100.
    /// </summary>
    private static ItemDrop.ItemData Worn(string name)
    {
        var item = new ItemDrop.ItemData { m_durability = 10f };
        item.m_shared.m_name = name;
        item.m_shared.m_useDurability = true;
        Scene.Player.GetInventory().AddItem(item);
        return item;
    }

    [Fact]
    public void Opening_a_crafting_station_repairs_the_worn_items_once()
    {
        using var scene = new Scene();
        var gui = scene.Add<InventoryGui>("InventoryGui", Vector3.zero, false);
        ItemDrop.ItemData sword = Worn("Sword"), axe = Worn("Axe");
        // With the inventory open but no current station, nothing is repaired; the repair happens
        // once a station is set.
        gui.m_open = true;
        World.Wait(0.1f);
        Assert.Equal(10f, sword.m_durability);
        Scene.Player.m_currentStation = scene.Add<CraftingStation>("forge", Vector3.zero, false);
        World.Wait(0.1f);
        Assert.Equal((100f, 100f), (sword.m_durability, axe.m_durability));
        // Wear added after the repair stays at 5, so the repair does not run every frame. Closing,
        // turning the setting off and reopening also leaves it at 5.
        sword.m_durability = 5f;
        World.Wait(0.1f);
        Assert.Equal(5f, sword.m_durability);
        gui.m_open = false;
        World.Wait(0.1f);
        World.Setting<bool>("Crafting", "Auto Repair At Stations").Value = false;
        gui.m_open = true;
        World.Wait(0.1f);
        Assert.Equal(5f, sword.m_durability);
    }

    [Fact]
    public void Auto_repair_and_death_pin_cleanup_stand_down_for_the_mods_that_do_it()
    {
        using var scene = new Scene();
        scene.Add<InventoryGui>("InventoryGui", Vector3.zero, false).m_open = true;
        Scene.Player.m_currentStation = scene.Add<CraftingStation>("forge", Vector3.zero, false);
        ItemDrop.ItemData sword = Worn("Sword");
        scene.AddPin("", 10, 0, Minimap.PinType.Death);
        // Installed as BepInEx lists them; no frame runs meanwhile, so the plugin's own parts never see them.
        string[] mods = { "ComfyAutoRepair", "Auto Remove Death Pin" };
        foreach (string name in mods)
        {
            // Each entry is created with non-public constructors allowed, and its Metadata is set
            // through reflection before it is registered under a test key.
            var info = (BepInEx.PluginInfo)Activator.CreateInstance(typeof(BepInEx.PluginInfo), true);
            typeof(BepInEx.PluginInfo).GetProperty("Metadata").SetValue(info, new BepInEx.BepInPlugin("test." + name, name, "1.0"));
            Chainloader.PluginInfos["test." + name] = info;
        }
        try
        {
            // Both parts are built directly on the shared config and ticked once. With the other
            // mods listed, each logs that it stands down: the sword stays at 10 and the death pin
            // remains.
            var log = BepInEx.Logging.Logger.CreateLogSource("Stand down");
            new StationAutoRepair(World.Config, log).Tick();
            new DeathPinCleanup(World.Config, log).Tick(Time.time);
        }
        finally
        {
            // The fake entries are removed in finally so later tests never see them.
            foreach (string name in mods) Chainloader.PluginInfos.Remove("test." + name);
        }
        Assert.Equal(10f, sword.m_durability);
        Assert.Single(scene.Map.m_pins);
        Assert.Contains("ComfyAutoRepair is installed and does this itself; Auto Repair At Stations stands down.", World.Log);
        Assert.Contains("AutoRemoveDeathPin is installed and does this itself; Remove Death Pin On Recovery stands down.", World.Log);
    }

    [Fact]
    public void The_hotbar_swap_key_trades_the_hotbar_with_the_set_row()
    {
        using var scene = new Scene();
        Inventory bag = Scene.Player.GetInventory();
        // Axe is on row 0, Bow on row 1 and Club on row 2, each in its own column.
        foreach ((string name, int x, int y) in new[] { ("Axe", 0, 0), ("Bow", 1, 1), ("Club", 2, 2) })
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            bag.AddItem(item, 1, x, y);
        }
        (int, int)[] Slots() => new[] { "Axe", "Bow", "Club" }.Select(name => bag.GetAllItems().Single(item => item.m_shared.m_name == name).m_gridPos)
            .Select(at => (at.x, at.y)).ToArray();
        // With the default row, J swaps rows 0 and 1: Axe moves to (0,1), Bow to (1,0), and Club
        // stays at (2,2).
        Scene.Press(KeyCode.J);
        Assert.Equal(new[] { (0, 1), (1, 0), (2, 2) }, Slots());
        // The row setting counts from 1, so 3 swaps row 0 with y 2: Bow goes from (1,0) to (1,2)
        // and Club from (2,2) to (2,0).
        World.Setting<int>("Inventory", "Hotbar Swap Row").Value = 3;
        Scene.Press(KeyCode.J);
        Assert.Equal(new[] { (0, 1), (1, 2), (2, 0) }, Slots());

        // Past the inventory's rows (and past 8, which is as far as the setting goes).
        World.Setting<int>("Inventory", "Hotbar Swap Row").Value = 9;
        Scene.Press(KeyCode.J);
        Assert.Equal("Your inventory has no row 8", World.Messages.Last());
        // With the swap off, J moves nothing even after the row changes to 2.
        World.Setting<bool>("Inventory", "Hotbar Swap").Value = false;
        World.Setting<int>("Inventory", "Hotbar Swap Row").Value = 2;
        Scene.Press(KeyCode.J);
        Assert.Equal(new[] { (0, 1), (1, 2), (2, 0) }, Slots());
    }

    [Fact]
    public void Each_character_keeps_its_own_pinned_recipes()
    {
        using var scene = new Scene();
        const string Key = "cybedex.lanvilin.pins";
        var pins = SeneaLUI.Plugin.CraftPins;
        Player first = Scene.Player;
        // A character without a list of its own takes the one there is.
        Assert.Equal("", first.m_customData[Key]);
        pins.Value = "Sword;Shield";
        Assert.Equal("Sword;Shield", first.m_customData[Key]);
        // Destroys the current player, makes a new one carrying the given pin list, and waits 0.1
        // s for the plugin to notice.
        Player Load(string list)
        {
            UnityEngine.Object.Destroy(World.Player.gameObject);
            World.Player = new GameObject("Player").AddComponent<Player>();
            World.Player.m_customData[Key] = list;
            World.Wait(0.1f);
            return World.Player;
        }
        Player second = Load("Bow");
        // Loading a character copies its list into CraftPins. Later edits go only to that
        // character, and the first keeps Sword;Shield.
        Assert.Equal("Bow", pins.Value);
        pins.Value = "Bow;Arrows";
        Assert.Equal(("Sword;Shield", "Bow;Arrows"), (first.m_customData[Key], second.m_customData[Key]));
        Load("Sword;Shield");
        Assert.Equal("Sword;Shield", pins.Value);

        // With per-character pins off, an edit to CraftPins is not written into the loaded
        // character, which keeps Club.
        World.Setting<bool>("Interface", "Recipe Pins Per Character").Value = false;
        Player third = Load("Club");
        pins.Value = "Axe";
        Assert.Equal("Club", third.m_customData[Key]);
    }
}
