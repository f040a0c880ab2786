/*
 * Forwards look calls for HUD editor elements (grow, look settings, tooltips, text scale and a
 * per-call tick) to one IElementLooks object, created on first use through WindowAdditions. If
 * creating it throws, every forwarding call does nothing and TextScale returns 1. Ids passed to
 * Own build a set that each Tick hands to that object.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
    internal static class ElementLook
    {
        private static IElementLooks _looks;
        /// <summary>
        /// Set before the creation attempt, so a failed attempt is never retried. Whatever results,
        /// null or not, is cached.
        /// </summary>
        private static bool _tried;

        public static ConfigEntry<string> Kept { get; private set; }

        public static void Bind(ConfigFile cfg)
        {
            Kept = cfg.Bind("HUD Editor", "Element Look Settings", "",
                new ConfigDescription(
                    "Look settings of this mod's HUD editor elements that SeneaL UI does not save itself, kept by the mod.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
        }

        public static void SetGrow(string id, int grow) => Looks()?.SetGrow(id, grow);
        public static void SetLooks(IReadOnlyDictionary<string, string> looks) => Looks()?.SetLooks(looks);
        public static void Tip(RectTransform rect, string title, string body) => Looks()?.Tip(rect, title, body);

        /// <summary>Mark an element as scaling its own text, so the shared pass leaves it alone.</summary>
        public static void Own(string id) => SelfScaled.Add(id);
        /// <summary>
        /// Falls back to 1, meaning unscaled, when no looks object exists.
        /// </summary>
        public static float TextScale(string id) => Looks()?.TextScale(id) ?? 1;

        public static void Tick() => Looks()?.Tick(SelfScaled);

        /// <summary>
        /// Ordinal comparison matches ids case-sensitively. Repeated Own calls add an id only once.
        /// </summary>
        private static readonly HashSet<string> SelfScaled =
            new HashSet<string>(StringComparer.Ordinal);

        private static IElementLooks Looks()
        {
            if (_tried) return _looks;
            _tried = true;
            try { _looks = CreateLooks(); }
            catch (Exception) { _looks = null; }
            return _looks;
        }

        /// <summary>
        /// Built here on first use, behind an interface, because the window's classes are reached only
        /// through reflection.
        /// </summary>
        private static IElementLooks CreateLooks() => (IElementLooks)WindowAdditions.Create("ElementLooks");
    }
}
