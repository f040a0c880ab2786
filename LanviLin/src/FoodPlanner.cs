/*
 * Gathers the consumable foods the local player has learned about, scores them by the chosen focus
 * and hands out the ranked list, a list of ignorable foods and the set being eaten now. Bind has
 * to run before Focus, Score or Known, because they read the config entries it creates with no
 * null check. Only Enabled copes with an unbound state. Known and All filter the item database the
 * same way, but only Known drops ignored foods, counts stock and checks for a recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using SeneaL.UI;

namespace LanviLin;

internal static class FoodPlanner {
    private const string Section = "Food";

    private static ConfigEntry<bool> _enabled;

    private static ConfigEntry<FoodFocus> _focus;

    private static ConfigEntry<string> _ignored;

    private static ConfigEntry<bool> _chests;

    /// <summary>
    /// Reads false until Bind has run, and also needs the server rules to allow "FoodPlanner".
    /// </summary>
    public static bool Enabled => _enabled is not null && _enabled.Value && ServerRules.Allows("FoodPlanner");

    public static FoodFocus Focus {
        get => _focus.Value;
        set => _focus.Value = value;
    }

    public static void Bind(ConfigFile cfg) {
        _enabled = cfg.Bind(Section, "Food Planner", true,
            "Show a Food window beside the inventory with the best foods you have and the best you know, ranked by Food Focus.");
        _focus = cfg.Bind(Section, "Food Focus", FoodFocus.Total,
            "What the Food window ranks foods by: their health, stamina and eitr together, or one of them.");
        _ignored = cfg.Bind(Section, "Ignored Foods", "",
            "Foods the Food window leaves out, by item name.");
        _chests = cfg.Bind(Section, "Count Food In Nearby Chests", true,
            "Count food in the chests SeneaL UI crafts from as food you have.");
    }

    /// <summary>
    /// Total adds all three values. A food with 30 health, 20 stamina and 0 eitr scores 50 under
    /// Total but only 20 under Stamina.
    /// </summary>
    public static float Score(Food food) => Focus switch {
        FoodFocus.Health => food.Health,
        FoodFocus.Stamina => food.Stamina,
        FoodFocus.Eitr => food.Eitr,
        _ => food.Health + food.Stamina + food.Eitr,
    };

    /// <summary>Foods you know how to make, ranked by <see cref="Score"/>.</summary>
    public static List<Food> Known() {
        Player me = Player.m_localPlayer;
        List<Food> foods = [];

        if (me is null || ObjectDB.instance is null) {
            return foods;
        }

        // Ignored entries are matched against the prefab name, not the localised name.
        HashSet<string> ignored = SettingsPage.Split(_ignored.Value);
        bool chests = _chests.Value;

        foreach (GameObject prefab in ObjectDB.instance.m_items) {
            ItemDrop drop = prefab is null ? null : prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop is null ? null : drop.m_itemData.m_shared;
            if (shared is null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) {
                continue;
            }

            // Consumables whose health, stamina and eitr add up to zero or less are not foods
            // here.
            float food = shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
            if (food <= 0f || ignored.Contains(prefab.name)) {
                continue;
            }

            // A food counts as known if its recipe is known or the item itself is a known
            // material. HasRecipe is true only when the recipe is known and the database also
            // holds a recipe for the item.
            bool know = me.m_knownRecipes.Contains(shared.m_name);
            if (!know && !me.m_knownMaterial.Contains(shared.m_name)) {
                continue;
            }

            foods.Add(new Food(prefab.name, Localization.instance.Localize(shared.m_name), drop.m_itemData.GetIcon(),
                shared.m_food, shared.m_foodStamina, shared.m_foodEitr,
                Stock.Have(shared.m_name, chests),
                know && ObjectDB.instance.GetRecipe(drop.m_itemData) is not null));
        }

        // Foods with equal scores fall back to a case-insensitive name order, so the ranking stays
        // stable between calls.
        return foods.OrderByDescending(Score).ThenBy(food => food.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every food, known or not, as prefab and localised name pairs, to add to "Ignored Foods".</summary>
    public static IEnumerable<(string prefab, string name)> All() {
        Player player = Player.m_localPlayer;
        if (player is null || ObjectDB.instance is null) {
            return [];
        }

        // The ignored list is not applied here, so foods already ignored still show up. The query
        // is lazy, so it runs each time it is enumerated, using the player captured when All was
        // called.
        return ObjectDB.instance.m_items
            .Select(prefab => (prefab, drop: prefab is null ? null : prefab.GetComponent<ItemDrop>()))
            .Where(pair => pair.drop is not null
                && pair.drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && pair.drop.m_itemData.m_shared.m_food + pair.drop.m_itemData.m_shared.m_foodStamina + pair.drop.m_itemData.m_shared.m_foodEitr > 0f
                && (player.m_knownRecipes.Contains(pair.drop.m_itemData.m_shared.m_name) || player.m_knownMaterial.Contains(pair.drop.m_itemData.m_shared.m_name)))
            .Select(pair => (pair.prefab.name, name: Localization.instance.Localize(pair.drop.m_itemData.m_shared.m_name)));
    }

    /// <summary>Prefab names of the foods you are currently fed by.</summary>
    public static HashSet<string> Eaten() {
        Player me = Player.m_localPlayer;
        // Food entries without an item or a drop prefab are skipped, and foods that appear twice
        // collapse into one name.
        return me is null
            ? []
            : me.GetFoods().Where(food => food.m_item is not null && food.m_item.m_dropPrefab is not null)
                .Select(food => food.m_item.m_dropPrefab.name).ToHashSet();
    }

    /// <summary>Track a food's recipe on the HUD.</summary>
    public static void Track(string prefab) {
        GameObject item = ObjectDB.instance is null ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = item is null ? null : item.GetComponent<ItemDrop>();
        Recipe recipe = drop is null ? null : ObjectDB.instance.GetRecipe(drop.m_itemData);

        // Checking Tracked first stops Toggle from untracking a recipe that is already on the HUD.
        // The same argument goes to both calls.
        if (recipe is not null && !Tracker.Tracked(recipe, 1)) {
            Tracker.Toggle(recipe, 1);
        }
    }

    /// <summary>
    /// Have comes from Stock.Have and may include chest contents when "Count Food In Nearby Chests"
    /// is on.
    /// </summary>
    public sealed record Food(string Prefab, string Name, Sprite Icon, float Health, float Stamina, float Eitr, int Have, bool HasRecipe);
}

// What the food planner ranks foods by, in the order of the food panel's focus buttons.
internal enum FoodFocus {
    Total,
    Health,
    Stamina,
    Eitr,
}
