using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace LanviLin;

// drops what the unlocker's settings file kept from earlier builds, so an upgrade does not carry
// the old ones around beside the new
internal static class RetiredSettings
{
    // the whole section is the mod's: every entry in it moved out, and the section is not written
    // again, so whatever is left in it is what is meant to go
    private static readonly HashSet<string> Sections = new HashSet<string>
    {
        "Map Cheats",
        "Beyond Maximums",
    };

    // single entries retired from sections that are still in use
    private static readonly HashSet<(string Section, string Key)> Keys = new HashSet<(string Section, string Key)>
    {
        ("Compatibility", "Input Tweaks Key Layout"),
        ("Interface", "Separate Crafting Placement"),
        ("Server Rules", "Allow Separate Crafting Placement"),
        ("Compatibility", "Quick Move Key"),
        ("Compatibility", "Split Popup Key"),
        ("HUD Editor", "Keep Elements On Screen"),
        ("HUD Editor", "Snap"),
        ("HUD Editor", "Grid"),
        ("HUD Editor", "Grid Size"),
        ("HUD Editor", "Show Element List"),
        ("HUD Editor", "Use Unlocker HUD Editor"),
        ("Inventory", "Multi-Select Key"),
        ("Inventory", "Slot Lock By Key"),
        ("Inventory", "Slot Lock Key"),
        ("Inventory", "Slot Lock Key Moved"),
        ("Party", "Party Mode"),
        ("Party", "Auto Join Nearby"),
        ("Party", "Join Radius"),
        ("Portals", "Ores And Metals Through Portals (Cheat)"),
        ("Portals", "Ores And Metals Through Portals"),
        ("Previews", "Build Areas"),
        ("Previews", "Ward Areas"),
        ("Previews", "Safe Areas"),
        ("Previews", "Warmth Areas"),
        ("Previews", "Comfort Levels"),
        ("Previews", "Extension Ranges"),
        ("Previews", "Plant Spacing"),
        ("Previews", "Area Fill Opacity"),
        ("Previews", "Comfort Spacing"),
        ("Previews", "Area Rings"),
        ("Previews", "Comfort Preview"),
        ("Safety", "Warn About Extra Slot Items"),
    };

    // the entries the file no longer defines, which the file keeps back as they were read
    public static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg) =>
        Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>()
        ?? new Dictionary<ConfigDefinition, string>();

    // drops the file's orphans that these settings left behind, which it otherwise rewrites on
    // every save, kept for versions that do not know them
    public static void Drop(ConfigFile cfg)
    {
        var orphans = Orphans(cfg);
        var stale = orphans.Keys.Where(definition => Sections.Contains(definition.Section)
            || Keys.Contains((definition.Section, definition.Key))).ToList();
        if (stale.Count == 0)
            return;
        foreach (var definition in stale)
            orphans.Remove(definition);
        cfg.Save();
    }
}
