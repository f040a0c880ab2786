/*
 * Tests the debug log file, the character backup made before a server's first unlocked join, the
 * message and ping for items SeneaL UI drops when a container shrinks, the hover rig's reaction to
 * the game's hover text, and the scale of the mod's canvases. The plugin's Logger and DebugLog's
 * writer are reached by reflection. Static game values such as SaveSystem.Folder, the screen size
 * and the large GUI scale are changed and then restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LanviLin.Tests;

// The debug log, the character backup, the dropped-item ping, the hover settle and the mod's canvas scale.
public class SafetyTests
{
    /// <summary>
    /// BaseUnityPlugin's Logger is a non-public instance property, so it is read by reflection from
    /// the plugin registered under World.Guid.
    /// </summary>
    private static ManualLogSource PluginLog => (ManualLogSource)typeof(BaseUnityPlugin)
        .GetProperty("Logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Chainloader.PluginInfos[World.Guid].Instance);

    /// <summary>
    /// Makes a named stack at a grid position with a stack limit of 50, ready to add directly to an
    /// inventory's item list.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, int stack, int x, int y)
    {
        var item = new ItemDrop.ItemData { m_stack = stack, m_gridPos = new Vector2i(x, y) };
        item.m_shared.m_name = name;
        item.m_shared.m_maxStackSize = 50;
        return item;
    }

    [Fact]
    public void The_debug_log_writes_its_file_only_when_on()
    {
        World.Start();
        string file = Path.Combine(Paths.BepInExRootPath, "SeneaL UI Unlocker Debug.log");
        FieldInfo writer = typeof(DebugLog).GetField("_out", BindingFlags.NonPublic | BindingFlags.Static);
        // The log is opened only at the game's start, as Awake does.
        DebugLog.Start(World.Config, PluginLog);
        // With the option off, Start creates no file.
        Assert.False(File.Exists(file));

        World.Setting<bool>("Debug", "Debug Log").Value = true;
        // A directory with the log file's name makes opening fail: Start logs the error and leaves
        // DebugLog off. The directory is then removed so the next Start can create the file.
        Directory.CreateDirectory(file);
        DebugLog.Start(World.Config, PluginLog);
        Directory.Delete(file);
        Assert.Contains(World.Log, line => line.StartsWith("Could not open the debug log ("));
        Assert.False(DebugLog.On);

        // This Start opens the file. Settings, a preview distance change and a joined world over 6
        // s produce the lines checked below.
        DebugLog.Start(World.Config, PluginLog);
        try
        {
            DebugLog.Settings(World.Config);
            World.Setting<float>("Previews", "Area Preview Distance").Value = 30f;
            World.Join();
            World.Wait(6f);
        }
        finally
        {
            ((StreamWriter)writer.GetValue(null)).Dispose();
            // The static writer is disposed and cleared before the file is read and deleted.
            writer.SetValue(null, null);
        }
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // The first line is the start header. The rest are searched for the plugin line, a
        // setting's value, a change shown as old -> new, a forwarded log line, the policy state
        // and the patch listing.
        Assert.Contains("[start] SeneaL UI Unlocker 1.1.0, ", lines[0]);
        foreach (string part in new[]
        {
            "[plugin] cybedex.valheim.lanvilin SeneaL UI Unlocker 1.1.0", "[setting] [Previews] Range Preview Seconds = 20",
            "[setting] [Previews] Area Preview Distance: 60 -> 30", "[log Info] The server does not run SeneaL UI",
            "[policy] state Asking, server ",
        })
        {
            Assert.Contains(lines, line => line.Contains(part));
        }
        Assert.Contains(lines, line => line.Contains("[patches] ") && line.Contains("ItemDrop.DropItem (cybedex.valheim.lanvilin)"));
    }

    /// <summary>A game session with the character's save in a folder of the test's own.</summary>
    private static void Playing(string character, bool saved, Action play)
    {
        // The real save folder is restored in finally, so only the test's own folder is written.
        // When saved is true, the save holds a short text that a backup copy must match.
        string folder = SaveSystem.Folder;
        SaveSystem.Folder = Path.Combine(World.Root, "saves");
        var game = new GameObject("Game").AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(character);
        // The game builds the character path under the test folder, and its directory is created
        // before any write.
        string save = SaveSystem.GetCharacterPath(FileHelpers.FileSource.Local, character);
        Directory.CreateDirectory(Path.GetDirectoryName(save));
        if (saved) File.WriteAllText(save, character + " the brave");
        try
        {
            play();
        }
        finally
        {
            SaveSystem.Folder = folder;
            Object.Destroy(game.gameObject);
            World.Leave();
        }
    }

    private static string Backups => Path.Combine(Paths.ConfigPath, "SeneaL UI Unlocker Backups");

    private static BepInEx.Configuration.ConfigEntry<string> BackedUp => World.Setting<string>("Safety", "Backed Up Servers");

    /// <summary>
    /// Matches the character's name followed by " before ", sorted by name; a missing backups
    /// folder gives an empty array.
    /// </summary>
    private static string[] Copies(string character) => Directory.Exists(Backups)
        ? Directory.GetFiles(Backups, character + " before *").OrderBy(name => name).ToArray() : new string[0];

    [Fact]
    public void The_character_is_copied_before_its_first_unlocked_join_on_each_server()
    {
        World.Start();
        // The first join copies the save with the server and a timestamp in its name and records
        // character@server. Rejoining the same server makes no new copy, and a second server adds
        // a copy and a second entry after "; ".
        Playing("Astrid", true, () =>
        {
            World.Join();
            World.Wait(6f);
            string copy = Assert.Single(Copies("Astrid"));
            Assert.Matches(@"^Astrid before localhost:2456 \d{4}-\d\d-\d\d \d{6}\.fch$", Path.GetFileName(copy));
            Assert.Equal("Astrid the brave", File.ReadAllText(copy));
            Assert.Equal("Astrid@localhost:2456", BackedUp.Value);

            World.Leave();
            World.Join();
            World.Wait(6f);
            Assert.Single(Copies("Astrid"));

            World.Leave();
            World.Join("other.example:2457");
            World.Wait(6f);
            Assert.Equal(2, Copies("Astrid").Length);
            Assert.Contains(Copies("Astrid"), name => Path.GetFileName(name).StartsWith("Astrid before other.example:2457 "));
            Assert.Equal("Astrid@localhost:2456; Astrid@other.example:2457", BackedUp.Value);
        });
    }



    /// <summary>
    /// Off with a save makes no copy and logs no warning. On without a save logs one warning. In
    /// both cases the join still unlocks and nothing is recorded.
    /// </summary>
    [Theory]
    [InlineData(false, "Carla", true, null)]
    [InlineData(true, "Bjorn", false, "Could not back up the character Bjorn before its first unlocked join on localhost:2456.")]
    public void No_copy_is_made_when_off_or_without_a_save(bool on, string character, bool saved, string warning)
    {
        World.Start();
        World.Setting<bool>("Safety", "Back Up Character On New Servers").Value = on;
        Playing(character, saved, () =>
        {
            World.Join();
            World.Wait(6f);
            Assert.True(Plugin.Unlock.IsUnlocked);
            Assert.Empty(Copies(character));
            Assert.Equal("", BackedUp.Value);
            Assert.Equal(warning == null ? new string[0] : new[] { warning }, World.Log.Where(line => line.StartsWith("Could not back up")));
        });
    }

    [Fact]
    public void What_SeneaL_UI_drops_is_pinged_and_named_once()
    {
        World.Start();
        Player player = World.Join();
        var chat = new GameObject("Chat").AddComponent<Chat>();
        // Existing drops are remembered so finally destroys only those made by this test.
        var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
        try
        {
            Pouch.Inv.m_inventory.Add(Item("Wood", 5, 2, 0));
            Pouch.Inv.m_inventory.Add(Item("$item_stone", 1, 3, 0));
            player.transform.position = new Vector3(5f, 1f, 5f);
            // Shrinking the pouch to 2 drops the items in columns 2 and 3 at the player's
            // position. The message reads Wood x5 but gives the single stone no count.
            Pouch.Resize(2);
            Engine.Step();
            // Names are told as the game words them (another test may have taught it "$item_stone").
            Assert.Equal(new[] { "SeneaL UI dropped what no longer fits: Wood x5, " + Localization.instance.Localize("$item_stone") }, World.Messages);
            // Exactly one ping text is placed, at the player's position.
            Chat.WorldTextInstance ping = Assert.Single(chat.WorldTexts, text => text.m_type == Talker.Type.Ping);
            Assert.Equal(new Vector3(5f, 1f, 5f), ping.m_position);

            var barrel = new Inventory("Barrel", null, 2, 4);
            barrel.m_inventory.Add(Item("$item_resin", 3, 0, 3));
            CustomStore.Stores["Barrel"] = barrel;
            player.transform.position = new Vector3(-8f, 2f, 3f);
            // Resizing the store to 2 drops the resin at y 3, named with x3, and pings at the
            // player's new position.
            CustomStore.Resize("Barrel", 2);
            Engine.Step();
            Assert.Equal("SeneaL UI dropped what no longer fits: " + Localization.instance.Localize("$item_resin") + " x3", World.Messages.Last());
            ping = Assert.Single(chat.WorldTexts, text => text.m_type == Talker.Type.Ping);
            Assert.Equal(new Vector3(-8f, 2f, 3f), ping.m_position);

            // The game's own drops, and SeneaL UI's with the ping off, are not told.
            ItemDrop.DropItem(Item("Wood", 2, 0, 0), 2, Vector3.zero, Quaternion.identity);
            World.Setting<bool>("Safety", "Ping Dropped Items").Value = false;
            // Resizing to 1 drops the Flint in column 1, but with pinging off the message count
            // stays at 2.
            Pouch.Inv.m_inventory.Add(Item("Flint", 1, 1, 0));
            Pouch.Resize(1);
            Engine.Step();
            Assert.Equal(2, World.Messages.Count);
        }
        finally
        {
            // The pouch size and the barrel store are put back so they do not carry into other
            // tests.
            Pouch.Resize(4);
            CustomStore.Stores.Remove("Barrel");
            Object.Destroy(chat.gameObject);
            foreach (ItemDrop drop in ItemDrop.s_instances.Where(drop => !before.Contains(drop)).ToList()) Object.Destroy(drop.gameObject);
            World.Leave();
        }
    }

    [Fact]
    public void A_new_hover_text_shows_at_once_and_a_missing_one_breaks_nothing()
    {
        World.Start();
        HudTests.WithHud(hud =>
        {
            ElemRig rig = HudRoot.RigHover;
            // The timer is pushed 10 s ahead before a step to see whether the rig resets it.
            rig._autoAt = Time.unscaledTime + 10f;
            hud.m_hoverName.text = "Workbench";
            Engine.Step();
            // A new hover name is copied into the rig and shows it at once.
            Assert.Equal("Workbench", rig._text);
            Assert.True(rig.Root.gameObject.activeSelf);

            // The same text leaves SeneaL UI's own timer alone.
            float later = rig._autoAt = Time.unscaledTime + 10f;
            Engine.Step();
            Assert.Equal(later, rig._autoAt);

            // Empty hover text hides the rig.
            hud.m_hoverName.text = "";
            Engine.Step();
            Assert.False(rig.Root.gameObject.activeSelf);

            rig._autoAt = Time.unscaledTime + 10f;
            // With m_hoverName null, the step still runs: the timer is brought within a second of
            // now and the stored text is cleared.
            hud.m_hoverName = null;
            Engine.Step();
            Assert.True(rig._autoAt < Time.unscaledTime + 1f);
            Assert.Null(rig._text);
        });
    }

    [Fact]
    public void The_mods_own_canvases_keep_their_share_of_the_screen()
    {
        World.Start();
        var hud = new GameObject("Hud").AddComponent<Hud>();
        try
        {
            Engine.Step();
            CanvasScaler scaler = Look.For<CanvasScaler>("LanviLin_Stash");
            // Each row sets the screen size and the large GUI scale and expects a factor: 1.875 at
            // 3840x2160 with 1.25, 0.75 at 1920x1200 with 0, and 1 with Scale With Resolution off.
            foreach ((int width, int height, float gui, bool on, float factor) in new[]
            {
                (3840, 2160, 1.25f, true, 1.875f), (1920, 1200, 0f, true, 0.75f), (3840, 2160, 1.25f, false, 1f),
            })
            {
                (Screen.width, Screen.height, GuiScaler.m_largeGuiScale) = (width, height, gui);
                World.Setting<bool>("HUD Editor", "Scale With Resolution").Value = on;
                Engine.Step();
                Assert.Equal(factor, scaler.scaleFactor, 3);
            }
        }
        finally
        {
            (Screen.width, Screen.height, GuiScaler.m_largeGuiScale) = (1920, 1080, 1f);
            // The Hud is destroyed and a frame is stepped after the screen values are restored.
            Object.Destroy(hud.gameObject);
            Engine.Step();
        }
    }
}
