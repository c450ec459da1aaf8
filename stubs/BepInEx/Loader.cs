// Stand-in for the loader (BepInEx): plug-in attributes, BaseUnityPlugin with its Logger,
// Config and Info, the paths, and the chainloader that loads plug-in DLLs in dependency order.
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
    /// <summary>
    /// The version text is parsed with System.Version.TryParse, and text it rejects becomes 0.0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is dropped here. BepInEx keeps it and refuses a dependency that is
        /// older.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type PluginType { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        /// <summary>
        /// Here this is the app's base folder. In BepInEx it is the game's managed assemblies
        /// folder.
        /// </summary>
        public static string ManagedPath => AppContext.BaseDirectory;
        /// <summary>
        /// This gives the same folder as ManagedPath, where BepInEx gives the path of the game's
        /// executable file.
        /// </summary>
        public static string ExecutablePath => AppContext.BaseDirectory;
        /// <summary>
        /// This name is fixed, where BepInEx reports the running game's executable name.
        /// </summary>
        public static string ProcessName => "stand-in";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataHelper.GetMetadata(this) ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it is missing the BepInPlugin attribute");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.PluginType != GetType())
            {
                info = Bootstrap.Chainloader.ToPluginInfo(GetType(), GetType().Assembly.Location);
            }
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>(false);
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
        public static IEnumerable<BepInDependency> GetDependencies(Type plugin) => plugin.GetCustomAttributes<BepInDependency>(true);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-in DLLs as the mod loader does: in dependency order, each onto the manager object.</summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p != null).ToList();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the folders the loader uses: the config folder and the game's root.</summary>
        public static void Initialize(string configPath, string gameRootPath = null)
        {
            Paths.ConfigPath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (gameRootPath != null)
            {
                Paths.GameRootPath = Path.GetFullPath(gameRootPath);
                Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
                Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            }
        }

        internal static PluginInfo ToPluginInfo(Type type, string location) => new PluginInfo
        {
            Metadata = MetadataHelper.GetMetadata(type),
            Dependencies = MetadataHelper.GetDependencies(type).ToArray(),
            Processes = type.GetCustomAttributes<BepInProcess>(true).ToArray(),
            Location = location,
            PluginType = type,
        };

        private static Assembly LoadAssembly(string path)
        {
            string full = Path.GetFullPath(path);
            string name = AssemblyName.GetAssemblyName(full).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(full);
        }

        /// <summary>Loads the plug-ins in the given DLLs and returns the ones that started.</summary>
        public static IList<PluginInfo> LoadPlugins(IEnumerable<string> dllPaths)
        {
            var found = new List<PluginInfo>();
            foreach (string path in dllPaths)
            {
                Assembly asm;
                try { asm = LoadAssembly(path); }
                catch (Exception ex) { Log.LogError($"Could not load {path}: {ex.Message}"); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && MetadataHelper.GetMetadata(t) != null))
                {
                    found.Add(ToPluginInfo(t, asm.Location));
                }
            }

            var byGuid = found.GroupBy(p => p.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var ordered = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (ordered.Contains(p) || !visiting.Add(p.Metadata.GUID)) return;
                foreach (BepInDependency d in p.Dependencies) if (byGuid.TryGetValue(d.DependencyGUID, out PluginInfo dep)) Visit(dep);
                ordered.Add(p);
            }
            foreach (PluginInfo p in byGuid.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var started = new List<PluginInfo>();
            foreach (PluginInfo p in ordered)
            {
                if (PluginInfos.ContainsKey(p.Metadata.GUID)) { Log.LogWarning($"Skipping [{p}] because a plugin with the GUID {p.Metadata.GUID} is already loaded"); continue; }
                // Only missing hard dependencies hold a plug-in back here. BepInEx also refuses a
                // plug-in when a BepInIncompatibility target is loaded, when its BepInProcess list
                // leaves out the game, or when a dependency is below its minimum version.
                string[] missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{p}]");
                PluginInfos[p.Metadata.GUID] = p;
                try
                {
                    ManagerObject.AddComponent(p.PluginType);
                    started.Add(p);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    Log.LogError($"Error loading [{p}]: {ex.GetBaseException()}");
                }
            }
            return started;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>Members the mod loader's Harmony build has and Lib.Harmony lacks, handed on to Lib.Harmony.</summary>
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
