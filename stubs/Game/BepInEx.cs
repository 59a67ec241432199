// Plain stand-in for the mod loader (BepInEx): the plugin base class and its attributes, the
// folders, the .cfg file with its entries, and the log. Written from Skald's calls; it does the
// loader's work in a plain form so the plugin can run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the raw string in this stub, while BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }
    }

    /// <summary>The folders the loader works in; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
        public static string PluginPath { get; set; } = "";
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// A plugin as the loader sees it. The loader fills Info and opens the plugin's own .cfg,
    /// named after its GUID, before Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Info, Config and Logger stay null until Attach runs, while in BepInEx the base
        /// constructor fills all three.
        /// </summary>
        public PluginInfo Info { get; private set; }
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        /// <summary>What the loader does between creating the component and calling Awake.</summary>
        public void Attach(string location)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = location, Metadata = meta };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line any source writes, already formatted; the host prints them.</summary>
        public static event Action<string> Written;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Written?.Invoke("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not check that the minimum is below the maximum, unlike BepInEx, whose
        /// constructor throws when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string Describe() => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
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
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting a value here neither raises a change event nor saves the file, while BepInEx
            // by default writes the file on each change.
            set => _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A .cfg file: "[Section]", then "Key = value" lines, each entry's description above it as
    /// "## " comments. Values saved in the file win over the defaults; the file is rewritten with
    /// every entry after each Bind.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A second Bind of the same section and key makes and lists a new entry here, so Save
            // writes that key twice. BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_saved.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (Exception) { /* an unreadable value keeps the default, as the loader does */ }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        foreach (string line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null)
                        sb.Append("# Acceptable value range: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
            }
            // Entries read from the file that nothing has bound yet are kept as they were.
            foreach (var pair in _saved)
            {
                string[] parts = pair.Key.Split('\n');
                if (_entries.Any(e => e.Section == parts[0] && e.Key == parts[1])) continue;
                sb.Append('[').Append(parts[0]).Append("]\n").Append(parts[1]).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        private static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new NotSupportedException(type.Name);
        }
    }

    /// <summary>A key with optional modifiers, saved as "F10" or "F10 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        public UnityEngine.KeyCode MainKey { get; }
        public UnityEngine.KeyCode[] Modifiers { get; }

        public KeyboardShortcut(UnityEngine.KeyCode mainKey, params UnityEngine.KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new UnityEngine.KeyCode[0];
        }

        /// <summary>Pressed this frame, with every modifier held.</summary>
        public bool IsDown()
        {
            if (!UnityEngine.Input.GetKeyDown(MainKey)) return false;
            foreach (var m in Modifiers ?? new UnityEngine.KeyCode[0])
                if (!UnityEngine.Input.GetKey(m)) return false;
            return true;
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that does not parse throws here, and Bind then keeps the default. BepInEx
            // instead logs the error and returns an empty shortcut.
            var keys = text.Split('+').Select(k => (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() =>
            string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new UnityEngine.KeyCode[0]));
    }
}
