using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Chat: Chat.AddInworldText adds a player's text above their head,
    // also the "I have arrived!" shout, which the chat window also shows.
    // "Hide All" skips adding it; "Hide Mine" skips only your own.
    // And Chat.UpdateWorldTexts places text from a player who is off screen at the edge of the view;
    // the Off-Screen Chat Text element puts those there instead, stacked downwards in the order they arrived.
    internal static class ChatBubbles
    {
        private const string Section = "Chat";
        private const float Gap = 4f;
        private static ConfigEntry<ArrivalText> _arrival;
        private static ConfigEntry<bool> _gather;

        public static void Bind(ConfigFile cfg)
        {
            _arrival = cfg.Bind(Section, "Arrival Text Above Head", ArrivalText.HideAll, "The \"I have arrived!\" text the game shows over a player who just joined, which the chat window also shows: Show, Hide Mine (only your own) or Hide All.");
            _gather = cfg.Bind(Section, "Off-Screen Chat Text", true, "Chat text from a player who is off screen shows centered on the Off-Screen Chat Text element, placed in SeneaL UI's HUD editor, instead of at the edge of the screen.");
        }

        // Keeps the off-screen card prepared and tracked each frame.
        public static void Tick()
        {
            Card.Prepare();
            Card.Show(null);
        }

        private static bool IsArrival(string text)
        {
            string localized = Localization.instance == null ? null : Localization.instance.Localize("$text_player_arrived");
            return text == localized || string.Equals(text, "I have arrived!", System.StringComparison.OrdinalIgnoreCase);
        }

        // The card the off-screen texts gather on, near the top of the view; the editor can move it.
        private static readonly ThemedCard Card = new ThemedCard(new Vector2(0.5f, 0.82f), new Vector2(0.5f, 1f), Vector2.zero, 32000, 14f)
            .Element("OffScreenChat", "Off-Screen Chat Text", delegate { return Lang.T("ChatBubbles.Sample", "Viking: COME HERE\nRagnar: over by the boat"); }, ElementMode.Hud);

        [HarmonyPatch(typeof(Chat), "AddInworldText")]
        internal static class AddPatch
        {
            private static bool Prefix(long senderID, Talker.Type type, string text)
            {
                if (_arrival == null || _arrival.Value == ArrivalText.Show || type != Talker.Type.Shout || !ServerRules.Allows(Section) || !IsArrival(text))
                {
                    return true;
                }
                bool mine = ZNet.instance != null && senderID == ZNet.instance.LocalPlayerCharacterID.UserID;
                return !mine && _arrival.Value != ArrivalText.HideAll;
            }
        }

        [HarmonyPatch(typeof(Chat), "UpdateWorldTexts")]
        internal static class PlacePatch
        {
            private static void Postfix(Chat __instance)
            {
                RectTransform card = Card.Rect;
                Camera camera = Utils.GetMainCamera();
                if (_gather == null || !_gather.Value || !ServerRules.Allows(Section) || card == null || camera == null)
                {
                    return;
                }
                Vector3[] corners = new Vector3[4];
                card.GetWorldCorners(corners);
                float x = (corners[1].x + corners[2].x) * 0.5f;
                float top = corners[1].y;
                foreach (Chat.WorldTextInstance item in OffScreen(__instance.WorldTexts, camera))
                {
                    RectTransform gui = (RectTransform)item.m_gui.transform;
                    Vector2 size = Vector2.Scale(gui.rect.size, gui.lossyScale);
                    gui.position = new Vector3(x + size.x * (gui.pivot.x - 0.5f), top - size.y * (1f - gui.pivot.y), gui.position.z);
                    top -= size.y + Gap;
                }
            }

            // the texts whose speaker is outside the view rectangle, pings and texts without a gui skipped
            private static IEnumerable<Chat.WorldTextInstance> OffScreen(List<Chat.WorldTextInstance> texts, Camera camera)
            {
                foreach (Chat.WorldTextInstance item in texts)
                {
                    if (item.m_type == Talker.Type.Ping || item.m_gui == null)
                    {
                        continue;
                    }
                    Vector3 spot;
                    if (item.m_go != null)
                    {
                        Character character = item.m_go.GetComponent<Character>();
                        spot = (character != null ? character.GetHeadPoint() : item.m_go.transform.position) + Vector3.up * 0.3f;
                    }
                    else
                    {
                        spot = item.m_position + Vector3.up * 0.3f;
                    }
                    Vector3 onScreen = Utils.WorldToScreenPointScaled(camera, spot);
                    if (onScreen.x < 0f || onScreen.x > Screen.width || onScreen.y < 0f || onScreen.y > Screen.height || onScreen.z < 0f)
                    {
                        yield return item;
                    }
                }
            }
        }
    }

    // Which "I have arrived!" texts show over a player's head.
    internal enum ArrivalText
    {
        Show,
        HideMine,
        HideAll,
    }
}
