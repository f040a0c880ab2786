/*
 * Draws a text card with SeneaL UI's theme on its own overlay canvas. Cards enrolled through
 * Element join a static list, which TickAll prepares and applies each pass. Show stores the
 * requested text and applies it at once. Apply decides what is actually visible from the editor
 * state, the user's HUD hiding and the fallback column, and it re-measures only when the text or
 * scale changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
  // A card drawn with SeneaL UI's own theme, over a Canvas we create ourselves.
  internal sealed class ThemedCard
  {
    /// <summary>
    /// This is the wrap width for the text, so the card is at most 520 + 2·14 = 548 wide.
    /// </summary>
    private const float MaxWidth = 520f;
    private const float PadX = 14f;
    private const float PadY = 9f;

    private readonly Vector2 _anchor, _pivot, _offset;
    private readonly int _order;
    private readonly float _fontSize;

    private RectTransform _back;
    private TextMeshProUGUI _text;
    private string _id, _title;
    private Func<string> _sample;
    private ElementMode _mode;
    private string _requested, _shown;
    /// <summary>
    /// -1 is never a real scale, so the first visible Apply always lays out.
    /// </summary>
    private float _scale = -1f; // the text scale _shown was laid out at

    public static void TickAll()
    {
      // Only cards enrolled through Element are ticked, while a card without an id is updated only
      // by Show.
      foreach (ThemedCard card in All) { card.Prepare(); card.Apply(); }
    }

    private static readonly List<ThemedCard> All = new List<ThemedCard>();

    public ThemedCard(Vector2 anchor, Vector2 pivot, Vector2 offset, int order, float fontSize = 15f)
    {
      _anchor = anchor; _pivot = pivot; _offset = offset; _order = order; _fontSize = fontSize;
    }

    // Enrolled in the element editor, with sample text the editor's preview draws while the
    // card has nothing to show.
    public ThemedCard Element(string id, string title, string sample, ElementMode mode = ElementMode.Hud)
    {
      return Element(id, title, () => sample, mode);
    }

    public ThemedCard Element(string id, string title, Func<string> sample, ElementMode mode = ElementMode.Hud)
    {
      _id = id;
      _title = title;
      _sample = sample;
      _mode = mode;
      All.Add(this);
      return this;
    }

    // The frame is built, hidden, as soon as the HUD exists.
    public void Prepare()
    {
      // Until the HUD exists nothing is built, and Apply returns early but keeps _requested, so a
      // later pass shows it.
      if (_back == null && Hud.instance != null) { Build(); _back.gameObject.SetActive(false); }
    }

    /// <summary>
    /// This stays null until Build runs.
    /// </summary>
    public RectTransform Rect { get { return _back; } }

    public void Show(string text)
    {
      _requested = text;
      Prepare();
      Apply();
    }

    private void Apply()
    {
      string shown = _requested;
      if (_id != null && SeneaLHud.EditorOpen)
        shown = !SeneaLHud.Editing(_mode) ? null : string.IsNullOrEmpty(shown) ? _sample() : shown;
      if (_mode == ElementMode.Hud && !SeneaLHud.EditorOpen && Hud.IsUserHidden()) shown = null;
      if (FallbackColumn.Holds(_id) && SeneaLHud.Fallback && InventoryGui.IsVisible()) shown = null;
      bool visible = !string.IsNullOrEmpty(shown);
      if (_back == null) return;
      if (_back.gameObject.activeSelf != visible) _back.gameObject.SetActive(visible);
      if (!visible) return;

      float scale = _id == null ? 1f : ElementLook.TextScale(_id);
      // The costly measuring below is skipped when neither the text nor the scale changed.
      if (shown == _shown && scale == _scale) return;
      _shown = shown;
      _scale = scale;
      _text.fontSize = _fontSize * scale;
      _text.text = shown;

      _text.ForceMeshUpdate();
      // The width is the unwrapped preferred width capped at 520, and the height is then measured
      // wrapped at that width. For example, text preferring 700 wraps at 520, and the back becomes
      // 548 wide and the measured height + 18 tall.
      float width = Mathf.Min(_text.GetPreferredValues(shown, MaxWidth, 0f).x, MaxWidth);
      float height = _text.GetPreferredValues(shown, width, 0f).y;
      _text.rectTransform.sizeDelta = new Vector2(width, height);
      _back.sizeDelta = new Vector2(width + 2 * PadX, height + 2 * PadY);
    }

    private void Build()
    {
      GameObject go = new GameObject("LanviLin_Card",
          typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
      // The card canvas is kept across scene loads, so it is built only once.
      UnityEngine.Object.DontDestroyOnLoad(go);
      Canvas canvas = go.GetComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = _order;

      // SeneaL UI's shared pixel density and resolution scaling.
      CanvasScaler scaler = go.GetComponent<CanvasScaler>();
      scaler.referencePixelsPerUnit = SkinScale.Ppu;
      ResolutionScale.Track(scaler);

      _back = new GameObject("card", typeof(RectTransform)).GetComponent<RectTransform>();
      _back.SetParent(go.transform, false);
      _back.anchorMin = _back.anchorMax = _anchor;
      _back.pivot = _pivot;
      _back.anchoredPosition = _offset;
      SeneaLTheme.Back(_back, "Glass78", 48);

      GameObject t = new GameObject("t", typeof(RectTransform));
      t.transform.SetParent(_back, false);
      // Off while the component is added and the font assigned.
      t.SetActive(false);
      _text = t.AddComponent<TextMeshProUGUI>();
      TMP_FontAsset font = SeneaLTheme.Font("Medium");
      if (font != null) _text.font = font;
      t.SetActive(true);
      _text.fontSize = _fontSize;
      _text.richText = true;
      _text.alignment = TextAlignmentOptions.TopLeft;
      _text.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
      _text.raycastTarget = false;
      // Word-wrap inside a fixed width; the card is then sized to the measured block.
      _text.textWrappingMode = TextWrappingModes.Normal;
      _text.overflowMode = TextOverflowModes.Overflow;
      RectTransform tr = _text.rectTransform;
      tr.pivot = new Vector2(0f, 1f);
      tr.anchorMin = tr.anchorMax = new Vector2(0f, 1f);
      tr.anchoredPosition = new Vector2(PadX, -PadY);

      // Enrolled after the back and the text exist.
      if (_id != null)
      {
        SeneaLHud.Register(_id, _title, _back, _mode);
        ElementLook.Own(_id);
      }
    }
  }
}
