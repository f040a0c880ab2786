using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Repairs every item the crafting station can repair once, as soon as the player opens
    /// it. With ComfyAutoRepair installed, this client's own repairing stays off.
    /// </summary>
    internal sealed class StationAutoRepair
    {
        private const int MostItems = 100;

        private readonly ConfigEntry<bool> _enabled;
        private readonly ManualLogSource _log;
        private bool? _otherMod;
        private CraftingStation _last;

        public StationAutoRepair(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Crafting", "Auto Repair At Stations", true,
                "Repair every item the crafting station can repair as soon as you open it. Does nothing while the ComfyAutoRepair mod is installed, which already does this.");
        }

        public void Tick()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            CraftingStation station = player == null || gui == null || !InventoryGui.IsVisible() ? null
                : player.GetCurrentCraftingStation();
            // Only once each time a station is opened.
            if (station == _last)
            {
                return;
            }
            _last = station;
            if (InstalledMods.StandsDown(ref _otherMod, "ComfyAutoRepair", "Auto Repair At Stations", _log)
                || !_enabled.Value || !ServerRules.Allows("AutoRepair") || station == null)
            {
                return;
            }

            for (int i = 0; i < MostItems && gui.HaveRepairableItems(); i++)
            {
                gui.RepairOneItem();
            }
        }
    }

    /// <summary>
    /// Removes a death pin as soon as its grave is gone, which is how Valheim reports that
    /// the body was recovered. Only pins near the player, where graves are loaded, are
    /// checked. With AutoRemoveDeathPin installed, this stays off.
    /// </summary>
    internal sealed class DeathPinCleanup
    {
        private const float LoadedRange = 40f;   // a body's own area is loaded this close to the player
        private const float GraveMatch = 6f;     // pin position is the death spot, the grave a little away
        private const float CheckSeconds = 2f;

        private readonly ConfigEntry<bool> _enabled;
        private readonly ManualLogSource _log;
        private bool? _otherMod;
        private float _next;

        public DeathPinCleanup(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Map", "Remove Death Pin On Recovery", true,
                "Remove a death pin from the map once its grave has been emptied. Does nothing while the AutoRemoveDeathPin mod is installed, which already does this.");
        }

        public void Tick(float now)
        {
            Player player = Player.m_localPlayer;
            Minimap minimap = Minimap.instance;
            if (InstalledMods.StandsDown(ref _otherMod, "AutoRemoveDeathPin", "Remove Death Pin On Recovery", _log)
                || !_enabled.Value || !ServerRules.Allows("DeathPins") || player == null || minimap == null || now < _next)
            {
                return;
            }
            _next = now + CheckSeconds;

            Vector3 at = player.transform.position;
            var graves = SceneObjects.Live<TombStone>(SceneObjects.Graves);
            // ToList: RemovePin edits m_pins while the filtered sequence is still drawing it.
            foreach (Minimap.PinData pin in minimap.m_pins.Where(pin =>
                pin.m_type == Minimap.PinType.Death
                && Vector3.Distance(pin.m_pos, at) < LoadedRange).ToList())
            {
                if (!graves.Any(grave => grave != null && Vector3.Distance(grave.transform.position, pin.m_pos) < GraveMatch))
                {
                    minimap.RemovePin(pin);
                }
            }
        }
    }
}
