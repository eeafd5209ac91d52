// Small working replacement for the BepInEx mod loader: plugin metadata, the plugin base class,
// console logging and a config file that is really read and written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the plugin's metadata, as the loader does before Awake.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        /// <summary>Reads the values of an existing file: [section] headers and key = value lines.</summary>
        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry's value is the one stored in the file when the file has it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = _stored.TryGetValue((section, key), out var text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(section, key, description) { Value = value };
            // A second Bind of the same section and key replaces the entry in this stub, whereas
            // BepInEx returns the entry it already holds.
            _entries[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.Values.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var entry in section) text.AppendLine("## " + entry.Description).AppendLine($"{entry.Key} = {entry.BoxedValue}");
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description) : base(section, key, description) { }
        /// <summary>
        /// Setting Value only stores it in memory and the file changes only when Save is called,
        /// whereas BepInEx's ConfigFile by default writes the file on every change.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}
