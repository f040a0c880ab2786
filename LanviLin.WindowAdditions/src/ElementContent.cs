using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Hud;

namespace LanviLin
{
    /// <summary>
    /// What the HUD editor's panel shows for each of this mod's elements beyond SeneaL UI's own options: the
    /// element's own settings, those of the mod's settings section named as the element is ("Party HUD" for
    /// PartyHud), as switches and sliders; its reset sets them back to their defaults.
    /// </summary>
    internal static class ElementContent
    {
        public static readonly Dictionary<string, Action<List<EditOption>>> Options =
            new Dictionary<string, Action<List<EditOption>>>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, Action> Resets = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        public static void Bind(ConfigFile cfg)
        {
            foreach (var section in SeneaLConfig.Entries(cfg).Where(Browsable).GroupBy(entry => entry.Definition.Section))
            {
                string id = section.Key.Replace(" ", "");
                ConfigEntryBase[] entries = section.ToArray();
                Options[id] = list => Add(list, section.Key, entries);
                Resets[id] = () =>
                {
                    foreach (ConfigEntryBase entry in entries) entry.BoxedValue = entry.DefaultValue;
                };
            }
        }

        private static void Add(List<EditOption> list, string title, ConfigEntryBase[] entries)
        {
            list.Add(ElementTarget.Section(Lang.Section(title)));
            EditToggle[] toggles = entries.OfType<ConfigEntry<bool>>()
                .Select(entry => ElementTarget.Toggle(Lang.SettingName(entry), entry)).ToArray();
            if (toggles.Length > 0) list.Add(ElementTarget.Toggles(toggles));
            foreach (ConfigEntryBase entry in entries)
            {
                switch (entry.Description?.AcceptableValues)
                {
                    case AcceptableValueRange<int> ints when entry is ConfigEntry<int> number:
                        list.Add(ElementTarget.Slider(Lang.SettingName(entry), number, ints.MinValue, ints.MaxValue));
                        break;
                    case AcceptableValueRange<float> floats when entry is ConfigEntry<float> number:
                        list.Add(ElementTarget.Slider(Lang.SettingName(entry), number, floats.MinValue, floats.MaxValue));
                        break;
                }
            }
        }

        private static bool Browsable(ConfigEntryBase entry) =>
            entry.Description?.Tags?.OfType<ConfigurationManagerAttributes>().All(tag => tag.Browsable != false) ?? true;
    }
}
