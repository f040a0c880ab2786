// Stand-in for SeneaL UI's HUD editor (HudEditor, its settings panel and objects list): plain objects built when it opens, nothing drawn.
// Built with SeneaLObjectsList=false, the editor has no objects list, as a SeneaL UI without one.
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace SeneaLUI.Hud
{
    /// <summary>The HUD editor: a frame per element over the HUD, a bar, a settings panel and an objects list.</summary>
    public sealed class HudEditor : MonoBehaviour
    {
        public const string DefaultHint = "Drag an element to move it; click one to set it.";

        /// <summary>How far a frame is drawn outside its element.</summary>
        public const float FrameOut = 5f;

        public static HudEditor _i;

        private static readonly HashSet<string> Demos = new HashSet<string>(StringComparer.Ordinal);

        public bool _built;
        public bool _open;
        public bool _showAll;
        public bool _tabMode;
        public int _sel = -1;
        public EditTarget[] _targets;
        public Transform _host;
        public RectTransform _bar;
        public RectTransform[] _frames = Array.Empty<RectTransform>();
        public Rect[] _last = Array.Empty<Rect>();
        public bool[] _can = Array.Empty<bool>();
        public RectTransform[][] _handles = Array.Empty<RectTransform[]>();
        public float _toastUntil;
        public string _hint = "";
        public TextMeshProUGUI _hintLabel;
        public Tb _othersBtn;
        public OwnerSwitch _modeSw;
        public ElemInspector _insp;
#if !NO_OBJECTS_LIST
        public ObjectsList _objects;
#endif
        public ProfileMenu _profiles;

        // The rigs of other mods' elements when the targets were last made.
        private ExtRig[] _made;

        /// <summary>Whether the editor is open; setting it opens or closes it.</summary>
        public static bool Open
        {
            get => _i != null && _i._open;
            set
            {
                if (value) Ensure().Show();
                else if (_i != null) _i.Hide();
            }
        }

        /// <summary>Shows or hides an element's sample content.</summary>
        public static void SetDemo(Elem e, bool on)
        {
            if (e?.Key == null) return;
            if (on) Demos.Add(e.Key);
            else Demos.Remove(e.Key);
        }

        /// <summary>Whether an element has something on screen, its own content or its sample.</summary>
        public static bool Demo(Elem e) => e == null || e.Key != null && Demos.Contains(e.Key) || HudRoot.Showing(e);

        public static HudEditor Ensure()
        {
            if (_i != null) return _i;
            var go = new GameObject("SeneaLUI_HudEditor", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(go);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30500;
            return _i = go.AddComponent<HudEditor>();
        }

        private void Awake()
        {
            _i = this;
        }

        private void OnDestroy()
        {
            if (_i == this) _i = null;
        }

        private void Build()
        {
            var host = HudNodes.Node(transform, "host");
            host.anchorMin = Vector2.zero;
            host.anchorMax = Vector2.one;
            host.pivot = Vector2.zero;
            host.sizeDelta = Vector2.zero;
            host.anchoredPosition = Vector2.zero;
            _host = host;

            _bar = HudNodes.Node(host, "bar");
            _bar.anchorMin = _bar.anchorMax = _bar.pivot = new Vector2(0.5f, 1f);
            _bar.anchoredPosition = new Vector2(0f, -12f);
            _bar.sizeDelta = new Vector2(560f, 44f);
            _modeSw = new OwnerSwitch(_bar, "mode", new[] { Loc.HudModeHud, Loc.HudModeTab }, i => SetMode(i == 1), 140f);
            AtLeft(_modeSw.Root, 204f, _modeSw.Width);
            _othersBtn = new Tb(_bar, "others", "layers", ToggleOthers, null);
            AtLeft(_othersBtn.Root, 434f, _othersBtn.Width);
            if (_othersBtn.Root.GetComponent<UIInputHandler>() == null)
            {
                _othersBtn.Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => ToggleOthers();
            }
            _hintLabel = HudNodes.Label(_bar, "hint", "");

            _insp = new ElemInspector(host);
#if !NO_OBJECTS_LIST
            _objects = new ObjectsList(host);
#endif
            _profiles = new ProfileMenu(host);
            _built = true;
        }

        private static void AtLeft(RectTransform rect, float x, float width)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(width, 36f);
        }

        private void ToggleOthers() => _showAll = !_showAll;

        public void Show()
        {
            if (!_built) Build();
            _open = true;
            _host.gameObject.SetActive(true);
            MakeTargets(_targets == null);
            SetHint(DefaultHint);
        }

        public void Hide()
        {
            _open = false;
            if (!_built) return;
            _host.gameObject.SetActive(false);
            _insp.Hide();
#if !NO_OBJECTS_LIST
            _objects.Close();
#endif
            _profiles.Close();
        }

        /// <summary>Switches between the elements shown in play (false) and those shown with the inventory (true).</summary>
        public void SetMode(bool tab)
        {
            _tabMode = tab;
            _modeSw?.SetIdx(tab ? 1 : 0);
            if (_sel >= 0 && _sel < _targets.Length && _targets[_sel].IsTab != tab) Select(-1);
            _insp?.Remap(this);
        }

        public void Select(int index)
        {
            if (_targets == null || index < 0 || index >= _targets.Length)
            {
                _sel = -1;
                _insp?.Hide();
                return;
            }
            _sel = index;
            _insp.Show(this, index);
        }

        /// <summary>Brings the settings panel of the selected element to the front.</summary>
        public void Focus()
        {
            if (_insp == null || _sel < 0) return;
            _insp.Root.gameObject.SetActive(true);
            _insp.Root.SetAsLastSibling();
        }

        public void SetHint(string text)
        {
            _hint = text ?? "";
            if (_hintLabel != null) _hintLabel.text = _hint;
        }

#if !NO_OBJECTS_LIST
        public void ShowObjects() => _objects.Show(this);
#endif

        public void ShowProfiles() => _profiles.Show();

        /// <summary>One target per element, SeneaL UI's own first; made again when elements come or go.</summary>
        private void MakeTargets(bool force)
        {
            if (!force && _made != null && _made.SequenceEqual(ExtElements.Rigs) && _targets != null) return;
            _made = ExtElements.Rigs.ToArray();
            var targets = new List<EditTarget>();
            targets.AddRange(HudRoot._els.Where(el => el.P != null).Select(el => new ElTarget(el)));
            targets.AddRange(ExtElements.Rigs.Select(rig => new ExtTarget(rig)));
            _targets = targets.ToArray();
            foreach (RectTransform frame in _frames.Where(f => f != null)) Destroy(frame.gameObject);
            _frames = new RectTransform[_targets.Length];
            _handles = new RectTransform[_targets.Length][];
            _last = new Rect[_targets.Length];
            _can = new bool[_targets.Length];
            for (int i = 0; i < _targets.Length; i++) MakeFrame(i);
            _sel = -1;
            _insp.Hide();
        }

        private void MakeFrame(int index)
        {
            RectTransform frame = HudNodes.Node(_host, "frame" + index);
            frame.anchorMin = frame.anchorMax = frame.pivot = Vector2.zero;
            frame.gameObject.AddComponent<Image>().raycastTarget = true;
            Vector2 grabbed = default, from = default;
            var drag = frame.gameObject.AddComponent<DragSurface>();
            drag.OnDown = p =>
            {
                Select(index);
                grabbed = p;
                from = PlaceOf(_targets[index]);
            };
            drag.OnMove = p => Move(_targets[index], from + (p - grabbed));
            _frames[index] = frame;

            var handles = new RectTransform[4];
            for (int c = 0; c < 4; c++)
            {
                RectTransform handle = HudNodes.Node(frame, "handle" + c);
                handle.anchorMin = handle.anchorMax = new Vector2(c % 2, c / 2);
                handle.sizeDelta = new Vector2(10f, 10f);
                handle.gameObject.AddComponent<Image>().raycastTarget = true;
                float size = 1f;
                var resize = handle.gameObject.AddComponent<DragSurface>();
                resize.OnDown = p =>
                {
                    Select(index);
                    grabbed = p;
                    size = _targets[index].E?.Size != null ? _targets[index].E.Size.Value : 1f;
                };
                resize.OnMove = p =>
                {
                    Elem e = _targets[index].E;
                    if (e?.Size != null) e.Size.Value = Mathf.Clamp(size * (1f + (p.x - grabbed.x) / 200f), 0.3f, 3f);
                };
                handle.gameObject.SetActive(false);
                handles[c] = handle;
            }
            _handles[index] = handles;
        }

        // Where an element stands, in screen pixels.
        private static Vector2 PlaceOf(EditTarget t)
        {
            Elem e = t.E;
            if (e?.PosX != null && e.PosY != null && e.PosX.Value >= 0f && e.PosY.Value >= 0f)
            {
                return new Vector2(e.PosX.Value * Screen.width, e.PosY.Value * Screen.height);
            }
            return t.Center();
        }

        private static void Move(EditTarget t, Vector2 to)
        {
            Elem e = t.E;
            if (e?.PosX == null || e.PosY == null) return;
            e.PosX.Value = Mathf.Clamp01(to.x / Screen.width);
            e.PosY.Value = Mathf.Clamp01(to.y / Screen.height);
        }

        private void Update()
        {
            if (!_open) return;
            MakeTargets(false);
            for (int i = 0; i < _targets.Length; i++)
            {
                EditTarget t = _targets[i];
                bool inMode = t.IsTab == _tabMode;
                _last[i] = t.Frame();
                _can[i] = inMode && t.Editable;
                bool shown = inMode && t.Present && (t.Shown || _showAll) && _last[i].width > 0f && _last[i].height > 0f;
                RectTransform frame = _frames[i];
                if (frame.gameObject.activeSelf != shown) frame.gameObject.SetActive(shown);
                if (shown)
                {
                    frame.anchoredPosition = _last[i].min - new Vector2(FrameOut, FrameOut);
                    frame.sizeDelta = _last[i].size + new Vector2(2f * FrameOut, 2f * FrameOut);
                }
                foreach (RectTransform handle in _handles[i])
                {
                    bool on = shown && _can[i] && i == _sel;
                    if (handle.gameObject.activeSelf != on) handle.gameObject.SetActive(on);
                }
            }
            _modeSw.Tick();
            if (_toastUntil > 0f && Time.unscaledTime >= _toastUntil)
            {
                _toastUntil = 0f;
                SetHint(DefaultHint);
            }
#if !NO_OBJECTS_LIST
            if (_objects.Open) _objects.Sync(this);
#endif
        }
    }

    /// <summary>The editor's settings panel for the selected element.</summary>
    public sealed class ElemInspector
    {
        public readonly RectTransform Root;
        public readonly TextMeshProUGUI _title;
        public readonly ElementSelect _pick;

        /// <summary>The target indices the panel's element list offers.</summary>
        public readonly List<int> _map = new List<int>();

        /// <summary>The rows of the panel, from the selected target's Options.</summary>
        public List<EditOption> _opts = new List<EditOption>();

        public EditTarget _target;

        public ElemInspector(RectTransform parent)
        {
            Root = HudNodes.Place(HudNodes.Node(parent, "inspector"), 40f, 120f, 360f, 520f);
            _title = HudNodes.Label(Root, "title", "");
            _pick = new ElementSelect(Root, 12f, 40f, 336f, parent);
            Root.gameObject.SetActive(false);
        }

        public void Show(HudEditor editor, int index)
        {
            _target = editor._targets[index];
            _title.text = _target.Name;
            _opts = _target.Options();
            Remap(editor);
            Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _target = null;
            _opts = new List<EditOption>();
            _pick.Close();
            Root.gameObject.SetActive(false);
        }

        /// <summary>The element list: every present target of the editor's current mode.</summary>
        public void Remap(HudEditor editor)
        {
            _map.Clear();
            if (editor._targets == null) return;
            for (int i = 0; i < editor._targets.Length; i++)
            {
                if (editor._targets[i].Present && editor._targets[i].IsTab == editor._tabMode) _map.Add(i);
            }
            List<int> ids = _map.ToList();
            _pick.BindNames(ids.Select(i => editor._targets[i].Name).ToArray());
            _pick.SetCurrent(_target?.Name ?? "");
            _pick.OnPick = k => editor.Select(ids[k]);
        }
    }

    /// <summary>The editor's objects list: one row per element of the current mode.</summary>
    public sealed class ObjectsList
    {
        public const float RowH = 30f;

        public readonly RectTransform _pop;
        public readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>The target index of each row.</summary>
        public readonly List<int> _list = new List<int>();

        private EditTarget[] _for;
        private bool _tab;

        public ObjectsList(RectTransform parent)
        {
            _pop = HudNodes.Place(HudNodes.Node(parent, "objects"), 420f, 120f, 360f, 20f);
            _pop.gameObject.SetActive(false);
        }

        public bool Open { get; private set; }

        public void Show(HudEditor editor)
        {
            Open = true;
            _pop.gameObject.SetActive(true);
            Rebuild(editor);
        }

        public void Close()
        {
            Open = false;
            _pop.gameObject.SetActive(false);
        }

        /// <summary>Rows are made again when the targets or the mode change; the state labels follow each update.</summary>
        public void Sync(HudEditor editor)
        {
            if (editor._targets != _for || editor._tabMode != _tab) Rebuild(editor);
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] == null) continue;
                EditTarget t = editor._targets[_list[i]];
                var state = _rows[i].transform.Find("n")?.GetComponent<TextMeshProUGUI>();
                if (state != null) state.text = t.Shown ? "" : "hidden";
            }
        }

        private void Rebuild(HudEditor editor)
        {
            foreach (GameObject row in _rows.Where(r => r != null)) UnityEngine.Object.Destroy(row);
            _rows.Clear();
            _list.Clear();
            _for = editor._targets;
            _tab = editor._tabMode;
            for (int i = 0; i < editor._targets.Length; i++)
            {
                EditTarget t = editor._targets[i];
                if (!t.Present || !t.Available || t.IsTab != _tab) continue;
                int index = i;
                RectTransform row = HudNodes.Place(HudNodes.Node(_pop, "row" + i), 10f, 10f + _rows.Count * RowH, 340f, RowH);
                row.gameObject.AddComponent<Image>().raycastTarget = true;
                row.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                {
                    editor.Select(index);
                    editor.Focus();
                };
                HudNodes.Place(HudNodes.Label(row, "t", t.Name).rectTransform, 8f, 0f, 240f, RowH);
                HudNodes.Place(HudNodes.Label(row, "n", "").rectTransform, 250f, 0f, 80f, RowH);
                _rows.Add(row.gameObject);
                _list.Add(index);
            }
            _pop.sizeDelta = new Vector2(_pop.sizeDelta.x, 20f + _rows.Count * RowH);
        }
    }
}
