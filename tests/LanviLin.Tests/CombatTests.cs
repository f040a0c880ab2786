/*
 * Tests SeneaL UI's combat and reminder features, each in a disposable Camp with a player: the
 * gear compare cards beside the tooltip, HUD elements that fade out of combat, warnings for low
 * durability, food and timed effects, and eating from the food quick slots. Settings are changed
 * through World.Setting and time moves on with World.Wait or Engine.Step. Results are then read
 * from the tooltip's children, the alpha of a HUD layer, World.Messages or the player's foods.
 */
using System.Collections.Generic;
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using SeneaLUI.Core;
using TMPro;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LanviLin.Tests;

public class CombatTests
{
    private static ItemDrop.ItemData Gear(Camp camp, string name, ItemType type, float value)
    {
        // Armor, block power and slash damage all get the same value, so one helper gives a
        // comparable stat whether the type is a helmet, a shield or a weapon.
        ItemDrop prefab = camp.Item(name, type, shared => (shared.m_armor, shared.m_blockPower, shared.m_damages.m_slash) = (value, value, value));
        return camp.Give(prefab, 1);
    }

    /// <summary>The compare cards beside the tooltip: each card's title, then its stat lines as name, this, that and this one's colour.</summary>
    private static List<string> Cards() => Tooltip._root.GetComponentsInChildren<RectTransform>().Where(rect => rect.name == "unlocker.compare")
        .Select(card => string.Join("|", card.GetComponentsInChildren<TextMeshProUGUI>().Select(text =>
            text.text + (text.color == Palette.Rgba(140, 204, 110) ? "+" : text.color == Palette.Rgba(222, 96, 84) ? "-" : "")))).ToList();

    private static void Hover(Camp camp, ItemDrop.ItemData item)
    {
        // The tooltip finds the hovered item through these static fields, so they are set before
        // Show and cleared in the test's finally.
        GridSkin.HoverInv = camp.Me.GetInventory();
        GridSkin.HoverCell = new GridSkin.Cellv { X = item.m_gridPos.x, Y = item.m_gridPos.y };
        Tooltip.Show(camp.Make("Slot").AddComponent<RectTransform>(), () => item.m_shared.m_name);
        Engine.Step();
    }

    [Theory]
    [InlineData(ItemType.Helmet, "Armor")]
    [InlineData(ItemType.Shield, "Block armor")]
    [InlineData(ItemType.OneHandedWeapon, "Damage")]
    public void Hovered_gear_is_compared_with_the_worn_and_carried_items_better_in_green_and_worse_in_red(ItemType type, string stat)
    {
        using var camp = new Camp();
        try
        {
            ItemDrop.ItemData worn = Gear(camp, "Worn", type, 10f), hovered = Gear(camp, "Hovered", type, 14f);
            Gear(camp, "Better", type, 20f);
            Gear(camp, "Other", type, 5f);
            camp.Me.EquipItem(worn);
            // With one carried item to compare, only the stronger carried one, Better at 20, gets
            // a card, and Other at 5 gets none.
            World.Setting<int>("Item Comparison", "Compare With Carried Items").Value = 1;
            Hover(camp, hovered);
            // The hovered 14 beats the worn 10, marked + for green, and loses to Better at 20,
            // marked - for red. Each card is cut 7 characters past the stat name, exactly
            // "|14+|10" or "|14-|20", which drops its later lines.
            Assert.Equal(new[] { "Worn|Worn now||This|Worn|" + stat + "|14+|10", "Better|Carried||This|That|" + stat + "|14-|20" },
                Cards().Select(card => card.Substring(0, card.IndexOf(stat) + stat.Length + 7)));

            // Not an item to compare, or the comparison off: no cards.
            Hover(camp, camp.Give(camp.Item("Wood"), 1));
            Assert.Empty(Cards());
            // A tool that carries build pieces is not compared either.
            Hover(camp, camp.Give(camp.Item("Hammer", ItemType.Tool, shared => shared.m_buildPieces = camp.Make("Pieces", false).AddComponent<PieceTable>()), 1));
            Assert.Empty(Cards());
            World.Setting<bool>("Item Comparison", "Compare On Hover").Value = false;
            // With comparison on hover turned off, even comparable gear shows no cards.
            Hover(camp, hovered);
            Assert.Empty(Cards());
        }
        finally
        {
            // The tooltip and the static hover fields are reset even when an assertion fails, so
            // no later test inherits the hover.
            Tooltip.Hide();
            GridSkin.HoverCell = null;
            GridSkin.HoverInv = null;
        }
    }

    /// <summary>How much of each SeneaL UI HUD element shows.</summary>
    private static float Shown(string key)
    {
        RectTransform layer = SeneaLUI.Hud.HudRoot._els.First(el => el.P.Key == key).Layer;
        // An element without a CanvasGroup counts as fully shown.
        return layer.GetComponent<CanvasGroup>()?.alpha ?? 1f;
    }

