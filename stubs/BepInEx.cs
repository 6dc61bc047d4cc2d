/*
 * Stand-in for BepInEx, the mod loader that puts the plug-in on a GameObject. It holds what the
 * plug-in calls: the plug-in attributes, its logger, which writes each line to the console with its
 * level and source, and its config, kept in BepInEx/config/<plug-in GUID>.cfg under the working
 * folder as [Section] headers and key = value lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The GUID and flags are dropped in this stub, unlike BepInEx, whose attribute keeps them
        /// as DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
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
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Reads the values saved earlier, if the file exists.</summary>
        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#")) Section(section)[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>A value saved earlier wins over the default, which is saved when there is none.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The description is never written in this stub, unlike BepInEx, which saves it as a
            // comment above the key.
            if (!Section(section).ContainsKey(key)) Set(section, key, defaultValue);
            return new ConfigEntry<T>(this, section, key, (T)Convert.ChangeType(Section(section)[key], typeof(T), CultureInfo.InvariantCulture));
        }

        internal void Set(string section, string key, object value)
        {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, sections.SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(v => v.Key + " = " + v.Value)).Concat(new[] { "" })));
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!sections.TryGetValue(name, out var values)) sections.Add(name, values = new Dictionary<string, string>());
            return values;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string section, key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.value = value;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get { return value; }
            set { file.Set(section, key, this.value = value); }
        }
    }
}
