/*
 * Tests how the unlock settles after a join through SeneaL UI's Policy: with no answer from the
 * server, with limited settings, with the unlock off and with a longer wait. Settings set before
 * World.Join apply from the join on. Changes made later take effect at once, with no frame run.
 */
using System.Linq;
using SeneaLUI.Hud;
using SeneaLUI.Net;
using Xunit;

namespace LanviLin.Tests;

public class UnlockTests
{
    /// <summary>
    /// The text of the top-left message told on unlock.
    /// </summary>
    private const string Notice = "SeneaL UI features unlocked on this server";

    /// <summary>
    /// With the default settings the state is still Asking at 4.5 seconds; by 5.5 it is unlocked
    /// with no limits, one top-left notice and no popup.
    /// </summary>
    [Fact]
    public void A_server_without_SeneaL_UI_is_unlocked_after_the_wait()
    {
        World.Start();
        World.Join();
        World.Wait(4.5f);
        Assert.Equal(Policy.PolicyState.Asking, Policy.State);
        World.Wait(1f);
        Assert.True(Policy._free);
        Assert.Null(Policy.Current);
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.Equal(new[] { Notice }, World.Messages);
        Assert.Equal(MessageHud.MessageType.TopLeft, World.Player.Messages[0].Type);
        Assert.Empty(NoticeModal.Shown);
    }

    /// <summary>
    /// The wallet off and 48 slots give a limited Policy with those values and the defaults
    /// elsewhere; turning the unlock off drops the slots to 32.
    /// </summary>
    [Fact]
    public void Limited_settings_grant_the_players_own_rules_and_changes_regrant()
    {
        World.Start();
        World.Setting<bool>("Unlocked Features", "Wallet").Value = false;
        World.Setting<int>("Unlocked Limits", "Max Inventory Slots").Value = 48;
        World.Join();
        World.Wait(6f);
        Assert.False(Policy._free);
        Assert.Equal(48, Policy.Current.Slots);
        Assert.False(Policy.Current.Wallet);
        Assert.True(Policy.Current.FromChests);
        Assert.Equal(Policy.RadarMode.On, Policy.Current.Radar);
        Assert.Empty(NoticeModal.Shown);

        World.Setting<int>("Unlocked Limits", "Max Inventory Slots").Value = 40;
        World.Setting<RadarUnlock>("Unlocked Limits", "Radar").Value = RadarUnlock.Minimap_Only;
        Assert.Equal(40, Policy.Current.Slots);
        Assert.Equal(Policy.RadarMode.MinimapOnly, Policy.Current.Radar);

        World.Setting<bool>("General", "Unlock SeneaL UI").Value = false;
        Assert.Equal(32, Policy.Current.Slots);
        Assert.False(Plugin.Unlock.IsUnlocked);
    }

    /// <summary>
    /// With the popup not hidden, it shows once and no notice is told.
    /// </summary>
    [Fact]
    public void Unlock_off_lets_SeneaL_UI_settle_as_with_no_answer()
    {
        World.Start();
        World.Setting<bool>("General", "Unlock SeneaL UI").Value = false;
        World.Setting<bool>("General", "Hide No SeneaL UI Popup").Value = false;
        World.Join();
        World.Wait(6f);
        Assert.Equal(Policy.PolicyState.Vanilla, Policy.State);
        Assert.Equal(32, Policy.Current.Slots);
        Assert.Empty(World.Messages);
        Assert.Single(NoticeModal.Shown);

        // Turned on again after settling, the unlock is granted then.
        World.Setting<bool>("General", "Unlock SeneaL UI").Value = true;
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.True(Policy._free);
    }

    /// <summary>
    /// A 10 second wait is still asking at 9 seconds and has unlocked by 10.5; the notice setting
    /// is off, so only the popup is seen.
    /// </summary>
    [Fact]
    public void The_popup_is_hidden_or_shown_as_set_and_the_wait_follows_its_setting()
    {
        World.Start();
        World.Setting<bool>("General", "Hide No SeneaL UI Popup").Value = false;
        World.Setting<bool>("General", "Unlock Notice").Value = false;
        World.Setting<float>("General", "Wait For Server Seconds").Value = 10f;
        World.Join();
        World.Wait(9f);
        Assert.False(Plugin.Unlock.IsUnlocked);
        Assert.Equal(Policy.PolicyState.Asking, Policy.State);
        World.Wait(1.5f);
        Assert.True(Plugin.Unlock.IsUnlocked);
        Assert.Equal(new[] { SeneaLUI.Core.Loc.SrvNoModTitle }, NoticeModal.Shown.Select(shown => shown.Title));
        Assert.Empty(World.Messages);
    }
}
