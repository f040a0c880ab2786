/*
 * Provides a dropdown through IChoice: Create returns SeneaL's dropdown when WindowAdditions
 * reports it available, and otherwise builds an OwnChoice. OwnChoice draws a box that opens a
 * pop-up holding a search field and a scrolling list of rows. Typing in the search field only
 * records the query and marks the list dirty. The owner must call Tick every frame while the list
 * is open: Tick keeps the pop-up docked under the box, rebuilds the rows when needed, advances the
 * search and scroll widgets, and closes the list on a click outside it. Picking a row closes the
 * list and reports that row's index in the bound names array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Theme;

namespace LanviLin;

/// <summary>A dropdown selector; SeneaL's own when it is available, or a copy this mod carries, docked to where it sits and filtering as you type.</summary>
internal static class Choice
{
    /// <summary>
    /// Height of the closed box; the pop-up starts H plus 4 below it.
    /// </summary>
    public const float H = 34f;

    public static IChoice Create(RectTransform parent, float x, float y, float w, RectTransform popHost = null)
    {
        return WindowAdditions.Available
            ? (IChoice)WindowAdditions.Create("SeneaLChoice", parent, x, y, w, popHost)
            : new OwnChoice(parent, x, y, w, popHost);
    }
}

/// <summary>The fallback dropdown: the box and its list, the pop up docked over the host layer below the box, its options filtered as you type.</summary>
internal sealed class OwnChoice : IChoice
{
    private const float RowH = 30f;
    private const float ListTop = 46f;
    private const float MaxListH = 210f;
    /// <summary>
    /// A shared buffer for GetWorldCorners, so Dock allocates nothing on each tick.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private readonly List<GameObject> _rows = new();
    private readonly RectTransform _root, _pop, _host;
    private readonly UnityEngine.UI.Image _bg, _chevron;
    private readonly TMPro.TextMeshProUGUI _label;
    private readonly SearchBox _search;
    private readonly ScrollBox _scroll;
    private readonly TMPro.TextMeshProUGUI _empty;
    private readonly float _w;
    private readonly Sprite _normal = Skin.Sliced(34, Styles.Search);
    private readonly Sprite _hot = Skin.Sliced(34, Styles.SearchFocus);
    private readonly TextStyle _nameStyle = TextStyle.SemiBold(15f, Palette.Parchment, 0f);
    private readonly TextStyle _itemStyle = TextStyle.Medium(14f, Palette.Linen);
    private string[] _names = Array.Empty<string>();
    private int _current = -1;
    private bool _hover;
    private bool _open;
    private string _query = "";
    /// <summary>
    /// Index in _names of the first row that passes the filter, or -1 when nothing matches; Enter
    /// picks this row.
    /// </summary>
    private int _first = -1;
    /// <summary>
    /// Set by filter and name changes; the rebuild waits for the next Refill from Show or Tick.
    /// </summary>
    private bool _dirty;

    /// <summary>When a host layer is given, the pop up is carried there and docked below the box.</summary>
    public OwnChoice(RectTransform parent, float x, float y, float w, RectTransform popHost)
    {
        _w = w;
        _host = popHost;
        _root = Ui.TL(parent, "select", x, y, w, Choice.H);
        _bg = Ui.Skinned(_root, _normal, Styles.Search.Pad);
        Ui.Img(_root).raycastTarget = true;
        // The label is centred on one line: with a 15-point font the offset is (34 − 19.5) / 2 =
        // 7.25, plus the baseline.
        _label = Ui.Label(_root, "t", _nameStyle, 0f, 14f, (Choice.H - _nameStyle.Size * 1.3f) * 0.5f + _nameStyle.Baseline(1.3f), w - 50f, TMPro.TextAlignmentOptions.TopLeft);
        _chevron = Ui.Icon(_root, "c", Icons.Get("down"), Palette.Ash, 1f, 0.5f, -21f, 0f, 14f);
        _chevron.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _chevron.preserveAspect = true;
        var input = _root.gameObject.AddComponent<UIInputHandler>();
        input.m_onPointerEnter = _ => Hover(true);
        input.m_onPointerExit = _ => Hover(false);
        input.m_onLeftClick = _ => { if (_open) Close(); else Show(); };

        // With a host layer the pop-up is parented there so it can draw above other content, and
        // Dock moves it under the box; without one it stays at a fixed offset inside the parent.
        _pop = Ui.TL(popHost != null ? popHost : parent, "pop", x, y + Choice.H + 4f, w, 100f);
        var popStyle = new BoxStyle(10f, Palette.Rgba(29, 24, 21, 1f), Palette.Rgba(19, 15, 12, 1f), Palette.BrassLine32, 1f);
        Ui.Panel(_pop, Skin.Sliced(48, popStyle), popStyle);

        _search = new SearchBox(_pop, "q", w - 16f, "search");
        _search.Root.anchoredPosition = new Vector2(8f, -8f);
        _search.Changed += value => { _query = (value ?? "").Trim(); _dirty = true; };
        // Enter selects the first filtered match, and does nothing when the list is closed or
        // nothing matches.
        _search.Submitted += _ => { if (_open && _first >= 0) Pick(_first); };
        _scroll = new ScrollBox(_pop, "list", w - 16f, RowH);
        _scroll.Place(8f, ListTop, w - 16f, RowH);
        _empty = Ui.Label(_pop, "empty", _itemStyle, 0.5f, 0f, ListTop + (RowH - _itemStyle.Size * 1.3f) * 0.5f + _itemStyle.Baseline(1.3f), w - 20f, TMPro.TextAlignmentOptions.Top);
        _empty.color = Palette.Rgba(169, 156, 134, 0.8f);
        // The pop-up stays hidden until Show.
        _pop.gameObject.SetActive(false);
    }

    public System.Action<int> OnPick { get; set; }
    public RectTransform Root => _root;
    public bool Open => _open;

    private void Hover(bool on)
    {
        _hover = on;
        // The box keeps its highlighted look while the list is open, even without the pointer over
        // it.
        _bg.sprite = _open || _hover ? _hot : _normal;
    }

    /// <summary>
    /// The caption is not changed here; callers set it through SetCurrent. current marks which row
    /// is highlighted, and -1 marks none.
    /// </summary>
    public void BindNames(string[] names, int current)
    {
        _names = names ?? Array.Empty<string>();
        _current = current;
        _dirty = true;
    }

    public void SetCurrent(string name)
    {
        if (_label.text != name) _label.text = name;
    }

    private void Show()
    {
        _open = true;
        _query = "";
        _search.SetPlaceholder(Lang.T("Choice.Search", "Search"));
        _search.Clear();
        _pop.gameObject.SetActive(true);
        // Moving the pop-up to the last sibling draws it over the other children of its parent.
        _pop.SetAsLastSibling();
        _chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
        Hover(_hover);
        Dock();
        // The query was cleared above, so the list always opens unfiltered.
        Refill();
        _search.Focus();
    }

    /// <summary>
    /// Returns whether the list was open and has now been closed.
    /// </summary>
    public bool Close()
    {
        if (!_open) return false;
        _open = false;
        _search.Blur();
        _pop.gameObject.SetActive(false);
        _chevron.rectTransform.localRotation = Quaternion.identity;
        Hover(_hover);
        return true;
    }

    private void Dock()
    {
        if (_host == null) return;
        _root.GetWorldCorners(Corners);
        // Corners[0] is the box's bottom-left corner. Converted into host space and measured from
        // the host's top-left corner, it gives the pop-up's top-left anchored position, 4 units
        // lower.
        Vector2 point = _host.InverseTransformPoint(Corners[0]);
        Rect rect = _host.rect;
        _pop.anchoredPosition = point - new Vector2(rect.xMin, rect.yMax) + new Vector2(0f, -4f);
    }

    public void Tick(Component owner)
    {
        if (!_open) return;
        Dock();
        if (_dirty) Refill();
        _search.Tick(false);
        _scroll.Tick(owner);
        // A left click that lands outside both the pop-up and the box closes the list.
        if (ZInput.GetMouseButtonDown(0))
        {
            Vector2 pointer = ZInput.pointerPosition;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_pop, pointer) && !RectTransformUtility.RectangleContainsScreenPoint(_root, pointer)) Close();
        }
    }

    private void Refill()
    {
        _dirty = false;
        foreach (GameObject row in _rows) UnityEngine.Object.Destroy(row);
        _rows.Clear();
        _first = -1;
        // Matching is a case-insensitive substring test, so "ore" matches "Copper Ore".
        string filter = _query.ToLowerInvariant();
        float y = 0f;
        for (int i = 0; i < _names.Length; i++)
        {
            if (filter.Length > 0 && _names[i].ToLowerInvariant().IndexOf(filter, StringComparison.Ordinal) < 0) continue;
            if (_first < 0) _first = i;
            Row(i, y);
            y += RowH;
        }
        // The visible list height stays between one row and 210: three matches give 90, ten give
        // 210 with scrolling, and none give 30 so the empty message has room.
        float visible = Mathf.Clamp(y, RowH, MaxListH);
        _empty.gameObject.SetActive(_rows.Count == 0);
        _empty.text = _rows.Count == 0 ? Lang.F("Choice.NothingMatches", "Nothing matches \"{0}\"", _query) : "";
        _scroll.Place(8f, ListTop, _w - 16f, visible);
        _scroll.SetContentHeight(y);
        _scroll.ScrollTop();
        // The pop-up height is the list top plus the list height plus 8 padding; for three matches
        // that is 46 + 90 + 8 = 144.
        _pop.sizeDelta = new Vector2(_w, ListTop + visible + 8f);
    }

    private void Row(int index, float y)
    {
        // The current row keeps its background on all the time; only the other rows change it on
        // hover.
        bool current = index == _current;
        var row = Ui.TL(_scroll.Content, "r", 0f, y, _w - 16f, RowH);
        var hover = Skin.Sliced(30, Styles.RowHover);
        var bg = Ui.Skinned(row, Skin.Sliced(30, Styles.RowOn), Styles.RowOn.Pad);
        bg.enabled = current;
        Ui.Img(row).raycastTarget = true;
        var label = Ui.Label(row, "t", _itemStyle, 0f, 12f, (RowH - _itemStyle.Size * 1.3f) * 0.5f + _itemStyle.Baseline(1.3f), _w - 44f, TMPro.TextAlignmentOptions.TopLeft);
        label.text = _names[index];
        label.color = current ? Palette.Gold : Palette.Linen;
        var input = row.gameObject.AddComponent<UIInputHandler>();
        input.m_onPointerEnter = _ => { if (!current) { bg.sprite = hover; bg.enabled = true; } };
        input.m_onPointerExit = _ => { if (!current) bg.enabled = false; };
        // index is the position in the full names array, so OnPick gets the same index whether or
        // not a filter is applied.
        input.m_onLeftClick = _ => Pick(index);
        _rows.Add(row.gameObject);
    }

    private void Pick(int index)
    {
        // Closing first means the callback already sees the dropdown as closed.
        Close();
        OnPick?.Invoke(index);
    }

    public void Dispose()
    {
        // Only a pop-up moved onto a host is destroyed here; without a host it is a child of the
        // parent and is destroyed along with it.
        if (_host != null && _pop != null) UnityEngine.Object.Destroy(_pop.gameObject);
    }
}

/// <summary>A dropdown: the mod's own, or SeneaL UI's through the sibling.</summary>
internal interface IChoice
{
    RectTransform Root { get; }
    bool Open { get; }
    System.Action<int> OnPick { get; set; }
    void BindNames(string[] names, int current = -1);
    void SetCurrent(string name);
    bool Close();
    void Tick(Component owner);
    void Dispose();
}
