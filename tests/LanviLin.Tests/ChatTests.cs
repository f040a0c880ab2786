/*
 * Tests the mod's chat features in a simulated session: party and direct messages, friends and
 * presence, mention highlights, hide timing, per-type colours and visibility, timestamps, join and
 * leave notices, text shown above heads, and how the chat window is placed. The helpers feed lines
 * in the way they arrive in game: Type sends from the local input, Says routes the game's
 * ChatMessage RPC from a far player, and Writes sends the mod's own chat package, a kind byte
 * followed by the text. Got reads a package that reached the far player in the same order. Each
 * test joins a Mate first, and Dispose clears the Mate state so the next test starts with no
 * leftover players.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

public class ChatTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so Mate is cleared
    /// after every test.
    /// </summary>
    public void Dispose() => Mate.Clear();

    private static Chat Chat => Chat.instance;

    private static string Last => Chat.m_chatBuffer.Last();

    /// <summary>Types a line into the chat and sends it.</summary>
    private static void Type(string line)
    {
        Chat.m_input.text = line;
        // InputText runs the game's own send path, so commands such as /p and /dm pass through the
        // mod's chat handling.
        Chat.InputText();
        World.Wait(0.2f);
    }

    /// <summary>Ragnar says something where he stands, as the game sends it.</summary>
    private static void Says(Talker.Type type, string text, Vector3 at = default)
    {
        // The message is routed to the local player's id with a position, type, sender name and
        // text, which is the argument order of the game's ChatMessage call.
        Mate.Far.Router.InvokeRoutedRPC(Mate.Me, "ChatMessage", at, (int)type, "Ragnar", text);
        World.Wait(0.2f);
    }

    /// <summary>A party (1) or direct (2) line as Ragnar's mod sends it.</summary>
    private static void Writes(byte kind, string text)
    {
        var pkg = new ZPackage();
        // The kind byte goes first and the text second, and Got reads them back in that order.
        pkg.Write(kind);
        pkg.Write(text);
        Mate.Far.Raw(Mate.ChatRpc, pkg);
        World.Wait(0.2f);
    }

    private static (byte, string) Got(ZPackage pkg) => (pkg.ReadByte(), pkg.ReadString());

    [Fact]
    public void Party_direct_and_reply_lines_reach_their_players_and_show_with_their_tags()
    {
        Mate far = Mate.Join(chat: true);
        // Before anyone in the party runs the mod, /p only produces a local notice and sends
        // nothing.
        Type("/p anyone?");
        Assert.EndsWith("Nobody in your party has SeneaL UI Unlocker to read party chat</color>", Last);
        // A party line from someone outside the party is dropped instead of shown.
        Writes(1, "not a member");
        Assert.DoesNotContain(Chat.m_chatBuffer, line => line.Contains("not a member"));

        PartyTests.Ask(far.Body, 0.5f);
        Type("/p hello <b>all</b>");
        // The far player receives the raw text, while the local echo wraps each "<" in noparse so
        // the tags are shown literally instead of formatting the line.
        Assert.Equal((1, "hello <b>all</b>"), Got(far.Chat.Last()));
        Assert.EndsWith("<color=#6fcfb0>[Party] Bjorn</color>: hello <noparse><</noparse>b>all<noparse><</noparse>/b>", Last);
        Writes(1, "on my way");
        Assert.EndsWith("[Party] Ragnar</color>: on my way", Last);
        Writes(2, "psst");
        Assert.EndsWith("<color=#d39be8>[Message] From Ragnar</color>: psst", Last);
        // /r answers the last direct message, so it goes to the sender of "psst".
        Type("/r got it");
        Assert.Equal((2, "got it"), Got(far.Chat.Last()));
        Assert.EndsWith("[Message] To Ragnar</color>: got it", Last);
        // /dm matches the player name regardless of case.
        Type("/dm ragnar see you there");
        Assert.Equal((2, "see you there"), Got(far.Chat.Last()));

        Type("/dm ragnar");
        Assert.EndsWith("Use /dm name message</color>", Last);
        Type("/dm Odin hi");
        Assert.EndsWith("No player named Odin is online</color>", Last);
        World.Setting<bool>("Chat", "Party And Direct Messages").Value = false;
        Type("/p quiet");
        // With party and direct messages turned off, "/p quiet" is not sent; the three lines
        // received are "hello", "got it" and "see you there".
        Assert.Equal(3, far.Chat.Count);
        World.Net.Disconnect(Mate.Id);
        // The roster's "left" line comes within a second, before the answer below.
        World.Wait(1.1f);
        World.Setting<bool>("Chat", "Party And Direct Messages").Value = true;
        Type("/r still there?");
        // The player being answered has left, so /r finds no one to reply to.
        Assert.EndsWith("Nobody to answer</color>", Last);
    }

    [Theory]
    [InlineData(-1, "Friends online: Ragnar")]
    [InlineData(1, "Friends online: Ragnar (away)")]
    [InlineData(2, "No friends online")]
    public void Friends_lists_the_friends_online_with_their_status_leaving_out_the_invisible(int status, string line)
    {
        Mate far = Mate.Join(chat: true);
        Mate.Other(3, "Astrid");
        // The lowercase entry still matches the far player; the other friend is not online, and
        // the third player is not a friend at all.
        World.Setting<string>("Chat", "Friends").Value = "ragnar; Sigrid";
        // A status of -1 sends no presence, so the friend counts as online; 1 marks away, and 2
        // (invisible) drops them from the list.
        if (status >= 0) far.Router.InvokeRoutedRPC(Mate.Me, "cybedex.lanvilin.presence", status);
        World.Wait(0.2f);
        Type("/friends");
        Assert.EndsWith(line, Last);
    }

    [Theory]
    [InlineData(30f, false, 30f, true)]
    [InlineData(5f, false, 5f, false)]
    [InlineData(500f, false, 120f, true)]
    [InlineData(5f, true, 1000000f, true)]
    public void Chat_Hide_Seconds_and_Keep_Chat_Shown_set_how_long_the_chat_stays_up(float seconds, bool keep, float delay, bool shownAfter15)
    {
        Mate.Join(chat: true);
        World.Setting<float>("Chat", "Chat Hide Seconds").Value = seconds;
        World.Setting<bool>("Chat", "Keep Chat Shown").Value = keep;
        Says(Talker.Type.Normal, "hello");
        // A 500-second setting is capped at 120, and Keep Chat Shown replaces the delay with
        // 1000000.
        Assert.Equal(delay, Chat.m_hideDelay);
        // After 15 seconds only the 5-second delay has run out, so that window is the only one
        // hidden.
        Engine.Step(15f);
        Assert.Equal(shownAfter15, Chat.m_chatWindow.gameObject.activeSelf);
    }

    [Theory]
    [InlineData("hey Bjorn, over here", true)]
    [InlineData("BJORN!", true)]
    [InlineData("Bjornsson's axe", false)]
    public void A_line_naming_you_is_highlighted_and_noticed_and_friends_names_are_coloured(string text, bool mentioned)
    {
        Mate.Join(chat: true);
        World.Setting<string>("Chat", "Friends").Value = "Ragnar";
        Says(Talker.Type.Normal, text);
        // A friend's name gets its own colour inside the game's orange name tag.
        Assert.Contains("<color=orange><color=#" + ColorUtility.ToHtmlStringRGBA(new Color(0.55f, 0.85f, 0.75f, 1f)) + ">Ragnar</color></color>: ", Last);
        // A mention wraps the whole message in a translucent mark and also shows a notice; the
        // check matches whole words, so "BJORN!" counts but "Bjornsson's" does not.
        Assert.Equal(mentioned, Last.Contains("<mark=#" + ColorUtility.ToHtmlStringRGBA(new Color(0.95f, 0.76f, 0.31f, 0.25f)) + ">") && Last.EndsWith("</mark>"));
        Assert.Equal(mentioned, MessageHud.instance.Shown.Contains((MessageHud.MessageType.TopLeft, "Ragnar mentioned you")));

        // Your own line naming you is not; with the notice off only the highlight is left.
        Chat.SendText(Talker.Type.Normal, "Bjorn here");
        World.Wait(0.2f);
        // A line you send yourself is never highlighted, even if it contains your name.
        Assert.DoesNotContain("<mark", Last);
        World.Setting<bool>("Chat", "Mention Notice").Value = false;
        // The notice list is cleared so that the check below only sees notices raised after the
        // setting was changed.
        MessageHud.instance.Shown.Clear();
        Says(Talker.Type.Normal, "bjorn?");
        Assert.Contains("<mark", Last);
        Assert.Empty(MessageHud.instance.Shown);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_friend_coming_and_going_is_noticed(bool notices)
    {
        Mate.Join(chat: true);
        World.Setting<string>("Chat", "Friends").Value = "Astrid";
        World.Setting<bool>("Chat", "Friend Notices").Value = notices;
        Mate.Other(4, "Sigrid");
        Mate.Other(3, "Astrid");
        // The notices follow the roster: joining and leaving each raise one for the friend, while
        // the other player is ignored.
        World.Wait(0.2f);
        World.Net.Disconnect(3);
        World.Wait(0.2f);
        string[] expected = notices ? new[] { "Your friend Astrid is here", "Your friend Astrid left" } : new string[0];
        // The filter keeps only notice texts containing "friend", so other notices do not affect
        // the comparison.
        Assert.Equal(expected, MessageHud.instance.Shown.Select(shown => shown.Text).Where(text => text.Contains("friend")));
    }

    [Fact]
    public void Presence_reaches_the_other_players_goes_away_after_the_minutes_and_shows_in_the_party_HUD()
    {
        Mate far = PartyTests.Together(hud: true, chat: true);
        // Presence values are 0 for online, 1 for away and 2 for invisible, as the far player
        // receives them.
        Assert.Equal(0, far.Presence.First());
        World.Setting<Presence>("Chat", "Status").Value = Presence.Invisible;
        World.Wait(0.2f);
        Assert.Equal(2, far.Presence.Last());
        World.Setting<Presence>("Chat", "Status").Value = Presence.Online;
        World.Setting<float>("Chat", "Away After Minutes").Value = 1f;
        World.Wait(0.2f);
        Assert.Equal(0, far.Presence.Last());
        // After a minute with no input the status becomes away, and moving the mouse brings it
        // back to online.
        Engine.Step(61f);
        World.Wait(0.1f);
        Assert.Equal(1, far.Presence.Last());
        Input.mousePosition += new Vector3(5f, 0f, 0f);
        World.Wait(0.1f);
        Assert.Equal(0, far.Presence.Last());

        // Presence received from the far player shows as "away" next to their name in the party
        // HUD.
        far.Router.InvokeRoutedRPC(Mate.Me, "cybedex.lanvilin.presence", 1);
        World.Wait(0.5f);
        Assert.Equal("Ragnar  away", PartyTests.Text(PartyTests.Row("Ragnar"), "name"));
    }

    [Theory]
    [InlineData("Shout", "hello", Talker.Type.Shout, "hello")]
    [InlineData("Say", "hello", Talker.Type.Normal, "hello")]
    [InlineData("Shout", "/w psst", Talker.Type.Whisper, "psst")]
    public void A_line_without_a_command_is_sent_as_the_default_type(string kind, string line, Talker.Type type, string sent)
    {
        Mate.Join(chat: true);
        // The setting only applies to lines without a command: "/w" still whispers and is sent
        // without the prefix.
        World.Setting<ChatDefault>("Chat", "Default Message Type").Value = Enum.Parse<ChatDefault>(kind);
        Type(line);
        Assert.Equal((type, sent), Chat.Sent.Last());
    }

    [Fact]
    public void Shout_marks_leave_the_map_when_turned_off()
    {
        Mate.Join(chat: true);
        Says(Talker.Type.Shout, "over here");
        var marks = new System.Collections.Generic.List<Chat.WorldTextInstance>();
        // A shout leaves one mark on the map until the setting is turned off, after which the same
        // query returns none.
        Chat.GetShoutWorldTexts(marks);
        Assert.Single(marks);
        World.Setting<bool>("Chat", "Shout Marks On Map").Value = false;
        marks.Clear();
        Chat.GetShoutWorldTexts(marks);
        Assert.Empty(marks);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void The_chat_command_key_opens_the_chat_with_a_slash_unless_typing_elsewhere(bool console, bool opened)
    {
        Mate.Join(chat: true);
        // A visible console counts as typing elsewhere, so the slash key must not open the chat.
        if (console) new GameObject("Console").AddComponent<global::Console>().m_visible = true;
        try
        {
            World.Wait(0.1f);
            Mate.Press(KeyCode.Slash);
            Assert.Equal(opened, Chat.m_input.gameObject.activeSelf);
            // When it opens, the chat input starts with "/" and the caret placed after it.
            Assert.Equal(opened ? ("/", 1) : ("", 0), (Chat.m_input.text, Chat.m_input.caretPosition));
        }
        finally
        {
            // The console object is destroyed in finally so that it cannot affect later tests.
            UnityEngine.Object.Destroy(GameObject.Find("Console"));
        }
    }

    [Theory]
    [InlineData(Talker.Type.Normal, "Show Normal Messages", "Normal Message Color")]
    [InlineData(Talker.Type.Shout, "Show Shout Messages", "Shout Message Color")]
    [InlineData(Talker.Type.Whisper, "Show Whisper Messages", "Whisper Message Color")]
    public void Each_type_of_line_can_be_hidden_or_recoloured(Talker.Type type, string show, string color)
    {
        Mate.Join(chat: true);
        Says(type, "one");
        // These are the colours the game gives each line type before any setting changes them:
        // white, yellow and translucent white.
        Color game = type == Talker.Type.Normal ? Color.white : type == Talker.Type.Shout ? Color.yellow : new Color(1f, 1f, 1f, 0.75f);
        Assert.Contains("</color>: <color=#" + ColorUtility.ToHtmlStringRGBA(game) + ">one", Last);
        World.Setting<Color>("Chat", color).Value = new Color(0f, 1f, 0f, 1f);
        Says(type, "two");
        Assert.Contains("</color>: <color=#00FF00FF>two", Last);
        World.Setting<bool>("Chat", show).Value = false;
        // Hiding one type leaves "three" out of the buffer, while a line of another type still
        // shows.
        Says(type, "three");
        Assert.DoesNotContain("three", Last);
        Says(type == Talker.Type.Normal ? Talker.Type.Shout : Talker.Type.Normal, "four");
        // The check ignores case because a shout line may be shown in upper case.
        Assert.Contains("four", Last, StringComparison.OrdinalIgnoreCase);
    }

    [Theory]
    [InlineData("HH:mm:ss", @"^<color=#[0-9A-F]{6}>\[\d\d:\d\d:\d\d\]</color> <color=orange>")]
    [InlineData("%", @"^<color=#[0-9A-F]{6}>\[\d\d:\d\d\]</color> <color=orange>")]
    [InlineData("", @"^<color=orange>")]
    public void Lines_get_a_timestamp_in_its_format_and_a_bad_format_falls_back(string format, string pattern)
    {
        Mate.Join(chat: true);
        World.Setting<string>("Chat", "Timestamp Format").Value = format;
        // An empty format turns timestamps off; "%" is not a usable format, so the stamp falls
        // back to hours and minutes.
        World.Setting<bool>("Chat", "Timestamps").Value = format.Length > 0;
        Says(Talker.Type.Normal, "hi");
        Assert.Matches(pattern, Last);
        // Lines the game adds directly, like server notices, get no timestamp.
        Chat.AddString("[Server] restart soon");
        Assert.Equal("[Server] restart soon", Last);
    }

    [Theory]
    [InlineData(Talker.Type.Shout, true, "Come Here Now")]
    [InlineData(Talker.Type.Whisper, true, "Over Here")]
    [InlineData(Talker.Type.Shout, false, "COME HERE NOW")]
    [InlineData(Talker.Type.Whisper, false, "over here")]
    public void Shouts_and_whispers_keep_their_typed_case_as_set(Talker.Type type, bool keep, string shown)
    {
        Mate.Join(chat: true);
        // With the setting off, the game's usual casing applies: shouts in upper case and whispers
        // in lower case.
        World.Setting<bool>("Chat", "Keep Message Case").Value = keep;
        string typed = type == Talker.Type.Shout ? "Come Here Now" : "Over Here";
        Says(type, typed);
        Assert.EndsWith(">" + shown + "</color>", Last);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Players_joining_and_leaving_get_a_line_in_the_chat(bool notices)
    {
        Mate.Join(chat: true);
        World.Setting<bool>("Chat", "Join And Leave Notices").Value = notices;
        // Each wait of over a second lets the roster notice the change before the next step.
        World.Wait(1.1f);
        Mate.Other(3, "Astrid");
        World.Wait(1.1f);
        World.Net.Disconnect(3);
        World.Wait(1.1f);
        string[] lines = Chat.m_chatBuffer.Where(line => line.Contains("Astrid")).ToArray();
        Assert.Equal(notices ? 2 : 0, lines.Length);
        if (notices)
        {
            // Join and leave lines are each wrapped in a single colour tag placed at the end of
            // the line.
            Assert.Matches("<color=#[0-9A-F]{6}>Astrid joined</color>$", lines[0]);
            Assert.Matches("<color=#[0-9A-F]{6}>Astrid left</color>$", lines[1]);
        }
    }

    [Theory]
    [InlineData("HideAll", false, false)]
    [InlineData("HideMine", true, false)]
    [InlineData("Show", true, true)]
    public void The_arrival_text_above_heads_is_hidden_for_all_for_yours_or_shown(string setting, bool theirs, bool mine)
    {
        Mate.Join(chat: true);
        World.Setting<ArrivalText>("Chat", "Arrival Text Above Head").Value = Enum.Parse<ArrivalText>(setting);
        Says(Talker.Type.Shout, "I have arrived!");
        // Both a received shout and the local player's own shout are checked against the setting.
        Chat.SendText(Talker.Type.Shout, "I have arrived!");
        World.Wait(0.2f);
        Assert.Equal(theirs, Chat.WorldTexts.Any(text => text.m_talkerID == Mate.Id));
        Assert.Equal(mine, Chat.WorldTexts.Any(text => text.m_talkerID == Mate.Me));
        // Hiding the text above heads leaves the chat buffer alone: both lines are still there.
        Assert.Equal(2, Chat.m_chatBuffer.Count(line => line.Contains("I have arrived!", StringComparison.OrdinalIgnoreCase)));
        Says(Talker.Type.Normal, "I have arrived!");
        // Only the arrival shout is hidden, so a normal line still shows above the speaker's head.
        Assert.Contains(Chat.WorldTexts, text => text.m_type == Talker.Type.Normal);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Text_from_speakers_off_screen_stacks_under_its_card(bool gather)
    {
        Mate.Join(hud: true, chat: true);
        World.Setting<bool>("Chat", "Off-Screen Chat Text").Value = gather;
        // A game camera must exist so that speakers behind the player count as off-screen.
        new GameObject("GameCamera").AddComponent<GameCamera>();
        // The first two speakers stand behind the player at negative z and the third stands ahead.
        Says(Talker.Type.Normal, "behind you", new Vector3(0f, 0f, -10f));
        Says(Talker.Type.Shout, "BEHIND YOU", new Vector3(3f, 0f, -20f));
        Says(Talker.Type.Whisper, "ahead", new Vector3(0f, 0f, 10f));
        foreach (Chat.WorldTextInstance text in Chat.WorldTexts)
        {
            ((RectTransform)text.m_gui.transform).sizeDelta = new Vector2(100f, 20f);
            text.m_gui.transform.position = new Vector3(-1f, -1f, 0f);
        }
        World.Wait(0.1f);

        // The off-screen card's canvas is the one sorted at 32000.
        var corners = new Vector3[4];
        ((RectTransform)UnityEngine.Object.FindObjectsOfType<Canvas>().Single(canvas => canvas.sortingOrder == 32000).transform.Find("card")).GetWorldCorners(corners);
        // The card's top edge comes from its upper-left and upper-right corners, and the stack is
        // centred between them.
        float x = (corners[1].x + corners[2].x) / 2f, top = corners[1].y;
        float Off(Talker.Type type, Vector3 want) => Vector3.Distance(Chat.WorldTexts.Single(text => text.m_type == type).m_gui.transform.position, want);
        // Texts are stacked in arrival order: the first sits at top − 10, half its 20-unit height;
        // the second at top − 34, which is 10 + 20 plus a 4-unit gap.
        Assert.True(Off(Talker.Type.Normal, gather ? new Vector3(x, top - 10f, 0f) : new Vector3(-1f, -1f, 0f)) < 0.01f);
        Assert.True(Off(Talker.Type.Shout, gather ? new Vector3(x, top - 34f, 0f) : new Vector3(-1f, -1f, 0f)) < 0.01f);
        // The speaker ahead of the player is on screen, so its text is never moved.
        Assert.True(Off(Talker.Type.Whisper, new Vector3(-1f, -1f, 0f)) < 0.01f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_chat_window_follows_its_HUD_element_once_placed_else_keeps_its_own_spot(bool placed)
    {
        Mate.Join(hud: true, chat: true);
        // The chat is kept shown so that the window stays active while its position is checked.
        World.Setting<bool>("Chat", "Keep Chat Shown").Value = true;
        Chat.m_chatWindow.position = new Vector3(100f, 150f, 0f);
        var corners = new Vector3[4];
        Vector3 LowerLeft()
        {
            Chat.m_output.rectTransform.GetWorldCorners(corners);
            return corners[0];
        }
        // The output's lower-left corner sits 50 units left of and below the window's position.
        Assert.Equal(new Vector3(50f, 100f, 0f), LowerLeft());
        World.Wait(0.2f);
        // The chat registers its own HUD element, and LanviLin_ChatFrame is the object the HUD
        // moves for it.
        Assert.Contains("x.cybedex.valheim.lanvilin.Chat", SeneaLUI.Hud.ExtElements.Elems.Keys);
        var proxy = (RectTransform)GameObject.Find("LanviLin_ChatFrame").transform;
        BepInEx.Configuration.ConfigEntry<float> x = SeneaLUI.Hud.ExtElements.Elems["x.cybedex.valheim.lanvilin.Chat"].PosX;
        // A PosX of -1 leaves the element unplaced, while 0.3 counts as placed.
        x.Value = placed ? 0.3f : -1f;
        try
        {
            proxy.position = new Vector3(600f, 400f, 0f);
            World.Wait(0.1f);
            // Unplaced, it keeps the game's spot, rescaled from the nearer corner by the resolution factor (1920×1080 against 2560×1440).
            Assert.Equal(placed ? new Vector3(600f, 400f, 0f) : new Vector3(50f, 100f, 0f) * 0.75f, LowerLeft());
            // In both cases the frame ends up on the chat's corner: the chat follows the frame
            // when placed, and otherwise the frame is moved back to the chat.
            Assert.Equal(proxy.position, LowerLeft());
        }
        finally
        {
            // The entry is reset to its default in finally because the HUD config is shared with
            // later tests.
            x.Value = (float)x.DefaultValue;
        }
    }
}
