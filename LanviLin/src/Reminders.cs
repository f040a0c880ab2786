/*
 * Runs a check about once a second for the local player. It warns in the top-left message area
 * about equipped gear below a durability share, foods with little time left, and timed status
 * effects nearing their end. It can also eat from quick slots that are read by reflection. A
 * warning goes out when its condition becomes true and is re-armed only when the condition becomes
 * false. That state is kept in two sets: one keyed by item object for durability, and one keyed by
 * string for foods and effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Warnings for time-limited things: gear below a durability share, a food
    // close to running out, Rested and every timed status effect. Each one
    // warns once when it drops under its threshold and again only after it has
    // been refreshed, so a food that is eaten on repeat is not warned about
    // every second. Eating from the quick slots on your own is an option, off
    // by default, so that low food and free food slots do not silently burn
    // through stored food.
    internal sealed class Reminders
    {
        private const string Section = "Reminders";
        /// <summary>
        /// Tick ignores calls until this many seconds have passed since the last check.
        /// </summary>
        private const float CheckSeconds = 1f;

        private readonly ConfigEntry<bool> _durability;
        private readonly ConfigEntry<float> _durabilityPercent;
        private readonly ConfigEntry<bool> _food;
        private readonly ConfigEntry<float> _foodSeconds;
        private readonly ConfigEntry<bool> _autoEat;
        private readonly ConfigEntry<bool> _rested;
        private readonly ConfigEntry<bool> _buffs;
        private readonly ConfigEntry<float> _effectSeconds;
        private readonly ConfigEntry<string> _ignoredEffects;

        // SeneaL UI's food quick slots, read through reflection. Whether an item
        // can be eaten is left to the game's own CanEat.
        private static readonly Type Slots = TypeLookup.Find("SeneaLUI.Inv.Slots");
        /// <summary>
        /// Both reflected members stay null when the slot type is not found, which turns
        /// EatFromQuickSlots into a no-op; both are used as static members, with a null target.
        /// </summary>
        private static readonly PropertyInfo QuickCount = Slots == null
            ? null : AccessTools.Property(Slots, "QuickCount");
        private static readonly MethodInfo QuickItem = Slots == null
            ? null : AccessTools.Method(Slots, "QuickItem", new[] { typeof(Inventory), typeof(int) });

        /// <summary>
        /// Time of the next allowed check; it starts at zero, so the first Tick with a player and a
        /// non-negative time runs at once.
        /// </summary>
        private float _next;
        /// <summary>
        /// Equipped items already warned as low, keyed by object. An item leaves the set only when
        /// it is seen at or above the threshold while equipped.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData> _lowWarned = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Warned keys prefixed "food:" or "effect:"; removing a key re-arms its warning.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();

        public Reminders(ConfigFile cfg)
        {
            _durability = cfg.Bind(Section, "Low Durability Warning", true,
                "Warn when a piece of worn or held gear falls below Low Durability Percent.");
            _durabilityPercent = cfg.Bind(Section, "Low Durability Percent", 20f,
                new ConfigDescription("Durability share, percent, below which gear is warned about.", new AcceptableValueRange<float>(1f, 90f)));
            _food = cfg.Bind(Section, "Food Reminder", true,
                "Warn when an eaten food has less than Food Reminder Seconds left.");
            _foodSeconds = cfg.Bind(Section, "Food Reminder Seconds", 60f,
                new ConfigDescription("Seconds left on a food at which it is warned about.", new AcceptableValueRange<float>(5f, 600f)));
            _autoEat = cfg.Bind(Section, "Auto Eat From Food Slots", false,
                "When a food runs low or a food slot is free, eat the first food in SeneaL UI's food quick slots that the game lets you eat. Off by default because it uses up food on its own.");
            _rested = cfg.Bind(Section, "Rested Reminder", true,
                "Warn when Rested has less than Effect Reminder Seconds left.");
            _buffs = cfg.Bind(Section, "Buff Reminder", true,
                "Warn when any other timed effect, such as a mead, has less than Effect Reminder Seconds left, except those in Ignored Effects.");
            _effectSeconds = cfg.Bind(Section, "Effect Reminder Seconds", 30f,
                new ConfigDescription("Seconds left on a timed effect at which it is warned about.", new AcceptableValueRange<float>(5f, 600f)));
            _ignoredEffects = cfg.Bind(Section, "Ignored Effects", "Wet; Cold; Freezing; Smoked; Burning; Poisoned; Frost; Shocked; Tared; Encumbered",
                "Timed effects Buff Reminder never warns about, by the name the game shows, separated by semicolons.");
        }

        /// <summary>
        /// Foods runs on every check so auto-eat can work; its warning is gated inside it.
        /// Durability and effect checks need both their setting and server permission for this
        /// section.
        /// </summary>
        public void Tick(float now)
        {
            Player player = Player.m_localPlayer;
            if (player == null || now < _next)
            {
                return;
            }
            _next = now + CheckSeconds;

            if (_durability.Value && ServerRules.Allows(Section))
            {
                Durability(player);
            }
            Foods(player);
            bool effects = (_rested.Value || _buffs.Value) && ServerRules.Allows(Section);
            if (effects)
            {
                Effects(player);
            }
        }

        private void Durability(Player player)
        {
            // The percent setting becomes a fraction, so 20 becomes 0.2.
            float threshold = _durabilityPercent.Value / 100f;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                float max = item.GetMaxDurability();
                // Skips gear without durability or with a non-positive maximum, which also keeps
                // the division below from dividing by zero.
                if (!item.m_shared.m_useDurability || max <= 0f)
                {
                    continue;
                }
                // For example, 30 of 200 is 0.15, below 0.2, so it warns once with "15%". After
                // repair to 20% or more, the item leaves the set and can warn again.
                bool low = item.m_durability / max < threshold;
                if (low && _lowWarned.Add(item))
                {
                    player.Message(MessageHud.MessageType.TopLeft,
                        Lang.F("Reminders.IsAtDurability", "{0} is at {1}% durability",
                            Name(item.m_shared.m_name), Mathf.RoundToInt(item.m_durability / max * 100f)));
                }
                else if (!low)
                {
                    _lowWarned.Remove(item);
                }
            }
        }

        private void Foods(Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            bool low = false;
            foreach (Player.Food food in foods)
            {
                string key = "food:" + food.m_name;
                // Computed whether or not the food warning is on, so auto-eat still sees low food.
                bool runningOut = food.m_time < _foodSeconds.Value;
                low |= runningOut;
                // The key uses the food's m_name, so foods with the same name share one warning.
                // Eating the food again lifts its time above the limit, which clears the key.
                Once(player, key, runningOut && _food.Value && ServerRules.Allows(Section),
                    Lang.F("Reminders.FoodRunsOut", "{0} runs out in {1} s", Name(food.m_item.m_shared.m_name), Mathf.CeilToInt(food.m_time)));
            }
            // Eats when any food is under the limit or fewer than three foods are active. At most
            // one item is eaten per check, so while the condition holds it can eat again a second
            // later.
            if (_autoEat.Value && ServerRules.Allows("AutoEat") && (low || foods.Count < 3))
            {
                EatFromQuickSlots(player);
            }
        }

        /// <summary>
        /// Walks the quick slots in order and uses the first item that the game's CanEat accepts,
        /// then stops.
        /// </summary>
        private static void EatFromQuickSlots(Player player)
        {
            if (QuickCount == null || QuickItem == null)
            {
                return;
            }
            Inventory backpack = player.GetInventory();
            int slots = (int)QuickCount.GetValue(null, null);
            for (int i = 0; i < slots; i++)
            {
                if (QuickItem.Invoke(null, new object[] { backpack, i }) is ItemDrop.ItemData item && player.CanEat(item, false))
                {
                    player.UseItem(backpack, item, false);
                    return;
                }
            }
        }

        private void Effects(Player player)
        {
            // Parsed on every check: split on semicolons, trimmed, lower-cased, with blanks
            // dropped, so "Wet; ;cold" gives "wet" and "cold".
            HashSet<string> ignored = _ignoredEffects.Value.Split(';').Select(part => part.Trim().ToLowerInvariant()).Where(part => part.Length > 0).ToHashSet();
            HashSet<string> active = new HashSet<string>();
            // Only effects with a positive m_ttl are treated as timed.
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects().Where(effect => effect.m_ttl > 0f))
            {
                string shown = Name(effect.m_name);
                // Rested is recognised by its name token and follows only the Rested setting,
                // ignoring the list. Every other effect needs the Buff setting, and its
                // lower-cased displayed name must not be in the list.
                bool chosen = effect.m_name == "$se_rested_name"
                    ? _rested.Value
                    : _buffs.Value && !ignored.Contains(shown.ToLowerInvariant());
                string key = "effect:" + effect.m_name;
                // Every timed effect present, chosen or not, is marked active so that its key
                // survives the cleanup below.
                active.Add(key);
                Once(player, key, chosen && effect.GetRemaningTime() < _effectSeconds.Value,
                    Lang.F("Reminders.EffectEnds", "{0} ends in {1} s", shown, Mathf.CeilToInt(effect.GetRemaningTime())));
            }
            // Drops effect keys whose effect is gone, so an effect that ends and is later
            // reapplied can warn again; food keys are left alone here.
            _warned.RemoveWhere(key => key.StartsWith("effect:") && !active.Contains(key));
        }

        /// <summary>
        /// Warns only on the first call with low true, because Add fails for a key already present,
        /// and clears the key on any call with low false.
        /// </summary>
        private void Once(Player player, string key, bool low, string text)
        {
            if (low && _warned.Add(key))
            {
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
            else if (!low)
            {
                _warned.Remove(key);
            }
        }

        /// <summary>
        /// Turns a game name token into the current language's text.
        /// </summary>
        private static string Name(string token) => Localization.instance.Localize(token);
    }
}
