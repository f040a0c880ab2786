/*
 * Uses the mod's settings page inside SeneaL UI's mods window the way a player does, through the
 * Page helper. Page finds the page's objects by name under "unlocker.page/content" and calls their
 * input handlers directly as clicks, slider presses, typing and key presses. After each action it
 * runs engine frames so the page can catch up. Names carry prefixes: "h." for section heads, "r."
 * for rows, "s." for sub-heads, and "w." for rows whose body holds lines or a grid. Child parts
 * are named "sw" (switch), "rs" (reset), "v" or "f" (value boxes), "select" (drop-down) and "x"
 * (remove). Tests check both the setting values and the text the page shows.
 */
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

namespace LanviLin.Tests;

// The mod's own page in SeneaL UI's mods window, opened and used as a player does.
public class SettingsPageTests
{
    [Fact]
    public void Selecting_this_mod_shows_its_page_in_place_of_SeneaL_UIs_list()
    {
        World.Start();
        // Opening selects this mod, so the page is shown while SeneaL UI's own list root is
        // hidden.
        Transform page = Page.Open();
        RectTransform list = ModsView._i._list.Root;
        Assert.True(page.gameObject.activeInHierarchy);
        Assert.False(list.gameObject.activeSelf);
        List<string> heads = Page.Heads();
        Assert.Equal(new[] { "General", "Servers", "Unlocked Features", "Unlocked Limits", "Interface" }, heads.Take(5));
        Assert.Equal(new[] { "Cheats", "Hotkeys" }, heads.TakeLast(2));
        // The listed sections first, then the others A to Z.
        Assert.True(heads.IndexOf("Accessibility") < heads.IndexOf("Auto Pickup") && heads.IndexOf("Auto Pickup") < heads.IndexOf("Tracker"));
        // "Cheats: Portals" is a sub-head of Cheats; key entries gather under Hotkeys by their own section.
        Assert.Contains("s.Portals", Page.Block("Cheats"));
        Assert.Contains("r.Chat Command Key", Page.Block("Hotkeys"));
        Assert.Contains("r.Multi-Select Key", Page.Block("Hotkeys"));
        // Hidden and folded entries get no row of their own; only General is open at first.
        Assert.Null(Page.Find("r.Expanded Sections"));
        Assert.Null(Page.Find("r.Add Known Server"));
        Assert.Null(Page.Find("r.Add Current Server"));
        Assert.True(Page.Shown("r.Unlock SeneaL UI"));
        Assert.False(Page.Shown("r.Wallet"));
        // A row's label is its key in sentence case: "Back Up Character On New Servers" shows as
        // "Back up character on new servers".
        Assert.Equal("Back up character on new servers", Page.Text("r.Back Up Character On New Servers/l"));

        // Another mod selected, or the window closed: SeneaL UI's list is back.
        Page.Select(SeneaLUI.Plugin.Guid);
        Assert.False(page.gameObject.activeSelf);
        Assert.True(list.gameObject.activeSelf);
        Page.Select(World.Guid);
        Assert.True(page.gameObject.activeSelf);
        Page.Close();
        Assert.False(page.gameObject.activeSelf);
        Assert.True(list.gameObject.activeSelf);
    }

    [Fact]
    public void Heads_fold_their_sections_and_the_open_ones_are_kept()
    {
        World.Start();
        ConfigEntry<string> expanded = World.Setting<string>("Settings Page", "Expanded Sections");
        Page.Open();
        // Clicking a head toggles its section: Unlocked Features opens and General, open at first,
        // closes.
        Page.Click("h.Unlocked Features");
        Page.Click("h.General");
        Assert.True(Page.Shown("r.Wallet"));
        Assert.False(Page.Shown("r.Unlock SeneaL UI"));
        // The setting holds only the open sections, so after the two clicks it names Unlocked
        // Features alone.
        Assert.Equal("Unlocked Features", expanded.Value);

        // The window made again opens what the setting names.
        expanded.Value = "Map; General";
        // The order of names in the setting does not matter; "Map; General" opens both.
        Page.Open();
        Assert.True(Page.Shown("r.Unlock SeneaL UI"));
        Assert.True(Page.Shown("w.Kinds Kept Off Cartography Tables"));
        Assert.False(Page.Shown("r.Wallet"));
        Page.Close();
    }

