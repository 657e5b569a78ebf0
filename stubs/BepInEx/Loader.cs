// Stand-in for BepInEx 6's plug-in attributes, paths, log and the IL2CPP chainloader, which loads each
// plug-in in BepInEx/plugins under the game's folder and calls its Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        internal static void SetRoot(string gameRoot) => GameRootPath = Path.GetFullPath(gameRoot);
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// This stub only writes to the console. BepInEx hands each message to its log listeners,
        /// such as the console and the LogOutput.log file.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Each plug-in gets a log under its name and its config file BepInEx/config/GUID.cfg.</summary>
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }

    public static class IL2CPPChainloader
    {
        public static readonly List<BasePlugin> Plugins = new();

        /// <summary>Loads every plug-in under gameRoot/BepInEx/plugins; one that fails is logged and the others still load.</summary>
        public static void LoadPlugins(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            var log = new ManualLogSource("BepInEx");
            // A plug-in's own libraries lie beside it.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                var file = Directory.GetFiles(Paths.PluginPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return file == null ? null : context.LoadFromAssemblyPath(file);
            };
            // In this stub, plug-ins load in ordinal file-name order and BepInDependency is
            // ignored. BepInEx sorts plug-ins so that dependencies load first, and skips a plug-in
            // whose required dependency is missing.
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = AssemblyLoadContext.Default.LoadFromAssemblyPath(file).GetTypes(); }
                catch (Exception e) { log.LogError($"Could not load {Path.GetFileName(file)}: {e.Message}"); continue; }
                foreach (var type in types.Where(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    try
                    {
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        Plugins.Add(plugin);
                        plugin.Load();
                    }
                    catch (Exception e)
                    {
                        log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                    }
                }
            }
            log.LogInfo($"Chainloader startup complete, {Plugins.Count} plug-in(s)");
        }
    }
}
