/*
 * Checks that the mod settings window is built on the main menu only while its setting is on, and
 * that a build marked failed is skipped. It also checks that the menu's Mod Settings button sits
 * right after Settings and opens the window without opening the game's settings. The button is
 * hidden and dropped from the menu's button list when either of its two settings is off.
 */
using BepInEx.Configuration;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests;

// SeneaL UI's mod settings window on the game's main menu, and the menu's button that opens it.
public class MainMenuModSettingsTests
{
    [Fact]
    public void A_new_window_is_built_on_the_main_menu_while_its_setting_is_on()
    {
        World.Start();
        ConfigEntry<bool> on = World.Setting<bool>("General", "Mod Settings On Main Menu");
        on.Value = false;
        ModsView view = Fresh();
        Engine.Step();
        Assert.False(view._built);

        on.Value = true;
        // Clearing the flag first lets the assertion below show that this step, with the setting
        // on, set it again.
        ModsView._cmPatched = false;
        Engine.Step();
        Assert.True(view._built);
        Assert.True(ModsView._cmPatched);
        Assert.False(view._open);
        Assert.False(view._window.gameObject.activeSelf);

        // A window whose build failed in SeneaL UI is left alone.
        view = Fresh();
        view._failed = true;
        Engine.Step();
        Assert.False(view._built);
        Fresh();
    }

    [Fact]
    public void The_Mod_Settings_button_under_Settings_opens_the_window_and_follows_both_settings()
    {
        World.Start();
        Transform list = World.Menu.m_menuList.transform;
        Transform button = list.Find("SeneaL UI Mod Settings");
        Assert.Equal(list.Find("Settings").GetSiblingIndex() + 1, button.GetSiblingIndex());
        Assert.Equal("Mod Settings", button.GetComponentInChildren<TMP_Text>().text);
        Assert.Contains(button.GetComponent<Button>(), World.Menu.m_menuButtons);
        ModsView.Hide();
        button.GetComponent<Button>().onClick.Invoke();
        Assert.True(ModsView.Open);
        Assert.False(World.Menu.m_settingsOpen);
        ModsView.Hide();

        // Either setting alone switched off hides the button and takes it out of the menu's button
        // list, and switching it back on shows it again.
        foreach (string key in new[] { "Mod Settings Button On Main Menu", "Mod Settings On Main Menu" })
        {
            ConfigEntry<bool> setting = World.Setting<bool>("General", key);
            setting.Value = false;
            Engine.Step();
            Assert.False(button.gameObject.activeSelf);
            Assert.DoesNotContain(button.GetComponent<Button>(), World.Menu.m_menuButtons);
            setting.Value = true;
            Engine.Step();
            Assert.True(button.gameObject.activeSelf);
        }
        // Toggling the settings must show and hide the one button rather than adding a new button
        // each time.
        Assert.Single(list.GetComponentsInChildren<Button>(), b => b.gameObject.name == "SeneaL UI Mod Settings");
    }

    /// <summary>SeneaL UI makes its window again, as on a new visit to the menu.</summary>
    private static ModsView Fresh()
    {
        Object.Destroy(ModsView._i.gameObject);
        return ModsView.Ensure();
    }
}
