using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Puts a map pin, named after the item, on what the local player drops from an
    // inventory, and keeps it until the item is picked up or despawns or the set
    // minutes pass. The item can glow while its pin lasts.
    //
    // The dropped item is found through its network id, which stands in for an
    // object that may have been unloaded and loaded again since the drop; once no
    // world object has that id any more, the pin goes.
    internal static class DroppedItemMarkers
    {
        private static readonly Color Glow = new Color(0.98f, 0.80f, 0.25f);
        private static readonly List<Marker> Markers = new List<Marker>();

        private const string Section = "Map";
        private const string Rule = nameof(DroppedItemMarkers);
        private const Minimap.PinType Icon = Minimap.PinType.Icon3;

        private static ConfigEntry<bool> _on;
        private static ConfigEntry<int> _minutes;
        private static ConfigEntry<bool> _glow;
        private static Minimap _map;

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind(Section, "Dropped Item Markers", true, "Items you drop from an inventory get a map pin named after them,"
                + " seen only by you and never saved, until anyone picks them up, they despawn or Dropped Item Marker Minutes pass.");
            _minutes = cfg.Bind(Section, "Dropped Item Marker Minutes", 30, new ConfigDescription(
                "How many minutes an item you dropped keeps its Dropped Item Markers pin and glow.",
                new AcceptableValueRange<int>(1, 240)));
            _glow = cfg.Bind(Section, "Dropped Item Glow", true, "Items with a Dropped Item Markers pin also glow while it lasts, so they stand out on the ground.");
        }

        private static bool On => _on != null && _on.Value && ServerRules.Allows(Rule);

        public static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map != _map)
            {
                // The pins went with the minimap that held them.
                Markers.Clear();
                _map = map;
            }
            if (Markers.Count == 0)
                return;

            bool live = On && map != null && ZDOMan.instance != null && ZNetScene.instance != null;
            float now = Time.time;
            bool glow = _glow.Value && MaterialMan.instance != null;
            float pulse = 0.55f + 0.25f * Mathf.Sin(now * 5f);
            for (int i = Markers.Count - 1; i >= 0; i--)
            {
                Marker marker = Markers[i];
                if (!live)
                    Remove(i, "turned off");
                else if (now >= marker.Until)
                    Remove(i, "time up");
                else
                {
                    if (marker.Item == null)
                    {
                        if (ZDOMan.instance.GetZDO(marker.Id) == null)
                        {
                            // Picked up, or despawned for another reason.
                            Remove(i, "picked up or despawned");
                            continue;
                        }
                        GameObject near = ZNetScene.instance.FindInstance(marker.Id);
                        if (near == null)
                            continue; // not loaded right now; keep the pin until it is
                        marker.Item = near.GetComponent<ItemDrop>();
                        marker.Lit = false;
                        if (marker.Item == null)
                            continue;
                    }
                    marker.Pin.m_pos = marker.Item.transform.position;
                    if (glow)
                    {
                        MaterialMan.instance.SetValue(marker.Item.gameObject, ShaderProps._EmissionColor, Glow * pulse);
                        marker.Lit = true;
                    }
                    else if (marker.Lit)
                        Unlight(marker);
                }
            }
        }

        private static void Add(ItemDrop item)
        {
            Minimap map = Minimap.instance;
            if (!On || map == null || item == null || item.m_nview == null || !item.m_nview.IsValid())
                return;
            if (map != _map)
            {
                Markers.Clear();
                _map = map;
            }
            ItemDrop.ItemData data = item.m_itemData;
            string what = Localization.instance.Localize(data.m_shared.m_name);
            string name = data.m_stack > 1
                ? Lang.F("DroppedItemMarkers.DroppedStack", "Dropped: {0} x{1}", what, data.m_stack)
                : Lang.F("DroppedItemMarkers.Dropped", "Dropped: {0}", what);
            Minimap.PinData pin = map.AddPin(item.transform.position, Icon, name, false, false, 0L, default);
            Markers.Add(new Marker
            {
                Item = item,
                Id = item.m_nview.GetZDO().m_uid,
                Pin = pin,
                Name = name,
                Until = Time.time + _minutes.Value * 60f
            });
            if (DebugLog.On)
                DebugLog.Write("pins", "dropped item marker \"" + name + "\" at " + item.transform.position + " for " + _minutes.Value + " min");
        }

        private static void Remove(int index, string why)
        {
            Marker marker = Markers[index];
            if (marker.Lit)
                Unlight(marker);
            if (_map != null)
                _map.RemovePin(marker.Pin);
            Markers.RemoveAt(index);
            if (DebugLog.On)
                DebugLog.Write("pins", "dropped item marker \"" + marker.Name + "\" removed: " + why);
        }

        private static void Unlight(Marker marker)
        {
            if (marker.Item != null && MaterialMan.instance != null)
                MaterialMan.instance.ResetValue(marker.Item.gameObject, ShaderProps._EmissionColor);
            marker.Lit = false;
        }

        private sealed class Marker
        {
            public ItemDrop Item;
            public ZDOID Id;
            public Minimap.PinData Pin;
            public string Name;
            public float Until;
            public bool Lit;
        }

        // Drops are told apart from everything else through the two methods that do the
        // dropping: while Humanoid.DropItem runs for the local player, the object that
        // ItemDrop.DropItem spawns on the ground gets a pin.
        private static bool _dropping;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        internal static class HumanoidDropPatch
        {
            private static void Prefix(Humanoid __instance)
            {
                _dropping = Player.m_localPlayer != null && __instance == Player.m_localPlayer;
            }

            // The flag must not outlive the call.
            private static void Finalizer()
            {
                _dropping = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        internal static class ItemDropPatch
        {
            private static void Postfix(ItemDrop __result)
            {
                if (_dropping && __result != null)
                    Add(__result);
            }
        }
    }
}
