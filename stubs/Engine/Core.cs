// Stand-in for the engine's object model (UnityEngine): objects, game objects, components,
// a real transform hierarchy, behaviours with their messages, coroutines, invokes and the
// frame loop that the host drives (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int s_nextId = 1;
        private static readonly List<Object> s_live = new List<Object>();
        internal bool m_Destroyed;
        private readonly int m_InstanceId;
        private string m_Name = string.Empty;

        public Object()
        {
            m_InstanceId = s_nextId++;
            s_live.Add(this);
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceId;
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual bool InScene => false;
        internal virtual Object CloneObject() => (Object)MemberwiseCloneWithNewId();
        private object MemberwiseCloneWithNewId()
        {
            Object c = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(m_InstanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, s_nextId++);
            s_live.Add(c);
            return c;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { EngineLoop.Schedule(Time.time + t, () => Destroy(obj)); return; }
            // Outside Step this destroys at once, unlike Unity, which always waits until the end
            // of the current frame. Inside Step the object is queued, and FlushDestroys removes it
            // after LateUpdate.
            EngineLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (IsAlive(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of the hierarchy, so a child keeps its whole tree here; Unity accepts
            // only root objects and ignores a child with a warning.
            if (go != null) go.transform.root.gameObject.m_Persistent = true;
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
            s_live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Object clone = CloneDetached(original);
            GameObject go = AsGameObject(clone);
            if (go != null)
            {
                if (parent != null) go.transform.SetParent(parent, worldPositionStays);
                go.ActivateInScene();
            }
            return (T)clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            Object clone = CloneDetached(original);
            GameObject go = AsGameObject(clone);
            if (go != null)
            {
                if (parent != null) go.transform.SetParent(parent, false);
                go.transform.SetPositionAndRotation(position, rotation);
                go.ActivateInScene();
            }
            return (T)clone;
        }
        public static Object Instantiate(Object original)
        {
            Object clone = CloneDetached(original);
            AsGameObject(clone)?.ActivateInScene();
            return clone;
        }

        private static GameObject AsGameObject(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        private static Object CloneDetached(Object original)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return GameObject.CloneHierarchy(g);
            if (original is Component c)
            {
                GameObject root = GameObject.CloneHierarchy(c.gameObject);
                return root.GetComponentAtSameIndex(c);
            }
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return s_live.Where(o => IsAlive(o) && type.IsInstanceOfType(o) && o.InScene && (includeInactive || o.IsActiveForFind())).ToArray();
        }
        internal virtual bool IsActiveForFind() => true;
        internal static IEnumerable<Object> AllLive => s_live.ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.SendMessageTo(so, "Awake");
            EngineLoop.SendMessageTo(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object, IEnumerable
    {
        private readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal bool m_Persistent;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            m_IsAsset = EngineLoop.CreatingAssets;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene();
        internal override bool InScene => !m_IsAsset && !IsAssetRoot();
        internal override bool IsActiveForFind() => activeInHierarchy;
        private bool IsAssetRoot() => transform.root.gameObject.m_IsAsset;
        internal IReadOnlyList<Component> Components => m_Components;

        public bool CompareTag(string t) => string.Equals(tag, t, StringComparison.Ordinal);
        IEnumerator IEnumerable.GetEnumerator() => transform.GetEnumerator();

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) EngineLoop.OnHierarchyActiveChanged(this, now);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        internal void Detach(Component c) => m_Components.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == transform.GetType()) return transform;
            // DisallowMultipleComponent is not checked, so a second copy is added here, where
            // Unity refuses it and returns null.
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (r != null && GetComponent(r) == null) AddComponent(r);
                }
            }
            if (c is Behaviour b && activeInHierarchy && InScene) EngineLoop.Awaken(b);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => IsAlive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => IsAlive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (!(component is Object o) || o); }
        public T[] GetComponents<T>() => m_Components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => transform.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => transform.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is dropped and the one-argument search is used, whereas Unity also
        /// searches inactive parents when it is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // options is ignored here: no error is logged when nothing receives the message, where
            // Unity logs one for RequireReceiver.
            foreach (Component c in m_Components.ToArray()) EngineLoop.SendMessageTo(c, methodName, value);
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in GetComponentsInChildren<Component>(true)) EngineLoop.SendMessageTo(c, methodName, value);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] path = name.TrimStart('/').Split('/');
            foreach (GameObject go in FindObjectsOfType<GameObject>())
            {
                if (go.name != path[path.Length - 1]) continue;
                if (path.Length == 1) return go;
                Transform t = go.transform;
                bool ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.parent;
                    ok = t != null && t.name == path[i];
                }
                if (ok) return go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => FindObjectsOfType<GameObject>().Where(g => g.CompareTag(tag)).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The mesh is empty and named after the type, where Unity builds the primitive's
            // geometry. Plane and Quad reach the default case and get a BoxCollider, while Unity
            // gives them a MeshCollider.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy && InScene) EngineLoop.OnHierarchyActiveChanged(this, false, childrenToo: false);
            foreach (Component c in m_Components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            base.DestroyNow();
        }

        internal Component GetComponentAtSameIndex(Component original)
        {
            var originals = original.gameObject.transform.root.GetComponentsInChildren<Component>(true);
            var clones = transform.GetComponentsInChildren<Component>(true);
            int i = Array.IndexOf(originals, original);
            return i >= 0 && i < clones.Length ? clones[i] : null;
        }

        // Copies a hierarchy as the engine instantiates a prefab: new objects, field values
        // copied, references inside the copied hierarchy pointed at their copies.
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneNode(original, null, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            }
            root.name = original.name + "(Clone)";
            return root;
        }

        private static GameObject CloneNode(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            bool wasCreating = EngineLoop.CreatingAssets;
            EngineLoop.CreatingAssets = false;
            GameObject go = new GameObject(src.name);
            EngineLoop.CreatingAssets = wasCreating;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (parent != null) go.transform.SetParent(parent, false);
            go.m_ActiveSelf = false;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || !IsAlive(c)) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children) CloneNode(child.gameObject, go.transform, map);
            go.m_ActiveSelf = src.m_ActiveSelf;
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !f.FieldType.IsValueType && !typeof(Object).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(string)) continue;
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true) || t.Namespace == "UnityEngine" || t.Namespace?.StartsWith("UnityEngine.") == true)) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute), true)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType.Name.StartsWith("NetworkVariable")) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
            EngineLoop.CopyEngineState(src, dst);
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && (object)o != null) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array arr && arr.GetType().GetElementType() is Type et && (typeof(Object).IsAssignableFrom(et) || et.IsValueType || et == typeof(string)))
            {
                Array copy = (Array)arr.Clone();
                if (typeof(Object).IsAssignableFrom(et))
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Any other reference, such as an instance of a serializable class or a list item that
            // is one, is shared with the original. Unity serializes such values, so each clone
            // gets its own copy.
            return value;
        }

        internal void ActivateInScene()
        {
            if (activeInHierarchy) EngineLoop.OnHierarchyActiveChanged(this, true);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        internal override bool InScene => m_GameObject != null && m_GameObject.InScene;
        internal override bool IsActiveForFind() => m_GameObject != null && m_GameObject.activeInHierarchy && (!(this is Behaviour b) || b.enabled);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => gameObject.SendMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.BroadcastMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (this is Behaviour b) EngineLoop.Retire(b);
            m_GameObject?.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool m_Awoken, m_Started, m_EnabledCalled;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EngineLoop.OnEnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;
        internal string MethodName;
        internal int StartedThisFrame = -1;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineLoop.FindMethod(GetType(), methodName);
            object[] args = m.GetParameters().Length == 0 ? null : new[] { value };
            return EngineLoop.StartCoroutine(this, (IEnumerator)m.Invoke(this, args), methodName);
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutine(this, methodName);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// progress is only 0 or 1 and allowSceneActivation is ignored, whereas Unity reports
        /// progress in between and holds at 0.9 while allowSceneActivation is false.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// timeScale is stored but never applied: Step adds the full deltaTime, and the unscaled,
        /// fixed, real-time and level-load clocks all read the same stepped time. In Unity,
        /// timeScale scales time and deltaTime, and real time runs on its own.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => time;
        public static double realtimeSinceStartupAsDouble => time;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => time;
        public static float timeSinceLevelLoad => time;
    }

    public static class Application
    {
        public static event UnityEngine.Events.UnityAction onBeforeRender;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static string version => "stand-in";
        public static string productName => "stand-in";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string streamingAssetsPath => AppContext.BaseDirectory;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = 60;
        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;
        /// <summary>
        /// The stack trace argument is always empty here, where Unity passes the trace of the
        /// logged message.
        /// </summary>
        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, string.Empty, type);
        /// <summary>
        /// Only the quitting event is raised and the process keeps running, unlike a Unity player,
        /// which exits.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
        public static void OpenURL(string url) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    /// <summary>
    /// The frame loop of the stand-in engine. The host (or a test) calls <see cref="Step"/>
    /// once per frame; each behaviour gets Start before its first Update, then FixedUpdate,
    /// Update, coroutines and invokes, LateUpdate; destroyed objects are removed at the end.
    /// </summary>
    public static class EngineLoop
    {
        private sealed class Invocation { public MonoBehaviour Target; public string Method; public float At; public float Repeat; }

        private static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Invocation> s_Invokes = new List<Invocation>();
        private static readonly List<(float At, Action Action)> s_Scheduled = new List<(float, Action)>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static bool s_InFrame;

        /// <summary>While true, new game objects are assets (as loaded from a bundle): no messages run on them.</summary>
        public static bool CreatingAssets { get; set; }

        /// <summary>Hooks that engine parts (physics, navigation, netcode) run once a frame.</summary>
        public static event Action<float> BeforeUpdate;
        public static event Action<float> AfterUpdate;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            s_InFrame = true;
            try
            {
                foreach (Behaviour b in s_Behaviours.ToArray())
                {
                    if (Runs(b) && !b.m_Started) { b.m_Started = true; SafeSend(b, "Start"); }
                }
                // FixedUpdate runs exactly once per Step whatever fixedDeltaTime is, whereas Unity
                // runs it zero or more times per frame to keep a fixed step.
                foreach (Behaviour b in s_Behaviours.ToArray()) if (Runs(b) && b.m_Started) SafeSend(b, "FixedUpdate");
                Physics.DispatchTriggers();
                BeforeUpdate?.Invoke(deltaTime);
                foreach (Behaviour b in s_Behaviours.ToArray()) if (Runs(b) && b.m_Started) SafeSend(b, "Update");
                TickInvokes();
                TickCoroutines();
                AfterUpdate?.Invoke(deltaTime);
                foreach (Behaviour b in s_Behaviours.ToArray()) if (Runs(b) && b.m_Started) SafeSend(b, "LateUpdate");
                TickCoroutines(endOfFrame: true);
            }
            finally
            {
                s_InFrame = false;
                FlushDestroys();
                Time.frameCount++;
            }
        }

        /// <summary>Unloads the scene: destroys every root object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (Object o in Object.AllLive) if (o is GameObject g && Object.IsAlive(g) && g.transform.parent == null && g.InScene && !g.m_Persistent) g.DestroyNow();
            s_Scheduled.Clear();
            s_DestroyQueue.Clear();
        }

        private static bool Runs(Behaviour b) => Object.IsAlive(b) && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        private static void SafeSend(Object target, string message)
        {
            try { SendMessageTo(target, message); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition);
            }
            s_Methods[(type, name)] = found;
            return found;
        }

        internal static object SendMessageTo(Object target, string message, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null) return null;
            object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator e && target is MonoBehaviour mb && m.ReturnType == typeof(IEnumerator)) StartCoroutine(mb, e, message);
                return result;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal static void Awaken(Behaviour b)
        {
            if (!s_Behaviours.Contains(b)) s_Behaviours.Add(b);
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                SafeSend(b, "Awake");
            }
            if (b.enabled && Object.IsAlive(b) && !b.m_EnabledCalled) { b.m_EnabledCalled = true; SafeSend(b, "OnEnable"); }
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool active, bool childrenToo = true)
        {
            if (!go.InScene) return;
            var behaviours = childrenToo ? go.GetComponentsInChildren<Behaviour>(true) : go.GetComponents<Behaviour>();
            foreach (Behaviour b in behaviours)
            {
                if (!b.gameObject.activeInHierarchy && active) continue;
                if (active) Awaken(b);
                else if (b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = false;
                    if (b is MonoBehaviour mb) StopAllCoroutines(mb);
                    SafeSend(b, "OnDisable");
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!b.InScene || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Awaken(b);
            else if (b.m_EnabledCalled) { b.m_EnabledCalled = false; SafeSend(b, "OnDisable"); }
        }

        internal static void Retire(Behaviour b)
        {
            if (b.m_EnabledCalled) { b.m_EnabledCalled = false; SafeSend(b, "OnDisable"); }
            if (b.m_Awoken) SafeSend(b, "OnDestroy");
            if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            s_Behaviours.Remove(b);
        }

        internal static void CopyEngineState(Component src, Component dst)
        {
            if (src is Behaviour sb && dst is Behaviour db) typeof(Behaviour).GetField("m_Enabled", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(db, sb.enabled);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_InFrame) { obj.DestroyNow(); return; }
            if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }

        private static void FlushDestroys()
        {
            var queue = s_DestroyQueue.ToArray();
            s_DestroyQueue.Clear();
            foreach (Object o in queue) if (Object.IsAlive(o)) o.DestroyNow();
        }

        internal static void Schedule(float at, Action action) => s_Scheduled.Add((at, action));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            Coroutine c = new Coroutine { Owner = owner, MethodName = name };
            c.Stack.Push(routine);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine) { if (routine != null) { routine.Done = true; s_Coroutines.Remove(routine); } }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines.Where(c => c.Owner == (object)owner && c.Stack.Contains(routine)).ToArray()) StopCoroutine(owner, c);
        }
        internal static void StopCoroutine(MonoBehaviour owner, string name)
        {
            foreach (Coroutine c in s_Coroutines.Where(c => c.Owner == (object)owner && c.MethodName == name).ToArray()) StopCoroutine(owner, c);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines.Where(c => ReferenceEquals(c.Owner, owner)).ToArray()) StopCoroutine(owner, c);
        }

        private static bool Waiting(Coroutine c, bool endOfFrame)
        {
            switch (c.Waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < c.WaitUntilTime;
                case WaitForEndOfFrame _: return !endOfFrame;
                case Coroutine inner: return !inner.Done;
                case AsyncOperation op: return !op.isDone;
                case CustomYieldInstruction y: return y.keepWaiting;
                // WaitForFixedUpdate falls to this case, so the coroutine resumes at the next
                // coroutine tick, after Update of the same frame if it yielded during Start or
                // Update. Unity resumes it after a FixedUpdate instead.
                default: return false;
            }
        }

        private static void TickCoroutines(bool endOfFrame = false)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.Done) continue;
                if (!Object.IsAlive(c.Owner) || !c.Owner.gameObject.activeInHierarchy) { StopCoroutine(c.Owner, c); continue; }
                if (endOfFrame && !(c.Waiting is WaitForEndOfFrame)) continue;
                if (Waiting(c, endOfFrame)) continue;
                if (c.Waiting == null && c.StartedThisFrame == Time.frameCount && !endOfFrame) continue;
                Advance(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            c.StartedThisFrame = Time.frameCount;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.Stack.Clear(); break; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.Stack.Push(nested); continue; }
                c.Waiting = y;
                if (y is WaitForSeconds w) c.WaitUntilTime = Time.time + w.Seconds;
                return;
            }
            c.Done = true;
            s_Coroutines.Remove(c);
        }

        internal static void Invoke(MonoBehaviour target, string method, float delay, float repeat)
            => s_Invokes.Add(new Invocation { Target = target, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour target, string method)
            => s_Invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour target, string method)
            => s_Invokes.Any(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        private static void TickInvokes()
        {
            foreach (Invocation i in s_Invokes.ToArray())
            {
                if (!Object.IsAlive(i.Target)) { s_Invokes.Remove(i); continue; }
                if (Time.time < i.At || !i.Target.isActiveAndEnabled && i.Repeat >= 0f) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else s_Invokes.Remove(i);
                SafeSend(i.Target, i.Method);
            }
            foreach (var s in s_Scheduled.ToArray())
            {
                if (Time.time < s.At) continue;
                s_Scheduled.Remove(s);
                s.Action();
            }
        }
    }
}
