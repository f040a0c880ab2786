using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// The tracked goals: the crafting window keeps a Track button on the recipe it is
// on, and whatever it tracks lands here with the materials it still needs. SeneaL UI's
// Favorites window stays as it is; this is the plain list of what you are after, also
// counting the chests SeneaL UI crafts from, and holding pieces, items, skills, kills
// and trophies to go for.
internal static class Tracker
{
    // Config.
    private const string Section = "Tracker";

    // Where the goals are kept on the character.
    private const string DataKey = "cybedex.lanvilin.tracker";

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _chests;
    private static ConfigEntry<bool> _hideGathered;
    private static ConfigEntry<bool> _totals;
    private static ConfigEntry<int> _maxColumns;
    private static ConfigEntry<bool> _autoScroll;
    private static ConfigEntry<float> _scrollSeconds;

    // On unless it is switched off in the config or the server's rules do not allow it.
    public static bool Enabled => _enabled is { Value: true } && ServerRules.Allows(Section);

    public static bool HideGathered => _hideGathered is { Value: true };

    public static bool Totals => _totals is { Value: true };

    // How many columns the Tracker may grow to when its goals do not fit the room left
    // above or below it.
    public static int MaxColumns => _maxColumns != null ? _maxColumns.Value : 2;

    // When the goals do not fit even at the maximum columns, they are shown a page at a
    // time and the pages turn by themselves ...
    public static bool AutoScroll => _autoScroll is null || _autoScroll.Value;

