using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Cartography: reading a table (Minimap.AddSharedMapData) adds the pins other players shared there. When taking them
    // is off, or only those within a given distance are wanted, the other players' pins are taken off again afterwards.
    // The local player's own marks stay.
    internal static class Cartography
    {
        private const string Section = "Cartography";
        private static ConfigEntry<bool> _receive;
        private static ConfigEntry<float> _within;

        public static void Bind(ConfigFile cfg)
        {
            _receive = cfg.Bind(Section, "Take Pins From Tables", true, "Reading a cartography table adds the pins other players shared there, as the game does.");
            _within = cfg.Bind(Section, "Take Pins Within Meters", 0f, new ConfigDescription("Only shared pins within this distance of you are added; 0 = every one.",
                new AcceptableValueRange<float>(0f, 10000f)));
        }

        [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
        internal static class ReadPatch
        {
            private static void Postfix(Minimap __instance)
            {
                Player local = Player.m_localPlayer;
                if (local == null || !ServerRules.Allows(Section) || (_receive.Value && _within.Value <= 0f))
                {
                    return;
                }
                long me = local.GetPlayerID();
                Vector3 at = local.transform.position;
                foreach (Minimap.PinData shared in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(__instance.m_pins, delegate (Minimap.PinData pin) { return pin.m_ownerID != 0L && pin.m_ownerID != me; })))
                {
                    if (!_receive.Value || Vector3.Distance(shared.m_pos, at) > _within.Value)
                    {
                        __instance.RemovePin(shared);
                    }
                }
            }
        }
    }
}
