using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin.Tests;

/// <summary>SeneaL UI's HUD editor as a player uses it, with the sibling's additions on it.</summary>
internal static class Editing
{
    public const string Owner = "cybedex.valheim.lanvilin";

    public static HudEditor I => HudEditor._i;

    /// <summary>The game's HUD with SeneaL UI's editor open on it; both go, with the objects named, when done.</summary>
    public static void With(Action play, params GameObject[] made) => HudTests.WithHud(_ =>
    {
        HudEditor.Open = true;
        World.Wait(0.2f);
        try
        {
            play();
        }
        finally
        {
            // The editor keeps its mode; the next test starts in the HUD one.
            I.SetMode(false);
        }
    }, made);

    /// <summary>Keeps the first-world preset away from a test's layout.</summary>
    public static void NoFirstLayout() => World.Setting<bool>("Interface", "First Layout Checked").Value = true;

    public static string Key(string id) => Prefs.ByKey(id) != null ? id : "x." + Owner + "." + id;

    public static int Index(string id) => Array.FindIndex(I._targets, t => t.E?.Key == Key(id));

    public static Elem E(string id) => I._targets[Index(id)].E;

    /// <summary>A click, then two frames: SeneaL UI's lists are made again in the one, the additions join them in the next.</summary>
    public static void Click(Transform at)
    {
        at.GetComponent<UIInputHandler>().m_onLeftClick(null);
        World.Wait(0.2f);
    }

#if !NO_OBJECTS_LIST
    /// <summary>An element's row in SeneaL UI's objects list; null when the list does not show it.</summary>
    public static Transform Row(string id) => I._objects._pop.Find("row" + Index(id));

    public static Transform Tool(string path) => I._objects._pop.Find("unlocker.tools/" + path);
#endif

    public static bool Lit(Transform button) => button.Find("i").GetComponent<Image>().color == Palette.Gold;

    /// <summary>Picks one of the editor modes on the bar: 0 HUD, 1 Tab, 2 Other.</summary>
    public static void Mode(int index) => Click(I._bar.Find("unlocker.mode/seg" + index));

    public static void Default(params ConfigEntryBase[] entries)
    {
        foreach (ConfigEntryBase entry in entries) entry.BoxedValue = entry.DefaultValue;
    }

