/*
 * Adds keyboard-driven inventory actions on top of SeneaL UI: it sorts the player's inventory or
 * an open chest by value, sorts a chest once each time it opens, and tops the inventory up from
 * nearby chests. Tick is the entry point. It tracks which chest is open, reads the bound shortcuts
 * and sends each action through Run, which logs failures instead of throwing. Restock parses the
 * Restock Targets string with Targets, then pulls stacks chest by chest through TakeFrom until
 * each target count is met. Each action also needs its ServerRules switch.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanviLin
{
    // Inventory power tools: quick "sort by value" on your own inventory and
    // with a chest, optional sorting of a chest when you open it, and a
    // restock that tops your inventory up from chests within quick stack
    // range. Sorting goes through SeneaL UI, so its locked slots stay put.
    internal sealed class InventoryFeatures
    {
        private readonly ConfigEntry<KeyboardShortcut> _sortKey;
        private readonly ConfigEntry<KeyboardShortcut> _chestSortKey;
        private readonly ConfigEntry<ChestSort> _autoSort;
        private readonly ConfigEntry<string> _restockTargets;
        private readonly ConfigEntry<KeyboardShortcut> _restockKey;
        private readonly ManualLogSource _log;

        /// <summary>
        /// The chest seen open on the last Tick. Comparing against it makes auto sort run once per
        /// opening, not on every call. It goes back to null when the inventory closes, so reopening
        /// the same chest sorts it again.
        /// </summary>
        private Container _openChest;

        public InventoryFeatures(
            ConfigFile cfg,
            ManualLogSource log)
        {
            _log = log;
            _sortKey = cfg.Bind("Inventory", "Sort By Value Key",
                new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift),
                "With the inventory open, sorts it by value (most valuable " +
                "stacks first), keeping SeneaL UI's locked slots and its " +
                "hotbar choice. Empty = no key.");
            _chestSortKey = cfg.Bind("Inventory", "Chest Sort By Value Key",
                new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift, KeyCode.LeftControl),
                "With a chest open, sorts the chest by value, keeping SeneaL " +
                "UI's locked chest slots. Empty = no key.");
            _autoSort = cfg.Bind("Inventory", "Auto Sort Chests",
                ChestSort.Off,
                "Sort a chest each time you open it: by name, weight or " +
                "category (SeneaL UI's own sorts) or by value. Off by " +
                "default because it reorders chests other players share.");
            _restockTargets = cfg.Bind("Inventory", "Restock Targets",
                "",
                "Amounts to keep in your inventory, separated by " +
                "semicolons, as item name and amount (for example " +
                "Wood arrow: 100; Cooked meat: 10). Names are the ones " +
                "the game shows, in any case.");
            _restockKey = cfg.Bind("Inventory", "Restock To Targets Key",
                new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                "Tops your inventory up to Restock Targets from nearby " +
                "chests, within SeneaL UI's quick stack range and only " +
                "where SeneaL UI allows quick stack. Empty = no key.");
        }

        public void Tick()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // Nothing runs, not even open-chest tracking, unless SeneaL UI's sort call is
            // available.
            if (player == null || gui == null || !SeneaLCalls.CanSort)
                return;

            // A container left in m_currentContainer while the inventory GUI is hidden counts as
            // no chest.
            Container chest = InventoryGui.IsVisible()
                ? gui.m_currentContainer
                : null;
            if (chest != _openChest)
            {
                _openChest = chest;
                if (chest != null)
                    AutoSort(chest.GetInventory());
            }

            // Chest tracking above still runs while typing; only the shortcuts are held back.
            if (Typing())
                return;
            if (InventoryGui.IsVisible())
            {
                // The chest key is tested first, so with a chest open it wins over the inventory
                // key. Both keys need the server's Sorting rule.
                if (chest != null && KeyInput.Pressed(_chestSortKey.Value)
                    && ServerRules.Allows("Sorting"))
                {
                    Run(() => ValueSort.Container(chest.GetInventory()));
                }
                else if (KeyInput.Pressed(_sortKey.Value)
                    && ServerRules.Allows("Sorting"))
                {
                    Run(() => ValueSort.Player(player.GetInventory()));
                }
            }
            // This check sits outside the visibility check, so restock works with the inventory
            // closed.
            if (KeyInput.Pressed(_restockKey.Value)
                && ServerRules.Allows("Restock"))
            {
                Run(() => Restock(player));
            }
        }

        private void AutoSort(Inventory inv)
        {
            // The rule is checked when the chest opens. With it off, that opening is not sorted,
            // even if the rule changes while the chest stays open.
            if (!ServerRules.Allows("AutoSortChests")) return;
            switch (_autoSort.Value)
            {
                case ChestSort.Off:
                    break;
                case ChestSort.Value:
                    Run(() => ValueSort.Container(inv));
                    break;
                default:
                    // Name, Weight and Category become SeneaL UI sort indexes 0, 1 and 2. For
                    // example, Weight (2) is passed as 1.
                    Run(() => SeneaLCalls.SortContainer(inv,
                        (int)_autoSort.Value - 1));
                    break;
            }
        }

        private void Restock(Player player)
        {
            if (!SeneaLCalls.CanRestock) return;
            if (!SeneaLCalls.QuickStackAllowed)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Lang.T("InventoryFeatures.RestockIsNotAllowedOn",
                        "Restock is not allowed on this server"));
                return;
            }
            Dictionary<string, int> targets = Targets();
            if (targets.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Lang.T("InventoryFeatures.NoRestockTargetsSet",
                        "No Restock Targets set"));
                return;
            }
            Inventory inv = player.GetInventory();
            int taken = 0;
            List<Container> chests = SeneaLCalls.NearbyChests(
                player.transform.position);
            if (chests.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Lang.F("InventoryFeatures.NoChestWithinSenealUi",
                        "No chest within SeneaL UI's quick stack range ({0:0.#} m) to restock from",
                        SeneaLCalls.StackRange));
                return;
            }
            foreach (Container chest in chests)
            {
                ZNetView view = SeneaLCalls.Nview(chest);
                if (view == null || !view.IsValid()) continue;
                // A chest another client owns is skipped while it is in use. Otherwise this client
                // claims it before changing its items.
                if (!view.IsOwner())
                {
                    if (chest.IsInUse()) continue;
                    view.ClaimOwnership();
                }

                taken += TakeFrom(inv, chest.GetInventory(), targets);
            }
            player.Message(MessageHud.MessageType.TopLeft,
                taken > 0
                    ? Lang.F("InventoryFeatures.Restocked",
                        "Restocked {0} items to your targets", taken)
                    : Lang.T("InventoryFeatures.NothingToRestock",
                        "Nothing to restock"));
        }

        private static int TakeFrom(Inventory inv, Inventory chest,
            Dictionary<string, int> targets)
        {
            int taken = 0;
            // ToList copies the items because RemoveItem below changes the chest's list during the
            // loop.
            foreach (ItemDrop.ItemData item in chest.GetAllItems().ToList())
            {
                // The displayed name, lower cased, is matched against the lower cased target
                // names. The inventory count below uses the internal name instead.
                string key = Localization.instance
                    .Localize(item.m_shared.m_name).ToLowerInvariant();
                if (!targets.TryGetValue(key, out int want)) continue;

                // Need is recomputed for each stack, so later stacks and chests stop once the
                // target is met. With a target of 100, 70 held and a chest stack of 50, 30 move;
                // the next stack of that item gets need 0 and is skipped.
                int need = want - inv.CountItems(item.m_shared.m_name);
                int move = System.Math.Min(need, item.m_stack);
                if (move <= 0) continue;

                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = move;
                // The chest only loses items after the copy has been added, so a full inventory
                // leaves the chest unchanged.
                if (!inv.CanAddItem(copy) || !inv.AddItem(copy)) continue;
                chest.RemoveItem(item, move);
                taken += move;
            }
            return taken;
        }

        /// <summary>name to keep, lower cased, mapped to how much</summary>
        private Dictionary<string, int> Targets()
        {
            var dict = new Dictionary<string, int>();
            foreach (string pair in _restockTargets.Value.Split(';'))
            {
                // LastIndexOf lets a name contain a colon. Entries with no colon, a leading colon,
                // a non-number or an amount of zero or less are dropped, and a repeated name keeps
                // the last amount. "Wood arrow: 100" gives wood arrow mapped to 100; an empty
                // setting gives an empty map.
                int colon = pair.LastIndexOf(':');
                if (colon <= 0) continue;
                if (!int.TryParse(pair.Substring(colon + 1).Trim(), out int n)
                    || n <= 0) continue;
                dict[pair.Substring(0, colon).Trim().ToLowerInvariant()] = n;
            }
            return dict;
        }

        // never fires while chat, a console or an input field takes text
        internal static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
                return true;
            if (Console.IsVisible() || TextInput.IsVisible())
                return true;
            // Input fields are found by component type name, which covers both TextMeshPro and
            // legacy UI fields.
            var go = EventSystem.current == null
                ? null : EventSystem.current.currentSelectedGameObject;
            return go != null && (go.GetComponent("TMP_InputField") != null
                || go.GetComponent("InputField") != null);
        }

        private void Run(System.Action action)
        {
            // Any exception is caught, so a failed action is logged as a warning and does not
            // escape Tick. GetBaseException reports the innermost cause.
            try { action(); }
            catch (System.Exception ex)
            {
                _log.LogWarning("Could not finish an inventory action (" +
                    ex.GetBaseException().Message + ").");
            }
        }
    }

    // How a chest is sorted when it opens: SeneaL UI's own sorts, in its order after Off, or by value.
    internal enum ChestSort
    {
        Off,
        Name,
        Weight,
        Category,
        /// <summary>
        /// AutoSort handles Value itself. Every member between Off and Value is passed to SeneaL UI
        /// as its position minus one, so this order must match SeneaL UI's sorts.
        /// </summary>
        Value,
    }
}
