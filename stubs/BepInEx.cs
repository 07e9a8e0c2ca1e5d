/*
 * Stand-in for BepInEx 5, the mod loader that loads the plugins inside the game. Only the members
 * the plugins and the example host use: the plugin base class and attribute, the config file and
 * its entries, log sources, the list of loaded plugins and the loader's folders. The host sets the
 * folders and fills Chainloader.PluginInfos.
 */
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
        /// The version argument is dropped in this stub; BepInEx's attribute parses it into a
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
        public static string PluginPath { get; set; } = "BepInEx/plugins";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogFatal(object data) => Write("Fatal", data);
        public void LogMessage(object data) => Write("Message", data);

        /// <summary>
        /// Prints straight to standard output; in BepInEx a source's messages go through its log
        /// listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Text as written in the file: invariant numbers, lowercase booleans, enum names.</summary>
        public string GetSerializedValue() => BoxedValue is bool b
            ? (b ? "true" : "false")
            : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a new value clamps it, saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>
        /// Text that can't be parsed throws here, which the host's set command catches; BepInEx's
        /// SetSerializedValue catches it itself, logs a warning and keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            Value = typeof(T).IsEnum
                ? (T)Enum.Parse(typeof(T), value.Trim(), true)
                : (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }

        private T ClampValue(T value) =>
            Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>
    /// A text file of "[Section]" headers, "## description" lines and "Key = value" lines. Values
    /// read from the file wait there until an entry is bound under the same section and key.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key)
            ?? throw new KeyNotFoundException($"[{section}] {key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var saved))
            {
                try { entry.SetSerializedValue(saved); }
                catch (Exception) { }   // an unreadable value keeps the default
            }
            Save();
            return entry;
        }

        public void Clear()
        {
            _entries.Clear();
            _fileValues.Clear();
        }

        /// <summary>Reads the file again and gives bound entries the values it holds.</summary>
        public void Reload()
        {
            _fileValues.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;

            string section = string.Empty;
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    _fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            foreach (var entry in _entries.ToList())
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out var saved))
                    entry.SetSerializedValue(saved);
            }
        }

        /// <summary>
        /// Writes only each entry's description and value; BepInEx also writes comment lines giving
        /// each entry's type and default value.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                {
                    lines.Add(string.Empty);
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                lines.Add(string.Empty);
            }
            System.IO.File.WriteAllText(ConfigFilePath, string.Join("\n", lines));
        }
    }
}
