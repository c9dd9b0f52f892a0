/*
 * Stand-in for BepInEx 5, with only the members that the plug-in and the host program use: the
 * plug-in base class and attribute, the config folder, a log source that prints each line with its
 * level, and a settings file that is really read, checked and written. ConfigFile reads
 * <ConfigPath>/<GUID>.cfg when the plug-in is made; Bind takes the value typed there when it parses
 * and is acceptable, else the default stands, and then writes every bound entry back to the file.
 */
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the attribute's Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // Set by the host program before any plug-in is made.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made from the class's BepInPlugin attribute, as BepInEx does.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        // The values typed in the file, by section and key.
        readonly Dictionary<(string, string), string> _typed = new();
        readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2).Trim();
                else if (!l.StartsWith("#") && eq > 0) _typed[(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            // A typed value outside the acceptable values leaves the default here, whereas BepInEx
            // clamps it, a value past a range going to the nearer end.
            if (_typed.TryGetValue((section, key), out string text) && Parse(text, typeof(T), out object value)
                && (configDescription.AcceptableValues?.IsValid(value) ?? true))
                entry.Value = (T)value;
            // A second Bind of the same section and key adds another entry, so the file gets that
            // key twice; BepInEx instead returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        static bool Parse(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return !type.IsEnum || Enum.IsDefined(type, value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = null;
                return false;
            }
        }

        internal static string Text(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // Every bound entry, section by section, each with its description and what it accepts.
        void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Default value: " + Text(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add("# " + e.Description.AcceptableValues);
                    else if (e.DefaultValue is Enum) lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.DefaultValue.GetType())));
                    lines.Add($"{e.Key} = {Text(e.BoxedValue)}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = Value = defaultValue;
            Description = description;
        }

        /// <summary>
        /// Only this code can set Value; in BepInEx the setter is public and a change raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
        internal override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        public override bool IsValid(object value) => value is T t && _values.Contains(t);
        public override string ToString() => "Acceptable values: " + string.Join(", ", _values.Select(v => ConfigFile.Text(v)));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override bool IsValid(object value) => value is T t && _min.CompareTo(t) <= 0 && _max.CompareTo(t) >= 0;
        public override string ToString() => $"Acceptable value range: From {ConfigFile.Text(_min)} to {ConfigFile.Text(_max)}";
    }
}
