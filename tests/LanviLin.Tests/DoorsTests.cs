/*
 * Each test starts the world, joins a player, builds props with network data through Props, lets
 * game time pass with World.Wait, then checks ZDO values, World.Messages or hover text. The
 * features covered are auto doors, the fuel helper, production alerts, tame hover details and the
 * tame command key, each switched or tuned by its World.Setting entry. Helpers here make doors,
 * fires, stations and creatures; Dispose clears Props after each test, since xUnit makes a new
 * instance per test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

// Auto doors, the fuel helper, production alerts, and tame details with the tame command.
public class DoorsTests : IDisposable
{
    public void Dispose() => Props.Clear();

    /// <summary>
    /// The collider is 0.2 deep along z around the origin, so a player at z -2 stands on one side
    /// and at z 2 on the other.
    /// </summary>
    private static Door Door(Vector3 at)
    {
        var door = Props.Make<Door>("door", at, view: true);
        door.gameObject.layer = LayerMask.NameToLayer("piece");
        door.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        return door;
    }

    /// <summary>
    /// Read from the door's ZDO: 0 is closed, and 1 and -1 are open towards either side, as the
    /// tests assert.
    /// </summary>
    private static int State(Door door) => door.m_nview.GetZDO().GetInt(ZDOVars.s_state);

    /// <summary>
    /// The player starts 8 units in front of the door, where it stays closed, as the first check
    /// after 0.3 s shows.
    /// </summary>
    private static Player Walker()
    {
        World.Setting<bool>("Doors", "Auto Doors").Value = true;
        Player me = World.Join();
        me.transform.position = new Vector3(0f, 0f, -8f);
        return me;
    }

    [Fact]
    public void A_door_opens_as_you_come_near_and_closes_behind_you_unless_someone_stands_in_it()
    {
        World.Start();
        Player me = Walker();
        Door door = Door(Vector3.zero);
        World.Wait(0.3f);
        Assert.Equal(0, State(door));

        me.transform.position = new Vector3(0f, 0f, -2f);
        World.Wait(0.2f);
        Assert.Equal(1, State(door));
        // Through it and on: it closes 1.5 s after you leave it.
        me.transform.position = new Vector3(0f, 0f, 5f);
        // Waits of 1.2 s (still open) then 1.8 s in all (closed) bracket the 1.5 s delay.
        World.Wait(1.2f);
        Assert.Equal(1, State(door));
        World.Wait(0.6f);
        Assert.Equal(0, State(door));

        // Coming back the other way opens it to the other side; a wolf in the doorway holds it open.
        me.transform.position = new Vector3(0f, 0f, 2f);
        World.Wait(0.2f);
        // From the +z side the state is -1, the opposite of the 1 seen from the -z side.
        Assert.Equal(-1, State(door));
        // At z 0.5 the wolf stands in the doorway while the player walks off.
        var wolf = Props.Make<Character>("Wolf", new Vector3(0f, 0f, 0.5f));
        me.transform.position = new Vector3(0f, 0f, -8f);
        // Three seconds is well past the 1.5 s close delay, yet the wolf keeps it open.
        World.Wait(3f);
        Assert.Equal(-1, State(door));
        UnityEngine.Object.Destroy(wolf.gameObject);
        // Within 0.2 s of the wolf going the door shuts, so no fresh 1.5 s delay starts once the
        // doorway clears.
        World.Wait(0.2f);
        Assert.Equal(0, State(door));
    }

    [Theory]
    [InlineData("key")]
    [InlineData("fixed open")]
    [InlineData("ward")]
    [InlineData("open already")]
    [InlineData("off")]
    [InlineData("rule")]
    public void Doors_that_are_not_the_players_to_open_are_left_as_they_are(string why)
    {
        World.Start();
        Player me = Walker();
        Door door = Door(Vector3.zero);
        // Each case gives the door one reason to be left alone; with "open already" the state
        // stays 1 after the walk-away, so a door the helper did not open is not closed either.
        switch (why)
        {
            case "key": door.m_keyItem = Props.Prefab("CryptKey"); break;
            case "fixed open": door.m_canNotBeClosed = true; break;
            case "ward": Props.Make<PrivateArea>("ward").m_creatorID = 99; break;
            case "open already": door.m_nview.GetZDO().Set(ZDOVars.s_state, 1); break;
            case "off": World.Setting<bool>("Doors", "Auto Doors").Value = false; break;
            case "rule": Props.Deny("AutoDoors"); break;
        }
        int before = State(door);
        me.transform.position = new Vector3(0f, 0f, -2f);
        World.Wait(0.3f);
        me.transform.position = new Vector3(0f, 0f, -8f);
        World.Wait(2f);
        // The player came within 2 units and left again; the state must match what it was before
        // the walk.
        Assert.Equal(before, State(door));
    }

    /// <summary>
    /// A fireplace with network data, burning the given fuel item and starting with the given fuel;
    /// a null item stands for a light that takes no fuel.
    /// </summary>
    private static Fireplace Fire(Vector3 at, ItemDrop fuel, float start)
    {
        GameObject go = Props.Make("fire", at);
        go.AddComponent<ZNetView>();
        var fire = go.AddComponent<Fireplace>();
        fire.m_fuelItem = fuel;
        fire.m_startFuel = start;
        return fire;
    }

    private static float Fuel(Fireplace fire) => fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    /// <summary>
    /// Trace: the player carries 4 wood and the chest 10; with chests on, the low fire (3) takes 4
    /// from the bag and 3 from the chest to reach 10, leaving 7; with chests off, or the chest in
    /// use, it gets only the 4 and ends at 7 with the chest untouched.
    /// </summary>
    [Theory]
    [InlineData(true, false, 10f, 7)]
    [InlineData(false, false, 7f, 10)]
    [InlineData(true, true, 7f, 10)]
    public void Fires_below_the_refill_share_are_fed_from_the_inventory_then_from_chests(bool chests, bool chestInUse, float fed, int chestLeft)
    {
        World.Start();
        World.Setting<bool>("Fuel Helper", "Fuel Helper").Value = true;
        World.Setting<bool>("Fuel Helper", "Take Fuel From Chests").Value = chests;
        Player me = World.Join();
        ItemDrop wood = Props.Prefab("Wood");
        Props.Give(me, wood, 4);
        Container chest = Props.Chest(new Vector3(0f, 0f, 4f));
        chest.GetInventory().AddItem(Props.Item("Wood", stack: 10));
        if (chestInUse)
        {
            chest.m_nview.GetZDO().SetOwner(2);
            chest.m_inUse = true;
        }
        Fireplace low = Fire(new Vector3(3f, 0f, 0f), wood, 3f);
        Fireplace half = Fire(new Vector3(-3f, 0f, 0f), wood, 5f);
        // The fire 20 units off and the one without a fuel item stay at 0; the one at 5 is left as
        // it is.
        Fireplace far = Fire(new Vector3(20f, 0f, 0f), wood, 0f);
        Fireplace torch = Fire(new Vector3(0f, 0f, -3f), null, 0f);
        // The player's inventory is drained to 0 in every row.
        World.Wait(2.1f);

        Assert.Equal((fed, 5f, 0f, 0f), (Fuel(low), Fuel(half), Fuel(far), Fuel(torch)));
        Assert.Equal(0, Props.Count(me.GetInventory(), wood));
        Assert.Equal(chestLeft, Props.Count(chest.GetInventory(), wood));
    }

    /// <summary>
    /// A bare station of type T with a ZNetView, so its ZDO can be set directly.
    /// </summary>
    private static T Station<T>(string name, Vector3 at) where T : Component
    {
        GameObject go = Props.Make(name, at);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    [Fact]
    public void Smelters_fermenters_and_cooking_stations_in_range_tell_once_when_done()
    {
        World.Start();
        World.Setting<bool>("General", "Unlock Notice").Value = false;
        World.Join();
        var smelter = Station<Smelter>("smelter", new Vector3(5f, 0f, 0f));
        var farSmelter = Station<Smelter>("far smelter", new Vector3(70f, 0f, 0f));
        var barrel = Station<Fermenter>("barrel", new Vector3(-5f, 0f, 0f));
        var grill = Station<CookingStation>("grill", new Vector3(0f, 0f, 5f));
        // Two slots so that slot0 and slot1 both count.
        grill.m_slots = new Transform[2];
        ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        Zdo(smelter).Set(ZDOVars.s_queued, 2);
        Zdo(farSmelter).Set(ZDOVars.s_queued, 2);
        Zdo(barrel).Set("Content", "Mead");
        // A start time of now means the barrel is not ready; -3000 later puts it far in the past.
        Zdo(barrel).Set("StartTime", (float)World.Net.m_netTime);
        // Nothing is done yet, so the first second gives no message.
        World.Wait(1.1f);
        Assert.Empty(World.Messages);

        Zdo(smelter).Set(ZDOVars.s_queued, 0);
        Zdo(farSmelter).Set(ZDOVars.s_queued, 0);
        World.Wait(1.1f);
        Zdo(barrel).Set("StartTime", -3000f);
        World.Wait(1.1f);
        Zdo(grill).Set("slot0", "Meat");
        Zdo(grill).Set("slot0_status", (int)CookingStation.Status.Done);
        World.Wait(1.1f);
        Zdo(grill).Set("slot1", "Meat");
        Zdo(grill).Set("slot1_status", (int)CookingStation.Status.Burnt);
        // Each station tells once despite the long wait, and the smelter 70 units away stays
        // silent.
        World.Wait(3f);
        Assert.Equal(new[]
        {
            "Smelter finished its queue", "Fermentation barrel is ready", "Food done on the Cooking station", "Food burnt on the Cooking station"
        }, World.Messages);
    }

    [Fact]
    public void A_cooking_station_tells_done_and_burnt_each_when_its_own_count_rises()
    {
        World.Start();
        World.Setting<bool>("General", "Unlock Notice").Value = false;
        World.Join();
        var oven = Station<CookingStation>("oven", new Vector3(0f, 0f, 5f));
        oven.m_name = "Stone oven";
        oven.m_slots = new Transform[3];
        ZDO zdo = oven.GetComponent<ZNetView>().GetZDO();
        // Sets one slot's item and status, then waits so each change is seen on its own.
        void Slot(int slot, CookingStation.Status status)
        {
            zdo.Set("slot" + slot, "Bread");
            zdo.Set("slot" + slot + "_status", (int)status);
            World.Wait(1.1f);
        }
        World.Wait(1.1f);
        Slot(0, CookingStation.Status.Burnt);
        Slot(1, CookingStation.Status.Done);
        Slot(2, CookingStation.Status.Burnt);
        // The second burnt message comes after a done one, showing burnt and done are counted
        // apart and each rise of a count tells again.
        Assert.Equal(new[] { "Food burnt on the Stone oven", "Food done on the Stone oven", "Food burnt on the Stone oven" }, World.Messages);
    }

    [Fact]
    public void Switched_off_alerts_a_short_range_and_stations_done_before_they_are_seen_stay_quiet()
    {
        // Three reasons for silence: smelting alerts are off, the range is cut to 10 so the barrel
        // at 20 is out, and the near barrel is already done when first seen.
        World.Start();
        World.Setting<bool>("Alerts", "Smelting Done Alert").Value = false;
        World.Setting<float>("Alerts", "Production Alert Range").Value = 10f;
        World.Join();
        var smelter = Station<Smelter>("smelter", new Vector3(5f, 0f, 0f));
        var barrel = Station<Fermenter>("barrel", new Vector3(-5f, 0f, 0f));
        var farBarrel = Station<Fermenter>("far barrel", new Vector3(20f, 0f, 0f));
        smelter.m_nview.GetZDO().Set(ZDOVars.s_queued, 2);
        farBarrel.m_nview.GetZDO().Set("Content", "Mead");
        barrel.m_nview.GetZDO().Set("Content", "Mead");
        barrel.m_nview.GetZDO().Set("StartTime", -3000f);
        World.Wait(1.1f);
        smelter.m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
        farBarrel.m_nview.GetZDO().Set("StartTime", -3000f);
        World.Wait(2f);
        Assert.Empty(World.Messages);
    }

    // A creature with its network data, as the game spawns it.
    private static Character Creature(Vector3 at, bool tamed, bool tameable = true)
    {
        // The tameable flag decides whether a Tameable is added; when it is, it is made
        // commandable.
        GameObject go = Props.Make("Wolf", at);
        go.AddComponent<ZNetView>();
        var wolf = go.AddComponent<Character>();
        wolf.m_name = "Wolf";
        wolf.m_tamed = tamed;
        if (tameable) go.AddComponent<Tameable>().m_commandable = true;
        return wolf;
    }

    [Fact]
    public void A_tames_hover_shows_feeding_taming_growing_and_offspring()
    {
        World.Start();
        World.Join();
        // Net time is set high enough that subtracting up to 700 s still gives a valid time.
        World.Net.m_netTime = 10000d;
        Character wolf = Creature(new Vector3(3f, 0f, 0f), tamed: false);
        var tame = wolf.GetComponent<Tameable>();
        tame.m_fedDuration = 600f;
        ZDO zdo = wolf.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
        // Fed 100 s ago with a 600 s fed duration leaves 500 s, shown as 8m 20s.
        Assert.Equal("Wolf\n<size=85%>Fed for 8m 20s\nTamed in 30m 0s while fed and calm</size>", tame.GetHoverText());
        // 700 s since feeding is past 600, so the tame reads Hungry and the 45 s taming time left
        // waits for food.
        zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().AddSeconds(-700).Ticks);
        zdo.Set(ZDOVars.s_tameTimeLeft, 45f);
        Assert.Equal("Wolf\n<size=85%>Hungry\nTaming paused, 45s left once fed</size>", tame.GetHoverText());

        wolf.m_tamed = true;
        wolf.gameObject.AddComponent<Growup>().m_growTime = 7200f;
        wolf.gameObject.AddComponent<BaseAI>();
        wolf.gameObject.AddComponent<Procreation>().m_pregnancyDuration = 90f;
        zdo.Set(ZDOVars.s_lovePoints, 2);
        // A 7200 s grow time reads 2h 0m.
        Assert.Equal("Wolf\n<size=85%>Hungry\nGrows up in 2h 0m\nLove 2/4</size>", tame.GetHoverText());
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-30).Ticks);
        // Pregnant 30 s into a 90 s pregnancy leaves 60 s, shown as 1m 0s, and the Love line gives
        // way to it.
        Assert.Equal("Wolf\n<size=85%>Hungry\nGrows up in 2h 0m\nOffspring in 1m 0s</size>", tame.GetHoverText());

        // A tamed young one without a Tameable of its own gets its name and growing time.
        Character pup = Creature(new Vector3(4f, 0f, 0f), tamed: true, tameable: false);
        pup.gameObject.AddComponent<Growup>();
        pup.gameObject.AddComponent<BaseAI>();
        Assert.Equal("Wolf\n<size=85%>Grows up in 1m 0s</size>", pup.GetHoverText());

        World.Setting<bool>("Tames", "Tame Details").Value = false;
        // With Tame Details off the tame shows only its name and the pup nothing.
        Assert.Equal(("Wolf", ""), (tame.GetHoverText(), pup.GetHoverText()));
    }

    [Fact]
    public void The_tame_command_key_calls_nearby_tames_to_follow_then_to_stay()
    {
        World.Start();
        Player me = World.Join();
        me.m_playerName = "Ragnar";
        // The command is Left Alt with U.
        void Command() => Props.Press(KeyCode.LeftAlt, KeyCode.U);
        string Follows(Character c) => c.m_nview.GetZDO().GetString(ZDOVars.s_follow);
        Command();
        Assert.Equal("No tame nearby takes commands", World.Messages.Last());

        Character near = Creature(new Vector3(5f, 0f, 0f), tamed: true);
        Character farther = Creature(new Vector3(0f, 0f, 10f), tamed: true);
        Character wild = Creature(new Vector3(3f, 0f, 0f), tamed: false);
        Character away = Creature(new Vector3(30f, 0f, 0f), tamed: true);
        near.GetComponent<Tameable>().Command(me);
        // The near tame already follows, yet the first press counts both tames in range as
        // following; the wild one and the one 30 units off are skipped.
        Command();
        Assert.Equal("2 tames follow you", World.Messages.Last());
        Assert.Equal(("Ragnar", "Ragnar", "", ""), (Follows(near), Follows(farther), Follows(wild), Follows(away)));
        Command();
        Assert.Equal("2 tames stay", World.Messages.Last());
        Assert.Equal(("", ""), (Follows(near), Follows(farther)));
        // U alone is not the command; the range is the setting's.
        Props.Press(KeyCode.U);
        // Three messages so far: the no-tame notice, follow and stay; U alone adds none.
        Assert.Equal(3, World.Messages.Count);
        World.Setting<float>("Tames", "Tame Command Range").Value = 6f;
        Command();
        // With range 6 only the tame 5 units away answers; the one at 10 is out.
        Assert.Equal("1 tame follows you", World.Messages.Last());
    }
}
