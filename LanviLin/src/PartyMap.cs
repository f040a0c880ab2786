using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Marks party members on the map and on the minimap, in real time. It covers members who do not
/// share their position publicly but are close enough for the game to have them loaded. Nothing is
/// sent: the positions come from what the game already knows.
///
/// Each member gets a pin of their own. The pin is local, is not saved, and is removed once the
/// member is no longer in reach.
/// </summary>
internal sealed class PartyMap
{
    private readonly Party _party;
    private readonly ConfigEntry<bool> _enabled;

    public PartyMap(ConfigFile cfg, Party party)
    {
        _party = party;

        _enabled = cfg.Bind("Party", "Show Party On Map", true,
            "Mark party members on the map and the minimap in real time, while they are near enough for the game to know where "
            + "they are, or share their position.");
    }

    private const float TickSeconds = 0.25f;
    private float _nextTick;

    // One pin per peer, reused while that peer stays in range. Pins are created with save off, so
    // they are not kept with the map.
    private readonly Dictionary<long, Minimap.PinData> _pins = new();
    private readonly Dictionary<long, (Vector3 pos, string name)> _wanted = new();
    private readonly Dictionary<long, Player> _near = new();
    private readonly Dictionary<long, Player> _tracked = new();
    private readonly List<long> _stale = new();

    public void Tick()
    {
        var map = Minimap.instance;
        var net = ZNet.instance;
        // With no map or network there is nothing to remove pins from, so only the references are
        // dropped. Pins are added again on the next scan.
        if (map == null || net == null) { _pins.Clear(); _tracked.Clear(); return; }

        float now = Time.unscaledTime;
        // Between scans, positions are only moved. Pins are added or removed only on a scan.
        if (now < _nextTick)
        {
            // Between scans, keep each pin on the member it follows.
            foreach (var pair in _tracked)
                if (pair.Value != null && _pins.TryGetValue(pair.Key, out var held))
                    held.m_pos = pair.Value.transform.position;
            return;
        }
        // This uses unscaled time, so the 0.25 s scan keeps running when the game's time scale
        // changes.
        _nextTick = now + TickSeconds;

        // Members who do not share their position but are loaded as a live Player nearby.
        var wanted = _wanted;
        // These collections are reused on every scan. A member not found this time is left out,
        // which removes their pin below.
        wanted.Clear();
        _tracked.Clear();
        if (_enabled.Value && _party.Enabled
            && Player.m_localPlayer != null && _party.Members.Count > 0)
        {
            // Live bodies, keyed by their peer id.
            var near = _near;
            near.Clear();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player == Player.m_localPlayer) continue;
                near[Party.PeerOf(player)] = player;
            }

            foreach (var info in net.GetPlayerList())
            {
                long peer = info.m_characterID.UserID;
                // Members who share their position publicly are skipped. This class only covers
                // members who do not share it.
                if (!_party.Members.ContainsKey(peer) || info.m_publicPosition || !near.TryGetValue(peer, out var body)) continue;
                wanted[peer] = (body.transform.position, info.m_name);
                _tracked[peer] = body;
            }
        }

        // No pins are shown and none are wanted, so the map is left alone.
        if (_pins.Count == 0 && wanted.Count == 0) return;

        _stale.Clear();
        foreach (long peer in _pins.Keys)
            if (!wanted.ContainsKey(peer)) _stale.Add(peer);
        // Stale keys are collected first, because removing from _pins while enumerating its keys
        // would throw.
        foreach (long peer in _stale) { map.RemovePin(_pins[peer]); _pins.Remove(peer); }

        foreach (var pair in wanted)
        {
            // The pin is added again if the map no longer holds it, for example after something
            // else removed it.
            if (!_pins.TryGetValue(pair.Key, out var pin) || !map.m_pins.Contains(pin))
                _pins[pair.Key] = map.AddPin(pair.Value.pos, Minimap.PinType.Player, pair.Value.name, save: false, isChecked: false);
            else
                pin.m_pos = pair.Value.pos;
        }
    }
}
