// Stand-in for the networking library (Unity.Netcode): one host that is server and client in
// one process. Spawning runs OnNetworkSpawn, network variables store values and raise
// OnValueChanged, an RPC written as a plain method runs its body when called, and one in
// generated form is delivered by __endSend…Rpc to the handler registered for its id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }
    public enum RpcDelivery { Reliable, Unreliable }
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, Authority, NotAuthority, SpecifiedInParams }
    public enum RpcInvokePermission { Server, Owner, Everyone }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute() { }
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public bool RequireOwnership;
        public bool DeferLocal;
        public bool AllowTargetOverride;
        public RpcInvokePermission InvokePermission;
    }
    public class ServerRpcAttribute : RpcAttribute { }
    public class ClientRpcAttribute : RpcAttribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcSendParams { }
    public struct ServerRpcParams { public ServerRpcSendParams Send; public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; public ulong[] TargetClientIdsNativeArray; }
    public struct ClientRpcReceiveParams { }
    public struct ClientRpcParams { public ClientRpcSendParams Send; public ClientRpcReceiveParams Receive; }
    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams
    {
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(RpcSendParams send) => new RpcParams();
    }
    public struct RpcSendParams { }
    /// <summary>What a generated-form RPC handler is handed beside its reader.</summary>
    public struct __RpcParams { public RpcParams Ext; public ServerRpcParams Server; public ClientRpcParams Client; }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
        public uint TickRate { get; set; } = 30;
        public bool ForceSamePrefabs { get; set; } = true;
        public string PlayerPrefab { get; set; }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab { get; set; }
        public uint SourcePrefabGlobalObjectIdHash => Prefab != null && Prefab.GetComponent<NetworkObject>() is NetworkObject n ? n.GlobalObjectIdHash : 0u;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;
        public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p.Prefab == prefab);
        public void Add(NetworkPrefab prefab) { if (!Contains(prefab.Prefab)) m_Prefabs.Add(prefab); }
        public void Remove(GameObject prefab) => m_Prefabs.RemoveAll(p => p.Prefab == prefab);
    }

    public class NetworkClient
    {
        public ulong ClientId { get; set; }
        public NetworkObject PlayerObject { get; set; }
        public List<NetworkObject> OwnedObjects { get; } = new List<NetworkObject>();
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        public HashSet<NetworkObject> SpawnedObjectsList => new HashSet<NetworkObject>(SpawnedObjects.Values);
        /// <summary>
        /// This lookup always returns null in this stub, even when a player object exists, unlike
        /// Unity.Netcode, which returns the client's player object.
        /// </summary>
        public NetworkObject GetPlayerNetworkObject(ulong clientId) => null;
        public NetworkObject GetLocalPlayerObject() => null;
    }

    public class NetworkTime
    {
        public double Time => UnityEngine.Time.time;
        public float TimeAsFloat => UnityEngine.Time.time;
        /// <summary>
        /// The tick here is fixed at 30 per second of Time.time and ignores NetworkConfig.TickRate,
        /// whereas Unity.Netcode derives it from the configured tick rate and synchronised network
        /// time.
        /// </summary>
        public int Tick => (int)(UnityEngine.Time.time * 30f);
    }

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Unlike Unity.Netcode, where Singleton stays null until a NetworkManager component
        /// enables itself, this stub creates a GameObject with a NetworkManager on first access and
        /// keeps it across scene loads.
        /// </summary>
        private static NetworkManager s_Singleton;
        /// <summary>The one host; made on first use.</summary>
        public static NetworkManager Singleton
        {
            get
            {
                if (s_Singleton == null)
                {
                    GameObject go = new GameObject("NetworkManager");
                    DontDestroyOnLoad(go);
                    s_Singleton = go.AddComponent<NetworkManager>();
                }
                return s_Singleton;
            }
        }
        public const ulong ServerClientId = 0;
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();
        /// <summary>
        /// These host flags are fixed at true in this stub, whereas in Unity.Netcode they reflect
        /// whether the manager has been started and in which mode.
        /// </summary>
        public bool IsServer => true;
        public bool IsHost => true;
        public bool IsClient => true;
        public bool IsListening => true;
        public bool IsConnectedClient => true;
        public bool ShutdownInProgress => false;
        public ulong LocalClientId => 0;
        public NetworkClient LocalClient => ConnectedClients.TryGetValue(0, out NetworkClient c) ? c : null;
        public NetworkTime ServerTime { get; } = new NetworkTime();
        public NetworkTime LocalTime => ServerTime;
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient> { [0] = new NetworkClient { ClientId = 0 } };
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public IReadOnlyList<NetworkClient> ConnectedClientsList => ConnectedClients.Values.ToList();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        public void RemoveNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Remove(prefab);
        /// <summary>
        /// StartHost here only raises OnServerStarted and then OnClientConnectedCallback for client
        /// 0 before returning true. It starts no transport and does not spawn the player prefab, as
        /// Unity.Netcode does.
        /// </summary>
        public bool StartHost() { OnServerStarted?.Invoke(); OnClientConnectedCallback?.Invoke(0); return true; }
        /// <summary>
        /// Shutdown has an empty body in this stub, so the manager keeps reporting itself as
        /// listening and connected afterwards.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false) { }
        internal ulong m_NextObjectId = 1;
    }

    public class NetworkSceneManager { }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);
        /// <summary>
        /// This stub delivers the message straight to the local handler with sender 0 and ignores
        /// clientId and delivery. An unregistered name is silently dropped instead of being sent
        /// over the network.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (m_Handlers.TryGetValue(name, out var h)) h(NetworkManager.ServerClientId, new FastBufferReader(writer, Collections.Allocator.Temp));
        }
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(name, 0ul, writer, delivery);
        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) => SendNamedMessage(name, 0ul, writer, delivery);
    }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>The prefab's identity; the game writes it once per prefab.</summary>
        internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsPlayerObject { get; internal set; }
        public bool IsSceneObject { get; set; }
        public bool DontDestroyWithOwner { get; set; }
        public bool AutoObjectParentSync { get; set; } = true;
        public bool SynchronizeTransform { get; set; } = true;
        public bool ActiveSceneSynchronization { get; set; }
        public bool SpawnWithObservers { get; set; } = true;
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkManager nm = NetworkManager.Singleton;
            NetworkObjectId = nm.m_NextObjectId++;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                b.m_NetworkObject = this;
                b.InternalSpawn();
            }
        }
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { OwnerClientId = clientId; Spawn(destroyWithScene); }
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) { IsPlayerObject = true; SpawnWithOwnership(clientId, destroyWithScene); }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.InternalDespawn();
            if (destroy) Destroy(gameObject);
        }
        /// <summary>
        /// Unlike Unity.Netcode, every behaviour gets OnGainedOwnership whoever the new owner is,
        /// OnLostOwnership is never raised, and the previous owner passed on is always 0 rather
        /// than the actual old owner.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) { b.OnGainedOwnership(); b.OnOwnershipChanged(0, newOwnerClientId); }
        }
        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);
        /// <summary>
        /// Reparenting always succeeds here with no spawn, authority or parent checks, whereas
        /// Unity.Netcode's TrySetParent can return false.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true) { transform.SetParent(parent, worldPositionStays); return true; }
        public bool TrySetParent(GameObject parent, bool worldPositionStays = true) => TrySetParent(parent != null ? parent.transform : null, worldPositionStays);
        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true) => TrySetParent(parent != null ? parent.transform : null, worldPositionStays);
        public bool TryRemoveParent(bool worldPositionStays = true) { transform.SetParent(null, worldPositionStays); return true; }
        /// <summary>
        /// Visibility calls do nothing in this stub, and every object counts as visible to every
        /// client.
        /// </summary>
        public void NetworkShow(ulong clientId) { }
        public void NetworkHide(ulong clientId) { }
        public bool IsNetworkVisibleTo(ulong clientId) => true;
        private void OnDestroy() { if (IsSpawned) { IsSpawned = false; NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId); } }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        internal NetworkObject m_NetworkObject;
        public enum __RpcExecStage { None, Send, Execute, Server }
        /// <summary>The stage a generated-form RPC runs in: Send on the caller, Execute in the handler.</summary>
        public __RpcExecStage __rpc_exec_stage;
        public NetworkObject NetworkObject => m_NetworkObject != null ? m_NetworkObject : m_NetworkObject = GetComponentInParent<NetworkObject>();
        public bool HasNetworkObject => NetworkObject != null;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        /// <summary>
        /// These role flags, together with HasAuthority and IsSessionOwner, are always true in this
        /// stub, regardless of spawn state or connection.
        /// </summary>
        public bool IsServer => true;
        public bool IsClient => true;
        public bool IsHost => true;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsPlayerObject && IsOwner;
        public bool IsOwner => NetworkObject == null || NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject == null || NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsSessionOwner => true;
        public bool HasAuthority => true;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0ul;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0ul;
        public ushort NetworkBehaviourId => (ushort)Math.Max(0, Array.IndexOf(NetworkObject != null ? NetworkObject.GetComponentsInChildren<NetworkBehaviour>(true) : Array.Empty<NetworkBehaviour>(), this));
        public NetworkBehaviour GetNetworkBehaviour(ushort id) => NetworkObject?.GetComponentsInChildren<NetworkBehaviour>(true).ElementAtOrDefault(id);

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnNetworkObjectParentChanged(NetworkObject parentNetworkObject) { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        public virtual void OnOwnershipChanged(ulong previous, ulong current) { }
        public virtual void OnDestroy() { }
        protected virtual void OnNetworkPostSpawn() { }
        protected virtual void OnNetworkSessionSynchronized() { }
        protected virtual void OnInSceneObjectsSpawned() { }

        internal void InternalSpawn()
        {
            __initializeRpcs();
            __initializeVariables();
            OnNetworkSpawn();
            OnNetworkPostSpawn();
        }
        internal void InternalDespawn() => OnNetworkDespawn();

        protected virtual void __initializeVariables() { }
        protected virtual void __initializeRpcs() { }

        /// <summary>A generated-form RPC's receive side: reads the arguments and calls the RPC in the Execute stage.</summary>
        public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);
        private static readonly Dictionary<uint, RpcReceiveHandler> s_RpcHandlers = new Dictionary<uint, RpcReceiveHandler>();
        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) => s_RpcHandlers[hash] = handler;
        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) => new FastBufferWriter(64, Collections.Allocator.Temp);
        /// <summary>Delivers the written call to the handler registered for its id, in this process: the host is every client.</summary>
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            if (s_RpcHandlers.TryGetValue(rpcMethodId, out RpcReceiveHandler handler))
                handler(this, new FastBufferReader(bufferWriter, Collections.Allocator.Temp), new __RpcParams { Client = clientRpcParams });
        }
        protected internal virtual string __getTypeName() => GetType().Name;
    }

    public abstract class NetworkVariableBase : IDisposable
    {
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            ReadPerm = readPerm; WritePerm = writePerm;
        }
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
        public string Name { get; internal set; }
        public bool CanClientRead(ulong clientId) => true;
        /// <summary>
        /// Permission checks always pass in this stub, so a write is never refused because of
        /// WritePerm.
        /// </summary>
        public bool CanClientWrite(ulong clientId) => true;
        public virtual void SetDirty(bool isDirty) { }
        public virtual bool IsDirty() => false;
        public virtual void Dispose() { }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T m_Value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm) { m_Value = value; }

        public virtual T Value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                T previous = m_Value;
                m_Value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
        /// <summary>
        /// PreviousValue is never assigned in this stub and stays default, whereas Unity.Netcode
        /// updates it when the value changes.
        /// </summary>
        public T PreviousValue { get; private set; }
        public void CheckDirtyState(bool forceCheck = false) { }
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        private readonly List<T> m_List = new List<T>();
        public NetworkList() { }
        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm) { if (values != null) m_List.AddRange(values); }
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        public int Count => m_List.Count;
        /// <summary>
        /// Change events in this stub never fill PreviousValue, which Unity.Netcode sets for a
        /// value change.
        /// </summary>
        public T this[int index] { get => m_List[index]; set { m_List[index] = value; OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Value, Index = index, Value = value }); } }
        public void Add(T item) { m_List.Add(item); OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Add, Index = m_List.Count - 1, Value = item }); }
        /// <summary>
        /// Removing by item here raises a RemoveAt event through RemoveAt, whereas Unity.Netcode
        /// raises an event of type Remove.
        /// </summary>
        public bool Remove(T item) { int i = m_List.IndexOf(item); if (i < 0) return false; RemoveAt(i); return true; }
        public void RemoveAt(int index) { T v = m_List[index]; m_List.RemoveAt(index); OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.RemoveAt, Index = index, Value = v }); }
        public void Clear() { m_List.Clear(); OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Clear }); }
        public bool Contains(T item) => m_List.Contains(item);
        public int IndexOf(T item) => m_List.IndexOf(item);
        public void Insert(int index, T item) { m_List.Insert(index, item); OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Insert, Index = index, Value = item }); }
        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => m_List.GetEnumerator();
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    /// <summary>Registers how a network variable's type is written and compared. The stand-in's variables keep
    /// their values in the one process and compare them with Equals, so there is nothing to register.</summary>
    public static class NetworkVariableSerializationTypes
    {
        public static void InitializeSerializer_UnmanagedINetworkSerializable<T>() where T : unmanaged, INetworkSerializable { }
        public static void InitializeSerializer_UnmanagedByMemcpy<T>() where T : unmanaged { }
        public static void InitializeEqualityChecker_UnmanagedIEquatable<T>() where T : unmanaged, IEquatable<T> { }
    }

    public struct NetworkObjectReference : INetworkSerializable, IEquatable<NetworkObjectReference>
    {
        private ulong m_NetworkObjectId;
        public ulong NetworkObjectId { get => m_NetworkObjectId; set => m_NetworkObjectId = value; }
        /// <summary>
        /// A null object becomes id 0 here, whereas Unity.Netcode throws for a null or unspawned
        /// NetworkObject.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { m_NetworkObjectId = networkObject != null ? networkObject.NetworkObjectId : 0ul; }
        public NetworkObjectReference(GameObject gameObject) : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null) { }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(m_NetworkObjectId, out networkObject);
            return networkObject != null;
        }
        public void NetworkSerialize<TReaderWriter>(BufferSerializer<TReaderWriter> serializer) where TReaderWriter : IReaderWriter => serializer.SerializeValue(ref m_NetworkObjectId);
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
        public static implicit operator NetworkObject(NetworkObjectReference r) { r.TryGet(out NetworkObject o); return o; }
        public static implicit operator GameObject(NetworkObjectReference r) { r.TryGet(out NetworkObject o); return o != null ? o.gameObject : null; }
        public bool Equals(NetworkObjectReference other) => m_NetworkObjectId == other.m_NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => m_NetworkObjectId.GetHashCode();
    }

    public struct NetworkBehaviourReference : INetworkSerializable, IEquatable<NetworkBehaviourReference>
    {
        private NetworkObjectReference m_Object;
        private ushort m_BehaviourId;
        public NetworkBehaviourReference(NetworkBehaviour b) { m_Object = new NetworkObjectReference(b != null ? b.NetworkObject : null); m_BehaviourId = b != null ? b.NetworkBehaviourId : (ushort)0; }
        public bool TryGet(out NetworkBehaviour behaviour, NetworkManager networkManager = null)
        {
            behaviour = m_Object.TryGet(out NetworkObject o) ? o.GetComponentsInChildren<NetworkBehaviour>(true).ElementAtOrDefault(m_BehaviourId) : null;
            return behaviour != null;
        }
        public bool TryGet<T>(out T behaviour, NetworkManager networkManager = null) where T : NetworkBehaviour
        {
            TryGet(out NetworkBehaviour b, networkManager);
            behaviour = b as T;
            return behaviour != null;
        }
        public void NetworkSerialize<TReaderWriter>(BufferSerializer<TReaderWriter> serializer) where TReaderWriter : IReaderWriter { m_Object.NetworkSerialize(serializer); serializer.SerializeValue(ref m_BehaviourId); }
        public static implicit operator NetworkBehaviourReference(NetworkBehaviour b) => new NetworkBehaviourReference(b);
        public static implicit operator NetworkBehaviour(NetworkBehaviourReference r) { r.TryGet(out NetworkBehaviour b); return b; }
        public bool Equals(NetworkBehaviourReference other) => m_Object.Equals(other.m_Object) && m_BehaviourId == other.m_BehaviourId;
        public override bool Equals(object obj) => obj is NetworkBehaviourReference r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_Object, m_BehaviourId);
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool SyncRotAngleX = true, SyncRotAngleY = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public bool InLocalSpace;
        public bool Interpolate = true;
        public float PositionThreshold = 0.001f;
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale) { transform.position = newPosition; transform.rotation = newRotation; transform.localScale = newScale; }
        public void SetState(Vector3? posIn = null, Quaternion? rotIn = null, Vector3? scaleIn = null, bool teleportDisabled = true)
        {
            if (posIn.HasValue) transform.position = posIn.Value;
            if (rotIn.HasValue) transform.rotation = rotIn.Value;
            if (scaleIn.HasValue) transform.localScale = scaleIn.Value;
        }
    }

    public class NetworkAnimator : NetworkBehaviour
    {
        public Animator Animator { get; set; }
        public void SetTrigger(string name) => (Animator ?? GetComponent<Animator>())?.SetTrigger(name);
        public void SetTrigger(int hash) => (Animator ?? GetComponent<Animator>())?.SetTrigger(hash);
        public void ResetTrigger(string name) => (Animator ?? GetComponent<Animator>())?.ResetTrigger(name);
    }

    public class NetworkRigidbody : NetworkBehaviour { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>
    /// These fixed strings hold a managed string of any length in this stub, without the fixed byte
    /// capacity of the Unity.Collections types.
    /// </summary>
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        private string m_Value;
        public FixedString32Bytes(string s) { m_Value = s; }
        public int Length => m_Value?.Length ?? 0;
        public bool IsEmpty => Length == 0;
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
        public override string ToString() => m_Value ?? string.Empty;
        public bool Equals(FixedString32Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString32Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public string Value => ToString();
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        private string m_Value;
        public FixedString64Bytes(string s) { m_Value = s; }
        public int Length => m_Value?.Length ?? 0;
        public bool IsEmpty => Length == 0;
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public override string ToString() => m_Value ?? string.Empty;
        public bool Equals(FixedString64Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public string Value => ToString();
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        private string m_Value;
        public FixedString128Bytes(string s) { m_Value = s; }
        public int Length => m_Value?.Length ?? 0;
        public bool IsEmpty => Length == 0;
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public override string ToString() => m_Value ?? string.Empty;
        public bool Equals(FixedString128Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public string Value => ToString();
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Array;
        public NativeArray(int length, Allocator allocator) { m_Array = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }
        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;
        public T this[int index] { get => m_Array[index]; set => m_Array[index] = value; }
        public T[] ToArray() => (T[])m_Array.Clone();
        public void Dispose() { m_Array = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? Array.Empty<T>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
