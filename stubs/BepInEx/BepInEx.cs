// Stand-in for the BepInEx mod loader: only the members TalmeVik API and its host call. It is not
// BepInEx: the preloader runs each patcher's Initialize, the chainloader creates the plugins, and
// the config files are plain "[Section]" and "Key = value" lines.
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin type without the BepInPlugin attribute fails here on meta.GUID with a
            // NullReferenceException, where BepInEx refuses it with an error that names the
            // missing attribute.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = meta };
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }

        internal static void SetRoot(string root)
        {
            root = Path.GetFullPath(root);
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
            PatcherPluginPath = Path.Combine(root, "patchers");
        }
    }
}

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        /// <summary>Points the paths at <paramref name="bepInExRoot"/> and runs every patcher's Initialize.</summary>
        public static void Run(string bepInExRoot)
        {
            Paths.SetRoot(bepInExRoot);
            if (!Directory.Exists(Paths.PatcherPluginPath)) return;
            foreach (string file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // Only a patcher's Initialize is run here. Its Patch and Finish methods are never
                // called and no game assembly is changed, whereas BepInEx hands each target
                // assembly to Patch.
                foreach (Type t in Chainloader.Load(file).GetTypes())
                {
                    if (t.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) == null) continue;
                    try { t.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null); }
                    catch (TargetInvocationException e) { Console.WriteLine("[Error  :Preloader] " + t.FullName + ": " + e.InnerException); }
                }
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plugin dll under the plugin path and creates its plugins, in GUID order.</summary>
        public static void Start()
        {
            var found = new List<(Type Type, BepInPlugin Meta)>();
            // Every dll is loaded before any is read, so one that references another plugin's dll finds it wherever it lies.
            foreach (Assembly assembly in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Select(Load).ToList())
            {
                foreach (Type t in assembly.GetTypes())
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)) found.Add((t, meta));
                }
            }
            // Plugins are ordered by GUID alone and BepInDependency attributes are not read.
            // BepInEx loads a plugin after the plugins it depends on and skips one whose hard
            // dependency is missing.
            found.Sort((a, b) => string.Compare(a.Meta.GUID, b.Meta.GUID));
            foreach (var p in found) PluginInfos[p.Meta.GUID] = new PluginInfo { Metadata = p.Meta };
            var manager = new GameObject("BepInEx_Manager");
            foreach (var p in found)
            {
                try { manager.AddComponent(p.Type); }
                catch (Exception e) { Console.WriteLine("[Error  :BepInEx] " + p.Meta.GUID + ": " + (e.InnerException ?? e)); }
            }
        }

        /// <summary>An assembly already loaded under the file's name is used as it is, not loaded twice.</summary>
        internal static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(file);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;

        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Setting a new value saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Any change saves the whole file at once and raises no SettingChanged event,
                // which BepInEx raises on each change.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.Save();
            }
        }

        internal ConfigEntry(T value)
        {
            _value = value;
        }

        internal override string Serialized => _value is bool b
            ? (b ? "true" : "false")
            : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>What the file said, by "section/key"; kept for keys not bound yet.</summary>
        private readonly Dictionary<string, (string Section, string Key, string Value)> _saved = new Dictionary<string, (string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in System.IO.File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    {
                        string key = line.Substring(0, line.IndexOf('=')).Trim();
                        _saved[section + "/" + key] = (section, key, line.Substring(line.IndexOf('=') + 1).Trim());
                    }
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>The entry for section and key, read from the file where it has one; the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase had = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (had != null) return (ConfigEntry<T>)had;
            T value = defaultValue;
            if (_saved.TryGetValue(section + "/" + key, out var saved))
            {
                // Only a FormatException is caught here. A stored number out of range for T throws
                // an OverflowException out of Bind, where BepInEx logs a warning and keeps the
                // default.
                try { value = (T)Convert.ChangeType(saved.Value, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(value) { Definition = new ConfigDefinition(section, key), Description = description, File = this };
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var rows = _saved.Values.Select(s => (s.Section, s.Key, s.Value, Description: (string)null))
                .Where(s => !_entries.Any(e => e.Definition.Section == s.Section && e.Definition.Key == s.Key))
                .Concat(_entries.Select(e => (e.Definition.Section, e.Definition.Key, Value: e.Serialized, e.Description)));
            foreach (var group in rows.GroupBy(r => r.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var r in group)
                {
                    if (!string.IsNullOrEmpty(r.Description)) lines.Add("## " + r.Description);
                    lines.Add(r.Key + " = " + r.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
