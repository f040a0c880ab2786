using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin;

/// <summary>
/// Lets the mouse wheel change the amount in SeneaL UI's split dialog: by 1, by the shift
/// step while the step key is held, or by a tenth of the stack while the tenth key is held.
/// The second half stops the arrow keys from counting double: while SeneaL UI's split dialog
/// handles the keys, the game's own slider underneath it ignores the move. Both live on
/// SeneaL UI's split dialog; if it is gone this stands down.
/// </summary>
internal sealed class SplitWheel
{
    // Read only through the objects the dialog already holds, so a changed layout is
    // skipped rather than broken.
    private static readonly System.Type Patches = TypeLookup.Find("SeneaLUI.Patches.InventoryGuiPatches");
    private static readonly System.Type View = TypeLookup.Find("SeneaLUI.Inv.SplitView");
    private static readonly FieldInfo Split = Patches == null ? null : AccessTools.Field(Patches, "Split");
    private static readonly FieldInfo Want = View == null ? null : AccessTools.Field(View, "_want");
    private static readonly FieldInfo Max = View == null ? null : AccessTools.Field(View, "_max");
    private static readonly MethodInfo Set = View == null ? null : AccessTools.Method(View, "Set", new[] { typeof(int) });

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<int> _shiftStep;
    private readonly ConfigEntry<KeyboardShortcut> _bigStepKey;
    private readonly ConfigEntry<KeyboardShortcut> _tenthKey;
    private static ConfigEntry<bool> _arrowsOnce;

    public SplitWheel(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Inventory", "Split With Mouse Wheel", true,
            "In SeneaL UI's split dialog, the mouse wheel changes the amount by 1, by Split Wheel Shift Step while Split Wheel Step Key is held, and by a tenth of the stack while Split Wheel Tenth Key is held.");
        _shiftStep = cfg.Bind("Inventory", "Split Wheel Shift Step", 10,
            new ConfigDescription("Amount one wheel step changes while Split Wheel Step Key is held.", new AcceptableValueRange<int>(2, 100)));
        _bigStepKey = cfg.Bind("Inventory", "Split Wheel Step Key", new KeyboardShortcut(KeyCode.LeftShift),
            "Held while turning the wheel in the split dialog to change the amount by Split Wheel Shift Step.");
        _tenthKey = cfg.Bind("Inventory", "Split Wheel Tenth Key", new KeyboardShortcut(KeyCode.LeftControl),
            "Held while turning the wheel in the split dialog to change the amount by a tenth of the stack.");
        _arrowsOnce = cfg.Bind("Inventory", "Split Arrow Keys Step By 1", true,
            "In SeneaL UI's split dialog, one press of an arrow key changes the amount by 1. Without it the game's own slider moves too, so one press changes it by 2, and a moved Split More Key or Split Less Key leaves the arrow keys still working.");
    }

    public void Tick()
    {
        if (!_enabled.Value || !ServerRules.Allows("SplitWheel") || InputTweaksCompat.HandlesSplitWheel()
            || Split == null || Want == null || Max == null || Set == null)
        {
            return;
        }

        float scroll = ZInput.GetMouseScrollWheel();
        InventoryGui inv = InventoryGui.instance;
        if (scroll == 0f || inv == null || inv.m_splitDialog == null || !inv.m_splitDialog.IsActive)
        {
            return;
        }

        object view = Split.GetValue(null);
        if (view == null || !(bool)Want.GetValue(view))
        {
            return;
        }

        int max = (int)Max.GetValue(view);
        int step = KeyInput.Held(_tenthKey.Value) ? Mathf.Max(1, max / 10)
            : KeyInput.Held(_bigStepKey.Value) ? _shiftStep.Value : 1;

        // Clamped to 1..max, so a bigger step never goes below 1.
        int now = (int)inv.m_splitDialog.SliderValue;
        Set.Invoke(view, new object[] { Mathf.Clamp(now + (scroll > 0f ? step : -step), 1, max) });
    }

    /// <summary>The press that SeneaL UI takes for an arrow key must not also step the slider.</summary>
    [HarmonyPatch(typeof(Slider), nameof(Slider.OnMove))]
    internal static class ArrowPatch
    {
        private static bool Prefix(Slider __instance)
        {
            InventoryGui inv = InventoryGui.instance;
            if (_arrowsOnce == null || !_arrowsOnce.Value || inv == null || inv.m_splitDialog == null
                || __instance != inv.m_splitDialog.m_splitSlider || Split == null || Want == null)
            {
                return true;
            }

            object view = Split.GetValue(null);
            return view == null || !(bool)Want.GetValue(view);
        }
    }
}