    /// <summary>
    /// "wallet" matches a single row. " COMFORT " is trimmed, matched regardless of case, and hits
    /// a sub-head in Previews while other rows there hide. "tracker" names a whole block. A term
    /// that matches nothing hides every head.
    /// </summary>
    [Theory]
    [InlineData("wallet", "Unlocked Features", "r.Wallet", "r.Inventory Size")]
    [InlineData(" COMFORT ", "Previews", "s.Comfort Levels", "r.Range Preview Seconds")]
    [InlineData("tracker", "Tracker", "", "")]
    [InlineData("no such setting", "", "", "")]
    public void The_windows_search_term_filters_rows_and_hides_blocks_without_a_match(string term, string block, string shown, string hidden)
    {
        World.Start();
        Page.Open();
        ModsView._i.Search(term);
        Engine.Step();
        List<string> heads = Page.Heads();
        // An empty block name marks the case where no head should stay.
        if (block.Length == 0)
        {
            Assert.Empty(heads);
        }
        else
        {
            Assert.Contains(block, heads);
            Assert.DoesNotContain("General", heads);
            // A term naming the block shows all of it; sub-heads show in any shown block.
            IEnumerable<string> rows = shown.Length > 0 ? new[] { shown } : Page.Block(block);
            Assert.All(rows, row => Assert.True(Page.Shown(row), row));
            if (hidden.Length > 0)
            {
                Assert.False(Page.Shown(hidden));
            }
        }
        // Clearing the search brings General back and restores folding, so Wallet, in a closed
        // section, is hidden again.
        ModsView._i.Search("");
        Engine.Step();
        Assert.Contains("General", Page.Heads());
        Assert.False(Page.Shown("r.Wallet"));
        Page.Close();
    }

