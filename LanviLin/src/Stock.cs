using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    /// <summary>
    /// Item counts while crafting: what the player carries and, when asked, what the craft chests
    /// around them hold, found through SeneaLCalls' CraftChests probe.
    /// </summary>
    internal static class Stock
    {
        /// <summary>What the player and, when chests is on, the craft chests around them hold, refreshed a second at most.</summary>
        public static int Have(string sharedName, bool chests)
        {
            Count(chests);
            return _stock.TryGetValue(sharedName, out int count) ? count : 0;
        }

        private static float _countedAt = -10f;
        private static bool _countedChests;
        private static Dictionary<string, int> _stock = new Dictionary<string, int>(StringComparer.Ordinal);

        private static void Count(bool chests)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time - _countedAt < 1f && chests == _countedChests)
            {
                return;
            }
            _countedAt = Time.time;
            _countedChests = chests;

            Dictionary<string, int> stock = new Dictionary<string, int>(StringComparer.Ordinal);
            void Add(Inventory inventory)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    stock.TryGetValue(item.m_shared.m_name, out int had);
                    stock[item.m_shared.m_name] = had + item.m_stack;
                }
            }
            Add(player.GetInventory());
            if (chests && SeneaLCalls.CanRestock)
            {
                try
                {
                    foreach (Container chest in SeneaLCalls.CraftChests(player.transform.position))
                    {
                        if (chest != null && chest.GetInventory() != null)
                        {
                            Add(chest.GetInventory());
                        }
                    }
                }
                catch (Exception) { }
            }
            _stock = stock;
        }
    }
}
