/*
 * Adds extras to the world map's pin UI: a card under the pin dialog for one pin's size and share
 * switch, a panel of bulk actions on pins whose names match the map search, and fading of saved
 * pins beyond a distance. Per-pin size and share-off flags live in _looks, keyed by position on a
 * half-meter grid, and are saved as text in the local player's custom data; they are reloaded only
 * when the local player object changes. Tick builds the UI once per map view and then, each frame,
 * places the card and refreshes the bulk panel. Scale runs before every canvas render to resize
 * icons and fade far pins. Two Harmony postfixes on MapTable store shared looks as a string on the
 * table's ZDO after a write, and after a read apply them without replacing values the client
 * already has.
 */
namespace LanviLin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Map;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Pin extras: a per-pin size and share switch beside the pin dialog, mass actions on the pins matching the map's search, hiding far pins, and pin looks carried through cartography tables on each table's ZDO.</summary>
internal sealed class MapPinExtras : IMapPinExtras
{
    /// <summary>
    /// DataKey names the player custom-data entry for local looks; TableKey names the ZDO string
    /// that carries shared looks on a cartography table.
    /// </summary>
    private const string DataKey = "cybedex.lanvilin.pinlooks", TableKey = "cybedex.lanvilin.looks";
    private const float CardW = 300f;
    /// <summary>
    /// If merging this client's pins into a table's data would exceed this many entries, AfterWrite
    /// leaves the table's string unchanged.
    /// </summary>
    private const int MaxTableEntries = 4000;

    /// <summary>
    /// Set by Create so the static Harmony postfixes can reach the live instance's config and
    /// looks.
    /// </summary>
    private static MapPinExtras _current;

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<float> _farther, _mergeWithin;

    private MapPinExtras(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Map", "Pin Extras", true,
            "Add to TalmeVik UI's pin dialog a size and a switch for sharing at cartography tables, recolor or remove every pin matching the map's search, and carry pin icons, colors and sizes through cartography tables to players with this mod.");
        _farther = cfg.Bind("Map", "Hide Pins Farther Than", 0f, new ConfigDescription(
            "Hide your saved pins farther than this from you on the world map, meters; 0 shows every pin.",
            new AcceptableValueRange<float>(0f, 10000f)));
        _mergeWithin = cfg.Bind("Map", "Merge Duplicates Within", 20f, new ConfigDescription(
            "Merge Duplicates joins same-name pins this many meters apart or closer.",
            new AcceptableValueRange<float>(1f, 500f)));

        Canvas.willRenderCanvases += Scale;
        // Marks a pin as kept off when extras are on and its share switch is off. Because it goes
        // through Look, it reads the same data the card edits.
        PinKinds.KeptOff = pin => PinExtrasOn && Look(pin.m_pos).Hidden;