    [Fact]
    public void Each_control_writes_its_setting_and_its_reset_puts_the_default_back()
    {
        World.Start();
        Page.Open();
        // The switch flips Unlock Notice from its on state to off.
        Page.Click("r.Unlock Notice/sw");
        Assert.False(World.Setting<bool>("General", "Unlock Notice").Value);

        // A press along the slider; whole numbers are rounded. The number box is clamped, a word refused.
        Page.Click("h.Unlocked Limits");
        // A press 30% along the slider gives the whole number 42, and the value text matches it.
        Page.Slide("r.Max Inventory Slots/sl", 0.3f);
        Assert.Equal(42, World.Setting<int>("Unlocked Limits", "Max Inventory Slots").Value);
        Assert.Equal("42", Page.Text("r.Max Inventory Slots/v/t"));
        ConfigEntry<float> wait = World.Setting<float>("General", "Wait For Server Seconds");
        // Typing 45 is clamped to 30, and the word "soon" leaves the value at 30. The reset button
        // restores the default of 5.
        Page.Type("r.Wait For Server Seconds/v", "45");
        Assert.Equal(30f, wait.Value);
        Page.Type("r.Wait For Server Seconds/v", "soon");
        Assert.Equal(30f, wait.Value);
        Page.Click("r.Wait For Server Seconds/rs");
        Assert.Equal(5f, wait.Value);
        // The eye of an area range shows its ring and turns gold, once more hides it.
        Page.Click("r.Max Craft Range/eye");
        Assert.Equal(Palette.Gold, Page.Find("r.Max Craft Range/eye/i").GetComponent<Image>().color);
        Page.Click("r.Max Craft Range/eye");
        Assert.Equal(Palette.Brass, Page.Find("r.Max Craft Range/eye/i").GetComponent<Image>().color);

        // A drop-down of an enum's values.
        Page.Click("h.Servers");
        // Pick(1) chooses the drop-down's second line. The shown text has spaces where the enum
        // name has underscores.
        Page.Click("r.Unlock On/select");
        Page.Pick(1);
        Assert.Equal(ServerFilter.Only_Listed_Servers, World.Setting<ServerFilter>("Servers", "Unlock On").Value);
        Assert.Equal("Only Listed Servers", Page.Text("r.Unlock On/select/t"));
        Page.Click("r.Unlock On/rs");
        Assert.Equal(ServerFilter.All_Servers, World.Setting<ServerFilter>("Servers", "Unlock On").Value);

        // Text and colour boxes; a colour that does not parse leaves the value.
        Page.Type("r.Update Notice Text/f", "Hello there");
        Assert.Equal("Hello there", World.Setting<string>("General", "Update Notice Text").Value);
        Page.Click("h.Chat");
        ConfigEntry<Color> mention = World.Setting<Color>("Chat", "Mention Color");
        // The eight hex digits are read as red, green, blue, alpha, so 80 gives an alpha of
        // 128/255.
        Page.Type("r.Mention Color/f", "FF000080");
        Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), mention.Value);
        // "#GG0000" does not parse, so the value stays as it was and the box shows the stored
        // colour again as "#FF000080".
        Page.Type("r.Mention Color/f", "#GG0000");
        Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), mention.Value);
        Assert.Equal("#FF000080", Page.Text("r.Mention Color/f/t"));
        Page.Close();
    }

    [Fact]
    public void A_key_row_records_a_key_with_its_modifiers_Esc_cancels_and_Backspace_clears()
    {
        World.Start();
        ConfigEntry<KeyboardShortcut> key = World.Setting<KeyboardShortcut>("Hotkeys", "Chat Command Key");
        Page.Open();
        Page.Click("h.Hotkeys");
        // Clicking the key box starts recording and shows a "Press a key" prompt.
        Page.Click("r.Chat Command Key/key");
        Assert.StartsWith("Press a key", Page.Text("r.Chat Command Key/key/t"));
        // Ctrl and F7 are held in the same frame, so F7 is stored as the key with LeftControl as
        // its modifier, shown as "Ctrl + F7".
        Page.Keys(KeyCode.LeftControl, KeyCode.F7);
        Assert.Equal(new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl), key.Value);
        Assert.Equal("Ctrl + F7", Page.Text("r.Chat Command Key/key/t"));

        Page.Click("r.Chat Command Key/key");
        // Escape ends recording and keeps the earlier shortcut.
        Page.Keys(KeyCode.Escape);
        Assert.Equal(new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl), key.Value);
        Assert.Equal("Ctrl + F7", Page.Text("r.Chat Command Key/key/t"));

        // A modifier pressed and let go alone is the key.
        Page.Click("r.Chat Command Key/key");
        Page.Keys(KeyCode.LeftShift);
        Assert.Equal(new KeyboardShortcut(KeyCode.LeftShift), key.Value);

        Page.Click("r.Chat Command Key/key");
        // Backspace stores KeyboardShortcut.Empty, shown as "None".
        Page.Keys(KeyCode.Backspace);
        Assert.Equal(KeyboardShortcut.Empty, key.Value);
        Assert.Equal("None", Page.Text("r.Chat Command Key/key/t"));
        Page.Close();
    }

    [Fact]
    public void Listed_Servers_lines_rename_switch_preset_and_remove_each_server()
    {
        World.Start();
        ConfigEntry<string> listed = World.Setting<string>("Servers", "Listed Servers");
        ConfigEntry<string> presets = World.Setting<string>("Interface", "Server Interface Presets");
        // Each line "l<i>" has a field "f" showing "Name = address" and switches s0, s1 and s2.
        listed.Value = "Home=home.example:1; other.example:2|unlock=0|popup=true";
        // The general popup setting is set off, so a line without its own "popup" value shows s1
        // off.
        World.Setting<bool>("General", "Hide No SeneaL UI Popup").Value = false;
        Page.Open();
        Page.Click("h.Servers");
        const string Lines = "w.Listed Servers/body/lines/";
        Assert.Equal("Home = home.example:1", Page.Text(Lines + "l0/f/t"));
        Assert.Equal("other.example:2", Page.Text(Lines + "l1/f/t"));
        // Unlock follows Unlock On, Hide Popup the general setting, Beyond Maximums is on, until a server has its own.
        Assert.Equal(new[] { true, false, true }, Page.Switches(Lines + "l0"));
        Assert.Equal(new[] { false, true, true }, Page.Switches(Lines + "l1"));

        // Each switch click writes its new state into the entry ("popup=1", "beyond=0") and leaves
        // the other entry's switches alone.
        Page.Click(Lines + "l0/s1");
        Page.Click(Lines + "l0/s2");
        Assert.Equal("Home=home.example:1|popup=1|beyond=0; other.example:2|unlock=0|popup=true", listed.Value);
        // Renaming keeps the entry's switches and rewrites it without the spaces shown in the
        // field.
        Page.Type(Lines + "l1/f", "Work = work.example:3");
        Assert.Equal("Home=home.example:1|popup=1|beyond=0; Work=work.example:3|unlock=0|popup=true", listed.Value);
        Page.Click(Lines + "l1/select");
        // The third preset choice is stored in "Server Interface Presets" under the server's
        // address.
        Page.Pick(2);
        Assert.Equal("work.example:3 = builtin:Minimal", presets.Value);
        Assert.Equal("Minimal (SeneaL UI)", Page.Text(Lines + "l1/select/t"));

        Page.Click(Lines + "l0/x");
        Assert.Equal("Work=work.example:3|unlock=0|popup=true", listed.Value);
        // Clearing a name removes its server.
        Page.Type(Lines + "l0/f", "");
        Assert.Equal("", listed.Value);
        Page.Close();
    }

    [Fact]
    public void Renaming_or_clearing_a_listed_server_rebuilds_its_lines_after_their_tick()
    {
        // Two edits in one open page: the second edit targets l0 of the lines rebuilt after the
        // rename.
        World.Start();
        ConfigEntry<string> listed = World.Setting<string>("Servers", "Listed Servers");
        listed.Value = "Home=home.example:1; other.example:2";
        Page.Open();
        Page.Click("h.Servers");
        const string Lines = "w.Listed Servers/body/lines/";
        Page.Type(Lines + "l1/f", "Cabin = cabin.example:5");
        Page.Type(Lines + "l0/f", "");
        Assert.Equal("Cabin=cabin.example:5", listed.Value);
        Assert.Equal("Cabin = cabin.example:5", Page.Text(Lines + "l0/f/t"));
        // The log must not hold .NET's "Collection was modified" error, which changing the lines
        // while they are being walked would raise.
        Assert.DoesNotContain(World.Log, line => line.Contains("Collection was modified"));
        Page.Close();
    }

    [Fact]
    public void Listed_Servers_adds_a_typed_known_other_or_current_server()
    {
        World.Start();
        ConfigEntry<string> listed = World.Setting<string>("Servers", "Listed Servers");
        World.Join();
        Page.Open();
        Page.Click("h.Servers");
        const string Body = "w.Listed Servers/body/";
        // Typing into the add field lists the server. Typing only spaces adds nothing.
        Page.Type(Body + "lines/f", "Cabin = cabin.example:5");
        Page.Type(Body + "lines/f", "   ");
        Assert.Equal("Cabin=cabin.example:5", listed.Value);
        Page.Click(Body + "select");
        // The picker lists known servers not yet listed, then "Other".
        Assert.Equal(new[] { "Favorite Place (fav.example:2456)", "Quick (quick.example:2458)", "Other" }, Page.Choices());
        Page.Pick(0);
        // A listed server leaves the list.
        Page.Click(Body + "select");
        Assert.Equal(new[] { "Quick (quick.example:2458)", "Other" }, Page.Choices());
        // After Favorite Place was listed, index 1 is "Other", which shows the box "o" for a typed
        // entry that is stored bare.
        Page.Pick(1);
        Page.Type(Body + "o", "123456");
        // "cur" adds the joined server. It has no name here, so only its address is stored.
        Page.Click(Body + "cur");
        Assert.Equal("Cabin=cabin.example:5; Favorite Place=fav.example:2456; 123456; localhost:2456", listed.Value);
        // A server already listed is not added twice.
        Page.Click(Body + "cur");
        Assert.Equal("Cabin=cabin.example:5; Favorite Place=fav.example:2456; 123456; localhost:2456", listed.Value);
        Page.Close();
    }

    [Fact]
    public void A_name_list_row_switches_its_names_and_keeps_those_it_does_not_know()
    {
        World.Start();
        ConfigEntry<string> kept = World.Setting<string>("Map", "Kinds Kept Off Cartography Tables");
        kept.Value = "Mystery; Tames";
        Page.Open();
        Page.Click("h.Map");
        const string Grid = "w.Kinds Kept Off Cartography Tables/body/grid/";
        // The grid has seven cells c0 to c6, each with a label "l" and a switch "sw".
        Assert.Equal("Dungeons", Page.Text(Grid + "c1/l"));
        // Only c5 is on, since "Tames" is the only stored name the grid knows.
        Assert.Equal(new[] { false, false, false, false, false, true, false }, Enumerable.Range(0, 7).Select(i => Page.Switches(Grid + "c" + i)[0]));
        Page.Click(Grid + "c1/sw");
        // Known names are written first in grid order, then names the grid does not know, such as
        // "Mystery", which are kept.
        Assert.Equal("Dungeons; Tames; Mystery", kept.Value);
        Page.Click(Grid + "c5/sw");
        Assert.Equal("Dungeons; Mystery", kept.Value);
        Page.Close();
    }

    [Fact]
    public void World_Interface_Presets_lines_are_added_picked_renamed_and_removed()
    {
        World.Start();
        ConfigEntry<string> worlds = World.Setting<string>("Interface", "World Interface Presets");
        Page.Open();
        Page.Click("h.Interface");
        const string Lines = "w.World Interface Presets/body/lines/";
        // Typing a world name adds it with the Default preset. A blank entry adds nothing.
        Page.Type(Lines + "f", "Midgard");
        Page.Type(Lines + "f", " ");
        Assert.Equal("Midgard = builtin:Default", worlds.Value);
        Page.Click(Lines + "l0/select");
        // The second preset choice, Minimal, replaces Default. Renaming the world then keeps
        // Minimal.
        Page.Pick(1);
        Assert.Equal("Midgard = builtin:Minimal", worlds.Value);
        Page.Type(Lines + "l0/f", "Asgard");
        Assert.Equal("Asgard = builtin:Minimal", worlds.Value);
        Page.Click(Lines + "l0/x");
        Assert.Equal("", worlds.Value);
        Page.Close();
    }
}

