using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// SeneaL UI's trash slot and Trash key delete the dragged item (RemoveOne /
/// RemoveItem(item, count)), so what its recipe cost is simply gone. With
/// Trash Mode switched to Recycle, that same removal drops the recipe's
/// materials at the configured share instead, reversing Piece.DropResources'
/// break-down, rounded down. Delete All keeps its plain clear.
/// </summary>
internal static class TrashRecycle
{
    private const string TrashType = "SeneaLUI.Inv.TrashView";

    private static ConfigEntry<TrashMode> _mode = null!;
    private static ConfigEntry<int> _percent = null!;

    public static void Bind(ConfigFile cfg)
    {
        _mode = cfg.Bind("Trash", "Trash Mode", TrashMode.Trash,
            "What SeneaL UI's trash slot and Trash key do. Recycle = the item is removed and "
            + "the materials of its recipe come back at Recycle Refund Percent; Trash = the item "
            + "is deleted and nothing comes back, the default, since the game itself gives "
            + "nothing back for an item.");
        _percent = cfg.Bind("Trash", "Recycle Refund Percent", 100,
            new ConfigDescription("Share of the recipe's materials, at the item's quality, that Recycle gives back.",
                new AcceptableValueRange<int>(0, 100)));
    }

    private static void Refund(ItemDrop.ItemData item, int amount)
    {
        var player = Player.m_localPlayer;
        var recipe = ObjectDB.instance == null ? null : ObjectDB.instance.GetRecipe(item);
        if (player == null || recipe == null || recipe.m_resources == null) return;

        var div = Mathf.Max(1, recipe.m_amount);
        var frac = _percent.Value / 100f;
        var refunds = new List<(GameObject prefab, int amount)>();
        foreach (var requirement in recipe.m_resources.Where(r => r != null && r.m_resItem != null))
        {
            var piece = 0;
            for (var quality = 1; quality <= Math.Max(1, item.m_quality); quality++) piece += requirement.GetAmount(quality);
            var refund = Mathf.FloorToInt(piece * frac * amount / div);
            if (refund > 0) refunds.Add((requirement.m_resItem.gameObject, refund));
        }

        var inventory = player.GetInventory();
        var overflow = false;
        foreach (var (prefab, total) in refunds)
        {
            var left = total;
            while (left > 0)
            {
                var unit = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                unit.m_stack = Mathf.Min(left, unit.m_shared.m_maxStackSize);
                unit.m_dropPrefab = prefab;
                left -= unit.m_stack;
                // dropped in front of the player when there is no room
                if (!inventory.AddItem(unit))
                {
                    ItemDrop.DropItem(unit, unit.m_stack, player.transform.position + player.transform.forward + Vector3.up,
                        Quaternion.identity);
                    overflow = true;
                }
            }
        }

        if (refunds.Count != 0)
        {
            var names = string.Join(", ", refunds.Select(b =>
                $"{Localization.instance.Localize(b.prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)} x{b.amount}"));
            player.Message(MessageHud.MessageType.TopLeft,
                overflow ? Lang.F("TrashRecycle.RecycledDropped", "Recycled: {0} (some dropped, inventory full)", names) : Lang.F("TrashRecycle.Recycled", "Recycled: {0}", names));
        }
    }

    // The trash half-slot removes the whole stack (RemoveOne) and the trash
    // key removes what is dragged (RemoveItem(itemData, count)). Both live in
    // SeneaL UI's TrashView. Nothing else removes player items that way, so
    // matching the caller keeps every other removal's behaviour untouched.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        typeof(ItemDrop.ItemData), typeof(int))]
    internal static class RemovePatch
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, int amount)
        {
            if (_mode == null || _mode.Value != TrashMode.Recycle || !ServerRules.Allows("TrashRecycle")) return;
            if (_percent.Value <= 0 || item == null || amount <= 0) return;
            if (!__instance.ContainsItem(item) || !FromSeneaLTrash()) return;
            Refund(item, Mathf.Min(amount, item.m_stack));
        }

        private static bool FromSeneaLTrash()
        {
            var frames = new StackTrace(2, false).GetFrames();
            return frames != null && frames.Any(frame => frame.GetMethod()?.DeclaringType?.FullName == TrashType);
        }
    }
}

// What SeneaL UI's trash does.
internal enum TrashMode
{
    Trash,
    Recycle,
}
