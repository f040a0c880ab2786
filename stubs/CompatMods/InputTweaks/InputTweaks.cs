// Stand-in for the mod Input Tweaks (BepInEx GUID com.riintouge.inputtweaks): its plugin, the buttons it makes once for the cells of the inventory grids, and its look into the world for where a dragged item goes.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InputTweaks
{
    [BepInPlugin("com.riintouge.inputtweaks", "Input Tweaks", "1.0.0")]
    public class InputTweaks : BaseUnityPlugin
    {
        public static ConfigEntry<bool> IsEnabled;

        private void Awake()
        {
            IsEnabled = Config.Bind("General", "Enabled", true, "Whether Input Tweaks is on.");
            new Harmony("com.riintouge.inputtweaks").CreateClassProcessor(typeof(InventoryGuiPatch)).Patch();
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        public static class InventoryGuiPatch
        {
            public static readonly List<InventoryButton> PlayerButtons = new List<InventoryButton>();
            public static readonly List<InventoryButton> ContainerButtons = new List<InventoryButton>();

            /// <summary>What the mouse is doing with a cell (a drag, a wheel turn), or null.</summary>
            public static object MouseContext;

            private static void Postfix(InventoryGui __instance)
            {
                if (!IsEnabled.Value) return;
                Fill(PlayerButtons, __instance.m_playerGrid);
                Fill(ContainerButtons, __instance.m_containerGrid);
            }

            /// <summary>One button per cell of the grid, made while the list is empty.</summary>
            private static void Fill(List<InventoryButton> buttons, InventoryGrid grid)
            {
                if (buttons.Count > 0 || grid == null) return;
                foreach (InventoryElement cell in grid.m_elements)
                {
                    if (cell != null) buttons.Add(new InventoryButton { inputHandler = cell.GetComponent<UIInputHandler>() });
                }
            }

            /// <summary>The chest under the cursor within reach, for an item released over the world.</summary>
            public static Component RaycastComponentForWorldInteraction()
            {
                Camera camera = Camera.main;
                if (camera == null || !Physics.Raycast(camera.ScreenPointToRay(ZInput.pointerPosition), out RaycastHit hit, 10f)) return null;
                return hit.collider.GetComponentInParent<Container>();
            }
        }
    }

    public class InventoryButton
    {
        public UIInputHandler inputHandler;
    }
}
