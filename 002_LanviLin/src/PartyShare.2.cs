using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Connects otherwise separate maps: where a party member has travelled appears on your
    /// map, and where you have travelled appears on theirs, and shared pins show up for the
    /// whole party. Only party members running the mod send or accept these.
    /// </summary>
    internal sealed class PartyShare
    {
        private const string Section = "Party";
        private const string Rpc = "cybedex.lanvilin.partyshare";

        private readonly Party _party;
        private readonly ConfigEntry<bool> _explore;
        private readonly ConfigEntry<bool> _pins;

        private ZRoutedRpc _registered;
        private float _next;

        // The exploration position is sent at most every two seconds, and only once it has
        // moved far enough since the last one sent.
        private const float SendSeconds = 2f;
        private const float SendDistance = 15f;
        private Vector3 _sentAt = Vector3.positiveInfinity;

        // Which pins of our own we have seen, so only newly placed ones are shared. Taken
        // once the map is loaded, and reset when the map object is rebuilt with the world.
        private HashSet<Minimap.PinData> _known;
        private Minimap _knownFor;

        public PartyShare(ConfigFile cfg, Party party)
        {
            _party = party;
            _explore = cfg.Bind(Section, "Share Exploration With Party", true,
                "Reveal on your party members' maps where you travel, and on yours where they travel, as you go. Members need this mod.");
            _pins = cfg.Bind(Section, "Share New Pins With Party", false,
                "Send each pin you place to your party members as a shared pin. Off by default, since it puts your personal pins on everyone's map. Members need this mod.");
        }

        private IEnumerable<PartyMember> Peers => _party.Members.Values.Where(member => member.HasMod);

        public void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != _registered)
            {
                _registered = rpc;
                rpc.Register<ZPackage>(Rpc, Receive);
            }

            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (map == null || player == null || rpc == null || Time.time < _next) return;
            _next = Time.time + SendSeconds;

            if (!ReferenceEquals(map, _knownFor)) { _knownFor = map; _known = null; }

            List<PartyMember> peers = Peers.ToList();

            if (_explore.Value && peers.Count > 0
                && Vector3.Distance(player.transform.position, _sentAt) >= SendDistance)
            {
                _sentAt = player.transform.position;
                ZPackage pkg = new ZPackage();
                pkg.Write((byte)Kind.Explore);
                pkg.Write(_sentAt);
                pkg.Write(map.m_exploreRadius);
                Send(peers, pkg);
            }

            // Pins of our own, saved ones only, leaving out death markers and the bed.
            List<Minimap.PinData> own = map.m_pins
                .Where(pin => pin.m_save && pin.m_ownerID == 0L && pin.m_type != Minimap.PinType.Death && pin.m_type != Minimap.PinType.Bed)
                .ToList();

            if (_known == null)
            {
                // Do not announce everything already there; only what is placed from here on.
                _known = new HashSet<Minimap.PinData>();
                foreach (Minimap.PinData pin in own) _known.Add(pin);
                return;
            }

            foreach (Minimap.PinData pin in own.Where(pin => !_known.Contains(pin)))
            {
                _known.Add(pin);
                if (!_pins.Value || peers.Count == 0) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write((byte)Kind.Pin);
                pkg.Write(pin.m_pos);
                pkg.Write((int)pin.m_type);
                pkg.Write(pin.m_name ?? "");
                Send(peers, pkg);
            }
            _known.RemoveWhere(pin => !own.Contains(pin));
        }

        private static void Send(List<PartyMember> peers, ZPackage pkg)
        {
            foreach (PartyMember member in peers) ZRoutedRpc.instance.InvokeRoutedRPC(member.Peer, Rpc, pkg);
        }

        // Anyone can send into the RPC, so a sender is believed only if they are already a
        // party member here.
        private void Receive(long sender, ZPackage pkg)
        {
            try
            {
                Minimap map = Minimap.instance;
                if (map == null || !_party.Members.ContainsKey(sender)) return;

                Kind kind = (Kind)pkg.ReadByte();
                if (kind == Kind.Explore && _explore.Value)
                {
                    Vector3 pos = pkg.ReadVector3();
                    // Bounded, in case a modified member sends something absurd.
                    float radius = Mathf.Clamp(pkg.ReadSingle(), 10f, 500f);
                    map.Explore(pos, radius);
                }
                else if (kind == Kind.Pin && _pins.Value)
                {
                    Vector3 pos = pkg.ReadVector3();
                    Minimap.PinType type = (Minimap.PinType)pkg.ReadInt();
                    string name = pkg.ReadString();
                    if (map.m_pins.Any(pin => Utils.DistanceXZ(pin.m_pos, pos) < 1f && pin.m_name == name)) return;

                    ZNet.PlayerInfo info = ZNet.instance == null ? default
                        : ZNet.instance.GetPlayerList().FirstOrDefault(p => p.m_characterID.UserID == sender);
                    map.AddPin(pos, type, name, true, false, sender, info.m_userInfo.m_id);
                }
            }
            catch (System.Exception) { }
        }

        private enum Kind : byte { Explore = 1, Pin = 2 }
    }
}
