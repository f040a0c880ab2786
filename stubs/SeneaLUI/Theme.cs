// Stand-in for SeneaL UI's theme (Skin, BoxStyle, Styles, TextStyle, TextStyles, Fonts, Icons): plain sprites and values, nothing drawn.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SeneaLUI.Core;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Theme
{
    /// <summary>A box look: corner radius, a top and bottom fill, its line and the line's width.</summary>
    public sealed class BoxStyle
    {
        public readonly float Radius;
        public readonly Color Top;
        public readonly Color Bottom;
        public readonly Color Line;
        public readonly float LineWidth;

        public BoxStyle(float radius, Color top, Color bottom, Color line, float lineWidth)
        {
            Radius = radius;
            Top = top;
            Bottom = bottom;
            Line = line;
            LineWidth = lineWidth;
        }

        public BoxStyle(float radius, Color fill, Color line, float lineWidth) : this(radius, fill, fill, line, lineWidth)
        {
        }

        /// <summary>How far the box's drawing reaches past its content on each side.</summary>
        public int Pad => Mathf.CeilToInt(LineWidth);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}/{4}", Radius, Top, Bottom, Line, LineWidth);
    }

    /// <summary>The sprites SeneaL UI makes for its boxes, kept by what they were made for.</summary>
    public static class Skin
    {
        /// <summary>Pixels per unit of the sprites made here.</summary>
        public static float Ppu = 100f;

        /// <summary>Every sprite made so far, by its key.</summary>
        public static IDictionary Cache = new Dictionary<string, Sprite>();

        public static Sprite Sliced(int size, BoxStyle style, int pad = -1) =>
            Made("sliced " + size + " " + style + " " + pad, size, size);

        public static Sprite Circle(int size, BoxStyle style, int pad = -1) =>
            Made("circle " + size + " " + style + " " + pad, size, size);

        public static Sprite Box(int w, int h, BoxStyle style, int pad = -1) =>
            Made("box " + w + "x" + h + " " + style + " " + pad, w, h);

        public static Sprite HGradient(int width, Color from, Color to) =>
            Made("hgradient " + width + " " + from + " " + to, width, 1);

        private static Sprite Made(string key, int w, int h)
        {
            key += " @" + Ppu.ToString(CultureInfo.InvariantCulture);
            if (Cache[key] is Sprite kept && kept != null)
            {
                return kept;
            }
            Sprite sprite = Sprite.Create(new Texture2D(w, h), new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
            sprite.name = key;
            Cache[key] = sprite;
            return sprite;
        }
    }

    /// <summary>The box looks SeneaL UI's windows use.</summary>
    public static class Styles
    {
        public static BoxStyle Glass = new BoxStyle(12f, Palette.Rgba(0x1D, 0x18, 0x15, 0.92f), Palette.Rgba(0x13, 0x0F, 0x0C, 0.92f), Palette.BrassLine32, 1f);
        public static BoxStyle Glass78 = new BoxStyle(12f, Palette.Rgba(0x1D, 0x18, 0x15, 0.78f), Palette.Rgba(0x13, 0x0F, 0x0C, 0.78f), Palette.BrassLine32, 1f);
        public static BoxStyle Search = new BoxStyle(8f, Palette.Rgba(0x0E, 0x0B, 0x09, 0.9f), Palette.BrassLine32, 1f);
        public static BoxStyle SearchFocus = new BoxStyle(8f, Palette.Rgba(0x0E, 0x0B, 0x09, 0.9f), Palette.Brass, 1f);
        public static BoxStyle Key = new BoxStyle(6f, Palette.Rgba(0x2A, 0x23, 0x1D, 1f), Palette.Rgba(0x1A, 0x15, 0x11, 1f), Palette.BrassLine32, 2f);
        public static BoxStyle Chip = new BoxStyle(14f, Palette.Rgba(0x1D, 0x18, 0x15, 0.85f), Palette.BrassLine32, 1f);
        public static BoxStyle ChipHover = new BoxStyle(14f, Palette.Rgba(0x2A, 0x23, 0x1D, 0.9f), Palette.Brass, 1f);
        public static BoxStyle ChipOff = new BoxStyle(14f, Palette.Rgba(0x13, 0x0F, 0x0C, 0.6f), Palette.Clear, 1f);
        public static BoxStyle RowHover = new BoxStyle(6f, Palette.Rgba(0xD9, 0xB7, 0x6D, 0.08f), Palette.Clear, 0f);
        public static BoxStyle RowOn = new BoxStyle(6f, Palette.Rgba(0xD9, 0xB7, 0x6D, 0.16f), Palette.Brass75, 1f);
        public static BoxStyle Track = new BoxStyle(3f, Palette.Rgba(0x0E, 0x0B, 0x09, 0.8f), Palette.Clear, 0f);
        public static BoxStyle SlotEmpty = new BoxStyle(6f, Palette.Rgba(0x0E, 0x0B, 0x09, 0.55f), Palette.BrassLine32, 1f);
        public static BoxStyle Circ = new BoxStyle(18f, Palette.Rgba(0x1D, 0x18, 0x15, 0.9f), Palette.Brass, 2f);
        public static BoxStyle Frame = new BoxStyle(6f, Palette.Clear, Palette.Gold, 2f);
    }

    /// <summary>A text look: font, size, colour, letter spacing and case.</summary>
    public sealed class TextStyle
    {
        public TMP_FontAsset Font;
        public float Size;
        public Color Color;
        public float Tracking;
        public FontStyles Case;

        public TextStyle(TMP_FontAsset font, float size, Color color, float tracking = 0f, FontStyles fontStyle = FontStyles.Normal)
        {
            Font = font;
            Size = size;
            Color = color;
            Tracking = tracking;
            Case = fontStyle;
        }

        public static TextStyle SemiBold(float size, Color color, float tracking = 0f) => new TextStyle(Fonts.SemiBold, size, color, tracking);

        public static TextStyle Medium(float size, Color color) => new TextStyle(Fonts.Medium, size, color);

        public static TextStyle Body(float size, Color color) => new TextStyle(Fonts.Regular, size, color);

        /// <summary>How far below a line's top its text sits, for a line of lineHeight times the size.</summary>
        public float Baseline(float lineHeight = 1.3f) => Size * (lineHeight - 1f) * 0.5f;

        /// <summary>Gives a text this look.</summary>
        public void Apply(TMP_Text text)
        {
            if (Font != null) text.font = Font;
            text.fontSize = Size;
            text.color = Color;
            text.characterSpacing = Tracking;
            text.fontStyle = Case;
        }
    }

    /// <summary>The text looks of SeneaL UI's windows; made by Init.</summary>
    public static class TextStyles
    {
        public static TextStyle DialogTitle;
        public static TextStyle PanelTitle;
        public static TextStyle PanelDesc;
        public static TextStyle CardTitle;
        public static TextStyle CardLabel;
        public static TextStyle ChipText;
        public static TextStyle ChipCount;
        public static TextStyle BtnText;
        public static TextStyle BtnDarkText;
        public static TextStyle TipTitle;
        public static TextStyle TipSub;
        public static TextStyle TipRow;
        public static TextStyle TipValue;

        static TextStyles()
        {
            Init();
        }

        public static void Init()
        {
            DialogTitle = TextStyle.SemiBold(22f, Palette.Parchment, 1f);
            PanelTitle = TextStyle.SemiBold(18f, Palette.Parchment, 1f);
            PanelDesc = TextStyle.Body(13f, Palette.Ash);
            CardTitle = TextStyle.SemiBold(15f, Palette.Gold);
            CardLabel = TextStyle.Medium(14f, Palette.Linen);
            ChipText = TextStyle.Medium(14f, Palette.Parchment);
            ChipCount = TextStyle.SemiBold(14f, Palette.Gold);
            BtnText = TextStyle.SemiBold(15f, Palette.Gold, 1f);
            BtnDarkText = TextStyle.SemiBold(15f, Palette.Rgba(0x1D, 0x18, 0x15), 1f);
            TipTitle = TextStyle.SemiBold(16f, Palette.Parchment);
            TipSub = TextStyle.Body(13f, Palette.Ash);
            TipRow = TextStyle.Medium(14f, Palette.Linen);
            TipValue = TextStyle.SemiBold(14f, Palette.Parchment);
        }
    }

    /// <summary>SeneaL UI's fonts, made from the game's font once it is known.</summary>
    public static class Fonts
    {
        public static bool Ready;
        public static TMP_FontAsset Regular;
        public static TMP_FontAsset Medium;
        public static TMP_FontAsset SemiBold;
        public static TMP_FontAsset Bold;

        public static void Load(TMP_FontAsset font)
        {
            Regular = Medium = SemiBold = Bold = font;
            Ready = font != null;
            TextStyles.Init();
        }
    }

    /// <summary>SeneaL UI's icons by name: one plain sprite each, made on first use.</summary>
    public static class Icons
    {
        public static IDictionary Cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (Cache[name] is Sprite kept && kept != null)
            {
                return kept;
            }
            Sprite sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            sprite.name = "icon " + name;
            Cache[name] = sprite;
            return sprite;
        }
    }
}
