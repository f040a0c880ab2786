// Stand-in for the mod MultiCraft (BepInEx GUID maximods.valheim.multicraft): its plugin, which sets the game's craft amount back to 1 on each recipe update.
using BepInEx;
using HarmonyLib;

namespace OtherMods
{
    [BepInPlugin("maximods.valheim.multicraft", "MultiCraft", "1.0.0")]
    public class MultiCraft : BaseUnityPlugin
    {
        private void Awake() => new Harmony("maximods.valheim.multicraft").CreateClassProcessor(typeof(ResetAmount)).Patch();

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class ResetAmount
        {
            private static void Prefix(InventoryGui __instance) => __instance.m_multiCraftAmount = 1;
        }
    }
}
