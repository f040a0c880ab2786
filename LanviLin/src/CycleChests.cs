using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

// With a chest open, walk through the chests you could open from here. Plain it mirrors the game's
// own chest test, so only a chest whose auto-close distance covers you is opened; the cheat keeps
// a chest open out to a configured range.
internal static class CycleChests
{
    private static ConfigEntry<bool> _on, _beyond;
    private static ConfigEntry<KeyboardShortcut> _next, _previous;
    private static ConfigEntry<float> _range;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind("Inventory", "Cycle Chests", true,
            "While a chest is open, Next Chest Key and Previous Chest Key open the next or previous chest you could open by hand from where you stand, nearest first.");
        _next = cfg.Bind("Inventory", "Next Chest Key", new KeyboardShortcut(KeyCode.PageDown),
            "With a chest open, opens the next chest farther away, while Cycle Chests is on.");
        _previous = cfg.Bind("Inventory", "Previous Chest Key", new KeyboardShortcut(KeyCode.PageUp),
            "With a chest open, opens the previous chest nearer to you, while Cycle Chests is on.");
        _beyond = cfg.Bind("Cheats: Inventory", "Cycle Chests Beyond Reach (Cheat)", false,
            "Cycle Chests also opens chests out to Cycle Chests Range and keeps them open there. A cheat: the game closes a chest once you are 4 m from it.");
        _range = cfg.Bind("Cheats: Inventory", "Cycle Chests Range", 10f,
            new ConfigDescription("How far from you, in meters, Cycle Chests Beyond Reach looks for chests. Cart and ship storage counts only within the game's own reach.",
                new AcceptableValueRange<float>(3f, 30f)));
    }

    /// <summary>
    /// Both the player's setting and ServerRules must allow the feature; the cheat below is allowed
    /// separately.
    /// </summary>
    private static bool On => _on is { Value: true } && ServerRules.Allows("CycleChests");
    /// <summary>
    /// True only while the feature is on, the inventory is visible with a container in it, and
    /// either chest key is down this frame.
    /// </summary>
    internal static bool ChestKeyDown => On && InventoryGui.instance != null && InventoryGui.IsVisible() &&
        InventoryGui.instance.m_currentContainer != null && (KeyInput.Down(_next.Value) || KeyInput.Down(_previous.Value));
    private static bool Beyond => _beyond.Value && ServerRules.Allows("CycleChestsBeyondReach");

    /// <summary>
    /// The chest this class asked the game to open, and when it asked.
    /// </summary>
    private static Container _opened;
    private static float _requestedAt;
    private const float AnswerWait = 3f;
    /// <summary>
    /// The game's own auto-close distance is captured once before it is raised, so repeated raises
    /// never capture the raised value and restoring always returns the game's figure.
    /// </summary>
    private static bool _raised;
    private static float _gameReach;

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        InventoryGui gui = InventoryGui.instance;
        if (gui == null)
        {
            return;
        }
        Container current = InventoryGui.IsVisible() ? gui.m_currentContainer : null;

        // Forget the requested chest when the feature is off, the inventory is hidden, another
        // container is showing, or none has appeared within AnswerWait seconds of the request.
        if (!On || player == null || !InventoryGui.IsVisible() || (current != null && current != _opened) ||
            (current == null && Time.time > _requestedAt + AnswerWait))
        {
            _opened = null;
        }
        // The reach stays raised only while a cycled chest is tracked and the cheat is on;
        // otherwise it goes back to the game's value.
        Reach(gui, _opened != null && Beyond);

        if (!On || player == null || current == null || InventoryFeatures.Typing())
        {
            return;
        }
        // If both keys are down, Next wins.
        int step = KeyInput.Down(_next.Value) ? 1 : KeyInput.Down(_previous.Value) ? -1 : 0;
        if (step != 0)
        {
            Cycle(player, gui, current, step);
        }
    }

    private static void Reach(InventoryGui gui, bool raise)
    {
        if (raise)
        {
            if (!_raised)
            {
                _gameReach = gui.m_autoCloseDistance;
                _raised = true;
            }
            // One meter past Range, so a chest found at the very edge is not shut at once. Never
            // below the game's own reach, because Range can be as low as 3. With reach 4 and Range
            // 10 this is 11.
            gui.m_autoCloseDistance = Mathf.Max(_gameReach, _range.Value + 1f);
            return;
        }
        if (_raised)
        {
            gui.m_autoCloseDistance = _gameReach;
            _raised = false;
        }
    }

    // Opening a chest lets InventoryGui close it again once you walk past its auto-close distance;
    // raising the distance makes the box stay open instead of toggling shut.

    private static readonly Collider[] Near = new Collider[2048];
    /// <summary>
    /// The vehicle layer lets cart and ship storage be found.
    /// </summary>
    private static readonly int Mask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");

    // Move onto the next or previous chest you could open by hand from here, nearest first; the
    // cheat also counts chests out to the configured range.
    private static void Cycle(Player player, InventoryGui gui, Container current, int step)
    {
        List<Container> chests = Candidates(player, gui, current);
        // at is -1 when the open container is not in the list. Adding Count before % keeps the
        // index non-negative: with 3 chests, at 0 and step -1 gives 2.
        int at = chests.IndexOf(current);
        if (chests.Count == 0 || (chests.Count == 1 && at == 0))
        {
            player.Message(MessageHud.MessageType.Center, Lang.F("CycleChests.NoOtherChestWithinM", "No other chest within {0:0} m", Range(gui)));
            return;
        }
        // With nothing open the first press shows the nearest chest, and the arrows then wrap around.
        int wanted = at < 0 ? (step > 0 ? 0 : chests.Count - 1) : ((at + step + chests.Count) % chests.Count);
        Container chest = chests[wanted];

        // _opened, the time and the reach are set before Interact, so the next Tick treats the new
        // container as requested and the game does not close a far chest straight away.
        gui.CloseContainer();
        _opened = chest;
        _requestedAt = Time.time;
        Reach(gui, Beyond);
        chest.Interact(player, false, false);

        // Falls back to the game's localized chest name when ChestNames gives an empty name.
        string name = ChestNames.NameOf(chest);
        if (name.Length == 0)
        {
            name = Localization.instance.Localize(chest.m_name);
        }
        player.Message(MessageHud.MessageType.Center, Lang.F("CycleChests.Position", "{0}, {1} of {2}", name, wanted + 1, chests.Count));
        if (DebugLog.On)
        {
            DebugLog.Write("chests", $"cycled {(step > 0 ? "next" : "previous")} to {chest.name} at {chest.transform.position}, {wanted + 1} of {chests.Count}");
        }
    }

    /// <summary>
    /// While raised, the live distance is the cheat's, so the saved value stands for the game's
    /// reach.
    /// </summary>
    private static float GameReach(InventoryGui gui) => _raised ? _gameReach : gui.m_autoCloseDistance;
    /// <summary>
    /// The cheat range never shrinks below the game's reach. With Range 3 and reach 4 the result is
    /// 4.
    /// </summary>
    private static float Range(InventoryGui gui) => Beyond ? Mathf.Max(_range.Value, GameReach(gui)) : GameReach(gui);

    // Any chest you could open from here, nearest first. Plain, the range is the game's own
    // auto-close distance; the cheat widens it to the configured range, while cart and ship
    // storage still counts only within the game's reach.
    private static List<Container> Candidates(Player player, InventoryGui gui, Container current)
    {
        Vector3 at = player.transform.position;
        float reach = GameReach(gui);
        float limit = Range(gui);
        // At most Near.Length (2048) colliders are returned; any further hits are dropped.
        int count = Physics.OverlapSphereNonAlloc(at, limit, Near, Mask);
        // A chest with several colliders is counted once.
        HashSet<Container> seen = new HashSet<Container>();
        List<(Container Chest, float Distance)> chests = new List<(Container, float)>();
        for (int i = 0; i < count; i++)
        {
            Container chest = Near[i] == null ? null : Near[i].GetComponentInParent<Container>();
            if (chest == null || !seen.Add(chest))
            {
                continue;
            }
            // Distance is taken to the chest's origin, not to the hit collider, so a chest hit
            // near the sphere's edge can still fall outside the limit.
            float distance = Vector3.Distance(at, chest.transform.position);
            // The open container skips Openable, so its place in the list is still found.
            if (distance <= limit && (chest == current || Openable(player, chest, distance, reach)))
            {
                chests.Add((chest, distance));
            }
        }
        // OrderBy is stable, so chests at equal distance keep overlap order.
        return chests.OrderBy(entry => entry.Distance).Select(entry => entry.Chest).ToList();
    }

    // Whether opening it by hand would have had the game ask: not a chest you lack access to,
    // a cart that is attached, or one being used by someone else.
    private static bool Openable(Player player, Container chest, float distance, float gameReach)
    {
        // Tombstones and containers without a valid network view or inventory are never offered.
        if (chest.m_nview == null || !chest.m_nview.IsValid() || chest.GetInventory() == null || chest.GetComponent<TombStone>() != null)
        {
            return false;
        }
        if (!chest.CheckAccess(player.GetPlayerID()) || (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position)))
        {
            return false;
        }
        // Carts and ships stay within the game's reach even with the cheat on.
        if ((chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null) && distance > gameReach)
        {
            return false;
        }
        // The owner may open a chest even if its in-use flag is set. Anyone else is refused when
        // the flag is 1 or the cart is attached.
        return chest.IsOwner() || (chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1 &&
            (chest.m_wagon == null || !chest.m_wagon.IsAttached()));
    }
}
