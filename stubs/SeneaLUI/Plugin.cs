// Stand-in for the mod SeneaL UI (BepInEx GUID seneaL.valheim.ui): its plugin, which asks the server for its policy on each new connection.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin(Guid, "SeneaL UI", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "seneaL.valheim.ui";

        /// <summary>Whether SeneaL UI's interface is up.</summary>
        public static bool Active;

        private void Awake()
        {
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Active = true;
        }

        private void Update()
        {
            Net.Policy.Tick();
            Net.PolicyNotice.Tick();
        }

        private void OnDestroy()
        {
            Active = false;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class ConnectPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer())
                {
                    Net.Policy.Ask(peer.m_rpc);
                }
            }
        }
    }
}
