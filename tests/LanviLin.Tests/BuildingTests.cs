/*
 * Tests for the building, tool swap and accessibility features, which work through World, Input
 * and the game's components. Props makes each world object through Make and keeps it in one static
 * list. After every test, BuildingTests.Dispose calls Props.Clear, which destroys those objects,
 * releases keys left held and steps the engine once. Each test first calls World.Start, usually
 * World.Join for a player, then sets options through World.Setting or host rules through
 * Props.Deny. It presses keys with Props.Press or Input, lets time pass with World.Wait, and
 * checks game fields and the last entry of World.Messages. Objects made by Object.Instantiate are
 * outside the list, so Sweep removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Hud;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanviLin.Tests;

// The world objects the building, doors, tames and portals tests make, and taken away after each test.
internal static class Props
{
    /// <summary>
    /// Every object made through Make lands here, including those from the generic overload,
    /// Prefab, Hammer and Chest, so that Clear can destroy it; objects from Object.Instantiate are
    /// not in it.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();

    /// <summary>
    /// The position is set before parenting, and the parenting keeps the world position, so at is a
    /// world position even when a parent is given.
    /// </summary>
    public static GameObject Make(string name, Vector3 at = default, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        if (parent != null) go.transform.SetParent(parent, true);
        Made.Add(go);
        return go;
    }

    /// <summary>
    /// With view set, a ZNetView goes on the object ahead of T; Chest uses this for containers.
    /// </summary>
    public static T Make<T>(string name, Vector3 at = default, bool view = false) where T : Component
    {
        GameObject go = Make(name, at);
        if (view) go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Runs from each test's Dispose. It destroys everything made, empties the list so the next
    /// test starts from none, and releases W, LeftShift and LeftAlt, which a test failing midway
    /// could leave pressed. It then steps the engine once.
    /// </summary>
    public static void Clear()
    {
        foreach (GameObject go in Made) Object.Destroy(go);
        Made.Clear();
        foreach (KeyCode key in new[] { KeyCode.W, KeyCode.LeftShift, KeyCode.LeftAlt }) Input.Release(key);
        Engine.Step();
    }

    public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int stack = 1)
    {
        var item = new ItemDrop.ItemData { m_stack = stack };
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = type;
        // Every item made here has a max stack of 50.
        item.m_shared.m_maxStackSize = 50;
        return item;
    }

    // An item prefab, as ObjectDB and the pieces hold them.
    public static ItemDrop Prefab(string name, string shown = null, bool teleportable = true)
    {
        // Parked at y -500, away from the test scenes near the origin.
        var drop = Make<ItemDrop>(name, new Vector3(0f, -500f, 0f));
        drop.m_itemData = Item(shown ?? name);
        drop.m_itemData.m_shared.m_teleportable = teleportable;
        // m_dropPrefab points back at this same object.
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    public static void Give(Player player, ItemDrop prefab, int amount)
    {
        // Works on the clone, not on prefab.m_itemData itself, before setting the amount.
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_stack = amount;
        player.GetInventory().AddItem(item);
    }

    /// <summary>
    /// Counts by the item's shown name (m_shared.m_name), which Prefab can set apart from the
    /// object name.
    /// </summary>
    public static int Count(Inventory inventory, ItemDrop prefab) => inventory.CountItems(prefab.m_itemData.m_shared.m_name);

    // A hammer in hand: place mode.
    public static void Hammer(Player player)
    {
        // A tool with a PieceTable in m_buildPieces; the table is an empty object named Pieces,
        // made through Props so it is destroyed too.
        ItemDrop.ItemData hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool);
        hammer.m_shared.m_buildPieces = Make<PieceTable>("Pieces");
        player.GetInventory().AddItem(hammer);
        player.EquipItem(hammer);
    }

    public static Container Chest(Vector3 at, int width = 4, int height = 2)
    {
        var chest = Make<Container>("Chest", at, view: true);
        chest.m_inventory = new Inventory("Chest", null, width, height);
        return chest;
    }

    /// <summary>
    /// All keys go down together, stay down through one 0.1 s wait and come up together, so a test
    /// sees one press of the combination.
    /// </summary>
    public static void Press(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        World.Wait(0.1f);
        foreach (KeyCode key in keys) Input.Release(key);
    }

    // The host's rules arrive, turning off the features named.
    public static void Deny(params string[] keys) => CardsTests.Rules(keys.Select(key => (key, false)).ToArray());
}

// The build camera, placement rules, build menu sections, two crafting placements, undo remove, tool swap and
// the accessibility switches.
public class BuildingTests : IDisposable
{
    /// <summary>
    /// Runs after every test, so objects made through Props do not carry into the next test.
    /// </summary>
    public void Dispose() => Props.Clear();

    /// <summary>
    /// The eye is a child 1.6 m above the player, kept in world place and set as m_eye; the
    /// distance checks on the camera measure from it.
    /// </summary>
    private static (Player Me, GameCamera Camera) Builder()
    {
        Player me = World.Join();
        var eye = Props.Make("Eye", new Vector3(0f, 1.6f, 0f));
        eye.transform.SetParent(me.transform, true);
        me.m_eye = eye.transform;
        return (me, Props.Make<GameCamera>("GameCamera"));
    }

    [Fact]
    public void The_build_camera_key_flies_the_camera_within_its_range_while_building()
    {
        World.Start();
        (Player me, GameCamera camera) = Builder();
        // Without a building tool the key does nothing.
        Props.Press(KeyCode.O);
        Assert.Empty(World.Messages);

        Props.Hammer(me);
        Props.Press(KeyCode.O);
        Assert.Equal("Build camera on", World.Messages.Last());
        // 40 is the placing reach while the build camera is on; after switching it off the test
        // expects 5 again.
        Assert.Equal(40f, me.m_maxPlaceDistance);
        Vector3 start = camera.transform.position;
        Input.Press(KeyCode.W);
        World.Wait(1f);
        // One second of W moves the camera about 8 m along z, so the plain flying speed is about 8
        // m/s; the range allows for frame steps.
        Assert.InRange(camera.transform.position.z - start.z, 7.9f, 8.1f);
        // Run flies three times as fast, held at 30 m from the character's eye.
        Input.Press(KeyCode.LeftShift);
        World.Wait(2f);
        // Two seconds at 24 m/s would carry the camera far past 30 m, so equality to three places
        // shows it is held at that distance.
        Assert.Equal(30f, Vector3.Distance(me.m_eye.position, camera.transform.position), 3);
        // The character stands still meanwhile.
        me.SetControls(Vector3.forward, true, false, true, false, false);
        Assert.Equal(Vector3.zero, me.m_moveDir);
        Input.Release(KeyCode.W);
        Input.Release(KeyCode.LeftShift);

        Props.Press(KeyCode.O);
        Assert.Equal("Build camera off", World.Messages.Last());
        Assert.Equal(5f, me.m_maxPlaceDistance);
        // With the camera off, the same input moves the character again.
        me.SetControls(Vector3.forward, false, false, false, false, false);
        Assert.Equal(Vector3.forward, me.m_moveDir);
        // Back on the game's own camera.
        Assert.Equal(me.transform.position + Vector3.up * 2f, camera.transform.position);
    }

    [Theory]
    [InlineData("tool")]
    [InlineData("hit")]
    [InlineData("death")]
    [InlineData("setting")]
    [InlineData("rule")]
    public void The_build_camera_stops_by_itself(string why)
    {
        World.Start();
        (Player me, _) = Builder();
        Props.Hammer(me);
        Props.Press(KeyCode.O);
        Assert.True(BuildCamera.Active);
        // Each case ends the build camera another way: dropping the tool, taking a 5 blunt hit,
        // being dead, turning the setting off, or a host rule denying it.
        switch (why)
        {
            case "tool": me.UnequipItem(me.GetRightItem()); break;
            case "hit": me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } }); break;
            case "death": me.m_dead = true; break;
            case "setting": World.Setting<bool>("Building", "Build Camera").Value = false; break;
            case "rule": Props.Deny("BuildCamera"); break;
        }
        // One 0.1 s wait lets the change take effect before the checks.
        World.Wait(0.1f);
        Assert.False(BuildCamera.Active);
        Assert.Equal("Build camera off", World.Messages.Last());
        Assert.Equal(5f, me.m_maxPlaceDistance);
    }

    /// <summary>
    /// The last row shows that only the exact text Accurate enables it: lower case with a trailing
    /// space gives the same result as Vanilla.
    /// </summary>
    [Theory]
    [InlineData("Accurate", true, Player.PlacementStatus.Valid)]
    [InlineData("Vanilla", true, Player.PlacementStatus.MoreSpace)]
    [InlineData("Accurate", false, Player.PlacementStatus.MoreSpace)]
    [InlineData("accurate ", true, Player.PlacementStatus.MoreSpace)]
    public void Station_extensions_go_closer_together_while_placing_as_the_rule_allows(string mode, bool allowed, Player.PlacementStatus status)
    {
        World.Start();
        World.Setting<string>("Building", "Build Restrictions").Value = mode;
        Player me = World.Join();
        if (!allowed) Props.Deny("AccuratePlacement");
        Props.Hammer(me);
        var forge = Props.Make<CraftingStation>("forge");
        forge.m_name = "Forge";
        // An existing extension of the same forge, 1 m from the ghost and so inside the ghost's 2
        // m space requirement.
        Props.Make<StationExtension>("anvils", new Vector3(0f, 0f, 3f)).m_craftingStation = forge;
        var ghost = Props.Make<StationExtension>("ghost", new Vector3(1f, 0f, 3f));
        ghost.m_craftingStation = forge;
        ghost.gameObject.AddComponent<Piece>().m_spaceRequirement = 2f;
        // The ghost is both the piece being placed and an extension of the forge.
        me.m_placementGhost = ghost.gameObject;

        me.UpdatePlacementGhost(false);
        Assert.Equal(status, me.m_placementStatus);
        // Outside the placement the game's rule stands.
        Assert.True(ghost.OtherExtensionInRange(2f));
    }

    [Fact]
    public void Q_and_E_step_through_the_build_menus_sections_when_set()
    {
        World.Start();
        World.Join();
        // The static _instance is saved here and restored in finally, because the menu made below
        // may replace it.
        BuildMenuView before = BuildMenuView._instance;
        var menu = new BuildMenuView { _shown = true };
        menu._chips.AddRange(new[] { "Walls", "Roofs", "Floors" });
        var ui = Props.Make<BuildUi>("BuildUi");
        var tabs = Props.Make("Tabs", default, ui.transform).AddComponent<TabHandler>();
        // Four tabs, so the tab index runs from 0 to 3.
        tabs.m_tabCount = 4;
        try
        {
            // With the setting still off, E moves the tab from 0 to 1 and leaves the section chip
            // at 0.
            Props.Press(KeyCode.E);
            Assert.Equal((1, 0), (tabs.m_selected, menu._chip));

            World.Setting<bool>("Building", "Q And E Change Section").Value = true;
            // E moves the chip from 0 to 1; the two Q presses then take it to 0 and wrap it to 2,
            // the last of the three chips.
            Props.Press(KeyCode.E);
            Assert.Equal((1, 1), (tabs.m_selected, menu._chip));
            Props.Press(KeyCode.Q);
            Props.Press(KeyCode.Q);
            Assert.Equal((1, 2), (tabs.m_selected, menu._chip));
            // While the menu's search box has the keyboard, or the menu is not shown, the tabs change.
            BuildMenuView.Typing = true;
            Props.Press(KeyCode.E);
            BuildMenuView.Typing = false;
            menu._shown = false;
            Props.Press(KeyCode.E);
            // The two E presses take the tab from 1 to 3 while the chip stays at 2.
            Assert.Equal((3, 2), (tabs.m_selected, menu._chip));
        }
        finally
        {
            BuildMenuView._instance = before;
        }
    }

    [Fact]
    public void The_crafting_window_keeps_a_place_beside_the_inventory_and_one_at_a_station()
    {
        World.Start();
        World.Setting<bool>("Interface", "Merge Crafting Elements").Value = false;
        Player me = World.Join();
        var gui = Props.Make<InventoryGui>("InventoryGui");
        var forge = Props.Make<CraftingStation>("forge");
        ConfigFile seneaL = SeneaLUI.Core.Prefs.Cfg;
        seneaL.TryGetEntry("Layout", "CraftingX", out ConfigEntry<float> x);
        seneaL.TryGetEntry("Sizes", "Crafting", out ConfigEntry<float> size);
        // Sets the player's current station and the inventory's open state, then waits 0.1 s so
        // the placement can switch.
        void At(CraftingStation station, bool open = true)
        {
            me.m_currentStation = station;
            gui.m_open = open;
            World.Wait(0.1f);
        }
        try
        {
            At(null);
            (x.Value, size.Value) = (0.2f, 1f);
            At(forge);
            (x.Value, size.Value) = (0.7f, 1.4f);
            At(null);
            // The values set at no station come back after leaving the forge, and the forge's come
            // back on return: two placements are stored apart.
            Assert.Equal((0.2f, 1f), (x.Value, size.Value));
            At(forge);
            Assert.Equal((0.7f, 1.4f), (x.Value, size.Value));
            // Nothing changes while the inventory is closed, until it opens.
            At(null, open: false);
            Assert.Equal(0.7f, x.Value);
            At(null);
            Assert.Equal(0.2f, x.Value);

            // One merged placement stays where it is.
            World.Setting<bool>("Interface", "Merge Crafting Elements").Value = true;
            At(forge);
            // Merged, a visit to the forge keeps x at 0.2, the value left by the last visit with
            // no station.
            Assert.Equal(0.2f, x.Value);
        }
        finally
        {
            // Restores the defaults, since Props.Clear does not touch these config entries.
            x.Value = (float)x.DefaultValue;
            size.Value = (float)size.DefaultValue;
        }
    }

    /// <summary>
    /// A wall prefab costing 2 Wood, parked at y -100 and listed in the ZNetScene's prefabs;
    /// ZoneSystem and ZNetScene objects are made alongside it.
    /// </summary>
    private static (Player Me, Piece Prefab, ItemDrop Wood) Wall()
    {
        Player me = World.Join();
        Props.Hammer(me);
        Props.Make<ZoneSystem>("ZoneSystem");
        var scene = Props.Make<ZNetScene>("ZNetScene");
        ItemDrop wood = Props.Prefab("Wood");
        var prefab = Props.Make<Piece>("wood_wall", new Vector3(0f, -100f, 0f));
        prefab.m_name = "Wood wall";
        prefab.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
        prefab.gameObject.AddComponent<WearNTear>();
        scene.m_prefabs.Add(prefab.gameObject);
        return (me, prefab, wood);
    }

    /// <summary>
    /// Matches on object name and exact position, so a wall put back must land at the same
    /// coordinates.
    /// </summary>
    private static Piece WallAt(Vector3 at) => Piece.s_allPieces.FirstOrDefault(p => p.name == "wood_wall" && p.transform.position == at);

    /// <summary>
    /// Instantiated walls and dropped Wood are not in the Props list, so each undo test destroys
    /// them itself in finally.
    /// </summary>
    private static void Sweep()
    {
        foreach (Piece piece in Piece.s_allPieces.Where(p => p.name == "wood_wall").ToList()) Object.Destroy(piece.gameObject);
        foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d.name == "Wood").ToList()) Object.Destroy(drop.gameObject);
    }

    [Fact]
    public void Undo_remove_puts_back_the_last_removed_piece_and_pays_its_materials()
    {
        World.Start();
        (Player me, Piece prefab, ItemDrop wood) = Wall();
        var at = new Vector3(0f, 0f, 3f);
        try
        {
            GameObject wall = Object.Instantiate(prefab.gameObject);
            wall.transform.position = at;
            me.m_hovering = wall;
            Assert.True(me.RemovePiece());
            // Within one 0.1 s wait, the removed wall must be gone.
            World.Wait(0.1f);
            Assert.Null(WallAt(at));

            // Nothing is carried yet, so the undo is refused for lack of materials.
            Props.Press(KeyCode.Backspace);
            Assert.Equal("You lack what the Wood wall needs", World.Messages.Last());
            Props.Give(me, wood, 3);
            // 25 m away along z: the next press is refused for distance even with wood in hand,
            // and the wall stays gone.
            me.transform.position = new Vector3(0f, 0f, 25f);
            Props.Press(KeyCode.Backspace);
            Assert.Equal("Walk back to the Wood wall to put it back", World.Messages.Last());
            Assert.Null(WallAt(at));

            me.transform.position = Vector3.zero;
            Props.Press(KeyCode.Backspace);
            Assert.Equal("Put back the Wood wall", World.Messages.Last());
            Assert.NotNull(WallAt(at));
            // 3 Wood given, 2 paid for the wall, 1 left.
            Assert.Equal(1, Props.Count(me.GetInventory(), wood));
            // Nothing is left to put back.
            int shown = World.Messages.Count;
            Props.Press(KeyCode.Backspace);
            Assert.Equal(shown, World.Messages.Count);
        }
        finally
        {
            Sweep();
        }
    }

    [Fact]
    public void Undo_remove_keeps_a_piece_in_a_closed_ward_and_skips_another_players_removal()
    {
        World.Start();
        (Player me, Piece prefab, ItemDrop wood) = Wall();
        Props.Give(me, wood, 10);
        var ward = Props.Make<PrivateArea>("ward", new Vector3(0f, 0f, 3f));
        // Creator id 99 is not this player's, and the ward stands at the wall's own position, so
        // the undo is held back while it exists.
        ward.m_creatorID = 99;
        try
        {
            GameObject mine = Object.Instantiate(prefab.gameObject);
            mine.transform.position = new Vector3(0f, 0f, 3f);
            me.m_hovering = mine;
            me.RemovePiece();
            // Another player's hammer is not this player's to undo.
            var other = Props.Make("Other").AddComponent<Player>();
            Props.Hammer(other);
            GameObject theirs = Object.Instantiate(prefab.gameObject);
            theirs.transform.position = new Vector3(2f, 0f, 0f);
            other.m_hovering = theirs;
            other.RemovePiece();

            // First press: the ward blocks putting back this player's wall.
            Props.Press(KeyCode.Backspace);
            Assert.Null(WallAt(new Vector3(0f, 0f, 3f)));
            Object.Destroy(ward.gameObject);
            // With the ward destroyed, the same press now puts the wall back.
            Props.Press(KeyCode.Backspace);
            Assert.NotNull(WallAt(new Vector3(0f, 0f, 3f)));
            // A third press finds nothing more of this player's to undo, so the other player's
            // wall at (2, 0, 0) stays gone.
            Props.Press(KeyCode.Backspace);
            Assert.Null(WallAt(new Vector3(2f, 0f, 0f)));
            // 10 Wood given and 2 paid once leaves 8, so only one wall was put back.
            Assert.Equal(8, Props.Count(me.GetInventory(), wood));
        }
        finally
        {
            Sweep();
        }
    }

    /// <summary>
    /// A tool with the given chop and pickaxe damage and tier, put in the inventory but not
    /// equipped.
    /// </summary>
    private static ItemDrop.ItemData Tool(Player me, string name, float chop, float pickaxe, int tier)
    {
        ItemDrop.ItemData tool = Props.Item(name, ItemDrop.ItemData.ItemType.Tool);
        tool.m_shared.m_damages.m_chop = chop;
        tool.m_shared.m_damages.m_pickaxe = pickaxe;
        tool.m_shared.m_toolTier = tier;
        me.GetInventory().AddItem(tool);
        return tool;
    }

    [Theory]
    [InlineData("tree", 0, "Pickaxe", "Bronze axe")]
    [InlineData("log", 0, "Pickaxe", "Bronze axe")]
    [InlineData("tree", 3, "Pickaxe", "Pickaxe")]
    [InlineData("tree", 0, "Stone axe", "Stone axe")]
    [InlineData("immune log", 0, "Pickaxe", "Pickaxe")]
    [InlineData("deposit", 0, "Stone axe", "Pickaxe")]
    [InlineData("rock", 0, "Bronze axe", "Pickaxe")]
    [InlineData("bush", 0, "Pickaxe", "Bronze axe")]
    [InlineData("off", 0, "Pickaxe", "Pickaxe")]
    public void Striking_with_a_tool_that_cannot_harm_the_target_equips_the_carried_one_that_can(string target, int tier, string hand, string after)
    {
        World.Start();
        // The off row is a tree case with Tool Swap disabled, so the pickaxe stays in hand.
        World.Setting<bool>("Tools", "Tool Swap").Value = target != "off";
        Player me = World.Join();
        Props.Make<GameCamera>("GameCamera");
        // Pickaxe: pickaxe 20, tier 1; Stone axe: chop 15, tier 0; Bronze axe: chop 30, tier 2.
        // Where both axes would do, the rows expect the bronze one, and a tier 3 tree leaves the
        // pickaxe, as no carried tool reaches tier 3.
        var tools = new[] { Tool(me, "Pickaxe", 0f, 20f, 1), Tool(me, "Stone axe", 15f, 0f, 0), Tool(me, "Bronze axe", 30f, 0f, 2) };
        me.EquipItem(tools.First(t => t.m_shared.m_name == hand));
        // Placed 2 m up and 3 m ahead, with a sphere collider.
        GameObject thing = Props.Make(target, new Vector3(0f, 2f, 3f));
        thing.AddComponent<SphereCollider>();
        switch (target)
        {
            case "tree":
            case "off": thing.AddComponent<TreeBase>().m_minToolTier = tier; break;
            case "log": thing.AddComponent<TreeLog>(); break;
            // The immune log's row expects no swap, so the pickaxe stays.
            case "immune log": thing.AddComponent<TreeLog>().m_damages.m_chop = HitData.DamageModifier.Immune; break;
            case "deposit": thing.AddComponent<MineRock5>(); break;
            case "rock": thing.AddComponent<MineRock>(); break;
            // The bush is immune to pickaxe damage, and its row expects the bronze axe.
            case "bush": thing.AddComponent<Destructible>().m_damages.m_pickaxe = HitData.DamageModifier.Immune; break;
        }
        World.Wait(0.1f);

        // No wait follows, so any swap has already happened when StartAttack returns.
        me.StartAttack(null, false);
        Assert.Equal(after, me.GetRightItem().m_shared.m_name);
    }

    [Fact]
    public void Camera_shake_damage_flash_and_smoke_follow_their_settings()
    {
        World.Start();
        World.Join();
        var hud = Props.Make<Hud>("Hud");
        var camera = Props.Make<GameCamera>("GameCamera");
        var smoke = Props.Make<SmokeRenderer>("SmokeRenderer");
        var chunk = Props.Make<ParticleSystem>("chunk");
        var drawn = chunk.gameObject.AddComponent<ParticleSystemRenderer>();
        // The particle system goes into the smoke renderer's first chunk slot; its
        // ParticleSystemRenderer is one of the two renderers Show Smoke switches.
        smoke.m_chunkedParticleSystems[0] = chunk;
        GameObject puff = Props.Make("puff");
        var mesh = puff.AddComponent<MeshRenderer>();
        puff.AddComponent<Smoke>();
        void Play()
        {
            hud.DamageFlash();
            camera.AddShake(camera.transform.position, 10f, 2f, false);
            World.Wait(0.1f);
        }

        Play();
        // The tuple holds flashes so far, shakes held, and whether each of the two smoke renderers
        // draws.
        Assert.Equal((1, 1, true, true), (hud.m_damageFlashes, camera.Shakes.Count, drawn.enabled, mesh.enabled));
        World.Setting<bool>("Accessibility", "Camera Shake").Value = false;
        World.Setting<bool>("Accessibility", "Damage Flash").Value = false;
        World.Setting<bool>("Accessibility", "Show Smoke").Value = false;
        Play();
        // The counts stay at 1 after a second Play, so neither a flash nor a shake was added; both
        // smoke renderers are off.
        Assert.Equal((1, 1, false, false), (hud.m_damageFlashes, camera.Shakes.Count, drawn.enabled, mesh.enabled));
        World.Setting<bool>("Accessibility", "Show Smoke").Value = true;
        Play();
        // Smoke back on re-enables both renderers, while flash and shake stay off and their counts
        // remain 1.
        Assert.Equal((1, 1, true, true), (hud.m_damageFlashes, camera.Shakes.Count, drawn.enabled, mesh.enabled));
    }
}
