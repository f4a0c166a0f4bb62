/*
 * Stand-in for the mod loader's config files: a plain text file of "[Section]" headers, "## "
 * description lines, "# " type/default/range notes and "Key = value" lines (invariant culture,
 * bools as true/false). Loading reads the file's existing values, so a user's edit takes effect at
 * the next load; values not bound yet are kept and written back. Every Bind, and every Value
 * set that changes a value, writes the whole file again, sections and keys in name order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// ConfigFile keeps the text of keys not yet bound until a Bind with the same section and key
    /// passes it to the entry through SetText. Each entry holds its file so that a changed Value
    /// saves it, and the entry's AcceptableValueBase clamps every value it takes, whether from the
    /// default, the file or the setter.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<IConfigEntry> entries = new List<IConfigEntry>();
        private readonly Dictionary<(string Section, string Key), string> unbound = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int split = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && split > 0) unbound[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (unbound.Remove((section, key), out string text)) entry.SetText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var file = new StringBuilder();
            var blocks = entries.Select(e => (e.Section, e.Key, Text: e.Describe()))
                .Concat(unbound.Select(p => (p.Key.Section, p.Key.Key, Text: p.Key.Key + " = " + p.Value + "\n")));
            foreach (var section in blocks.GroupBy(b => b.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                file.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var block in section.OrderBy(b => b.Key, StringComparer.Ordinal)) file.Append(block.Text).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        internal static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Describe();
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private readonly ConfigDescription description;
        private readonly string section, key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.defaultValue = defaultValue;
            this.description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                file.Save();
            }
        }

        private T Clamp(T candidate) => description.AcceptableValues == null ? candidate : (T)description.AcceptableValues.Clamp(candidate);

        /// <summary>Takes a value read from the file; text that does not parse keeps the default.</summary>
        internal void SetText(string text)
        {
            // BepInEx reads enum settings by name, but Convert.ChangeType cannot turn text into an
            // enum, so such a setting throws InvalidCastException here, which this catch does not
            // handle.
            try { value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;

        string IConfigEntry.Describe()
        {
            var text = new StringBuilder();
            foreach (string line in (description.Description ?? "").Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            text.Append("# Setting type: ").Append(typeof(T).Name).Append('\n');
            text.Append("# Default value: ").Append(ConfigFile.ToText(defaultValue)).Append('\n');
            if (description.AcceptableValues != null) text.Append(description.AcceptableValues.Describe()).Append('\n');
            return text.Append(key).Append(" = ").Append(ConfigFile.ToText(value)).Append('\n').ToString();
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx rejects a range whose minimum is not below its maximum with an
        /// ArgumentException; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }
}
