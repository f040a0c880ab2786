/*
 * Checks the mod's start: it loads after SeneaL UI, writes and rereads its settings file, denies a
 * previously allowed cheat once, and binds its settings for other installed mods. That last check
 * runs Program in a separate process. Given a BepInEx root folder, Program loads this mod, SeneaL
 * UI and the other mods' plugin assemblies through Chainloader, sends the log to standard output
 * and runs one frame. The test then reads that output and the config file written under the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

/// <summary>
/// The host's part for a start with every other mod installed, in a process of its own (the tests' own start holds
/// only some of them): BepInEx loads SeneaL UI, LanviLin and all the other mods' stand-ins together, with the given
/// BepInEx folder, and its log goes to the standard output.
/// </summary>
internal static class Program
{
    public static void Main(string[] args)
    {
        // args[0] is the root folder; the settings file ends up in its "config" folder.
        Paths.SetRoot(args[0]);
        // The console listener sends the log to standard output, where the parent test reads it.
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        Chainloader.Load(typeof(Plugin).Assembly, typeof(SeneaLUI.Plugin).Assembly, typeof(OtherMods.ExtraSlots).Assembly,
            typeof(KeyBindManager.KeyBindManager).Assembly, typeof(InputTweaks.InputTweaks).Assembly, typeof(DadsFPP.DadsFppPlugin).Assembly,
            typeof(DadsSkills.DadsSkillsPlugin).Assembly, typeof(BadgersShading.ShadingOverhaul).Assembly, typeof(ValheimTerrainTools.Plugin).Assembly);
        // One frame lets the loaded plugins run their first update before the process ends.
        Engine.Step();
    }
}

public class StartTests
{
    [Fact]
    public void Loads_after_SeneaL_UI_and_writes_its_settings_file()
    {
        World.Start();
        var loaded = Chainloader.PluginInfos.Keys.ToList();
        // The range from 0 to one below this mod's index holds only if SeneaL UI was loaded, and
        // loaded earlier.
        Assert.InRange(loaded.IndexOf("seneaL.valheim.ui"), 0, loaded.IndexOf(World.Guid) - 1);
        Assert.Contains("Unlock SeneaL UI = true", File.ReadAllText(World.ConfigPath));
        Assert.Contains("Allow No Fall Damage (Cheat) = false", File.ReadAllText(World.ConfigPath));

        World.Setting<float>("General", "Wait For Server Seconds").Value = 12f;
        // With saveOnInit false the file is not rewritten on open, so the new Settings reads the
        // 12 written through the first binding.
        var next = new Settings(new ConfigFile(World.ConfigPath, false));
        Assert.Equal(12f, next.WaitSeconds.Value);
    }

    [Fact]
    public void Every_other_mod_installed_loads_first_whatever_its_GUID_and_its_part_is_bound()
    {
        string root = Path.Combine(World.Root, "all-mods");
        // Running the current host on this test assembly enters Program.Main, with the root folder
        // as its argument.
        var start = new ProcessStartInfo(Environment.ProcessPath, new[] { typeof(Program).Assembly.Location, root }) { RedirectStandardOutput = true };
        using Process host = Process.Start(start);
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child.
        string log = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        string settings = File.ReadAllText(Path.Combine(root, "config", World.Guid + ".cfg"));
        foreach (string key in new[]
        {
            "Keep SeneaL UI Craft Amount", "Keep KeyBindManager Off Layout Settings", "Radar Alerts", "Death Preview Counts DadsSkills",
            "Chest Keys Skip Badgers Shading Menu", "Count SmartCraftStorage Chests", "Build Camera In First Person",
            "Terrain Tools Brush Costs In Build Panel", "Make Room For Terrain Tools Panel", "Input Tweaks Cell List Fix",
            "Input Tweaks Ignores World Behind Panels",
        })
        {
            // The leading newline makes the key match from the start of a line, not inside a
            // longer key.
            Assert.Contains("\n" + key + " = ", settings);
        }
        Assert.DoesNotContain("unknown shape", log);
        Assert.Contains("SeneaL UI Unlocker 1.1.0 loaded.", log);
    }

    [Fact]
    public void An_older_file_that_allowed_a_cheat_has_it_denied_once()
    {
        World.Start();
        // "1 saved as allowed" means the file read at start had one cheat allowed, and the start
        // turned it off.
        Assert.Contains("Server Rules now deny cheats until you allow them: 1 saved as allowed were turned off."
            + " Allow any you want again in [Server Rules].", World.StartLog);
        Assert.Contains("SeneaL UI Unlocker 1.1.0 loaded.", World.StartLog);
    }
}
