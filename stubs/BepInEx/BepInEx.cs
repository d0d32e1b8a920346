// Small working replacement for the BepInEx loader: plugin attribute and base class, config files,
// log sources, and the loader that creates every plugin of the assemblies in BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads the assemblies in the game folder's BepInEx/plugins and creates each [BepInPlugin]
        /// class on one GameObject kept across scene loads.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string gameRootPath)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRootPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugins = new List<BaseUnityPlugin>();
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception e) { log.LogError($"Could not load '{file}': {e.Message}"); continue; }
                // Every matching type is created in the order its file and type are found. Unlike
                // BepInEx, nothing here orders plugins by their BepInDependency attributes, and a
                // second plugin with the same GUID is not skipped.
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        private T _value;

        public T Value
        {
            get => _value;
            set { _value = value; file.Save(); }
        }

        internal void SetSilently(T value) => _value = value;
        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A config file: a value stored in the file wins over the default, binding a key again returns its
    /// entry, and every change writes the file with each entry under its [Section].
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The lookup only finds entries bound with the same T. Binding a key again with
            // another type therefore adds a second entry, and a second line under the same key in
            // the file. BepInEx keeps a single entry per section and key.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.section == section && e.key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { file = this, section = section, key = key, description = description };
            entry.SetSilently(defaultValue);
            if (_stored.TryGetValue((section, key), out var text))
            {
                // Stored text that fails to convert leaves the default in place without a word.
                // BepInEx also keeps the default, but logs a warning that the value could not be
                // parsed.
                try { entry.SetSilently((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text)); }
                catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    // Each entry gets only its description line. BepInEx also writes the setting's
                    // type and its default value as # comments above the key.
                    sb.Append("## ").AppendLine(e.description);
                    sb.Append(e.key).Append(" = ").AppendLine(e.Serialized).AppendLine();
                }
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
