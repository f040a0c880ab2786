/*
 * Drives the map features through a test scene and reads the results from MapPins.Uis, MapSearch
 * and the Minimap pin list. Typing into the search box fades unmatched pins, and the pin dialog's
 * extras card sizes and recolours pins and carries their looks to and from map tables. A bulk
 * panel acts on the pins the search matches, range rings follow the player on the large map,
 * checked ore pins under a threshold are forgotten, and the player's own drops get temporary pins.
 * Each test builds its own Scene in a using block and waits game time so the per-frame updates run
 * before anything is asserted.
 */
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Map;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

public class MapTests
{
    /// <summary>
    /// Looks up the interface record the map keeps for a game pin; tests wait a tenth of a second
    /// after adding pins so the map has built these records before this is called.
    /// </summary>
    private static MapPins.PinUi Ui(Minimap.PinData pin) => MapPins.Uis[pin];

    // Types into the map's search box as a player would: a click on it, then the keys.
    private static void Search(string keys)
    {
        Scene.Click(Scene.View._overlay.Find("unlocker.mapsearch"));
        Input.inputString = keys;
        Engine.Step();
    }

    [Fact]
    public void The_search_fades_the_pins_that_do_not_match_and_clearing_it_shows_them_all()
    {
        using var scene = new Scene();
        Minimap.PinData copper = scene.AddPin("Copper Deposit", 10, 0), tin = scene.AddPin("Tin", 20, 0);
        World.Wait(0.1f);
        // The leading space and the capitals are dropped from the term, so " COPPER" is stored as
        // "copper".
        Search(" COPPER");
        Assert.Equal("copper", MapSearch.Term);
        Assert.True(MapView.Typing);
        // Copper Deposit matches and stays at full alpha, while Tin does not and drops to the
        // default faded opacity of 0.12.
        Assert.Equal((1f, 0.12f), (Ui(copper).Group.alpha, Ui(tin).Group.alpha));
        World.Setting<float>("Map", "Search Faded Pin Opacity").Value = 0.5f;
        // Three backspaces take "per" off and leave "cop", which still misses Tin, so Tin now
        // shows the newly set 0.5 opacity.
        Search("\b\b\b");
        Assert.Equal("cop", MapSearch.Term);
        Assert.Equal(0.5f, Ui(tin).Group.alpha);
        // Three more backspaces empty the term, and an empty search fades nothing.
        Search("\b\b\b");
        Assert.Equal("", MapSearch.Term);
        Assert.Equal((1f, 1f), (Ui(copper).Group.alpha, Ui(tin).Group.alpha));

        // A new map starts with an empty search.
        Search("tin");
        UnityEngine.Object.Destroy(scene.Map.gameObject);
        scene.Add<Minimap>("Map", Vector3.zero, false).AddPin(Vector3.zero, Minimap.PinType.Icon3, "Copper", true, false);
        World.Wait(0.1f);
        Assert.Equal(("", false), (MapSearch.Term, MapView.Typing));
        // The single pin on the new map is named Copper, so it would have been faded had the old
        // "tin" term carried over.
        Assert.Equal(1f, MapPins.Uis.Single().Value.Group.alpha);
    }