    [Fact]
    public void Combat_only_elements_fade_out_of_combat_and_come_back_when_hurt_targeted_or_near_an_alert_enemy()
    {
        using var camp = new Camp();
        // The list mixes letter case and includes a name that is no element. Health and Stamina
        // still fade, while the Hotbar, which is not listed, stays at 1.
        World.Setting<string>("Combat HUD", "Combat Only Elements").Value = "health; Stamina; Nothing";
        World.Wait(0.5f);
        Assert.Equal((0f, 0f, 1f), (Shown("Health"), Shown("Stamina"), Shown("Hotbar")));

        camp.Me.Damage(new HitData { m_damage = { m_blunt = 5f } });
        World.Wait(0.5f);
        // Taking damage counts as combat and shows both elements, and 10.5 s later Health has
        // faded again.
        Assert.Equal((1f, 1f), (Shown("Health"), Shown("Stamina")));
        World.Wait(10.5f);
        Assert.Equal(0f, Shown("Health"));

        var wolf = camp.Add<Character>("Wolf", new Vector3(0f, 0f, 40f));
        wolf.m_faction = Character.Faction.ForestMonsters;
        wolf.gameObject.AddComponent<BaseAI>().m_alerted = true;
        World.Wait(0.5f);
        Assert.Equal(0f, Shown("Health"));
        wolf.transform.position = new Vector3(0f, 0f, 20f);
        World.Wait(0.5f);
        // An alerted enemy of a monster faction brings the elements back at 20 m, but not at 40 m.
        Assert.Equal(1f, Shown("Health"));
        wolf.transform.position = new Vector3(0f, 0f, 40f);
        camp.Me.m_targeted = true;
        World.Wait(0.5f);
        // Being targeted is enough on its own, with the wolf back at 40 m.
        Assert.Equal(1f, Shown("Health"));

        camp.Me.m_targeted = false;
        World.Setting<bool>("Combat HUD", "Hide Out Of Combat").Value = false;
        World.Wait(0.5f);
        // With hiding out of combat turned off, the elements stay shown with nothing to trigger
        // them.
        Assert.Equal(1f, Shown("Health"));
    }

    [Fact]
    public void Low_durability_food_and_timed_effects_warn_once_until_recovered_skipping_ignored_effects()
    {
        using var camp = new Camp();
        foreach (var (token, word) in new[] { ("se_rested_name", "Rested"), ("se_wet_name", "Wet"), ("se_mead_name", "Tasty Mead") }) Localization.instance.AddWord(token, word);
        ItemDrop.ItemData helmet = camp.Give(camp.Item("Helmet", ItemType.Helmet, shared => shared.m_useDurability = true), 1);
        camp.Me.EquipItem(helmet);
        helmet.m_durability = 15f;
        ItemDrop meat = camp.Item("CookedMeat", ItemType.Consumable, shared => shared.m_food = 30f);
        camp.Me.m_foods.Add(new Player.Food { m_name = "$cookedmeat", m_item = meat.m_itemData, m_time = 50f });
        foreach (var (name, left) in new[] { ("$se_rested_name", 20f), ("$se_wet_name", 5f), ("$se_mead_name", 40f) })
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            (effect.m_name, effect.m_ttl) = (name, 100f);
            // Each effect lasts 100 s, and its elapsed time is set to 100 minus the time left, for
            // example 80 for Rested with 20 s left.
            camp.Me.GetSEMan().AddStatusEffect(effect).m_time = 100f - left;
        }
        World.Wait(2.1f);
        // Wet, with only 5 s left, is skipped as an ignored effect, and Tasty Mead at 40 s is not
        // yet under the reminder time.
        Assert.Equal(new[] { "Helmet is at 15% durability", "CookedMeat runs out in 50 s", "Rested ends in 20 s" }, World.Messages);

        // Repaired and warned again; the mead comes under the time set.
        helmet.m_durability = 100f;
        // A pass at full durability counts as recovery, so the later drop to 10% warns again.
        World.Wait(1.1f);
        helmet.m_durability = 10f;
        World.Setting<float>("Reminders", "Effect Reminder Seconds").Value = 45f;
        World.Wait(1.1f);
        // Skip(3) leaves only the messages from this second round.
        Assert.Equal(new[] { "Helmet is at 10% durability", "Tasty Mead ends in 40 s" }, World.Messages.Skip(3));
    }

    [Fact]
    public void With_a_food_slot_free_it_eats_from_SeneaL_UIs_food_quick_slots_when_set()
    {
        using var camp = new Camp();
        // A reserved row below 32 slots holds the quick slots.
        World.Setting<int>("Unlocked Limits", "Max Inventory Slots").Value = 32;
        // 8 by 5 makes 40 slots, more than the 32 set, so the bottom row, y 4, holds the food
        // quick slots.
        camp.Me.m_inventory = new Inventory("Inventory", null, 8, 5);
        ItemDrop meat = camp.Item("CookedMeat", ItemType.Consumable, shared => (shared.m_food, shared.m_foodBurnTime) = (30f, 1200f));
        // Two meats go into quick slot (1, 4) and five into the ordinary slot (0, 0).
        camp.Me.GetInventory().AddItem(meat.m_itemData, 2, 1, 4);
        camp.Me.GetInventory().AddItem(meat.m_itemData, 5, 0, 0);
        World.Wait(6f);
        // Auto eating is off by default, so six seconds pass with nothing eaten.
        Assert.Empty(camp.Me.GetFoods());

        World.Setting<bool>("Reminders", "Auto Eat From Food Slots").Value = true;
        World.Wait(1.1f);
        Assert.Equal(new[] { "$cookedmeat" }, camp.Me.GetFoods().Select(food => food.m_name));
        // One meat was taken from the quick slot, dropping it from 2 to 1, and none from (0, 0).
        Assert.Equal((1, 5), (camp.Me.GetInventory().GetItemAt(1, 4).m_stack, camp.Me.GetInventory().GetItemAt(0, 0).m_stack));
        // The same food again is not something the game lets you eat.
        World.Wait(2.1f);
        Assert.Single(camp.Me.GetFoods());
    }
}
