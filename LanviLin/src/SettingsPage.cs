/*
 * Shows this mod's BepInEx config entries as a page of folding, searchable sections in the place
 * of SeneaL UI's mods list while this mod is selected in the mods view. Tick is the per-frame
 * driver. It leaves and restores the list when another mod is selected, rebuilds the page when the
 * view, the menu state or the entry count changes, and copies the list's rect onto the page's
 * scroll box. It then lays the rows out again when dirty and ticks the visible rows and any key
 * recording. Every 0.4 s it pulls each row back in line with its entry and relays out when a row's
 * height changed. Each row reads and writes its entry's BoxedValue directly, and the open sections
 * are kept in a hidden entry of the same config file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    /// <summary>
    /// This mod's own settings page inside SeneaL UI's mods view: its config entries in folding, searchable sections,
    /// shown in place of the mods list while this mod is selected.
    /// </summary>
    internal sealed partial class SettingsPage : ISettingsPage
    {
        /// <summary>
        /// Put before a packaged preset's id in the values written to the preset entries, so a
        /// stored value such as "builtin:" plus an id names a SeneaL UI preset rather than a saved
        /// layout.
        /// </summary>
        private const string BuiltinPrefix = "builtin:";
        /// <summary>
        /// Height of one line in the list rows (servers, presets, restock targets); it is also used
        /// as the width of every switch and as the header height of the multi-choice pop-up.
        /// </summary>
        private const float LineH = 40f;
        /// <summary>
        /// Title of the block that collects every key entry, and also a section name whose entries
        /// join that block without a sub-head.
        /// </summary>
        private const string HotkeysTitle = "Hotkeys";
        /// <summary>
        /// A section with this title is ordered after every other ordinary section, and only the
        /// Hotkeys block follows it.
        /// </summary>
        private const string CheatsTitle = "Cheats";
        /// <summary>
        /// Splits a section name into its title and subsection: "Map: Pins" has title "Map" and
        /// part "Pins".
        /// </summary>
        private const string PartMark = ": ";
        /// <summary>
        /// Width of the control at the right of an entry row, and of the multi-choice pop-up and
        /// the add-server boxes.
        /// </summary>
        private const float EditorW = 300f;
        /// <summary>
        /// Side of the square reset and remove marks; the rows keep this much room at their right
        /// edge.
        /// </summary>
        private const float ResetW = 26f;
        private const float HeadH = 44f;
        private const float MinRowH = 46f;
        /// <summary>
        /// Pixels per unit set on SkinScale while drawing in the main menu; ToggleSetRow also
        /// passes it as the left offset of each name beside its switch.
        /// </summary>
        private const float MenuPpu = 50f;

        /// <summary>
        /// Panel style of the multi-choice pop-up.
        /// </summary>
        private static readonly BoxStyle Solid = new BoxStyle(10f, Palette.Rgba(0x1D, 0x18, 0x15, 1f),
            Palette.Rgba(0x13, 0x0F, 0x0C, 1f), Palette.BrassLine32, 1f);

        /// <summary>
        /// Looked up once, by type name, when the class is first used; while it is false, Presets
        /// returns an empty list and PresetList is never called.
        /// </summary>
        private static readonly bool HasPresets = TypeLookup.Find("SeneaLUI.Core.Profiles") != null;

        /// <summary>
        /// The six keys that count as modifiers: TickCapture records the held ones alongside a
        /// pressed key, excludes them from the keys it records as a main key, and records one alone
        /// when it is released.
        /// </summary>
        private static readonly KeyCode[] Modifiers = new KeyCode[]
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt
        };

        /// <summary>The order of the page's sections; Cheats and the keys come after all of them.</summary>
        private static readonly string[] SectionOrder =
        {
            "General", "Servers", "Unlocked Features", "Unlocked Limits", "Interface", "HUD Editor", "Combat HUD",
            "Status Cards", "Inventory", "Trash", "Safety", "Find In Chests", "Building", "Previews", "Doors",
            "Reminders", "Alerts", "Loadouts", "Tames", "Party", "Party HUD", "Map", "Live Pins", "Auto Pins", "Radar",
            "Chat", "Crafting", "Recipes", "Accessibility", "Compatibility", "SeneaL UI Keys"
        };

        /// <summary>
        /// The blocks in display order; Build adds only blocks that got at least one row.
        /// </summary>
        private readonly List<Block> _blocks = new List<Block>();
        private readonly ConfigFile _cfg;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Hidden entry holding the titles of the open blocks, joined by "; ".
        /// </summary>
        private readonly ConfigEntry<string> _expanded;
        /// <summary>
        /// The view the page was built for; a different view instance makes Tick rebuild.
        /// </summary>
        private ModsView _view;
        /// <summary>
        /// Whether the page was built in the main menu; a change rebuilds, because Draw draws at a
        /// different pixel density there.
        /// </summary>
        private bool _menu;
        /// <summary>
        /// The page itself; whether its root is active is how Leave tells that the page is showing.
        /// </summary>
        private ScrollBox _scroll;
        /// <summary>
        /// Parent of the mods list, holding the scroll box and the pop-ups beside it; null until
        /// the first Build, which forces that Build.
        /// </summary>
        private RectTransform _host;
        /// <summary>
        /// Row width taken from the view at Build; every row and heading is this wide.
        /// </summary>
        private float _rowW;
        /// <summary>
        /// Set whenever positions or heights may have changed; Tick runs Layout once while it is
        /// set and Layout clears it.
        /// </summary>
        private bool _layout;
        /// <summary>
        /// Seconds left until the next sync pass; Build sets it to zero, so the Tick that built the
        /// page also fills every row with its value.
        /// </summary>
        private float _syncIn;
        /// <summary>
        /// Set only by KeepListHidden, so Leave shows the mods list again only if this page hid it.
        /// </summary>
        private bool _hidList;
        /// <summary>
        /// The key row now recording a key, or null.
        /// </summary>
        private KeyRow _capture;
        /// <summary>
        /// Number of config entries when the page was built; entries bound later change the count
        /// and force a rebuild. It starts at -1 so that it never matches before the first Build.
        /// </summary>
        private int _entryCount = -1;
        /// <summary>
        /// The search term applied at the last Layout, trimmed and lower-cased; empty means no
        /// search.
        /// </summary>
        private string _term = "";

        private SettingsPage(ConfigFile cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;
            // The default "General" leaves only that block open at first. Browsable false keeps
            // the entry off the page, because Browsable() drops it in Sections, and off
            // configuration managers that read the flag.
            _expanded = cfg.Bind("Settings Page", "Expanded Sections", "General",
                new ConfigDescription("Sections of this page left open, kept by the mod.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Runs before every canvas render for as long as the page lives, including frames when
            // the page is not shown, where KeepListHidden returns at once.
            Canvas.willRenderCanvases += KeepListHidden;
        }

        public static ISettingsPage Create(ConfigFile cfg, ManualLogSource log)
        {
            return new SettingsPage(cfg, log);
        }

        private static ModsView View
        {
            get { return ModsView._i; }
        }

        /// <summary>
        /// True only while the view is built and open and its selected mod's GUID equals this
        /// mod's; each link is null-checked in turn, so a missing selection or missing metadata
        /// gives false instead of throwing.
        /// </summary>
        private bool Ours(ModsView view)
        {
            return view != null && view._built && view._open && view._sel != null && view._sel.Info != null &&
                   view._sel.Info.Metadata.GUID == "cybedex.valheim.lanvilin";
        }

        /// <summary>
        /// Order matters here: the rebuild comes first so later steps have a scroll box, and Place
        /// comes before Layout because moving the box marks the layout dirty. The sync comes last,
        /// so values a row writes this frame show up in the same pass.
        /// </summary>
        public void Tick()
        {
            ModsView view = View;
            // Another mod is selected or the view is closed: hide the page and give the list back.
            if (!Ours(view))
            {
                Leave(view);
                return;
            }
            // The main-menu scene's instance exists only there, so its presence marks the menu.
            bool menu = FejdStartup.instance != null;
            // Any of these makes the existing rows stale, so the whole page is rebuilt rather than
            // patched.
            if (view != _view || menu != _menu || _cfg.Count != _entryCount || _host == null)
            {
                Build(view, menu);
            }
            Place(view);
            // Set active every frame because Leave deactivates it whenever the selection moves
            // away.
            _scroll.Root.gameObject.SetActive(true);

            // The view's search text, normalised the same way as the rows' Search strings, so
            // Layout can match with a plain Contains.
            string term = (view._term ?? "").Trim().ToLowerInvariant();
            if (term != _term)
            {
                _term = term;
                _layout = true;
            }
            if (_layout)
            {
                Layout();
            }
            // While the wheel turns over an open drop-down, the page does not scroll, so only the
            // drop-down scrolls.
            if (!OverPopup())
            {
                _scroll.Tick(view);
            }
            // Rows that Layout hid, in closed blocks or filtered out by the search, get no Tick.
            foreach (Block block in _blocks)
            {
                foreach (Row row in block.Rows)
                {
                    if (row.Root.gameObject.activeSelf)
                    {
                        row.Tick(view);
                    }
                }
            }
            TickCapture();

            // Unscaled time keeps the sync running while the game is paused; at 60 frames a second
            // it comes about every 24 frames.
            _syncIn -= Time.unscaledDeltaTime;
            if (_syncIn <= 0f)
            {
                _syncIn = 0.4f;
                // Every row is synced, hidden ones included, so a block opened later already shows
                // current values; one row reporting a height change is enough to lay the page out
                // again.
                foreach (Row row in _blocks.SelectMany(block => block.Rows))
                {
                    if (row.Sync())
                    {
                        _layout = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame while the page is not ours, so the hiding and closing are guarded by
        /// the page being active and happen once per departure.
        /// </summary>
        private void Leave(ModsView view)
        {
            // Closing the rows shuts any pop-up or typing box left open, so nothing hangs over the
            // mods list after the page is hidden.
            if (_scroll != null && _scroll.Root != null && _scroll.Root.gameObject.activeSelf)
            {
                _scroll.Root.gameObject.SetActive(false);
                foreach (Row row in _blocks.SelectMany(block => block.Rows))
                {
                    row.Close();
                }
            }
            if (_hidList && view != null && view._list != null && view._list.Root != null)
            {
                view._list.Root.gameObject.SetActive(true);
            }
            _hidList = false;
            // Drops any key recording so it cannot resume when the page comes back.
            _capture = null;
        }

        /// <summary>
        /// SeneaL UI refreshes the mods list from its own code long after it opens, and that refresh shows the list
        /// again. This hook hides it again just before anything is drawn while the page is up, so the page is what is
        /// on screen and the list never flashes.
        /// </summary>
        private void KeepListHidden()
        {
            ModsView view = View;
            // Does nothing before the page's first Build, or while another mod is selected.
            if (!Ours(view) || _scroll == null || view._list == null || view._list.Root == null)
            {
                return;
            }
            if (view._list.Root.gameObject.activeSelf)
            {
                view._list.Root.gameObject.SetActive(false);
            }
            // Set even when the list was already hidden, so that Leave still shows it again.
            _hidList = true;
        }

        private void Place(ModsView view)
        {
            // The page takes the exact rect of the mods list, so the view's own frame around the
            // list stays as it is.
            RectTransform list = view._list.Root;
            Vector2 position = list.anchoredPosition;
            Vector2 size = list.sizeDelta;
            // Re-placed and laid out only when the scroll box's rect differs from the list's, for
            // example after the view changes size.
            if (_scroll.Root.anchoredPosition != position || _scroll.Root.sizeDelta != size)
            {
                _scroll.Place(position.x, -position.y, size.x, size.y, 6f);
                _layout = true;
            }
        }

        /// <summary>
        /// In the main menu draws at the menu's pixel density and afterwards drops the skin sprites made meanwhile
        /// from SeneaL's cache, so the cache keeps only sprites of its own density.
        /// </summary>
        private void Draw(Action draw)
        {
            if (!_menu)
            {
                draw();
                return;
            }
            // SeneaL UI's private static sprite cache, read by reflection, so entries added during
            // the draw can be told from older ones.
            IDictionary cache = (IDictionary)AccessTools.Field(typeof(Skin), "Cache").GetValue(null);
            HashSet<object> before = new HashSet<object>(cache.Keys.Cast<object>());
            float saved = SkinScale.Ppu;
            // The finally restores the density and prunes the cache even when draw throws. If the
            // draw created, say, three new skin sprites at 50 pixels per unit, exactly those three
            // keys are removed.
            try
            {
                SkinScale.Ppu = MenuPpu;
                draw();
            }
            finally
            {
                SkinScale.Ppu = saved;
                foreach (object key in cache.Keys.Cast<object>().Where(key => !before.Contains(key)).ToList())
                {
                    cache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Tears the whole page down and draws it again from the current config entries; Tick calls
        /// it when the view, the menu state or the entry count changed, or before anything was
        /// built.
        /// </summary>
        private void Build(ModsView view, bool menu)
        {
            // Closing first shuts the old rows' pop-ups, which live under the host rather than
            // under the scroll box and so are not destroyed with it.
            foreach (Row row in _blocks.SelectMany(block => block.Rows))
            {
                row.Close();
            }
            if (_scroll != null && _scroll.Root != null)
            {
                // Destroying the scroll box's object also destroys every heading and row under its
                // content.
                UnityEngine.Object.Destroy(_scroll.Root.gameObject);
            }
            _blocks.Clear();
            _view = view;
            _menu = menu;
            _entryCount = _cfg.Count;
            // The list's parent becomes the host, so the page and its pop-ups are siblings of the
            // list and share its coordinate space.
            _host = (RectTransform)view._list.Root.parent;
            _rowW = view._rowW;
            Draw(() =>
            {
                _scroll = new ScrollBox(_host, "unlocker.page", view._listW, view._list.Root.sizeDelta.y, 138f);
                HashSet<string> expanded = Split(_expanded.Value);
                foreach ((string title, List<ConfigEntryBase> entries) in Sections())
                {
                    // The block's heading is created before its rows, so headings and rows share
                    // the scroll content in creation order.
                    Block block = new Block(this, title, expanded.Contains(title));
                    foreach (ConfigEntryBase entry in entries)
                    {
                        block.Rows.AddRange(MakeRows(block, entry));
                    }
                    // A block can end up empty when all its entries are folded into another row;
                    // its heading, already drawn, is destroyed so that no bare title remains.
                    if (block.Rows.Count > 0)
                    {
                        _blocks.Add(block);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(block.Head.gameObject);
                    }
                }
            });
            // Rows are built without values or positions; the sync pass and Layout on this same
            // Tick fill both in.
            _layout = true;
            _syncIn = 0f;
        }

        /// <summary>
        /// The sections in the order the page shows them. Entries are grouped by the part of their section before
        /// ": "; within a group the group's own entries come first, then each subsection in turn. Cheats follows the
        /// listed sections, and every key entry goes to Hotkeys at the end.
        /// </summary>
        private IEnumerable<(string title, List<ConfigEntryBase> entries)> Sections()
        {
            // Only entries with no Browsable = false tag reach the page.
            List<ConfigEntryBase> shown = SeneaLConfig.Entries(_cfg).Where(Browsable).ToList();
            // A key entry is pulled into the Hotkeys block by its type, wherever its section is;
            // entries of a section titled Hotkeys join it too.
            List<ConfigEntryBase> keys = shown.Where(entry => entry.SettingType == typeof(KeyboardShortcut) ||
                entry.SettingType == typeof(KeyCode) || Title(entry.Definition.Section) == HotkeysTitle).ToList();
            // Sort key for each group: Cheats gets int.MaxValue, a listed title gets its index,
            // and an unlisted title gets SectionOrder.Length (31). For example, "Food" sorts after
            // "SeneaL UI Keys" (30) but before Cheats; equal keys are ordered by title, ignoring
            // case.
            IEnumerable<IGrouping<string, ConfigEntryBase>> normal = shown.Except(keys).GroupBy(entry => Title(entry.Definition.Section))
                .OrderBy(group => group.Key == CheatsTitle ? int.MaxValue
                    : Array.IndexOf(SectionOrder, group.Key) is int i && i >= 0 ? i : SectionOrder.Length)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, ConfigEntryBase> group in normal)
            {
                // The group's full section names in order of first appearance. The group's own
                // section sorts at -1, ahead of its subsections, and because OrderBy is stable,
                // entries within one section keep their config order.
                List<string> parts = group.Select(entry => entry.Definition.Section).Distinct().ToList();
                yield return (group.Key, group.OrderBy(
                    entry => entry.Definition.Section == group.Key ? -1 : parts.IndexOf(entry.Definition.Section)).ToList());
            }
            // No Hotkeys block is produced when no key entries are browsable.
            if (keys.Count > 0)
            {
                // Key entries from the Hotkeys section come first. The rest follow by their full
                // section name's place in SectionOrder, so a subsection such as "Map: Pins" is
                // unlisted and sorts after every listed one, with ties ordered by section name.
                yield return (HotkeysTitle, keys
                    .OrderBy(entry => entry.Definition.Section == HotkeysTitle ? -1
                        : Array.IndexOf(SectionOrder, entry.Definition.Section) is int j && j >= 0 ? j : SectionOrder.Length)
                    .ThenBy(entry => entry.Definition.Section, StringComparer.OrdinalIgnoreCase).ToList());
            }
        }

        /// <summary>
        /// The part of a section before the first ": ", or the whole section when there is none. A
        /// mark at index 0 does not split, so ": x" stays whole.
        /// </summary>
        private static string Title(string section)
        {
            int index = section.IndexOf(PartMark, StringComparison.Ordinal);
            return index > 0 ? section.Substring(0, index) : section;
        }

        /// <summary>
        /// The part after the first ": ", or null when the section has no such part; "Map: Live
        /// Pins" gives "Live Pins" and "Map" gives null.
        /// </summary>
        private static string Part(string section)
        {
            int index = section.IndexOf(PartMark, StringComparison.Ordinal);
            return index > 0 ? section.Substring(index + PartMark.Length) : null;
        }

        private static bool Browsable(ConfigEntryBase entry)
        {
            // A missing description or tag list makes the chain null, and null != false is true,
            // so untagged entries are shown; only an explicit Browsable = false hides an entry.
            return entry.Description?.Tags?.OfType<ConfigurationManagerAttributes>().All(tag => tag.Browsable != false) != false;
        }

        /// <summary>Entries the servers list draws in its own row.</summary>
        private static bool Folded(ConfigEntryBase entry)
        {
            // Those two entries get no row of their own; ServersRow offers the same two actions
            // under the list.
            return entry.Definition.Section == "Servers" &&
                   (entry.Definition.Key == "Add Known Server" || entry.Definition.Key == "Add Current Server");
        }

        /// <summary>The rows for one entry: any sub-head it starts, then its control by the entry's type.</summary>
        private IEnumerable<Row> MakeRows(Block block, ConfigEntryBase entry)
        {
            // In Hotkeys, each entry from another section gets a sub-head naming that full section
            // whenever it differs from the last sub-head, so keys stay grouped by where they came
            // from.
            if (block.Title == HotkeysTitle && entry.Definition.Section != HotkeysTitle &&
                block.Rows.OfType<SubHead>().LastOrDefault()?.Text != entry.Definition.Section)
            {
                yield return new SubHead(this, block, entry.Definition.Section);
            }
            string subsection = Part(entry.Definition.Section);
            // Outside Hotkeys, a sub-head marks where a ": " subsection starts. For the sections
            // "Map", "Map: Pins", "Map: Pins" in a row, exactly one "Pins" sub-head is made,
            // before the second entry.
            if (block.Title != HotkeysTitle && subsection != null &&
                block.Rows.OfType<SubHead>().LastOrDefault()?.Text != subsection)
            {
                yield return new SubHead(this, block, subsection);
            }
            // A folded entry still gets its sub-head, if any, but no control.
            if (Folded(entry))
            {
                yield break;
            }
            // A list-shaped entry gets its special row whatever the checks below would pick.
            Row list = ListRow(block, entry);
            if (list != null)
            {
                yield return list;
                yield break;
            }
            Type type = entry.SettingType;
            AcceptableValueBase acceptable = entry.Description?.AcceptableValues;
            // The checks run in this order, so an enum is always a ChoiceRow even when it declares
            // a range. A number with an AcceptableValueList is also a ChoiceRow, and only a number
            // with a range becomes a RangeRow.
            if (type == typeof(bool))
            {
                yield return new SwitchRow(this, block, entry);
            }
            else if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode))
            {
                yield return new KeyRow(this, block, entry);
            }
            else if (type.IsEnum || acceptable != null && acceptable.GetType().Name.StartsWith("AcceptableValueList", StringComparison.Ordinal))
            {
                yield return new ChoiceRow(this, block, entry);
            }
            else if (acceptable != null && acceptable.GetType().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
            {
                yield return new RangeRow(this, block, entry);
            }
            else if (type == typeof(Color))
            {
                yield return new ColorRow(this, block, entry);
            }
            else
            {
                yield return new TextRow(this, block, entry);
            }
        }

        /// <summary>Entries that hold a list get a row of their own: switches per name, servers, presets, restock targets, HUD elements.</summary>
        private Row ListRow(Block block, ConfigEntryBase entry)
        {
            // Only string entries can be lists here; anything else falls through to the type
            // checks in MakeRows.
            string section = entry.Definition.Section;
            string key = entry.Definition.Key;
            if (entry.SettingType != typeof(string))
            {
                return null;
            }
            // Each case matches an exact section and key. The ToggleSetRow cases pass a function
            // rather than a list, so the names on offer are gathered again at every sync, once a
            // world or its objects are loaded.
            switch (section)
            {
                case "Auto Pins" when key == "Resource Items":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.PinResources", "Pin these resources, one pin per patch."), () => Named(entry, ItemName));
                // For the key "Dungeon Locations" the description reads "Pin these dungeon as you
                // come near them.": the suffix is cut off and the rest lower-cased.
                case "Auto Pins" when key.EndsWith(" Locations", StringComparison.Ordinal):
                    return new ToggleSetRow(this, block, entry,
                        Lang.F("Settings.PinLocations", "Pin these {0} as you come near them.",
                            key.Substring(0, key.Length - " Locations".Length).ToLowerInvariant()),
                        () => Named(entry, Pretty));
                case "Radar" when key == "Radar Alert Creatures":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.RadarInclude", "Radar Alerts always include these creatures."), () => Shown(entry, Creatures()));
                case "Radar" when key == "Radar Ignored Creatures":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.RadarIgnore", "SeneaL Radar never draws these creatures on the minimap or the world map."),
                        () => Shown(entry, Creatures()));
                case "Reminders" when key == "Ignored Effects":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.IgnoreEffects", "Buff Reminder never warns about these effects."), () => Shown(entry, Effects()));
                case "Combat HUD" when key == "Combat Only Elements":
                    return new MultiChoiceRow(this, block, entry);
                case "Servers" when key == "Listed Servers":
                    return new ServersRow(this, block, entry);
                case "Interface" when key == "Server Interface Presets":
                    return new PresetsRow(this, block, entry, "Server", Lang.T("Settings.AddressOrCode", "Address (host:port) or join code"));
                case "Interface" when key == "World Interface Presets":
                    return new PresetsRow(this, block, entry, "World", Lang.T("Settings.WorldName", "World name"));
                case "Inventory" when key == "Restock Targets":
                    return new RestockRow(this, block, entry);
                // Labels from the food planner come first, followed by the stored names labelled
                // with Pretty. Grouping by name, ignoring case, keeps the first of each, so the
                // planner's label wins over the fallback, and the result is sorted by label.
                case "Food" when key == "Ignored Foods":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.IgnoreFoods", "The Food window leaves these foods out."),
                        () => FoodPlanner.All()
                            .Concat(Split((string)entry.BoxedValue).Select(name => (name, Pretty(name))))
                            .GroupBy(item => item.Item1, StringComparer.OrdinalIgnoreCase).Select(group => group.First())
                            .OrderBy(item => item.Item2, StringComparer.OrdinalIgnoreCase).ToList());
                // The kinds of pin are fixed names, used both as stored value and label.
                case "Map" when key == "Kinds Kept Off Cartography Tables":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.KeepOffTables", "These kinds of auto-pins stay on your own map and are not written to a cartography table."),
                        () => PinKinds.Names.Select(name => (name, name)).ToList());
                case "Auto Pickup" when key == "Never Auto Pickup":
                    return new ToggleSetRow(this, block, entry,
                        Lang.T("Settings.NeverPickup", "Auto-pickup leaves these items on the ground; you can still pick them up by hand."), () => ItemsByName(entry));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null when the entry is missing or holds another type, since the as-cast fails quietly;
        /// callers treat null as "use the default behaviour".
        /// </summary>
        private ConfigEntry<T> Setting<T>(string section, string key)
        {
            return SeneaLConfig.Entry(_cfg, section, key) as ConfigEntry<T>;
        }

        /// <summary>The names in the defaults and in the current value, each with its label.</summary>
        private static List<(string, string)> Named(ConfigEntryBase entry, Func<string, string> label)
        {
            // Defaults come before stored names and the order is not sorted; a name stored in
            // both, in any case, appears once.
            return Split((string)entry.DefaultValue).Concat(Split((string)entry.BoxedValue)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => (name, label(name))).ToList();
        }

        /// <summary>The known names plus those in the defaults and in the current value, sorted.</summary>
        private static List<(string, string)> Shown(ConfigEntryBase entry, IEnumerable<string> known)
        {
            // Unlike Named, the known names come first, the whole list is sorted, and each name is
            // its own label.
            return known.Concat(Split((string)entry.DefaultValue)).Concat(Split((string)entry.BoxedValue)).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Select(name => (name, name)).ToList();
        }

        /// <summary>
        /// Turns a prefab name into the item's localized name. With no object database, no such
        /// prefab, no ItemDrop or no localization, the prefab name goes through Pretty instead.
        /// </summary>
        private static string ItemName(string prefab)
        {
            ItemDrop item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item != null && Localization.instance != null)
            {
                return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            }
            return Pretty(prefab);
        }

        private static IEnumerable<string> Creatures()
        {
            // Empty until both the scene and the localization exist, which in practice means until
            // a world is loaded.
            if (ZNetScene.instance == null || Localization.instance == null)
            {
                return Array.Empty<string>();
            }
            // Every non-player character prefab with a name, as its localized text. Labels that
            // are empty or begin with "[" or "$" are dropped, and duplicates are left for Shown to
            // remove.
            return ZNetScene.instance.m_prefabs.Where(prefab => prefab != null).Select(prefab => prefab.GetComponent<Character>())
                .Where(character => character != null && !(character is Player) && !string.IsNullOrEmpty(character.m_name))
                .Select(character => Localization.instance.Localize(character.m_name))
                .Where(name => name.Length > 0 && !name.StartsWith("[", StringComparison.Ordinal) && !name.StartsWith("$", StringComparison.Ordinal));
        }

        private static IEnumerable<string> Effects()
        {
            if (ObjectDB.instance == null || Localization.instance == null)
            {
                return Array.Empty<string>();
            }
            // Same filtering as Creatures, over the status effects in the object database.
            return ObjectDB.instance.m_StatusEffects.Where(effect => effect != null && !string.IsNullOrEmpty(effect.m_name))
                .Select(effect => Localization.instance.Localize(effect.m_name))
                .Where(name => name.Length > 0 && !name.StartsWith("[", StringComparison.Ordinal) && !name.StartsWith("$", StringComparison.Ordinal));
        }

        /// <summary>Items by their stored names, labelled with their in-game names, plus the stored values the game does not list.</summary>
        private static List<(string, string)> ItemsByName(ConfigEntryBase entry)
        {
            // The stored value is the item's shared name token, not its prefab name, while the
            // label is that token localized.
            List<(string, string)> list = new List<(string, string)>();
            HashSet<string> labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ObjectDB.instance != null && Localization.instance != null)
            {
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    string name = item == null ? null : item.m_itemData.m_shared.m_name;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    string label = Localization.instance.Localize(name);
                    // Labels are unique: the first item with a given localized label is listed,
                    // and later items with the same label are skipped.
                    if (label.Length > 0 && !label.StartsWith("[", StringComparison.Ordinal) && !label.StartsWith("$", StringComparison.Ordinal) && labels.Add(label))
                    {
                        list.Add((name, label));
                    }
                }
            }
            // Stored values the object database does not list are kept as switches of their own. A
            // "$" token is localized, and anything else is treated as a prefab name through
            // ItemName.
            foreach (string value in Split((string)entry.BoxedValue).Where(value => list.All(item => !item.Item1.Equals(value, StringComparison.OrdinalIgnoreCase))))
            {
                string label = value.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null ? Localization.instance.Localize(value) : ItemName(value);
                // A stored value whose label equals an item already listed gets no switch;
                // ToggleSetRow still keeps it in the value because its Write carries unknown names
                // over.
                if (labels.Add(label))
                {
                    list.Add((value, label));
                }
            }
            return list.OrderBy(item => item.Item2, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Localized item labels, unique ignoring case and sorted; the restock list stores these
        /// labels themselves, not tokens or prefab names.
        /// </summary>
        private static List<string> ItemNames()
        {
            if (ObjectDB.instance == null || Localization.instance == null)
            {
                return new List<string>();
            }
            return ObjectDB.instance.m_items.Where(prefab => prefab != null).Select(prefab => prefab.GetComponent<ItemDrop>())
                .Where(drop => drop != null && !string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                .Select(drop => Localization.instance.Localize(drop.m_itemData.m_shared.m_name))
                .Where(name => name.Length > 0 && !name.StartsWith("[", StringComparison.Ordinal) && !name.StartsWith("$", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The saved layouts as choices, the built-ins first; none while SeneaL UI has no presets.</summary>
        internal static List<(string, string)> Presets()
        {
            if (!HasPresets)
            {
                return new List<(string, string)>();
            }
            return PresetList();
        }

        /// <summary>Kept out of line so the presets type is only touched after the check above has held.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<(string value, string name)> PresetList()
        {
            // A packaged id such as "compact" becomes the value "builtin:compact", and its name is
            // Pretty("Compact") set into the "{0} (SeneaL UI)" text. The saved profiles follow,
            // each as both value and name.
            return Profiles.PresetIds.Select(id => (BuiltinPrefix + id,
                    Lang.F("SettingsLists.BuiltinPreset", "{0} (SeneaL UI)",
                        Pretty(char.ToUpperInvariant(id[0]) + id.Substring(1)))))
                .Concat(Profiles.Saved().Select(name => (name, name))).ToList();
        }

        /// <summary>
        /// Parses "key = value" pairs separated by ';' into a map that ignores key case; null text
        /// gives an empty map.
        /// </summary>
        private static Dictionary<string, string> PairMap(string text, char separator)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(';'))
            {
                // The last separator splits, so a key may contain the separator; parts with no
                // separator, or with one at the very start, are skipped, and a later duplicate key
                // overwrites an earlier one. "a = b; c=d=e" gives a→b and c=d→e.
                int at = part.LastIndexOf(separator);
                if (at > 0)
                {
                    map[part.Substring(0, at).Trim()] = part.Substring(at + 1).Trim();
                }
            }
            return map;
        }

        /// <summary>A small remove mark at a position inside a row.</summary>
        private static void Remove(RectTransform parent, float x, float y, Action click)
        {
            RectTransform button = Ui.TL(parent, "x", x, y, ResetW, ResetW);
            Image icon = Ui.Icon(button, "i", Icons.Get("x"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f);
            icon.preserveAspect = true;
            // A clear image makes the whole square take clicks, not just the icon's opaque pixels.
            Ui.Img(button, null, Palette.Clear).raycastTarget = true;
            UIInputHandler handler = button.gameObject.AddComponent<UIInputHandler>();
            handler.m_onPointerEnter = _ => icon.color = Palette.Gold;
            handler.m_onPointerExit = _ => icon.color = Palette.Brass;
            // The callback runs after the click sound; callers write the config entry, and the row
            // picks up the change on its next sync.
            handler.m_onLeftClick = _ =>
            {
                Click.Play();
                click();
            };
        }

        private static TextMeshProUGUI Caption(RectTransform parent, string text, float x, float y, float w,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            TextStyle style = TextStyle.SemiBold(12.5f, Palette.Brass, 1.5f);
            // The style's baseline offset is added to y, so y names the top of the text line
            // rather than the label's own box.
            TextMeshProUGUI label = Ui.Label(parent, "c", style, 0f, x, y + style.Baseline(), w, align);
            label.text = text;
            // Captions take no raycasts, so clicks reach the controls beneath.
            label.raycastTarget = false;
            return label;
        }

        private static List<(string, string)> KnownServers()
        {
            return ServerDirectory.KnownServers();
        }

        /// <summary>Save one known server to the list SeneaL UI keeps, keyed by its address.</summary>
        private static void AddServer(string label, string key)
        {
            ServerDirectory.AddServer(label, key);
        }

        private static void AddCurrentServer()
        {
            ServerDirectory.AddCurrentServer();
        }

        /// <summary>
        /// Positions every visible heading and row from the top down and sets the scroll height,
        /// using the current search term.
        /// </summary>
        private void Layout()
        {
            _layout = false;
            float y = 0f;
            foreach (Block block in _blocks)
            {
                // A row matches when its Search text contains the term; when the block's title
                // contains it, every row of the block matches.
                List<Row> matches = block.Rows.Where(row => _term.Length == 0 || row.Search.Contains(_term) ||
                    block.Title.ToLowerInvariant().Contains(_term)).ToList();
                // During a search, a block with no match disappears completely, heading included;
                // with no term, every block shows.
                bool visible = _term.Length == 0 || matches.Count > 0;
                block.Head.gameObject.SetActive(visible);
                if (!visible)
                {
                    // Hiding the rows also closes their pop-ups, through Row.Show.
                    foreach (Row row in block.Rows)
                    {
                        row.Show(false);
                    }
                    continue;
                }
                block.Head.anchoredPosition = new Vector2(12f, -y);
                // A search shows each block open without changing its stored Open flag, so
                // clearing the search restores the player's own folding.
                block.Paint(_term.Length > 0 || block.Open);
                y += HeadH;
                bool open = _term.Length > 0 || block.Open;
                foreach (Row row in block.Rows)
                {
                    // Sub-heads stay visible during a search so that matched rows keep their group
                    // names; rows of a closed block are hidden when there is no term.
                    bool show = open && (_term.Length == 0 || matches.Contains(row) || row is SubHead);
                    row.Show(show);
                    if (show)
                    {
                        row.Root.anchoredPosition = new Vector2(12f, -y);
                        y += row.Height;
                    }
                }
                // Each visible block adds a 6 px gap. One block with rows of 46 and 80 gives 44 +
                // 46 + 80 + 6 = 176, and the content height becomes 176 + 12 = 188.
                y += 6f;
            }
            // Never less than 60, so an empty search still leaves a small scroll area.
            _scroll.SetContentHeight(Mathf.Max(y + 12f, 60f));
        }

        /// <summary>
        /// Flips a block and writes the new set of open titles to the hidden entry, so the folding
        /// is what the next Build restores.
        /// </summary>
        private void Toggle(Block block)
        {
            block.Open = !block.Open;
            HashSet<string> expanded = Split(_expanded.Value);
            if (block.Open)
            {
                expanded.Add(block.Title);
            }
            else
            {
                expanded.Remove(block.Title);
            }
            _expanded.Value = string.Join("; ", expanded);
            _layout = true;
        }

        /// <summary>
        /// Only marks the layout dirty; the positions change on the next Tick.
        /// </summary>
        private void Relayout()
        {
            _layout = true;
        }

        /// <summary>
        /// Only one key row records at a time: the previous one goes back to showing its value
        /// before the new one shows the prompt.
        /// </summary>
        private void BeginCapture(KeyRow row)
        {
            _capture?.Paint(false);
            _capture = row;
            row.Paint(true);
        }

        /// <summary>Escape cancels, Backspace or Delete clears, a key records with the modifiers held, a modifier let go records alone.</summary>
        private void TickCapture()
        {
            // Runs once per page Tick while a row records. The checks go in order, and the first
            // one that fires ends the recording.
            KeyRow row = _capture;
            if (row == null)
            {
                return;
            }
            // Escape leaves the stored key unchanged.
            if (RawKeys.Down(KeyCode.Escape))
            {
                _capture = null;
                row.Paint(false);
                return;
            }
            if (RawKeys.Down(KeyCode.Backspace) || RawKeys.Down(KeyCode.Delete))
            {
                _capture = null;
                row.Set(KeyboardShortcut.Empty);
                return;
            }
            // Holding Left Ctrl and pressing K records K with Left Ctrl. Modifiers are passed in
            // so that they do not count as main keys here.
            foreach (KeyCode key in RawKeys.Capturable(Modifiers))
            {
                if (RawKeys.Down(key))
                {
                    _capture = null;
                    row.Set(new KeyboardShortcut(key, Modifiers.Where(RawKeys.Held).ToArray()));
                    return;
                }
            }
            // A modifier pressed and released with nothing else gets here only on its release, and
            // is recorded as the main key on its own; tapping Left Shift records Left Shift.
            foreach (KeyCode key in Modifiers)
            {
                if (RawKeys.Up(key))
                {
                    _capture = null;
                    row.Set(new KeyboardShortcut(key));
                    return;
                }
            }
        }

        /// <summary>
        /// Text for a value in labels, captions and defaults, chosen by the value's runtime type.
        /// Numbers keep up to two decimals in invariant form, so 2f shows "2" and 1.5 shows "1.5";
        /// a colour shows as "#" followed by eight hex digits.
        /// </summary>
        internal static string Display(ConfigEntryBase entry, object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case KeyboardShortcut shortcut:
                    return shortcut.MainKey == KeyCode.None ? Lang.T("Settings.None", "None") : SeneaLUI.Plugin.KeyName(shortcut);
                case KeyCode key:
                    return key == KeyCode.None ? Lang.T("Settings.None", "None") : SeneaLUI.Plugin.KeyName(new KeyboardShortcut(key));
                case bool on:
                    return on ? Lang.T("Settings.On", "On") : Lang.T("Settings.Off", "Off");
                case float single:
                    return single.ToString("0.##", CultureInfo.InvariantCulture);
                case double number:
                    return number.ToString("0.##", CultureInfo.InvariantCulture);
                case Enum choice:
                    return Lang.Choice(choice.ToString());
                case Color color:
                    return "#" + ColorUtility.ToHtmlStringRGBA(color);
                case string text:
                    return text.Length == 0 ? Lang.T("Settings.Empty", "empty") : Pretty(text);
                default:
                    // Any other type goes through its TOML string form and then Pretty.
                    return Pretty(TomlTypeConverter.ConvertToString(value, entry.SettingType));
            }
        }

        /// <summary>
        /// Where rows put their pop-ups: under the host, next to the scroll box. OverPopup looks
        /// for open pop-ups among the host's children.
        /// </summary>
        internal RectTransform PopHost
        {
            get { return _host; }
        }

        /// <summary>
        /// Whether the wheel turns over an open pop-up, so the page does not scroll under a drop-down that scrolls
        /// itself.
        /// </summary>
        private bool OverPopup()
        {
            // Nothing to block unless the wheel moved this frame, and nothing to look at before
            // Build.
            if (ZInput.GetMouseScrollWheel() == 0f || _host == null)
            {
                return false;
            }
            Vector2 point = ZInput.pointerPosition;
            for (int i = 0; i < _host.childCount; i++)
            {
                RectTransform child = _host.GetChild(i) as RectTransform;
                // Only direct children of the host are checked, by the two names used for pop-ups;
                // one must be active and lie under the pointer.
                if (child != null && child.gameObject.activeInHierarchy && (child.name == "pop" || child.name == "unlocker.multi") &&
                    RectTransformUtility.RectangleContainsScreenPoint(child, point))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The row width taken from the view at Build.
        /// </summary>
        internal float Width
        {
            get { return _rowW; }
        }

        /// <summary>Draws a row's own parts the way the page itself is drawn.</summary>
        internal void Redraw(Action draw)
        {
            // Rows rebuild their parts during sync, long after Build, and going through Draw gives
            // those parts the same menu density and cache pruning.
            Draw(draw);
        }

        internal void LayoutAgain()
        {
            Relayout();
        }

        /// <summary>A text box that writes back when submitted or when the player leaves it, rather than per keystroke.</summary>
        private sealed class Field
        {
            /// <summary>
            /// Focus as of the previous Tick; a change from focused to not focused means the player
            /// left the box, which commits its text.
            /// </summary>
            private bool _focused;
            /// <summary>
            /// The box itself, open so that callers can set limits on it.
            /// </summary>
            public readonly SearchBox Box;

            public Field(RectTransform parent, float x, float y, float w, string placeholder, Action<string> commit)
            {
                Commit = commit;
                Box = new SearchBox(parent, "f", w);
                Box.Root.anchoredPosition = new Vector2(x, -y);
                if (placeholder != null)
                {
                    Box.SetPlaceholder(placeholder);
                }
                // Enter commits through the box's own event; leaving the box commits in Tick.
                Box.Submitted += text => Commit(text);
            }

            private Action<string> Commit { get; }

            /// <summary>
            /// Call once per frame while the field is shown; without these calls, leaving the box
            /// commits nothing.
            /// </summary>
            public void Tick()
            {
                Box.Tick(true);
                if (_focused && !Box.Focused)
                {
                    Commit(Box.Text);
                }
                _focused = Box.Focused;
            }

            /// <summary>
            /// Never overwrites the box while the player is typing in it, and leaves it alone when
            /// it already shows the text.
            /// </summary>
            public void Show(string text)
            {
                if (!Box.Focused && Box.Text != text)
                {
                    Box.SetText(text);
                }
            }
        }

        /// <summary>
        /// A name-list entry as switches in two columns, one per known name. Names the list holds that the page does
        /// not know are kept when a switch writes it.
        /// </summary>
        internal sealed class ToggleSetRow : WideRow
        {
            private const float CellH = 30f;
            /// <summary>
            /// Supplies the (value, label) pairs to show; called on every sync, so the switches
            /// follow what is loaded at that moment.
            /// </summary>
            private readonly Func<List<(string value, string label)>> _universe;
            private RectTransform _grid;
            /// <summary>
            /// True while Sync sets the switches, so their callbacks do not write the entry back.
            /// </summary>
            private bool _setting;
            /// <summary>
            /// Parallel to _items: switch i belongs to item i.
            /// </summary>
            private readonly List<SwitchBox> _switches = new List<SwitchBox>();
            private List<(string value, string label)> _items = new List<(string, string)>();

            public ToggleSetRow(SettingsPage page, Block block, ConfigEntryBase entry, string description,
                Func<List<(string value, string label)>> universe)
                : base(page, block, entry, Label(entry.Definition.Key), description)
            {
                _universe = universe;
            }

            /// <summary>
            /// Replaces the whole grid with one cell per item and resizes the row to fit.
            /// </summary>
            private void Rebuild()
            {
                if (_grid != null)
                {
                    UnityEngine.Object.Destroy(_grid.gameObject);
                }
                _switches.Clear();
                Page.Redraw(() =>
                {
                    _grid = Ui.TL(Body, "grid", 0f, 0f, RowW, 10f);
                    // Two columns with a 12 px gap. At a row width of 700, colW is 344, so item 3
                    // sits in the right column at x 356, y 30.
                    float colW = (RowW - 12f) * 0.5f;
                    for (int i = 0; i < _items.Count; i++)
                    {
                        string value = _items[i].value;
                        RectTransform cell = Ui.TL(_grid, "c" + i, (i % 2) * (colW + 12f), (i / 2) * CellH, colW, CellH);
                        SwitchBox box = new SwitchBox(cell, "sw", on =>
                        {
                            if (!_setting)
                            {
                                Write(value, on);
                            }
                        });
                        Ui.Place(box.Root, 0f, 1f, 0f, -4f, LineH, 22f);
                        TextStyle style = TextStyle.Medium(16f, Palette.Linen);
                        TextMeshProUGUI name = Ui.Label(cell, "l", style, 0f, MenuPpu,
                            (CellH - style.Size * 1.3f) * 0.5f + style.Baseline(), colW - 54f, TextAlignmentOptions.TopLeft);
                        name.overflowMode = TextOverflowModes.Ellipsis;
                        name.text = Label(_items[i].label);
                        _switches.Add(box);
                    }
                });
                // (count + 1) / 2 rows: 5 items take 3 rows, 90 px. An empty list still keeps one
                // row of height.
                int rows = (_items.Count + 1) / 2;
                _grid.sizeDelta = new Vector2(RowW, rows * CellH);
                Fit(Mathf.Max(rows * CellH, CellH));
                // Keeps the first line of Search, the one WideRow built, and replaces anything
                // after a line break with the current labels, so repeated rebuilds do not pile up
                // text.
                Search = Search.Split(new[] { '\n' })[0] + "\n" + string.Join(" ", _items.Select(item => item.label)).ToLowerInvariant();
            }

            /// <summary>
            /// Starts from the stored set rather than from the switches, so names the page does not
            /// offer are never lost.
            /// </summary>
            private void Write(string value, bool on)
            {
                HashSet<string> named = Split((string)Entry.BoxedValue);
                if (on)
                {
                    named.Add(value);
                }
                else
                {
                    named.Remove(value);
                }
                // Known names are written in display order, and unknown stored names follow. With
                // items A, B, C and the stored value "C; X", turning A on writes "A; C; X".
                string[] keep = _items.Select(item => item.value).Where(named.Contains)
                    .Concat(named.Where(name => _items.All(item => !item.value.Equals(name, StringComparison.OrdinalIgnoreCase)))).ToArray();
                Entry.BoxedValue = string.Join("; ", keep);
            }

            public override void Tick(Component owner)
            {
                foreach (SwitchBox box in _switches)
                {
                    box.Tick();
                }
            }

            /// <summary>
            /// Rebuilds when the offered pairs changed and then sets every switch to the stored
            /// set; returning true asks the page to lay out again, since the row's height may have
            /// changed.
            /// </summary>
            public override bool Sync()
            {
                List<(string value, string label)> now = _universe();
                // The count check runs first, so the index-wise comparison only runs on lists of
                // equal length and never indexes past _items.
                bool changed = now.Count != _items.Count || now.Where((item, i) => item.value != _items[i].value || item.label != _items[i].label).Any();
                if (changed)
                {
                    _items = now;
                    Rebuild();
                }
                HashSet<string> named = Split((string)Entry.BoxedValue);
                _setting = true;
                for (int i = 0; i < _switches.Count; i++)
                {
                    // The false argument, along with _setting, keeps this from counting as a
                    // player's change.
                    _switches[i].Set(named.Contains(_items[i].value), false);
                }
                _setting = false;
                return changed;
            }
        }

        /// <summary>
        /// A drop-down of SeneaL's HUD elements where any number can be chosen, the chosen ones named in the box.
        /// </summary>
        internal sealed class MultiChoiceRow : EntryRow
        {
            private const float PopRowH = 30f;
            /// <summary>
            /// Looked up by name once, so EditorNames, and the HUD editor type it uses, run only
            /// where that type exists.
            /// </summary>
            private static readonly bool HasEditor = TypeLookup.Find("SeneaLUI.Hud.HudEditor") != null;
            private readonly RectTransform _box;
            private readonly TextMeshProUGUI _label;
            private readonly Image _chev;
            /// <summary>
            /// The pop-up, built on first Open and then reused; it is shown and hidden rather than
            /// destroyed.
            /// </summary>
            private RectTransform _pop;
            private ScrollBox _list;
            private bool _open;
            /// <summary>
            /// One entry per pop-up line: its value, its check mark and its text, which Paint
            /// restyles.
            /// </summary>
            private readonly List<(string value, Image mark, TextMeshProUGUI text)> _rows = new List<(string, Image, TextMeshProUGUI)>();
            /// <summary>
            /// The elements on offer; empty until the first Sync or Open fills it.
            /// </summary>
            private List<(string value, string label)> _items = new List<(string, string)>();

            public MultiChoiceRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                // The box is centred on the row's Mid line: 34 px tall, so its top is Mid - 17.
                _box = Ui.TL(Root, "select", EditorX, Mid - 17f, EditorW, 34f);
                Ui.Skinned(_box, Skin.Sliced(34, Styles.Search), Styles.Search.Pad);
                Ui.Img(_box, null, Palette.Clear).raycastTarget = true;
                TextStyle style = TextStyle.SemiBold(15f, Palette.Parchment, 0f);
                _label = Ui.Label(_box, "t", style, 0f, 14f, (34f - style.Size * 1.3f) * 0.5f + style.Baseline(), 250f, TextAlignmentOptions.TopLeft);
                _label.overflowMode = TextOverflowModes.Ellipsis;
                _chev = Ui.Icon(_box, "c", Icons.Get("down"), Palette.Ash, 1f, 0.5f, -21f, 0f, 14f);
                _chev.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _chev.preserveAspect = true;
                // A click on the box toggles the pop-up; Tick's click-outside test leaves the box
                // out, so this click is not undone in the same frame.
                _box.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                {
                    Click.Play();
                    if (_open)
                    {
                        Close();
                    }
                    else
                    {
                        Open();
                    }
                };
            }

            /// <summary>SeneaL's own HUD elements by name, whatever the editor has loaded.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void EditorNames(Dictionary<string, string> names)
            {
                HudEditor editor = HudEditor._i;
                // A key already named is not renamed, so the first target seen for a key gives its
                // label.
                if (editor != null && editor._targets != null)
                {
                    foreach (EditTarget target in editor._targets)
                    {
                        if (target != null && target.E != null && target.E.Key != null && !names.ContainsKey(target.E.Key))
                        {
                            names[target.E.Key] = target.Name;
                        }
                    }
                }
            }

            /// <summary>
            /// Names come in order of priority: the editor's own names, then the Elem fields of
            /// Prefs labelled with Pretty, then stored keys nothing else knows. Each key keeps the
            /// first label it got, ignoring case.
            /// </summary>
            private static List<(string value, string label)> Elements(ConfigEntryBase entry)
            {
                Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (HasEditor)
                {
                    EditorNames(names);
                }
                foreach (FieldInfo field in typeof(Prefs).GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Where(field => field.FieldType == typeof(Prefs.Elem)))
                {
                    if (field.GetValue(null) is Prefs.Elem elem && elem.Key != null && !names.ContainsKey(elem.Key))
                    {
                        names[elem.Key] = Pretty(elem.Key);
                    }
                }
                // Adding the stored keys means every stored key is among the choices, so writing
                // the set back from _items cannot drop one.
                foreach (string key in Split((string)entry.BoxedValue).Where(key => !names.ContainsKey(key)))
                {
                    names[key] = Pretty(key);
                }
                // Sorted by label, so the pop-up reads alphabetically whatever order the sources
                // gave.
                return names.Select(pair => (pair.Key, pair.Value)).OrderBy(item => item.Item2, StringComparer.OrdinalIgnoreCase).ToList();
            }

            private void Open()
            {
                // Gathered again at every opening, so elements loaded since the last one are
                // listed.
                _items = Elements(Entry);
                if (_pop == null)
                {
                    Page.Redraw(Build);
                }
                Fill();
                _pop.gameObject.SetActive(true);
                // Moved last among the host's children so it draws over the page and over other
                // pop-ups.
                _pop.SetAsLastSibling();
                _open = true;
                _chev.rectTransform.localRotation = Quaternion.Euler(0, 0, 180);
                // Placed at once, and again every Tick while open, so it follows the box when the
                // page scrolls.
                Dock();
            }

            private void Build()
            {
                // This name is one of the two OverPopup checks, which keeps the page from
                // scrolling under the pop-up.
                _pop = Ui.TL(Page.PopHost, "unlocker.multi", 0f, 0f, EditorW, 100f);
                Ui.Panel(_pop, Skin.Sliced(48, Solid), Solid);
                Caption(_pop, Lang.T("Settings.ChooseAnyNumber", "Choose Any Number"), 12f, 12f, 240f);
                RectTransform close = Ui.TL(_pop, "x", EditorW - 8f - ResetW, 6f, ResetW, ResetW);
                Image icon = Ui.Icon(close, "i", Icons.Get("x"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f);
                icon.preserveAspect = true;
                Ui.Img(close, null, Palette.Clear).raycastTarget = true;
                UIInputHandler handler = close.gameObject.AddComponent<UIInputHandler>();
                handler.m_onPointerEnter = _ => icon.color = Palette.Gold;
                handler.m_onPointerExit = _ => icon.color = Palette.Brass;
                handler.m_onLeftClick = _ =>
                {
                    Click.Play();
                    Close();
                };
                _list = new ScrollBox(_pop, "list", EditorW - 16f, PopRowH, 60f);
            }

            /// <summary>
            /// Throws away the previous lines and draws one per item, then sizes the list and the
            /// pop-up.
            /// </summary>
            private void Fill()
            {
                foreach ((string value, Image mark, TextMeshProUGUI text) in _rows)
                {
                    // The mark's parent is the line itself, so this removes the whole line.
                    UnityEngine.Object.Destroy(mark.transform.parent.gameObject);
                }
                _rows.Clear();
                Page.Redraw(() =>
                {
                    TextStyle style = TextStyle.Medium(14f, Palette.Linen);
                    for (int i = 0; i < _items.Count; i++)
                    {
                        string value = _items[i].value;
                        RectTransform row = Ui.TL(_list.Content, "r" + i, 0f, i * PopRowH, EditorW - 16f, PopRowH);
                        Ui.Img(row, null, Palette.Clear).raycastTarget = true;
                        Image mark = Ui.Icon(row, "k", Icons.Get("check"), Palette.Gold, 0f, 0.5f, 18f, 0f, 14f);
                        mark.preserveAspect = true;
                        TextMeshProUGUI text = Ui.Label(row, "t", style, 0f, 36f, (PopRowH - style.Size * 1.3f) * 0.5f + style.Baseline(), 240f, TextAlignmentOptions.TopLeft);
                        text.text = _items[i].label;
                        // A click flips the value in the stored set and writes the set back in
                        // _items order, then repaints; the pop-up stays open for further picks.
                        row.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                        {
                            Click.Play();
                            HashSet<string> named = Split((string)Entry.BoxedValue);
                            if (!named.Remove(value))
                            {
                                named.Add(value);
                            }
                            Entry.BoxedValue = string.Join("; ", _items.Select(item => item.value).Where(named.Contains));
                            Paint();
                        };
                        _rows.Add((value, mark, text));
                    }
                });
                // The list is one line high at least and 300 px at most: 14 items, 420 px, give
                // 300 and scroll, and no items give 30.
                float popH = Mathf.Clamp(_items.Count * PopRowH, PopRowH, EditorW);
                // The list starts below the 40 px header with its caption and close mark; the
                // pop-up adds 8 px below it.
                _list.Place(8f, LineH, EditorW - 16f, popH, 0f);
                _list.SetContentHeight(_items.Count * PopRowH);
                _pop.sizeDelta = new Vector2(EditorW, LineH + popH + 8f);
                Paint();
            }

            /// <summary>
            /// Updates the check marks, the gold of chosen lines and the summary in the box.
            /// </summary>
            private void Paint()
            {
                HashSet<string> named = Split((string)Entry.BoxedValue);
                foreach ((string value, Image mark, TextMeshProUGUI text) in _rows)
                {
                    bool on = named.Contains(value);
                    mark.enabled = on;
                    text.color = on ? Palette.Gold : Palette.Linen;
                }
                // The summary follows item order; before any items are known, it shows the stored
                // names through Pretty.
                List<string> badges = _items.Count > 0 ? _items.Where(item => named.Contains(item.value)).Select(item => item.label).ToList() : named.Select(Pretty).ToList();
                _label.text = badges.Count == 0 ? Lang.T("Settings.None", "None") : string.Join(", ", badges);
            }

            /// <summary>
            /// Converts the box's bottom-left corner into host space and measures it from the
            /// top-left corner of the host's rect, 4 px lower, so the pop-up hangs just under the
            /// box.
            /// </summary>
            private void Dock()
            {
                Vector3[] corners = new Vector3[4];
                _box.GetWorldCorners(corners);
                RectTransform host = Page.PopHost;
                Vector2 local = host.InverseTransformPoint(corners[0]);
                Rect r = host.rect;
                _pop.anchoredPosition = local - new Vector2(r.xMin, r.yMax) + new Vector2(0f, -4f);
            }

            /// <summary>
            /// Runs only while the pop-up is open: it keeps the pop-up docked, scrolls its list,
            /// and closes it on Escape or on a left click outside both the pop-up and the box.
            /// </summary>
            public override void Tick(Component owner)
            {
                if (!_open)
                {
                    return;
                }
                Dock();
                _list.Tick(owner);
                if (RawKeys.Down(KeyCode.Escape))
                {
                    Close();
                    return;
                }
                if (ZInput.GetMouseButtonDown(0))
                {
                    Vector2 point = ZInput.pointerPosition;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(_pop, point) && !RectTransformUtility.RectangleContainsScreenPoint(_box, point))
                    {
                        Close();
                    }
                }
            }

            /// <summary>
            /// Loads the items once, so the summary shows labels, and repaints from the stored
            /// value; the row's height never changes, so it returns false.
            /// </summary>
            public override bool Sync()
            {
                if (_items.Count == 0)
                {
                    _items = Elements(Entry);
                }
                Paint();
                return false;
            }

            /// <summary>
            /// Also called through Row.Show when the row is hidden, so the pop-up never outlives
            /// its row on screen.
            /// </summary>
            public override void Close()
            {
                _open = false;
                if (_pop != null)
                {
                    _pop.gameObject.SetActive(false);
                }
                _chev.rectTransform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// The listed servers on the page's own control: a row per server with its name, three switches and a
        /// drop-down of the saved layouts written to SeneaL UI's preset entry, and ways to add a known, typed or
        /// current server.
        /// </summary>
        internal sealed class ServersRow : WideRow
        {
            /// <summary>
            /// Width of each switch column; three columns sit between the name and the preset.
            /// </summary>
            private const float SwitchCol = 104f;
            private const float PresetW = 150f;
            /// <summary>
            /// Drop-down of known servers not yet listed, with "Other" as its last choice.
            /// </summary>
            private readonly IChoice _known;
            /// <summary>
            /// Typing box shown in place of _known after "Other" is picked.
            /// </summary>
            private readonly SearchBox _other;
            private readonly GoldButton _current;
            /// <summary>
            /// True while _other is shown in place of the known-server choice.
            /// </summary>
            private bool _typing;
            /// <summary>
            /// Focus of _other as of the previous Tick; losing it submits the typed text.
            /// </summary>
            private bool _focused;
            /// <summary>
            /// The empty line under the list for typing a new server.
            /// </summary>
            private Field _fresh;
            private RectTransform _area;
            /// <summary>
            /// Signature of what the lines were last built from; Sync rebuilds only when it
            /// differs.
            /// </summary>
            private string _shown;
            /// <summary>
            /// Set by a rename so that the rebuild waits until the loop over the lines has
            /// finished.
            /// </summary>
            private bool _renamed;
            private readonly List<Line> _lines = new List<Line>();
            /// <summary>
            /// Known servers minus those already listed, in the order the choice shows them.
            /// </summary>
            private List<(string label, string key)> _knownServers = new List<(string, string)>();

            private sealed class Line
            {
                public RectTransform Root;
                public Field Name;
                public SwitchBox[] Switches;
                public IChoice Preset;
                /// <summary>
                /// The preset choices this line's drop-down was bound with; picks index into the
                /// same list.
                /// </summary>
                public List<(string value, string name)> Presets;
            }

            public ServersRow(SettingsPage page, Block block, ConfigEntryBase entry)
                : base(page, block, entry, Lang.T("Setting.Servers.Listed Servers", "Listed Servers"), Lang.SettingDescription(entry))
            {
                _known = Choice.Create(Body, 0f, 0f, EditorW, page.PopHost);
                _known.SetCurrent(Lang.T("Settings.AddKnownServer", "Add a Known Server"));
                // A pick equal to the count is "Other", which Sync appends after the known
                // servers; any other valid pick adds that server and puts the caption back.
                _known.OnPick = pick =>
                {
                    if (pick == _knownServers.Count)
                    {
                        TypeOther(true);
                    }
                    else if (pick >= 0 && pick < _knownServers.Count)
                    {
                        AddServer(_knownServers[pick].label, _knownServers[pick].key);
                        _known.SetCurrent(Lang.T("Settings.AddKnownServer", "Add a Known Server"));
                        Sync();
                        Page.LayoutAgain();
                    }
                };
                // Adds the server the player is on, then rebuilds and lays out at once, instead of
                // waiting for the next sync pass.
                _current = new GoldButton(Body, "cur", 220f, () =>
                {
                    AddCurrentServer();
                    Sync();
                    Page.LayoutAgain();
                }, 34, true, TextStyles.BtnDarkText);
                _current.SetLabel(Lang.T("Settings.AddCurrentServer", "Add the Current Server"));
                _other = new SearchBox(Body, "o", EditorW);
                _other.Submitted += SubmitOther;
                _other.Root.gameObject.SetActive(false);
            }

            /// <summary>
            /// Swaps the known-server choice for the typing box, or back. Any leftover text is
            /// cleared, and _focused starts equal to on, so that leaving the box later submits.
            /// </summary>
            private void TypeOther(bool on)
            {
                _typing = on;
                _other.Root.gameObject.SetActive(on);
                _known.Root.gameObject.SetActive(!on);
                _other.SetText("");
                if (on)
                {
                    _other.Focus();
                }
                _focused = on;
            }

            /// <summary>
            /// Empty text adds nothing but still ends typing mode. A typed value serves as both
            /// label and key.
            /// </summary>
            private void SubmitOther(string text)
            {
                string key = (text ?? "").Trim();
                if (key.Length > 0)
                {
                    AddServer(key, key);
                }
                TypeOther(false);
                _known.SetCurrent(Lang.T("Settings.AddKnownServer", "Add a Known Server"));
                Sync();
                Page.LayoutAgain();
            }

            private static Dictionary<string, string> PresetMap(SettingsPage page)
            {
                // Presets keyed by server, read from the Interface entry; a missing entry gives an
                // empty map.
                return PairMap(page.Setting<string>("Interface", "Server Interface Presets")?.Value, '=');
            }

            /// <summary>
            /// An empty preset removes the server's pair. The map is written back as "key = value"
            /// pairs joined by "; ", for example "host:2456 = builtin:compact".
            /// </summary>
            private static void SavePreset(SettingsPage page, string key, string preset)
            {
                ConfigEntry<string> entry = page.Setting<string>("Interface", "Server Interface Presets");
                if (entry == null)
                {
                    return;
                }
                Dictionary<string, string> map = PairMap(entry.Value, '=');
                if (string.IsNullOrEmpty(preset))
                {
                    map.Remove(key);
                }
                else
                {
                    map[key] = preset;
                }
                entry.Value = string.Join("; ", map.Select(pair => pair.Key + " = " + pair.Value));
            }

            /// <summary>The switch a server shows before it has its own value, taken from the general settings.</summary>
            private bool Default(string option)
            {
                ConfigEntry<ServerFilter> filter = Page.Setting<ServerFilter>("Servers", "Unlock On");
                switch (option)
                {
                    case "unlock": return filter == null || filter.Value != ServerFilter.All_Except_Listed_Servers;
                    case "popup":
                        ConfigEntry<bool> hidden = Page.Setting<bool>("General", "Hide No SeneaL UI Popup");
                        return hidden == null || hidden.Value;
                    default: return true;
                }
            }

            /// <summary>
            /// Rebuilds the whole table: a caption line, one line per listed server and an empty
            /// line for a new one, then moves the add controls under it.
            /// </summary>
            private void Rebuild(List<ServerDirectory.ListedServer> servers)
            {
                foreach (Line line in _lines)
                {
                    line.Preset.Dispose();
                }
                _lines.Clear();
                if (_area != null)
                {
                    UnityEngine.Object.Destroy(_area.gameObject);
                }
                // The name column takes what the reset mark, the preset column, two gaps and three
                // switch columns leave: at a row width of 900, 900 - 26 - 10 - 150 - 10 - 312 =
                // 392.
                float nameW = RowW - ResetW - 10f - PresetW - 10f - 3f * SwitchCol;
                string[] options = { "unlock", "popup", "beyond" };
                Page.Redraw(() =>
                {
                    _area = Ui.TL(Body, "lines", 0f, 0f, RowW, 10f);
                    Caption(_area, Lang.T("Settings.ColServer", "Server"), 0f, 0f, nameW);
                    Caption(_area, Lang.T("Settings.ColUnlock", "Unlock"), nameW, 0f, SwitchCol, TextAlignmentOptions.Top);
                    Caption(_area, Lang.T("Settings.HidePopup", "Hide Popup"), nameW + SwitchCol, 0f, SwitchCol, TextAlignmentOptions.Top);
                    Caption(_area, Lang.T("Settings.BeyondMaximums", "Beyond Maximums"), nameW + 2f * SwitchCol - 8f, 0f, 120f, TextAlignmentOptions.Top);
                    Caption(_area, Lang.T("Settings.InterfacePreset", "Interface Preset"), nameW + 3f * SwitchCol + 10f, 0f, PresetW);
                    Dictionary<string, string> presets = PresetMap(Page);
                    // "None", with an empty value, comes first, so picking it removes the server's
                    // preset.
                    List<(string value, string name)> choices = new List<(string, string)> { ("", Lang.T("Settings.None", "None")) };
                    choices.AddRange(SettingsPage.Presets());
                    for (int i = 0; i < servers.Count; i++)
                    {
                        // Copied for the closures, which must each see their own line's index.
                        int index = i;
                        ServerDirectory.ListedServer server = servers[i];
                        float y = 22f + i * LineH;
                        Line line = new Line { Root = Ui.TL(_area, "l" + i, 0f, y, RowW, LineH), Presets = choices };
                        line.Name = new Field(line.Root, 0f, 4f, nameW - 10f, null, text => Rename(index, text));
                        // A server whose label differs from its key shows "label = key", the same
                        // form Parse reads back; otherwise just the key.
                        line.Name.Show(server.Label.Length > 0 && server.Label != server.Key ? server.Label + " = " + server.Key : server.Key);
                        line.Switches = new SwitchBox[options.Length];
                        for (int j = 0; j < options.Length; j++)
                        {
                            string option = options[j];
                            SwitchBox box = new SwitchBox(line.Root, "s" + j, on => SetOption(index, option, on));
                            Ui.Place(box.Root, 0f, 1f, nameW + j * SwitchCol + 32f, -9f, LineH, 22f);
                            // A stored "1" or "true" in any case means on and any other stored
                            // text means off; with nothing stored, the switch shows
                            // Default(option) without writing it.
                            box.Set(server.Options.TryGetValue(option, out string stored) ? stored == "1" || stored.Equals("true", StringComparison.OrdinalIgnoreCase) : Default(option), false);
                            line.Switches[j] = box;
                        }
                        line.Preset = Choice.Create(line.Root, nameW + 3f * SwitchCol + 10f, 3f, PresetW, Page.PopHost);
                        presets.TryGetValue(server.Key, out string preset);
                        // A preset value not among the choices, or none at all, falls back to
                        // index 0, "None".
                        int at = Math.Max(0, choices.FindIndex(choice => string.Equals(choice.value, preset ?? "", StringComparison.OrdinalIgnoreCase)));
                        line.Preset.BindNames(choices.Select(choice => choice.name).ToArray(), at);
                        line.Preset.SetCurrent(choices[at].name);
                        line.Preset.OnPick = pick =>
                        {
                            SavePreset(Page, server.Key, choices[pick].value);
                            line.Preset.SetCurrent(choices[pick].name);
                        };
                        // The list is re-read before the removal, so the index applies to what is
                        // stored now.
                        Remove(line.Root, RowW - ResetW, 7f, () =>
                        {
                            List<ServerDirectory.ListedServer> now = ServerDirectory.Entries();
                            now.RemoveAt(index);
                            ServerDirectory.Save(now);
                            Sync();
                            Page.LayoutAgain();
                        });
                        _lines.Add(line);
                    }
                    // The new-server line sits one line below the last server. Text that parses to
                    // an empty key adds nothing.
                    float newLine = 22f + servers.Count * LineH;
                    // A box under the list to type a new server.
                    _fresh = new Field(_area, 0f, newLine + 4f, nameW - 10f, Lang.T("SettingsLists.JoinCodeHint", "host:port or join code"), text =>
                    {
                        (string label, string key) = Parse(text);
                        if (key.Length > 0)
                        {
                            AddServer(label, key);
                            Sync();
                            Page.LayoutAgain();
                        }
                    });
                });
                // Caption line plus one line per server and one for the new line: 2 servers give
                // 22 + 3 × 40 = 142, and Fit adds 8 px of gap and the 34 px add controls, 184 in
                // all.
                float height = 22f + (servers.Count + 1) * LineH;
                _area.sizeDelta = new Vector2(RowW, height);
                _known.Close();
                _known.Root.anchoredPosition = new Vector2(0f, -(height + 8f));
                _other.Root.anchoredPosition = new Vector2(0f, -(height + 9f));
                Ui.Place(_current.Root, 0f, 1f, 316f, -(height + 8f), 220f, 34f);
                Fit(height + 8f + 34f);
            }

            /// <summary>name = host:port, or a bare code whose name is itself.</summary>
            private static (string label, string key) Parse(string text)
            {
                string key = (text ?? "").Trim();
                int at = key.LastIndexOf('=');
                return at < 0 ? (key, key) : (key.Substring(0, at).Trim(), key.Substring(at + 1).Trim());
            }

            private void Rename(int index, string text)
            {
                // The index is the line's place at the last rebuild; a stale index past the end
                // does nothing.
                List<ServerDirectory.ListedServer> list = ServerDirectory.Entries();
                if (index >= list.Count)
                {
                    return;
                }
                (string label, string key) = Parse(text);
                // Clearing the address removes the line.
                if (key.Length == 0)
                {
                    list.RemoveAt(index);
                }
                else
                {
                    list[index].Label = label;
                    list[index].Key = key;
                }
                // Rebuilding here would clear _lines while Tick is still looping over them, so the
                // rebuild only waits for the flag.
                ServerDirectory.Save(list);
                // Rebuilt after the lines' tick, which this runs inside.
                _renamed = true;
            }

            /// <summary>
            /// Stores the switch as "1" or "0" in the server's options, which overrides Default
            /// from then on; the line already shows it, so no rebuild follows.
            /// </summary>
            private void SetOption(int index, string option, bool on)
            {
                List<ServerDirectory.ListedServer> list = ServerDirectory.Entries();
                if (index >= list.Count)
                {
                    return;
                }
                list[index].Options[option] = on ? "1" : "0";
                ServerDirectory.Save(list);
            }

            /// <summary>
            /// Only one of the typing box and the known-server choice is live at a time. The lines
            /// tick after them, and a rename made during those ticks is acted on only after the
            /// loop.
            /// </summary>
            public override void Tick(Component owner)
            {
                if (_typing)
                {
                    _other.Tick(true);
                    if (_focused && !_other.Focused)
                    {
                        SubmitOther(_other.Text);
                    }
                    else
                    {
                        _focused = _other.Focused;
                    }
                }
                else
                {
                    _known.Tick(owner);
                }
                _fresh?.Tick();
                foreach (Line line in _lines)
                {
                    line.Name.Tick();
                    foreach (SwitchBox box in line.Switches)
                    {
                        box.Tick();
                    }
                    line.Preset.Tick(owner);
                }
                if (_renamed)
                {
                    _renamed = false;
                    Sync();
                    Page.LayoutAgain();
                }
            }

            public override bool Sync()
            {
                List<ServerDirectory.ListedServer> listed = ServerDirectory.Entries();
                // The signature is the stored text plus the number of presets. Picking another
                // preset for a listed server keeps that number, so it does not rebuild, and the
                // line already shows the pick.
                string shown = (string)Entry.BoxedValue + "|" + PresetMap(Page).Count;
                if (shown == _shown)
                {
                    return false;
                }
                _shown = shown;
                // Known servers whose key, ignoring case, is already listed are left out of the
                // choice.
                _knownServers = SettingsPage.KnownServers().Where(server => listed.All(entry => !entry.Key.Equals(server.Item2, StringComparison.OrdinalIgnoreCase))).ToList();
                _known.BindNames(_knownServers.Select(server => server.label == server.key ? server.key : server.label + " (" + server.key + ")").Append("Other").ToArray());
                Rebuild(listed);
                return true;
            }

            /// <summary>
            /// Closes every drop-down and leaves typing mode, as when the row is hidden.
            /// </summary>
            public override void Close()
            {
                if (_typing)
                {
                    TypeOther(false);
                }
                _known.Close();
                foreach (Line line in _lines)
                {
                    line.Preset.Close();
                }
            }
        }

        /// <summary>
        /// The server to preset list with the preset chosen for each, one drop-down per line written back to SeneaL
        /// UI's own entry; the Add box names the target a new line uses.
        /// </summary>
        internal sealed class PresetsRow : WideRow
        {
            /// <summary>
            /// Width of each line's preset drop-down; the name box takes the rest of the row.
            /// </summary>
            private const float PresetW = 260f;
            private readonly string _placeholder;
            private Field _fresh;
            private RectTransform _area;
            private string _shown;
            /// <summary>
            /// Each line's name field and preset drop-down, kept so they can be ticked, closed and
            /// disposed.
            /// </summary>
            private readonly List<(Field, IChoice)> _lines = new List<(Field, IChoice)>();

            public PresetsRow(SettingsPage page, Block block, ConfigEntryBase entry, string place, string placeholder)
                : base(page, block, entry, entry.Definition.Key,
                    Lang.F("Settings.PresetDescription", "The SeneaL UI interface preset applied when you enter each {0}, chosen from SeneaL UI's packaged presets and your own.", place.ToLowerInvariant()))
            {
                _placeholder = Lang.F("Settings.AddPlaceholder", "Add: {0}", placeholder);
            }

            private Dictionary<string, string> Map()
            {
                return PairMap((string)Entry.BoxedValue, '=');
            }

            /// <summary>
            /// Pairs with an empty name or an empty preset are dropped on every write.
            /// </summary>
            private void Save(Dictionary<string, string> map)
            {
                Entry.BoxedValue = string.Join("; ", map.Where(pair => pair.Key.Length > 0 && pair.Value.Length > 0).Select(pair => pair.Key + " = " + pair.Value));
            }

            /// <summary>
            /// Rebuilds one line per stored pair and an Add line under them.
            /// </summary>
            private void Rebuild()
            {
                foreach ((Field, IChoice) line in _lines)
                {
                    line.Item2.Dispose();
                }
                _lines.Clear();
                if (_area != null)
                {
                    UnityEngine.Object.Destroy(_area.gameObject);
                }
                List<KeyValuePair<string, string>> map = Map().ToList();
                // At a row width of 900, the name box is 900 - 26 - 10 - 260 - 10 = 594 px wide.
                float nameW = RowW - ResetW - 10f - PresetW - 10f;
                List<(string value, string name)> choices = SettingsPage.Presets();
                Page.Redraw(() =>
                {
                    _area = Ui.TL(Body, "lines", 0f, 0f, RowW, 10f);
                    for (int i = 0; i < map.Count; i++)
                    {
                        string place = map[i].Key;
                        RectTransform row = Ui.TL(_area, "l" + i, 0f, i * LineH, RowW, LineH);
                        // Editing a name moves its preset to the new name. Clearing the name
                        // removes the pair, as does a new name given a preset it lacks, since Save
                        // drops empty values.
                        Field field = new Field(row, 0f, 4f, nameW, null, text =>
                        {
                            Dictionary<string, string> current = Map();
                            current.TryGetValue(place, out string preset);
                            current.Remove(place);
                            if ((text ?? "").Trim().Length > 0)
                            {
                                current[text.Trim()] = preset ?? "";
                            }
                            Save(current);
                        });
                        field.Show(place);
                        IChoice choice = Choice.Create(row, nameW + 10f, 3f, PresetW, Page.PopHost);
                        // A stored value that is no known preset gets no selected index, but the
                        // caption still shows it through Pretty.
                        int at = choices.FindIndex(c => string.Equals(c.value, map[i].Value, StringComparison.OrdinalIgnoreCase));
                        choice.BindNames(choices.Select(c => c.name).ToArray(), at);
                        choice.SetCurrent(at >= 0 ? choices[at].name : SettingsPage.Pretty(map[i].Value));
                        choice.OnPick = pick =>
                        {
                            Dictionary<string, string> current = Map();
                            current[place] = choices[pick].value;
                            Save(current);
                        };
                        Remove(row, RowW - ResetW, 7f, () =>
                        {
                            Dictionary<string, string> current = Map();
                            current.Remove(place);
                            Save(current);
                        });
                        _lines.Add((field, choice));
                    }
                    // A new name gets the first choice, a packaged preset when there are any. With
                    // no presets at all, the value is empty and Save drops the pair, so nothing is
                    // added.
                    _fresh = new Field(_area, 0f, map.Count * LineH + 4f, nameW, _placeholder, text =>
                    {
                        string name = (text ?? "").Trim();
                        if (name.Length == 0)
                        {
                            return;
                        }
                        Dictionary<string, string> current = Map();
                        current[name] = choices.Count > 0 ? choices[0].value : "";
                        Save(current);
                    });
                });
                // One line per pair plus the Add line: 3 pairs give 160 px.
                float height = (map.Count + 1) * LineH;
                _area.sizeDelta = new Vector2(RowW, height);
                Fit(height);
            }

            public override void Tick(Component owner)
            {
                _fresh?.Tick();
                foreach ((Field field, IChoice choice) in _lines)
                {
                    field.Tick();
                    choice.Tick(owner);
                }
            }

            public override bool Sync()
            {
                // Any change to the stored text, including those made by this row's own handlers,
                // rebuilds it on the next sync pass.
                string shown = (string)Entry.BoxedValue;
                if (shown == _shown)
                {
                    return false;
                }
                _shown = shown;
                Rebuild();
                return true;
            }

            public override void Close()
            {
                foreach ((Field, IChoice) line in _lines)
                {
                    line.Item2.Close();
                }
            }
        }

        /// <summary>
        /// The restock-targets list on its own control: one drop-down of every loaded item per name with the amount
        /// kept beside it, and a drop-down naming the item to add.
        /// </summary>
        internal sealed class RestockRow : WideRow
        {
            /// <summary>
            /// Width of the amount box beside each item.
            /// </summary>
            private const float AmountW = 90f;
            /// <summary>
            /// Drop-down that adds an item; disposed and made again on each rebuild.
            /// </summary>
            private IChoice _add;
            private RectTransform _area;
            private string _shown;
            private readonly List<(IChoice, Field)> _lines = new List<(IChoice, Field)>();
            /// <summary>
            /// The item labels on offer: loaded items plus stored names the game does not list.
            /// </summary>
            private List<string> _items = new List<string>();

            public RestockRow(SettingsPage page, Block block, ConfigEntryBase entry)
                : base(page, block, entry, Lang.T("Setting.Inventory.Restock Targets", "Restock Targets"), Lang.T("SettingsLists.RestockTargetsDescription", "Amounts Restock to Targets Key tops your inventory up to from nearby chests."))
            {
            }

            /// <summary>
            /// "Wood: 50; Stone" gives (Wood, 50) and (Stone, 1). The last ':' splits, and a
            /// missing or unreadable amount counts as 1.
            /// </summary>
            private List<(string name, int amount)> Targets()
            {
                return ((string)Entry.BoxedValue).Split(';').Select(part => part.Trim()).Where(part => part.Length > 0)
                    .Select(part =>
                    {
                        int at = part.LastIndexOf(':');
                        if (at > 0)
                        {
                            return (part.Substring(0, at).Trim(), int.TryParse(part.Substring(at + 1).Trim(), out int amount) ? amount : 1);
                        }
                        return (part, 1);
                    }).ToList();
            }

            /// <summary>
            /// Names that are empty and amounts below 1 are dropped, and each pair is written as
            /// "name: amount".
            /// </summary>
            private void Save(IEnumerable<(string name, int amount)> targets)
            {
                Entry.BoxedValue = string.Join("; ", targets.Where(target => target.name.Length > 0 && target.amount > 0)
                    .Select(target => string.Format("{0}: {1}", target.name, target.amount)));
            }

            private void Rebuild()
            {
                foreach ((IChoice, Field) line in _lines)
                {
                    line.Item1.Dispose();
                }
                _add?.Dispose();
                _lines.Clear();
                if (_area != null)
                {
                    UnityEngine.Object.Destroy(_area.gameObject);
                }
                List<(string name, int amount)> targets = Targets();
                _items = SettingsPage.ItemNames();
                // Stored names that are not loaded items are added to the choices, so their lines
                // can still show them as picked.
                foreach ((string name, _) in targets.Where(target => !_items.Contains(target.name, StringComparer.OrdinalIgnoreCase)))
                {
                    _items.Add(name);
                }
                string[] names = _items.ToArray();
                Page.Redraw(() =>
                {
                    _area = Ui.TL(Body, "lines", 0f, 0f, RowW, 10f);
                    Caption(_area, Lang.T("Settings.ColItem", "Item"), 0f, 0f, 360f);
                    Caption(_area, Lang.T("Settings.ColKeep", "Keep"), 370f, 0f, AmountW);
                    for (int i = 0; i < targets.Count; i++)
                    {
                        // Copied for the closures; each handler re-reads the stored targets, so
                        // edits made elsewhere in the meantime survive.
                        int index = i;
                        RectTransform row = Ui.TL(_area, "l" + i, 0f, 22f + i * LineH, RowW, LineH);
                        IChoice choice = Choice.Create(row, 0f, 3f, 360f, Page.PopHost);
                        choice.BindNames(names, Array.FindIndex(names, name => name.Equals(targets[i].name, StringComparison.OrdinalIgnoreCase)));
                        choice.SetCurrent(targets[i].name);
                        choice.OnPick = pick =>
                        {
                            List<(string name, int amount)> current = Targets();
                            // A pick changes only the item, keeping the amount.
                            current[index] = (names[pick], current[index].amount);
                            Save(current);
                        };
                        Field amount = new Field(row, 370f, 4f, AmountW, null, text =>
                        {
                            List<(string name, int amount)> current = Targets();
                            // Text that is not a whole number is ignored. A number below 1 becomes
                            // 1, so typing 0 or -5 keeps 1.
                            if (index < current.Count && int.TryParse((text ?? "").Trim(), out int value))
                            {
                                current[index] = (current[index].name, Math.Max(1, value));
                                Save(current);
                            }
                        });
                        // At most six characters, so no more than 999999 can be typed.
                        amount.Box.SetLimit(6);
                        amount.Show(targets[i].amount.ToString(CultureInfo.InvariantCulture));
                        Remove(row, 470f, 7f, () =>
                        {
                            List<(string name, int amount)> current = Targets();
                            current.RemoveAt(index);
                            Save(current);
                        });
                        _lines.Add((choice, amount));
                    }
                    _add = Choice.Create(_area, 0f, 22f + targets.Count * LineH + 3f, 360f, Page.PopHost);
                    _add.BindNames(names);
                    // Before a world loads there are no item names, and the caption says so
                    // instead of offering an empty list.
                    _add.SetCurrent(names.Length > 0 ? Lang.T("Settings.AddItem", "Add an Item") : Lang.T("Settings.ItemsAfterWorld", "Items are listed once a world is loaded"));
                    _add.OnPick = pick =>
                    {
                        List<(string name, int amount)> current = Targets();
                        // A newly added item starts with 10.
                        current.Add((names[pick], 10));
                        Save(current);
                    };
                });
                // A 22 px caption line, one line per target and the add line: 2 targets give 22 +
                // 120 = 142.
                float height = 22f + (targets.Count + 1) * LineH;
                _area.sizeDelta = new Vector2(RowW, height);
                Fit(height);
            }

            public override void Tick(Component owner)
            {
                _add?.Tick(owner);
                foreach ((IChoice choice, Field amount) in _lines)
                {
                    choice.Tick(owner);
                    amount.Tick();
                }
            }

            public override bool Sync()
            {
                // The loaded item count is part of the signature, so the choices are rebuilt once
                // a world's items load, even though the stored text did not change.
                string shown = (string)Entry.BoxedValue + "|" + (ObjectDB.instance == null ? 0 : ObjectDB.instance.m_items.Count);
                if (shown == _shown)
                {
                    return false;
                }
                _shown = shown;
                Rebuild();
                return true;
            }

            public override void Close()
            {
                _add?.Close();
                foreach ((IChoice choice, _) in _lines)
                {
                    choice.Close();
                }
            }
        }

        /// <summary>
        /// One collapsible block of settings, SeneaL's section header: the title with a rule under it and its rows
        /// behind the chevron; a search opens it while it finds something in it and hides it while it finds nothing.
        /// </summary>
        internal sealed class Block
        {
            public readonly string Title;
            public readonly RectTransform Head;
            /// <summary>
            /// The player's folding; a search shows the block open without changing it.
            /// </summary>
            public bool Open;
            private readonly Image _chev;
            /// <summary>
            /// The block's rows in display order, sub-heads included.
            /// </summary>
            public readonly List<Row> Rows = new List<Row>();

            public Block(SettingsPage page, string title, bool open)
            {
                Title = title;
                Open = open;
                float w = page._rowW;
                // Drawn straight into the scroll content, 12 px in; Layout sets its y.
                Head = Ui.TL(page._scroll.Content, "h." + title, 12f, 0f, w, HeadH);
                Ui.Img(Head, null, Palette.Clear).raycastTarget = true;
                TextStyle style = TextStyle.SemiBold(13.5f, Palette.Brass, 3f);
                TextMeshProUGUI text = Ui.Label(Head, "t", style, 0f, ResetW, 30f - style.Size * 1.3f + style.Baseline(), w - 30f, TextAlignmentOptions.TopLeft);
                text.fontStyle = FontStyles.UpperCase;
                text.text = Lang.Section(title);
                text.raycastTarget = false;
                // The rule under the title spans half the row and fades out toward its right end.
                Ui.Img(Ui.TL(Head, "rule", 0f, 37f, w * 0.5f, 1f), Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white).raycastTarget = false;
                _chev = Ui.Icon(Head, "c", Icons.Get("chevr"), Palette.Brass, 0f, 1f, 10f, -21f, 14f);
                _chev.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _chev.preserveAspect = true;
                _chev.raycastTarget = false;
                UIInputHandler click = Head.gameObject.AddComponent<UIInputHandler>();
                // Clicking anywhere on the heading folds or unfolds the block and stores the
                // choice.
                click.m_onLeftClick = _ =>
                {
                    Click.Play();
                    page.Toggle(this);
                };
                click.m_onPointerEnter = _ => _chev.color = Palette.Gold;
                click.m_onPointerExit = _ => _chev.color = Palette.Brass;
            }

            /// <summary>
            /// The chevron points down (rotated -90) when the block shows open, or right when
            /// closed.
            /// </summary>
            public void Paint(bool open)
            {
                _chev.rectTransform.localRotation = Quaternion.Euler(0, 0, open ? -90f : 0f);
            }
        }

        /// <summary>A settings row: its place in the page's content, its height and the text a search matches.</summary>
        internal abstract class Row
        {
            protected readonly SettingsPage Page;
            /// <summary>
            /// Placed in the scroll content by Layout, which sets its y and turns it on or off.
            /// </summary>
            public readonly RectTransform Root;
            /// <summary>
            /// Layout adds this to the running y; subclasses set it when they size themselves.
            /// </summary>
            public float Height = MinRowH;
            /// <summary>
            /// Lower-case text that the search term is looked for in.
            /// </summary>
            public string Search = "";

            protected Row(SettingsPage page, Block block, string name)
            {
                Page = page;
                Root = Ui.TL(page._scroll.Content, name, 12f, 0f, page._rowW, MinRowH);
            }

            protected float RowW
            {
                get { return Page._rowW; }
            }

            /// <summary>The control's left edge, so the control ends just left of the reset mark at the row's right edge.</summary>
            protected float EditorX
            {
                // At a row width of 900, the control starts at 900 - 26 - 8 - 300 = 566.
                get { return RowW - ResetW - 8f - EditorW; }
            }

            /// <summary>
            /// Acts only on a real change; hiding a row closes its pop-ups and typing boxes too.
            /// </summary>
            public void Show(bool on)
            {
                if (Root.gameObject.activeSelf != on)
                {
                    Root.gameObject.SetActive(on);
                    if (!on)
                    {
                        Close();
                    }
                }
            }

            /// <summary>
            /// Called every frame while the row is shown.
            /// </summary>
            public virtual void Tick(Component owner)
            {
            }

            /// <summary>
            /// Called every 0.4 s, shown or not, to match the entry's value; true means the row's
            /// height may have changed and the page must lay out again.
            /// </summary>
            public virtual bool Sync()
            {
                return false;
            }

            /// <summary>
            /// Shuts the row's pop-ups or typing; also called when the row is hidden or the page is
            /// left.
            /// </summary>
            public virtual void Close()
            {
            }
        }

        /// <summary>A section title inside a block, small gold: either the .cfg section whose entries start here, or the ": " group an entry names.</summary>
        internal sealed class SubHead : Row
        {
            public readonly string Text;

            public SubHead(SettingsPage page, Block block, string text) : base(page, block, "s." + text)
            {
                Text = text;
                // 30 px tall, lower than an entry row.
                Height = 30f;
                Root.sizeDelta = new Vector2(RowW, Height);
                TextStyle style = TextStyle.SemiBold(15f, Palette.Gold, 0f);
                TextMeshProUGUI label = Ui.Label(Root, "t", style, 0f, 0f, 8f + style.Baseline(), RowW, TextAlignmentOptions.TopLeft);
                label.text = Lang.Section(text);
                // Layout keeps sub-heads visible during any search, so this text only matters for
                // whether the block matches at all.
                Search = text.ToLowerInvariant();
            }
        }

        /// <summary>A row whose value is edited in its own control: the label and its guide, the Reset mark, and the marked band on hover.</summary>
        internal abstract class EntryRow : Row
        {
            protected readonly ConfigEntryBase Entry;
            /// <summary>
            /// The vertical line controls centre on; it is capped so that tall rows keep their
            /// controls level with the title.
            /// </summary>
            protected readonly float Mid;
            private readonly RectTransform _reset;

            protected EntryRow(SettingsPage page, Block block, ConfigEntryBase entry, string label = null) : base(page, block, "r." + entry.Definition.Key)
            {
                Entry = entry;
                // The hover band runs 12 px past the row on both sides, into the page's margin.
                Image band = Ui.Img(Ui.Stretch(Root, "hl", 0f), null, Palette.Clear);
                band.rectTransform.offsetMin = new Vector2(-12f, 1f);
                band.rectTransform.offsetMax = new Vector2(12f, -1f);
                band.raycastTarget = true;
                UIInputHandler hover = Root.gameObject.AddComponent<UIInputHandler>();
                hover.m_onPointerEnter = _ => band.color = Palette.Rgba(0xD9, 0xB7, 0x6D, 0.06f);
                hover.m_onPointerExit = _ => band.color = Palette.Clear;
                // The text column takes what the control, the reset mark and a 24 px gap leave.
                float textW = RowW - EditorW - ResetW - 24f;
                TextStyle title = TextStyle.Medium(20f, Palette.Parchment);
                TextMeshProUGUI name = Ui.Label(Root, "l", title, 0f, 0f, 10f + title.Baseline(), textW, TextAlignmentOptions.TopLeft);
                name.textWrappingMode = TextWrappingModes.Normal;
                name.text = label ?? Lang.SettingName(entry);
                float nameH = Ui.Measure(name, name.text, textW).y;
                name.rectTransform.sizeDelta = new Vector2(textW, nameH + 4f);
                string description = Lang.SettingDescription(entry);
                string guide = (description.Length > 0 ? description + "  " : "") +
                    Lang.F("SettingsPage.Default", "Default: {0}", SettingsPage.Display(entry, entry.DefaultValue));
                TextStyle body = TextStyle.Body(14.5f, Palette.Ash);
                TextMeshProUGUI guideLabel = Ui.Label(Root, "d", body, 0f, 0f, 10f + nameH + 3f + body.Baseline(), textW, TextAlignmentOptions.TopLeft);
                guideLabel.textWrappingMode = TextWrappingModes.Normal;
                guideLabel.color = Palette.Rgba(0xA9, 0x9C, 0x86, 0.72f);
                guideLabel.text = guide;
                float guideH = Ui.Measure(guideLabel, guide, textW).y;
                guideLabel.rectTransform.sizeDelta = new Vector2(textW, guideH + 4f);
                // Row height from the measured name and guide, never under 46: a name of 26 px and
                // a guide of 40 px give 89.
                Height = Mathf.Max(MinRowH, Mathf.Ceil(10f + nameH + 3f + guideH + 10f));
                Root.sizeDelta = new Vector2(RowW, Height);
                // min(Height / 2, 10 + 20 × 0.65 + 12 = 35): a 46 px row centres controls at 23,
                // and an 89 px row puts them at 35, level with the title.
                Mid = Mathf.Min(Height * 0.5f, 10f + title.Size * 0.65f + 12f);
                // The full section, name and description are all searchable, so searching a
                // section name finds its entries.
                Search = (entry.Definition.Section + " " + name.text + " " + description).ToLowerInvariant();
                _reset = Ui.TL(Root, "rs", RowW - ResetW, Mid - 13f, ResetW, ResetW);
                Image icon = Ui.Icon(_reset, "i", Icons.Get("reset"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 16f);
                icon.preserveAspect = true;
                Ui.Img(_reset, null, Palette.Clear).raycastTarget = true;
                UIInputHandler handler = _reset.gameObject.AddComponent<UIInputHandler>();
                handler.m_onPointerEnter = _ => icon.color = Palette.Gold;
                handler.m_onPointerExit = _ => icon.color = Palette.Brass;
                // Writes the default and syncs at once, so the control shows the default without
                // waiting for the sync pass.
                handler.m_onLeftClick = _ =>
                {
                    Click.Play();
                    Entry.BoxedValue = Entry.DefaultValue;
                    Sync();
                };
            }

            /// <summary>Hides the Reset mark for a row that has no default worth restoring.</summary>
            protected void HideReset()
            {
                _reset.gameObject.SetActive(false);
            }
        }

        /// <summary>A true/false entry: the switch at the editor's right.</summary>
        internal sealed class SwitchRow : EntryRow
        {
            private readonly SwitchBox _switch;
            /// <summary>
            /// True while Sync sets the switch, so the callback does not write the same value back.
            /// </summary>
            private bool _setting;

            public SwitchRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                _switch = new SwitchBox(Root, "sw", on =>
                {
                    if (!_setting)
                    {
                        Entry.BoxedValue = on;
                    }
                });
                // The switch sits at the right end of the editor area, next to the reset mark.
                Ui.Place(_switch.Root, 0f, 1f, EditorX + EditorW - LineH, -(Mid - 11f), LineH, 22f);
            }

            public override void Tick(Component owner)
            {
                _switch.Tick();
            }

            public override bool Sync()
            {
                _setting = true;
                // The false argument, along with _setting, makes this a display update only.
                _switch.Set((bool)Entry.BoxedValue, false);
                _setting = false;
                return false;
            }
        }

        /// <summary>
        /// An entry whose allowed values are a fixed list or an enum: a drop-down of their labels, plus a box to type
        /// another name when the entry takes one.
        /// </summary>
        internal sealed class ChoiceRow : EntryRow
        {
            private readonly IChoice _select;
            private readonly SearchBox _other;
            private bool _typing;
            private bool _focused;
            /// <summary>
            /// The choices as stored values, index-aligned with the names bound to the drop-down.
            /// </summary>
            private object[] _values = Array.Empty<object>();

            public ChoiceRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                // Its drop-down is hosted on the page's host, with the other pop-ups.
                _select = Choice.Create(Root, EditorX, Mid - 17f, EditorW, page._host);
                _select.OnPick = pick =>
                {
                    // Out-of-range picks are ignored. Picking the entry's "other" value opens the
                    // typing box instead of storing that value.
                    if (pick < 0 || pick >= _values.Length)
                    {
                        return;
                    }
                    if (OtherChoices.Is(Entry, _values[pick]))
                    {
                        Type(true);
                        return;
                    }
                    Entry.BoxedValue = _values[pick];
                    Sync();
                };
                if (OtherChoices.Has(entry))
                {
                    _other = new SearchBox(Root, "o", EditorW);
                    _other.Root.anchoredPosition = new Vector2(EditorX, -(Mid - 16f));
                    _other.Submitted += Submit;
                    _other.Root.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Swaps the drop-down for the typing box, or back, clearing the box; _focused starts
            /// equal to on, so leaving the box later submits.
            /// </summary>
            private void Type(bool on)
            {
                _typing = on;
                _other.Root.gameObject.SetActive(on);
                _select.Root.gameObject.SetActive(!on);
                _other.SetText("");
                if (on)
                {
                    _other.Focus();
                }
                _focused = on;
            }

            /// <summary>
            /// Empty text stores nothing but still ends typing; the sync after shows whatever is
            /// stored now.
            /// </summary>
            private void Submit(string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    OtherChoices.Typed(Entry, text);
                }
                Type(false);
                Sync();
            }

            /// <summary>
            /// Reads the allowed values from the acceptable-value object by reflection, else from
            /// the enum, else none.
            /// </summary>
            private object[] Values()
            {
                AcceptableValueBase acceptable = Entry.Description?.AcceptableValues;
                if (acceptable != null)
                {
                    Array values = AccessTools.Property(acceptable.GetType(), "AcceptableValues")?.GetValue(acceptable) as Array;
                    if (values != null)
                    {
                        return values.Cast<object>().ToArray();
                    }
                }
                return Entry.SettingType.IsEnum ? Enum.GetValues(Entry.SettingType).Cast<object>().ToArray() : Array.Empty<object>();
            }

            public override void Tick(Component owner)
            {
                if (!_typing)
                {
                    _select.Tick(owner);
                    return;
                }
                _other.Tick(true);
                if (_focused && !_other.Focused)
                {
                    Submit(_other.Text);
                }
                _focused = _other.Focused;
            }

            public override bool Sync()
            {
                _values = Values();
                string[] names = _values.Select(value => Display(Entry, value)).ToArray();
                // object.Equals gives -1 when the stored value is not among the choices, as with a
                // typed name, while the caption below still shows it.
                int at = Array.FindIndex(_values, value => object.Equals(value, Entry.BoxedValue));
                _select.BindNames(names, at);
                _select.SetCurrent(Display(Entry, Entry.BoxedValue));
                return false;
            }

            public override void Close()
            {
                if (_typing)
                {
                    Type(false);
                }
                _select.Close();
            }
        }

        /// <summary>A number with a declared range: its slider and its own number box, an area preview toggle beside them where the entry is an area.</summary>
        internal sealed class RangeRow : EntryRow
        {
            private readonly SliderBar _slider;
            private readonly SearchBox _box;
            private readonly float _min;
            private readonly float _max;
            private readonly bool _whole;
            private bool _setting;
            /// <summary>
            /// Area preview toggle; present only when AreaPreview counts the entry as an area.
            /// </summary>
            private readonly RectTransform _eye;
            private readonly Image _eyeIcon;
            private bool _focused;

            public RangeRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                // MakeRows builds this row only when a range is declared, so the description and
                // its acceptable values are there.
                AcceptableValueBase range = entry.Description.AcceptableValues;
                // The bounds are read by reflection and converted to float, whatever numeric type
                // the range uses.
                _min = Convert.ToSingle(AccessTools.Property(range.GetType(), "MinValue").GetValue(range), CultureInfo.InvariantCulture);
                _max = Convert.ToSingle(AccessTools.Property(range.GetType(), "MaxValue").GetValue(range), CultureInfo.InvariantCulture);
                Type type = entry.SettingType;
                // Whole-number settings round slider and typed values before storing.
                _whole = type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte);
                // Room for the eye at the left: the slider is 210 px wide, or 178 with the eye.
                float eye = AreaPreview.IsArea(entry) ? 32f : 0f;
                _slider = new SliderBar(Root, "sl", EditorW - 90f - eye, _min, _max, value =>
                {
                    if (!_setting)
                    {
                        Write(value);
                    }
                });
                Ui.Place(_slider.Root, 0f, 1f, EditorX + eye, -(Mid - 11f), EditorW - 90f - eye, 22f);
                _box = new SearchBox(Root, "v", 80f);
                _box.Root.anchoredPosition = new Vector2(EditorX + EditorW - 80f, -(Mid - 16f));
                _box.SetLimit(10);
                _box.Submitted += text => Commit(text);
                if (AreaPreview.IsArea(entry))
                {
                    _eye = Ui.TL(Root, "eye", EditorX, Mid - 13f, ResetW, ResetW);
                    _eyeIcon = Ui.Icon(_eye, "i", Icons.Get("eye"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 16f);
                    _eyeIcon.preserveAspect = true;
                    Ui.Img(_eye, null, Palette.Clear).raycastTarget = true;
                    _eye.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                    {
                        Click.Play();
                        AreaPreview.Toggle(Entry);
                    };
                }
            }

            /// <summary>
            /// Clamps, rounds for whole types, then converts to the entry's own type before
            /// storing. For an int range of 1 to 10, a slider value of 7.6 stores 8 and a typed 15
            /// stores 10.
            /// </summary>
            private void Write(float value)
            {
                value = Mathf.Clamp(value, _min, _max);
                Entry.BoxedValue = Convert.ChangeType(_whole ? Mathf.Round(value) : value, Entry.SettingType, CultureInfo.InvariantCulture);
                // Writing syncs right away, and Sync sets the slider under _setting, so this does
                // not loop back into Write.
                Sync();
            }

            /// <summary>
            /// Text that is not an invariant number stores nothing; the Sync puts the stored value
            /// back into the box.
            /// </summary>
            private void Commit(string text)
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    Write(value);
                }
                else
                {
                    Sync();
                }
            }

            /// <summary>
            /// Leaving the number box commits its text, as Enter does; the eye turns gold while its
            /// preview is showing.
            /// </summary>
            public override void Tick(Component owner)
            {
                _box.Tick(true);
                if (_focused && !_box.Focused)
                {
                    Commit(_box.Text);
                }
                _focused = _box.Focused;
                if (_eyeIcon != null)
                {
                    _eyeIcon.color = AreaPreview.Showing(Entry) ? Palette.Gold : Palette.Brass;
                }
            }

            public override bool Sync()
            {
                float value = Convert.ToSingle(Entry.BoxedValue, CultureInfo.InvariantCulture);
                _setting = true;
                _slider.Set(value);
                _setting = false;
                // The box is left alone while the player types in it.
                if (!_box.Focused)
                {
                    _box.SetText(Display(Entry, Entry.BoxedValue));
                }
                return false;
            }
        }

        /// <summary>Any other entry as its text in a box, converted back when submitted or when the player leaves it.</summary>
        internal sealed class TextRow : EntryRow
        {
            private readonly SearchBox _box;
            private bool _focused;

            public TextRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                _box = new SearchBox(Root, "f", EditorW);
                _box.Root.anchoredPosition = new Vector2(EditorX, -(Mid - 16f));
                _box.Submitted += Commit;
            }

            /// <summary>
            /// Text that cannot be converted to the entry's type is ignored, and the Sync then puts
            /// the stored value back in the box, undoing the edit.
            /// </summary>
            private void Commit(string text)
            {
                try
                {
                    Entry.BoxedValue = TomlTypeConverter.ConvertToValue(text ?? "", Entry.SettingType);
                }
                catch
                {
                }
                Sync();
            }

            public override void Tick(Component owner)
            {
                _box.Tick(true);
                if (_focused && !_box.Focused)
                {
                    Commit(_box.Text);
                }
                _focused = _box.Focused;
            }

            /// <summary>
            /// Shows the value in its TOML form, the same form Commit converts back.
            /// </summary>
            public override bool Sync()
            {
                if (!_box.Focused)
                {
                    _box.SetText(TomlTypeConverter.ConvertToString(Entry.BoxedValue, Entry.SettingType));
                }
                return false;
            }
        }

        /// <summary>A colour entry: its swatch and its hex value and alpha.</summary>
        internal sealed class ColorRow : EntryRow
        {
            private readonly SearchBox _box;
            private readonly Image _swatch;
            private bool _focused;

            public ColorRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                RectTransform well = Ui.TL(Root, "sw", EditorX, Mid - 13f, ResetW, ResetW);
                // A framed well whose inner swatch sits 4 px inside the frame.
                Image frame = Ui.Img(well, Skin.Sliced(26, Styles.Key, Styles.Key.Pad), Color.white);
                frame.type = Image.Type.Sliced;
                RectTransform inner = Ui.Stretch(frame.rectTransform, "c", 0f);
                inner.offsetMin = new Vector2(4f, 4f);
                inner.offsetMax = new Vector2(-4f, -4f);
                _swatch = Ui.Img(inner, null, Color.white);
                _box = new SearchBox(Root, "f", EditorW - 36f);
                _box.Root.anchoredPosition = new Vector2(EditorX + 36f, -(Mid - 16f));
                // Nine characters fit "#" and eight hex digits.
                _box.SetLimit(9);
                _box.Submitted += Commit;
            }

            /// <summary>
            /// A missing "#" is added, so "FF0000FF" and "#FF0000FF" both parse; text that does not
            /// parse reverts to the stored colour through Sync.
            /// </summary>
            private void Commit(string text)
            {
                string name = (text ?? "").Trim();
                if (ColorUtility.TryParseHtmlString(name.StartsWith("#") ? name : "#" + name, out Color value))
                {
                    Entry.BoxedValue = value;
                }
                Sync();
            }

            public override void Tick(Component owner)
            {
                _box.Tick(true);
                if (_focused && !_box.Focused)
                {
                    Commit(_box.Text);
                }
                _focused = _box.Focused;
            }

            public override bool Sync()
            {
                Color value = (Color)Entry.BoxedValue;
                _swatch.color = value;
                if (!_box.Focused)
                {
                    _box.SetText("#" + ColorUtility.ToHtmlStringRGBA(value));
                }
                return false;
            }
        }

        /// <summary>A hotkey entry: a button that records one key, or a Ctrl, Shift, or Alt held with one, Backspace clearing it.</summary>
        internal sealed class KeyRow : EntryRow
        {
            private readonly TextMeshProUGUI _text;

            public KeyRow(SettingsPage page, Block block, ConfigEntryBase entry) : base(page, block, entry)
            {
                RectTransform well = Ui.TL(Root, "key", EditorX, Mid - 16f, EditorW, 32f);
                Image bg = Ui.Img(Ui.Stretch(well, "bg", 0f), Skin.Sliced(32, Styles.Key, Styles.Key.Pad), Color.white);
                bg.type = Image.Type.Sliced;
                TextStyle style = TextStyle.Medium(16.5f, Palette.Parchment);
                _text = Ui.Label(well, "t", style, 0.5f, 0f, (32f - style.Size * 1.3f) * 0.5f + style.Baseline(), EditorW - 20f, TextAlignmentOptions.Top);
                Ui.Img(well, null, Palette.Clear).raycastTarget = true;
                // A click starts recording on this row; the page's TickCapture then watches the
                // keys.
                well.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                {
                    Click.Play();
                    page.BeginCapture(this);
                };
            }

            public void Paint(bool capturing)
            {
                _text.text = capturing ? Lang.T("SettingsPage.PressKey", "Press a key or a combination; Backspace clears it") : Display(Entry, Entry.BoxedValue);
                _text.color = capturing ? Palette.Gold : Palette.Parchment;
            }

            /// <summary>
            /// A KeyCode entry stores only the main key, so any modifiers recorded with it are
            /// dropped.
            /// </summary>
            public void Set(KeyboardShortcut key)
            {
                Entry.BoxedValue = Entry.SettingType == typeof(KeyCode) ? (object)key.MainKey : key;
                Paint(false);
            }

            public override bool Sync()
            {
                // The recording prompt is not overwritten while this row records.
                if (Page._capture != this)
                {
                    Paint(false);
                }
                return false;
            }

            /// <summary>
            /// Hiding the row or leaving the page ends a recording on it without changing the
            /// value.
            /// </summary>
            public override void Close()
            {
                if (Page._capture == this)
                {
                    Page._capture = null;
                    Paint(false);
                }
            }
        }

        /// <summary>
        /// A row carrying its own control on its own line under the text, for entries whose editor would not fit
        /// beside the label: the label and its guide across the row, the body below them.
        /// </summary>
        internal abstract class WideRow : Row
        {
            protected readonly ConfigEntryBase Entry;
            protected readonly RectTransform Body;
            /// <summary>
            /// Height of the label and guide above the body.
            /// </summary>
            private readonly float _top;

            protected WideRow(SettingsPage page, Block block, ConfigEntryBase entry, string label, string description)
                : base(page, block, "w." + entry.Definition.Key)
            {
                Entry = entry;
                TextStyle title = TextStyle.Medium(20f, Palette.Parchment);
                TextMeshProUGUI name = Ui.Label(Root, "l", title, 0f, 0f, 10f + title.Baseline(), RowW, TextAlignmentOptions.TopLeft);
                name.text = label;
                TextStyle bodyStyle = TextStyle.Body(14.5f, Palette.Ash);
                // The guide starts one title line below the top: 10 + 20 × 1.3 + 3 = 39, plus the
                // baseline.
                TextMeshProUGUI guide = Ui.Label(Root, "d", bodyStyle, 0f, 0f, 10f + title.Size * 1.3f + 3f + bodyStyle.Baseline(), RowW, TextAlignmentOptions.TopLeft);
                guide.textWrappingMode = TextWrappingModes.Normal;
                guide.color = Palette.Rgba(0xA9, 0x9C, 0x86, 0.72f);
                guide.text = description;
                float guideH = Ui.Measure(guide, description, RowW).y;
                guide.rectTransform.sizeDelta = new Vector2(RowW, guideH + 4f);
                // With a 20 px guide, the body starts at ceil(39 + 20 + 10) = 69.
                _top = Mathf.Ceil(10f + title.Size * 1.3f + 3f + guideH + 10f);
                Body = Ui.TL(Root, "body", 0f, _top, RowW, 10f);
                Search = (entry.Definition.Section + " " + label + " " + description).ToLowerInvariant();
            }

            /// <summary>
            /// Sizes the body and the whole row around it, with 12 px below. A body of 90 under a
            /// top of 69 makes the row 171 tall, and the owning row returns true from Sync so that
            /// Layout picks this up.
            /// </summary>
            protected void Fit(float bodyH)
            {
                Body.sizeDelta = new Vector2(RowW, bodyH);
                Height = _top + bodyH + 12f;
                Root.sizeDelta = new Vector2(RowW, Height);
            }
        }
    }

    /// <summary>
    /// What Create hands back: Tick is the only member, and it drives the whole page.
    /// </summary>
    internal interface ISettingsPage
    {
        void Tick();
    }
}
