/*
 * Loads the mod's asset bundle from the plugin folder and serves prefabs, overlay textures and
 * audio clips from it through lazy caches. LoadBundle must run first, because every lookup goes
 * through Load, which returns null when the bundle or asset is missing and logs once per path.
 * Each cache stores failures as null too, so a missing asset is searched for in the bundle only
 * once. Clips are found by bare file name through a case-insensitive index built from the bundle's
 * asset list under the audio folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LorriLia
{
    internal static class ToyZombieAssets
    {
        internal const string BundleName = ToyZombieBundleNames.BundleFileName;

        internal static AssetBundle? Bundle { get; private set; }

        /// <summary>
        /// Keys of the clip index; reading this property builds the index if it does not exist yet.
        /// </summary>
        internal static IReadOnlyCollection<string> ClipNames => ClipPaths().Keys;

        /// <summary>
        /// Twelve slots indexed by the kind's byte value. A separate loaded flag is kept because a
        /// null entry can mean either not yet tried or failed.
        /// </summary>
        private static readonly GameObject?[] KindPrefabs = new GameObject?[12];
        private static readonly bool[] KindPrefabLoaded = new bool[12];
        private static readonly Dictionary<string, GameObject?> Prefabs = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Texture2D?> Overlays = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, AudioClip?> Clips = new(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string>? _clipPaths;

        internal static GameObject? MiniPulpPrefab => Prefab(ToyZombieBundleNames.MiniPulpPrefabPath);
        internal static GameObject? MannequinControllerPrefab => Prefab(ToyZombieBundleNames.MannequinControllerPrefabPath);

        internal static bool LoadBundle(string pluginDirectory)
        {
            string bundlePath = Path.Combine(pluginDirectory, ToyZombieBundleNames.BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Plugin.Log.LogError($"Missing asset bundle: {bundlePath}. The Toy Zombie is not registered.");
                return false;
            }

            Bundle = AssetBundle.LoadFromFile(bundlePath);
            if (Bundle == null)
            {
                Plugin.Log.LogError($"Failed to load asset bundle: {bundlePath}. The Toy Zombie is not registered.");
                return false;
            }

            return true;
        }

        internal static GameObject? RootPrefab()
        {
            return Prefab(ToyZombieBundleNames.RootPrefabPath);
        }

        internal static GameObject? KindPrefab(ToyKind kind)
        {
            int index = (byte)kind;
            // A kind whose byte value is 12 or more gets null with no load attempt.
            if (index < 0 || index >= KindPrefabs.Length)
            {
                return null;
            }

            if (!KindPrefabLoaded[index])
            {
                KindPrefabLoaded[index] = true;
                KindPrefabs[index] = Load<GameObject>(ToyZombieBundleNames.KindPrefabPath(kind));
            }

            return KindPrefabs[index];
        }

        internal static Texture2D? Overlay(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!Overlays.TryGetValue(name, out Texture2D? overlay))
            {
                overlay = Load<Texture2D>(ToyZombieBundleNames.OverlayFolder + name + ToyZombieBundleNames.OverlayExtension);
                Overlays[name] = overlay;
            }

            return overlay;
        }

        internal static AudioClip? Clip(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A cached null is returned as it is, so a missing clip is reported only once.
            if (Clips.TryGetValue(name, out AudioClip? clip))
            {
                return clip;
            }

            if (ClipPaths().TryGetValue(name, out string? path))
            {
                clip = Load<AudioClip>(path);
            }
            else
            {
                // ErrorOnce is keyed by the clip name, so repeated requests for the same missing
                // clip log a single error.
                Plugin.ErrorOnce("clip:" + name, $"Missing audio clip '{name}' under {ToyZombieBundleNames.AudioFolder} in {ToyZombieBundleNames.BundleFileName}.");
            }

            Clips[name] = clip;
            return clip;
        }

        private static GameObject? Prefab(string path)
        {
            if (!Prefabs.TryGetValue(path, out GameObject? prefab))
            {
                prefab = Load<GameObject>(path);
                Prefabs[path] = prefab;
            }

            return prefab;
        }

        /// <summary>
        /// Built on first use and then reused, so it reflects the bundle as it was at that moment.
        /// Each asset under the audio folder maps its lower-cased file name without extension to
        /// its full path; for example, .../Audio/Hit.ogg becomes the key hit. When two files share
        /// a base name, the later one in the asset list wins.
        /// </summary>
        private static Dictionary<string, string> ClipPaths()
        {
            if (_clipPaths != null)
            {
                return _clipPaths;
            }

            _clipPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Bundle == null)
            {
                return _clipPaths;
            }

            string[] assetNames = Bundle.GetAllAssetNames();
            foreach (string name in assetNames)
            {
                // Ignoring case matters because the bundle reports asset names in lower case while
                // the folder constant is mixed case.
                if (!name.StartsWith(ToyZombieBundleNames.AudioFolder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _clipPaths[Path.GetFileNameWithoutExtension(name).ToLowerInvariant()] = name;
            }

            return _clipPaths;
        }

        private static T? Load<T>(string path) where T : UnityEngine.Object
        {
            T? asset = Bundle != null ? Bundle.LoadAsset<T>(path) : null;
            if (asset == null)
            {
                Plugin.ErrorOnce("asset:" + path, $"Missing {typeof(T).Name} '{path}' in {ToyZombieBundleNames.BundleFileName}.");
            }

            return asset;
        }
    }
}
