// Stand-in for the game's mod loader (BepInEx): only the members the plug-in uses, set by the host.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; set; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // This stub writes messages straight to the console, unlike BepInEx, which hands them
            // to its log listeners.
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
    }

    public class ConfigFile
    {
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            // This stub ignores section and key, so binding one key twice gives two entries,
            // unlike BepInEx, which returns the entry already bound.
            return new ConfigEntry<T>(this, defaultValue);
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.OnSettingChanged();
            }
        }
    }
}
