/*
 * Checks how the Servers settings decide whether the unlock turns on after a join, and how the
 * server pickers add entries to "Listed Servers". Each test starts the world, sets config entries,
 * joins a server and lets time pass. It then checks Plugin.Unlock or the stored list text. In that
 * text, entries are "Name=address" or a bare address joined by "; ", and each may carry
 * "|key=value" switches.
 */
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Hud;
using Xunit;

namespace LanviLin.Tests;

// Which servers get the unlock, and the pickers that list them.
public class ServerDirectoryTests
{
    /// <summary>
    /// Filter 0 unlocks with an empty list. Filter 1 needs the joined server listed, and an entry's
    /// "unlock=0" still denies it. Under filter 2 a listed entry without its own switch stays
    /// locked, and only "|unlock=true" turns it on.
    /// </summary>
    [Theory]
    [InlineData(0, "", true)]
    [InlineData(1, "", false)]
    [InlineData(1, "Home=localhost:2456", true)]
    [InlineData(1, "LOCALHOST:2456|unlock=0", false)]
    [InlineData(2, "other:1; localhost:2456", false)]
    [InlineData(2, "localhost:2456|unlock=true", true)]
    public void Unlock_On_and_each_listed_servers_switch_decide(int filter, string listed, bool unlocked)
    {
        World.Start();
        World.Setting<ServerFilter>("Servers", "Unlock On").Value = (ServerFilter)filter;
        World.Setting<string>("Servers", "Listed Servers").Value = listed;
        World.Join();
        // Six seconds outlasts the default five-second "Wait For Server Seconds" (the reset value
        // checked in SettingsPageTests), so the unlock decision has been made before the assert.
        World.Wait(6f);
        Assert.Equal(unlocked, Plugin.Unlock.IsUnlocked);
    }

    /// <summary>
    /// The entry's "popup=0" decides instead of the general popup setting, so exactly one notice is
    /// shown.
    /// </summary>
    [Fact]
    public void A_listed_servers_popup_switch_overrides_the_general_one()
    {
        World.Start();
        World.Setting<string>("Servers", "Listed Servers").Value = "Home=localhost:2456|popup=0";
        World.Join();
        World.Wait(6f);
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.Single(NoticeModal.Shown);
    }

    [Fact]
    public void Add_Current_Server_adds_the_joined_server_once_and_turns_itself_off()
    {
        World.Start();
        ConfigEntry<string> listed = World.Setting<string>("Servers", "Listed Servers");
        listed.Value = "Home=home.example:1";
        World.Join("fav.example:2456");
        ConfigEntry<bool> add = World.Setting<bool>("Servers", "Add Current Server");
        // The setting acts as a button: writing true adds the server and at once sets the entry
        // back to false.
        add.Value = true;
        Assert.False(add.Value);
        // A second press leaves the server listed once. The name "Favorite Place" is the one the
        // known-server picker shows for the same address.
        add.Value = true;
        Assert.Equal("Home=home.example:1; Favorite Place=fav.example:2456", listed.Value);
    }

    [Fact]
    public void Add_Known_Server_offers_the_games_and_QuickConnects_servers_and_a_typed_one()
    {
        World.Start();
        ConfigEntry<string> known = World.Setting<string>("Servers", "Add Known Server");
        // The choices are a placeholder, then each known server as "Name (address)", then "Other".
        var choices = ((AcceptableValueList<string>)known.Description.AcceptableValues).AcceptableValues;
        Assert.Equal(new[] { "(pick a server)", "Favorite Place (fav.example:2456)", "Quick (quick.example:2458)", "Other" }, choices);

        // Picking a server stores it as "Name=address" and puts the picker back on the
        // placeholder.
        known.Value = "Quick (quick.example:2458)";
        Assert.Equal("(pick a server)", known.Value);
        // A typed address is stored bare, and Entries() labels it by that address.
        Assert.True(OtherChoices.Is(known, "Other"));
        OtherChoices.Typed(known, "typed.example:2456");
        Assert.Equal("Quick=quick.example:2458; typed.example:2456", World.Setting<string>("Servers", "Listed Servers").Value);
        Assert.Equal(new[] { "Quick", "typed.example:2456" }, ServerDirectory.Entries().Select(entry => entry.Label));
    }
}
