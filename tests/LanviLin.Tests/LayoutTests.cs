/*
 * Tests SeneaL UI's layout and interface settings: remapping placed HUD positions into a centred
 * 16:9 area as the screen changes, and hiding its layout entries from the settings list. They also
 * cover applying interface presets per server and per world on joining or spawning, and moved keys
 * replacing its fixed keys until the fixed ones return. The tests change shared settings, screen
 * size, presets and held keys, and restore the screen, presets and keys in finally blocks for the
 * tests that follow.
 */
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using UnityEngine;
using Xunit;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin.Tests;

// SeneaL UI's layout settings: the 16:9 area, hidden layout sections, interface presets per place, SeneaL UI's fixed keys.
public class LayoutTests
{
    [Theory]
    [InlineData(3440, 1440, true, 0.2023f, 0.2f)]
    [InlineData(1920, 1200, true, 0.1f, 0.23f)]
    [InlineData(3440, 1440, false, 0.1f, 0.2f)]
    public void Placed_elements_keep_their_place_in_a_centred_16_9_area(int width, int height, bool keep, float x, float y)
    {
        World.Start();
        World.Setting<bool>("HUD Editor", "Keep Layout In 16:9 Area").Value = keep;
        Elem compass = Prefs.Compass;
        try
        {
            // Placed in the editor on a 16:9 screen.
            compass.PosX.Value = 0.1f;
            compass.PosY.Value = 0.2f;
            World.Wait(0.6f);
            Screen.width = width;
            Screen.height = height;
            World.Wait(0.6f);
            Assert.Equal(x, compass.PosX.Value, 3);
            Assert.Equal(y, compass.PosY.Value, 3);

            // Moved in the editor on this screen, it keeps that place within the area when the screen is 16:9 again.
            compass.PosX.Value = 0.3f;
            World.Wait(0.6f);
            Assert.Equal(0.3f, compass.PosX.Value, 3);
            Screen.width = 1920;
            Screen.height = 1080;
            World.Wait(0.6f);
            // Back on 16:9, x 0.3 from the wide screen maps to (0.3 × 3440 − 440) / 2560 ≈ 0.2313.
            // The 1200-high screen changed only y, so x stays 0.3 and y returns from 0.23 to 0.2.
            Assert.Equal(keep && width == 3440 ? 0.2313f : 0.3f, compass.PosX.Value, 3);
            Assert.Equal(0.2f, compass.PosY.Value, 3);
        }
        finally
        {
            Screen.width = 1920;
            Screen.height = 1080;
            // Restores 1920 × 1080 and the compass values for the tests that follow.
            compass.PosX.Value = compass.PosY.Value = -1f;
            World.Wait(0.6f);
        }
    }

    [Fact]
    public void SeneaL_UIs_layout_sections_stay_out_of_its_settings_list_until_turned_off()
    {
        World.Start();
        ModsView.Hide();
        World.Wait(0.1f);
        // An entry counts as listed unless a ConfigurationManagerAttributes tag sets Browsable to
        // false.
        bool Listed(ConfigEntryBase entry) => !entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.Browsable == false);
        // SeneaL UI's own elements' place and look (other mods' elements keep their own tags).
        ConfigEntryBase[] layout = Prefs.Cfg.Select(pair => pair.Value)
            .Where(entry => entry.Definition.Section == "Layout" && !entry.Definition.Key.StartsWith("x.")).ToArray();
        Assert.NotEmpty(layout);
        // With Hide HUD Editor Settings at its start value, every one of these layout entries is
        // hidden while the preset choice stays listed.
        Assert.DoesNotContain(layout, Listed);
        Assert.True(Listed(Prefs.ActiveProfile));

        World.Setting<bool>("Interface", "Hide HUD Editor Settings").Value = false;
        World.Wait(0.1f);
        Assert.All(layout, entry => Assert.True(Listed(entry)));
        // SeneaL UI's mods window makes its list again.
        Assert.Equal(-1, ModsView._i._pluginCount);

