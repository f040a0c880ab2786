using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin;

/// <summary>
///     The Food window: a ranking across all known foods that no vanilla menu offers.
///     It shows while the inventory is open, and its position is steered in edit mode. The
///     ranking is recomputed once a second because it depends on what the player is
///     carrying, not on what is hovered.
/// </summary>
internal sealed class FoodPanel : IFoodPanel
{
    /// <summary>The id the window keeps in the layout, so its place survives.</summary>
    public const string ElementId = "FoodPlanner";

    private const float Width = 330f;
    private const float Pad = 14f;
    private const float RowH = 30f;
    private const int Shown = 3;

    private static string[] FocusNames => new[]
    {
        Lang.T("FoodPanel.FocusTotal", "Total"),
        Lang.T("FoodPanel.FocusHealth", "Health"),
        Lang.T("FoodPanel.FocusStamina", "Stamina"),
        Lang.T("FoodPanel.FocusEitr", "Eitr")
    };

    private static string[] FocusTips => new[]
    {
        Lang.T("FoodPanel.RankTotal", "Rank foods by everything they give together."),
        Lang.T("FoodPanel.RankHealth", "Rank foods by the health they give."),
        Lang.T("FoodPanel.RankStamina", "Rank foods by the stamina they give."),
        Lang.T("FoodPanel.RankEitr", "Rank foods by the eitr they give.")
    };

    private readonly ConfigEntry<bool> _collapsed;

    private GameObject _canvas;
    private RectTransform _root;
    private RectTransform _body;
    private Seg _focus;
    private Image _chev;
    private float _nextFill;

