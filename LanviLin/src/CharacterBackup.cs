using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace LanviLin;

// copies the character away before its first unlocked join on a server, so there is a copy of
// it to go back to
internal sealed class CharacterBackup
{
    private readonly ConfigEntry<bool> _enabled;
    // servers the character was already backed up on, as character@server pairs; the mod keeps
    // it, hidden from the configuration
    private readonly ConfigEntry<string> _backedUp;
    private readonly ManualLogSource _log;

    public CharacterBackup(ConfigFile cfg, ConfigEntry<bool> enabled, ManualLogSource log)
    {
        _enabled = enabled;
        _log = log;
        _backedUp = cfg.Bind("Safety", "Backed Up Servers", "",
            new ConfigDescription("Character and server pairs already backed up, kept by the mod.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
    }

    public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "SeneaL UI Unlocker Backups");

    // copies the profile's character once per character per server
    public void Unlocked(string serverKey)
    {
        var profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        if (!_enabled.Value || profile == null || string.IsNullOrEmpty(profile.m_filename))
            return;
        var marker = $"{profile.m_filename}@{serverKey}";
        var done = _backedUp.Value.Split(';').Select(part => part.Trim()).ToList();
        if (done.Contains(marker))
            return;
        try
        {
            Directory.CreateDirectory(Folder);
            var source = SaveSystem.GetCharacterPath(profile.m_fileSource, profile.m_filename);
            var safe = new string(serverKey.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var copy = Path.Combine(Folder, $"{profile.m_filename} before {safe} {DateTime.Now:yyyy-MM-dd HHmmss}.fch");
            if (!FileHelpers.Copy(source, profile.m_fileSource, copy, Splatform.CloudStorageFileGrouping.Multiple, FileHelpers.FileSource.Legacy))
            {
                _log.LogWarning($"Could not back up the character {profile.m_filename} before its first unlocked join on {serverKey}.");
                return;
            }
            _backedUp.Value = string.Join("; ", done.Where(part => part.Length > 0).Append(marker));
            _log.LogInfo($"Backed up the character {profile.m_filename} to {copy}.");
        }
        catch (Exception ex)
        {
            _log.LogWarning($"Could not back up the character {profile.m_filename} ({ex.GetBaseException().Message}).");
        }
    }
}
