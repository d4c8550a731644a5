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
    public class ConfigDescription
    {
        internal readonly string Text;
        internal readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Text = description ?? string.Empty; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Describe() => $"# Acceptable value range: From {Converter.Write(min)} to {Converter.Write(max)}";
    }

    interface IConfigEntry
    {
        string Header { get; }
        string Serialized { get; }
        void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        readonly ConfigFile file;
        readonly ConfigDescription description;
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            this.file = file; this.description = description ?? new ConfigDescription(null);
            this.defaultValue = value = Clamp(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.Changed();
            }
        }
        T Clamp(T v) => description.AcceptableValues == null ? v : (T)description.AcceptableValues.Clamp(v);

        string IConfigEntry.Serialized => Converter.Write(value);
        void IConfigEntry.Deserialize(string text)
        {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // and keeps the old value.
            try { Value = (T)Converter.Read(text, typeof(T)); }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
        }
        string IConfigEntry.Header
        {
            get
            {
                var text = new StringBuilder();
                foreach (var line in description.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) text.Append("## ").AppendLine(line.TrimEnd('\r'));
                text.Append("# Setting type: ").AppendLine(typeof(T).Name).Append("# Default value: ").AppendLine(Converter.Write(defaultValue));
                if (description.AcceptableValues != null) text.AppendLine(description.AcceptableValues.Describe());
                return text.ToString();
            }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string Section, string Key), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();
        readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();
        bool loading;

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (entries)
            {
                if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
                entries[(section, key)] = entry;
                if (orphans.Remove((section, key), out var saved)) { loading = true; try { ((IConfigEntry)entry).Deserialize(saved); } finally { loading = false; } }
                Save();
                return entry;
            }
        }

        internal void Changed() { if (!loading) Save(); }

        public void Reload()
        {
            lock (entries)
            {
                loading = true;
                try
                {
                    orphans.Clear();
                    string section = string.Empty;
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue;
                        if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var id = (section, line[..eq].Trim());
                        var value = line[(eq + 1)..].Trim();
                        if (entries.TryGetValue(id, out var entry)) entry.Deserialize(value);
                        else orphans[id] = value;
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
                var rows = entries.Select(e => (Id: e.Key, e.Value.Serialized, Header: e.Value.Header))
                    .Concat(orphans.Select(o => (Id: o.Key, Serialized: o.Value, Header: string.Empty)));
                foreach (var group in rows.GroupBy(r => r.Id.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                    foreach (var row in group) text.Append(row.Header).Append(row.Id.Key).Append(" = ").AppendLine(row.Serialized).AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text.ToString());
            }
        }
    }

    static class Converter
    {
        internal static string Write(object value) => value switch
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
