// Stand-in for SeneaL UI's core (Palette, Loc, Prefs and its elements, Profiles, Stock, Click, Chords, StepKeys): plain state over its ConfigFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeneaLUI.Core
{
    /// <summary>SeneaL UI's colours.</summary>
    public static class Palette
    {
        public static Color Clear = new Color(0f, 0f, 0f, 0f);
        public static Color Gold = Rgba(0xF2, 0xC7, 0x4C);
        public static Color Brass = Rgba(0xC8, 0x9E, 0x59);
        public static Color Brass75 = Rgba(0xC8, 0x9E, 0x59, 0.75f);
        public static Color BrassLine32 = Rgba(0xC8, 0x9E, 0x59, 0.32f);
        public static Color Parchment = Rgba(0xED, 0xE0, 0xC2);
        public static Color Linen = Rgba(0xCC, 0xC2, 0xA8);
        public static Color Ash = Rgba(0xA8, 0x9C, 0x87);
        public static Color Teal = Rgba(0x5F, 0xB8, 0xA8);
        public static Color Blood = Rgba(0xC9, 0x4A, 0x3D);
        public static Color Ink = Rgba(0x1A, 0x14, 0x0F);

        public static Color Rgba(int r, int g, int b, float a = 1f) => new Color(r / 255f, g / 255f, b / 255f, a);

        /// <summary>A colour written as 0xRRGGBB.</summary>
        public static Color Hex(int rgb) => Rgba((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>SeneaL UI's texts: one table per language, English as the fallback.</summary>
    public static partial class Loc
    {
        /// <summary>One language's table.</summary>
        public sealed class Lang
        {
            public string Name;
            public Dictionary<string, string> Map = new Dictionary<string, string>();
        }

        public static Lang _en = new Lang
        {
            Name = "English",
            Map = new Dictionary<string, string>
            {
                ["ChipOnTip"] = "Shown on the map. Click to hide pins of this kind.",
                ["ChipOffTip"] = "Hidden from the map. Click to show pins of this kind.",
                ["ChipListHint"] = "Right-click to list the pins of this kind.",
                ["HudAnimFade"] = "Fade",
                ["HudAnimSlide"] = "Slide",
                ["HudAnimScale"] = "Scale",
                ["HudAnimDrift"] = "Drift",
                ["HudEditSize"] = "Size",
                ["HudSecSize"] = "Size",
                ["HudOwnNote"] = "own size",
                ["HudIdleNothing"] = "Nothing to show",
                ["HudModeHud"] = "HUD",
                ["HudModeTab"] = "Tab",
                ["HudProfApplied"] = "Applied",
                ["HudProfBy"] = "by {0}",
                ["HudGrowAnchor"] = "Grow from",
                ["HudGrowCenter"] = "Center",
                ["HudGrowUp"] = "Up",
                ["HudGrowDown"] = "Down",
                ["HudGrowLeft"] = "Left",
                ["HudGrowRight"] = "Right",
            }
        };

        /// <summary>The other languages' tables; a missing text falls back to English.</summary>
        public static List<Lang> Langs = new List<Lang>();

        /// <summary>The language texts are read in.</summary>
        public static string Current = "English";

        public static string T(string key)
        {
            Lang lang = Langs.FirstOrDefault(l => l.Name == Current);
            if (lang != null && lang.Map.TryGetValue(key, out string text)) return text;
            return _en.Map.TryGetValue(key, out text) ? text : key;
        }

        public static string ChipOnTip => T("ChipOnTip");
        public static string ChipOffTip => T("ChipOffTip");
        public static string ChipListHint => T("ChipListHint");
        public static string HudAnimFade => T("HudAnimFade");
        public static string HudAnimSlide => T("HudAnimSlide");
        public static string HudAnimScale => T("HudAnimScale");
        public static string HudAnimDrift => T("HudAnimDrift");
        public static string HudEditSize => T("HudEditSize");
        public static string HudSecSize => T("HudSecSize");
        public static string HudOwnNote => T("HudOwnNote");
        public static string HudIdleNothing => T("HudIdleNothing");
        public static string HudModeHud => T("HudModeHud");
        public static string HudModeTab => T("HudModeTab");
        public static string HudProfApplied => T("HudProfApplied");
        public static string HudProfBy => T("HudProfBy");
        public static string HudGrowAnchor => T("HudGrowAnchor");
        public static string HudGrowCenter => T("HudGrowCenter");
        public static string HudGrowUp => T("HudGrowUp");
        public static string HudGrowDown => T("HudGrowDown");
        public static string HudGrowLeft => T("HudGrowLeft");
        public static string HudGrowRight => T("HudGrowRight");
    }

    /// <summary>How an element comes and goes.</summary>
    public enum Fx
    {
        Fade,
        Slide,
        Scale,
        Drift
    }

    /// <summary>SeneaL UI's settings: its ConfigFile, the active profile, a change counter and its HUD elements.</summary>
    public static class Prefs
    {
        public const string LayoutSection = "Layout";

        /// <summary>SeneaL UI's settings file.</summary>
        public static ConfigFile Cfg;

        /// <summary>Settings that live for the session only and are never written.</summary>
        public static ConfigFile Quiet;

        /// <summary>The interface profile in use; empty when none is.</summary>
        public static ConfigEntry<string> ActiveProfile;

        /// <summary>Counts changes to the loaded values.</summary>
        public static int Version;

        public static Elem Health;
        public static Elem Stamina;
        public static Elem Food;
        public static Elem Hotbar;
        public static Elem Minimap;
        public static Elem Compass;
        public static Elem Clock;
        public static Elem Status;
        public static Elem Hover;
        public static Elem Crosshair;
        public static Elem KeyHints;
        public static Elem Build;
        public static Elem Chat;

        private static readonly List<Elem> All = new List<Elem>();

        /// <summary>Binds the settings to SeneaL UI's file; the session-only ones go to a file that never saves.</summary>
        public static void Init(ConfigFile cfg)
        {
            Cfg = cfg;
            Quiet = new ConfigFile(Path.Combine(Paths.ConfigPath, "SeneaL-UI", "session.cfg"), false) { SaveOnConfigSet = false };
            ActiveProfile = cfg.Bind("Profiles", "ActiveProfile", "", "The interface profile in use.");
            All.Clear();
            Health = Own("Health");
            Stamina = Own("Stamina");
            Food = Own("Food");
            Hotbar = Own("Hotbar");
            Minimap = Own("Minimap");
            Compass = Own("Compass");
            Clock = Own("Clock");
            Status = Own("Status");
            Hover = Own("Hover");
            Crosshair = Own("Crosshair");
            KeyHints = Own("KeyHints");
            Build = Own("Build");
            Chat = Own("Chat");
            // The crafting window's own place and size.
            cfg.Bind(LayoutSection, "CraftingX", -1f, "Left of the crafting window as a share of the screen; below 0 = its default place.");
            cfg.Bind(LayoutSection, "CraftingY", -1f, "Top of the crafting window as a share of the screen; below 0 = its default place.");
            cfg.Bind("Sizes", "Crafting", 1f, "Size of the crafting window.");
            cfg.SettingChanged += (_, _) => Version++;
        }

        private static Elem Own(string key)
        {
            Elem e = new Elem(key);
            All.Add(e);
            return e;
        }

        /// <summary>An element by its key, SeneaL UI's own or one added by another mod.</summary>
        public static Elem ByKey(string key)
        {
            Elem own = All.FirstOrDefault(e => e.Key == key);
            if (own != null) return own;
            return Elem.Added.TryGetValue(key ?? "", out Elem added) ? added : null;
        }

        /// <summary>One HUD element's settings: place, size, grow direction, look and its live frame.</summary>
        public sealed class Elem
        {
            /// <summary>Elements made for other mods, by key.</summary>
            public static readonly Dictionary<string, Elem> Added = new Dictionary<string, Elem>();

            public readonly string Key;
            public ConfigEntry<bool> On;
            public ConfigEntry<bool> Hide;
            public ConfigEntry<Fx> Anim;
            public ConfigEntry<float> Size;
            public ConfigEntry<float> TextK;
            public ConfigEntry<int> Grow;
            public ConfigEntry<float> PosX;
            public ConfigEntry<float> PosY;
            public ConfigEntry<float> GlueX;
            public ConfigEntry<float> GlueY;

            /// <summary>Whether the element's size is its own rather than the HUD's.</summary>
            public bool OwnSize;

            /// <summary>Where the element is drawn now, in screen pixels; null while it draws nowhere.</summary>
            public Func<Rect> LiveFrame;

            /// <summary>The element's live reference point, in screen pixels, where it has one.</summary>
            public Func<Vector2> LiveRef;

            /// <summary>Binds the element's settings to Prefs.Cfg (looks that are not saved: Prefs.Quiet).</summary>
            public Elem(string key)
            {
                Key = key;
                ConfigFile cfg = Cfg;
                if (cfg == null) return;
                ConfigFile quiet = Quiet ?? cfg;
                On = cfg.Bind(LayoutSection, key + "On", true, "Whether " + key + " is shown.");
                Hide = cfg.Bind(LayoutSection, key + "Hide", false, "Whether " + key + " is hidden in play.");
                Anim = cfg.Bind(LayoutSection, key + "Anim", Fx.Fade, "How " + key + " comes and goes.");
                Size = cfg.Bind(LayoutSection, key + "Size", 1f, "Size of " + key + ".");
                Grow = cfg.Bind(LayoutSection, key + "Grow", 0, "Which way " + key + " grows: 0 = from its place.");
                PosX = cfg.Bind(LayoutSection, key + "X", -1f, "Left of " + key + " as a share of the screen; below 0 = its default place.");
                PosY = cfg.Bind(LayoutSection, key + "Y", -1f, "Bottom of " + key + " as a share of the screen; below 0 = its default place.");
                GlueX = cfg.Bind(LayoutSection, key + "GlueX", -1f, "Offset of " + key + " from the element it is attached to; below 0 = not attached.");
                GlueY = cfg.Bind(LayoutSection, key + "GlueY", -1f, "Offset of " + key + " from the element it is attached to; below 0 = not attached.");
                TextK = quiet.Bind(LayoutSection, key + "TextK", 1f, "Text size of " + key + ".");
            }

            /// <summary>Makes the element of another mod's HUD piece, keyed x.owner.id.</summary>
            public static Elem For(string owner, string id)
            {
                string key = "x." + owner + "." + id;
                if (!Added.TryGetValue(key, out Elem e)) Added[key] = e = new Elem(key);
                return e;
            }

            public bool Hidden => Hide != null && Hide.Value;

            public bool Glued => GlueX != null && GlueY != null && GlueX.Value >= 0f && GlueY.Value >= 0f;

            /// <summary>The point the element grows from, for the frame it is drawn in.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Vector2 GrowPoint(Rect f)
            {
                switch (Grow == null ? 0 : Grow.Value)
                {
                    case 1: return new Vector2(f.center.x, f.center.y);
                    case 2: return new Vector2(f.xMin, f.center.y);
                    case 3: return new Vector2(f.xMax, f.center.y);
                    case 4: return new Vector2(f.center.x, f.yMin);
                    case 5: return new Vector2(f.center.x, f.yMax);
                    default: return new Vector2(f.xMin, f.yMin);
                }
            }
        }
    }

    /// <summary>Interface profiles: SeneaL UI's settings as text, one `Section/Key=value` line each.</summary>
    public static class Profiles
    {
        /// <summary>SeneaL UI's packaged presets.</summary>
        public static readonly string[] PresetIds = { "Default", "Minimal" };

        public static string Folder => Path.Combine(Paths.ConfigPath, "SeneaL-UI", "profiles");

        public static string PathOf(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            string safe = new string((name ?? "").Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray()).Trim();
            return Path.Combine(Folder, safe + ".slui");
        }

        /// <summary>Reads a profile's text; false when it has no setting line.</summary>
        public static bool Parse(string text, out string name, out Dictionary<string, string> values)
        {
            name = "";
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                {
                    if (name.Length == 0) name = line.TrimStart('#').Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0 || line.IndexOf('/') < 0 || line.IndexOf('/') > split) continue;
                values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return values.Count > 0;
        }

        /// <summary>A profile's text for the given values, its name as the first comment.</summary>
        public static string Text(string name, Dictionary<string, string> values)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(name)) text.Append("# ").Append(name).Append('\n');
            foreach (KeyValuePair<string, string> pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
            return text.ToString();
        }

        public static string KeyOf(ConfigEntryBase entry) => entry.Definition.Section + "/" + entry.Definition.Key;

        /// <summary>The sections a profile holds: those of the HUD editor, not SeneaL UI's feature settings.</summary>
        private static readonly string[] Sections = { Prefs.LayoutSection, "Elements", "Sizes", "TimeWind" };

        private static IEnumerable<ConfigEntryBase> Entries() =>
            Prefs.Cfg == null ? Enumerable.Empty<ConfigEntryBase>()
                : Prefs.Cfg.Select(pair => pair.Value).Where(entry => entry != Prefs.ActiveProfile && Sections.Contains(entry.Definition.Section)).ToList();

        /// <summary>The current values of SeneaL UI's settings.</summary>
        public static Dictionary<string, string> Capture() =>
            Entries().ToDictionary(KeyOf, entry => entry.GetSerializedValue(), StringComparer.Ordinal);

        /// <summary>Those of the values that differ from their settings' defaults.</summary>
        public static Dictionary<string, string> Changed(Dictionary<string, string> values)
        {
            var defaults = Entries().ToDictionary(KeyOf, entry => TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType), StringComparer.Ordinal);
            return values.Where(pair => !defaults.TryGetValue(pair.Key, out string value) || value != pair.Value)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }

        /// <summary>A packaged preset's values: every setting at its default but for the preset's own.</summary>
        public static Dictionary<string, string> Preset(string id)
        {
            var values = Entries().ToDictionary(KeyOf, entry => TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType), StringComparer.Ordinal);
            if (id == "Minimal")
            {
                foreach (string key in new[] { "Compass", "Clock", "KeyHints", "Status" })
                {
                    string setting = Prefs.LayoutSection + "/" + key + "Hide";
                    if (values.ContainsKey(setting)) values[setting] = "true";
                }
            }
            return values;
        }

        /// <summary>Sets SeneaL UI's settings to the values; with all, the settings not in them go back to default.</summary>
        public static void Apply(Dictionary<string, string> values, bool all)
        {
            ConfigFile cfg = Prefs.Cfg;
            if (cfg == null || values == null) return;
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (ConfigEntryBase entry in Entries())
                {
                    if (values.TryGetValue(KeyOf(entry), out string value)) entry.SetSerializedValue(value);
                    else if (all) entry.BoxedValue = entry.DefaultValue;
                }
            }
            finally
            {
                cfg.SaveOnConfigSet = save;
                if (save) cfg.Save();
            }
            Prefs.Version++;
        }

        public static void ApplyPreset(string id) => Apply(Preset(id), true);

        /// <summary>Reads a saved profile.</summary>
        public static bool Load(string name, out Dictionary<string, string> values)
        {
            string path = PathOf(name);
            values = null;
            return File.Exists(path) && Parse(File.ReadAllText(path), out _, out values);
        }

        /// <summary>Writes the current settings that differ from the defaults as a saved profile.</summary>
        public static void Save(string name)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PathOf(name), Text(name, Changed(Capture())));
        }

        /// <summary>The saved profiles' names.</summary>
        public static List<string> Saved() =>
            Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "*.slui").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
    }

    /// <summary>What the player has of an item, in the inventory and in the chests the server lets SeneaL UI use.</summary>
    public static class Stock
    {
        /// <summary>Set while a build cost is counted: the build range and rule apply instead of the crafting ones.</summary>
        public static bool Build;

        private static bool FromChestsAllowed
        {
            get
            {
                Net.Policy.Limits limits = Net.Policy.Current;
                return limits == null || (Build ? limits.BuildFromChests : limits.FromChests);
            }
        }

        private static float Range
        {
            get
            {
                Net.Policy.Limits limits = Net.Policy.Current;
                return limits == null ? 100f : Build ? limits.BuildRange : limits.ChestRange;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Own(Inventory inv, string name, int quality) => inv == null ? 0 : inv.CountItems(name, quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Count(Player p, string name, int quality) =>
            p == null ? 0 : Own(p.GetInventory(), name, quality) + FromChests(p, name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FromChests(Player p, string name)
        {
            if (p == null || !FromChestsAllowed) return 0;
            return Nearby(p.transform.position).Sum(chest => chest.GetInventory()?.CountItems(name) ?? 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Have(Player p, string name) => Count(p, name, -1) > 0;

        /// <summary>Takes the amount from the inventory first, then from the chests.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Remove(Player p, string name, int amount, int quality)
        {
            if (p == null || amount <= 0) return;
            Inventory own = p.GetInventory();
            int fromOwn = Math.Min(amount, Own(own, name, quality));
            if (fromOwn > 0) own.RemoveItem(name, fromOwn, quality);
            int left = amount - fromOwn;
            if (left <= 0 || !FromChestsAllowed) return;
            foreach (Container chest in Nearby(p.transform.position))
            {
                Inventory inv = chest.GetInventory();
                int take = Math.Min(left, inv?.CountItems(name) ?? 0);
                if (take <= 0) continue;
                inv.RemoveItem(name, take);
                left -= take;
                if (left <= 0) return;
            }
        }

        /// <summary>The chests within range of a point, nearest first.</summary>
        public static List<Container> Nearby(Vector3 at)
        {
            float range = Range;
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(chest => chest.GetInventory() != null && Vector3.Distance(chest.transform.position, at) <= range)
                .OrderBy(chest => Vector3.Distance(chest.transform.position, at)).ToList();
        }

        public static ZNetView Nview(Container chest) => chest == null ? null : chest.m_nview;
    }

    /// <summary>SeneaL UI's click sound; the stand-in counts the clicks.</summary>
    public static class Click
    {
        public static int Played;

        public static void Play() => Played++;
    }

    /// <summary>SeneaL UI's key chords: a single-key shortcut does not fire while Alt is held.</summary>
    public static class Chords
    {
        public static bool Claim(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!shortcut.Modifiers.Any() && (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true))) return false;
            return ZInput.GetKeyDown(shortcut.MainKey, true) && shortcut.Modifiers.All(key => ZInput.GetKey(key, true));
        }
    }

    /// <summary>How far SeneaL UI's amount arrows step, by the keys held.</summary>
    public static class StepKeys
    {
        /// <summary>Store, skills, smelter and other amount rows: 10 with Shift, 5 with Ctrl.</summary>
        public static int Mult
        {
            get
            {
                if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) return 10;
                if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)) return 5;
                return 1;
            }
        }

        /// <summary>Craft amount arrows: 10 with Ctrl, 5 with Shift.</summary>
        public static int Craft
        {
            get
            {
                if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)) return 10;
                if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) return 5;
                return 1;
            }
        }
    }
}
