using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Inv;
using SeneaLUI.Map;
using SeneaLUI.Patches;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ui = SeneaLUI.Components.Ui;

namespace LanviLin
{
    // Seven extra minimap pin kinds, grouped on a chip row over the map: Traders, Dungeons,
    // Villages And Camps, Nests And Pits, Resources, Tames, Runestones. A kind lives in its own
    // pin type; hiding rides on the widened filter array, saving writes them as dots, and
    // sharing sends every one as a map dot.
    internal static class PinKinds
    {
        /// <summary>
        /// A fresh translated array on every read; kind names are compared, stored and looked up as
        /// translated.
        /// </summary>
        public static string[] Names { get { return new[] {
            Lang.T("PinKinds.Traders", "Traders"),
            Lang.T("PinKinds.Dungeons", "Dungeons"),
            Lang.T("PinKinds.VillagesAndCamps", "Villages And Camps"),
            Lang.T("PinKinds.NestsAndPits", "Nests And Pits"),
            Lang.T("PinKinds.Resources", "Resources"),
            Lang.T("PinKinds.Tames", "Tames"),
            Lang.T("PinKinds.Runestones", "Runestones")}; } }

        // The seven kind icons, by SeneaL UI's own icon names.
        public static readonly string[] Icons = { "bag", "swords", "house", "alert", "star", "cat", "valknut" };

        /// <summary>
        /// Kind types sit ten past the count of the game's own pin types. With 20 game values,
        /// Traders is 30 and Runestones is 36.
        /// </summary>
        static readonly int First = Enum.GetValues(typeof(Minimap.PinType)).Length + 10;

        // Further pins withheld from a cartography table, besides the kinds kept off it.
        public static Func<Minimap.PinData, bool> KeptOff = _ => false;

        // SeneaL UI's icon lookup and its cache, by reflection; a cached miss is dropped and
        // fetched again.
        static readonly MethodInfo IconGet = AccessTools.Method("SeneaLUI.Theme.Icons:Get", new Type[] { typeof(string) });
        static readonly FieldInfo IconCache = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Theme.Icons"), "Cache");
        static readonly Sprite[] _kept = new Sprite[Icons.Length];
        static bool _iconWarned;

        /// <summary>
        /// No range check: index must be 0 to 6.
        /// </summary>
        public static Minimap.PinType Type(int index) { return (Minimap.PinType)(First + index); }
        public static Minimap.PinType Of(string kind) { return Type(Array.IndexOf(Names, kind)); }
        public static bool Has(string kind) { return Array.IndexOf(Names, kind) >= 0; }

        public static int IndexOf(Minimap.PinType type)
        {
            int i = (int)type - First;
            // The game's own pin types give -1.
            return i < 0 || i >= Names.Length ? -1 : i;
        }

        static ConfigEntry<string> _hidden;
        static ConfigEntry<string> _private;

