using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

// repairs every damaged piece within a setting's radius at the hammer in one go, paying the
// hammer's stamina for each as repairing them piece by piece would.
internal static class RepairNearby
{
    private static ConfigEntry<bool> _on;
    private static ConfigEntry<KeyboardShortcut> _key;
    private static ConfigEntry<float> _range;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind("Building", "Repair Nearby", true,
            "Repair Nearby Key repairs every damaged piece within Repair Nearby Range at once, paying the hammer's stamina for each as repairing them one by one would.");
        _key = cfg.Bind("Building", "Repair Nearby Key", new KeyboardShortcut(KeyCode.U),
            "Repairs every damaged piece near you while Repair Nearby is on and the hammer is in hand.");
        _range = cfg.Bind("Building", "Repair Nearby Range", 15f, new ConfigDescription(
            "How far from you, in meters, Repair Nearby Key repairs.", new AcceptableValueRange<float>(3f, 40f)));
    }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        if (!_on.Value || player == null || player.IsDead() || !player.InPlaceMode()
            || InventoryFeatures.Typing() || !KeyInput.Pressed(_key.Value) || !ServerRules.Allows("RepairNearby"))
            return;

        // the hammer in hand, with its repair pieces; a bare hand in a custom build mode has no
        // build item to repair with
        var hammer = player.GetRightItem();
        if (hammer == null || hammer.m_shared.m_buildPieces == null
            || !hammer.m_shared.m_buildPieces.m_pieces.Any(p => p != null
                && p.GetComponent<Piece>() is { m_repairPiece: true }))
            return;

        var here = player.transform.position;
        var range = _range.Value * _range.Value;
        int repaired = 0, nearby = 0;
        foreach (var wear in WearNTear.GetAllInstances().ToList())
        {
            if (wear == null || wear.m_nview == null || !wear.m_nview.IsValid())
                continue;
            if ((wear.transform.position - here).sqrMagnitude > range)
                continue;
            if (wear.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) >= wear.m_health)
                continue;
            nearby++;

            var piece = wear.GetComponent<Piece>();
            if (piece == null || !player.CheckCanRemovePiece(piece) || !PrivateArea.CheckAccess(piece.transform.position))
                continue;

            // repairing is the hammer's arm work, one full swing's stamina a piece, as repairing
            // them all with the hammer individually would pay
            if (player.GetStamina() < player.GetBuildStamina())
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("RepairNearby.OutOfStamina", "Out of stamina"));
                break;
            }
            // a broken hammer repairs nothing, as repairing piece by piece refuses it
            if (hammer.m_shared.m_useDurability && hammer.m_durability <= 0f)
                break;
            if (wear.Repair())
            {
                repaired++;
                piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, player.GetZDOID());
                player.UseStamina(player.GetBuildStamina());
                player.UseEitr(hammer.m_shared.m_attack.m_attackEitr);
                if (hammer.m_shared.m_useDurability)
                    hammer.m_durability -= hammer.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            }
        }

        player.Message(MessageHud.MessageType.TopLeft,
            nearby == 0
                ? Lang.T("RepairNearby.NothingNeedsRepair", "Nothing nearby needs repair")
                : Lang.F("RepairNearby.Repaired", "Repaired {0} of {1} damaged pieces", repaired, nearby));
        if (repaired > 0)
            player.m_zanim.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
        if (DebugLog.On)
            DebugLog.Write("repair", $"repaired {repaired} of {nearby} damaged pieces within {_range.Value} m");
    }
}