    [Fact]
    public void The_pin_dialog_card_sizes_a_pin_keeps_it_off_tables_and_spreads_its_look_and_tables_carry_looks()
    {
        using var scene = new Scene();
        Minimap.PinData home = scene.AddPin("Home", 5, 5, Minimap.PinType.Icon1), camp = scene.AddPin("Camp", 50, 0, Minimap.PinType.Icon1);
        Minimap.PinData copper = scene.AddPin("Copper", 20, 0), haldor = scene.AddPin("Haldor", 40, 0, PinKinds.Type(0));
        World.Wait(0.1f);
        // Gives Home colour 3 before its dialog opens, so the spread buttons below have a colour
        // to copy.
        MapPins.SetColor(Scene.Player, home.m_pos, 3);
        Scene.View._dialog.Open(home);
        World.Wait(0.1f);
        Transform card = Scene.View._dialog._root.Find("unlocker.pinextras");
        Assert.True(card.gameObject.activeSelf);
        var extras = Scene.Part("_mapPinExtras");
        ((SliderBar)extras.GetType().GetField("_size", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(extras)).Drag(1.52f);
        World.Wait(0.1f);
        Assert.Equal(Vector3.one * 1.5f, Ui(home).Icon.rectTransform.localScale);
        // The look is stored in the player's custom data under this key, which keeps it with the
        // character.
        Assert.Equal("10,10=1.5,0", Scene.Player.m_customData["cybedex.lanvilin.pinlooks"]);

        // The type button spreads Home's colour only to pins of the same type: Camp, also Icon1,
        // takes 3 while Copper keeps 0.
        Scene.Click(card.Find("type"));
        Assert.Equal((3, 0), (MapPins.ColorOf(camp.m_pos), MapPins.ColorOf(copper.m_pos)));
        // The all button spreads Home's look to every pin, so Haldor takes colour 3 and Copper
        // takes the 1.5 size.
        Scene.Click(card.Find("all"));
        World.Wait(0.1f);
        Assert.Equal(3, MapPins.ColorOf(haldor.m_pos));
        Assert.Equal(Vector3.one * 1.5f, Ui(copper).Icon.rectTransform.localScale);

        // Shared off: the table gets neither the pin nor its look.
        Scene.Click(card.Find("share"));
        var table = scene.Add<MapTable>("table", Vector3.zero);
        // Writing to the table stores one look string per shared pin in the table's ZDO, separated
        // by semicolons, and the strings are sorted here because their order is not asserted.
        table.OnWrite(null, Scene.Player, null);
        string looks = table.m_nview.GetZDO().GetString("cybedex.lanvilin.looks", "");
        // Only three looks are stored for the four pins, because Home was switched off sharing.
        Assert.Equal(new[] { "100,0=0,3,1.5,-1", "40,0=0,3,1.5,-1", "80,0=0,3,1.5,0" }, looks.Split(';').OrderBy(look => look));

        // Another character reads the table: the pins come with their colours, sizes and kinds.
        foreach (Minimap.PinData pin in scene.Map.m_pins.ToList()) scene.Map.RemovePin(pin);
        UnityEngine.Object.Destroy(World.Player.gameObject);
        World.Player = new GameObject("Player").AddComponent<Player>();
        // The new character's pin data is loaded before it reads the table, so the colours and
        // sizes from the table land on this character.
        MapPins.Load(World.Player);
        table.OnRead(null, World.Player, null, false);
        World.Wait(0.1f);
        // Home is missing from the pins read back because it was never written to the table.
        Assert.Equal(new[] { "Camp", "Copper", "Haldor" }, scene.Names);
        Assert.Equal(PinKinds.Type(0), scene.Pin("Haldor").m_type);
        Assert.Equal(3, MapPins.ColorOf(scene.Pin("Copper").m_pos));
        Assert.Equal(Vector3.one * 1.5f, Ui(scene.Pin("Camp")).Icon.rectTransform.localScale);
    }

    [Fact]
    public void The_bulk_panel_recolours_merges_and_removes_the_pins_the_search_matches_and_far_pins_hide()
    {
        using var scene = new Scene();
        Minimap.PinData ore = scene.AddPin("Copper ore", 20, 0);
        scene.AddPin("Copper ore", 30, 0);
        scene.AddPin("Copper ore", 300, 0);
        Minimap.PinData home = scene.AddPin("Home", 5, 5);
        World.Wait(0.1f);
        Transform bulk = Scene.View._overlay.Find("unlocker.bulk");
        Search("copper");
        World.Wait(0.1f);
        Assert.True(bulk.gameObject.activeSelf);
        string Label(string button) => bulk.Find(button).GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
        // The three Copper ore pins match the search, and only the pins at x 20 and x 30 are close
        // enough to count as one duplicate, so the pin at x 300 is not merged.
        Assert.Equal(("Remove 3 Matching Pins", "Merge 1 Duplicate"), (Label("remove"), Label("merge")));
        Scene.Click(bulk.Find("c2"));
        // The c2 button colours every matching pin 2, while Home, which the search does not match,
        // keeps 0.
        Assert.All(scene.Map.m_pins, pin => Assert.Equal(pin == home ? 0 : 2, MapPins.ColorOf(pin.m_pos)));
        Scene.Click(bulk.Find("merge"));
        // Merging removed the pin at x 30 and kept the first one at x 20.
        Assert.Equal(new[] { 20f, 300f, 5f }, scene.Map.m_pins.Select(pin => pin.m_pos.x));

        World.Setting<float>("Map", "Hide Pins Farther Than").Value = 100f;
        World.Wait(0.1f);
        // With the limit at 100, the ore pin at x 20 stays visible and the pin at x 300, now
        // second in the list, is hidden with alpha 0.
        Assert.Equal((1f, 0f), (Ui(ore).Group.alpha, Ui(scene.Map.m_pins[1]).Group.alpha));
        World.Setting<float>("Map", "Hide Pins Farther Than").Value = 0f;
        World.Wait(0.1f);
        // A limit of 0 turns the distance hiding off.
        Assert.Equal(1f, Ui(scene.Map.m_pins[1]).Group.alpha);

        // Removing takes two clicks.
        Scene.Click(bulk.Find("remove"));
        World.Wait(0.1f);
        // The first click only arms the removal: it names the two matches left after the merge,
        // and the pin count stays 3.
        Assert.Equal("Click Again To Remove 2", Label("remove"));
        Assert.Equal(3, scene.Map.m_pins.Count);
        Scene.Click(bulk.Find("remove"));
        Assert.Equal(new[] { "Home" }, scene.Names);
        World.Wait(0.1f);
        // The bulk panel hides once the search matches no pins.
        Assert.False(bulk.gameObject.activeSelf);
    }

    [Fact]
    public void Range_rings_circle_the_player_on_the_open_map_as_set()
    {
        using var scene = new Scene();
        // Unlocked, SeneaL UI has its own ranges.
        World.Wait(5.5f);
        // Rings are drawn only in the large map mode; the last step switches to small and checks
        // that they all go.
        scene.Map.m_mode = Minimap.MapMode.Large;
        World.Setting<float>("Map", "Range Ring Thickness").Value = 20f;
        World.Wait(0.1f);
        MapRanges.RingGraphic Ring(Color color) => Scene.View.MapRect.GetComponentsInChildren<MapRanges.RingGraphic>(true).Single(ring => ring.color == color);
        // A thousand map units span twenty thousand metres: a ring is a tenth of its radius across.
        Assert.Equal(SeneaLUI.Net.Policy.OreRadius / 10f, Ring(SeneaLUI.Core.Palette.Gold).rectTransform.sizeDelta.x, 3);
        Assert.Equal(SeneaLUI.Radar.Blips.Range / 10f, Ring(SeneaLUI.Core.Palette.Teal).rectTransform.sizeDelta.x, 3);
        MapRanges.RingGraphic stack = Ring(SeneaLUI.Core.Palette.Brass);
        Assert.Equal(SeneaLUI.Net.Policy.StackRange / 10f, stack.rectTransform.sizeDelta.x, 3);
        // The thickness was set to 20 but is drawn as 8.
        Assert.Equal(8f, stack.Thickness);
        Assert.Equal(2 * 97, stack.builtVertexCount);
        Scene.Player.transform.position = new Vector3(1000f, 0f, 0f);
        World.Wait(0.1f);
        // With the same scale as the ring sizes, a player at x 1000 puts the ring's centre at 1000
        // / 20 = 50 map units.
        Assert.Equal(new Vector3(50f, 0f, 0f), stack.rectTransform.localPosition);

        World.Setting<bool>("Map", "Quick Stack Range On Map").Value = false;
        World.Wait(0.1f);
        // Switching off the quick stack ring hides only that ring, and the ash ring stays active.
        Assert.False(stack.gameObject.activeSelf);
        Assert.True(Ring(SeneaLUI.Core.Palette.Ash).gameObject.activeSelf);
        scene.Map.m_mode = Minimap.MapMode.Small;
        World.Wait(0.1f);
        Assert.DoesNotContain(Scene.View.MapRect.GetComponentsInChildren<MapRanges.RingGraphic>(true), ring => ring.gameObject.activeSelf);
    }

    [Fact]
    public void A_checked_ore_pin_at_or_below_SeneaL_UIs_threshold_is_forgotten()
    {
        using var scene = new Scene();
        foreach ((string name, bool done) in new[] { ("Copper 5%", true), ("Copper 40%", true), ("Tin 3%", false), ("Iron", true), ("Silver 10%", true) })
        {
            // The last argument marks the pin checked, and each pin is placed 10 apart along x by
            // the count already on the map.
            scene.Map.AddPin(new Vector3(scene.Map.m_pins.Count * 10f, 0f, 0f), MapPins.Ore, name, false, done);
        }
        World.Setting<bool>("Map", "Remove Depleted Ore Pins").Value = false;
        // Each wait covers more than two seconds of game time before the pins are looked at.
        World.Wait(2.1f);
        Assert.Equal(5, scene.Map.m_pins.Count);
        World.Setting<bool>("Map", "Remove Depleted Ore Pins").Value = true;
        World.Wait(2.1f);
        // At the default threshold, Copper 5% and Silver 10% go; Copper 40% is above it, Tin 3% is
        // not checked, and Iron has no percentage, so all three stay.
        Assert.Equal(new[] { "Copper 40%", "Tin 3%", "Iron" }, scene.Names);
        // The removed Copper 5% pin was at the origin, and its position is remembered as
        // forgotten.
        Assert.Contains(Vector3.zero, OreScout.Forgotten);
        SeneaLUI.Plugin.OreThreshold.Value = 50;
        World.Wait(2.1f);
        // Raising the threshold to 50 also takes Copper 40%.
        Assert.Equal(new[] { "Tin 3%", "Iron" }, scene.Names);
    }

    [Fact]
    public void What_the_player_drops_is_marked_and_glows_until_picked_up_or_time_is_up()
    {
        using var scene = new Scene();
        scene.Add<ZNetScene>("ZNetScene", Vector3.zero, false);
        MaterialMan glow = scene.Add<MaterialMan>("MaterialMan", Vector3.zero, false);
        ItemDrop Drop(Humanoid who, string name, int stack)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            item.m_shared.m_maxStackSize = 50;
            who.GetInventory().AddItem(item);
            who.DropItem(who.GetInventory(), item, stack);
            World.Wait(0.1f);
            return scene.Own(ItemDrop.s_instances.Last());
        }
        ItemDrop wood = Drop(Scene.Player, "Wood", 5);
        Minimap.PinData pin = scene.Pin("Dropped: Wood x5");
        // The drop's marker is not saved with the map.
        Assert.Equal((false, new Vector3(0f, 1f, 1f)), (pin.m_save, pin.m_pos));
        Assert.True(glow.m_values.ContainsKey(wood.gameObject));
        // Picking the drop up removes its marker.
        Scene.Player.AutoPickup(0.1f);
        World.Wait(0.1f);
        Assert.Empty(scene.Map.m_pins);

        // Only the local player's drops.
        Drop(scene.Add<Humanoid>("troll", new Vector3(10f, 0f, 0f)), "Stone", 1);
        World.Setting<int>("Map", "Dropped Item Marker Minutes").Value = 1;
        Scene.Player.transform.position = new Vector3(0f, 0f, -20f);
        ItemDrop stone = Drop(Scene.Player, "Stone", 1);
        // A stack of one is named without a count, unlike "Wood x5".
        Assert.Equal(new[] { "Dropped: Stone" }, scene.Names);
        Assert.True(glow.m_values.ContainsKey(stone.gameObject));
        // Running 60 seconds of game time uses up the one minute set above, so both the marker and
        // the glow are removed.
        Engine.Run(60f, 1f);
        Assert.Empty(scene.Map.m_pins);
        Assert.False(glow.m_values.ContainsKey(stone.gameObject));
    }
}
