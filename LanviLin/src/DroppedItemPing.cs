using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// pings the spot and names the items whenever TalmeVik UI drops items that no longer fit
internal static class DroppedItemPing
{
    private static ConfigEntry<bool> _enabled;
    // where the last drop was put, which is where the ping is shown
    private static Vector3 _at;
    private static readonly List<string> Dropped = new List<string>();
    // TalmeVik UI's types that drop what no longer fits, found by name on the stack
    private static readonly HashSet<string> SpillTypes = new HashSet<string>
    {
        "SeneaLUI.Inv.Slots",
        "SeneaLUI.Inv.Pouch",
        "SeneaLUI.Inv.CustomStore",
    };

    public static void Bind(ConfigEntry<bool> enabled)
    {
        _enabled = enabled;
    }

    // the drops a tick saw, put in one message once it is through, so a bag full of them
    // says once instead of once per stack
    public static void Tick()
    {
        if (Dropped.Count == 0)
            return;
        var player = Player.m_localPlayer;
        if (player != null && Chat.instance != null)
        {
            Chat.instance.OnNewChatMessage(null, ZNet.GetUID(), _at, Talker.Type.Ping, UserInfo.GetLocalUser(), "");
            player.Message(MessageHud.MessageType.TopLeft, Lang.F("SafetyFeatures.Dropped", "SeneaL UI dropped what no longer fits: {0}", string.Join(", ", Dropped)));
        }
        Dropped.Clear();
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(UnityEngine.Quaternion) })]
    internal static class DropPatch
    {
        static void Postfix(ItemDrop.ItemData item, int amount, Vector3 position, ItemDrop __result)
        {
            if (_enabled == null || !_enabled.Value || __result == null || !FromTalmeVikSpill())
                return;
            _at = position;
            Dropped.Add(amount > 1 ? $"{Localization.instance.Localize(item.m_shared.m_name)} x{amount}" : Localization.instance.Localize(item.m_shared.m_name));
        }

        // true when TalmeVik UI's own code is somewhere on the stack, which is how to tell what it drops
        // from what the game throws away itself
        private static bool FromTalmeVikSpill()
        {
            var frames = new StackTrace(2, false).GetFrames();
            return frames != null && frames.Any(frame =>
            {
                var type = frame.GetMethod()?.DeclaringType;
                return type != null && SpillTypes.Contains(type.FullName);
            });
        }
    }
}
