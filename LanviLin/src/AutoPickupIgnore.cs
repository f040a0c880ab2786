using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace LanviLin;

// Auto pickup takes whatever walks over it; this keeps named items on the ground. A name is the prefab's name,
// the item's name token, or the name an item shows; naming it here only keeps it from coming off the ground by itself.
internal static class AutoPickupIgnore
{
    private static ConfigEntry<string> _ignored;

    // Localized names of item name tokens, looked up once each.
    private static readonly Dictionary<string, string> ShownCache = new Dictionary<string, string>();

    public static void Bind(ConfigFile cfg)
    {
        _ignored = cfg.Bind("Auto Pickup", "Never Auto Pickup", "",
            "Items auto-pickup leaves on the ground; you can still pick them up by hand.");
        // The set is replaced on each change, never edited in place, and Labels relies on that to
        // notice the change.
        _ignored.SettingChanged += (_, _) => _set = SettingsPage.Split(_ignored.Value);
        _set = SettingsPage.Split(_ignored.Value);
    }

    private static bool _inAutoPickup;
    private static HashSet<string> _set = new(System.StringComparer.OrdinalIgnoreCase);

    private static string Shown(string token)
    {
        if (!ShownCache.TryGetValue(token, out string shown))
        {
            shown = Localization.instance == null ? token : Localization.instance.Localize(token);
            ShownCache[token] = shown;
        }
        return shown;
    }

    // The shown names of the listed tokens, rebuilt whenever the list changes.
    private static HashSet<string> _labels;
    private static HashSet<string> _labelsFor;

    private static HashSet<string> Labels()
    {
        // This is a reference comparison: the labels are rebuilt only when a new set has been
        // swapped in.
        if (_labelsFor != _set)
        {
            _labelsFor = _set;
            _labels = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Only entries starting with "$" are tokens. Their shown names are what an item's own
            // shown name is matched against.
            foreach (string token in _set) if (token.StartsWith("$", System.StringComparison.Ordinal)) _labels.Add(Shown(token));
        }
        return _labels;
    }

    // CanPickup turns a listed item away only while Player.AutoPickup is running, so picking it up by hand
    // still works.
    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    internal static class AutoPickupPatch
    {
        private static void Prefix() => _inAutoPickup = true;
        /// <summary>
        /// A finalizer runs even when AutoPickup throws, so the flag is never left set where it
        /// would block picking up by hand.
        /// </summary>
        private static void Finalizer() => _inAutoPickup = false;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
    internal static class CanPickupPatch
    {
        private static void Postfix(ItemDrop __instance, ref bool __result)
        {
            // This only turns a true result into false. It never allows an item the game refused.
            if (!_inAutoPickup || !__result || _set.Count == 0 || !ServerRules.Allows("AutoPickupIgnore")
                || __instance.m_itemData == null) return;

            ItemDrop.ItemData item = __instance.m_itemData;
            // An item is kept on the ground if its token or its shown name is listed, if its shown name
            // matches a listed token's shown name, or if its drop prefab's name is listed. Matching shown
            // names too makes the option work in any language.
            if (_set.Contains(item.m_shared.m_name) || _set.Contains(Shown(item.m_shared.m_name)) || Labels().Contains(Shown(item.m_shared.m_name))
                || (item.m_dropPrefab != null && _set.Contains(item.m_dropPrefab.name)))
                __result = false;
        }
    }
}
