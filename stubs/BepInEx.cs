// Stand-in for BepInEx, the plugin loader: BaseUnityPlugin with its Config and Logger, the plugin
// attributes, Chainloader.PluginInfos and the loader itself (Chainloader.Load), an in-memory
// ConfigFile whose entries keep their AcceptableValueRange, and a ManualLogSource that writes to
// the console.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata == null ? GetType().Name : metadata.Name);
            // Config here lives in memory only and is never read from or written to disk. BepInEx,
            // by contrast, backs a plugin's ConfigFile with a .cfg file named after its GUID in
            // the config folder.
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>
        /// Loads one plugin type as BepInEx would: reads its [BepInPlugin], skips it when a hard
        /// dependency is not loaded or an incompatible plugin is, registers it in PluginInfos and
        /// creates it as a component so that its Awake runs. Returns null when skipped.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) return null;
            var missing = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID)
                .Concat(type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>()
                .Where(i => PluginInfos.ContainsKey(i.IncompatibilityGUID)).Select(i => "no " + i.IncompatibilityGUID)).ToList();
            if (missing.Count > 0)
            {
                Console.WriteLine("[Warning:   BepInEx] Skipping " + metadata.Name + ": needs " + string.Join(", ", missing));
                return null;
            }
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos.Add(metadata.GUID, info);
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check the bounds; BepInEx throws ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        T value;
        internal ConfigEntry(ConfigDescription description, T defaultValue) { Description = description; Value = defaultValue; }
        public ConfigDescription Description { get; }
        public T Value
        {
            get { return value; }
            set { this.value = Description == null || Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            object entry;
            if (!entries.TryGetValue(section + "." + key, out entry))
                entries.Add(section + "." + key, entry = new ConfigEntry<T>(configDescription, defaultValue));
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogError(object data) { Write("Error", data); }
        /// <summary>
        /// Writes straight to the console. In BepInEx, a log source passes its messages to the
        /// registered log listeners, which decide where they go.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(8) + ":" + SourceName + "] " + data); }
    }
}
