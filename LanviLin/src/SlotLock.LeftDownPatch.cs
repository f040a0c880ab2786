using HarmonyLib;
using UnityEngine;

namespace LanviLin {
  internal sealed partial class SlotLock {
    // A left click over a slot. When a prefix has taken the click over from the original and
    // the lock key is held, the rest of the batch follows the clicked slot. A postfix, because
    // Harmony skips later prefixes that take an object once one has returned false.
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    [HarmonyPriority(Priority.Last)]
    internal static class LeftDownPatch {
      private static void Postfix(InventoryGrid __instance, UIInputHandler clickHandler, bool __runOriginal) {
        var current = _current;
        if (current == null || !current._enabled.Value || !ServerRules.Allows("MultiSelect")
          || __runOriginal || !LockHeld) return;

        var pos = __instance.GetButtonPos(clickHandler.gameObject);
        current.LockTogether((__instance.GetInventory(), pos.x, pos.y));
      }
    }
  }
}
