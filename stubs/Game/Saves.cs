// Stand-in for the game's session and saves (Game, PlayerProfile, SaveSystem, FileHelpers, Version): plain state and real files.
using System;
using System.IO;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The world modifiers the session runs with.</summary>
    public static float m_skillReductionRate = 1f;
    public static float m_durabilityRate = 1f;

    /// <summary>The profile of the character played.</summary>
    public PlayerProfile m_playerProfile = new PlayerProfile("");

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    private string m_playerName = "";
    private long m_playerID;
    private Vector3? m_customSpawnPoint;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
        m_playerName = m_filename;
    }

    public string GetName() => m_playerName;

    public void SetName(string name) => m_playerName = name ?? "";

    public long GetPlayerID() => m_playerID;

    public void SetPlayerID(long id, string name)
    {
        m_playerID = id;
        m_playerName = name ?? "";
    }

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;

    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
}

public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }

    /// <summary>Copies a save file; false when the source is missing or the copy fails.</summary>
    public static bool Copy(string sourcePath, FileSource sourceSource, string destinationPath, Splatform.CloudStorageFileGrouping grouping, FileSource destinationSource)
    {
        try
        {
            if (!File.Exists(sourcePath)) return false;
            string folder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.Copy(sourcePath, destinationPath, true);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}

public static class SaveSystem
{
    /// <summary>Stand-in: the folder the saves of each source live in.</summary>
    public static string Folder = Path.Combine(Path.GetTempPath(), "valheim-saves");

    public static string GetCharacterPath(FileHelpers.FileSource source, string name) =>
        Path.Combine(Folder, source == FileHelpers.FileSource.Legacy ? "characters" : "characters_local", name + ".fch");
}

/// <summary>The game's version. It hides System.Version for code in the global namespace, so it parses and compares as that does.</summary>
public class Version
{
    /// <summary>Stand-in: the version of the game that runs.</summary>
    public static string CurrentVersion = "1.0.0";

    public static string GetVersionString() => CurrentVersion;
}

