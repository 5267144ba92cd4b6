// Stand-in for BepInEx's configuration: a .cfg file of [Section] and "Key = value" lines. Bind
// reads a key's value from the file when it is there, else writes the default into it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        /// <summary>
        /// Binding the same section and key twice adds a second entry to this list, which then
        /// appears twice in the saved file; BepInEx's Bind instead returns the entry already bound
        /// for that key.
        /// </summary>
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "Section.Key".</summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public IList<ConfigEntryBase> Entries { get { return entries.AsReadOnly(); } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = saved.TryGetValue(section + "." + key, out text) ? (T)ConfigEntryBase.Parse(typeof(T), text) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder output = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                output.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                    output.Append("\n## ").Append(entry.Description).Append("\n# Default value: ").Append(entry.Serialize(entry.DefaultValue))
                        .Append('\n').Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                output.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, output.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public string Description { get; private set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Serialize(BoxedValue);
        }

        /// <summary>Sets the value from its text, as a configuration screen would; saved, and SettingChanged raised.</summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = Parse(SettingType, value);
        }

        internal static object Parse(Type type, string value)
        {
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        internal string Serialize(object value)
        {
            string text = TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(value);
            return value is bool ? text.ToLowerInvariant() : text;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            this.value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                // This stub stores, saves and raises SettingChanged even when the new value equals
                // the old one; BepInEx's setter returns early on an equal value, so it neither
                // saves nor raises the event then.
                this.value = value;
                ConfigFile.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
