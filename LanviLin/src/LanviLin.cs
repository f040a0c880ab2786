using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanviLin;

/// <summary>
/// SeneaL's theme objects, looked up by name through reflection. Every lookup falls
/// back to nothing (or the given fallback) when SeneaL's types or members are missing.
/// </summary>
internal static class SeneaLTheme
{
    private static readonly Type Fonts = TypeLookup.Find("SeneaLUI.Theme.Fonts");
    private static readonly Type Palette = TypeLookup.Find("SeneaLUI.Core.Palette");
    private static readonly Type Styles = TypeLookup.Find("SeneaLUI.Theme.Styles");
    private static readonly Type Skin = TypeLookup.Find("SeneaLUI.Theme.Skin");

    private static readonly Type Ui = TypeLookup.Find("SeneaLUI.Components.Ui");
    private static readonly MethodInfo UiPanel = Ui == null ? null : AccessTools.Method(Ui, "Panel");

    private static readonly MethodInfo Sliced = Skin == null ? null : AccessTools.Method(Skin, "Sliced");
    private static readonly MethodInfo CircleSprite = Skin == null ? null : AccessTools.Method(Skin, "Circle");

    public static TMP_FontAsset Font(string name) =>
        Fonts == null ? null : AccessTools.Field(Fonts, name)?.GetValue(null) as TMP_FontAsset;

    public static Color Color(string name, Color fallback) =>
        Palette != null && AccessTools.Field(Palette, name)?.GetValue(null) is Color color ? color : fallback;

    /// <summary>SeneaL's panel sprite and its inner padding for one of its styles.</summary>
    public static (Sprite Sprite, int Pad) Panel(string style, int height)
    {
        object stroke = Styles == null ? null : AccessTools.Field(Styles, style)?.GetValue(null);
        if (stroke == null || Sliced == null)
        {
            return (null, 0);
        }
        try
        {
            Sprite sprite = Sliced.Invoke(null, new object[] { height, stroke, -1 }) as Sprite;
            return (sprite, AccessTools.Property(stroke.GetType(), "Pad")?.GetValue(stroke) is int pad ? pad : 0);
        }
        catch (Exception)
        {
            return (null, 0);
        }
    }

    /// <summary>
    /// A backing image placed behind the host's other children. SeneaL's own panel builder
    /// makes it when available; otherwise it is a sliced sprite (or a plain dark fill) that
    /// stretches past the host by the style's padding on every side.
    /// </summary>
    public static Image Back(RectTransform host, string style, int height)
    {
        object stroke = Styles == null ? null : AccessTools.Field(Styles, style)?.GetValue(null);
        (Sprite sprite, int pad) = Panel(style, height);

        if (sprite != null && UiPanel != null)
        {
            try
            {
                Image made = UiPanel.Invoke(null, new object[] { host, sprite, stroke, false }) as Image;
                if (made != null)
                {
                    made.raycastTarget = false;
                    made.transform.SetAsFirstSibling();
                    return made;
                }
            }
            catch (Exception) {}
        }

        GameObject backing = new GameObject("bg", typeof(RectTransform), typeof(Image));
        RectTransform box = (RectTransform)backing.transform;
        box.SetParent(host, false);
        box.SetAsFirstSibling();
        box.anchorMin = Vector2.zero;
        box.anchorMax = Vector2.one;
        box.offsetMin = new Vector2(-pad, -pad);
        box.offsetMax = new Vector2(pad, pad);

        Image image = backing.GetComponent<Image>();
        image.sprite = sprite;
        image.type = sprite == null ? Image.Type.Simple : Image.Type.Sliced;
        image.color = sprite == null ? new Color(0.055f, 0.043f, 0.035f, 0.78f) : UnityEngine.Color.white;
        image.raycastTarget = false;
        return image;
    }

