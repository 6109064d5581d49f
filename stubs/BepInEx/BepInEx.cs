// Stand-in for BepInEx 5's BepInEx assembly, which is not served by the package registry:
// only what DeckGlyphs calls, plus the console log and config file that BepInEx gives a plugin.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped here, while BepInEx's attribute keeps it as its Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the plugin's BepInPlugin attribute and gives it its log and its config file.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + " : " + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        /// <summary>
        /// saveOnInit is ignored here; a key reaches the file only when Bind adds its default.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) { _path = configPath; }

        /// <summary>Gives the value under [section] as `key = value`, else adds the default there.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string header = "[" + section + "]", current = null;
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (line.StartsWith("[")) current = line;
                else if (current == header && pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.AppendAllLines(_path, new[] { header, "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" });
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
