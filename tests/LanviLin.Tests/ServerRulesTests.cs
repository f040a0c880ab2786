/*
 * Checks the mod's own rules exchange, in which the host tells players which features they may
 * use. A rules package holds format 1, a count, then a key string and an allowed bool for each
 * rule, and an empty package is a request for them. The host answers each request and pushes a new
 * package whenever an "Allow" setting changes, while keeping every feature itself. A joined player
 * sends a request and then follows the answer. Denied features go off in ServerRules.Allows and
 * Policy.Current, and denying "Unlock" keeps SeneaL UI limited. Packages of another format or cut
 * short are ignored.
 */
using System.Collections.Generic;
using SeneaLUI.Net;
using Xunit;

namespace LanviLin.Tests;

// The host decides which of the mod's features its players may use.
public class ServerRulesTests
{
    private const string Rpc = "cybedex.lanvilin.rules";

    /// <summary>
    /// Fails the test unless the package is format 1, then reads the count and one key/bool pair
    /// per rule into a dictionary.
    /// </summary>
    private static Dictionary<string, bool> Read(ZPackage package)
    {
        var rules = new Dictionary<string, bool>();
        Assert.Equal(1, package.ReadInt());
        for (int count = package.ReadInt(); count > 0; count--)
        {
            rules[package.ReadString()] = package.ReadBool();
        }
        return rules;
    }

    [Fact]
    public void The_host_answers_a_joiner_and_pushes_each_change()
    {
        World.Start();
        World.Join(host: true);
        var answers = new List<Dictionary<string, bool>>();
        // The far peer records every rules package it gets, so the count of answers shows how
        // often the host sent.
        World.Far.Register<ZPackage>(Rpc, (_, package) => answers.Add(Read(package)));
        // An empty package is the request a joining player sends.
        World.Far.Invoke(Rpc, new ZPackage());
        World.Wait(0.2f);
        // Far.Update delivers what the host has queued to the far peer.
        World.Far.Update();
        Assert.Single(answers);
        Assert.True(answers[0]["Wallet"]);
        Assert.False(answers[0]["NoFallDamage"]);

        // Changing a setting pushes a second package with no new request.
        World.Setting<bool>("Server Rules", "Allow Wallet").Value = false;
        World.Far.Update();
        Assert.Equal(2, answers.Count);
        Assert.False(answers[1]["Wallet"]);
        // The host itself keeps every feature.
        Assert.True(ServerRules.Allows("Wallet"));
    }

    /// <summary>
    /// Builds a format-1 package from key/allowed pairs. It is internal so other test classes can
    /// send rules too.
    /// </summary>
    internal static ZPackage Rules(params (string Key, bool Allowed)[] rules)
    {
        var package = new ZPackage();
        package.Write(1);
        package.Write(rules.Length);
        foreach ((string key, bool allowed) in rules)
        {
            package.Write(key);
            package.Write(allowed);
        }
        return package;
    }

    [Fact]
    public void A_player_follows_the_hosts_rules()
    {
        World.Start();
        World.Join();
        var asked = new List<int>();
        // The size of each package the player sends is recorded; a request is empty.
        World.Far.Register<ZPackage>(Rpc, (_, package) => asked.Add(package.Size()));
        World.Far.Update();
        // The player's first call is one request of size 0.
        Assert.Equal(new[] { 0 }, asked);

        // Party is not named, so it stays allowed. Clock is allowed explicitly.
        World.Far.Invoke(Rpc, Rules(("Wallet", false), ("Radar", false), ("NoFallDamage", false), ("Clock", true)));
        World.Wait(6f);
        Assert.False(ServerRules.Allows("Wallet"));
        Assert.True(ServerRules.Allows("Clock"));
        Assert.True(ServerRules.Allows("Party"));
        // The log names all three denied features by their display names, but the on-screen
        // message names only Wallet and Radar.
        Assert.Contains("The server runs this mod and turns off: Wallet, Radar, No Fall Damage (Cheat).", World.Log);
        Assert.Equal("This server turns off: Wallet, Radar", World.Messages[0]);
        // Denied features leave the unlock on the player's own rules, without them.
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.False(Policy.Current.Wallet);
        Assert.Equal(Policy.RadarMode.Off, Policy.Current.Radar);
        Assert.True(Policy.Current.Clock);
    }

    [Fact]
    public void A_host_that_denies_the_unlock_leaves_SeneaL_UI_limited()
    {
        World.Start();
        World.Join();
        // Denying "Unlock" leaves the policy state at Vanilla.
        World.Far.Invoke(Rpc, Rules(("Unlock", false)));
        World.Wait(6f);
        Assert.False(Plugin.Unlock.IsUnlocked);
        Assert.Equal(Policy.PolicyState.Vanilla, Policy.State);
        Assert.Contains("The server runs this mod and turns off: Unlocking SeneaL UI.", World.Log);

        // Allowed again, the unlock follows at once.
        World.Far.Invoke(Rpc, Rules(("Unlock", true)));
        // A 0.2 second wait is enough, far below the six seconds the first decision needed.
        World.Wait(0.2f);
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.Contains("The server runs this mod and allows every feature.", World.Log);
    }

    [Fact]
    public void Packages_of_an_unknown_format_or_broken_are_ignored()
    {
        World.Start();
        World.Join();
        // A package of format 0 is dropped without changing anything.
        var unknown = new ZPackage();
        unknown.Write(0);
        World.Far.Invoke(Rpc, unknown);
        // This one claims two rules but holds one key and no bool, so reading fails and the
        // failure is logged.
        var broken = new ZPackage();
        broken.Write(1);
        broken.Write(2);
        broken.Write("Wallet");
        World.Far.Invoke(Rpc, broken);
        World.Wait(0.2f);
        // Wallet was never denied, so neither package took effect.
        Assert.True(ServerRules.Allows("Wallet"));
        Assert.Contains(World.Log, line => line.StartsWith("Could not read the server's rules for this mod ("));
    }
}
