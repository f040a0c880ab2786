// The host's part for the tests: BepInEx loads SeneaL UI and LanviLin once, as in the game, and
// each test joins a server, plays some frames and leaves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviLin.Tests;

internal static class World
{
    public const string Guid = "cybedex.valheim.lanvilin";
    public const string Address = "localhost:2456";

    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lanvilin-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new List<string>();
    /// <summary>What was logged while the plugins loaded.</summary>
    public static readonly List<string> StartLog = new List<string>();

    public static FejdStartup Menu;
    public static ZNet Net;
    public static Player Player;
    /// <summary>The far end of the connection: the server, or the joined player when hosting.</summary>
    public static ZRpc Far;

    private static bool _loaded;

    public static ConfigFile Config => Chainloader.PluginInfos[Guid].Instance.Config;

    public static string ConfigPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    /// <summary>Starts the game's menu and loads the plugins once, then leaves any world of an earlier test.</summary>
    public static void Start()
    {
        if (!_loaded)
        {
            _loaded = true;
            Paths.SetRoot(Root);
            ServerListGui.Folder = Root;
            BepInEx.Logging.Logger.Listeners.Add(new Recorder());
            // A settings file of an older version that allowed a cheat and had settings since retired.
            File.WriteAllText(ConfigPath, "[Server Rules]\nAllow No Fall Damage (Cheat) = true\n"
                + "\n[Map Cheats]\nReveal Map = true\n\n[Party]\nParty Mode = true\n\n[Old Things]\nKept = 1\n"
                + "\n[HUD Editor]\nElement Look Settings = x.cybedex.valheim.lanvilin.LookProbeTextK=1.25\n");
            File.WriteAllText(ServerListGui.GetServerListLocations("favorite"), "fav.example:2456,Favorite Place\n");
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "quick_connect_servers.cfg"), "# name:ip:port\nQuick:quick.example:2458\n");
            Menu = new GameObject("Menu").AddComponent<FejdStartup>();
            // The other mods that some features follow are installed too.
            Chainloader.Load(typeof(SeneaLUI.Plugin).Assembly, typeof(OtherMods.ExtraSlots).Assembly, typeof(Plugin).Assembly);
            Engine.Step();
            StartLog.AddRange(Log);
        }
        Leave();
        foreach (ConfigEntryBase entry in Config.Select(pair => pair.Value).ToList())
        {
            entry.BoxedValue = entry.DefaultValue;
        }
        // The mod's own layout is given to a first world only in the tests that ask for it.
        Setting<bool>("Interface", "Use SeneaL UI Unlocker Layout At First").Value = false;
        SeneaLUI.Hud.NoticeModal.Shown.Clear();
        Log.Clear();
    }

    /// <summary>Joins a server as a client, or hosts and lets a player join; the player spawns.</summary>
    public static Player Join(string address = Address, bool host = false)
    {
        Menu.m_joinServer = new ServerJoinData(address);
        Menu.JoinServer();
        Net = new GameObject("ZNet").AddComponent<ZNet>();
        Net.m_isServer = host;
        new GameObject("MessageHud").AddComponent<MessageHud>();
        Far = Net.Connect(2, host ? "joiner" : "server");
        Player = new GameObject("Player").AddComponent<Player>();
        Engine.Step();
        return Player;
    }

    public static void Leave()
    {
        foreach (string name in new[] { "ZNet", "MessageHud", "Player" })
        {
            UnityEngine.Object.Destroy(GameObject.Find(name));
        }
        Engine.Step();
    }

    /// <summary>Lets game time pass, a tenth of a second a frame.</summary>
    public static void Wait(float seconds) => Engine.Run(seconds);

    public static ConfigEntry<T> Setting<T>(string section, string key) =>
        Config.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : throw new KeyNotFoundException(section + "/" + key);

    public static List<string> Messages => Player.Messages.Select(message => message.Text).ToList();

    private sealed class Recorder : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());

        public void Dispose() { }
    }
}
