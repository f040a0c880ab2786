using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Three things the game does to the whole player's screen at once, each with its own off switch.
    // All three are on by default, as the game has them.
    internal static class Accessibility
    {
        private static ConfigEntry<bool> _shake;
        private static ConfigEntry<bool> _smoke;
        private static ConfigEntry<bool> _flash;

        public static void Bind(ConfigFile cfg)
        {
            _shake = cfg.Bind("Accessibility", "Camera Shake", true,
                "The camera shakes from hits, explosions and heavy steps, as the game has it; off keeps it still.");
            _smoke = cfg.Bind("Accessibility", "Show Smoke", true,
                "Fires' smoke is drawn, as the game has it. Off hides it, while the smoke itself still gathers under roofs and still smokes you out.");
            _flash = cfg.Bind("Accessibility", "Damage Flash", true,
                "The screen flashes red when you are hurt, as the game has it; off keeps it clear.");
        }

        // The red flash when your health drops.
        [HarmonyPatch(typeof(Hud), nameof(Hud.DamageFlash))]
        internal static class FlashPatch
        {
            private static bool Prefix() => _flash == null || _flash.Value;
        }

        // Every `GameCamera.AddShake` in the game.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
        internal static class ShakePatch
        {
            private static bool Prefix() => _shake == null || _shake.Value;
        }

        // After `SmokeRenderer.LateUpdate`, the renderers of its particle systems are switched on or off;
        // the smoke itself keeps being simulated either way.
        [HarmonyPatch(typeof(SmokeRenderer), nameof(SmokeRenderer.LateUpdate))]
        internal static class SmokePatch
        {
            private static void Postfix(SmokeRenderer __instance)
            {
                var show = _smoke == null || _smoke.Value;
                foreach (var particles in __instance.m_chunkedParticleSystems.Values)
                {
                    var renderer = particles == null ? null : particles.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null && renderer.enabled != show) renderer.enabled = show;
                }
            }
        }
    }
}
