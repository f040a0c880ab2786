using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Keeps SeneaL UI's pinned recipe list in the character's own data instead of one list
    /// shared by every character: the character's stored list is put into SeneaL UI's
    /// setting when the character is loaded, and every change is stored back with it.
    /// </summary>
    internal sealed class RecipePinsPerCharacter
    {
        private const string DataKey = "cybedex.lanvilin.pins";

        private static readonly Type SeneaLPlugin = TypeLookup.Find("SeneaLUI.Plugin");
        private static readonly System.Reflection.PropertyInfo CraftPins =
            SeneaLPlugin == null ? null : AccessTools.Property(SeneaLPlugin, "CraftPins");

        private readonly ConfigEntry<bool> _enabled;
        private ConfigEntry<string> _pins;
        private Player _for;

        public static bool Available => CraftPins != null;

        public RecipePinsPerCharacter(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Interface", "Recipe Pins Per Character", true,
                "Keep a separate list of pinned recipes for each character instead of SeneaL UI's one list for all.");
        }

        public void Tick()
        {
            if (!_enabled.Value) return;
            if (_pins == null)
            {
                _pins = CraftPins?.GetValue(null, null) as ConfigEntry<string>;
                if (_pins == null) return;
                // A pin made or cleared is the current character's to keep.
                _pins.SettingChanged += (_, _) => Store();
            }

            Player player = Player.m_localPlayer;
            if (player == null || ReferenceEquals(player, _for)) return;
            _for = player;

            // A character with a list of its own gets it back; otherwise it keeps the current one.
            if (player.m_customData.TryGetValue(DataKey, out string own)) _pins.Value = own;
            else Store();
        }

        private void Store()
        {
            Player player = Player.m_localPlayer;
            if (_enabled.Value && player != null && ReferenceEquals(player, _for))
                player.m_customData[DataKey] = _pins.Value;
        }
    }
}
