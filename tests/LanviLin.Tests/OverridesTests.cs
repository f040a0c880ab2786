using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace LanviLin.Tests;

// Other mods' overlapping settings switched for the session, and settings of older versions dropped from the file.
public class OverridesTests
{
    [Fact]
    public void SeneaL_UI_wins_over_Extra_Slots_for_the_session_while_its_file_keeps_the_players_values()
    {
        World.Start();
        Assert.True(World.Setting<bool>("Compatibility", "SeneaL UI Wins Over Extra Slots").Value);
        ConfigFile slots = Chainloader.PluginInfos["shudnal.ExtraSlots"].Instance.Config;
        ConfigEntryBase quick = slots[new ConfigDefinition("Extra slots", "Amount of quick slots")];
        ConfigEntryBase food = slots[new ConfigDefinition("Extra slots", "Enable food slots")];
        Assert.Equal(0, quick.BoxedValue);
        Assert.Equal(false, food.BoxedValue);
        Assert.True(Hidden(quick));
        Assert.True(Hidden(food));
        // This version has no misc slots: that rule is skipped with a warning.
        Assert.Contains(World.StartLog, line => line.StartsWith("Extra Slots: no setting [Extra slots] Enable misc slots"));
        Assert.Contains("Extra Slots is installed: 4 of its settings that overlap SeneaL UI or this mod are switched off for this session, 4 of them hidden from settings screens.", World.StartLog);
        slots.Save();
        string text = File.ReadAllText(slots.ConfigFilePath);
        Assert.Contains("Amount of quick slots = 3", text);
        Assert.Contains("Enable food slots = true", text);
        Assert.Equal(0, quick.BoxedValue);

        // Hosting gives the server-synced settings their own values back, shown; leaving switches them again.
        World.Join(host: true);
        World.Net.OpenServer();
        Assert.Equal(3, quick.BoxedValue);
        Assert.False(Hidden(quick));
        Assert.Equal(false, food.BoxedValue);
        World.Leave();
        Assert.Equal(0, quick.BoxedValue);
        Assert.True(Hidden(quick));
    }

    [Fact]
    public void Entries_of_retired_settings_are_dropped_from_the_file_at_start()
    {
        World.Start();
        World.Config.Save();
        string text = File.ReadAllText(World.ConfigPath);
        Assert.DoesNotContain("[Map Cheats]", text);
        Assert.DoesNotContain("Reveal Map", text);
        Assert.DoesNotContain("Party Mode =", text);
        // An entry no retired list names stays, for the version that knows it.
        Assert.Contains("[Old Things]", text);
        Assert.Contains("Kept = 1", text);
    }

    /// <summary>Whether settings screens leave the entry out (a ConfigurationManagerAttributes tag with Browsable false).</summary>
    private static bool Hidden(ConfigEntryBase entry) => entry.Description.Tags.Any(tag =>
        tag.GetType().Name == "ConfigurationManagerAttributes" && tag.GetType().GetField("Browsable")?.GetValue(tag) is false);
}
