/*
 * Binds masked enemies to the dead players they mimic, with the server as the only writer and
 * clients mirroring it through two named messages. Update attaches to the current NetworkManager,
 * registers the message handlers and connection callbacks, then walks the entries each frame,
 * binding or releasing each one; on the server any removal bumps the revision and broadcasts.
 * Publish adds a server binding, replacing any earlier one for the same player slot. A client
 * requests a snapshot with its nonce, the server answers every subscriber with epochs, revision
 * and entries, and ReceiveSnapshot drops stale snapshots while reusing matching entries. Reset and
 * Detach clear the shared static state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace BeldaRa.AI;

internal static class ChoirMaskedIdentity
{
    private const string RequestMessage = "ZENRIRIX.Choir.Masked.Request";
    private const string SnapshotMessage = "ZENRIRIX.Choir.Masked.Snapshot";
    /// <summary>
    /// Live bindings: authoritative on the server, and on a client the contents of the last
    /// accepted snapshot.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    /// <summary>
    /// Scratch list used to build a client's next entry list.
    /// </summary>
    private static readonly List<Entry> Incoming = new();
    /// <summary>
    /// Client-side object ids released locally; snapshots that still list them are skipped until a
    /// snapshot no longer contains them.
    /// </summary>
    private static readonly List<ulong> Retired = new();
    private static readonly List<ulong> ReceivedObjects = new();
    /// <summary>
    /// Server-side map from client id to the nonce of its latest request; Broadcast sends to each.
    /// </summary>
    private static readonly Dictionary<ulong, uint> Subscribers = new();
    /// <summary>
    /// Server-side epoch at which each client connected or first asked; it is echoed to that client
    /// so the client can tell a new connection apart.
    /// </summary>
    private static readonly Dictionary<ulong, uint> ConnectionEpochs = new();
    private static NetworkManager _manager;
    /// <summary>
    /// Incremented on every Reset; a client accepts only snapshots carrying its current nonce.
    /// </summary>
    private static uint _nonce;
    /// <summary>
    /// The server bumps _revision on each change and _epoch on each reset; a client keeps the last
    /// accepted epoch and revision, the connection epoch pinned from its first snapshot and a count
    /// of its own resets.
    /// </summary>
    private static uint _revision, _receivedRevision, _epoch, _receivedEpoch, _connectionEpoch, _localResetCount;
    private static bool _requested, _hasConnectionEpoch;

    internal static void Update()
    {
        var manager = NetworkManager.Singleton;
        // A changed singleton or one that stopped listening is detached first, so state from an
        // earlier session cannot leak into the new one.
        if (manager != _manager || manager != null && !manager.IsListening)
        {
            Detach();
            if (manager != null && manager.IsListening)
            {
                _manager = manager;
                _manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
                _manager.CustomMessagingManager.RegisterNamedMessageHandler(SnapshotMessage, ReceiveSnapshot);
                _manager.OnClientConnectedCallback += OnConnected;
                _manager.OnClientDisconnectCallback += OnDisconnected;
                // Clients already connected before this attach get the current epoch here, because
                // the callback added above only fires for later connections.
                if (_manager.IsServer) foreach (var client in _manager.ConnectedClients.Keys) ConnectionEpochs[client] = _epoch;
            }
        }
        if (_manager == null) return;
        // A client asks once per reset; Reset clears _requested so the next Update asks again.
        if (!_requested && !_manager.IsServer && _manager.IsConnectedClient) Request();

        var changed = false;
        // Iterates backward so RemoveAt does not skip entries.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            var entry = Entries[i];
            // Snapshot entries arrive with only an object id; the component is resolved once that
            // object shows up in SpawnedObjects.
            if (entry.Masked == null && _manager.SpawnManager.SpawnedObjects.TryGetValue(entry.Object, out var o))
                entry.Masked = o.GetComponent<MaskedPlayerEnemy>();
            if (entry.Masked == null)
            {
                // Clients never erase a missing object.
                if (!_manager.IsServer) continue;
                // On the server a vanished object ends the binding, and the removal is published
                // below.
                Release(entry);
                Entries.RemoveAt(i);
                changed = true;
                continue;
            }
            // A clientside release is recorded in Retired so a snapshot still listing the object
            // does not bind it again.
            if (!entry.Masked.IsSpawned || entry.Masked.isEnemyDead || !TryApply(entry))
            {
                if (!_manager.IsServer && !Retired.Contains(entry.Object)) Retired.Add(entry.Object);
                Release(entry);
                Entries.RemoveAt(i);
                changed = true;
            }
        }
        // Only the server publishes; clients wait for the next snapshot.
        if (changed && _manager.IsServer)
        {
            _revision++;
            Broadcast();
        }
    }

    internal static void Publish(MaskedPlayerEnemy masked, PlayerControllerB player, int suit, bool outside)
    {
        Update();
        // Update runs first so the manager and entries are current; only the server binds, and
        // only a spawned masked to an already dead player.
        if (_manager == null || !_manager.IsServer || masked == null || !masked.IsSpawned || player == null || !player.isPlayerDead) return;
        // A slot keeps at most one masked: earlier bindings for the same player slot are released
        // before the new one is applied.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            if (Entries[i].Slot != player.playerClientId) continue;
            Release(Entries[i]);
            Entries.RemoveAt(i);
        }
        var entry = new Entry
        {
            Object = masked.NetworkObjectId,
            Slot = player.playerClientId,
            Client = player.actualClientId,
            Suit = suit,
            Outside = outside,
            Masked = masked,
        };
        if (!TryApply(entry)) return;
        Entries.Add(entry);
        _revision++;
        Broadcast();
    }

    /// <summary>
    /// Looks up whoever now holds the slot. If that is not the same client or not dead, the entry
    /// stays only on a client that has not bound yet, so a client waits for local state to catch
    /// up. A bound entry stays valid only while the slot resolves to the same player; an unresolved
    /// masked is kept pending. Otherwise it links both ways: the masked mimics the victim with its
    /// suit and outside flag, and the victim redirects to the masked.
    /// </summary>
    private static bool TryApply(Entry entry)
    {
        var victim = ChoirVictimIdentity.FromSlot(entry.Slot);
        if (victim == null || victim.actualClientId != entry.Client || !victim.isPlayerDead)
            return entry.Player == null && !_manager.IsServer;
        if (entry.Player != null) return entry.Player == victim;
        if (entry.Masked == null) return true;
        entry.Player = victim;
        entry.Masked.mimickingPlayer = victim;
        entry.Masked.allowSpawningWithoutPlayer = false;
        entry.Masked.SetSuit(entry.Suit);
        entry.Masked.SetEnemyOutside(entry.Outside);
        victim.redirectToEnemy = entry.Masked;
        entry.Masked.SetVisibilityOfMaskedEnemy();
        return true;
    }

    /// <summary>
    /// Undoes only links that still point at this pairing, so a newer binding on the same player or
    /// masked is left intact, then clears Player so the entry could bind again.
    /// </summary>
    private static void Release(Entry entry)
    {
        if (entry.Player != null && entry.Player.redirectToEnemy == entry.Masked) entry.Player.redirectToEnemy = null;
        if (entry.Masked != null && entry.Masked.mimickingPlayer == entry.Player)
        {
            entry.Masked.mimickingPlayer = null;
            entry.Masked.allowSpawningWithoutPlayer = true;
            entry.Masked.SetVisibilityOfMaskedEnemy();
        }
        entry.Player = null;
    }

    /// <summary>
    /// Each reset takes a new nonce, so replies to older requests are dropped. With advanceEpoch,
    /// the server bumps _epoch so clients wipe old entries, and a client counts the reset:
    /// connected at epoch 3 and reset twice, it accepts only epoch 5 or later.
    /// </summary>
    internal static void Reset(bool advanceEpoch = true)
    {
        foreach (var entry in Entries) Release(entry);
        Entries.Clear();
        Retired.Clear();
        _nonce++;
        if (advanceEpoch && _manager != null)
        {
            if (_manager.IsServer) _epoch++;
            else _localResetCount++;
        }
        _requested = false;
        if (_manager != null && _manager.IsServer)
        {
            _revision++;
            Broadcast();
        }
    }

    /// <summary>
    /// _manager is cleared before Reset(false), so that reset neither advances an epoch nor
    /// broadcasts; the counters are then zeroed for the next attach.
    /// </summary>
    private static void Detach()
    {
        if (_manager != null)
        {
            _manager.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestMessage);
            _manager.CustomMessagingManager?.UnregisterNamedMessageHandler(SnapshotMessage);
            _manager.OnClientConnectedCallback -= OnConnected;
            _manager.OnClientDisconnectCallback -= OnDisconnected;
        }
        _manager = null;
        Reset(false);
        Subscribers.Clear();
        ConnectionEpochs.Clear();
        _localResetCount = _connectionEpoch = _receivedEpoch = _epoch = 0;
        _hasConnectionEpoch = false;
        _revision = _receivedRevision = 0;
    }

    private static void OnConnected(ulong client)
    {
        if (_manager.IsServer)
        {
            // An epoch already recorded by an earlier request is not overwritten.
            if (!ConnectionEpochs.ContainsKey(client)) ConnectionEpochs.Add(client, _epoch);
        }
        else if (client == _manager.LocalClientId) Request();
    }

    private static void OnDisconnected(ulong client)
    {
        Subscribers.Remove(client);
        ConnectionEpochs.Remove(client);
        // The local side losing its connection wipes all bindings; otherwise only bindings for the
        // departing client are dropped.
        if (client == _manager.LocalClientId)
        {
            Reset(false);
            return;
        }
        var changed = false;
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            if (Entries[i].Client != client) continue;
            if (!_manager.IsServer && !Retired.Contains(Entries[i].Object)) Retired.Add(Entries[i].Object);
            Release(Entries[i]);
            Entries.RemoveAt(i);
            changed = true;
        }
        if (changed && _manager.IsServer)
        {
            _revision++;
            Broadcast();
        }
    }

    private static void Request()
    {
        // Marked before sending; the payload is just the 4-byte nonce.
        _requested = true;
        using var writer = new FastBufferWriter(4, Allocator.Temp);
        writer.WriteValueSafe(_nonce);
        _manager.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        // Unknown senders and payloads shorter than a nonce are ignored; Update runs before
        // replying so the snapshot reflects current spawns.
        if (_manager == null || !_manager.IsServer || !_manager.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(4)) return;
        Update();
        reader.ReadValueSafe(out uint nonce);
        if (!ConnectionEpochs.ContainsKey(sender)) ConnectionEpochs.Add(sender, _epoch);
        // A newer request replaces the stored nonce, so later broadcasts carry it.
        Subscribers[sender] = nonce;
        SendSnapshot(sender, nonce);
    }

    private static void Broadcast()
    {
        foreach (var pair in Subscribers) SendSnapshot(pair.Key, pair.Value);
    }

    private static void SendSnapshot(ulong client, uint nonce)
    {
        // Layout is a 20-byte header (four uints and an int count), then 29 bytes per entry: three
        // ulongs, an int suit and a one-byte bool.
        using var writer = new FastBufferWriter(20 + Entries.Count * 29, Allocator.Temp);
        writer.WriteValueSafe(nonce);
        writer.WriteValueSafe(ConnectionEpochs[client]);
        writer.WriteValueSafe(_epoch);
        writer.WriteValueSafe(_revision);
        writer.WriteValueSafe(Entries.Count);
        for (var i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            writer.WriteValueSafe(entry.Object);
            writer.WriteValueSafe(entry.Slot);
            writer.WriteValueSafe(entry.Client);
            writer.WriteValueSafe(entry.Suit);
            writer.WriteValueSafe(entry.Outside);
        }
        _manager.CustomMessagingManager.SendNamedMessage(SnapshotMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void ReceiveSnapshot(ulong sender, FastBufferReader reader)
    {
        if (_manager == null || _manager.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(20)) return;
        reader.ReadValueSafe(out uint nonce);
        reader.ReadValueSafe(out uint connectionEpoch);
        reader.ReadValueSafe(out uint epoch);
        reader.ReadValueSafe(out uint revision);
        reader.ReadValueSafe(out int count);
        // Rejects a wrong nonce, a count outside 0 to 1024, or a payload shorter than count
        // entries.
        if (nonce != _nonce || count < 0 || count > 1024 || !reader.TryBeginRead(count * 29)) return;
        // The first snapshot past the nonce and size checks pins the connection epoch.
        if (!_hasConnectionEpoch)
        {
            _connectionEpoch = connectionEpoch;
            _hasConnectionEpoch = true;
        }
        // Drops a snapshot from another connection, one older than the client's own resets, an
        // older epoch, or a lower revision in the same epoch; an equal revision is accepted.
        if (connectionEpoch != _connectionEpoch || epoch < _connectionEpoch + _localResetCount || epoch < _receivedEpoch ||
            epoch == _receivedEpoch && revision < _receivedRevision) return;
        // A newer epoch starts over, releasing every binding and forgetting retired ids.
        if (epoch > _receivedEpoch)
        {
            foreach (var previous in Entries) Release(previous);
            Entries.Clear();
            Retired.Clear();
        }
        _receivedEpoch = epoch;
        _receivedRevision = revision;
        // Entries matching object, slot, client and suit are reused with their resolved
        // references; Outside is not compared.
        foreach (var previous in Entries) previous.Retained = false;
        Incoming.Clear();
        ReceivedObjects.Clear();
        for (var i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ulong o);
            reader.ReadValueSafe(out ulong slot);
            reader.ReadValueSafe(out ulong client);
            reader.ReadValueSafe(out int suit);
            reader.ReadValueSafe(out bool outside);
            ReceivedObjects.Add(o);
            if (Retired.Contains(o)) continue;
            Entry retained = null;
            foreach (var previous in Entries)
                if (previous.Object == o && previous.Slot == slot && previous.Client == client && previous.Suit == suit)
                {
                    retained = previous;
                    retained.Retained = true;
                    break;
                }
            Incoming.Add(retained ?? new Entry { Object = o, Slot = slot, Client = client, Suit = suit, Outside = outside });
        }
        // Old entries not matched are released before the list is replaced.
        for (var i = 0; i < Entries.Count; i++) if (!Entries[i].Retained) Release(Entries[i]);
        Entries.Clear();
        Entries.AddRange(Incoming);
        Incoming.Clear();
        // Retired ids the server no longer lists are forgotten.
        for (var i = Retired.Count - 1; i >= 0; i--) if (!ReceivedObjects.Contains(Retired[i])) Retired.RemoveAt(i);
        ReceivedObjects.Clear();
    }

    /// <summary>
    /// Object, Slot, Client, Suit and Outside are replicated; Masked and Player are local
    /// references, and Retained is a flag used while merging a snapshot.
    /// </summary>
    private sealed class Entry
    {
        internal ulong Object, Slot, Client;
        internal int Suit;
        internal bool Outside;
        internal MaskedPlayerEnemy Masked;
        internal PlayerControllerB Player;
        internal bool Retained;
    }
}
