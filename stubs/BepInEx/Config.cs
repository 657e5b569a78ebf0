// Stand-in for BepInEx 6's configuration: a settings file of [Section]s with "## description" and
// "Key = value" lines, read when opened and written on Save; values of unbound keys are kept as they are.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub drops the acceptable values and tags. BepInEx's ConfigDescription keeps them,
        /// its entries clamp set values to them, and Save writes them into the file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) => Description = description;
        public string Description { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) =>
            (ConfigFile, Definition, SettingType, DefaultValue, Description) = (file, definition, settingType, defaultValue, description);

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        /// <summary>A text that does not convert to the setting's type is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // Only a change counts: setting the value it has fires nothing and saves nothing.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        // Values in the file with no entry bound to them (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry, with the file's value when it has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // This stub binds any type that Convert.ChangeType can read. BepInEx throws on Bind
            // for a type its TOML converter does not support.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _orphans.Remove(key);

        /// <summary>Keeps the file's values until their entries are bound.</summary>
        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at and > 0)
                {
                    _orphans[new ConfigDefinition(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
        }

        public void Save()
        {
            // No header is written here. BepInEx heads a plug-in's own config file with lines
            // naming the plug-in, its version and its GUID.
            var text = new StringBuilder();
            var all = _entries.Keys.Concat(_orphans.Keys);
            foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append($"[{section}]\n\n");
                foreach (var definition in all.Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) text.Append($"## {entry.Description.Description}\n");
                        text.Append($"# Setting type: {entry.SettingType.Name}\n# Default value: {Serialize(entry.DefaultValue)}\n{definition.Key} = {entry.GetSerializedValue()}\n\n");
                    }
                    else text.Append($"{definition.Key} = {_orphans[definition]}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Deserialize(string text, Type type) =>
            type == typeof(string) ? text : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }
}
