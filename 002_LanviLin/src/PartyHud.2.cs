using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    /// <summary>
    /// The party roster on the HUD, sorted nearest first. A member's bars, name and distance
    /// come from their own character where they are near enough to be loaded, and from the
    /// last position their game shared over the server list where they are not. A row's own
    /// controls show only while a menu frees the cursor.
    /// </summary>
    internal sealed class PartyHud
    {
        public const string ElementId = "PartyHud";

        private const float RowWidth = 230f;
        private const float RowHeight = 46f;
        private const float Gap = 4f;
        private const float AvatarSize = 36f;
        private const int SortingOrder = 30;
        private readonly Party _party;
        private GameObject _leave;
        private readonly ConfigEntry<bool> _show;
        private readonly ConfigEntry<bool> _avatar;
        private readonly ConfigEntry<bool> _face;
        private readonly ConfigEntry<bool> _name;
        private readonly ConfigEntry<bool> _health;
        private readonly ConfigEntry<bool> _stamina;
        private readonly ConfigEntry<bool> _distance;
        private readonly ConfigEntry<bool> _level;
        private readonly ConfigEntry<bool> _direction;
        private readonly ConfigEntry<bool> _pvp;
        private readonly ConfigEntry<float> _x;
        private readonly ConfigEntry<float> _y;
        private readonly ConfigEntry<float> _scale;
        private readonly ConfigEntry<int> _maxRows;
        private RectTransform _root;
        private object _element;
        private Sprite _circle, _arrow;
        private readonly List<Row> _rows = new List<Row>();

        public PartyHud(ConfigFile cfg, Party party)
        {
            _party = party;
            _show = cfg.Bind("Party HUD", "Show Party HUD", true,
                "Show the Party HUD while you have party members.");
            _avatar = cfg.Bind("Party HUD", "Show Avatar", true,
                "Show each member's platform profile picture in a circle, or their initial " +
                "when the platform gives none.");
            PartyFaces.Bind(cfg);
            _face = cfg.Bind("Party HUD", "Face Pictures", true,
                "Show as each member's avatar a picture of their face without a helmet, taken " +
                "in game when they are near you, in place of their platform picture.");
            _name = cfg.Bind("Party HUD", "Show Name", true, "Show each member's name.");
            _health = cfg.Bind("Party HUD", "Show Health", true, "Show each member's health bar.");
            _stamina = cfg.Bind("Party HUD", "Show Stamina", true,
                "Show each member's stamina bar; exact for members running this mod, measured " +
                "against the most seen otherwise.");
            _distance = cfg.Bind("Party HUD", "Show Distance", true,
                "Show how far away each member is.");
            _level = cfg.Bind("Party HUD", "Show Level", false,
                "Show each member's level, for members running this mod together with a level " +
                "mod such as Skills Reworked.");
            _direction = cfg.Bind("Party HUD", "Show Direction", false,
                "Show an arrow pointing toward each member, relative to where you look.");
            _pvp = cfg.Bind("Party HUD", "Show PvP Status", false,
                "Mark members who have PvP on.");
            var hidden = new ConfigurationManagerAttributes { Browsable = false };
            _x = cfg.Bind("Party HUD", "Position X", 0.01f, new ConfigDescription(
                "Left edge of the Party HUD, as a share of the screen width, where SeneaL API is not installed.",
                new AcceptableValueRange<float>(0f, 1f), hidden));
            _y = cfg.Bind("Party HUD", "Position Y", 0.62f, new ConfigDescription(
                "Top edge of the Party HUD, as a share of the screen height from the bottom, where SeneaL API is not installed.",
                new AcceptableValueRange<float>(0f, 1f), hidden));
            _scale = cfg.Bind("Party HUD", "Scale", 1f, new ConfigDescription(
                "Size of the Party HUD where SeneaL API is not installed.",
                new AcceptableValueRange<float>(0.5f, 2.5f), hidden));
            _maxRows = cfg.Bind("Party HUD", "Max Rows", 8, new ConfigDescription(
                "Most members shown at once, nearest first.",
                new AcceptableValueRange<int>(1, 10)));
        }

        /// <summary>Show or hide the list and fill it from the party, nearest member first.</summary>
        public void Tick()
        {
            var me = Player.m_localPlayer;
            if (_root == null && Hud.instance != null)
            {
                Build();
            }
            var editing = SeneaLHud.Editing(ElementMode.Hud);
            var visible = _show.Value && _party.Enabled && me != null && Hud.instance != null &&
                          !Hud.IsUserHidden() && (_party.Members.Count > 0 || editing);
            if (!visible)
            {
                if (_root != null)
                {
                    _root.gameObject.SetActive(false);
                }
                return;
            }
            if (_root == null)
            {
                Build();
            }
            _root.gameObject.SetActive(true);
            var free = CursorFree && _party.Members.Count > 0;
            if (_leave.activeSelf != free)
            {
                _leave.SetActive(free);
            }
            if (_element == null)
            {
                _root.anchorMin = _root.anchorMax = new Vector2(_x.Value, _y.Value);
                _root.anchoredPosition = Vector2.zero;
                _root.localScale = Vector3.one * _scale.Value;
            }
            var byPeer = Player.GetAllPlayers().ToDictionary(Party.PeerOf, p => p);
            var onServer = ZNet.instance.GetPlayerList().ToDictionary(info => info.m_characterID.UserID, info => info);
            var rows = _party.Members.Values
                .Select(member =>
                {
                    byPeer.TryGetValue(member.Peer, out var player);
                    return (member, player, pos: Position(member, byPeer, onServer));
                })
                .OrderBy(entry => entry.pos == null ? float.MaxValue : Vector3.Distance(entry.pos.Value, me.transform.position))
                .Take(_maxRows.Value).ToList();
            if (rows.Count == 0 && editing)
            {
                // While the layout is edited with no party, the local player stands in as a sample row.
                rows.Add((new PartyMember { Peer = Party.PeerOf(me), Name = me.GetPlayerName() }, me, me.transform.position));
            }
            while (_rows.Count < rows.Count)
            {
                _rows.Add(new Row(_root, _rows.Count, _circle, _arrow, _party));
            }
            for (var i = 0; i < _rows.Count; i++)
            {
                if (i < rows.Count)
                {
                    _rows[i].Show(this, rows[i].member, rows[i].player, rows[i].pos, me);
                }
                else
                {
                    _rows[i].Hide();
                }
            }
        }

        private static bool CursorFree => InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();

        /// <summary>Where a member is: their character when near enough to be loaded,
        /// otherwise the position their game last shared over the server list.</summary>
        private static Vector3? Position(PartyMember member, Dictionary<long, Player> byPeer,
            Dictionary<long, ZNet.PlayerInfo> onServer)
        {
            if (byPeer.TryGetValue(member.Peer, out var player) && player != null)
            {
                return player.transform.position;
            }
            return onServer.TryGetValue(member.Peer, out var info) && info.m_publicPosition
                ? info.m_position : (Vector3?)null;
        }

        private void Build()
        {
            var go = new GameObject("LanviLin_PartyHud",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            go.GetComponent<CanvasScaler>().referencePixelsPerUnit = SkinScale.Ppu;
            ResolutionScale.Track(go.GetComponent<CanvasScaler>());
            var root = new GameObject("rows", typeof(RectTransform));
            _root = root.GetComponent<RectTransform>();
            _root.SetParent(go.transform, false);
            _root.anchorMin = _root.anchorMax = new Vector2(_x.Value, _y.Value);
            _root.pivot = new Vector2(0f, 1f);
            _root.sizeDelta = new Vector2(RowWidth, _maxRows.Value * (RowHeight + Gap) - Gap);
            _root.anchoredPosition = Vector2.zero;
            _leave = Row.Button(_root, "leave", new Vector2(0f, 22f),
                Lang.T("PartyHud.LeaveParty", "Leave party"), () => _party.Leave(),
                Lang.T("PartyHud.LeavePartyTip",
                    "Leave the party; its members stop seeing you on their Party HUD and map."));
            _element = SeneaLHud.Register(ElementId, Lang.T("PartyHud.ElementName", "Party HUD"), _root, ElementMode.Hud);
            _circle = MakeCircle(64);
            _arrow = MakeArrow(32);
        }

        /// <summary>A white disc; the tint is the avatar's border.</summary>
        private static Sprite MakeCircle(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var radius = size / 2f;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(radius, radius));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius - distance)));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>A white up-pointing triangle; the row rotates it.</summary>
        private static Sprite MakeArrow(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            {
                // Narrow towards the top.
                var width = (size - y) / 2f * 0.9f;
                for (var x = 0; x < size; x++)
                {
                    var inside = Mathf.Abs(x + 0.5f - size / 2f) <= width && y < size - 2;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, inside ? 1f : 0f));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        private sealed class Row
        {
            private readonly GameObject _object;
            private readonly Image _avatarImage;
            private readonly RawImage _avatarPicture;
            private readonly TextMeshProUGUI _initial, _name, _right;
            private readonly Bar _health, _stamina;
            private readonly Image _arrow;
            private readonly TextMeshProUGUI _pvp;
            private readonly GameObject _actions;
            private long _peer;

            public Row(RectTransform parent, int index, Sprite circle, Sprite arrow, Party party)
            {
                _object = new GameObject("row" + index, typeof(RectTransform));
                var row = (RectTransform)_object.transform;
                row.SetParent(parent, false);
                row.anchorMin = row.anchorMax = new Vector2(0f, 1f);
                row.pivot = new Vector2(0f, 1f);
                row.sizeDelta = new Vector2(RowWidth, RowHeight);
                row.anchoredPosition = new Vector2(0f, -index * (RowHeight + Gap));
                SeneaLTheme.Back(row, "Glass78", 46);
                var border = Child(row, "avatar", new Vector2(6f, -5f), new Vector2(AvatarSize, AvatarSize));
                var borderImage = border.gameObject.AddComponent<Image>();
                borderImage.sprite = SeneaLTheme.Circle("Circ", 36) ?? circle;
                borderImage.color = SeneaLTheme.Color("Brass", new Color(0.78f, 0.62f, 0.35f));
                // Clipped to a circle, so a rectangular picture's corners are never shown.
                var mask = Child(border, "mask", new Vector2(2f, -2f), new Vector2(32f, 32f));
                _avatarImage = mask.gameObject.AddComponent<Image>();
                _avatarImage.sprite = circle;
                _avatarImage.color = SeneaLTheme.Color("Ink", new Color(0.1f, 0.08f, 0.06f));
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                var picture = Child(mask, "picture", Vector2.zero, mask.sizeDelta);
                _avatarPicture = picture.gameObject.AddComponent<RawImage>();
                _initial = Text(mask, "initial", Vector2.zero, mask.sizeDelta, 18f,
                    TextAlignmentOptions.Center, "SemiBold");
                _name = Text(row, "name", new Vector2(48f, -4f), new Vector2(120f, 18f), 15f,
                    TextAlignmentOptions.Left, "SemiBold");
                _right = Text(row, "right", new Vector2(150f, -4f), new Vector2(54f, 18f), 13f,
                    TextAlignmentOptions.Right);
                _pvp = Text(row, "pvp", new Vector2(150f, -4f), new Vector2(54f, 18f), 12f,
                    TextAlignmentOptions.Left, "Bold");
                _pvp.text = Lang.T("PartyHud.Pvp", "PvP");
                _pvp.color = SeneaLTheme.Color("Blood", new Color(0.8f, 0.2f, 0.15f));
                _health = new Bar(row, "health", new Vector2(48f, -24f), new Vector2(160f, 7f),
                    SeneaLTheme.Color("Blood", new Color(0.8f, 0.2f, 0.15f)));
                _stamina = new Bar(row, "stamina", new Vector2(48f, -34f), new Vector2(160f, 5f),
                    SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.3f)));
                var pointer = Child(row, "arrow", new Vector2(208f, -12f), new Vector2(16f, 16f));
                pointer.pivot = new Vector2(0.5f, 0.5f);
                // Rotating about its centre, kept in the row's corner.
                pointer.anchoredPosition += new Vector2(8f, -8f);
                _arrow = pointer.gameObject.AddComponent<Image>();
                _arrow.sprite = arrow;
                _arrow.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
                _actions = Child(row, "actions", new Vector2(234f, 0f), new Vector2(150f, RowHeight)).gameObject;
                Button((RectTransform)_actions.transform, "remove", new Vector2(0f, -4f),
                    Lang.T("PartyHud.Remove", "Remove"), () => party.Remove(_peer),
                    Lang.T("PartyHud.RemoveTip", "Take this player off your own party list."));
                Button((RectTransform)_actions.transform, "kick", new Vector2(0f, -24f),
                    Lang.T("PartyHud.VoteToKick", "Vote to kick"), () => party.VoteToKick(_peer),
                    Lang.T("PartyHud.VoteToKickTip",
                        "Ask the party to vote this player out; it passes when at least half the party votes yes."));
            }

            public static GameObject Button(RectTransform parent, string name, Vector2 at,
                string label, Action click, string tip)
            {
                var rt = Child(parent, name, at, new Vector2(110f, 18f));
                SeneaLTheme.Back(rt, "Glass78", 18).raycastTarget = true;
                var text = Text(rt, "t", Vector2.zero, rt.sizeDelta, 12f, TextAlignmentOptions.Center, "SemiBold");
                text.text = label;
                var normal = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
                text.color = normal;
                var input = rt.gameObject.AddComponent<UIInputHandler>();
                input.m_onLeftClick = _ => click();
                input.m_onPointerEnter = _ => text.color = SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.3f));
                input.m_onPointerExit = _ => text.color = normal;
                ElementLook.Tip(rt, label, tip);
                return rt.gameObject;
            }

            public void Show(PartyHud hud, PartyMember member, Player player, Vector3? pos, Player me)
            {
                _object.SetActive(true);
                _peer = member.Peer;
                var mine = member.Peer == Party.PeerOf(me);
                var controls = PartyHud.CursorFree && !mine;
                if (_actions.activeSelf != controls)
                {
                    _actions.SetActive(controls);
                }
                var here = player != null;
                var faded = here ? 1f : 0.55f;
                Texture picture = null;
                if (hud._avatar.Value && hud._face.Value)
                {
                    var userId = member.User.m_id.ToString();
                    picture = PartyFaces.Of(string.IsNullOrEmpty(userId) || mine ? "self." + member.Name : userId, player);
                }
                if (hud._avatar.Value && picture == null)
                {
                    picture = PartyAvatars.Of(member.User);
                }
                _avatarImage.transform.parent.gameObject.SetActive(hud._avatar.Value);
                _avatarPicture.texture = picture;
                _avatarPicture.enabled = picture != null;
                _initial.text = picture == null && member.Name.Length > 0 ? member.Name.Substring(0, 1).ToUpperInvariant() : "";
                _name.gameObject.SetActive(hud._name.Value);
                var level = hud._level.Value && member.Level >= 0
                    ? Lang.F("PartyHud.Level", "  Lv {0}", member.Level) : "";
                var away = !mine && ChatExtras.StatusOf(member.Peer) == Presence.Away
                    ? Lang.T("PartyHud.Away", "  away") : "";
                _name.text = member.Name + level + away;
                _name.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f)) * new Color(1f, 1f, 1f, faded);
                var distance = pos == null ? (float?)null : Vector3.Distance(pos.Value, me.transform.position);
                _right.gameObject.SetActive(hud._distance.Value);
                _right.text = distance == null ? Lang.T("PartyHud.Far", "far") : Lang.F("PartyHud.Distance", "{0} m", Mathf.RoundToInt(distance.Value));
                _right.color = SeneaLTheme.Color("Linen", new Color(0.8f, 0.76f, 0.66f)) * new Color(1f, 1f, 1f, faded);
                _pvp.gameObject.SetActive(hud._pvp.Value && here && player.IsPVPEnabled());
                _pvp.rectTransform.anchoredPosition = new Vector2(48f + Mathf.Min(_name.preferredWidth, 100f) + 6f, -5f);
                _health.Show(hud._health.Value, here ? player.GetHealth() / Mathf.Max(1f, player.GetMaxHealth()) : 0f, faded);
                var stamina = here ? Stamina(member, player) : 0f;
                _stamina.Show(hud._stamina.Value, stamina, faded);
                var arrow = hud._direction.Value && pos != null && GameCamera.instance != null;
                _arrow.gameObject.SetActive(arrow);
                if (arrow)
                {
                    var to = pos.Value - me.transform.position;
                    var forward = GameCamera.instance.transform.forward;
                    var angle = Vector3.SignedAngle(new Vector3(forward.x, 0f, forward.z), new Vector3(to.x, 0f, to.z), Vector3.up);
                    _arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -angle);
                }
            }

            /// <summary>The member's stamina as a share: against their real maximum where they
            /// run this mod, otherwise against the most that has been seen.</summary>
            private static float Stamina(PartyMember member, Player player)
            {
                var view = player.m_nview == null ? null : player.m_nview.GetZDO();
                var seen = view == null ? 0f : view.GetFloat(ZDOVars.s_stamina, member.SeenStamina);
                member.SeenStamina = Mathf.Max(member.SeenStamina, seen);
                var maximum = member.HasMod && member.MaxStamina > 0f ? member.MaxStamina : member.SeenStamina;
                return seen / Mathf.Max(1f, maximum);
            }

            public void Hide()
            {
                _object.SetActive(false);
            }

            private static RectTransform Child(RectTransform parent, string name, Vector2 at, Vector2 size)
            {
                var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
                rt.SetParent(parent, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = at;
                rt.sizeDelta = size;
                return rt;
            }

            private static TextMeshProUGUI Text(RectTransform parent, string name, Vector2 at, Vector2 size,
                float fontSize, TextAlignmentOptions align, string font = "Regular")
            {
                // Inactive while the component is added and its font set.
                var go = Child(parent, name, at, size).gameObject;
                go.SetActive(false);
                var text = go.AddComponent<TextMeshProUGUI>();
                var asset = SeneaLTheme.Font(font);
                if (asset != null)
                {
                    text.font = asset;
                }
                go.SetActive(true);
                text.fontSize = fontSize;
                text.alignment = align;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                var rt = text.rectTransform;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, Mathf.Max(rt.sizeDelta.y, Mathf.Ceil(fontSize * 1.45f)));
                text.raycastTarget = false;
                return text;
            }

            /// <summary>A fill drawn over a themed track.</summary>
            private sealed class Bar
            {
                private readonly RectTransform _track, _fill;
                private readonly Image _fillImage;
                private readonly Color _color;
                private readonly float _width;

                public Bar(RectTransform parent, string name, Vector2 at, Vector2 size, Color color)
                {
                    _color = color;
                    _width = size.x;
                    _track = Child(parent, name, at, size);
                    var track = _track.gameObject.AddComponent<Image>();
                    var frame = SeneaLTheme.Panel("Track", (int)size.y).Item1;
                    track.sprite = frame;
                    track.type = frame == null ? Image.Type.Simple : Image.Type.Sliced;
                    track.color = frame == null ? new Color(0f, 0f, 0f, 0.5f) : Color.white;
                    _fill = Child(_track, "fill", Vector2.zero, size);
                    _fillImage = _fill.gameObject.AddComponent<Image>();
                }

                public void Show(bool on, float share, float dim)
                {
                    _track.gameObject.SetActive(on);
                    _fill.sizeDelta = new Vector2(_width * Mathf.Clamp01(share), _fill.sizeDelta.y);
                    _fillImage.color = _color * new Color(1f, 1f, 1f, dim);
                }
            }
        }
    }
}
