/*
 * Declares the shared state of the Dreadweaver enemy that the other partial files read and change.
 * Values every client must agree on live in NetworkVariables that only the server may write and
 * every peer reads. These include state, target, animation, visibility, facing, scale, movement
 * and spotlight settings. Plain fields next to them hold this machine's local view, the values
 * last sent to the network, timers and reusable buffers.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace ZenmeVex.AI;

public sealed partial class DreadweaverAI : EnemyAI
{
    [Header("Dreadweaver search")]
    public AISearchRoutine attackRecoverySearch = new();
    [Header("Dreadweaver audio")]
    public AudioClip[] spotClips = Array.Empty<AudioClip>();
    public AudioClip[] footstepClips = Array.Empty<AudioClip>();
    /// <summary>
    /// Fixed-capacity buffers reused across calls instead of allocated per use: at most 48 hits
    /// here, 24 colliders in _placementColliders and 64 corners in _pathCorners.
    /// </summary>
    private readonly RaycastHit[] _lineOfSightHits = new RaycastHit[48];
    private readonly Collider[] _placementColliders = new Collider[24];
    private readonly List<CamoShellRenderer> _camoShells = new();
    private readonly List<FlickerLight> _activeLightFlickerStates = new();
    /// <summary>
    /// Netcode rejects writes to these from clients, so any change clients see must be made on the
    /// server.
    /// </summary>
    private readonly NetworkVariable<int> _networkState = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Starts at ulong.MaxValue rather than 0, because 0 is the server's own client id in Netcode
    /// and would name a real player on a host.
    /// </summary>
    private readonly NetworkVariable<ulong> _networkTargetClientId = new(ulong.MaxValue, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<int> _networkStage = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<int> _networkPresentation = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<int> _networkAnimationCode = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkAnimationNormalizedTime = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<bool> _networkVisible = new(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// A sequence number travels with the visibility flag, so a client can tell a new change from a
    /// repeat of one it already applied.
    /// </summary>
    private readonly NetworkVariable<int> _networkVisibilitySequence = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkFacingYaw = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<int> _networkRevealSequence = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkFacingLockDuration = new(0.8f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkPresentationReadyDelay = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _networkModelScale = new(Vector3.one, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkMovementSpeed = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkLocomotionPlayback = new(1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<bool> _networkSpotlightActive = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkSpotlightIntensity = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// These spotlight defaults (42, 14, 5, one) match the local mirrors further down, so both
    /// agree before the server first writes them.
    /// </summary>
    private readonly NetworkVariable<float> _networkSpotlightAngle = new(42f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkSpotlightRange = new(14f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _networkSpotlightHeight = new(5f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _networkSpotlightColor = new(Vector3.one, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private Renderer[] _bodyRenderers = Array.Empty<Renderer>();
    private bool[] _bodyRendererDefaults = Array.Empty<bool>();
    private Collider[] _bodyColliders = Array.Empty<Collider>();
    private bool[] _bodyColliderDefaults = Array.Empty<bool>();
    private bool _logicalVisible = true;
    private bool _renderersShown = true;
    /// <summary>
    /// Starts at -1 so it never equals a real sequence. The network sequence begins at 0, and
    /// ResyncVisibilityClientRpc returns early when the incoming sequence equals this field, so a
    /// first resync carrying 0 is still applied.
    /// </summary>
    private int _appliedVisSeq = -1;
    private int _lastResyncVisSeq = -1;
    private bool _lastResyncVisible = true;
    /// <summary>
    /// These last-sent caches start at int.MinValue or -1, so a first comparison against an
    /// ordinary live value differs.
    /// </summary>
    private int _lastSentState = int.MinValue;
    private ulong _lastSentTargetClientId = ulong.MaxValue;
    private int _lastSentAnimationCode = int.MinValue;
    private float _lastPublishedMovementSpeed = -1f;
    private float _lastPublishedLocomotionPlayback = -1f;
    private ulong _targetClientId = ulong.MaxValue;
    private ulong _lastKilledTargetClientId = ulong.MaxValue;
    private ulong _lastHitByClientId = ulong.MaxValue;
    private float _sightingFirstSeenAt = -1f;
    private float _losLostSince = -1f;
    private AttackEngageMode _attackEngageMode = AttackEngageMode.CrawlThenRun;
    private int _attackAdvanceAnimation = 11;
    private float _preDamageStunAnimatorSpeed = 1f;
    private int _currentAnimationCode = int.MinValue;
    private int _footstepTick = int.MinValue;
    private int _lastFootstepClipIndex = -1;
    private readonly ServerOwnershipGuard _ownership = new();
    private readonly NoiseMemory _noiseMemory = new();
    private float _stalkTargetGapSince = -1f;
    private float _appliedAgentSpeed = -1f;
    private readonly Vector3[] _pathCorners = new Vector3[64];
    private readonly List<Vector3> _poweredLightCandidates = new(16);

    /// <summary>
    /// Local copies of the spotlight settings. SetCreatureSpotlightClientRpc writes them on every
    /// client, so the last received profile stays available after the call.
    /// </summary>
    private float _spotlightAngle = 42f;
    private float _spotlightRange = 14f;
    private float _spotlightHeight = 5f;
    private Vector3 _spotlightColor = Vector3.one;

    private readonly List<FlickerLight> _flashlightHarassLights = new();
}