    // ... every this many seconds.
    public static float ScrollSeconds => _scrollSeconds != null ? _scrollSeconds.Value : 4f;

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind(Section, Section, true,
            "Show a Tracker beside the HUD with the recipes you mark with the Track button in the crafting window and the materials they still need. SeneaL UI's Favorites stay as they are.");
        _chests = cfg.Bind(Section, "Count Nearby Chests", true,
            "Count what the chests SeneaL UI crafts from hold, within its range, as well as what you carry.");
        _hideGathered = cfg.Bind(Section, "Hide Gathered Materials", true,
            "Leave out of the Tracker the materials you already have enough of.");
        _totals = cfg.Bind(Section, "Material Totals", true,
            "With two or more tracked goals needing materials, also list what they need together.");
        _maxColumns = cfg.Bind(Section, "Maximum Columns", 2, new ConfigDescription(
            "How many columns wide the Tracker may grow when its goals do not fit the room left above or below it: it adds a column at a time up to this many, and past it the goals go on further pages, so every goal stays reachable. The default of 2 keeps it at the screen edge, clear of the middle of the screen.",
            new AcceptableValueRange<int>(1, 4)));
        _autoScroll = cfg.Bind(Section, "Turn Pages by Itself", true,
            "When the goals do not fit even at the maximum columns, the Tracker shows them a page at a time and turns the pages by itself while you play; with the cursor free the mouse wheel over it turns them.");
        _scrollSeconds = cfg.Bind(Section, "Seconds per Page", 4f, new ConfigDescription(
            "How long the Tracker shows each page of goals before it turns to the next by itself.",
            new AcceptableValueRange<float>(1f, 30f)));
    }

    // How the kinds of goal are told apart in the saved list.
    private const string ItemPrefix = "item:";

    private const string SkillPrefix = "skill:";

    private const string KillPrefix = "kills:";

    private const string TrophyPrefix = "trophy:";

    private const string PiecePrefix = "piece:";

    // The kills banked when each kill goal was cut.
    private const string KillStartKey = "cybedex.lanvilin.killstart";

    private const int MaxSkill = 100;

    // What a fresh kill goal asks for, and the step a fresh skill goal rounds up to.
    private const int DefaultKills = 10;

    // What a kill or trophy goal still needs is counted here: kills banked on your
    // character, not the world's, so somebody else's kills do not count for you.
    private const string KillsKey = "cybedex.lanvilin.kills";

    private static List<(string Item, int Amount)> _goals = new();

    private static Player _for;

    public static IReadOnlyList<(string Item, int Amount)> Goals
    {
        get { Load(); return _goals; }
    }

    // A recipe is tracked by its item's name, with the quality after an @ when above 1.
    private static string Key(Recipe recipe, int quality)
    {
        return quality > 1
            ? $"{recipe.m_item.name}@{quality}"
            : recipe.m_item.name;
    }

    public static bool Tracked(Recipe recipe, int quality = 1)
    {
        return recipe != null
               && recipe.m_item != null
               && Goals.Any(goal => goal.Item == Key(recipe, quality));
    }

    public static void Toggle(Recipe recipe, int quality = 1)
    {
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }

        Load();
        var item = Key(recipe, quality);
        var index = _goals.FindIndex(goal => goal.Item == item);
        if (index >= 0)
        {
            _goals.RemoveAt(index);
        }
        else
        {
            _goals.Add((item, 1));
        }

        Save();
    }

    // Stepping a goal: 0 drops it off the Tracker.
    public static void SetAmount(string item, int amount)
    {
        Load();
        var index = _goals.FindIndex(goal => goal.Item == item);
        if (index < 0)
        {
            return;
        }

        if (amount <= 0)
        {
            _goals.RemoveAt(index);
        }
        else
        {
            _goals[index] = (item, Math.Min(amount, item.StartsWith(SkillPrefix, StringComparison.Ordinal) ? MaxSkill : item.StartsWith(ItemPrefix, StringComparison.Ordinal) ? 9999 : 999));
        }

        Save();
    }

    // An item to keep at hand: tracked to the amount given, raised but never lowered by
    // tracking it again.
    public static void TrackItem(string prefab, int amount)
    {
        Load();
        var item = ItemPrefix + prefab;
        var index = _goals.FindIndex(goal => goal.Item == item);
        amount = Math.Max(1, Math.Min(amount, 9999));
        if (index < 0)
        {
            _goals.Add((item, amount));
        }
        else if (_goals[index].Amount < amount)
        {
            _goals[index] = (item, amount);
        }

        Save();
    }

    // An item known only by its shared name, found through the prefab that carries it.
    public static void TrackItemNamed(string sharedName, int amount)
    {
        var drop = ObjectDB.instance == null
            ? null
            : ObjectDB.instance.m_items
                .Select(prefab => prefab == null ? null : prefab.GetComponent<ItemDrop>())
                .FirstOrDefault(found => found != null
                                         && found.m_itemData.m_shared.m_name == sharedName);
        if (drop != null)
        {
            TrackItem(drop.name, amount);
        }
    }

    // What you have come across so far, keyed by prefab and shown under its localised
    // name: sorted, because the prefabs come off a list in no useful order.
    public static List<(string Prefab, string Name, int Stack)> KnownItems()
    {
        var items = new List<(string Prefab, string Name, int Stack)>();
        var player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            return items;
        }

        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            var shared = drop == null ? null : drop.m_itemData.m_shared;
            if (shared is null || !player.m_knownMaterial.Contains(shared.m_name) || shared.m_icons.Length == 0)
            {
                continue;
            }

            items.Add((prefab.name, Localization.instance.Localize(shared.m_name), Math.Max(1, shared.m_maxStackSize)));
        }

        return items
            .GroupBy(item => item.Name)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // An item goal counts how many you want in hand or stored in reach.
    private static Goal ItemGoal(string item, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(item.Substring(ItemPrefix.Length));
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }

        var shared = drop.m_itemData.m_shared;
        var name = Localization.instance.Localize(shared.m_name);
        return new Goal(item,
            Lang.F("Tracker.Have", "Have {0}", name),
            drop.m_itemData.GetIcon(),
            1,
            new List<Need>(1)
            {
                new(name, shared.m_icons.Length != 0 ? shared.m_icons[0] : null,
                    Stock.Have(shared.m_name, _chests.Value), amount),
            });
    }

    // Skill goals are target levels: you track where you want to be rather than a count
    // of stored items to hit.
    public static bool SkillTracked(Skills.SkillType skill)
    {
        return Goals.Any(goal => goal.Item == SkillPrefix + skill.ToString());
    }

    public static void ToggleSkill(Skills.SkillType skill)
    {
        var player = Player.m_localPlayer;
        if (player == null || skill == Skills.SkillType.None)
        {
            return;
        }

        Load();
        var item = SkillPrefix + skill.ToString();
        var index = _goals.FindIndex(goal => goal.Item == item);
        if (index >= 0)
        {
            _goals.RemoveAt(index);
        }
        else
        {
            var level = Mathf.FloorToInt(SkillLevel(player, skill));
            _goals.Add((item, Math.Min(MaxSkill, (level / DefaultKills + 1) * DefaultKills)));
        }

        Save();
    }

    private static float SkillLevel(Player player, Skills.SkillType skill)
    {
        return player.m_skills != null && player.m_skills.m_skillData.TryGetValue(skill, out var found)
            ? found.m_level
            : 0f;
    }

    private static Goal SkillGoal(Player player, string item, int target)
    {
        if (!Enum.TryParse(item.Substring(SkillPrefix.Length), out Skills.SkillType skill) || player.m_skills == null)
        {
            return null;
        }

        var def = player.m_skills.GetSkillDef(skill);
        var name = Localization.instance.Localize("$skill_" + skill.ToString().ToLower());
        var level = Mathf.FloorToInt(SkillLevel(player, skill));
        return new Goal(item,
            Lang.F("Tracker.SkillTo", "{0} to {1}", name, target),
            def != null ? def.m_icon : null,
            1,
            new List<Need>(1)
            {
                new(Lang.T("Tracker.Level", "Level"), null, level, target),
            });
    }

    // Kills need a count from this moment, so each goal keeps one: the kills banked
    // when it was cut, and how many there must be beyond that.
    public static void TrackKills(string creature)
    {
        var player = Player.m_localPlayer;
        Load();
        var item = KillPrefix + creature;
        if (player == null || _goals.Any(goal => goal.Item == item))
        {
            return;
        }

        var starts = Read(player, KillStartKey);
        starts[creature] = Kills(player).TryGetValue(creature, out var were) ? were : 0;
        player.m_customData[KillStartKey] = Write(starts);
        _goals.Add((item, DefaultKills));
        Save();
    }

    // Everything you could kill for, by what it is called: units without a name are
    // scenery, and players are left out.
    public static List<(string Prefab, string Name)> Creatures()
    {
        var creatures = new List<(string Prefab, string Name)>();
        if (ZNetScene.instance == null)
        {
            return creatures;
        }

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var character = prefab == null ? null : prefab.GetComponent<Character>();
            if (character == null || character is Player || string.IsNullOrEmpty(character.m_name))
            {
                continue;
            }

            var name = Localization.instance.Localize(character.m_name);
            if (name.Length > 0 && !name.StartsWith("[", StringComparison.Ordinal) && !name.StartsWith("$", StringComparison.Ordinal))
            {
                creatures.Add((prefab.name, name));
            }
        }

        return creatures
            .GroupBy(creature => creature.Name)
            .Select(group => group.First())
            .OrderBy(creature => creature.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static Goal KillGoal(Player player, string item, int wanted)
    {
        var prefab = item.Substring(KillPrefix.Length);
        var died = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefab);
        var creature = died == null ? null : died.GetComponent<Character>();
        if (creature == null)
        {
            return null;
        }

        var drops = died.GetComponent<CharacterDrop>();
        var drop = drops == null ? null : TrophyDrop(drops);
        var kills = Kills(player);
        var starts = Read(player, KillStartKey);
        var have = (kills.TryGetValue(prefab, out var now) ? now : 0)
                   - (starts.TryGetValue(prefab, out var start) ? start : 0);
        return new Goal(item,
            Lang.F("Tracker.Kill", "Kill {0}", Localization.instance.Localize(creature.m_name)),
            drop == null ? null : drop.m_prefab.GetComponent<ItemDrop>().m_itemData.GetIcon(),
            1,
            new List<Need>(1)
            {
                new(Lang.T("Tracker.Kills", "Kills"), null, Math.Max(0, have), wanted),
            });
    }

    // Name=amount pairs on the character, the format the goals are saved in too.
    private static Dictionary<string, int> Read(Player player, string key)
    {
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        if (player.m_customData.TryGetValue(key, out var stored))
        {
            foreach (var pair in stored.Split(';'))
            {
                var separator = pair.LastIndexOf('=');
                if (separator > 0 && int.TryParse(pair.Substring(separator + 1), out var amount))
                {
                    values[pair.Substring(0, separator)] = amount;
                }
            }
        }

        return values;
    }

    private static string Write(Dictionary<string, int> values)
    {
        return string.Join(";", values.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    private static void Load()
    {
        var player = Player.m_localPlayer;
        if (player == null || player == _for)
        {
            return;
        }

        _for = player;
        _goals = new List<(string, int)>();
        if (player.m_customData.TryGetValue(DataKey, out var stored))
        {
            foreach (var pair in stored.Split(';'))
            {
                var separator = pair.LastIndexOf('=');
                if (separator > 0 && int.TryParse(pair.Substring(separator + 1), out var amount))
                {
                    _goals.Add((pair.Substring(0, separator), amount));
                }
            }
        }
    }

    private static void Save()
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.m_customData[DataKey] = string.Join(";", _goals
                .Select(goal => $"{goal.Item}={goal.Amount}"));
        }
    }

    // Recipes and pieces gather materials before they can be made, so they count what
    // they still need; items, skills, kills and trophies do not.
    public static bool Gathers(string item)
    {
        return item.StartsWith(PiecePrefix, StringComparison.Ordinal)
               || !item.StartsWith(ItemPrefix, StringComparison.Ordinal)
                  && !item.StartsWith(SkillPrefix, StringComparison.Ordinal)
                  && !item.StartsWith(KillPrefix, StringComparison.Ordinal)
                  && !item.StartsWith(TrophyPrefix, StringComparison.Ordinal);
    }

    // A building piece: tracked like a recipe, what it needs being its build costs.
    public static void TrackPiece(string prefab)
    {
        Load();
        var item = PiecePrefix + prefab;
        if (_goals.All(goal => goal.Item != item))
        {
            _goals.Add((item, 1));
            Save();
        }
    }

    // Every piece you have learned, by prefab and localised name.
    public static List<(string Prefab, string Name)> KnownPieces()
    {
        var pieces = new List<(string Prefab, string Name)>();
        var player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            return pieces;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var table = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                continue;
            }

            foreach (var raw in table.m_pieces)
            {
                var piece = raw == null ? null : raw.GetComponent<Piece>();
                if (piece == null || !seen.Add(raw.name) || piece.m_resources.Length == 0)
                {
                    continue;
                }

                // Only pieces whose recipe you have learned.
                if (!player.m_knownRecipes.Contains(piece.m_name))
                {
                    continue;
                }

                pieces.Add((raw.name, Localization.instance.Localize(piece.m_name)));
            }
        }

        return pieces
            .GroupBy(piece => piece.Name)
            .Select(group => group.First())
            .OrderBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static Goal PieceGoal(string item, int amount)
    {
        var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(item.Substring(PiecePrefix.Length));
        var piece = prefab == null ? null : prefab.GetComponent<Piece>();
        if (piece == null)
        {
            return null;
        }

        var needs = new List<Need>();
        foreach (var requirement in piece.m_resources.Where(r => r is not null && r.m_resItem != null && r.m_amount > 0))
        {
            var shared = requirement.m_resItem.m_itemData.m_shared;
            needs.Add(new Need(Localization.instance.Localize(shared.m_name),
                shared.m_icons.Length != 0 ? shared.m_icons[0] : null,
                Stock.Have(shared.m_name, _chests.Value), requirement.m_amount * amount));
        }

        return new Goal(item, Localization.instance.Localize(piece.m_name), piece.m_icon, amount, needs);
    }

    // A trophy mob: the drop is a CharacterDrop entry for a trophy item, and finding
    // that pair is what makes a creature killable for its trophy.
    public static void TrackTrophy(string creature)
    {
        Load();
        var item = TrophyPrefix + creature;
        if (_goals.All(goal => goal.Item != item))
        {
            _goals.Add((item, 1));
            Save();
        }
    }

    public static List<(string Prefab, string Name)> TrophyCreatures()
    {
        var creatures = new List<(string Prefab, string Name)>();
        if (ZNetScene.instance == null)
        {
            return creatures;
        }

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var character = prefab == null ? null : prefab.GetComponent<Character>();
            var drops = prefab == null ? null : prefab.GetComponent<CharacterDrop>();
            if (character == null || drops == null || character is Player || TrophyDrop(drops) is null)
            {
                continue;
            }

            creatures.Add((prefab.name, Localization.instance.Localize(character.m_name)));
        }

        return creatures
            .GroupBy(creature => creature.Name)
            .Select(group => group.First())
            .OrderBy(creature => creature.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // The first drop that is a trophy.
    private static CharacterDrop.Drop TrophyDrop(CharacterDrop drops)
    {
        return drops.m_drops.FirstOrDefault(drop => drop.m_prefab != null
                                                    && drop.m_prefab.GetComponent<ItemDrop>() is { } item
                                                    && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
    }

    private static Goal Trophy(Player player, string item)
    {
        var prefab = item.Substring(TrophyPrefix.Length);
        var died = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefab);
        var drops = died == null ? null : died.GetComponent<CharacterDrop>();
        var drop = drops == null ? null : TrophyDrop(drops);
        if (drop is null)
        {
            return null;
        }

        var trophy = drop.m_prefab.GetComponent<ItemDrop>().m_itemData;
        var owned = player.m_trophies.Contains(drop.m_prefab.name)
                    || player.GetInventory().HaveItem(trophy.m_shared.m_name, true);

        var kills = Kills(player);
        var have = kills.TryGetValue(prefab, out var count) ? count : 0;

        return new Goal(item,
            Localization.instance.Localize(trophy.m_shared.m_name),
            trophy.GetIcon(),
            1,
            new List<Need>
            {
                new(Lang.N("Tracker.KillsDrop", have, "{0} kill, {1}% drop", "{0} kills, {1}% drop",
                        Mathf.RoundToInt(drop.m_chance * 100f)),
                    null, owned ? 1 : 0, 1),
            });
    }

    private static Dictionary<string, int> Kills(Player player)
    {
        return Read(player, KillsKey);
    }

    // Splits an item key into its prefab name and the quality its goal was made at.
    public static (string Prefab, int Quality) Split(string item)
    {
        var separator = item.LastIndexOf('@');
        return separator > 0 && int.TryParse(item.Substring(separator + 1), out var quality)
            ? (item.Substring(0, separator), Math.Max(1, quality))
            : (item, 1);
    }

    // Counts each goal's materials and what that still leaves.
    public static List<Goal> Report()
    {
        var player = Player.m_localPlayer;
        var goals = new List<Goal>();
        if (player == null || ObjectDB.instance == null)
        {
            return goals;
        }

        foreach (var (item, amount) in Goals)
        {
            if (item.StartsWith(PiecePrefix, StringComparison.Ordinal))
            {
                var piece = PieceGoal(item, amount);
                if (piece is not null)
                {
                    goals.Add(piece);
                }

                continue;
            }

            if (item.StartsWith(ItemPrefix, StringComparison.Ordinal))
            {
                var keep = ItemGoal(item, amount);
                if (keep is not null)
                {
                    goals.Add(keep);
                }

                continue;
            }

            if (item.StartsWith(SkillPrefix, StringComparison.Ordinal))
            {
                var skill = SkillGoal(player, item, amount);
                if (skill is not null)
                {
                    goals.Add(skill);
                }

                continue;
            }

            if (item.StartsWith(KillPrefix, StringComparison.Ordinal))
            {
                var kill = KillGoal(player, item, amount);
                if (kill is not null)
                {
                    goals.Add(kill);
                }

                continue;
            }

            if (item.StartsWith(TrophyPrefix, StringComparison.Ordinal))
            {
                var trophy = Trophy(player, item);
                if (trophy is not null)
                {
                    goals.Add(trophy);
                }

                continue;
            }

            var (prefab, quality) = Split(item);
            var itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
            var recipe = drop == null ? null : ObjectDB.instance.GetRecipe(drop.m_itemData);
            if (recipe == null)
            {
                continue;
            }

            var needs = new List<Need>();
            foreach (var requirement in recipe.m_resources.Where(r => r is not null && r.m_resItem != null))
            {
                var shared = requirement.m_resItem.m_itemData.m_shared;
                var each = requirement.GetAmount(quality) * amount;
                if (each <= 0)
                {
                    continue;
                }

                var have = Stock.Have(shared.m_name, _chests.Value);
                needs.Add(new Need(Localization.instance.Localize(shared.m_name),
                    shared.m_icons.Length != 0 ? shared.m_icons[0] : null,
                    have,
                    each));
            }

            var craft = quality > 1 ? 1 : Math.Max(1, recipe.m_amount);
            var name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                       + (quality > 1 ? Lang.F("Tracker.QualityLevel", ", level {0}", quality) : "");
            goals.Add(new Goal(item, name, drop.m_itemData.GetIcon(), amount * craft, needs));
        }

        return goals;
    }

    public sealed record Goal(string Item, string Name, Sprite Icon, int Amount, List<Need> Needs);

    public sealed record Need(string Name, Sprite Icon, int Have, int Wanted);

    // Counts a kill of a tracked creature when the local player dealt the last hit.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    internal static class KillPatch
    {
        private static void Prefix(CharacterDrop __instance)
        {
            var player = Player.m_localPlayer;
            var died = __instance.m_character;
            if (player == null || died == null || died.m_lastHit == null
                || died.m_lastHit.GetAttacker() != player)
            {
                return;
            }

            var creature = Utils.GetPrefabName(__instance.gameObject);
            if (Goals.All(goal => goal.Item != TrophyPrefix + creature && goal.Item != KillPrefix + creature))
            {
                return;
            }

            var kills = Kills(player);
            kills[creature] = (kills.TryGetValue(creature, out var have) ? have : 0) + 1;
            player.m_customData[KillsKey] = Write(kills);
        }
    }
}
