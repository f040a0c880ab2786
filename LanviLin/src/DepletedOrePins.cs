using System;
using System.Linq;
using HarmonyLib;

namespace LanviLin
{
    // Takes a checked ore marker off the map once the share on its label has dropped to
    // SeneaL UI's ore threshold, by handing it to SeneaL UI's ore scout to forget.
    //
    // SeneaL UI's internals are looked up by name rather than held as references, so a
    // build without them leaves this switched off.
    internal sealed class DepletedOrePins
    {
        private static readonly Type OreScout = TypeLookup.Find("SeneaLUI.Map.OreScout");
        private static readonly Type MapPins = TypeLookup.Find("SeneaLUI.Map.MapPins");
        private static readonly Type SeneaLPlugin = TypeLookup.Find("SeneaLUI.Plugin");
        private static readonly System.Reflection.MethodInfo Forget = OreScout == null ? null : AccessTools.Method(OreScout, "Forget", new[] { typeof(Minimap.PinData) });
        private static readonly System.Reflection.FieldInfo OrePinType = MapPins == null ? null : AccessTools.Field(MapPins, "Ore");
        private static readonly System.Reflection.PropertyInfo Threshold = SeneaLPlugin == null ? null : AccessTools.Property(SeneaLPlugin, "OreThreshold");
        private const float CheckSeconds = 2f;

        private readonly global::BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private float _next;

        public DepletedOrePins(global::BepInEx.Configuration.ConfigFile cfg)
        {
            _enabled = cfg.Bind("Map", "Remove Depleted Ore Pins", true,
                "Remove an ore marker from the map once SeneaL UI strikes it through as used up ([Ore] DepletedAt). SeneaL UI then never marks that deposit again.");
        }

        // Runs its check at most once every CheckSeconds.
        public void Tick(float now)
        {
            Minimap map = Minimap.instance;
            if (!_enabled.Value || !ServerRules.Allows(nameof(DepletedOrePins)) || Forget == null || OrePinType == null || Threshold == null || map == null || Player.m_localPlayer == null || now < _next)
                return;
            _next = now + CheckSeconds;

            // Checked ore pins whose share has dropped to the threshold.
            var ore = (Minimap.PinType)OrePinType.GetValue(null);
            if (!(Threshold.GetValue(null, null) is global::BepInEx.Configuration.ConfigEntry<int> threshold))
                return;
            foreach (Minimap.PinData pin in map.m_pins.Where(pin => pin.m_type == ore && pin.m_checked && !(Share(pin.m_name) > threshold.Value)).ToList())
                Forget.Invoke(null, new object[] { pin });
        }

        // The label's last "NN%", which SeneaL UI sets to what the deposit has left;
        // int.MaxValue when the label has none, so the pin is left alone.
        private static int Share(string label)
        {
            int space = label.LastIndexOf(' ');
            return space >= 0 && label.EndsWith("%") && int.TryParse(label.Substring(space + 1, label.Length - space - 2), out int share)
                ? share : int.MaxValue;
        }
    }
}
