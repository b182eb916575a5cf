// Stand-in for BepInEx, the mod loader that hosts the plugin: plugin attributes, Paths, the
// chainloader, config files (<GUID>.cfg) and log sources. Plain: enough to load and run plugins.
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
    public static class Paths
    {
        /// <summary>
        /// The setter is public here and the path comes from the working directory, while BepInEx
        /// builds the config folder from its own root folder and gives the property a private
        /// setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// This stub has no overload that takes a minimum version, so a dependency's version is
        /// never checked, unlike BepInEx.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Type == GetType())
                   ?? new PluginInfo { Metadata = meta, Type = GetType() };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every plugin class of the given assemblies, dependencies first: Awake, then Start.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => new PluginInfo
                {
                    Type = t,
                    Metadata = t.GetCustomAttribute<BepInPlugin>(),
                    Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
                    Location = t.Assembly.Location,
                })
                .ToDictionary(i => i.Metadata.GUID);

            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (!seen.Add(info.Metadata.GUID)) return;
                foreach (var dep in info.Dependencies)
                    if (found.TryGetValue(dep.DependencyGUID, out var d)) Visit(d);
                order.Add(info);
            }
            foreach (var info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);

            foreach (var info in order)
            {
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                                                     && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {missing.DependencyGUID}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    var go = new GameObject(info.Metadata.GUID);
                    // Each plugin gets its own GameObject named after its GUID here, whereas
                    // BepInEx adds every plugin component to one shared manager object.
                    info.Instance = (BaseUnityPlugin)go.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e.InnerException ?? e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
            World.StartPending();
        }

        /// <summary>Forgets every loaded plugin (for a fresh run in the same process).</summary>
        public static void Reset() => PluginInfos.Clear();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check that the minimum lies below the maximum; BepInEx's constructor throws
        /// an ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        protected object ClampValue(object value) => Description?.AcceptableValues?.Clamp(value) ?? value;

        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void SetText(string text)
        {
            // A value that fails to parse is dropped silently and the entry keeps its old value,
            // while BepInEx logs a warning saying the value will be ignored.
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description) { _value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => _value;
            // The file is saved on every set, even when the value is unchanged, and no
            // SettingChanged event is raised; BepInEx returns early on an unchanged value, raises
            // SettingChanged, and saves only when SaveOnConfigSet is on.
            set { _value = (T)ClampValue(value); ConfigFile.Save(); }
        }
        /// <summary>
        /// Setting BoxedValue here stores the clamped value without saving, while BepInEx passes it
        /// through Value and so raises SettingChanged.
        /// </summary>
        public override object BoxedValue { get => Value; set => _value = (T)ClampValue(value); }
    }

    /// <summary>A settings file: "[Section]" lines, then "Key = value" lines; "#" lines are comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<(string, string)> _order = new List<(string, string)>();
        private Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out var text)) entry.SetText(text);
            _entries[(section, key)] = entry;
            _order.Add((section, key));
            Save();
            return entry;
        }

        public void Reload()
        {
            var read = new Dictionary<(string, string), string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            _read = read;
            foreach (var pair in _entries)
                if (read.TryGetValue(pair.Key, out var text)) pair.Value.SetText(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var w = new StringWriter();
            // Sections come out in the order they were first bound, with no header naming the
            // plugin; BepInEx writes that header when it knows the plugin and orders the sections
            // by name.
            foreach (var group in _order.GroupBy(k => k.Item1))
            {
                w.WriteLine("[" + group.Key + "]");
                w.WriteLine();
                foreach (var k in group)
                {
                    var e = _entries[k];
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description);
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + (e.DefaultValue is bool d ? (d ? "true" : "false") : Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)));
                    if (e.Description?.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine(k.Item2 + " = " + e.Text);
                    w.WriteLine();
                }
            }
            // values of the file that no Bind has asked for yet stay in it
            foreach (var group in _read.Keys.Where(k => !_entries.ContainsKey(k)).GroupBy(k => k.Item1))
            {
                w.WriteLine("[" + group.Key + "]");
                foreach (var k in group) w.WriteLine(k.Item2 + " = " + _read[k]);
                w.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every line written by any source, in order; also printed to the console.</summary>
        public static List<string> Lines { get; } = new List<string>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level}:{source}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Forwards Unity's log messages into the BepInEx log under the source "Unity Log".</summary>
    public class UnityLogSource
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Unity Log");

        internal static void Receive(string message, string stackTrace, LogType type) => OnUnityLogMessageReceived(message, stackTrace, type);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level = type switch
            {
                LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
                LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            Source.Log(level, message);
        }
    }
}