/// <summary>SeneaL UI's mods window with this mod selected, clicked and typed into as a player does.</summary>
internal static class Page
{
    /// <summary>
    /// Unity's GameObject.Find only finds active objects, so Root is reachable only while the page
    /// is shown.
    /// </summary>
    public static Transform Root => GameObject.Find("unlocker.page").transform;

    public static Transform Content => Root.Find("content");

    /// <summary>Opens a fresh mods window (SeneaL UI makes it again, as on a new scene) and selects this mod.</summary>
    public static Transform Open()
    {
        // Destroying the old window makes Ensure build a new one, so each Open builds the page
        // from the current settings; the Expanded Sections test relies on this.
        if (ModsView._i != null)
        {
            UnityEngine.Object.Destroy(ModsView._i.gameObject);
        }
        ModsView.Ensure();
        ModsView.Show();
        Select(World.Guid);
        return Root;
    }

    public static void Select(string guid)
    {
        // Clicks the row of the window's mod list whose plugin GUID matches. First throws if no
        // row has that GUID.
        Click(ModsView._i._rows.First(row => row.Info.Metadata.GUID == guid).Root);
    }

    public static void Close()
    {
        ModsView.Hide();
        // One frame lets the hide take effect before the next check.
        Engine.Step();
    }

    public static Transform Find(string path) => Content.Find(path);

