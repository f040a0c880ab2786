using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Keeps a pinned-recipes list per character instead of SeneaL UI's one list for all. The list is
/// stored in the character's custom data; a character without one takes the current list as its own.
/// </summary>
internal sealed class RecipePinsPerCharacter
{
    private readonly ConfigEntry<bool> _enabled;

    // The character's list, stored in its custom data.
    private const string DataKey = "cybedex.lanvilin.pins";
    private ConfigEntry<string>? _pins;
    private Player? _for;

    public RecipePinsPerCharacter(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Interface", "Recipe Pins Per Character", true,
            "Keep a separate list of pinned recipes for each character instead of SeneaL UI's one list for all.");
    }

    // SeneaL UI's own entry for the pinned recipes, reached by reflection.
    private static readonly Type? SeneaLPlugin = TypeLookup.Find("SeneaLUI.Plugin");
    private static readonly PropertyInfo? CraftPins = SeneaLPlugin == null ? null : AccessTools.Property(SeneaLPlugin, "CraftPins");

    /// <summary>True when SeneaL UI's pinned-recipes entry can be reached.</summary>
    public static bool Available => CraftPins != null;

    public void Tick()
    {
        if (!_enabled.Value) return;
        // SeneaL UI's entry is fetched once and the handler is attached once. Until the entry is
        // reached, nothing else runs.
        if (_pins == null)
        {
            _pins = CraftPins?.GetValue(null, null) as ConfigEntry<string>;
            if (_pins == null) return;
            // Every change to SeneaL UI's list is stored for the current character.
            _pins.SettingChanged += (_, _) => Store();
        }

        var player = Player.m_localPlayer;
        if (player == null || player == _for) return;
        // _for is set before anything is loaded, so Store and the change handler write to this
        // character.
        _for = player;
        // Assigning the value raises SettingChanged, which stores the same list back into this
        // character's data. A character with no list adopts the current one.
        if (player.m_customData.TryGetValue(DataKey, out string? data)) _pins.Value = data;
        else Store();
    }

    /// <summary>Store SeneaL UI's current list in the current character's data.</summary>
    private void Store()
    {
        var player = Player.m_localPlayer;
        // Nothing is stored when disabled, or for a character that is not the one the list was
        // loaded for.
        if (_enabled.Value && player != null && player == _for)
            player.m_customData[DataKey] = _pins!.Value;
    }
}
