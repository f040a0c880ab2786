/*
 * Draws the party as a screen-space list of rows, nearest member first, on its own overlay canvas.
 * Tick is called repeatedly. It builds the canvas once the game HUD exists and shows or hides the
 * list. About every quarter second, Collect rebuilds _shown from the party, the loaded characters
 * and the server player list, then sorts and trims it. On every tick, loaded members' positions in
 * _shown are refreshed and each entry is handed to a pooled Row by slot. Rows are created as
 * needed, never destroyed, and hidden when unused.
 */
namespace LanviLin;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The party roster on the HUD, sorted nearest first. A member's bars, name and distance come from
/// their own character where they are near enough to be loaded, and from the last position their
/// game shared over the server list where they are not. A row's own controls show only while a menu
/// frees the cursor.
/// </summary>
internal sealed class PartyHud
{
    /// <summary>
    /// Key under which Build registers the list with SeneaLHud.
    /// </summary>
    public const string ElementId = "PartyHud";

    /// <summary>
    /// Row geometry in canvas units; row i's top sits i * (RowHeight + Gap) below the list's top,
    /// so row 2 starts 100 units down.
    /// </summary>
    private const float RowWidth = 230f;
    private const float RowHeight = 46f;
    private const float Gap = 4f;

    /// <summary>Seconds between rebuilds of the list of shown members.</summary>
    private const float TickSeconds = 0.25f;
    /// <summary>
    /// Size of the brass ring; the mask inside it is inset 2 units on each side, leaving 32.
    /// </summary>
    private const float AvatarSize = 36f;
    /// <summary>
    /// Canvas sorting order; overlay canvases with a lower order draw beneath this one.
    /// </summary>
    private const int SortingOrder = 30;

    private readonly Party _party;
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
    /// <summary>
    /// Caps both the trimmed list and the list's height, though the height is computed from it only
    /// once, in Build.
    /// </summary>
    private readonly ConfigEntry<int> _maxRows;

    /// <summary>
    /// Null until Build has run; Tick uses that to know whether the canvas exists yet.
    /// </summary>
    private RectTransform? _root;
    private GameObject _leave = null!;
    /// <summary>
    /// Whatever SeneaLHud.Register returned; while it is null, Tick places the list from Position
    /// X, Position Y and Scale itself.
    /// </summary>
    private object _element = null!;
    private Sprite _circle = null!;
    private Sprite _arrow = null!;
    /// <summary>
    /// Time after which Collect runs again, on the unscaled clock.
    /// </summary>
    private float _nextBuild;
    /// <summary>
    /// Time of the last Collect; a clock reading below it forces an immediate rebuild instead of
    /// waiting out _nextBuild.
    /// </summary>
    private float _lastBuild;

    /// <summary>
    /// Pooled rows indexed by screen slot; only ever grows.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Members to show this rebuild, in screen order; Tick refreshes their positions between
    /// rebuilds.
    /// </summary>
    private readonly List<Shown> _shown = new();

