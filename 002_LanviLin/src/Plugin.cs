using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// The mod's start: BepInEx loads it after SeneaL UI, and it creates every part in the order
/// their dependencies need, applies the patches and ticks the parts each frame.
/// </summary>
[BepInPlugin(Guid, Name, PluginVersion)]
[BepInDependency("seneaL.valheim.ui")]
internal sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "cybedex.valheim.lanvilin";
    public const string Name = "SeneaL UI Unlocker";
    private const string PluginVersion = "1.1.0";

    public static string Version = PluginVersion;

    /// <summary>The unlock, or null on a SeneaL UI build without the policy it drives.</summary>
    public static PolicyUnlock Unlock;

    private Harmony _harmony;
    private ServerDirectory _servers;

    private void Awake()
    {
        Lang.Log = Logger;
        var settings = new Settings(Config);
        ServerRules.Bind(Config, Logger);
        _servers = new ServerDirectory(Config, settings, Logger);
        Unlock = PolicyUnlock.Resolve(Logger, settings, _servers);
        bool multiCraft = MultiCraftCompat.Resolve(Config, Logger);
        if (MultiSelectKey.Available)
        {
            MultiSelectKey.Bind(Config, Logger);
        }

        _harmony = new Harmony(Guid);
        // Every patch class of the mod, but MultiCraft's only when MultiCraft is there to follow.
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            if (multiCraft || type.DeclaringType != typeof(MultiCraftCompat))
            {
                _harmony.CreateClassProcessor(type).Patch();
            }
        }
        Logger.LogInfo(Name + " " + Version + " loaded.");
    }

    private void Update()
    {
        _servers.Tick();
        Unlock?.Tick();
        MultiSelectKey.Tick();
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchAll(Guid);
    }
}