    /// <summary>An element of the mod's own at a screen rectangle, with one text, registered as the mod's parts do;
    /// it leaves the editor with the HUD, its root with the canvas.</summary>
    public static RectTransform Probe(GameObject canvas, string id, Rect at)
    {
        var rect = (RectTransform)new GameObject(id, typeof(RectTransform)).transform;
        rect.SetParent(canvas.transform, false);
        rect.pivot = Vector2.zero;
        rect.sizeDelta = at.size;
        rect.position = at.position;
        var text = new GameObject("t", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(rect, false);
        text.fontSize = 20f;
        SeneaLHud.Register(id, id, rect);
        return rect;
    }

    public static GameObject Canvas()
    {
        var canvas = new GameObject("ProbeCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return canvas;
    }
}

// The sibling's HUD editor additions: the objects list's tools, looks, lining up, locks, modes, frames, the
// inspector and the mod's elements' panels; the sibling's element looks and SeneaL UI's dropdown.
public class EditorTests
{
    private static string Hint => Editing.I._hint;

#if !NO_OBJECTS_LIST
    [Fact]
    public void The_objects_list_gives_each_element_of_the_mode_lock_and_pick_and_a_row_click_selects_it()
    {
        World.Start();
        Editing.NoFirstLayout();
        ConfigEntry<string> locked = World.Setting<string>("HUD Editor", "Locked Elements");
        World.Join();
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            Transform party = Editing.Row("PartyHud");
            Assert.NotNull(Editing.Row("Health").Find("unlocker.pick"));
            Assert.Null(Editing.Row("FoodPlanner"));
            Editing.Click(party);
            Assert.Equal("Party HUD", Editing.I._insp._title.text);

            Editing.Click(party.Find("unlocker.lock"));
            Editing.Click(Editing.Row("Health").Find("unlocker.lock"));
            Assert.Equal("Health; x." + Editing.Owner + ".PartyHud", locked.Value);
            Assert.True(Editing.Lit(party.Find("unlocker.lock")));
            Editing.Click(party.Find("unlocker.lock"));
            Assert.Equal("Health", locked.Value);
            Assert.False(Editing.Lit(party.Find("unlocker.lock")));
            Editing.Click(party.Find("unlocker.pick"));
            Assert.True(Editing.Lit(party.Find("unlocker.pick")));
            Editing.Click(Editing.Tool("arrange/arrange8"));

            // The Tab mode lists the elements shown with the inventory, with their tools.
            Editing.Mode(1);
            Assert.NotNull(Editing.Row("FoodPlanner").Find("unlocker.lock"));
            Assert.Null(Editing.Row("PartyHud"));
        });

        World.Setting<bool>("HUD Editor", "Editor Additions").Value = false;
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            Assert.Null(Editing.Row("PartyHud").Find("unlocker.lock"));
        });
    }

    [Fact]
    public void Copy_and_paste_look_gives_another_element_the_look_and_says_so_or_asks_for_a_selection()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            Elem party = Editing.E("PartyHud"), tracker = Editing.E("Tracker"), health = Editing.E("Health");
            try
            {
                party.Size.Value = 1.5f;
                party.TextK.Value = 1.3f;
                party.Anim.Value = Fx.Slide;
                tracker.PosX.Value = 0.7f;
                Editing.Click(Editing.Row("PartyHud"));
                Editing.Click(Editing.Tool("copy"));
                Assert.Equal("Copied the look of Party HUD", Hint);
                Editing.Click(Editing.Row("Tracker"));
                Editing.Click(Editing.Tool("paste"));
                Assert.Equal("Gave Tracker the look of Party HUD", Hint);
                Assert.Equal((1.5f, 1.3f, Fx.Slide, 0.7f), (tracker.Size.Value, tracker.TextK.Value, tracker.Anim.Value, tracker.PosX.Value));
                // One of SeneaL UI's own takes it as well.
                Editing.Click(Editing.Row("Health"));
                Editing.Click(Editing.Tool("paste"));
                Assert.Equal((1.5f, Fx.Slide), (health.Size.Value, health.Anim.Value));

                Editing.I.Select(-1);
                Editing.Click(Editing.Tool("copy"));
                Assert.Equal("Select an element to copy its look", Hint);
                Editing.Click(Editing.Tool("paste"));
                Assert.Equal("Select an element to paste the look onto", Hint);
                World.Wait(3.6f);
                Assert.Equal(HudEditor.DefaultHint, Hint);
            }
            finally
            {
                foreach (Elem e in new[] { party, tracker, health }) Editing.Default(e.Size, e.TextK, e.Anim, e.PosX);
            }
        });
    }

    // Three elements of the mod's, picked A, B, C: A at (100, 600) 200 by 40, B at (400, 300) 100 by 80,
    // C at (700, 100) 50 by 20. Each choice lines B and C up on A, or spaces all three.
    [Theory]
    [InlineData(0, 100f, 100f, 100f, 600f, 300f, 100f)]
    [InlineData(1, 100f, 150f, 175f, 600f, 300f, 100f)]
    [InlineData(2, 100f, 200f, 250f, 600f, 300f, 100f)]
    [InlineData(3, 100f, 400f, 700f, 600f, 560f, 620f)]
    [InlineData(4, 100f, 400f, 700f, 600f, 580f, 610f)]
    [InlineData(5, 100f, 400f, 700f, 600f, 600f, 600f)]
    [InlineData(6, 100f, 450f, 700f, 600f, 300f, 100f)]
    [InlineData(7, 100f, 400f, 700f, 600f, 320f, 100f)]
    public void Picked_elements_line_up_on_the_first_picked_or_space_evenly(int how, float ax, float bx, float cx, float ay, float by, float cy)
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        GameObject canvas = Editing.Canvas();
        var probes = new[]
        {
            Editing.Probe(canvas, "LineA" + how, new Rect(100f, 600f, 200f, 40f)),
            Editing.Probe(canvas, "LineB" + how, new Rect(400f, 300f, 100f, 80f)),
            Editing.Probe(canvas, "LineC" + how, new Rect(700f, 100f, 50f, 20f)),
        };
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            Elem[] es = probes.Select(rect => Editing.E(rect.name)).ToArray();
            try
            {
                foreach (RectTransform rect in probes)
                {
                    Elem e = Editing.E(rect.name);
                    e.PosX.Value = rect.position.x / Screen.width;
                    e.PosY.Value = rect.position.y / Screen.height;
                    Editing.Click(Editing.Row(rect.name).Find("unlocker.pick"));
                }
                Assert.True(Editing.Tool("arrange").gameObject.activeSelf);
                Editing.Click(Editing.Tool("arrange/arrange" + how));
                Assert.Equal(new[] { ax, bx, cx, ay, by, cy },
                    es.Select(e => e.PosX.Value * Screen.width).Concat(es.Select(e => e.PosY.Value * Screen.height)).Select(v => (float)Math.Round(v, 2)));
            }
            finally
            {
                Editing.Click(Editing.Tool("arrange/arrange8"));
            }
        }, canvas);
    }

    [Fact]
    public void Lining_up_needs_two_picks_leaves_an_attached_one_in_place_and_clear_drops_the_picks()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        GameObject canvas = Editing.Canvas();
        Editing.Probe(canvas, "GlueA", new Rect(100f, 600f, 200f, 40f));
        Editing.Probe(canvas, "GlueB", new Rect(400f, 300f, 100f, 80f));
        Editing.Probe(canvas, "GlueC", new Rect(700f, 100f, 50f, 20f));
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            Elem eb = Editing.E("GlueB"), ec = Editing.E("GlueC");
            eb.PosX.Value = 400f / Screen.width;
            ec.PosX.Value = 700f / Screen.width;
            eb.GlueX.Value = eb.GlueY.Value = 0.1f;
            eb.PosY.Value = ec.PosY.Value = 0.5f;
            try
            {
                Editing.Click(Editing.Row("GlueA").Find("unlocker.pick"));
                Assert.False(Editing.Tool("arrange").gameObject.activeSelf);
                Editing.Click(Editing.Row("GlueB").Find("unlocker.pick"));
                Editing.Click(Editing.Row("GlueC").Find("unlocker.pick"));
                Editing.Click(Editing.Tool("arrange/arrange0"));
                Assert.Equal((400f, 100f), (eb.PosX.Value * Screen.width, ec.PosX.Value * Screen.width));
            }
            finally
            {
                Editing.Click(Editing.Tool("arrange/arrange8"));
            }
            Assert.False(Editing.Tool("arrange").gameObject.activeSelf);
            Assert.False(Editing.Lit(Editing.Row("GlueC").Find("unlocker.pick")));
        }, canvas);
    }

    [Fact]
    public void A_locked_element_keeps_its_place_size_and_glue_through_drags_until_unlocked()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        Editing.With(() =>
        {
            Editing.I.ShowObjects();
            World.Wait(0.1f);
            int i = Editing.Index("PartyHud");
            Elem e = Editing.E("PartyHud");
            e.PosX.Value = 0.2f;
            e.PosY.Value = 0.3f;
            Editing.Click(Editing.Row("PartyHud").Find("unlocker.lock"));
            Editing.Click(Editing.Row("Tracker").Find("unlocker.lock"));
            var frame = Editing.I._frames[i].GetComponent<DragSurface>();
            var corner = Editing.I._handles[i][0].GetComponent<DragSurface>();
            Editing.I.Select(-1);
            frame.Down(new Vector2(400f, 300f));
            frame.Move(new Vector2(700f, 500f));
            corner.Down(new Vector2(400f, 300f));
            corner.Move(new Vector2(600f, 300f));
            World.Wait(0.1f);
            Assert.Equal(i, Editing.I._sel);
            Assert.Equal((0.2f, 0.3f, 1f), (e.PosX.Value, e.PosY.Value, e.Size.Value));
            // Whatever else sets them, they go back.
            e.Size.Value = 1.5f;
            e.GlueX.Value = 0.1f;
            World.Wait(0.1f);
            Assert.Equal((1f, -1f), (e.Size.Value, e.GlueX.Value));

            // Unlocked, a drag moves it; the other one stays locked.
            Editing.Click(Editing.Row("PartyHud").Find("unlocker.lock"));
            Assert.Equal("x." + Editing.Owner + ".Tracker", World.Setting<string>("HUD Editor", "Locked Elements").Value);
            frame.Down(new Vector2(400f, 300f));
            frame.Move(new Vector2(592f, 408f));
            Assert.Equal(0.3f, e.PosX.Value, 4);
            Assert.Equal(0.4f, e.PosY.Value, 4);
            // An element another mod shows without a settings entry of its own is passed over.
            var bare = new ExtRig("other.mod", "Bare", null, (RectTransform)new GameObject("bare", typeof(RectTransform)).transform);
            ExtElements.Rigs.Add(bare);
            World.Wait(0.2f);
            ExtElements.Remove(bare);
            UnityEngine.Object.Destroy(bare.Root.gameObject);
            World.Wait(0.1f);
            Assert.DoesNotContain(World.Log, line => line.Contains("NullReferenceException") || line.Contains("stopped after an error"));
            Editing.Default(e.PosX, e.PosY, e.Size);
        });
    }

