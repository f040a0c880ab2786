// The host's part, as the game and BepInEx would do it: a client joins a server that does not run
// SeneaL UI, BepInEx loads SeneaL UI and LanviLin, and a few seconds of game time pass.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Paths.SetRoot(root);
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());

// The game's start menu, with the server the player picked.
var menu = new GameObject("Menu").AddComponent<FejdStartup>();
menu.m_joinServer = new ServerJoinData("localhost:2456");

Chainloader.Load(typeof(SeneaLUI.Plugin).Assembly, Assembly.Load("LanviLin"));
Engine.Step();

// Joining: the connection to the server, then the player spawns.
menu.JoinServer();
var net = new GameObject("ZNet").AddComponent<ZNet>();
new GameObject("MessageHud").AddComponent<MessageHud>();
net.Connect(2, "server");
var player = new GameObject("Player").AddComponent<Player>();

for (int second = 1; second <= 8; second++)
{
    Engine.Run(1f);
    Console.WriteLine("[{0} s] SeneaL UI policy: {1}, limits: {2}", second, SeneaLUI.Net.Policy.State,
        SeneaLUI.Net.Policy.Current == null ? "none (free)" : "inventory " + SeneaLUI.Net.Policy.Current.Slots + " slots");
}

foreach (var (type, text) in player.Messages)
{
    Console.WriteLine("Message ({0}): {1}", type, text);
}
foreach (var (title, body) in SeneaLUI.Hud.NoticeModal.Shown)
{
    Console.WriteLine("Popup: {0}", title);
}
Console.WriteLine("Settings written to " + Path.Combine(Paths.ConfigPath, "cybedex.valheim.lanvilin.cfg"));
