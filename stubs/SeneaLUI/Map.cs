// Stand-in for SeneaL UI's map (MapView, PinDialog, PinList, MapPins, LiveMarks, OreScout): plain state over the game's Minimap, nothing drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Map
{
    /// <summary>SeneaL UI's large map: an overlay over the game's map, its pin list and its pin dialog.</summary>
    public sealed class MapView
    {
        /// <summary>How many world metres the map's rect spans across.</summary>
        public const float WorldSpan = 20000f;

        /// <summary>Set while a text field of the map has the keys, so the map's own keys stay quiet.</summary>
        public static bool Typing;

        /// <summary>Counts the pin redraws asked for.</summary>
        public static int PinRequests;

        public readonly Minimap Mm;
        public readonly RectTransform MapRect;
        public readonly RectTransform _overlay;
        public readonly PinList List;
        public readonly PinDialog _dialog;
        public float _countW = 24f;

        public MapView(Minimap mm)
        {
            Mm = mm;
            MapRect = Ui.Node(mm.transform, "SeneaLUI_Map");
            Ui.Place(MapRect, 0.5f, 0.5f, 0f, 0f, 1000f, 1000f);
            _overlay = Ui.Stretch(MapRect, "overlay", 0f);
            List = new PinList(_overlay);
            _dialog = new PinDialog(_overlay);
        }

        /// <summary>A world point in the map rect's local units.</summary>
        public Vector2 WorldToLocal(Vector3 world)
        {
            Vector2 size = MapRect.sizeDelta;
            return new Vector2(world.x / WorldSpan * size.x, world.z / WorldSpan * size.y);
        }

        /// <summary>Asks for the pins to be drawn again.</summary>
        public static void RequestPins(Minimap mm)
        {
            PinRequests++;
            MapPins.Uis.Clear();
            if (mm != null) MapPins.Sync(mm);
        }
    }

    /// <summary>The dialog that edits one pin.</summary>
    public sealed class PinDialog
    {
        public readonly RectTransform _root;
        public readonly RectTransform _panel;
        public bool _open;
        public Minimap.PinData _edit;

        public PinDialog(RectTransform parent)
        {
            _root = Ui.Stretch(parent, "pindialog", 0f);
            _panel = Ui.TC(_root, "panel", 0f, 120f, 360f, 200f);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
            _root.gameObject.SetActive(false);
        }

        public void Open(Minimap.PinData pin)
        {
            _edit = pin;
            _open = pin != null;
            _root.gameObject.SetActive(_open);
        }

        public void Close() => Open(null);
    }

    /// <summary>The map's list of pins: a named set of pins, each with a remove action.</summary>
    public sealed class PinList
    {
        public readonly RectTransform Root;
        public string _name;
        public RectTransform _at;
        public Func<List<Minimap.PinData>> _source;
        public Action<Minimap.PinData> _remove;
        public bool _open;

        public PinList(RectTransform parent)
        {
            Root = Ui.TL(parent, "pinlist", 0f, 0f, 300f, 400f);
            Root.gameObject.SetActive(false);
        }

        /// <summary>The pins the list shows now.</summary>
        public List<Minimap.PinData> Pins => _open && _source != null ? _source() : new List<Minimap.PinData>();

        internal void ShowSet(string name, RectTransform at, Func<List<Minimap.PinData>> source, Action<Minimap.PinData> remove, bool sorted = true)
        {
            _name = name;
            _at = at;
            _source = source;
            _remove = remove;
            _open = true;
            Root.gameObject.SetActive(true);
        }

        public void RemoveAt(int index)
        {
            List<Minimap.PinData> pins = Pins;
            if (index >= 0 && index < pins.Count) _remove?.Invoke(pins[index]);
        }

        public void Close()
        {
            _open = false;
            Root.gameObject.SetActive(false);
        }
    }

    /// <summary>SeneaL UI's pins on its map: a drawn piece per pin, its colour and custom icon by spot.</summary>
    public static class MapPins
    {
        public sealed class PinUi
        {
            public Image Icon;
            public CanvasGroup Group;
            public float Alpha = 1f;
        }

        public const string ColorsKey = "SeneaLUI.PinColors";
        public const string CustomKey = "SeneaLUI.PinCustom";

        private static readonly int Types = Enum.GetValues(typeof(Minimap.PinType)).Length;

        /// <summary>SeneaL UI's own pin types, past the game's.</summary>
        public static Minimap.PinType Dungeon = (Minimap.PinType)(Types + 1);
        public static Minimap.PinType Ore = (Minimap.PinType)(Types + 2);

        /// <summary>The pin colours; 0 is the pin's own.</summary>
        public static Color[] PinColors =
        {
            Color.white, Palette.Gold, Palette.Blood, Palette.Teal, Palette.Hex(0x6FA8DC), Palette.Hex(0x93C47D), Palette.Hex(0xB4A7D6)
        };

        public static readonly Dictionary<Minimap.PinData, PinUi> Uis = new Dictionary<Minimap.PinData, PinUi>();
        public static readonly Dictionary<string, int> Colors = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> Customs = new Dictionary<string, int>();

        public static string Spot(Vector3 pos) =>
            Mathf.RoundToInt(pos.x).ToString(CultureInfo.InvariantCulture) + "," + Mathf.RoundToInt(pos.z).ToString(CultureInfo.InvariantCulture);

        public static int ColorOf(Vector3 pos) => Colors.TryGetValue(Spot(pos), out int color) ? color : 0;

        public static int CustomOf(Vector3 pos) => Customs.TryGetValue(Spot(pos), out int custom) ? custom : 0;

        public static void SetColor(Player player, Vector3 pos, int color) => Set(Colors, ColorsKey, player, pos, color);

        public static void SetCustom(Player player, Vector3 pos, int custom) => Set(Customs, CustomKey, player, pos, custom);

        private static void Set(Dictionary<string, int> map, string key, Player player, Vector3 pos, int value)
        {
            if (value <= 0) map.Remove(Spot(pos));
            else map[Spot(pos)] = value;
            if (player != null) player.m_customData[key] = string.Join(";", map.Select(pair => pair.Key + "=" + pair.Value));
        }

        /// <summary>Reads the player's colours and custom icons.</summary>
        public static void Load(Player player)
        {
            Read(Colors, ColorsKey, player);
            Read(Customs, CustomKey, player);
        }

        private static void Read(Dictionary<string, int> map, string key, Player player)
        {
            map.Clear();
            if (player == null || !player.m_customData.TryGetValue(key, out string data)) return;
            foreach (string pair in data.Split(';'))
            {
                int cut = pair.LastIndexOf('=');
                if (cut > 0 && int.TryParse(pair.Substring(cut + 1), out int value)) map[pair.Substring(0, cut)] = value;
            }
        }

        /// <summary>The pin is drawn again on the next sync.</summary>
        public static void Invalidate(Minimap.PinData pin)
        {
            if (pin == null || !Uis.TryGetValue(pin, out PinUi ui)) return;
            if (ui.Icon != null) UnityEngine.Object.Destroy(ui.Icon.gameObject);
            Uis.Remove(pin);
        }

        /// <summary>A drawn piece for each pin of the map; pieces of pins that are gone go.</summary>
        public static void Sync(Minimap mm)
        {
            MapView view = Patches.MapPatches.View;
            if (mm == null || view == null) return;
            foreach (Minimap.PinData gone in Uis.Keys.Where(pin => !mm.m_pins.Contains(pin)).ToList()) Invalidate(gone);
            foreach (Minimap.PinData pin in mm.m_pins)
            {
                if (Uis.ContainsKey(pin)) continue;
                RectTransform at = Ui.Node(view._overlay, "pin");
                Vector2 local = view.WorldToLocal(pin.m_pos);
                Ui.Place(at, 0.5f, 0.5f, local.x, local.y, 24f, 24f);
                int color = ColorOf(pin.m_pos);
                Image icon = Ui.Img(at, pin.m_icon, color > 0 && color < PinColors.Length ? PinColors[color] : Color.white);
                Uis[pin] = new PinUi { Icon = icon, Group = at.gameObject.AddComponent<CanvasGroup>(), Alpha = pin.m_checked ? 0.5f : 1f };
                Uis[pin].Group.alpha = Uis[pin].Alpha;
            }
        }
    }

    /// <summary>SeneaL UI's live marks: pins that follow portals, ships and carts, some of them hidden by the player.</summary>
    public static class LiveMarks
    {
        public sealed class Track
        {
            public ZDO Zdo;
            public Minimap.PinData Pin;
        }

        public const string HiddenKey = "SeneaLUI.HiddenMarks";

        private static readonly int Types = Enum.GetValues(typeof(Minimap.PinType)).Length;

        public static Minimap.PinType PinShip = (Minimap.PinType)(Types + 3);
        public static Minimap.PinType PinCart = (Minimap.PinType)(Types + 4);

        public static readonly Dictionary<ZDOID, Track> Tracks = new Dictionary<ZDOID, Track>();

        /// <summary>The marks the player hid, as kind letter, user and id.</summary>
        public static HashSet<string> Hidden = new HashSet<string>();
        public static bool _loaded;
        public static Player _hiddenOf;

        public static void LoadHidden(Player player)
        {
            Hidden.Clear();
            if (player != null && player.m_customData.TryGetValue(HiddenKey, out string data))
                Hidden.UnionWith(data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            _loaded = true;
            _hiddenOf = player;
        }

        public static void SaveHidden(Player player)
        {
            if (player != null) player.m_customData[HiddenKey] = string.Join(";", Hidden);
        }

        /// <summary>A track for the object, its pin made on the map.</summary>
        public static Track Add(ZDOID id, ZDO zdo, Minimap.PinType type, string name, Vector3 pos)
        {
            if (Tracks.TryGetValue(id, out Track track)) return track;
            Minimap.PinData pin = Minimap.instance == null ? null : Minimap.instance.AddPin(pos, type, name, false, false);
            Tracks[id] = track = new Track { Zdo = zdo, Pin = pin };
            return track;
        }
    }

    /// <summary>SeneaL UI's ore scout: it pins the deposits and dungeons it is set to look for, and forgets a pin when told.</summary>
    public static class OreScout
    {
        public static readonly HashSet<Vector3> Forgotten = new HashSet<Vector3>();

        /// <summary>Whether the scout looks for this kind, by SeneaL UI's Ore Targets setting.</summary>
        public static bool Wanted(string kind)
        {
            string targets = Plugin.OreTargets == null ? "" : Plugin.OreTargets.Value;
            return targets.Split(';').Select(t => t.Trim()).Any(t => string.Equals(t, kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Takes the pin off the map and does not pin that spot again.</summary>
        public static void Forget(Minimap.PinData pin)
        {
            if (pin == null) return;
            Forgotten.Add(pin.m_pos);
            if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
            MapPins.Invalidate(pin);
        }
    }
}
