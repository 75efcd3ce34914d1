// Stand-in for the BepInEx mod loader: the plug-in attributes, the logger and the config file,
// set up for a plug-in the way the loader does it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The arguments are dropped here; the real loader uses dependencies to order plug-in
        /// loading and to skip a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), true);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = value" lines; a key missing there keeps its default
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new();

        /// <summary>
        /// saveOnInit is ignored and nothing is ever written; in BepInEx a ConfigFile saves itself
        /// to disk, creating the file when it is absent.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                    values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            T value = values.TryGetValue(section + "." + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; internal set; }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
