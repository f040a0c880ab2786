using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Item names the auto-pickup should leave lying where they are. Applies only to auto-pickup, so you
    // can still grab one by hand when you do want it. `ItemDrop.CanPickup` is refused only while
    // `Player.AutoPickup` runs. Entries may be item tokens, their shown names, or prefab names.
    internal static class AutoPickupIgnore
    {
        private static ConfigEntry<string> _ignored;
        private static bool _inAutoPickup;
        private static HashSet<string> _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> ShownCache = new Dictionary<string, string>();
        private static HashSet<string> _labels, _labelsFor;

        public static void Bind(ConfigFile cfg)
        {
            _ignored = cfg.Bind("Auto Pickup", "Never Auto Pickup", "",
                "Items auto-pickup leaves on the ground; you can still pick them up by hand.");
            _ignored.SettingChanged += (_, _) => _set = SettingsPage.Split(_ignored.Value);
            _set = SettingsPage.Split(_ignored.Value);
        }

        private static string Shown(string token)
        {
            if (!ShownCache.TryGetValue(token, out var shown))
            {
                shown = Localization.instance == null ? token : Localization.instance.Localize(token);
                ShownCache[token] = shown;
            }
            return shown;
        }

        private static HashSet<string> Labels()
        {
            // Rebuilt whenever the list itself is replaced.
            if (!ReferenceEquals(_labelsFor, _set))
            {
                _labelsFor = _set;
                _labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in _set)
                    if (entry.StartsWith("$", StringComparison.Ordinal)) _labels.Add(Shown(entry));
            }
            return _labels;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        internal static class AutoPickupPatch
        {
            private static void Prefix() => _inAutoPickup = true;
            private static void Finalizer() => _inAutoPickup = false;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
        internal static class CanPickupPatch
        {
            private static void Postfix(ItemDrop __instance, ref bool __result)
            {
                if (!_inAutoPickup || !__result || _set.Count == 0 || !ServerRules.Allows("AutoPickupIgnore")) return;
                var data = __instance.m_itemData;
                if (data == null) return;
                // By english name or by prefab; shown names too, so the option works in any language.
                if (_set.Contains(data.m_shared.m_name) || Labels().Contains(Shown(data.m_shared.m_name))
                    || data.m_dropPrefab != null && _set.Contains(data.m_dropPrefab.name)) __result = false;
            }
        }
    }
}