        public static void Bind(ConfigFile cfg)
        {
            _hidden = cfg.Bind("Map", "Hidden Pin Kinds", "",
                new ConfigDescription("Kinds of auto-pins hidden from the map with their chip, kept by the mod.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            _private = cfg.Bind("Map", "Kinds Kept Off Cartography Tables", "",
                "Kinds of auto-pins that stay on your own map only and are not written to a cartography table.");
        }

        public static bool Shown(int index) { return !SettingsPage.Split(_hidden != null ? _hidden.Value : null).Contains(Names[index]); }

        /// <summary>
        /// Bind must have run first. The hidden list is stored joined with "; ".
        /// </summary>
        public static void SetShown(int index, bool on)
        {
            var set = SettingsPage.Split(_hidden.Value);
            if (on) set.Remove(Names[index]); else set.Add(Names[index]);
            _hidden.Value = string.Join("; ", set);
        }

        // The chips set the kind types each tick: a kind shows when its chip is on.
        public static void Tick()
        {
            var map = Minimap.instance;
            if (map == null || _hidden == null) return;
            var filter = Widen(map);
            // Widen runs first so the kind slots exist before they are written.
            for (int i = 0; i < Names.Length; i++) filter[First + i] = Shown(i);
            // Give every pin of a known kind its kind's icon, or the game's dot while none is at hand.
            var dot = map.GetSprite(Minimap.PinType.Icon3);
            foreach (var pin in map.m_pins)
            {
                int kind = IndexOf(pin.m_type);
                if (kind < 0) continue;
                var sprite = KindSprite(kind);
                if (sprite != null) { if (pin.m_icon != sprite) pin.m_icon = sprite; }
                else if (pin.m_icon == null) pin.m_icon = dot;
            }
        }

        // The kind's icon; null when SeneaL UI's icon library is not loaded yet (the fetch is retried then).
        static Sprite KindSprite(int index)
        {
            // A null in _kept means not fetched yet, so a miss is fetched again on every call
            // until a sprite arrives.
            var sprite = _kept[index];
            if (sprite != null) return sprite;
            try
            {
                if (IconGet == null) { Warn("SeneaL UI's icon lookup was not found"); return null; }
                string name = Icons[index];
                sprite = IconGet.Invoke(null, new object[] { name }) as Sprite;
                // When the lookup gives null but the cache still holds the name, that cached entry
                // is removed and the icon fetched once more.
                if (sprite == null && IconCache != null && (IconCache.GetValue(null) as System.Collections.IDictionary) is { } m && m.Contains(name))
                {
                    m.Remove(name);
                    sprite = IconGet.Invoke(null, new object[] { name }) as Sprite;
                }
                _kept[index] = sprite;
                return sprite;
            }
            catch (Exception e) { Warn(e.GetBaseException().Message); return null; }
        }

        static void Warn(string why)
        {
            // Warns once for the whole run, whatever the cause.
            if (_iconWarned) return;
            _iconWarned = true;
            if (Lang.Log != null) Lang.Log.LogWarning("Auto-pin kind icons cannot be fetched from SeneaL UI (" + why + "); those pins show the game's plain dot.");
        }

        // The game indexes m_visibleIconTypes by pin type: widen it to cover the kind types
        // before anything reads them.
        static bool[] Widen(Minimap map)
        {
            var filter = map.m_visibleIconTypes;
            int need = First + Names.Length;
            // The array only grows, and a null array is returned as it is.
            if (filter != null && filter.Length < need)
            {
                var wide = new bool[need];
                // Old slots keep their value, new slots for the game's own types start visible,
                // and kind slots take their chip state. With 20 old slots and First at 30, slots
                // 20 to 29 become true and 30 to 36 follow Shown.
                for (int i = 0; i < need; i++) wide[i] = i < filter.Length ? filter[i] : i < First || Shown(i - First);
                map.m_visibleIconTypes = filter = wide;
            }
            return filter;
        }

        /// <summary>
        /// Each pin's own type is recorded before it becomes a dot; the list must reach Restore or
        /// those pins stay dots.
        /// </summary>
        static List<(Minimap.PinData pin, Minimap.PinType type)> AsDots(Minimap map)
        {
            var changed = new List<(Minimap.PinData, Minimap.PinType)>();
            foreach (var pin in map.m_pins.Where(pin => IndexOf(pin.m_type) >= 0))
            {
                changed.Add((pin, pin.m_type));
                pin.m_type = Minimap.PinType.Icon3;
            }
            return changed;
        }

        static void Restore(List<(Minimap.PinData pin, Minimap.PinType type)> changed)
        {
            foreach (var (pin, type) in changed) pin.m_type = type;
        }

        // A record holds the kind's own pin type; report it as a dot for the record, then back.
        [HarmonyPatch(typeof(Minimap), "Update")]
        internal static class UpdatePatch
        {
            /// <summary>
            /// Runs before the game's own Update so the widened array is in place before the game
            /// reads it.
            /// </summary>
            static void Prefix(Minimap __instance) { Widen(__instance); }
        }

        [HarmonyPatch(typeof(Minimap), "GetMapData")]
        internal static class SavePatch
        {
            static void Prefix(Minimap __instance, out List<(Minimap.PinData, Minimap.PinType)> __state)
            { __state = AsDots(__instance); }
            /// <summary>
            /// A finalizer runs even when GetMapData throws, so kind pins always get their own type
            /// back; __state carries the prefix's list here.
            /// </summary>
            static void Finalizer(List<(Minimap.PinData, Minimap.PinType)> __state) { Restore(__state); }
        }

        // Sharing sends a kind pin as a dot; a kind kept off cartography tables is withheld
        // from the send the way an unsaved pin is.
        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        internal static class SharePatch
        {
            static void Prefix(Minimap __instance, out (List<(Minimap.PinData, Minimap.PinType)>, List<Minimap.PinData>) __state)
            {
                var kept = SettingsPage.Split(_private != null ? _private.Value : null);
                var withheld = __instance.m_pins.Where(pin =>
                {
                    // Any saved pin may be withheld through KeptOff, not only kind pins.
                    if (!pin.m_save) return false; // the game already withholds these
                    int kind = IndexOf(pin.m_type);
                    return (kind >= 0 && kept.Contains(Names[kind])) || KeptOff(pin);
                }).ToList();
                // Withheld pins are marked before AsDots, and each one's m_save must be set back
                // after the send.
                foreach (var pin in withheld) pin.m_save = false;
                __state = (AsDots(__instance), withheld);
            }
            static void Finalizer((List<(Minimap.PinData, Minimap.PinType)>, List<Minimap.PinData>) __state)
            { Restore(__state.Item1); foreach (var pin in __state.Item2) pin.m_save = true; }
        }
    }

