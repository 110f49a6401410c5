// Stand-in for BepInEx's settings file: ConfigFile reads "[Section]" and "Key = Value" lines, binds
// typed entries that take the stored value, and writes every entry back with its description, type,
// default and acceptable values; ConfigEntry<T> clamps to a range, refuses a value outside a list,
// raises SettingChanged and saves the file while SaveOnConfigSet holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse keeps the current value.</summary>
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryRead(value, SettingType, out object read)) BoxedValue = read;
        }

        /// <summary>Takes a value read from the file, under the same rules as a set but without events or saving.</summary>
        internal abstract void Load(object value);

        // The file's lines for this entry, without the blank line after it.
        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Split('\n'))
                    Line(sb, "## " + line.TrimEnd('\r'));
            Line(sb, "# Setting type: " + SettingType.Name);
            Line(sb, "# Default value: " + ValueText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                Line(sb, Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                Line(sb, "# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            Line(sb, Definition.Key + " = " + GetSerializedValue());
        }

        internal static void Line(StringBuilder sb, string text) => sb.Append(text.TrimEnd()).Append('\n');
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (!Take(value)) return;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)ValueText.Convert(value, typeof(T));
        }

        internal override void Load(object value) => Take((T)value);

        // Clamps through the acceptable values and stores the value; true when the value changed.
        private bool Take(T value)
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(value, _value)) return false;
            _value = value;
            return true;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _bound = new List<ConfigEntryBase>();
        // Values read from the file and not bound yet, in file order; written back so nothing is lost.
        private readonly List<KeyValuePair<ConfigDefinition, string>> _stored = new List<KeyValuePair<ConfigDefinition, string>>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>While true, every Bind and every changed value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public int Count => _bound.Count;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry for section and key: the one already bound, or a new one holding the value
        /// stored in the file, clamped to the acceptable values, when that parses, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            int at = _stored.FindIndex(p => p.Key == definition);
            if (at >= 0)
            {
                if (ValueText.TryRead(_stored[at].Value, typeof(T), out object read)) entry.Load(read);
                _stored.RemoveAt(at);
            }
            _entries.Add(definition, entry);
            _bound.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private void Read()
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq <= 0) continue;
                ConfigDefinition definition;
                try
                {
                    definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                }
                catch (ArgumentException)
                {
                    continue;
                }
                _stored.RemoveAll(p => p.Key == definition);
                _stored.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(eq + 1).Trim()));
            }
        }

        /// <summary>Writes the whole file: a header naming the owner, then each section with its entries.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                ConfigEntryBase.Line(sb, "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                ConfigEntryBase.Line(sb, "## Plugin GUID: " + _owner.GUID);
                sb.Append('\n');
            }
            IEnumerable<string> sections = _bound.Select(e => e.Definition.Section)
                .Concat(_stored.Select(p => p.Key.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                ConfigEntryBase.Line(sb, "[" + section + "]");
                sb.Append('\n');
                foreach (ConfigEntryBase entry in _bound.Where(e => e.Definition.Section == section))
                {
                    entry.Write(sb);
                    sb.Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> stored in _stored.Where(p => p.Key.Section == section))
                {
                    ConfigEntryBase.Line(sb, stored.Key.Key + " = " + stored.Value);
                    sb.Append('\n');
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (ConfigEntryBase entry in _bound.ToArray())
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(entry.Definition, entry);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
