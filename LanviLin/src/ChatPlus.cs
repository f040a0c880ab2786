/*
 * Adds party and direct messages that travel between players over one routed RPC, and sets how
 * long the chat window stays up. Tick is called repeatedly. On each call it applies the hide
 * delay, registers the receive handler again whenever the routed RPC instance is replaced, and
 * adds the /p, /dm and /r console commands on the first call. Every sender goes through Send,
 * which writes a kind byte and the text. Receive reads them back in the same order, drops party
 * messages from people outside the party, and records who sent the last direct message so /r can
 * answer. Both sides print through Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>The chat window: an adjustable hide delay, and party and direct messages.</summary>
internal sealed class ChatPlus
{
    /// <summary>
    /// The kind travels as the first byte of every package, and Receive casts it straight back, so
    /// these values must match on both ends.
    /// </summary>
    private enum Kind : byte { Party = 1, Direct = 2 }

    private const string Section = "Chat";
    /// <summary>
    /// Sender and receiver use the same RPC name, so only players running this code can exchange
    /// these messages.
    /// </summary>
    private const string Rpc = "cybedex.lanvilin.chat";

    private readonly Party _party;
    private readonly ConfigEntry<float> _hideDelay;
    private readonly ConfigEntry<bool> _alwaysShown;
    private readonly ConfigEntry<bool> _commands;

    private ZRoutedRpc _registered;
    private bool _commandsAdded;
    /// <summary>
    /// UserID of whoever sent the last direct message; it stays at its default until one arrives,
    /// and Reply looks it up again in the live player list.
    /// </summary>
    private long _lastFrom;

    public ChatPlus(ConfigFile cfg, Party party)
    {
        _party = party;
        _hideDelay = cfg.Bind(Section, "Chat Hide Seconds", 10f, new ConfigDescription("How long the chat window stays up after a message; the game's own is 10.", new AcceptableValueRange<float>(2f, 120f)));
        _alwaysShown = cfg.Bind(Section, "Keep Chat Shown", false, "Keep the chat window up all the time.");
        _commands = cfg.Bind(Section, "Party And Direct Messages", true, "Chat commands /p message (to your party) and /dm name message, /r message (to one player); both players need this mod.");
    }

    public void Tick()
    {
        Chat chat = Chat.instance;
        if (chat != null)
        {
            // Keep Chat Shown works by using a delay of a million seconds instead of a separate
            // flag; the comparison below writes the field only when it differs.
            float want = _alwaysShown.Value ? 1000000f : _hideDelay.Value;
            if (!Mathf.Approximately(chat.m_hideDelay, want))
                chat.m_hideDelay = want;
            // While the HUD is being edited, resetting the hide timer on every tick keeps the chat
            // window visible so it can be placed.
            if (SeneaLHud.Editing(ElementMode.Hud))
                chat.m_hideTimer = 0f;
        }

        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Comparing references registers the handler exactly once for each routed RPC instance,
        // including a new one created later.
        if (rpc != null && !ReferenceEquals(rpc, _registered))
        {
            _registered = rpc;
            rpc.Register<ZPackage>(Rpc, Receive);
        }

        if (!_commandsAdded)
        {
            // The flag is set before the commands are built, so they are created only once.
            _commandsAdded = true;
            new Terminal.ConsoleCommand("p", "[message] Send a message to your party (players with SeneaL UI Unlocker).",
                args => Party(args.ArgsAll));
            new Terminal.ConsoleCommand("dm", "[name] [message] Send a message to one player with SeneaL UI Unlocker.",
                args =>
                {
                    // Args[0] is the command word, so /dm needs a name and at least one word; the
                    // remaining words are joined again with single spaces.
                    if (args.Length < 3) { Line(Lang.T("ChatPlus.UseDm", "Use /dm name message")); return; }
                    Direct(args.Args[1], string.Join(" ", args.Args.Skip(2)));
                });
            new Terminal.ConsoleCommand("r", "[message] Answer the last direct message.",
                args => Reply(args.ArgsAll));
        }
    }

    private void Party(string text)
    {
        // Reply goes through Direct, so all three commands depend on this setting and on the
        // server's Party rule.
        if (!_commands.Value || !ServerRules.Allows("Party")) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        // Only members flagged as having the mod receive the message; the sender sees their own
        // copy from the Show call below, not through the RPC.
        List<PartyMember> modded = _party.Members.Values.Where(member => member.HasMod).ToList();
        if (modded.Count == 0) { Line(Lang.T("ChatPlus.NobodyInParty", "Nobody in your party has SeneaL UI Unlocker to read party chat")); return; }
        foreach (PartyMember member in modded) Send(member.Peer, Kind.Party, text);
        Show(Kind.Party, Player.m_localPlayer.GetPlayerName(), text);
    }

    private void Direct(string name, string text)
    {
        if (!_commands.Value || !ServerRules.Allows("Party") || ZNet.instance == null) return;
        ZNet.PlayerInfo target = ZNet.instance.GetPlayerList().FirstOrDefault(info => info.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // When no name matches, FirstOrDefault yields a default entry whose m_name is null; that
        // null is the not-found test.
        if (target.m_name == null) { Line(Lang.F("ChatPlus.NoPlayer", "No player named {0} is online", name)); return; }
        Send(target.m_characterID.UserID, Kind.Direct, text);
        Show(Kind.Direct, Lang.F("ChatPlus.To", "To {0}", target.m_name), text);
    }

    private void Reply(string text)
    {
        // The stored sender ID is turned back into a current name, so /r fails once that player is
        // no longer listed.
        string name = ZNet.instance == null ? null : ZNet.instance.GetPlayerList().Where(info => info.m_characterID.UserID == _lastFrom).Select(info => info.m_name).FirstOrDefault();
        if (name == null) { Line(Lang.T("ChatPlus.NobodyToAnswer", "Nobody to answer")); return; }
        Direct(name, text);
    }

    private static void Send(long peer, Kind kind, string text)
    {
        if (ZRoutedRpc.instance == null) return;
        ZPackage package = new();
        package.Write((byte)kind);
        package.Write(text.Length > 500 ? text.Substring(0, 500) : text);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, package);
    }

    private void Receive(long sender, ZPackage package)
    {
        try
        {
            // The read order must mirror Send: the kind byte first, then the string.
            Kind kind = (Kind)package.ReadByte();
            string text = package.ReadString();
            // A sender missing from the player list is shown as "?".
            string name = ZNet.instance == null ? "?" : (ZNet.instance.GetPlayerList().Where(info => info.m_characterID.UserID == sender).Select(info => info.m_name).FirstOrDefault() ?? "?");
            // A party message from someone who is not in the local party is discarded.
            if (kind == Kind.Party && !_party.Members.ContainsKey(sender)) return;
            if (kind == Kind.Direct) { _lastFrom = sender; name = Lang.F("ChatPlus.From", "From {0}", name); }
            Show(kind, name, text);
        }
        catch (Exception) { }
    }

    private static void Show(Kind kind, string name, string text)
    {
        string tag = kind == Kind.Party ? Lang.T("ChatPlus.Party", "Party") : Lang.T("ChatPlus.Message", "Message");
        string colour = kind == Kind.Party ? "#6fcfb0" : "#d39be8";
        if (Chat.instance != null) Chat.instance.AddString($"<color={colour}>[{tag}] {Plain(name)}</color>: {Plain(text)}");
        // Resetting the hide timer makes a hidden chat window show again for the new line.
        if (Chat.instance != null) Chat.instance.m_hideTimer = 0f;
    }

    private static string Plain(string value)
    {
        // Each '<' is wrapped in noparse so names and message text show as typed instead of acting
        // as rich-text tags.
        return (value ?? "").Replace("<", "<noparse><</noparse>");
    }

    private static void Line(string text)
    {
        // Local notices, such as usage hints and errors, in a muted colour; they are never sent.
        if (Chat.instance != null) Chat.instance.AddString($"<color=#a99c86>{text}</color>");
    }
}
