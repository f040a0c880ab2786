/*
 * Builds the text of a card on the Esc menu from local player and world data. The card covers
 * defeated bosses, collected trophies, unlocked trader wares and known biomes, each behind its own
 * setting. Bind must run before Tick, because Tick reads the config entries it creates. Tick
 * rebuilds the whole text on every call, and passes null to the card when the menu is hidden or
 * any required object or permission is missing. The boss-to-trophy map is built on first use and
 * then kept for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

// Progress of the local player and the world, shown as a card on the Esc menu.
internal static class Progress
{
    // Game boss trophy prefab per defeat key the bosses set on death.
    private static Dictionary<string, string> _bossTrophies;

    /// <summary>
    /// On the first call, scans every scene prefab that has both a Character and a CharacterDrop
    /// with a non-empty defeat key. It maps that key to the name of the first drop whose item type
    /// is Trophy. Prefabs added later are not picked up.
    /// </summary>
    private static string BossTrophy(string key)
    {
        if (_bossTrophies == null)
        {
            _bossTrophies = new Dictionary<string, string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Character character = prefab == null ? null : prefab.GetComponent<Character>();
                CharacterDrop drop = prefab == null ? null : prefab.GetComponent<CharacterDrop>();
                if (character == null || drop == null || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                {
                    continue;
                }
                GameObject trophy = drop.m_drops.Select(item => item.m_prefab).FirstOrDefault(item =>
                    item != null && item.GetComponent<ItemDrop>() != null &&
                    item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
                // If two prefabs set the same key, the later one's trophy replaces the earlier.
                if (trophy != null)
                {
                    _bossTrophies[character.m_defeatSetGlobalKey] = trophy.name;
                }
            }
        }
        // Returns null for a key that no scanned boss sets, which makes the trophy test in
        // Defeated false.
        return _bossTrophies.TryGetValue(key, out string name) ? name : null;
    }

    private static bool Defeated(Player player, string key)
    {
        string trophy = BossTrophy(key);
        // A boss counts as defeated if any one of three holds: the player has the key, the world
        // has it as a global key, or the player has collected that boss's trophy.
        return player.HaveUniqueKey(key) || ZoneSystem.instance.GetGlobalKey(key) ||
               (trophy != null && player.m_trophies.Contains(trophy));
    }

    /// <summary>
    /// This order is the listing order on the card, and its length, 7, is the total in "of {1}".
    /// </summary>
    private static readonly (string key, string name)[] Bosses =
    {
        ("defeated_eikthyr", "Eikthyr"),
        ("defeated_gdking", "The Elder"),
        ("defeated_bonemass", "Bonemass"),
        ("defeated_dragon", "Moder"),
        ("defeated_goblinking", "Yagluth"),
        ("defeated_queen", "The Queen"),
        ("defeated_fader", "Fader"),
    };

    private static readonly ThemedCard Card =
        new ThemedCard(new Vector2(0.28f, 0.40f), new Vector2(0f, 1f), Vector2.zero, 32_005, 14f)
            .Element("Progress", "Progress",
                () => $"{Lang.T("Progress.Title", "<b>Progress</b>")}\n{Lang.F("Progress.Bosses", "Bosses defeated: {0} of {1} (defeated in gold)", 3, 7)}\nEikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader\n{Lang.F("Progress.Trophies", "Trophies collected: {0} of {1}", 12, 74)}\n{Lang.F("Progress.Wares", "{0}: {1} of {2} wares unlocked", "Haldor", 14, 22)}\n{Lang.F("Progress.Biomes", "Biomes found: {0}", 4)}\nBlack Forest, Meadows, Mountain, Swamp",
                ElementMode.Other);
    /// <summary>
    /// Null until Bind runs.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _bosses;
    private static ConfigEntry<bool> _trophies;
    private static ConfigEntry<bool> _traders;
    private static ConfigEntry<bool> _places;

    /// <summary>
    /// Returns one newline-terminated line per trader prefab that exists and sells something. A
    /// ware counts as unlocked when it needs no key or its global key is set, giving lines like
    /// "Haldor: 14 of 22 wares unlocked". Returns an empty string when there is no scene.
    /// </summary>
    private static string Traders()
    {
        if (ZNetScene.instance == null)
        {
            return "";
        }
        string text = "";
        foreach (string name in new[] { "Haldor", "Hildir", "BogWitch" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            Trader trader = prefab == null ? null : prefab.GetComponent<Trader>();
            if (trader == null || trader.m_items.Count == 0)
            {
                continue;
            }
            int unlocked = trader.m_items.Count(item =>
                string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
            text += $"{Lang.F("Progress.Wares", "{0}: {1} of {2} wares unlocked", SettingsPage.Pretty(name), unlocked, trader.m_items.Count)}\n";
        }
        return text;
    }

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Progress", "Progress On Esc Menu", true,
            "Show on the Esc menu which bosses are defeated, how many trophies you have collected, what the traders sell and the biomes you have found.");
        _bosses = cfg.Bind("Progress", "Progress Shows Bosses", true,
            "The Progress card lists every boss, the defeated ones in gold.");
        _trophies = cfg.Bind("Progress", "Progress Shows Trophies", true, "The Progress card says how many of the game's trophies you have collected.");
        _traders = cfg.Bind("Progress", "Progress Shows Traders", true, "The Progress card says how many of each trader's wares are open to buy.");
        _places = cfg.Bind("Progress", "Progress Shows Places", true, "The Progress card lists the biomes you have found.");
    }

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        // Any failing condition hides the card. The ZoneSystem and ObjectDB checks come before
        // their use below.
        if (!_enabled.Value || !ServerRules.Allows("Progress") || player == null || !Menu.IsVisible() || SeneaLHud.SettingsOpen ||
            ZoneSystem.instance == null || ObjectDB.instance == null)
        {
            Card.Show(null);
            return;
        }
        // Theme colors, with fixed fallbacks, are turned into hex strings for rich-text color
        // tags.
        string gold = "#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.30f)));
        string ash = "#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Ash", new Color(0.66f, 0.61f, 0.53f)));
        // Deferred query: Defeated runs when string.Join enumerates it, and again for the count,
        // so each boss is checked twice per Tick.
        IEnumerable<string> bosses = Bosses.Select(boss => Defeated(player, boss.key) ? $"<color={gold}>{boss.name}</color>" : $"<color={ash}>{boss.name}</color>");
        // Every trophy item the game's item database holds.
        List<string> trophyNames = ObjectDB.instance.m_items
            .Where(prefab => prefab != null && prefab.GetComponent<ItemDrop>() != null &&
                             prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            .Select(prefab => prefab.name).Distinct().ToList();
        // Distinct names mean a trophy prefab listed twice is counted once in the total.
        int trophies = trophyNames.Count(name => player.m_trophies.Contains(name));
        // Biome names are localized before deduplicating and sorting, so the alphabetical order
        // follows the current language.
        List<string> biomes = player.m_knownBiome.Select(name => Localization.instance.Localize(name)).Distinct().OrderBy(name => name).ToList();
        string text = Lang.T("Progress.Title", "<b>Progress</b>");
        if (_bosses.Value)
        {
            text += $"\n{Lang.F("Progress.Bosses", "Bosses defeated: {0} of {1} (defeated in gold)", Bosses.Count(boss => Defeated(player, boss.key)), Bosses.Length)}\n{string.Join(", ", bosses)}";
        }
        if (_trophies.Value)
        {
            text += $"\n{Lang.F("Progress.Trophies", "Trophies collected: {0} of {1}", trophies, trophyNames.Count)}";
        }
        if (_traders.Value)
        {
            // TrimEnd drops the last line's newline. When no trader qualifies, this section adds
            // an empty line.
            text += $"\n{Traders().TrimEnd('\n')}";
        }
        if (_places.Value)
        {
            // The biome list line is added only when at least one biome is known; otherwise only
            // the count of 0 appears.
            text += $"\n{Lang.F("Progress.Biomes", "Biomes found: {0}", biomes.Count)}" + (biomes.Count > 0 ? $"\n{string.Join(", ", biomes)}" : "");
        }
        Card.Show(text);
    }
}