#else
    [Fact]
    public void Without_an_objects_list_the_Elements_button_opens_the_modes_elements_with_search_show_pick_and_lock()
    {
        World.Start();
        Editing.NoFirstLayout();
        ConfigEntry<string> locked = World.Setting<string>("HUD Editor", "Locked Elements");
        World.Join();
        Editing.With(() =>
        {
            GameObject panel = Look.For<Canvas>("LanviLin_EditorPanel").gameObject;
            Transform Row(string id) => panel.transform.Find("panel/rows/content/row" + Editing.Index(id));
            void Search(string text)
            {
                Editing.Click(panel.transform.Find("panel/search"));
                Input.inputString = new string('\b', 20) + text;
                World.Wait(0.2f);
            }
            Assert.False(panel.activeSelf);
            Editing.Click(Editing.I._bar.Find("unlocker.elements"));
            Assert.True(panel.activeSelf);
            Transform party = Row("PartyHud");
            Assert.NotNull(Row("Health").Find("show"));
            Assert.Null(Row("FoodPlanner"));

            party.GetComponent<DragSurface>().Down(Vector2.zero);
            World.Wait(0.1f);
            Assert.Equal("Party HUD", Editing.I._insp._title.text);
            Editing.Click(party.Find("lock"));
            Assert.Equal("x." + Editing.Owner + ".PartyHud", locked.Value);
            Assert.True(Editing.Lit(party.Find("lock")));
            Editing.Click(party.Find("pick"));
            Assert.True(Editing.Lit(party.Find("pick")));
            Editing.Click(party.Find("show"));
            Assert.False(Editing.I._targets[Editing.Index("PartyHud")].Shown);
            Editing.Click(party.Find("show"));
            Editing.Click(party.Find("lock"));
            Assert.Equal("", locked.Value);

            Search("party");
            Assert.Null(Row("Health"));
            Assert.NotNull(Row("PartyHud"));
            Search("no such element");
            Assert.Null(Row("PartyHud"));
            Search("");

            // The Tab mode lists the elements shown with the inventory; the button closes the panel.
            Editing.Mode(1);
            Assert.NotNull(Row("FoodPlanner").Find("lock"));
            Assert.Null(Row("PartyHud"));
            Editing.Click(Editing.I._bar.Find("unlocker.elements"));
            Assert.False(panel.activeSelf);
        });
    }
