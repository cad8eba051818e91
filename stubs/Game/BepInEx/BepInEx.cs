// Stand-in for BepInEx: plugins and their metadata, the Chainloader that loads them in dependency
// order onto a manager object, the game's paths, and log sources that print and write LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // With no BepInPlugin attribute on the type, meta is null and the next line throws a
            // NullReferenceException; BepInEx's own BaseUnityPlugin checks for the attribute and
            // throws an InvalidOperationException naming the type.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) ? known : Bootstrap.Chainloader.Describe(GetType());
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>
    /// GameRootPath here can be set from outside and starts at the current directory; in BepInEx it
    /// is derived from the game's executable path and has no public setter.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game's folder; the host sets it before the plugins load.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        internal static PluginInfo Describe(Type t) => new()
        {
            Metadata = t.GetCustomAttribute<BepInPlugin>(),
        };

        /// <summary>Loads these plugin types, each after the ones it depends on, as components on one object.</summary>
        public static void Start(IEnumerable<Type> plugins)
        {
            // Start takes the plugin types as an argument here; BepInEx's Chainloader takes none
            // and finds plugins itself by scanning the assemblies in its plugins folder.
            var list = plugins.ToList();
            var guid = list.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var order = new List<Type>();
            void Visit(Type t)
            {
                if (order.Contains(t)) return;
                foreach (var d in t.GetCustomAttributes<BepInDependency>())
                    if (guid.TryGetValue(d.DependencyGUID, out var dep) && dep != t) Visit(dep);
                order.Add(t);
            }
            foreach (var t in list) Visit(t);
            foreach (var t in order) PluginInfos[t.GetCustomAttribute<BepInPlugin>().GUID] = Describe(t);
            ManagerObject ??= new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            foreach (var t in order)
            {
                var missing = t.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                    d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { PluginInfos.Remove(t.GetCustomAttribute<BepInPlugin>().GUID); Debug.LogError($"[Error  :   BepInEx] Could not load {t.Name}: it needs {missing.DependencyGUID}"); continue; }
                var meta = t.GetCustomAttribute<BepInPlugin>();
                Debug.Output.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                ManagerObject.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This LogLevel has no None or All values, which BepInEx's LogLevel has.
    /// </summary>
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Debug.Output.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException) { }
            // The game's own log handler sees errors too, as Unity's log does.
            if (level <= LogLevel.Error) Application.Log($"[{level}:{SourceName}] {data}", Environment.StackTrace, LogType.Error);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
