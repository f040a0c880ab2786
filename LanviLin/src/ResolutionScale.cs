using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin;

// This mod's own HUD and windows keep the same share of the screen at every resolution, as TalmeVik
// UI's do: the canvas scalers tracked here carry that scale.
internal static class ResolutionScale
{
    private static ConfigEntry<bool> _enabled;
    // the scalers kept at the current factor, dropped once their canvas is gone
    private static readonly List<CanvasScaler> Scalers = new List<CanvasScaler>();

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("HUD Editor", "Scale With Resolution", true,
            "This mod's HUD elements and windows keep the same share of the screen at every resolution, as TalmeVik UI's own do, sized as they are at 2560 x 1440; off, they keep the same size in pixels.");
    }

    // the screen's size against 2560 x 1440, times the game's own GUI scale
    public static float Factor
    {
        get
        {
            if (_enabled == null || !_enabled.Value)
                return 1f;
            var user = GuiScale == null ? 1f : GuiScale();
            return Mathf.Min(Screen.width / 2560f, Screen.height / 1440f) * (user > 0 ? user : 1f);
        }
    }

    public static void Track(CanvasScaler scaler)
    {
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = Factor;
        Scalers.Add(scaler);
    }

    public static void Tick()
    {
        var factor = Factor;
        for (var i = Scalers.Count - 1; i >= 0; i--)
        {
            var scaler = Scalers[i];
            if (scaler == null)
                Scalers.RemoveAt(i);
            else if (scaler.scaleFactor != factor)
                scaler.scaleFactor = factor;
        }
    }

    private static readonly AccessTools.FieldRef<float> GuiScale = AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale"));
}
