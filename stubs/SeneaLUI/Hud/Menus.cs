// Stand-in for SeneaL UI's menus and small HUD widgets (ProfileMenu, ModsView, ElementSelect, OwnerSwitch, DragSurface): plain state, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SeneaLUI.Components;
using SeneaLUI.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Hud
{
    /// <summary>A surface that reports presses, drags and releases at screen points.</summary>
    public sealed class DragSurface : MonoBehaviour
    {
        public Action<Vector2> OnDown;
        public Action<Vector2> OnMove;
        public Action OnUp;

        public void Down(Vector2 at) => OnDown?.Invoke(at);

        public void Move(Vector2 at) => OnMove?.Invoke(at);

        public void Up() => OnUp?.Invoke();
    }

    /// <summary>A row of segments of which one is picked, such as the editor's HUD / Tab switch.</summary>
    public sealed class OwnerSwitch
    {
        public readonly RectTransform Root;
        public readonly float Width;
        public readonly List<(Image Plate, TextMeshProUGUI Label)> _segs = new List<(Image, TextMeshProUGUI)>();
        public int _idx;
        private readonly Action<int> _onPick;

        public OwnerSwitch(RectTransform parent, string name, string[] labels, Action<int> onPick, float width)
        {
            _onPick = onPick;
            Width = width;
            Root = HudNodes.Node(parent, name);
            Root.sizeDelta = new Vector2(width, 28f);
            float each = labels.Length == 0 ? width : width / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                int index = i;
                RectTransform seg = HudNodes.Place(HudNodes.Node(Root, "seg" + i), i * each, 0f, each, 28f);
                var plate = seg.gameObject.AddComponent<Image>();
                seg.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Pick(index);
                _segs.Add((plate, HudNodes.Label(seg, "t", labels[i])));
            }
            Tick();
        }

        /// <summary>Shows a segment as picked without telling the owner.</summary>
        public void SetIdx(int index)
        {
            _idx = index;
            Tick();
        }

        /// <summary>What a click on a segment does.</summary>
        public void Pick(int index)
        {
            _idx = index;
            Tick();
            _onPick?.Invoke(index);
        }

        public void Tick()
        {
            for (int i = 0; i < _segs.Count; i++)
            {
                bool on = i == _idx;
                if (_segs[i].Plate.enabled != on) _segs[i].Plate.enabled = on;
                _segs[i].Label.color = on ? Color.white : Color.grey;
            }
        }
    }

    /// <summary>SeneaL UI's drop-down: a box naming the current choice and a list that opens under it.</summary>
    public sealed class ElementSelect
    {
        public const float H = 34f;

        public readonly RectTransform _root;
        public readonly RectTransform _pop;
        public readonly TextMeshProUGUI _label;
        public readonly List<RectTransform> _rows = new List<RectTransform>();
        public string[] _names = Array.Empty<string>();
        public Action<int> OnPick;

        public ElementSelect(RectTransform parent, float x, float y, float w, RectTransform popHost)
        {
            _root = HudNodes.Place(HudNodes.Node(parent, "select"), x, y, w, H);
            _root.gameObject.AddComponent<Image>().raycastTarget = true;
            _root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Toggle();
            _label = HudNodes.Label(_root, "t", "");
            _pop = HudNodes.Node(popHost != null ? popHost : parent, "select.pop");
            _pop.anchorMin = _pop.anchorMax = _pop.pivot = new Vector2(0f, 1f);
            _pop.sizeDelta = new Vector2(w, 0f);
            _pop.gameObject.SetActive(false);
        }

        public bool Open { get; private set; }

        public void BindNames(string[] names)
        {
            // The same names keep the rows they have.
            if (names != null && _rows.Count == names.Length && names.SequenceEqual(_names)) return;
            _names = names ?? Array.Empty<string>();
            foreach (RectTransform row in _rows.Where(r => r != null)) UnityEngine.Object.Destroy(row.gameObject);
            _rows.Clear();
            for (int i = 0; i < _names.Length; i++)
            {
                int index = i;
                RectTransform row = HudNodes.Place(HudNodes.Node(_pop, "row" + i), 0f, i * H, _pop.sizeDelta.x, H);
                row.gameObject.AddComponent<Image>().raycastTarget = true;
                row.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Pick(index);
                HudNodes.Label(row, "t", _names[i]);
                _rows.Add(row);
            }
            _pop.sizeDelta = new Vector2(_pop.sizeDelta.x, _names.Length * H);
        }

        public void SetCurrent(string text) => _label.text = text ?? "";

        public void Toggle()
        {
            if (Open) Close();
            else Show();
        }

        public void Show()
        {
            Open = true;
            _pop.position = _root.position - new Vector3(0f, H, 0f);
            _pop.gameObject.SetActive(true);
            _pop.SetAsLastSibling();
        }

        /// <summary>Closes the list; true when it was open.</summary>
        public bool Close()
        {
            bool was = Open;
            Open = false;
            _pop.gameObject.SetActive(false);
            return was;
        }

        /// <summary>What a click on a row does: the list closes, the box names the choice, the owner hears of it.</summary>
        public void Pick(int index)
        {
            if (index < 0 || index >= _names.Length) return;
            Close();
            SetCurrent(_names[index]);
            OnPick?.Invoke(index);
        }

        /// <summary>A press outside the box and its list closes the list.</summary>
        public void Tick(Canvas canvas)
        {
            if (!Open || !ZInput.GetMouseButtonDown(0)) return;
            Vector2 at = ZInput.pointerPosition;
            if (!HudNodes.ScreenRect(_pop).Contains(at) && !HudNodes.ScreenRect(_root).Contains(at))
            {
                Close();
            }
        }
    }

    /// <summary>The HUD editor's Interfaces menu: an undo row, SeneaL UI's built-in presets, then the saved profiles.</summary>
    public sealed class ProfileMenu
    {
        public const float RowH = 56f;

        public readonly RectTransform Root;
        public readonly ScrollBox _scroll;
        public readonly List<GameObject> _rows = new List<GameObject>();
        public bool Open;

        /// <summary>The layout before the last preset was applied, for the undo row.</summary>
        public Dictionary<string, string> _remembered;

        public string _message;

        public ProfileMenu(RectTransform parent)
        {
            Root = HudNodes.Place(HudNodes.Node(parent, "profiles"), 420f, 120f, 380f, 440f);
            _scroll = new ScrollBox(Root, "list", 380f, 440f);
            Root.gameObject.SetActive(false);
        }

        /// <summary>A built-in preset's name as the menu shows it.</summary>
        public static string PresetName(string id) =>
            string.IsNullOrEmpty(id) ? "" : char.ToUpperInvariant(id[0]) + id.Substring(1);

        public void Show()
        {
            Open = true;
            Root.gameObject.SetActive(true);
            Fill();
        }

        public void Close()
        {
            Open = false;
            Root.gameObject.SetActive(false);
        }

        /// <summary>Keeps the current layout so the undo row can put it back.</summary>
        public void Remember() => _remembered = Profiles.Capture();

        /// <summary>Ends a choice: the profile becomes the active one and the editor says so.</summary>
        public void Done(string name, string message)
        {
            if (Prefs.ActiveProfile != null) Prefs.ActiveProfile.Value = name;
            _message = message;
            if (HudEditor._i != null)
            {
                HudEditor._i.SetHint(message);
                HudEditor._i._toastUntil = Time.unscaledTime + 3f;
            }
            Close();
        }

        private void Fill()
        {
            foreach (GameObject row in _rows.Where(r => r != null)) UnityEngine.Object.Destroy(row);
            _rows.Clear();
            AddRow("Undo", "Put back the layout from before the last preset", "", () =>
            {
                if (_remembered == null) return;
                Profiles.Apply(_remembered, true);
                _remembered = null;
                Close();
            });
            foreach (string id in Profiles.PresetIds)
            {
                string preset = id;
                AddRow(PresetName(id), "SeneaL UI's built-in preset", string.Format(Loc.HudProfBy, "SeneaL"), () =>
                {
                    Remember();
                    Profiles.ApplyPreset(preset);
                    Done(PresetName(preset), Loc.HudProfApplied);
                });
            }
            foreach (string saved in Profiles.Saved())
            {
                string name = saved;
                AddRow(name, "Saved profile", "", () =>
                {
                    if (!Profiles.Load(name, out var values)) return;
                    Remember();
                    Profiles.Apply(values, true);
                    Done(name, Loc.HudProfApplied);
                });
            }
            _scroll.SetContentHeight(_rows.Count * RowH);
        }

        private void AddRow(string title, string description, string by, Action click)
        {
            bool active = Prefs.ActiveProfile != null && Prefs.ActiveProfile.Value == title;
            RectTransform row = HudNodes.Place(HudNodes.Node(_scroll.Content, "row" + _rows.Count), 0f, _rows.Count * RowH, 360f, RowH);
            var bg = HudNodes.Node(row, "bg").gameObject.AddComponent<Image>();
            bg.enabled = active;
            HudNodes.Label(row, "t", title);
            HudNodes.Label(row, "d", description);
            HudNodes.Label(row, "by", by);
            var input = row.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter = _ => bg.enabled = true;
            input.m_onPointerExit = _ => bg.enabled = active;
            input.m_onLeftClick = _ => click();
            _rows.Add(row.gameObject);
        }
    }

    /// <summary>SeneaL UI's mod settings window: a list with one row per loaded plugin, one of them selected.</summary>
    public sealed class ModsView : MonoBehaviour
    {
        public sealed class Row
        {
            public PluginInfo Info;
            public RectTransform Root;
        }

        public const float RowH = 32f;

        public static ModsView _i;
        public static bool _cmPatched;

        public bool _built;
        public bool _failed;
        public bool _open;
        public Row _sel;
        public readonly List<Row> _rows = new List<Row>();
        public RectTransform _window;
        public ScrollBox _list;
        public string _term = "";
        public float _rowW = 560f;
        public float _listW = 600f;
        public float _zoom = 1f;

        /// <summary>The plugin count the rows were made for; -1 makes them again.</summary>
        public int _pluginCount = -1;

        public static bool Open => _i != null && _i._open;

        /// <summary>Makes the window's instance, once.</summary>
        public static ModsView Ensure()
        {
            if (_i != null) return _i;
            var go = new GameObject("SeneaLUI_ModsView", typeof(RectTransform), typeof(Canvas));
            DontDestroyOnLoad(go);
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            return _i = go.AddComponent<ModsView>();
        }

        /// <summary>Opens the window, building it first when it is not built yet.</summary>
        public static void Show()
        {
            ModsView view = Ensure();
            if (view._failed) return;
            if (!view._built)
            {
                try
                {
                    view.Build();
                }
                catch (Exception)
                {
                    view._failed = true;
                    return;
                }
            }
            view._open = true;
            view._window.gameObject.SetActive(true);
            view.Fill();
        }

        public static void Hide()
        {
            if (_i == null || !_i._open) return;
            _i._open = false;
            if (_i._window != null) _i._window.gameObject.SetActive(false);
        }

        /// <summary>Lets ConfigurationManager's key open this window; the stand-in only notes that it is done.</summary>
        public static void PatchCm() => _cmPatched = true;

        private void Awake()
        {
            _i = this;
        }

        private void OnDestroy()
        {
            if (_i == this) _i = null;
        }

        public void Build()
        {
            _window = HudNodes.Place(HudNodes.Node(transform, "window"), 200f, 100f, _listW + 40f, 640f);
            _list = new ScrollBox(_window, "list", _listW, 560f);
            _list.Place(20f, 60f, _listW, 560f);
            _window.gameObject.SetActive(false);
            _built = true;
        }

        /// <summary>Selects a plugin's row by its GUID.</summary>
        public void Select(string guid) => _sel = _rows.FirstOrDefault(row => row.Info.Metadata.GUID == guid);

        /// <summary>Filters the rows by a search term.</summary>
        public void Search(string term)
        {
            _term = term ?? "";
            Fill();
        }

        private void Fill()
        {
            string selected = _sel?.Info.Metadata.GUID;
            foreach (Row row in _rows.Where(r => r.Root != null)) Destroy(row.Root.gameObject);
            _rows.Clear();
            _pluginCount = Chainloader.PluginInfos.Count;
            string term = _term.Trim();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The selected mod stays, its own settings searched by the term.
                if (term.Length > 0 && info.Metadata.GUID != selected && info.Metadata.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var row = new Row { Info = info };
                row.Root = HudNodes.Place(HudNodes.Node(_list.Content, "row" + _rows.Count), 0f, _rows.Count * RowH, _rowW, RowH);
                row.Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => _sel = row;
                HudNodes.Label(row.Root, "t", info.Metadata.Name);
                _rows.Add(row);
            }
            _list.SetContentHeight(_rows.Count * RowH);
            _sel = selected == null ? null : _rows.FirstOrDefault(row => row.Info.Metadata.GUID == selected);
        }

        private void Update()
        {
            if (!_open) return;
            if (_pluginCount != Chainloader.PluginInfos.Count) Fill();
            // Ctrl with the mouse wheel zooms the window.
            if (ZInput.GetKey(KeyCode.LeftControl, true) && Input.mouseScrollDelta.y != 0f)
            {
                _zoom = Mathf.Clamp(_zoom + Input.mouseScrollDelta.y * 0.1f, 0.5f, 2f);
                _window.localScale = Vector3.one * _zoom;
            }
        }
    }
}
