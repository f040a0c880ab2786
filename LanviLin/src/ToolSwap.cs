using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// Auto-equips the best tool the player carries for the breakable ahead, so hitting a tree
// after mining comes out with an axe rather than a pickaxe doing nothing.
// Acts only when an attack starts and the tool in hand cannot damage what is aimed at.
// The switch holds after the hit; nothing here swaps back.
internal static class ToolSwap
{
    private const float Reach = 4f;
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile cfg) => _enabled = cfg.Bind("Tools", "Tool Swap", false,
        "When you attack a tree, log, rock, ore deposit or other breakable with a tool that cannot " +
        "harm it, equip the best tool you carry that can.");

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class AttackPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            if (_enabled == null || !_enabled.Value || !ServerRules.Allows("ToolSwap") ||
                __instance != Player.m_localPlayer || GameCamera.instance == null) return;
            var player = (Player)__instance;
            bool chop, pickaxe; int tier;
            (chop, pickaxe, tier) = Needs(player);
            if (!chop && !pickaxe) return;

            var current = player.GetRightItem();
            if (current != null && Fits(current, chop, pickaxe, tier)) return; // already fit - never switch away

            var best = player.GetInventory().GetAllItems()
                .Where(item => item.IsEquipable() && Fits(item, chop, pickaxe, tier))
                .OrderByDescending(item => chop ? item.GetDamage().m_chop : item.GetDamage().m_pickaxe)
                .FirstOrDefault();
            if (best != null) player.EquipItem(best);
        }
    }

    private static bool Fits(ItemDrop.ItemData item, bool chop, bool pickaxe, int tier)
    {
        var damage = item.GetDamage();
        return item.m_shared.m_toolTier >= tier && (chop ? damage.m_chop > 0f : damage.m_pickaxe > 0f);
    }

    /// <summary>What the breakable the player is aiming at asks of a tool - by its
    /// damage modifiers - and at what minimum tool tier.</summary>
    private static (bool chop, bool pickaxe, int tier) Needs(Player player)
    {
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit,
                Reach + Vector3.Distance(camera.position, player.GetEyePoint()),
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore)) return (false, false, 0);

        var hovered = hit.collider.transform;
        if (hovered.GetComponentInParent<TreeBase>() is { } tree)
            return (Can(tree.m_damageModifiers.m_chop), false, tree.m_minToolTier);
        if (hovered.GetComponentInParent<TreeLog>() is { } log)
            return (Can(log.m_damages.m_chop), false, log.m_minToolTier);
        if (hovered.GetComponentInParent<MineRock5>() is { } deposit)
            return (false, Can(deposit.m_damageModifiers.m_pickaxe), deposit.m_minToolTier);
        if (hovered.GetComponentInParent<MineRock>() is { } mine)
            return (false, Can(mine.m_damageModifiers.m_pickaxe), mine.m_minToolTier);
        if (hovered.GetComponentInParent<Destructible>() is { } breakable &&
            breakable.GetComponent<Piece>() == null)
        {
            var chop = Can(breakable.m_damages.m_chop);
            var pick = Can(breakable.m_damages.m_pickaxe);
            return (chop && !pick, pick && !chop, breakable.m_minToolTier);
        }
        return (false, false, 0);
    }

    private static bool Can(HitData.DamageModifier modifier) =>
        modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
}
