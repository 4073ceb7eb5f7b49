// Stand-in for BepInEx, the plug-in loader: only the members this plug-in calls. Config values
// are kept in memory and written to a plain "key = value" file; logs go to the console.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// Written is this stub's own hook; BepInEx's ManualLogSource reports through its LogEvent
        /// event instead.
        /// </summary>
        public static event Action<string> Written;
        private void Write(string level, object data)
        {
            string line = "[" + level + ": " + _name + "] " + data;
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx's constructor throws when min is not below max; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max) { Min = min; Max = max; }
        public T Min { get; }
        public T Max { get; }
        public override object Clamp(object v) => ((T)v).CompareTo(Min) < 0 ? Min : ((T)v).CompareTo(Max) > 0 ? Max : v;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _range;
        private T _value;
        internal ConfigEntry(ConfigFile file, T value, AcceptableValueBase range)
        {
            _file = file; _range = range; _value = value;
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (_range != null) value = (T)_range.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override string ToString() => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<(string key, object entry)> _entries = new List<(string, object)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq > 0) _saved[line.Substring(0, eq)] = line.Substring(eq + 3);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Keys are matched against single "section.key = value" lines, while BepInEx's files
            // put each key under a [Section] heading.
            string full = section + "." + key;
            T value = defaultValue;
            if (_saved.TryGetValue(full, out string text))
            {
                try { value = (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, value, description?.AcceptableValues);
            _entries.Add((full, entry));
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var (key, entry) in _entries) lines.Add(key + " = " + entry);
            File.WriteAllLines(_path, lines);
        }
    }
}
