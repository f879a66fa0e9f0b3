// Stand-in for BepInEx.Configuration: the plug-in's .cfg file, its entries, descriptions, value ranges and change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin ownerMetadata;
        private readonly object ioLock = new object();
        private bool reloading;

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValues.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (ioLock)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    // A repeated bind with the same type returns the first entry and keeps its
                    // default and description.
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    // This stub throws ArgumentException for another type, whereas BepInEx casts
                    // the stored entry and so fails with InvalidCastException.
                    throw new ArgumentException("The setting " + definition + " is already bound with the type " + existing.SettingType.Name + ".");
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (orphanedEntries.TryGetValue(definition, out string text))
                {
                    orphanedEntries.Remove(definition);
                    // The value from the file is taken without a change event or a save. BepInEx
                    // sets it through SetSerializedValue, which raises the file's SettingChanged
                    // and saves when SaveOnConfigSet is on.
                    entry.ReadSerializedValue(text);
                }
                entries[definition] = entry;
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// Reads the file again: values of bound entries are set (raising SettingChanged where they change), the rest kept for later binds.
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            lock (ioLock)
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    read.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(equals + 1).Trim()));
                }
                orphanedEntries.Clear();
            }
            reloading = true;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in read)
                {
                    ConfigEntryBase entry;
                    lock (ioLock)
                    {
                        if (!entries.TryGetValue(pair.Key, out entry))
                        {
                            orphanedEntries[pair.Key] = pair.Value;
                            continue;
                        }
                    }
                    entry.SetSerializedValue(pair.Value);
                }
            }
            finally
            {
                reloading = false;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// Writes every entry (and every value read for a setting not bound yet) in BepInEx's .cfg format.
        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringBuilder();
                if (ownerMetadata != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(ownerMetadata.Name).Append(" v").Append(ownerMetadata.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(ownerMetadata.GUID).Append('\n');
                    text.Append('\n');
                }
                IEnumerable<ConfigDefinition> all = entries.Keys.Concat(orphanedEntries.Keys);
                foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.WriteDescription(text);
                            text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                        }
                        else
                        {
                            text.Append(definition.Key).Append(" = ").Append(orphanedEntries[definition]).Append('\n');
                        }
                        text.Append('\n');
                    }
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase changedSetting)
        {
            if (SaveOnConfigSet && !reloading)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedSetting));
        }
    }

    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub rejects only null. BepInEx also throws for section and key names that
            // contain characters such as =, [, ], quotes or line breaks, or that have leading or
            // trailing whitespace.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted here, so a range of 5 to 5 is allowed. BepInEx requires
            // the minimum to be strictly lower than the maximum and also rejects null bounds.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("The minimum value is greater than the maximum value.");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigValues.ToText(MinValue, typeof(T)) + " to " + ConfigValues.ToText(MaxValue, typeof(T));
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException("The acceptable values of " + definition + " are of type " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name + ".");
            }
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValues.ToText(BoxedValue, SettingType);

        /// Sets the value from its text in the file; text that does not convert is logged and leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigValues.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        internal abstract void ReadSerializedValue(string value);

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                text.Append("## ").Append(Description.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ConfigValues.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                // For a [Flags] enum this stub writes only the names, whereas BepInEx adds a line
                // saying that several values can be combined with commas.
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    public partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// Setting it clamps to the acceptable range; a changed value raises SettingChanged (here and on the file) and saves the file.
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value))
                {
                    return;
                }
                typedValue = value;
                // The entry's own event fires first, with the entry as sender and empty arguments.
                // In BepInEx it is raised from the file's SettingChanged handler, after the file's
                // event, with the file as sender and SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// Used when the entry is bound: takes the value from the file without raising change events.
        internal override void ReadSerializedValue(string value)
        {
            try
            {
                typedValue = ClampValue((T)ConfigValues.FromText(value, typeof(T)));
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// How each supported setting type is written to and read from the file.
    internal static partial class ConfigValues
    {
        /// <summary>
        /// Only these five kinds of setting are supported here. BepInEx's converter also handles
        /// the other numeric types such as double and long, and types such as Color and Vector3.
        /// </summary>
        public static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

        public static string ToText(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value);
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            throw new ArgumentException("Type " + type + " is not supported by the config system.");
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            throw new ArgumentException("Type " + type + " is not supported by the config system.");
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case '\\': result.Append('\\'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
