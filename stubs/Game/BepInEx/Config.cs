// Stand-in for BepInEx's configuration: a working ConfigFile in BepInEx's own file layout, with
// ranges that clamp, enums by name, SaveOnConfigSet and Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type type) { ValueType = type; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are ignored here; BepInEx's ConfigDescription keeps them in its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected object Clamp(object v) => Description.AcceptableValues?.Clamp(v) ?? v;
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is dropped silently here and the current value stays;
            // BepInEx also keeps the current value but logs a warning about it.
            try { BoxedValue = ConfigFile.Read(text, SettingType); } catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = (T)Clamp(defaultValue); }

        public T Value
        {
            get => value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                // Only a save follows a change here; BepInEx also raises SettingChanged on the
                // entry and on the file.
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                var text = line[(eq + 1)..].Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(text); else orphans[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Section and key are not checked here; BepInEx's Bind throws an ArgumentException
            // when they hold characters such as '=', '[' or ']'.
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.Remove(def, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Values.Select(e => (e.Definition, (ConfigEntryBase)e, (string)null))
                .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{section.Key}]\n\n");
                foreach (var (def, e, text) in section)
                {
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append($"## {e.Description.Description.Replace("\n", "\n## ")}\n");
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {Write(e.DefaultValue)}\n");
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (e.SettingType.IsEnum) sb.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                    }
                    sb.Append($"{def.Key} = {text ?? e.GetSerializedValue()}\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(v is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        /// <summary>
        /// Strings are read and written here without escaping, and other types go only through
        /// Convert.ChangeType; BepInEx's TomlTypeConverter escapes strings and has converters for
        /// more types, such as Unity vectors and colors.
        /// </summary>
        internal static object Read(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(bool) ? bool.Parse(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
