// Stand-in for BepInEx's plug-in base, attributes, logging, config and chainloader, so the plug-ins run without it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored in this stub, whereas BepInEx records the dependency and
        /// refuses to load a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored in this stub, whereas BepInEx loads the plug-in only in the
        /// named process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;

        /// <summary>Stand-in: the host makes the info of a loaded plug-in with this.</summary>
        public static PluginInfo Of(BaseUnityPlugin plugin)
        {
            return new PluginInfo { Instance = plugin, Metadata = BaseUnityPlugin.MetadataOf(plugin.GetType()) };
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource _logger;
        ConfigFile _config;
        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(MetadataOf(GetType())?.Name ?? GetType().Name);
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (MetadataOf(GetType())?.GUID ?? GetType().FullName) + ".cfg"), true);

        protected BaseUnityPlugin() { Info = new PluginInfo { Instance = this, Metadata = MetadataOf(GetType()) }; }

        internal static BepInPlugin MetadataOf(Type t) => (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted at the working directory in this stub, whereas BepInEx roots it at the game's
        /// folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUID → loaded plug-in; the host fills it as it loads them.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Written straight to the console in this stub, whereas BepInEx hands each entry to its
        /// log listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object dflt, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = dflt; Description = desc ?? new ConfigDescription(""); }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception) { Console.WriteLine("[Warning:BepInEx] Config value of " + Definition.Key + " could not be read: " + text); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T dflt, ConfigDescription desc) : base(file, def, typeof(T), dflt, desc) { _value = dflt; }
        public T Value
        {
            get => _value;
            // Saves when SaveOnConfigSet is on, but this stub raises no SettingChanged event,
            // unlike BepInEx.
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    /// <summary>An ini-like file: "[Section]" headers, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text)) { _orphans.Remove(def); bool s = SaveOnConfigSet; SaveOnConfigSet = false; entry.SetSerializedValue(text); SaveOnConfigSet = s; }
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e)) { bool s = SaveOnConfigSet; SaveOnConfigSet = false; e.SetSerializedValue(value); SaveOnConfigSet = s; }
                else _orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Values.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section)) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static object Read(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