#endif

    [Fact]
    public void The_editor_modes_HUD_Tab_and_Other_show_and_list_only_their_own_elements()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        Editing.With(() =>
        {
            HudEditor ed = Editing.I;
            string[] Listed() => ed._insp._map.Select(i => ed._targets[i].Name).ToArray();
            Assert.False(ed._bar.Find("mode").gameObject.activeSelf);

            Editing.Mode(2);
            Assert.Equal(ElementMode.Other, SeneaLHud.EditorMode);
            Assert.Equal("Progress", ed._targets[ed._sel].Name);
            Assert.Equal(new[] { "Progress", "Death Report" }, Listed());
            Assert.Equal(new[] { "None", "Death Report" }, ed._insp._opts.First(o => o.Label?.Invoke() == "Attached To").Names());
            Assert.False(ed._frames[Editing.Index("PartyHud")].gameObject.activeSelf);
            Assert.False(ed._frames[Editing.Index("Health")].gameObject.activeSelf);
            Assert.True(ed._frames[Editing.Index("DeathReport")].gameObject.activeSelf);

            Editing.Mode(1);
            Assert.Equal((ElementMode.Tab, true), (SeneaLHud.EditorMode, ed._tabMode));
            Assert.Equal(new[] { "Food Planner", "Cosmetics" }, Listed());

            Editing.Mode(0);
            ed.Select(Editing.Index("PartyHud"));
            World.Wait(0.1f);
            Assert.Equal(ElementMode.Hud, SeneaLHud.EditorMode);
            Assert.Contains("Health", Listed());
            Assert.DoesNotContain("Progress", Listed());
            Assert.True(ed._frames[Editing.Index("Health")].gameObject.activeSelf);
            string[] attach = ed._insp._opts.First(o => o.Label?.Invoke() == "Attached To").Names();
            Assert.Contains("Tracker", attach);
            Assert.DoesNotContain("Death Report", attach);
        });
    }

    [Fact]
    public void Frames_match_their_elements_the_inspector_drags_and_stays_on_screen_and_an_empty_element_shows_a_sample()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        Editing.With(() =>
        {
            HudEditor ed = Editing.I;
            int i = Editing.Index("PartyHud");
            Assert.Equal((ed._last[i].min, ed._last[i].size), (ed._frames[i].anchoredPosition, ed._frames[i].sizeDelta));
            World.Setting<bool>("HUD Editor", "Frames Match Elements").Value = false;
            World.Wait(0.1f);
            Assert.Equal(ed._last[i].min - new Vector2(5f, 5f), ed._frames[i].anchoredPosition);

            ed.Select(i);
            World.Wait(0.1f);
            RectTransform insp = ed._insp.Root;
            Vector2 at = insp.anchoredPosition;
            var drag = insp.GetComponent<DragSurface>();
            drag.Down(new Vector2(500f, 500f));
            drag.Move(new Vector2(560f, 480f));
            World.Wait(0.1f);
            Assert.Equal(at + new Vector2(60f, -20f), insp.anchoredPosition);
            drag.Move(new Vector2(-5000f, 500f));
            World.Wait(0.1f);
            var corners = new Vector3[4];
            insp.GetWorldCorners(corners);
            Assert.Equal(0f, corners[0].x, 3);

            Elem progress = Editing.E("Progress"), report = Editing.E("DeathReport");
            Assert.False(HudEditor.Demo(progress));
            ed.Select(Editing.Index("Progress"));
            World.Wait(0.1f);
            Assert.True(HudEditor.Demo(progress));
            ed.Select(Editing.Index("DeathReport"));
            World.Wait(0.1f);
            Assert.Equal((false, true), (HudEditor.Demo(progress), HudEditor.Demo(report)));
        });
        Assert.False(HudEditor.Demo(Prefs.ByKey(Editing.Key("DeathReport"))));
    }

    [Fact]
    public void The_mods_elements_get_the_full_settings_panel_with_their_own_settings_and_reset_them()
    {
        World.Start();
        Editing.NoFirstLayout();
        ConfigEntry<bool> avatar = World.Setting<bool>("Party HUD", "Show Avatar");
        ConfigEntry<int> rows = World.Setting<int>("Party HUD", "Max Rows");
        World.Join();
        Editing.With(() =>
        {
            HudEditor ed = Editing.I;
            ed.Select(Editing.Index("PartyHud"));
            World.Wait(0.1f);
            List<EditOption> opts = ed._insp._opts;
            EditTarget target = ed._targets[ed._sel];
            Assert.True(target.HasCaption && target.HasColors && target.HasRotation);
            Assert.Equal(new[] { "Fade", "Slide", "Scale", "Drift" }, opts.First(o => o.Label?.Invoke() == "Animation").Names());
            EditOption size = opts.First(o => o.Kind == EditKind.Slider && o.Label() == "Size");
            Assert.Equal((0.5f, 2f, "125%"), (size.Min, size.Max, size.Format(1.25f)));
            size.SetF(1.25f);
            Assert.Contains(opts, o => o.Kind == EditKind.Section && o.Label() == "Party HUD");
            opts.First(o => o.Kind == EditKind.Toggles && o.Items.Any(t => t.Label() == "Show Avatar")).Items.First(t => t.Label() == "Show Avatar").Set(false);
            EditOption max = opts.First(o => o.Label?.Invoke() == "Max Rows");
            Assert.Equal((1f, 10f), (max.Min, max.Max));
            max.SetF(4.4f);
            Assert.Equal((false, 4, 1.25f), (avatar.Value, rows.Value, target.E.Size.Value));
            target.Shown = false;
            target.Reset();
            Assert.Equal((true, 8, 1f, true), (avatar.Value, rows.Value, target.E.Size.Value, target.Shown));

            // An element without a settings section of its own has the rest; SeneaL UI's own keep their panel.
            ed.Select(Editing.Index("AreaCard"));
            World.Wait(0.1f);
            Assert.Equal("Size", ed._insp._opts.Last().Label());
            ed.Select(Editing.Index("Health"));
            World.Wait(0.1f);
            Assert.DoesNotContain(ed._insp._opts, o => o.Kind == EditKind.Slider);
        });
    }

    [Fact]
    public void Element_looks_scale_the_text_and_are_mirrored_into_SeneaL_UIs_profiles_both_ways()
    {
        World.Start();
        Editing.NoFirstLayout();
        World.Join();
        GameObject canvas = Editing.Canvas();
        var scaled = Editing.Probe(canvas, "LookScaled", new Rect(100f, 100f, 100f, 40f));
        ElementLook.Own("LookOwn");
        var own = Editing.Probe(canvas, "LookOwn", new Rect(300f, 100f, 100f, 40f));
        Editing.With(() =>
        {
            Elem e = Editing.E("LookScaled");
            TMP_Text text = scaled.GetComponentInChildren<TMP_Text>();
            e.TextK.Value = 1.5f;
            Editing.E("LookOwn").TextK.Value = 1.5f;
            World.Wait(0.6f);
            Assert.Equal((30f, 20f), (text.fontSize, own.GetComponentInChildren<TMP_Text>().fontSize));
            string key = "Layout/" + e.Key + "TextK";
            Assert.Equal("1.5", Profiles.Capture()[key]);

            // A profile that sets the look gives it to the element.
            Profiles.Apply(new Dictionary<string, string> { [key] = "0.8" }, false);
            World.Wait(0.6f);
            Assert.Equal((0.8f, 16f), (e.TextK.Value, text.fontSize));
            e.TextK.Value = 1f;
            Editing.E("LookOwn").TextK.Value = 1f;
            World.Wait(0.3f);
            Assert.Equal("1", Profiles.Capture()[key]);
        }, canvas);
    }

    [Fact]
    public void With_the_sibling_a_dropdown_is_SeneaL_UIs_own_that_lists_picks_and_closes_and_without_it_the_mods_own()
    {
        World.Start();
        GameObject canvas = Editing.Canvas();
        var parent = (RectTransform)canvas.transform;
        IChoice choice = Choice.Create(parent, 10f, 10f, 200f, parent);
        Assert.Equal("SeneaLChoice", choice.GetType().Name);
        int picked = -1;
        choice.OnPick = i => picked = i;
        TMP_Text label = choice.Root.Find("t").GetComponent<TMP_Text>();
        choice.BindNames(new[] { "Boar", "Deer", "Troll" }, 1);
        Assert.Equal("Deer", label.text);
        choice.BindNames(new[] { "Boar", "Deer", "Troll" }, 7);
        Assert.Equal("Deer", label.text);
        Assert.False(choice.Close());

        Editing.Click(choice.Root);
        Transform pop = parent.Find("select.pop");
        Assert.True(choice.Open);
        Assert.Equal(3, pop.childCount);
        Editing.Click(pop.Find("row2"));
        Assert.Equal((2, "Troll", false), (picked, label.text, choice.Open));

        Editing.Click(choice.Root);
        Input.mousePosition = new Vector3(1500f, 900f, 0f);
        Input.Press(KeyCode.Mouse0);
        choice.Tick(choice.Root);
        Input.Release(KeyCode.Mouse0);
        Assert.False(choice.Open);
        Editing.Click(choice.Root);
        Assert.True(choice.Close());
        choice.Dispose();
        World.Wait(0.1f);
        Assert.Null(parent.Find("select"));
        Assert.Null(parent.Find("select.pop"));

        // The sibling not beside LanviLin.dll: the mod's own dropdown.
        var loaded = typeof(WindowAdditions).GetField("_assembly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        object sibling = loaded.GetValue(null);
        loaded.SetValue(null, null);
        try
        {
            Assert.IsType<OwnChoice>(Choice.Create(parent, 10f, 10f, 200f, parent));
        }
        finally
        {
            loaded.SetValue(null, sibling);
            UnityEngine.Object.Destroy(canvas);
        }
    }
}
