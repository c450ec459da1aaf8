using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>Prefab set-up steps that every creature's start shares.</summary>
    internal static class PrefabPrep
    {
        /// <summary>
        /// Gives the prefab's NetworkObject (added when missing) a GlobalObjectIdHash made from the
        /// key, the first four bytes of its MD5, so every peer computes the same id without an
        /// exchange. It is written through a settable property, else the field or the
        /// auto-property's backing field; false, logged, when none is found or the write fails.
        /// </summary>
        internal static bool AssignNetworkHash(GameObject prefab, string key, ManualLogSource log)
        {
            try
            {
                NetworkObject networkObject = GetOrAddComponent<NetworkObject>(prefab);
                uint hash;
                using (MD5 md5 = MD5.Create()) hash = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(key)), 0);
                const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo? property = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", members);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                }
                else
                {
                    FieldInfo? field = typeof(NetworkObject).GetField("GlobalObjectIdHash", members)
                        ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", members);
                    if (field == null)
                    {
                        log?.LogError($"Could not locate NetworkObject.GlobalObjectIdHash; '{prefab.name}' keeps its authored hash.");
                        return false;
                    }
                    field.SetValue(networkObject, hash);
                }
                log?.LogInfo($"'{prefab.name}' NetworkObject GlobalObjectIdHash = {hash} ({key}).");
                return true;
            }
            catch (Exception ex)
            {
                log?.LogError($"Could not assign the NetworkObject hash of '{prefab.name}': {ex}");
                return false;
            }
        }

        internal static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            T existing = target.GetComponent<T>();
            return existing != null ? existing : target.AddComponent<T>();
        }

        /// <summary>A direct child by name; a new one at localPosition when there is none.</summary>
        internal static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform existing = parent.Find(name);
            if (existing != null) return existing;
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        /// <summary>The AudioSource of the named child, both made when missing: silent until played, fully 3D.</summary>
        internal static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            Transform child = GetOrCreateChild(parent, childName, localPosition);
            AudioSource source = child.GetComponent<AudioSource>();
            if (source != null) return source;
            source = child.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            return source;
        }

        /// <summary>Depth-first search by name that includes parent itself; null for a null parent or a blank name.</summary>
        internal static Transform? FindChildRecursive(Transform parent, string name, bool ignoreCase)
        {
            if (parent == null || string.IsNullOrWhiteSpace(name)) return null;
            if (string.Equals(parent.name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform? found = FindChildRecursive(parent.GetChild(i), name, ignoreCase);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Setting an undefined tag throws; the object then keeps its tag.</summary>
        internal static void TrySetTag(GameObject target, string tag, ManualLogSource? log = null)
        {
            try { target.tag = tag; }
            catch (Exception) { log?.LogWarning($"Tag '{tag}' is not defined; '{target.name}' keeps tag '{target.tag}'."); }
        }

        /// <summary>An unknown layer name falls back to the stock layer number; an unresolved one leaves the layer, logged.</summary>
        internal static void TrySetLayer(GameObject target, string layerName, ManualLogSource? log = null)
        {
            if (target == null) return;
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0) layer = ResolveLayerFallback(layerName);
            if (layer >= 0 && layer <= 31) target.layer = layer;
            else log?.LogWarning($"Layer '{layerName}' unresolved; '{target.name}' stays on layer {target.layer}.");
        }

        /// <summary>The stock number of a layer the creatures use, or -1.</summary>
        internal static int ResolveLayerFallback(string layerName)
        {
            switch (layerName.ToLowerInvariant())
            {
                case "scannode": return 22;
                case "enemies": return 19;
                case "mapradar": return 14;
                default: return -1;
            }
        }
    }
}
