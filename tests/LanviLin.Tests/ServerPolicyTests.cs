/*
 * Checks how the mod treats the "SeneaLUI_Policy" package a server sends. The package holds a
 * format number, a version string, a pair count and that many key and value strings. When the fill
 * setting is on and the format is 1, keys the server leaves out are filled from the player's own
 * settings before SeneaL UI reads the rules. Otherwise, or when the package cannot be read, the
 * package goes on as sent. Each test sends the package from the far peer, then checks
 * Policy.Stated, Policy.Current and the log.
 */
using SeneaLUI.Net;
using Xunit;

namespace LanviLin.Tests;

// A server that runs SeneaL UI answers with its policy package; the rules it leaves out follow the player's own settings.
public class ServerPolicyTests
{
    /// <summary>
    /// Writes the format number, a version string, the pair count (pairs.Length / 2, so four
    /// strings give 2), then every key and value as strings in the order given.
    /// </summary>
    private static ZPackage Rules(int version, params string[] pairs)
    {
        var inner = new ZPackage();
        inner.Write(version);
        inner.Write("1.2.0");
        inner.Write(pairs.Length / 2);
        foreach (string text in pairs)
        {
            inner.Write(text);
        }
        return inner;
    }

    private static void Answer(ZPackage inner)
    {
        World.Join();
        World.Far.Invoke("SeneaLUI_Policy", inner);
        // Half a second is enough for the answer to be handled on the joined side.
        World.Wait(0.5f);
    }

    [Fact]
    public void Unstated_rules_are_filled_from_own_settings_and_stated_ones_kept()
    {
        World.Start();
        World.Setting<float>("Unlocked Limits", "Max Quick Stack Range").Value = 30f;
        // The server states only "slots" and "wallet". Every other key in Policy.Stated comes from
        // the player's own settings.
        Answer(Rules(1, "slots", "40", "wallet", "0"));
        Assert.Equal("40", Policy.Stated["slots"]);
        Assert.Equal("0", Policy.Stated["wallet"]);
        Assert.Equal("1", Policy.Stated["fromchests"]);
        // The player's 30f range is written as the string "30".
        Assert.Equal("30", Policy.Stated["stackrange"]);
        Assert.Equal("0", Policy.Stated["recycleown"]);
        Assert.Equal(40, Policy.Current.Slots);
        Assert.True(Policy.Current.QuickStack);
        // With a server policy in force, the unlock stays off even though the rules came in.
        Assert.False(Plugin.Unlock.IsUnlocked);
        Assert.Contains(World.Log, line => line.StartsWith("The SeneaL UI server does not state fromchests, chestrange"));
    }

    /// <summary>
    /// Three cases leave the package untouched: one that states "locked", the fill setting turned
    /// off, and format 0. "clock" in the other rows is only an ordinary stated key.
    /// </summary>
    [Theory]
    [InlineData(true, 1, "locked")]
    [InlineData(false, 1, "clock")]
    [InlineData(true, 0, "clock")]
    public void The_package_passes_untouched_when_locked_turned_off_or_unknown(bool fill, int version, string key)
    {
        World.Start();
        World.Setting<bool>("General", "Own Settings For Unstated Server Rules").Value = fill;
        Answer(Rules(version, "slots", "40", key, "1"));
        Assert.DoesNotContain("fromchests", Policy.Stated.Keys);
    }

    [Fact]
    public void A_broken_package_is_passed_on_as_it_came()
    {
        World.Start();
        var inner = new ZPackage();
        inner.Write(1);
        inner.Write("1.2.0");
        // The count claims three pairs, but only one string follows, so reading runs out.
        inner.Write(3);
        inner.Write("slots");
        World.Join();
        World.Far.Invoke("SeneaLUI_Policy", inner);
        World.Wait(0.2f);
        Assert.Contains(World.Log, line => line.StartsWith("Could not read which rules the SeneaL UI server states"));
        // Policy.State stays Asking, so no policy was taken from the broken package.
        Assert.Equal(Policy.PolicyState.Asking, Policy.State);
    }
}
