/*
 * Tests the built-in preset in two places: its row in the Interfaces menu, and the one-time check
 * a Hud makes after the first world join. Both tests call Untouched before and after, because the
 * preset writes shared config entries (positions, text sizes, the active profile and grow corners)
 * that would otherwise remain for the next test. The menu test runs inside Editing.With. The
 * first-world test keeps its own Hud alive for about 3.5 seconds of World time and destroys it in
 * finally.
 */
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using Xunit;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin.Tests;

// The sibling's built-in interface preset: its row in the HUD editor's Interfaces menu, and the first world's layout.
public class PresetTests
{
    /// <summary>
    /// The tests expect this exact text both as the menu row's label and as the value ActiveProfile
    /// takes once the preset is applied.
    /// </summary>
    private const string Name = "SeneaL UI Unlocker";

    /// <summary>SeneaL UI's settings as installed, its looks of the mod's elements too.</summary>
    private static void Untouched()
    {
        // Applying Default resets the built-in elements. The next two lines separately clear the
        // active profile name and return each extension element's text size to its default.
        Profiles.ApplyPreset("Default");
        Prefs.ActiveProfile.Value = "";
        foreach (Elem e in ExtElements.Elems.Values) Editing.Default(e.TextK);
    }

    [Fact]
    public void The_Interfaces_menu_offers_the_preset_after_SeneaL_UIs_own_and_it_gives_its_layout_looks_and_corners()
    {
        World.Start();
        Editing.NoFirstLayout();
        // Fetched before the join so the grow-corner setting the preset writes can be read later
        // as a single party element entry with the value 6.
        ConfigEntry<string> corners = World.Setting<string>("HUD Editor", "Grow Corners");
        World.Join();
        Untouched();
        Editing.With(() =>
        {
            // A Health X of 0.5 gives the preset something to replace. It is also what the
            // profiles panel must remember as the previous value under Layout/HealthX.
            Prefs.Health.PosX.Value = 0.5f;
            Editing.I.ShowProfiles();
            World.Wait(0.1f);
            var rows = Editing.I._profiles._rows;
            Transform row = rows.Last().transform;
            // Undo and SeneaL UI's two presets come first, so the preset's row is fourth (sibling
            // index 3), and its title uses Palette.Linen while it is not active.
            Assert.Equal(new[] { "Undo", "Default", "Minimal", Name }, rows.Select(r => Label(r.transform, "t")).ToArray());
            Assert.Equal(("by Cybedex", 3), (Label(row, "by"), row.GetSiblingIndex()));
            Assert.Equal(Palette.Linen, row.Find("t").GetComponent<TMP_Text>().color);

            // The click applies the layout. Health moves to 0.02/0.06 and Minimap X to 0.86, and
            // the party element gets X 0.02, grow 4 and text size 0.9. The panel closes with the
            // hint Applied, and ActiveProfile becomes the preset's name.
            Editing.Click(row);
            Assert.Equal((0.02f, 0.06f, 0.86f), (Prefs.Health.PosX.Value, Prefs.Health.PosY.Value, Prefs.Minimap.PosX.Value));
            Elem party = ExtElements.Elems["x." + Editing.Owner + ".PartyHud"];
            Assert.Equal((0.02f, 4, 0.9f), (party.PosX.Value, party.Grow.Value, party.TextK.Value));
            Assert.Equal(0.9f, ExtElements.Elems["x." + Editing.Owner + ".Tracker"].TextK.Value);
            Assert.Equal("x." + Editing.Owner + ".PartyHud=6", corners.Value);
            Assert.Equal((Name, "Applied", false), (Prefs.ActiveProfile.Value, Editing.I._hint, Editing.I._profiles.Open));
            Assert.Equal("0.5", Editing.I._profiles._remembered["Layout/HealthX"]);

            // Shown again, the row is the active one.
            Editing.I.ShowProfiles();
            World.Wait(0.1f);
            Assert.Equal(Palette.Gold, rows.Last().transform.Find("t").GetComponent<TMP_Text>().color);
        });
        Untouched();
    }

    private static string Label(Transform row, string name) => row.Find(name).GetComponent<TMP_Text>().text;

    /// <summary>
    /// Default and Minimal count as untouched and get the preset. A Health X moved to 0.4 counts as
    /// the player's own layout and is kept with a log line. With the option off, nothing changes
    /// and nothing is logged.
    /// </summary>
    [Theory]
    [InlineData("Default", true, "Gave the untouched interface layout the SeneaL UI Unlocker preset.")]
    [InlineData("Minimal", true, "Gave the untouched interface layout the SeneaL UI Unlocker preset.")]
    [InlineData("own", true, "Kept the player's own interface layout; the SeneaL UI Unlocker preset is in the Interfaces menu.")]
    [InlineData("Default", false, null)]
    public void On_the_first_world_an_untouched_layout_gets_the_preset_once_and_a_changed_one_is_kept(string layout, bool first, string log)
    {
        World.Start();
        ConfigEntry<bool> checkedOnce = World.Setting<bool>("Interface", "First Layout Checked");
        World.Setting<bool>("Interface", "Use SeneaL UI Unlocker Layout At First").Value = first;
        Untouched();
        if (layout == "own") Prefs.Health.PosX.Value = 0.4f;
        else Profiles.ApplyPreset(layout);
        World.Join();
        var hud = new GameObject("Hud").AddComponent<Hud>();
        try
        {
            // The check has not run at 2.5 s and has run by 3.5 s, so it happens once inside that
            // window after the join.
            World.Wait(2.5f);
            Assert.False(checkedOnce.Value);
            World.Wait(1f);
            Assert.True(checkedOnce.Value);
            bool given = log != null && log.StartsWith("Gave");
            // The expected Health X is 0.02 when the preset was given, 0.4 for the player's own
            // layout, and -1 in the remaining case, which is what Default leaves.
            Assert.Equal(given ? 0.02f : layout == "own" ? 0.4f : -1f, Prefs.Health.PosX.Value);
            Assert.Equal(given ? Name : "", Prefs.ActiveProfile.Value);
            // Exactly one line about the interface layout is logged when a message is expected,
            // and none when the option is off.
            Assert.Equal(log == null ? 0 : 1, World.Log.Count(line => line.Contains("interface layout")));
            if (log != null) Assert.Contains(log, World.Log);
        }
        finally
        {
            // The Hud is destroyed and a moment passes before the settings are reset in the next
            // step.
            UnityEngine.Object.Destroy(hud.gameObject);
            World.Wait(0.1f);
            Untouched();
        }
    }
}
