// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class, its logger and its config file.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Unlike BepInEx, whose ConfigFile reads the file once when made and returns the same
        /// entry for a key bound again, this stub rereads the file on every Bind and gives a new
        /// entry each time.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var sectionLine = lines.FindIndex(line => line.Trim() == $"[{section}]");
            for (var i = sectionLine + 1; sectionLine >= 0 && i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
            {
                var parts = lines[i].Split(new[] { '=' }, 2);
                if (!lines[i].Trim().StartsWith("#") && parts.Length == 2 && parts[0].Trim() == key)
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }
            // A missing entry is written with its default, so that the user finds it and can edit it.
            var entry = $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}";
            if (sectionLine >= 0) lines.Insert(sectionLine + 1, entry);
            else lines.AddRange(new[] { $"[{section}]", entry, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only here; BepInEx's ConfigEntry also lets Value be set.
        /// </summary>
        public T Value { get; }
    }
}
