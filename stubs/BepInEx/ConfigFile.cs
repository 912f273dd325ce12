// Stand-in for BepInEx.Configuration.ConfigFile: binds typed entries to a .cfg file ([Section], "Key = value") and writes it on Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_bound = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; they are written back on Save.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> m_orphanOrder = new List<ConfigDefinition>();
        private readonly BepInPlugin m_owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the file again; bound entries take the file's values.</summary>
        public void Reload()
        {
            lock (m_lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (m_bound.TryGetValue(def, out entry))
                    {
                        entry.SetSerializedValue(value);
                        continue;
                    }
                    if (!m_orphans.ContainsKey(def)) m_orphanOrder.Add(def);
                    m_orphans[def] = value;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// This stub accepts any T and parses with Convert.ChangeType, whereas BepInEx's Bind
        /// throws an ArgumentException when its TomlTypeConverter cannot convert T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            lock (m_lock)
            {
                ConfigEntryBase existing;
                if (m_bound.TryGetValue(configDefinition, out existing))
                {
                    ConfigEntry<T> same = existing as ConfigEntry<T>;
                    if (same == null) throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                    return same;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                string stored;
                if (m_orphans.TryGetValue(configDefinition, out stored))
                {
                    entry.SetSerializedValue(stored);
                    m_orphans.Remove(configDefinition);
                    m_orphanOrder.Remove(configDefinition);
                }
                // A new binding is not written to disk here, whereas BepInEx saves the file after
                // binding when SaveOnConfigSet is true, its default.
                m_bound.Add(configDefinition, entry);
                m_entries.Add(entry);
                return entry;
            }
        }

        /// <summary>Writes every bound entry (grouped by section, in bind order) and any unclaimed values read from the file.</summary>
        public void Save()
        {
            lock (m_lock)
            {
                List<string> sections = new List<string>();
                foreach (ConfigEntryBase e in m_entries) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
                foreach (ConfigDefinition d in m_orphanOrder) if (!sections.Contains(d.Section)) sections.Add(d.Section);

                StringBuilder sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                    sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
                    sb.AppendLine();
                }
                foreach (string section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    sb.AppendLine();
                    foreach (ConfigEntryBase e in m_entries)
                    {
                        if (e.Definition.Section != section) continue;
                        if (e.Description != null && !string.IsNullOrEmpty(e.Description.Description))
                            sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue, e.SettingType));
                        sb.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                        sb.AppendLine();
                    }
                    foreach (ConfigDefinition d in m_orphanOrder)
                    {
                        if (d.Section != section) continue;
                        sb.AppendLine(d.Key + " = " + m_orphans[d]);
                        sb.AppendLine();
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // A null section or key becomes an empty string here; BepInEx throws for null and for
            // characters it does not allow in a section or key.
            Section = section ?? "";
            Key = key ?? "";
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string value);

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string value, Type type)
        {
            if (type == typeof(string)) return value ?? "";
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        /// <summary>Setting it changes the entry in memory; the file changes on ConfigFile.Save().</summary>
        public T Value
        {
            get { return m_value; }
            // Setting Value here only updates memory and raises no change event; in BepInEx the
            // setter raises SettingChanged and, with SaveOnConfigSet on by default, writes the
            // file.
            set { m_value = value; }
        }

        internal override string GetSerializedValue() { return Serialize(m_value, typeof(T)); }

        /// <summary>
        /// BepInEx logs a warning when a stored value cannot be parsed; this stub drops the failure
        /// silently.
        /// </summary>
        internal override void SetSerializedValue(string value)
        {
            // A value the type cannot read keeps the current one.
            try { m_value = (T)Deserialize(value, typeof(T)); } catch { }
        }
    }
}
