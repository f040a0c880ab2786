using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// Cosmetic equipment: a chosen piece of armor, from any the player has
// crafted or picked up, worn in place of the armor in that slot, or nothing at
// all; the worn armor keeps its stats. The choices live on the player's own
// data.
internal static class Cosmetics
{
    private const string DataKey = "cybedex.lanvilin.cosmetics";

    // The stored value for each slot: empty for the worn armor itself, "-" for
    // nothing, the prefab name, with ":style" for a cape's other looks.
    public const string Worn = "";
    public const string Nothing = "-";

    // The dressable slot groups, with the armor kind each takes.
    public static readonly (string Slot, ItemDrop.ItemData.ItemType Kind)[] Slots =
    {
        ("Helmet", ItemDrop.ItemData.ItemType.Helmet),
        ("Chest", ItemDrop.ItemData.ItemType.Chest),
        ("Legs", ItemDrop.ItemData.ItemType.Legs),
        ("Cape", ItemDrop.ItemData.ItemType.Shoulder),
        ("Belt", ItemDrop.ItemData.ItemType.Utility),
        ("Trinket", ItemDrop.ItemData.ItemType.Trinket),
    };

    private static ConfigEntry<bool> _enabled;
    public static bool Enabled => _enabled != null && _enabled.Value && ServerRules.Allows("Cosmetics");

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Cosmetics", "Cosmetic Equipment", true, "Show a chosen piece, from every armor piece your character has crafted or picked up, in place of the armor worn in each slot, or nothing at all; the worn armor keeps its stats. Other players see the chosen look.");
        _enabled.SettingChanged += (_, _) => Refresh();
    }

    private static Dictionary<string, string> _choices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static Player _for;

    // The stored choice for a slot, loading the player's choices on first use.
    public static string Choice(string slot)
    {
        Load();
        return _choices.TryGetValue(slot, out var value) ? value : Worn;
    }

    // Stores a choice for a slot and refits the player, or clears it.
    public static void Choose(string slot, string value)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        Load();
        if (string.IsNullOrEmpty(value))
        {
            _choices.Remove(slot);
        }
        else
        {
            _choices[slot] = value;
        }

        player.m_customData[DataKey] = string.Join(";", _choices.Select(pair => pair.Key + "=" + pair.Value));
        Refresh();
    }

    // The armor the player has crafted or picked up for a slot, each shown name
    // once, a crafted prefab preferred; keys are prefab names, with ":style"
    // for a style past the first.
    public static List<(string Key, string Name)> Known(ItemDrop.ItemData.ItemType type)
    {
        var player = Player.m_localPlayer;
        var found = new List<(string, string)>();
        if (player == null || ObjectDB.instance == null)
        {
            return found;
        }

        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            var shared = drop == null ? null : drop.m_itemData.m_shared;
            if (shared == null || shared.m_itemType != type || !player.m_knownMaterial.Contains(shared.m_name))
            {
                continue;
            }

            var name = Localization.instance.Localize(shared.m_name);
            var styles = shared.m_icons == null ? 1 : Math.Max(1, shared.m_icons.Length);
            for (var style = 0; style < styles; style++)
            {
                found.Add((style == 0 ? prefab.name : prefab.name + ":" + style, styles > 1 ? Lang.F("Cosmetics.Style", "{0} (style {1})", name, style + 1) : name));
            }
        }

        // One entry per shown name, a craftable prefab's ahead of the rest,
        // sorted by name.
        var crafted = new HashSet<string>(ObjectDB.instance.m_recipes.Where(recipe => recipe != null && recipe.m_item != null).Select(recipe => recipe.m_item.name));
        return found.GroupBy(item => item.Item2, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => crafted.Contains(item.Item1.Split(':')[0])).First())
            .OrderBy(item => item.Item2, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Reads the player's stored choices on first use with a new player.
    private static void Load()
    {
        var player = Player.m_localPlayer;
        if (player == null || player == _for)
        {
            return;
        }

        _for = player;
        _choices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (player.m_customData.TryGetValue(DataKey, out var stored))
        {
            foreach (var part in stored.Split(';'))
            {
                var equals = part.IndexOf('=');
                if (equals > 0)
                {
                    _choices[part.Substring(0, equals)] = part.Substring(equals + 1);
                }
            }
        }
    }

    // Reapplies the looks now, through the game's own setup.
    public static void Refresh()
    {
        var player = Player.m_localPlayer;
        if (player != null && player.m_visEquipment != null)
        {
            player.SetupVisEquipment(player.m_visEquipment, false);
        }
    }

    // The hash, name and cape style a stored value stands for.
    private static (int Hash, string Name, int Style) Piece(string value)
    {
        if (value == Nothing)
        {
            return (0, "", 0);
        }

        var colon = value.LastIndexOf(':');
        var name = colon > 0 ? value.Substring(0, colon) : value;
        return (name.GetStableHashCode(), name, colon > 0 && int.TryParse(value.Substring(colon + 1), out var style) ? style : 0);
    }

    // The visual setup: each slot's chosen piece when one is chosen and
    // cosmetics are on, the worn armor otherwise. Nothing chosen hides whatever
    // the slot would have shown; the worn piece's stats are untouched.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class LookPatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            if (!Enabled || visEq == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            Load();
            foreach (var pair in _choices)
            {
                var slot = pair.Key;
                var value = pair.Value;
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                var (hash, name, style) = Piece(value);
                switch (slot)
                {
                    case "Helmet": visEq.SetHelmetItem(hash); break;
                    case "Chest": visEq.SetChestItem(hash); break;
                    case "Legs": visEq.SetLegItem(hash); break;
                    case "Cape": visEq.SetShoulderItem(hash, style, 1); break;
                    case "Belt": visEq.SetUtilityItem(hash); break;
                    case "Trinket": visEq.SetTrinketItem(name); break;
                }
            }
        }
    }
}
