/*
 * Drives the party feature end to end in a simulated session. Join builds the world with Bjorn as
 * the local player and a Mate component acting as Ragnar's peer. Mate has its own router, wired to
 * Bjorn over World.Far, whose handlers record every party, share, chat and presence package it
 * receives. Tests trigger Bjorn's side with keys, HUD clicks and settings, or have Ragnar send
 * headed party messages. They then step time with World.Wait or Engine.Step so Mate.Update pumps
 * the packages, and assert on messages, members, HUD rows, map pins and what Ragnar got. Clear
 * runs at the start of Join and again on Dispose, so objects from one test are not found by name
 * in the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests;

/// <summary>
/// The other player, Ragnar: a peer of its own at the far end of the connection (peer 2), with a body in
/// the scene. With the mod it answers LanviLin's party messages as LanviLin's own Party code does on its
/// side (an Ack, then its Answer), and records every package its router gets.
/// </summary>
internal sealed class Mate : MonoBehaviour
{
    /// <summary>
    /// Ragnar's peer id. Spawn names his body Body2 from it, which is one of the names Clear
    /// destroys.
    /// </summary>
    public const long Id = 2;
    /// <summary>
    /// Route names Ragnar's router registers. They have to match the names the plugin sends on, or
    /// nothing is recorded.
    /// </summary>
    public const string PartyRpc = "cybedex.lanvilin.party", ShareRpc = "cybedex.lanvilin.partyshare", ChatRpc = "cybedex.lanvilin.chat";
    /// <summary>
    /// The Mate made by the latest Join. The share, chat and presence handlers write into it, and
    /// Clear sets it back to null.
    /// </summary>
    public static Mate Far;

    /// <summary>
    /// Ragnar's own router with id 2. Its one peer is Bjorn over World.Far, and Send and Raw go out
    /// through it.
    /// </summary>
    public ZRoutedRpc Router;
    public Player Body;
    /// <summary>
    /// With Modded off, OnParty records messages but never replies, as a player without the mod
    /// would. Pvp and AllowsPvp travel in every header Send writes.
    /// </summary>
    public bool Modded = true, Pvp, AllowsPvp;
    /// <summary>What a request or rejoin is answered with: 2 accept, 3 decline, 0 nothing after the Ack.</summary>
    public byte Answer = 2;
    /// <summary>
    /// Level and MaxStamina fill the rest of Send's header. -1 is the level sent until a test sets
    /// one.
    /// </summary>
    public int Level = -1;
    public float MaxStamina = 100f;
    /// <summary>Party messages got: kind, the header's sender level and max stamina, and the body after the header.</summary>
    public readonly List<(byte Kind, int Level, float Stamina, ZPackage Body)> Got = new();
    /// <summary>Shares got: exploration (1) with its radius, or a pin (2) with its type and name.</summary>
    public readonly List<(byte Kind, Vector3 At, float Radius, int Type, string Name)> Share = new();
    public readonly List<ZPackage> Chat = new();
    /// <summary>
    /// Status ints from the presence route, in arrival order.
    /// </summary>
    public readonly List<int> Presence = new();

    /// <summary>
    /// Bjorn's uid: the target of every routed call Ragnar makes, and the id his router knows Bjorn
    /// by.
    /// </summary>
    public static long Me => ZNet.GetUID();

    /// <summary>The plugin's own party.</summary>
    public static Party Party => (Party)typeof(Plugin).GetField("_party", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
        .GetValue(BepInEx.Bootstrap.Chainloader.PluginInfos[World.Guid].Instance);

    /// <summary>Starts the world, joins it as Bjorn (with a character id of his own) and brings Ragnar in at the point.</summary>
    public static Mate Join(float z = 10f, bool hud = false, bool map = false, bool chat = false)
    {
        // Clear comes first so objects that an earlier failed test left behind cannot be found by
        // name in this one.
        Clear();
        World.Start();
        World.Setting<bool>("General", "Unlock Notice").Value = false;
        World.Join();
        Player me = World.Player;
        me.m_playerName = "Bjorn";
        me.m_nview = me.gameObject.AddComponent<ZNetView>();
        // Renaming needs World.Join to have left an entry for peer 2 in the player list; Rename
        // throws without one.
        Rename(Id, "Ragnar");
        // The HUD, map and chat objects exist only when asked for, so other tests run with no such
        // instance.
        if (hud) new GameObject("Hud").AddComponent<Hud>();
        if (map) new GameObject("Minimap").AddComponent<Minimap>();
        if (chat) new GameObject("Chat").AddComponent<Chat>();
        // Ragnar's router gets Bjorn as its peer, and its handlers are registered before any test
        // traffic is sent.
        Far = new GameObject("Mate").AddComponent<Mate>();
        Far.Router = new ZRoutedRpc(Id, true);
        Far.Router.AddPeer(new ZNetPeer(World.Far, Me, "Bjorn"));
        Far.Router.Register<ZPackage>(PartyRpc, Far.OnParty);
        // Share layout: a kind byte and a position, then a float radius for exploration (kind 1),
        // or an int pin type and a name for any other kind.
        Far.Router.Register<ZPackage>(ShareRpc, (_, p) =>
        {
            byte kind = p.ReadByte();
            Vector3 at = p.ReadVector3();
            Far.Share.Add(kind == 1 ? (kind, at, p.ReadSingle(), 0, null) : (kind, at, 0f, p.ReadInt(), p.ReadString()));
        });
        Far.Router.Register<ZPackage>(ChatRpc, (_, p) => Far.Chat.Add(p));
        // Presence is registered by its literal name, the one route here without a constant.
        Far.Router.Register<int>("cybedex.lanvilin.presence", (_, status) => Far.Presence.Add(status));
        // z sets his distance along the axis; with the default 10 the HUD later shows Ragnar at 10
        // m.
        Far.Body = Spawn(Id, "Ragnar", new Vector3(0f, 0f, z));
        // A frame for the chat to listen on the router.
        Engine.Step(0.1f);
        return Far;
    }

    /// <summary>Another player's character: a Player whose ZDO belongs to the peer.</summary>
    public static Player Spawn(long peer, string name, Vector3 at)
    {
        // Clear only destroys Body2, Body3, Body4 and Body7, so only bodies for those peer ids are
        // removed between tests.
        var go = new GameObject("Body" + peer);
        go.transform.position = at;
        // The ZDO's id carries the peer as its user id, which is what ties this body to that
        // player.
        go.AddComponent<ZNetView>().m_zdo = new ZDO(new ZDOID(peer, 50), at);
        var body = go.AddComponent<Player>();
        body.m_playerName = name;
        // The head is a child placed 1.7 above the root, so it moves with the body.
        body.m_head = new GameObject("head").transform;
        body.m_head.SetParent(go.transform, false);
        body.m_head.localPosition = Vector3.up * 1.7f;
        return body;
    }

    /// <summary>Another player without a connection of its own to us; their messages cannot reach us.</summary>
    public static void Other(long peer, string name)
    {
        // Connect puts the peer into the player list, which Rename needs. No router or body is
        // made, so nothing they send can arrive.
        World.Net.Connect(peer, name);
        Rename(peer, name);
    }

    public static void Rename(long peer, string name)
    {
        // Finds the entry whose character id has the peer as its user id. A peer missing from the
        // list gives -1, and the list indexer throws. The changed entry is stored back at its
        // index so the list holds the new name.
        List<ZNet.PlayerInfo> list = World.Net.GetPlayerList();
        int at = list.FindIndex(info => info.m_characterID.UserID == peer);
        ZNet.PlayerInfo info = list[at];
        info.m_name = name;
        list[at] = info;
    }

    /// <summary>Sends a party message as Ragnar's mod: the header, then the body.</summary>
    public void Send(byte kind, params object[] body)
    {
        // Header order, which OnParty reads back the same way: kind byte, PvP on, PvP allowed,
        // level int, max stamina float. The body values follow.
        var pkg = new ZPackage();
        pkg.Write(kind);
        pkg.Write(Pvp);
        pkg.Write(AllowsPvp);
        pkg.Write(Level);
        pkg.Write(MaxStamina);
        // Only long, bool and int values are written, and a value of any other type adds nothing.
        // So peer ids are passed as longs such as 3L, and counts as plain ints.
        foreach (object value in body)
        {
            if (value is long l) pkg.Write(l);
            else if (value is bool b) pkg.Write(b);
            else if (value is int i) pkg.Write(i);
        }
        Router.InvokeRoutedRPC(Me, PartyRpc, pkg);
    }

    /// <summary>
    /// Sends a prebuilt package on any route with no party header, as the share tests need.
    /// </summary>
    public void Raw(string rpc, ZPackage pkg) => Router.InvokeRoutedRPC(Me, rpc, pkg);

    /// <summary>
    /// Kinds in arrival order, which is what most asserts compare.
    /// </summary>
    public byte[] Kinds => Got.Select(got => got.Kind).ToArray();

    /// <summary>
    /// Reads the header in Send's order and skips the two PvP flags. Got keeps the package
    /// positioned at the body, so tests read body fields straight off it. A modded Ragnar answers
    /// kinds 1 and 10 with an Ack (11), then with Answer unless it is 0. Every other kind is only
    /// recorded.
    /// </summary>
    private void OnParty(long sender, ZPackage pkg)
    {
        byte kind = pkg.ReadByte();
        pkg.ReadBool();
        pkg.ReadBool();
        int level = pkg.ReadInt();
        float stamina = pkg.ReadSingle();
        Got.Add((kind, level, stamina, pkg));
        if (!Modded || kind is not (1 or 10)) return;
        Send(11);
        if (Answer != 0) Send(Answer);
    }

    // The far end's packages arrive with the frames.
    private void Update() => World.Far.Update();

    /// <summary>Presses a key for one frame.</summary>
    public static void Press(KeyCode key)
    {
        // The key is held for one 0.1 s step and released after it.
        Input.Press(key);
        Engine.Step(0.1f);
        Input.Release(key);
    }

    /// <summary>Takes away what the tests made, so nothing reaches another test.</summary>
    public static void Clear()
    {
        // The names cover the Mate, the bodies for peers 2, 3, 4 and 7, and the optional objects
        // tests create. Each name is looped because several objects can share it.
        foreach (string name in new[] { "Mate", "Body2", "Body3", "Body4", "Body7", "Hud", "Minimap", "Chat", "GameCamera", "InventoryGui" })
        {
            while (GameObject.Find(name) is GameObject go) UnityEngine.Object.Destroy(go);
        }
        Far = null;
    }
}

public class PartyTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the class instance after each test, so Clear runs even when an assertion
    /// failed.
    /// </summary>
    public void Dispose() => Mate.Clear();

    /// <summary>
    /// Gives null instead of throwing when the peer is not a member, so tests can assert absence.
    /// </summary>
    private static PartyMember Member(long peer) => Mate.Party.Members.TryGetValue(peer, out PartyMember member) ? member : null;

    /// <summary>Ragnar in the party, asked with the key and accepting.</summary>
    internal static Mate Together(float z = 10f, bool hud = false, bool map = false, bool chat = false)
    {
        // A 0.5 s wait is enough for a modded Ragnar's Ack and accept to land. The assert stops
        // the test at once if he did not join.
        Mate far = Mate.Join(z, hud, map, chat);
        Ask(far.Body, 0.5f);
        Assert.NotNull(Member(Mate.Id));
        return far;
    }

    /// <summary>Looks at a player and presses the Party Key.</summary>
    internal static void Ask(Player body, float wait)
    {
        // Hovering is set only around the press so the key picks this body. It is cleared so later
        // presses fall back to the view-based pick.
        World.Player.m_hovering = body.gameObject;
        Mate.Press(KeyCode.I);
        World.Player.m_hovering = null;
        World.Wait(wait);
    }

    /// <summary>Astrid, a player without the mod, joins after the answer time.</summary>
    internal static Player Astrid(float z)
    {
        // Peer 3 has a list entry and a body but no router, so she never acknowledges. 3.3 s
        // outlasts the answer time: in the theory below, a non-acking player has not been added at
        // 2.5 s and has been by 3.5 s.
        Mate.Other(3, "Astrid");
        Player body = Mate.Spawn(3, "Astrid", new Vector3(0f, 0f, z));
        Ask(body, 3.3f);
        return body;
    }

    [Fact]
    public void Looking_at_a_player_and_pressing_the_key_asks_them_and_their_answer_decides()
    {
        // With nothing hovered and no GameCamera in the scene, the key finds nobody.
        Mate far = Mate.Join();
        Mate.Press(KeyCode.I);
        Assert.Equal("Look at a player to add them to the party", World.Messages.Last());

        Ask(far.Body, 0.5f);
        // Bjorn's request is kind 1. After Ragnar's accept comes a kind 6, the same kind other
        // tests use to list members.
        Assert.Equal(new byte[] { 1, 6 }, far.Kinds.Take(2));
        Assert.Equal(new[] { "Adding Ragnar to the party", "Ragnar joined the party" }, World.Messages.TakeLast(2));
        Assert.True(Member(Mate.Id).HasMod);
        // The member list is saved on the character under the party key as soon as Ragnar joins.
        Assert.Equal("None_2", World.Player.m_customData["cybedex.lanvilin.party"]);
        Ask(far.Body, 0f);
        Assert.Equal("Ragnar is already in the party", World.Messages.Last());
    }

    /// <summary>
    /// Worked cases. Answer 3 gives a decline within 0.5 s. Answer 0 with the mod acknowledges but
    /// never answers, so after 3.5 s Bjorn is still at Adding and Ragnar is not a member. Without
    /// the mod nothing comes back, and once the answer time passes Ragnar is added without HasMod.
    /// </summary>
    [Theory]
    [InlineData(3, true, 0.5f, "Ragnar declined to join the party")]
    [InlineData(0, true, 3.5f, "Adding Ragnar to the party")]
    [InlineData(0, false, 3.5f, "Ragnar joined the party")]
    public void Only_a_player_who_never_acknowledges_joins_without_the_mod(byte answer, bool modded, float wait, string last)
    {
        Mate far = Mate.Join();
        far.Answer = answer;
        far.Modded = modded;
        // The first wait stops at 2.5 s at most, when no case has added Ragnar yet; the rest of
        // the wait comes after the null check.
        Ask(far.Body, Math.Min(wait, 2.5f));
        Assert.Null(Member(Mate.Id));
        World.Wait(wait - 2.5f);
        Assert.Equal(last, World.Messages.Last());
        Assert.Equal(!modded, Member(Mate.Id) != null);
        if (!modded)
        {
            Assert.False(Member(Mate.Id).HasMod);
            // Bjorn's request still went out first.
            Assert.Equal(new byte[] { 1 }, far.Kinds.Take(1));
        }
    }

    /// <summary>
    /// Rows: 10 m ahead with reach 12 is picked, 30 m with reach 12 is not, and 30 m with reach 50
    /// is. At 10 across and 10 ahead, about 14.1 m away and 45 degrees off the axis, he is not
    /// picked with reach 12.
    /// </summary>
    [Theory]
    [InlineData(10f, 0f, 12f, true)]
    [InlineData(30f, 0f, 12f, false)]
    [InlineData(30f, 0f, 50f, true)]
    [InlineData(10f, 10f, 12f, false)]
    public void Without_a_hover_the_key_picks_the_player_along_the_view_within_reach_and_angle(float z, float x, float reach, bool picked)
    {
        Mate far = Mate.Join(z);
        far.Body.transform.position = new Vector3(x, 0f, z);
        World.Setting<float>("Party", "Party Key Reach").Value = reach;
        // The GameCamera is made after the reach is set and gets one 0.1 s step before the press.
        new GameObject("GameCamera").AddComponent<GameCamera>();
        World.Wait(0.1f);
        Mate.Press(KeyCode.I);
        World.Wait(0.5f);
        Assert.Equal(picked ? "Ragnar joined the party" : "Look at a player to add them to the party", World.Messages.Last());
    }

    /// <summary>
    /// Ragnar's request gets an Ack (11) at once, before Bjorn decides. Y then sends 2 and joins; N
    /// sends 3 and leaves the prompt as the last message.
    /// </summary>
    [Theory]
    [InlineData(KeyCode.Y, 2, "You joined Ragnar's party")]
    [InlineData(KeyCode.N, 3, "Ragnar asks you to join their party: Y to accept, N to decline")]
    public void A_request_from_a_player_with_the_mod_prompts_and_the_keys_answer(KeyCode key, byte reply, string last)
    {
        Mate far = Mate.Join();
        far.Send(1);
        World.Wait(0.5f);
        Assert.Equal(new byte[] { 11 }, far.Kinds);
        // The prompt is a centred message on Bjorn's own screen.
        Assert.Equal((MessageHud.MessageType.Center, "Ragnar asks you to join their party: Y to accept, N to decline"), World.Player.Messages.Last());
        Mate.Press(key);
        World.Wait(0.2f);
        Assert.Equal(new byte[] { 11, reply }, far.Kinds.Take(2));
        Assert.Equal(last, World.Messages.Last());
        Assert.Equal(reply == 2, Member(Mate.Id) != null);
    }

    [Fact]
    public void Under_a_host_that_does_not_allow_parties_a_request_offers_nothing()
    {
        Mate far = Mate.Join();
        // The host's rules switch Party off. The request then gets no Ack and no prompt, and Y
        // does nothing.
        CardsTests.Rules(("Party", false));
        far.Send(1);
        World.Wait(0.5f);
        Mate.Press(KeyCode.Y);
        World.Wait(0.2f);
        Assert.DoesNotContain(World.Messages, message => message.Contains("asks you to join"));
        Assert.Empty(far.Kinds);
        Assert.Null(Member(Mate.Id));
    }

    /// <summary>
    /// Row 1: Ragnar has PvP on but does not allow it, so Bjorn acks and declines with 3 even
    /// though he allows it himself. Row 3: Bjorn's own PvP is on without Allow, so it is refused
    /// too. Rows 2 and 5 pass because both sides allow it, and row 4 passes because neither has PvP
    /// on.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true, false)]
    [InlineData(true, true, false, true, true)]
    [InlineData(false, false, true, false, false)]
    [InlineData(false, false, false, false, true)]
    [InlineData(false, true, true, true, true)]
    public void PvP_refuses_a_party_unless_both_sides_allow_it(bool farPvp, bool farAllows, bool myPvp, bool myAllow, bool ok)
    {
        Mate far = Mate.Join();
        // Ragnar's PvP goes both into his headers and onto his body.
        far.Pvp = far.Body.m_pvp = farPvp;
        far.AllowsPvp = farAllows;
        World.Player.m_pvp = myPvp;
        World.Setting<bool>("Party", "Allow Party In PvP").Value = myAllow;
        far.Send(1);
        World.Wait(0.5f);
        Assert.Equal(ok ? new byte[] { 11 } : new byte[] { 11, 3 }, far.Kinds);
        Assert.Equal(ok ? "Ragnar asks you to join their party: Y to accept, N to decline" : "Ragnar asked you to join a party, but one of you has PvP on", World.Messages.Last());
        // N answers the open prompt before Bjorn asks in turn.
        if (ok) Mate.Press(KeyCode.N);

        // Asking them: this side refuses only when it does not allow PvP.
        far.Answer = 3;
        Ask(far.Body, 0.5f);
        // Worked: in row 3 Bjorn's PvP is on without Allow, so he refuses to ask. In row 1 his
        // side allows it, the request goes out, and Ragnar's set decline (Answer 3) comes back.
        bool refused = !myAllow && (myPvp || farPvp);
        Assert.Equal(refused ? "Players in PvP cannot join the party unless Allow Party in PvP is on" : "Ragnar declined to join the party", World.Messages.Last());
    }

    [Fact]
    public void Players_still_loading_without_a_character_do_not_stop_the_party()
    {
        Mate far = Mate.Join();
        foreach (long peer in new long[] { 5, 6 })
        {
            // Each new entry is taken as the last in the list and its character id is blanked to
            // ZDOID.None, as for a player still loading. Rename is not used because these entries
            // have no user id to match.
            World.Net.Connect(peer, "Loading" + peer);
            List<ZNet.PlayerInfo> list = World.Net.GetPlayerList();
            ZNet.PlayerInfo info = list[^1];
            info.m_characterID = ZDOID.None;
            list[^1] = info;
        }
        Ask(far.Body, 0.5f);
        Assert.Equal("Ragnar joined the party", World.Messages.LastOrDefault());
        // Those entries must not make the party code log an ArgumentException.
        Assert.DoesNotContain(World.Log, line => line.Contains("ArgumentException"));
    }

    /// <summary>
    /// Takes the first active child named row... whose name text starts with the given name. With
    /// Show Level on, a name reads "Ragnar  Lv 12" and still matches. Returns null when no shown
    /// row matches, which the Max Rows check relies on.
    /// </summary>
    internal static Transform Row(string name)
    {
        Transform rows = GameObject.Find("LanviLin_PartyHud").transform.Find("rows");
        return Enumerable.Range(0, rows.childCount).Select(rows.GetChild)
            .FirstOrDefault(row => row.name.StartsWith("row") && row.gameObject.activeSelf && Text(row, "name").StartsWith(name));
    }

    internal static string Text(Transform row, string path) => row.Find(path).GetComponent<TMPro.TextMeshProUGUI>().text;

    /// <summary>
    /// A left click sent straight to the button's UIInputHandler, with no event system in between.
    /// </summary>
    private static void Click(Transform button) =>
        button.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });

    [Theory]
    [InlineData(true, "Astrid was kicked from the party")]
    [InlineData(false, "The vote to kick did not pass")]
    public void The_HUD_buttons_vote_to_kick_remove_and_leave(bool yes, string outcome)
    {
        Mate far = Together(hud: true);
        Astrid(20f);
        // Answer Seconds at 5 bounds the vote, so in the no case the 5.2 s wait lets it time out.
        World.Setting<float>("Party", "Party Answer Seconds").Value = 5f;
        World.Wait(0.5f);
        Assert.False(Row("Ragnar").Find("actions").gameObject.activeSelf);
        // Opening the inventory is what shows the rows' action buttons, which were hidden just
        // above.
        new GameObject("InventoryGui").AddComponent<InventoryGui>().m_open = true;
        World.Wait(0.5f);

        Click(Row("Astrid").Find("actions/kick"));
        World.Wait(0.5f);
        Assert.Equal("Vote to kick Astrid started", World.Messages.Last());
        // Kind 7 carries the target's peer id as a long: 3 for Astrid.
        Assert.Equal(3L, far.Got.Last(got => got.Kind == 7).Body.ReadLong());
        // Ragnar's vote is kind 8: the target, then yes or no. A yes settles the vote within 0.5 s
        // and Bjorn sends kind 9; a no leaves the vote to time out.
        far.Send(8, 3L, yes);
        World.Wait(yes ? 0.5f : 5.2f);
        Assert.Equal(outcome, World.Messages.Last());
        Assert.Equal(!yes, Member(3) != null);
        Assert.Equal(yes, far.Kinds.Contains((byte)9));

        // Remove acts at once and only on this side. Ragnar is then asked back in so that there is
        // a party to leave.
        Click(Row("Ragnar").Find("actions/remove"));
        Assert.Equal("Ragnar removed from your party list", World.Messages.Last());
        Assert.Null(Member(Mate.Id));
        Ask(far.Body, 0.5f);
        World.Wait(0.5f);
        Click(GameObject.Find("LanviLin_PartyHud").transform.Find("rows/leave"));
        World.Wait(0.5f);
        Assert.Equal("You left the party", World.Messages.Last());
        // Leaving sends kind 4.
        Assert.Equal(4, far.Kinds.Last());
        Assert.Empty(Mate.Party.Members);
        World.Wait(0.5f);
        // After another 0.5 s, the empty party's rows are hidden.
        Assert.False(GameObject.Find("LanviLin_PartyHud").transform.Find("rows").gameObject.activeSelf);
    }

    [Fact]
    public void A_removed_player_stays_out_of_rosters_until_added_again()
    {
        Mate far = Together(hud: true);
        Player astrid = Astrid(20f);
        new GameObject("InventoryGui").AddComponent<InventoryGui>().m_open = true;
        World.Wait(0.5f);
        Click(Row("Astrid").Find("actions/remove"));
        // Ragnar's list (kind 6 with count 1, peer 3, flag false) names Astrid again, but she
        // stays out. Only asking her brings her back.
        far.Send(6, 1, 3L, false);
        World.Wait(0.5f);
        Assert.Null(Member(3));
        Ask(astrid, 3.3f);
        Assert.Equal("Astrid joined the party", World.Messages.Last());
    }

    [Fact]
    public void A_members_kick_vote_prompts_here_and_their_kick_and_leave_are_followed()
    {
        Mate far = Together();
        Astrid(20f);
        // Ragnar opens a vote on Astrid. Bjorn is prompted, and Y answers with a kind 8 holding
        // peer 3 and true.
        far.Send(7, 3L);
        World.Wait(0.5f);
        Assert.Equal("Ragnar votes to kick Astrid: Y for yes, N for no", World.Messages.Last());
        Mate.Press(KeyCode.Y);
        World.Wait(0.2f);
        ZPackage vote = far.Got.Last(got => got.Kind == 8).Body;
        Assert.Equal((3L, true), (vote.ReadLong(), vote.ReadBool()));

        // Kind 9 from a member removes Astrid, and Ragnar's kind 4 is his own leave.
        far.Send(9, 3L);
        World.Wait(0.2f);
        Assert.Equal("Astrid was kicked from the party", World.Messages.Last());
        far.Send(4);
        World.Wait(0.2f);
        Assert.Equal("Ragnar left the party", World.Messages.Last());
        // A stranger's kick is not followed; a member's kick of this player is.
        far.Send(9, Mate.Me);
        Ask(far.Body, 0.5f);
        // Once Ragnar is back in, the same kick naming Bjorn empties Bjorn's party.
        far.Send(9, Mate.Me);
        World.Wait(0.2f);
        Assert.Contains("Ragnar joined the party", World.Messages);
        Assert.Equal("You were kicked from the party", World.Messages.Last());
        Assert.Empty(Mate.Party.Members);
    }

    /// <summary>A new session: the same world again, with the character's saved data.</summary>
    private static Mate Relog(string saved, bool modded = true)
    {
        // Ragnar comes up first. The player is then swapped for a new one carrying the saved party
        // value, as if the character logged in again. Modded is set before any rejoin ask can
        // reach Ragnar.
        Mate far = Mate.Join();
        far.Modded = modded;
        UnityEngine.Object.Destroy(World.Player.gameObject);
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        World.Player = go.AddComponent<Player>();
        World.Player.m_playerName = "Bjorn";
        World.Player.m_customData["cybedex.lanvilin.party"] = saved;
        return far;
    }

    /// <summary>
    /// Rows: when staying is on and Ragnar has the mod, the rejoin ask (10) is answered within 0.5
    /// s and he returns with HasMod. Without the mod there is no answer, so after 3.5 s he is added
    /// without it. When staying is off nothing is saved, and although Relog still hands over a
    /// saved value, no ask goes out.
    /// </summary>
    [Theory]
    [InlineData(true, true, 0.5f, true)]
    [InlineData(true, false, 3.5f, false)]
    [InlineData(false, true, 3.5f, false)]
    public void Members_are_kept_on_the_character_and_asked_to_rejoin_next_session(bool persist, bool modded, float wait, bool hasMod)
    {
        Mate first = Mate.Join();
        World.Setting<bool>("Party", "Stay In Parties Between Sessions").Value = persist;
        Ask(first.Body, 0.5f);
        string saved = World.Player.m_customData["cybedex.lanvilin.party"];
        Assert.Equal(persist ? "None_2" : "", saved);

        Mate far = Relog("None_2", modded);
        // The setting is set again in the new session before any time passes.
        World.Setting<bool>("Party", "Stay In Parties Between Sessions").Value = persist;
        World.Wait(wait);
        Assert.Equal(persist ? new byte[] { 10 } : new byte[0], far.Kinds.Take(1));
        Assert.Equal(persist, Member(Mate.Id) != null);
        if (persist)
        {
            Assert.Equal("Ragnar joined the party", World.Messages.Last());
            Assert.Equal(hasMod, Member(Mate.Id).HasMod);
        }
    }

    /// <summary>
    /// Bjorn's reply to a rejoin ask comes first, with no Ack before it: 2 when staying in parties
    /// is on, 3 when it is off.
    /// </summary>
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 3)]
    public void A_rejoin_ask_is_accepted_only_when_staying_in_parties(bool persist, byte reply)
    {
        Mate far = Mate.Join();
        World.Setting<bool>("Party", "Stay In Parties Between Sessions").Value = persist;
        far.Send(10);
        World.Wait(0.5f);
        Assert.Equal(new[] { reply }, far.Kinds.Take(1));
        Assert.Equal(persist, Member(Mate.Id) != null);
    }

    [Fact]
    public void Status_goes_to_the_members_every_few_seconds_and_theirs_shows_on_the_HUD()
    {
        Mate far = Together(hud: true);
        World.Player.m_maxStamina = 140f;
        // A level of 23.7 goes out in the header as 23.
        World.Player.GetSkills().GetSkill(SkillsReworked.Api.SkillsReworkedApi.LevelSkillType).m_level = 23.7f;
        World.Setting<bool>("Party HUD", "Show Level").Value = true;
        // Waiting 3.1 s and then 3 s more shows exactly one more kind 5 status in the second
        // stretch.
        World.Wait(3.1f);
        int sent = far.Got.Count(got => got.Kind == 5);
        World.Wait(3f);
        Assert.Equal(sent + 1, far.Got.Count(got => got.Kind == 5));
        Assert.Equal((23, 140f), (far.Got.Last().Level, far.Got.Last().Stamina));
        Assert.Equal("Ragnar", Text(Row("Ragnar"), "name"));

        far.Level = 12;
        far.MaxStamina = 150f;
        far.Body.m_nview.GetZDO().Set(ZDOVars.s_stamina, 75f);
        // Ragnar's status: level 12 and max 150, with 75 stamina on his body's ZDO. 75 of 150 is
        // half, so the stamina fill is 80 wide, which puts the full bar at 160.
        far.Send(5);
        World.Wait(0.5f);
        Assert.Equal("Ragnar  Lv 12", Text(Row("Ragnar"), "name"));
        Assert.Equal(80f, ((RectTransform)Row("Ragnar").Find("stamina/fill")).sizeDelta.x, 1);
    }

    [Fact]
    public void The_HUD_lists_members_nearest_first_up_to_Max_Rows_with_what_its_toggles_show()
    {
        Mate far = Together(hud: true);
        Player astrid = Astrid(25f);
        astrid.m_health = 25f;
        astrid.m_pvp = true;
        // Sigrid (peer 4) is only named in Ragnar's member list. She has neither a body nor a
        // shared position, so her distance reads "far".
        Mate.Other(4, "Sigrid");
        far.Send(6, 1, 4L, false);
        // With Face Pictures off, avatars keep their initials, checked as "R" below.
        World.Setting<bool>("Party HUD", "Face Pictures").Value = false;
        World.Wait(0.5f);
        Assert.Contains("x.cybedex.valheim.lanvilin.PartyHud", SeneaLUI.Hud.ExtElements.Elems.Keys);
        Assert.Equal(new[] { "row0", "row1", "row2" }, new[] { "Ragnar", "Astrid", "Sigrid" }.Select(name => Row(name).name));
        Assert.Equal(new[] { "10 m", "25 m", "far" }, new[] { "Ragnar", "Astrid", "Sigrid" }.Select(name => Text(Row(name), "right")));
        Assert.Equal(40f, ((RectTransform)Row("Astrid").Find("health/fill")).sizeDelta.x, 1);
        // Astrid has no mod: her stamina is measured against the most seen.
        foreach (float stamina in new[] { 80f, 40f })
        {
            astrid.m_nview.GetZDO().Set(ZDOVars.s_stamina, stamina);
            World.Wait(0.1f);
        }
        // Seen at 80 and then at 40, her bar is 40 of the 80 peak: half, so 80 wide.
        Assert.Equal(80f, ((RectTransform)Row("Astrid").Find("stamina/fill")).sizeDelta.x, 1);
        Assert.Equal("R", Text(Row("Ragnar"), "avatar/mask/initial"));
        // PvP marks and arrows start hidden; the settings below turn them on.
        Assert.False(Row("Astrid").Find("pvp").gameObject.activeSelf);
        Assert.False(Row("Astrid").Find("arrow").gameObject.activeSelf);

        // Sigrid shares her position; Ragnar walks off.
        List<ZNet.PlayerInfo> list = World.Net.GetPlayerList();
        int at = list.FindIndex(info => info.m_characterID.UserID == 4);
        ZNet.PlayerInfo sigrid = list[at];
        sigrid.m_publicPosition = true;
        sigrid.m_position = new Vector3(0f, 0f, 40f);
        list[at] = sigrid;
        // Ragnar walks to 60 m, Astrid moves to 25 m off to the side, and Sigrid's shared position
        // is 40 m ahead. The order becomes Astrid, Sigrid, Ragnar.
        far.Body.transform.position = new Vector3(0f, 0f, 60f);
        astrid.transform.position = new Vector3(25f, 0f, 0f);
        World.Setting<bool>("Party HUD", "Show PvP Status").Value = true;
        World.Setting<bool>("Party HUD", "Show Direction").Value = true;
        World.Setting<bool>("Party HUD", "Show Health").Value = false;
        World.Setting<bool>("Party HUD", "Show Distance").Value = false;
        new GameObject("GameCamera").AddComponent<GameCamera>();
        World.Wait(0.5f);
        Assert.Equal(new[] { "row0", "row1", "row2" }, new[] { "Astrid", "Sigrid", "Ragnar" }.Select(name => Row(name).name));
        Assert.Equal("40 m", Text(Row("Sigrid"), "right"));
        Assert.True(Row("Astrid").Find("pvp").gameObject.activeSelf);
        Assert.False(Row("Ragnar").Find("pvp").gameObject.activeSelf);
        // Astrid, off along x, gets an arrow at 270 degrees; Ragnar, straight along z, gets 0.
        Assert.Equal(270f, Row("Astrid").Find("arrow").localRotation.eulerAngles.z, 1);
        Assert.Equal(0f, Row("Ragnar").Find("arrow").localRotation.eulerAngles.z, 1);
        Assert.False(Row("Astrid").Find("health").gameObject.activeSelf);
        Assert.False(Row("Astrid").Find("right").gameObject.activeSelf);

        // One row leaves only the nearest member, Astrid at 25 m.
        World.Setting<int>("Party HUD", "Max Rows").Value = 1;
        World.Wait(0.5f);
        Assert.NotNull(Row("Astrid"));
        Assert.Null(Row("Sigrid"));
        World.Setting<bool>("Party HUD", "Show Party HUD").Value = false;
        World.Wait(0.1f);
        Assert.False(GameObject.Find("LanviLin_PartyHud").transform.Find("rows").gameObject.activeSelf);
    }

    [Fact]
    public void While_the_HUD_is_edited_without_a_party_the_own_row_stands_in()
    {
        // Join with the HUD but no party: the rows stay hidden until the editor opens.
        Mate.Join(hud: true);
        World.Wait(0.5f);
        Assert.False(GameObject.Find("LanviLin_PartyHud").transform.Find("rows").gameObject.activeSelf);
        SeneaLUI.Hud.HudEditor.Open = true;
        try
        {
            World.Wait(0.5f);
            // The own row shows no distance beyond a possible "0 m".
            Assert.Equal("", Text(Row("Bjorn"), "right").Replace("0 m", ""));
            Assert.False(Row("Bjorn").Find("actions").gameObject.activeSelf);
        }
        finally
        {
            // Closed in finally so the static editor flag cannot reach the next test.
            SeneaLUI.Hud.HudEditor.Open = false;
        }
    }

    /// <summary>
    /// A relations provider that answers each profile request at once with an empty-named profile
    /// and records it. The test can then hand a picture to that profile.
    /// </summary>
    private sealed class Relations : Splatform.IRelationsProvider
    {
        public readonly List<Splatform.UserProfile> Asked = new();

        public void GetUserProfileAsync(Splatform.PlatformUserID user, Action<Splatform.IUserProfile> onDone, Action<Splatform.PlatformUserID, Splatform.GetUserProfileFailReason> onFailed)
        {
            var profile = new Splatform.UserProfile(user, "");
            Asked.Add(profile);
            onDone(profile);
        }
    }

    [Fact]
    public void The_avatar_is_the_platform_picture_once_it_comes_else_the_initial()
    {
        // The provider is set after Together and reset to null in finally, so it does not outlast
        // the test.
        var platform = (Splatform.DistributionPlatform)Splatform.PlatformManager.DistributionPlatform;
        var relations = new Relations();
        Mate far = Together(hud: true);
        platform.RelationsProvider = relations;
        try
        {
            Mate.Other(8, "Hild");
            far.Send(6, 1, 8L, false);
            World.Wait(0.5f);
            Assert.Equal("H", Text(Row("Hild"), "avatar/mask/initial"));
            // The platform user id is the peer number as text, and the HUD has asked for her
            // picture exactly once.
            Splatform.UserProfile profile = relations.Asked.Single(asked => asked.PlatformUserID.m_userID == "8");
            Assert.Equal(1, profile.PictureRequests);
            var picture = new Texture2D(8, 8);
            profile.SetProfilePicture(picture);
            World.Wait(0.5f);
            Assert.Same(picture, Row("Hild").Find("avatar/mask/picture").GetComponent<UnityEngine.UI.RawImage>().texture);
            // Once the picture arrives, the initial is cleared.
            Assert.Equal("", Text(Row("Hild"), "avatar/mask/initial"));
            World.Setting<bool>("Party HUD", "Show Avatar").Value = false;
            World.Wait(0.5f);
            Assert.False(Row("Hild").Find("avatar").gameObject.activeSelf);
        }
        finally
        {
            platform.RelationsProvider = null;
        }
    }

    /// <summary>
    /// Face pictures are PNGs named by key, in a folder under BepInEx's config path.
    /// </summary>
    private static string Face(string key) => Path.Combine(Paths.ConfigPath, "SeneaL UI Unlocker Faces", key + ".png");

    [Fact]
    public void A_member_near_enough_gets_a_face_picture_saved_as_PNG_reloaded_and_retaken()
    {
        // Eira's picture from an earlier session: a red 4×4.
        var red = new Texture2D(4, 4);
        for (int i = 0; i < 16; i++) red.SetPixel(i % 4, i / 4, Color.red);
        // Eira's file is written ahead of time. Ragnar's is deleted so that any file found later
        // was taken in this test.
        Directory.CreateDirectory(Path.GetDirectoryName(Face("None_7")));
        File.WriteAllBytes(Face("None_7"), ImageConversion.EncodeToPNG(red));
        File.Delete(Face("None_2"));

        Mate far = Together(hud: true);
        World.Setting<float>("Party HUD", "Face Picture Retake Minutes").Value = 1f;
        Mate.Other(7, "Eira");
        Mate.Spawn(7, "Eira", new Vector3(0f, 0f, 40f));
        far.Send(6, 1, 7L, false);
        // Stepping 61 s passes the one-minute retake time set above.
        Engine.Step(61f);
        World.Wait(0.5f);
        Assert.True(File.Exists(Face("None_2")));
        var loaded = new Texture2D(2, 2);
        Assert.True(ImageConversion.LoadImage(loaded, File.ReadAllBytes(Face("None_2"))));
        Color back = loaded.GetPixel(64, 64);
        Assert.Equal((128, 11, 9, 7), (loaded.width, Mathf.RoundToInt(back.r * 100), Mathf.RoundToInt(back.g * 100), Mathf.RoundToInt(back.b * 100)));
        Texture shown = Row("Ragnar").Find("avatar/mask/picture").GetComponent<UnityEngine.UI.RawImage>().texture;
        Assert.Equal(128, shown.width);
        Texture eira = Row("Eira").Find("avatar/mask/picture").GetComponent<UnityEngine.UI.RawImage>().texture;
        // Eira is 40 m away and keeps the 4×4 red picture loaded from her file, so no initial
        // shows.
        Assert.Equal((4, Color.red), (eira.width, ((Texture2D)eira).GetPixel(1, 1)));
        Assert.Equal("", Text(Row("Eira"), "avatar/mask/initial"));

        // Within the minute nothing is retaken; after it, it is. Eira, beyond the distance, never is.
        File.Delete(Face("None_2"));
        World.Wait(1f);
        Assert.False(File.Exists(Face("None_2")));
        Engine.Step(61f);
        World.Wait(0.1f);
        Assert.True(File.Exists(Face("None_2")));
        Assert.Equal(4, ((Texture2D)Row("Eira").Find("avatar/mask/picture").GetComponent<UnityEngine.UI.RawImage>().texture).width);
    }

    [Fact]
    public void Members_who_do_not_share_their_position_get_a_live_pin_until_they_go_out_of_reach()
    {
        Mate far = Together(map: true);
        World.Wait(0.5f);
        // There is one player pin for Ragnar at his body, and it is not saved. A 0.05 s step is
        // enough for it to follow him.
        Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.Player);
        Assert.Equal(("Ragnar", false, new Vector3(0f, 0f, 10f)), (pin.m_name, pin.m_save, pin.m_pos));
        far.Body.transform.position = new Vector3(5f, 0f, 20f);
        Engine.Step(0.05f);
        Assert.Equal(new Vector3(5f, 0f, 20f), pin.m_pos);

        List<ZNet.PlayerInfo> list = World.Net.GetPlayerList();
        // The first player-list entry is made public: the live pin goes while it is public and
        // returns when it is private again.
        ZNet.PlayerInfo info = list[0];
        info.m_publicPosition = true;
        list[0] = info;
        World.Wait(0.5f);
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Player);
        info.m_publicPosition = false;
        list[0] = info;
        World.Wait(0.5f);
        Assert.Single(Minimap.instance.m_pins, p => p.m_name == "Ragnar");
        // Turning Show Party On Map off removes the pin; it is turned back on before the body
        // goes.
        World.Setting<bool>("Party", "Show Party On Map").Value = false;
        World.Wait(0.5f);
        Assert.Empty(Minimap.instance.m_pins);
        World.Setting<bool>("Party", "Show Party On Map").Value = true;
        World.Wait(0.5f);
        // Without a body there is no pin, yet Ragnar stays a member.
        UnityEngine.Object.Destroy(far.Body.gameObject);
        World.Wait(0.5f);
        Assert.Empty(Minimap.instance.m_pins);
        Assert.NotNull(Member(Mate.Id));
    }

    [Fact]
    public void Exploration_and_new_pins_are_shared_with_the_members_as_set()
    {
        Mate far = Together(map: true);
        World.Setting<bool>("Party", "Share New Pins With Party").Value = true;
        // Each 2.1 s wait after a move gives the sharing time to run. The move to 200 is sent with
        // radius 100, the move to 210 sends nothing, and the move to 230 is sent again.
        World.Player.transform.position = new Vector3(200f, 0f, 0f);
        World.Wait(2.1f);
        Minimap map = Minimap.instance;
        // Cave, an icon pin, is shared with its type as an int. Grave, a death pin, is not, and
        // neither is Mine, added with sharing off.
        map.AddPin(new Vector3(1f, 0f, 2f), Minimap.PinType.Icon3, "Cave", true, false);
        map.AddPin(new Vector3(3f, 0f, 2f), Minimap.PinType.Death, "Grave", true, false);
        World.Player.transform.position = new Vector3(210f, 0f, 0f);
        World.Wait(2.1f);
        World.Setting<bool>("Party", "Share New Pins With Party").Value = false;
        map.AddPin(new Vector3(5f, 0f, 2f), Minimap.PinType.Icon0, "Mine", true, false);
        World.Player.transform.position = new Vector3(230f, 0f, 0f);
        World.Wait(2.1f);
        Assert.Equal(new[] { (1, 200f, 100f, 0, (string)null), (2, 1f, 0f, 3, "Cave"), (1, 230f, 100f, 0, null) },
            far.Share.Select(got => ((int)got.Kind, got.At.x, got.Radius, got.Type, got.Name)));

        // From Ragnar: exploration with the radius clamped, and a pin once, as his; each only while its setting is on here.
        var explore = new ZPackage();
        explore.Write((byte)1);
        explore.Write(new Vector3(3000f, 0f, 0f));
        // Radius 2000 is clamped: 400 m out from the centre is explored, 700 m is not.
        explore.Write(2000f);
        far.Raw(Mate.ShareRpc, explore);
        for (int i = 0; i < 3; i++)
        {
            var pin = new ZPackage();
            pin.Write((byte)2);
            pin.Write(new Vector3(-50f, 0f, 9f));
            pin.Write((int)Minimap.PinType.Icon2);
            pin.Write(i == 2 ? "Camp2" : "Camp");
            far.Raw(Mate.ShareRpc, pin);
            // The setting turns on after the first send and off after the second. Exactly one Camp
            // pin results, and Camp2, sent with the setting off, never appears.
            World.Setting<bool>("Party", "Share New Pins With Party").Value = i == 0;
            World.Wait(0.2f);
        }
        Assert.True(map.IsExplored(new Vector3(3400f, 0f, 0f)));
        Assert.False(map.IsExplored(new Vector3(3700f, 0f, 0f)));
        Minimap.PinData shared = map.m_pins.Single(p => p.m_name.StartsWith("Camp"));
        // The one pin kept is named Camp, owned by Ragnar's peer id, saved and not checked.
        Assert.Equal(("Camp", Mate.Id, "None_2", true, false), (shared.m_name, shared.m_ownerID, shared.m_author.ToString(), shared.m_save, shared.m_checked));

        // With exploration sharing off here, Ragnar's next area is not applied.
        World.Setting<bool>("Party", "Share Exploration With Party").Value = false;
        explore = new ZPackage();
        explore.Write((byte)1);
        explore.Write(new Vector3(-3000f, 0f, 0f));
        explore.Write(100f);
        far.Raw(Mate.ShareRpc, explore);
        World.Wait(0.2f);
        Assert.False(map.IsExplored(new Vector3(-3000f, 0f, 0f)));
    }
}
