/*
 * Drives the mod's SeneaL UI integration inside a started world. WithHud makes a game Hud, waits,
 * runs the test body and then closes the editor and destroys the current Hud and any objects
 * passed, so the next test starts without one. Elements are found in ExtElements.Rigs and
 * ExtElements.Elems by the key "x." + Owner + "." + id, and settings are set through
 * World.Setting. SeneaLServerAnswers sends a policy package from the far peer, after which the
 * extra grow choices are withdrawn.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using Xunit;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin.Tests;

// The mod's elements in SeneaL UI's HUD editor, their looks and corner grow choices; key hints with the inventory; text formatting.
public class HudTests
{
    /// <summary>
    /// Part of every element key and the Owner value of the mod's rigs.
    /// </summary>
    private const string Owner = "cybedex.valheim.lanvilin";

    /// <summary>
    /// Gives null when no rig has that key.
    /// </summary>
    private static ExtRig Rig(string id) => ExtElements.Rigs.FirstOrDefault(rig => rig.E.Key == "x." + Owner + "." + id);

    /// <summary>The game's HUD, on which SeneaL UI builds its own; the objects given go with it when done.</summary>
    internal static void WithHud(Action<Hud> play, params GameObject[] alsoMade)
    {
        var hud = new GameObject("Hud").AddComponent<Hud>();
        try
        {
            // The wait comes before play, and the body's assertions expect the mod's rigs to exist
            // already.
            World.Wait(0.3f);
            play(hud);
        }
        finally
        {
            HudEditor.Open = false;
            // Hud.instance is destroyed instead of the local hud, because a body may replace the
            // Hud, as the first test does.
            foreach (GameObject made in alsoMade.Append(Hud.instance?.gameObject))
            {
                UnityEngine.Object.Destroy(made);
            }
            // Unity destroys objects at the end of a frame, so this wait lets the destruction
            // finish before the next test.
            World.Wait(0.1f);
        }
    }

    /// <summary>A SeneaL UI server's answer: its policy package.</summary>
    internal static void SeneaLServerAnswers()
    {
        var inner = new ZPackage();
        inner.Write(1);
        inner.Write("1.2.0");
        inner.Write(0);
        World.Far.Invoke("SeneaLUI_Policy", inner);
        World.Wait(0.3f);
    }

    [Fact]
    public void The_mods_elements_join_the_HUD_editor_named_busy_while_chatting_and_leave_and_return_with_the_HUD()
    {
        World.Start();
        World.Join();
        var chat = new GameObject("Chat").AddComponent<Chat>();
        WithHud(hud =>
        {
            // The count is kept so the same number can be checked once the Hud returns.
            int ours = ExtElements.Rigs.Count(rig => rig.Owner == Owner);
            Assert.True(ours >= 10);
            Assert.Equal("Sheltered and Comfort", Rig("ShelterComfort").Name);
            Assert.Equal("Weather Forecast", Loc._en.Map["Elem.x." + Owner + ".Forecast"]);
            Assert.Equal("Chat", Loc._en.Map["Elem.x." + Owner + ".Chat"]);

            // The chat is busy while it has focus.
            Input.Press(KeyCode.Return);
            World.Wait(1f);
            Input.Release(KeyCode.Return);
            Assert.True(Rig("Chat").Busy);
            Input.Press(KeyCode.Escape);
            World.Wait(0.4f);
            Input.Release(KeyCode.Escape);
            Assert.False(Rig("Chat").Busy);

            // Parked while the game's HUD is gone, added again when it is back.
            UnityEngine.Object.Destroy(hud.gameObject);
            World.Wait(0.1f);
            Assert.DoesNotContain(ExtElements.Rigs, rig => rig.Owner == Owner);
            new GameObject("Hud").AddComponent<Hud>();
            World.Wait(0.1f);
            Assert.Equal(ours, ExtElements.Rigs.Count(rig => rig.Owner == Owner));
        }, chat.gameObject);
    }

    [Fact]
    public void An_element_is_kept_on_screen_but_in_the_editor_busy_while_its_text_changes_and_keeps_a_given_name()
    {
        World.Start();
        World.Join();
        // A language with no entry shows that the title fills it while the English name set just
        // below is kept.
        var german = new Loc.Lang { Name = "Deutsch" };
        Loc.Langs.Add(german);
        Loc._en.Map["Elem.x." + Owner + ".Probe"] = "Given";
        var canvas = new GameObject("ProbeCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var rect = (RectTransform)new GameObject("probe", typeof(RectTransform)).transform;
        rect.SetParent(canvas.transform, false);
        rect.sizeDelta = new Vector2(200f, 100f);
        var text = new GameObject("t", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(rect, false);
        WithHud(_ =>
        {
            object handle = SeneaLHud.Register("Probe", "Probe Title", rect);
            Assert.Same(Rig("Probe"), handle);
            Assert.Equal("Given", Loc._en.Map["Elem.x." + Owner + ".Probe"]);
            Assert.Equal("Probe Title", german.Map["Elem.x." + Owner + ".Probe"]);

            var corners = new Vector3[4];
            HudEditor.Open = true;
            // Inside the editor an off-screen position is left alone.
            rect.position = new Vector3(-300f, 5000f, 0f);
            World.Wait(0.1f);
            Assert.Equal(new Vector3(-300f, 5000f, 0f), rect.position);
            HudEditor.Open = false;
            World.Wait(0.1f);
            // Out of the editor the element is pulled back on screen: its bottom-left x becomes 0
            // and its top y the screen height.
            rect.GetWorldCorners(corners);
            Assert.Equal(0f, corners[0].x, 3);
            Assert.Equal(Screen.height, corners[2].y, 3);

            // Text changed every 0.1 s keeps the element busy; 0.4 s without change clears it.
            for (int i = 0; i < 3; i++)
            {
                text.text = "line " + i;
                World.Wait(0.1f);
                Assert.True(Rig("Probe").Busy);
            }
            World.Wait(0.4f);
            Assert.False(Rig("Probe").Busy);
            SeneaL.API.HudElements.Remove(handle);
        }, canvas);
        Loc.Langs.Remove(german);
    }

    [Fact]
    public void A_look_set_in_the_editor_is_kept_and_a_kept_look_comes_back_with_its_element()
    {
        World.Start();
        World.Join();
        WithHud(_ =>
        {
            Elem report = ExtElements.Elems["x." + Owner + ".DeathReport"];
            ConfigEntry<string> kept = World.Setting<string>("HUD Editor", "Element Look Settings");
            // The look is saved after about 1.2 s; returning to 1 removes the entry, so the
            // default value is not stored.
            report.TextK.Value = 1.4f;
            World.Wait(1.2f);
            Assert.Contains("x." + Owner + ".DeathReportTextK=1.4", kept.Value);
            report.TextK.Value = 1f;
            World.Wait(1.2f);
            Assert.DoesNotContain("DeathReportTextK", kept.Value);

            // The settings file held a look of this element from an earlier game.
            var rect = (RectTransform)new GameObject("LookProbe", typeof(RectTransform)).transform;
            object handle = SeneaLHud.Register("LookProbe", "Look Probe", rect);
            World.Wait(0.1f);
            Assert.Equal(1.25f, ExtElements.Elems["x." + Owner + ".LookProbe"].TextK.Value);
            SeneaL.API.HudElements.Remove(handle);
            UnityEngine.Object.Destroy(rect.gameObject);
        });
    }

    /// <summary>
    /// Finds the element's editor target and its option labelled "Grows"; First throws if either is
    /// missing.
    /// </summary>
    private static EditOption Grow(string id)
    {
        EditTarget target = HudEditor._i._targets.First(t => t.E?.Key == "x." + Owner + "." + id);
        return target.Options().First(option => option.Label?.Invoke() == "Grows");
    }

    [Fact]
    public void Corner_grow_choices_come_with_the_unlock_move_the_grow_point_and_go_when_the_server_runs_SeneaL_UI()
    {
        World.Start();
        World.Join();
        WithHud(_ =>
        {
            HudEditor.Open = true;
            World.Wait(0.1f);
            // Right after the editor opens there are 6 choices; the wait of 5 s brings the corner
            // choices.
            Assert.Equal(6, Grow("SkillProgress").Names().Length);
            World.Wait(5f);

            EditOption grow = Grow("SkillProgress");
            Assert.Equal(EditKind.Combo, grow.Kind);
            Assert.Equal("Grows down and right", grow.Names()[9]);
            Elem e = ExtElements.Elems["x." + Owner + ".SkillProgress"];
            Rect frame = e.LiveFrame();
            e.PosX.Value = 0.5f;
            e.PosY.Value = 0.5f;
            // Choice 9 is stored as Grow value 5, while the option still reports 9, and PosY moves
            // to the frame's top edge, so the element stays put.
            grow.SetI(9);
            Assert.Equal(5, e.Grow.Value);
            Assert.Equal(9, grow.GetI());
            Assert.Equal(frame.yMax / Screen.height, e.PosY.Value, 4);
            Assert.Contains("x." + Owner + ".SkillProgress=9@", World.Setting<string>("HUD Editor", "Grow Corners").Value);
            var f = new Rect(100f, 100f, 300f, 50f);
            // With f spanning x 100–400 and y 100–150, the point sits half the element frame's
            // width in from the left edge and at the top, 150.
            Assert.Equal(100f + frame.width / 2f, e.GrowPoint(f).x, 2);
            Assert.Equal(150f, e.GrowPoint(f).y, 2);

            SeneaLServerAnswers();
            Assert.Equal(6, Grow("SkillProgress").Names().Length);
            // With the server running SeneaL UI the choices drop back to 6 and the point becomes
            // the top center, x 100 + 300 / 2 = 250.
            Assert.Equal(new Vector2(250f, 150f), e.GrowPoint(f));
            Assert.Contains("SeneaL UI's own grow choices are back (the server runs SeneaL UI).", World.Log);
            // Grow and position are reset so later tests start from defaults.
            e.Grow.Value = 0;
            e.PosX.Value = e.PosY.Value = -1f;
        });
    }

    /// <summary>
    /// The rect spans x 500–1000 and y 100–150. Rows 4 and 5 land on the center x, 750, so those
    /// kept corners do not count. Rows 1 to 3 move x to 500, 1000, or 1000 − 270 = 730, so those
    /// count; the "junk" entry is skipped. Joining as host makes it the player's own world.
    /// </summary>
    [Theory]
    [InlineData("Health=8@0.5", 5, 1000f - 270f, 150f)]
    [InlineData("junk;Health=7", 4, 500f, 100f)]
    [InlineData("Health=6@abc", 4, 1000f, 100f)]
    [InlineData("Health=12", 5, 750f, 150f)]
    [InlineData("Health=8", 4, 750f, 100f)]
    public void A_kept_corner_counts_only_when_valid_and_matching_the_grow_value_in_ones_own_world(string kept, int grow, float x, float y)
    {
        World.Start();
        World.Setting<string>("HUD Editor", "Grow Corners").Value = kept;
        World.Join(host: true);
        World.Wait(0.1f);
        Prefs.Health.Grow.Value = grow;
        try
        {
            Assert.Equal(new Vector2(x, y), Prefs.Health.GrowPoint(new Rect(500f, 100f, 500f, 50f)));
        }
        finally
        {
            // Reset in finally so a failed assertion does not leave the grow set for other tests.
            Prefs.Health.Grow.Value = 0;
        }
    }

    [Fact]
    public void Key_hints_hide_while_the_inventory_is_open_but_not_in_the_editor_or_when_turned_off()
    {
        World.Start();
        World.Join();
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        WithHud(_ =>
        {
            CanvasGroup hints = HudRoot._hints._root.GetComponent<CanvasGroup>();
            Assert.Equal(1f, hints.alpha);
            // Opening the inventory hides the hints, but with the editor open or the setting off
            // they stay visible.
            gui.Show(null);
            World.Wait(0.1f);
            Assert.Equal(0f, hints.alpha);
            HudEditor.Open = true;
            World.Wait(0.1f);
            Assert.Equal(1f, hints.alpha);
            HudEditor.Open = false;
            World.Setting<bool>("Interface", "Hide HUD Key Hints With Inventory Open").Value = false;
            World.Wait(0.1f);
            Assert.Equal(1f, hints.alpha);
        }, gui.gameObject);
    }

    [Theory]
    [InlineData("<color=#ff4040>Cursed</color> sword", 0, true, false, true)]
    [InlineData("<b>Bold</b> and <size=80%>small</size>", 1, true, false, true)]
    [InlineData("<i>leaning</i>", 2, true, false, true)]
    [InlineData("a < b, and <3 <notatag>", 0, true, false, false)]
    [InlineData("<color=red>Red</color>", 0, false, false, false)]
    [InlineData("<b>typed</b>", 1, true, true, false)]
    public void A_text_with_formatting_tags_shows_them_as_formatting(string value, int how, bool on, bool typed, bool rich)
    {
        World.Start();
        World.Setting<bool>("Interface", "Show Text Formatting").Value = on;
        var box = new GameObject("TextBox", typeof(RectTransform));
        if (typed)
        {
            box.AddComponent<TMP_InputField>();
        }
        var label = new GameObject("t", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(box.transform, false);
        // Rich text starts off, so a true result can only come from the mod.
        label.richText = false;
        // Rows cover the text property, SetText, and SetText with its second argument true. Rich
        // text is turned on only when the setting is on, the label is outside a TMP_InputField,
        // and the value holds real tags, which "a < b, and <3 <notatag>" does not.
        switch (how)
        {
            case 0: label.text = value; break;
            case 1: label.SetText(value); break;
            default: label.SetText(value, true); break;
        }
        Assert.Equal(rich, label.richText);
        UnityEngine.Object.Destroy(box);
    }
}
