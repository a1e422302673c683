// Stand-in for the BepInEx mod loader: the plug-in attribute, BaseUnityPlugin with its logger and config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console; BepInEx instead hands each message to its log listeners,
        /// such as its console and log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info:{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain field, so setting it saves nothing; in BepInEx, ConfigEntry.Value is a property
        /// whose setter raises SettingChanged and can save the file.
        /// </summary>
        public T Value;
    }

    // Lines "Key = value" under "[Section]"; "## " lines describe the setting below them.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), string> read = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string section, string key), Func<string>> entries = new Dictionary<(string, string), Func<string>>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains("=")) read[(section, line.Split('=')[0].Trim())] = line.Split('=')[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries[(section, key)] = () => string.Format(CultureInfo.InvariantCulture, "\n## {0}\n{1} = {2}\n", description, key, entry.Value);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(entries.GroupBy(e => e.Key.section).Select(g => $"[{g.Key}]\n" + string.Concat(g.Select(e => e.Value())) + "\n")));
        }
    }
}
