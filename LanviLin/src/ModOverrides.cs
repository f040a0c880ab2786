/*
 * Switches off, for one game session, settings in other installed mods that overlap SeneaL UI or
 * this mod, without those switches reaching their config files. ApplyAfterStart runs Apply, which
 * checks each listed mod's compatibility setting and then, for each rule, records the entry's
 * value, sets the new one and hides the entry from Config Manager. A Harmony patch on
 * ConfigFile.Save puts the recorded values into the entries just before a save and the session
 * values back just after, so the files on disk keep the user's own values. Server-synced entries
 * return to their own values while this machine opens a server, and are switched again when ZNet
 * is destroyed. Restore undoes all of it; the patches and Restore all work from the shared
 * collections that Apply fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LanviLin
{
    internal static class ModOverrides
    {
        /// <summary>
        /// When SeneaLSection and SeneaLKey are given, the rule applies only if that entry in
        /// SeneaL UI's config is the boolean true.
        /// </summary>
        private sealed record Rule(string Section, string Key, string Value, string? SeneaLSection = null, string? SeneaLKey = null);
        /// <summary>
        /// Setting is the key bound under "Compatibility" in this mod's own config, defaulting to
        /// true, with Description as its help text.
        /// </summary>
        private sealed record Mod(
            string Guid,
            string Name,
            string Setting,
            string Description,
            Rule[] Rules);

        public const string QuickStackStoreGuid = "goldenrevolver.quick_stack_store";
        public const string ExtraSlotsGuid = "shudnal.ExtraSlots";
        public const string MyLittleUiGuid = "shudnal.MyLittleUI";
        public const string ZenUiGuid = "ZenDragon.ZenUI";
        public const string AutomaticFuelGuid = "TastyChickenLegs.AutomaticFuel";
        public const string ChatterGuid = "redseiko.valheim.chatter";

        /// <summary>
        /// Section and Key must match the other mod's entries exactly, or the rule is logged and
        /// skipped. Value is text that TomlTypeConverter parses into each entry's own type.
        /// </summary>
        private static readonly Mod[] Mods =
        [
            new(QuickStackStoreGuid, "Quick Stack Store Sort Trash Restock", "SeneaL UI Wins Over Quick Stack Store",
                "With Quick Stack Store Sort Trash Restock installed, its quick stack, restock, sort, store and trash keys and buttons and its trash can are switched off, so SeneaL UI's own do the job once; its favoriting and stacking rules stay.",
                [
                    new Rule("0 - General", "OverrideKeybindBehavior", "DisableAllNewHotkeys"),
                    new Rule("0 - General", "OverrideButtonDisplay", "DisableAllNewButtons"),
                    new Rule("5 - Trashing", "DisplayTrashCanUI", "false")
                ]),
            new(ExtraSlotsGuid, "Extra Slots", "SeneaL UI Wins Over Extra Slots",
                "With Extra Slots installed, its quick, utility, ammo, food and misc slots are switched off, so SeneaL UI's own slots hold those items; its other features stay.",
                [
                    new Rule("Extra slots", "Amount of quick slots", "0"),
                    new Rule("Extra slots", "Amount of extra utility slots", "0"),
                    new Rule("Extra slots", "Enable ammo slots", "false"),
                    new Rule("Extra slots", "Enable food slots", "false"),
                    new Rule("Extra slots", "Enable misc slots", "false")
                ]),
            new(MyLittleUiGuid, "MyLittleUI", "SeneaL UI Wins Over MyLittleUI",
                "With MyLittleUI installed, its clock, wind and forecast blocks, status effect lists, item tooltip, quality and durability looks, crafting filter, sorting and multicraft, station hovers and chest contents are switched off, so SeneaL UI's and this mod's own show once; its other tweaks stay.",
                [
                    new Rule("Info - Clock", "Show time", "false"),
                    new Rule("Info - Clock", "Show day", "false"),
                    new Rule("Info - Forecast", "Enabled", "false"),
                    new Rule("Info - Winds", "Enabled", "false"),
                    new Rule("Status effects - Map - List", "Enable", "false"),
                    new Rule("Status effects - Nomap - List", "Enable", "false"),
                    new Rule("Item - Tooltip", "Enabled", "false"),
                    new Rule("Item - Quality", "Enabled", "false"),
                    new Rule("Item - Durability", "0 - Enabled", "false"),
                    new Rule("Item - Crafting - Filter", "Enabled", "false"),
                    new Rule("Item - Crafting - Filter", "Enable sorting panels", "false"),
                    new Rule("Item - Available resources amount", "Multicraft", "false"),
                    new Rule("Item - Crafting - New Mark", "Enabled", "false"),
                    new Rule("Hover - Stations", "Plants Hover Enabled", "false"),
                    new Rule("Hover - Stations", "Pickables Hover Enabled", "false"),
                    new Rule("Hover - Stations", "Cooking stations Hover Enabled", "false"),
                    new Rule("Hover - Stations", "Bee Hive Hover Enabled", "false"),
                    new Rule("Hover - Stations", "Fermenter Hover Enabled", "false"),
                    new Rule("Hover - Smelters", "Show estimated time", "false"),
                    new Rule("Hover - Chests - Content", "Enable chest content", "false"),
                    new Rule("Info - Inventory", "Show current weight", "false"),
                    new Rule("Info - Inventory", "Show current slots", "false")
                ]),
            new(ZenUiGuid, "ZenUI", "SeneaL UI Wins Over ZenUI",
                "With ZenUI installed, its crafting panel and search, assigned gear slots, colored food bars, hidden status effects and chat case are switched off, so SeneaL UI's and this mod's own apply; its other features stay.",
                [
                    new Rule("Crafting Panel", "Enable Panel", "false"),
                    new Rule("Crafting Panel - Search", "Enable", "false"),
                    new Rule("Inventory Equip", "Assigned Gear Slots", "false"),
                    new Rule("General", "Colored Food Bars", "false"),
                    new Rule("General", "Hide Status Effects", ""),
                    new Rule("General", "Chat Force Case", "false")
                ]),
            new(AutomaticFuelGuid, "AutomaticFuel", "SeneaL UI Wins Over AutomaticFuel",
                "With AutomaticFuel installed and SeneaL UI's Smelters automation on, AutomaticFuel is switched off, so SeneaL UI's autosmelters load stations once, in the order set in their window.",
                [
                    new Rule("General", "IsOn", "false", "Automation", "Smelters")
                ]),
            new(ChatterGuid, "Chatter", "SeneaL UI Wins Over Chatter",
                "With Chatter installed and SeneaL UI's chat style on, Chatter is switched off, so SeneaL UI's chat window and this mod's chat filters and extras apply.",
                [
                    new Rule("_Global", "isModEnabled", "false", "HUD", "ChatStyle")
                ])
        ];

        /// <summary>
        /// One item per switched entry, in the order Apply switched them, holding the entry's value
        /// from before the switch.
        /// </summary>
        private static readonly List<(ConfigFile File, ConfigEntryBase Entry, object Original)> Changed = [];
        /// <summary>
        /// The description each hidden entry had before Hide replaced it.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigDescription> Descriptions = [];
        /// <summary>
        /// Entries whose description mentions server sync, which SetSynced may put back while
        /// hosting.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> Synced = [];
        /// <summary>
        /// Synced entries currently holding their own values because this machine is hosting. Swap
        /// leaves these alone.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> Suspended = [];
        // The value each overlapping setting holds for this session.
        private static readonly Dictionary<ConfigEntryBase, object> Overrides = [];

        /// <summary>
        /// Apply runs only after one yield, so when this is started as a coroutine it runs a frame
        /// later rather than during the caller's start-up.
        /// </summary>
        public static IEnumerator ApplyAfterStart(ConfigFile cfg, ManualLogSource log)
        {
            yield return null;
            Apply(cfg, log);
        }

        // For each installed overlapping mod whose compatibility setting is on, its overlapping settings are
        // switched for this session only and hidden from settings screens.
        private static void Apply(ConfigFile cfg, ManualLogSource log)
        {
            // A miss leaves seneaL null, and SeneaLOn then returns false, so every rule that
            // depends on SeneaL UI is skipped.
            Chainloader.PluginInfos.TryGetValue("seneaL.valheim.ui", out var seneaL);
            foreach (var mod in Mods)
            {
                // A mod counts as installed only when the chainloader lists it and has created its
                // plugin instance.
                if (!Chainloader.PluginInfos.TryGetValue(mod.Guid, out var info) || info.Instance == null)
                {
                    continue;
                }

                if (!cfg.Bind("Compatibility", mod.Setting, true, mod.Description).Value)
                {
                    continue;
                }

                var file = info.Instance.Config;
                // Saving is off while entries change, so setting BoxedValue does not write the
                // session values to the file. The previous setting is put back after the loop.
                var saveOnSet = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                var changed = 0;
                var hidden = 0;
                foreach (var rule in mod.Rules)
                {
                    if (rule.SeneaLKey is not null && !SeneaLOn(seneaL?.Instance?.Config, rule.SeneaLSection!, rule.SeneaLKey))
                    {
                        continue;
                    }

                    var definition = new ConfigDefinition(rule.Section, rule.Key);
                    if (!file.ContainsKey(definition))
                    {
                        log.LogWarning(mod.Name + ": no setting [" + rule.Section + "] " + rule.Key + " in this version; that part is left as it is.");
                        continue;
                    }

                    var entry = file[definition];
                    // The rule text becomes the entry's type, for example "0" becomes an int and
                    // "false" a bool.
                    var value = TomlTypeConverter.ConvertToValue(rule.Value, entry.SettingType);
                    // Entries that already hold the wanted value are not recorded. Restore
                    // therefore never touches them, and they stay visible.
                    if (Equals(entry.BoxedValue, value))
                    {
                        continue;
                    }

                    // The value is recorded before it is changed, so Restore and Swap can return
                    // to it.
                    Changed.Add((file, entry, entry.BoxedValue));
                    Overrides[entry] = value;
                    // Sync is detected only from this text in the entry's description.
                    if (entry.Description?.Description?.Contains("[Synced with Server]") == true)
                    {
                        Synced.Add(entry);
                    }

                    entry.BoxedValue = value;
                    // If the description cannot be replaced, the entry is still switched and
                    // counted in changed, but not in hidden.
                    if (Hide(entry))
                    {
                        hidden++;
                    }

                    changed++;
                }

                file.SaveOnConfigSet = saveOnSet;
                log.LogInfo(string.Format("{0} is installed: {1} of its settings that overlap SeneaL UI or this mod are switched off for this session, {2} of them hidden from settings screens.", mod.Name, changed, hidden));
            }
        }

        // Config Manager reads a Browsable = false tag from the description, so the description is replaced by one
        // that carries it; the original is kept to be put back later.
        private static bool Hide(ConfigEntryBase entry)
        {
            var original = entry.Description;
            // Only tags of this private type are dropped before a new one is added, so hiding the
            // same entry again does not stack tags.
            var tags = (original?.Tags ?? Array.Empty<object>()).Where(tag => tag is not ConfigurationManagerAttributes).Append(new ConfigurationManagerAttributes()).ToArray();
            // Description has no public setter, so its backing field is written by reflection. If
            // the field is missing, nothing is hidden or recorded.
            var field = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
            if (field == null)
            {
                return false;
            }

            // On a second hide from SetSynced, the description stored here is the one SetSynced
            // had already put back, so the earlier one is kept.
            Descriptions[entry] = original!;
            field.SetValue(entry, new ConfigDescription(original?.Description ?? "", original?.AcceptableValues, tags));
            return true;
        }

        private sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Config Manager looks for a member with this name on description tags, and false
            /// keeps the entry off its screen.
            /// </summary>
            public bool? Browsable = false;
        }

        // Server-synced settings go back to their own values while this machine hosts a server, and are switched
        // again once the network session ends.
        [HarmonyPatch(typeof(ZNet), "OpenServer")]
        internal static class HostPatch
        {
            private static void Prefix()
            {
                // This runs before OpenServer itself and acts only when the running ZNet already
                // reports itself as the server.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    SetSynced(false);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class LeavePatch
        {
            /// <summary>
            /// This runs after every ZNet teardown. SetSynced(true) changes only entries that are
            /// suspended, so it does nothing when no server was hosted.
            /// </summary>
            private static void Postfix()
            {
                SetSynced(true);
            }
        }

        // Files are saved with the values they held before this session's switch.
        [HarmonyPatch(typeof(ConfigFile), "Save")]
        internal static class SavePatch
        {
            private static void Prefix(ConfigFile __instance)
            {
                Swap(__instance, true);
            }

            private static void Postfix(ConfigFile __instance)
            {
                Swap(__instance, false);
            }
        }

        private static void SetSynced(bool forced)
        {
            foreach (var change in Changed)
            {
                // Each call moves only entries in the opposite state. With forced false, a synced
                // entry that is not suspended goes through; with forced true, only suspended
                // entries go through. Repeated calls are therefore no-ops.
                if (!Synced.Contains(change.Entry) || Suspended.Contains(change.Entry) != forced)
                {
                    continue;
                }

                var saveOnSet = change.File.SaveOnConfigSet;
                change.File.SaveOnConfigSet = false;
                if (forced)
                {
                    Suspended.Remove(change.Entry);
                    // Overrides has a value for every entry in Changed, because Apply adds to both
                    // at the same time.
                    change.Entry.BoxedValue = Overrides[change.Entry];
                    Hide(change.Entry);
                }
                else
                {
                    Suspended.Add(change.Entry);
                    // While the entry is suspended, Swap skips it, so a save in this state writes
                    // this restored value as it stands.
                    change.Entry.BoxedValue = change.Original;
                    if (Descriptions.TryGetValue(change.Entry, out var original))
                    {
                        AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField")?.SetValue(change.Entry, original);
                    }
                }

                change.File.SaveOnConfigSet = saveOnSet;
            }
        }

        private static bool SeneaLOn(ConfigFile? seneaL, string section, string key)
        {
            // A missing entry, or one that is not a bool, counts as off.
            return seneaL is not null && seneaL.ContainsKey(new ConfigDefinition(section, key)) && seneaL[new ConfigDefinition(section, key)].BoxedValue is bool on && on;
        }

        // Sets the stored value directly, without raising change events, to either the original or this
        // session's value.
        private static void Swap(ConfigFile file, bool original)
        {
            foreach (var change in Changed)
            {
                // Only entries from the file being saved are swapped. Suspended ones already hold
                // their own values.
                if (!ReferenceEquals(change.File, file) || Suspended.Contains(change.Entry))
                {
                    continue;
                }

                // The field is looked up on the entry's runtime type. If it is not found, the save
                // writes the session value instead.
                AccessTools.Field(change.Entry.GetType(), "_typedValue")?.SetValue(change.Entry, original ? change.Original : Overrides[change.Entry]);
            }
        }

        public static void Restore()
        {
            var files = new HashSet<ConfigFile>();
            // Going backwards through the list means the earliest recorded value is the one set
            // last, if an entry appears more than once.
            for (var i = Changed.Count - 1; i >= 0; i--)
            {
                var (file, entry, original) = Changed[i];
                var saveOnSet = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                entry.BoxedValue = original;
                file.SaveOnConfigSet = saveOnSet;
                if (Descriptions.TryGetValue(entry, out var description))
                {
                    AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField")?.SetValue(entry, description);
                }

                files.Add(file);
            }

            // The lists are cleared before saving, so SavePatch's Swap finds nothing to swap and
            // each file writes the restored values. Later SetSynced calls also do nothing.
            Changed.Clear();
            Overrides.Clear();
            Descriptions.Clear();
            Synced.Clear();
            Suspended.Clear();
            // Each touched file is saved once, however many of its entries were restored.
            foreach (var file in files)
            {
                file.Save();
            }
        }
    }
}
