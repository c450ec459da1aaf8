using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>Start-up steps that every plug-in's Awake shares.</summary>
    internal static class PluginBoot
    {
        private static readonly HashSet<Assembly> Initialized = new HashSet<Assembly>();

        /// <summary>
        /// Runs every static [RuntimeInitializeOnLoadMethod] method of the assembly, once: the engine
        /// runs them only for assemblies it loads itself, and they register the RPC handlers. A type
        /// whose methods cannot be read is skipped and a throwing method is logged; the rest still run.
        /// </summary>
        internal static void InitializeNetcodeRpcs(Assembly assembly, ManualLogSource log)
        {
            if (!Initialized.Add(assembly)) return;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            int run = 0;
            foreach (Type type in types)
            {
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch (Exception ex)
                {
                    log.LogWarning($"[NetcodeInit] skipped type {type.FullName}: {ex.GetType().Name}");
                    continue;
                }
                foreach (MethodInfo method in methods.Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)))
                {
                    try
                    {
                        method.Invoke(null, null);
                        run++;
                    }
                    catch (Exception ex)
                    {
                        log.LogError($"[NetcodeInit] {type.Name}.{method.Name} threw: {ex.GetBaseException()}");
                    }
                }
            }
            log.LogInfo($"[NetcodeInit] {assembly.GetName().Name}: ran {run} RPC initialiser(s).");
        }

        /// <summary>The bundle beside the plug-in's DLL; null, logged, when it is missing or does not load.</summary>
        internal static AssetBundle? LoadBundle(Assembly assembly, string fileName, ManualLogSource log)
        {
            string? dir = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(dir))
            {
                log.LogError("Could not resolve plugin assembly directory.");
                return null;
            }
            string path = Path.Combine(dir, fileName);
            if (!File.Exists(path))
            {
                log.LogError($"Missing asset bundle: {path}");
                return null;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                log.LogError($"AssetBundle.LoadFromFile returned null for {path}.");
                return null;
            }
            return bundle;
        }

        /// <summary>Lists every asset name of the bundle, to show what a failed lookup could have used.</summary>
        internal static void DumpBundleAssets(AssetBundle bundle, ManualLogSource log)
        {
            if (bundle == null) return;
            foreach (string name in bundle.GetAllAssetNames()) log.LogError($"  - {name}");
        }
    }
}