    // The seven chips hugging the top of the map (drawn over the map layers): on/off
    // per kind with left click, pin list with right click. Built once when the game's
    // map view appears, reused after.
    internal sealed class PinChips : IPinChips
    {
        /// <summary>
        /// Last starts at -1, which no count equals, so the first tick always lays the chip out.
        /// </summary>
        sealed class Chip { public RectTransform Root; public Image Bg, Icon; public TextMeshProUGUI Text, Count; public bool Hover; public int Last = -1; }

        // PinList.ShowSet is not public; reach it by reflection.
        static readonly MethodInfo ShowSet = AccessTools.Method(typeof(PinList), "ShowSet");
        static readonly bool HasPinList = ShowSet != null;

        /// <summary>
        /// Kept out of line so Loc.ChipListHint is resolved only when the hint is asked for, and
        /// that happens only while HasPinList is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string ListHint() { return Loc.ChipListHint; }

        const float ChipH = 28f;
        readonly List<Chip> _chips = new List<Chip>();
        readonly Tip _tip = new Tip();
        MapView _view;
        int _idle;
        bool _idleLogged;

        public static IPinChips Create() { return new PinChips(); }

        public void Tick()
        {
            var view = MapPatches.View;
            var map = Minimap.instance;
            if (view == null || map == null || view._overlay == null)
            {
                // The game's map is open but SeneaL UI's was never built: say so once.
                if (map != null && ++_idle == 600 && !_idleLogged)
                {
                    _idleLogged = true;
                    if (Lang.Log != null) Lang.Log.LogWarning("The auto-pin chip row has not been built: SeneaL UI's map view or its overlay is not available. Kind pins still get their icons.");
                }
                return;
            }
            _idle = 0;
            // Rebuilds when the view changed or the old chips were destroyed along with it.
            if (view != _view || _chips.Count == 0 || _chips[0].Root == null) Build(view);

            Icons(map);
            Facing(map);
            var counts = new int[PinKinds.Names.Length];
            foreach (var pin in map.m_pins)
            {
                int kind = PinKinds.IndexOf(pin.m_type);
                if (kind >= 0) counts[kind]++;
            }
            float total = 0;
            for (int i = 0; i < _chips.Count; i++)
            {
                var c = _chips[i];
                bool show = ServerRules.Allows("AutoPins") && (counts[i] > 0 || !PinKinds.Shown(i)); // hidden kinds still offer their chip to switch back
                if (c.Root.gameObject.activeSelf != show) c.Root.gameObject.SetActive(show);
                if (!show) continue;
                if (counts[i] != c.Last)
                {
                    c.Last = counts[i];
                    c.Count.text = counts[i].ToString();
                    // The count sits right after the label; the chip widens to what is printed.
                    float label = ChipH + Ui.Measure(c.Text, c.Text.text).x + 6;
                    c.Count.rectTransform.anchoredPosition = new Vector2(label, c.Count.rectTransform.anchoredPosition.y);
                    c.Root.sizeDelta = new Vector2(label + Mathf.Max(view._countW, Ui.Measure(c.Count, c.Count.text).x) + 10, ChipH);
                }
                Paint(c, i);
                // A 6 gap is added only between chips. Widths 100 and 80 give a total of 186.
                total += c.Root.sizeDelta.x + (total > 0 ? 6 : 0);
            }
            // Centres the row: with a total of 186 the first chip's centre is at -43.
            float x = -total * 0.5f;
            foreach (var c in _chips.Where(chip => chip.Root.gameObject.activeSelf))
            {
                c.Root.anchoredPosition = new Vector2(x + c.Root.sizeDelta.x * 0.5f, -50);
                x += c.Root.sizeDelta.x + 6;
            }
        }

