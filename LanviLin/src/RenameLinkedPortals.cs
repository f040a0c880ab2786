using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace LanviLin
{
    // Keeps a linked pair named alike. A portal's name is its tag and its
    // destination is a connection between two portal objects, so renaming one
    // leaves the far end behind; this copies the new name onto the far end when
    // the link is unambiguous. Several portals can carry the same name, so a
    // far end that no longer holds the old name, or an old name still held by
    // a third portal, is left alone.
    //
    // The far end is renamed through the game's own RPC_SetTag on its owner
    // when that owner is a connected player, or this client when it has the
    // portal loaded; otherwise ownership is taken over and the tag written on
    // the ZDO directly.
    internal static class RenameLinkedPortals
    {
        private const float Wait = 10f;

        private static ConfigEntry<bool> _on;

        // near end, far end, the name being replaced, the new name, who, until when.
        private static readonly List<(ZDOID near, ZDOID far, string oldTag, string newTag, string author, float expires)>
            Queue = new List<(ZDOID, ZDOID, string, string, string, float)>();

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("Portals", "Rename Linked Portals", true,
                "Renaming a portal that is linked to exactly one other gives that portal the same new name, so the two stay linked. A portal in a ward you cannot access is left unchanged.");
        }

        private static bool On => _on != null && _on.Value && ServerRules.Allows(nameof(RenameLinkedPortals));

        // Called each frame; waits for the far end of a rename to arrive from
        // the server.
        public static void Tick()
        {
            if (!On || ZDOMan.instance == null)
            {
                Queue.Clear();
                return;
            }
            if (Queue.Count > 0)
            {
                Process();
            }
        }

        private static void Process()
        {
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                var (near, farId, oldTag, newTag, author, expires) = Queue[i];
                ZDO far = ZDOMan.instance.GetZDO(farId);
                if (far == null)
                {
                    if (Time.time > expires)
                    {
                        Queue.RemoveAt(i);
                        Trace($"linked portal {farId} never arrived from the server; \"{oldTag}\" left unchanged there");
                    }
                    continue;
                }
                Queue.RemoveAt(i);
                Apply(near, far, oldTag, newTag, author);
            }
        }

        private static void Apply(ZDOID near, ZDO far, string oldTag, string newTag, string author)
        {
            if (far.GetString(ZDOVars.s_tag) != oldTag)
            {
                Trace($"linked portal {far.m_uid} no longer holds \"{oldTag}\"; left as it is");
                return;
            }
            foreach (ZDO portal in ZDOMan.instance.GetPortalList())
            {
                if (portal.m_uid != near && portal.m_uid != far.m_uid && portal.GetString(ZDOVars.s_tag) == oldTag)
                {
                    Trace($"another portal {portal.m_uid} also holds \"{oldTag}\"; linked portal {far.m_uid} left unchanged");
                    return;
                }
            }
            if (!PrivateArea.CheckAccess(far.GetPosition(), 0f, false, false))
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        Lang.F("RenameLinkedPortals.TheLinkedPortalIsIn",
                            "The linked portal \"{0}\" is in a ward you cannot access, so it was left unchanged", oldTag));
                }
                Trace($"linked portal {far.m_uid} at {far.GetPosition()} is warded; left unchanged");
                return;
            }

            long owner = far.GetOwner();
            long session = ZDOMan.GetSessionID();
            bool reachable = owner != 0 && owner != session && IsConnectedPlayer(owner)
                || owner == session && ZNetScene.instance != null && ZNetScene.instance.FindInstance(far) != null;
            if (reachable)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, far.m_uid, "RPC_SetTag", newTag, author);
                Trace($"linked portal {far.m_uid} renamed \"{oldTag}\" to \"{newTag}\" through its owner {owner}");
                return;
            }

            // The owner cannot be reached: take the ZDO over and write it.
            far.SetOwner(session);
            far.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            far.Set(ZDOVars.s_tag, newTag);
            far.Set(ZDOVars.s_tagauthor, author);
            Trace($"linked portal {far.m_uid} at {far.GetPosition()} renamed \"{oldTag}\" to \"{newTag}\" on its ZDO (owner was {owner})");
        }

        private static bool IsConnectedPlayer(long uid)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID.UserID == uid)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Trace(string message)
        {
            if (DebugLog.On)
            {
                DebugLog.Write("portals", message);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
        internal static class SetTextPatch
        {
            private static void Prefix(TeleportWorld __instance, out (string name, ZDOID destination) __state)
            {
                __state = ("", ZDOID.None);
                if (!On || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return;
                }
                ZDO zdo = __instance.m_nview.GetZDO();
                __state = (zdo.GetString(ZDOVars.s_tag), zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            }

            private static void Postfix(TeleportWorld __instance, string text, (string name, ZDOID destination) __state)
            {
                if (string.IsNullOrEmpty(__state.name) || __state.destination.IsNone() || string.IsNullOrEmpty(text) || text == __state.name || ZDOMan.instance == null)
                {
                    return;
                }

                ZDOID near = __instance.m_nview.GetZDO().m_uid;
                string author = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
                Queue.Add((near, __state.destination, __state.name, text, author, Time.time + Wait));
                if (ZDOMan.instance.GetZDO(__state.destination) == null)
                {
                    ZDOMan.instance.RequestZDO(__state.destination);
                    Trace($"renamed portal {near} \"{__state.name}\" to \"{text}\"; asked the server for linked portal {__state.destination}");
                }
                else
                {
                    Process();
                }
            }
        }
    }
}
