/*
 * Tests each compatibility part against a loaded copy of the other mod. Install loads that mod's
 * plugin through the chainloader if its GUID is not yet known, and it runs the part's resolve once
 * per GUID against a shared compat settings file. Each test then sets the part's Compatibility
 * entry through Setting and drives the game with World, Input and Engine. Objects built by Make
 * are kept in _made so Dispose can destroy them. Dispose also switches every boolean compat entry
 * off, disables Input Tweaks and first-person mode, and releases keys a test may hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using SeneaLUI.Patches;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Buttons = InputTweaks.InputTweaks.InventoryGuiPatch;

namespace LanviLin.Tests;

// Other mods beside this one. Each is installed after this mod started, so its part is resolved here as Plugin
// resolves it at the start, against a settings file of its own (this mod's own file stays as a start without them).
// After each test the parts are switched off and the mods put in a resting state, so other tests meet the game as
// without them.
public class ModCompatTests : IDisposable
{
    /// <summary>
    /// Static and created on the first Install, so Setting must not be called before some Install
    /// has run.
    /// </summary>
    private static ConfigFile _compat;
    /// <summary>
    /// GUIDs whose part has already been resolved; it is static because xUnit makes a new class
    /// instance per test, and a part must resolve only once per process.
    /// </summary>
    private static readonly HashSet<string> Resolved = new HashSet<string>();
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ModCompatTests");
    /// <summary>
    /// Kept from the one resolve run, so later runs of the Terrain Tools theory, where Install
    /// skips resolve, still reach the same parts.
    /// </summary>
    private static TerrainToolsCosts _costs;
    private static TerrainToolsRoom _room;
    private readonly List<GameObject> _made = new List<GameObject>();

    public void Dispose()
    {
        // Before any Install, _compat is null and the loop runs over nothing.
        foreach (ConfigEntry<bool> entry in _compat?.Select(pair => pair.Value).OfType<ConfigEntry<bool>>() ?? Enumerable.Empty<ConfigEntry<bool>>())
        {
            entry.Value = false;
        }
        if (InputTweaks.InputTweaks.IsEnabled != null) InputTweaks.InputTweaks.IsEnabled.Value = false;
        DadsFPP.FirstPersonCamera.On = false;
        Input.mousePosition = Vector3.zero;
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        foreach (KeyCode key in new[] { KeyCode.O, KeyCode.W, KeyCode.PageDown }) Input.Release(key);
        // The wait lets the switched-off parts and released keys take effect before the next test
        // starts.
        World.Wait(0.1f);
    }

    /// <summary>
    /// Extra component types go into the GameObject constructor before T is added, as the Hud made
    /// with a RectTransform and a Canvas needs.
    /// </summary>
    private T Make<T>(string name, Vector3 at = default, params Type[] with) where T : Component
    {
        var go = new GameObject(name, with);
        go.transform.position = at;
        _made.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>Installs the mod of the plugin type, once, and resolves this mod's part for it as Plugin does.</summary>
    private static void Install(Type plugin, Action<ConfigFile, Harmony, ManualLogSource> resolve)
    {
        // The true argument saves the file as soon as it is created.
        _compat ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "compat-tests.cfg"), true);
        string guid = plugin.GetCustomAttribute<BepInPlugin>().GUID;
        if (!Chainloader.PluginInfos.ContainsKey(guid)) Chainloader.Load(plugin.Assembly);
        // HashSet.Add returns false for a GUID already in the set, so resolve runs only for the
        // first test that installs that mod, with a Harmony instance under World.Guid.
        if (Resolved.Add(guid)) resolve(_compat, new Harmony(World.Guid), Log);
    }

    /// <summary>
    /// Throws with the key's name when the part bound no such entry, for example when its resolve
    /// bailed out.
    /// </summary>
    private static ConfigEntry<bool> Setting(string key) =>
        _compat.TryGetEntry("Compatibility", key, out ConfigEntry<bool> entry) ? entry : throw new KeyNotFoundException(key);

    private static void InstallInputTweaks()
    {
        Install(typeof(InputTweaks.InputTweaks), (cfg, harmony, log) =>
        {
            // The world guard is resolved only when the main Input Tweaks part resolved.
            if (InputTweaksCompat.Resolve(cfg, log)) InputTweaksWorldGuard.Resolve(cfg, harmony, log);
        });
        InputTweaks.InputTweaks.IsEnabled.Value = true;
        // The button lists are static on the other mod, so they are emptied here to let each test
        // count from zero.
        Buttons.PlayerButtons.Clear();
        Buttons.ContainerButtons.Clear();
    }

    /// <summary>
    /// Holding the key for a tenth of a second lets at least one update see it down.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.Press(key);
        World.Wait(0.1f);
        Input.Release(key);
    }

    private Container Chest(string name, Vector3 at, int width, int height)
    {
        var chest = Make<Container>(name, at);
        chest.m_inventory = new Inventory(name, null, width, height);
        return chest;
    }

    private ItemDrop Item(string name)
    {
        var drop = Make<ItemDrop>(name, new Vector3(0f, -500f, 0f));
        drop.m_itemData = new ItemDrop.ItemData { m_stack = 1 };
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    // A hammer in hand: place mode.
    private void Hammer(Player me)
    {
        var hammer = new ItemDrop.ItemData();
        hammer.m_shared.m_name = "Hammer";
        hammer.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        hammer.m_shared.m_buildPieces = Make<PieceTable>("Pieces");
        me.GetInventory().AddItem(hammer);
        me.EquipItem(hammer);
    }

    [Fact]
    public void Without_the_other_mods_at_the_start_nothing_of_theirs_is_bound_or_logged()
    {
        World.Start();
        foreach (string key in new[]
        {
            "Keep KeyBindManager Off Layout Settings", "Input Tweaks Cell List Fix", "Leave Split Wheel To Input Tweaks",
            "Input Tweaks Ignores World Behind Panels", "Build Camera In First Person", "Death Preview Counts DadsSkills",
            "Chest Keys Skip Badgers Shading Menu", "Terrain Tools Brush Costs In Build Panel", "Make Room For Terrain Tools Panel",
        })
        {
            // With none of the other mods loaded at start, none of these entries may exist in the
            // main settings file.
            Assert.False(World.Config.ContainsKey(new ConfigDefinition("Compatibility", key)), key);
        }
        Assert.DoesNotContain(World.StartLog, line => line.Contains("unknown shape"));
    }

    [Fact]
    public void KeyBindManager_is_kept_off_text_settings_but_key_binds_when_a_world_loads()
    {
        World.Start();
        Install(typeof(KeyBindManager.KeyBindManager), KeyBindManagerGuard.Resolve);
        Setting("Keep KeyBindManager Off Layout Settings").Value = true;
        HashSet<ConfigDefinition> ignored = KeyBindManager.KeyBindManager.IgnoreConfigList;
        ignored.Clear();
        // A new ZoneSystem stands in for a world loading, which is when the part fills the ignore
        // list.
        Make<ZoneSystem>("ZoneSystem");
        World.Wait(0.1f);
        Assert.Contains(new ConfigDefinition("Interface", "Server Interface Presets"), ignored);
        Assert.Contains(new ConfigDefinition("Profiles", "ActiveProfile"), ignored);
        // Only text-style settings are kept from KeyBindManager; a chest key and a layout value
        // must stay visible to it.
        Assert.DoesNotContain(new ConfigDefinition("Inventory", "Next Chest Key"), ignored);
        Assert.DoesNotContain(new ConfigDefinition("Layout", "CompassX"), ignored);

        ignored.Clear();
        Setting("Keep KeyBindManager Off Layout Settings").Value = false;
        Make<ZoneSystem>("ZoneSystem2");
        World.Wait(0.1f);
        // With the part off, loading a world adds nothing to the list.
        Assert.Empty(ignored);
    }

    [Theory]
    [InlineData(true, false, 18)]
    [InlineData(false, false, 8)]
    [InlineData(true, true, 8)]
    public void Input_Tweaks_buttons_are_made_again_when_the_chest_grid_changes_its_cell_count(bool fix, bool seneaLOwn, int buttons)
    {
        World.Start();
        InstallInputTweaks();
        Setting("Input Tweaks Cell List Fix").Value = fix;
        SeneaLUI.Mods.InputTweaks.On = seneaLOwn;
        try
        {
            World.Join();
            var gui = Make<InventoryGui>("InventoryGui");
            Container small = Chest("Small", Vector3.forward, 4, 2);
            Container big = Chest("Big", Vector3.back, 6, 3);
            gui.Show(small);
            World.Wait(0.1f);
            Assert.Equal(8, Buttons.ContainerButtons.Count);
            gui.m_currentContainer = big;
            World.Wait(0.1f);
            // With the fix, the buttons are made again for the 6 by 3 chest, giving 18; without
            // it, or while SeneaL UI has its own Input Tweaks handling on, the 8 from the 4 by 2
            // chest remain.
            Assert.Equal(buttons, Buttons.ContainerButtons.Count);
            // Only rebuilt buttons all have an input handler.
            Assert.Equal(buttons == 18, Buttons.ContainerButtons.All(button => button.inputHandler != null));
        }
        finally
        {
            // Dispose does not reset this switch, so it is put back here even when an assertion
            // fails.
            SeneaLUI.Mods.InputTweaks.On = false;
        }
    }

    private static Rect ScreenRect(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order,
        // so corners 0 and 2 give the rectangle's minimum and maximum.
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    // Where a text's drawn lines are on the screen.
    private static Rect Lines(TMPro.TMP_Text text)
    {
        Bounds bounds = text.textBounds;
        // textBounds is in the text's local space, so both corners are moved to world space to
        // compare with the other rectangles.
        Vector3 min = text.rectTransform.TransformPoint(bounds.min), max = text.rectTransform.TransformPoint(bounds.max);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void An_item_released_over_SeneaL_UIs_inventory_window_does_not_go_to_the_chest_behind(bool on, bool overWindow, bool chest)
    {
        World.Start();
        InstallInputTweaks();
        Setting("Input Tweaks Ignores World Behind Panels").Value = on;
        World.Join();
        Make<Camera>("Camera");
        Container behind = Chest("Behind", new Vector3(0f, 0f, 5f), 4, 2);
        behind.gameObject.AddComponent<BoxCollider>().size = new Vector3(100f, 100f, 1f);
        Make<InventoryGui>("InventoryGui").Show(null);
        World.Wait(0.1f);
        Rect window = ScreenRect(InventoryGuiPatches.View.Panel);
        Rect[] panels = new[] { InventoryGuiPatches.View.Panel, InventoryGuiPatches.Chest.Panel, InventoryGuiPatches.Backpack.Panel,
            InventoryGuiPatches.Craft.Panel, InventoryGuiPatches.Tabs.Panel, InventoryGuiPatches.Hints.Panel }.Select(ScreenRect).ToArray();
        Vector2 outside = new Vector2(window.xMax + 400f, window.yMax + 300f);
        // The outside point must miss every SeneaL UI panel, or the over-window case would not be
        // the only one that hits a panel.
        Assert.DoesNotContain(panels, panel => panel.Contains(outside));
        Input.mousePosition = overWindow ? window.center : outside;
        Component found = Buttons.RaycastComponentForWorldInteraction();
        // The chest behind is found unless the guard is on and the cursor is over the window.
        Assert.Equal(chest ? behind : null, found);
    }

    [Theory]
    [InlineData(true, true, 10f)]
    [InlineData(false, true, 11f)]
    [InlineData(true, false, 11f)]
    public void The_split_wheel_is_left_to_Input_Tweaks_over_the_split_dialog(bool leave, bool over, float amount)
    {
        World.Start();
        InstallInputTweaks();
        Setting("Leave Split Wheel To Input Tweaks").Value = leave;
        World.Join();
        var gui = Make<InventoryGui>("InventoryGui");
        gui.Show(null);
        gui.m_splitDialog.Show(20);
        World.Wait(0.1f);
        Assert.NotEmpty(Buttons.PlayerButtons);
        Rect panel = ScreenRect(gui.m_splitDialog.m_panel);
        // Off the dialog, the cursor is placed one panel width plus 100 to the right of its
        // centre.
        Input.mousePosition = over ? panel.center : panel.center + new Vector2(panel.width + 100f, 0f);
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Engine.Step();
        // One wheel notch leaves the value at 10 when the wheel is left to Input Tweaks over the
        // dialog, and gives 11 otherwise.
        Assert.Equal(amount, gui.m_splitDialog.SliderValue);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void With_DadsFPP_the_build_camera_still_flies_free_in_first_person(bool on)
    {
        World.Start();
        Install(typeof(DadsFPP.DadsFppPlugin), DadsFppCompat.Resolve);
        Setting("Build Camera In First Person").Value = on;
        DadsFPP.FirstPersonCamera.On = true;
        Player me = World.Join();
        var eye = new GameObject("Eye").transform;
        eye.SetParent(me.transform, false);
        eye.localPosition = new Vector3(0f, 1.6f, 0f);
        me.m_eye = eye;
        GameCamera camera = Make<GameCamera>("GameCamera");
        Hammer(me);
        World.Wait(0.1f);
        // In first person the camera starts at the eye.
        Assert.Equal(eye.position, camera.transform.position);
        // O toggles the free build camera.
        Press(KeyCode.O);
        Assert.True(BuildCamera.Active);
        Input.Press(KeyCode.W);
        World.Wait(1f);
        Input.Release(KeyCode.W);
        // With the part on, holding W for one second moves the camera 8 away from the eye; with it
        // off, the camera stays at the eye.
        Assert.Equal(on ? 8f : 0f, Vector3.Distance(eye.position, camera.transform.position), 0);
        Press(KeyCode.O);
        // Leaving the build camera puts it back at the eye.
        Assert.Equal(eye.position, camera.transform.position);
    }

    [Theory]
    [InlineData(32.4f, true, "level 32.4 to 30 (2.4 levels lost)")]
    [InlineData(32.4f, false, "level 32.4 to 24.3 (8.1 levels lost)")]
    [InlineData(28f, true, "level 28 to 21 (7 levels lost)")]
    public void The_death_preview_stops_each_skill_at_the_checkpoint_DadsSkills_keeps(float level, bool on, string shown)
    {
        World.Start();
        Install(typeof(DadsSkills.DadsSkillsPlugin), (cfg, _, log) => DadsSkillsCompat.Resolve(cfg, log));
        Setting("Death Preview Counts DadsSkills").Value = on;
        Player me = World.Join();
        // With the part on, a level of 32.4 stops at the checkpoint of 30; with it off it falls to
        // 24.3, and 28 falls to 21 even with the part on.
        me.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = level;
        Make<Hud>("Hud");
        Make<Menu>("Menu").Show();
        World.Wait(0.2f);
        string preview = SeneaLHud.RectOf("DeathReport").GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
        // The skill's name is the game's word for it, wherever a language has one.
        Assert.Contains(": " + shown, preview);
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    public void A_chest_key_does_not_also_open_Badgers_shading_menu(bool on, bool chestOpen, bool menu)
    {
        World.Start();
        Install(typeof(BadgersShading.ShadingOverhaul), BadgersShadingCompat.Resolve);
        Setting("Chest Keys Skip Badgers Shading Menu").Value = on;
        World.Join();
        var gui = Make<InventoryGui>("InventoryGui");
        gui.Show(chestOpen ? Chest("Chest", Vector3.forward, 4, 2) : null);
        var shading = (BadgersShading.ShadingOverhaul)Chainloader.PluginInfos["Badgers.ShadingOverhaul"].Instance;
        // The plugin instance lives across tests, so its menu flag is reset before the key is
        // pressed.
        shading.MenuOpen = false;
        Press(KeyCode.PageDown);
        // The menu opens on PageDown unless the part is on and a chest is open.
        Assert.Equal(menu, shading.MenuOpen);
    }

    [Theory]
    [InlineData(true, 15)]
    [InlineData(false, 2)]
    public void A_Terrain_Tools_brush_shows_its_runs_cost_in_the_build_panel_and_its_panel_gets_room(bool on, int need)
    {
        World.Start();
        Install(typeof(ValheimTerrainTools.Plugin), (cfg, _, log) =>
        {
            _costs = TerrainToolsCosts.Resolve(cfg, log);
            _room = TerrainToolsRoom.Resolve(cfg);
        });
        Setting("Terrain Tools Brush Costs In Build Panel").Value = on;
        Setting("Make Room For Terrain Tools Panel").Value = true;
        // These are declared outside the try so that finally can restore the card and the chat
        // skin.
        RectTransform card = null;
        Vector3 was = default;
        bool skin = false;
        // Hooked before the world joins and unhooked in finally, so the cost pass runs only during
        // this test.
        Canvas.willRenderCanvases += _costs.BeforeRender;
        try
        {
            Player me = World.Join();
            Hammer(me);
            ItemDrop stone = Item("Stone");
            ItemDrop.ItemData stack = stone.m_itemData.Clone();
            stack.m_stack = 20;
            me.GetInventory().AddItem(stack);
            Make<Hud>("Hud", default, typeof(RectTransform), typeof(Canvas));
            World.Wait(0.1f);
            Piece brush = Make<Piece>("vtt_raise");
            brush.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 2 } };
            ValheimTerrainTools.BrushController.Brushes.Add(brush);
            ValheimTerrainTools.Plugin.Instance.Brush.Pick(brush, 7.5, false);
            // SeneaL UI's build panel shows the selected piece.
            HudRoot._build.Show(brush);
            World.Wait(0.2f);
            ReqChip chip = HudRoot._build._reqs[0];
            // The brush's piece asks for 2 stone; with the part on, the chip instead needs 15 for
            // the brush picked at 7.5, and the 20 held stone covers either need.
            Assert.Equal(need, chip._lastNeed);
            Assert.Equal(20, chip._lastHave);
            Assert.True(chip._enough);

            // A card of this mod under the brush panel is hidden while the panel is open, and the chat box moves clear.
            RectTransform panel = (RectTransform)GameObject.Find(ValheimTerrainTools.Plugin.PanelName).transform;
            card = SeneaLHud.RectOf("SkillProgress");
            was = card.position;
            // Moves the card so its centre is on the brush panel's centre, making the two overlap.
            card.position += (Vector3)(ScreenRect(panel).center - ScreenRect(card).center);
            // SeneaL UI draws no chat skin here, and the chat sits where the brush panel opens.
            Chat chat = Make<Chat>("GameChat");
            World.Wait(0.1f);
            chat.m_output.text = "Ragnar: over here";
            skin = ChatSkin.Panel != null && ChatSkin.Panel.gameObject.activeSelf;
            if (skin) ChatSkin.Panel.gameObject.SetActive(false);
            // Puts the chat's drawn lines over the panel, so there is an overlap for the room part
            // to clear.
            chat.m_chatWindow.position += (Vector3)(ScreenRect(panel).center - Lines(chat.m_output).center);
            Press(KeyCode.Return);
            Rect lines = Lines(chat.m_output);
            Assert.True(lines.Overlaps(ScreenRect(panel)));
            // The room part is ticked by hand here before each check.
            _room.Tick();
            World.Wait(0.1f);
            Assert.True(card.GetComponent<RectMask2D>().enabled);
            // While the panel is open, the card is masked and the top of the chat's lines sits 24
            // below the panel's bottom edge.
            Assert.Equal(ScreenRect(panel).yMin - 24f, Lines(chat.m_output).yMax, 2);
            // Picking no brush closes the panel, after which the mask is off and the chat lines
            // return to where they were.
            ValheimTerrainTools.Plugin.Instance.Brush.Pick(null, 0, false);
            World.Wait(0.1f);
            _room.Tick();
            World.Wait(0.1f);
            Assert.False(card.GetComponent<RectMask2D>().enabled);
            Assert.Equal(lines.yMax, Lines(chat.m_output).yMax, 2);
        }
        finally
        {
            Canvas.willRenderCanvases -= _costs.BeforeRender;
            // Clears the brush, the brush list and the build panel, and puts the card and chat
            // skin back, so later tests meet neither the panel nor a moved layout.
            ValheimTerrainTools.Plugin.Instance.Brush.Pick(null, 0, false);
            ValheimTerrainTools.BrushController.Brushes.Clear();
            HudRoot._build?.Hide();
            if (card != null) card.position = was;
            if (skin) ChatSkin.Panel.gameObject.SetActive(true);
        }
    }
}
