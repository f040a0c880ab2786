/*
 * Keeps one minimap pin per tamed or being-tamed creature, keyed by its network ID. At most once a
 * second, Tick adds or moves pins for every loaded, living creature that qualifies and records
 * which IDs it saw. A second pass removes pins of creatures seen dead, and tags the other unseen
 * ones as last seen, leaving them where they were. Turning the feature or the server rule off
 * removes all pins at once, while losing the map or the player only forgets them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Every tame on the map with a pin of its own, name and health as its label, and optionally
    /// every creature being tamed with its progress, refreshed once a second. A tame the game no
    /// longer has loaded keeps its pin where it was last seen, marked as such.
    /// </summary>
    internal sealed class TameTracker
    {
        private readonly ConfigEntry<bool> _enabled, _taming;
        /// <summary>
        /// One pin per creature network ID. Entries outlive the creature being loaded.
        /// </summary>
        private readonly Dictionary<ZDOID, Minimap.PinData> _pins = new Dictionary<ZDOID, Minimap.PinData>();
        private float _next;

        public TameTracker(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Tames", "Tames On Map", true, "Mark your tamed animals on the map and minimap with their name and health, live while they are near enough for the game to have them, and where you last saw them otherwise.");
            _taming = cfg.Bind("Tames", "Taming On Map", true, "Also mark creatures you are taming, with how far along the taming is, while Tames on Map is on.");
        }

        /// <summary>0 to 100, reading the timer the way TameInfo does: the part already spent against the tameable's full taming time.</summary>
        private static int Taming(Character character)
        {
            Tameable t = character.GetComponent<Tameable>();
            // Without a tameable, network data or a positive taming time there is no progress, so
            // the result is 0; Tick's filter then leaves such untamed creatures unpinned.
            if (t == null || character.m_nview == null || !character.m_nview.IsValid() || t.m_tamingTime <= 0f)
            {
                return 0;
            }
            float left = character.m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, t.m_tamingTime);
            // The share of taming time already spent. A taming time of 1800 with 450 left gives (1
            // − 0.25) × 100 = 75. Clamp01 keeps the result between 0 and 100.
            return (int)((1f - Mathf.Clamp01(left / t.m_tamingTime)) * 100f);
        }

        public void Tick(float now)
        {
            Minimap map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null)
            {
                // With no map or no player, the pins are only forgotten, not removed from any map.
                _pins.Clear();
                return;
            }
            // Checked before the throttle, so switching off clears pins on the very next tick.
            if (!_enabled.Value || !ServerRules.Allows("Tames"))
            {
                foreach (Minimap.PinData pin in _pins.Values)
                {
                    map.RemovePin(pin);
                }
                _pins.Clear();
                return;
            }
            if (now < _next)
            {
                return;
            }
            _next = now + 1f;

            Minimap.PinType kind = PinKinds.Of("Tames");
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            // A creature being tamed qualifies only when the option is on and its progress is
            // above 0.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && (c.IsTamed() || _taming.Value && Taming(c) > 0)))
            {
                ZNetView view = c.m_nview;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                ZDOID uid = view.GetZDO().m_uid;
                seen.Add(uid);
                string tamedName = view.GetZDO().GetString(ZDOVars.s_tamedName, "");
                string species = Localization.instance.Localize(c.m_name);
                // A tamed label is the name, then the species in brackets if named, then health
                // rounded to a whole percent, for example Rex (Boar) 80%.
                string label = c.IsTamed()
                    ? (tamedName.Length > 0 ? tamedName + " (" + species + ")" : species) + $" {Mathf.RoundToInt(c.GetHealthPercentage() * 100f)}%"
                    : Lang.F("TameTracker.Taming", "{0} taming {1}%", species, Taming(c));
                // A pin missing from the map's list, for example one removed elsewhere, is added
                // again. Otherwise the pin moves and its label is rewritten, which also drops any
                // last-seen mark.
                if (!_pins.TryGetValue(uid, out Minimap.PinData pin) || !map.m_pins.Contains(pin))
                {
                    _pins[uid] = map.AddPin(c.transform.position, kind, label, false, false, 0L, default);
                }
                else
                {
                    pin.m_pos = c.transform.position;
                    pin.m_name = label;
                }
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach ((ZDOID uid, Minimap.PinData pin) in _pins.Select(pair => (pair.Key, pair.Value)).ToList())
            {
                string marked = Lang.T("TameTracker.LastSeen", " (last seen)");
                // A tame that died in sight is gone, not last seen.
                if (!seen.Contains(uid) && Character.GetAllCharacters().Any(c => c != null && c.IsDead() && c.GetZDOID() == uid))
                {
                    map.RemovePin(pin);
                    _pins.Remove(uid);
                    continue;
                }
                // Both the translated and the English suffix are checked, so the mark is appended
                // only once.
                if (!seen.Contains(uid) && !pin.m_name.EndsWith(marked, System.StringComparison.Ordinal) && !pin.m_name.EndsWith(" (last seen)", System.StringComparison.Ordinal))
                {
                    pin.m_name += marked;
                }
            }
        }
    }
}
