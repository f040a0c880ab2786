/*
 * Exercises portal renaming across linked pairs, ores and metals through portals, the Stash
 * command and the /recipe chat command. Each test starts and joins the world itself and builds
 * what it needs through Props, which Dispose clears. Portal makes a networked portal carrying a
 * tag, and Link connects two portal ZDOs in both directions. Metals and Passing make four
 * non-teleportable items and report which of them the plugin lets through. Say and Said type a
 * chat line and collect only the lines it adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

// Renaming linked portals, ores through portals, the stash of what cannot pass, and the /recipe command.
public class PortalTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so nothing made in one
    /// test is left for the next.
    /// </summary>
    public void Dispose() => Props.Clear();

    private static TeleportWorld Portal(string tag, Vector3 at)
    {
        var portal = Props.Make<TeleportWorld>("portal", at, view: true);
        portal.m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
        return portal;
    }

    private static void Link(ZDO a, ZDO b)
    {
        // The connection is set on both ends; the rename test checks it still points back from the
        // far end afterwards.
        a.UpdateConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.UpdateConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
    }

    private static ZDO Zdo(TeleportWorld portal) => portal.m_nview.GetZDO();

    [Fact]
    public void Renaming_a_linked_portal_renames_its_far_end_loaded_or_not()
    {
        World.Start();
        World.Join();
        Props.Make<ZNetScene>("ZNetScene");
        TeleportWorld home = Portal("home", Vector3.zero);
        TeleportWorld there = Portal("home", new Vector3(500f, 0f, 0f));
        Link(Zdo(home), Zdo(there));
        // Both ends share the tag "home", so renaming one renames the other to "base".
        home.SetText("base");
        World.Wait(0.1f);
        Assert.Equal(("base", "base"), (home.GetText(), there.GetText()));
        Assert.Equal(Zdo(home).m_uid, Zdo(there).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        // An empty name is no rename.
        home.SetText("");
        World.Wait(0.1f);
        Assert.Equal("base", there.GetText());

        // A far end that is not loaded here is asked for, and renamed on its data once it arrives.
        TeleportWorld cave = Portal("cave", new Vector3(0f, 0f, 5f));
        // This ZDO is not added to ZDOMan, so it counts as not loaded. The rename requests it and
        // leaves its tag as it is. Once added, it gets the new name and this session as owner.
        var far = new ZDO(new ZDOID(5L, 777u), new Vector3(900f, 0f, 0f));
        far.Set(ZDOVars.s_tag, "cave");
        Link(Zdo(cave), far);
        cave.SetText("deep");
        World.Wait(1f);
        Assert.Contains(far.m_uid, ZDOMan.instance.Requested);
        Assert.Equal("cave", far.GetString(ZDOVars.s_tag));
        ZDOMan.instance.AddZDO(far);
        World.Wait(0.1f);
        Assert.Equal(("deep", ZDOMan.GetSessionID()), (far.GetString(ZDOVars.s_tag), far.GetOwner()));
    }

    [Theory]
    [InlineData("shared")]
    [InlineData("renamed already")]
    [InlineData("ward")]
    [InlineData("off")]
    [InlineData("rule")]
    public void A_far_end_that_is_not_clearly_the_pair_is_left_alone(string why)
    {
        World.Start();
        World.Join();
        Props.Make<ZNetScene>("ZNetScene");
        TeleportWorld home = Portal("home", Vector3.zero);
        TeleportWorld there = Portal("home", new Vector3(500f, 0f, 0f));
        Link(Zdo(home), Zdo(there));
        string kept = "home";
        // Each case leaves the far end named kept. A third portal tagged "home" means the pair is
        // not unique, and the "renamed already" case changes kept itself to "mine". The remaining
        // cases are a ward made by someone else, the setting off, and the host denying the rule.
        switch (why)
        {
            case "shared": Portal("home", new Vector3(0f, 0f, 50f)); break;
            case "renamed already": Zdo(there).Set(ZDOVars.s_tag, kept = "mine"); break;
            case "ward": Props.Make<PrivateArea>("ward", there.transform.position).m_creatorID = 99; break;
            case "off": World.Setting<bool>("Portals", "Rename Linked Portals").Value = false; break;
            case "rule": Props.Deny("RenameLinkedPortals"); break;
        }
        home.SetText("base");
        World.Wait(0.1f);
        Assert.Equal(("base", kept), (home.GetText(), there.GetText()));
        // Only the ward case tells the player why the far end was left unchanged.
        Assert.Equal(why == "ward", World.Messages.Contains("The linked portal \"home\" is in a ward you cannot access, so it was left unchanged"));
    }

    private static Dictionary<string, ItemDrop> Metals()
    {
        Props.Make<ObjectDB>("ObjectDB");
        Props.Make<ZoneSystem>("ZoneSystem");
        // All four start non-teleportable and are registered in ObjectDB.
        var metals = new[] { "CopperOre", "Bronze", "IronOre", "FlametalNew" }.ToDictionary(name => name, name => Props.Prefab(name, teleportable: false));
        ObjectDB.instance.m_items.AddRange(metals.Values.Select(item => item.gameObject));
        return metals;
    }

    private static string Passing(Dictionary<string, ItemDrop> metals) =>
        string.Join(" ", metals.Where(pair => pair.Value.m_itemData.m_shared.m_teleportable).Select(pair => pair.Key));

    [Theory]
    [InlineData("Never", "")]
    [InlineData("After_Boss", "CopperOre Bronze")]
    [InlineData("Always", "CopperOre Bronze IronOre FlametalNew")]
    public void Ores_and_metals_go_through_portals_as_set_while_the_host_allows(string setting, string passing)
    {
        World.Start();
        World.Join();
        Dictionary<string, ItemDrop> metals = Metals();
        // With this key set, After_Boss lets copper ore and bronze through but not iron or
        // flametal.
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        World.Setting<PortalOres>("Cheats: Portals", "Ores And Metals Through Portals (Cheat)").Value = (PortalOres)Enum.Parse(typeof(PortalOres), setting);
        World.Wait(0.1f);
        Assert.Equal(passing, Passing(metals));
        // The host's rule denies the cheat: the game's flags come back.
        Props.Deny("OresThroughPortals");
        // After the host's denial and a 5 s wait, every flag is off again whatever the setting
        // says.
        World.Wait(5f);
        Assert.Equal("", Passing(metals));
    }

    [Fact]
    public void Stash_moves_what_cannot_go_through_portals_into_the_nearest_chests()
    {
        World.Start();
        Player me = World.Join();
        Dictionary<string, ItemDrop> metals = Metals();
        ItemDrop wood = Props.Prefab("Wood");
        Props.Give(me, metals["CopperOre"], 20);
        Props.Give(me, metals["IronOre"], 5);
        Props.Give(me, wood, 10);
        ItemDrop.ItemData worn = Props.Item("Megingjord", ItemDrop.ItemData.ItemType.Utility);
        worn.m_shared.m_teleportable = false;
        me.GetInventory().AddItem(worn);
        me.EquipItem(worn);
        // With no chest near, nothing moves and Stash returns 0 with a message.
        Assert.Equal(0, PortalRules.Stash());
        Assert.Equal("No nearby chest has room for the items that cannot go through portals", World.Messages.Last());

        // The in-use chest owned by someone else gets nothing. The 1x1 chest takes the 20 copper
        // ore as one stack, and the big one takes the iron ore.
        Container busy = Props.Chest(new Vector3(0f, 0f, 1f));
        busy.m_nview.GetZDO().SetOwner(2);
        busy.m_inUse = true;
        Container small = Props.Chest(new Vector3(0f, 0f, 2f), 1, 1);
        Container big = Props.Chest(new Vector3(0f, 0f, 6f));
        Assert.Equal(2, PortalRules.Stash());
        Assert.Equal("Stashed 2 items that cannot go through portals", World.Messages.Last());
        Assert.Equal((20, 5, 0), (Props.Count(small.GetInventory(), metals["CopperOre"]), Props.Count(big.GetInventory(), metals["IronOre"]), busy.GetInventory().NrOfItems()));
        // The wood can pass and stays. The equipped item stays even though it cannot pass, and
        // CarriesBlocked still reports false with it carried.
        Assert.Equal(new[] { "Wood", "Megingjord" }, me.GetInventory().GetAllItems().Select(item => item.m_shared.m_name));
        Assert.False(PortalRules.CarriesBlocked(me));
    }

    private static void Say(string line)
    {
        Chat.instance.m_input.text = line;
        Chat.instance.InputText();
    }

    private static List<string> Said(Action said)
    {
        // Only the lines added after this count are returned.
        int from = Chat.instance.m_chatBuffer.Count;
        said();
        return Chat.instance.m_chatBuffer.Skip(from).ToList();
    }

    [Fact]
    public void The_recipe_command_lists_stations_materials_conversions_and_uses_of_known_items()
    {
        World.Start();
        // Timestamps are off so the chat lines compare exactly.
        World.Setting<bool>("Chat", "Timestamps").Value = false;
        Player me = World.Join();
        Props.Make<Chat>("Chat");
        Props.Make<ObjectDB>("ObjectDB");
        var scene = Props.Make<ZNetScene>("ZNetScene");
        World.Wait(0.1f);
        var items = new[] { ("CopperOre", "Copper ore"), ("Copper", "Copper"), ("Tin", "Tin"), ("Bronze", "Bronze"), ("BronzeNails", "Bronze nails") }
            .ToDictionary(pair => pair.Item1, pair => Props.Prefab(pair.Item1, pair.Item2));
        ObjectDB.instance.m_items.AddRange(items.Values.Select(item => item.gameObject));
        var forge = Props.Make<CraftingStation>("forge");
        forge.m_name = "Forge";
        // Builds a forge recipe with the given amount, level and materials, taken from the items
        // dictionary by prefab name.
        Recipe Recipe(string item, int amount, int level, params (string Item, int Amount)[] needs)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_amount, recipe.m_craftingStation, recipe.m_minStationLevel) = (items[item], amount, forge, level);
            recipe.m_resources = needs.Select(need => new Piece.Requirement { m_resItem = items[need.Item], m_amount = need.Amount }).ToArray();
            return recipe;
        }
        ObjectDB.instance.m_recipes.AddRange(new[] { Recipe("Bronze", 1, 1, ("Copper", 2), ("Tin", 1)), Recipe("BronzeNails", 10, 2, ("Bronze", 1)) });
        var smelter = Props.Make<Smelter>("smelter", new Vector3(0f, -500f, 0f));
        smelter.gameObject.AddComponent<Piece>().m_name = "Smelter";
        smelter.m_conversion.Add(new ItemConversion { m_from = items["CopperOre"], m_to = items["Copper"] });
        // The smelter is registered as a scene prefab. Its conversion shows up both as Copper's
        // source and as a use of copper ore.
        scene.m_prefabs.Add(smelter.gameObject);
        // Tin is left out of the known materials, so /recipe tin finds nothing until undiscovered
        // items are shown.
        me.m_knownMaterial.UnionWith(new[] { "Copper ore", "Copper", "Bronze", "Bronze nails" });

        // "bronze" matches both Bronze and Bronze nails, so both are listed, each with its craft
        // line and uses.
        Assert.Equal(new[]
        {
            "<b>Bronze</b>", "  Craft 1 at Forge level 1: Copper 2, Tin 1", "  Used for: Bronze nails",
            "<b>Bronze nails</b>", "  Craft 10 at Forge level 2: Bronze 1"
        }, Said(() => Say("/recipe bronze")));
        Assert.Equal(new[]
        {
            "<b>Copper</b>", "  Smelter: Copper ore gives 1 Copper", "  Used for: Bronze",
            "<b>Copper ore</b>", "  Not crafted: found, dropped or gathered.", "  Used for: Copper (Smelter)"
        }, Said(() => Say("/recipe COPPER")));
        // Tin is not discovered yet, until the setting shows what is not.
        Assert.Equal(new[] { "No item you know matches \"tin\"." }, Said(() => Say("/recipe tin")));
        World.Setting<bool>("Recipes", "Recipe Command Shows Undiscovered").Value = true;
        Assert.Equal(new[] { "<b>Tin</b>", "  Not crafted: found, dropped or gathered.", "  Used for: Bronze" }, Said(() => Say("/recipe tin")));
        // A blank argument gives the usage line. With the command off, nothing is written at all.
        Assert.Equal(new[] { "Use /recipe and part of an item's name, for example /recipe bronze" }, Said(() => Say("/recipe  ")));
        World.Setting<bool>("Recipes", "Recipe Command").Value = false;
        Assert.Empty(Said(() => Say("/recipe bronze")));
    }
}
