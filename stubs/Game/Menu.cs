// Stand-in for the game's start menu and server lists (FejdStartup, ServerJoinData, LocalServerList, ServerListGui, MultiBackendMatchmaking).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Splatform
{
    public enum ServerNameSource { None, Matchmaking, List }
}

public class ServerJoinData
{
    private readonly string _address;

    public ServerJoinData(string address)
    {
        _address = address ?? "";
    }

    public bool IsValid => _address.Length > 0;

    public override string ToString() => _address;
}

public struct ServerNameAtTimePoint
{
    public string m_name;
}

public static class MultiBackendMatchmaking
{
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static bool TryGetServerName(ServerJoinData join, out ServerNameAtTimePoint name, out Splatform.ServerNameSource source)
    {
        bool known = Names.TryGetValue(join.ToString(), out string text);
        name = new ServerNameAtTimePoint { m_name = text };
        source = known ? Splatform.ServerNameSource.List : Splatform.ServerNameSource.None;
        return known;
    }

    /// <summary>Stand-in: the name a server is known by.</summary>
    public static void SetServerName(string address, string name) => Names[address] = name;
}

public static class ServerListGui
{
    /// <summary>Stand-in: the folder of the game's server list files.</summary>
    public static string Folder = Path.GetTempPath();

    public static string GetServerListLocations(string kind) => Path.Combine(Folder, kind + "_servers.txt");
}

/// <summary>A saved server list: one server a line, its address and, after a comma, its name.</summary>
public sealed class LocalServerList : IDisposable
{
    public readonly List<ServerJoinData> m_list = new List<ServerJoinData>();

    public LocalServerList(string kind, string location)
    {
        if (!File.Exists(location)) return;
        foreach (string line in File.ReadAllLines(location))
        {
            string[] parts = line.Split(',');
            if (parts[0].Trim().Length == 0) continue;
            m_list.Add(new ServerJoinData(parts[0].Trim()));
            if (parts.Length > 1) MultiBackendMatchmaking.SetServerName(parts[0].Trim(), parts[1].Trim());
        }
    }

    public void Dispose() { }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public ServerJoinData m_joinServer = new ServerJoinData("");

    /// <summary>The main menu: its button list, the buttons in it, and the version text.</summary>
    public GameObject m_menuList;
    public Button[] m_menuButtons = new Button[0];
    public TMP_Text m_versionLabel;

    /// <summary>Stand-in: whether the settings screen was opened.</summary>
    public bool m_settingsOpen;

    private void Awake()
    {
        instance = this;
        m_menuList = new GameObject("MenuList", typeof(RectTransform));
        m_menuList.transform.SetParent(transform, false);
        var settings = new GameObject("Settings", typeof(RectTransform));
        settings.transform.SetParent(m_menuList.transform, false);
        Button button = settings.AddComponent<Button>();
        button.onClick.AddPersistentListener(nameof(OnButtonSettings), (UnityAction)OnButtonSettings);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(settings.transform, false);
        label.AddComponent<TextMeshProUGUI>().text = "Settings";
        m_menuButtons = m_menuList.GetComponentsInChildren<Button>();
        var version = new GameObject("Version", typeof(RectTransform));
        version.transform.SetParent(transform, false);
        m_versionLabel = version.AddComponent<TextMeshProUGUI>();
        m_versionLabel.text = global::Version.GetVersionString();
    }

    public void OnButtonSettings() => m_settingsOpen = true;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Starts joining m_joinServer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinServer()
    {
    }
}
