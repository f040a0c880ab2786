/*
 * Watches nearby smelters, fermenters and cooking stations and posts a top-left message when one
 * finishes. At most once a second, each station in range is reduced to a short state string, keyed
 * by its network ID in _seen. An alert fires only when a station's new state differs from its
 * stored one, the case produced a message, and Grew accepts the change. Stations absent from a
 * scan are forgotten, so a station's first sighting never alerts. Scanning needs a local player,
 * server permission for "ProductionAlerts" and at least one alert kind turned on.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

internal sealed class ProductionAlerts
{
    private const string Section = "Alerts";

    private readonly ConfigEntry<bool> _smelting;
    private readonly ConfigEntry<bool> _fermenting;
    private readonly ConfigEntry<bool> _cooking;
    private readonly ConfigEntry<float> _range;
    /// <summary>
    /// Earliest time of the next scan; calls before it return without work.
    /// </summary>
    private float _next;

    // Last state we saw for each station.
    private readonly Dictionary<ZDOID, string> _seen = new();

    public ProductionAlerts(ConfigFile cfg)
    {
        _smelting = cfg.Bind(Section, "Smelting Done Alert", true,
            "A message when a smelter, kiln, furnace, windmill, spinning wheel or refinery within range finishes everything queued in it.");
        _fermenting = cfg.Bind(Section, "Fermenting Done Alert", true,
            "A message when a fermenter within range turns ready to tap.");
        _cooking = cfg.Bind(Section, "Cooking Done Alert", true,
            "A message when food on a cooking station or oven within range is done, and again if it burns.");
        _range = cfg.Bind(Section, "Production Alert Range", 60f,
            new ConfigDescription("How far from you, in meters, a station's production is watched.", new AcceptableValueRange<float>(10f, 150f)));
    }

    /// <summary>
    /// Yields lazily, in this order: smelters, then fermenters, then cooking stations, each taken
    /// from the live object collections.
    /// </summary>
    private static IEnumerable<Component> Stations()
    {
        foreach (Smelter s in SceneObjects.Live(SceneObjects.Smelters)) yield return s;
        foreach (Fermenter f in SceneObjects.Live(SceneObjects.Fermenters)) yield return f;
        foreach (CookingStation c in SceneObjects.Live(SceneObjects.CookingStations)) yield return c;
    }

    public void Tick(float now)
    {
        Player player = Player.m_localPlayer;
        if (player == null || now < _next || !ServerRules.Allows("ProductionAlerts") ||
            (!_smelting.Value && !_fermenting.Value && !_cooking.Value))
        {
            // Only a missing player clears the memory. When scanning is skipped for timing, rules
            // or settings, the old states are kept.
            if (player == null)
            {
                _seen.Clear();
            }
            return;
        }
        _next = now + 1f;

        Vector3 at = player.transform.position;
        // Squared distances avoid a square root. A 60 m range compares against 3600.
        float rangeSquared = _range.Value * _range.Value;
        HashSet<ZDOID> present = new();
        foreach (Component station in Stations())
        {
            ZNetView view = station == null ? null : station.GetComponent<ZNetView>();
            // The null check on station relies on Unity's equality for destroyed objects. Stations
            // outside range are skipped before their state is read.
            if (view == null || !view.IsValid() || (station.transform.position - at).sqrMagnitude > rangeSquared)
            {
                continue;
            }
            ZDO zdo = view.GetZDO();
            string state = null;
            string message = null;
            // A station whose alert kind is off matches no case, so its state stays null. It is
            // then never added to present, and its old entry is removed.
            switch (station)
            {
                case Smelter smelter when _smelting.Value:
                    int queued = zdo.GetInt(ZDOVars.s_queued);
                    // Smelters use two states. Only "idle" carries a message, so the alert fires
                    // on a busy to idle change.
                    state = queued > 0 ? "busy" : "idle";
                    message = state == "idle" ? Lang.F("ProductionAlerts.Finished", "{0} finished its queue", Name(smelter.m_name)) : null;
                    break;
                case Fermenter fermenter when _fermenting.Value:
                    // The fermenter's status enum name is the state. Only "Ready" carries a
                    // message.
                    state = fermenter.GetStatus().ToString();
                    message = state == "Ready" ? Lang.F("ProductionAlerts.Ready", "{0} is ready", Name(fermenter.m_name)) : null;
                    break;
                case CookingStation cooking when _cooking.Value:
                    int done = 0;
                    int burnt = 0;
                    // Slots with no item are ignored. Done and burnt slots are counted separately.
                    for (int slot = 0; slot < cooking.m_slots.Length; slot++)
                    {
                        cooking.GetSlot(slot, out string item, out _, out CookingStation.Status status, out _);
                        if (string.IsNullOrEmpty(item))
                        {
                            continue;
                        }
                        if (status == CookingStation.Status.Burnt)
                        {
                            burnt++;
                        }
                        else if (status == CookingStation.Status.Done)
                        {
                            done++;
                        }
                    }
                    // A pair such as 2 done and 1 burnt becomes "2/1", which Grew later parses.
                    state = $"{done}/{burnt}";
                    // The burnt message wins when the burnt count rose above the stored pair.
                    // Otherwise any done slot gives the done message. For example, "1/0" to "1/1"
                    // reports burning, while "1/0" to "2/0" reports food done.
                    message = _seen.TryGetValue(zdo.m_uid, out string last) && burnt > int.Parse(last.Split('/')[1])
                        ? Lang.F("ProductionAlerts.FoodBurnt", "Food burnt on the {0}", Name(cooking.m_name))
                        : done > 0 ? Lang.F("ProductionAlerts.FoodDone", "Food done on the {0}", Name(cooking.m_name)) : null;
                    break;
            }
            if (state == null)
            {
                continue;
            }
            ZDOID id = zdo.m_uid;
            present.Add(id);
            // A stored previous state is required, so a station seen for the first time only
            // records its state. A "2/0" to "1/0" change, such as food taken off, fails Grew and
            // stays silent.
            if (_seen.TryGetValue(id, out string before) && before != state && message != null && Grew(before, state))
            {
                player.Message(MessageHud.MessageType.TopLeft, message);
                if (DebugLog.On)
                {
                    DebugLog.Write("alerts", $"{message} ({before} -> {state}) at {station.transform.position}");
                }
            }
            // The state is stored whether or not an alert fired, so the next comparison is against
            // this scan.
            _seen[id] = state;
        }
        // Forget stations that are no longer in range or loaded.
        List<ZDOID> gone = new();
        // Keys to drop are gathered first, because removing from a dictionary while enumerating
        // its keys throws.
        foreach (ZDOID id in _seen.Keys)
        {
            if (!present.Contains(id))
            {
                gone.Add(id);
            }
        }
        foreach (ZDOID id in gone)
        {
            _seen.Remove(id);
        }
    }

    // A state that is not a done/burnt pair always counts as a change; for a pair,
    // an alert fires when either number goes up.
    private static bool Grew(string before, string after)
    {
        // Smelter and fermenter states have no slash and split to one part, so any change between
        // them passes. For "0/1" to "1/0" the done count rose, so it passes even though the burnt
        // count fell.
        string[] was = before.Split('/');
        string[] now = after.Split('/');
        return was.Length != 2 || now.Length != 2 ||
               int.Parse(now[0]) > int.Parse(was[0]) || int.Parse(now[1]) > int.Parse(was[1]);
    }

    /// <summary>
    /// Turns a station's name token into display text through the game's localization.
    /// </summary>
    private static string Name(string token)
    {
        return Localization.instance.Localize(token);
    }
}