        World.Setting<bool>("Interface", "Hide HUD Editor Settings").Value = true;
        World.Wait(0.1f);
        Assert.DoesNotContain(layout, Listed);
        // After hiding again, the compass entry still carries exactly one such tag, so toggling
        // does not add another.
        Assert.Single(Prefs.Compass.PosX.Description.Tags.OfType<ConfigurationManagerAttributes>());
    }

    [Fact]
    public void The_preset_mapped_to_the_server_is_applied_once_per_character_and_Remember_stores_the_current_one()
    {
        World.Start();
        ConfigEntry<string> servers = World.Setting<string>("Interface", "Server Interface Presets");
        // Pairs of host:port = preset split by ';'; the builtin: prefix names one of SeneaL UI's
        // own presets.
        servers.Value = "other.example:2456 = builtin:Default; localhost:2456 = builtin:Minimal";
        // Captured so that the finally block can restore the layout values the preset changes.
        var before = Profiles.Capture();
        try
        {
            World.Join();
            World.Wait(0.1f);
            // Joining localhost:2456 applies Minimal, which hides the compass.
            Assert.True(Prefs.Compass.Hide.Value);
            Assert.Equal("Minimal", Prefs.ActiveProfile.Value);
            Assert.Contains("Applied SeneaL UI's Minimal preset for localhost:2456.", World.Log);
            Prefs.Compass.Hide.Value = false;
            World.Wait(0.5f);
            // Showing the compass again sticks, so the preset is not applied a second time for
            // this character.
            Assert.False(Prefs.Compass.Hide.Value);

            Prefs.ActiveProfile.Value = "Mine";
            ConfigEntry<bool> remember = World.Setting<bool>("Interface", "Remember Preset For This Place");
            remember.Value = true;
            // Remember acts as a button: it turns itself off and writes the active preset into
            // this place's entry, leaving the other server's entry as it was.
            Assert.False(remember.Value);
            Assert.Equal("other.example:2456 = builtin:Default; localhost:2456 = Mine", servers.Value);
        }
        finally
        {
            Profiles.Apply(before, true);
            Prefs.ActiveProfile.Value = "";
        }
    }

    [Theory]
    [InlineData("Midgard = Mine", true, "Applied the interface preset Mine for Midgard.")]
    [InlineData("junk; midgard=Mine", true, "Applied the interface preset Mine for Midgard.")]
    [InlineData("Midgard = Gone", false, "The interface preset Gone chosen for Midgard was not found.")]
    [InlineData("Asgard = Mine", false, null)]
    public void A_world_played_here_gets_its_saved_preset_when_the_character_spawns(string presets, bool applied, string log)
    {
        World.Start();
        Prefs.ActiveProfile.Value = "";
        World.Setting<string>("Interface", "World Interface Presets").Value = presets;
        var before = Profiles.Capture();
        Prefs.Clock.Hide.Value = true;
        Profiles.Save("Mine");
        // Mine is saved with the clock hidden and the clock is then shown, so a hidden clock
        // afterwards proves that Mine was applied.
        Prefs.Clock.Hide.Value = false;
        try
        {
            World.Join(host: true);
            World.Net.m_worldName = "Midgard";
            // The character spawns again, as after a death.
            UnityEngine.Object.Destroy(World.Player.gameObject);
            World.Wait(0.1f);
            World.Player = new GameObject("Player").AddComponent<Player>();
            World.Wait(0.1f);
            Assert.Equal(applied, Prefs.Clock.Hide.Value);
            Assert.Equal(applied ? "Mine" : "", Prefs.ActiveProfile.Value);
            if (log != null)
            {
                Assert.Contains(log, World.Log);
            }
        }
        finally
        {
            Profiles.Apply(before, true);
            Prefs.ActiveProfile.Value = "";
            // Deletes the saved Mine preset from disk.
            System.IO.File.Delete(Profiles.PathOf("Mine"));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_moved_SeneaL_UI_key_replaces_the_fixed_one_while_unlocked_and_the_fixed_one_comes_back(bool seneaLServer)
    {
        World.Start();
        // Moves Amount Step 10 Key from the fixed Shift to Q.
        World.Setting<KeyboardShortcut>("SeneaL UI Keys", "Amount Step 10 Key").Value = new KeyboardShortcut(KeyCode.Q);
        World.Join();
        try
        {
            Input.Press(KeyCode.LeftShift);
            Assert.Equal(10, StepKeys.Mult);
            World.Wait(6f);
            // Right after joining, the fixed Shift still gives a step of 10; after the wait the
            // moved key has taken over and Shift alone gives 1.
            Assert.Equal(1, StepKeys.Mult);
            Input.Press(KeyCode.Q);
            Assert.Equal(10, StepKeys.Mult);
            Input.Release(KeyCode.LeftShift);
            if (seneaLServer)
            {
                HudTests.SeneaLServerAnswers();
            }
            else
            {
                // Leaving the server, as the game does on logging out.
                World.Net.StopAll();
                World.Wait(0.1f);
            }
            // Q is still held, yet the step is 1: the fixed Shift is back and the moved key no
            // longer counts, whichever way the change came about.
            Assert.Equal(1, StepKeys.Mult);
            Assert.Contains("SeneaL UI's fixed keys are back (" + (seneaLServer ? "the server runs SeneaL UI" : "the connection changed") + ").", World.Log);
        }
        finally
        {
            Input.Release(KeyCode.LeftShift);
            Input.Release(KeyCode.Q);
        }
    }

    [Theory]
    [InlineData(KeyCode.Z, KeyCode.Z, 5)]
    [InlineData(KeyCode.Z, KeyCode.LeftShift, 1)]
    [InlineData(KeyCode.LeftShift, KeyCode.LeftShift, 5)]
    public void In_ones_own_world_a_craft_step_key_follows_its_setting_at_once(KeyCode setting, KeyCode held, int step)
    {
        World.Start();
        World.Setting<KeyboardShortcut>("SeneaL UI Keys", "Craft Step 5 Key").Value = new KeyboardShortcut(setting);
        World.Join(host: true);
        World.Wait(0.1f);
        Input.Press(held);
        try
        {
            Assert.Equal(step, StepKeys.Craft);
            Assert.Equal(setting != KeyCode.LeftShift, World.Log.Contains("SeneaL UI's fixed keys follow the SeneaL UI Keys settings on this server."));
        }
        finally
        {
            Input.Release(held);
        }
    }
}
