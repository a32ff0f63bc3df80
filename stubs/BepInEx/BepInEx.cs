// Stand-in for the BepInEx mod loader: the plugin base class, its attributes, the loaded-plugin
// table, an in-memory config file and a log source that writes to the console. Only what the mod
// calls, plus the loader's own part (registering a plugin when it is created).
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The dependency GUID and flags are ignored and not stored, unlike BepInEx, whose
        /// attribute keeps them for the loader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }

    /// <summary>Reads its BepInPlugin attribute, gets its log source and config, and registers itself with the loader.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Missing BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            // This config lives only in memory, unlike BepInEx, which backs it with a .cfg file
            // named after the plugin GUID.
            Config = new ConfigFile();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo(metadata, this);
        }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string key, string description) { Key = key; Description = description; }
        public string Key { get; }
        public string Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(string key, T defaultValue, string description) : base(key, description) => Value = defaultValue;
        public T Value { get; set; }
    }

    /// <summary>An in-memory config file: one entry per section and key.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(key, defaultValue, description);
            _entries[(section, key)] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Messages are written straight to the console, unlike BepInEx, which passes them to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