        void Build(MapView view)
        {
            // Chip objects still alive are destroyed before the rebuild so none are left over.
            foreach (var c in _chips.Where(chip => chip.Root != null)) UnityEngine.Object.Destroy(c.Root.gameObject);
            _chips.Clear();
            _view = view;
            for (int i = 0; i < PinKinds.Names.Length; i++)
            {
                // The loop variable is shared by every iteration, so each closure takes its own
                // copy; without it every chip would act on index 7.
                int index = i;
                var c = new Chip { Root = Ui.TC(view._overlay, "unlocker.chip" + i, 0, 50, 100, ChipH) };
                c.Bg = Ui.Skinned(c.Root, Skin.Sliced(28, Styles.Chip), Styles.Chip.Pad);
                Ui.Img(c.Root, null, Palette.Clear).raycastTarget = true; // whole chip is hoverable
                var input = c.Root.gameObject.AddComponent<UIInputHandler>();
                input.m_onPointerEnter = _ => { c.Hover = true; Paint(c, index); };
                input.m_onPointerExit = _ => { c.Hover = false; Paint(c, index); };
                // Ticks at once so the filter changes on this click, not the next tick.
                input.m_onLeftClick = _ => { Click.Play(); PinKinds.SetShown(index, !PinKinds.Shown(index)); PinKinds.Tick(); Paint(c, index); };
                // Right click does nothing without a pin list, a map or ShowSet.
                input.m_onRightClick = _ => { var list = _view == null ? null : _view.List; list = list == null || Minimap.instance == null || !HasPinList ? null : list; if (list != null) { Click.Play(); ShowList(list, index, c.Root); } };
                Tooltip.Bind(input, c.Root, () => Tips.Text(_tip, PinKinds.Names[index], (PinKinds.Shown(index) ? Loc.ChipOnTip : Loc.ChipOffTip) + (HasPinList ? "\n\n" + ListHint() : "")));
                c.Icon = Ui.Icon(c.Root, "i", SeneaLUI.Theme.Icons.Get(PinKinds.Icons[i]), Palette.Brass, 0, 0.5f, 8, 0, ChipH - 14);
                c.Icon.preserveAspect = true;
                // Centres one text line in the chip. A size of 14 gives (28 - 18.2) / 2 = 4.9,
                // plus the baseline.
                var style = TextStyles.ChipText; float pad = (ChipH - style.Size * 1.3f) * 0.5f + style.Baseline();
                c.Text = Ui.Label(c.Root, "t", style, 0, ChipH, pad, 200, TextAlignmentOptions.TopLeft);
                c.Text.text = PinKinds.Names[i];
                c.Count = Ui.Label(c.Root, "n", TextStyles.ChipCount, 0, 0, pad, 60, TextAlignmentOptions.TopLeft);
                _chips.Add(c);
            }
        }

        // PinList.ShowSet by reflection: the name, the anchor, the pin source and the remove
        // action are passed, every further argument keeps its default.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowList(PinList list, int index, RectTransform at)
        {
            var map = Minimap.instance;
            // ShowSet must take at least four parameters, in the order filled here.
            var parameters = ShowSet.GetParameters();
            var args = new object[parameters.Length];
            args[0] = PinKinds.Names[index];
            args[1] = at;
            // The pin source is queried each time it is called, so the list follows pins added or
            // removed.
            args[2] = (Func<List<Minimap.PinData>>)(() => map.m_pins.Where(pin => PinKinds.IndexOf(pin.m_type) == index).ToList());
            args[3] = (Action<Minimap.PinData>)(pin =>
            {
                map.RemovePin(pin);
            });
            // Every further argument takes its declared default, or null when it has none.
            for (int i = 4; i < args.Length; i++) args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            ShowSet.Invoke(list, args);
        }

        // Chip colours: bright while its kind shows, quiet while it is hidden.
        static void Paint(Chip c, int index)
        {
            bool on = PinKinds.Shown(index);
            c.Bg.sprite = Skin.Sliced(28, on ? (c.Hover ? Styles.ChipHover : Styles.Chip) : Styles.ChipOff);
            var quiet = Palette.Hex(0x8C8070);
            c.Text.color = on ? Palette.Parchment : quiet;
            c.Count.color = on ? Palette.Gold : quiet;
            c.Icon.color = on ? Palette.Brass : quiet;
        }

