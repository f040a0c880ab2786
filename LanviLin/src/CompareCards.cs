using System.Collections.Generic;
using UnityEngine;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Theme;
using TMPro;
using Inv = SeneaLUI.Inv;

namespace LanviLin;

// Compare items in the inventory: while a comparable item is under the cursor
// in your inventory, a card per item it is compared with, naming it and
// listing its stats against the one hovered, the better side highlighted.
internal sealed class CompareCards : ICompareCards
{
    private const int TooltipOrder = 28000;
    private const float CardW = 300f;
    private const float Gap = 8f;
    private const float Pad = 14f;
    private const float LineH = 20f;

    // The cards currently shown.
    private readonly List<RectTransform> _cards = new List<RectTransform>();

    // What the cards were built for, so they are rebuilt only when it changes.
    private ItemDrop.ItemData _for;
    private int _stamp;
    private Canvas _layer;

    private static readonly Color Better = Palette.Rgba(140, 204, 110);
    private static readonly Color Worse = Palette.Rgba(222, 96, 84);

    public static ICompareCards Create() => new CompareCards();

    public void Tick()
    {
        RaiseLayer();
        var player = Player.m_localPlayer;
        var panel = Tooltip._panel;
        var hovered = ItemCompare.Enabled && player != null && Tooltip._shown && panel != null && panel.gameObject.activeInHierarchy
                      && Inv.GridSkin.HoverCell != null && Inv.GridSkin.HoverInv != null ? Inv.GridSkin.HoverInv.GetItemAt(Inv.GridSkin.HoverCell.X, Inv.GridSkin.HoverCell.Y) : null;
        if (hovered == null || !ItemCompare.Comparable(hovered))
        {
            Clear();
            return;
        }

        var others = ItemCompare.Others(player, hovered);
        var stamp = Stamp(hovered, others);
        if (hovered != _for || stamp != _stamp)
        {
            _for = hovered;
            _stamp = stamp;
            Build(player, hovered, others);
        }

        Place(panel);
    }

    // Keeps the card holder drawing above the tile pages it overlaps.
    private void RaiseLayer()
    {
        var root = Tooltip._root;
        if (root == null || !root.gameObject.activeInHierarchy)
        {
            return;
        }

        if (_layer == null || _layer.transform != root)
        {
            _layer = root.GetComponent<Canvas>();
            if (_layer == null)
            {
                _layer = root.gameObject.AddComponent<Canvas>();
            }
        }

        if (!_layer.overrideSorting || _layer.sortingOrder != TooltipOrder)
        {
            _layer.overrideSorting = true;
            _layer.sortingOrder = TooltipOrder;
        }
    }

    // Identifies the item and what it is compared with, so they are refreshed
    // when the quality shown changes or what is carried changes.
    private static int Stamp(ItemDrop.ItemData item, List<ItemDrop.ItemData> others)
    {
        var stamp = item.m_quality * 31 + (item.m_equipped ? 1 : 0);
        foreach (var other in others)
        {
            stamp = stamp * 31 + other.GetHashCode() + other.m_quality;
        }

        return stamp;
    }

    private void Clear()
    {
        foreach (var card in _cards)
        {
            if (card != null)
            {
                Object.Destroy(card.gameObject);
            }
        }

        _cards.Clear();
        _for = null;
    }

    // Builds a card per compared item that has stat lines to show.
    private void Build(Player player, ItemDrop.ItemData item, List<ItemDrop.ItemData> others)
    {
        Clear();
        _for = item;
        foreach (var other in others)
        {
            var lines = ItemCompare.Lines(player, item, other);
            if (lines.Count == 0)
            {
                continue;
            }

            var card = Ui.Node(Tooltip._root, "unlocker.compare");
            card.pivot = new Vector2(0f, 1f);
            Ui.Panel(card, Skin.Sliced(64, Tooltip.Box, -1), Tooltip.Box, true);
            Ui.Label(card, "t", TextStyles.TipTitle, 0f, Pad, 12f + TextStyles.TipTitle.Baseline(1.3f), 272f, TextAlignmentOptions.TopLeft).text = Localization.instance.Localize(other.m_shared.m_name);
            Ui.Label(card, "s", TextStyles.TipSub, 0f, Pad, 12f + TextStyles.TipTitle.Size * 1.3f + 2f + TextStyles.TipSub.Baseline(1.3f), 272f, TextAlignmentOptions.TopLeft).text = other.m_equipped
                ? Lang.T("CompareCards.WornNow", "Worn now")
                : Lang.T("CompareCards.Carried", "Carried");

            // A row of column heads matching the stats under them.
            var y = 12f + TextStyles.TipTitle.Size * 1.3f + 2f + TextStyles.TipSub.Size * 1.3f + 10f;
            Column(card, "", Lang.T("CompareCards.This", "This") + "|" + (other.m_equipped ? Lang.T("CompareCards.Worn", "Worn") : Lang.T("CompareCards.That", "That")), y, Palette.Ash, Palette.Ash);
            y += LineH;
            foreach (var line in lines)
            {
                var valueColor = line.Better > 0 ? Better : line.Better < 0 ? Worse : Palette.Linen;
                Column(card, line.Name, line.Hovered + "|" + line.Other, y, Palette.Parchment, valueColor);
                y += LineH;
            }

            card.sizeDelta = new Vector2(CardW, y + 10f);
            _cards.Add(card);
        }
    }

    // A stat name with two figures, the first under its column head.
    private static void Column(RectTransform card, string name, string values, float y, Color nameColor, Color valueColor)
    {
        var style = TextStyles.TipRow;
        var label = Ui.Label(card, "n", style, 0f, Pad, y + style.Baseline(1.3f), 142f, TextAlignmentOptions.TopLeft);
        label.text = name;
        label.color = nameColor;
        var parts = values.Split('|');
        var a = Ui.Label(card, "a", TextStyles.TipValue, 0f, 156f, y + style.Baseline(1.3f), 62f, TextAlignmentOptions.TopRight);
        a.text = parts[0];
        a.color = valueColor;
        var b = Ui.Label(card, "b", TextStyles.TipValue, 0f, 224f, y + style.Baseline(1.3f), 62f, TextAlignmentOptions.TopRight);
        b.text = parts.Length > 1 ? parts[1] : "";
        b.color = Palette.Ash;
    }

    // Stacks the cards beside the hovered item's tooltip panel, away from the
    // screen edge.
    private void Place(RectTransform panel)
    {
        if (_cards.Count == 0)
        {
            return;
        }

        var corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        var scale = panel.lossyScale.x;
        var width = CardW * scale + Gap * scale;
        var x = corners[2].x + width <= Screen.width ? corners[2].x + Gap * scale : corners[1].x - width;
        var y = corners[1].y;
        foreach (var card in _cards)
        {
            card.position = new Vector3(x, y, 0f);
            y -= (card.sizeDelta.y + Gap) * scale;
        }
    }
}

internal interface ICompareCards
{
    void Tick();
}
