using HarmonyLib;

namespace LanviLin;

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
[HarmonyAfter("seneaL.valheim.ui")]
internal static class ConnectionPatch
{
    // Runs on clients once the connection's own setup has run.
    private static void Postfix(ZNet __instance)
    {
        if (!__instance.IsServer())
        {
            Plugin.Unlock?.Asked();
        }
    }
}
