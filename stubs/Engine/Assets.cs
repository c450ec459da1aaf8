// Stand-in for the engine's asset bundles (UnityEngine.AssetBundle). A bundle file here is a
// blank placeholder: plain text, one asset a line, "name | Type | Component, Component".
// Loading hands out blank objects: game objects with the listed components, other assets with
// their name alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        private readonly List<(string Path, string Type, string[] Components)> m_Entries = new List<(string, string, string[])>();
        private readonly List<(string Path, string Type, string[] Components)> m_Children = new List<(string, string, string[])>();
        private readonly Dictionary<string, Object> m_Assets = new Dictionary<string, Object>();

        /// <summary>
        /// Here the crc and offset are ignored, unlike Unity, which checks the checksum when crc is
        /// not zero and reads from the offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            string full = Path.GetFullPath(path);
            if (s_Loaded.Any(b => b.m_File == full)) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path), m_File = full };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('|').Select(p => p.Trim()).ToArray();
                string[] comps = parts.Length > 2 ? parts[2].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray() : Array.Empty<string>();
                // "prefab/Child/Grandchild | GameObject | ..." names a child the code requires under a prefab above it.
                if (bundle.m_Entries.Any(x => parts[0].StartsWith(x.Path + "/", StringComparison.OrdinalIgnoreCase))) bundle.m_Children.Add((parts[0], parts.Length > 1 ? parts[1] : "GameObject", comps));
                else bundle.m_Entries.Add((parts[0], parts.Length > 1 ? parts[1] : "GameObject", comps));
            }
            s_Loaded.Add(bundle);
            return bundle;
        }
        /// <summary>
        /// In this stub the bundle is loaded at once during the call, not in the background as in
        /// Unity.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        /// <summary>
        /// This is always null in this stub, unlike Unity, which loads a bundle from the bytes.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        private string m_File;
        public bool isStreamedSceneAssetBundle => false;

        public string[] GetAllAssetNames() => m_Entries.Select(e => e.Path.ToLowerInvariant()).ToArray();
        public string[] GetAllScenePaths() => Array.Empty<string>();
        public bool Contains(string name) => Find(name) >= 0;

        private int Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < m_Entries.Count; i++) if (string.Equals(m_Entries[i].Path, name, StringComparison.OrdinalIgnoreCase)) return i;
            for (int i = 0; i < m_Entries.Count; i++) if (string.Equals(Path.GetFileNameWithoutExtension(m_Entries[i].Path), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            for (int i = 0; i < m_Entries.Count; i++)
            {
                var e = m_Entries[i];
                bool match = string.Equals(e.Path, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(e.Path), name, StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                Object asset = Get(i);
                if (asset != null && type.IsInstanceOfType(asset)) return asset;
                if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) { Component c = go.GetComponent(type); if (c != null) return c; }
            }
            return null;
        }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { asset = LoadAsset<T>(name) };
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest { asset = LoadAsset(name, type) };
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public Object[] LoadAllAssets(Type type)
        {
            var list = new List<Object>();
            for (int i = 0; i < m_Entries.Count; i++)
            {
                Object a = Get(i);
                if (a != null && type.IsInstanceOfType(a)) list.Add(a);
            }
            return list.ToArray();
        }
        /// <summary>
        /// Only the main asset is returned, unlike Unity, which also returns its sub-assets.
        /// </summary>
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object { T a = LoadAsset<T>(name); return a == null ? Array.Empty<T>() : new[] { a }; }
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (Object o in m_Assets.Values) DestroyImmediate(o);
            DestroyImmediate(this);
        }
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (AssetBundle b in s_Loaded.ToArray()) b.Unload(unloadAllObjects); }

        private Object Get(int index)
        {
            var e = m_Entries[index];
            if (m_Assets.TryGetValue(e.Path, out Object existing)) return existing;
            Type type = ResolveType(e.Type);
            if (type == null) { Debug.LogWarning($"[AssetBundle] unknown type '{e.Type}' for '{e.Path}'"); return null; }
            string shortName = Path.GetFileNameWithoutExtension(e.Path);
            Object asset;
            bool was = EngineLoop.CreatingAssets;
            EngineLoop.CreatingAssets = true;
            try
            {
                if (type == typeof(GameObject))
                {
                    GameObject go = new GameObject(shortName);
                    AddComponents(go, e.Components, e.Path);
                    foreach (var child in m_Children.Where(c => c.Path.StartsWith(e.Path + "/", StringComparison.OrdinalIgnoreCase)))
                    {
                        Transform at = go.transform;
                        foreach (string part in child.Path.Substring(e.Path.Length + 1).Split('/'))
                        {
                            Transform next = at.Find(part);
                            if (next == null) { next = new GameObject(part).transform; next.SetParent(at, false); }
                            at = next;
                        }
                        AddComponents(at.gameObject, child.Components, child.Path);
                    }
                    asset = go;
                }
                else
                {
                    asset = Create(type);
                    asset.name = shortName;
                }
            }
            finally { EngineLoop.CreatingAssets = was; }
            m_Assets[e.Path] = asset;
            return asset;
        }

        /// <summary>Adds each listed component; "Type(flag flag)" also sets those bool properties the code requires (e.g. a trigger collider) and gives those asset properties a blank asset.</summary>
        private static void AddComponents(GameObject go, string[] components, string path)
        {
            foreach (string c in components)
            {
                int open = c.IndexOf('(');
                Type ct = ResolveType(open < 0 ? c : c.Substring(0, open).Trim());
                if (ct == null) { Debug.LogWarning($"[AssetBundle] unknown component '{c}' on '{path}'"); continue; }
                Component added = go.GetComponent(ct) ?? go.AddComponent(ct);
                // A mesh and a material are art: the bundle hands them out blank.
                if (added is MeshFilter filter && filter.sharedMesh == null) filter.sharedMesh = new Mesh { name = go.name };
                if (added is Renderer renderer && renderer.sharedMaterial == null) renderer.sharedMaterial = new Material((Shader)null) { name = go.name };
                if (open < 0) continue;
                // A flag names a bool the code requires set, or an authored asset it requires (an animator's controller), handed out blank.
                foreach (string flag in c.Substring(open + 1).TrimEnd(')').Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    PropertyInfo property = ct.GetProperty(flag);
                    if (property?.PropertyType == typeof(bool)) property.SetValue(added, true);
                    else if (property != null && typeof(Object).IsAssignableFrom(property.PropertyType)) { Object blank = Create(property.PropertyType); blank.name = go.name; property.SetValue(added, blank); }
                }
            }
        }

        private static Object Create(Type type)
        {
            ConstructorInfo ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length).First();
            object[] args = ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            return (Object)ctor.Invoke(args);
        }

        internal static Type ResolveType(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in assemblies)
            {
                Type t = a.GetType(name, false);
                if (t != null) return t;
            }
            foreach (Assembly a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                Type t = types.FirstOrDefault(x => x.Name == name && typeof(Object).IsAssignableFrom(x));
                if (t != null) return t;
            }
            return null;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleRequest : AsyncOperation { public Object asset { get; internal set; } public Object[] allAssets => asset == null ? Array.Empty<Object>() : new[] { asset }; }
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    public static class Resources
    {
        /// <summary>
        /// This is always null in this stub, unlike Unity, which loads from the project's Resources
        /// folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive.OfType<T>().Where(o => o).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive.Where(o => o && type.IsInstanceOfType(o)).ToArray();
        /// <summary>
        /// This unloads nothing in this stub.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
    }
}