    public static Sprite Circle(string style, int diameter)
    {
        object stroke = Styles == null ? null : AccessTools.Field(Styles, style)?.GetValue(null);
        if (stroke == null || CircleSprite == null)
        {
            return null;
        }
        try
        {
            return CircleSprite.Invoke(null, new object[] { diameter, stroke, -1 }) as Sprite;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// The listed servers this client may join, kept in the mod's settings with their
/// per-server options, and the pickers that add servers to that list.
///
/// The listed servers are read from the setting each time they are needed. The game's
/// favorite and recent lists (and QuickConnect's) are read once, when the picker is bound.
/// </summary>
internal sealed class ServerDirectory
{
    private const string Pick = "(pick a server)";
    private const string Other = "Other";
    private const string QuickConnectFile = "quick_connect_servers.cfg";

    /// <summary>Names of the per-server options a listed entry may carry.</summary>
    public const string UnlockOption = "unlock";
    public const string PopupOption = "popup";
    public const string BeyondOption = "beyond";

    private static ServerDirectory _instance;

    /// <summary>The join code or address being dialed right now, for their per-server options.</summary>
    public static string CurrentKey { get; private set; } = "";
    public static string CurrentLabel { get; private set; } = "";

    internal sealed class ListedServer
    {
        public string Label;
        public string Key;
        public readonly Dictionary<string, string> Options;

        public ListedServer(string label, string key, Dictionary<string, string> options)
        {
            Label = label;
            Key = key;
            Options = options;
        }
    }

    private readonly ConfigFile _cfg;
    private readonly Settings _settings;
    private readonly ManualLogSource _log;

    /// <summary>
    /// The settings picker that adds a favorite, recent or typed server to the list. It is
    /// bound once the main menu exists.
    /// </summary>
    private ConfigEntry<string> _addKnown;

    public ServerDirectory(ConfigFile cfg, Settings settings, ManualLogSource log)
    {
        _cfg = cfg;
        _settings = settings;
        _log = log;
        _instance = this;
        _settings.AddCurrentServer.SettingChanged += (_, _) => AddCurrent();
    }

    /// <summary>
    /// Whether the server with this address or join code may be joined under the
    /// filter setting.
    /// </summary>
    public bool Allows(string key)
    {
        var listed = Listed().FirstOrDefault(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
        if (listed.Key != null)
        {
            // Listed: joinable unless the filter excludes listed servers; the entry's
            // unlock option overrides that either way.
            return Flag(listed.Options, UnlockOption, _settings.Filter.Value != ServerFilter.All_Except_Listed_Servers);
        }
        // Unlisted: only joinable when not filtering down to listed servers.
        return _settings.Filter.Value != ServerFilter.Only_Listed_Servers;
    }

    /// <summary>
    /// A per-server option from the listed entry being dialed, or the fallback when
    /// that server is not listed or none is being dialed.
    /// </summary>
    public static bool Option(string name, bool fallback)
    {
        ServerDirectory directory = _instance;
        if (directory == null || CurrentKey.Length == 0)
        {
            return fallback;
        }
        var listed = directory.Listed().FirstOrDefault(entry => string.Equals(entry.Key, CurrentKey, StringComparison.OrdinalIgnoreCase));
        return listed.Key != null ? Flag(listed.Options, name, fallback) : fallback;
    }

    private static bool Flag(Dictionary<string, string> options, string name, bool fallback)
    {
        if (!options.TryGetValue(name, out string value))
        {
            return fallback;
        }
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The listed servers as editable rows, in the mod's own list order.</summary>
    public static List<ListedServer> Entries()
    {
        return _instance == null ? new List<ListedServer>() :
            _instance.Listed().Select(entry => new ListedServer(entry.Label, entry.Key, entry.Options)).ToList();
    }

    /// <summary>Write the settings page's rows back as the mod's list setting.</summary>
    public static void Save(IEnumerable<ListedServer> servers)
    {
        if (_instance == null)
        {
            return;
        }
        _instance._settings.ListedServers.Value = string.Join("; ", servers
            .Where(server => server.Key.Length > 0)
            .Select(server => (server.Label.Length > 0 && server.Label != server.Key ? Clean(server.Label) + "=" : "") + server.Key +
                string.Concat(server.Options.Select(option => "|" + option.Key + "=" + option.Value))));
    }

    /// <summary>The game's own favorite and recent servers, for the settings page's picker.</summary>
    public static List<(string Label, string Key)> KnownServers()
    {
        return _instance != null ? _instance.Known() : new List<(string Label, string Key)>();
    }

    /// <summary>Add the server being joined to the directory now, if this client is a guest.</summary>
    public static void AddCurrentServer()
    {
        if (_instance != null && CurrentKey.Length > 0 && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            _instance.Add(CurrentLabel, CurrentKey);
        }
    }

    public static void AddServer(string label, string key)
    {
        _instance?.Add(label, key);
    }

    /// <summary>Binds the known-server picker once the main menu exists.</summary>
    public void Tick()
    {
        if (_addKnown != null || FejdStartup.instance == null)
        {
            return;
        }
        var known = Known();
        // "Other" lets the player type an address or join code instead.
        _addKnown = _cfg.Bind("Servers", "Add Known Server", Pick,
            new ConfigDescription(
                "Pick a server from your Favorite and Recent lists (and QuickConnect's, when installed) to add it" +
                " to Listed Servers, or pick Other and type its address (host:port) or join code. The list is" +
                " read when the game starts.",
                new AcceptableValueList<string>(new[] { Pick }.Concat(known.Select(Choice)).Distinct().Append(Other).ToArray())));
        _addKnown.Value = Pick;
        OtherChoices.Add(_addKnown, Other, typed => Add(typed, typed));
        _addKnown.SettingChanged += (_, _) => AddKnown(known);
    }

    private void AddKnown(List<(string Label, string Key)> known)
    {
        var chosen = known.FirstOrDefault(server => Choice(server) == _addKnown.Value);
        _addKnown.Value = Pick;
        if (chosen.Key != null)
        {
            Add(chosen.Label, chosen.Key);
        }
    }

    private void AddCurrent()
    {
        // One-shot toggle: it is switched back off right away.
        if (!_settings.AddCurrentServer.Value)
        {
            return;
        }
        _settings.AddCurrentServer.Value = false;
        if (CurrentKey.Length > 0 && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            Add(CurrentLabel, CurrentKey);
        }
    }

    private void Add(string label, string key)
    {
        if (Listed().Any(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        string entry = (label.Length > 0 && label != key ? Clean(label) + "=" : "") + key;
        string current = _settings.ListedServers.Value.Trim().TrimEnd(';');
        _settings.ListedServers.Value = current.Length == 0 ? entry : current + "; " + entry;
    }

    private IEnumerable<(string Label, string Key, Dictionary<string, string> Options)> Listed()
    {
        // Entries are separated by ;. Each one is an optional label= before the address
        // or join code, followed by name=value options joined with |.
        return _settings.ListedServers.Value.Split(';').Select(part => part.Trim()).Where(part => part.Length > 0).Select(part =>
        {
            string[] tokens = part.Split('|');
            string head = tokens[0].Trim();
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string token in tokens.Skip(1))
            {
                int equals = token.IndexOf('=');
                if (equals > 0)
                {
                    options[token.Substring(0, equals).Trim()] = token.Substring(equals + 1).Trim();
                }
            }
            int split = head.LastIndexOf('=');
            return split >= 0
                ? (head.Substring(0, split).Trim(), head.Substring(split + 1).Trim(), options)
                : (head, head, options);
        });
    }

    private static string Choice((string Label, string Key) server)
    {
        return server.Label == server.Key ? server.Key : server.Label + " (" + server.Key + ")";
    }

    private static string Clean(string label)
    {
        return label.Replace(";", ",").Replace("=", "-").Replace("|", "/");
    }

    /// <summary>
    /// The favorite and recent lists the game shows on its server tabs, read from the
    /// game's own list files, plus the QuickConnect mod's servers, without duplicates.
    /// </summary>
    private List<(string Label, string Key)> Known()
    {
        var known = new List<(string Label, string Key)>();
        foreach (string kind in new[] { "favorite", "recent" })
        {
            try
            {
                using var list = new LocalServerList(kind, ServerListGui.GetServerListLocations(kind));
                known.AddRange(list.m_list.Select(join => (NameOf(join), join.ToString())));
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not read the game's " + kind + " server list (" + ex.GetBaseException().Message + ").");
            }
        }
        known.AddRange(QuickConnect());
        return known.Where(server => server.Key.Length > 0)
                    .GroupBy(server => server.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
    }

    private static string NameOf(ServerJoinData join)
    {
        return MultiBackendMatchmaking.TryGetServerName(join, out ServerNameAtTimePoint entry, out ServerNameSource _) &&
               !string.IsNullOrEmpty(entry.m_name) ? entry.m_name : join.ToString();
    }

    /// <summary>
    /// The QuickConnect mod's servers, read as NAME:IP:PORT lines from its file in
    /// BepInEx's config folder.
    /// </summary>
    private static IEnumerable<(string Label, string Key)> QuickConnect()
    {
        string path = Path.Combine(Paths.ConfigPath, QuickConnectFile);
        if (!File.Exists(path))
        {
            return Array.Empty<(string, string)>();
        }
        return File.ReadAllLines(path).Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("#"))
            .Select(line => line.Split(':'))
            .Where(parts => parts.Length >= 3)
            .Select(parts => (Label: parts[0].Trim(), Key: parts[1].Trim() + ":" + parts[2].Trim()));
    }

    /// <summary>Remembers which server is being joined.</summary>
    [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
    internal static class JoinPatch
    {
        private static void Prefix(FejdStartup __instance)
        {
            ServerJoinData join = __instance.m_joinServer;
            CurrentKey = join.IsValid ? join.ToString() : "";
            CurrentLabel = join.IsValid ? NameOf(join) : "";
        }
    }
}