    /// <summary>
    /// activeInHierarchy counts a row as hidden when its section is folded or its block is hidden,
    /// even if the row itself is active.
    /// </summary>
    public static bool Shown(string path) => Find(path).gameObject.activeInHierarchy;

    /// <summary>
    /// Reads the TextMeshPro text on the object at the path.
    /// </summary>
    public static string Text(string path) => Find(path).GetComponent<TMP_Text>().text;

    /// <summary>The titles of the shown section heads, top to bottom.</summary>
    public static List<string> Heads() => Children().Where(t => t.name.StartsWith("h.") && t.gameObject.activeSelf)
        .Select(t => t.name.Substring(2)).ToList();

    /// <summary>The names of a section's rows and sub-heads.</summary>
    public static List<string> Block(string title) => Children().SkipWhile(t => t.name != "h." + title).Skip(1)
        .TakeWhile(t => !t.name.StartsWith("h.")).Select(t => t.name).ToList();

    /// <summary>
    /// Paths are relative to the page's content, as in "r.Wallet/sw".
    /// </summary>
    public static void Click(string path) => Click(Find(path));

    public static void Click(Component target)
    {
        // Calls the handler's left-click callback directly, with no pointer event, then lets the
        // page settle.
        target.GetComponent<UIInputHandler>().m_onLeftClick(null);
        Settle();
    }

