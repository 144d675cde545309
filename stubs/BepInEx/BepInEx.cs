// Stand-in for the mod loader (BepInEx): the plug-in base class with its logger, config and info,
// the plug-in and dependency attributes, the table of loaded plug-ins, config files and entries,
// and log sources. Chainloader.Load does the loader's part: it creates each plug-in class on its own
// game object, dependencies first, and lists it before its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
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
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Metadata == metadata) ?? new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            // The path is the bare file name, whereas BepInEx's base class places the plug-in's
            // config file in its config folder.
            Config = new ConfigFile(metadata.GUID + ".cfg", true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Creates every plug-in class of the assemblies, each after the plug-ins it depends on.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            Type[] plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
            HashSet<Type> done = new();
            void Create(Type type)
            {
                if (!done.Add(type)) return;
                // The flags are not read, and a GUID that names no plug-in is passed over, so a
                // missing hard dependency never stops a plug-in here; BepInEx skips such a
                // plug-in.
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    foreach (Type other in plugins.Where(p => p.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID))
                        Create(other);
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfo info = new() { Metadata = metadata, Location = type.Assembly.Location };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
            foreach (Type type in plugins) Create(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
        public string Section { get; }
        public string Key { get; }
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description;
        public string Description { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        /// <summary>
        /// Here saveOnInit is ignored and no file is read or written, so Bind always starts an
        /// entry at its default value; BepInEx's ConfigFile loads stored values from its file and
        /// writes entries back to it.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) => ConfigFilePath = configPath;
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>Every message goes to Logger.LogWritten, where the host prints or keeps it.</summary>
    public static partial class Logger
    {
        public static event Action<string, LogLevel, object> LogWritten;
        internal static void Write(string source, LogLevel level, object data) => LogWritten?.Invoke(source, level, data);
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Logger.Write(SourceName, LogLevel.Info, data);
        public void LogWarning(object data) => Logger.Write(SourceName, LogLevel.Warning, data);
        public void LogError(object data) => Logger.Write(SourceName, LogLevel.Error, data);
    }
}
