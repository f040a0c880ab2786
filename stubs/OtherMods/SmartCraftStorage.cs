// Stand-in for the mod SmartCraftStorage (BepInEx GUID com.nornevo.smartcraftstorage): its plugin, its chest radius, and the helpers SeneaL UI Unlocker calls by name (crafting context, nearby chests, their counts, the count cache).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SmartCraftStorage
{
    [BepInPlugin("com.nornevo.smartcraftstorage", "SmartCraftStorage", "1.0.0")]
    public class SmartCraftStoragePlugin : BaseUnityPlugin
    {
        private void Awake() => global::SmartCraftStorage.Config.ModConfig.CraftingChestRadius =
            Config.Bind("Crafting", "Crafting Chest Radius", 20f, "How far from the player, in meters, chests count for crafting and building.");
    }
}

namespace SmartCraftStorage.Config
{
    public static class ModConfig
    {
        public static ConfigEntry<float> CraftingChestRadius;
    }
}

namespace SmartCraftStorage.CraftingChestAccess
{
    public static class InventoryChestPatches
    {
        /// <summary>Whether the inventory is the local player's while crafting at a station or building.</summary>
        public static bool IsCraftingOrBuildingContext(Inventory inventory, out Player player)
        {
            player = Player.m_localPlayer;
            return player != null && inventory == player.GetInventory() && (player.GetCurrentCraftingStation() != null || player.InPlaceMode());
        }
    }
}

namespace SmartCraftStorage.Shared
{
    public static class NearbyContainers
    {
        /// <summary>The chests within the radius that the player may open, nearest first.</summary>
        public static IEnumerable<Container> Find(Vector3 at, float radius, Player player) =>
            Object.FindObjectsOfType<Container>()
                .Where(chest => chest.GetInventory() != null && Vector3.Distance(chest.transform.position, at) <= radius
                    && (player == null || chest.CheckAccess(player.GetPlayerID())))
                .OrderBy(chest => Vector3.Distance(chest.transform.position, at)).ToList();
    }

    public static class UnlockedInventory
    {
        public static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel) =>
            inventory == null ? 0 : inventory.CountItems(name, quality, matchWorldLevel);
    }

    /// <summary>Chest counts kept for a second.</summary>
    public static class ChestCountCache
    {
        private static readonly Dictionary<(string, int, bool), (float At, int Count)> Counts = new Dictionary<(string, int, bool), (float, int)>();

        public static bool TryGet(string name, int quality, bool matchWorldLevel, out int count)
        {
            count = 0;
            if (!Counts.TryGetValue((name, quality, matchWorldLevel), out var kept) || Time.time - kept.At >= 1f) return false;
            count = kept.Count;
            return true;
        }

        public static void Store(string name, int quality, bool matchWorldLevel, int count) =>
            Counts[(name, quality, matchWorldLevel)] = (Time.time, count);
    }
}