    private FoodPanel(ConfigFile cfg)
    {
        _collapsed = cfg.Bind("Food", "Food Window Collapsed", false,
            new ConfigDescription("Whether the Food window was folded to its title, kept by the mod.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
        Canvas.willRenderCanvases += () => WindowCover.Keep(_root);
    }

    /// <summary>The window itself is built on the first tick after the HUD exists; before that it does nothing.</summary>
    public static IFoodPanel Create(ConfigFile cfg)
    {
        return new FoodPanel(cfg);
    }

    public void Tick()
    {
        if (_canvas == null && Hud.instance != null) Build();
        if (_canvas == null) return;
        var show = FoodPlanner.Enabled && Player.m_localPlayer != null && SeneaLHud.InventoryOpen &&
                   Player.m_localPlayer.GetCurrentCraftingStation() == null && !(SeneaLHud.EditorOpen && !SeneaLHud.Editing(ElementMode.Tab));
        if (_canvas.activeSelf != show)
        {
            _canvas.SetActive(show);
            _nextFill = 0;
        }

        if (!show) return;
        if (Time.time >= _nextFill)
        {
            _nextFill = Time.time + 1f;
            Fill();
        }
    }

    private void Build()
    {
        _canvas = new GameObject("LanviLin_Food", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        UnityEngine.Object.DontDestroyOnLoad(_canvas);
        var canvas = _canvas.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the HUD: it is a foreground panel.
        canvas.sortingOrder = 27000;
        var scaler = _canvas.GetComponent<CanvasScaler>();
        scaler.referencePixelsPerUnit = SkinScale.Ppu;
        ResolutionScale.Track(scaler);

        _root = Ui.Node(_canvas.transform, "panel");
        _root.anchorMin = _root.anchorMax = new Vector2(0.45f, 0.45f);
        _root.pivot = new Vector2(0f, 1f);
        _root.anchoredPosition = Vector2.zero;
        _root.localScale = Vector3.one * HudRoot.Scale;
        var bg = Ui.Panel(_root, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
        bg.raycastTarget = true;

        var title = Ui.Label(_root, "title", TextStyles.PanelTitle, 0f, Pad, 12f + TextStyles.PanelTitle.Baseline(), 272f, TextAlignmentOptions.TopLeft);
        title.text = Lang.T("FoodPanel.Food", "Food");
        title.raycastTarget = false;
        RectTransform fold = Ui.TL(_root, "fold", 290f, 10f, 26f, 26f);
        Ui.Img(fold, null, Palette.Clear).raycastTarget = true;
        _chev = Ui.Icon(fold, "c", Icons.Get("down"), Palette.Brass, .5f, .5f, 0f, 0f, Pad);
        _chev.preserveAspect = true;
        fold.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
        {
            Click.Play();
            _collapsed.Value = !_collapsed.Value;
            _nextFill = 0;
        };
        Tooltip.Bind(fold.gameObject.GetComponent<UIInputHandler>(), fold,
            () => Tips.Text(new Tip(), _collapsed.Value ? Lang.T("FoodPanel.Show", "Show") : Lang.T("FoodPanel.Fold", "Fold"), Lang.T("FoodPanel.ShowOrFold", "Show or fold the list of foods.")));

        _body = Ui.TL(_root, "body", 0f, 44f, Width, 10f);
        _focus = new Seg(_body, "focus", new[] { "star", "shield", "bolt", "spark" }, i =>
        {
            FoodPlanner.Focus = (FoodFocus)i;
            _focus.SetOn(i);
            _nextFill = 0;
        }, i => Tips.Text(new Tip(), FocusNames[i], FocusTips[i]));
        _focus.SetLabels(FocusNames, false);
        // Four segments have to fit the panel: a control wider than the room inside the
        // pad is scaled down to it.
        var segW = _focus.Root.sizeDelta.x;
        const float segAvail = Width - Pad * 2f;
        Ui.Place(_focus.Root, 0f, 1f, Pad, 0f, Mathf.Max(segAvail, segW), 32f);
        if (segW > segAvail) _focus.Root.localScale = Vector3.one * (segAvail / segW);
        _focus.SetOn((int)FoodPlanner.Focus);

        if (SeneaLHud.Register(ElementId, Lang.T("FoodPanel.ElementName", "Food Planner"), _root, ElementMode.Tab) == null)
        {
            // No remembered place yet, so the window opens at a default spot, from where it
            // can be moved elsewhere afterwards.
            _root.anchorMin = _root.anchorMax = new Vector2(0.15f, 0.085f);
            _root.pivot = Vector2.zero;
            _root.anchoredPosition = new Vector2(342f * HudRoot.Scale, 0f);
        }

        _canvas.SetActive(false);
    }

    private void Fill()
    {
        // Fold first: a folded window shows only its header.
        var collapsed = _collapsed.Value;
        _body.gameObject.SetActive(!collapsed);
        _chev.rectTransform.localRotation = Quaternion.Euler(0, 0, collapsed ? 90f : 0f);
        if (collapsed)
        {
            _root.sizeDelta = new Vector2(Width, 44f);
            return;
        }

        for (var i = _body.childCount - 1; i >= 0; i--)
        {
            var c = _body.GetChild(i);
            if (c == _focus.Root) continue;
            UnityEngine.Object.Destroy(c.gameObject);
        }

        var eaten = FoodPlanner.Eaten();
        var foods = FoodPlanner.Known().Where(food => !eaten.Contains(food.Prefab)).ToList();
        // Two views over one ranking: what is already here, then what else is worth a trip.
        const float head = 40f;
        float y = head;
        y = Section(Lang.T("FoodPanel.BestYouHave", "Best you have"), foods.Where(food => food.Have > 0).Take(Shown).ToList(), y, false);
        y = Section(Lang.T("FoodPanel.BestYouKnow", "Best you know"), foods.Take(Shown).ToList(), y, true);
        _root.sizeDelta = new Vector2(Width, 44f + y + 8f);
    }

    private float Section(string title, List<FoodPlanner.Food> foods, float y, bool track)
    {
        // One header line: the name on the left, the stat key on the right, so nothing
        // wraps twice into the first row below.
        var t = Ui.Label(_body, "h", TextStyles.CardLabel, 0f, Pad, y + 6f + TextStyles.CardLabel.Baseline(), 302f, TextAlignmentOptions.TopLeft);
        t.text = title;
        t.color = Palette.Brass;
        var hint = Ui.Label(_body, "k", TextStyles.PanelDesc, 0f, 116f - (track ? 26f : 0f), y + 6f + TextStyles.PanelDesc.Baseline(), 200f, TextAlignmentOptions.TopRight);
        hint.richText = true;
        hint.text = Lang.T("FoodPanel.HealthStaminaEitr", "<color=#e0705c>Health</color>  <color=#e8c060>Stamina</color>  <color=#8090f0>Eitr</color>");
        // The key hint drops to its own line if the name is wider: it is just the reading legend.
        var avail = 302f - (track ? 26f : 0f);
        if (t.GetPreferredValues(title).x + hint.GetPreferredValues(hint.text).x + 8f > avail)
        {
            hint.rectTransform.anchoredPosition += new Vector2(0f, -20f);
            y += 20f;
        }

        t.rectTransform.sizeDelta = new Vector2(avail, t.rectTransform.sizeDelta.y);
        // One line per heading: a name too wide for its own row shrinks instead of
        // wrapping onto a second one, which would hide the rows below.
        t.enableWordWrapping = false;
        t.enableAutoSizing = true;
        t.fontSizeMin = t.fontSize * .6f;
        t.fontSizeMax = t.fontSize;
        y += 26f;
        if (foods.Count == 0)
        {
            var none = Ui.Label(_body, "n", TextStyles.CardLabel, 0f, Pad, y + TextStyles.CardLabel.Baseline(), 302f, TextAlignmentOptions.TopLeft);
            none.text = Lang.T("FoodPanel.None", "None");
            none.color = Palette.Ash;
            return y + RowH;
        }

        foreach (var f in foods)
        {
            var row = Ui.TL(_body, "f", 0f, y, Width, RowH);
            if (f.Icon != null) Ui.Img(Ui.TL(row, "i", Pad, 4f, 22f, 22f), f.Icon, Color.white).preserveAspect = true;
            var name = Ui.Label(row, "n", TextStyles.CardLabel, 0f, 42f, (RowH - TextStyles.CardLabel.Size * 1.3f) * .5f + TextStyles.CardLabel.Baseline(), 150f, TextAlignmentOptions.TopLeft);
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.text = f.Have > 0 && !track ? Lang.F("FoodPanel.NameCount", "{0} ×{1}", f.Name, f.Have) : f.Name;
            var hs = Ui.Label(row, "s", TextStyles.CardLabel, 0f, 186f - (track ? 26f : 0f),
                (RowH - TextStyles.CardLabel.Size * 1.3f) * .5f + TextStyles.CardLabel.Baseline(), 130f, TextAlignmentOptions.TopRight);
            hs.text = $"<color=#e0705c>{f.Health:0}</color> <color=#e8c060>{f.Stamina:0}</color> <color=#8090f0>{f.Eitr:0}</color>";
            hs.richText = true;
            // The name keeps everything up to the stats, with a fixed gap behind it: a
            // fixed column would put a short name's numbers off in the middle of the row.
            var statsW = hs.GetPreferredValues(hs.text).x + 8f;
            var nameW = 316f - (track ? 26f : 0f) - statsW - 42f;
            name.rectTransform.sizeDelta = new Vector2(nameW, name.rectTransform.sizeDelta.y);
            if (track && f.Have == 0 && f.HasRecipe)
            {
                var icon = Ui.TL(row, "t", 294f, 4f, 22f, 22f);
                var ic = Ui.Icon(icon, "i", Icons.Get("marker"), Palette.Brass, .5f, .5f, 0, 0, 12);
                ic.preserveAspect = true;
                Ui.Img(icon, null, Palette.Clear).raycastTarget = true;
                var h = icon.gameObject.AddComponent<UIInputHandler>();
                var prefab = f.Prefab;
                h.m_onPointerEnter = _ => ic.color = Palette.Gold;
                h.m_onPointerExit = _ => ic.color = Palette.Brass;
                h.m_onLeftClick = _ =>
                {
                    Click.Play();
                    FoodPlanner.Track(prefab);
                };
                Tooltip.Bind(h, icon, () => Tips.Text(new Tip(), Lang.T("FoodPanel.Track", "Track"), Lang.T("FoodPanel.TrackThisFoodSRecipe", "Track this food's recipe and the materials it still needs.")));
            }

            y += RowH;
        }

        return y + 4f;
    }
}

internal interface IFoodPanel
{
    void Tick();
}
