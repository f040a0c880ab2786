using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;

namespace LanviLin;

// turns rich text on where a text carries formatting tags that other mods write into names and texts, so TalmeVik UI's windows show the formatting instead of the tags themselves
internal static class RichText
{
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Interface", "Show Text Formatting", true,
            "Show the colors and styles that items and texts from other mods carry as formatting tags (such as a color tag), where TalmeVik UI's windows would show the tags themselves.");
    }

    // the TextMeshPro tags a text may carry
    private static readonly Regex Tag = new Regex(
        @"</?(color|b|i|u|s|size|sprite|mark|sup|sub|alpha|font|material|link|br|nobr|lowercase|uppercase|smallcaps|voffset|cspace|mspace|width|indent|line-height|pos|space|style|rotate|align|margin|gradient)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // every way a text is set: once rich text is on for a text, it is not looked at again
    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
    internal static class TextPatch
    {
        static void Prefix(TMP_Text __instance, string value) => Allow(__instance, value);
    }

    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string), typeof(bool) })]
    internal static class SetTextPatch
    {
        static void Prefix(TMP_Text __instance, string sourceText) => Allow(__instance, sourceText);
    }

    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string) })]
    internal static class SetTextOnePatch
    {
        static void Prefix(TMP_Text __instance, string sourceText) => Allow(__instance, sourceText);
    }

    private static void Allow(TMP_Text text, string value)
    {
        if (_enabled == null || !_enabled.Value || text == null || text.richText || string.IsNullOrEmpty(value)
            || value.IndexOf('<') < 0 || !Tag.IsMatch(value))
            return;
        // an editable field reads and writes its own text and keeps no formatting: turning this
        // on there would hide the tags being typed
        if (text.GetComponentInParent<TMP_InputField>() != null)
            return;
        text.richText = true;
    }
}
