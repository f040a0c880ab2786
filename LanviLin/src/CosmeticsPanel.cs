/*
 * Builds, on the first Tick after the HUD exists, an overlay canvas with a titled, foldable panel
 * that has one label and dropdown row per cosmetic slot. On each Tick it decides visibility from
 * several checks: cosmetics enabled, a local player, the inventory open, no crafting station, and
 * the layout editor either closed or editing tab elements. Each time the window goes from hidden
 * to shown, Fill rebuilds every row's entries and its current pick from Cosmetics, and picking an
 * entry passes that entry's key to Cosmetics.Choose. The folded state lives in a hidden config
 * entry that Fold applies on every shown frame.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using SeneaLUI.Theme;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LanviLin
{
    /// A window of the custom interface holding the character's visual slots: a dropdown per
    /// slot naming what the character shows there.
    internal sealed class CosmeticsPanel : ICosmeticsPanel
    {
        /// <summary>
        /// Serves as the layout element id and as the fallback text for the title and element name.
        /// </summary>
        public const string ElementId = "Cosmetics";
        private const int SortingOrder = 27000;
        private const float Width = 330f;
        private const float Pad = 14f;
        /// <summary>
        /// Layout grid: body height is the slot count times RowH, and Fold adds Pad below it; with
        /// six slots the unfolded panel is 44 + 6×42 + 14 = 310 tall.
        /// </summary>
        private const float RowH = 42f;
        private const float TitleH = 44f;
        private const float SelectW = 200f;
        private readonly ConfigEntry<bool> _collapsed;
        private UnityEngine.GameObject _canvas;
        private UnityEngine.RectTransform _root, _body;
        private UnityEngine.UI.Image _chev;
        /// <summary>
        /// Shown state of the previous Tick, used to detect transitions.
        /// </summary>
        private bool _wasOpen;
        /// The rows: a slot, its dropdown, and the piece name each dropdown entry stands for —
        /// the armor worn, nothing, then what the character knows for the slot.
        private readonly List<(string Slot, ItemType Type, IChoice Select, List<(string Key, string Name)> Choices)> _rows
            = new List<(string, ItemType, IChoice, List<(string, string)>)>();

        /// <summary>
        /// Private; instances come from Create.
        /// </summary>
        private CosmeticsPanel(ConfigFile cfg)
        {
            _collapsed = cfg.Bind("Cosmetics", "Cosmetics Window Collapsed", false,
                new ConfigDescription("Whether the Cosmetics window was folded to its title, kept by the mod.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // Runs before every canvas render for the lifetime of the panel, including before
            // Build, while _root is still null.
            UnityEngine.Canvas.willRenderCanvases += () => WindowCover.Keep(_root);
        }

        public static ICosmeticsPanel Create(ConfigFile cfg) => new CosmeticsPanel(cfg);

        // ---- per-frame ----

        public void Tick()
        {
            // Build waits for Hud.instance and is retried each Tick until it exists; after that,
            // _canvas being set keeps it from running again.
            if (_canvas == null && Hud.instance != null) Build();
            if (_canvas == null) return;

            // Shown with the inventory away from a crafting station; within the layout editor
            // only while it edits tab elements.
            bool editing = SeneaLHud.EditorOpen;
            bool open = Cosmetics.Enabled && Player.m_localPlayer != null && SeneaLHud.InventoryOpen
                        && Player.m_localPlayer.GetCurrentCraftingStation() == null
                        && (!editing || SeneaLHud.Editing(ElementMode.Tab));

            // Toggles the canvas only when its state differs from what is wanted.
            if (_canvas.activeSelf != open) _canvas.SetActive(open);
            if (!open)
            {
                // Open dropdowns are closed once, on the shown-to-hidden transition.
                if (_wasOpen) foreach (var row in _rows) row.Select.Close();
                _wasOpen = false; return;
            }
            // Entries are rebuilt only when the window becomes shown, so pieces learned while it
            // is open appear the next time it opens.
            if (!_wasOpen) Fill();
            _wasOpen = true;

            Fold();
            foreach (var row in _rows) row.Select.Tick(_canvas.GetComponent<Canvas>());
        }

        // ---- build ----

        private void Build()
        {
            _canvas = new UnityEngine.GameObject("LanviLin_Cosmetics",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Kept across scene loads, so the single Build stays valid.
            Object.DontDestroyOnLoad(_canvas);
            var canvas = _canvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            var scaler = _canvas.GetComponent<CanvasScaler>();
            scaler.referencePixelsPerUnit = SkinScale.Ppu;
            ResolutionScale.Track(scaler);

            _root = Ui.Node(_canvas.transform, "panel");
            // The panel's top-left corner sits at 45% across and 86% up the screen, and the panel
            // grows down and right from there.
            _root.anchorMin = _root.anchorMax = new Vector2(0.45f, 0.86f);
            _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = Vector2.zero;
            _root.localScale = Vector3.one * HudRoot.Scale;

            // Near-opaque, so nothing of the world shines through.
            Ui.Panel(_root, SeneaLUI.Theme.Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false).raycastTarget = true;

            var title = Ui.Label(_root, "title", TextStyles.PanelTitle, 0f, Pad,
                12f + TextStyles.PanelTitle.Baseline(), Width - 2 * Pad - 30f, TextAlignmentOptions.TopLeft);
            title.text = Lang.T("CosmeticsPanel.Cosmetics", ElementId);
            title.raycastTarget = false;

            // Fold button at the title's right edge: x = 330 − 14 − 26 = 290.
            var foldRt = Ui.TL(_root, "fold", Width - Pad - 26f, 10f, 26f, 26f);
            Ui.Img(foldRt, null, Palette.Clear).raycastTarget = true;
            _chev = Ui.Icon(foldRt, "c", Icons.Get("down"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, Pad);
            _chev.preserveAspect = true;
            var foldH = foldRt.gameObject.AddComponent<UIInputHandler>();
            // Only flips the stored value; Fold applies it on the next shown Tick.
            foldH.m_onLeftClick = h => { Click.Play(); _collapsed.Value = !_collapsed.Value; };
            foldH.m_onPointerEnter = h => _chev.color = Palette.Gold;
            foldH.m_onPointerExit = h => _chev.color = Palette.Brass;
            Tooltip.Bind(foldH, foldRt, () => Tips.Text(new Tip(),
                _collapsed.Value ? Lang.T("CosmeticsPanel.Show", "Show") : Lang.T("CosmeticsPanel.Fold", "Fold"),
                Lang.T("CosmeticsPanel.ShowOrFold", "Show or fold the cosmetic slots.")), false);

            _body = Ui.TL(_root, "body", 0f, TitleH, Width, Cosmetics.Slots.Length * RowH);
            for (int i = 0; i < Cosmetics.Slots.Length; i++)
            {
                var (slot, type) = Cosmetics.Slots[i];
                // Vertically centres the label in row i: top i×42 plus half of the space the text
                // line leaves. The column width is 330 − 42 − 200 = 88.
                var label = Ui.Label(_body, "l" + i, TextStyles.CardLabel, 0f, Pad,
                    i * RowH + (RowH - TextStyles.CardLabel.Size * 1.3f) * 0.5f + TextStyles.CardLabel.Baseline(),
                    Width - 3 * Pad - SelectW, TextAlignmentOptions.TopLeft);
                label.text = SlotName(slot);
                label.raycastTarget = false;
                // A slot name in several languages can run over its column; it shrinks to fit.
                label.enableWordWrapping = false; label.enableAutoSizing = true;
                label.fontSizeMin = label.fontSize * 0.6f; label.fontSizeMax = label.fontSize;
                // Dropdown at x = 330 − 14 − 200 = 116 and 4 below the row's top.
                var select = Choice.Create(_body, Width - Pad - SelectW, i * RowH + 4f, SelectW, _root);
                string tipSlot = SlotName(slot);
                Tooltip.Bind(select.Root, () => Tips.Text(new Tip(), tipSlot,
                    Lang.T("CosmeticsPanel.SlotTip", "The piece your character shows in this slot; Armor Worn shows what you wear.")));
                // The list starts empty and is filled by Fill; the tuple holds a reference, so
                // _rows and the closure see the same list.
                var row = (Slot: slot, type, select, new List<(string, string)>());
                // A for-loop variable is shared by closures, so each row's callback needs its own
                // copy.
                int index = i;
                select.OnPick = pick =>
                {
                    var choices = _rows[index].Choices;
                    // Indices outside the current entries are ignored.
                    if (pick >= 0 && pick < choices.Count)
                    {
                        Cosmetics.Choose(_rows[index].Slot, choices[pick].Key);
                        select.SetCurrent(choices[pick].Name);
                    }
                };
                _rows.Add(row);
            }

            // Registered as a layout element so the layout editor can move it; when that fails,
            // it sits at a fixed spot.
            if (SeneaLHud.Register(ElementId, Lang.T("CosmeticsPanel.ElementName", ElementId), _root, ElementMode.Tab) == null)
            {
                // Fallback spot: the bottom-left corner sits at 15% across and 8.5% up the screen.
                _root.anchorMin = _root.anchorMax = new Vector2(0.15f, 0.085f);
                _root.pivot = Vector2.zero;
                _root.anchoredPosition = new Vector2(0f, 0f);
            }
            // Sizes the panel for the stored fold state; the canvas starts hidden until Tick shows
            // it.
            Fold();
            _canvas.SetActive(false);
        }

        // ---- texts ----

        private static string SlotName(string slot) => slot switch
        {
            "Helmet" => Lang.T("CosmeticsPanel.Helmet", "Helmet"), "Chest" => Lang.T("CosmeticsPanel.Chest", "Chest"),
            "Legs"   => Lang.T("CosmeticsPanel.Legs", "Legs"),     "Cape"  => Lang.T("CosmeticsPanel.Cape", "Cape"),
            "Belt"   => Lang.T("CosmeticsPanel.Belt", "Belt"),     "Trinket" => Lang.T("CosmeticsPanel.Trinket", "Trinket"),
            _        => slot,
        };

        // ---- binding ----

        private void Fill()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var (slot, type, select, choices) = _rows[i];
                // Cleared first, so reopening does not duplicate entries.
                choices.Clear();
                choices.Add((Cosmetics.Worn, Lang.T("CosmeticsPanel.ArmorWorn", "Armor Worn")));
                choices.Add((Cosmetics.Nothing, Lang.T("CosmeticsPanel.Nothing", "Nothing")));
                // Entry 0 is always Worn and entry 1 is always Nothing; known pieces follow from
                // index 2.
                choices.AddRange(Cosmetics.Known(type));
                var current = Cosmetics.Choice(slot);
                // Gives −1 when the slot's stored choice is not among the entries; the shown text
                // then falls back to Armor Worn.
                int pick = choices.FindIndex(choice => choice.Key == current);
                select.BindNames(choices.Select(choice => choice.Name).ToArray(), pick);
                select.SetCurrent(pick >= 0 ? choices[pick].Name : Lang.T("CosmeticsPanel.ArmorWorn", "Armor Worn"));
            }
        }

        /// <summary>
        /// Called on every shown frame, and once from Build.
        /// </summary>
        private void Fold()
        {
            bool collapsed = _collapsed.Value;
            // The size is set on every call; folded, only the 44-high title remains.
            _root.sizeDelta = new Vector2(Width, TitleH + (collapsed ? 0f : Cosmetics.Slots.Length * RowH + Pad));
            // Returns early when the body already matches, so dropdowns are closed and the chevron
            // is turned only on a change.
            if (_body.gameObject.activeSelf == !collapsed) return;
            _body.gameObject.SetActive(!collapsed);
            if (collapsed) foreach (var row in _rows) row.Select.Close();
            // The chevron points down when the panel is unfolded and turns 90° when it is folded.
            _chev.rectTransform.localRotation = Quaternion.Euler(0, 0, collapsed ? 90f : 0f);
        }
    }

    /// <summary>
    /// Callers drive the panel only through Tick, once per frame.
    /// </summary>
    internal interface ICosmeticsPanel
    {
        void Tick();
    }
}
