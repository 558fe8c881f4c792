// Stand-in for the BepInEx plug-in loader: the plug-in attribute, its base class with a
// settings file (BepInEx.Configuration) and a log source that writes to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>
    /// Here ConfigPath is a plain settable field; in BepInEx it is a property that the loader sets
    /// itself.
    /// </summary>
    public static class Paths
    {
        /// <summary>Folder of the plug-ins' settings files; the host sets it.</summary>
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; private set; }
        public ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public T Value { get { return _value; } set { _value = value; _file.Save(); } }
        public override string Text { get { return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture); } }
    }

    /// <summary>An ini-style file: "[Section]" lines, then "Key = value" lines, "#" for comments.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry here, and Save writes both.
        /// BepInEx instead returns the entry already bound. A value that fails to convert silently
        /// falls back to the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (_read.TryGetValue(section + "." + key, out text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            List<string> lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group) { lines.Add("## " + e.Description); lines.Add(e.Key + " = " + e.Text); lines.Add(""); }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This writes straight to the console; BepInEx sends log events to its registered
        /// listeners.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
    }
}