        // Each patch is a postfix, so it runs only after the game's own table write or read has
        // finished.
        var harmony = new Harmony("cybedex.valheim.lanvilin.pinlooks");
        harmony.Patch(AccessTools.Method(typeof(MapTable), "OnWrite"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(MapPinExtras), nameof(AfterWrite))));
        harmony.Patch(AccessTools.Method(typeof(MapTable), "OnRead", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) }),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(MapPinExtras), nameof(AfterRead))));
    }

    public static IMapPinExtras Create(ConfigFile cfg) => _current = new MapPinExtras(cfg);

    /// <summary>
    /// Snaps a world position to a half-meter grid so small float drift still finds the same look.
    /// For example, (10.3, y, -4.76) becomes (21, -10). The height coordinate is ignored.
    /// </summary>
    private static (int, int) Key(Vector3 pos) => (Mathf.RoundToInt(pos.x * 2), Mathf.RoundToInt(pos.z * 2));

    /// <summary>
    /// Extras work only when the config switch is on and the server rules allow MapSearch. Every
    /// action and postfix checks this.
    /// </summary>
    private bool PinExtrasOn => _enabled.Value && ServerRules.Allows("MapSearch");

    /// <summary>
    /// These sets track only the pins this class has faded or scaled, so Scale restores alpha or
    /// scale only on pins it changed itself.
    /// </summary>
    private readonly HashSet<Minimap.PinData> _hidden = new(), _scaled = new();
    /// <summary>
    /// A pin with size 1 and sharing on has no entry here, so the map and the saved string hold
    /// only non-default looks.
    /// </summary>
    private readonly Dictionary<(int, int), (float Size, bool Hidden)> _looks = new();
    /// <summary>
    /// The player whose custom data _looks was last loaded from. When it changes, Load reloads.
    /// </summary>
    private Player _for;

    private (float Size, bool Hidden) Look(Vector3 pos)
    {
        Load();
        // A missing key means the default look: size 1, shared.
        return _looks.TryGetValue(Key(pos), out var look) ? look : (1f, false);
    }

    private void SetLook(Vector3 pos, float size, bool hidden)
    {
        Load();
        // Resetting a pin to default removes its entry, which keeps the saved string short.
        if (Mathf.Approximately(size, 1f) && !hidden) _looks.Remove(Key(pos));
        else _looks[Key(pos)] = (size, hidden);
        // The whole map is written back on each change, in the form "x,z=size,hidden". For
        // example, "21,-10=1.5,1" is size 1.5 with sharing off. Without a local player, the change
        // stays in memory only.
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.m_customData[DataKey] = string.Join(";", _looks.Select(pair =>
                string.Format(CultureInfo.InvariantCulture, "{0},{1}={2:0.##},{3}", pair.Key.Item1, pair.Key.Item2, pair.Value.Size, pair.Value.Hidden ? 1 : 0)));
    }

    private void Load()
    {
        var player = Player.m_localPlayer;
        // Returning early when the player is unchanged makes Look cheap enough to call every
        // frame. Returning early on null keeps the last loaded data.
        if (player == null || player == _for) return;
        _for = player;
        _looks.Clear();
        if (!player.m_customData.TryGetValue(DataKey, out var text)) return;
        foreach (var part in text.Split(';'))
        {
            var equal = part.IndexOf('=');
            // An entry with no '=', or with '=' first, yields empty arrays and is skipped. A
            // malformed number is skipped by TryParse. Hidden counts as true only when the field
            // is exactly "1".
            var key = equal > 0 ? part.Substring(0, equal).Split(',') : Array.Empty<string>();
            var fields = equal > 0 ? part.Substring(equal + 1).Split(',') : Array.Empty<string>();
            if (key.Length == 2 && fields.Length == 2
                && int.TryParse(key[0], out var x) && int.TryParse(key[1], out var z)
                && float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var size))
                _looks[(x, z)] = (size, fields[1] == "1");
        }
    }

    public void Tick()
    {
        var view = SeneaLUI.Patches.MapPatches.View;
        // When extras are off or the map view is incomplete, both panels are hidden and nothing
        // else runs this frame.
        if (!PinExtrasOn || view == null || view._overlay == null || view._dialog == null)
        {
            Show(_card, false);
            Show(_bulk, false);
            return;
        }
        // The UI is rebuilt when the map view instance changes, because the card and panel are
        // children of that view's dialog and overlay.
        if (view != _view || _card == null)
        {
            _view = view;
            Build(view);
        }
        Dialog(view._dialog);
        Bulk();
    }

    private static void Show(RectTransform rt, bool on)
    {
        // SetActive is called only when the state actually differs, since Tick calls this every
        // frame.
        if (rt != null && rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
    }

    // BUILD

    private void Build(MapView view)
    {
        var dialog = view._dialog;
        _card = Ui.Node(dialog._root, "unlocker.pinextras");
        _card.anchorMin = _card.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot sits at the top center, so Dialog places the card's top edge just below the
        // pin dialog.
        _card.pivot = new Vector2(0.5f, 1f);
        _card.sizeDelta = new Vector2(CardW, 176f);
        Ui.Panel(_card, Skin.Sliced(48, Styles.Glass78), Styles.Glass78).raycastTarget = true;
        Caption(_card, Lang.T("MapPinExtras.PinSize", "Pin Size"), 14f);
        // The slider runs from 0.5 to 2 and snaps to steps of 0.05. For example, 1.37 × 20 = 27.4,
        // which rounds to 27, giving 1.35. The pin's share flag is kept as it is.
        _size = new SliderBar(_card, "size", CardW - 28f, 0.5f, 2f, value => { if (_editing != null) SetLook(_editing.m_pos, Mathf.Round(value * 20f) / 20f, Look(_editing.m_pos).Hidden); });
        Ui.Place(_size.Root, 0f, 1f, 14f, -36f, CardW - 28f, 22f);
        Caption(_card, Lang.T("MapPinExtras.ShareAtTables", "Share At Cartography Tables"), 72f);
        // The switch shows sharing, so the stored Hidden flag is its inverse.
        _share = new SwitchBox(_card, "share", on => { if (_editing != null) SetLook(_editing.m_pos, Look(_editing.m_pos).Size, !on); });
        Ui.Place(_share.Root, 1f, 1f, -14f, -70f, 40f, 22f);

        var conform = new GoldButton(_card, "type", CardW - 28f, () => Spread(true));
        conform.SetLabel(Lang.T("MapPinExtras.ApplyToThisType", "Apply To This Type"));
        Ui.Place(conform.Root, 0f, 1f, 14f, -100f, CardW - 28f, 34f);
        Tip(conform.Root, Lang.T("MapPinExtras.ApplyToThisType", "Apply To This Type"),
            Lang.T("MapPinExtras.ApplyToThisTypeTip", "Give every pin of yours with this pin's type its color and size."));
        var conformAll = new GoldButton(_card, "all", CardW - 28f, () => Spread(false));
        conformAll.SetLabel(Lang.T("MapPinExtras.ApplyToAllPins", "Apply To All Pins"));
        Ui.Place(conformAll.Root, 0f, 1f, 14f, -138f, CardW - 28f, 34f);
        Tip(conformAll.Root, Lang.T("MapPinExtras.ApplyToAllPins", "Apply To All Pins"),
            Lang.T("MapPinExtras.ApplyToAllPinsTip", "Give every pin of yours this pin's color and size."));

        _card.gameObject.SetActive(false);

        _bulk = Ui.Node(view._overlay, "unlocker.bulk");
        _bulk.anchorMin = _bulk.anchorMax = _bulk.pivot = Vector2.zero;
        _bulk.anchoredPosition = new Vector2(16f, 104f);
        _bulk.sizeDelta = new Vector2(260f, 122f);
        Ui.Panel(_bulk, Skin.Sliced(48, Styles.Glass78), Styles.Glass78).raycastTarget = true;
        // One swatch per pin color, 26 px apart. Index 0 is drawn in ash and clears the color
        // instead of setting one.
        for (var index = 0; index < MapPins.PinColors.Length; index++)
        {
            // The loop index is copied so each click handler keeps its own color rather than the
            // final value of index.
            var color = index;
            var swatch = Ui.TL(_bulk, "c" + index, 10f + index * 26f, 10f, 22f, 22f);
            Ui.Img(swatch, Skin.Circle(20, new BoxStyle(10f, Color.white, Palette.Clear, 0f)), index == 0 ? Palette.Ash : MapPins.PinColors[index]).raycastTarget = true;
            // Swatches get their click handler first, so the Tip call below reuses that handler
            // instead of replacing it.
            swatch.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => { Click.Play(); Recolor(color); };
            Tip(swatch, index == 0 ? Lang.T("MapPinExtras.ClearColor", "Clear Color") : Lang.T("MapPinExtras.RecolorMatches", "Recolor Matches"),
                index == 0 ? Lang.T("MapPinExtras.ClearColorTip", "Take the color off every pin of yours matching the search.") : Lang.T("MapPinExtras.RecolorMatchesTip", "Give every pin of yours matching the search this color."));
        }
        _remove = new GoldButton(_bulk, "remove", 240f, RemoveMatches);
        Ui.Place(_remove.Root, 0f, 1f, 10f, -42f, 240f, 34f);
        Tip(_remove.Root, Lang.T("MapPinExtras.RemoveMatches", "Remove Matches"), Lang.T("MapPinExtras.RemoveMatchesTip", "Remove every pin of yours matching the search. Click twice: the first click arms it."));
        _merge = new GoldButton(_bulk, "merge", 240f, MergeDuplicates);
        Ui.Place(_merge.Root, 0f, 1f, 10f, -80f, 240f, 34f);
        Tip(_merge.Root, Lang.T("MapPinExtras.MergeDuplicatesTitle", "Merge Duplicates"), Lang.T("MapPinExtras.MergeDuplicatesTip", "Of the pins matching the search, keep one of each name within the Merge Duplicates Within distance of another (20 meters unless changed) and remove the rest."));

        _bulk.gameObject.SetActive(false);
    }

    private static void Caption(RectTransform parent, string text, float top)
    {
        var label = Ui.Label(parent, "l" + top, TextStyles.CardLabel, 0f, 14f, top + TextStyles.CardLabel.Baseline(1.3f), CardW - 80f, TextAlignmentOptions.TopLeft);
        label.text = text; label.raycastTarget = false;
    }

    private static void Tip(RectTransform target, string title, string body)
    {
        // Reusing an existing UIInputHandler keeps any click handler already set on the target.
        var handler = target.gameObject.GetComponent<UIInputHandler>() ?? target.gameObject.AddComponent<UIInputHandler>();
        var tip = new Tip();
        handler.m_onPointerEnter = _ => Tooltip.Show(target, () => SeneaLUI.Inv.Tips.Text(tip, title, body));
        handler.m_onPointerExit = _ => Tooltip.Hide();
    }

    // SHARED LOOKS

    /// <summary>Keep the card under the open pin dialog, and load the edited pin's size and share switch whenever the edited pin changes.</summary>
    private void Dialog(PinDialog dialog)
    {
        // The card is shown only while the dialog is open on a pin. Clearing _editing makes the
        // next open reload the slider and switch.
        var open = dialog._open && dialog._edit != null;
        Show(_card, open);
        if (!open) { _editing = null; return; }
        var panel = dialog._panel;
        _card.anchorMin = panel.anchorMin;
        _card.anchorMax = panel.anchorMax;
        var size = panel.rect.size;
        // The panel's anchoredPosition is its pivot point, so this places the card at the panel's
        // horizontal center, 8 px below its bottom edge. For example, with pivot y 0.5, height 400
        // and y 0, the card's top is at -208.
        _card.anchoredPosition = new Vector2(panel.anchoredPosition.x + (0.5f - panel.pivot.x) * size.x,
            panel.anchoredPosition.y - size.y * panel.pivot.y - 8f);
        // Values are loaded only when the edited pin changes, so the user's input is not
        // overwritten every frame.
        if (_editing != dialog._edit)
        {
            _editing = dialog._edit;
            var look = Look(_editing.m_pos);
            _size.Set(look.Size);
            _share.Set(!look.Hidden);
        }
        _share.Tick();
    }

    private static IEnumerable<Minimap.PinData> OwnPins() =>
        Minimap.instance == null ? Array.Empty<Minimap.PinData>()
            : Minimap.instance.m_pins.Where(pin => pin.m_save && pin.m_ownerID == 0);

    /// <summary>Give every pin of yours with the edited pin's type (or every pin of yours, on request) its color and size.</summary>
    private void Spread(bool sameType)
    {
        if (_editing == null || Player.m_localPlayer == null) return;
        var color = MapPins.ColorOf(_editing.m_pos);
        var size = Look(_editing.m_pos).Size;
        // The color and size come from the edited pin. Each pin keeps its own share flag. The
        // query is turned into a list before the loop, so the loop walks a fixed snapshot of the
        // pins.
        foreach (var pin in OwnPins().Where(pin => !sameType || pin.m_type == _editing.m_type).ToList())
        {
            MapPins.SetColor(Player.m_localPlayer, pin.m_pos, color);
            SetLook(pin.m_pos, size, Look(pin.m_pos).Hidden);
            MapPins.Invalidate(pin);
        }
        Click.Play();
    }

    // BULK

    private MapView _view;
    private RectTransform _card;
    private SliderBar _size;
    private SwitchBox _share;
    private Minimap.PinData _editing;
    private RectTransform _bulk;
    private GoldButton _remove, _merge;
    private string _bulkTerm = "";
    private float _removeArmed;

    private List<Minimap.PinData> Matches()
    {
        // An empty term matches nothing, so the bulk actions never reach every pin.
        if (_bulkTerm.Length == 0) return new List<Minimap.PinData>();
        // Pin names are lowercased and null names are treated as empty. The term is used as it is.
        return OwnPins().Where(pin => (pin.m_name ?? "").ToLowerInvariant().Contains(_bulkTerm)).ToList();
    }

    /// <summary>Trail the search box: show while it holds a term, and keep the bulk labels counting the matches as it narrows.</summary>
    private void Bulk()
    {
        _bulkTerm = MapSearch.Term;
        var matches = _bulkTerm.Length == 0 ? 0 : Matches().Count;
        Show(_bulk, matches > 0);
        // Once nothing matches, a pending Remove arm is dropped, so an old first click cannot
        // combine with a later one.
        if (matches == 0) { _removeArmed = 0f; return; }
        // The button stays armed until the deadline that RemoveMatches set.
        var armed = Time.unscaledTime < _removeArmed;
        _remove.SetLabel(armed ? Lang.F("MapPinExtras.ClickAgainToRemove", "Click Again To Remove {0}", matches) : Lang.N("MapPinExtras.RemoveMatching", matches, "Remove {0} Matching Pin", "Remove {0} Matching Pins"));
        var duplicates = Duplicates().Count;
        _merge.SetLabel(duplicates > 0 ? Lang.N("MapPinExtras.MergeDuplicates", duplicates, "Merge {0} Duplicate", "Merge {0} Duplicates") : Lang.T("MapPinExtras.NoDuplicates", "No Duplicates"));
        _merge.SetEnabled(duplicates > 0);
    }

    /// <summary>
    /// A greedy pass: each match is compared only against pins already kept. With three same-name
    /// pins at 0, 15 and 30 m and a 20 m limit, the one at 15 is dropped, but the one at 30 is kept
    /// because it is 30 m from the only kept pin.
    /// </summary>
    private List<Minimap.PinData> Duplicates()
    {
        var kept = new List<Minimap.PinData>();
        var drop = new List<Minimap.PinData>();
        foreach (var pin in Matches())
        {
            if (kept.Any(other => string.Equals(other.m_name, pin.m_name, StringComparison.OrdinalIgnoreCase) && Utils.DistanceXZ(other.m_pos, pin.m_pos) <= _mergeWithin.Value))
                drop.Add(pin);
            else
                kept.Add(pin);
        }
        return drop;
    }

    private void MergeDuplicates()
    {
        foreach (var pin in Duplicates()) Minimap.instance.RemovePin(pin);
        // The pin view is asked to refresh after removal so the removed pins stop showing.
        if (_view != null && _view.Mm != null) MapView.RequestPins(_view.Mm);
    }

    private void Recolor(int color)
    {
        if (Player.m_localPlayer == null) return;
        foreach (var pin in Matches())
        {
            MapPins.SetColor(Player.m_localPlayer, pin.m_pos, color);
            MapPins.Invalidate(pin);
        }
    }

    private void RemoveMatches()
    {
        // The first click arms the button for 4 seconds of unscaled time and removes nothing. A
        // second click inside that window removes the matches and disarms the button.
        if (Time.unscaledTime >= _removeArmed) { _removeArmed = Time.unscaledTime + 4f; return; }
        _removeArmed = 0f;
        foreach (var pin in Matches()) Minimap.instance.RemovePin(pin);
        if (_view != null && _view.Mm != null) MapView.RequestPins(_view.Mm);
    }

    // SCALING AND HIDING

    /// <summary>Just before the canvases render, size each plotted pin's icon and fade a saved pin farther than the cutoff to zero alpha.</summary>
    private void Scale()
    {
        if (Minimap.instance == null) return;
        var player = Player.m_localPlayer;
        // A cutoff of 0 turns fading off. It is also used when extras are off or there is no
        // player, which also keeps the player dereference below from ever running on null.
        var cutoff = PinExtrasOn && player != null ? _farther.Value : 0f;
        foreach (var entry in MapPins.Uis)
        {
            var pin = entry.Key;
            var ui = entry.Value;
            var group = ui.Group;
            if (group != null)
            {
                // Only saved pins are faded. Other plotted pins stay visible at any distance.
                if (cutoff > 0f && pin.m_save && Utils.DistanceXZ(pin.m_pos, player.transform.position) > cutoff)
                {
                    group.alpha = 0f;
                    _hidden.Add(pin);
                }
                else if (_hidden.Remove(pin)) group.alpha = ui.Alpha;
            }

            var icon = ui.Icon;
            if (icon == null) continue;
            // When extras are off, every size is treated as 1, so any scale applied earlier is
            // reset through _scaled.
            var size = PinExtrasOn ? Look(pin.m_pos).Size : 1f;
            if (!Mathf.Approximately(size, 1f))
            {
                icon.rectTransform.localScale = Vector3.one * size;
                _scaled.Add(pin);
            }
            else if (_scaled.Remove(pin)) icon.rectTransform.localScale = Vector3.one;
        }
    }

    // TABLES

    /// <summary>After writing to a table, store the icons, colors, sizes and types of your shared pins on the table's ZDO.</summary>
    private static void AfterWrite(MapTable __instance, ItemDrop.ItemData item)
    {
        var extras = _current;
        var player = Player.m_localPlayer;
        var view = __instance.m_nview;
        // Runs only when the write involved no item and the player has access to the table's ward
        // area.
        if (extras == null || !extras.PinExtrasOn || item != null || player == null || view == null || !view.IsValid() || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
        // The table's existing entries are kept, and this player's pins replace those at the same
        // keys.
        var looks = Parse(view.GetZDO().GetString(TableKey, ""));
        foreach (var pin in OwnPins())
        {
            var look = extras.Look(pin.m_pos);
            // Pins with sharing turned off never reach the table.
            if (look.Hidden) continue;
            var custom = MapPins.CustomOf(pin.m_pos);
            var color = MapPins.ColorOf(pin.m_pos);
            var type = PinKinds.IndexOf(pin.m_type);
            // Only pins with something beyond the defaults are stored: a custom icon, a color, a
            // size other than 1, or a known type. Each value has the form
            // "custom,color,size,type".
            if (custom != 0 || color != 0 || !Mathf.Approximately(look.Size, 1f) || type >= 0)
                looks[Key(pin.m_pos)] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.##},{3}", custom, color, look.Size, type);
        }
        // If the merged data would exceed the limit, the table keeps its old string.
        if (looks.Count > MaxTableEntries) return;
        // Ownership of the ZDO is claimed before the string is set on it.
        view.ClaimOwnership();
        view.GetZDO().Set(TableKey, string.Join(";", looks.Select(pair => $"{pair.Key.Item1},{pair.Key.Item2}={pair.Value}")));
    }

    /// <summary>Apply the table's looks over the pins just filled; what the client already holds for a pin stays.</summary>
    private static void AfterRead(MapTable __instance, ItemDrop.ItemData item)
    {
        var extras = _current;
        var player = Player.m_localPlayer;
        var view = __instance.m_nview;
        // The same gates as AfterWrite apply, except the ward check, so any player with extras on
        // can read looks that others shared.
        if (extras == null || !extras.PinExtrasOn || item != null || player == null || view == null || !view.IsValid() || Minimap.instance == null) return;
        var looks = Parse(view.GetZDO().GetString(TableKey, ""));
        if (looks.Count == 0) return;
        // All saved pins are checked, not only the player's own, since a table read can fill in
        // pins from others.
        foreach (var pin in Minimap.instance.m_pins.Where(pin => pin.m_save))
        {
            if (!looks.TryGetValue(Key(pin.m_pos), out var text)) continue;
            var fields = text.Split(',');
            if (fields.Length != 4) continue;
            // Each table value is applied only where the client has nothing of its own: custom
            // icon and color when they are 0, size when it is 1. Sizes are clamped to the slider's
            // range of 0.5 to 2.
            if (int.TryParse(fields[0], out var custom) && custom > 0 && MapPins.CustomOf(pin.m_pos) == 0)
                MapPins.SetCustom(player, pin.m_pos, custom);
            if (int.TryParse(fields[1], out var color) && color > 0 && MapPins.ColorOf(pin.m_pos) == 0)
                MapPins.SetColor(player, pin.m_pos, color);
            if (float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var size) && !Mathf.Approximately(size, 1f) && Mathf.Approximately(extras.Look(pin.m_pos).Size, 1f))
                extras.SetLook(pin.m_pos, Mathf.Clamp(size, 0.5f, 2f), extras.Look(pin.m_pos).Hidden);
            // Only pins still of type Icon3 are retyped, and only when the index falls inside
            // PinKinds.Names.
            if (int.TryParse(fields[3], out var index) && index >= 0 && index < PinKinds.Names.Length && pin.m_type == Minimap.PinType.Icon3)
                pin.m_type = PinKinds.Of(PinKinds.Names[index]);
            MapPins.Invalidate(pin);
        }
    }

    /// <summary>
    /// Turns "x,z=value;..." into a map from grid key to the raw value text. Entries without a
    /// valid key are skipped, and a later entry with the same key replaces an earlier one.
    /// </summary>
    private static Dictionary<(int, int), string> Parse(string text)
    {
        var looks = new Dictionary<(int, int), string>();
        foreach (var part in (text ?? "").Split(';'))
        {
            var equal = part.IndexOf('=');
            var key = equal > 0 ? part.Substring(0, equal).Split(',') : Array.Empty<string>();
            if (key.Length == 2 && int.TryParse(key[0], out var x) && int.TryParse(key[1], out var z))
                looks[(x, z)] = part.Substring(equal + 1);
        }
        return looks;
    }
}

/// <summary>
/// Exposes only Tick, which drives the per-frame updates of the pin card and bulk panel.
/// </summary>
internal interface IMapPinExtras
{
    void Tick();
}
