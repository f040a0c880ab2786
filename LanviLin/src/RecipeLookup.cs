/*
 * Registers a chat console command once the chat exists and answers it by searching the item
 * database for up to three known items whose displayed name contains the typed text. For each
 * match it prints the enabled recipes and station conversions that produce the item, then the
 * recipes and conversions that consume it. The local player's discoveries filter the results
 * through Known. Conversions are rebuilt on every lookup by scanning the scene's prefabs, and all
 * output goes through Line, which drops text while there is no chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // /recipe <item> prints the craft from the game's own data: the recipe that
    // makes it, its crafting station, what it is an ingredient of, and what a
    // smelter, kiln, fermenter or cooking station turns it into. Discoveries are
    // the game's, and apply unless Recipe Command Shows Undiscovered is on.
    internal sealed class RecipeLookup
    {
        /// <summary>
        /// Cap on names listed after "Used for": with 15 distinct uses, 12 are shown and then " and
        /// 3 more".
        /// </summary>
        private const int MaxUses = 12;

        private readonly ConfigEntry<bool> _on;
        private readonly ConfigEntry<bool> _spoilers;
        /// <summary>
        /// Set once the command has been created, so Tick creates it only once; nothing resets it.
        /// </summary>
        private bool _added;

        public RecipeLookup(ConfigFile cfg)
        {
            _on = cfg.Bind("Recipes", "Recipe Command", true,
                "Typing /recipe and an item name in the chat shows how it is made and what it is used for.");
            _spoilers = cfg.Bind("Recipes", "Recipe Command Shows Undiscovered", false,
                "Let /recipe also name items and recipes your character has not discovered yet. Off keeps the game's discoveries a surprise.");
        }

        /// <summary>
        /// Polled repeatedly; the command is created only after Chat.instance exists, and its
        /// handler passes ArgsAll to Lookup as the search term.
        /// </summary>
        public void Tick()
        {
            if (!_added && Chat.instance != null)
            {
                _added = true;
                new Terminal.ConsoleCommand("recipe", "[item] How an item is made and what uses it.",
                    args => Lookup(args.ArgsAll));
            }
        }

        /// <summary>
        /// With the spoiler setting on, everything counts as known, null included. Otherwise the
        /// item must be non-null and its shared name token must be known to the local player as a
        /// material or a recipe. It reads Player.m_localPlayer directly, so Lookup checks for a
        /// player before anything calls it.
        /// </summary>
        private bool Known(ItemDrop item) => _spoilers.Value
            || item != null && (Player.m_localPlayer.IsMaterialKnown(item.m_itemData.m_shared.m_name)
                || Player.m_localPlayer.IsRecipeKnown(item.m_itemData.m_shared.m_name));

        /// <summary>
        /// Localized display name, or "?" for a missing item, so joins and grouping never get null.
        /// </summary>
        private static string Name(ItemDrop item) =>
            item == null ? "?" : Localization.instance.Localize(item.m_itemData.m_shared.m_name);

        private void Lookup(string term)
        {
            Player player = Player.m_localPlayer;
            // A null argument is treated as an empty term.
            term = (term ?? "").Trim();
            // Does nothing at all while the feature is off, the server disallows it, or the player
            // or item database is not loaded.
            if (!_on.Value || !ServerRules.Allows(nameof(RecipeLookup)) || player == null || ObjectDB.instance == null)
            {
                return;
            }
            if (term.Length == 0)
            {
                Line(Lang.T("RecipeLookup.Usage", "Use /recipe and part of an item's name, for example /recipe bronze"));
                return;
            }

            // Keeps each database prefab that has an ItemDrop, is known, and whose displayed name
            // contains the term, ignoring case. Only one item is kept per display name, sorted
            // shortest name first, and at most three are kept. A 6-letter name equal to the term
            // sorts ahead of a 12-letter name that merely contains it.
            List<ItemDrop> found = ObjectDB.instance.m_items.Select(go => go == null ? null : go.GetComponent<ItemDrop>())
                .Where(item => item != null && Known(item)
                    && Name(item).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(Name).Select(group => group.First()).OrderBy(item => Name(item).Length).Take(3).ToList();
            if (found.Count == 0)
            {
                Line(Lang.F("RecipeLookup.None", "No item you know matches \"{0}\".", term));
                return;
            }

            // Built once here and reused for every matched item.
            List<(string station, ItemDrop from, ItemDrop to, int amount)> conversions = Conversions();
            foreach (ItemDrop item in found)
            {
                // Recipes and conversions are matched on this unlocalized token rather than by
                // object, so different prefabs sharing the token count as the same item.
                string shared = item.m_itemData.m_shared.m_name;
                Line("<b>" + Name(item) + "</b>");

                // Counts producing lines from recipes and conversions together; zero means neither
                // makes the item.
                int shown = 0;
                // Producing recipes are not filtered by Known, since the item itself already
                // passed that check.
                foreach (Recipe recipe in ObjectDB.instance.m_recipes
                    .Where(r => r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == shared))
                {
                    // A recipe with no crafting station reads "by hand"; otherwise it shows the
                    // station's localized name and its minimum level, such as "at <station> level
                    // 2".
                    string station = recipe.m_craftingStation == null ? Lang.T("RecipeLookup.ByHand", "by hand")
                        : Lang.F("RecipeLookup.AtStation", "at {0} level {1}", Localization.instance.Localize(recipe.m_craftingStation.m_name), recipe.m_minStationLevel);
                    // Resource entries with no item or a non-positive amount are skipped; the rest
                    // are listed as name then count.
                    string materials = string.Join(", ", recipe.m_resources
                        .Where(r => r.m_resItem != null && r.m_amount > 0)
                        .Select(r => string.Format("{0} {1}", Name(r.m_resItem), r.m_amount)));
                    Line(Lang.F("RecipeLookup.Craft", "  Craft {0} {1}: {2}", recipe.m_amount, station, materials));
                    shown++;
                }
                foreach (var (station, from, to, amount) in conversions
                    .Where(c => c.to != null && c.to.m_itemData.m_shared.m_name == shared))
                {
                    Line(Lang.F("RecipeLookup.Gives", "  {0}: {1} gives {2} {3}", station, Name(from), amount, Name(to)));
                    shown++;
                }
                if (shown == 0)
                {
                    Line(Lang.T("RecipeLookup.NotCrafted", "  Not crafted: found, dropped or gathered."));
                }

                // Uses are the names of enabled, known recipes that list the item among their
                // resources. After them come known conversion outputs tagged with their station,
                // as "<output> (<station>)". Distinct removes repeats, such as two recipes that
                // make items with the same name.
                var uses = ObjectDB.instance.m_recipes
                    .Where(r => r != null && r.m_enabled && r.m_item != null && Known(r.m_item) && r.m_resources.Any(res => res.m_resItem != null && res.m_resItem.m_itemData.m_shared.m_name == shared))
                    .Select(r => Name(r.m_item))
                    .Concat(conversions.Where(c => c.from != null && c.from.m_itemData.m_shared.m_name == shared && Known(c.to)).Select(c => Name(c.to) + " (" + c.station + ")"))
                    .Distinct().ToList();
                if (uses.Count > 0)
                {
                    Line(Lang.F("RecipeLookup.UsedFor", "  Used for: {0}{1}", string.Join(", ", uses.Take(MaxUses)),
                        uses.Count > MaxUses ? Lang.F("RecipeLookup.AndMore", " and {0} more", uses.Count - MaxUses) : ""));
                }
            }
            // Records the term and the matched names only when debug logging is on.
            if (DebugLog.On)
            {
                DebugLog.Write("recipes", "/recipe " + term + ": " + string.Join(", ", found.Select(Name)));
            }
        }

        /// <summary>
        /// Scans every registered scene prefab that has a Piece and reads the conversion lists of
        /// any smelter, fermenter or cooking station on it, labelled with the piece's localized
        /// name. Smelter and cooking entries count one output each, while fermenter entries use
        /// m_producedItems. Before the scene exists, the list is empty.
        /// </summary>
        private static List<(string station, ItemDrop from, ItemDrop to, int amount)> Conversions()
        {
            List<(string station, ItemDrop from, ItemDrop to, int amount)> list = new List<(string, ItemDrop, ItemDrop, int)>();
            if (ZNetScene.instance == null)
            {
                return list;
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Piece>() is not { } piece)
                {
                    continue;
                }
                string station = Localization.instance.Localize(piece.m_name);
                if (prefab.GetComponent<Smelter>() is { } smelter)
                {
                    list.AddRange(smelter.m_conversion.Select(c => (station, c.m_from, c.m_to, 1)));
                }
                if (prefab.GetComponent<Fermenter>() is { } fermenter)
                {
                    list.AddRange(fermenter.m_conversion.Select(c => (station, c.m_from, c.m_to, c.m_producedItems)));
                }
                if (prefab.GetComponent<CookingStation>() is { } cooking)
                {
                    list.AddRange(cooking.m_conversion.Select(c => (station, c.m_from, c.m_to, 1)));
                }
            }
            // Keeps the first entry for each station name, input name and output name, so prefabs
            // that share a station name do not print duplicate lines.
            return list.GroupBy(c => (c.station, Name(c.from), Name(c.to))).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// Output is silently dropped while there is no chat.
        /// </summary>
        private static void Line(string text)
        {
            if (Chat.instance != null)
            {
                Chat.instance.AddString(text);
            }
        }
    }
}
