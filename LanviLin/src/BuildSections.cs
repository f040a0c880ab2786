using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Building: Q and E normally switch the four tabs under the piece list. On
    // keyboard they can be rebound to step through the sections running along
    // its side instead, the chips of the current tab. Off, the stock
    // behaviour stands.
    internal static class BuildSections
    {
        private static ConfigEntry<bool> _on;

        public static bool Available => InstanceField != null && ShownField != null && StepMethod != null;

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("Building", "Q And E Change Section", false, "In the build menu, Q and E step through the sections beside the pieces (the category chips) instead of the four sorting tabs. Off, they change the tab as the game does.");
        }

        private static readonly Type MenuType = TypeLookup.Find("SeneaLUI.Hud.BuildMenuView");
        private static readonly FieldInfo InstanceField = MenuType == null ? null : AccessTools.Field(MenuType, "_instance");
        private static readonly FieldInfo ShownField = MenuType == null ? null : AccessTools.Field(MenuType, "_shown");
        private static readonly FieldInfo TypingField = MenuType == null ? null : AccessTools.Field(MenuType, "Typing");
        private static readonly MethodInfo StepMethod = MenuType == null ? null : AccessTools.Method(MenuType, "PadChip", new Type[] { typeof(int) });

        // TabHandler.Update holds the TabLeft/TabRight switch. A prefix that
        // handles the keys against the open build menu's section chips and
        // resets them keeps the tab from switching too.
        [HarmonyPatch(typeof(TabHandler), "Update")]
        internal static class TabPatch
        {
            private static void Prefix(TabHandler __instance)
            {
                if (_on == null || !_on.Value || !Available)
                {
                    return;
                }
                bool left = ZInput.GetButtonDown("TabLeft");
                bool right = ZInput.GetButtonDown("TabRight");
                if (!left && !right)
                {
                    return;
                }
                // only the build menu's own tab handler
                if (__instance.GetComponentInParent<BuildUi>() == null)
                {
                    return;
                }
                // not while a text box has the keyboard
                if (InventoryFeatures.Typing())
                {
                    return;
                }
                if (TypingField != null && TypingField.GetValue(null) is bool typing && typing)
                {
                    return;
                }
                object menu = InstanceField.GetValue(null);
                if (menu == null || !((bool?)ShownField.GetValue(menu) ?? false))
                {
                    return;
                }
                StepMethod.Invoke(menu, new object[] { left ? -1 : 1 });
                ZInput.ResetButtonStatus(left ? "TabLeft" : "TabRight");
            }
        }
    }
}
