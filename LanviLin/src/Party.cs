/*
 * Keeps a party of players on each client and keeps it in step with other clients over one routed
 * RPC. Tick runs every frame: it registers the RPC handler, loads remembered members once per
 * character and drops members who went offline. It then asks remembered players to rejoin, settles
 * asks and kick votes, reads keys and sends a status header to every member every few seconds.
 * Incoming messages pass through Receive into Handle, which changes the same Members, _asked,
 * _acked and _kicks state. Members' user ids are saved in the local player's custom data on each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Keeps a party between players. Everyone taken along is a member of the party and
    /// is shown on the HUD and the map.
    ///
    /// One player asks, the other answers when both have this mod; a player who sends no
    /// acknowledgement in time is taken as one without the mod and joins as such. Members
    /// are handled by their peer, the id of their owner inside the game's netcode, and
    /// remembered between sessions by their user id.
    /// </summary>
    internal sealed class Party
    {
        /// <summary>
        /// The byte value is the first field of every package that Header writes, so both sides
        /// must keep the same numbers.
        /// </summary>
        private enum Msg : byte
        {
            Request = 1, Accept = 2, Decline = 3, Leave = 4, Status = 5,
            Roster = 6, KickVote = 7, Vote = 8, Kicked = 9, Rejoin = 10, Ack = 11
        }
        /// <summary>
        /// May be null; OwnLevel then reports -1 instead of a skill level.
        /// </summary>
        private static readonly Type SrApi = Quiet.Type("SkillsReworked.Api.SkillsReworkedApi");
        /// <summary>
        /// The same string serves as the RPC name and, below, as the custom data key.
        /// </summary>
        private const string Rpc = "cybedex.lanvilin.party";
        private const string DataKey = "cybedex.lanvilin.party";
        /// <summary>
        /// Seconds between status headers sent to each member, which refresh their level and max
        /// stamina on the other side.
        /// </summary>
        private const float StatusSeconds = 3f;
        /// <summary>
        /// An asked player has this long to send any message back before being treated as a player
        /// without the mod.
        /// </summary>
        private const float AckSeconds = 3f;

        private readonly ConfigEntry<bool> _enabled, _persist, _allowPvp;
        private readonly ConfigEntry<KeyboardShortcut> _partyKey, _acceptKey, _declineKey;
        private readonly ManualLogSource _log;
        /// <summary>
        /// The RPC instance the handler was registered on; a different instance, such as after
        /// reconnecting, gets the handler again.
        /// </summary>
        private ZRoutedRpc _registered;
        /// <summary>
        /// The character whose custom data was last loaded, so Load runs again only when the local
        /// player changes.
        /// </summary>
        private Player _loadedFor;
        /// <summary>
        /// The pending question shown to the local player: a party request when Kick is 0,
        /// otherwise a kick vote on that peer; Until is when it lapses.
        /// </summary>
        private (long Peer, string Name, float Until, long Kick)? _prompt;
        private float _nextStatus;

        /// <summary>
        /// Keyed by peer; the local player is never a member of their own dictionary.
        /// </summary>
        public readonly Dictionary<long, PartyMember> Members = new Dictionary<long, PartyMember>();

        // Who was asked and when the acknowledgement is due; Restoring is true for the automatic ask on relog.
        private readonly Dictionary<long, (float Until, bool Restoring)> _asked = new Dictionary<long, (float, bool)>();
        private readonly ConfigEntry<float> _answerSeconds, _reach, _aim;
        /// <summary>
        /// Peers that sent any party message, which shows they run the mod.
        /// </summary>
        private readonly HashSet<long> _acked = new HashSet<long>();
        /// <summary>
        /// User ids the local player removed by hand; rosters from others do not add them back
        /// until the Party Key adds them again.
        /// </summary>
        private readonly HashSet<string> _removed = new HashSet<string>();
        /// <summary>
        /// Running kick votes, keyed by the peer of the player to be kicked, so only one vote per
        /// target runs at a time.
        /// </summary>
        private readonly Dictionary<long, Kick> _kicks = new Dictionary<long, Kick>();
        /// <summary>
        /// User ids read from custom data at Load; the players Restore asks to rejoin.
        /// </summary>
        private HashSet<string> _remembered = new HashSet<string>();
        /// <summary>
        /// User ids already asked to rejoin since the last Load.
        /// </summary>
        private readonly HashSet<string> _restoreTried = new HashSet<string>();

        /// <summary>
        /// The ranges on the float settings bound what the user may enter: 5 to 120 seconds to
        /// answer, 2 to 50 meters of reach, 2 to 45 degrees of aim.
        /// </summary>
        public Party(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Party", "Party", true,
                "Keep a party of players and show it on the Party HUD and the map.");
            _persist = cfg.Bind("Party", "Stay In Parties Between Sessions", true,
                "Stay in a party you joined when you or its other members log in again. "
                + "Off = every session starts without a party.");
            _allowPvp = cfg.Bind("Party", "Allow Party In PvP", false,
                "Allow party members who have PvP on. Between two players with this mod both must allow it.");
            _partyKey = cfg.Bind("Party", "Party Key", new KeyboardShortcut(KeyCode.I),
                "Add or Request: adds the player you look at to your party, or, when that player runs this mod, "
                + "asks them to join. Empty = no key.");
            _answerSeconds = cfg.Bind("Party", "Party Answer Seconds", 30f, new ConfigDescription(
                "How long a party request or a vote to kick waits for an answer before it lapses.",
                new AcceptableValueRange<float>(5f, 120f)));
            _reach = cfg.Bind("Party", "Party Key Reach", 12f, new ConfigDescription(
                "How far away, in meters, the player you look at may be for the Party Key to pick them.",
                new AcceptableValueRange<float>(2f, 50f)));
            _aim = cfg.Bind("Party", "Party Key Aim Angle", 12f, new ConfigDescription(
                "How far off the center of your view, in degrees, that player may be.",
                new AcceptableValueRange<float>(2f, 45f)));
            _acceptKey = cfg.Bind("Party", "Accept Invite Key", new KeyboardShortcut(KeyCode.Y),
                "Accepts a party request or votes yes on a kick. Empty = no key.");
            _declineKey = cfg.Bind("Party", "Decline Invite Key", new KeyboardShortcut(KeyCode.N),
                "Declines a party request or votes no on a kick. Empty = no key.");
        }

        /// <summary>
        /// True only when the setting is on and the server rules allow Party.
        /// </summary>
        public bool Enabled => _enabled.Value && ServerRules.Allows("Party");

        public void Tick(float now)
        {
            // Runs first so that messages arrive even while the party is off; Handle then ignores
            // them.
            Register();
            Player me = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            // On a dedicated server, or with no local player, there is no party to keep, so the
            // list is emptied.
            if (!Enabled || me is null || net is null || net.IsDedicated())
            {
                Members.Clear();
                return;
            }
            if (me != _loadedFor) { _loadedFor = me; Load(me); }

            // Players whose character has not spawned yet all have the id 0; the later one wins, so they cannot throw.
            Dictionary<long, ZNet.PlayerInfo> online = net.GetPlayerList().GroupBy(info => info.m_characterID.UserID).ToDictionary(group => group.Key, group => group.Last());
            // A member's name is refreshed every tick, since a player may switch characters.
            foreach (long peer in Members.Keys.Where(peer => !online.ContainsKey(peer)).ToList()) Members.Remove(peer);
            // The index cannot miss here, because the line before removed every member who is not
            // online.
            foreach (PartyMember member in Members.Values) { member.User = online[member.Peer].m_userInfo; member.Name = online[member.Peer].m_name; }

            // The order matters: rejoin asks are sent first, then asks that timed out are settled,
            // then kick votes, before new key presses start anything.
            Restore(me, online, now);
            Unanswered(me, online, now);
            Votes(me, now);

            // Keys are ignored while the player is typing, so chat letters such as Y or N do not
            // answer a prompt.
            if (!InventoryFeatures.Typing()) Keys(me, online);
            // A prompt that nobody answered lapses quietly, without sending a Decline.
            if (_prompt is var prompt && prompt.HasValue && now > prompt.Value.Until) _prompt = null;

            if (now >= _nextStatus)
            {
                // The next status goes out StatusSeconds from now, not from the old due time, so a
                // late tick does not send a burst.
                _nextStatus = now + StatusSeconds;
                foreach (long peer in Members.Keys.ToList()) Send(peer, Msg.Status, me);
            }
        }

        /// <summary>The player's user id.</summary>
        private static string Id(ZNet.PlayerInfo info) => info.m_userInfo.m_id.ToString();

        // The custom data is only read once per character; choosing another one in the same session reads it again.
        private void Load(Player me)
        {
            // A new character starts with an empty party and may ask each remembered player once
            // more.
            Members.Clear(); _restoreTried.Clear();
            // Ids are stored joined by ';'; empty pieces are dropped. With persistence off,
            // nothing is remembered even if data is present.
            _remembered = me.m_customData.TryGetValue(DataKey, out string data) && _persist.Value
                ? data.Split(';').Where(id => id.Length > 0).ToHashSet()
                : new HashSet<string>();
        }

        /// <summary>
        /// Writes the user ids of all current members, with or without the mod; with persistence
        /// off it writes an empty string so nothing carries over.
        /// </summary>
        private void Save()
        {
            Player me = Player.m_localPlayer;
            if (me is null) return;
            IEnumerable<string> ids = Members.Values.Select(member => member.User.m_id.ToString()).Where(id => id.Length > 0);
            me.m_customData[DataKey] = _persist.Value ? string.Join(";", ids) : "";
        }

        // A remembered member who comes online is asked once per session to rejoin.
        // They are matched by user, not by peer, since a new connection gets a new peer.
        private void Restore(Player me, Dictionary<long, ZNet.PlayerInfo> online, float now)
        {
            // Nothing to do when persistence is off or when Load found no ids.
            if (!_persist.Value || _remembered.Count == 0) return;
            foreach ((long peer, ZNet.PlayerInfo info) in online.Select(pair => (pair.Key, pair.Value)))
            {
                string user = Id(info);
                // Skips the local player, players already in the party and players never
                // remembered.
                if (peer == PeerOf(me) || Members.ContainsKey(peer) || !_remembered.Contains(user)) continue;
                if (!_restoreTried.Add(user)) continue; // one ask per session
                // The old acknowledgement is cleared so that this ask's answer is judged afresh; a
                // player without the mod joins after AckSeconds through Unanswered.
                _acked.Remove(peer);
                _asked[peer] = (now + AckSeconds, true);
                Send(peer, Msg.Rejoin, me);
            }
        }

        // An ask that drew no acknowledgement in time went to a player without this mod,
        // who joins as such. An acknowledged ask waits for its answer until it lapses.
        private void Unanswered(Player me, Dictionary<long, ZNet.PlayerInfo> online, float now)
        {
            // Works on a copy because entries are removed while looping.
            foreach ((long peer, (float until, bool restoring)) in _asked.Select(pair => (pair.Key, pair.Value)).ToList())
            {
                // An acknowledged ask is kept until the answer time has also passed: with
                // AckSeconds 3 and the default 30, that is 33 seconds after asking; the Accept or
                // Decline handlers remove it sooner.
                if (_acked.Contains(peer))
                {
                    if (now > until + _answerSeconds.Value) _asked.Remove(peer);
                    continue;
                }
                // Not yet due; the asked player still has time to send anything back.
                if (now < until) continue;
                _asked.Remove(peer);
                // A player who went offline in the meantime is dropped without joining.
                if (online.TryGetValue(peer, out ZNet.PlayerInfo info)) Join(me, peer, info, false);
            }
        }

        // --- Keys ---

        private void Keys(Player me, Dictionary<long, ZNet.PlayerInfo> online)
        {
            if (_prompt is var prompt && prompt.HasValue)
            {
                // Yes wins when both keys are pressed in the same frame.
                bool yes = KeyInput.Pressed(_acceptKey.Value);
                bool no = !yes && KeyInput.Pressed(_declineKey.Value);
                if (yes || no)
                {
                    _prompt = null;
                    // A kick prompt sends the vote back to the player who started it, since that
                    // player counts the votes.
                    if (prompt.Value.Kick != 0) { SendVote(prompt.Value.Peer, prompt.Value.Kick, yes, me); return; }
                    // If the asker went offline, or the answer is no, a Decline is sent instead.
                    if (yes && online.TryGetValue(prompt.Value.Peer, out ZNet.PlayerInfo asker))
                    {
                        // The asker was online when the request arrived; that is as sure as it gets here.
                        Members[prompt.Value.Peer] = new PartyMember { Peer = prompt.Value.Peer, Name = asker.m_name, User = asker.m_userInfo, HasMod = true };
                        Save(); Send(prompt.Value.Peer, Msg.Accept, me);
                        me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.YouJoinedSParty", "You joined {0}'s party", prompt.Value.Name));
                    }
                    else Send(prompt.Value.Peer, Msg.Decline, me);
                    return;
                }
            }

            // With no prompt pending, or one left unanswered, the Party Key still works.
            if (!KeyInput.Pressed(_partyKey.Value)) return;
            Player target = LookedAt(me);
            // A null target and an unspawned player both give peer 0, which is never a valid ask.
            long peer = target is null ? 0 : PeerOf(target);
            if (peer == 0 || !online.TryGetValue(peer, out ZNet.PlayerInfo info))
            {
                me.Message(MessageHud.MessageType.TopLeft, Lang.T("Party.LookAtAPlayerTo", "Look at a player to add them to the party")); return;
            }
            if (Members.ContainsKey(peer)) { me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.IsAlreadyInTheParty", "{0} is already in the party", info.m_name)); return; }
            // The local check uses only this player's setting; the other side checks both settings
            // when the request arrives.
            if (!_allowPvp.Value && (me.IsPVPEnabled() || target.IsPVPEnabled()))
            {
                me.Message(MessageHud.MessageType.TopLeft, Lang.T("Party.PlayersInPvpCannotJoin", "Players in PvP cannot join the party unless Allow Party in PvP is on")); return; // PvP always gets a message
            }
            // Asking again undoes a manual removal and starts a fresh AckSeconds wait for this
            // peer.
            _removed.Remove(Id(info)); _acked.Remove(peer); _asked[peer] = (Time.time + AckSeconds, false);
            Send(peer, Msg.Request, me);
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.AddingToTheParty", "Adding {0} to the party", info.m_name));
        }

        /// <summary>
        /// Adds one member, either after an Accept (hasMod true) or after an ask timed out (hasMod
        /// false), and does nothing for a duplicate or for the local player.
        /// </summary>
        private void Join(Player me, long peer, ZNet.PlayerInfo info, bool hasMod)
        {
            if (Members.ContainsKey(peer) || peer == PeerOf(me)) return;
            Members[peer] = new PartyMember { Peer = peer, Name = info.m_name, User = info.m_userInfo, HasMod = hasMod };
            Save();
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.JoinedTheParty", "{0} joined the party", info.m_name));
            // Both sides learn who else is there, so every member of both may kick.
            foreach (PartyMember other in Members.Values.Where(member => member.HasMod && member.Peer != peer).ToList()) SendRoster(other.Peer, me);
            // Only a newcomer with the mod can read a roster, so only they get the full list.
            if (hasMod) SendRoster(peer, me);
        }

        // --- Menu ---
        public void Remove(long peer)
        {
            // Removes the member from this player's list only; no message is sent, so the other
            // side keeps this player.
            Player me = Player.m_localPlayer;
            if (me is null || !Members.TryGetValue(peer, out PartyMember member)) return;
            Members.Remove(peer);
            _removed.Add(member.User.m_id.ToString()); Save(); // stays out of rosters until added again
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.RemovedFromYourPartyList", "{0} removed from your party list", member.Name));
        }

        /// <summary>
        /// Tells every member with the mod, so they drop this player; members without the mod are
        /// only removed locally.
        /// </summary>
        public void Leave()
        {
            Player me = Player.m_localPlayer;
            if (me is null) return;
            // Copied to a list because the dictionary is cleared right after.
            foreach (PartyMember member in Members.Values.Where(member => member.HasMod).ToList()) Send(member.Peer, Msg.Leave, me);
            Members.Clear(); Save();
            me.Message(MessageHud.MessageType.TopLeft, Lang.T("Party.YouLeftTheParty", "You left the party"));
        }

        /// <summary>Half of everyone in the party, rounded up, must vote yes; players without the mod count as votes for.</summary>
        public void VoteToKick(long target)
        {
            // A second vote on the same target is ignored while the first runs.
            Player me = Player.m_localPlayer;
            if (me is null || !Members.ContainsKey(target) || _kicks.ContainsKey(target)) return;
            Kick kick = new Kick { Target = target, Until = Time.time + _answerSeconds.Value };
            // The starter's own vote counts as yes, and members without the mod add theirs here,
            // since they cannot answer.
            kick.Yes.Add(PeerOf(me));
            foreach (PartyMember member in Members.Values.Where(member => member.Peer != target))
            {
                if (member.HasMod) SendKickVote(member.Peer, target, me);
                else kick.Yes.Add(member.Peer);
            }
            _kicks[target] = kick;
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.VoteToKickStarted", "Vote to kick {0} started", Members[target].Name));
        }

        /// <summary>
        /// Counts the votes of each running kick and settles it at the first tick where the result
        /// is certain or the time is up.
        /// </summary>
        private void Votes(Player me, float now)
        {
            foreach (Kick kick in _kicks.Values.ToList())
            {
                // The total includes the local player and the target. With two members plus the
                // local player, total is 3 and needed is 2: the starter's yes plus one more passes
                // the vote.
                int total = Members.Count + 1, needed = Mathf.CeilToInt(total / 2f);
                if (kick.Yes.Count >= needed)
                {
                    _kicks.Remove(kick.Target);
                    string name = Members.TryGetValue(kick.Target, out PartyMember found) ? found.Name : Lang.T("Party.ThePlayer", "The player");
                    // Members with the mod are told before the target leaves the list, so the
                    // target also learns it was kicked.
                    foreach (PartyMember tell in Members.Values.Where(member => member.HasMod).ToList()) SendKicked(tell.Peer, kick.Target, me);
                    Members.Remove(kick.Target); Save();
                    me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.WasKickedFromTheParty", "{0} was kicked from the party", name));
                }
                else if (now > kick.Until || kick.No.Count > total - needed)
                {
                    _kicks.Remove(kick.Target);
                    me.Message(MessageHud.MessageType.TopLeft, Lang.T("Party.TheVoteToKickDid", "The vote to kick did not pass"));
                }
            }
        }

        /// <summary>The peer is the id of the player's owner inside the game's netcode.</summary>
        public static long PeerOf(Player player) => player is null ? 0 : player.GetZDOID().UserID;

        /// <summary>The player looked at, by reading the object under the pointer or, failing that, by the nearest player along the view.</summary>
        private Player LookedAt(Player me)
        {
            // The object under the pointer wins when it belongs to another player.
            Player hover = me.GetHoverObject() is GameObject hoverObject ? hoverObject.GetComponentInParent<Player>() : null;
            if (hover != null && hover != me) return hover;
            Transform camera = GameCamera.instance is null ? null : GameCamera.instance.transform;
            if (camera is null) return null;
            // Otherwise the candidate must be within the reach and aim angle of the camera; with
            // 12 meters and 12 degrees, a player 10 meters away and 5 degrees off center
            // qualifies, and the smallest angle wins.
            return Player.GetAllPlayers().Where(other => other != me)
                .Select(other => (other, direction: other.GetCenterPoint() - camera.position))
                .Where(pair => pair.direction.magnitude <= _reach.Value && Vector3.Angle(camera.forward, pair.direction) <= _aim.Value)
                .OrderBy(pair => Vector3.Angle(camera.forward, pair.direction))
                .Select(pair => pair.other)
                .FirstOrDefault();
        }

        // --- Transfer ---

        private void Register()
        {
            // ZRoutedRpc.instance changes per connection; comparing by reference registers the
            // handler once per instance.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc is null || ReferenceEquals(rpc, _registered)) return;
            _registered = rpc;
            rpc.Register<ZPackage>(Rpc, Receive);
        }

        /// <summary>
        /// Every package starts with kind, the sender's PvP state, their Allow Party In PvP
        /// setting, their level and max stamina, in the order Receive reads them.
        /// </summary>
        private ZPackage Header(Msg kind, Player me)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)kind);
            pkg.Write(me.IsPVPEnabled());
            pkg.Write(_allowPvp.Value);
            // -1 when SkillsReworked is not there, so the receiver gets a level only when the
            // sender runs that mod.
            pkg.Write(OwnLevel(me));
            pkg.Write(me.GetMaxStamina());
            return pkg;
        }

        // Every message starts with the sender's header; a prepared package is sent as it is.
        private void Send(long peer, Msg kind, Player me, ZPackage pkg = null)
        {
            // Sending is skipped while there is no connection.
            if (ZRoutedRpc.instance is null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, pkg ?? Header(kind, me));
        }

        private void SendRoster(long peer, Player me)
        {
            ZPackage pkg = Header(Msg.Roster, me);
            // The receiver is left out of its own roster.
            List<PartyMember> others = Members.Values.Where(member => member.Peer != peer).ToList();
            pkg.Write(others.Count);
            // Each entry is the peer and whether it has the mod, read back in the same order in
            // Handle.
            foreach (PartyMember other in others) { pkg.Write(other.Peer); pkg.Write(other.HasMod); }
            Send(peer, Msg.Roster, me, pkg);
        }

        private void SendKickVote(long peer, long target, Player me)
        { ZPackage pkg = Header(Msg.KickVote, me); pkg.Write(target); Send(peer, Msg.KickVote, me, pkg); }

        private void SendVote(long peer, long target, bool yes, Player me)
        { ZPackage pkg = Header(Msg.Vote, me); pkg.Write(target); pkg.Write(yes); Send(peer, Msg.Vote, me, pkg); }

        private void SendKicked(long peer, long target, Player me)
        { ZPackage pkg = Header(Msg.Kicked, me); pkg.Write(target); Send(peer, Msg.Kicked, me, pkg); }

        /// <summary>
        /// Reads the header in the order Header wrote it and hands the rest of the package to
        /// Handle.
        /// </summary>
        private void Receive(long sender, ZPackage pkg)
        {
            try
            {
                Msg kind = (Msg)pkg.ReadByte();
                bool senderPvp = pkg.ReadBool();
                bool senderAllows = pkg.ReadBool();
                int level = pkg.ReadInt();
                float maxStamina = pkg.ReadSingle();
                Handle(sender, kind, senderPvp, senderAllows, level, maxStamina, pkg);
            }
            catch (Exception exc)
            {
                // A package that is too short or of an unknown layout is dropped and logged only
                // at debug level.
                _log.LogDebug("Ignored a party message that could not be read (" + exc.GetBaseException().Message + ").");
            }
        }

        /// <summary>
        /// Acts on one message; cases that return leave member data alone, while those that break,
        /// and Status and Ack which fall past the switch, refresh the sender's level and max
        /// stamina.
        /// </summary>
        private void Handle(long sender, Msg kind, bool senderPvp, bool senderAllows, int level, float maxStamina, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            if (!Enabled || me is null || net is null) return;
            // The same grouping as in Tick; a sender who is not in the player list is ignored.
            Dictionary<long, ZNet.PlayerInfo> online = net.GetPlayerList().GroupBy(p => p.m_characterID.UserID).ToDictionary(group => group.Key, group => group.Last());
            if (!online.TryGetValue(sender, out ZNet.PlayerInfo info)) return;
            // Both sides must have PvP off, or both must allow parties in PvP; one allowing it
            // alone is not enough.
            bool pvpOk = (!senderPvp && !me.IsPVPEnabled()) || (senderAllows && _allowPvp.Value);
            _acked.Add(sender); // any message shows that the sender runs this mod

            switch (kind)
            {
                case Msg.Request:
                    // The Ack goes out before the PvP check, so the asker knows this mod answered
                    // and does not add this player as one without the mod.
                    Send(sender, Msg.Ack, me);
                    if (!pvpOk) { Send(sender, Msg.Decline, me); me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.AskedYouToJoinA", "{0} asked you to join a party, but one of you has PvP on", info.m_name)); return; }
                    // A newer request replaces any pending prompt.
                    _prompt = (sender, info.m_name, Time.time + _answerSeconds.Value, 0);
                    me.Message(MessageHud.MessageType.Center, Lang.F("Party.AsksYouToJoinTheir", "{0} asks you to join their party: {1} to accept, {2} to decline", info.m_name, _acceptKey.Value, _declineKey.Value));
                    return;
                case Msg.Rejoin:
                    // The answer follows this side's own settings, so a player with persistence
                    // off always declines a rejoin.
                    Send(sender, _persist.Value && pvpOk ? Msg.Accept : Msg.Decline, me);
                    // The asker is added here without a Join, so no roster is sent; the asker's
                    // side adds this player on the Accept.
                    if (_persist.Value && pvpOk && !Members.ContainsKey(sender)) { Members[sender] = new PartyMember { Peer = sender, Name = info.m_name, User = info.m_userInfo, HasMod = true }; Save(); }
                    return;
                case Msg.Accept:
                    if (!pvpOk) break;
                    // Removing the ask first keeps Unanswered from also adding this peer as one
                    // without the mod.
                    _asked.Remove(sender);
                    Join(me, sender, info, true);
                    break;
                case Msg.Decline:
                    // A Decline with no open ask, such as one after this side's ask lapsed, shows
                    // nothing.
                    if (_asked.Remove(sender)) me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.DeclinedToJoinTheParty", "{0} declined to join the party", info.m_name));
                    return;
                case Msg.Leave:
                    if (!Members.Remove(sender)) return;
                    Save();
                    me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.LeftTheParty", "{0} left the party", info.m_name));
                    return;
                case Msg.Roster:
                    // Only a current member may share a roster.
                    if (!Members.ContainsKey(sender)) break;
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        long peer = pkg.ReadLong();
                        bool hasMod = pkg.ReadBool();
                        // Both fields are read before any skip, so the package stays aligned for
                        // the next entry.
                        if (peer == PeerOf(me) || Members.ContainsKey(peer) || !online.TryGetValue(peer, out ZNet.PlayerInfo other) || _removed.Contains(Id(other))) continue;
                        Members[peer] = new PartyMember { Peer = peer, Name = other.m_name, User = other.m_userInfo, HasMod = hasMod };
                    }
                    // Saved even when no entry was added.
                    Save();
                    break;
                case Msg.KickVote:
                    if (!Members.ContainsKey(sender)) break;
                    long target = pkg.ReadLong();
                    string who = Members.TryGetValue(target, out PartyMember voted) ? voted.Name : Lang.T("Party.AMember", "a member");
                    // Kick holds the target peer, which tells Keys to answer with a vote instead
                    // of joining.
                    _prompt = (sender, info.m_name, Time.time + _answerSeconds.Value, target);
                    me.Message(MessageHud.MessageType.Center, Lang.F("Party.VotesToKickForYes", "{0} votes to kick {1}: {2} for yes, {3} for no", info.m_name, who, _acceptKey.Value, _declineKey.Value));
                    return;
                case Msg.Vote:
                    if (!Members.ContainsKey(sender)) return;
                    // Votes for a kick this side did not start, or one already settled, are
                    // ignored.
                    long vote = pkg.ReadLong();
                    bool yes = pkg.ReadBool();
                    // A set holds each voter once, so repeated votes from one peer count once.
                    if (_kicks.TryGetValue(vote, out Kick kick)) (yes ? kick.Yes : kick.No).Add(sender);
                    return;
                case Msg.Kicked:
                    if (!Members.ContainsKey(sender)) break;
                    long removed = pkg.ReadLong();
                    // When this player is the target, the whole party is dropped and saved empty.
                    if (removed == PeerOf(me)) { Members.Clear(); Save(); me.Message(MessageHud.MessageType.TopLeft, Lang.T("Party.YouWereKickedFromThe", "You were kicked from the party")); return; }
                    if (!Members.TryGetValue(removed, out PartyMember gone)) return;
                    Members.Remove(removed); Save();
                    me.Message(MessageHud.MessageType.TopLeft, Lang.F("Party.WasKickedFromTheParty", "{0} was kicked from the party", gone.Name));
                    return;
            }

            // Any message from a member proves they run the mod and brings their latest level and
            // max stamina.
            if (Members.TryGetValue(sender, out PartyMember member)) { member.HasMod = true; member.Level = level; member.MaxStamina = maxStamina; }
        }

        /// <summary>
        /// Returns the floored level of the skill SkillsReworked names as its level skill, for
        /// example 23 for 23.7.
        /// </summary>
        private static int OwnLevel(Player me)
        {
            // The level of the skill SkillsReworked reports as its level skill; -1 without that mod.
            if (SrApi is null || !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("M2Valheim.SkillsReworked")) return -1;
            try
            {
                // LevelSkillType is read by reflection as a static property; any failure there or
                // in the lookup gives -1.
                Skills.SkillType skill = (Skills.SkillType)AccessTools.PropertyGetter(SrApi, "LevelSkillType").Invoke(null, null);
                return Mathf.FloorToInt(me.GetSkills().GetSkillLevel(skill));
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// One running vote: the target peer, when it lapses, and the peers who voted each way.
        /// </summary>
        private sealed class Kick
        {
            public long Target;
            public float Until;
            /// <summary>
            /// The starter and members without the mod are put here as soon as the vote starts.
            /// </summary>
            public readonly HashSet<long> Yes = new HashSet<long>();
            public readonly HashSet<long> No = new HashSet<long>();
        }
    }
}
