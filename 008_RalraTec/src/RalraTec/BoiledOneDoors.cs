/*
 * Keeps a server-owned, networked list of held doors with release times and makes each peer apply
 * the holds that list names. On the host, each frame drops expired entries, or all of them once
 * the haunt stops haunting. When the pick timer allows, it then gathers regular and big doors near
 * the target, picks some at random and appends them with one shared end time. Any list change sets
 * a flag, and every peer's Update turns the list into hold components, acquiring new ones and
 * releasing dropped ones. Despawn and destroy release whatever this peer still holds.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec;

/// <summary>A door reference with its release time, copied to every client through the collection.</summary>
internal struct BoiledOneHeldDoor : INetworkSerializeByMemcpy, System.IEquatable<BoiledOneHeldDoor>
{
    public NetworkBehaviourReference Door;
    public double EndTime;

    public BoiledOneHeldDoor(NetworkBehaviourReference door, double endTime)
    {
        Door = door;
        EndTime = endTime;
    }

    public bool Equals(BoiledOneHeldDoor other)
    {
        return Door.Equals(other.Door) && EndTime.Equals(other.EndTime);
    }

    public override bool Equals(object obj) => obj is BoiledOneHeldDoor other && Equals(other);

    public override int GetHashCode() => Door.GetHashCode() * 397 ^ EndTime.GetHashCode();
}

/// <summary>The Boiled One door hold service.</summary>
internal sealed class BoiledOneDoors : NetworkBehaviour
{
    /// <summary>
    /// Uses Unity's overloaded null check, so a destroyed hold counts as gone and is dropped from
    /// the applied list without Release being called.
    /// </summary>
    private static readonly System.Func<BoiledOneDoorHold, bool> Alive = hold => hold != null;
    private static readonly System.Action<BoiledOneDoorHold> AcquireHold = hold => hold.Acquire();
    private static readonly System.Action<BoiledOneDoorHold> ReleaseHold = hold => hold.Release();
    /// <summary>
    /// Int Random.Range excludes its upper bound, giving 0 to count-1, which the rules' shuffle
    /// adds to its slot; with count 3 at slot 0 the swap partner is slot 0, 1 or 2.
    /// </summary>
    private static readonly System.Func<int, int> RandomIndex = count => Random.Range(0, count);

    // Created in Awake.
    private NetworkList<BoiledOneHeldDoor> _held;
    /// <summary>
    /// _applied holds the components this peer has acquired and must match them exactly, because
    /// acquire and release are counted per hold.
    /// </summary>
    private readonly List<BoiledOneDoorHold> _applied = new();
    private readonly List<BoiledOneDoorHold> _desired = new();
    /// <summary>
    /// Scratch lists for one pick: the same index names a door and its candidate data, and _picked
    /// holds such indices; all three are emptied after each pick.
    /// </summary>
    private readonly List<NetworkBehaviour> _candidateDoors = new();
    private readonly List<BoiledOneDoorCandidate> _candidates = new();
    private readonly List<int> _picked = new();
    private IBoiledOneHaunt _haunt;
    /// <summary>
    /// Server time before which no new pick runs; starting at 0 lets the first eligible frame pick.
    /// </summary>
    private double _nextPickTime;
    private bool _reconcile;

    private void Awake()
    {
        _held = new NetworkList<BoiledOneHeldDoor>();
        _haunt = GetComponent<IBoiledOneHaunt>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _held.OnListChanged += OnHeldChanged;
        // Forces a first reconcile so a client joining with entries already in the list applies
        // them without waiting for a change event.
        _reconcile = true;
    }

    public override void OnNetworkDespawn()
    {
        _held.OnListChanged -= OnHeldChanged;
        // After despawn the list no longer drives this peer, so its holds are released here.
        ReleaseApplied();
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        ReleaseApplied();
        base.OnDestroy();
    }

    private void OnHeldChanged(NetworkListEvent<BoiledOneHeldDoor> change)
    {
        _reconcile = true;
    }

    private void Update()
    {
        if (!IsSpawned) return;
        // The host runs its step and then the same reconcile path as clients.
        if (IsServer) HostStep();
        if (_reconcile) Reconcile();
    }

    private void HostStep()
    {
        var net = NetworkManager;
        var now = net.ServerTime.Time;
        var haunting = _haunt != null && _haunt.Phase == BoiledOnePhase.Haunting;

        var changed = false;
        // End the holds before choosing fresh ones, so an expired entry's door can be re-picked.
        for (var i = _held.Count - 1; i >= 0; i--)
        {
            // Leaving the haunting phase clears every entry, ending all holds at once.
            if (!haunting || BoiledOneDoorRules.Expired(_held[i].EndTime, now))
            {
                _held.RemoveAt(i);
                changed = true;
            }
        }

        var target = haunting ? _haunt.Target : null;
        var config = Plugin.ModConfig;
        // The timer is reset only after an attempt, even one that picks nothing; while picking is
        // blocked, for example with the target in the ship, the old time stays and the first
        // allowed frame may pick at once.
        if (BoiledOneDoorRules.MayPick(
                config.DoorsEnabled.Value, haunting, target != null,
                haunting && _haunt.TargetInShip, now, _nextPickTime))
        {
            // |= keeps a change already made by the expiry loop.
            changed |= Pick(target.transform.position, now, config.DoorHoldSeconds.Value);
            // With delays 10 and 30 seconds and a roll of 0.5, the next pick comes 20 seconds
            // later; a reversed 30 and 10 gives the same.
            _nextPickTime = BoiledOneDoorRules.NextPickTime(
                now, config.DoorIntervalMinSeconds.Value,
                config.DoorIntervalMaxSeconds.Value, Random.value);
        }

        // Reconcile directly rather than relying on the host's OnListChanged callback.
        if (changed) Reconcile();
    }

    private bool Pick(Vector3 targetPosition, double now, float holdSeconds)
    {
        var sor = StartOfRound.Instance;
        var shipBounds = sor != null ? sor.shipBounds : null;
        var hasShip = shipBounds != null;
        var bounds = hasShip ? shipBounds.bounds : default;
        // Regular doors report their own lock and lock-picking state; big doors pass false for
        // both.
        foreach (var door in Object.FindObjectsByType<DoorLock>(UnityEngine.FindObjectsSortMode.None))
            AddCandidate(door, BoiledOneDoorKind.Regular, door.isLocked, door.isPickingLock, targetPosition, hasShip, bounds);
        foreach (var door in Object.FindObjectsByType<TerminalAccessibleObject>(UnityEngine.FindObjectsSortMode.None))
            if (door.isBigDoor)
                AddCandidate(door, BoiledOneDoorKind.Big, false, false,
                    targetPosition, hasShip, bounds);
        // Twins are linked after both scans, when every candidate has its index.
        LinkTwins();
        BoiledOneDoorRules.Pick(_candidates, BoiledOneDoorTuning.RadiusMeters, BoiledOneDoorTuning.MaxDoorsPerPick,
            RandomIndex, _picked);

        // Every door picked in this call, twins included, gets the same end time, so a pair
        // releases together.
        var end = now + holdSeconds;
        for (var i = 0; i < _picked.Count; i++)
            _held.Add(new BoiledOneHeldDoor(new NetworkBehaviourReference(_candidateDoors[_picked[i]]), end));
        var changed = _picked.Count > 0;
        _candidateDoors.Clear();
        _candidates.Clear();
        _picked.Clear();
        return changed;
    }

    private void AddCandidate(
        NetworkBehaviour door, BoiledOneDoorKind kind, bool locked, bool beingPicked,
        Vector3 targetPosition, bool hasShip, Bounds shipBounds)
    {
        // Only doors with an animator trigger can be held.
        if (!door.TryGetComponent(out AnimatedObjectTrigger _)) return;
        var position = door.transform.position;
        // Both lists are appended together so one index stays valid in each.
        _candidateDoors.Add(door);
        _candidates.Add(new BoiledOneDoorCandidate
        {
            Kind = kind,
            DistanceMeters = Vector3.Distance(targetPosition, position),
            Networked = door.IsSpawned,
            InShip = hasShip && shipBounds.Contains(position),
            Locked = locked,
            BeingPicked = beingPicked,
            Held = BoiledOneDoorHold.IsHeld(door),
        });
    }

    /// <summary>Pairs reciprocal twin doors regardless of distance.</summary>
    private void LinkTwins()
    {
        for (var i = 0; i < _candidateDoors.Count; i++)
        {
            // A candidate already paired keeps its first link, and a twin that is not itself a
            // candidate is not found, so each door joins at most one pair.
            if (_candidates[i].HasTwin) continue;
            if (_candidateDoors[i] is not DoorLock doorLock || doorLock.twinDoor == null) continue;
            var j = _candidateDoors.IndexOf(doorLock.twinDoor);
            if (j < 0 || j == i || _candidates[j].HasTwin) continue;
            SetTwin(i, j);
            SetTwin(j, i);
        }
    }

    private void SetTwin(int index, int twin)
    {
        var candidate = _candidates[index];
        candidate.HasTwin = true;
        candidate.Twin = twin;
        _candidates[index] = candidate;
    }

    private void Reconcile()
    {
        // Cleared first so an unresolved door below can set it again for the next frame.
        _reconcile = false;
        _desired.Clear();
        for (var i = 0; i < _held.Count; i++)
        {
            var held = _held[i];
            // For returns the door's existing hold component or adds one, so a door listed twice
            // resolves to the same component.
            var door = held.Door.TryGet(out NetworkBehaviour behaviour, NetworkManager)
                ? BoiledOneDoorHold.For(behaviour)
                : null;

            // The collection may arrive before its door spawns. Keep retrying then
            // instead of waiting for another list event.
            if (door == null) _reconcile = true;
            else _desired.Add(door);
        }

        // The rules release holds no longer desired while their doors still exist, and acquire
        // each new hold once even if it appears twice in the desired list.
        BoiledOneDoorRules.Reconcile(_applied, _desired, Alive, AcquireHold, ReleaseHold);
        _desired.Clear();
    }

    private void ReleaseApplied()
    {
        // Empties _applied, releasing each hold that still exists; a second call from despawn then
        // destroy finds nothing left.
        BoiledOneDoorRules.ReleaseAll(_applied, Alive, ReleaseHold);
    }
}
