// Stand-in for TextMesh Pro's text classes (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_InputField) and their enums: values are held, sizes estimated from character count and font size.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string _text = "";

        /// <summary>An average glyph's width, as a share of the font size.</summary>
        internal const float GlyphWidth = 0.5f;

        /// <summary>A line's height, as a share of the font size.</summary>
        internal const float LineHeight = 1.2f;

        public string text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText) => text = sourceText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;

        public float characterSpacing { get; set; }

        public Vector4 margin { get; set; }

        public float preferredWidth => GetPreferredValues(_text).x;

        public float preferredHeight => GetPreferredValues(_text, rectTransform == null ? 0f : rectTransform.rect.width, 0f).y;

        /// <summary>The drawn text's box in local space, from the rect's top left (or its alignment's side).</summary>
        public Bounds textBounds
        {
            get
            {
                if (_text.Length == 0 || rectTransform == null) return new Bounds(Vector3.zero, Vector3.zero);
                Rect r = rectTransform.rect;
                Vector2 size = GetPreferredValues(_text, enableWordWrapping ? r.width : 0f, 0f);
                int flags = (int)alignment;
                float x = (flags & 2) != 0 ? r.center.x - size.x / 2f : (flags & 4) != 0 ? r.xMax - size.x : r.xMin;
                float y = (flags & 256) != 0 ? r.yMax - size.y : (flags & 1024) != 0 ? r.yMin : r.center.y - size.y / 2f;
                return new Bounds(new Vector3(x + size.x / 2f, y + size.y / 2f, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(_text);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>An estimate: each glyph half the font size wide, lines wrapped at the given width when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string shown = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            if (shown.Length == 0) return Vector2.zero;
            float glyph = fontSize * GlyphWidth + characterSpacing * fontSize / 100f;
            float widest = 0f;
            int lines = 0;
            foreach (string line in shown.Split('\n'))
            {
                float w = line.Length * glyph;
                int wraps = enableWordWrapping && width > 0f && w > width ? Mathf.CeilToInt(w / width) : 1;
                widest = Mathf.Max(widest, wraps > 1 ? width : w);
                lines += wraps;
            }
            return new Vector2(widest + margin.x + margin.z, lines * fontSize * LineHeight + margin.y + margin.w);
        }

        /// <summary>
        /// Does nothing in this stub; TextMesh Pro rebuilds the text mesh and its text info at
        /// once.
        /// </summary>
        public void ForceMeshUpdate() { }

        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        private string _text = "";

        public class SubmitEvent : UnityEvent<string> { }

        public class OnChangeEvent : UnityEvent<string> { }

        public string text
        {
            get => _text;
            set
            {
                string next = value ?? "";
                if (next == _text) return;
                _text = next;
                caretPosition = Mathf.Min(caretPosition, _text.Length);
                onValueChanged.Invoke(_text);
            }
        }

        public int caretPosition { get; set; }

        public bool isFocused { get; private set; }

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public void ActivateInputField()
        {
            // Focus is taken at once here; TextMesh Pro's field only marks itself to activate on
            // its next update, so isFocused turns true later there.
            isFocused = true;
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }
}