    /// <summary>
    /// Only binds settings; no UI exists until the first Tick finds the game HUD.
    /// </summary>
    public PartyHud(ConfigFile cfg, Party party)
    {
        _party = party;
        _show = cfg.Bind("Party HUD", "Show Party HUD", true,
            "Show the Party HUD while you have party members.");
        _avatar = cfg.Bind("Party HUD", "Show Avatar", true,
            "Show each member's platform profile picture in a circle, or their initial when the platform " +
            "gives none.");
        PartyFaces.Bind(cfg);
        _face = cfg.Bind("Party HUD", "Face Pictures", true,
            "Show as each member's avatar a picture of their face without a helmet, taken in game when they are " +
            "near you, in place of their platform picture.");
        _name = cfg.Bind("Party HUD", "Show Name", true, "Show each member's name.");
        _health = cfg.Bind("Party HUD", "Show Health", true, "Show each member's health bar.");
        _stamina = cfg.Bind("Party HUD", "Show Stamina", true,
            "Show each member's stamina bar; exact for members running this mod, measured against the most " +
            "seen otherwise.");
        _distance = cfg.Bind("Party HUD", "Show Distance", true,
            "Show how far away each member is.");
        _level = cfg.Bind("Party HUD", "Show Level", false,
            "Show each member's level, for members running this mod together with a level mod such as " +
            "Skills Reworked.");
        _direction = cfg.Bind("Party HUD", "Show Direction", false,
            "Show an arrow pointing toward each member, relative to where you look.");
        _pvp = cfg.Bind("Party HUD", "Show PvP Status", false,
            "Mark members who have PvP on.");

        // Browsable = false keeps these three out of a configuration manager's list, while they
        // still live in the config file.
        var hidden = new ConfigurationManagerAttributes { Browsable = false };
        _x = cfg.Bind("Party HUD", "Position X", 0.01f,
            new ConfigDescription("Left edge of the Party HUD, as a share of the screen width, where SeneaL API " +
                "is not installed.", new AcceptableValueRange<float>(0f, 1f), hidden));
        _y = cfg.Bind("Party HUD", "Position Y", 0.62f,
            new ConfigDescription("Top edge of the Party HUD, as a share of the screen height from the bottom, " +
                "where SeneaL API is not installed.", new AcceptableValueRange<float>(0f, 1f), hidden));
        _scale = cfg.Bind("Party HUD", "Scale", 1f,
            new ConfigDescription("Size of the Party HUD where SeneaL API is not installed.",
                new AcceptableValueRange<float>(0.5f, 2.5f), hidden));
        // Range 1 to 10; values past it are held to that range by the acceptable-value check.
        _maxRows = cfg.Bind("Party HUD", "Max Rows", 8,
            new ConfigDescription("Most members shown at once, nearest first.",
                new AcceptableValueRange<int>(1, 10)));
    }

    /// <summary>Show or hide the list and fill it from the party, nearest member first.</summary>
    public void Tick()
    {
        // Null while there is no local character; the list is then hidden.
        Player? me = Player.m_localPlayer;
        // Building as soon as the game HUD exists, whether or not the list will show, registers
        // the element with SeneaLHud early.
        if (_root == null && Hud.instance != null)
        {
            Build();
        }

        // While the layout is being edited, the list shows even with an empty party, and Collect
        // adds a sample row.
        bool editing = SeneaLHud.Editing(ElementMode.Hud);
        bool show = _show.Value && _party.Enabled && me != null && Hud.instance != null &&
            !Hud.IsUserHidden() && (_party.Members.Count > 0 || editing);
        if (!show)
        {
            // Hiding only deactivates the canvas root; rows and _shown are kept for the next time
            // it shows.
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

        _root!.gameObject.SetActive(true);
        // The leave button needs both a free cursor and a real party, so the edit-mode sample row
        // never offers it.
        bool cursorFree = CursorFree && _party.Members.Count > 0;
        // Comparing with activeSelf first avoids calling SetActive on every tick when nothing
        // changed.
        if (_leave.activeSelf != cursorFree)
        {
            _leave.SetActive(cursorFree);
        }

        // Reapplied on each tick so setting changes take effect at once; with X 0.01 and Y 0.62,
        // the list's top-left corner sits at 1% of the screen width and 62% of its height from the
        // bottom.
        if (_element == null)
        {
            _root.anchorMax = _root.anchorMin = new Vector2(_x.Value, _y.Value);
            _root.anchoredPosition = Vector2.zero;
            _root.localScale = Vector3.one * _scale.Value;
        }

        // Unscaled time keeps the refresh running while game time is slowed or paused.
        float now = Time.unscaledTime;
        // Built at 10.00, the next Collect is due at 10.25, so ticks at 10.10 and 10.20 reuse the
        // current list.
        if (now >= _nextBuild || now < _lastBuild)
        {
            _lastBuild = now;
            _nextBuild = now + TickSeconds;
            Collect(me!, editing);
        }

        // Loaded members follow their character every tick, so distance text and arrow stay
        // current; members without one keep the position from the last Collect. Distance is not
        // updated here, so the order changes only on rebuild.
        foreach (Shown shown in _shown)
        {
            if (shown.Player != null)
            {
                shown.Pos = shown.Player!.transform.position;
            }
        }

        // New rows take their slot index from the current count, which also fixes their vertical
        // place.
        while (_rows.Count < _shown.Count)
        {
            _rows.Add(new Row(_root, _rows.Count, _circle, _arrow, _party));
        }
        // Rows past the shown count are hidden, not destroyed, for reuse when the party grows.
        for (int i = 0; i < _rows.Count; i++)
        {
            if (i < _shown.Count)
            {
                _rows[i].Show(this, _shown[i].Member, _shown[i].Player, _shown[i].Pos, me!);
            }
            else
            {
                _rows[i].Hide();
            }
        }
    }

    /// <summary>
    /// Reused maps, cleared and refilled on each Collect instead of allocated anew.
    /// </summary>
    private readonly Dictionary<long, Player> _players = new();
    private readonly Dictionary<long, ZNet.PlayerInfo> _online = new();

    private void Collect(Player me, bool editing)
    {
        _players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            // Keyed by Party.PeerOf; if two characters share a key, the later one wins.
            _players[Party.PeerOf(player)] = player;
        }
        _online.Clear();
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
        {
            // Keyed by the character's UserID; both maps are later looked up by member.Peer.
            _online[info.m_characterID.UserID] = info;
        }

        _shown.Clear();
        foreach (PartyMember member in _party.Members.Values)
        {
            // Stays null when the member's character is not loaded near us.
            _players.TryGetValue(member.Peer, out Player? player);
            // Distance to the local player, or float.MaxValue when no position is known.
            Vector3? pos = Position(member, _players, _online);
            _shown.Add(new Shown
            {
                Member = member, Player = player, Pos = pos,
                Distance = pos == null ? float.MaxValue : Vector3.Distance(pos.Value, me.transform.position),
                Index = _shown.Count,
            });
        }
        // Members with no known position get float.MaxValue, so they sort last. List.Sort is
        // unstable, so members at equal distance are kept in party order by their index; otherwise
        // they could swap places between rebuilds.
        _shown.Sort((a, b) =>
        {
            int byDistance = a.Distance.CompareTo(b.Distance);
            return byDistance != 0 ? byDistance : a.Index.CompareTo(b.Index);
        });
        // With 12 members and Max Rows 8, RemoveRange(8, 4) drops the four farthest, including any
        // with no known position.
        if (_shown.Count > _maxRows.Value)
        {
            _shown.RemoveRange(_maxRows.Value, _shown.Count - _maxRows.Value);
        }

        // The sample entry keeps Distance and Index at 0, and there is only ever one.
        if (_shown.Count == 0 && editing)
        {
            // While the layout is edited with no party, the local player stands in as a sample row.
            _shown.Add(new Shown
            {
                Member = new PartyMember { Peer = Party.PeerOf(me), Name = me.GetPlayerName() },
                Player = me, Pos = me.transform.position,
            });
        }
    }

