// Stand-in for BepInEx.Configuration (the mod loader's settings file: sections, entries, descriptions, value ranges); not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Stores section and key unchecked; BepInEx's ConfigDefinition throws on null names,
        /// leading or trailing whitespace and characters such as '=', brackets or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? string.Empty).GetHashCode() ^ (Key ?? string.Empty).GetHashCode() * 31;
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    // Values outside [MinValue, MaxValue] are moved to the nearer end.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Takes any bounds; BepInEx throws on null bounds and throws ArgumentException unless
        /// minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);

        // An unreadable value is reported and the current value kept.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigValueText.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                                          e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n')) writer.WriteLine("## " + line.TrimEnd('\r'));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_Value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_Value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Set: clamped to the acceptable values; a change raises SettingChanged and saves the file.
        public T Value
        {
            get => m_Value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                m_Value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // The text form of values in the file.
    internal static class ConfigValueText
    {
        /// <summary>
        /// Only strings, bools, enums, primitives and decimal; BepInEx's converter also handles
        /// types such as UnityEngine vectors and colours, which Bind here rejects.
        /// </summary>
        internal static bool Supports(Type t) =>
            t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);

        internal static string ToText(object value, Type t)
        {
            if (value == null) return string.Empty;
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    b.Append(c);
                    continue;
                }
                char n = s[++i];
                b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return b.ToString();
        }
    }

    // The settings file: bound entries plus values read from the file for keys nobody has bound yet.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object m_Lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_Owner;
        private bool m_Binding;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_Owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[string section, string key] => m_Entries[new ConfigDefinition(section, key)];

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            m_Entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // A second bind of the same key returns the first entry; a value already in the file is taken over.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.Supports(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (m_Lock)
            {
                if (m_Entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_Entries[configDefinition] = entry;
                if (m_Orphans.TryGetValue(configDefinition, out string text))
                {
                    m_Orphans.Remove(configDefinition);
                    m_Binding = true;
                    try
                    {
                        entry.SetSerializedValue(text);
                    }
                    finally
                    {
                        m_Binding = false;
                    }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (m_Lock)
            {
                m_Orphans.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (m_Entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        m_Binding = true;
                        try
                        {
                            entry.SetSerializedValue(value);
                        }
                        finally
                        {
                            m_Binding = false;
                        }
                    }
                    else
                    {
                        m_Orphans[definition] = value;
                    }
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        // Sections in order, each "[Section]" then its entries: "## " description, type/default/range comments, "Key = value".
        public void Save()
        {
            lock (m_Lock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var all = m_Entries.Select(e => new KeyValuePair<ConfigDefinition, (ConfigEntryBase entry, string value)>(e.Key, (e.Value, e.Value.GetSerializedValue())))
                    .Concat(m_Orphans.Select(o => new KeyValuePair<ConfigDefinition, (ConfigEntryBase entry, string value)>(o.Key, (null, o.Value))));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (m_Owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + m_Owner.Name + " v" + m_Owner.Version);
                        writer.WriteLine("## Plugin GUID: " + m_Owner.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            item.Value.entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + item.Value.value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !m_Binding) Save();
        }
    }
}
