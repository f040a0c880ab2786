using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Applies a SeneaL UI interface preset when the character enters a place: a server joined by its
/// address or join code, or a world played here, alone or hosting.
///
/// One place, one preset: a server is looked up by its current key, a world by its name. Nothing
/// is restored on leaving; what was applied stays until another place with its own preset is
/// entered. A preset that cannot be loaded is reported and skipped.
///
/// SeneaL UI's types are found by name, so a missing or changed SeneaL UI simply turns this off.
/// </summary>
internal sealed class InterfacePerPlace
{
    private readonly ConfigEntry<string> _servers;
    private readonly ConfigEntry<string> _worlds;
    private readonly ConfigEntry<bool> _remember;
    private readonly ManualLogSource _log;

    // The character the current place was handled for: applied once per character.
    private Player? _appliedFor;

    private static readonly Type? Profiles = TypeLookup.Find("SeneaLUI.Core.Profiles");
    private static readonly Type? Prefs = TypeLookup.Find("SeneaLUI.Core.Prefs");
    private static readonly MethodInfo? Load = Profiles == null ? null
        : AccessTools.Method(Profiles, "Load");
    private static readonly MethodInfo? Apply = Profiles == null ? null
        : AccessTools.Method(Profiles, "Apply");
    private static readonly FieldInfo? Active = Prefs == null ? null : AccessTools.Field(Prefs, "ActiveProfile");

    // A packaged preset is applied through ApplyPreset rather than loaded from a file; its display
    // name comes from the profile menu.
    private static readonly MethodInfo? ApplyPreset = Profiles == null ? null
        : AccessTools.Method(Profiles, "ApplyPreset");
    private static readonly Type? ProfileMenu = TypeLookup.Find("SeneaLUI.Hud.ProfileMenu");
    private static readonly MethodInfo? PresetName = ProfileMenu == null ? null
        : AccessTools.Method(ProfileMenu, "PresetName", new[] { typeof(string) });

    /// <summary>
    /// Entries asking for one of SeneaL UI's packaged presets are written as this plus the preset's
    /// name, so they name something that cannot be mistaken for a file.
    /// </summary>
    private const string BuiltinPrefix = "builtin:";

    /// <summary>Whether SeneaL UI offers what loading and applying a preset needs.</summary>
    public static bool Available => Load != null && Apply != null && Active != null;

    public InterfacePerPlace(ConfigFile cfg, ManualLogSource log)
    {
        _log = log;

        _servers = cfg.Bind("Interface", "Server Interface Presets", "",
            "SeneaL UI interface presets to apply when joining a server: SeneaL UI's packaged presets or your own saved ones. "
            + "The server is its address (host:port) or join code, as in Listed Servers.");

        _worlds = cfg.Bind("Interface", "World Interface Presets", "",
            "SeneaL UI interface presets to apply when playing a world yourself (single player or hosting): SeneaL UI's packaged presets or your own saved ones.");

        _remember = cfg.Bind("Interface", "Remember Preset For This Place", false,
            "Turn on in a world to save SeneaL UI's current interface preset for this server or world; it switches itself back off.");
        _remember.SettingChanged += (_, _) => Remember();
    }

    public void Tick()
    {
        var me = Player.m_localPlayer;
        if (me == null) { return; }
        if (me == _appliedFor) return; // the current place was handled for this character already
        if (!Available || !ServerRules.Allows("PlacePresets")) return;
        // This is set before the lookup, so a place with no preset or a failed load is not retried
        // every frame for this character.
        _appliedFor = me;

        var (setting, place) = Place();

        // No mapping, or none for this place: nothing is touched.
        if (place.Length == 0 || !Parse(setting.Value).TryGetValue(place, out string? preset)) return;

        // SeneaL UI's packaged presets are not files, so Load cannot read them.
        if (preset.StartsWith(BuiltinPrefix, StringComparison.OrdinalIgnoreCase) && ApplyPreset != null)
        {
            string builtin = preset.Substring(BuiltinPrefix.Length);
            ApplyPreset.Invoke(null, new object[] { builtin });
            if (Active != null)
                ((ConfigEntry<string>)Active.GetValue(null)).Value = PresetName?.Invoke(null, new object[] { builtin }) as string ?? builtin;
            _log.LogInfo($"Applied SeneaL UI's {preset.Substring(BuiltinPrefix.Length)} preset for {place}.");
            return;
        }

        // args[1] receives Load's out parameter. It is only used when Load returns true.
        var args = new object?[] { preset, null };
        if (!(bool)Load!.Invoke(null, args!))
        {
            _log.LogWarning($"The interface preset {preset} chosen for {place} was not found.");
            return;
        }
        Apply!.Invoke(null, new object?[] { args[1]!, true });
        if (Active != null)
            ((ConfigEntry<string>)Active.GetValue(null)).Value = preset;
        _log.LogInfo($"Applied the interface preset {preset} for {place}.");
    }

    /// <summary>
    /// Save the applied preset against the place, as the toggle promises; switch it off. Saving is
    /// done from here because SeneaL UI's own settings screen has no choice that means "save this
    /// for this place".
    /// </summary>
    private void Remember()
    {
        if (!_remember.Value) return;
        // Resetting raises SettingChanged again. The false check above ends that second call.
        _remember.Value = false; // acts as a button

        var (setting, place) = Place();
        string? active = Active == null ? null : ((ConfigEntry<string>)Active.GetValue(null)).Value;
        if (place.Length == 0 || string.IsNullOrEmpty(active)) return;

        var mapping = Parse(setting.Value);
        mapping[place] = active!;
        // This writes "key = value; key = value", which Parse reads back. Keys that differ only in
        // case collapse into one.
        setting.Value = string.Join("; ", mapping.Select(pair => pair.Key + " = " + pair.Value));
    }

    /// <summary>
    /// Which mapping a place is looked up in, and the place itself: a joined server's key, or a
    /// world's name. Joining another player's hosted world counts as a server. Neither key may use
    /// "=" or ";".
    /// </summary>
    private (ConfigEntry<string> setting, string place) Place()
    {
        var net = ZNet.instance;
        if (net == null) { return (_servers, ""); }
        // A client is looked up by its joined server's key. A server or host is looked up by its
        // world name.
        if (!net.IsServer()) return (_servers, ServerDirectory.CurrentKey);
        return (_worlds, net.GetWorldName() ?? "");
    }

    /// <summary>"key = name" pairs separated by ";".</summary>
    private static Dictionary<string, string> Parse(string text)
    {
        var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in text.Split(';'))
        {
            // LastIndexOf lets a key contain '='. "a=b=c" gives key "a=b" and value "c". Parts
            // with no '=', or with nothing before it, are skipped.
            int split = part.LastIndexOf('=');
            if (split <= 0) continue;
            string key = part.Substring(0, split).Trim();
            string value = part.Substring(split + 1).Trim();
            mapping[key] = value;
        }
        return mapping;
    }
}
