/*
 * Tops up refillable fires near the local player from carried fuel, or from crafting chests, when
 * the setting and the server rules allow it. Tick is the entry point and runs its scan at most
 * once every CheckSeconds of the clock it is given. It skips fires that are infinite, not
 * refillable, invalid or out of range, and refills those below the threshold. Each unit is removed
 * through Take before the add-fuel RPC is sent, so refilling stops as soon as no fuel can be
 * found.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using SeneaL.UI;

namespace LanviLin;

internal sealed class FuelHelper {
    private const string Section = "Fuel Helper";

    private const float CheckSeconds = 2f;

    private readonly ConfigEntry<bool> _enabled;

    private readonly ConfigEntry<float> _radius;

    private readonly ConfigEntry<int> _below;

    private readonly ConfigEntry<bool> _chests;

    /// <summary>
    /// Time before which Tick does nothing. It starts at zero, so the first call scans.
    /// </summary>
    private float _next;

    public FuelHelper(ConfigFile cfg) {
        _enabled = cfg.Bind(Section, Section, false,
            "Top up nearby fires, torches and sconces from your inventory, and from nearby chests when chosen. Off by default, since it spends your fuel on its own.");
        _radius = cfg.Bind(Section, "Fuel Radius", 10f,
            new ConfigDescription("Distance, meters, within which fires are topped up.", new AcceptableValueRange<float>(2f, 30f)));
        _below = cfg.Bind(Section, "Refill Below Percent", 50,
            new ConfigDescription("A fire is topped up to full once its fuel drops below this share of its maximum.", new AcceptableValueRange<int>(5, 100)));
        _chests = cfg.Bind(Section, "Take Fuel From Chests", true,
            "Take fuel from the chests SeneaL UI crafts from, within its range, when you carry none.");
    }

    public float Radius => _radius.Value;

    public bool Enabled => _enabled.Value && ServerRules.Allows("FuelHelper");

    public void Tick(float now) {
        Player player = Player.m_localPlayer;
        if (!Enabled || player is null || player.IsDead() || now < _next) {
            return;
        }

        // Set before scanning, so the throttle holds even when no fire needs fuel.
        _next = now + CheckSeconds;

        foreach (Fireplace fire in SceneObjects.Live(SceneObjects.Fires)) {
            if (fire is null || !fire.m_canRefill || fire.m_infiniteFuel || fire.m_fuelItem is null
                || fire.m_nview is null || !fire.m_nview.IsValid()
                || Vector3.Distance(fire.transform.position, player.transform.position) > _radius.Value) {
                continue;
            }

            float current = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // With a maximum of 10 and the threshold at 50, a fire is refilled only below 5. At
            // 4.3, need is floor(5.7) = 5, which brings it to 9.3 and never past the maximum.
            if (current >= fire.m_maxFuel * _below.Value / 100f) {
                continue;
            }

            int need = Mathf.FloorToInt(fire.m_maxFuel - current);
            string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;

            // Take short-circuits the loop, so no RPC is sent once the inventory and the chests
            // run dry.
            for (int i = 0; i < need && Take(player, fuel); i++) {
                fire.m_nview.InvokeRPC("RPC_AddFuel");
            }
        }
    }

    /// <summary>One fuel item, from the inventory or, failing that, a crafting chest in range.</summary>
    private bool Take(Player player, string name) {
        Inventory inventory = player.GetInventory();
        // Carried fuel is always used before any chest is touched.
        if (inventory.HaveItem(name, true)) {
            inventory.RemoveItem(name, 1, -1, true);
            return true;
        }

        // Chests are used only when the setting is on and SeneaLCalls.CanRestock reports true.
        if (!_chests.Value || !SeneaLCalls.CanRestock) {
            return false;
        }

        try {
            foreach (Container chest in SeneaLCalls.CraftChests(player.transform.position)) {
                ZNetView nview = chest is null ? null : SeneaLCalls.Nview(chest);
                if (nview is null || !nview.IsValid() || chest.GetInventory() is null || !chest.GetInventory().HaveItem(name, true)) {
                    continue;
                }

                // A chest this client doesn't own is skipped while it is in use. Otherwise
                // ownership is claimed before the item is removed.
                if (!nview.IsOwner()) {
                    if (chest.IsInUse()) {
                        continue;
                    }

                    nview.ClaimOwnership();
                }

                chest.GetInventory().RemoveItem(name, 1, -1, true);
                return true;
            }

            return false;
        } catch (Exception) {
            return false;
        }
    }
}
