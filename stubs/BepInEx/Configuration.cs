// Replacement for BepInEx, written from the mod's calls: config entries bound with defaults and limits, saved to and reloaded from a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description ?? string.Empty; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Text.Write(MinValue, typeof(T))} to {Text.Write(MaxValue, typeof(T))}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(null); }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal string Serialized => Text.Write(BoxedValue, SettingType);
        internal void Deserialize(string value)
        {
            try { BoxedValue = Text.Read(value, SettingType); }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
        }
        protected object Clamp(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => value = (T)Clamp(defaultValue);
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var v = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphans.Remove(definition, out var saved)) { loading = true; try { entry.Deserialize(saved); } finally { loading = false; } }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        internal void Changed() { if (SaveOnConfigSet && !loading) Save(); }

        public void Reload()
        {
            lock (entries)
            {
                loading = true;
                try
                {
                    orphans.Clear();
                    string section = string.Empty;
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue;
                        if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var definition = new ConfigDefinition(section, line[..eq].Trim());
                        var value = line[(eq + 1)..].Trim();
                        if (entries.TryGetValue(definition, out var entry)) entry.Deserialize(value);
                        else orphans[definition] = value;
                    }
                }
                finally { loading = false; }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var text = new StringBuilder();
                var rows = entries.Values.Select(e => (e.Definition, Value: e.Serialized, Entry: e))
                    .Concat(orphans.Select(o => (Definition: o.Key, o.Value, Entry: (ConfigEntryBase)null)));
                foreach (var group in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                    foreach (var (definition, value, entry) in group)
                    {
                        if (entry != null)
                        {
                            foreach (var line in entry.Description.Description.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                                text.Append("## ").AppendLine(line.TrimEnd('\r'));
                            text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                            text.Append("# Default value: ").AppendLine(Text.Write(entry.DefaultValue, entry.SettingType));
                            if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        text.Append(definition.Key).Append(" = ").AppendLine(value).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }

    static class Text
    {
        internal static string Write(object value, Type type) => value switch
        {
            null => string.Empty,
            string s => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r"),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Read(string text, Type type) =>
            type == typeof(string) ? Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", var c => c })
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
