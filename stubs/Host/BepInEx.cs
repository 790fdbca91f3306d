// Stand-in for the BepInEx mod loader: the plug-in base class with its Config and Logger, the
// loaded plug-in list, and a settings file that really loads and saves "[Section]" and
// "Key = value" lines, keeping values that nothing has bound yet as orphaned entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable from outside in this stub; in BepInEx the setter is private and the loader sets
        /// the path.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public static class Utility
    {
        public static Encoding UTF8NoBom { get; } = new UTF8Encoding(false);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>
    /// Empty in this stub, unlike BepInEx, whose PluginInfo carries the plug-in's metadata and
    /// instance.
    /// </summary>
    public class PluginInfo { }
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
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// No check of the section or key characters here; BepInEx rejects names containing
        /// characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {Convert(MinValue)} to {Convert(MaxValue)}";
        private static string Convert(T v) => string.Format(CultureInfo.InvariantCulture, "{0}", v);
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

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A value that can't be read leaves the setting as it was.
        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning when a value cannot be parsed; this stub drops it silently.
            try { BoxedValue = Deserialize(value.Trim(), DefaultValue.GetType()); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        public void WriteDescription(StreamWriter writer)
        {
            foreach (string line in (Description?.Description ?? "").Split('\n'))
                writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + DefaultValue.GetType().Name);
            writer.WriteLine("# Default value: " + Serialize(DefaultValue));
            if (Description?.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }

        private static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private static object Deserialize(string text, Type type)
        {
            // Only bool, float and enum settings are readable here; BepInEx also converts types
            // such as int and string.
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new ArgumentException("Unsupported setting type " + type.Name);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => Entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // Values go to the settings bound so far; the rest wait as orphaned entries.
        private void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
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
                    if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using var writer = new StreamWriter(ConfigFilePath, false, Utility.UTF8NoBom);
                // BepInEx begins the file with lines naming the owning plug-in and its GUID; this
                // stub keeps the owner metadata but writes no such header.
                var all = Entries.Select(e => (def: e.Key, entry: e.Value, val: e.Value.GetSerializedValue()))
                                 .Concat(OrphanedEntries.Select(e => (def: e.Key, entry: (ConfigEntryBase)null, val: e.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var x in section)
                    {
                        writer.WriteLine();
                        x.entry?.WriteDescription(writer);
                        writer.WriteLine(x.def.Key + " = " + x.val);
                    }
                    writer.WriteLine();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value left in the file for this setting is taken from the orphaned entries.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (Entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
                Entries[def] = entry;
                if (OrphanedEntries.TryGetValue(def, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(def);
                }
                Save();
                return entry;
            }
        }
    }
}
