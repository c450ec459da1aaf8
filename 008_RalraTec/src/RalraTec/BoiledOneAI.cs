/*
 * Runs the Boiled One haunt for one spawned enemy. Each frame on the host, it builds per-player
 * flags (alive, in the ship, already haunted by another instance) and advances a
 * `BoiledOneHauntLogic` with server time and the current settings. When the logic asks, it places
 * the body on the NavMesh near the target, turns it to face them, and publishes state, position
 * and yaw in a server-written network variable. Every peer applies snapshot changes: clients copy
 * the pose, `StateChanged` fires, audio is muted for everyone but the target, and only the target
 * sees the mesh. A static list of live instances lets each host instance skip players another
 * instance is already haunting.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Random = System.Random;

namespace RalraTec;

/// <summary>
/// Server state machine for the Boiled One encounter. The server owns the choice of target, placement, kill, countdown and cooldowns; clients mirror the snapshot.
/// </summary>
public sealed class BoiledOneAI : EnemyAI, IBoiledOneHaunt
{
    /// <summary>
    /// Initialised with `TargetSlot` -1 so that a peer reading before the host's first `Commit`
    /// sees no target.
    /// </summary>
    private readonly NetworkVariable<BoiledOneHauntSnapshot> _snapshot = new(new BoiledOneHauntSnapshot { State = new BoiledOneHauntState { TargetSlot = -1 } }, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// `Ensure` is called at the top of every `Update`, before any other work that frame.
    /// </summary>
    private readonly ServerOwnershipGuard _ownership = new();
    private readonly Random _random = new();

    /// <summary>
    /// Shared by every instance in the process. Entries are added on spawn, removed on despawn or
    /// destroy, and pruned by `ResetRoundState`. `IsHauntedByOther` scans this list.
    /// </summary>
    private static readonly List<BoiledOneAI> Live = new();
    /// <summary>
    /// Created only on the server in `OnNetworkSpawn` and cleared on despawn. The host-only methods
    /// test it for null, so on clients they return at once.
    /// </summary>
    private BoiledOneHauntLogic _logic;
    /// <summary>
    /// The state from the last applied snapshot, which clients and host both read. `TargetSlot` -1
    /// means no target.
    /// </summary>
    private BoiledOneHauntState _state = new BoiledOneHauntState { TargetSlot = -1 };
    /// <summary>
    /// Reused buffer handed to the logic. It is sized from `allPlayerScripts` the first time
    /// `FillPlayers` runs.
    /// </summary>
    private BoiledOneHauntPlayer[] _players;
    private PlayerControllerB _target;
    /// <summary>
    /// Together with `IsSpawned`, this gates the first `ApplySnapshot`: whichever of `Start` and
    /// `OnNetworkSpawn` runs second performs it.
    /// </summary>
    private bool _started;
    // The most recent placement, published with every snapshot.
    private Vector3 _placedPosition;
    private float _placedYaw;
    private float _eyeHeight;
    private Collider _scanCollider;
    /// <summary>
    /// A `Time.time` before which `UpdatePresentation` keeps the body hidden, set briefly after
    /// each new placement.
    /// </summary>
    private float _hiddenUntil;
    /// <summary>
    /// The visibility last applied. `UpdatePresentation` only touches renderers when this changes.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Forces the next `ApplySnapshot` to treat its snapshot as new, so the pose is copied and
    /// `StateChanged` fires even if the fields match. It is reset on every spawn.
    /// </summary>
    private bool _firstApply = true;
    private readonly List<AudioSource> _audioSources = new();

    /// <summary>Raised on every client when the phase or target changes, so <see cref="BoiledOneEffects" /> can react.</summary>
    public event Action StateChanged;

    public BoiledOnePhase Phase => _state.Phase;
    public PlayerControllerB Target => _target;
    public bool TargetInShip => _state.TargetInShip;

    /// <summary>True when the local player is the one being haunted.</summary>
    public bool IsLocalTarget
    {
        get
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            return _target != null && network != null && _target == network.localPlayerController;
        }
    }

    public bool IsPresent => _state.IsPresent;

    /// <summary>
    /// Drops destroyed or unspawned instances so they are no longer counted by `IsHauntedByOther`.
    /// </summary>
    internal static void ResetRoundState() => Live.RemoveAll(ai => ai == null || !ai.IsSpawned);

    /// <summary>
    /// Harmony references to private `EnemyAI` fields, looked up by name. `TryPlace` writes the
    /// previous yaw and `ApplySnapshot` writes the target yaw so both match the placed pose.
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyAI, float> VanillaTargetYaw = AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");
    static readonly AccessTools.FieldRef<EnemyAI, float> VanillaPreviousYaw = AccessTools.FieldRefAccess<EnemyAI, float>("previousYRotation");

    #region Server logic

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Live.Add(this);
        // Subscribed here and removed in both `OnNetworkDespawn` and `OnDestroy`, so a second
        // removal is harmless.
        _snapshot.OnValueChanged += OnSnapshotChanged;

        if (IsServer)
        {
            _logic = new BoiledOneHauntLogic(NetworkManager.ServerTime.Time);
        }

        // If `Start` has already run, the current value is applied now; otherwise `Start` applies
        // it.
        _firstApply = true;
        if (_started)
        {
            ApplySnapshot(_snapshot.Value);
        }
    }

    public override void Start()
    {
        base.Start();

        // Hidden straight away, until the snapshot says otherwise.
        ApplyMeshVisibility();
        // Vanilla chase movement and agent rotation are switched off; position and yaw come only
        // from placement and `TurnTowards`.
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        agent.updateRotation = false;
        agent.avoidancePriority = 99;
        // `isStopped` is only set while the agent is enabled and on the NavMesh.
        if (agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
        }
        _scanCollider = transform.Find("ScanNode").GetComponent<Collider>();
        // Eye height above the root, used for the line-of-sight check at a candidate spot.
        _eyeHeight = eye.position.y - transform.position.y;
        // The body must not block players.
        transform.Find("Collision").GetComponent<Collider>().enabled = false;

        _started = true;
        if (IsSpawned)
        {
            // Covers the case where spawn came first; `_firstApply` is still true from
            // `OnNetworkSpawn`.
            ApplySnapshot(_snapshot.Value);
        }
    }

    public override void Update()
    {
        _ownership.Ensure(this, Plugin.Log);
        base.Update();

        // Clients re-pin the body to the published position every frame once a placement exists.
        if (!IsServer && _state.Placed)
        {
            // Clients hold the body at the host's published position.
            serverPosition = transform.position = _snapshot.Value.Position;
        }

        // Returns immediately on clients; `UpdatePresentation` runs on every peer.
        TickHost();
        UpdatePresentation();
    }

    public override void DoAIInterval()
    {
        // Movement and placement are driven by the host state machine, not the vanilla AI interval.
    }

    public override void OnNetworkDespawn()
    {
        _snapshot.OnValueChanged -= OnSnapshotChanged;
        Live.Remove(this);
        _logic = null;
        // Whether a target existed is captured before the reset, so listeners hear that it was
        // dropped.
        bool wasHaunting = _state.TargetSlot >= 0;
        _state = new BoiledOneHauntState { TargetSlot = -1 };
        _target = null;
        // With the state cleared, `IsLocalTarget` is false, so these calls hide the mesh and mute
        // audio.
        UpdatePresentation();
        RefreshAudio();
        if (wasHaunting)
        {
            StateChanged?.Invoke();
        }
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        _snapshot.OnValueChanged -= OnSnapshotChanged;
        Live.Remove(this);
        base.OnDestroy();
    }

    /// <summary>Called by the kill trigger on contact. Only the host acts.</summary>
    public bool TryBeginKill(BoiledOneKillTrigger trigger)
    {
        if (!IsServer || !IsSpawned || _logic == null)
        {
            return false;
        }

        int count = FillPlayers(StartOfRound.Instance);
        BoiledOneHauntSettings settings = ReadSettings();
        // The logic decides from fresh player flags and settings. On false, nothing is published
        // and the caller learns no kill started.
        if (!_logic.TryBeginKill(NetworkManager.ServerTime.Time, _players, count, in settings))
        {
            return false;
        }

        Plugin.Log.LogInfo($"[BoiledOne] Kill begins on player {_logic.State.TargetSlot} ({trigger}).");
        Commit();
        return true;
    }

    public void EndKill()
    {
        if (!IsServer || !IsSpawned || _logic == null)
        {
            return;
        }

        int count = FillPlayers(StartOfRound.Instance);
        BoiledOneHauntSettings settings = ReadSettings();
        // Publishes only when `EndKill` reports a change.
        if (_logic.EndKill(NetworkManager.ServerTime.Time, _players, count, in settings, _random))
        {
            Commit();
        }
    }

    /// <summary>
    /// These empty overrides make hits, explosions, stuns and kill requests have no effect on this
    /// enemy.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public override void HitFromExplosion(float distance)
    {
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
    }

    public override void KillEnemy(bool destroy = false)
    {
    }

    private void TickHost()
    {
        StartOfRound round = StartOfRound.Instance;
        if (!IsServer || !IsSpawned || _logic == null || round == null)
        {
            return;
        }

        int count = FillPlayers(round);
        BoiledOneHauntSettings settings = ReadSettings();
        double now = NetworkManager.ServerTime.Time;
        // The same `Random` instance feeds the logic and `TryPlace`.
        _logic.Tick(now, _players, count, in settings, _random);

        int slot = _logic.State.TargetSlot;
        PlayerControllerB target = VictimRpc.FromSlot(slot);
        // With no valid target, placement and turning are skipped, but the state is still
        // committed.
        if (target != null)
        {
            // `NotePlaced` is reported only after a successful placement. A failed attempt changes
            // nothing, and the next frame asks `WantsPlacement` again.
            if (_logic.WantsPlacement(now) && TryPlace(round, target, slot))
            {
                _logic.NotePlaced(now, in settings, _random);
            }

            TurnTowards(round, target);
        }

        // Called every host frame; `Commit` writes the network variable only when something
        // differs.
        Commit();
    }

    private int FillPlayers(StartOfRound round)
    {
        if (round == null)
        {
            return 0;
        }

        PlayerControllerB[] scripts = round.allPlayerScripts;
        _players ??= new BoiledOneHauntPlayer[scripts.Length];
        // The minimum keeps the loop inside both arrays if the player script count differs from
        // the buffer size.
        int count = Math.Min(scripts.Length, _players.Length);
        for (int i = 0; i < count; i++)
        {
            PlayerControllerB player = scripts[i];
            _players[i].Alive = player != null && player.isPlayerControlled && !player.isPlayerDead;
            _players[i].InShip = player != null && player.isInHangarShipRoom;
            _players[i].HauntedByOther = IsHauntedByOther(i);
        }

        return count;
    }

    private bool IsHauntedByOther(int slot)
    {
        for (int i = 0; i < Live.Count; i++)
        {
            BoiledOneAI other = Live[i];
            if (other == this || other == null || other._logic == null)
            {
                continue;
            }

            BoiledOneHauntState state = other._logic.State;
            // Only a Haunting or Killing phase counts as holding a slot. An instance in any other
            // phase does not block the player.
            if (state.TargetSlot == slot && (state.Phase == BoiledOnePhase.Haunting || state.Phase == BoiledOnePhase.Killing))
            {
                return true;
            }
        }
        return false;
    }

    private static BoiledOneHauntSettings ReadSettings()
    {
        BoiledOneConfig config = Plugin.ModConfig;
        // Settings are read fresh on every call, so config edits reach the logic on the next tick.
        return new BoiledOneHauntSettings
        {
            KillEnabled = config.KillEnabled.Value,
            CountdownEnabled = config.CountdownEnabled.Value,
            CountdownSeconds = config.CountdownSeconds.Value,
            RestSeconds = config.RestSeconds.Value,
            TeleportIntervalMinSeconds = config.TeleportIntervalMinSeconds.Value,
            TeleportIntervalMaxSeconds = config.TeleportIntervalMaxSeconds.Value
        };
    }
    #endregion

    #region Placement and presentation

    private void Commit()
    {
        BoiledOneHauntSnapshot snapshot = new() { State = _logic.State, Position = _placedPosition, Yaw = _placedYaw };
        // Comparing first avoids reassigning the network variable each frame when nothing changed.
        if (!snapshot.Equals(_snapshot.Value))
        {
            _snapshot.Value = snapshot;
        }
    }

    private bool TryPlace(StartOfRound round, PlayerControllerB target, int slot)
    {
        BoiledOneHauntPlacement.CandidateOffset(_random.NextDouble(), _random.NextDouble(), out float x, out float z);
        Vector3 reference = target.transform.position;
        // The random offset is snapped to the NavMesh within 1.905 m using the agent's area mask.
        // No hit rejects this attempt.
        if (!NavMesh.SamplePosition(reference + new Vector3(x, 0f, z), out NavMeshHit hit, 1.905f, agent.areaMask))
        {
            return false;
        }

        Vector3 position = hit.position;
        if (IsInsideMineshaftElevator(position))
        {
            return false;
        }

        Vector3 offset = position - reference;
        Vector3 forward = target.transform.forward;
        // This one mask serves both the sight line and the body-room test.
        int structural = round.collidersAndRoomMaskAndDefault;
        BoiledOnePlacementCandidate candidate = new()
        {
            OffsetX = offset.x,
            OffsetY = offset.y,
            OffsetZ = offset.z,
            ViewX = forward.x,
            ViewZ = forward.z,
            OnNavMesh = true,
            // Tested slightly above the floor.
            InShip = round.shipBounds.bounds.Contains(position + Vector3.up * 0.25f),
            LineClear = !Physics.Linecast(target.gameplayCamera.transform.position, position + Vector3.up * _eyeHeight, structural, QueryTriggerInteraction.Ignore),
            BodyRoom = !Physics.CheckCapsule(position + Vector3.up * (agent.radius + 0.2f), position + Vector3.up * (agent.height - agent.radius), agent.radius, structural, QueryTriggerInteraction.Ignore)
        };
        // Any verdict other than `Accepted` rejects the spot, leaving the body and published pose
        // untouched.
        if (BoiledOneHauntPlacement.Check(in candidate) != BoiledOnePlacementVerdict.Accepted)
        {
            return false;
        }

        // The yaw faces the target's feet as they stood at placement time.
        float yaw = YawTowards(position, reference);
        // Warp the agent where possible; otherwise fall back to a plain transform write.
        if (!agent.enabled || !agent.Warp(position))
        {
            // Used when the agent is disabled or `Warp` fails.
            transform.position = position;
        }
        serverPosition = position;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        VanillaPreviousYaw(this) = transform.eulerAngles.y;
        _placedPosition = position;
        _placedYaw = yaw;

        // The angle in the x-z plane between the target's facing and the offset; it is only
        // logged.
        float degrees = Vector2.Angle(new Vector2(forward.x, forward.z), new Vector2(offset.x, offset.z));
        Plugin.Log.LogInfo($"[BoiledOne] Placed for player {slot}: {offset.magnitude:F1} m away, {degrees:F0} degrees from their facing.");
        return true;
    }

    private bool IsInsideMineshaftElevator(Vector3 position)
    {
        MineshaftElevatorController elevator = RoundManager.Instance != null ? RoundManager.Instance.currentMineshaftElevator : null;
        // False when there is no round manager, no elevator, or no elevator bounds.
        return elevator != null && elevator.elevatorBounds != null && elevator.elevatorBounds.bounds.Contains(position);
    }

    private void TurnTowards(StartOfRound round, PlayerControllerB target)
    {
        // While haunting, present and in sight, turn to face the target at up to 160 degrees per second.
        BoiledOneHauntState state = _logic.State;
        // A Linecast hit means something blocks the sight line from the eye to the camera, so the
        // body keeps its yaw.
        if (state.Phase != BoiledOnePhase.Haunting || !state.IsPresent || Physics.Linecast(eye.position, target.gameplayCamera.transform.position, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            return;
        }

        // The step is capped at 160 degrees per second; at 60 frames per second that is about 2.67
        // degrees per frame.
        float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, YawTowards(transform.position, target.transform.position), 160f * Time.deltaTime);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>
    /// `Atan2(dx, dz)` measures yaw from +z toward +x. For example, a target directly along +x
    /// gives 90, and one along −z gives 180.
    /// </summary>
    private static float YawTowards(Vector3 from, Vector3 to) => Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;

    public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        // Visibility is owned by UpdatePresentation; the requested state is ignored.
        if (_started)
        {
            // Reapplies `_shown` instead of the requested value, so base-class calls cannot reveal
            // or hide the body.
            ApplyMeshVisibility();
        }
    }

    private void ApplyMeshVisibility()
    {
        // Meshes are only tampered with when hiding. The renderer loops below then set every
        // renderer directly.
        base.EnableEnemyMesh(_shown, overrideDoNotSet: true, tamperWithMeshes: !_shown);
        for (int i = 0; i < skinnedMeshRenderers.Length; i++)
        {
            skinnedMeshRenderers[i].enabled = _shown;
        }
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            meshRenderers[i].enabled = _shown;
        }
    }

    private void OnSnapshotChanged(BoiledOneHauntSnapshot previous, BoiledOneHauntSnapshot current)
    {
        // Changes arriving before `Start` are not lost: `Start` applies the current value.
        if (_started)
        {
            ApplySnapshot(current);
        }
    }

    private void ApplySnapshot(BoiledOneHauntSnapshot snapshot)
    {
        BoiledOneHauntState previous = _state;
        bool first = _firstApply;
        _firstApply = false;
        _state = snapshot.State;
        _target = VictimRpc.FromSlot(_state.TargetSlot);

        // On a new placement, clients take the host's published pose; a brief hide covers the jump.
        if (_state.Placed && (first || _state.Placement != previous.Placement))
        {
            if (!IsServer)
            {
                transform.position = snapshot.Position;
                serverPosition = snapshot.Position;
                transform.rotation = Quaternion.Euler(0f, snapshot.Yaw, 0f);
                VanillaTargetYaw(this) = snapshot.Yaw;
            }
            if (!first)
            {
                // Hides for 0.1 s after a jump, but not on the first apply.
                _hiddenUntil = Time.time + 0.1f;
            }
        }

        RefreshAudio();
        // `StateChanged` fires only when the phase, slot, in-ship flag or presence differs, or on
        // the first apply.
        if (first || previous.Phase != _state.Phase || previous.TargetSlot != _state.TargetSlot || previous.TargetInShip != _state.TargetInShip || previous.IsPresent != _state.IsPresent)
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>The sound is the point of the scare, but only for the haunted player.</summary>
    private void RefreshAudio()
    {
        bool mute = !IsLocalTarget;
        // Includes inactive children and refills the reused list each call, so sources added later
        // are also muted.
        GetComponentsInChildren(true, _audioSources);
        for (int i = 0; i < _audioSources.Count; i++)
        {
            _audioSources[i].mute = mute;
        }
    }

    private void UpdatePresentation()
    {
        // `IsLocalTarget` is checked first and guarantees `_target` is non-null before it is
        // dereferenced.
        bool show = IsLocalTarget
            && _state.IsPresent
            && Time.time >= _hiddenUntil
            // Outside a kill, stay hidden while the target is in the ship or dead.
            && (_state.Phase == BoiledOnePhase.Killing || (!_target.isInHangarShipRoom && !_target.isPlayerDead));
        if (show == _shown)
        {
            return;
        }

        // Shows or hides the mesh and the scan collider.
        _shown = show;
        ApplyMeshVisibility();
        if (_scanCollider != null)
        {
            // The scan collider follows mesh visibility, so only a player who sees the body can
            // scan it.
            _scanCollider.enabled = show;
        }
    }

    #endregion
}
