/*
 * Stand-in of the mod loader: the plugin attributes, the plugin base class with its logger and
 * settings file, and the loader's list of loaded plugins. A plugin enters that list under its GUID
 * as it is constructed; the host adds plugins as components, dependencies first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    /// <summary>Logger and Config are ready before Awake, named after the plugin's attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Chainloader.PluginInfos[info.GUID] = new PluginInfo();
        }
    }

    public class PluginInfo { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and the source's name.</summary>
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [section] headers and "key = value" lines, with "#" comments. Bind reads a
    /// value from it, and then writes the file back with every bound setting and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> _bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = Path.GetFullPath(path);
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The file's value when it has one that reads as T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_fromFile.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var text = new System.Text.StringBuilder();
            foreach (var group in _bound.GroupBy(b => b.section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var b in group)
                    text.Append("# ").Append(b.description).Append('\n').Append(b.key).Append(" = ")
                        .Append(Convert.ToString(b.value(), CultureInfo.InvariantCulture)).Append("\n\n");
            }
            File.WriteAllText(_path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
