// Stand-in for BepInEx, the plug-in loader, which cannot be had here: only the members that the
// plug-in uses. Settings live in BepInEx/config/<guid>.cfg under the working folder, and log
// lines go to standard output.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object. In BepInEx the setter also raises
        /// SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path) => this.path = path;

        // The file's value where it has one; else the default, written under its section.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call rereads the file and returns a new entry. BepInEx instead keeps one entry
            // per section and key and returns that same entry on a second Bind.
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            string current = null;
            foreach (string line in lines)
            {
                string[] parts = line.Split('=', 2);
                if (line.StartsWith("["))
                {
                    current = line.Trim().Trim('[', ']');
                }
                else if (current == section && parts.Length == 2 && parts[0].Trim() == key)
                {
                    return new ConfigEntry<T>
                    {
                        Value = (T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture),
                    };
                }
            }

            int at = lines.IndexOf($"[{section}]");
            if (at < 0)
            {
                lines.Add($"[{section}]");
                at = lines.Count - 1;
            }
            int end = lines.FindIndex(at + 1, l => l.StartsWith("["));
            lines.InsertRange(end < 0 ? lines.Count : end, new[]
            {
                "", $"## {description}", $"# Default value: {defaultValue}", $"{key} = {defaultValue}",
            });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
