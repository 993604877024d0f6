// Stand-in for the BepInEx loader's plug-in base class, config files and log sources.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>Its log source, config file (BepInEx/config/GUID.cfg under the current folder) and
    /// location come from the class's BepInPlugin attribute and DLL.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), true);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// Writes straight to the console; in BepInEx a log source hands each message to the
        /// registered listeners instead.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get { return value; }
            // Every set saves the file here; BepInEx also raises SettingChanged.
            set { this.value = value; File.Save(); }
        }

        internal void Load(T v) { value = v; }
        internal override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    /// <summary>An ini-like file: [Section], the description as a # line, Key = Value.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0) saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The value saved in the file where there is one, else the default; then the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, which is written
            // twice on save; BepInEx returns the entry already bound.
            ConfigEntry<T> e = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description };
            e.Load(saved.TryGetValue(section + "." + key, out string s)
                ? (typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), s) : (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture))
                : defaultValue);
            entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are dropped;
        /// BepInEx keeps such orphaned entries.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter w = new StreamWriter(path))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + section.Key + "]");
                    w.WriteLine();
                    foreach (ConfigEntryBase e in section)
                    {
                        w.WriteLine("# " + e.Description);
                        w.WriteLine(e.Key + " = " + e.Text);
                        w.WriteLine();
                    }
                }
            }
        }
    }
}
