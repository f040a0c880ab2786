using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Marks your party on the map and your minimap while they are near enough for the
    /// game to know where they are.
    /// </summary>
    internal sealed class PartyMap
    {
        private readonly Party _party;
        private readonly ConfigEntry<bool> _enabled;

        // One pin per peer, reused while that peer stays in range. Pins are created with
        // save off, so they are not kept with the map.
        private readonly Dictionary<long, Minimap.PinData> _pins = new Dictionary<long, Minimap.PinData>();

        public PartyMap(ConfigFile cfg, Party party)
        {
            _party = party;
            _enabled = cfg.Bind("Party", "Show Party On Map", true,
                "Mark party members on the map and the minimap in real time, while they are near enough for the game to know "
                + "where they are, or share their position.");
        }

        public void Tick()
        {
            Minimap map = Minimap.instance;
            ZNet net = ZNet.instance;
            if (map == null || net == null) { _pins.Clear(); return; }

            // Who should have a pin: a party member, online, somewhere nearby enough for the
            // game to know their position, who is not already sharing it publicly.
            Dictionary<long, (Vector3 Pos, string Name)> wanted = new Dictionary<long, (Vector3, string)>();
            if (_enabled.Value && _party.Enabled && Player.m_localPlayer != null)
            {
                Dictionary<long, Player> players = Player.GetAllPlayers()
                    .Where(p => p != null && p != Player.m_localPlayer)
                    .ToDictionary(Party.PeerOf);
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    long peer = info.m_characterID.UserID;
                    if (_party.Members.ContainsKey(peer) && !info.m_publicPosition
                        && players.TryGetValue(peer, out Player player))
                        wanted[peer] = (player.transform.position, info.m_name);
                }
            }

            foreach (long peer in _pins.Keys.Where(peer => !wanted.ContainsKey(peer)).ToList())
            {
                map.RemovePin(_pins[peer]);
                _pins.Remove(peer);
            }
            foreach ((long peer, (Vector3 pos, string name)) in wanted.Select(pair => (pair.Key, pair.Value)))
            {
                if (_pins.TryGetValue(peer, out Minimap.PinData pin) && map.m_pins.Contains(pin))
                    pin.m_pos = pos;
                else
                    _pins[peer] = map.AddPin(pos, Minimap.PinType.Player, name, false, false, 0L, default(Splatform.PlatformUserID));
            }
        }
    }
}
