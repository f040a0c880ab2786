// Stand-in for the mod DadsFPP (BepInEx GUID com.dadisbored.dadsfpp): its plugin and its first-person camera, which holds the game's camera at the character's eye unless it flies free.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DadsFPP
{
    [BepInPlugin("com.dadisbored.dadsfpp", "DadsFPP", "1.0.0")]
    public class DadsFppPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.dadisbored.dadsfpp").CreateClassProcessor(typeof(CameraPatch)).Patch();

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        internal static class CameraPatch
        {
            private static void Postfix(GameCamera __instance) =>
                FirstPersonCamera.Update(__instance, __instance.m_camera, Player.m_localPlayer, false);
        }
    }

    public static class FirstPersonCamera
    {
        /// <summary>Whether the player has switched to first person.</summary>
        public static bool On;

        /// <summary>In first person, puts the camera at the character's eye, looking where the character looks; a free-flying camera is left where it is.</summary>
        public static void Update(GameCamera gameCamera, Camera camera, Player player, bool freeFly)
        {
            if (!On || freeFly || gameCamera == null || player == null || player.m_eye == null) return;
            gameCamera.transform.position = player.m_eye.position;
            gameCamera.transform.rotation = player.m_eye.rotation;
        }
    }
}
