using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

// Doors and gates open for you as you walk up to them and close again behind you once nobody stands in them.
// Off by default because it opens doors other players share. Doors that need a key, doors that can not be
// closed, and doors in a ward that does not admit you are never opened. Only closed doors are opened, so it
// never changes a door someone left open.
internal sealed class AutoDoors
{
    private const string Section = "Doors";
    private readonly ConfigEntry<bool> _on;
    private readonly ConfigEntry<float> _distance;
    private readonly ConfigEntry<bool> _close;
    private readonly ConfigEntry<float> _delay;

    /// <summary>
    /// This buffer is shared by every scan, and colliders past the first 64 are not returned.
    /// </summary>
    private static readonly Collider[] Near = new Collider[64];
    private static readonly int Mask = UnityEngine.LayerMask.GetMask("piece", "piece_nonsolid", "Default");
    private static readonly List<Character> Characters = new();

    private float _next;
    private readonly Dictionary<Door, float> _opened = new(); // door to the time to close it; MaxValue while you are still near

    public AutoDoors(ConfigFile cfg)
    {
        _on = cfg.Bind(Section, "Auto Doors", false,
            "Doors and gates open as you walk up to them, never ones that need a key or sit in a ward that "
            + "does not admit you. Off by default because it opens doors other players share.");
        _distance = cfg.Bind(Section, "Door Open Distance", 2.2f,
            new ConfigDescription("How close to a door, in meters, you walk before it opens.",
                new AcceptableValueRange<float>(1f, 5f)));
        _close = cfg.Bind(Section, "Close Doors Behind You", true,
            "Close a door this opened once you have walked away from it and nobody stands in it.");
        _delay = cfg.Bind(Section, "Door Close Delay", 1.5f,
            new ConfigDescription("Seconds after you leave a door before it closes behind you.",
                new AcceptableValueRange<float>(0.2f, 10f)));
    }

    public void Tick(float now)
    {
        Player me = Player.m_localPlayer;
        if (!_on.Value || !ServerRules.Allows("AutoDoors") || me == null || me.IsDead())
        {
            // Doors are forgotten here. A door opened before the feature was switched off, or
            // before you died, is never closed by this.
            _opened.Clear();
            return;
        }
        if (now < _next) return;
        // Doors are scanned at most ten times a second.
        _next = now + 0.1f;

        Vector3 here = me.transform.position;
        int count = Physics.OverlapSphereNonAlloc(here, _distance.Value, Near, Mask);
        for (int i = 0; i < count; i++)
        {
            // Colliders sit on child objects, so the Door is found through the parents. A door
            // with several colliders comes up more than once, hence the ContainsKey check.
            Door door = Near[i] == null ? null : Near[i].GetComponentInParent<Door>();
            if (door == null || _opened.ContainsKey(door)) continue;
            // State 0 is closed. A door without a valid view reads as 1 and is skipped.
            if (!Usable(door) || State(door) != 0) continue; // already open: nothing to do

            door.Open((here - door.transform.position).normalized);
            _opened[door] = float.MaxValue;
            Log(door, "opened");
        }

        // Close doors we opened once you have walked away from them.
        List<Door> done = new();
        // This loops over a copy of the keys because the loop writes to _opened.
        foreach (Door door in new List<Door>(_opened.Keys))
        {
            // Doors that are gone, or were already closed by anyone, are dropped without doing
            // anything.
            if (door == null || !door.m_nview.IsValid() || State(door) == 0) { done.Add(door); continue; }
            // This adds 0.8 m of margin beyond the open distance. With the default 2.2 m, you
            // count as still in the doorway up to 3.0 m.
            if (Vector3.Distance(here, door.transform.position) <= _distance.Value + 0.8f)
            {
                _opened[door] = float.MaxValue; // still standing in it
                continue;
            }
            // The countdown starts on the first scan after you leave, and coming back resets it to
            // MaxValue.
            if (_opened[door] == float.MaxValue) _opened[door] = now + _delay.Value;
            // A door that someone stands in stays listed and is tried again on the next scan.
            if (now >= _opened[door] && _close.Value && !Occupied(door))
            {
                door.m_nview.InvokeRPC("UseDoor", true);
                Log(door, "closed");
                done.Add(door);
            }
            else if (!_close.Value) done.Add(door);
        }
        foreach (Door door in done) _opened.Remove(door);
    }

    private static int State(Door door) =>
        door.m_nview == null || !door.m_nview.IsValid() ? 1 : door.m_nview.GetZDO().GetInt(ZDOVars.s_state);

    private static bool Usable(Door door)
    {
        return door.m_nview != null && door.m_nview.IsValid()
               && door.m_keyItem == null   // doors that need a key are left alone
               && !door.m_canNotBeClosed
               && (!door.m_checkGuardStone // a ward must admit you
                   || PrivateArea.CheckAccess(door.transform.position, 0f, false, false));
    }

    private static bool Occupied(Door door)
    {
        Characters.Clear();
        // By this point you are at least 1.8 m away, so you never count as standing in the door
        // yourself.
        Character.GetCharactersInRange(door.transform.position, 1.6f, Characters);
        return Characters.Count > 0;
    }

    private static void Log(Door door, string what)
    {
        if (DebugLog.On) DebugLog.Write("doors", $"{what} {door.name} at {door.transform.position}");
    }
}
