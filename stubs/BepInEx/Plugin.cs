// Stand-in for BepInEx's plug-in base, attributes, paths, logging and Chainloader (BepInEx is not served here).
using System;
using System.Collections.Generic;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// Unlike BepInEx's attribute, this one takes no minimum version, so the loader here only
        /// checks whether a dependency is present, never its version.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = new BepInIncompatibility[0];
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        internal Type Type;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string GameRootPath { get; private set; }
        public static string CachePath { get; private set; }

        // The host sets the game folder; BepInEx's folders lie under it.
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        /// <summary>
        /// Until the host calls SetRoot, the folders lie under the temp directory; BepInEx itself
        /// sets them from the game's executable path.
        /// </summary>
        static Paths() { SetRoot(Path.Combine(Path.GetTempPath(), "gc-valheim")); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : Chainloader.InfoOf(GetType());
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        internal static PluginInfo InfoOf(Type type)
        {
            return new PluginInfo
            {
                Type = type,
                Metadata = type.GetCustomAttribute<BepInPlugin>(),
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().ToList(),
                Location = type.Assembly.Location
            };
        }

        // Finds the plug-in classes in the assemblies, creates them in dependency order (Awake)
        // and then runs Start. A plug-in whose hard dependency is missing, or that meets an
        // incompatible one, is skipped with a log line.
        public static void Load(params Assembly[] assemblies)
        {
            ManualLogSource log = Logger.CreateLogSource("BepInEx");
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            List<PluginInfo> found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(InfoOf).Where(i => !PluginInfos.ContainsKey(i.Metadata.GUID)).ToList();
            HashSet<string> known = new HashSet<string>(found.Select(i => i.Metadata.GUID).Concat(PluginInfos.Keys));
            List<PluginInfo> order = new List<PluginInfo>();
            HashSet<string> placed = new HashSet<string>();
            void Place(PluginInfo info)
            {
                if (!placed.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency dep in info.Dependencies)
                {
                    PluginInfo d = found.FirstOrDefault(f => f.Metadata.GUID == dep.DependencyGUID);
                    if (d != null) Place(d);
                }
                order.Add(info);
            }
            foreach (PluginInfo info in found.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Place(info);
            foreach (PluginInfo info in order)
            {
                string missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Select(d => d.DependencyGUID).FirstOrDefault(g => !PluginInfos.ContainsKey(g));
                string clash = info.Incompatibilities.Select(i => i.IncompatibilityGUID).FirstOrDefault(PluginInfos.ContainsKey);
                if (missing != null || clash != null)
                {
                    log.LogError(string.Format("{0} wird nicht geladen: {1}", info.Metadata.Name, missing != null ? "es fehlt " + missing : "unverträglich mit " + clash));
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                log.LogInfo(string.Format("Loading [{0} {1}]", info.Metadata.Name, info.Metadata.Version));
                try { ManagerObject.AddComponent(info.Type); }
                catch (Exception ex) { PluginInfos.Remove(info.Metadata.GUID); log.LogError(ex.ToString()); }
            }
            Frames.RunStarts();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() { return string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data); }
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level goes straight to the console here, whereas BepInEx's console listener drops
        /// levels outside its configured display level.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { System.Console.WriteLine(e.ToString()); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }
        internal static void Send(object sender, LogEventArgs e) { foreach (ILogListener l in Listeners.ToList()) l.LogEvent(sender, e); }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { Logger.Send(this, new LogEventArgs(data, level, this)); }
        /// <summary>
        /// Only error, warning and info have shortcuts in this stub; BepInEx's ManualLogSource also
        /// offers LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
