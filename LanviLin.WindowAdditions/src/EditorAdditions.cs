/*
 * Adds tools to SeneaL UI's HUD editor. It adds an Other mode beside HUD and Tab, lock and pick
 * toggles, line-up and even spacing of picked elements, copy and paste of an element's look,
 * frames fitted to their elements, and a draggable settings panel. Where SeneaL UI has its own
 * objects list with the expected private fields, these tools go into that list's rows and footer;
 * otherwise a separate Elements panel on its own canvas holds them. Tick runs Step each frame to
 * build lazily and sync state, and LateTick re-applies the Others state and locks after SeneaL
 * UI's update. Four handlers on Canvas.willRenderCanvases correct frames, the settings panel,
 * hidden targets and listed targets just before drawing. An exception in Step or KeepListsInMode
 * sets _broken, which stops Tick, LateTick, FitFrames and KeepListsInMode for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin;

/// <summary>
/// Built only through Create, since the constructor is private; one instance holds all the state
/// below for the whole session.
/// </summary>
internal sealed class EditorAdditions : IEditorBridge
{
    /// <summary>
    /// Master switch from the "Editor Additions" setting; Ready is false while it is off, and Step
    /// then hides the bar button too.
    /// </summary>
    private readonly ConfigEntry<bool> _enabled;
    /// <summary>
    /// Keys of locked elements as one string, joined with "; " and sorted; LockedKeys parses it
    /// again on every call.
    /// </summary>
    private readonly ConfigEntry<string> _locked;
    /// <summary>
    /// Whether the Elements panel is open, kept across sessions and flipped by the bar button.
    /// </summary>
    private readonly ConfigEntry<bool> _panelOpen;
    /// <summary>
    /// Kept copy of the editor's _showAll, written when the Others button is clicked and forced
    /// back onto the editor by KeepOthers.
    /// </summary>
    private readonly ConfigEntry<bool> _showOthers;
    private readonly ConfigEntry<bool> _fitFrames;
    /// <summary>
    /// Set once FitFrames throws; frame fitting then stays off while everything else keeps running.
    /// </summary>
    private bool _fitBroken;
    /// <summary>
    /// The Others button's input handler that already has the click listener, so a listener is
    /// added again only when SeneaL UI replaces that button.
    /// </summary>
    private UIInputHandler _othersHooked;
    private readonly ManualLogSource _log;
    private readonly ConfigFile _cfg;

    /// <summary>
    /// Unscaled panel size; Fit scales the panel and uses PanelHeight as the upper bound of its
    /// height.
    /// </summary>
    private const float PanelWidth = 300f;
    private const float PanelHeight = 600f;
    private const float RowHeight = 28f;
    private const float Pad = 12f;
    /// <summary>
    /// X of the Elements button when the bar has no Others button; BarStep is its offset to the
    /// right of an Others button.
    /// </summary>
    private const float BarSlot = 478f;
    private const float BarStep = 44f;

    private bool _broken;
    /// <summary>
    /// Overlay canvas holding the Elements panel; once set, BuildPanel does not run again.
    /// </summary>
    private GameObject _canvas;
    /// <summary>
    /// The editor bar the Elements button was built on; when SeneaL UI builds a different bar, Step
    /// builds the button again.
    /// </summary>
    private RectTransform _bar;
    /// <summary>
    /// Last target array seen; it is compared by reference to notice when SeneaL UI replaces the
    /// array.
    /// </summary>
    private EditTarget[] _targets;
    /// <summary>
    /// Last panel height laid out by Fit; -1 forces a new layout, which is how pick changes show or
    /// hide the line-up list.
    /// </summary>
    private float _fitted;
    private Tb _button;
    private RectTransform _panel;
    private SearchBox _search;
    private ScrollBox _scroll;
    /// <summary>
    /// Element whose sample content this class turned on, so that exactly that one is turned off
    /// again.
    /// </summary>
    private Elem _demoOn;
    private ElementSelect _align;
    private bool _alignShown;
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Keys of picked elements in the order they were picked; the first one is the reference that
    /// Arrange lines the rest up to.
    /// </summary>
    private readonly List<string> _picked = new();
    private bool _targetsBroken;
    private OwnerSwitch _modes;
    private RectTransform _modesBar;
    /// <summary>
    /// Starts at -1 so the first Modes call sets the switch and marks the list dirty.
    /// </summary>
    private int _modeShown = -1;
    private ElementMode _listedMode = (ElementMode)(-1);
    /// <summary>
    /// True while Other mode is chosen; SeneaL UI's own mode flag only tells HUD from Tab.
    /// </summary>
    private bool _other;
    /// <summary>
    /// Selection index ShowSample last handled; -1 makes it handle the next selection even if the
    /// index is unchanged.
    /// </summary>
    private int _seenSel = -1;
    /// <summary>
    /// Search text, trimmed and lowercased, matched against row titles in Rebuild.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// When set, the next visible Step rebuilds every row; mode, filter, panel and target changes
    /// set it.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Set by the first hand drag of the panel; from then on Fit stops moving the panel aside.
    /// </summary>
    private bool _panelMoved;
    private RectTransform _inspHooked;
    /// <summary>
    /// Wanted anchored position of the settings panel after a hand drag, in its parent's units;
    /// PlaceInspector applies it before each draw.
    /// </summary>
    private Vector2 _inspAt;
    private bool _inspMoved;
    /// <summary>
    /// Drag callbacks of each frame and handle from before its element was locked, restored on
    /// unlock; cleared when the target array changes, together with the old targets.
    /// </summary>
    private readonly Dictionary<RectTransform, (Action<Vector2>, Action<Vector2>, Action)> _original = new();
    /// <summary>
    /// Serialized place, size and glue values per locked element key, captured the first time
    /// LateTick sees the element locked.
    /// </summary>
    private readonly Dictionary<string, string[]> _lockedPlace = new();

    /// <summary>
    /// Private fields of SeneaL UI's editor and settings panel, found by name; AccessTools.Field
    /// gives null when a name is missing, and every use below checks for null.
    /// </summary>
    private static readonly FieldInfo InspectorField =
        AccessTools.Field(typeof(HudEditor), "_insp");
    private static readonly FieldInfo InspectorMap =
        InspectorField == null ? null : AccessTools.Field(InspectorField.FieldType, "_map");
    private static readonly FieldInfo InspectorOptions =
        InspectorField == null ? null : AccessTools.Field(InspectorField.FieldType, "_opts");
    /// <summary>
    /// Read with a null instance in AttachInMode, so it is a static list of attachment candidates.
    /// </summary>
    private static readonly FieldInfo AttachCandidates =
        AccessTools.Field(typeof(EditTarget), "Candidates");
    /// <summary>
    /// Names of Elem fields that make up a look; a name that Elem lacks is skipped, since
    /// AccessTools.Field then returns null.
    /// </summary>
    private static readonly string[] LookFields =
    {
        "Size", "TextK", "AlphaK", "BackK", "Variant", "Readout", "CapSide", "CapColor",
        "CapStyle", "CapSize", "Ticks", "VerticalE", "ReverseE", "Fixed", "Angle", "Thick",
        "LenLo", "LenHi", "LenAt", "TintS", "AccentS", "HideEmptyK", "Anim", "Style",
        "Transp", "ReadAt", "KeyShow", "Lack",
    };
    /// <summary>
    /// Null until the first copy, so PasteLook refuses until something was copied; _lookFrom keeps
    /// the source's name for the toast.
    /// </summary>
    private Dictionary<string, object> _look;
    private string _lookFrom;

    /// <summary>
    /// The editor's objects list and the four of its members that ExtendObjects reads;
    /// SeneaLListsObjects accepts the list only when all four have the expected types.
    /// </summary>
    private static readonly FieldInfo ObjectsField =
        typeof(HudEditor).GetField("_objects",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
    private static readonly Type ObjectsType = ObjectsField?.FieldType;
    private static readonly PropertyInfo ObjectsOpen =
        ObjectsType == null ? null : AccessTools.Property(ObjectsType, "Open");
    private static readonly FieldInfo ObjectsPop =
        ObjectsType == null ? null : AccessTools.Field(ObjectsType, "_pop");
    private static readonly FieldInfo ObjectsRows =
        ObjectsType == null ? null : AccessTools.Field(ObjectsType, "_rows");
    private static readonly FieldInfo ObjectsList =
        ObjectsType == null ? null : AccessTools.Field(ObjectsType, "_list");
    // True when SeneaL UI has its own objects list with the fields this plugin extends;
    // then that list gets the tools instead of a separate Elements panel.
    private static readonly bool SeneaLListsObjects =
        ObjectsField != null
        && ObjectsOpen?.PropertyType == typeof(bool)
        && ObjectsPop?.FieldType == typeof(RectTransform)
        && ObjectsRows?.FieldType == typeof(List<GameObject>)
        && ObjectsList?.FieldType == typeof(List<int>);
    private const float ToolGap = 6f;
    /// <summary>
    /// Width of each line-up button; the footer grid holds three per row, 108 wide with 6 between.
    /// </summary>
    private const float GridWidth = 108f;
    private RectTransform _objectsTools;
    private RectTransform _arrangeGrid;
    /// <summary>
    /// List popup the footer was built into; a different popup means SeneaL UI built a new list, so
    /// BuildFooter runs again.
    /// </summary>
    private RectTransform _toolsPop;
    /// <summary>
    /// Height this class last gave the popup; a differing height means SeneaL UI resized it, and -1
    /// means nothing was set yet.
    /// </summary>
    private float _popSet = -1f;
    /// <summary>
    /// The popup's height without the footer, as SeneaL UI set it, so the footer height is always
    /// added to that and not to a height already grown.
    /// </summary>
    private float _listHeight;
    private bool _arrangeShown;
    /// <summary>
    /// First row's instance ID and the row count, used together as a fingerprint that changes when
    /// SeneaL UI rebuilds the list.
    /// </summary>
    private int _rowCount = -1;
    private int _firstRow;

    /// <summary>
    /// Canvas.willRenderCanvases is a static Unity event raised before canvases draw, so the four
    /// handlers added here run every frame whether or not Tick is called.
    /// </summary>
    private EditorAdditions(ConfigFile cfg, ConfigEntry<bool> enabled, ConfigEntry<string> locked, ConfigEntry<bool> panelOpen,
        ConfigEntry<bool> showOthers, ConfigEntry<bool> fitFrames, ManualLogSource log)
        : base()
    {
        _cfg = cfg;
        _showOthers = showOthers;
        _fitFrames = fitFrames;
        Canvas.willRenderCanvases += FitFrames;
        _enabled = enabled;
        _locked = locked;
        _panelOpen = panelOpen;
        _log = log;
        Canvas.willRenderCanvases += PlaceInspector;
        Canvas.willRenderCanvases += HideForOther;
        Canvas.willRenderCanvases += KeepListsInMode;
    }

    /// <summary>
    /// Binds the five settings under "HUD Editor"; the three marked Browsable = false hold state
    /// kept by the plugin and are hidden from the configuration manager.
    /// </summary>
    public static EditorAdditions Create(ConfigFile cfg, ManualLogSource log)
    {
        var enabled = cfg.Bind("HUD Editor", "Editor Additions", true,
            "Add an Elements button to SeneaL UI's HUD editor bar: a list of every element with search, show and lock; clicking one opens its settings panel and shows it with sample content where SeneaL UI has one.");
        var locked = cfg.Bind("HUD Editor", "Locked Elements", "", new ConfigDescription(
            "Elements locked in the HUD editor, kept by the mod.",
            null,
            new ConfigurationManagerAttributes { Browsable = false }));
        var panelOpen = cfg.Bind("HUD Editor", "Elements Panel Open", false,
            new ConfigDescription("Whether the Elements panel was open, kept by the mod.",
            null,
            new ConfigurationManagerAttributes { Browsable = false }));
        var showOthers = cfg.Bind("HUD Editor", "Show Other Elements", false,
            new ConfigDescription(
                "The state of the HUD editor's Others button, kept by the mod so it stays as you set it.",
                null,
                new ConfigurationManagerAttributes { Browsable = false }));
        var fitFrames = cfg.Bind("HUD Editor", "Frames Match Elements", true,
            "Draw each frame in SeneaL UI's HUD editor exactly around its element instead of 5 units outside it, so elements placed edge to edge show frames that touch rather than overlap.");

        _ = HudEditor.Open;
        ElementContent.Bind(cfg);
        return new EditorAdditions(cfg, enabled, locked, panelOpen, showOthers, fitFrames, log);
    }

    /// <summary>
    /// Read fresh on each use, so every caller sees SeneaL UI's current instance, which may still
    /// be null.
    /// </summary>
    private static HudEditor Editor => HudEditor._i;

    /// <summary>
    /// Hands out the editor even when it returns false, so Step can act on a missing or half-built
    /// editor; ServerRules can turn the whole feature off.
    /// </summary>
    private bool Ready(out HudEditor editor)
    {
        editor = Editor;
        // The editor's instance stays around once built, so it is not required to be open here.
        return _enabled.Value && ServerRules.Allows("EditorAdditions") && editor != null && editor._built && editor._targets != null && editor._bar != null;
    }

    /// <summary>
    /// One exception ends all additions for the session and hides the panel, so a fault cannot
    /// repeat every frame; SeneaL UI's editor keeps working.
    /// </summary>
    public void Tick()
    {
        if (_broken) return;
        try { Step(); }
        catch (Exception e)
        {
            _broken = true;
            if (_canvas != null) _canvas.SetActive(false);
            _log.LogWarning("The HUD editor additions stopped after an error and stay off until the game restarts; SeneaL UI's editor is unaffected: " + e);
        }
    }

    /// <summary>
    /// Order matters here: the Others button is hooked, the targets are wrapped and the panel is
    /// built before Modes, and the panel becomes visible before rows are laid out and synced.
    /// </summary>
    private void Step()
    {
        if (!Ready(out var editor))
        {
            if (_canvas != null) _canvas.SetActive(false);
            // The button is hidden only when the setting or server rules turn the feature off, not
            // while the editor is merely unbuilt.
            if (_button != null && _button.Root != null && (!_enabled.Value || !ServerRules.Allows("EditorAdditions")))
                _button.Root.gameObject.SetActive(false);
            return;
        }

        var listsObjects = SeneaLListsObjects;
        if (!listsObjects && (_button == null || _button.Root == null || _bar != editor._bar)) BuildButton(editor);
        if (!listsObjects && !_button.Root.gameObject.activeSelf) _button.Root.gameObject.SetActive(true);
        var othersRoot = editor._othersBtn == null ? null : editor._othersBtn.Root;
        // The Elements button follows the Others button: one BarStep to its right when Others
        // shows, e.g. Others at 430 puts it at 474, or in its place when Others is hidden.
        if (!listsObjects && othersRoot != null)
        {
            var at = othersRoot.gameObject.activeSelf
                ? othersRoot.anchoredPosition.x + BarStep
                : othersRoot.anchoredPosition.x;
            if (_button.Root.anchoredPosition.x != at)
                _button.Root.anchoredPosition = new Vector2(at, _button.Root.anchoredPosition.y);
        }
        HookOthers(editor);
        KeepOthers(editor);
        HookInspector(editor);
        // A new target array means SeneaL UI rebuilt its targets, so wrapping, saved drag handlers
        // and rows are all redone.
        if (_targets != editor._targets)
        {
            // Swap in a subclass per target so the panel opens fully for our elements too.
            if (!_targetsBroken)
            {
                // Each target that ElementTarget.Ours accepts is replaced in place in the editor's
                // own array by an ElementTarget built from its _rig; after one failure no more
                // attempts are made, and the rest keeps running.
                try
                {
                    for (var i = 0; i < editor._targets.Length; i++)
                        if (ElementTarget.Ours(editor._targets[i]))
                            editor._targets[i] = new ElementTarget(((ExtTarget)editor._targets[i])._rig);
                }
                catch (Exception e)
                {
                    _targetsBroken = true;
                    _log.LogWarning("This plugin's elements could not get their full settings panels; they keep SeneaL UI's plain one: " + e.GetBaseException().Message);
                }
            }
            _targets = editor._targets;
            _original.Clear();
            _dirty = true;
        }
        // Built even when SeneaL UI lists objects itself, so _search, _scroll and _panel always
        // exist once past this line.
        if (_canvas == null) BuildPanel(editor);
        Modes(editor);
        // The separate panel shows only without SeneaL UI's objects list, with the editor open and
        // the panel toggled on.
        var visible = !listsObjects && editor._open && _panelOpen.Value;
        if (_canvas.activeSelf != visible) _canvas.SetActive(visible);

        // On close the sample is turned off and _seenSel reset, so the same selection gets its
        // sample again when the editor reopens.
        if (!editor._open)
        {
            if (_demoOn != null) { HudEditor.SetDemo(_demoOn, false); _demoOn = null; }
            _seenSel = -1;
            return;
        }
        if (listsObjects) ExtendObjects(editor);
        else _button.SetLit(_panelOpen.Value);
        // Runs while the editor is open even if the panel is hidden, so samples also work with
        // SeneaL UI's own list.
        ShowSample(editor);
        if (!visible) return;

        Fit(editor);
        _search.Tick(false);

        if (_dirty) Rebuild(editor);
        // Rows read lock and pick state every frame, so changes made from other places show at
        // once.
        foreach (var row in _rows)
            row.Sync(editor, Locked(editor._targets[row.Index]), Picked(editor._targets[row.Index]));
        if (_align != null && _alignShown) _align.Tick(_canvas.GetComponent<Canvas>());
        // The rows scroll only while the line-up list is closed.
        if (_align == null || !_align.Open) _scroll.Tick(editor);
    }

    // Picked elements line up and space relative to whichever one was picked first.
    private bool Picked(EditTarget t) => t.E != null && _picked.Contains(t.E.Key);

    /// <summary>
    /// Remove returns false when the key is absent, and then the key is appended, so _picked keeps
    /// the order of picking; _fitted is reset so Fit shows or hides the line-up list.
    /// </summary>
    private void TogglePick(EditTarget t)
    {
        if (t.E == null) return;
        if (!_picked.Remove(t.E.Key)) _picked.Add(t.E.Key);
        _fitted = -1f;
    }

    // Listed in the order Arrange takes them; the last clears the picks.
    private static string[] AlignNames => new[]
    {
        Lang.T("EditorAdditions.AlignLeft", "Align Left Edges"),
        Lang.T("EditorAdditions.AlignCentersAcross", "Align Centers Across"),
        Lang.T("EditorAdditions.AlignRight", "Align Right Edges"),
        Lang.T("EditorAdditions.AlignTop", "Align Top Edges"),
        Lang.T("EditorAdditions.AlignCentersDown", "Align Centers Down"),
        Lang.T("EditorAdditions.AlignBottom", "Align Bottom Edges"),
        Lang.T("EditorAdditions.SpaceAcross", "Space Evenly Across"),
        Lang.T("EditorAdditions.SpaceDown", "Space Evenly Down"),
        Lang.T("EditorAdditions.ClearPicked", "Clear Picked Elements"),
    };

    /// <summary>
    /// The how values 0–5 align to the first picked element, 6 and 7 space across and down, and 8
    /// clears; fewer than two movable picks do nothing.
    /// </summary>
    private void Arrange(HudEditor editor, int how)
    {
        if (how == 8)
        {
            _picked.Clear();
            _fitted = -1f;
            return;
        }
        // Glued elements are left out, and the rest keep pick order, so p[0] and frames[0] are the
        // reference element, which is never moved.
        var p = editor._targets
            .Where(t => Picked(t) && !t.E.Glued)
            .OrderBy(t => _picked.IndexOf(t.E.Key))
            .ToList();
        if (p.Count < 2) return;

        var frames = p.Select(t => t.Frame()).ToList();
        var first = frames[0];

        // Sorted by center, then laid end to end from the lowest edge with equal gaps. Example:
        // across, A at xMin 0 width 100, B width 50, C at xMin 500 width 100: span 600, used 250,
        // gap 175; A stays at 0, B goes to 275 and C stays at 500.
        if (how >= 6)
        {
            // Space evenly between the outer edges of the outermost two.
            var across = how == 6;
            var order = Enumerable.Range(0, p.Count)
                .OrderBy(i => across ? frames[i].center.x : frames[i].center.y).ToList();
            var a = frames[order[0]];
            var b = frames[order[order.Count - 1]];
            var span = across ? b.xMax - a.xMin : b.yMax - a.yMin;
            var used = order.Sum(i => across ? frames[i].width : frames[i].height);
            var gap = (span - used) / (order.Count - 1);
            var at = across ? a.xMin : a.yMin;
            foreach (var i in order)
            {
                var from = across ? frames[i].xMin : frames[i].yMin;
                Shift(p[i], across ? new Vector2(at - from, 0f) : new Vector2(0f, at - from));
                at += (across ? frames[i].width : frames[i].height) + gap;
            }
            return;
        }

        // Starts at 1 because the first picked element is the reference; top and bottom use yMax
        // and yMin.
        for (var i = 1; i < p.Count; i++)
        {
            var f = frames[i];
            var delta = how switch
            {
                0 => new Vector2(first.xMin - f.xMin, 0f),
                1 => new Vector2(first.center.x - f.center.x, 0f),
                2 => new Vector2(first.xMax - f.xMax, 0f),
                3 => new Vector2(0f, first.yMax - f.yMax),
                4 => new Vector2(0f, first.center.y - f.center.y),
                _ => new Vector2(0f, first.yMin - f.yMin),
            };
            Shift(p[i], delta);
        }
    }

    // Where an element stands in screen pixels, whether its place is fractions of the screen or
    // only the frame it was last drawn in; then its fraction, like a drag does.
    private static void Shift(EditTarget t, Vector2 delta)
    {
        var e = t.E;
        if (e.PosX == null || e.PosY == null || delta.sqrMagnitude < 0.25f) return;
        Vector2 at;
        if (e.PosX.Value >= 0f && e.PosY.Value >= 0f)
            at = new Vector2(e.PosX.Value * Screen.width, e.PosY.Value * Screen.height);
        else if (e.Grow != null && e.Grow.Value >= 1)
            at = e.GrowPoint(t.Frame());
        else if (e.LiveRef != null)
            at = e.LiveRef.Invoke();
        else return;

        var to = at + delta;
        e.PosX.Value = Mathf.Clamp01(to.x / Screen.width);
        e.PosY.Value = Mathf.Clamp01(to.y / Screen.height);
    }

    // Re-applied after SeneaL UI's own update: the kept Others state, and each lock.
    public void LateTick()
    {
        if (_broken || !Ready(out var editor) || !editor._open || editor._frames == null) return;
        KeepOthers(editor);
        for (var i = 0; i < editor._targets.Length && i < editor._frames.Length; i++)
        {
            var t = editor._targets[i];
            var locked = Locked(t);
            Hold(editor, i, locked);
            if (locked) KeepPlace(t.E); else if (t.E != null) _lockedPlace.Remove(t.E.Key);
        }
    }

    /// <summary>
    /// Runs just before canvases draw, so each active frame is drawn on the element's last drawn
    /// rect even if SeneaL UI moved it earlier in the frame.
    /// </summary>
    private void FitFrames()
    {
        var editor = Editor;
        if (_broken || _fitBroken || !_fitFrames.Value || editor == null || !editor._open
            || editor._frames == null || editor._last == null) return;
        try
        {
            for (var i = 0; i < editor._frames.Length; i++) Fit(editor, i);
        }
        catch (Exception e)
        {
            _fitBroken = true;
            _log.LogWarning("Frames Match Elements stopped after an error and stays off until the game restarts: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Frames that are inactive, beyond _last, or empty are skipped, and unchanged frames are not
    /// written again.
    /// </summary>
    private static void Fit(HudEditor editor, int i)
    {
        var rect = editor._frames[i];
        if (rect == null || !rect.gameObject.activeSelf || i >= editor._last.Length) return;
        var shown = editor._last[i];
        if (shown.width <= 0f || shown.height <= 0f) return;
        if (rect.anchoredPosition == shown.min && rect.sizeDelta == shown.size) return;
        Ui.Place(rect, 0f, 0f, shown.xMin, shown.yMin, shown.width, shown.height);
    }

    /// <summary>
    /// The listener copies the editor's _showAll into the setting after a click on Others, so
    /// KeepOthers later restores the user's choice.
    /// </summary>
    private void HookOthers(HudEditor editor)
    {
        var toggle = editor._othersBtn == null || editor._othersBtn.Root == null
            ? null
            : editor._othersBtn.Root.GetComponent<UIInputHandler>();
        if (toggle == null || toggle == _othersHooked) return;
        _othersHooked = toggle;
        toggle.m_onLeftClick += _ => { if (Editor != null) _showOthers.Value = Editor._showAll; };
    }

    /// <summary>
    /// Called in both Step and LateTick, so SeneaL UI cannot keep a different Others state for a
    /// frame while open.
    /// </summary>
    private void KeepOthers(HudEditor editor)
    {
        if (editor._open && editor._showAll != _showOthers.Value) editor._showAll = _showOthers.Value;
    }

    /// <summary>
    /// A closed editor counts as HUD mode; Other wins over the editor's tab flag.
    /// </summary>
    private ElementMode CurrentMode(HudEditor editor) => !editor._open
        ? ElementMode.Hud
        : !_other ? (editor._tabMode ? ElementMode.Tab : ElementMode.Hud) : ElementMode.Other;

    /// <summary>
    /// The switch is built again when missing or when SeneaL UI builds a new bar. The switch
    /// position is taken as the mode's integer value, matching its labels HUD, Tab, Other.
    /// </summary>
    private void Modes(HudEditor editor)
    {
        if (!editor._open) _other = false;

        if (_modes == null || _modes.Root == null || _modesBar != editor._bar)
        {
            _modesBar = editor._bar;
            _modes = new OwnerSwitch(editor._bar, "unlocker.mode", new[] { Loc.HudModeHud, Loc.HudModeTab, "Other" }, PickMode, 140f);
            Tooltip.Bind(_modes.Root, () => Tips.Text(new Tip(), Lang.T("EditorAdditions.ModeTitle", "Editor Mode"),
                Lang.T("EditorAdditions.ModeTip", "HUD places what shows in play, Tab what shows with the inventory open, and Other what shows elsewhere, such as the Esc menu.")));
            Ui.Place(_modes.Root, 0f, 0.5f, 204f, 0f, _modes.Width, RowHeight);
            _modeShown = -1;
        }
        // SeneaL UI's own mode switch is hidden; this one takes its place.
        if (editor._modeSw != null && editor._modeSw.Root != null && editor._modeSw.Root.gameObject.activeSelf)
            editor._modeSw.Root.gameObject.SetActive(false);

        var mode = CurrentMode(editor);
        // Published every call so SeneaLHud always knows the editor's current mode.
        SeneaLHud.EditorMode = mode;
        if ((int)mode != _modeShown)
        {
            _modeShown = (int)mode;
            _modes.SetIdx(_modeShown);
            _dirty = true;
        }
        if (editor._open) _modes.Tick();
        // While in Other mode, a selection that is not an Other element is replaced every frame.
        if (_other) SelectInMode(editor, ElementMode.Other);
    }

    /// <summary>
    /// Index 2 leaves the editor in its non-tab mode, since SetMode gets false, and marks Other on
    /// this side.
    /// </summary>
    private void PickMode(int index)
    {
        var editor = Editor;
        if (editor == null) return;
        _other = index == 2;
        editor.SetMode(index == 1);
        if (_other) SelectInMode(editor, ElementMode.Other);
        _dirty = true;
    }

    /// <summary>
    /// Keeps the current selection when it is already an ElementTarget of that mode; else the first
    /// present one is selected, and with none the selection stays. Plain SeneaL UI targets never
    /// match.
    /// </summary>
    private static void SelectInMode(HudEditor editor, ElementMode mode)
    {
        if (editor._sel >= 0 && editor._sel < editor._targets.Length
            && editor._targets[editor._sel] is ElementTarget cur && cur.Mode == mode) return;
        for (var i = 0; i < editor._targets.Length; i++)
            if (editor._targets[i] is ElementTarget t && t.Mode == mode && t.Present)
            {
                editor.Select(i);
                return;
            }
    }

    /// <summary>
    /// In Other mode every frame and handle that is not an Other ElementTarget is hidden and its
    /// _can entry cleared, right before drawing, so SeneaL UI showing them again within the frame
    /// has no effect.
    /// </summary>
    private void HideForOther()
    {
        var editor = Editor;
        if (!_other || editor == null || !editor._open || editor._frames == null || editor._targets == null) return;
        for (var i = 0; i < editor._targets.Length && i < editor._frames.Length; i++)
        {
            var mine = editor._targets[i] as ElementTarget;
            if (mine != null && mine.Mode == ElementMode.Other) continue;
            if (editor._frames[i] != null && editor._frames[i].gameObject.activeSelf)
            {
                editor._frames[i].gameObject.SetActive(false);
                editor._can[i] = false;
            }
            if (editor._handles != null && i < editor._handles.Length && editor._handles[i] != null)
                foreach (var handle in editor._handles[i])
                    if (handle != null && handle.gameObject.activeSelf) handle.gameObject.SetActive(false);
        }
    }

    // SeneaL UI's settings panel lists targets of every mode; each frame it is open, the list
    // is cut down to those in the current mode, and attachment choices follow along.
    private void KeepListsInMode()
    {
        var editor = Editor;
        if (_broken || editor == null || !editor._open || editor._targets == null) return;
        var info = InspectorField?.GetValue(editor);
        if (info == null) return;
        try
        {
            if (InspectorMap?.GetValue(info) is List<int> shown)
                shown.RemoveAll(i => i < 0 || i >= editor._targets.Length || !InMode(editor, editor._targets[i]));
            if (AttachCandidates != null
                && InspectorOptions?.GetValue(info) is List<EditOption> opts)
                foreach (var option in opts)
                    if (option.Names?.Method.Name == "AttachNames") AttachInMode(editor, option);
        }
        catch (Exception e)
        {
            _broken = true;
            _log.LogWarning("The HUD editor additions stopped after an error and stay off until the game restarts; SeneaL UI's editor is unaffected: " + e);
        }
    }

    /// <summary>
    /// The names end with one entry per attachment candidate; entries before those are always kept.
    /// Example: 5 names and 3 candidates give start 2; names 0 and 1 stay, 2–4 stay only if their
    /// candidate is in the current mode.
    /// </summary>
    private void AttachInMode(HudEditor editor, EditOption option)
    {
        var names = option.Names;
        var get = option.GetI;
        var set = option.SetI;
        var kept = new List<int>();
        // Recomputed on every call, as the names and candidates can change between frames.
        void Keep()
        {
            var all = names();
            var feed = AttachCandidates.GetValue(null) as System.Collections.IList;
            var start = all.Length - (feed?.Count ?? 0);
            kept.Clear();
            for (var i = 0; i < all.Length; i++)
            {
                if (i >= start)
                {
                    var c = feed?[i - start] as EditTarget;
                    if (c != null && !InMode(editor, c)) continue;
                }
                kept.Add(i);
            }
        }
        option.Names = () =>
        {
            var all = names();
            Keep();
            return kept.Select(i => all[i]).ToArray();
        };
        // Maps the real index to its place in the shortened list.
        option.GetI = () =>
        {
            Keep();
            var at = kept.IndexOf(get());
            return at < 0 ? 0 : at; // the attachment was set in the other mode; stepping reassigns
        };
        // Maps back; a shown index out of range becomes real index 0.
        option.SetI = shown =>
        {
            Keep();
            set(shown >= 0 && shown < kept.Count ? kept[shown] : 0);
        };
    }

    /// <summary>
    /// ElementTargets match only their own mode; other targets never belong to Other, and in HUD or
    /// Tab their IsTab flag decides.
    /// </summary>
    private bool InMode(HudEditor editor, EditTarget target)
    {
        var mode = CurrentMode(editor);
        return target is ElementTarget me ? me.Mode == mode : mode != ElementMode.Other && target.IsTab == (mode == ElementMode.Tab);
    }

    /// <summary>
    /// The button's x follows the Others button when there is one, else BarSlot.
    /// </summary>
    private void BuildButton(HudEditor editor)
    {
        _bar = editor._bar;
        _button = new Tb(editor._bar, "unlocker.elements", "search",
            () =>
            {
                _panelOpen.Value = !_panelOpen.Value;
                _dirty = true;
            },
            () => Tips.Text(new Tip(), Lang.T("EditorAdditions.ElementsTitle", "Elements"),
                Lang.T("EditorAdditions.ElementsTip", "Open or close the list of every element, with search, show, lock, lining up and spacing.")));
        _button.SetLabel(null);
        var others = editor._othersBtn == null ? null : editor._othersBtn.Root;
        var x = others == null ? BarSlot : others.anchoredPosition.x + BarStep;
        Ui.Place(_button.Root, 0f, 0.5f, x, 0f, _button.Width, 36f);
        // Widen the bar when its right-anchored controls would cover the button.
        var needed = x + _button.Width + 6f;
        var width = _bar.sizeDelta.x;
        var free = width;
        foreach (RectTransform child in _bar)
            if (child != _button.Root && child.anchorMin.x >= 1f && child.gameObject.activeSelf)
                free = Mathf.Min(free, width + child.anchoredPosition.x - child.sizeDelta.x * child.pivot.x);
        if (free < needed) _bar.sizeDelta = new Vector2(width + needed - free, _bar.sizeDelta.y);
    }

    /// <summary>
    /// An own overlay canvas, one sorting step above the editor's (30500 when it has none), so the
    /// panel draws on top; constant pixel scale 1, because Fit scales the panel to the HUD itself.
    /// </summary>
    private void BuildPanel(HudEditor editor)
    {
        _canvas = new GameObject("LanviLin_EditorPanel",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Kept across scene loads, like the editor instance the panel serves.
        UnityEngine.Object.DontDestroyOnLoad(_canvas);
        var canvas = _canvas.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var host = editor.GetComponent<Canvas>();
        canvas.sortingOrder = (host == null ? 30500 : host.sortingOrder) + 1;
        var scaler = _canvas.GetComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;
        var scalerOwner = editor.GetComponent<CanvasScaler>();
        scaler.referencePixelsPerUnit = scalerOwner == null ? SkinScale.Ppu : scalerOwner.referencePixelsPerUnit;

        _panel = Ui.Node(_canvas.transform, "panel");
        _panel.anchorMin = _panel.anchorMax = new Vector2(0f, 1f);
        _panel.pivot = new Vector2(0f, 1f);
        _panel.anchoredPosition = new Vector2(24f, -120f);
        _panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78), Styles.Glass78)!.raycastTarget = true;
        var drag = _panel.gameObject.AddComponent<DragSurface>();
        Vector2 grabbed = default, spot = default;
        // Dragging moves the panel by the pointer's travel since the press and marks it
        // hand-placed.
        drag.OnDown = p => { grabbed = p; spot = _panel.anchoredPosition; };
        drag.OnMove = p => { _panelMoved = true; _panel.anchoredPosition = spot + (p - grabbed); };

        var title = Ui.Label(_panel, "title", TextStyles.PanelTitle, 0f, Pad, 26f, PanelWidth - 2f * Pad);
        title.text = Lang.T("ElementsPanel.Title", "Elements");
        title.raycastTarget = false;

        // Look is this panel's own tool; placing stays SeneaL UI's settings window.
        var copy = new Tb(_panel, "copy", "layers", () => CopyLook(Editor),
            () => Tips.Text(new Tip(), Lang.T("Look.CopyLook", "Copy Look"), Lang.T("Look.CopyLookTip", "Copy the selected element's look: size, text size, opacity, transparency, background, colors, style, value position, key cap, caption look and animation.")));
        copy.SetLabel(Lang.T("ElementsPanel.Copy", "Copy"));
        var paste = new Tb(_panel, "paste", "grab", () => PasteLook(Editor),
            () => Tips.Text(new Tip(), Lang.T("Look.PasteLook", "Paste Look"), Lang.T("Look.PasteLookTip", "Give the selected element the look last copied; its place, attachment and content stay as they are.")));
        paste.SetLabel(Lang.T("ElementsPanel.Paste", "Paste"));
        Ui.Place(paste.Root, 1f, 1f, -Pad, -4f, paste.Width, 36f);
        Ui.Place(copy.Root, 1f, 1f, -Pad - paste.Width - ToolGap, -4f, copy.Width, 36f);

        _search = new SearchBox(_panel, "search", PanelWidth - 2f * Pad, "search");
        Ui.Place(_search.Root, 0f, 1f, Pad, -42f, PanelWidth - 2f * Pad, 32f);
        _search.SetPlaceholder(Lang.T("ElementsPanel.Search", "Search"));
        // Null text counts as empty; any change rebuilds the rows.
        _search.Changed += text => { _filter = (text ?? "").Trim().ToLowerInvariant(); _dirty = true; };

        _scroll = new ScrollBox(_panel, "rows", PanelWidth - 2f * Pad, PanelHeight - 92f, 96f);
        _fitted = -1f;
        _dirty = true;
    }

    // The panel follows the HUD's scale, its height the screen's, and it stays on screen.
    private void Fit(HudEditor editor)
    {
        var scale = Mathf.Max(0.3f, editor._host.lossyScale.x);
        if (!Mathf.Approximately(_panel.localScale.x, scale)) _panel.localScale = Vector3.one * scale;
        var height = Mathf.Clamp(Screen.height / scale - 40f, 260f, PanelHeight);
        // Layout is redone only when the height changes or _fitted was reset; rows start at 80, or
        // at 122 under the line-up list.
        if (!Mathf.Approximately(height, _fitted))
        {
            _fitted = height;
            _panel.sizeDelta = new Vector2(PanelWidth, height);
            // While two or more are picked, a line-up list shows above the rows.
            var top = 80f;
            _alignShown = _picked.Count >= 2;
            if (_alignShown)
            {
                if (_align == null)
                {
                    _align = new ElementSelect(_panel, Pad, 0f, PanelWidth - 2f * Pad, _panel);
                    _align.BindNames(AlignNames);
                    _align.SetCurrent(Lang.T("EditorAdditions.LineUp", "Line Up Picked Elements"));
                    _align.OnPick = i =>
                    {
                        Arrange(Editor, i);
                        _align.SetCurrent(Lang.T("EditorAdditions.LineUp", "Line Up Picked Elements"));
                    };
                }
                _align._root.gameObject.SetActive(true);
                _align._root.anchoredPosition = new Vector2(Pad, -top);
            }
            else if (_align != null)
            {
                _align._root.gameObject.SetActive(false);
                _align.Close();
                _align._root.anchoredPosition = new Vector2(Pad, -top);
            }
            if (_alignShown) top += 42f;
            _scroll.Place(Pad, top, PanelWidth - 2f * Pad, height - top - Pad, 8f);
        }
        // Stay reachable at any canvas scale.
        var w = PanelWidth * scale;
        var h = height * scale;
        var pos = _panel.anchoredPosition;
        // The panel is anchored at the top left, so x runs 0..screen width minus panel width and y
        // runs 0 down to minus the free height.
        var clamped = new Vector2(
            Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, Screen.width - w)),
            Mathf.Clamp(pos.y, -Mathf.Max(0f, Screen.height - h), 0f));
        // The panel tries its current x, then the left edge, then the right; if all overlap it
        // stays. The panel rect is built with y up, from the top-anchored y.
        if (!_panelMoved)
        {
            // Until moved by hand, the panel steps aside from the settings panel and the
            // selected element's frame, to the left edge or else the right one.
            var avoid = new List<Rect>(2);
            var insp = editor._insp != null ? editor._insp.Root : null;
            if (insp != null && insp.gameObject.activeInHierarchy) avoid.Add(ScreenRect(insp));
            if (editor._sel >= 0 && editor._sel < editor._targets.Length && editor._targets[editor._sel].Editable)
                avoid.Add(editor._targets[editor._sel].Frame());
            const float first = Pad + 12f;
            var last = Mathf.Max(0f, Screen.width - w - Pad - 12f);
            bool Clear(float x) => !avoid.Exists(r => r.width > 0f && r.Overlaps(new Rect(x, Screen.height + clamped.y - h, w, h)));
            if (!Clear(clamped.x)) clamped.x = Clear(first) ? first : Clear(last) ? last : clamped.x;
        }
        if (clamped != pos) _panel.anchoredPosition = clamped;
    }

    /// <summary>
    /// GetWorldCorners gives bottom-left first and top-right third, so corners 0 and 2 span the
    /// rect.
    /// </summary>
    private static Rect ScreenRect(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    /// <summary>
    /// All rows are destroyed and made again, skipping targets absent, unavailable or out of mode.
    /// Crafting gets two rows, inventory then station, while crafting placement is on, each
    /// filtered by its own title.
    /// </summary>
    private void Rebuild(HudEditor editor)
    {
        _dirty = false;
        foreach (var row in _rows) UnityEngine.Object.Destroy(row.Root.gameObject);
        _rows.Clear();

        _listedMode = CurrentMode(editor);
        var y = 0f;
        for (var i = 0; i < editor._targets.Length; i++)
        {
            var target = editor._targets[i];
            if (!target.Present || !target.Available || !InMode(editor, target)) continue;
            foreach (bool? station in target.E != null && target.E.Key == "Crafting" && CraftingPlacement.Current != null && CraftingPlacement.Current.Enabled
                ? new bool?[] { false, true } : new bool?[] { null })
            {
                var title = Row.Title(target, station);
                if (_filter.Length > 0 && !title.ToLowerInvariant().Contains(_filter)) continue;
                // Each row takes RowHeight, so the content height is 28 per row.
                var row = new Row(this, _scroll.Content, i, station, PanelWidth - 2f * Pad - 12f);
                row.Root.anchoredPosition = new Vector2(0f, -y);
                y += RowHeight;
                _rows.Add(row);
            }
        }
        _scroll.SetContentHeight(y);
    }

    private bool Locked(EditTarget t) => t.E != null && LockedKeys().Contains(t.E.Key);

    /// <summary>
    /// Splits on ';' and trims, so the stored "; " joins and empty parts are both handled.
    /// </summary>
    private HashSet<string> LockedKeys() => _locked.Value
        .Split(';').Select(k => k.Trim()).Where(k => k.Length > 0).ToHashSet();

    /// <summary>
    /// Adds a missing key or removes a present one, then stores the set sorted, e.g. "Compass;
    /// Health".
    /// </summary>
    private void ToggleLock(EditTarget t)
    {
        if (t.E == null) return;
        var keys = LockedKeys();
        if (!keys.Remove(t.E.Key)) keys.Add(t.E.Key);
        _locked.Value = string.Join("; ", keys.OrderBy(k => k));
    }

    // A locked element's frame and handles only select; their drags come back on unlock.
    private void Hold(HudEditor editor, int i, bool locked)
    {
        var rects = new List<RectTransform> { editor._frames[i] };
        if (editor._handles != null && i < editor._handles.Length && editor._handles[i] != null)
            rects.AddRange(editor._handles[i]);
        foreach (var rect in rects.Where(r => r != null))
        {
            var drag = rect.GetComponent<DragSurface>();
            if (drag == null) continue;
            if (locked && !_original.ContainsKey(rect))
            {
                _original[rect] = (drag.OnDown, drag.OnMove, drag.OnUp);
                var index = i;
                drag.OnDown = _ => editor.Select(index);
                drag.OnMove = null;
                drag.OnUp = null;
            }
            else if (!locked && _original.TryGetValue(rect, out var handlers))
            {
                drag.OnDown = handlers.Item1;
                drag.OnMove = handlers.Item2;
                drag.OnUp = handlers.Item3;
                _original.Remove(rect);
            }
        }
    }

    /// <summary>
    /// Nulls are dropped, so the order per element stays the same between calls, which KeepPlace
    /// relies on to pair held values with entries.
    /// </summary>
    private static ConfigEntryBase[] Place(Elem e) => new[] { e.PosX, e.PosY, e.Size, e.GlueX, e.GlueY }
        .Where(entry => entry != null).ToArray();

    // The settings panel can be dragged by any part of its surface.
    private void HookInspector(HudEditor editor)
    {
        var root = editor._insp == null ? null : editor._insp.Root;
        if (root == null || root == _inspHooked) return;
        _inspHooked = root;
        // Nothing to grab unless a graphic covers it.
        if (root.GetComponent<Graphic>() == null) Ui.Img(root, null, Palette.Clear)!.raycastTarget = true;
        var drag = root.gameObject.AddComponent<DragSurface>();
        Vector2 grabbed = default, spot = default;
        drag.OnDown = p => { grabbed = p; spot = root.anchoredPosition; };
        drag.OnMove = p =>
        {
            _inspMoved = true;
            _inspAt = spot + (p - grabbed) / Mathf.Max(0.01f, root.lossyScale.x);
        };
    }

    /// <summary>
    /// Shows the hint through SeneaL UI's editor and keeps it for 3.5 seconds of unscaled time.
    /// </summary>
    private static void Toast(HudEditor editor, string text)
    {
        if (editor == null) return;
        editor.SetHint(text);
        editor._toastUntil = Time.unscaledTime + 3.5f;
    }

    /// <summary>
    /// Null when there is no editor, no targets or no selection in range.
    /// </summary>
    private static Elem Selected(HudEditor editor) => editor == null || editor._targets == null
        || editor._sel < 0 || editor._sel >= editor._targets.Length
        ? null : editor._targets[editor._sel].E;

    // The look is captured as each field's boxed value.
    private void CopyLook(HudEditor editor)
    {
        var e = Selected(editor);
        if (e == null) { Toast(editor, Lang.T("EditorAdditions.SelectToCopy", "Select an element to copy its look")); return; }
        _look = new Dictionary<string, object>();
        _lookFrom = editor._targets[editor._sel].Name;
        foreach (var name in LookFields)
        {
            var entry = AccessTools.Field(typeof(Elem), name)?.GetValue(e) as ConfigEntryBase;
            if (entry != null) _look[name] = entry.BoxedValue;
        }
        Toast(editor, Lang.F("EditorAdditions.Copied", "Copied the look of {0}", _lookFrom));
    }

    /// <summary>
    /// Only the copied look fields are written through BoxedValue, so place, attachment and content
    /// are untouched.
    /// </summary>
    private void PasteLook(HudEditor editor)
    {
        var e = Selected(editor);
        if (e == null || _look == null)
        {
            Toast(editor, _look == null ? Lang.T("EditorAdditions.CopyFirst", "Copy an element's look first") : Lang.T("EditorAdditions.SelectToPaste", "Select an element to paste the look onto"));
            return;
        }
        foreach (var pair in _look)
            if (AccessTools.Field(typeof(Elem), pair.Key)?.GetValue(e) is ConfigEntryBase entry) entry.BoxedValue = pair.Value;
        Toast(editor, Lang.F("EditorAdditions.Gave", "Gave {0} the look of {1}", editor._targets[editor._sel].Name, _lookFrom));
    }

    // Until moved by hand, the settings panel steps right of the Elements panel where they overlap.
    private void ClearElementsPanel(RectTransform root)
    {
        if (_panel == null || !_panel.gameObject.activeInHierarchy) return;
        var inspector = new Vector3[4];
        root.GetWorldCorners(inspector);
        var panel = new Vector3[4];
        _panel.GetWorldCorners(panel);
        var overlap = inspector[0].x < panel[2].x && inspector[2].x > panel[0].x
            && inspector[0].y < panel[2].y && inspector[2].y > panel[0].y;
        if (overlap) root.anchoredPosition += new Vector2(
            (panel[2].x + Pad - inspector[0].x) / Mathf.Max(0.01f, root.lossyScale.x),
            0f);
    }

    /// <summary>
    /// Runs before each draw, so after a hand drag the settings panel stays at _inspAt even if
    /// SeneaL UI places it again.
    /// </summary>
    private void PlaceInspector()
    {
        var editor = Editor;
        var root = _inspHooked;
        if (root == null || editor == null || editor._insp == null || editor._insp.Root != root || !root.gameObject.activeInHierarchy) return;
        if (!_inspMoved) { ClearElementsPanel(root); return; }
        root.anchoredPosition = _inspAt;
        var parent = root.parent as RectTransform;
        if (parent == null) return;
        // Keep it whole on screen.
        var corners = new Vector3[4];
        root.GetWorldCorners(corners);
        var bounds = new Vector3[4];
        parent.GetWorldCorners(bounds);
        var scale = Mathf.Max(0.01f, root.lossyScale.x);
        var fix = Vector2.zero;
        // Right and top are fixed first; left and bottom are checked afterwards, so they win when
        // the panel is larger than its parent.
        if (corners[2].x > bounds[2].x) fix.x = (bounds[2].x - corners[2].x) / scale;
        if (corners[0].x + fix.x * scale < bounds[0].x) fix.x = (bounds[0].x - corners[0].x) / scale;
        if (corners[2].y > bounds[2].y) fix.y = (bounds[2].y - corners[2].y) / scale;
        if (corners[0].y + fix.y * scale < bounds[0].y) fix.y = (bounds[0].y - corners[0].y) / scale;
        // The fix is kept in _inspAt, so the next frame starts from the corrected spot.
        if (fix != Vector2.zero) { _inspAt += fix; root.anchoredPosition = _inspAt; }
    }

    // A selected element with nothing on screen gets its sample content; the previous sample hides.
    private void ShowSample(HudEditor editor)
    {
        var sel = editor._sel;
        if (sel == _seenSel) return;
        _seenSel = sel;
        if (_demoOn != null) { HudEditor.SetDemo(_demoOn, false); _demoOn = null; }
        if (sel >= 0 && sel < editor._targets.Length)
        {
            var e = editor._targets[sel].E;
            if (!HudEditor.Demo(e)) { _demoOn = e; HudEditor.SetDemo(e, true); }
        }
    }

    // A locked element's place, size and glue are held at what they were when it was locked.
    private void KeepPlace(Elem e)
    {
        var now = Place(e).Select(entry => entry.GetSerializedValue()).ToArray();
        if (!_lockedPlace.TryGetValue(e.Key, out var held))
        {
            _lockedPlace[e.Key] = now;
            return;
        }
        if (now.SequenceEqual(held)) return;
        var entries = Place(e);
        for (var i = 0; i < entries.Length; i++) entries[i].SetSerializedValue(held[i]);
    }

    // The objects list's line-up buttons, in the order Arrange takes them.
    private static string[] ArrangeLabels => new[]
    {
        Lang.T("ObjectsList.AlignLeft", "Align Left"),
        Lang.T("ObjectsList.AlignCenter", "Align Center"),
        Lang.T("ObjectsList.AlignRight", "Align Right"),
        Lang.T("ObjectsList.AlignTop", "Align Top"),
        Lang.T("ObjectsList.AlignMiddle", "Align Middle"),
        Lang.T("ObjectsList.AlignBottom", "Align Bottom"),
        Lang.T("ObjectsList.SpaceAcross", "Space Across"),
        Lang.T("ObjectsList.SpaceDown", "Space Down"),
        Lang.T("ObjectsList.ClearPicks", "Clear Picks"),
    };

    private static string[] ArrangeTips => new[]
    {
        Lang.T("ObjectsList.AlignLeftTip", "Move the picked elements so their left edges line up with the first one picked."),
        Lang.T("ObjectsList.AlignCenterTip", "Move the picked elements so their centers line up across with the first one picked."),
        Lang.T("ObjectsList.AlignRightTip", "Move the picked elements so their right edges line up with the first one picked."),
        Lang.T("ObjectsList.AlignTopTip", "Move the picked elements so their top edges line up with the first one picked."),
        Lang.T("ObjectsList.AlignMiddleTip", "Move the picked elements so their centers line up down with the first one picked."),
        Lang.T("ObjectsList.AlignBottomTip", "Move the picked elements so their bottom edges line up with the first one picked."),
        Lang.T("ObjectsList.SpaceAcrossTip", "Space the picked elements evenly across, between the outermost two."),
        Lang.T("ObjectsList.SpaceDownTip", "Space the picked elements evenly down, between the outermost two."),
        Lang.T("ObjectsList.ClearPicksTip", "Unpick every picked element."),
    };

    /// <summary>
    /// List row object to its target index and lock, pick and station buttons; the buttons are null
    /// when the target could not take tools.
    /// </summary>
    private readonly Dictionary<GameObject, (int, Tb, Tb, Tb)> _objectRows = new();

    /// <summary>
    /// Works only while the list is open; rows and target indexes are parallel lists, and a frame
    /// where their counts differ is skipped.
    /// </summary>
    private void ExtendObjects(HudEditor editor)
    {
        var panel = ObjectsField.GetValue(editor);
        if (panel == null || !(bool)ObjectsOpen.GetValue(panel)) return;
        var pop = (RectTransform)ObjectsPop.GetValue(panel);
        var rows = (List<GameObject>)ObjectsRows.GetValue(panel);
        var list = (List<int>)ObjectsList.GetValue(panel);
        if (pop == null || rows == null || list == null || rows.Count != list.Count) return;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row == null || list[i] < 0 || list[i] >= editor._targets.Length) continue;
            if (!_objectRows.TryGetValue(row, out var tools))
            {
                tools = AddRowTools(editor, (RectTransform)row.transform, list[i]);
                _objectRows[row] = tools;
            }
            // Uses the index stored when the tools were added, not the list's current one.
            var t = editor._targets[tools.Item1];
            if (t.E != null)
            {
                tools.Item2?.SetLit(Locked(t));
                tools.Item3?.SetLit(Picked(t));
            }
            tools.Item4?.SetLit(CraftingPlacement.Current != null && CraftingPlacement.Current.EditingStation);
        }
        // Rows destroyed when SeneaL UI rebuilds the list are forgotten.
        foreach (var gone in _objectRows.Keys.Where(r => r == null).ToList()) _objectRows.Remove(gone);
        ExtendFooter(pop, rows.Count == 0 ? 0 : rows[0].GetInstanceID(), rows.Count);
    }

    /// <summary>
    /// Buttons sit at the row's right: lock at -34, pick at -64 and station at -94; a missing,
    /// unavailable or absent target gets none.
    /// </summary>
    private (int, Tb, Tb, Tb) AddRowTools(HudEditor editor, RectTransform row, int index)
    {
        var t = editor._targets[index];
        if (t.E == null || !t.Available || !t.Present) return (index, null, null, null);
        var h = row.sizeDelta.y;
        var lck = new Tb(row, "unlocker.lock", "lock", () => ToggleLock(Editor._targets[index]),
            () => Tips.Text(new Tip(), Lang.T("EditorAdditions.Lock", "Lock"), Lang.T("EditorAdditions.LockTip", "Lock this element in place: it can still be selected and set, but not moved.")));
        lck.SetLabel(null);
        Ui.Place(lck.Root, 1f, 1f, -34f, -(h - 26f) * 0.5f, 26f, 26f);
        var pick = new Tb(row, "unlocker.pick", "check", () => TogglePick(Editor._targets[index]),
            () => Tips.Text(new Tip(), Lang.T("EditorAdditions.Pick", "Pick"), Lang.T("EditorAdditions.PickTip", "Pick this element to line it up or space it evenly with the other picked elements.")));
        pick.SetLabel(null);
        Ui.Place(pick.Root, 1f, 1f, -64f, -(h - 26f) * 0.5f, 26f, 26f);
        var extra = 60f;
        Tb station = null;
        // The Crafting row gets a switch between its inventory and station placement.
        if (t.E.Key == "Crafting" && CraftingPlacement.Current != null && CraftingPlacement.Current.Enabled)
        {
            station = new Tb(row, "unlocker.station", "layers", () =>
            {
                var current = CraftingPlacement.Current;
                current?.Edit(!current.EditingStation);
                Editor.Select(index);
            }, () => Tips.Text(new Tip(), Lang.T("ObjectsList.StationPlacement", "Station Placement"), Lang.T("ObjectsList.StationPlacementTip", "Switch between placing the Crafting window beside your inventory and at a crafting station, where SeneaL UI draws it wider; lit while the station placement is the one being set.")));
            station.SetLabel(null);
            Ui.Place(station.Root, 1f, 1f, -94f, -(h - 26f) * 0.5f, 26f, 26f);
            extra = 90f;
        }
        // The row's labels give up the width the buttons take.
        if (row.Find("t") is RectTransform title) title.sizeDelta = new Vector2(Mathf.Max(60f, title.sizeDelta.x - extra), title.sizeDelta.y);
        if (row.Find("n") is RectTransform value) value.sizeDelta = new Vector2(Mathf.Max(60f, value.sizeDelta.x - extra), value.sizeDelta.y);
        return (index, lck, pick, station);
    }

    /// <summary>
    /// The footer is 42 high, plus 126 with the line-up grid; the popup gets the list height plus
    /// that. Example: list 400 gives 442, or 568 while arranging.
    /// </summary>
    private void ExtendFooter(RectTransform pop, int firstRow, int rowCount)
    {
        if (_toolsPop != pop || _objectsTools == null) BuildFooter(pop);
        var arranging = _picked.Count >= 2;
        var rebuilt = firstRow != _firstRow || rowCount != _rowCount;
        _firstRow = firstRow;
        _rowCount = rowCount;
        // The list's own height is taken again whenever SeneaL UI rebuilds or resizes it.
        var own = rebuilt || !Mathf.Approximately(pop.sizeDelta.y, _popSet);
        // After a rebuild or resize by SeneaL UI, the base height is taken again and _arrangeShown
        // is set opposite, which forces the footer height to be applied again below.
        if (own)
        {
            _listHeight = pop.sizeDelta.y;
            _arrangeShown = !arranging;
        }
        else if (arranging == _arrangeShown)
            return;
        _arrangeShown = arranging;
        _arrangeGrid.gameObject.SetActive(arranging);
        var foot = 42f + (arranging ? 3f * 42f : 0f);
        _objectsTools.sizeDelta = new Vector2(340f, foot);
        _popSet = _listHeight + foot;
        pop.sizeDelta = new Vector2(pop.sizeDelta.x, _popSet);
    }

    /// <summary>
    /// Copy and Paste sit on the bottom line; the grid above holds three columns and three rows.
    /// Button i goes to column i mod 3 and row 2 minus i/3, so 0 is top-left and 8 bottom-right,
    /// each 114 apart across and 42 up.
    /// </summary>
    private void BuildFooter(RectTransform pop)
    {
        _toolsPop = pop;
        _popSet = -1f; // a new list's own height stands until the grid disturbs it
        _arrangeShown = false;
        _objectsTools = Ui.Node(pop, "unlocker.tools");
        _objectsTools.anchorMin = _objectsTools.anchorMax = new Vector2(0f, 0f);
        _objectsTools.pivot = new Vector2(0f, 0f);
        _objectsTools.anchoredPosition = new Vector2(10f, 10f);
        _objectsTools.sizeDelta = new Vector2(340f, 36f);
        var copy = new Tb(_objectsTools, "copy", "layers", () => CopyLook(Editor),
            () => Tips.Text(new Tip(), Lang.T("Look.CopyLook", "Copy Look"), Lang.T("Look.CopyLookTip", "Copy the selected element's look: size, text size, opacity, transparency, background, colors, style, value position, key cap, caption look and animation.")));
        copy.SetLabel(Lang.T("Look.CopyLook", "Copy Look"));
        var paste = new Tb(_objectsTools, "paste", "grab", () => PasteLook(Editor),
            () => Tips.Text(new Tip(), Lang.T("Look.PasteLook", "Paste Look"), Lang.T("Look.PasteLookTip", "Give the selected element the look last copied; its place, attachment and content stay as they are.")));
        paste.SetLabel(Lang.T("Look.PasteLook", "Paste Look"));
        Ui.Place(copy.Root, 0f, 0f, 0f, 0f, copy.Width, 36f);
        Ui.Place(paste.Root, 0f, 0f, copy.Width + ToolGap, 0f, paste.Width, 36f);
        _arrangeGrid = Ui.Node(_objectsTools, "arrange");
        _arrangeGrid.anchorMin = _arrangeGrid.anchorMax = new Vector2(0f, 0f);
        _arrangeGrid.pivot = new Vector2(0f, 0f);
        _arrangeGrid.anchoredPosition = new Vector2(0f, 42f);
        _arrangeGrid.sizeDelta = new Vector2(340f, 120f);
        for (var i = 0; i < ArrangeLabels.Length; i++)
        {
            var how = i;
            var tip = ArrangeTips[i];
            var label = ArrangeLabels[i];
            var button = new Tb(_arrangeGrid, "arrange" + i, "check",
                () => Arrange(Editor, how), () => Tips.Text(new Tip(), label, tip));
            button.SetLabel(label);
            var column = i % 3;
            var row = 2 - (i / 3);
            Ui.Place(button.Root, 0f, 0f, column * (GridWidth + ToolGap), row * 42f, GridWidth, 36f);
        }
        _arrangeGrid.gameObject.SetActive(false);
    }

    // One row of the Elements panel: an element's name with its Show, Pick and Lock buttons;
    // a click selects the element and opens its settings.
    private sealed class Row
    {
        /// <summary>
        /// Index into the editor's targets; for Crafting, _station tells the inventory row (false)
        /// from the station row (true), and other rows have null.
        /// </summary>
        public readonly RectTransform Root;
        public readonly int Index;
        private readonly bool? _station;
        private readonly TextMeshProUGUI _name;
        private readonly Tb _show;
        private readonly Tb _lock;
        private readonly Tb _pick;

        /// <summary>
        /// Pressing the row picks the Crafting placement first when it has one, then selects and
        /// focuses the element. The buttons sit from the right: lock at -4, show at -40 and pick at
        /// -76, and the name leaves 116 of the width for them.
        /// </summary>
        public Row(EditorAdditions owner, RectTransform parent, int index, bool? station, float width)
        {
            Index = index;
            _station = station;
            Root = Ui.TL(parent, "row" + index, 0f, 0f, width, RowHeight);
            Ui.Img(Root, null, Palette.Clear)!.raycastTarget = true;
            var grab = Root.gameObject.AddComponent<DragSurface>();
            grab.OnDown = _ =>
            {
                if (station.HasValue) CraftingPlacement.Current?.Edit(station.Value);
                Open(index);
            };
            Tooltip.Bind(Root, () => station == true
                ? Tips.Text(new Tip(), Lang.T("EditorAdditions.CraftStation", "Crafting: Station"),
                    Lang.T("EditorAdditions.CraftStationTip", "Select where the Crafting window sits while you use a crafting station, where SeneaL UI draws it wider; it starts where the inventory one is until you move it."))
                : station == false
                ? Tips.Text(new Tip(), Lang.T("EditorAdditions.CraftInventory", "Crafting: Inventory"),
                    Lang.T("EditorAdditions.CraftInventoryTip", "Select where the Crafting window sits beside your inventory away from a crafting station."))
                : Tips.Text(new Tip(), Lang.T("EditorAdditions.Select", "Select"),
                    Lang.T("EditorAdditions.SelectTip", "Select this element and open its settings.")));
            _name = Ui.Label(Root, "name", TextStyles.CardLabel, 0f, 4f, 19f, width - 116f);
            _name.raycastTarget = false;
            Ui.Img(Ui.TL(Root, "rule", 0f, 27f, width, 1f), null, Palette.Rgba(214, 178, 110, 0.16f))!.raycastTarget = false;

            // The target is read at click time by index, so it acts on whatever the editor holds
            // at that index.
            _show = new Tb(Root, "show", "eye",
                () => { var at = Editor._targets[index]; at.Shown = !at.Shown; },
                () => Tips.Text(new Tip(), Lang.T("EditorAdditions.Show", "Show"), Lang.T("EditorAdditions.ShowTip", "Show or hide this element in play.")));
            _show.SetLabel(null);
            Ui.Place(_show.Root, 1f, 0.5f, -40f, 0f, 30f, 26f);
            _pick = new Tb(Root, "pick", "check", () => owner.TogglePick(Editor._targets[index]),
                () => Tips.Text(new Tip(), Lang.T("EditorAdditions.Pick", "Pick"), Lang.T("EditorAdditions.PickTip", "Pick this element to line it up or space it evenly with the other picked elements.")));
            _pick.SetLabel(null);
            Ui.Place(_pick.Root, 1f, 0.5f, -76f, 0f, 30f, 26f);
            _lock = new Tb(Root, "lock", "lock", () => owner.ToggleLock(Editor._targets[index]),
                () => Tips.Text(new Tip(), Lang.T("EditorAdditions.Lock", "Lock"), Lang.T("EditorAdditions.LockTip", "Lock this element in place: it can still be selected and set, but not moved.")));
            _lock.SetLabel(null);
            Ui.Place(_lock.Root, 1f, 0.5f, -4f, 0f, 30f, 26f);
        }

        // The Crafting rows name their placement; every other row its element.
        public static string Title(EditTarget target, bool? station) =>
            station == true ? Lang.T("EditorAdditions.CraftStation", "Crafting: Station")
            : station == false ? Lang.T("EditorAdditions.CraftInventory", "Crafting: Inventory")
            : target.Name ?? "";

        /// <summary>
        /// Select comes before Focus, so the settings panel opens for the new selection.
        /// </summary>
        private static void Open(int index)
        {
            var editor = Editor;
            editor.Select(index);
            editor.Focus();
        }

        /// <summary>
        /// The name turns gold for the selected element, and a Crafting row only when its placement
        /// is the one being edited; otherwise it shows Parchment when editable and Ash when not.
        /// </summary>
        public void Sync(HudEditor editor, bool locked, bool picked)
        {
            _pick.SetLit(picked);
            var target = editor._targets[Index];
            _name.text = Title(target, _station);
            var matches = Index == editor._sel && (_station == null || CraftingPlacement.Current != null && CraftingPlacement.Current.EditingStation == _station);
            _name.color = matches ? Palette.Gold
                : target.Editable ? Palette.Parchment : Palette.Ash;
            _show.SetIcon(target.Shown ? "eye" : "eyeoff");
            _lock.SetLit(locked);
        }
    }
}
