using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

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
        /// <summary>
        /// Returning false skips the game's flash. While Bind has not run yet, the entry is null
        /// and the game's behaviour is kept.
        /// </summary>
        private static bool Prefix() => _flash == null || _flash.Value;
    }

    // Every `GameCamera.AddShake` in the game.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
    internal static class ShakePatch
    {
        /// <summary>
        /// Returning false drops the shake before the camera sees it. A null entry keeps the game's
        /// behaviour.
        /// </summary>
        private static bool Prefix() => _shake == null || _shake.Value;
    }

    // After SmokeRenderer's LateUpdate, each of its chunked particle systems has its renderer
    // switched to match the setting; the smoke itself keeps being simulated either way.
    [HarmonyPatch]
    internal static class SmokePatch
    {
        /// <summary>
        /// This looks up the parameterless LateUpdate by name. If it is not found, Prepare returns
        /// false and Harmony skips this patch rather than failing to load.
        /// </summary>
        private static readonly MethodInfo Target =
            typeof(SmokeRenderer).GetMethod("LateUpdate", AccessTools.all, null, System.Type.EmptyTypes, null);

        private static readonly AccessTools.FieldRef<SmokeRenderer, System.Collections.IDictionary> Chunks =
            typeof(SmokeRenderer).GetField("m_chunkedParticleSystems", AccessTools.all) == null
                ? null
                : AccessTools.FieldRefAccess<SmokeRenderer, System.Collections.IDictionary>("m_chunkedParticleSystems");

        /// <summary>
        /// Harmony calls Prepare before patching. False leaves SmokeRenderer unpatched when either
        /// the method or the field is missing.
        /// </summary>
        private static bool Prepare() => Target != null && Chunks != null;

        private static MethodBase TargetMethod() => Target;

        private static void Postfix(SmokeRenderer __instance)
        {
            bool show = _smoke == null || _smoke.Value;
            // Values are read as plain objects. Entries that are not Components, or that carry no
            // ParticleSystemRenderer, are passed over.
            foreach (object system in Chunks(__instance).Values)
            {
                Component cs = system as Component;
                ParticleSystemRenderer r = cs == null ? null : cs.GetComponent<ParticleSystemRenderer>();
                // The renderer is written only when it differs, so an unchanged setting costs no
                // write each frame.
                if (r != null && r.enabled != show) r.enabled = show;
            }
        }
    }

    // Each smoke puff's renderer is set to match the setting after every update of the puff.
    [HarmonyPatch]
    internal static class SmokePuffPatch
    {
        private static AccessTools.FieldRef<Smoke, MeshRenderer> _renderer;

        private static readonly MethodInfo Target = typeof(Smoke).GetMethod("CustomUpdate", AccessTools.all);

        private static readonly FieldInfo Renderer = typeof(Smoke).GetField("m_mr", AccessTools.all);

        private static bool Prepare()
        {
            // The accessor is built only after the field is known to be a MeshRenderer. Postfix
            // therefore never runs with _renderer unset.
            if (Target == null || Renderer == null || Renderer.FieldType != typeof(MeshRenderer)) return false;
            _renderer = AccessTools.FieldRefAccess<Smoke, MeshRenderer>(Renderer);
            return true;
        }

        private static MethodBase TargetMethod() => Target;

        private static void Postfix(Smoke __instance)
        {
            bool show = _smoke == null || _smoke.Value;
            MeshRenderer r = _renderer(__instance);
            if (r != null && r.enabled != show) r.enabled = show;
        }
    }
}
