// Stand-in for BepInEx.Configuration: a real .cfg file (sections, "## description", type/default/range comments, key = value) bound to typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file whose entries are not bound (yet); they are written back as they were.</summary>
        private readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value for this key found in the file overrides the default; the file is then saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type gets a second entry in this stub; BepInEx
            // casts the entry it already holds and so throws an InvalidCastException.
            if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound)
            {
                return bound;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (orphans.TryGetValue((section, key), out string stored))
            {
                orphans.Remove((section, key));
                entry.SetSerializedValue(stored);
            }
            // This stub saves on every new bind, whatever SaveOnConfigSet holds; BepInEx saves
            // here only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.Find(e => e.Section == section && e.Key == key);
                if (entry != null)
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }
            foreach (string section in entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section}]");
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                {
                    sb.AppendLine();
                    e.WriteDescription(sb);
                    sb.AppendLine($"{e.Key} = {e.GetSerializedValue()}");
                }
                foreach (var o in orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine();
                    sb.AppendLine($"{o.Key.Key} = {o.Value}");
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>
        /// No SettingChanged event is raised in this stub, unlike BepInEx, which raises one for
        /// every changed setting.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && entries.Count > 0)
            {
                Save();
            }
        }

        internal static string Serialize(object value, Type type) =>
            value == null ? "" :
            type == typeof(bool) ? ((bool)value ? "true" : "false") :
            Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Deserialize(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) :
            type == typeof(string) ? text :
            Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        /// <summary>Text that doesn't parse as the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // Only these four exception types are swallowed, silently; BepInEx catches any
            // exception and logs a warning that the value is ignored.
            try
            {
                BoxedValue = ConfigFile.Deserialize(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n'))
                {
                    sb.AppendLine("## " + line.TrimEnd('\r'));
                }
            }
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigFile.Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // For a [Flags] enum BepInEx also writes a line saying that several values can be
                // set at once, separated by commas; this stub doesn't.
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        /// <summary>Setting clamps the value to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => value;
            // Assigning an equal value still saves in this stub; BepInEx returns early when the
            // clamped value equals the current one, so nothing is saved or raised.
            set
            {
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue, typeof(T)) + " to " + ConfigFile.Serialize(MaxValue, typeof(T));
    }
}