    /// <summary>Frames enough for the page to bring its rows to the settings.</summary>
    public static void Settle() => Engine.Run(0.5f);

    /// <summary>Picks a line of the open drop-down.</summary>
    public static void Pick(int index) => Click(OpenList().Find("row" + index));

    /// <summary>
    /// Reads the "t" text of each line of the newest open drop-down, top to bottom.
    /// </summary>
    public static string[] Choices() => Enumerable.Range(0, OpenList().childCount)
        .Select(i => OpenList().GetChild(i).Find("t").GetComponent<TMP_Text>().text).ToArray();

    /// <summary>Presses on a slider a fraction of its length from its left end.</summary>
    public static void Slide(string path, float at)
    {
        var rect = (RectTransform)Find(path);
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // corners[0] is the bottom-left and corners[2] the top-right corner, so 0.3 puts the
        // pointer 30% of the way across, inside the slider.
        Input.mousePosition = Vector3.Lerp(corners[0], corners[2], at);
        rect.GetComponent<UIInputHandler>().m_onLeftDown(null);
        Settle();
    }

    /// <summary>Clicks into a box, replaces its text, presses Enter, then clicks away from it.</summary>
    public static void Type(string path, string text)
    {
        Find(path).GetComponent<UIInputHandler>().m_onLeftClick(null);
        // 200 backspaces clear any existing text of up to that length. The text follows, and "\n"
        // acts as Enter.
        Input.inputString = new string('\b', 200) + text + "\n";
        Settle();
        // The pointer is moved far outside the page before the Mouse0 press, so the click lands
        // away from the box and ends editing.
        Input.mousePosition = new Vector3(-9999f, -9999f, 0f);
        Keys(KeyCode.Mouse0);
        Settle();
    }

    /// <summary>Presses the keys together, then lets them go.</summary>
    public static void Keys(params KeyCode[] keys)
    {
        // All keys are down in the same frame and released in the next, so modifiers count as held
        // with the key. A lone modifier is recorded when it is let go.
        foreach (KeyCode key in keys)
        {
            Input.Press(key);
        }
        Engine.Step();
        foreach (KeyCode key in keys)
        {
            Input.Release(key);
        }
        Engine.Step();
    }

    /// <summary>Whether each switch in a line is on (its track gold).</summary>
    public static bool[] Switches(string path) => Find(path).GetComponentsInChildren<Image>()
        .Where(image => image.gameObject.name == "sw" || image.gameObject.name.Length == 2 && image.gameObject.name[0] == 's' && char.IsDigit(image.gameObject.name[1]))
        .Select(image => image.color == Palette.Gold).ToArray();

    /// <summary>
    /// Looks under the page's parent, since the drop-down is searched outside the page. It takes
    /// the last active "select.pop", the newest one opened.
    /// </summary>
    private static Transform OpenList() => Root.parent.GetComponentsInChildren<Transform>()
        .Last(t => t.name == "select.pop" && t.gameObject.activeSelf);

    /// <summary>
    /// The content's direct children in sibling order, that is, top to bottom.
    /// </summary>
    private static IEnumerable<Transform> Children() => Enumerable.Range(0, Content.childCount).Select(Content.GetChild);
}
