using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Splatform;
using SeneaL.UI;

namespace LanviLin
{
    // Per-type chat filters, as Harmony prefixes on the game's Terminal.AddString overloads: the type picks
    // which knob applies. For player lines the game writes
    //   </color>: <color=#RRGGBBAA>msg
    // around the player name and text, so swapping that hex for the wanted one recolors normal, shout and
    // whisper lines. Turning a type off makes the prefix return false, so the game's own method never runs.
    internal static class ChatFilters
    {
        private const string Section = "Chat";

        // The game's own message colors, which the swap looks for.
        private static readonly Color GameNormal = Color.white;
        private static readonly Color GameShout = Color.yellow;
        private static readonly Color GameWhisper = new Color(1f, 1f, 1f, 0.75f);

        private static ConfigEntry<bool> _showNormal, _showShout, _showWhisper;
        private static ConfigEntry<Color> _normalColor, _shoutColor, _whisperColor;

        public static void Bind(ConfigFile cfg)
        {
            _showNormal = cfg.Bind(Section, "Show Normal Messages", true, "Show normal chat messages in the chat window.");
            _showShout = cfg.Bind(Section, "Show Shout Messages", true, "Show shouted chat messages in the chat window.");
            _showWhisper = cfg.Bind(Section, "Show Whisper Messages", true, "Show whispered chat messages in the chat window.");
            _normalColor = cfg.Bind(Section, "Normal Message Color", GameNormal, "Text color of normal chat messages in the chat window; the game's own is white.");
            _shoutColor = cfg.Bind(Section, "Shout Message Color", GameShout, "Text color of shouted chat messages in the chat window; the game's own is yellow.");
            _whisperColor = cfg.Bind(Section, "Whisper Message Color", GameWhisper, "Text color of whispered chat messages in the chat window; the game's own is faded white.");
            _timestamps = cfg.Bind(Section, "Timestamps", true, "Start every line in the chat window with the time it arrived.");
            _timeFormat = cfg.Bind(Section, "Timestamp Format", "HH:mm", "How the time is written: HH hours, mm minutes, ss seconds, tt AM or PM (for example hh:mm tt).");
            _joins = cfg.Bind(Section, "Join And Leave Notices", true, "Write a line in the chat window when a player joins or leaves the server.");
            _keepCase = cfg.Bind(Section, "Keep Message Case", true, "Show shouts and whispers as they were typed; the game writes shouts in capitals and whispers in lowercase.");
        }

        // The typed message before the game's casing: the one the user wrote, not the one it shows.
        private static string _original;
        private static bool _shouted;

        private static bool Show(Talker.Type type)
        {
            switch (type)
            {
                case Talker.Type.Normal: return _showNormal.Value;
                case Talker.Type.Shout: return _showShout.Value;
                case Talker.Type.Whisper: return _showWhisper.Value;
                default: return true;
            }
        }

        private static string _pending;

        private static string Recolor(Talker.Type type)
        {
            switch (type)
            {
                case Talker.Type.Normal: return Swap(GameNormal, _normalColor.Value);
                case Talker.Type.Shout: return Swap(GameShout, _shoutColor.Value);
                case Talker.Type.Whisper: return Swap(GameWhisper, _whisperColor.Value);
                default: return null;
            }
        }

        private static string Swap(Color game, Color wanted)
        {
            return game == wanted
                ? null
                : ColorUtility.ToHtmlStringRGBA(game) + ">" + ColorUtility.ToHtmlStringRGBA(wanted);
        }

        private static bool Begin(Terminal terminal, Talker.Type type)
        {
            if (!(terminal is Chat) || _showNormal == null || !ServerRules.Allows(Section))
            {
                return true;
            }
            if (!Show(type))
            {
                return false;
            }
            _pending = Recolor(type);
            return true;
        }

        private static HashSet<string> _present;
        private static float _nextRoster;

