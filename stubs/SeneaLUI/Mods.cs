// Stand-in for SeneaL UI's support of other mods and its own extras (Stack, Muc, Pov, InputTweaks, EnchantView): plain state.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeneaLUI.Mods
{
    /// <summary>SeneaL UI's quick stack: the chests it reaches.</summary>
    public static class Stack
    {
        /// <summary>The chests within the quick stack range of a point, nearest first.</summary>
        public static List<Container> Nearby(Vector3 at)
        {
            float range = Net.Policy.StackRange;
            return Object.FindObjectsOfType<Container>()
                .Where(chest => chest.GetInventory() != null && Vector3.Distance(chest.transform.position, at) <= range)
                .OrderBy(chest => Vector3.Distance(chest.transform.position, at)).ToList();
        }
    }

    /// <summary>SeneaL UI's support of shared chests: the chests opened from afar.</summary>
    public static class Muc
    {
        public static readonly HashSet<Container> Remotes = new HashSet<Container>();

        public static bool Remote(Container chest) => chest != null && Remotes.Contains(chest);
    }

    /// <summary>SeneaL UI's support of a mod that reprices building: off unless that mod is there.</summary>
    public static class Pov
    {
        public static bool On { get; set; }

        /// <summary>What a build requirement costs; the stand-in keeps the game's amount.</summary>
        public static int BuildCost(Player player, int amount) => amount;
    }

    /// <summary>SeneaL UI's own Input Tweaks support: on when it recognizes the Input Tweaks it runs beside.</summary>
    public static class InputTweaks
    {
        public static bool On;
    }

    /// <summary>SeneaL UI's enchanting window: Space or Enter enchants the item in it.</summary>
    public sealed class EnchantView
    {
        public ItemDrop.ItemData _item;
        public readonly List<ItemDrop.ItemData> Enchanted = new List<ItemDrop.ItemData>();

        public void Tick()
        {
            if (_item == null) return;
            if (ZInput.GetKeyDown(KeyCode.Space, true) || ZInput.GetKeyDown(KeyCode.Return, true)) Enchant();
        }

        public void Enchant()
        {
            if (_item != null) Enchanted.Add(_item);
        }
    }
}
