// Stand-in for the BepInEx plug-in loader (not the loader): plug-in attributes, the config file,
// the log, and Chainloader.LoadPlugin, the loader's step that checks a plug-in's hard dependencies,
// lists it in PluginInfos and adds it to the manager object so that Unity runs its Awake.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Chainloader
    {
        private static GameObject s_manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            foreach (BepInDependency dependency in type.GetCustomAttributes(typeof(BepInDependency), true))
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0 || PluginInfos.ContainsKey(dependency.DependencyGUID)) continue;
                Console.WriteLine("[Error  :BepInEx] Skipping " + metadata.Name + ": missing hard dependency " + dependency.DependencyGUID);
                return null;
            }
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            if (s_manager == null) s_manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)s_manager.AddComponent(type);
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
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: "[Section]" headers and "Key = Value" lines, read at each Bind, written by Save.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (ReadFile().TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            m_entries[(section, key)] = entry;
            return entry;
        }

        /// <summary>Settings in the file that nothing has bound are kept, as BepInEx keeps them.</summary>
        public void Save()
        {
            var values = ReadFile();
            foreach (var pair in m_entries) values[pair.Key] = pair.Value.GetSerializedValue();
            var text = new StringBuilder();
            foreach (var section in values.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var pair in values.Where(p => p.Key.Item1 == section))
                {
                    // Only the description is written here; BepInEx also writes "# Setting type"
                    // and "# Default value" comment lines for each entry.
                    if (m_entries.TryGetValue(pair.Key, out var entry) && entry.Description != null) text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine(pair.Key.Item2 + " = " + pair.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(m_path)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(m_path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) { m_value = defaultValue; Description = description; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                // Setting a value here only raises SettingChanged; in BepInEx, the owning
                // ConfigFile also saves itself when SaveOnConfigSet is true, which it is by
                // default.
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Convert.ToString writes a bool as "True" or "False", whereas BepInEx writes "true" or
        /// "false".
        /// </summary>
        internal override string GetSerializedValue() => Convert.ToString(m_value, CultureInfo.InvariantCulture);

        // An unreadable value keeps the default, as BepInEx does.
        internal override void SetSerializedValue(string text)
        {
            try { m_value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values are dropped in this stub, so nothing limits or clamps a value,
        /// unlike BepInEx, which keeps them on the description and applies them to the entry's
        /// value.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase { }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        /// <summary>
        /// Only a single key name is parsed, and bad text throws; BepInEx also reads "+"-joined
        /// modifier keys and returns an empty shortcut instead of throwing.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
    }
}