        // Player pins turn to the way their player faces; players not found point north.
        static void Facing(Minimap map)
        {
            // Keyed by player name; when two share a name, the first is used. The local player is
            // left out.
            var heads = Player.GetAllPlayers().Where(player => player != null && player != Player.m_localPlayer).GroupBy(player => player.GetPlayerName()).ToDictionary(group => group.Key, group => group.First());
            foreach (Minimap.PinData pin in map.m_pins)
            {
                if (pin.m_type != Minimap.PinType.Player || !MapPins.Uis.TryGetValue(pin, out var ui) || ui.Icon == null) continue;
                // A pin is matched to a player by its name.
                float yaw = heads.TryGetValue(pin.m_name, out var player) ? player.transform.eulerAngles.y : 0; // unknown / out of range: north up
                // Yaw turns clockwise seen from above, while a UI z rotation turns
                // counterclockwise, hence the sign.
                var wanted = Quaternion.Euler(0, 0, -yaw);
                if (ui.Icon.rectTransform.localRotation != wanted) ui.Icon.rectTransform.localRotation = wanted;
            }
        }

        // Kind pins show their kind's icon from SeneaL UI.
        static void Icons(Minimap map)
        {
            // Fetched through Icons.Get every tick; a null sprite leaves the pin's icon as it is.
            foreach (var pin in map.m_pins)
            {
                int kind = PinKinds.IndexOf(pin.m_type);
                if (kind < 0) continue;
                var sprite = SeneaLUI.Theme.Icons.Get(PinKinds.Icons[kind]);
                if (sprite != null && pin.m_icon != sprite) pin.m_icon = sprite;
            }
        }
    }

    // Pin Looked-At Key: pins whatever the camera looks at, named after it. Pressed again
    // at the same spot it removes that pin instead.
    internal sealed class PinLookedAt
    {
        static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "item");
        static readonly Regex Tags = new Regex("<[^>]*>");

        readonly ConfigEntry<bool> _on;
        readonly ConfigEntry<KeyboardShortcut> _key;
        readonly ConfigEntry<Minimap.PinType> _icon;

        public PinLookedAt(ConfigFile cfg)
        {
            _on = cfg.Bind("Map", "Pin Looked-At", true,
                "Pin Looked-At Key drops a map pin named after what is under the crosshair; pressed again on the same thing it removes the pin.");
            _key = cfg.Bind("Map", "Pin Looked-At Key", new KeyboardShortcut(KeyCode.P),
                "Pins what is under the crosshair, while Pin Looked-At is on and no building tool is in hand (building mods use the same keys).");
            _icon = cfg.Bind("Map", "Pin Looked-At Icon", Minimap.PinType.Icon3,
                "The map icon of pins dropped with Pin Looked-At Key.");
        }

        public void Tick()
        {
            var player = Player.m_localPlayer;
            // Building tools are excluded because building mods use the same keys.
            if (!_on.Value || player == null || player.IsDead() || player.InPlaceMode()
                || Minimap.instance == null || GameCamera.instance == null || InventoryFeatures.Typing()
                || !KeyInput.Down(_key.Value) || !ServerRules.Allows("PinLookedAt"))
                return;
            var cam = GameCamera.instance.transform;
            // Only hits within 200 units on the masked layers count.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 200, Mask))
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("PinLookedAt.NothingToPinThere", "Nothing to pin there"));
                return;
            }
            Vector3 pos = hit.point;
            string name = Name(hit.collider);
            // A pin within 3 of the hit is removed instead, and then no new pin is added.
            if (Minimap.instance.RemovePin(pos, 3))
                player.Message(MessageHud.MessageType.TopLeft, Lang.T("PinLookedAt.PinRemoved", "Pin removed"));
            else
            {
                Minimap.instance.AddPin(pos, _icon.Value, name, true, false);
                player.Message(MessageHud.MessageType.TopLeft, Lang.F("PinLookedAt.Pinned", "Pinned {0}", new object[] { name }));
                if (DebugLog.On) DebugLog.Write("pins", string.Format("pinned {0} at {1}", name, pos));
            }
        }

        static string Name(Collider collider)
        {
            var hover = collider.GetComponentInParent<Hoverable>();
            string name = hover == null ? "" : Localization.instance.Localize(hover.GetHoverName());
            // Falls back to the piece's name when the hover name is blank.
            if (string.IsNullOrWhiteSpace(name))
            {
                var piece = collider.GetComponentInParent<Piece>();
                if (piece != null) name = Localization.instance.Localize(piece.m_name);
            }
            // Rich text tags are stripped: "<b>Chest</b>" becomes "Chest".
            name = Tags.Replace(name ?? "", "").Trim();
            // An empty name becomes the "Marked" label.
            return name.Length == 0 ? Lang.T("PinLookedAt.Marked", "Marked") : name;
        }
    }

    internal interface IPinChips
    {
        void Tick();
    }
}
