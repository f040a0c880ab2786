using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Shares what is found, while it is found. Exploration is shared between members by default. Only
/// party members running the mod send or accept these.
///
/// Pin sharing is off by default, unlike exploration, since it puts personal pins on every
/// member's map.
/// </summary>
internal sealed class PartyShare
{
    private const string Section = "Party";

    private const string ExploreKey = "Share Exploration With Party";
    private const string PinsKey = "Share New Pins With Party";

    private const string Rpc = "cybedex.lanvilin.partyshare";
    // The exploration position is sent at most every two seconds, and only once it has moved far
    // enough since the last one sent.
    private const float SendSeconds = 2f;
    private const float SendDistance = 15f;

    private readonly Party _party;
    private readonly ConfigEntry<bool> _explore;
    private readonly ConfigEntry<bool> _pins;

    private ZRoutedRpc? _registered;
    private float _next;

    // Pins already known in the current map, so one is sent once and a removed one is noticed.
    private HashSet<Minimap.PinData>? _known;
    private Minimap? _knownFor;

    /// <summary>
    /// Starts at infinity, so the first distance check passes and exploration is sent at once.
    /// </summary>
    private Vector3 _sentAt = Vector3.positiveInfinity;

    public PartyShare(ConfigFile cfg, Party party)
    {
        _party = party;

        _explore = cfg.Bind(Section, ExploreKey, true,
            "Reveal on your party members' maps where you travel, and on yours where they travel, as you go. Members need this mod.");
        _pins = cfg.Bind(Section, PinsKey, false,
            "Send each pin you place to your party members as a shared pin. Off by default, since it puts your personal pins on everyone's map. "
            + "Members need this mod.");
    }

    private IEnumerable<PartyMember> Peers => _party.Members.Values.Where(m => m.HasMod);

    public void Tick()
    {
        var router = ZRoutedRpc.instance;
        if (router != null && !ReferenceEquals(router, _registered))
        {
            // A new ZNet means a new router; registration is per router, so redo it then.
            _registered = router;
            router.Register<ZPackage>(Rpc, Receive);
        }

        var map = Minimap.instance;
        var me = Player.m_localPlayer;
        if (map == null || me == null || router == null) return;
        if (Time.time < _next) return;
        _next = Time.time + SendSeconds;

        // A new Minimap instance starts a fresh known set, so pins of the old map are never taken
        // for new ones.
        if (map != _knownFor) { _knownFor = map; _known = null; }

        var peers = Peers.ToList();

        // Exploration: once the player has moved far enough, send the position and the explore
        // radius so each member reveals the same area.
        if (_explore.Value && peers.Count > 0 && Vector3.Distance(me.transform.position, _sentAt) >= SendDistance)
        {
            _sentAt = me.transform.position;
            var pkg = new ZPackage();
            pkg.Write((byte)Kind.Explore);
            pkg.Write(_sentAt);
            pkg.Write(map.m_exploreRadius);
            Send(peers, pkg);
        }

        // Pins: anything placed on this client that was not here last time. Edits on a pin that
        // is already known are not re-sent.
        var own = map.m_pins.Where(pin =>
            pin.m_save
            && pin.m_ownerID == 0 // pins owned by other players are not resent
            && pin.m_type != Minimap.PinType.Death // death pins stay personal
            && pin.m_type != Minimap.PinType.Bed) // so does the bed pin
            .ToList();

        // The first pass only records pins. Pins that already exist when a map is first seen are
        // never sent.
        if (_known == null) { _known = new HashSet<Minimap.PinData>(own); return; }

        foreach (var pin in own.Where(pin => !_known.Contains(pin)))
        {
            // The pin is recorded even when sharing is off or nobody is in the party. Turning
            // sharing on later only sends pins placed after that.
            _known.Add(pin);
            if (!_pins.Value || peers.Count == 0) continue;
            // Only position, type and label are carried.
            var pkg = new ZPackage();
            pkg.Write((byte)Kind.Pin);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_name ?? "");
            Send(peers, pkg);
        }
        // Removed pins are dropped from the set. A pin placed again is a new object and is sent
        // again.
        _known.RemoveWhere(pin => !own.Contains(pin));
    }

    private static void Send(List<PartyMember> peers, ZPackage pkg)
    {
        foreach (var member in peers)
            ZRoutedRpc.instance.InvokeRoutedRPC(member.Peer, Rpc, pkg);
    }

    private void Receive(long sender, ZPackage pkg)
    {
        try
        {
            var map = Minimap.instance;
            // Packets from anyone outside the party are ignored. So are kinds whose setting is off
            // here, even when the sender has it on.
            if (map == null || !_party.Members.ContainsKey(sender)) return;

            var kind = (Kind)pkg.ReadByte();
            if (kind == Kind.Explore && _explore.Value)
            {
                Vector3 at = pkg.ReadVector3();
                // The radius is clamped to 10..500, in case a modified member sends something
                // absurd. A received 2000 explores 500, and 3 explores 10.
                float radius = Mathf.Clamp(pkg.ReadSingle(), 10f, 500f);
                map.Explore(at, radius);
            }
            else if (kind == Kind.Pin && _pins.Value)
            {
                Vector3 at = pkg.ReadVector3();
                var type = (Minimap.PinType)pkg.ReadInt();
                string name = pkg.ReadString();

                // The same spot and name already pinned: do not add it twice.
                if (map.m_pins.Any(pin => Utils.DistanceXZ(pin.m_pos, at) < 1f && pin.m_name == name)) return;

                // Added as the sender's pin, with the sender's platform id when they are listed.
                var info = ZNet.instance != null
                    ? ZNet.instance.GetPlayerList().FirstOrDefault(p => p.m_characterID.UserID == sender)
                    : default;
                // The pin is added as saved, unchecked and owned by the sender. Its nonzero owner
                // keeps it out of this client's own outgoing pins, so it is not sent back.
                map.AddPin(at, type, name, true, false, sender, info.m_userInfo.m_id);
            }
        }
        catch (Exception)
        {
            // A malformed packet: share nothing rather than throw.
        }
    }

    /// <summary>
    /// These values are the first byte of every packet, so both sides must agree on them.
    /// </summary>
    private enum Kind : byte
    {
        Explore = 1,
        Pin = 2,
    }
}
