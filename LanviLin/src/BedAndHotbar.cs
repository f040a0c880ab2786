/*
 * Handles two per-player tasks on each Tick: the hotbar swap key, checked every call, and old-bed
 * pins, checked at most every two seconds. The bed part keeps the last seen custom spawn point in
 * _bed and, when the spawn moves, leaves a saved pin at the old spot. The swap trades every item
 * in row 0 with the matching column of the chosen row by rewriting grid positions.
 */
using BepInEx.Configuration;

namespace LanviLin
{
    internal sealed class BedAndHotbar
    {
        private readonly ConfigEntry<bool> _bedPins;
        private readonly ConfigEntry<Minimap.PinType> _bedIcon;
        private readonly ConfigEntry<bool> _swap;
        private readonly ConfigEntry<KeyboardShortcut> _swapKey;
        private readonly ConfigEntry<int> _swapRow;

        /// <summary>
        /// Spawn point seen at the last check; null until the first one is read, so the first read
        /// only records it.
        /// </summary>
        private UnityEngine.Vector3? _bed;
        /// <summary>
        /// Time of the next bed check, two seconds after the previous one.
        /// </summary>
        private float _next;

        public BedAndHotbar(ConfigFile cfg)
        {
            _bedPins = cfg.Bind("Map", "Keep Old Bed Pins", true,
                "When you set your spawn point at a new bed, a saved pin named Old Bed stays where the previous bed was.");
            _bedIcon = cfg.Bind("Map", "Old Bed Pin Icon", Minimap.PinType.Icon1,
                "The map icon of the pin Keep Old Bed Pins leaves at an old bed.");
            _swap = cfg.Bind("Inventory", "Hotbar Swap", true,
                "Hotbar Swap Key trades the items of the hotbar with those of Hotbar Swap Row, keeping what you wear equipped.");
            _swapKey = cfg.Bind("Inventory", "Hotbar Swap Key", new KeyboardShortcut(UnityEngine.KeyCode.J),
                "Trades the hotbar with Hotbar Swap Row, while Hotbar Swap is on.");
            _swapRow = cfg.Bind("Inventory", "Hotbar Swap Row", 2,
                new ConfigDescription("The inventory row, counted from the hotbar as row 1, that Hotbar Swap Key trades with the hotbar.",
                    new AcceptableValueRange<int>(2, 8)));
        }

        public void Tick(float now)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Forgetting the bed while no player exists keeps another character's spawn from
                // producing a pin.
                _bed = null;
                return;
            }
            // Swap runs before the throttle so a key press is never missed between bed checks.
            Swap(player);
            if (now < _next)
            {
                return;
            }
            _next = now + 2f;
            PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                return;
            }
            UnityEngine.Vector3 spawn = profile.GetCustomSpawnPoint();
            if (_bed is UnityEngine.Vector3 old)
            {
                // Example: old bed at (0,0,0), new at (10,0,0): distance 10 > 5, so a pin is
                // added, unless a pin named Old Bed, in English or translated, already lies within
                // 5 units of the old spot.
                if (UnityEngine.Vector3.Distance(old, spawn) > 5f && _bedPins.Value &&
                    ServerRules.Allows("OldBedPins") &&
                    Minimap.instance != null &&
                    Minimap.instance.m_pins.TrueForAll(pin => (pin.m_name != "Old Bed" && pin.m_name != Lang.T("BedAndHotbar.OldBed", "Old Bed")) || UnityEngine.Vector3.Distance(pin.m_pos, old) > 5f))
                {
                    Minimap.instance.AddPin(old, _bedIcon.Value, Lang.T("BedAndHotbar.OldBed", "Old Bed"), true, false, 0L, default);
                    if (DebugLog.On)
                    {
                        DebugLog.Write("pins", string.Format("old bed pin at {0}, new bed at {1}", old, spawn));
                    }
                }
            }
            // Updated every check, whether or not a pin was added.
            _bed = spawn;
        }

        private void Swap(Player player)
        {
            if (!_swap.Value || InventoryFeatures.Typing() || !KeyInput.Down(_swapKey.Value) ||
                !ServerRules.Allows("HotbarSwap"))
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            // Config rows count the hotbar as 1, so the default 2 becomes index 1 of the grid.
            int row = _swapRow.Value - 1;
            // A row beyond the rows in use only shows a message, and nothing moves.
            int rows = SeneaLCalls.CanSort ? SeneaLCalls.MainRows(inventory) : inventory.GetHeight();
            if (row >= rows)
            {
                player.Message(MessageHud.MessageType.Center,
                    Lang.F("BedAndHotbar.YourInventoryHasNoRow", "Your inventory has no row {0}", _swapRow.Value));
                return;
            }
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                // Both items are read before either is moved, so each column is a clean two-way
                // swap with no overwrite; only grid positions change, so the same item objects
                // stay in the inventory.
                ItemDrop.ItemData hot = inventory.GetItemAt(x, 0);
                ItemDrop.ItemData other = inventory.GetItemAt(x, row);
                if (hot != null)
                {
                    hot.m_gridPos = new Vector2i(x, row);
                }
                if (other != null)
                {
                    other.m_gridPos = new Vector2i(x, 0);
                }
            }
            // Reports the change once after all columns have moved.
            inventory.Changed(false, false);
            if (DebugLog.On)
            {
                DebugLog.Write("hotbar", string.Format("swapped the hotbar with row {0}", _swapRow.Value));
            }
        }
    }
}
