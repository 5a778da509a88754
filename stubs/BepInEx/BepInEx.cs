// Stand-in for BepInEx: the plug-in base class and attribute, config entries kept in
// BepInEx/config/<GUID>.cfg under the working folder, and a log source that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub; BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        /// <summary>
        /// Each section and key's value as the file holds it, bound or not, in file order.
        /// </summary>
        private readonly Dictionary<(string section, string key), string> values = new();

        private readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('='))
                    values[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>
        /// Gives the one entry of this section and key: its stored value where that parses, else
        /// the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (values.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.value = (T)(typeof(T).IsEnum
                        ? Enum.Parse(typeof(T), text)
                        : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                }
            }

            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (var entry in entries.Values)
                values[(entry.Section, entry.Key)] = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
            var lines = new List<string>();
            foreach (var section in values.Keys.GroupBy(name => name.section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var name in section)
                {
                    if (entries.TryGetValue(name, out var entry))
                        lines.Add("# " + entry.Description.TrimEnd().Replace("\n", "\n# "));
                    lines.Add(name.key + " = " + values[name]);
                }

                lines.Add("");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue => value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogDebug(object data)
        {
            Console.WriteLine("[Debug  :" + sourceName + "] " + data);
        }
    }
}
