// Stand-in for BepInEx (the mod loader): config files. A ConfigFile reads and writes a real .cfg
// file: [Section] headers, "Key = value" lines, descriptions as comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts any section and key. BepInEx itself throws an ArgumentException for
        /// names with characters such as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert(BoxedValue);

        public void SetSerializedValue(string value)
        {
            // This stub drops an unparseable value silently. BepInEx keeps the current value too,
            // but logs a warning.
            try { BoxedValue = Parse(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as the loader does */ }
        }

        internal static string Convert(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file that no Bind has claimed yet; kept so that saving does not lose them.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly string header;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (ownerMetadata != null)
                header = $"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}\n## Plugin GUID: {ownerMetadata.GUID}";
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            // This stub binds any T and relies on Convert.ChangeType when loading. BepInEx throws
            // an ArgumentException at Bind for a type its converter does not support.
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string stored))
            {
                orphans.Remove(definition);
                try { entry.BoxedValue = ConfigEntryBase.Parse(stored, typeof(T)); } catch (Exception) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads the file again; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var pair in values)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else orphans[pair.Key] = pair.Value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (header != null) text.Append(header).Append("\n\n");
            var all = entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in all)
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigDefinition def in group)
                {
                    if (entries.TryGetValue(def, out ConfigEntryBase e))
                    {
                        if (e.Description.Description.Length > 0) text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(ConfigEntryBase.Convert(e.DefaultValue)).Append('\n');
                        text.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    else text.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
