using HarmonyLib;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;

namespace LanviLin
{
    /// Watches the hover name after the game's HUD update, ahead of SeneaL UI's own patch, and whenever the hover text
    /// changes resets the hover rig's auto timer so the new hover shows at once.
    internal static class HoverSettle
    {
        private static string _last;

        public static void Patch(Harmony harmony)
        {
            _ = HudRoot.RigHover;
            HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(HoverSettle), nameof(BeforeSeneaL)));
            postfix.priority = Priority.First;
            postfix.before = new[] { "seneaL.valheim.ui" };
            harmony.Patch(AccessTools.Method(typeof(Hud), "Update"), postfix: postfix);
        }

        private static void BeforeSeneaL(Hud __instance)
        {
            string now = __instance.m_hoverName == null ? null : __instance.m_hoverName.text;
            if (now == _last) return;    // same hover text as last time, nothing to reset
            _last = now;
            SeneaLUI.Hud.ElemRig rig = HudRoot.RigHover;
            if (rig != null) rig._autoAt = 0f;
        }
    }
}
