/*
 * Exercises the map-pin features end to end in a test world. Each test builds a Scene, which
 * starts and joins the world and opens a Minimap. The test then adds game objects, presses keys or
 * clicks chips, waits simulated seconds and checks the pins on the map. Scene keeps every object
 * it makes or is handed, so its Dispose can destroy them, leave the world and reset the SeneaLUI
 * and radar config entries; every test therefore holds it in a using. Written decodes the bytes
 * the map writes for saves and cartography tables, so tests can see which pins leave the player
 * and with what type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Map;
using SeneaLUI.Patches;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace LanviLin.Tests;

/// <summary>A joined world with the game's map open (SeneaL UI's view over it after a frame), and what a test puts in
/// it; disposing takes it all out again and sets SeneaL UI's and the radar's settings back.</summary>
internal sealed class Scene : IDisposable
{
    /// <summary>
    /// Every object the scene made or was handed through Own. Dispose destroys only these, so an
    /// object made any other way outlives the test.
    /// </summary>
    private readonly List<GameObject> _made = new List<GameObject>();
    public readonly Minimap Map;

    /// <summary>
    /// The order is start, reset the other plugins' settings, join, and only then make the map. The
    /// map is made without a network view of its own.
    /// </summary>
    public Scene()
    {
        World.Start();
        Reset();
        World.Join();
        Map = Add<Minimap>("Map", Vector3.zero, false);
        World.Wait(0.1f);
    }

    public static Player Player => World.Player;

    public static MapView View => MapPatches.View;

    /// <summary>A new object with the component (and, with net, a ZNetView of its own first, as the game's prefabs have).</summary>
    public T Add<T>(string name, Vector3 at, bool net = true) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // The object is recorded before any component is added, so it is still destroyed on
        // Dispose if AddComponent throws.
        _made.Add(go);
        if (net) go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>Takes out with the rest what the game made for the test.</summary>
    public T Own<T>(T made) where T : Component
    {
        _made.Add(made.gameObject);
        return made;
    }

    /// <summary>
    /// SingleOrDefault gives null when no pin has the name and throws when two do, so lookups rely
    /// on pin names being unique within a test.
    /// </summary>
    public Minimap.PinData Pin(string name) => Map.m_pins.SingleOrDefault(pin => pin.m_name == name);

    /// <summary>
    /// Pins lie at height 0. The owner defaults to 0; the table test passes 77 to make pins that
    /// count as another player's.
    /// </summary>
    public Minimap.PinData AddPin(string name, float x, float z, Minimap.PinType type = Minimap.PinType.Icon3, long owner = 0L) =>
        Map.AddPin(new Vector3(x, 0f, z), type, name, true, false, owner);

    public List<string> Names => Map.m_pins.Select(pin => pin.m_name).ToList();

    /// <summary>
    /// The key is held for exactly one engine step and then released, so whatever reads it sees a
    /// single press.
    /// </summary>
    public static void Press(KeyCode key)
    {
        Input.Press(key);
        Engine.Step();
        Input.Release(key);
    }

    /// <summary>
    /// Calls the handler directly with a fresh event carrying only the button, so no raycast, hover
    /// or event system is involved.
    /// </summary>
    public static void Click(Transform at, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
        at.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(null) { button = button });

    /// <summary>The plugin's own part held in the named field.</summary>
    public static object Part(string field) => typeof(Plugin).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
        .GetValue(BepInEx.Bootstrap.Chainloader.PluginInfos[World.Guid].Instance);

    /// <summary>
    /// Unity's Object.Destroy takes effect at the end of the frame, not at once. Leaving the world
    /// and resetting the settings run right after it.
    /// </summary>
    public void Dispose()
    {
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        World.Leave();
        Reset();
    }

    // SeneaL UI's and the radar's settings as they come, as LanviLin's are after World.Start (the live pins keep what they replaced there).
    private static void Reset()
    {
        foreach (string guid in new[] { SeneaLUI.Plugin.Guid, RadarAlerts.RadarGuid })
        {
            // Every config entry of both plugins gets its DefaultValue back. This plugin's own
            // settings are not touched here.
            foreach (var entry in BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config.Select(pair => pair.Value).ToList()) entry.BoxedValue = entry.DefaultValue;
        }
    }
}

public class PinsTests
{
    // What a save or a table gets: each pin's name and type.
    private static List<(string, int)> Written(byte[] data)
    {
        var package = new ZPackage(data);
        var pins = new List<(string, int)>();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            string name = package.ReadString();
            package.ReadVector3();
            pins.Add((name, package.ReadInt()));
            package.ReadBool();
            package.ReadLong();
        }
        return pins;
    }

    [Fact]
    public void Kind_pins_show_with_their_icons_and_the_chips_count_hide_and_list_them()
    {
        using var scene = new Scene();
        // The kind index doubles as the chip's suffix: Type(0) has chip unlocker.chip0 and Type(6)
        // has chip6.
        Minimap.PinType traders = PinKinds.Type(0);
        scene.AddPin("Haldor", 10, 0, traders);
        scene.AddPin("Hildir", 20, 0, traders);
        scene.AddPin("Runestone", 30, 0, PinKinds.Type(6));
        World.Wait(0.1f);
        Assert.True(scene.Map.m_visibleIconTypes[(int)traders]);
        Assert.Equal(SeneaLUI.Theme.Icons.Get("bag"), scene.Pin("Haldor").m_icon);
        Assert.Equal(SeneaLUI.Theme.Icons.Get("valknut"), scene.Pin("Runestone").m_icon);
        Transform chip = Scene.View._overlay.Find("unlocker.chip0");
        // A chip's "n" label counts the pins of its kind: two traders show "2", the single
        // runestone shows "1".
        Assert.Equal("2", chip.Find("n").GetComponent<TMPro.TextMeshProUGUI>().text);
        Assert.Equal("1", Scene.View._overlay.Find("unlocker.chip6/n").GetComponent<TMPro.TextMeshProUGUI>().text);
        // A kind without pins offers no chip.
        Assert.False(Scene.View._overlay.Find("unlocker.chip1").gameObject.activeSelf);

        // A left click writes the kind's name into Hidden Pin Kinds and turns off that one icon
        // type. A second click empties the setting and shows the type again.
        Scene.Click(chip);
        Assert.Equal("Traders", World.Setting<string>("Map", "Hidden Pin Kinds").Value);
        Assert.False(scene.Map.m_visibleIconTypes[(int)traders]);
        Assert.True(scene.Map.m_visibleIconTypes[(int)PinKinds.Type(6)]);
        World.Wait(0.1f);
        // The chip of a hidden kind stays active, so it can be clicked back on.
        Assert.True(chip.gameObject.activeSelf);
        Scene.Click(chip);
        Assert.Equal("", World.Setting<string>("Map", "Hidden Pin Kinds").Value);
        Assert.True(scene.Map.m_visibleIconTypes[(int)traders]);

        // A right click opens the pin list filtered to that kind. RemoveAt(0) removes the first
        // listed pin from the map itself, not just from the list.
        Scene.Click(chip, PointerEventData.InputButton.Right);
        PinList list = Scene.View.List;
        Assert.Equal("Traders", list._name);
        Assert.Equal(new[] { "Haldor", "Hildir" }, list.Pins.Select(pin => pin.m_name));
        list.RemoveAt(0);
        Assert.Equal(new[] { "Hildir", "Runestone" }, scene.Names);
    }

    [Fact]
    public void Kind_pins_are_saved_and_shared_as_dots_and_kept_off_kinds_stay_home()
    {
        using var scene = new Scene();
        scene.AddPin("Haldor", 10, 0, PinKinds.Type(0));
        scene.AddPin("Crypt", 20, 0, PinKinds.Type(1));
        scene.AddPin("Home", 30, 0, Minimap.PinType.Icon1);
        // Kind pins are written with type 3 whatever their kind, and the plain Icon1 pin with 1.
        // The live pin keeps its kind type, as the next line checks.
        Assert.Equal(new[] { ("Haldor", 3), ("Crypt", 3), ("Home", 1) }, Written(scene.Map.GetMapData()));
        Assert.Equal(PinKinds.Type(0), scene.Pin("Haldor").m_type);

        // Names are matched whatever their case and spacing; a name of no kind is left alone.
        World.Setting<string>("Map", "Kinds Kept Off Cartography Tables").Value = " dungeons ;Trolls";
        // Shared data drops only the dungeon-kind Crypt. Locally that pin stays saved and keeps
        // its kind.
        Assert.Equal(new[] { ("Haldor", 3), ("Home", 1) }, Written(scene.Map.GetSharedMapData(null)));
        Assert.True(scene.Pin("Crypt").m_save);
        Assert.Equal(PinKinds.Type(1), scene.Pin("Crypt").m_type);
    }

    [Fact]
    public void Pin_looked_at_pins_what_the_camera_sees_by_its_name_or_removes_the_pin_there()
    {
        using var scene = new Scene();
        scene.Add<GameCamera>("GameCamera", Vector3.zero, false);
        // The chest stands 10 m ahead with a 2 m box, so its near face is at z 9, which is where
        // the pin lands. The bold tags are stripped, giving "Chest".
        var chest = scene.Add<Container>("chest", new Vector3(0f, 2f, 10f));
        chest.m_name = "<b>Chest</b>";
        chest.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        World.Wait(0.1f);
        Scene.Press(KeyCode.P);
        Assert.Equal("Pinned Chest", World.Messages.Last());
        Minimap.PinData pin = scene.Pin("Chest");
        Assert.Equal(new Vector3(0f, 2f, 9f), pin.m_pos);
        Assert.True(pin.m_save);
        Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
        // A second press at the same spot removes the pin instead of adding another.
        Scene.Press(KeyCode.P);
        Assert.Equal("Pin removed", World.Messages.Last());
        Assert.Empty(scene.Map.m_pins);

        // Something with no hover name takes its piece's name.
        UnityEngine.Object.Destroy(chest);
        chest.gameObject.AddComponent<Piece>().m_name = "Workbench";
        World.Setting<Minimap.PinType>("Map", "Pin Looked-At Icon").Value = Minimap.PinType.Icon4;
        Scene.Press(KeyCode.P);
        Assert.Equal(Minimap.PinType.Icon4, scene.Pin("Workbench").m_type);

        // Not with a building tool in hand.
        Scene.Player.m_buildPieces = scene.Add<PieceTable>("hammer", Vector3.zero, false);
        int told = World.Messages.Count;
        Scene.Press(KeyCode.P);
        Assert.Equal(told, World.Messages.Count);
        Scene.Player.m_buildPieces = null;

        // With the object inactive nothing is hit. The player gets a centre message and the
        // Workbench pin stays the only one.
        chest.gameObject.SetActive(false);
        Scene.Press(KeyCode.P);
        Assert.Equal((MessageHud.MessageType.Center, "Nothing to pin there"), Scene.Player.Messages.Last());
        Assert.Single(scene.Map.m_pins);
    }

    [Fact]
    public void Places_in_reach_get_their_kinds_pin_once_and_a_removed_one_stays_gone()
    {
        using var scene = new Scene();
        // Locations are recognised by their prefab names. The vendor becomes a trader-kind pin.
        // The camp is named from its discover label. The runestone at 150 m is out of the default
        // reach, and the dolmen at 20 m never gets a pin.
        scene.Add<Location>("Vendor_BlackForest(Clone)", new Vector3(30f, 0f, 0f), false);
        scene.Add<Location>("GoblinCamp2(Clone)", new Vector3(0f, 0f, -50f), false).m_discoverLabel = "Fuling camp";
        scene.Add<Location>("Runestone_Meadows(Clone)", new Vector3(150f, 0f, 0f), false);
        scene.Add<Location>("Dolmen1(Clone)", new Vector3(0f, 0f, 20f), false);
        // The item sits 500 m below so it plays no part itself. Its shared name names the resource
        // pin, and the two bushes 5 m apart give only one.
        var berries = scene.Add<ItemDrop>("Raspberry", new Vector3(0f, -500f, 0f), false);
        berries.m_itemData.m_shared.m_name = "Raspberries";
        foreach (float x in new[] { 10f, 15f })
        {
            scene.Add<Pickable>("bush", new Vector3(x, 0f, 10f)).m_itemPrefab = berries.gameObject;
        }
        World.Setting<bool>("Auto Pins", "Pin Resources").Value = true;
        // " raspberry " matches the Raspberry prefab despite the case and spaces.
        World.Setting<string>("Auto Pins", "Resource Items").Value = " raspberry ;Thistle";
        World.Wait(3.1f);
        Assert.Equal(new[] { "Haldor", "Fuling camp", "Raspberries" }, scene.Names);
        Assert.Equal(PinKinds.Type(0), scene.Pin("Haldor").m_type);
        Assert.Equal(PinKinds.Type(2), scene.Pin("Fuling camp").m_type);
        Assert.Equal(PinKinds.Type(4), scene.Pin("Raspberries").m_type);
        // Each place pinned is recorded in the player's custom data as kind@x,z. That record is
        // why the trader pin, once removed, is not put back on the next scan.
        Assert.Contains("Traders@30,0", Scene.Player.m_customData["cybedex.lanvilin.autopins"]);

        scene.Map.RemovePin(scene.Pin("Haldor"));
        // A pin saved as a dot, read back from the save, gets its kind again.
        scene.Pin("Fuling camp").m_type = Minimap.PinType.Icon3;
        // Widening the radius to 200 m brings the runestone at 150 m in reach.
        World.Setting<float>("Auto Pins", "Discover Radius").Value = 200f;
        World.Wait(3.1f);
        Assert.Equal(new[] { "Fuling camp", "Raspberries", "Runestone" }, scene.Names);
        Assert.Equal(PinKinds.Type(2), scene.Pin("Fuling camp").m_type);
        Assert.Equal(PinKinds.Type(6), scene.Pin("Runestone").m_type);
    }

    [Fact]
    public void Logging_in_again_with_the_same_pins_gives_a_kind_pin_read_back_as_a_dot_its_kind()
    {
        using var scene = new Scene();
        scene.Add<Location>("Vendor_BlackForest(Clone)", new Vector3(30f, 0f, 0f), false);
        // Pinned, then the count seen once more.
        World.Wait(6.1f);
        // The custom data is copied so the new player object can be given the same records after
        // the old one is destroyed.
        var saved = new Dictionary<string, string>(Scene.Player.m_customData);
        UnityEngine.Object.Destroy(Scene.Player.gameObject);
        scene.Pin("Haldor").m_type = Minimap.PinType.Icon3;
        World.Wait(3.1f);
        World.Player = new GameObject("Player").AddComponent<Player>();
        foreach (var pair in saved) World.Player.m_customData[pair.Key] = pair.Value;
        World.Wait(3.1f);
        // The kind is restored, and no second pin is added for the recorded place.
        Assert.Equal(new[] { "Haldor" }, scene.Names);
        Assert.Equal(PinKinds.Type(0), scene.Pin("Haldor").m_type);
    }

    [Fact]
    public void The_done_key_crosses_out_the_dungeon_at_hand_and_SeneaL_UIs_own_dungeon_pins()
    {
        using var scene = new Scene();
        // With ore detection off, SeneaLUI adds no dungeon pins of its own during the first half.
        SeneaLUI.Plugin.OreDetect.Value = false;
        scene.Add<Location>("Crypt4(Clone)", new Vector3(40f, 0f, 0f), false);
        World.Wait(3.1f);
        Minimap.PinData crypt = scene.Pin("Burial Chambers");
        Assert.Equal(PinKinds.Type(1), crypt.m_type);
        // The player at the origin is 40 m from the crypt, too far to mark it. At 35 m, 5 m away,
        // the K key toggles m_checked on and then off.
        Scene.Press(KeyCode.K);
        Assert.Equal("Stand in or at a pinned dungeon to mark it done", World.Messages.Last());
        Scene.Player.transform.position = new Vector3(35f, 0f, 0f);
        Scene.Press(KeyCode.K);
        Assert.Equal("Burial Chambers marked done", World.Messages.Last());
        Assert.True(crypt.m_checked);
        Scene.Press(KeyCode.K);
        Assert.Equal("Burial Chambers marked not done", World.Messages.Last());
        Assert.False(crypt.m_checked);

        // Once unlocked, SeneaL UI's ore detection pins dungeons itself, with pins it does not save.
        World.Wait(2.5f);
        SeneaLUI.Plugin.OreDetect.Value = true;
        Assert.True(SeneaLUI.Net.Policy.CanOreDetect);
        scene.Add<Location>("SunkenCrypt3(Clone)", new Vector3(0f, 0f, 80f), false);
        // SeneaLUI's pin is made with save false. The location at the same spot gets no second pin
        // from this plugin, as the names show.
        Minimap.PinData seneaL = scene.Map.AddPin(new Vector3(0f, 0f, 80f), MapPins.Dungeon, "Dungeon", false, false);
        Scene.Player.transform.position = new Vector3(0f, 0f, 75f);
        World.Wait(3.1f);
        Assert.Equal(new[] { "Burial Chambers", "Dungeon" }, scene.Names);
        Scene.Press(KeyCode.K);
        Assert.Equal("Dungeon marked done", World.Messages.Last());
        Assert.True(seneaL.m_checked);
        // Done dungeons are stored as "x,z". The crypt was set back to not done, so only the new
        // one at 0,80 is listed.
        Assert.Equal("0,80", Scene.Player.m_customData["cybedex.lanvilin.dungeonsdone"]);
    }

    [Fact]
    public void Portals_ships_and_carts_carry_pins_that_follow_them_and_go_with_them()
    {
        using var scene = new Scene();
        // The portal pin takes its tag as name and uses Icon4. The ship and cart get Icon3 pins
        // named "Ship" and "Cart".
        var portal = scene.Add<TeleportWorld>("portal", new Vector3(10f, 0f, 0f));
        portal.m_nview.GetZDO().Set(ZDOVars.s_tag, "Home");
        var ship = scene.Add<Ship>("ship", new Vector3(0f, 0f, 20f));
        scene.Add<Vagon>("cart", new Vector3(-10f, 0f, 0f));
        // Nothing to follow without a network view.
        scene.Add<Ship>("ghost", new Vector3(0f, 0f, -20f), false);
        World.Wait(2.1f);
        Assert.Equal(new[] { ("Home", Minimap.PinType.Icon4), ("Ship", Minimap.PinType.Icon3), ("Cart", Minimap.PinType.Icon3) },
            scene.Map.m_pins.Select(pin => (pin.m_name, pin.m_type)));
        // While live ship pins are on, SeneaLUI's own ship mapping is off.
        Assert.False(SeneaLUI.Plugin.MapShips.Value);

        ship.transform.position = new Vector3(0f, 0f, 30f);
        // Retagging the portal renames its pin and the pin's label, so no "Home" pin is left.
        portal.SetText("Base");
        World.Wait(2.1f);
        Assert.Equal(new Vector3(0f, 0f, 30f), scene.Pin("Ship").m_pos);
        Assert.Equal("Base", scene.Pin("Base").m_NamePinData.PinNameText.text);
        Assert.Null(scene.Pin("Home"));

        // Both the ZDO and the object are removed; the pin goes with them on the next pass.
        ZDOMan.instance.DestroyZDO(ship.m_nview.GetZDO());
        UnityEngine.Object.Destroy(ship.gameObject);
        World.Wait(2.1f);
        Assert.Equal(new[] { "Base", "Cart" }, scene.Names);

        // Turning live ship pins off gives ship mapping back to SeneaLUI. Portal mapping stays off
        // because live portal pins are still on.
        World.Setting<bool>("Live Pins", "Live Ship Pins").Value = false;
        World.Wait(0.1f);
        Assert.True(SeneaLUI.Plugin.MapShips.Value);
        Assert.False(SeneaLUI.Plugin.MapPortals.Value);
    }

    [Fact]
    public void Writing_a_sign_pins_its_text_renames_the_pin_and_clearing_it_removes_it()
    {
        using var scene = new Scene();
        var sign = scene.Add<Sign>("sign", new Vector3(5f, 0f, 5f));
        const string Long = "Copper mine entrance, down the hill and past the old tower";
        sign.SetText("<color=red>" + Long + "</color>");
        // The colour tags are stripped and the text cut to 40 characters and trimmed. That cut
        // ends on a space after "and", so the pin reads "Copper mine entrance, down the hill and".
        Assert.Equal(new[] { Long.Substring(0, 40).Trim() }, scene.Names);
        sign.SetText("Tin");
        Assert.Equal(new[] { "Tin" }, scene.Names);
        Assert.True(scene.Pin("Tin").m_save);
        sign.SetText("");
        Assert.Empty(scene.Map.m_pins);

        // Looked-at signs are pinned only with From Hover, and only the readable ones.
        var ferry = scene.Add<Sign>("ferry", new Vector3(-5f, 0f, 5f));
        ferry.m_nview.GetZDO().Set(ZDOVars.s_text, "Ferry");
        var hidden = scene.Add<Sign>("hidden", new Vector3(-9f, 0f, 5f));
        hidden.m_nview.GetZDO().Set(ZDOVars.s_text, "Secret");
        hidden.m_isViewable = false;
        // Ferry is hovered while From Hover is off and nothing is pinned. Once the setting is on
        // it is pinned during the next wait. The unviewable sign hovered after that gets no pin.
        Scene.Player.m_hovering = ferry.gameObject;
        World.Wait(0.1f);
        Assert.Empty(scene.Map.m_pins);
        World.Setting<bool>("Map", "Sign Pins From Hover").Value = true;
        World.Wait(0.1f);
        Scene.Player.m_hovering = hidden.gameObject;
        World.Wait(0.1f);
        Assert.Equal(new[] { "Ferry" }, scene.Names);

        // With Sign Pins off, writing a sign no longer pins it.
        World.Setting<bool>("Map", "Sign Pins").Value = false;
        sign.SetText("Iron");
        Assert.Null(scene.Pin("Iron"));
    }

    [Fact]
    public void Reading_a_table_takes_other_players_pins_only_as_set()
    {
        using var scene = new Scene();
        var table = scene.Add<MapTable>("table", Vector3.zero);
        scene.AddPin("Near camp", 50, 0, owner: 77);
        scene.AddPin("Far camp", 900, 0, owner: 77);
        scene.AddPin("My far camp", 800, 0);
        // The table is written once with all three pins. Each Read then removes the owner-77 pins
        // before reading again.
        table.OnWrite(null, Scene.Player, null);
        List<string> Read(bool take, float within)
        {
            foreach (Minimap.PinData pin in scene.Map.m_pins.Where(pin => pin.m_ownerID == 77).ToList()) scene.Map.RemovePin(pin);
            World.Setting<bool>("Cartography", "Take Pins From Tables").Value = take;
            World.Setting<float>("Cartography", "Take Pins Within Meters").Value = within;
            table.OnRead(null, Scene.Player, null, false);
            return scene.Names;
        }
        Assert.Equal(new[] { "My far camp" }, Read(false, 0f));
        // Near camp at 50 m is within 100 m and Far camp at 900 m is not. My far camp is the
        // player's own and is never removed.
        Assert.Equal(new[] { "My far camp", "Near camp" }, Read(true, 100f));
        // A distance below zero is taken as none.
        Assert.Equal(new[] { "My far camp", "Near camp", "Far camp" }, Read(true, -5f));
    }

    [Fact]
    public void A_death_pin_near_you_goes_once_its_grave_is_gone()
    {
        using var scene = new Scene();
        // The grave at 12 m keeps the death pin 2 m from it. The death pin at -20 has no grave and
        // goes. The one at 100 m is left alone. The camp pin is no death pin.
        var grave = scene.Add<TombStone>("grave", new Vector3(12f, 0f, 0f));
        scene.AddPin("kept", 10, 0, Minimap.PinType.Death);
        scene.AddPin("recovered", -20, 0, Minimap.PinType.Death);
        scene.AddPin("far", 100, 0, Minimap.PinType.Death);
        scene.AddPin("camp", -21, 0);
        World.Wait(2.1f);
        Assert.Equal(new[] { "kept", "far", "camp" }, scene.Names);
        UnityEngine.Object.Destroy(grave.gameObject);
        World.Wait(2.1f);
        Assert.Equal(new[] { "far", "camp" }, scene.Names);
    }

    [Fact]
    public void Moving_the_spawn_point_leaves_an_old_bed_pin_once()
    {
        using var scene = new Scene();
        PlayerProfile profile = scene.Add<Game>("Game", Vector3.zero, false).GetPlayerProfile();
        void Bed(float x)
        {
            profile.SetCustomSpawnPoint(new Vector3(x, 0f, 0f));
            World.Wait(2.1f);
        }
        // A 3 m move leaves no pin. The move to 300 leaves "Old Bed" at 103 with Icon1.
        Bed(100f);
        Bed(103f);
        Assert.Empty(scene.Map.m_pins);
        Bed(300f);
        Assert.Equal(new[] { ("Old Bed", new Vector3(103f, 0f, 0f), Minimap.PinType.Icon1) }, scene.Map.m_pins.Select(pin => (pin.m_name, pin.m_pos, pin.m_type)));
        World.Setting<Minimap.PinType>("Map", "Old Bed Pin Icon").Value = Minimap.PinType.Icon4;
        // Moving back to 103 leaves an Icon4 pin at 300. Moving to 300 again adds nothing, because
        // 103 already has its pin.
        Bed(103f);
        Bed(300f);
        Assert.Equal(new[] { (103f, Minimap.PinType.Icon1), (300f, Minimap.PinType.Icon4) }, scene.Map.m_pins.Select(pin => (pin.m_pos.x, pin.m_type)));
    }

    [Fact]
    public void Tames_and_creatures_being_tamed_carry_pins_until_turned_off()
    {
        using var scene = new Scene();
        var wolf = scene.Add<Character>("wolf", new Vector3(10f, 0f, 0f));
        wolf.m_name = "Wolf";
        wolf.m_tamed = true;
        wolf.m_health = 80f;
        wolf.m_nview.GetZDO().Set(ZDOVars.s_tamedName, "Fang");
        var lox = scene.Add<Character>("lox", new Vector3(20f, 0f, 0f));
        (lox.m_name, lox.m_tamed) = ("Lox", true);
        // Time left out of 100 s gives the taming share: 25 left shows 75%, while the deer with
        // 100 left gets no pin.
        foreach ((string name, float left) in new[] { ("Boar", 25f), ("Deer", 100f) })
        {
            var wild = scene.Add<Character>(name, new Vector3(-10f, 0f, left));
            wild.m_name = name;
            wild.gameObject.AddComponent<Tameable>().m_tamingTime = 100f;
            wild.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        }
        World.Wait(1.1f);
        // A tamed name comes first with the creature's name in brackets. The Lox has no health set
        // and shows 100%.
        Assert.Equal(new[] { "Fang (Wolf) 80%", "Lox 100%", "Boar taming 75%" }, scene.Names);
        Assert.All(scene.Map.m_pins, pin => Assert.Equal((PinKinds.Type(5), false), (pin.m_type, pin.m_save)));

        UnityEngine.Object.Destroy(wolf.gameObject);
        World.Wait(1.1f);
        // A tame that is gone keeps its pin, marked "(last seen)", until Tames On Map is turned
        // off.
        Assert.Equal("Fang (Wolf) 80% (last seen)", scene.Map.m_pins[0].m_name);
        World.Setting<bool>("Tames", "Tames On Map").Value = false;
        World.Wait(0.1f);
        Assert.Empty(scene.Map.m_pins);
    }
}
