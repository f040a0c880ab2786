using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Runs SeneaL UI's interface presets per server and per world. This picks a preset by
    /// where you are and applies it when you arrive. The settings screen has no "save for
    /// this place" choice of its own, so the switch below saves the active preset under the
    /// current server's or world's name.
    /// </summary>
    internal sealed class InterfacePerPlace
    {
        /// <summary>
        /// Entries asking for one of SeneaL UI's packaged presets are written as this plus
        /// the preset's name, so they name something that cannot be mistaken for a file.
        /// </summary>
        private const string BuiltinPrefix = "builtin:";

        private readonly ConfigEntry<string> _servers;
        private readonly ConfigEntry<string> _worlds;
        private readonly ConfigEntry<bool> _remember;
        private readonly ManualLogSource _log;
        private Player _appliedFor;

        /// <summary>
        /// Whether SeneaL UI offers what loading and applying a preset needs.
        /// </summary>
        public static bool Available => Load != null && Apply != null && Active != null;

        public InterfacePerPlace(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _servers = cfg.Bind("Interface", "Server Interface Presets", "",
                "SeneaL UI interface presets to apply when joining a server: SeneaL UI's packaged presets or your own saved ones. "
                + "The server is its address (host:port) or join code, as in Listed Servers.");
            _worlds = cfg.Bind("Interface", "World Interface Presets", "",
                "SeneaL UI interface presets to apply when playing a world yourself (single player or hosting): SeneaL UI's packaged "
                + "presets or your own saved ones.");
            _remember = cfg.Bind("Interface", "Remember Preset For This Place", false,
                "Turn on in a world to save SeneaL UI's current interface preset for this server or world; it switches itself back off.");
            _remember.SettingChanged += (_, _) => Remember();
        }

        public void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ReferenceEquals(player, _appliedFor) || !Available
                || !ServerRules.Allows("PlacePresets"))
                return;

            // Once per character: jumping around has no reason to reload the interface.
            _appliedFor = player;
            (ConfigEntry<string> presets, string key) = Place();
            if (key.Length == 0 || !Parse(presets.Value).TryGetValue(key, out string name)) return;
            // The packaged presets do not come from a file, so they are asked for by name as
            // themselves rather than going through the file lookup below.
            if (name.StartsWith(BuiltinPrefix, StringComparison.OrdinalIgnoreCase) && ApplyPreset != null)
            {
                string builtin = name.Substring(BuiltinPrefix.Length);
                ApplyPreset.Invoke(null, new object[] { builtin });
                ((ConfigEntry<string>)Active.GetValue(null)).Value = PresetName?.Invoke(null, new object[] { builtin }) as string ?? builtin;
                _log.LogInfo("Applied SeneaL UI's " + name.Substring(BuiltinPrefix.Length) + " preset for " + key + ".");
                return;
            }

            object[] args = new object[] { name, null };
            if (!(bool)Load.Invoke(null, args))
            {
                _log.LogWarning("The interface preset " + name + " chosen for " + key + " was not found.");
                return;
            }
            Apply.Invoke(null, new object[] { args[1], true });
            ((ConfigEntry<string>)Active.GetValue(null)).Value = name;
            _log.LogInfo("Applied the interface preset " + name + " for " + key + ".");
        }

        /// <summary>
        /// Saving is done from here rather than SeneaL UI's own settings screen, because
        /// there is no choice in that screen that means "save this for this place": this
        /// files the active preset under the current place.
        /// </summary>
        private void Remember()
        {
            if (!_remember.Value) return;
            _remember.Value = false;

            (ConfigEntry<string> presets, string key) = Place();
            string preset = Active == null ? null : ((ConfigEntry<string>)Active.GetValue(null)).Value;
            if (key.Length == 0 || string.IsNullOrEmpty(preset)) return;

            Dictionary<string, string> all = Parse(presets.Value);
            all[key] = preset;
            presets.Value = string.Join("; ", all.Select(pair => pair.Key + " = " + pair.Value));
        }

        /// <summary>
        /// The configuration list and the key a place is filed under: the server's key when
        /// joining a server, or the world's name for a world you run yourself (single player
        /// or hosting). Joining another player's hosted world is treated as the server.
        /// Neither may use "=" or ";".
        /// </summary>
        private (ConfigEntry<string> Presets, string Key) Place()
        {
            ZNet net = ZNet.instance;
            if (net == null) return (_servers, "");
            if (!net.IsServer()) return (_servers, ServerDirectory.CurrentKey);
            return (_worlds, net.GetWorldName() ?? "");
        }

        /// <summary>
        /// "key = name" pairs separated by ";". Entries without a key and "=" are ignored.
        /// </summary>
        private static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in text.Split(';'))
            {
                int split = entry.LastIndexOf('=');
                if (split <= 0) continue;
                map[entry.Substring(0, split).Trim()] = entry.Substring(split + 1).Trim();
            }
            return map;
        }

        private static readonly Type Profiles = TypeLookup.Find("SeneaLUI.Core.Profiles");
        private static readonly Type Prefs = TypeLookup.Find("SeneaLUI.Core.Prefs");
        private static readonly MethodInfo Load = Profiles == null ? null : AccessTools.Method(Profiles, "Load");
        private static readonly MethodInfo Apply = Profiles == null ? null : AccessTools.Method(Profiles, "Apply");
        private static readonly FieldInfo Active = Prefs == null ? null : AccessTools.Field(Prefs, "ActiveProfile");
        private static readonly MethodInfo ApplyPreset = Profiles == null ? null : AccessTools.Method(Profiles, "ApplyPreset");
        private static readonly Type ProfileMenu = TypeLookup.Find("SeneaLUI.Hud.ProfileMenu");
        private static readonly MethodInfo PresetName = ProfileMenu == null ? null
            : AccessTools.Method(ProfileMenu, "PresetName", new[] { typeof(string) });
    }
}
