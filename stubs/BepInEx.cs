/*
 * Stand-in for BepInEx, the plug-in loader, which can't run here: the attributes, paths, logger and
 * settings file that the plug-in calls. The settings file is a plain "[Section]" / "Key = Value"
 * text file that bound values are read from and written back to whenever one is set.
 */
using System;
using System.Collections.Generic;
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
        public string GUID { get; }
        public string Name { get; }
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string dependencyGUID, DependencyFlags flags)
        {
            DependencyGUID = dependencyGUID;
            Flags = flags;
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the host sets it, by default the working folder.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Prints straight to the console; BepInEx instead passes each message to its registered
        /// log listeners.
        /// </summary>
        void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                // A value line needs " = " with the spaces around it. BepInEx splits at the first
                // '=' and trims, so it also reads "Key=Value", which is skipped here.
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq > 0 && !line.StartsWith("#"))
                {
                    _values[section + "\n" + line.Substring(0, eq)] = line.Substring(eq + 3);
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_values.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (FormatException)
                {
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // Writes only each section, a "# " description line and the key. BepInEx's file also
            // carries a header plus setting-type and default-value comments.
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("# ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        T Clamp(T value)
        {
            return Description.AcceptableValues != null ? (T) Description.AcceptableValues.Clamp(value) : value;
        }

        internal override string GetSerializedValue() => TypeConverter.ToText(_value);
        internal override void SetSerializedValue(string text) => _value = Clamp((T) TypeConverter.FromText(text, typeof(T)));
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Accepts any pair of bounds, whereas BepInEx throws an ArgumentException unless the
        /// minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        /// <summary>True in the frame the main key went down while every modifier is held.</summary>
        public bool IsDown()
        {
            // Keys outside the shortcut are not checked here. In BepInEx, a shortcut is not down
            // while some other modifier key is held.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode) Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>Text forms of the setting types the plug-in binds.</summary>
    static class TypeConverter
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case Vector2 v: return FormattableString.Invariant($"{v.x}, {v.y}");
                default: return value.ToString();
            }
        }

        public static object FromText(string text, Type type)
        {
            try
            {
                if (type == typeof(bool)) return bool.Parse(text);
                if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(Vector2))
                {
                    string[] p = text.Split(',');
                    return new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
                }
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            }
            catch (Exception e) when (!(e is FormatException))
            {
                throw new FormatException(e.Message);
            }
            throw new FormatException("Unsupported setting type " + type);
        }
    }
}
