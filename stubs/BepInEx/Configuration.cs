// Stand-in for BepInEx's configuration API (BepInEx.Configuration: ConfigFile, ConfigEntry, ConfigDefinition, ConfigDescription), written for this project's tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of settings: entries are bound by section and key, read from the file and written back.</summary>
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether the file is written each time a value changes (and each time a new entry is bound).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose keys are not bound (yet); they are written back on each save.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        "Setting " + configDefinition + " is already bound with type " + existing.SettingType);
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(""));
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.Load(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_lock)
            {
                entry = _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        /// <summary>Writes every entry and every orphaned value, grouped by section.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_lock)
            {
                var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                List<string> Lines(string section) => sections.TryGetValue(section, out var list) ? list : sections[section] = new List<string>();

                foreach (ConfigEntryBase entry in _entries.Values)
                {
                    List<string> lines = Lines(entry.Definition.Section);
                    foreach (string line in (entry.Description.Description ?? "").Replace("\r\n", "\n").Split('\n'))
                        if (line.Trim().Length > 0) lines.Add("## " + line.TrimEnd());
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + Escape(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Definition.Key + " = " + Escape(entry.GetSerializedValue()));
                    lines.Add("");
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
                {
                    List<string> lines = Lines(orphan.Key.Section);
                    lines.Add(orphan.Key.Key + " = " + Escape(orphan.Value));
                    lines.Add("");
                }

                var text = new StringBuilder();
                foreach (KeyValuePair<string, List<string>> section in sections)
                {
                    text.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (string line in section.Value) text.Append(line).Append('\n');
                }
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        // Reads the file's values; a value whose key is bound goes to its entry, any other is kept as an orphan.
        private void Read()
        {
            lock (_lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = Unescape(line.Substring(equals + 1).Trim());
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.Load(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        private static string Escape(string value) =>
            (value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0) return value;
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 == value.Length) { text.Append(c); continue; }
                char next = value[++i];
                switch (next)
                {
                    case '\\': text.Append('\\'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    default: text.Append('\\').Append(next); break;
                }
            }
            return text.ToString();
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            changed.RaiseSettingChanged();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
        }

        // The dictionary view: entries by definition. Enumerations work on a copy, so binding while enumerating is safe.

        public int Count { get { lock (_lock) return _entries.Count; } }

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList().AsReadOnly(); } }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return _entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_lock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        ICollection<ConfigEntryBase> IDictionary<ConfigDefinition, ConfigEntryBase>.Values
        {
            get { lock (_lock) return _entries.Values.ToList().AsReadOnly(); }
        }

        bool IDictionary<ConfigDefinition, ConfigEntryBase>.TryGetValue(ConfigDefinition key, out ConfigEntryBase value)
        {
            lock (_lock) return _entries.TryGetValue(key, out value);
        }

        ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key]
        {
            get => this[key];
            set => throw new InvalidOperationException("Entries are added with Bind");
        }

        void IDictionary<ConfigDefinition, ConfigEntryBase>.Add(ConfigDefinition key, ConfigEntryBase value)
            => throw new InvalidOperationException("Entries are added with Bind");

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
            => throw new InvalidOperationException("Entries are added with Bind");

        bool IDictionary<ConfigDefinition, ConfigEntryBase>.Remove(ConfigDefinition key) { lock (_lock) return _entries.Remove(key); }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_lock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Remove(item);
        }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_lock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item);
        }

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (_lock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, arrayIndex);
        }

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Clear() { lock (_lock) _entries.Clear(); }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.IsReadOnly => false;
    }

    /// <summary>A setting's section and key; equal when both are (ordinal).</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section), "[]");
            Check(key, nameof(key), "=");
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name, string forbidden)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value || value.IndexOfAny(("\r\n" + forbidden).ToCharArray()) >= 0 || (name == "key" && value.Length == 0))
                throw new ArgumentException("Cannot use \"" + value + "\" as a config " + name, name);
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description, optional acceptable values and free tags (read by settings screens).</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text in this stub, unlike BepInEx, whose
            // ConfigDescription constructor throws ArgumentNullException for a null description.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        // An auto-property on purpose: the project replaces it through "<Tags>k__BackingField".
        public object[] Tags { get; }
    }

    /// <summary>One bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !Description.AcceptableValues.ValueType.IsAssignableFrom(settingType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType + ", the setting of type " + settingType);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        // An auto-property on purpose: the project replaces it through "<Description>k__BackingField".
        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not convert is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed)) BoxedValue = parsed;
        }

        // Sets the value read from the file, without events or saving.
        internal void Load(string value)
        {
            if (TryParse(value, out object parsed)) LoadValue(parsed);
        }

        internal abstract void LoadValue(object value);

        internal abstract void RaiseSettingChanged();

        private bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value ?? "", SettingType);
                return true;
            }
            catch (Exception e)
            {
                Logging.Logger.BepInExLog.LogWarning("Config value of setting \"" + Definition + "\" could not be read and is ignored: "
                    + (e.InnerException ?? e).Message + " (value: " + value + ")");
                parsed = null;
                return false;
            }
        }

        protected T ClampValue<T>(T value)
        {
            AcceptableValueBase acceptable = Description?.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        // The project swaps this field by name ("_typedValue") around ConfigFile.Save.
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after the value changed (not when it is set to what it already was).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void LoadValue(object value) => _typedValue = ClampValue((T)value);

        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }
}
