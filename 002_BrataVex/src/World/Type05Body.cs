/*
 * A dormant networked body that the server places, shows, poses and wounds through one replicated
 * state value, which every copy applies through Apply. On spawn each copy files itself in a static
 * slot list under the server-written index, and other code reaches it through that list. Apply
 * places the transform, toggles renderers, colliders and obstacles, shows the blood level, samples
 * a frozen animator pose and may start a chatter cue. Update runs only while a clip plays or
 * chatter sounds. A swing on the collider shows a local spark and asks the server, which checks
 * the impact, relays sparks to other clients and tells the wake mind. PendingIndex must be set
 * before the spawn.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace BrataVex.World;

public sealed class Type05Body : NetworkBehaviour
{
    /// <summary>
    /// Each spark instance is destroyed this many seconds after it appears.
    /// </summary>
    private const float SparkLifetimeSeconds = 3f;
    private const string ChatterCueName = "RT_sfx_t5_Chatter";
    /// <summary>
    /// A rejected impact is logged at most once per this many seconds for each body; accepted ones
    /// are always logged.
    /// </summary>
    private const double ImpactLineSeconds = 1d;
    /// <summary>
    /// A shared -1 sentinel: no index, no chatter generation yet, or no option picked.
    /// </summary>
    private const int NoGeneration = -1;

    /// <summary>
    /// Holds one entry per replicated index, with null in gaps, and is shared by every body in the
    /// process; entries are nulled rather than removed, so indexes stay stable.
    /// </summary>
    private static readonly List<Type05Body> Registry = new(8);
    // Assigned before the body spawns; the server copies it into the replicated index.
    internal static int PendingIndex = -1;

    /// <summary>
    /// The server writes PendingIndex here in OnNetworkSpawn; a value below zero leaves the body
    /// out of the registry.
    /// </summary>
    private readonly NetworkVariable<int> _index = new(NoGeneration,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Type05BodyNetState> _state = new(new Type05BodyNetState { Value = Type05BodyState.Initial },
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public CapsuleCollider HitBox;
    /// <summary>
    /// Set by DespawnOwn, so OnNetworkDespawn does not report this removal to Type05Wake.
    /// </summary>
    private bool _ownDespawn;
    private Renderer[] _renderers;
    private Renderer _plateRenderer;
    private Collider[] _colliders;
    private NavMeshObstacle[] _obstacles;
    private Animator _animator;
    private Type05BloodCoat _coat;
    /// <summary>
    /// These cached flags start true, so Refresh writes nothing while the computed state is all
    /// true, and the components keep their authored enabled state until something differs.
    /// </summary>
    private bool _shown = true;
    private bool _solid = true;
    private bool _plateShown = true;
    /// <summary>
    /// The last sampled clip and time; Pose only drives the animator again when one of them
    /// changes.
    /// </summary>
    private Type05Clip _posedClip;
    private float _posedTime;
    private bool _posing;
    /// <summary>
    /// The generation last considered for chatter; a spawn records the current one so a state that
    /// is already present on join does not play.
    /// </summary>
    private int _chatterGeneration = NoGeneration;
    private Type05AudioPlayer _chatter;

    private static GameObject _sparkPrefab;
    /// <summary>
    /// Marks a finished item search, so a failed search is not repeated until ForgetSpark clears
    /// it.
    /// </summary>
    private static bool _sparkSearched;
    /// <summary>
    /// The server time of the last relayed spark, passed to ImpactAccepted as elapsed time;
    /// negative infinity makes the first elapsed time infinite.
    /// </summary>
    private double _relayAt = double.NegativeInfinity;
    private double _impactLineAt = double.NegativeInfinity;
    /// <summary>
    /// The pass radius is logged once per process until DespawnAll resets this flag.
    /// </summary>
    private static bool _passRadiusLogged;
    /// <summary>
    /// Scratch buffers shared by every body's DecodeChatter; they are sized from the first cue
    /// decoded.
    /// </summary>
    private static int[] _chatterPicks;
    private static List<Type05CueLeafChoice> _chatterLeaves;
    private static Type05CueLeafChoice[] _chatterBuffer;

    internal int Index => _index.Value;

    internal Type05BodyState State => _state.Value.Value;

    /// <summary>
    /// Falls back to local time when there is no NetworkManager.
    /// </summary>
    private double ServerNow => NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

    /// <summary>
    /// Drives the enabled flag, so Update runs only while a clip plays or chatter is not idle.
    /// </summary>
    private bool Busy => _posing || (_chatter != null && !_chatter.Idle);

    internal static bool TryGet(int index, out Type05Body body)
    {
        // An out-of-range index or a null slot both give false.
        body = index >= 0 && index < Registry.Count ? Registry[index] : null;
        return body != null;
    }

    /// <summary>
    /// Measures distance in the XZ plane only and skips bodies that are not solid; for example, an
    /// offset of (3, 10, 4) gives 5.
    /// </summary>
    internal static bool TryNearestPlanar(Vector3 position, out int index, out float distance)
    {
        index = -1;
        distance = float.PositiveInfinity;
        for (var i = 0; i < Registry.Count; i++)
        {
            var body = Registry[i];
            if (body == null || !body._solid)
            {
                continue;
            }

            var offset = body.transform.position - position;
            var planar = Mathf.Sqrt((offset.x * offset.x) + (offset.z * offset.z));
            if (planar < distance)
            {
                index = i;
                distance = planar;
            }
        }

        // The index starts at -1, the same value as NoGeneration, so this is false when no solid
        // body exists.
        return index != NoGeneration;
    }

    internal static void RefreshLocal(int index)
    {
        if (TryGet(index, out var body))
        {
            body.Refresh();
        }
    }

    /// <summary>
    /// Only server copies are despawned and counted, but the whole registry is cleared on any peer;
    /// DespawnOwn keeps Type05Wake from hearing about each removal.
    /// </summary>
    internal static int DespawnAll()
    {
        var despawned = 0;
        for (var i = 0; i < Registry.Count; i++)
        {
            var body = Registry[i];
            if (body == null || !body.IsServer || !body.IsSpawned)
            {
                continue;
            }

            body.DespawnOwn();
            despawned++;
        }

        Registry.Clear();
        _passRadiusLogged = false;
        return despawned;
    }

    /// <summary>
    /// Drops the cached prefab and allows a new search on the next spark.
    /// </summary>
    internal static void ForgetSpark()
    {
        _sparkPrefab = null;
        _sparkSearched = false;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The server copies PendingIndex before the value is read below; clients read the
        // replicated value.
        if (IsServer)
        {
            _index.Value = PendingIndex;
        }

        // The obstacle radius is set even when the body ends up unregistered.
        SetPassRadius();
        var slot = _index.Value;
        if (slot < 0)
        {
            Plugin.Log.LogWarning("[Type05] a dormant body spawned without an index; it is not registered.");
            return;
        }

        // Pads the list with nulls until the slot exists; with 2 entries and slot 4, three nulls
        // are added, giving 5 entries.
        while (Registry.Count <= slot)
        {
            Registry.Add(null);
        }

        Registry[slot] = this;
        _renderers = GetComponentsInChildren<Renderer>(true);
        _colliders = GetComponentsInChildren<Collider>(true);
        _obstacles = GetComponentsInChildren<NavMeshObstacle>(true);
        var plate = Plugin.FindChildRecursive(transform, "Type05Plate");
        _plateRenderer = plate != null ? plate.GetComponent<Renderer>() : null;
        _animator = GetComponentInChildren<Animator>(true);
        _coat = new Type05BloodCoat(_renderers);
        // The subscription comes first and Apply is called with spawn set, so the state present at
        // spawn is shown once.
        _state.OnValueChanged += OnStateChanged;
        Apply(State, true);
    }

    public override void OnNetworkDespawn()
    {
        _state.OnValueChanged -= OnStateChanged;
        _coat?.Release();
        _coat = null;
        var slot = _index.Value;
        // The slot is cleared only while it still holds this body, so a newer body in the same
        // slot stays.
        if (slot >= 0 && slot < Registry.Count && Registry[slot] == this)
        {
            Registry[slot] = null;
        }

        // Type05Wake hears only about server-side removals that DespawnOwn did not start and that
        // happen outside a shutdown.
        if (IsServer && !_ownDespawn && slot >= 0 && NetworkManager != null && !NetworkManager.ShutdownInProgress)
        {
            Type05Wake.OnBodyRemoved(slot);
        }

        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Release also runs here for destruction without despawn; nulling the coat after the first
        // release stops a second one.
        _coat?.Release();
        _coat = null;
        base.OnDestroy();
    }

    internal void DespawnOwn()
    {
        _ownDespawn = true;
        NetworkObject.Despawn();
    }

    private void SetPassRadius()
    {
        var obstacle = GetComponent<NavMeshObstacle>();
        if (obstacle == null)
        {
            return;
        }

        // When the robot agent type has baked settings, the radius is max(authored, robot radius +
        // body radius - bake radius); for example, max(0.35, 0.5 + 0.3 - 0.4) gives 0.4 m.
        // Settings with a different id count as none.
        var robot = NavMesh.GetSettingsByID(Plugin.RobotAgentTypeId);
        var baked = robot.agentTypeID == Plugin.RobotAgentTypeId;
        var metres = baked
            ? Mathf.Max(Plugin.BodyObstacleRadius, Plugin.RobotAgentRadius + Plugin.BodyBlockerRadius - robot.agentRadius)
            : Plugin.BodyObstacleRadius;
        // Dividing by the horizontal lossy scale turns world metres into the obstacle's local
        // radius.
        obstacle.radius = metres / Plugin.HorizontalScale(obstacle.transform.lossyScale);
        if (_passRadiusLogged)
        {
            return;
        }

        _passRadiusLogged = true;
        if (baked)
        {
            Plugin.Log.LogInfo("[Type05] dormant body pass radius " +
                $"{metres.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} m " +
                $"(robot {Plugin.RobotAgentRadius.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} " +
                $"+ body {Plugin.BodyBlockerRadius.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} " +
                $"- bake {robot.agentRadius.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)})");
        }
        else
        {
            Plugin.Log.LogWarning("[Type05] dormant body pass radius " +
                $"{metres.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} m, " +
                $"the authored one: the robot's agent type {Plugin.RobotAgentTypeId} " +
                "has no NavMesh settings");
        }
    }

    internal void WriteState(in Type05BodyState state)
    {
        // Only the server writes the replicated state; a call on a client does nothing.
        if (IsServer)
        {
            _state.Value = new Type05BodyNetState { Value = state };
        }
    }

    private void OnStateChanged(Type05BodyNetState previous, Type05BodyNetState current)
        => Apply(current.Value, false);

    /// <summary>
    /// The spawn flag is true only from OnNetworkSpawn, where it forces the blood coat to be drawn
    /// and records the chatter generation without playing.
    /// </summary>
    private void Apply(in Type05BodyState state, bool spawn)
    {
        if (state.HasPose)
        {
            transform.SetPositionAndRotation(new(state.X, state.Y, state.Z), Quaternion.Euler(0f, state.Yaw, 0f));
        }

        Refresh();
        // Outside spawn, the coat is redrawn only when the blood level differs from what it shows.
        if (_coat != null && (spawn || state.BloodLevel != _coat.Shown))
        {
            if (state.BloodLevel != _coat.Shown)
            {
                Plugin.Log.LogInfo($"[Type05] blood-body body={Index} level={state.BloodLevel} spawn={(spawn ? 1 : 0)}");
            }
            _coat.Show(state.BloodLevel);
        }

        var now = ServerNow;
        var planted = transform.position;
        Plugin.Log.LogInfo(
            $"[Type05] body sync body {Index} (server time {now.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}): " +
            $"mode {state.Mode}, gen {state.Generation}, pose ({planted.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"{planted.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"{planted.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}) " +
            $"yaw {transform.eulerAngles.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"plate {state.Plate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, spawn {Type05AI.Flag(spawn)}");
        Pose(state, now);
        if (spawn)
        {
            _chatterGeneration = state.Generation;
        }
        else if (state.Mode == Type05BodyMode.Resting && state.Generation != _chatterGeneration && now - state.ClipStart < 0.5)
        {
            PlayChatter(state, now);
        }

        enabled = Busy;
    }

    private void Refresh()
    {
        var state = State;
        // A body is shown when it is not Active and Type05AI.AnyNamesBody reports false; it is
        // solid only if shown and not Destroyed, and the plate shows only if the body is shown and
        // Plate is above zero.
        var shown = state.Mode != Type05BodyMode.Active && !Type05AI.AnyNamesBody(Index);
        var solid = shown && state.Mode != Type05BodyMode.Destroyed;
        var plate = shown && state.Plate > 0f;
        if (shown == _shown && solid == _solid && plate == _plateShown)
        {
            return;
        }

        _shown = shown;
        _solid = solid;
        _plateShown = plate;
        for (var i = 0; i < _renderers.Length; i++)
        {
            // The plate renderer follows the plate flag, and every other renderer follows the
            // shown flag.
            _renderers[i].enabled = _renderers[i] == _plateRenderer ? plate : shown;
        }
        for (var i = 0; i < _colliders.Length; i++)
        {
            _colliders[i].enabled = solid;
        }
        for (var i = 0; i < _obstacles.Length; i++)
        {
            _obstacles[i].enabled = solid;
        }
    }

    private void Pose(in Type05BodyState state, double now)
    {
        // The pose is computed from the mode and the elapsed server time since ClipStart, not from
        // local animator playback.
        var pose = Type05HandoverRules.PoseFor(state.Mode, state.ClipStart, now, Plugin.ClipLengths);
        var moved = pose.Clip != _posedClip || pose.Time != _posedTime;
        if (moved && _animator != null)
        {
            // The animator plays the sample at speed 1, applies it with Update(0), then holds it
            // at speed 0, so the pose is set from server time and never advances on its own.
            _animator.enabled = true;
            _animator.speed = 1f;
            _animator.PlayInFixedTime(Type05AI.ClipStates[(int)pose.Clip], 0, pose.Time);
            _animator.Update(0f);
            _animator.speed = 0f;
            _posedClip = pose.Clip;
            _posedTime = pose.Time;
        }

        var wasPosing = _posing;
        _posing = pose.Running;
        if (!_posing && _animator != null)
        {
            // A still pose disables the animator, so the last sample stays frozen.
            _animator.enabled = false;
        }
        // Logs only when running flips, or when a still pose changes.
        if (pose.Running != wasPosing || (!pose.Running && moved))
        {
            Plugin.Log.LogInfo(
                $"[Type05] body pose body {Index} (server time {now.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}): mode {state.Mode}, " +
                $"clip {Type05ClipPlan.StateName(pose.Clip)}, elapsed {Math.Max(0d, now - state.ClipStart).ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"sample {pose.Time.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}, running {Type05AI.Flag(pose.Running)}");
        }
    }

    private void Update()
    {
        var now = ServerNow;
        if (_posing)
        {
            Pose(State, now);
        }
        if (_chatter != null)
        {
            // Chatter is routed with null arguments if it is not yet routed, before every tick.
            if (!_chatter.Routed)
            {
                _chatter.Route(null, null);
            }
            _chatter.Tick(now, Type05AudioPlayer.ListenerPosition());
        }

        enabled = Busy;
    }

    private void PlayChatter(in Type05BodyState state, double now)
    {
        // The generation is recorded first, so a missing cue or a refusal does not retry the same
        // generation.
        _chatterGeneration = state.Generation;
        if (Type05AudioAssets.Catalogue is not { } catalogue || !catalogue.TryFindCue(ChatterCueName, out var cue))
        {
            return;
        }
        if (_chatter == null)
        {
            // The player is created once, on the first chatter, at a child named Head or at the
            // body itself.
            var head = Plugin.FindChildRecursive(transform, "Head");
            _chatter = new(head != null ? head : transform, catalogue, Type05AudioAssets.Clips, catalogue.MaxLeaves(cue), catalogue.MaxDistance(cue));
        }
        var leaf = DecodeChatter(catalogue, cue, state.Generation);
        if (!_chatter.Accept((ulong)state.Generation + 1, cue, state.ClipStart, 0.65f, 1f, Type05CueGroup.PowerState, _chatterBuffer, _chatterLeaves.Count, out var reason))
        {
            Plugin.Log.LogWarning($"[Type05] body chatter body {Index}: refused ({reason})");
            return;
        }

        if (IsServer)
        {
            Plugin.Log.LogInfo(
                $"[Type05] body chatter body {Index} (server time {now.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}): " +
                $"gen {state.Generation}, leaf {leaf}");
        }
    }

    // The pick rule, by the number rather than the card's own words: a weightless option
    // contributes no leaf, the modulo is taken over the ones that do (the same modulo on every
    // client for a generation), and an empty table is no clip.
    private static int DecodeChatter(Type05CueCatalogue catalogue, int cue, int generation)
    {
        var count = catalogue.RandomCount(cue);
        if (_chatterPicks == null || _chatterPicks.Length < count)
        {
            _chatterPicks = new int[count];
        }
        if (_chatterLeaves == null)
        {
            var max = catalogue.MaxLeaves(cue);
            _chatterLeaves = new(max);
            _chatterBuffer = new Type05CueLeafChoice[max];
        }
        for (var random = 0; random < count; random++)
        {
            var optionCount = catalogue.RandomChildCount(cue, random);
            var alive = 0;
            for (var option = 0; option < optionCount; option++)
            {
                if (catalogue.RandomWeight(cue, random, option) > 0d)
                {
                    alive++;
                }
            }
            // For weights [1, 0, 2] and generation 7, alive is 2 and 7 % 2 is 1; the count skips
            // the weightless option and lands on option 2. No live options, or a negative
            // generation, gives -1.
            var includePattern = alive > 0 ? generation % alive : NoGeneration;
            var chosen = NoGeneration;
            for (var option = 0; option < optionCount && chosen < 0 && includePattern >= 0; option++)
            {
                if (!(catalogue.RandomWeight(cue, random, option) > 0d))
                {
                    continue;
                }

                if (includePattern-- == 0)
                {
                    chosen = option;
                }
            }
            _chatterPicks[random] = chosen;
        }

        _chatterLeaves.Clear();
        // The seed is 1 + generation % 65535, which is between 1 and 65535 for a non-negative
        // generation.
        catalogue.Decode(cue, _chatterPicks, (ushort)(1 + (generation % 65535)), _chatterLeaves);
        _chatterLeaves.CopyTo(_chatterBuffer);
        // Returns the first slot's pick for logging, or -1 when the cue has no random slots.
        return count > 0 ? _chatterPicks[0] : NoGeneration;
    }

    // Called from the collider's Type05BodyHit.
    internal void OnHit(PlayerControllerB playerWhoHit)
    {
        // Hits on a body that is not solid or not spawned are ignored.
        if (!_solid || !IsSpawned)
        {
            return;
        }

        var point = HitPoint(playerWhoHit);
        // The spark shows locally at once; the server relays it only to the other clients.
        PlaySpark(point);
        ImpactServerRpc(point);
    }

    /// <summary>
    /// Any client may call this; the sender is resolved and validated on the server.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ImpactServerRpc(Vector3 point, ServerRpcParams rpcParams = default)
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        var sender = rpcParams.Receive.SenderClientId;
        var player = SenderPlayer(sender);
        var mind = Type05Wake.Mind;
        var now = Time.timeAsDouble;
        // The body point is the world centre of the hit capsule when one is set; with no valid
        // player, it also stands in for the player position.
        var body = HitBox != null ? HitBox.transform.TransformPoint(HitBox.center) : transform.position;
        var result = Type05HandoverRules.ImpactAccepted(
            player != null,
            Type05AI.ToPoint(point),
            Type05AI.ToPoint(body),
            player != null ? Type05AI.ToPoint(player.transform.position) : Type05AI.ToPoint(body),
            now - _relayAt,
            mind != null && mind.FirstWakeDone,
            _shown,
            State.Mode == Type05BodyMode.Destroyed);
        // A relayed spark stamps _relayAt, which limits how soon the next relay is allowed.
        if (Type05HandoverRules.ImpactRelays(result))
        {
            _relayAt = now;
            SparkClientRpc(point, sender);
        }

        var landed = result == Type05BodyImpact.Ok;
        if (landed)
        {
            mind.HearBodyImpact(point);
        }
        else if (now - _impactLineAt < ImpactLineSeconds)
        {
            return;
        }
        else
        {
            _impactLineAt = now;
        }

        Plugin.Log.LogInfo($"[Type05] body impact body {Index} at " +
                           $"{now.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}: " +
                           $"sender {sender}, point ({point.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                           $"{point.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                           $"{point.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}), " +
                           $"admitted {Type05AI.Flag(landed)}, reason {Type05HandoverRules.ImpactText(result)}");
    }

    private static PlayerControllerB SenderPlayer(ulong sender)
    {
        var round = StartOfRound.Instance;
        // The unsigned compare rejects a negative slot and one past the end in a single test.
        if (round == null || !round.ClientPlayerList.TryGetValue(sender, out var slot) ||
            (uint)slot >= (uint)round.allPlayerScripts.Length)
        {
            return null;
        }

        var player = round.allPlayerScripts[slot];
        // The player must match the sender's client id and be controlled and alive; anything else
        // gives null.
        return player != null && player.actualClientId == sender && player.isPlayerControlled && !player.isPlayerDead
            ? player
            : null;
    }

    [ClientRpc]
    private void SparkClientRpc(Vector3 point, ulong senderClientId)
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        // The sender already showed its own spark in OnHit, so it skips the relay.
        if (NetworkManager.LocalClientId == senderClientId)
        {
            return;
        }

        PlaySpark(point);
    }

    private Vector3 HitPoint(PlayerControllerB playerWhoHit)
    {
        if (HitBox == null)
        {
            return transform.position;
        }

        // Uses the closest point on the capsule to the hitter's camera, or the capsule's bounds
        // centre when there is no camera.
        return playerWhoHit != null && playerWhoHit.gameplayCamera != null
            ? HitBox.ClosestPoint(playerWhoHit.gameplayCamera.transform.position)
            : HitBox.bounds.center;
    }

    internal static void PlaySpark(Vector3 point, Transform parent = null)
    {
        var prefab = SparkPrefab();
        if (prefab == null)
        {
            return;
        }

        var instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity, parent);
        // Every audio source is disabled before the instance is activated, so only the visual
        // plays.
        foreach (var source in instance.GetComponentsInChildren<AudioSource>(true))
        {
            source.enabled = false;
        }

        instance.SetActive(true);
        UnityEngine.Object.Destroy(instance, SparkLifetimeSeconds);
    }

    // LungProp.sparkParticle is the game's own spark; its audio is switched off by the caller.
    // The first prop in the item list that has one is the whole search.
    private static GameObject SparkPrefab()
    {
        if (_sparkPrefab != null || _sparkSearched)
        {
            return _sparkPrefab;
        }

        var round = StartOfRound.Instance;
        if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
        {
            return null;
        }

        // The searched flag is set only once the round and item list exist, so a call made earlier
        // tries again later.
        _sparkSearched = true;
        var items = round.allItemsList.itemsList;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var prop = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<LungProp>() : null;
            if (prop != null && prop.sparkParticle != null)
            {
                _sparkPrefab = prop.sparkParticle;
                return _sparkPrefab;
            }
        }

        Plugin.Log.LogWarning("[Type05] no vanilla spark (LungProp.sparkParticle) in the item list; no spark shows.");
        return null;
    }
}

// The game asks a swing what it hit through this interface.
public sealed class Type05BodyHit : MonoBehaviour, IHittable
{
    public Type05Body Body;

    /// <summary>
    /// Returns true even when no Body is linked, in which case nothing else happens.
    /// </summary>
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (Body != null)
        {
            Body.OnHit(playerWhoHit);
        }

        return true;
    }
}
