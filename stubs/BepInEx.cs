// Stand-in for the BepInEx mod loader (BepInEx, .Configuration, .Logging, .Bootstrap): plug-in
// attributes, a logger that keeps its lines, a config file that stores bound values, and the
// loader's table of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped and nothing is stored. In BepInEx the attribute keeps the
        /// GUID and flags, and the loader refuses a plug-in whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = meta != null ? meta.GUID : GetType().Name;
            Logger = new Logging.ManualLogSource(meta != null ? meta.Name : guid);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Info = new PluginInfo { Metadata = meta, Instance = this };
            // The loader lists every plug-in it creates.
            Bootstrap.Chainloader.PluginInfos[guid] = Info;
        }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the loader (or a host) fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// There are only four levels, numbered 0 to 3. BepInEx's LogLevel is a flags enum that also
    /// has None, Fatal, Message and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public static event Action<LogLevel, string, string> Logged;
        public readonly List<string> Lines = new List<string>();
        void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Lines.Add(line);
            Logged?.Invoke(level, SourceName, data?.ToString());
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; } public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, string description) { ConfigFile = file; Definition = def; Description = description; }
        public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public string Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description) : base(file, def, description) { DefaultValue = defaultValue; value = defaultValue; }
        public T DefaultValue { get; }
        public T Value { get => value; set { this.value = value; ConfigFile.OnChanged(); } }
        public override object BoxedValue { get => value; set => Value = (T)Convert.ChangeType(value, typeof(T)); }
    }

    /// <summary>Keeps bound entries and writes them as "Section.Key = value" lines; a value already in the file wins over the default.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        /// <summary>
        /// saveOnInit is ignored, and the file is first written by the first Bind. BepInEx writes
        /// the file at once when it is absent and saveOnInit is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                    if (eq > 0) saved[line.Substring(0, eq)] = line.Substring(eq + 3);
                }
        }
        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            if (saved.TryGetValue(def.ToString(), out var text))
                try { entry.BoxedValue = Convert.ChangeType(text, typeof(T)); } catch (FormatException) { }
            Save();
            return entry;
        }

        internal void OnChanged() => Save();

        public void Save()
        {
            var lines = new List<string>();
            // The lines are flat "Section.Key = value" entries with no section headers or
            // descriptions. BepInEx writes [Section] blocks with plain "Key = value" lines, so a
            // real .cfg read back here matches no key and loses its values.
            foreach (var kv in entries) lines.Add(kv.Key + " = " + kv.Value.BoxedValue);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