    /// <summary>
    /// One row's data for the current rebuild: the member, their loaded character if any, their
    /// latest position and the sort keys.
    /// </summary>
    private sealed class Shown
    {
        public PartyMember Member = null!;
        public Player? Player;
        public Vector3? Pos;
        public float Distance;
        /// <summary>Place in the party's member order, the tie-break between equal distances.</summary>
        public int Index;
    }

    /// <summary>Whether a menu that frees the cursor is open.</summary>
    private static bool CursorFree =>
        InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();

    /// <summary>
    /// Prefers the loaded character's live position; otherwise falls back to the server list entry,
    /// but only when that player shares their position. Null makes the row read "far" and hides its
    /// arrow.
    /// </summary>
    private static Vector3? Position(PartyMember member, Dictionary<long, Player> players,
        Dictionary<long, ZNet.PlayerInfo> online)
    {
        // The player != null test is Unity's, so a destroyed character counts as absent.
        if (players.TryGetValue(member.Peer, out Player? player) && player != null)
        {
            return player.transform.position;
        }
        return online.TryGetValue(member.Peer, out ZNet.PlayerInfo info) && info.m_publicPosition
            ? info.m_position
            : null;
    }

    /// <summary>
    /// Creates the overlay canvas and the list root. It also places the leave button and registers
    /// the element with SeneaLHud. Finally it makes the circle and arrow sprites that every row
    /// shares.
    /// </summary>
    private void Build()
    {
        var gameObject = new GameObject("LanviLin_PartyHud",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The canvas survives scene loads, so while _root stays set, Build does not run again.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        var canvas = gameObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        // The reference pixels per unit governs how sliced sprite borders are sized on this
        // canvas.
        gameObject.GetComponent<CanvasScaler>().referencePixelsPerUnit = SkinScale.Ppu;
        ResolutionScale.Track(gameObject.GetComponent<CanvasScaler>());

        var rows = new GameObject("rows", typeof(RectTransform));
        _root = rows.GetComponent<RectTransform>();
        _root.SetParent(gameObject.transform, false);
        _root.anchorMax = _root.anchorMin = new Vector2(_x.Value, _y.Value);
        // With a top-left pivot, the anchor point marks the list's top-left corner and rows grow
        // downward from it.
        _root.pivot = new Vector2(0f, 1f);
        // With 8 rows: 8 * (46 + 4) - 4 = 396 units tall.
        _root.sizeDelta = new Vector2(RowWidth, _maxRows.Value * (RowHeight + Gap) - Gap);
        _root.anchoredPosition = Vector2.zero;

        // Child pivots are top-left, so at y = 22 the 18-unit button's top is 22 above the list's
        // top, leaving a 4-unit gap above the first row.
        _leave = Row.Button(_root, "leave", new Vector2(0f, 22f),
            Lang.T("PartyHud.LeaveParty", "Leave party"), () => _party.Leave(),
            Lang.T("PartyHud.LeavePartyTip",
                "Leave the party; its members stop seeing you on their Party HUD and map."));

        _element = SeneaLHud.Register(ElementId, Lang.T("PartyHud.ElementName", "Party HUD"), _root,
            ElementMode.Hud);
        // Generated once here and shared by every row, as a fallback ring sprite and as the mask
        // shape.
        _circle = MakeCircle(64);
        _arrow = MakeArrow(32);
    }

    /// <summary>
    /// A filled white disc; tinted, it is the avatar's border, and the avatar's mask cuts any picture
    /// to the same shape.
    /// </summary>
    private static Sprite MakeCircle(int size)
    {
        // No mipmaps; the sprite is only drawn near its own size.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float center = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f),
                    new Vector2(center, center));
                // Alpha falls from 1 to 0 over the last pixel. With size 64 and centre 32, a pixel
                // centre at distance 31.5 gets 0.5, one at 31 or nearer is opaque, and one at 32
                // or beyond is clear.
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(center - distance)));
            }
        }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>A triangle pointing up; rotated to point wherever the member is.</summary>
    private static Sprite MakeArrow(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Texture row 0 is the bottom, so the wide rows are drawn low and the point faces up.
        for (int y = 0; y < size; y++)
        {
            // Wider at the bottom, narrowing to a point at the top.
            float half = (size - y) / 2f * 0.9f;
            for (int x = 0; x < size; x++)
            {
                // The y limit leaves the top two rows empty, so the tip ends two pixels short of
                // the edge.
                bool inside = Mathf.Abs(x + 0.5f - size / 2f) <= half && y < size - 2;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, inside ? 1f : 0f));
            }
        }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    ///   One row: avatar, name, level, distance, PvP, health, stamina and an arrow. Its actions for the
    ///   member are shown beside it while the cursor is free.
    /// </summary>
    private sealed class Row
    {
        private readonly GameObject _object;
        private readonly Image _avatarImage;
        private readonly RawImage _avatarPicture;
        private readonly TextMeshProUGUI _initial;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _right;
        private readonly Bar _health;
        private readonly Bar _stamina;
        private readonly Image _arrow;
        private readonly TextMeshProUGUI _pvp;
        private readonly GameObject _actions;
        private long _peer;

        /// <summary>
        /// Lays out one row at slot index under the list root, building every child once; Show only
        /// changes content and visibility afterward.
        /// </summary>
        public Row(RectTransform parent, int index, Sprite circle, Sprite arrow, Party party)
        {
            _object = new GameObject("row" + index, typeof(RectTransform));
            var root = (RectTransform)_object.transform;
            root.SetParent(parent, false);
            root.anchorMax = root.anchorMin = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(RowWidth, RowHeight);
            // Row 2 is placed at y = -100, two rows of 46 plus two gaps of 4 below the top.
            root.anchoredPosition = new Vector2(0f, -index * (RowHeight + Gap));
            SeneaLTheme.Back(root, "Glass78", 46);

            var ring = Child(root, "avatar", new Vector2(6f, -5f), new Vector2(AvatarSize, AvatarSize));
            var image = ring.gameObject.AddComponent<Image>();
            // The theme's circle is used when it has one; otherwise the generated disc.
            image.sprite = SeneaLTheme.Circle("Circ", 36) ?? circle;
            image.color = SeneaLTheme.Color("Brass", new Color(0.78f, 0.62f, 0.35f));
            var mask = Child(ring, "mask", new Vector2(2f, -2f), new Vector2(32f, 32f));
            _avatarImage = mask.gameObject.AddComponent<Image>();
            _avatarImage.sprite = circle;
            _avatarImage.color = SeneaLTheme.Color("Ink", new Color(0.10f, 0.08f, 0.06f));
            // The mask clips the picture and the initial to the disc, and showMaskGraphic keeps
            // the dark disc visible behind them.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var picture = Child(mask, "picture", Vector2.zero, mask.sizeDelta);
            _avatarPicture = picture.gameObject.AddComponent<RawImage>();
            _initial = Text(mask, "initial", Vector2.zero, mask.sizeDelta, 18f,
                TextAlignmentOptions.Center, "SemiBold");

            _name = Text(root, "name", new Vector2(48f, -4f), new Vector2(120f, 18f), 15f,
                TextAlignmentOptions.Left, "SemiBold");
            // _right and _pvp start in the same box; Show moves _pvp to just after the name.
            _right = Text(root, "right", new Vector2(150f, -4f), new Vector2(54f, 18f), 13f,
                TextAlignmentOptions.Right, "Regular");
            _pvp = Text(root, "pvp", new Vector2(150f, -4f), new Vector2(54f, 18f), 12f,
                TextAlignmentOptions.Left, "Bold");
            _pvp.text = Lang.T("PartyHud.Pvp", "PvP");
            _pvp.color = SeneaLTheme.Color("Blood", new Color(0.8f, 0.2f, 0.15f));

            _health = new Bar(root, "health", new Vector2(48f, -24f), new Vector2(160f, 7f),
                SeneaLTheme.Color("Blood", new Color(0.8f, 0.2f, 0.15f)));
            _stamina = new Bar(root, "stamina", new Vector2(48f, -34f), new Vector2(160f, 5f),
                SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.3f)));

            var arrowObject = Child(root, "arrow", new Vector2(RowWidth - 22f, -12f), new Vector2(16f, 16f));
            // Changing the pivot to the centre shifts the box by half its size, since
            // anchoredPosition refers to the pivot. Adding (8, -8) puts it back in place, so it
            // rotates about its own centre.
            arrowObject.pivot = new Vector2(0.5f, 0.5f);
            arrowObject.anchoredPosition += new Vector2(8f, -8f);
            _arrow = arrowObject.gameObject.AddComponent<Image>();
            _arrow.sprite = arrow;
            _arrow.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));

            // Sits just right of the row, at x = 234; Show turns it on only while the cursor is
            // free.
            _actions = Child(root, "actions", new Vector2(RowWidth + 4f, 0f),
                new Vector2(150f, RowHeight)).gameObject;
            Button((RectTransform)_actions.transform, "remove", new Vector2(0f, -4f),
                Lang.T("PartyHud.Remove", "Remove"), () => party.Remove(_peer),
                Lang.T("PartyHud.RemoveTip", "Take this player off your own party list."));
            Button((RectTransform)_actions.transform, "kick", new Vector2(0f, -24f),
                Lang.T("PartyHud.VoteToKick", "Vote to kick"), () => party.VoteToKick(_peer),
                Lang.T("PartyHud.VoteToKickTip",
                    "Ask the party to vote this player out; it passes when at least half the party votes yes."));
        }

        /// <summary>
        /// Makes a 110 by 18 labelled button. Its background is the raycast target and carries the
        /// click and hover handler, because Text turns the label's raycast off. The label turns
        /// gold while the pointer is over it and back on exit.
        /// </summary>
        public static GameObject Button(RectTransform parent, string name, Vector2 at, string label,
            Action click, string tip)
        {
            var button = Child(parent, name, at, new Vector2(110f, 18f));
            SeneaLTheme.Back(button, "Glass78", 18).raycastTarget = true;
            var text = Text(button, "t", Vector2.zero, button.sizeDelta, 12f,
                TextAlignmentOptions.Center, "SemiBold");
            text.text = label;
            Color normal = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
            text.color = normal;
            var handler = button.gameObject.AddComponent<UIInputHandler>();
            handler.m_onLeftClick = _ => click();
            handler.m_onPointerEnter = _ =>
                text.color = SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.3f));
            handler.m_onPointerExit = _ => text.color = normal;
            ElementLook.Tip(button, label, tip);
            return button.gameObject;
        }

        /// <summary>
        /// Called on every tick for each visible row. It refreshes the actions panel, avatar, name
        /// line, distance, PvP mark, bars and arrow from the member and their position.
        /// </summary>
        public void Show(PartyHud hud, PartyMember member, Player? player, Vector3? pos, Player me)
        {
            _object.SetActive(true);
            _peer = member.Peer;
            // The local player's own row, which only the edit-mode sample produces, gets no
            // actions and no away tag.
            bool self = member.Peer == Party.PeerOf(me);
            bool cursorFree = CursorFree && !self;
            if (_actions.activeSelf != cursorFree)
            {
                _actions.SetActive(cursorFree);
            }

            bool present = player != null;
            // Members whose character is not loaded are drawn at 55% opacity across the name,
            // distance and bars.
            float dim = present ? 1f : 0.55f;
            Texture? face = null;
            if (hud._avatar.Value && hud._face.Value)
            {
                string user = member.User.m_id.ToString();
                // Faces are looked up by the platform id as a string. When that is empty, or for
                // the local player, "self." plus the name is used instead.
                face = PartyFaces.Of(string.IsNullOrEmpty(user) || self ? $"self.{member.Name}" : user,
                    player);
            }
            // Order of choice: face picture, then platform picture, then none. With avatars off,
            // face stays null and nothing is drawn.
            Texture? avatar = hud._avatar.Value && face == null ? PartyAvatars.Of(member.User) : face;
            _avatarImage.transform.parent.gameObject.SetActive(hud._avatar.Value);
            _avatarPicture.texture = avatar;
            _avatarPicture.enabled = avatar != null;
            // With no picture, a name like "bjorn" shows "B"; an empty name shows nothing.
            _initial.text = avatar == null && member.Name.Length > 0
                ? member.Name.Substring(0, 1).ToUpperInvariant()
                : "";
            _name.gameObject.SetActive(hud._name.Value);
            // A negative level means none is known, so it is left off.
            string level = hud._level.Value && member.Level >= 0
                ? Lang.F("PartyHud.Level", "  Lv {0}", member.Level)
                : "";
            string away = !self && ChatExtras.StatusOf(member.Peer) == Presence.Away
                ? Lang.T("PartyHud.Away", "  away")
                : "";
            _name.text = member.Name + level + away;
            _name.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f)) *
                new Color(1f, 1f, 1f, dim);

            // Measured from the position Tick refreshed this frame, not the Distance used for
            // sorting.
            float? distance = pos == null ? null : Vector3.Distance(pos.Value, me.transform.position);
            _right.gameObject.SetActive(hud._distance.Value);
            _right.text = distance == null
                ? Lang.T("PartyHud.Far", "far")
                : Lang.F("PartyHud.Distance", "{0} m", Mathf.RoundToInt(distance.Value));
            _right.color = SeneaLTheme.Color("Linen", new Color(0.8f, 0.76f, 0.66f)) *
                new Color(1f, 1f, 1f, dim);
            // PvP can only be read from a loaded character, so absent members are never marked.
            _pvp.gameObject.SetActive(hud._pvp.Value && present && player!.IsPVPEnabled());
            // For a name 80 units wide, the mark lands at 48 + 80 + 6 = 134. Longer names are
            // capped at 100, giving 154.
            _pvp.rectTransform.anchoredPosition = new Vector2(48f +
                Mathf.Min(_name.preferredWidth, 100f) + 6f, -5f);

            _health.Show(hud._health.Value,
                present ? player!.GetHealth() / Mathf.Max(1f, player.GetMaxHealth()) : 0f, dim);
            float stamina = present ? Stamina(member, player!) : 0f;
            _stamina.Show(hud._stamina.Value, stamina, dim);

            // Needs a known position and a game camera to measure against.
            bool direction = hud._direction.Value && pos != null && GameCamera.instance != null;
            _arrow.gameObject.SetActive(direction);
            if (direction)
            {
                // Where they are, relative to where you are looking, flattened onto the ground.
                Vector3 toThem = pos!.Value - me.transform.position;
                Vector3 forward = GameCamera.instance!.transform.forward;
                // Seen from above, SignedAngle around up is positive when the member is clockwise
                // of the view, while positive UI z rotation turns counterclockwise. Negating it
                // makes a member 90° to the right yield -90, so the arrow points right.
                float angle = Vector3.SignedAngle(new Vector3(forward.x, 0f, forward.z),
                    new Vector3(toThem.x, 0f, toThem.z), Vector3.up);
                _arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -angle);
            }
        }

        /// <summary>
        ///   The member's stamina as a share. Exact when they run the mod; otherwise measured against the
        ///   most we have seen them with.
        /// </summary>
        private static float Stamina(PartyMember member, Player player)
        {
            // The synced stamina value falls back to SeenStamina when the key is missing, which
            // repeats the highest value seen so far.
            ZDO? zdo = player.m_nview == null ? null : player.m_nview.GetZDO();
            float value = zdo == null ? 0f : zdo.GetFloat(ZDOVars.s_stamina, member.SeenStamina);
            // SeenStamina only rises, so it tracks the most stamina this member has shown.
            member.SeenStamina = Mathf.Max(member.SeenStamina, value);
            // With the mod and MaxStamina 150, a value of 75 gives 0.5. Without it, a seen maximum
            // of 100 and a current 40 give 0.4. A first reading of 0 gives 0 / 1.
            float max = member.HasMod && member.MaxStamina > 0f ? member.MaxStamina : member.SeenStamina;
            return value / Mathf.Max(1f, max);
        }

        public void Hide()
        {
            _object.SetActive(false);
        }

        /// <summary>
        /// Every child is anchored and pivoted top-left, so `at` offsets its top-left corner from
        /// the parent's, with negative y going down.
        /// </summary>
        private static RectTransform Child(RectTransform parent, string name, Vector2 at, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return rect;
        }

        private static TextMeshProUGUI Text(RectTransform parent, string name, Vector2 at, Vector2 size,
            float fontSize, TextAlignmentOptions align, string font)
        {
            var gameObject = Child(parent, name, at, size).gameObject;
            // The font asset is set while the object is inactive.
            gameObject.SetActive(false);
            var text = gameObject.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset? asset = SeneaLTheme.Font(font);
            if (asset != null)
            {
                text.font = asset;
            }
            gameObject.SetActive(true);
            text.fontSize = fontSize;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // The box is made tall enough for the glyphs' descent.
            var rect = text.rectTransform;
            // Size 15 gives ceil(21.75) = 22, so a box of 18 grows to 22. Size 12 gives 18, which
            // leaves an 18-unit button label as it was.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x,
                Mathf.Max(rect.sizeDelta.y, Mathf.Ceil(fontSize * 1.45f)));
            // Text never takes clicks, so they reach the button background or whatever lies
            // beneath.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        ///   A health or stamina bar: its track as the skin's Track slab, with a solid fill above it.
        /// </summary>
        private sealed class Bar
        {
            private readonly RectTransform _track;
            private readonly RectTransform _fill;
            private readonly Image _fillImage;
            private readonly Color _color;
            private readonly float _width;

            public Bar(RectTransform parent, string name, Vector2 at, Vector2 size, Color color)
            {
                _color = color;
                _width = size.x;
                _track = Child(parent, name, at, size);
                var track = _track.gameObject.AddComponent<Image>();
                // Without a Track sprite from the theme, the track falls back to a plain
                // half-transparent black image.
                Sprite? slab = SeneaLTheme.Panel("Track", (int)size.y).Item1;
                track.sprite = slab;
                track.type = slab == null ? Image.Type.Simple : Image.Type.Sliced;
                track.color = slab == null ? new Color(0f, 0f, 0f, 0.5f) : Color.white;
                // Starts as wide as the track, with its left edge fixed; Show narrows it from the
                // right.
                _fill = Child(_track, "fill", Vector2.zero, size);
                _fillImage = _fill.gameObject.AddComponent<Image>();
            }

            public void Show(bool on, float share, float dim)
            {
                // Hiding the track hides the fill too, since the fill is its child; the fill is
                // still resized while hidden.
                _track.gameObject.SetActive(on);
                // On a 160-wide bar, a share of 0.25 gives 40. Shares above 1 or below 0 are
                // clamped to a full or empty bar.
                _fill.sizeDelta = new Vector2(_width * Mathf.Clamp01(share), _fill.sizeDelta.y);
                _fillImage.color = _color * new Color(1f, 1f, 1f, dim);
            }
        }
    }
}
