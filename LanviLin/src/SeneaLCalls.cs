using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// reaches what TalmeVik UI's windows are made of: sorting, the slot locks, the nearby chests, the settings
internal static class SeneaLCalls
{
    private static readonly System.Type Slots = TypeLookup.Find("SeneaLUI.Inv.Slots");
    private static readonly System.Type Stack = TypeLookup.Find("SeneaLUI.Mods.Stack");
    private static readonly System.Type Stock = TypeLookup.Find("SeneaLUI.Core.Stock");
    private static readonly System.Type Policy = TypeLookup.Find("SeneaLUI.Net.Policy");
    private static readonly System.Type TalmeVikPlugin = TypeLookup.Find("SeneaLUI.Plugin");

    internal static bool CanSort => SortPlayerMethod != null && SortContainerMethod != null
        && LocksOfMethod != null && MainRowsMethod != null && ChangedMethod != null;
    internal static bool CanRestock => NearbyMethod != null && NviewMethod != null && CanQuickStackProperty != null;

    private static MethodInfo Method(System.Type type, string name, params System.Type[] args) =>
        type == null ? null : AccessTools.Method(type, name, args);

    private static readonly MethodInfo SortPlayerMethod = Method(Slots, "SortPlayer", typeof(Inventory), typeof(int), typeof(bool));
    private static readonly MethodInfo SortContainerMethod = Method(Slots, "SortContainer", typeof(Inventory), typeof(int));
    private static readonly MethodInfo LocksOfMethod = Method(Slots, "LocksOf", typeof(Inventory));
    private static readonly MethodInfo MainRowsMethod = Method(Slots, "MainRows", typeof(Inventory));
    private static readonly MethodInfo ChangedMethod = Method(Slots, "Changed", typeof(Inventory));
    private static readonly MethodInfo NearbyMethod = Method(Stack, "Nearby", typeof(Vector3));
    // TalmeVik UI's own chests for crafting, where the build has them
    private static readonly MethodInfo CraftChestsMethod = Method(Stock, "Nearby", typeof(Vector3));
    private static readonly MethodInfo NviewMethod = Method(Stock, "Nview", typeof(Container));
    private static readonly PropertyInfo CanQuickStackProperty = Policy == null
        ? null : AccessTools.Property(Policy, "CanQuickStack");

    public static void SortPlayer(Inventory inv, int mode) => SortPlayerMethod.Invoke(null, new object[] { inv, mode, SortHotbar });

    // always the same order TalmeVik UI applies to its own windows, wherever the call comes from
    public static void SortContainer(Inventory inv, int mode) => SortContainerMethod.Invoke(null, new object[] { inv, mode });
    // the same slot locks TalmeVik UI keeps, so the sort keeps an item out of a locked slot where it is
    public static System.Collections.Generic.HashSet<int> LocksOf(Inventory inv) => (System.Collections.Generic.HashSet<int>)LocksOfMethod.Invoke(null, new object[] { inv });
    // how many rows of an inventory are its main rows
    public static int MainRows(Inventory inv) => (int)MainRowsMethod.Invoke(null, new object[] { inv });
    // tells TalmeVik UI that an inventory changed
    public static void Changed(Inventory inv) => ChangedMethod.Invoke(null, new object[] { inv });
    // whether TalmeVik UI sorts the hotbar with the rest or keeps it as it is; off where the build has no such setting
    public static bool SortHotbar
    {
        get
        {
            var entry = SortHotbarProperty?.GetValue(null) as BepInEx.Configuration.ConfigEntry<bool>;
            return entry != null && entry.Value;
        }
    }
    public static List<Container> NearbyChests(Vector3 pos) => (List<Container>)NearbyMethod.Invoke(null, new object[] { pos });

    // the chests crafting takes from: TalmeVik UI's own where the build has them, the nearby chests otherwise
    public static List<Container> CraftChests(Vector3 pos) =>
        CraftChestsMethod == null ? NearbyChests(pos) : (List<Container>)CraftChestsMethod.Invoke(null, new object[] { pos });
    // the network view of a live chest
    public static ZNetView Nview(Container chest) => (ZNetView)NviewMethod.Invoke(null, new object[] { chest });
    public static float StackRange
    {
        get
        {
            if (Policy == null) return 0f;
            var value = AccessTools.Property(Policy, "StackRange")?.GetValue(null, null);
            return value is float range ? range : 0f;
        }
    }

    public static bool QuickStackAllowed => CanQuickStackProperty != null && (bool)CanQuickStackProperty.GetValue(null, null);
    private static readonly PropertyInfo SortHotbarProperty = TalmeVikPlugin == null
        ? null : AccessTools.Property(TalmeVikPlugin, "SortHotbar");
}

// TalmeVik UI's settings: its configuration file, the active profile and the counter of changes
internal static class SeneaLConfig
{
    private const string PrefsType = "SeneaLUI.Core.Prefs";
    private static readonly System.Type Prefs = TypeLookup.Find(PrefsType);
    private static readonly System.Reflection.FieldInfo Cfg = Prefs == null ? null : AccessTools.Field(Prefs, "Cfg");
    private static readonly System.Reflection.FieldInfo Active = Prefs == null ? null : AccessTools.Field(Prefs, "ActiveProfile");
    // counts how many times the loaded values have been changed
    private static readonly System.Reflection.FieldInfo Version = Prefs == null ? null : AccessTools.Field(Prefs, "Version");

    // the file behind the loaded values
    public static BepInEx.Configuration.ConfigFile File => Cfg?.GetValue(null) as BepInEx.Configuration.ConfigFile;

    // the profile in use, null when none is
    public static string ActiveProfile => (Active?.GetValue(null) as BepInEx.Configuration.ConfigEntry<string>)?.Value;

    public static void Bump()
    {
        if (Version != null)
            Version.SetValue(null, (int)Version.GetValue(null) + 1);
    }

    public static BepInEx.Configuration.ConfigEntryBase Entry(BepInEx.Configuration.ConfigFile cfg, string section, string key)
        => ((IDictionary<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase>)cfg).TryGetValue(new BepInEx.Configuration.ConfigDefinition(section, key), out var value) ? value : null;

    public static BepInEx.Configuration.ConfigEntryBase[] Entries(BepInEx.Configuration.ConfigFile cfg)
    {
        var entries = new System.Collections.Generic.List<BepInEx.Configuration.ConfigEntryBase>(cfg.Keys.Count);
        foreach (var entry in ((IDictionary<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase>)cfg).Values)
            entries.Add(entry);
        return entries.ToArray();
    }

    // sets several entries with a single save, then counts the change
    public static void Write(BepInEx.Configuration.ConfigFile cfg, System.Collections.Generic.IEnumerable<(BepInEx.Configuration.ConfigEntryBase Entry, string Value)> values)
    {
        var save = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            foreach (var item in values)
                item.Entry.SetSerializedValue(item.Value);
        }
        finally
        {
            cfg.SaveOnConfigSet = save;
            cfg.Save();
        }
        Bump();
    }
}
