/*
 * Stand-in for BepInEx, the game's plug-in loader, which no registry here serves. It holds only
 * the members that the plug-in calls: the plug-in attributes, a BaseUnityPlugin that sets up its
 * logger, settings file and metadata from its BepInPlugin attribute, a logger that writes to the
 * console, and a settings file kept where BepInEx keeps it, under the working folder.
 */
using System;
using System.IO;
using System.Linq;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        /// <summary>BepInEx/config/GUID.cfg, as under the game's folder.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and source, as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) { Log("Error", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogInfo(object data) { Log("Info", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// An ini-like file: "[Section]" lines, "# " comments and "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
        }

        /// <summary>
        /// Reads the key under its section when the file has it; else takes the default and writes
        /// it to the file, with the description as a comment, for a user to change.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0];
            string current = null;
            foreach (var line in lines.Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Substring(line.IndexOf('=') + 1).Trim(), typeof(T)) };
            }

            // BepInEx writes booleans in lower case.
            var text = defaultValue is bool ? defaultValue.ToString().ToLowerInvariant() : defaultValue.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.AppendAllText(ConfigFilePath, "[" + section + "]\n# " + description + "\n" + key + " = " + text + "\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
