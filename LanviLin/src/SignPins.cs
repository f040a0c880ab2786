using System;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Writing on a sign puts a map pin there named after the text, renamed
    /// when the text changes and gone when it is emptied.
    /// </summary>
    internal static class SignPins
    {
        private const float Match = 1f;
        private const int MaxName = 40;

        private static readonly Regex Tags = new Regex("<[^>]*>");

        private static ConfigEntry<bool> _on;
        private static ConfigEntry<bool> _fromHover;
        private static ConfigEntry<Minimap.PinType> _icon;

        // A pin per sign you look at is too much map, so the hover placement
        // is off by default and the last hovered sign is only placed again
        // when its text changes, since a hover is checked every frame.
        private static Sign _lastHovered;
        private static string _lastHoveredText;

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("Map", "Sign Pins", true,
                "Writing a sign puts a saved map pin at it named after its text, renamed when the text changes and removed when it is emptied.");
            _fromHover = cfg.Bind("Map", "Sign Pins From Hover", false,
                "Also pins every sign you look at, not only the ones you write; off by default because it fills the map with every sign you pass.");
            _icon = cfg.Bind("Map", "Sign Pin Icon", Minimap.PinType.Icon3,
                "The map icon of pins placed by Sign Pins.");
        }

        private static bool On => _on != null && _on.Value && ServerRules.Allows("SignPins");

        /// <summary>
        /// With From Hover, looking at a viewable sign places a pin. The text
        /// is read off the ZDO and compared, so walking past a sign does not
        /// touch the map once it is pinned.
        /// </summary>
        public static void Tick()
        {
            if (!On || !_fromHover.Value || Player.m_localPlayer == null || Minimap.instance == null)
            {
                _lastHovered = null;
                return;
            }

            GameObject hover = Player.m_localPlayer.GetHoverObject();
            Sign sign = hover == null ? null : hover.GetComponentInParent<Sign>();
            if (sign == null || !sign.m_isViewable || sign.m_nview == null || !sign.m_nview.IsValid())
            {
                _lastHovered = null;
                return;
            }

            string text = sign.m_nview.GetZDO().GetString(ZDOVars.s_text, "");
            if (sign == _lastHovered && text == _lastHoveredText)
            {
                return;
            }
            _lastHovered = sign;
            _lastHoveredText = text;
            Place(sign.transform.position, text, "hover");
        }

        /// <summary>
        /// Names it after the text the sign holds, replacing any pin of this
        /// mod's at the same spot so editing a sign renames its pin, and
        /// removing the pin when the sign is emptied.
        /// </summary>
        private static void Place(Vector3 position, string text, string source)
        {
            // Signs use rich text; the pin keeps the text without the tags.
            string name = Tags.Replace(text ?? "", "").Trim();
            if (name.Length > MaxName)
            {
                name = name.Substring(0, MaxName).Trim();
            }

            Minimap.PinData existing = Minimap.instance.m_pins.Find(
                pin => pin.m_save && pin.m_type == _icon.Value &&
                       Vector3.Distance(pin.m_pos, position) <= Match);
            if (existing != null && existing.m_name == name)
            {
                return;
            }
            if (existing != null)
            {
                Minimap.instance.RemovePin(existing);
            }
            if (name.Length > 0)
            {
                Minimap.instance.AddPin(
                    position, _icon.Value, name, true, false, 0L, default(PlatformUserID));
            }

            if (DebugLog.On)
            {
                DebugLog.Write("pins", name.Length > 0
                    ? $"sign pin \"{name}\" at {position} from {source}{(existing == null ? "" : ", replacing \"" + existing.m_name + "\"")}"
                    : $"sign pin \"{(existing != null ? existing.m_name : null)}\" removed at {position} from {source}");
            }
        }

        /// <summary>
        /// After a sign's text is set, pins the sign under the text it holds.
        /// </summary>
        [HarmonyPatch(typeof(Sign), "SetText")]
        internal static class SetTextPatch
        {
            private static void Postfix(Sign __instance, string text)
            {
                if (!On || Minimap.instance == null || __instance == null ||
                    __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return;
                }
                string now = __instance.m_nview.GetZDO().GetString(ZDOVars.s_text, "");
                if (now != text)
                {
                    return;
                }
                if (__instance == SignPins._lastHovered)
                {
                    // So the Tick does not place it again.
                    _lastHoveredText = now;
                }
                Place(__instance.transform.position, now, "writing");
            }
        }
    }
}
