/*
 * Tests the tracker window: goals set from the crafting details, a material chip, a skill row and
 * the window's pickers are kept as a semicolon-joined list in the character's custom data, then
 * counted, changed, totalled, paged, shown and hidden. Camp builds each test's world on top of
 * World and records each object it makes, so Dispose can destroy them before leaving. Item, Recipe
 * and Piece write to the player's known lists, so they must come after the join. Tests click
 * handlers directly, let game time pass with World.Wait, then read the window's texts in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace LanviLin.Tests;

/// <summary>
/// A joined world with the HUD, the item database and the scene's prefabs, for the tracker, food and card
/// tests; disposing takes down what it put up.
/// </summary>
internal sealed class Camp : IDisposable
{
    /// <summary>
    /// One sprite with no texture, given as the only icon of every item that Item makes.
    /// </summary>
    public static readonly Sprite Icon = Sprite.Create(null, new Rect(0f, 0f, 1f, 1f), Vector2.zero);

    /// <summary>
    /// Each object Make creates, kept so that Dispose can destroy it.
    /// </summary>
    private readonly List<GameObject> _made = new();
    public readonly ObjectDB Db;
    public readonly ZNetScene Scene;
    public Player Me => World.Player;

    /// <summary>
    /// World.Start resets the settings and leaves an earlier world, and only then does Join spawn
    /// the player that Me returns; with hud false no Hud object is made.
    /// </summary>
    public Camp(bool hud = true)
    {
        World.Start();
        World.Join();
        Db = Make("ObjectDB").AddComponent<ObjectDB>();
        Scene = Make("ZNetScene").AddComponent<ZNetScene>();
        if (hud) Make("Hud").AddComponent<Hud>();
        // Gives the skill tokens their words, so "skill_run" reads "Run" and a skill goal shows as
        // "Run to 20".
        foreach (string skill in new[] { "Swords", "Run" }) Localization.instance.AddWord("skill_" + skill.ToLowerInvariant(), skill);
    }

    /// <summary>
    /// Item, Piece and Creature pass active false for their prefabs; the object is recorded before
    /// it is returned.
    /// </summary>
    public GameObject Make(string name, bool active = true, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.transform.position = at;
        _made.Add(go);
        return go;
    }

    public T Add<T>(string name, Vector3 at = default) where T : Component => Make(name, true, at).AddComponent<T>();

    /// <summary>An item prefab in the database that the player has come across.</summary>
    public ItemDrop Item(string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, Action<ItemDrop.ItemData.SharedData> set = null)
    {
        GameObject go = Make(prefab, false);
        var drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // A token, as the game's items have, that the game's words turn into the prefab's name.
        shared.m_name = "$" + prefab.ToLowerInvariant();
        Localization.instance.AddWord(shared.m_name, prefab);
        shared.m_itemType = type;
        shared.m_maxStackSize = 50;
        shared.m_icons = new[] { Icon };
        // The defaults are written first and set runs after them, so a caller can change any of
        // them, as Piece does to give the Hammer its build table.
        set?.Invoke(shared);
        // The item's own object is its drop prefab, so the clones made by Give point back to the
        // database entry.
        drop.m_itemData.m_dropPrefab = go;
        Db.m_items.Add(go);
        Me.m_knownMaterial.Add(shared.m_name);
        return drop;
    }

    /// <summary>
    /// Each (item, amount) pair becomes one requirement, in the given order; the player knows the
    /// recipe by the crafted item's token, e.g. "$club".
    /// </summary>
    public Recipe Recipe(ItemDrop item, params (ItemDrop Res, int Amount)[] needs)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = item;
        recipe.m_resources = needs.Select(need => new Piece.Requirement { m_resItem = need.Res, m_amount = need.Amount }).ToArray();
        Db.m_recipes.Add(recipe);
        Me.m_knownRecipes.Add(item.m_itemData.m_shared.m_name);
        return recipe;
    }

    /// <summary>
    /// The Hammer's build table, made on the first Piece call and reused after that, so all pieces
    /// share one table and one Hammer item.
    /// </summary>
    private PieceTable _hammer;

    /// <summary>A building piece the player has learned, on the Hammer's table.</summary>
    public Piece Piece(string prefab, int comfort = 0, Piece.ComfortGroup group = global::Piece.ComfortGroup.None, params (ItemDrop Res, int Amount)[] needs)
    {
        // The Hammer is made as a Tool item whose set callback hangs a new inactive PieceTable on
        // it, and that table is kept.
        _hammer ??= Item("Hammer", ItemDrop.ItemData.ItemType.Tool, shared => shared.m_buildPieces = Make("HammerPieces", false).AddComponent<PieceTable>()).m_itemData.m_shared.m_buildPieces;
        GameObject go = Make(prefab, false);
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$" + prefab.ToLowerInvariant();
        Localization.instance.AddWord(piece.m_name, prefab);
        piece.m_comfort = comfort;
        piece.m_comfortGroup = group;
        piece.m_resources = needs.Select(need => new Piece.Requirement { m_resItem = need.Res, m_amount = need.Amount }).ToArray();
        // The piece goes on the Hammer's table and into the scene's prefabs, and the player learns
        // it by its token.
        _hammer.m_pieces.Add(go);
        Scene.m_prefabs.Add(go);
        Me.m_knownRecipes.Add(piece.m_name);
        return piece;
    }

    /// <summary>A creature prefab in the scene, dropping a trophy at the chance.</summary>
    public GameObject Creature(string prefab, ItemDrop trophy = null, float chance = 0.1f)
    {
        // The Character's name is the bare prefab name, not a token; with no trophy, no
        // CharacterDrop is added. The default chance of 0.1 shows in the window as "10% drop".
        GameObject go = Make(prefab, false);
        go.AddComponent<Character>().m_name = prefab;
        if (trophy != null)
        {
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject, m_chance = chance });
        }
        Scene.m_prefabs.Add(go);
        return go;
    }

    /// <summary>The character comes into the world again with this data saved on it, and what it knew.</summary>
    public Player Relog(params (string Key, string Value)[] data)
    {
        // The old player is destroyed and a new one is handed the old known lists themselves; each
        // pair is stored under the mod's key prefix, so ("tracker", "skill:Run=20") lands where
        // Saved reads. One frame then runs with the data in place.
        Player old = Me;
        UnityEngine.Object.Destroy(old.gameObject);
        World.Player = new GameObject("Player").AddComponent<Player>();
        Me.m_knownMaterial = old.m_knownMaterial;
        Me.m_knownRecipes = old.m_knownRecipes;
        foreach (var (key, value) in data) Me.m_customData["cybedex.lanvilin." + key] = value;
        Engine.Step();
        return Me;
    }

    /// <summary>
    /// A clone of the prefab's item data, with its stack set to amount; a null into means the
    /// player's own inventory.
    /// </summary>
    public ItemDrop.ItemData Give(ItemDrop item, int amount, Inventory into = null)
    {
        ItemDrop.ItemData data = item.m_itemData.Clone();
        data.m_stack = amount;
        (into ?? Me.GetInventory()).AddItem(data);
        return data;
    }

    public void Dispose()
    {
        // Items dropped into the world during the test are destroyed too; the list is copied
        // before the loop walks it.
        foreach (ItemDrop dropped in ItemDrop.s_instances.ToList()) UnityEngine.Object.Destroy(dropped.gameObject);
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        World.Leave();
    }

    /// <summary>The texts shown under an object, in order.</summary>
    public static List<string> Texts(Component root) =>
        root == null ? new List<string>() : root.GetComponentsInChildren<TextMeshProUGUI>().Select(text => text.text).ToList();

    /// <summary>
    /// GameObject.Find skips inactive objects, so this is null while the window is hidden, and the
    /// visibility checks rely on that.
    /// </summary>
    public static Transform Shown(string name) => GameObject.Find(name)?.transform;

    /// <summary>A left click on the object, as the event system hands it to its handler.</summary>
    public static void Click(Component target) =>
        target.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });

    /// <summary>
    /// Inactive children are searched too; First throws when no child has the name.
    /// </summary>
    public static RectTransform Child(Component root, string name) =>
        root.GetComponentsInChildren<RectTransform>(true).First(rect => rect.name == name);

    /// <summary>The game's inventory screen, opened.</summary>
    public InventoryGui Inventory()
    {
        // Made through Add, so Dispose removes the screen with the rest.
        var gui = Add<InventoryGui>("InventoryGui");
        gui.Show(null);
        Engine.Step();
        return gui;
    }
}

/// <summary>
/// Each test makes its own Camp and disposes it at the end with using.
/// </summary>
public class TrackerTests
{
    /// <summary>
    /// The saved goal list, or "" when the character has none.
    /// </summary>
    private static string Saved(Player me) => me.m_customData.TryGetValue("cybedex.lanvilin.tracker", out string goals) ? goals : "";

    /// <summary>
    /// The window's texts in order; empty while it is hidden.
    /// </summary>
    private static List<string> Window() => Camp.Texts(Camp.Shown("LanviLin_Tracker"));

    /// <summary>
    /// Goals are saved in the order they are clicked. The star tracks the shown recipe as "Club=1",
    /// the first chip tracks its material at the recipe's amount as "item:Wood=4", and the first
    /// skill row, with Swords at 23.5, tracks "skill:Swords=30".
    /// </summary>
    [Fact]
    public void Goals_come_from_the_star_a_material_chip_a_skill_row_and_a_picker_and_are_kept_on_the_character()
    {
        using var camp = new Camp();
        ItemDrop wood = camp.Item("Wood"), club = camp.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Recipe recipe = camp.Recipe(club, (wood, 4));
        camp.Creature("Boar", camp.Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy));
        camp.Piece("Bench", 0, Piece.ComfortGroup.None, (wood, 10));
        camp.Me.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 23.5f;
        camp.Inventory();
        InventoryGuiPatches.Craft.Show(recipe, 1);
        World.Wait(0.2f);

        // Child also finds inactive objects, so the star is checked to be active before it is
        // clicked.
        RectTransform star = Camp.Child(InventoryGuiPatches.Craft._detailContent, "unlocker.track");
        Assert.True(star.gameObject.activeSelf);
        Camp.Click(star);
        Camp.Click(InventoryGuiPatches.Craft._chips[0].Root);
        Camp.Click(Camp.Child(InventoryGuiPatches.Skills._rows[0].Root, "unlocker.track"));
        Assert.Equal("Club=1;item:Wood=4;skill:Swords=30", Saved(camp.Me));

        // The four pickers below the goals: a trophy, a building piece, a kill count and an item, each by name.
        foreach (RectTransform picker in Camp.Shown("LanviLin_Tracker").GetComponentsInChildren<RectTransform>().Where(rect => rect.name == "select").ToList())
        {
            // The pickers are listed once before the loop; each click opens a popup named
            // "select.pop", and its first row is chosen.
            Camp.Click(picker);
            Camp.Click(Camp.Child(Camp.Shown("LanviLin_Tracker").GetComponentsInChildren<RectTransform>().First(rect => rect.name == "select.pop"), "row0"));
        }
        // The picked goals follow the earlier ones, in the order the pickers sit: trophy:Boar=1,
        // piece:Bench=1, kills:Boar=10, then item:Club=50.
        Assert.Equal("Club=1;item:Wood=4;skill:Swords=30;trophy:Boar=1;piece:Bench=1;kills:Boar=10;item:Club=50", Saved(camp.Me));

        // The star again stops tracking the recipe; the station's own chip tracks nothing.
        Camp.Click(star);
        // The chip's fields are set to make it a station chip named "Boar" before it is clicked.
        InventoryGuiPatches.Craft._chips[0]._station = true;
        InventoryGuiPatches.Craft._chips[0]._lastName = "Boar";
        Camp.Click(InventoryGuiPatches.Craft._chips[0].Root);
        // Only the head of the list is checked: "Club=1" is gone from the front, and the remaining
        // goals keep their order.
        Assert.StartsWith("item:Wood=4;skill:Swords=30;trophy:Boar=1;", Saved(camp.Me));
    }

    /// <summary>A mini button of the goal whose name starts so, clicked.</summary>
    private static void Mini(string goal, string button)
    {
        // The goal line is the first object named "g" whose first active text starts with goal,
        // compared ordinally; the button is found among its children, inactive ones included, and
        // game time passes after the click before anything is read.
        RectTransform line = Camp.Shown("LanviLin_Tracker").GetComponentsInChildren<RectTransform>()
            .First(rect => rect.name == "g" && Camp.Texts(rect)[0].StartsWith(goal, StringComparison.Ordinal));
        Camp.Click(Camp.Child(line, button));
        World.Wait(0.2f);
    }

    /// <summary>
    /// A new body, named as a clone of the prefab, carries the prefab's drops (or an empty list
    /// when it has none), takes 500 slash damage from by and is then destroyed.
    /// </summary>
    private static void Kill(GameObject prefab, Character by)
    {
        var body = new GameObject(prefab.name + "(Clone)");
        body.AddComponent<Character>().m_name = prefab.name;
        body.AddComponent<CharacterDrop>().m_drops = prefab.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>();
        body.GetComponent<Character>().Damage(new HitData { m_damage = { m_slash = 500f }, m_attacker = by });
        UnityEngine.Object.Destroy(body);
    }

    /// <summary>
    /// The character was saved with 5 boar kills, 4 of them from before the goal of 2 was set. One
    /// kill by the player brings the count to 6 and meets the goal (6 - 4 = 2). Neither the wolf's
    /// boar kill nor the player's deer kill is counted. The trophy line shows the 6 kills and the
    /// 0.1 chance as "10% drop", with 0 of 1 held.
    /// </summary>
    [Fact]
    public void Kills_by_the_player_of_a_tracked_creature_count_from_when_the_goal_was_set()
    {
        using var camp = new Camp();
        ItemDrop trophy = camp.Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy);
        GameObject boar = camp.Creature("Boar", trophy, 0.1f), deer = camp.Creature("Deer");
        var wolf = camp.Add<Character>("Wolf");
        // Goals and kills as the character was saved: four boars killed before the kill goal was set.
        camp.Relog(("tracker", "kills:Boar=2;trophy:Boar=1"), ("kills", "Boar=5"), ("killstart", "Boar=4"));

        Kill(boar, camp.Me);
        Kill(boar, wolf);
        Kill(deer, camp.Me);
        World.Wait(1.1f);
        Assert.Equal("Boar=6", camp.Me.m_customData["cybedex.lanvilin.kills"]);
        Assert.Equal(new[] { "Tracker", "Kill Boar", "Done", "TrophyBoar", "6 kills, 10% drop", "0/1" },
            Window().Where(text => text.Length > 0));

        // A trophy on the trophy wall meets its goal.
        camp.Me.m_trophies.Add("TrophyBoar");
        World.Wait(1.1f);
        Assert.Equal(new[] { "Tracker", "Kill Boar", "Done", "TrophyBoar", "Done" }, Window().Where(text => text.Length > 0));
    }

    /// <summary>
    /// Plus takes the Club goal from 1 to 2, but it leaves the skill goal at 100 and the item goal
    /// at 9999. Two minuses from 2 take the Club goal away, and x removes the skill goal.
    /// </summary>
    [Fact]
    public void More_fewer_and_remove_change_a_goal_within_its_limits()
    {
        using var camp = new Camp();
        ItemDrop wood = camp.Item("Wood"), club = camp.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        camp.Recipe(club, (wood, 4));
        // Swords needs no Item call; the skill word comes from the Camp constructor.
        camp.Relog(("tracker", "Club=1;skill:Swords=100;item:Wood=9999"));
        camp.Inventory();
        World.Wait(0.2f);

        Mini("Club", "plus");
        Assert.Equal("Club=2;skill:Swords=100;item:Wood=9999", Saved(camp.Me));
        Mini("Swords", "plus");
        Mini("Have Wood", "plus");
        Assert.Equal("Club=2;skill:Swords=100;item:Wood=9999", Saved(camp.Me));
        Mini("Club", "minus");
        Mini("Club", "minus");
        Mini("Swords", "x");
        Assert.Equal("item:Wood=9999", Saved(camp.Me));
    }

    /// <summary>
    /// Club ×2 needs 8 wood and 4 stone, and the Torch needs 1 wood and 2 resin, which makes 9 wood
    /// in all. The player holds 5 wood and 4 stone, and a chest 2 units away holds 5 more wood.
    /// With the chest counted, 10 wood covers every wood need, so only resin is left. Without the
    /// chest, Club shows 5/8 and the total shows 5/9, while the Torch's 5/1 is met and hidden.
    /// </summary>
    [Fact]
    public void The_window_lists_each_goals_needs_counting_nearby_chests_and_the_totals()
    {
        using var camp = new Camp();
        ItemDrop wood = camp.Item("Wood"), stone = camp.Item("Stone"), resin = camp.Item("Resin");
        camp.Recipe(camp.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon), (wood, 4), (stone, 2));
        camp.Recipe(camp.Item("Torch", ItemDrop.ItemData.ItemType.Torch), (wood, 1), (resin, 2));
        camp.Relog(("tracker", "Club=2;Torch=1"));
        camp.Give(wood, 5);
        camp.Give(stone, 4);
        camp.Give(wood, 5, camp.Add<Container>("Chest", new Vector3(2f, 0f, 0f)).GetInventory());
        World.Wait(2.1f);
        Assert.Equal(new[] { "Tracker", "Club ×2", "Everything gathered", "Torch", "Resin", "0/2", "All Together", "Resin", "0/2" },
            Window().Where(text => text.Length > 0));

        World.Setting<bool>("Tracker", "Count Nearby Chests").Value = false;
        World.Wait(1.1f);
        Assert.Equal(new[] { "Tracker", "Club ×2", "Wood", "5/8", "Torch", "Resin", "0/2", "All Together", "Wood", "5/9", "Resin", "0/2" },
            Window().Where(text => text.Length > 0));

        // Shown too, the needs met are green.
        World.Setting<bool>("Tracker", "Hide Gathered Materials").Value = false;
        World.Setting<bool>("Tracker", "Material Totals").Value = false;
        World.Wait(1.1f);
        List<TextMeshProUGUI> counts = Camp.Shown("LanviLin_Tracker").GetComponentsInChildren<TextMeshProUGUI>().Where(text => text.name == "c").ToList();
        // With met needs shown and no totals, each need gets one count, in goal order: Club's wood
        // and stone, then the Torch's wood and resin.
        Assert.Equal(new[] { "5/8", "4/4", "5/1", "0/2" }, counts.Select(text => text.text));
        // A count reads as green when its green part is above 0.7 and its red part below 0.6; the
        // met counts are 4/4 and 5/1.
        Assert.Equal(new[] { false, true, true, false }, counts.Select(text => text.color.g > 0.7f && text.color.r < 0.6f));
    }

    /// <summary>
    /// Twenty item goals fit on two columns by default, so the panel is 560 wide and no page label
    /// shows. With one column the panel halves to 280 and the goals span two pages; either page may
    /// be showing when first read, and it turns within 4 seconds. With the inventory open, a page
    /// stays put even at one second per page.
    /// </summary>
    [Fact]
    public void Goals_past_the_room_go_onto_more_columns_then_pages_that_turn_by_themselves_or_by_the_wheel()
    {
        using var camp = new Camp();
        for (int i = 0; i < 20; i++) camp.Item("Ore" + i);
        camp.Relog(("tracker", string.Join(";", Enumerable.Range(0, 20).Select(i => $"item:Ore{i}=5"))));
        World.Wait(1.1f);
        RectTransform panel = Camp.Child(Camp.Shown("LanviLin_Tracker"), "panel");
        TextMeshProUGUI page = Camp.Child(panel, "page").GetComponent<TextMeshProUGUI>();
        Assert.Equal(560f, panel.sizeDelta.x);
        Assert.False(page.gameObject.activeSelf);

        World.Setting<int>("Tracker", "Maximum Columns").Value = 1;
        World.Wait(1.1f);
        Assert.Equal(280f, panel.sizeDelta.x);
        string first = page.text;
        Assert.Contains(first, new[] { "1 of 2", "2 of 2" });
        World.Wait(4f);
        Assert.NotEqual(first, page.text);

        // With the cursor free the pages stay, and the wheel over them turns them back.
        World.Setting<float>("Tracker", "Seconds per Page").Value = 1f;
        camp.Inventory();
        string held = page.text;
        World.Wait(2f);
        Assert.Equal(held, page.text);
        var corners = new Vector3[4];
        Camp.Child(panel, "view").GetWorldCorners(corners);
        // The mouse goes to the middle of the view, halfway between its bottom-left and top-right
        // corners.
        Input.mousePosition = (corners[0] + corners[2]) / 2f;
        // The wheel down goes to the next page and stays on the last one without wrapping; the
        // wheel up goes back.
        foreach (var (wheel, shown) in new[] { (-1f, "2 of 2"), (-1f, "2 of 2"), (1f, "1 of 2") })
        {
            Input.mouseScrollDelta = new Vector2(0f, wheel);
            Engine.Step();
            Assert.Equal(shown, page.text);
        }
    }

    /// <summary>
    /// With no goals and the inventory closed, nothing shows, yet the element is registered under
    /// the mod's Guid as "Tracker". An open inventory shows a hint as the second text. A Run goal
    /// of 20 at level 0 reads "Run to 20" with "0/20". Either the HUD hidden by the user or the
    /// Tracker setting turned off hides the window.
    /// </summary>
    [Fact]
    public void The_window_is_a_SeneaL_UI_element_shown_with_goals_or_a_free_cursor_and_the_tracker_on()
    {
        using var camp = new Camp();
        World.Wait(0.2f);
        Assert.Null(Camp.Shown("LanviLin_Tracker"));
        Assert.Contains(SeneaLUI.Hud.ExtElements.Rigs, rig => rig.Owner == World.Guid && rig.Name == "Tracker");

        InventoryGui gui = camp.Inventory();
        World.Wait(0.2f);
        Assert.StartsWith("Track a recipe or click a material", Window().Where(text => text.Length > 0).ElementAt(1));
        gui.Hide();
        camp.Relog(("tracker", "skill:Run=20"));
        World.Wait(0.2f);
        Assert.Equal(new[] { "Tracker", "Run to 20", "Level", "0/20" }, Window().Where(text => text.Length > 0));

        Hud.instance.m_userHidden = true;
        World.Wait(0.2f);
        Assert.Null(Camp.Shown("LanviLin_Tracker"));
        Hud.instance.m_userHidden = false;
        World.Setting<bool>("Tracker", "Tracker").Value = false;
        World.Wait(0.2f);
        Assert.Null(Camp.Shown("LanviLin_Tracker"));
    }
}