        // Join and leave lines, read off the server's player list as it changes, a second apart.
        public static void Tick(float now)
        {
            ZNet net = ZNet.instance;
            if (_joins == null || !ServerRules.Allows(Section) || net == null || Chat.instance == null || Player.m_localPlayer == null || now < _nextRoster)
            {
                if (net == null)
                {
                    _present = null;
                }
                return;
            }
            _nextRoster = now + 1f;
            HashSet<string> names = new HashSet<string>(net.GetPlayerList().Select(info => info.m_name));
            if (_present != null && _joins.Value)
            {
                foreach (string name in names.Where(name => !_present.Contains(name)))
                {
                    Chat.instance.AddString("<color=#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.3f))) + ">" + Lang.F("ChatFilters.Joined", "{0} joined", name) + "</color>");
                }
                foreach (string name in _present.Where(name => !names.Contains(name)))
                {
                    Chat.instance.AddString("<color=#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Ash", new Color(0.66f, 0.61f, 0.53f))) + ">" + Lang.F("ChatFilters.Left", "{0} left", name) + "</color>");
                }
            }
            _present = names;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
        internal static class PlayerLinePatch
        {
            private static bool Prefix(Terminal __instance, Talker.Type type, string text)
            {
                _original = type == Talker.Type.Whisper || type == Talker.Type.Shout ? text : null;
                _shouted = type == Talker.Type.Shout;
                return Begin(__instance, type);
            }

            private static void Postfix()
            {
                _pending = null;
                _original = null;
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) })]
        internal static class TitledLinePatch
        {
            private static bool Prefix(Terminal __instance, Talker.Type type, string text)
            {
                _original = type == Talker.Type.Whisper || type == Talker.Type.Shout ? text : null;
                _shouted = type == Talker.Type.Shout;
                return Begin(__instance, type);
            }

            private static void Postfix()
            {
                _pending = null;
                _original = null;
            }
        }

        private static ConfigEntry<bool> _timestamps;
        private static ConfigEntry<string> _timeFormat;
        private static ConfigEntry<bool> _joins;
        private static ConfigEntry<bool> _keepCase;

        // The typed case over the game's: shouts come upper-cased and whispers lower-cased, so the last
        // occurrence of that type's form in the line is put back as it was typed.
        private static string Recase(string text)
        {
            if (_original == null || _keepCase == null || !_keepCase.Value)
            {
                return text;
            }
            string game = _shouted ? _original.ToUpper() : _original.ToLowerInvariant();
            int at = text.LastIndexOf(game, StringComparison.Ordinal);
            if (at >= 0)
            {
                return text.Substring(0, at) + _original + text.Substring(at + game.Length);
            }
            return text;
        }

        // The time, grey so it steps back behind the names; lines that open with a bracketed notice (the
        // game's own, and the ones from other mods) keep the line as it arrived.
        private static string Stamp(string text)
        {
            if (_timestamps == null || !_timestamps.Value || text.StartsWith("[", StringComparison.Ordinal))
            {
                return text;
            }
            string time;
            try
            {
                time = DateTime.Now.ToString(_timeFormat.Value);
            }
            catch (FormatException)
            {
                time = DateTime.Now.ToString("HH:mm");
            }
            return "<color=#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Ash", new Color(0.66f, 0.61f, 0.53f))) + ">[" + time + "]</color> " + text;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(string) })]
        internal static class LinePatch
        {
            // The one path for chat text: player lines get their casing undone, every line that isn't a
            // bracketed notice gets its timestamp, and a pending color swap is applied.
            private static void Prefix(Terminal __instance, ref string text)
            {
                if (__instance is Chat && ServerRules.Allows(Section))
                {
                    text = Stamp(Recase(text));
                }
                if (_pending == null)
                {
                    return;
                }
                string[] parts = _pending.Split('>');
                string marker = "</color>: <color=#" + parts[0] + ">";
                int at = text.IndexOf(marker, StringComparison.Ordinal);
                if (at >= 0)
                {
                    text = text.Substring(0, at) + "</color>: <color=#" + parts[1] + ">" + text.Substring(at + marker.Length);
                }
                _pending = null;
            }
        }
    }
}
