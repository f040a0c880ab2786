/*
 * Supplies helpers that work against the HUD plugin's config, which SeneaLConfig exposes. Lang
 * gives translated text by key from per-language JSON files, and KeyInput and RawKeys check keys
 * through the game's input and Unity's raw input. The remaining classes are tick-driven guards:
 * LayoutArea and LayoutSettingsHider poll that config file and rewrite positions or description
 * tags, and LayoutSettingsHider then calls ModSettingsWindow.Refresh so the mods view rebuilds.
 * KeyBindManagerGuard adds settings to another plugin's ignore list before ZoneSystem.Start, and
 * KeyHintsWithInventory fades the HUD hint bar through a canvas group. LayoutArea.Tick and
 * KeyHintsWithInventory.Tick return early until their Bind has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanviLin;

/// <summary>
/// Looks up translated strings for the game's selected language and falls back to the English text
/// each caller passes; the table is rebuilt whenever the selected language changes.
/// </summary>
internal static class Lang
{
    /// <summary>
    /// Key-to-text table for _loadedFor; null until the first lookup.
    /// </summary>
    private static Dictionary<string, string> _texts;
    /// <summary>
    /// Language the table was built for, compared on every lookup to detect a change of language.
    /// </summary>
    private static string _loadedFor = "";

    /// <summary>
    /// Optional; Read warns through it only once it has been set.
    /// </summary>
    public static ManualLogSource Log;

    /// <summary>
    /// Matches each "key": "value" pair of quoted strings, allowing backslash escapes inside either
    /// string; any such pair anywhere in the file is taken whatever its nesting, and non-string
    /// values are skipped.
    /// </summary>
    private static readonly Regex Pair = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    public static string T(string key, string english)
    {
        // A missing or empty entry falls back to the English text, so a blank translation never
        // blanks the interface.
        return Texts().TryGetValue(key, out var text) && text.Length > 0 ? text : english;
    }

    public static string F(string key, string english, params object[] args)
    {
        var text = T(key, english);
        try
        {
            // If the translation's placeholders don't fit the arguments, for example {2} with only
            // two arguments, the English text is formatted instead; that can still throw if it is
            // malformed too.
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            return string.Format(english, args);
        }
    }

    public static string N(string key, int n, string one, string other, params object[] more)
    {
        var args = new object[more.Length + 1];
        args[0] = n;
        more.CopyTo(args, 1);
        // The .One key is used only when n is exactly 1, and .Other for every other value,
        // including 0 and negatives. n becomes {0} and the extra arguments become {1} onward. For
        // example, N("Items", 3, "{0} item", "{0} items") looks up Items.Other and gives 3 items
        // in English.
        return n != 1 ? F(key + ".Other", other, args) : F(key + ".One", one, args);
    }

    public static string SettingName(ConfigEntryBase entry)
    {
        // Key is Setting.<section>.<key>; the fallback is the key made readable by
        // SettingsPage.Label.
        return T("Setting." + entry.Definition.Section + "." + entry.Definition.Key, SettingsPage.Label(entry.Definition.Key));
    }

    public static string SettingDescription(ConfigEntryBase entry)
    {
        // A missing description becomes an empty string, which T returns as is when no translation
        // exists.
        return T("Setting." + entry.Definition.Section + "." + entry.Definition.Key + ".Description", (entry.Description?.Description ?? "").Trim());
    }

    public static string Section(string title)
    {
        return T("Section." + title, title);
    }

    public static string Choice(string name)
    {
        return T("Choice." + name, SettingsPage.Pretty(name));
    }

    private static Dictionary<string, string> Texts()
    {
        var language = SelectedLanguage();
        // The cache is used only while the same language is still selected.
        if (_texts != null && language == _loadedFor)
        {
            return _texts;
        }

        _loadedFor = language;
        // The ordinal comparer makes keys case-sensitive.
        _texts = new Dictionary<string, string>(StringComparer.Ordinal);
        // English keeps an empty table, so every lookup returns the caller's English text and no
        // file is read.
        if (language == "English")
        {
            return _texts;
        }

        // The assembly's folder is read first and the config folder second, so a key found in both
        // takes the config folder's text. Missing files still leave _loadedFor set, so they aren't
        // looked for again until the language changes.
        foreach (var folder in Folders())
        {
            Read(Path.Combine(folder, language + ".json"), _texts);
        }

        return _texts;
    }

    private static IEnumerable<string> Folders()
    {
        // Languages folder beside this assembly; an empty directory name leaves a relative
        // Languages path.
        yield return Path.Combine(Path.GetDirectoryName(typeof(Lang).Assembly.Location) ?? "", "Languages");
        // Languages folder inside a subfolder of the BepInEx config folder whose name has its
        // spaces removed.
        yield return Path.Combine(Paths.ConfigPath, "SeneaL UI Unlocker".Replace(" ", ""), "Languages");
    }

    private static void Read(string file, Dictionary<string, string> into)
    {
        try
        {
            if (!File.Exists(file))
            {
                return;
            }

            // Later pairs overwrite earlier ones with the same key, within a file and across
            // files.
            foreach (Match match in Pair.Matches(File.ReadAllText(file)))
            {
                // _note pairs are skipped so a file can carry a remark; the check runs on the raw,
                // still-escaped key.
                if (match.Groups[1].Value != "_note")
                {
                    into[Unescape(match.Groups[1].Value)] = Unescape(match.Groups[2].Value);
                }
            }
        }
        catch (Exception exception)
        {
            // A read error keeps the pairs already added and is only logged.
            Log?.LogWarning("Could not read the language file " + file + ": " + exception.Message);
        }
    }

    private static string Unescape(string text)
    {
        return Regex.Replace(text, "\\\\(u[0-9a-fA-F]{4}|.)", match =>
        {
            var body = match.Groups[1].Value;
            switch (body[0])
            {
                case 'n': return "\n";
                case 't': return "\t";
                case 'u' when body.Length == 5: return ((char)Convert.ToInt32(body.Substring(1), 16)).ToString();
                default: return body;
            }
        });
    }

    private static string SelectedLanguage()
    {
        try
        {
            // Falls back to English when localization isn't set up yet or throws.
            return Localization.instance?.GetSelectedLanguage() ?? "English";
        }
        catch (Exception)
        {
            return "English";
        }
    }
}

/// <summary>
/// Checks BepInEx keyboard shortcuts against the game's input, sending Mouse0 to Mouse4 to the
/// mouse-button calls.
/// </summary>
internal static class KeyInput
{
    /// <summary>
    /// Modifiers that Pressed requires to be up unless the shortcut itself names them.
    /// </summary>
    private static readonly KeyCode[] ModifierKeys =
    {
        KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
    };

    public static bool Held(KeyboardShortcut key)
    {
        // True while the main key and all its modifiers are held; a shortcut with no main key
        // never matches.
        return key.MainKey != KeyCode.None && Key(key.MainKey) && key.Modifiers.All(Key);
    }

    public static bool Down(KeyboardShortcut key)
    {
        // Only the main key must go down this frame; its modifiers need only be held.
        return key.MainKey != KeyCode.None && KeyDown(key.MainKey) && key.Modifiers.All(Key);
    }

    public static bool Pressed(KeyboardShortcut key)
    {
        // Like Down, but extra modifiers fail it: for the shortcut Ctrl+S, pressing Ctrl+Shift+S
        // fails because Shift is held and isn't part of the shortcut.
        return Down(key) && ModifierKeys.All(modifier => key.MainKey == modifier || key.Modifiers.Contains(modifier) || !Key(modifier));
    }

    private static bool Key(KeyCode code)
    {
        return Mouse(code, out var button) ? ZInput.GetMouseButton(button) : ZInput.GetKey(code, true);
    }

    private static bool KeyDown(KeyCode code)
    {
        return Mouse(code, out var button) ? ZInput.GetMouseButtonDown(button) : ZInput.GetKeyDown(code, true);
    }

    private static bool Mouse(KeyCode code, out int button)
    {
        // Offset from Mouse0 in Unity's consecutive mouse key codes; only 0 to 4 count as buttons,
        // so Mouse5 and Mouse6 go through the key calls.
        button = code - KeyCode.Mouse0;
        return button is >= 0 and <= 4;
    }
}

/// <summary>
/// Keys read straight from Unity's input, for key capture while SeneaL UI's window holds the game's own input.
/// </summary>
internal static class RawKeys
{
    public static bool Down(KeyCode key) => Input.GetKeyDown(key);

    public static bool Up(KeyCode key) => Input.GetKeyUp(key);

    public static bool Held(KeyCode key) => Input.GetKey(key);

    /// <summary>Every key that can be recorded, but the ones given.</summary>
    public static IEnumerable<KeyCode> Capturable(KeyCode[] except)
    {
        // Distinct drops values that Enum.GetValues repeats when two names of the enum share a
        // value.
        return Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(key => key != KeyCode.None && !except.Contains(key)).Distinct();
    }
}

/// <summary>
/// Tag placed on a ConfigDescription; a Browsable of false keeps the setting out of the settings
/// list.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
}

/// <summary>
/// Keeps every element placed in SeneaL UI's HUD editor within a centered 16:9 area of the screen, by
/// rewriting its X and Y layout settings for the current screen shape.
/// </summary>
internal static class LayoutArea
{
    private const float Wide = 16f / 9f;
    /// <summary>
    /// Tolerance, as a share of the screen, under which a position counts as unchanged and isn't
    /// rewritten.
    /// </summary>
    private const float Close = 0.0005f;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<string> _store;
    /// <summary>
    /// Area shares the HUD plugin's positions were last written with, stored as "x,y".
    /// </summary>
    private static ConfigEntry<string> _shape;
    /// <summary>
    /// Each element's position as a share of the 16:9 area, keyed by its setting name without the
    /// trailing X; loaded from _store once.
    /// </summary>
    private static Dictionary<string, Vector2> _refs;
    /// <summary>
    /// Real time before which Tick skips, so syncs run at most twice a second.
    /// </summary>
    private static float _next;

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("HUD Editor", "Keep Layout In 16:9 Area", true,
            "On a screen wider than 16:9 (such as 3440 x 1440 or 5120 x 1440) or taller (such as 1920 x 1200), every element placed in SeneaL UI's HUD editor keeps its place within a centered 16:9 area, so the layout looks as it does on a 16:9 screen; off, positions spread over the whole screen.");
        // Both stores carry the hidden tag so they stay out of the settings list.
        var hidden = new ConfigurationManagerAttributes { Browsable = false };
        _store = cfg.Bind("HUD Editor", "Layout Area Positions", "", new ConfigDescription(
            "Each placed element's position within the 16:9 area, kept by the mod.", null, hidden));
        _shape = cfg.Bind("HUD Editor", "Layout Area Shape", "", new ConfigDescription(
            "The screen shape SeneaL UI's positions were last written for, kept by the mod.", null, hidden));
    }

    /// <summary>
    /// The share of the screen's width and height that the centered 16:9 area covers.
    /// </summary>
    private static Vector2 Shape()
    {
        // When the feature is off or there is no screen height, the area is the whole screen.
        if (!_enabled.Value || Screen.height <= 0)
        {
            return Vector2.one;
        }

        var aspect = (float)Screen.width / Screen.height;
        // Only one axis shrinks. At 3440 x 1440 the aspect is about 2.389, giving x = 1.778 /
        // 2.389 ≈ 0.744 and y = 1. At 1920 x 1200 the aspect is 1.6, giving x = 1 and y = 1.6 /
        // 1.778 = 0.9.
        return new Vector2(aspect > Wide ? Wide / aspect : 1f, aspect < Wide ? aspect / Wide : 1f);
    }

    private static float Map(float share, float k)
    {
        // Scales a share of the area about the screen center: with k 0.744, 0 maps to 0.128 and 1
        // maps to 0.872.
        return 0.5f + (share - 0.5f) * k;
    }

    private static float Unmap(float share, float k)
    {
        // Inverse of Map, so Unmap(Map(s, k), k) gives s back.
        return 0.5f + (share - 0.5f) / k;
    }

    public static void Adopt()
    {
        // Takes each element's current screen position as its share of the area, then rewrites the
        // screen position for the current shape.
        Sync(true);
    }

    public static void Tick()
    {
        if (_enabled == null || Time.realtimeSinceStartup < _next)
        {
            return;
        }

        _next = Time.realtimeSinceStartup + 0.5f;
        Sync(false);
    }

    private static void Sync(bool adopt)
    {
        // Nothing happens until the HUD plugin's config file is available.
        var cfg = SeneaLConfig.File;
        if (cfg == null)
        {
            return;
        }

        if (_refs == null)
        {
            _refs = Load(_store.Value);
        }

        var shape = Shape();
        // With no record yet, the positions are taken as written for the current shape, so the
        // first sync writes nothing; an unreadable record counts as the full screen.
        var written = _shape.Value.Length == 0 ? shape : ParseShape(_shape.Value);
        var writes = new List<(ConfigEntryBase entry, string value)>();
        var changed = false;
        foreach (var item in Positions(cfg))
        {
            var x = item.x;
            var y = item.y;
            var shown = new Vector2((float)x.BoxedValue, (float)y.BoxedValue);
            // A negative X or Y is left as it is, and its stored reference is dropped.
            if (shown.x < 0f || shown.y < 0f)
            {
                changed |= _refs.Remove(item.name);
                continue;
            }

            Vector2 reference;
            if (adopt)
            {
                reference = shown;
            }
            else if (!_refs.TryGetValue(item.name, out reference) || Mathf.Abs(Map(reference.x, written.x) - shown.x) > Close || Mathf.Abs(Map(reference.y, written.y) - shown.y) > Close)
            {
                // The element moved in the editor, or is new: take its place within the area it was written for.
                reference = new Vector2(Unmap(shown.x, written.x), Unmap(shown.y, written.y));
            }

            Vector2 old;
            // Only a real change marks the store for saving.
            if (!_refs.TryGetValue(item.name, out old) || old != reference)
            {
                _refs[item.name] = reference;
                changed = true;
            }

            // For example, a reference x of 0 at 3440 x 1440 maps to 0.128, and X is rewritten
            // only if it differs from that by more than Close.
            var mapped = new Vector2(Map(reference.x, shape.x), Map(reference.y, shape.y));
            if (Mathf.Abs(mapped.x - shown.x) > Close)
            {
                writes.Add((x, mapped.x.ToString(CultureInfo.InvariantCulture)));
            }

            if (Mathf.Abs(mapped.y - shown.y) > Close)
            {
                writes.Add((y, mapped.y.ToString(CultureInfo.InvariantCulture)));
            }
        }

        if (changed)
        {
            // Saved as name=x,y pairs joined by semicolons, in invariant culture so a comma
            // decimal separator can't break the format.
            _store.Value = string.Join(";", _refs.Select(pair => pair.Key + "=" + pair.Value.x.ToString(CultureInfo.InvariantCulture) + "," + pair.Value.y.ToString(CultureInfo.InvariantCulture)));
        }

        var current = shape.x.ToString(CultureInfo.InvariantCulture) + "," + shape.y.ToString(CultureInfo.InvariantCulture);
        if (_shape.Value != current)
        {
            _shape.Value = current;
        }

        if (writes.Count > 0)
        {
            SeneaLConfig.Write(cfg, writes);
        }
    }

    /// <summary>
    /// The paired X and Y float settings of SeneaL UI's Layout section.
    /// </summary>
    private static IEnumerable<(string name, ConfigEntryBase x, ConfigEntryBase y)> Positions(ConfigFile cfg)
    {
        foreach (var entry in SeneaLConfig.Entries(cfg))
        {
            var key = entry.Definition.Key;
            // Skips settings outside Layout, non-float settings, one-character keys, keys not
            // ending in X and keys ending in AttachX, so MapX pairs with MapY under the name Map.
            if (entry.Definition.Section != "Layout" || entry.SettingType != typeof(float) || key.Length < 2 || key[key.Length - 1] != 'X' || key.EndsWith("AttachX"))
            {
                continue;
            }

            var name = key.Substring(0, key.Length - 1);
            var y = SeneaLConfig.Entry(cfg, "Layout", name + "Y");
            // An X setting without a float Y partner is skipped.
            if (y != null && y.SettingType == typeof(float))
            {
                yield return (name, entry, y);
            }
        }
    }

    private static Dictionary<string, Vector2> Load(string saved)
    {
        var refs = new Dictionary<string, Vector2>();
        // An empty store splits into one empty piece, which fails the checks and adds nothing;
        // malformed pairs are skipped the same way.
        foreach (var pair in saved.Split(';'))
        {
            var parts = pair.Split('=');
            var coords = parts.Length == 2 ? parts[1].Split(',') : Array.Empty<string>();
            if (coords.Length == 2 && float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                // A repeated name keeps its last pair.
                refs[parts[0]] = new Vector2(x, y);
            }
        }

        return refs;
    }

    private static Vector2 ParseShape(string saved)
    {
        var parts = saved.Split(',');
        // Invalid, zero, negative or NaN values fall back to the full screen, 1,1.
        if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || !(x > 0f) || !(y > 0f))
        {
            return Vector2.one;
        }

        return new Vector2(x, y);
    }
}

/// <summary>
/// Hides SeneaL UI's HUD editor settings (Layout, Elements, Sizes and TimeWind) from the settings list while
/// its switch is on, by tagging them as not browsable, and shows them again once it is off.
/// </summary>
internal sealed class LayoutSettingsHider
{
    private static readonly string[] EditorSections = { "Layout", "Elements", "Sizes", "TimeWind" };
    /// <summary>
    /// Backing field of ConfigDescription.Tags, written by reflection; when it isn't found, Tick
    /// does nothing.
    /// </summary>
    private static readonly FieldInfo TagsField = AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField");
    /// <summary>
    /// One shared instance, so Mark finds and removes exactly the tag it added, by reference.
    /// </summary>
    private static readonly ConfigurationManagerAttributes Hidden = new ConfigurationManagerAttributes { Browsable = false };

    private readonly ConfigEntry<bool> _enabled;
    private ConfigFile _seneaL;
    /// <summary>
    /// Entry count at the last pass; -1 forces the next Tick to run, which the switch's change
    /// handler relies on.
    /// </summary>
    private int _seen = -1;
    /// <summary>
    /// Whether the tags are applied now, so switching off only touches entries that were hidden.
    /// </summary>
    private bool _applied;

    public LayoutSettingsHider(ConfigEntry<bool> enabled)
    {
        _enabled = enabled;
        _enabled.SettingChanged += (_, _) => _seen = -1;
    }

    public void Tick()
    {
        if (TagsField == null)
        {
            return;
        }

        _seneaL ??= SeneaLConfig.File;
        // Re-marks only when the number of entries changes, so settings bound later are caught.
        if (_seneaL == null || _seneaL.Count == _seen)
        {
            return;
        }

        _seen = _seneaL.Count;
        var hide = _enabled.Value;
        // Off and never applied, so there is nothing to undo.
        if (!hide && !_applied)
        {
            return;
        }

        foreach (var entry in SeneaLConfig.Entries(_seneaL).Where(entry => EditorSections.Contains(entry.Definition.Section)))
        {
            Mark(entry.Description, hide);
        }

        _applied = hide;
        // The mods view rebuilds so the change shows in the list.
        ModSettingsWindow.Refresh();
    }

    private static void Mark(ConfigDescription description, bool hide)
    {
        if (description == null)
        {
            return;
        }

        // Null tags are treated as none.
        var tags = description.Tags ?? Array.Empty<object>();
        var tagged = tags.Contains(Hidden);
        // Already in the wanted state, so the tags array is left alone.
        if (hide == tagged)
        {
            return;
        }

        // A new array replaces the old one, with Hidden either appended or every reference to it
        // removed.
        TagsField.SetValue(description, hide ? tags.Append(Hidden).ToArray() : tags.Where(tag => tag != Hidden).ToArray());
    }
}

/// <summary>
/// Makes SeneaL UI's mods view rebuild its list, by resetting the plugin count it compares against.
/// </summary>
internal static class ModSettingsWindow
{
    private const string ModsViewType = "SeneaLUI.Hud.ModsView";

    public static void Refresh()
    {
        var view = TypeLookup.Find(ModsViewType);
        if (view == null)
        {
            return;
        }

        // A missing type, field or instance leaves the view unchanged.
        var gui = AccessTools.Field(view, "_i")?.GetValue(null);
        var plugins = AccessTools.Field(view, "_pluginCount");
        if (gui != null && plugins != null)
        {
            plugins.SetValue(gui, -1);
        }
    }
}

/// <summary>
/// When the KeyBindManager plugin is loaded, keeps it off the non-key-bind string settings of the
/// plugins in Owners by adding those settings to its ignore list just before ZoneSystem.Start.
/// </summary>
internal static class KeyBindManagerGuard
{
    internal const string KeyBindManagerGuid = "Searica.Valheim.KeyBindManager";

    /// <summary>
    /// That plugin's own ignore set, held by reference, so adding to it changes what that plugin
    /// skips.
    /// </summary>
    private static HashSet<ConfigDefinition> _ignored;
    private static ConfigEntry<bool> _enabled;

    public static void Resolve(ConfigFile cfg, Harmony harmony, ManualLogSource log)
    {
        // Binds no setting and patches nothing unless that plugin is loaded.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(KeyBindManagerGuid))
        {
            return;
        }

        // If the ignore list can't be reached as a HashSet<ConfigDefinition>, the feature stays
        // off.
        _ignored = AccessTools.Field(TypeLookup.Find("KeyBindManager.KeyBindManager"), "IgnoreConfigList")?.GetValue(null) as HashSet<ConfigDefinition>;
        if (_ignored == null)
        {
            log.LogWarning("KeyBindManager has an unknown shape; Keep KeyBindManager Off Layout Settings is off.");
            return;
        }

        _enabled = cfg.Bind("Compatibility", "Keep KeyBindManager Off Layout Settings", true,
            "KeyBindManager manages only real key binds of SeneaL UI and this mod, so it never puts back an old HUD layout or element list when you load a world.");
        // Priority.First runs this prefix ahead of other prefixes on ZoneSystem.Start.
        harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "Start"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(KeyBindManagerGuard), nameof(BeforeScan))) { priority = Priority.First });
    }

    private static void BeforeScan()
    {
        if (!_enabled.Value)
        {
            return;
        }

        foreach (var guid in Owners)
        {
            // Owners that aren't loaded or have no instance are skipped.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var plugin) || plugin.Instance == null)
            {
                continue;
            }

            // String settings that are not key binds are put on KeyBindManager's ignore list.
            foreach (var entry in plugin.Instance.Config.Select(pair => pair.Value).Where(entry => entry.SettingType == typeof(string) && !IsKeyBind(entry)))
            {
                _ignored.Add(entry.Definition);
            }
        }
    }

    private static readonly string[] Owners = { "seneaL.valheim.ui", "cybedex.valheim.lanvilin" };

    private static bool IsKeyBind(ConfigEntryBase entry)
    {
        // Decided by the description text alone: containing key bind or shortcut, in any letter
        // case, counts as a key bind.
        var description = entry.Description.Description.ToLowerInvariant();
        return description.Contains("key bind") || description.Contains("shortcut");
    }
}

/// <summary>
/// Hides SeneaL UI's key hints bar on the HUD while the inventory is open, except in the HUD editor, through a
/// canvas group on the bar.
/// </summary>
internal static class KeyHintsWithInventory
{
    /// <summary>
    /// Reflected members of the HUD plugin; each stays null when its type or member isn't found.
    /// </summary>
    private static readonly Type HudRootType = TypeLookup.Find("SeneaLUI.Hud.HudRoot");
    private static readonly Type ViewType = TypeLookup.Find("SeneaLUI.Hud.KeyHintsView");
    private static readonly Type EditorType = TypeLookup.Find("SeneaLUI.Hud.HudEditor");
    private static readonly FieldInfo Hints = HudRootType == null ? null : AccessTools.Field(HudRootType, "_hints");
    private static readonly FieldInfo Root = ViewType == null ? null : AccessTools.Field(ViewType, "_root");
    private static readonly PropertyInfo EditorOpen = EditorType == null ? null : AccessTools.Property(EditorType, "Open");

    private static ConfigEntry<bool> _hide;
    private static CanvasGroup _group;

    /// <summary>
    /// Tick reads all three reflected members without checking them, so it relies on this being
    /// true.
    /// </summary>
    public static bool Available => Hints != null && Root != null && EditorOpen != null;

    public static void Bind(ConfigFile cfg)
    {
        _hide = cfg.Bind("Interface", "Hide HUD Key Hints With Inventory Open", true, "Hide SeneaL UI's key hints bar on the HUD while the inventory is open, since the inventory's own hint bar shows the same keys.");
    }

    public static void Tick()
    {
        if (_hide == null)
        {
            return;
        }

        // The canvas group is found or added once and kept; a destroyed group compares equal to
        // null in Unity, so it is looked up again.
        if (_group == null)
        {
            var hints = Hints.GetValue(null);
            // Waits until the hint bar exists; the extra null check catches a destroyed
            // RectTransform.
            if (hints == null || !(Root.GetValue(hints) is RectTransform root) || root == null)
            {
                return;
            }

            _group = root.GetComponent<CanvasGroup>();
            if (_group == null)
            {
                _group = root.gameObject.AddComponent<CanvasGroup>();
            }
        }

        // Alpha is 0 only while the setting is on, the inventory is shown and the HUD editor is
        // closed.
        var alpha = _hide.Value && InventoryGui.IsVisible() && !(bool)EditorOpen.GetValue(null) ? 0f : 1f;
        // Alpha is written only when it changes.
        if (_group.alpha != alpha)
        {
            _group.alpha = alpha;
        }
    }
}
