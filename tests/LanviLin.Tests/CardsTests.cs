/*
 * Drives the mod's HUD status cards (shelter and comfort, skill progress, progress, death report,
 * weather forecast and base status) through a simulated game world and checks the text each card
 * shows. Each test builds a disposable Camp, changes game state or config entries through Set and
 * Rules, then waits long enough for the card to refresh before reading it. Card finds a card's rig
 * by its registered key and returns null while the card is hidden, so Assert.Null means the card
 * is not shown. Rules sends host rules over the world's RPC and waits so that a denied feature is
 * gone before the next assertion.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

public class CardsTests
{
    /// <summary>The text of the mod's card registered under the id, or null while it is hidden.</summary>
    internal static string Card(string id)
    {
        // Rig keys are "x." plus the world Guid plus the card id; LastOrDefault takes the most
        // recently registered rig with that key, and the null-conditionals turn a missing rig into
        // a null root.
        RectTransform root = SeneaLUI.Hud.ExtElements.Rigs.LastOrDefault(rig => rig.E?.Key == "x." + World.Guid + "." + id)?.Root;
        // A rig that exists but is inactive in the hierarchy counts as hidden, so callers cannot
        // tell a hidden card from one that was never registered.
        return root != null && root.gameObject.activeInHierarchy ? root.GetComponentInChildren<TextMeshProUGUI>().text : null;
    }

    /// <summary>The host's rules for this mod, as its server sends them.</summary>
    internal static void Rules(params (string Key, bool Allowed)[] rules)
    {
        // The rules reach the mod through the same RPC name its server uses, so this exercises the
        // mod's own rule handling rather than a test hook.
        World.Far.Invoke("cybedex.lanvilin.rules", ServerRulesTests.Rules(rules));
        // The short wait lets the RPC be handled before the caller checks that a denied card has
        // gone.
        World.Wait(0.2f);
    }

    /// <summary>
    /// Assigning Value to the config entry fires its change handlers, so the card reacts as it
    /// would to the player changing the setting.
    /// </summary>
    private static void Set<T>(string section, string key, T value) => World.Setting<T>(section, key).Value = value;

    private static string Shelter
    {
        get
        {
            // The wait of just over a second gives the card at least one refresh, so the text read
            // reflects the latest state.
            World.Wait(1.1f);
            return Card("ShelterComfort");
        }
    }

    [Fact]
    public void The_shelter_card_shows_at_a_base_with_cover_roof_comfort_pieces_and_tips()
    {
        using var camp = new Camp();
        ItemDrop wood = camp.Item("Wood");
        camp.Piece("Stool", 1, Piece.ComfortGroup.Chair, (wood, 2));
        camp.Piece("RavenThrone", 3, Piece.ComfortGroup.Chair, (wood, 2));
        camp.Piece("OrnateRug", 1, Piece.ComfortGroup.Carpet, (wood, 2));
        camp.Piece("Campfire", 1, Piece.ComfortGroup.Fire, (wood, 2));
        // With comfort pieces registered but no crafting station nearby, the player is not at a
        // base and the card stays hidden under the default show setting.
        Assert.Null(Shelter);

        // Placing a workbench three units away puts the player at a base, which is what makes the
        // card appear.
        camp.Add<CraftingStation>("Workbench", new Vector3(3f, 0f, 0f));
        // Nothing covers the player yet, hence 0 of 25 directions and both roof and wall advice;
        // the tips rank unbuilt pieces by comfort, so the RavenThrone's +3 comes before the +1
        // pieces, and the Stool does not appear in the list.
        Assert.Equal("<b>Not sheltered</b>: covered 0 of 25 directions (needs 20), no roof\nAdd a roof overhead\nBuild walls all around"
            + "\n<b>Comfort 1</b>: beyond 1 needs shelter\nBuild a RavenThrone: +3\nBuild a Campfire: +1\nBuild an OrnateRug: +1", Shelter);

        // A fire and a candle built beside you, a roof and walls that shelter you, the fire gone out.
        foreach (var (name, group) in new[] { ("Campfire", Piece.ComfortGroup.Fire), ("Candle", Piece.ComfortGroup.None) })
        {
            // Each piece is placed two units from the player so that it counts as built nearby;
            // its m_name is a localization key that AddWord maps back to the plain name the card
            // prints.
            var piece = camp.Add<Piece>(name, new Vector3(2f, 0f, 0f));
            (piece.m_name, piece.m_comfort, piece.m_comfortGroup) = ("$" + name.ToLowerInvariant(), 1, group);
            Localization.instance.AddWord(piece.m_name, name);
        }
        (camp.Me.m_inShelter, camp.Me.m_coverPercentage, camp.Me.m_underRoof, camp.Me.m_nearFireTimer) = (true, 0.88f, true, 5f);
        // A Comfort Tips value of 1 cuts the tips to the single best, so only the RavenThrone +3
        // remains after the built pieces are listed.
        Set("Status Cards", "Comfort Tips", 1);
        Assert.Equal("<b>Sheltered</b>: covered 22 of 25 directions, roof overhead\n<b>Comfort 4</b>\nNo fire within reach to rest by"
            + "\nFire: Campfire +1\nOther: Candle +1\nBuild a RavenThrone: +3", Shelter);

        // Zero tips and both display flags off leave only the headline lines, showing that each of
        // these settings removes its own part of the text.
        Set("Status Cards", "Comfort Tips", 0);
        Set("Status Cards", "Shelter Shows Cover", false);
        Set("Status Cards", "Shelter Shows Comfort Pieces", false);
        Assert.Equal("<b>Sheltered</b>\n<b>Comfort 4</b>\nNo fire within reach to rest by", Shelter);

        // Away from the base it shows only when set to always.
        camp.Me.transform.position = new Vector3(200f, 0f, 200f);
        Assert.Null(Shelter);
        Set("Status Cards", "Shelter And Comfort Card", ShelterCardShow.Always);
        // Only the start is checked; comfort drops to 2 here because the nearby pieces are out of
        // reach.
        Assert.StartsWith("<b>Sheltered</b>\n<b>Comfort 2</b>", Shelter);
        Set("Status Cards", "Shelter And Comfort Card", ShelterCardShow.Off);
        Assert.Null(Shelter);
    }

    // Open directions by compass point, 0 north to 7 northwest; walls close the others and a block the sky.
    [Theory]
    [InlineData(new int[0], "<b>Comfort 1</b>: beyond 1 needs shelter")]
    [InlineData(new[] { 0, 2 }, "Close the walls to the north and east")]
    [InlineData(new[] { 0, 1, 2 }, "Close the walls to the north and east")]
    [InlineData(new[] { 1 }, "Close the walls to the northeast")]
    [InlineData(new[] { 0, 2, 4, 6 }, "Close the walls to the north, east, south and west")]
    [InlineData(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, "Build walls all around")]
    public void The_shelter_card_names_the_open_walls_to_close(int[] open, string advice)
    {
        using var camp = new Camp();
        // Always keeps the card shown whatever the base state, and hiding cover leaves the wall
        // advice as the second line for the assertion below.
        Set("Status Cards", "Shelter And Comfort Card", ShelterCardShow.Always);
        Set("Status Cards", "Shelter Shows Cover", false);
        // With a roof reported, the only advice left on the card concerns walls.
        camp.Me.m_underRoof = true;
        // Every compass point that is not listed as open gets a wall.
        foreach (int point in Enumerable.Range(0, 8).Except(open))
        {
            // Point × 45° turns the index into a bearing: sin gives x and cos gives z, so point 0
            // lands at (0, 0, 3) to the north and point 2 at (3, 0, 0) to the east.
            float angle = point * 45f * Mathf.Deg2Rad;
            // Each wall is a 1 × 60 × 1 box three units out, tall enough to block every upward
            // direction on that side.
            Block(camp, new Vector3(Mathf.Sin(angle) * 3f, 0f, Mathf.Cos(angle) * 3f), new Vector3(1f, 60f, 1f));
        }
        // A unit box five units up blocks the sky straight overhead.
        Block(camp, new Vector3(0f, 5f, 0f), Vector3.one);
        Assert.Equal(advice, Shelter.Split('\n')[1]);
    }

    private static void Block(Camp camp, Vector3 at, Vector3 size)
    {
        // The wall goes on the piece layer and gets a box collider because the cover check only
        // counts colliders on that layer.
        GameObject wall = camp.Make("Wall", true, at);
        wall.layer = LayerMask.NameToLayer("piece");
        wall.AddComponent<BoxCollider>().size = size;
    }

    [Fact]
    public void A_raised_skill_shows_its_level_progress_and_gain_then_fades_and_stands_aside_for_Skills_Reworked()
    {
        using var camp = new Camp();
        // The XP bar flag is saved in a local so the finally block can always switch it back on,
        // even when an assertion fails partway through.
        var xpBar = SeneaLUI.Plugin.SrXpBar;
        // With the other library's XP bar off, the mod's own skill card is the one that reacts to
        // gains.
        xpBar.Value = false;
        try
        {
            Skills skills = camp.Me.GetSkills();
            skills.RaiseSkill(Skills.SkillType.Swords, 0.25f);
            Engine.Step();
            // A quarter of a level shows as 25% to 1 with a +25.0% gain; the fill width of 62.5 is
            // a quarter of 250.
            Transform card = Camp.Shown("LanviLin_SkillProgress");
            CanvasGroup fade = Camp.Child(card, "rows").GetComponent<CanvasGroup>();
            Assert.Equal(1f, fade.alpha);
            Assert.Equal(new[] { "Swords  level 0", "25% to 1  +25.0%" }, Camp.Texts(card));
            Assert.Equal(62.5f, Camp.Child(card, "fill").sizeDelta.x);

            skills.RaiseSkill(Skills.SkillType.Run, 0.5f);
            // Two raises in one step add a second row, with the most recently raised skill on top.
            skills.RaiseSkill(Skills.SkillType.Swords, 1f);
            Engine.Step();
            Assert.Equal(new[] { "Swords  level 1", "13% to 2  +88.1%", "Run  level 0", "50% to 1  +50.0%" }, Camp.Texts(card));
            // One row and no level drop the Swords row and leave Run's name without its level,
            // showing the latest 1% gain.
            Set("Status Cards", "Skill Progress Rows", 1);
            Set("Status Cards", "Skill Progress Shows Level", false);
            skills.RaiseSkill(Skills.SkillType.Run, 0.01f);
            Engine.Step();
            Assert.Equal(new[] { "Run", "51% to 1  +1.0%" }, Camp.Texts(card));

            // At 6.4 seconds the rows are partway through fading, and half a second later they are
            // fully transparent.
            World.Wait(6.4f);
            Assert.InRange(fade.alpha, 0.3f, 0.7f);
            World.Wait(0.5f);
            Assert.Equal(0f, fade.alpha);

            // Another player's gains, and gains while SeneaL UI shows Skills Reworked's bar, show nothing.
            camp.Add<Player>("Ragnar").GetSkills().RaiseSkill(Skills.SkillType.Run, 0.5f);
            Engine.Step();
            Assert.Equal(0f, fade.alpha);
            // With the other library's skill bar enabled, even the local player's own gains leave
            // the card hidden.
            xpBar.Value = true;
            skills.RaiseSkill(Skills.SkillType.Run, 0.5f);
            Engine.Step();
            Assert.Equal(0f, fade.alpha);
        }
        finally
        {
            // Restores the shared plugin flag so later tests do not inherit this test's setting.
            xpBar.Value = true;
        }
    }

    [Fact]
    public void The_Esc_menu_shows_bosses_trophies_traders_wares_and_biomes_found()
    {
        using var camp = new Camp();
        // Bosses count as defeated from a global key, a per-player unique key or a creature's
        // defeat key, so three different paths give "3 of 7".
        camp.Add<ZoneSystem>("ZoneSystem").SetGlobalKey("defeated_eikthyr");
        camp.Me.m_uniques.Add("defeated_gdking");
        camp.Creature("Bonemass", camp.Item("TrophyBonemass", ItemDrop.ItemData.ItemType.Trophy)).GetComponent<Character>().m_defeatSetGlobalKey = "defeated_bonemass";
        // Three trophy items exist and the player holds two of them, hence "2 of 3".
        camp.Item("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy);
        camp.Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy);
        camp.Me.m_trophies.UnionWith(new[] { "TrophyBonemass", "TrophyDeer" });
        var haldor = camp.Make("Haldor", false).AddComponent<Trader>();
        // The trader's three wares need no key, Eikthyr's key and the dragon's key; two of these
        // are met, hence "2 of 3 wares unlocked".
        foreach (string key in new[] { "", "defeated_eikthyr", "defeated_dragon" }) haldor.m_items.Add(new Trader.TradeItem { m_requiredGlobalKey = key });
        camp.Scene.m_prefabs.Add(haldor.gameObject);
        camp.Me.m_knownBiome.UnionWith(new[] { "$biome_meadows", "$biome_blackforest" });
        Localization.instance.AddWord("biome_meadows", "Meadows");
        Localization.instance.AddWord("biome_blackforest", "Black Forest");
        var menu = camp.Add<Menu>("EscMenu");
        World.Wait(0.2f);
        // The progress card only appears while the Esc menu is shown.
        Assert.Null(Card("Progress"));

        menu.Show();
        Engine.Step();
        // Defeated bosses are coloured with the theme's Gold and the others with Ash, each wrapped
        // in its own colour tag; Color.white is only used if the theme lacks the colour.
        string gold = "<color=#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Gold", Color.white)) + ">";
        string ash = "<color=#" + ColorUtility.ToHtmlStringRGB(SeneaLTheme.Color("Ash", Color.white)) + ">";
        Assert.Equal("<b>Progress</b>\nBosses defeated: 3 of 7 (defeated in gold)\n"
            + string.Join(", ", new[] { "Eikthyr", "The Elder", "Bonemass" }.Select(boss => gold + boss + "</color>")
                .Concat(new[] { "Moder", "Yagluth", "The Queen", "Fader" }.Select(boss => ash + boss + "</color>")))
            + "\nTrophies collected: 2 of 3\nHaldor: 2 of 3 wares unlocked\nBiomes found: 2\nBlack Forest, Meadows", Card("Progress"));

        Set("Progress", "Progress Shows Bosses", false);
        Set("Progress", "Progress Shows Places", false);
        Engine.Step();
        Assert.Equal("<b>Progress</b>\nTrophies collected: 2 of 3\nHaldor: 2 of 3 wares unlocked", Card("Progress"));
        // A host rule denying Progress hides the card even while the Esc menu is open.
        Rules(("Progress", false));
        Assert.Null(Card("Progress"));
    }

    [Fact]
    public void A_death_is_reported_after_coming_back_and_on_the_Esc_menu_with_what_dying_now_would_cost()
    {
        using var camp = new Camp();
        Localization.instance.AddWord("enemy_troll", "Troll");
        // The ground tile sets the biome the report names, and the position is shown as whole
        // numbers, so 412.4 and -1180.2 print as 412, -1180.
        camp.Add<Heightmap>("Ground", new Vector3(412f, 0f, -1180f)).m_biome = Heightmap.Biome.BlackForest;
        camp.Me.transform.position = new Vector3(412.4f, 3f, -1180.2f);
        camp.Me.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 40f;
        camp.Me.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 20f;
        var troll = camp.Add<Character>("Troll");
        troll.m_name = "$enemy_troll";
        // 120 blunt damage from the troll is the fatal hit, reported as "Enemy Hit" and "120
        // damage".
        camp.Me.Damage(new HitData { m_damage = { m_blunt = 120f }, m_attacker = troll, m_hitType = HitData.HitType.EnemyHit });
        World.Wait(0.2f);
        // The report is not shown while the player is dead, only after coming back.
        Assert.Null(Card("DeathReport"));

        // The report shows after the relog and is also saved in the player's custom data, so it
        // survives the new session.
        Player back = camp.Relog();
        string report = $"<b>Last death</b>  {System.DateTime.Now:HH:mm}\nKilled by Troll (Enemy Hit)\nLast hit: 120 damage\nWhere: Black Forest, 412, -1180"
            + "\nSkills lost:\nSwords: level 40 to 30 (10 levels lost)\nRun: level 20 to 15 (5 levels lost)";
        Assert.Equal(report, Card("DeathReport"));
        Assert.Equal(report, back.m_customData["cybedex.lanvilin.lastdeath"]);
        // The report disappears again after about 20 seconds.
        World.Wait(20.5f);
        Assert.Null(Card("DeathReport"));

        // On the Esc menu: the report, and what dying now would cost, or how long the last death spares the skills.
        back.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 30.8f;
        back.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 0.1f;
        camp.Add<Menu>("EscMenu").Show();
        Engine.Step();
        Assert.Equal(report + "\n\n<b>If you died now</b>, each skill would lose 25% of its level:\nSwords: level 30.8 to 23.1 (7.7 levels lost)", Card("DeathReport"));
        // The line says 2:05, which is 125 seconds; with 475 seconds since the death already gone,
        // that adds up to a 600-second window.
        back.m_timeSinceDeath = 475f;
        Set("Death", "Death Report", false);
        Engine.Step();
        Assert.Equal("<b>If you died now</b>, no skill would lose a level: a recent death spares them for another 2:05", Card("DeathReport"));
        // At 1000 seconds the 600-second window has passed, so the loss applies again, and a list
        // length of 0 leaves only the headline.
        back.m_timeSinceDeath = 1000f;
        Set("Death", "Death Skills Listed", 0);
        Engine.Step();
        Assert.Equal("<b>If you died now</b>, each skill would lose 25% of its level", Card("DeathReport"));
    }

    [Fact]
    public void The_weather_forecast_cheat_names_the_weather_now_and_the_changes_as_they_come_unless_the_host_denies_it()
    {
        using var camp = new Camp();
        camp.Add<Heightmap>("Ground");
        var weather = camp.Add<EnvMan>("EnvMan");
        // Each weather environment lasts 20 units of environment time, and four Meadows
        // environments give the forecast something to choose between.
        weather.m_environmentDuration = 20L;
        var meadows = new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows };
        foreach (string name in new[] { "Clear", "Rain", "Misty", "Heath_clear" })
        {
            var env = new EnvSetup { m_name = name };
            weather.m_environments.Add(env);
            meadows.m_environments.Add(new EnvEntry { m_environment = name, m_env = env });
        }
        weather.m_biomes.Add(meadows);
        // The forecast is a cheat and stays hidden until it is turned on.
        World.Wait(1.1f);
        Assert.Null(Card("Forecast"));

        Set("Cheats: Information", "Weather Forecast (Cheat)", true);
        // Moving the network time forward gives the forecast a time from which to count toward the
        // next change.
        World.Net.m_netTime = 1d;
        World.Wait(1.1f);
        string[] lines = Card("Forecast").Split('\n');
        // Four lines are expected: the weather now, followed by the upcoming changes.
        Assert.Equal(4, lines.Length);
        // Names are shown with underscores turned into spaces and passed through the settings
        // page's Pretty formatting, so "Heath_clear" is shown in that form.
        Assert.Equal("Weather now: " + SettingsPage.Pretty(weather.GetCurrentEnvironment().m_name.Replace('_', ' ')), lines[0]);
        // The second line has the form "<weather> in <N>s", and the regex captures both parts so
        // the prediction can be checked.
        Match next = Regex.Match(lines[1], @"^(.+) in (\d+)s$");
        Assert.True(next.Success, lines[1]);
        // The card shows whole seconds and is a second old at most: by then the change has come.
        World.Wait(int.Parse(next.Groups[2].Value) + 1.5f);
        Assert.Equal(next.Groups[1].Value, SettingsPage.Pretty(weather.GetCurrentEnvironment().m_name.Replace('_', ' ')));

        // Forcing Misty acts as an event, which the card marks with "(event)".
        Set("Cheats: Information", "Forecast Changes", 1);
        weather.m_forceEnv = "Misty";
        // A refresh may fall in the frame before the game takes the event up; the next one names it.
        World.Wait(2.1f);
        Assert.Equal("Weather now: Misty (event)", Card("Forecast"));
        // A host rule denying WeatherForecast removes the card even though the cheat setting is
        // still on.
        Rules(("WeatherForecast", false));
        World.Wait(1.1f);
        Assert.Null(Card("Forecast"));
    }

    [Fact]
    public void The_base_status_card_names_what_applies_where_you_stand()
    {
        using var camp = new Camp();
        Set("Status Cards", "Base Status", true);
        World.Wait(1.1f);
        // With no base, station or ward, each line gives the negative case, and comfort is at its
        // base level of 1.
        Assert.Equal("Monsters may spawn here\nNo crafting station in range\nComfort level 1", Card("BaseStatus"));

        // A 20-unit sphere with a PlayerBase effect area marks the spot as a base, which stops
        // monster spawns there.
        camp.Make("Base").AddComponent<SphereCollider>().radius = 20f;
        GameObject.Find("Base").AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        camp.Add<CraftingStation>("Workbench", new Vector3(4f, 0f, 0f)).m_name = "Workbench";
        // The ward is created without changing its creator, so it counts as admitting the player;
        // being sheltered raises comfort to 2.
        camp.Add<PrivateArea>("Ward");
        camp.Me.m_inShelter = true;
        World.Wait(1.1f);
        Assert.Equal("Safe from monster spawns\nIn building range (Workbench)\nInside a ward that admits you\nSheltered\nComfort level 2", Card("BaseStatus"));

        // Setting creator id 99 makes the same ward belong to someone else, which changes only its
        // line.
        GameObject.Find("Ward").GetComponent<PrivateArea>().m_creatorID = 99L;
        World.Wait(1.1f);
        Assert.Equal("Safe from monster spawns\nIn building range (Workbench)\nInside someone else's ward\nSheltered\nComfort level 2", Card("BaseStatus"));
    }
}
