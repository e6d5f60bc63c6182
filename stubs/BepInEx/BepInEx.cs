// Stand-in for the BepInEx plug-in loader (BaseUnityPlugin, BepInPlugin, Paths, logging), which no
// package registry serves. Only the members BenchScan calls; a host sets the paths and adds the
// plug-in component the way the loader would.
using System;
using System.Collections.Generic;
using System.IO;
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

    public static class Paths
    {
        public static string PluginPath { get; private set; } = Path.Combine("BepInEx", "plugins");
        public static string ConfigPath { get; private set; } = Path.Combine("BepInEx", "config");

        /// <summary>Stand-in only: the loader roots its folders under the game folder.</summary>
        public static void SetPaths(string root)
        {
            PluginPath = Path.Combine(root, "BepInEx", "plugins");
            ConfigPath = Path.Combine(root, "BepInEx", "config");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = Logging.Logger.CreateLogSource(info?.Name ?? GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // BenchScan only imports this namespace; an internal type makes it exist.
    internal static class ConfigurationNamespace { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        /// <summary>Every message from every source; the stand-in writes them to the console.</summary>
        public static readonly List<LogEventArgs> Messages = new List<LogEventArgs>();
        public static bool WriteToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += (_, e) =>
            {
                lock (Messages) Messages.Add(e);
                if (WriteToConsole) Console.WriteLine(e);
            };
            return source;
        }
    }
}
