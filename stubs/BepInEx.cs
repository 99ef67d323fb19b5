// Stand-in for BepInEx, the mod loader: the plug-in attributes and base class, the chainloader that
// loads the plug-in classes handed to it, settings files under BepInEx/config in the current folder,
// and logging to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// Both arguments are dropped here and nothing reads them. BepInEx keeps the guid and
        /// flags, loads a plug-in after its dependencies, and skips it when a hard dependency is
        /// absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // This path is relative to the current folder. BepInEx puts the file in its config
            // folder under the game's install folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Lists the plug-ins by guid, then adds each to the loader's lasting object, in order.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }

            PluginInfo[] infos = pluginTypes.Select(type => new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }).ToArray();

            foreach (PluginInfo info in infos)
            {
                PluginInfos[info.Metadata.GUID] = info;
            }

            for (int i = 0; i < infos.Length; i++)
            {
                log.LogInfo($"Loading [{infos[i].Metadata.Name} {infos[i].Metadata.Version}]");
                infos[i].Instance = (BaseUnityPlugin)manager.AddComponent(pluginTypes[i]);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: [Section] headers, then "Key = value" lines under their descriptions.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";

            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath).Select(line => line.Trim()) : new string[0])
            {
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// The entry already bound to that key, else the file's value when it holds one that reads as
        /// T, else the default; the file is then written with the entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(bound => bound.Section == section && bound.Key == key);

            if (entry != null)
            {
                return entry;
            }

            entry = new ConfigEntry<T>(this, section, key, defaultValue, description);

            if (read.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    // Only FormatException is caught, so an out-of-range number throws out of
                    // Bind. BepInEx falls back to the default on any conversion failure.
                    entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            entries.Add(entry);
            // Each Save leaves out keys that were read from the file but never bound. BepInEx
            // writes such unbound values back too.
            Save();

            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();

            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section).OrderBy(section => section.Key))
            {
                text.Append($"[{section.Key}]\n\n");

                foreach (ConfigEntryBase entry in section)
                {
                    text.Append($"## {entry.Description}\n# Setting type: {entry.SettingType.Name}\n")
                        .Append($"# Default value: {Format(entry.DefaultValue)}\n{entry.Key} = {Format(entry.BoxedValue)}\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public object DefaultValue { get; }

        public string Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, defaultValue, description) => value = defaultValue;

        /// <summary>
        /// Setting it writes the file.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                // Each set writes the file, even when the value is unchanged. BepInEx skips an
                // equal value and raises SettingChanged before it saves.
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue => value;
    }
}
