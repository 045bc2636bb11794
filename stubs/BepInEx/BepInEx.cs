// Stand-in for the BepInEx mod loader, which doesn't run outside the game: the plugin attributes,
// BaseUnityPlugin with its Config and Logger, a config file in BepInEx/config/<GUID>.cfg under the
// current folder, and a log source that prints to the console. Loading plugins is the host's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx's attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>
    /// This stub's attribute keeps neither the dependency GUID nor the flags, while BepInEx's
    /// attribute exposes both as properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // the host loads dependencies first
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Value is read-only in this stub, while BepInEx's ConfigEntry also lets Value be set,
        /// which raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        readonly string path;
        // section -> key -> value as the file holds it
        readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<(string, string), string> descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = Section(line.Substring(1, line.Length - 2));
                else if (section != null && !line.StartsWith("#") && line.Contains("="))
                    section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        Dictionary<string, string> Section(string name)
        {
            if (!values.TryGetValue(name, out Dictionary<string, string> section))
                values[name] = section = new Dictionary<string, string>();
            return section;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            descriptions[(section, key)] = description;
            Dictionary<string, string> entries = Section(section);
            if (entries.TryGetValue(key, out string text))
            {
                try
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                }
            }
            string written = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            entries[key] = defaultValue is bool ? written.ToLowerInvariant() : written;
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (StreamWriter w = new StreamWriter(path))
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> section in values.Where(s => s.Value.Count > 0))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (KeyValuePair<string, string> entry in section.Value)
                    {
                        w.WriteLine();
                        if (descriptions.TryGetValue((section.Key, entry.Key), out string description))
                            w.WriteLine("## " + description);
                        // This stub writes only the description line above each entry, while
                        // BepInEx also writes the setting's type and default value as comment
                        // lines there.
                        w.WriteLine(entry.Key + " = " + entry.Value);
                    }
                    w.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub prints straight to the console, while BepInEx's log source raises an event
        /// that registered listeners, such as its console, pick up.
        /// </summary>
        void Log(string level, object data)
        {
            lock (this) Console.WriteLine($"[{level}:{SourceName}] {data}");
        }
    }
}
