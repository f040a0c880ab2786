using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Opens portals to ores and metals by changing each item's shared teleportable flag, and
    /// stashes items that cannot pass into nearby chests.
    /// </summary>
    internal static class PortalRules
    {
        private const string Section = "Portals";
        private static ConfigEntry<PortalOres> _ores;
        private static float _next;

        private static readonly (string Key, string[] Items)[] Metals =
        {
            ("defeated_gdking", new[] { "CopperOre", "Copper", "CopperScrap", "TinOre", "Tin", "Bronze" }),
            ("defeated_bonemass", new[] { "IronScrap", "IronOre", "Iron" }),
            ("defeated_dragon", new[] { "SilverOre", "Silver", "DragonEgg" }),
            ("defeated_goblinking", new[] { "BlackMetalScrap", "BlackMetal" }),
            ("defeated_queen", new[] { "FlametalOre", "Flametal", "FlametalOreNew", "FlametalNew" }),
        };

        /// <summary>
        /// The teleportable flag as first seen, so switching back to Never restores the game's
        /// value.
        /// </summary>
        private static readonly Dictionary<string, bool> Original = new Dictionary<string, bool>(StringComparer.Ordinal);

        public static void Bind(ConfigFile cfg)
        {
            _ores = cfg.Bind("Cheats: Portals", "Ores And Metals Through Portals (Cheat)",
                PortalOres.Never,
                "Cheat, Never by default. Never = as the game has it. After Boss = each metal, its ore " +
                "and scrap may go through once the boss that opens its biome is defeated (Elder for " +
                "copper, tin and bronze, Bonemass for iron, Moder for silver, Yagluth for black metal, " +
                "the Queen for flametal). Always = all of them.");
            // Forces the next Tick to apply the change at once instead of after up to 5 seconds.
            _ores.SettingChanged += (_, _) => { _next = 0f; };
        }

        public static void Tick(float now)
        {
            if (ObjectDB.instance == null || now < _next) return;
            // Rechecked every 5 seconds, because boss keys and server rules can change during
            // play.
            _next = now + 5f;

            foreach (var (key, metals) in Metals)
            {
                bool on = ServerRules.Allows("OresThroughPortals")
                    && (_ores.Value switch
                    {
                        PortalOres.After_Boss => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key),
                        PortalOres.Always => true,
                        _ => false,
                    });
                foreach (var metal in metals)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(metal);
                    var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (item == null) continue;
                    var shared = item.m_itemData.m_shared;
                    if (!Original.ContainsKey(metal)) Original[metal] = shared.m_teleportable;
                    // The flag can only be opened on top of the original, never closed beyond it.
                    shared.m_teleportable = on || Original[metal];
                }
            }
        }

        /// <summary>
        /// Moves unequipped items that cannot pass through portals into the nearest chests first.
        /// Returns how many inventory entries moved, not units.
        /// </summary>
        public static int Stash()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !SeneaLCalls.CanRestock)
            {
                return 0;
            }

            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> blocked = inventory.GetAllItems()
                .Where(item => !item.m_shared.m_teleportable && !item.m_equipped)
                .ToList();
            if (blocked.Count == 0)
            {
                return 0;
            }

            int moved = 0;
            var chests = SeneaLCalls.CraftChests(player.transform.position)
                .Where(chest => chest != null)
                .OrderBy(chest => Vector3.Distance(chest.transform.position, player.transform.position));
            foreach (Container chest in chests)
            {
                ZNetView view = SeneaLCalls.Nview(chest);
                if (view == null || !view.IsValid() || chest.GetInventory() == null)
                {
                    continue;
                }
                // A chest we do not own is claimed only when no one has it open. Chests in use are
                // skipped.
                if (!view.IsOwner())
                {
                    if (chest.IsInUse())
                    {
                        continue;
                    }
                    view.ClaimOwnership();
                }
                // Iterates over a copy, because moved items are removed from blocked in the loop.
                foreach (ItemDrop.ItemData item in blocked.ToList())
                {
                    if (chest.GetInventory().CanAddItem(item))
                    {
                        chest.GetInventory().MoveItemToThis(inventory, item);
                        blocked.Remove(item);
                        moved++;
                    }
                }
                if (blocked.Count == 0)
                {
                    break;
                }
            }

            player.Message(MessageHud.MessageType.TopLeft,
                moved > 0
                    ? Lang.F("PortalRules.Stashed", "Stashed {0} items that cannot go through portals", moved)
                    : Lang.T("PortalRules.NoRoom", "No nearby chest has room for the items that cannot go through portals"),
                0, null, false);
            return moved;
        }

        /// <summary>
        /// Uses the same filter as Stash, so equipped items never count as blocked.
        /// </summary>
        public static bool CarriesBlocked(Player player)
        {
            if (player != null)
            {
                return player.GetInventory().GetAllItems()
                    .Any(item => !item.m_shared.m_teleportable && !item.m_equipped);
            }
            return false;
        }
    }

    // When ores and metals may go through portals.
    internal enum PortalOres
    {
        Never,
        After_Boss,
        Always,
    }
}
