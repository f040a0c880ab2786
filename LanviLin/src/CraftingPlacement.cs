using System;
using System.Linq;
using BepInEx.Configuration;

namespace LanviLin
{
    // ---- placement ----
    //
    // The crafting window's placement is remembered apart for two contexts — beside the
    // inventory and at a crafting station. When the context changes, the current placement is
    // saved for the old context and the new context's saved placement is restored.

    internal sealed class CraftingPlacement
    {
        public static CraftingPlacement Current { get; private set; }

        // Whether the placements are merged into one, the two saved placements, and which of
        // them SeneaL UI's entries hold now.
        private readonly ConfigEntry<bool> _merged;
        private readonly ConfigEntry<string> _inventory, _station, _holding;

        // SeneaL UI's config file, once it is available.
        private BepInEx.Configuration.ConfigFile _seneaL;
        private bool? _atStation;

        // Set by Edit while the layout editor is open, so the swap waits until it closes.
        private bool _editing;

        // The SeneaL UI entries that make up the crafting window's placement: its position,
        // size and attachment.
        private static readonly (string Section, string Key)[] Placement =
        {
            ("Layout", "CraftingX"),      ("Layout", "CraftingY"),      ("Sizes", "Crafting"),
            ("Layout", "CraftingAttachedTo"), ("Layout", "CraftingAttachSide"),
            ("Layout", "CraftingAttachAlign"),  ("Layout", "CraftingAttachGap"),
            ("Layout", "CraftingAttachX"),      ("Layout", "CraftingAttachY"),
        };

        public CraftingPlacement(ConfigFile cfg, ConfigEntry<bool> merged)
        {
            _merged = merged;
            // Hidden from configuration managers; kept only to remember placements between launches.
            var hidden = new ConfigurationManagerAttributes { Browsable = false };
            _inventory = cfg.Bind("Interface", "Crafting Placement Inventory", "",
                new ConfigDescription("Saved Crafting window placement beside the inventory, kept by the mod.", null, hidden));
            Current = this;
            _station = cfg.Bind("Interface", "Crafting Placement Station", "",
                new ConfigDescription("Saved Crafting window placement at a crafting station, kept by the mod.", null, hidden));
            _holding = cfg.Bind("Interface", "Crafting Placement Held", "",
                new ConfigDescription("Which saved Crafting window placement SeneaL UI's settings hold now (Inventory or Station), kept by the mod.", null, hidden));
        }

        // Watched each frame: when the context differs from the one last applied, the current
        // placement is saved for the context the entries hold and the new context's is restored.
        public void Tick()
        {
            if (!Enabled) { _atStation = null; return; }
            Player player = Player.m_localPlayer;

            // The layout editor is adjusting — the entries hold what it shows until it closes.
            if (_editing)
            {
                if (SeneaLHud.EditorOpen) return;
                _editing = false;
            }
            if (player == null || !InventoryGui.IsVisible()) return;

            // SeneaL UI's config file may not be available yet.
            if (_seneaL == null) _seneaL = SeneaLConfig.File;
            if (_seneaL == null) return;

            bool station = player.GetCurrentCraftingStation() != null;
            if (_atStation == station) return;

            // The entries hold the other context's placement: save it there and restore this one's.
            bool? holding = Held;
            if (holding.HasValue && holding.Value != station)
            {
                (holding.Value ? _station : _inventory).Value = Capture();
                string saved = (station ? _station : _inventory).Value;
                // Nothing saved for this context yet — it keeps the placement the entries hold.
                if (saved.Length > 0) Restore(saved);
            }
            Hold(station);
        }

        // Which context SeneaL UI's placement entries hold: the one last applied, else the one
        // stored, else whichever saved placement they match. null while none says which.
        private bool? Held => _atStation ?? (_holding.Value == "Station" ? true
            : _holding.Value == "Inventory" ? false : Matching());

        // Which saved context the placement entries match, the station's tried first.
        private bool? Matching()
        {
            if (_seneaL == null) return null;
            if (Holds(_station.Value)) return true;
            if (Holds(_inventory.Value)) return false;
            return null;
        }
        // A non-empty save matches when every entry it names has the value it saved.
        private bool Holds(string saved)
        {
            var values = Parse(saved);
            return values.Count > 0 && Entries().All(pair =>
                !values.TryGetValue(pair.Section + "/" + pair.Key, out var value)
                || pair.Entry.GetSerializedValue() == value);
        }

        // A save as stored — entries separated by '|', each a key, '=', its value.
        private static System.Collections.Generic.Dictionary<string, string> Parse(string saved)
            => saved.Split('|').Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);

        // Which context the placement entries are held for.
        private void Hold(bool station) { _atStation = station; _holding.Value = station ? "Station" : "Inventory"; }

        // Giving the placements up — back to one shared placement, as SeneaL UI began with.
        public void Forget() { _inventory.Value = _station.Value = _holding.Value = ""; _atStation = null; }

        // Every placement entry of the crafting window, in its serialized form.
        private string Capture() => string.Join("|", Entries().Select(p => p.Section + "/" + p.Key + "=" + p.Entry.GetSerializedValue()));

        // Writes a saved placement back into SeneaL UI's entries.
        private void Restore(string saved)
        {
            var values = Parse(saved);
            var entries = Entries().Where(pair => values.ContainsKey(pair.Section + "/" + pair.Key))
                .Select(pair => (pair.Entry, values[pair.Section + "/" + pair.Key])).ToList();
            SeneaLConfig.Write(_seneaL, entries);
        }

        // The placement entries that exist in SeneaL UI's file.
        private System.Collections.Generic.IEnumerable<(string Section, string Key, ConfigEntryBase Entry)> Entries()
            => Placement.Select(p => (p.Section, p.Key, Entry: SeneaLConfig.Entry(_seneaL, p.Section, p.Key))).Where(p => p.Entry != null);
        public bool Enabled => !_merged.Value && ServerRules.Allows("CraftingPlacement");

        // ---- the layout editor ----
        //
        // Editing switches the entries to the chosen context's placement, so the layout editor
        // adjusts the crafting window as it opens beside the inventory or at a crafting station.
        public bool EditingStation => Held ?? (Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null);
        public void Edit(bool station)
        {
            _seneaL ??= SeneaLConfig.File;
            if (!Enabled || _seneaL == null) return;
            bool current = EditingStation;
            if (current != station)
            {
                (current ? _station : _inventory).Value = Capture();
                string stored = (station ? _station : _inventory).Value;
                if (stored.Length > 0) Restore(stored);
            }
            Hold(station);
            _editing = true;
        }
    }
}
