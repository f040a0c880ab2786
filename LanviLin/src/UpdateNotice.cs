using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace LanviLin;

/// <summary>
/// Once per game start, asks cybedex.com which version of this mod is newest
/// and keeps that for the in-game screen. Plain text is searched rather than
/// parsed: the file holds only the versions and the page, and a JSON parse
/// would mean a whole JSON library inside a DLL that is pure IL everywhere
/// else.
/// </summary>
internal sealed class UpdateNotice
{
    private static string Url = "https://cybedex.com/updates/seneal-ui-unlocker.json";

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<float> _delay;
    private readonly ConfigEntry<string> _text;
    private readonly ManualLogSource _log;

    // what the download decided, and whether it is still to be shown
    private string? _newest;
    private string? _page;
    private bool _done;
    private float _shownAt = -1f;

    public UpdateNotice(ConfigFile cfg, ManualLogSource log)
    {
        _log = log;
        _enabled = cfg.Bind("General", "Update Notice", true,
            "Once per game start, ask cybedex.com which version of this mod is newest, and show a message in the top left corner after you spawn when it is newer than the one installed. Off = no request is made.");
        _delay = cfg.Bind("General", "Update Notice Delay Seconds", 10f,
            new ConfigDescription("How long after you first spawn in a world the update message appears.", new AcceptableValueRange<float>(0f, 120f)));
        _text = cfg.Bind("General", "Update Notice Text", "SeneaL UI Unlocker {newest} is out (you have {installed})\n{page}",
            "The update message. {newest} is the newest version, {installed} the one you have, {page} the mod's page; \\n starts a new message.");
    }

    /// <summary>
    /// One GET; ends at once when the switch is off, so no request reaches
    /// the network at all.
    /// </summary>
    public IEnumerator Check()
    {
        if (!_enabled.Value) yield break;

        using var request = UnityWebRequest.Get(Url);
        request.timeout = 15;
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            DebugLog.Write("update", "no answer from " + Url + ": " + request.error);
            yield break;
        }

        var text = request.downloadHandler.text;
        var newest = Regex.Matches(text, "\"version\"\\s*:\\s*\"([^\"]*)\"").Cast<Match>()
            .Select(match => Parse(match.Groups[1].Value)).Where(version => version != null).OrderByDescending(version => version).FirstOrDefault();
        var page = Regex.Match(text, "\"page\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        var installed = Parse(Plugin.Version);
        DebugLog.Write("update", $"newest {newest}, installed {installed}");

        if (newest != null && installed != null && newest > installed)
        {
            _newest = newest.ToString();
            _page = page.Replace("https://", "").TrimEnd('/');
            _log.LogInfo($"SeneaL UI Unlocker {_newest} is out (installed {Plugin.Version}): {page}");
        }
    }

    /// <summary>
    /// Shows the message once the chosen delay has passed since the player
    /// was first there; the flag keeps it to once per game start.
    /// </summary>
    public void Tick(float now)
    {
        if (_done || _newest == null || !_enabled.Value) return;
        if (Player.m_localPlayer == null || MessageHud.instance == null) return;
        if (_shownAt < 0f) _shownAt = now + _delay.Value;
        if (now < _shownAt) return;

        _done = true;
        var text = _text.Value.Replace("{newest}", _newest).Replace("{installed}", Plugin.Version).Replace("{page}", _page);
        foreach (var line in text.Split('\n'))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, line, 0, null, false, true);
    }

    // A version that does not parse is left out instead of failing the check.
    private static System.Version? Parse(string text) => System.Version.TryParse(text ?? "", out var version) ? version : null;
}
