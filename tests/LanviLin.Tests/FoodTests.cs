using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

public class FoodTests
{
    private static ItemDrop Food(Camp camp, string name, float health, float stamina, float eitr) =>
        camp.Item(name, ItemDrop.ItemData.ItemType.Consumable, shared => (shared.m_food, shared.m_foodStamina, shared.m_foodEitr) = (health, stamina, eitr));

    /// <summary>The headings and the food names of the window, in order.</summary>
    private static List<string> Window()
    {
        Transform food = Camp.Shown("LanviLin_Food");
        return food == null ? null : food.GetComponentsInChildren<TextMeshProUGUI>().Where(text => text.name is "h" or "n").Select(text => text.text).ToList();
    }

    [Fact]
    public void The_food_window_ranks_the_best_foods_you_have_and_know_by_the_focus_you_pick()
    {
        using var camp = new Camp();
        ItemDrop honey = Food(camp, "Honey", 8f, 35f, 0f), meat = Food(camp, "CookedMeat", 30f, 10f, 0f), sausages = Food(camp, "Sausages", 55f, 18f, 0f);
        Food(camp, "Raspberry", 7f, 20f, 0f);
        Food(camp, "Mushroom", 10f, 0f, 33f);
        camp.Item("Wood");
        camp.Recipe(meat);
        camp.Recipe(sausages, (meat, 2));
        camp.Give(honey, 2);
        camp.Give(meat, 3);
        World.Wait(1.1f);
        Assert.Null(Window());

        InventoryGui gui = camp.Inventory();
        Assert.Equal(new[] { "Best you have", "Honey ×2", "CookedMeat ×3", "Best you know", "Sausages", "Honey", "Mushroom" }, Window());
        // The fourth segment ranks by eitr.
        Camp.Click(Camp.Child(Camp.Shown("LanviLin_Food"), "s3"));
        Engine.Step();
        Assert.Equal(FoodFocus.Eitr, World.Setting<FoodFocus>("Food", "Food Focus").Value);
        Assert.Equal(new[] { "Best you have", "CookedMeat ×3", "Honey ×2", "Best you know", "Mushroom", "CookedMeat", "Honey" }, Window());

        // What you are fed by and the ignored foods are left out.
        World.Setting<FoodFocus>("Food", "Food Focus").Value = FoodFocus.Stamina;
        camp.Me.m_foods.Add(new Player.Food { m_name = "$honey", m_item = honey.m_itemData, m_time = 600f });
        World.Setting<string>("Food", "Ignored Foods").Value = "mushroom; Wood";
        World.Wait(1.1f);
        Assert.Equal(new[] { "Best you have", "CookedMeat ×3", "Best you know", "Raspberry", "Sausages", "CookedMeat" }, Window());

        // The marker on a food you have none of but can make tracks its recipe.
        Transform marker = Camp.Shown("LanviLin_Food").GetComponentsInChildren<RectTransform>().Single(rect => rect.name == "t");
        Assert.Equal("Sausages", marker.parent.GetComponentsInChildren<TextMeshProUGUI>().First().text);
        Camp.Click(marker);
        Assert.Equal("Sausages=1", camp.Me.m_customData["cybedex.lanvilin.tracker"]);

        // Folded, only the header shows, and the fold is kept.
        Camp.Click(Camp.Child(Camp.Shown("LanviLin_Food"), "fold"));
        Engine.Step();
        Assert.True(World.Setting<bool>("Food", "Food Window Collapsed").Value);
        Assert.Empty(Window());
        Assert.Equal(44f, Camp.Child(Camp.Shown("LanviLin_Food"), "panel").sizeDelta.y);

        // At a crafting station, with the inventory closed or with the planner off, there is no window.
        camp.Me.m_currentStation = camp.Add<CraftingStation>("Workbench");
        Engine.Step();
        Assert.Null(Window());
        camp.Me.m_currentStation = null;
        World.Setting<bool>("Food", "Food Planner").Value = false;
        Engine.Step();
        Assert.Null(Window());
        World.Setting<bool>("Food", "Food Planner").Value = true;
        gui.Hide();
        Engine.Step();
        Assert.Null(Window());
    }
}
