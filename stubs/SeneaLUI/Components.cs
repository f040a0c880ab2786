// Stand-in for SeneaL UI's components (Ui helpers, ScrollBox, SearchBox, SwitchBox, GoldButton, SliderBar, Tooltip, Tip, Seg, Tb, ReqChip): they build their objects and hold their values, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Core;
using SeneaLUI.Inv;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Components
{
    /// <summary>SeneaL UI's small helpers that make and place UI objects.</summary>
    public static class Ui
    {
        public static RectTransform Node(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Anchors and pivots the rect at (ax, ay) of its parent, then places and sizes it.</summary>
        public static RectTransform Place(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>A child at the parent's top left, x to the right and y down.</summary>
        public static RectTransform TL(RectTransform parent, string name, float x, float y, float w, float h) =>
            Place(Node(parent, name), 0f, 1f, x, -y, w, h);

        /// <summary>A child at the parent's top centre, x to the right and y down.</summary>
        public static RectTransform TC(RectTransform parent, string name, float x, float y, float w, float h) =>
            Place(Node(parent, name), 0.5f, 1f, x, -y, w, h);

        /// <summary>A child that fills the parent but for the inset on each side.</summary>
        public static RectTransform Stretch(RectTransform parent, string name, float inset)
        {
            RectTransform rt = Node(parent, name);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        /// <summary>The rect's image, made when it has none.</summary>
        public static Image Img(RectTransform rt, Sprite sprite = null, Color color = default)
        {
            Image image = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sprite == null ? Image.Type.Simple : Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A square icon of the given size at (ax, ay) of the parent.</summary>
        public static Image Icon(RectTransform parent, string name, Sprite sprite, Color color, float ax, float ay, float x, float y, float size)
        {
            RectTransform rt = Place(Node(parent, name), ax, ay, x, y, size, size);
            Image image = Img(rt, sprite, color);
            image.type = Image.Type.Simple;
            return image;
        }

        /// <summary>A sliced backing image reaching pad past the parent on each side, behind its other children.</summary>
        public static Image Skinned(RectTransform parent, Sprite sprite, int pad)
        {
            RectTransform rt = Stretch(parent, "bg", -pad);
            rt.SetAsFirstSibling();
            return Img(rt, sprite, Color.white);
        }

        /// <summary>A panel's backing in the style's padding; the last argument asks for a drop shadow, which is not drawn.</summary>
        public static Image Panel(RectTransform parent, Sprite sprite, BoxStyle style, bool shadow = false)
        {
            Image image = Skinned(parent, sprite, style == null ? 0 : style.Pad);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A text in the style, its top left at x, y down from the parent's top; ax is its horizontal anchor.</summary>
        public static TextMeshProUGUI Label(RectTransform parent, string name, TextStyle style, float ax, float x, float y, float w,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            float h = style == null ? 20f : style.Size * 1.3f;
            RectTransform rt = Place(Node(parent, name), ax, 1f, x, -y, w, h);
            rt.pivot = new Vector2(ax, 1f);
            TextMeshProUGUI text = rt.gameObject.AddComponent<TextMeshProUGUI>();
            style?.Apply(text);
            text.alignment = align;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>The size a text takes in its font size: a plain estimate, wrapped at width when one is given.</summary>
        public static Vector2 Measure(TMP_Text text, string value, float width = 0f)
        {
            float size = text == null ? 14f : text.fontSize;
            float charW = size * 0.5f;
            float lineH = size * 1.3f;
            string[] lines = (value ?? "").Split('\n');
            float widest = 0f;
            int count = 0;
            foreach (string line in lines)
            {
                float w = line.Length * charW;
                int wraps = width > 0f && w > width ? Mathf.CeilToInt(w / width) : 1;
                widest = Mathf.Max(widest, width > 0f ? Mathf.Min(w, width) : w);
                count += wraps;
            }
            return new Vector2(widest, count * lineH);
        }

        /// <summary>Whether a screen point lies in the rect.</summary>
        public static bool Contains(RectTransform rt, Vector2 point)
        {
            if (rt == null) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y;
        }

        /// <summary>The rect's click and hover handler, made when it has none.</summary>
        public static UIInputHandler Input(RectTransform rt) =>
            rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>();
    }

    /// <summary>A scrolling list: a viewport (Root) and its content, moved by the mouse wheel.</summary>
    public sealed class ScrollBox
    {
        public readonly RectTransform Root;
        public readonly RectTransform Content;
        public readonly float Step;
        public float Pad;
        public float Offset;

        public ScrollBox(RectTransform parent, string name, float w, float h, float step = 40f)
        {
            Step = step;
            Root = Ui.TL(parent, name, 0f, 0f, w, h);
            Root.gameObject.AddComponent<RectMask2D>();
            Content = Ui.TL(Root, "content", 0f, 0f, w, 0f);
        }

        public float ContentHeight => Content.sizeDelta.y;

        public float MaxOffset => Mathf.Max(0f, ContentHeight - (Root.sizeDelta.y - 2f * Pad));

        /// <summary>Places the viewport at x, y down from the parent's top; the content keeps pad from its edges.</summary>
        public void Place(float x, float y, float w, float h, float pad = 0f)
        {
            Pad = pad;
            Ui.Place(Root, 0f, 1f, x, -y, w, h);
            Content.sizeDelta = new Vector2(w - 2f * pad, Content.sizeDelta.y);
            ScrollTo(Offset);
        }

        public void SetContentHeight(float h)
        {
            Content.sizeDelta = new Vector2(Content.sizeDelta.x, h);
            ScrollTo(Offset);
        }

        public void ScrollTop() => ScrollTo(0f);

        public void ScrollTo(float offset)
        {
            Offset = Mathf.Clamp(offset, 0f, MaxOffset);
            Content.anchoredPosition = new Vector2(Pad, -Pad + Offset);
        }

        /// <summary>While the window it belongs to is open and the pointer is over it, the wheel scrolls it.</summary>
        public void Tick(Component owner)
        {
            if (owner == null || !owner.gameObject.activeInHierarchy || !Root.gameObject.activeInHierarchy) return;
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f && Ui.Contains(Root, ZInput.pointerPosition)) ScrollTo(Offset - Mathf.Sign(wheel) * Step);
        }
    }

    /// <summary>A one-line text field: it takes typed keys while focused, raises Changed on each change and Submitted on Enter.</summary>
    public sealed class SearchBox
    {
        public readonly RectTransform Root;
        public readonly TextMeshProUGUI Label;
        public readonly TextMeshProUGUI Placeholder;
        public readonly Image Icon;
        public int Limit;

        public event Action<string> Changed;
        public event Action<string> Submitted;

        public SearchBox(RectTransform parent, string name, float w, string icon = null)
        {
            Root = Ui.TL(parent, name, 0f, 0f, w, 34f);
            Ui.Skinned(Root, Skin.Sliced(34, Styles.Search), Styles.Search.Pad);
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true;
            float x = 10f;
            if (icon != null)
            {
                Icon = Ui.Icon(Root, "i", Icons.Get(icon), Palette.Ash, 0f, 0.5f, 10f, 0f, 16f);
                x = 32f;
            }
            Placeholder = Ui.Label(Root, "ph", TextStyle.Body(15f, Palette.Ash), 0f, x, 7f, w - x - 10f);
            Label = Ui.Label(Root, "t", TextStyle.Medium(15f, Palette.Parchment), 0f, x, 7f, w - x - 10f);
            Label.text = "";
            Ui.Input(Root).m_onLeftClick = _ => Focus();
        }

        public string Text { get; private set; } = "";

        public bool Focused { get; private set; }

        public void SetPlaceholder(string text) => Placeholder.text = text ?? "";

        public void SetLimit(int limit) => Limit = limit;

        /// <summary>Puts text in the box without raising Changed.</summary>
        public void SetText(string text)
        {
            Text = Cut(text ?? "");
            Show();
        }

        /// <summary>Empties the box and raises Changed.</summary>
        public void Clear() => Type("");

        public void Focus()
        {
            Focused = true;
            Show();
        }

        public void Blur()
        {
            Focused = false;
            Show();
        }

        /// <summary>Sets the text as if typed: raises Changed when it differs.</summary>
        public void Type(string text)
        {
            string was = Text;
            SetText(text);
            if (Text != was || text.Length == 0) Changed?.Invoke(Text);
        }

        /// <summary>As if Enter was pressed: raises Submitted with the text.</summary>
        public void Submit() => Submitted?.Invoke(Text);

        /// <summary>Takes this frame's typing while focused; with click, a click over the box focuses it and one elsewhere blurs it.</summary>
        public void Tick(bool click)
        {
            if (click && ZInput.GetMouseButtonDown(0))
            {
                if (Ui.Contains(Root, ZInput.pointerPosition)) Focus();
                else if (Focused) Blur();
            }
            if (!Focused || !Root.gameObject.activeInHierarchy) return;
            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                Blur();
                return;
            }
            string typed = UnityEngine.Input.inputString ?? "";
            if (typed.Length == 0) return;
            string text = Text;
            bool submit = false;
            foreach (char c in typed)
            {
                if (c == '\b') text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                else if (c == '\n' || c == '\r') submit = true;
                else if (!char.IsControl(c)) text += c;
            }
            if (text != Text) Type(text);
            if (submit) Submit();
        }

        private string Cut(string text) => Limit > 0 && text.Length > Limit ? text.Substring(0, Limit) : text;

        private void Show()
        {
            Label.text = Text;
            Placeholder.gameObject.SetActive(Text.Length == 0 && !Focused);
        }
    }

    /// <summary>An on/off switch; a click flips it and calls its action.</summary>
    public sealed class SwitchBox
    {
        public const float W = 44f;
        public const float H = 24f;

        public readonly RectTransform Root;
        public readonly Image Track;
        public readonly Image Knob;
        private readonly Action<bool> _onChange;

        public SwitchBox(RectTransform parent, string name, Action<bool> onChange)
        {
            _onChange = onChange;
            Root = Ui.TL(parent, name, 0f, 0f, W, H);
            Track = Ui.Img(Root, Skin.Sliced(24, Styles.Track), Palette.Ash);
            Track.raycastTarget = true;
            Knob = Ui.Icon(Root, "knob", Skin.Circle(20, Styles.Circ), Palette.Parchment, 0f, 0.5f, 2f, 0f, 20f);
            Ui.Input(Root).m_onLeftClick = _ => Toggle();
        }

        public bool On { get; private set; }

        /// <summary>Sets the switch; with notify, its action is called as for a click.</summary>
        public void Set(bool on, bool notify = false)
        {
            On = on;
            Tick();
            if (notify) _onChange?.Invoke(on);
        }

        public void Toggle()
        {
            Click.Play();
            Set(!On, true);
        }

        /// <summary>Brings the knob and colours to the state.</summary>
        public void Tick()
        {
            Knob.rectTransform.anchoredPosition = new Vector2(On ? W - 22f : 2f, 0f);
            Track.color = On ? Palette.Gold : Palette.Ash;
        }
    }

    /// <summary>SeneaL UI's gold button: a label and an action, which a click calls while it is enabled.</summary>
    public sealed class GoldButton
    {
        public readonly RectTransform Root;
        public readonly Image Plate;
        public readonly TextMeshProUGUI Label;
        private readonly Action _onClick;

        public GoldButton(Transform parent, string name, float w, Action onClick, int h = 34, bool dark = false, TextStyle style = null)
        {
            _onClick = onClick;
            Root = Ui.Node(parent, name);
            Ui.Place(Root, 0f, 1f, 0f, 0f, w, h);
            Dark = dark;
            Plate = Ui.Img(Root, Skin.Sliced(h, dark ? Styles.RowOn : Styles.Chip), Color.white);
            Plate.raycastTarget = true;
            Label = Ui.Label(Root, "t", style ?? TextStyles.BtnText, 0.5f, 0f, (h - (style ?? TextStyles.BtnText).Size * 1.3f) * 0.5f, w, TextAlignmentOptions.Top);
            Ui.Input(Root).m_onLeftClick = _ => Click();
        }

        public bool Dark { get; }

        public bool Enabled { get; private set; } = true;

        public void SetLabel(string text) => Label.text = text ?? "";

        public void SetEnabled(bool on)
        {
            Enabled = on;
            Plate.color = on ? Color.white : new Color(1f, 1f, 1f, 0.4f);
        }

        public void Click()
        {
            if (!Enabled) return;
            Core.Click.Play();
            _onClick?.Invoke();
        }
    }

    /// <summary>A slider between min and max; dragging it calls its action with the new value.</summary>
    public sealed class SliderBar
    {
        public readonly RectTransform Root;
        public readonly RectTransform Fill;
        public readonly RectTransform Knob;
        public readonly float Min;
        public readonly float Max;
        private readonly Action<float> _onChange;

        public SliderBar(RectTransform parent, string name, float w, float min, float max, Action<float> onChange)
        {
            Min = min;
            Max = max;
            _onChange = onChange;
            Root = Ui.TL(parent, name, 0f, 0f, w, 24f);
            Ui.Img(Ui.Stretch(Root, "track", 0f), Skin.Sliced(6, Styles.Track), Color.white);
            Fill = Ui.TL(Root, "fill", 0f, 9f, 0f, 6f);
            Ui.Img(Fill, null, Palette.Gold);
            Knob = Ui.Icon(Root, "knob", Skin.Circle(18, Styles.Circ), Palette.Parchment, 0f, 0.5f, 0f, 0f, 18f).rectTransform;
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true;
            // A press on the bar takes the knob to the pointer, as a drag does.
            Ui.Input(Root).m_onLeftDown = _ => Drag(At(ZInput.pointerPosition));
            Value = min;
        }

        /// <summary>The value under a screen point along the bar.</summary>
        private float At(Vector2 point)
        {
            var corners = new Vector3[4];
            Root.GetWorldCorners(corners);
            float w = corners[2].x - corners[0].x;
            return Min + (Max - Min) * (w > 0f ? Mathf.Clamp01((point.x - corners[0].x) / w) : 0f);
        }

        public float Value { get; private set; }

        /// <summary>Shows a value without calling the action.</summary>
        public void Set(float value)
        {
            Value = Mathf.Clamp(value, Mathf.Min(Min, Max), Mathf.Max(Min, Max));
            float t = Mathf.Approximately(Max, Min) ? 0f : (Value - Min) / (Max - Min);
            float w = Root.sizeDelta.x;
            Fill.sizeDelta = new Vector2(w * t, Fill.sizeDelta.y);
            Knob.anchoredPosition = new Vector2(w * t - 9f, 0f);
        }

        /// <summary>As if dragged to the value: sets it and calls the action.</summary>
        public void Drag(float value)
        {
            Set(value);
            _onChange?.Invoke(Value);
        }
    }

    /// <summary>What a tooltip shows: its title and body as last made.</summary>
    public sealed class Tip
    {
        public string Title = "";
        public string Body = "";
    }

    /// <summary>SeneaL UI's one tooltip: bound to rects, shown over them with the text their source gives.</summary>
    public static class Tooltip
    {
        public static readonly BoxStyle Box = new BoxStyle(10f, Palette.Rgba(0x1D, 0x18, 0x15, 0.96f), Palette.Rgba(0x13, 0x0F, 0x0C, 0.96f), Palette.BrassLine32, 1f);

        public static RectTransform _root;
        public static RectTransform _panel;
        public static TextMeshProUGUI _text;
        public static bool _shown;
        public static RectTransform _target;
        public static Func<string> _source;

        /// <summary>The text shown now.</summary>
        public static string Text => _shown && _text != null ? _text.text : "";

        private static void Build()
        {
            if (_root != null) return;
            var go = new GameObject("SeneaLUI_Tooltip", typeof(RectTransform), typeof(Canvas));
            UnityEngine.Object.DontDestroyOnLoad(go);
            _root = (RectTransform)go.transform;
            _panel = Ui.TL(_root, "panel", 0f, 0f, 320f, 80f);
            Ui.Panel(_panel, Skin.Sliced(64, Box, -1), Box);
            _text = Ui.Label(_panel, "t", TextStyles.TipRow, 0f, 12f, 12f, 296f);
            _panel.gameObject.SetActive(false);
        }

        public static void Bind(RectTransform rt, Func<string> text) => Bind(Ui.Input(rt), rt, text);

        /// <summary>Shows the text while the pointer is over the rect; the handler's own hover actions still run.</summary>
        public static void Bind(UIInputHandler handler, RectTransform rt, Func<string> text, bool follow = true)
        {
            if (handler == null) return;
            Action<UIInputHandler> enter = handler.m_onPointerEnter;
            Action<UIInputHandler> exit = handler.m_onPointerExit;
            handler.m_onPointerEnter = h =>
            {
                enter?.Invoke(h);
                Show(rt, text);
            };
            handler.m_onPointerExit = h =>
            {
                exit?.Invoke(h);
                if (_target == rt) Hide();
            };
        }

        public static void Show(RectTransform target, Func<string> text)
        {
            Build();
            _target = target;
            _source = text;
            _text.text = text == null ? "" : text() ?? "";
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, Ui.Measure(_text, _text.text, 296f).y + 24f);
            _panel.gameObject.SetActive(true);
            _shown = true;
        }

        public static void Hide()
        {
            _shown = false;
            _target = null;
            _source = null;
            if (_panel != null) _panel.gameObject.SetActive(false);
        }
    }

    /// <summary>A row of icon segments of which one is on; a click picks one and calls the action.</summary>
    public sealed class Seg
    {
        public const float SegW = 36f;

        public readonly RectTransform Root;
        public readonly List<(RectTransform Root, Image Icon, TextMeshProUGUI Label)> _segs = new List<(RectTransform, Image, TextMeshProUGUI)>();
        public int _on = -1;
        private readonly Action<int> _onPick;

        public Seg(RectTransform parent, string name, string[] icons, Action<int> onPick, Func<int, string> tip = null)
        {
            _onPick = onPick;
            Root = Ui.TL(parent, name, 0f, 0f, icons.Length * SegW, 32f);
            for (int i = 0; i < icons.Length; i++)
            {
                int index = i;
                RectTransform seg = Ui.TL(Root, "s" + i, i * SegW, 0f, SegW, 32f);
                Ui.Img(seg, Skin.Sliced(32, Styles.Chip), Color.white).raycastTarget = true;
                Image icon = Ui.Icon(seg, "i", Icons.Get(icons[i]), Palette.Brass, 0f, 0.5f, 10f, 0f, 16f);
                TextMeshProUGUI label = Ui.Label(seg, "t", TextStyles.ChipText, 0f, 30f, 7f, 0f);
                label.gameObject.SetActive(false);
                UIInputHandler input = Ui.Input(seg);
                input.m_onLeftClick = _ => Pick(index);
                if (tip != null) Tooltip.Bind(input, seg, () => tip(index));
                _segs.Add((seg, icon, label));
            }
        }

        /// <summary>Gives the segments labels; with shown, the labels are drawn beside the icons and the segments widen.</summary>
        public void SetLabels(string[] labels, bool shown)
        {
            float x = 0f;
            for (int i = 0; i < _segs.Count; i++)
            {
                var (seg, _, label) = _segs[i];
                label.text = labels != null && i < labels.Length ? labels[i] : "";
                label.gameObject.SetActive(shown);
                float w = shown ? 40f + Ui.Measure(label, label.text).x : SegW;
                seg.anchoredPosition = new Vector2(x, 0f);
                seg.sizeDelta = new Vector2(w, seg.sizeDelta.y);
                label.rectTransform.sizeDelta = new Vector2(w - 30f, label.rectTransform.sizeDelta.y);
                x += w;
            }
            Root.sizeDelta = new Vector2(x, Root.sizeDelta.y);
        }

        public void SetOn(int index)
        {
            _on = index;
            for (int i = 0; i < _segs.Count; i++) _segs[i].Icon.color = i == index ? Palette.Gold : Palette.Brass;
        }

        public void Pick(int index)
        {
            Click.Play();
            _onPick?.Invoke(index);
        }
    }

    /// <summary>A tool button: an icon, an optional label and a tooltip; a click calls its action.</summary>
    public sealed class Tb
    {
        public readonly RectTransform Root;
        public readonly Image Plate;
        public readonly Image Icon;
        public readonly TextMeshProUGUI Label;
        public string _icon;
        public bool _lit;
        public bool _flat;
        private readonly Action _onClick;

        public Tb(RectTransform parent, string name, string icon, Action onClick, Func<string> tip)
        {
            _onClick = onClick;
            _icon = icon;
            Root = Ui.TL(parent, name, 0f, 0f, 36f, 36f);
            Plate = Ui.Img(Root, Skin.Sliced(36, Styles.Chip), Color.white);
            Plate.raycastTarget = true;
            Icon = Ui.Icon(Root, "i", Icons.Get(icon), Palette.Brass, 0f, 0.5f, 10f, 0f, 16f);
            Label = Ui.Label(Root, "t", TextStyles.ChipText, 0f, 32f, 8f, 0f);
            UIInputHandler input = Ui.Input(Root);
            input.m_onLeftClick = _ => Click();
            if (tip != null) Tooltip.Bind(input, Root, tip);
            SetLabel(name);
        }

        /// <summary>How wide the button is with its label.</summary>
        public float Width { get; private set; }

        /// <summary>Sets the label; null or empty leaves the icon alone.</summary>
        public void SetLabel(string text)
        {
            Label.text = text ?? "";
            Label.gameObject.SetActive(!string.IsNullOrEmpty(text));
            Width = string.IsNullOrEmpty(text) ? 36f : 42f + Ui.Measure(Label, Label.text).x;
            Label.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, Width - 38f), Label.rectTransform.sizeDelta.y);
            Root.sizeDelta = new Vector2(Width, Root.sizeDelta.y);
        }

        public void SetIcon(string icon, bool? lit = null)
        {
            _icon = icon;
            Icon.sprite = Icons.Get(icon);
            if (lit.HasValue) SetLit(lit.Value);
        }

        public void SetLit(bool lit)
        {
            _lit = lit;
            Icon.color = lit ? Palette.Gold : Palette.Brass;
        }

        /// <summary>Drops the button's plate: only the icon shows.</summary>
        public void Flat()
        {
            _flat = true;
            Plate.color = Palette.Clear;
        }

        public void Click()
        {
            Core.Click.Play();
            _onClick?.Invoke();
        }
    }

    /// <summary>One requirement chip of a build or craft panel: icon, name, need and stock.</summary>
    public sealed class ReqChip
    {
        public readonly RectTransform Root;
        public readonly Image Icon;
        public readonly TextMeshProUGUI Text;
        public bool _station;
        public string _lastName = "";
        public int _lastNeed;
        public int _lastHave;
        public int _lastChests;
        public bool _enough;

        public ReqChip(RectTransform parent, string name, bool station = false)
        {
            _station = station;
            Root = Ui.TL(parent, name, 0f, 0f, 80f, 28f);
            Ui.Img(Root, Skin.Sliced(28, Styles.Chip), Color.white);
            Icon = Ui.Icon(Root, "i", null, Color.white, 0f, 0.5f, 6f, 0f, 20f);
            Text = Ui.Label(Root, "t", TextStyles.ChipText, 0f, 30f, 5f, 0f);
        }

        public bool IsStation => _station;

        public float Width => Root.sizeDelta.x;

        /// <summary>Shows one requirement: what it is, how many are needed, how many there are and how many come from chests.</summary>
        public void Fill(Sprite icon, string name, int need, int have, bool enough, bool blink, string haveLabel, int fromChests)
        {
            _lastName = name ?? "";
            _lastNeed = need;
            _lastHave = have;
            _lastChests = fromChests;
            _enough = enough;
            Icon.sprite = icon;
            Text.text = need + " / " + have + (fromChests > 0 ? " (" + fromChests + " " + (haveLabel ?? "") + ")" : "");
            Text.color = enough ? Palette.Parchment : blink ? Palette.Blood : Palette.Ash;
            float w = 40f + Ui.Measure(Text, Text.text).x;
            Text.rectTransform.sizeDelta = new Vector2(w - 34f, Text.rectTransform.sizeDelta.y);
            Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
        }
    }
}
