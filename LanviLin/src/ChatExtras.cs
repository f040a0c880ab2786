/*
 * Keeps the chat-comfort settings and, through repeated calls to Tick, tracks the local player's
 * activity, broadcasts a presence number to every other player on the server, and announces
 * friends coming and going. Tick also registers the chat window with the HUD editor once per Chat
 * instance, opens chat with a command on the chosen key, and adds the /friends console command
 * once. The nested Harmony patches hold no state of their own. They read the last constructed
 * instance through the static _current and do nothing until one exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using SeneaL.UI;
using SeneaL.UI.Input;

namespace LanviLin
{
    // Chat comfort knobs: friend and mention colouring, the default message type and the shout marks are
    // Harmony patches on Chat/Terminal. Mention and friend-arrival notices show at the top left of the screen.
    // Presence is broadcast to other players that run the mod, through a routed RPC carrying one number.
    internal sealed class ChatExtras
    {
        /// <summary>
        /// Also the key checked with ServerRules.Allows and the id the chat window is registered
        /// under in the HUD editor.
        /// </summary>
        private const string Section = "Chat";
        /// <summary>
        /// Both the handler and every broadcast use this name, so a peer only hears players who
        /// registered the same string.
        /// </summary>
        private const string Rpc = "cybedex.lanvilin.presence";
        private const float BroadcastSeconds = 30f;

        /// <summary>
        /// The most recently constructed instance, read by the static lookups and the patches;
        /// while null they return their defaults or leave the game's behaviour alone.
        /// </summary>
        private static ChatExtras _current;
        private readonly ConfigEntry<bool> _mentions;
        private readonly ConfigEntry<Color> _mentionColor;
        private readonly ConfigEntry<bool> _mentionNotice;
        private readonly ConfigEntry<string> _friends;
        private readonly ConfigEntry<Color> _friendColor;
        private readonly ConfigEntry<bool> _friendNotices;
        private readonly ConfigEntry<Presence> _presence;
        private readonly ConfigEntry<float> _awayMinutes;
        private readonly ConfigEntry<ChatDefault> _default;
        private readonly ConfigEntry<bool> _shoutPins;
        private readonly ConfigEntry<KeyboardShortcut> _commandKey;
        private readonly ConfigEntry<bool> _element;

        /// <summary>
        /// Keyed by the routed-RPC sender id, and holding the last status each peer announced; it
        /// is emptied whenever a new routed-RPC instance appears.
        /// </summary>
        private readonly Dictionary<long, Presence> _seen = new Dictionary<long, Presence>();
        /// <summary>
        /// The routed-RPC instance the handler was registered on; a different instance means a new
        /// session, so the handler is registered again.
        /// </summary>
        private ZRoutedRpc _registered;
        private float _nextBroadcast;
        /// <summary>
        /// Not a valid Presence, so the first comparison with Own always differs and the first tick
        /// with a player announces at once.
        /// </summary>
        private Presence _sent = (Presence)(-1);
        /// <summary>
        /// Time of the last detected look or pointer movement, starting at construction so the away
        /// timer counts from then.
        /// </summary>
        private float _lastInput;
        private Vector2 _lastPointer;
        private Vector3 _lastLook;
        /// <summary>
        /// Player names from the previous tick; null while out of a game, so the first roster after
        /// joining only sets the baseline and raises no notices.
        /// </summary>
        private HashSet<string> _present;
        private bool _commandsAdded;
        /// <summary>
        /// The Chat instance already handed to the HUD editor; a new Chat triggers registration
        /// again.
        /// </summary>
        private Chat _elementFor;

        public ChatExtras(ConfigFile cfg)
        {
            _current = this;
            _mentions = cfg.Bind(Section, "Highlight Mentions", true,
                "Highlight chat lines from other players that contain your character's name.");
            _mentionColor = cfg.Bind(Section, "Mention Color", new Color(0.95f, 0.76f, 0.31f, 0.25f),
                "Color of the highlight behind a line that mentions you.");
            _mentionNotice = cfg.Bind(Section, "Mention Notice", true,
                "Also show a notice at the top left of the screen when someone mentions you.");
            _friends = cfg.Bind(Section, "Friends", "",
                "Character names of your friends, separated by semicolons: their names stand out in the chat and their arrivals are announced.");
            _friendColor = cfg.Bind(Section, "Friend Color", new Color(0.55f, 0.85f, 0.75f, 1f),
                "Color of your friends' names in the chat window.");
            _friendNotices = cfg.Bind(Section, "Friend Notices", true,
                "Show a notice at the top left of the screen when a friend joins or leaves the server.");
            _presence = cfg.Bind(Section, "Status", Presence.Online,
                "How players with this mod see you: Online, Away (always), or Invisible (left out of their friend lists). Online turns to Away on its own after Away After Minutes without input.");
            _awayMinutes = cfg.Bind(Section, "Away After Minutes", 5f,
                new ConfigDescription("Minutes without any input after which you show as away to players with this mod; 0 never.",
                new AcceptableValueRange<float>(0f, 60f)));
            _default = cfg.Bind(Section, "Default Message Type", ChatDefault.Say,
                "What a chat line without a command is sent as: said to players near you, or shouted to everyone.");
            _shoutPins = cfg.Bind(Section, "Shout Marks On Map", true,
                "Show where players shouted from on the map, as the game does.");
            _commandKey = cfg.Bind("Hotkeys", "Chat Command Key",
                new KeyboardShortcut(KeyCode.Slash),
                "Opens the chat window with a command started (/), as Enter opens it for a message. Empty = no key.");
            _element = cfg.Bind(Section, "Chat In HUD Editor", true,
                "Make the chat window an element of SeneaL UI's HUD editor, so it can be moved, sized, faded and hidden there like SeneaL UI's own elements.");
            _lastInput = Time.time;
        }

        // What a player with this mod shows as for one peer, Online unless told otherwise.
        public static Presence StatusOf(long peer)
        {
            // Peers that never announced, or any peer when no instance exists, read as Online.
            return _current != null && _current._seen.TryGetValue(peer, out Presence status) ? status : Presence.Online;
        }

        // Whether a peer runs this mod and has announced where they stand.
        public static bool Seen(long peer)
        {
            return _current != null && _current._seen.ContainsKey(peer);
        }

        /// <summary>
        /// Built anew on each read, so edits to the Friends setting apply at once; matching ignores
        /// case.
        /// </summary>
        private HashSet<string> FriendNames => new HashSet<string>(
            SettingsPage.Split(_friends.Value), System.StringComparer.OrdinalIgnoreCase);

        // The status actually shown: the set one, or Online gone Away after a quiet spell.
        private Presence Own
        {
            get
            {
                if (_presence.Value != Presence.Online)
                {
                    return _presence.Value;
                }
                // Worked example: with 5 minutes the limit is 300 s, so if the last input was at
                // t=100 the status reads Away from t=400 onward; 0 turns the timer off.
                return _awayMinutes.Value > 0f && Time.time - _lastInput > _awayMinutes.Value * 60f
                    ? Presence.Away
                    : Presence.Online;
            }
        }

        public void Tick()
        {
            Player player = Player.m_localPlayer;
            // Position plus look direction changes when the player moves or turns; with no player
            // it stays at zero.
            Vector3 look = player == null ? Vector3.zero : player.transform.position + player.GetLookDir();
            Vector2 pointer = ZInput.pointerPosition;
            // Only look or pointer movement counts as input; a squared distance of 0.0001 is a
            // 0.01-unit change. Keys pressed without moving either do not reset the timer.
            if ((look - _lastLook).sqrMagnitude > 0.0001f || pointer != _lastPointer)
            {
                _lastInput = Time.time;
                _lastLook = look;
                _lastPointer = pointer;
            }

            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed != null && routed != _registered)
            {
                _registered = routed;
                _seen.Clear();
                _sent = (Presence)(-1); // a new session announces at once
                // Each announcement overwrites the sender's previous entry.
                routed.Register<int>(Rpc, (sender, presence) => _seen[sender] = (Presence)presence);
            }

            // Announced on join and again whenever it changes, then at a slow pace so a peer that missed it catches up.
            if (routed != null && Player.m_localPlayer != null && (Own != _sent || Time.time >= _nextBroadcast))
            {
                // Own is read again here, and _sent keeps what was actually announced, so the next
                // tick only resends on a change or when the 30-second interval has passed.
                _sent = Own;
                _nextBroadcast = Time.time + BroadcastSeconds;
                // Used to skip the local player; 0 when ZNet is missing.
                long own = ZNet.instance == null ? 0L : ZNet.instance.LocalPlayerCharacterID.UserID;
                // Without ZNet the loop runs over an empty list and nothing is sent.
                foreach (ZNet.PlayerInfo info in ZNet.instance == null ? new List<ZNet.PlayerInfo>() : ZNet.instance.GetPlayerList())
                {
                    ZDOID who = info.m_characterID;
                    // Entries whose id is 0 have no character yet and are skipped; every other
                    // peer gets its own routed call.
                    if (who.UserID != own && who.UserID != 0L)
                    {
                        routed.InvokeRoutedRPC(who.UserID, Rpc, (int)_sent);
                    }
                }
            }

            Chat chat = Chat.instance;
            // Runs only when the setting is on, once per Chat instance, and only after the chat
            // window and HUD exist.
            if (_element.Value && chat != null && chat != _elementFor && chat.m_chatWindow != null && Hud.instance != null)
            {
                _elementFor = chat;
                ChatElement element = ChatElement.Create(chat);
                // _elementFor is already set, so a null result is not retried for this Chat.
                if (element != null)
                {
                    SeneaLHud.Register(Section, Lang.T("ChatExtras.ElementName", Section), element.Frame, ElementMode.Hud);
                    SeneaLHud.LookRoot(Section, chat.m_chatWindow);
                }
            }
            Notices();
            Command();
            if (!_commandsAdded)
            {
                _commandsAdded = true;
                // Created only once thanks to _commandsAdded; the command ignores its arguments
                // and calls ListFriends.
                new Terminal.ConsoleCommand("friends", "List your friends who are online, with their status.",
                    _ => ListFriends());
            }
        }

        // Friend arrivals and departures, against the roster as it was on the last tick.
        private void Notices()
        {
            ZNet net = ZNet.instance;
            if (net == null || Player.m_localPlayer == null)
            {
                _present = null;
                return;
            }
            // Names compare without regard to case, matching FriendNames.
            HashSet<string> names = new HashSet<string>(net.GetPlayerList().Select(info => info.m_name), System.StringComparer.OrdinalIgnoreCase);
            if (_present != null && _friendNotices.Value)
            {
                HashSet<string> friends = FriendNames;
                // Example: last tick {Ana, Bo}, now {Bo, Cy}, friends {Ana, Cy}: this loop reports
                // Cy is here and the next one reports Ana left.
                foreach (string name in names.Where(name => !_present.Contains(name) && friends.Contains(name)))
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Lang.F("ChatExtras.YourFriendIsHere", "Your friend {0} is here", name));
                }
                foreach (string name in _present.Where(name => !names.Contains(name) && friends.Contains(name)))
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Lang.F("ChatExtras.YourFriendLeft", "Your friend {0} left", name));
                }
            }
            _present = names;
        }

        // A remappable key that opens the chat window with a "/" start, as Chat.Update's own Enter does.
        private void Command()
        {
            Chat chat = Chat.instance;
            // Bails out when chat already has focus, another text field or menu is open, or the
            // key was not pressed this frame.
            if (chat == null || chat.m_input == null || chat.m_wasFocused || Player.m_localPlayer == null
                || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()
                || Menu.IsVisible() || InventoryGui.IsVisible() || InventoryFeatures.Typing()
                || !KeyInput.Down(_commandKey.Value))
            {
                return;
            }
            // Clearing the hide timer and activating window and input shows chat; placing the
            // caret after the slash lets typing continue the command.
            chat.m_hideTimer = 0f;
            chat.m_chatWindow.gameObject.SetActive(true);
            chat.m_input.gameObject.SetActive(true);
            chat.m_input.text = "/";
            chat.m_input.ActivateInputField();
            chat.m_input.caretPosition = 1;
        }

        // /friends, the friends who are here, by game name, with their status when it is known.
        private void ListFriends()
        {
            ZNet net = ZNet.instance;
            if (net == null || Chat.instance == null)
            {
                return;
            }
            HashSet<string> friends = FriendNames;
            // Friends who announced Invisible are left out; friends who never announced are listed
            // without a status. Example: Ana announced Away, so she shows as "Ana (away)".
            List<string> names = net.GetPlayerList()
                .Where(info => friends.Contains(info.m_name))
                .Where(info => !_seen.TryGetValue(info.m_characterID.UserID, out Presence status) || status != Presence.Invisible)
                .Select(info => _seen.TryGetValue(info.m_characterID.UserID, out Presence status) ? info.m_name + " (" + status.ToString().ToLowerInvariant() + ")" : info.m_name)
                .ToList();
            Chat.instance.AddString(names.Count == 0 ? Lang.T("ChatExtras.NoFriends", "No friends online") : Lang.F("ChatExtras.FriendsOnline", "Friends online: {0}", string.Join(", ", names)));
        }

        // A line in the chat window that names its sender, as a player message does.
        private static readonly Regex Line = new Regex(
            "^(?<head>.*?<color=[^>]*>)(?<name>[^<]*)(?<tail></color>: )(?<rest>.*)$",
            RegexOptions.Singleline);

        // Colours a friend's name and, when a line mentions you, marks the line with a highlight and a
        // notice at the top left. Only lines read as a player's are touched; join and leave lines pass.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new System.Type[] { typeof(string) })]
        internal static class LinePatch
        {
            private static void Prefix(Terminal __instance, ref string text)
            {
                ChatExtras feature = _current;
                // Leaves text alone in other terminals, when the server rules disallow this
                // section, or for null text.
                if (feature == null || !ServerRules.Allows(Section) || !(__instance is Chat) || text == null)
                {
                    return;
                }
                Match match = Line.Match(text);
                if (!match.Success)
                {
                    return;
                }
                // The trimmed name is used for matching, while the untrimmed group is kept in the
                // rewritten line.
                string sender = match.Groups["name"].Value.Trim();
                string own = Player.m_localPlayer == null ? "" : Player.m_localPlayer.GetPlayerName();
                // The friend colour opens its own tag around the name inside the game's tag, and
                // the rest of the line is kept unchanged.
                if (feature.FriendNames.Contains(sender))
                {
                    text = match.Groups["head"].Value
                        + "<color=#" + ColorUtility.ToHtmlStringRGBA(feature._friendColor.Value) + ">" + match.Groups["name"].Value + "</color>"
                        + match.Groups["tail"].Value + match.Groups["rest"].Value;
                }
                // Looks for your name as a whole word, ignoring case, only in the message body,
                // and never in your own lines. With the name Bo, "hi bo!" matches but "bobby" does
                // not.
                if (feature._mentions.Value && own.Length > 0 && !sender.Equals(own, System.StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(match.Groups["rest"].Value, "\\b" + Regex.Escape(own) + "\\b", RegexOptions.IgnoreCase))
                {
                    // Wraps the whole line, including any friend colouring already applied, in a
                    // TextMeshPro mark highlight.
                    text = "<mark=#" + ColorUtility.ToHtmlStringRGBA(feature._mentionColor.Value) + ">" + text + "</mark>";
                    if (feature._mentionNotice.Value)
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Lang.F("ChatExtras.MentionedYou", "{0} mentioned you", sender));
                    }
                }
            }
        }

        // The default message type, by inserting the shout command at the start of an unadorned line.
        [HarmonyPatch(typeof(Chat), "InputText")]
        internal static class InputPatch
        {
            private static void Prefix(Chat __instance)
            {
                ChatExtras feature = _current;
                // A missing input field reads as empty, so nothing is changed.
                string text = __instance.m_input == null ? "" : __instance.m_input.text;
                // Lines starting with '/' are already commands and empty lines are skipped, so
                // "hello" becomes "/s hello" before the game reads the input.
                if (feature != null && ServerRules.Allows(Section) && feature._default.Value == ChatDefault.Shout
                    && text.Length > 0 && text[0] != '/')
                {
                    __instance.m_input.text = "/s " + text;
                }
            }
        }

        // The shout pins on the map can be kept away.
        [HarmonyPatch(typeof(Chat), "GetShoutWorldTexts")]
        internal static class ShoutPinsPatch
        {
            /// <summary>
            /// Works on the list the game filled, after the original method has run.
            /// </summary>
            private static void Postfix(List<Chat.WorldTextInstance> texts)
            {
                if (_current != null && !_current._shoutPins.Value && ServerRules.Allows(Section))
                {
                    // Only shout entries are removed; other world texts stay.
                    texts.RemoveAll(text => text.m_type == Talker.Type.Shout);
                }
            }
        }
    }

    // How players with this mod see you; sent to them as its number.
    internal enum Presence
    {
        /// <summary>
        /// Peers receive these as ints (0, 1, 2) and cast them back, so the order must match on
        /// both ends.
        /// </summary>
        Online,
        Away,
        Invisible,
    }

    // What a chat line without a command is sent as.
    internal enum ChatDefault
    {
        /// <summary>
        /// Say, the first value, leaves input untouched; only Shout rewrites it.
        /// </summary>
        Say,
        Shout,
    }
}
