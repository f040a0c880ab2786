using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace LanviLin.Tests;

public class StartTests
{
    [Fact]
    public void Loads_after_SeneaL_UI_and_writes_its_settings_file()
    {
        World.Start();
        var loaded = Chainloader.PluginInfos.Keys.ToList();
        Assert.InRange(loaded.IndexOf("seneaL.valheim.ui"), 0, loaded.IndexOf(World.Guid) - 1);
        Assert.Contains("Unlock SeneaL UI = true", File.ReadAllText(World.ConfigPath));
        Assert.Contains("Allow No Fall Damage (Cheat) = false", File.ReadAllText(World.ConfigPath));

        World.Setting<float>("General", "Wait For Server Seconds").Value = 12f;
        var next = new Settings(new ConfigFile(World.ConfigPath, false));
        Assert.Equal(12f, next.WaitSeconds.Value);
    }

    [Fact]
    public void An_older_file_that_allowed_a_cheat_has_it_denied_once()
    {
        World.Start();
        Assert.Contains("Server Rules now deny cheats until you allow them: 1 saved as allowed were turned off."
            + " Allow any you want again in [Server Rules].", World.StartLog);
        Assert.Contains("SeneaL UI Unlocker 1.1.0 loaded.", World.StartLog);
    }
}
