// Stand-in for BepInEx, the mod loader that the game runs under: the plug-in attribute and base
// class, a chainloader that finds plug-ins in an assembly and starts them on a GameObject, a
// config file that writes and reads a real .cfg file, and a console log source.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // In this stub, a class without the BepInPlugin attribute gets its type name as its
            // log source and config file name; BepInEx throws an InvalidOperationException for
            // such a class.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the host sets it from its --dir option.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>
            /// In this stub, each GUID maps to the plug-in instance itself; in BepInEx the values
            /// are PluginInfo records whose Instance holds the plug-in.
            /// </summary>
            public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();
            public static GameObject ManagerObject { get; private set; }

            /// <summary>Finds the plug-in classes in the assembly and adds each to the manager object.</summary>
            public static List<BaseUnityPlugin> Start(Assembly assembly)
            {
                if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
                var started = new List<BaseUnityPlugin>();
                // This stub takes plug-ins from one given assembly with no dependency ordering,
                // and a repeated GUID just overwrites the entry; BepInEx scans plug-in DLLs,
                // orders them by dependencies and skips duplicate GUIDs.
                foreach (Type t in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                    PluginInfos[meta.GUID] = plugin;
                    started.Add(plugin);
                }
                return started;
            }

            /// <summary>Forgets the started plug-ins, as a new process of the game would.</summary>
            public static void Reset() { PluginInfos.Clear(); ManagerObject = null; }
        }
    }

    namespace Logging
    {
        public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

        public class ManualLogSource
        {
            /// <summary>Where every log line goes; the console unless the host or a test points it elsewhere.</summary>
            public static Action<string> Sink = Console.WriteLine;
            public string SourceName { get; }
            public ManualLogSource(string sourceName) { SourceName = sourceName; }
            public void Log(LogLevel level, object data) => Sink($"[{level,-7}:{SourceName}] {data}");
            public void LogInfo(object data) => Log(LogLevel.Info, data);
            public void LogWarning(object data) => Log(LogLevel.Warning, data);
            public void LogError(object data) => Log(LogLevel.Error, data);
            public void LogDebug(object data) => Log(LogLevel.Debug, data);
        }
    }

    namespace Configuration
    {
        public sealed class ConfigDefinition
        {
            public string Section { get; }
            public string Key { get; }
            public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        }

        public sealed class ConfigDescription
        {
            public string Description { get; }
            public ConfigDescription(string description) { Description = description; }
        }

        public abstract class ConfigEntryBase
        {
            public ConfigDefinition Definition { get; protected set; }
            public ConfigDescription Description { get; protected set; }
            public object DefaultValue { get; protected set; }
            public abstract object BoxedValue { get; set; }
            public abstract Type SettingType { get; }
            internal string Serialized() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            internal void Parse(string text)
            {
                // Here a value that does not convert is dropped silently and the entry keeps its
                // current value; BepInEx also keeps the value but logs a warning.
                try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
        }

        public sealed class ConfigEntry<T> : ConfigEntryBase
        {
            private T _value;
            public event EventHandler SettingChanged;

            internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            {
                Definition = definition;
                Description = description;
                DefaultValue = defaultValue;
                _value = defaultValue;
            }

            public T Value
            {
                get => _value;
                set
                {
                    if (Equals(_value, value)) return;
                    _value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            public override object BoxedValue { get => Value; set => Value = (T)value; }
            public override Type SettingType => typeof(T);
        }

        /// <summary>A .cfg file: [Section] headers, "# " description lines and "Key = Value" lines.</summary>
        public sealed class ConfigFile
        {
            private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
            private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
            public string ConfigFilePath { get; }
            public bool SaveOnConfigSet { get; set; } = true;

            public ConfigFile(string path, bool saveOnInit)
            {
                ConfigFilePath = path;
                Reload();
                if (saveOnInit) Save();
            }

            public void Reload()
            {
                _fromFile.Clear();
                if (!File.Exists(ConfigFilePath)) return;
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
                foreach (var e in _entries)
                    if (_fromFile.TryGetValue((e.Definition.Section, e.Definition.Key), out string text)) e.Parse(text);
            }

            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
                Bind(section, key, defaultValue, new ConfigDescription(description));

            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
            {
                var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (existing != null) return existing;
                var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
                if (_fromFile.TryGetValue((section, key), out string text)) entry.Parse(text);
                entry.SettingChanged += (s, e) => { if (SaveOnConfigSet) Save(); };
                _entries.Add(entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }

            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using var w = new StreamWriter(ConfigFilePath);
                // This stub writes only bound entries, so keys read from the file but never bound
                // are lost on save, while BepInEx writes such orphaned entries back.
                foreach (var group in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
                {
                    w.WriteLine($"[{group.Key}]");
                    w.WriteLine();
                    foreach (var e in group)
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        w.WriteLine($"# Setting type: {e.SettingType.Name}");
                        w.WriteLine($"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}");
                        w.WriteLine($"{e.Definition.Key} = {e.Serialized()}");
                        w.WriteLine();
                    }
                }
            }
        }
    }
}
