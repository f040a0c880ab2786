/*
 * Decides whether a hovered item gets a comparison, picks what to compare it with, and turns each
 * pair into rows of stats. Comparable is the gate. Others returns the worn item first, then
 * carried items of the same kind and slot. Lines compares the hovered item with one of those, and
 * its stats depend on the kind that KindOf gives the hovered item. The only shared state is the
 * two config entries: until Bind has run, Enabled is false and Carried is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Compares a hovered piece of gear with the one worn in its place, and with other carried items
    /// of the same kind.
    /// </summary>
    internal static class ItemCompare
    {
        /// <summary>
        /// Both settings are written under this one section of the config file.
        /// </summary>
        const string Section = "Item Comparison";
        static ConfigEntry<bool> _enabled;
        // How many other carried items, after the one worn, are compared beneath the tooltip.
        static ConfigEntry<int> _carried;

        /// <summary>
        /// All three must hold: Bind has run, the player has the option on, and ServerRules allows
        /// "ItemComparison".
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value && ServerRules.Allows("ItemComparison");

        // How many carried items are compared after the worn one. Zero compares with the worn item only.
        public static int Carried => _carried?.Value ?? 0;

        public static void Bind(ConfigFile cfg)
        {
            // On by default.
            _enabled = cfg.Bind(Section, "Compare On Hover", true,
                "When you hover a piece of gear, show beside its tooltip how it compares with what you wear "
                + "in its place: each stat, both values, better in green and worse in red.");
            // Defaults to two carried items, and declares 0 to 5 as the accepted range for the
            // entry.
            _carried = cfg.Bind(Section, "Compare With Carried Items", 2,
                new ConfigDescription("How many other carried items of the same kind are compared too, after the one worn.",
                    new AcceptableValueRange<int>(0, 5)));
        }

        // ------------------------------------------------------------------ finding the worn item ---

        enum Kind
        {
            None,
            Armor,
            Shield,
            Weapon
        }

        /// <summary>
        /// None means the item is never compared. Example: a one-handed weapon whose drop prefab is
        /// named "Hoe" comes out as None, because IsTool is checked before it can count as a
        /// Weapon.
        /// </summary>
        static Kind KindOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Kind.Armor;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Kind.Shield;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return IsTool(item) ? Kind.None : Kind.Weapon;
                default:
                    return Kind.None;
            }
        }

        // Tools are held like weapons but are not compared.
        static bool IsTool(ItemDrop.ItemData item)
        {
            // With no drop prefab the name is empty and matches no tool name, so only a
            // build-piece table can still make it a tool.
            string name = item.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
            // Any item carrying a build-piece table counts as a tool, whatever its prefab name.
            return name == "Hammer" || name == "Hoe" || name == "Cultivator" || name == "Scythe"
                || name == "FishingRod" || item.m_shared.m_buildPieces != null;
        }

        /// <summary>
        /// Null-safe, so callers can pass whatever is under the cursor.
        /// </summary>
        public static bool Comparable(ItemDrop.ItemData item) => item != null && KindOf(item) != Kind.None;

        // The worn item in the slot the hovered one fits, then other carried, unequipped items of the
        // same kind and slot, up to the configured number.
        public static List<ItemDrop.ItemData> Others(Player player, ItemDrop.ItemData item)
        {
            var others = new List<ItemDrop.ItemData>();
            // The worn item is looked up first so that it always heads the list.
            ItemDrop.ItemData worn = Worn(player, item);
            // If the hovered item is itself the worn one, it is not compared with itself, and no
            // extra place is reserved for it in the limit below.
            if (worn != null && worn != item) others.Add(worn);
            Kind kind = KindOf(item);
            foreach (ItemDrop.ItemData carried in player.GetInventory().GetAllItems())
            {
                // The limit is Carried plus one when a worn item was added. Example: with Carried
                // at 2 and a worn item, the loop stops at three entries; with nothing worn, it
                // stops at two. The check runs before each item, so no item is looked at past the
                // limit.
                if (others.Count >= Carried + (worn != null && worn != item ? 1 : 0))
                {
                    break;
                }
                // Skips the hovered and worn items, anything equipped elsewhere, and items of a
                // different kind.
                if (carried == item || carried == worn || carried.m_equipped || KindOf(carried) != kind) continue;
                // Weapons accept any weapon type, but a helmet only gathers other helmets, a
                // shield only other shields, and so on.
                if (SameSlot(carried, item))
                {
                    others.Add(carried);
                }
            }
            return others;
        }

        // Any weapon fits a weapon's hand; anything else must share the hovered item's slot.
        static bool SameSlot(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Only a's kind is tested, which is enough in Others: it calls this only after
            // checking that both items share a kind.
            return KindOf(a) == Kind.Weapon || a.m_shared.m_itemType == b.m_shared.m_itemType;
        }

        static ItemDrop.ItemData Worn(Player player, ItemDrop.ItemData item)
        {
            // Maps the hovered item's slot to the player's equipped field for that slot.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return player.m_helmetItem;
                case ItemDrop.ItemData.ItemType.Chest: return player.m_chestItem;
                case ItemDrop.ItemData.ItemType.Legs: return player.m_legItem;
                case ItemDrop.ItemData.ItemType.Shoulder: return player.m_shoulderItem;
                case ItemDrop.ItemData.ItemType.Utility: return player.m_utilityItem;
                case ItemDrop.ItemData.ItemType.Trinket: return player.m_trinketItem;
                case ItemDrop.ItemData.ItemType.Shield:
                    // The left hand only counts when it holds a shield; any other left-hand item
                    // yields null.
                    return player.m_leftItem != null && player.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                        ? player.m_leftItem : null;
                default:
                    // A weapon is the one currently held. Holding nothing means punching, and a held
                    // tool has nothing to be weighed against either.
                    ItemDrop.ItemData hand = player.GetCurrentWeapon();
                    // When the player has no unarmed weapon, every held comparable item counts as
                    // worn.
                    return hand != null && (player.m_unarmedWeapon == null || hand != player.m_unarmedWeapon.m_itemData) && Comparable(hand) ? hand : null;
            }
        }

        // ------------------------------------------------------------------- the comparison itself --

        public sealed record Line(string Name, string Hovered, string Other, int Better);

        // Every stat worth putting beside a tooltip: armour or damage with each damage type, block,
        // knockback, backstab and stamina cost, durability, weight, the modifiers, resistances and
        // set pieces.
        //
        // Better is 1 where the hovered item wins, -1 where the other one does, 0 where they are level,
        // and the colour follows it.
        public static List<Line> Lines(Player player, ItemDrop.ItemData hovered, ItemDrop.ItemData other)
        {
            // Rows come in a fixed order: kind-specific stats, durability, weight, modifiers,
            // resistances, then set pieces.
            var lines = new List<Line>();
            ItemDrop.ItemData.SharedData h = hovered.m_shared;
            ItemDrop.ItemData.SharedData o = other.m_shared;

            // The stats are chosen by the hovered item's kind alone. The other item's kind is not
            // checked, so it should come from Others, which only returns items of the same kind.
            switch (KindOf(hovered))
            {
                case Kind.Armor:
                    // Each item uses its own quality and world level, so an upgraded copy of the
                    // same armour shows a higher value.
                    Add(Lang.T("ItemCompare.Armor", "Armor"), hovered.GetArmor(hovered.m_quality, hovered.m_worldLevel), other.GetArmor(other.m_quality, other.m_worldLevel));
                    break;
                case Kind.Shield:
                    Add(Lang.T("ItemCompare.BlockArmor", "Block armor"), hovered.GetBaseBlockPower(hovered.m_quality), other.GetBaseBlockPower(other.m_quality));
                    Add(Lang.T("ItemCompare.BlockForce", "Block force"), hovered.GetDeflectionForce(hovered.m_quality), other.GetDeflectionForce(other.m_quality));
                    // The "0.#x" format writes 1.5 as "1.5x" and 2 as "2x".
                    Add(Lang.T("ItemCompare.ParryBonus", "Parry bonus"), h.m_timedBlockBonus, o.m_timedBlockBonus, format: "0.#x");
                    break;
                case Kind.Weapon:
                    // The damage for each item is read once, then used for both the total and the
                    // per-type rows.
                    HitData.DamageTypes hd = hovered.GetDamage(hovered.m_quality, hovered.m_worldLevel);
                    HitData.DamageTypes od = other.GetDamage(other.m_quality, other.m_worldLevel);
                    Add(Lang.T("ItemCompare.Damage", "Damage"), hd.GetTotalDamage(), od.GetTotalDamage());
                    foreach ((string type, float a, float b) in DamageParts(hd, od))
                    {
                        // The two-space prefix indents each damage type under the total, and Add
                        // drops any type that both items lack.
                        Add("  " + type, a, b);
                    }
                    Add(Lang.T("ItemCompare.BlockArmor", "Block armor"), hovered.GetBaseBlockPower(hovered.m_quality), other.GetBaseBlockPower(other.m_quality));
                    Add(Lang.T("ItemCompare.ParryBonus", "Parry bonus"), h.m_timedBlockBonus, o.m_timedBlockBonus, format: "0.#x");
                    Add(Lang.T("ItemCompare.Knockback", "Knockback"), h.m_attackForce, o.m_attackForce);
                    Add(Lang.T("ItemCompare.Backstab", "Backstab"), h.m_backstabBonus, o.m_backstabBonus, format: "0.#x");
                    // An item with no attack counts as costing no stamina. Lower cost is better
                    // here.
                    Add(Lang.T("ItemCompare.AttackStamina", "Attack stamina"), h.m_attack?.m_attackStamina ?? 0f, o.m_attack?.m_attackStamina ?? 0f, higherBetter: false);
                    break;
            }

            // Durability is rounded to a whole number.
            Add(Lang.T("ItemCompare.Durability", "Durability"), hovered.GetMaxDurability(hovered.m_quality), other.GetMaxDurability(other.m_quality), format: "0");
            // Lighter is better, so 10 against 15 marks the hovered item as the winner.
            Add(Lang.T("ItemCompare.Weight", "Weight"), hovered.GetWeight(), other.GetWeight(), higherBetter: false);

            // Modifiers are fractions, stored as 0.1 rather than 10%, so they go through a percentage
            // first. For stamina a lower modifier is the better one.
            Mod(Lang.T("ItemCompare.MovementSpeed", "Movement speed"), h.m_movementModifier, o.m_movementModifier);
            Mod(Lang.T("ItemCompare.EitrRegeneration", "Eitr regeneration"), h.m_eitrRegenModifier, o.m_eitrRegenModifier);
            Mod(Lang.T("ItemCompare.HeatResistance", "Heat resistance"), h.m_heatResistanceModifier, o.m_heatResistanceModifier);
            Mod(Lang.T("ItemCompare.StaminaWhileRunning", "Stamina while running"), h.m_runStaminaModifier, o.m_runStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaWhileJumping", "Stamina while jumping"), h.m_jumpStaminaModifier, o.m_jumpStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaWhileSneaking", "Stamina while sneaking"), h.m_sneakStaminaModifier, o.m_sneakStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaWhileSwimming", "Stamina while swimming"), h.m_swimStaminaModifier, o.m_swimStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaForAttacks", "Stamina for attacks"), h.m_attackStaminaModifier, o.m_attackStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaForBlocks", "Stamina for blocks"), h.m_blockStaminaModifier, o.m_blockStaminaModifier, false);
            Mod(Lang.T("ItemCompare.StaminaForDodges", "Stamina for dodges"), h.m_dodgeStaminaModifier, o.m_dodgeStaminaModifier, false);

            // Every resistance the pair of them defines, written out. Better is the modifier with the
            // higher rank, weakness lowest and immunity highest.
            foreach ((string type, HitData.DamageModifier a, HitData.DamageModifier b) in Resistances(h, o))
            {
                // Example: Resistant (5) against Weak (1) gives 4, so the hovered item wins.
                // Ignore ranks with Normal, so those two show as level.
                int order = Rank(a) - Rank(b);
                lines.Add(new Line(Lang.F("ItemCompare.TypeDamage", "{0} damage", type), Pretty(a), Pretty(b),
                    Better: order == 0 ? 0 : order > 0 ? 1 : -1));
            }

            // Set rows are appended last, after all stat rows.
            Sets(player, hovered, other, lines);
            return lines;

            // A number that is zero on both sides stays out rather than cluttering the box with 0.0
            // against 0.0, which is most of what an item does not have.
            void Add(string name, float a, float b, bool higherBetter = true, string format = "0.#")
            {
                // Only both being zero hides a row, so a stat that just one item has still shows
                // against 0.
                if (a == 0f && b == 0f) return;
                // This parses as (a > b) == higherBetter. Example: weight 10 vs 15 with
                // higherBetter false gives false == false, which is true, so Better is 1.
                // Approximately keeps float noise from choosing a winner.
                int better = Mathf.Approximately(a, b) ? 0 : a > b == higherBetter ? 1 : -1;
                lines.Add(new Line(name, a.ToString(format), b.ToString(format), better));
            }

            // A modifier is a fraction, written in percent.
            void Mod(string name, float a, float b, bool higherBetter = true)
            {
                // Scaling happens before Add checks for zero. The format "+0;-0;0" writes 0.1 as
                // "+10", -0.05 as "-5", and zero as "0".
                Add(name, a * 100f, b * 100f, higherBetter, format: "+0;-0;0");
            }
        }

        /// <summary>
        /// All ten types are always yielded, even at zero; Add removes the rows both items lack.
        /// </summary>
        static IEnumerable<(string type, float a, float b)> DamageParts(HitData.DamageTypes a, HitData.DamageTypes b)
        {
            yield return (DamageName("Blunt"), a.m_blunt, b.m_blunt);
            yield return (DamageName("Slash"), a.m_slash, b.m_slash);
            yield return (DamageName("Pierce"), a.m_pierce, b.m_pierce);
            yield return (DamageName("Chop"), a.m_chop, b.m_chop);
            yield return (DamageName("Pickaxe"), a.m_pickaxe, b.m_pickaxe);
            yield return (DamageName("Fire"), a.m_fire, b.m_fire);
            yield return (DamageName("Frost"), a.m_frost, b.m_frost);
            yield return (DamageName("Lightning"), a.m_lightning, b.m_lightning);
            yield return (DamageName("Poison"), a.m_poison, b.m_poison);
            yield return (DamageName("Spirit"), a.m_spirit, b.m_spirit);
        }

        static IEnumerable<(string type, HitData.DamageModifier a, HitData.DamageModifier b)> Resistances(ItemDrop.ItemData.SharedData a, ItemDrop.ItemData.SharedData b)
        {
            // Only the ones either of them actually attaches a modifier to, in the order they first
            // appear.
            foreach (HitData.DamageType type in (a.m_damageModifiers ?? new List<HitData.DamageModPair>())
                .Select(pair => pair.m_type)
                .Concat((b.m_damageModifiers ?? new List<HitData.DamageModPair>()).Select(pair => pair.m_type))
                .Distinct())
            {
                // The enum name is prettified before it reaches DamageName, so a name that
                // DamageName does not list passes through as prettified. A type that only one item
                // lists reads as Normal on the other side.
                yield return (DamageName(SettingsPage.Pretty(type.ToString())), Mod(a, type), Mod(b, type));
            }
        }

        /// <summary>
        /// A missing list or a missing entry both give Normal.
        /// </summary>
        static HitData.DamageModifier Mod(ItemDrop.ItemData.SharedData shared, HitData.DamageType type)
        {
            HitData.DamageModPair? pair = shared.m_damageModifiers?.FirstOrDefault(entry => entry.m_type == type);
            // Since the pair is a struct, FirstOrDefault returns a default pair when nothing
            // matches. Comparing its type with the one asked for tells a real match from that
            // default.
            return pair is { m_type: var t } && t == type ? pair.Value.m_modifier : HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Weakest ranks 0 and immunity ranks 7. Ignore and any unlisted value share Normal's 3, so
        /// they never win or lose against Normal.
        /// </summary>
        static int Rank(HitData.DamageModifier modifier) => modifier switch
        {
            HitData.DamageModifier.VeryWeak => 0,
            HitData.DamageModifier.Weak => 1,
            HitData.DamageModifier.SlightlyWeak => 2,
            HitData.DamageModifier.Normal => 3,
            HitData.DamageModifier.Ignore => 3,
            HitData.DamageModifier.SlightlyResistant => 4,
            HitData.DamageModifier.Resistant => 5,
            HitData.DamageModifier.VeryResistant => 6,
            HitData.DamageModifier.Immune => 7,
            _ => 3
        };

        /// <summary>
        /// Each known modifier gets a localised label; any other value falls back to its prettified
        /// enum name.
        /// </summary>
        static string Pretty(HitData.DamageModifier modifier) => modifier switch
        {
            HitData.DamageModifier.Normal => Lang.T("ItemCompare.Normal", "Normal"),
            HitData.DamageModifier.Resistant => Lang.T("ItemCompare.Resistant", "Resistant"),
            HitData.DamageModifier.Weak => Lang.T("ItemCompare.Weak", "Weak"),
            HitData.DamageModifier.Immune => Lang.T("ItemCompare.Immune", "Immune"),
            HitData.DamageModifier.Ignore => Lang.T("ItemCompare.Ignore", "Ignore"),
            HitData.DamageModifier.VeryResistant => Lang.T("ItemCompare.VeryResistant", "Very Resistant"),
            HitData.DamageModifier.VeryWeak => Lang.T("ItemCompare.VeryWeak", "Very Weak"),
            HitData.DamageModifier.SlightlyResistant => Lang.T("ItemCompare.SlightlyResistant", "Slightly Resistant"),
            HitData.DamageModifier.SlightlyWeak => Lang.T("ItemCompare.SlightlyWeak", "Slightly Weak"),
            _ => SettingsPage.Pretty(modifier.ToString())
        };

        /// <summary>
        /// Only these exact English names are localised; anything else is returned unchanged.
        /// </summary>
        static string DamageName(string name) => name switch
        {
            "Blunt" => Lang.T("ItemCompare.Blunt", "Blunt"),
            "Slash" => Lang.T("ItemCompare.Slash", "Slash"),
            "Pierce" => Lang.T("ItemCompare.Pierce", "Pierce"),
            "Chop" => Lang.T("ItemCompare.Chop", "Chop"),
            "Pickaxe" => Lang.T("ItemCompare.Pickaxe", "Pickaxe"),
            "Fire" => Lang.T("ItemCompare.Fire", "Fire"),
            "Frost" => Lang.T("ItemCompare.Frost", "Frost"),
            "Lightning" => Lang.T("ItemCompare.Lightning", "Lightning"),
            "Poison" => Lang.T("ItemCompare.Poison", "Poison"),
            "Spirit" => Lang.T("ItemCompare.Spirit", "Spirit"),
            _ => name
        };

        /// <summary>
        /// Runs once for each distinct, non-empty set name the two items carry, so two items from
        /// the same set give a single row.
        /// </summary>
        static void Sets(Player player, ItemDrop.ItemData hovered, ItemDrop.ItemData other, List<Line> lines)
        {
            // Set pieces worn now against set pieces worn after swapping the other item for the
            // hovered one, shown only when the other item is worn.
            foreach (string set in new[] { hovered.m_shared.m_setName, other.m_shared.m_setName }.Where(name => !string.IsNullOrEmpty(name)).Distinct())
            {
                // Counts the pieces of this set that are equipped right now.
                int worn = player.GetInventory().GetEquippedItems().Count(item => item.m_shared.m_setName == set);
                // The count if the swap were made. Example: wearing 2 of a 3-piece set, with the
                // other item among them and the hovered one of the same set but unequipped, gives
                // 2 - 1 + 1 = 2, so both sides read 2/3 and the row is level.
                int hovering = worn - (other.m_equipped && other.m_shared.m_setName == set ? 1 : 0) + (hovered.m_shared.m_setName == set && !hovered.m_equipped ? 1 : 0);
                // The set size is read from whichever item belongs to this set, checking the
                // hovered item first.
                int setSize = hovered.m_shared.m_setName == set ? hovered.m_shared.m_setSize : other.m_shared.m_setSize;
                if (other.m_equipped)
                {
                    lines.Add(new Line(Lang.T("ItemCompare.SetPieces", "Set pieces"), $"{hovering}/{setSize}", $"{worn}/{setSize}", Better: hovering == worn ? 0 : hovering > worn ? 1 : -1));
                }
            }
        }
    }
}
