// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its config file
// (BepInEx/config/<GUID>.cfg under the working directory: read when entries are bound, values
// kept within their acceptable range, saved when a value is set) and its log source, which
// prints "[Info   : Name] text" lines to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output. BepInEx instead hands each entry to its registered
        /// log listeners, which decide where the entry goes and how it is formatted.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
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
        /// <summary>
        /// There is no check on the bounds here. BepInEx throws an ArgumentException when minValue
        /// is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public object DefaultValue;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
        public Type SettingType;

        internal static string Write(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        internal object Read(string s)
        {
            if (SettingType == typeof(string)) return s;
            if (SettingType.IsEnum) return Enum.Parse(SettingType, s.Trim(), true);
            return Convert.ChangeType(s.Trim(), SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file) { _file = file; SettingType = typeof(T); }

        public T Value
        {
            get => _value;
            set
            {
                var v = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T v) => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// This always makes a new entry, so binding the same section and key twice gives two
        /// entries and two lines in the saved file. BepInEx returns the entry already bound for
        /// that pair.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var e = new ConfigEntry<T>(this) { Section = section, Key = key, DefaultValue = defaultValue, Description = description ?? new ConfigDescription("") };
            T v = defaultValue;
            if (_read.TryGetValue((section, key), out var s))
                try { v = (T)e.Read(s); } catch (Exception) { v = defaultValue; }
            e.Load(v);
            _entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file under keys that were never
        /// bound are dropped on the next save. BepInEx keeps such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            var w = new StringWriter();
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + g.Key + "]");
                w.WriteLine();
                foreach (var e in g)
                {
                    w.WriteLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    if (e.SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    w.WriteLine(e.Key + " = " + ConfigEntryBase.Write(e.BoxedValue));
                    w.WriteLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
