// Stands in for the BepInEx mod loader: the settings file (<GUID>.cfg) and its text form.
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
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Settings in bind order, read from and written to one .cfg file.</summary>
    public class ConfigFile
    {
        private readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> _entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for keys not bound yet; applied when bound, written back meanwhile.</summary>
        private readonly OrderedDictionary<ConfigDefinition, string> _orphans = new OrderedDictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Binding a key twice returns the first entry; a value the file holds replaces the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(configDefinition, entry);
            if (_orphans.Remove(configDefinition, out string text))
                try { entry.SetSerializedValue(text); } catch (Exception) { }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound settings take its values, the rest is kept for later.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            // Saving is held back while values are applied: the file already holds them.
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in _entries)
                if (_orphans.Remove(pair.Key, out string text))
                    try { pair.Value.SetSerializedValue(text); } catch (Exception) { }
            SaveOnConfigSet = save;
        }

        /// <summary>Writes every setting, sections in name order, entries in bind order.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            text.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n\n");
            IEnumerable<(ConfigDefinition Key, IEnumerable<string> Lines)> all =
                _entries.Select(e => (e.Key, e.Value.Comments().Append(e.Key.Key + " = " + e.Value.GetSerializedValue())))
                .Concat(_orphans.Select(o => (o.Key, Enumerable.Repeat(o.Key.Key + " = " + o.Value, 1))));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append("[" + section.Key + "]\n\n");
                foreach (var entry in section) text.Append(string.Join("\n", entry.Lines) + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>Setting values to and from their text in the file.</summary>
    internal static class TypeText
    {
        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
