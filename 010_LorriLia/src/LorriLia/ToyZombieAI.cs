/*
 * Drives one networked toy zombie. On spawn the host rolls a kind and writes it into a replicated
 * snapshot, and every machine binds from that snapshot. OnNetworkSpawn (after a successful bind)
 * and Start both call GoLive, and Update then runs host frames and ticks on the server and the
 * local frame everywhere. An attack is a timed swing: HostStartSwing fixes the victim, the hit
 * moment and the end, and HostSwingFrame tests once at the hit moment. A passed test either
 * damages the victim and opens a hit gap, or escalates into an execution that ends when the victim
 * teleports or HostEndExecution runs. Engine overrides wrap their host handlers in try/catch that
 * routes to Fault.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;

namespace LorriLia;

/// <summary>
/// One toy zombie. The kind rolled when it is spawned names which toy it is; every per-kind
/// difference after that is read off the kind's row.
/// </summary>
public partial class ToyZombieAI : EnemyAI
{
    /// <summary>
    /// Used both to play the execution and to look up its length by an exact, case-sensitive name
    /// match in ExecutionClipSeconds.
    /// </summary>
    private const string ExecutionClip = "execution";
    /// <summary>
    /// Prefix for the numbered attack clips; the 1-based index is appended, so clip 2 plays and is
    /// looked up as "attack2".
    /// </summary>
    private const string AttackClip = "attack";

    private static FieldInfo _targetYRotationField;
    private static FieldInfo _tempVelocityField;
    private static bool _smoothingFieldsResolved;

    internal const int MaxPlayerSlots = 32;

    /// <summary>Validation passes per frame.</summary>
    private const int MaxApplyPasses = 16;

    private bool _applying;

    /// <summary>
    /// Non-null means an execution is running. It is cleared first in HostEndExecution, so nested
    /// end calls return early.
    /// </summary>
    private GameNetcodeStuff.PlayerControllerB _executionVictim;
    private float _executionStart;
    private float _executionSeconds;

    // Watched while an execution runs, so a teleport that moves the victim releases them at once.
    private StartOfRound _teleportWatch;
    /// <summary>
    /// Cached once so RemoveListener receives the same delegate instance that AddListener was
    /// given.
    /// </summary>
    private UnityEngine.Events.UnityAction<GameNetcodeStuff.PlayerControllerB> _onVictimTeleported;

    /// <summary>
    /// Swing fields are all written together by HostStartSwing and read by the per-frame swing code
    /// until HostEndSwing clears them.
    /// </summary>
    private bool _swinging;
    private GameNetcodeStuff.PlayerControllerB _swingVictim;
    /// <summary>
    /// Kept apart from the player reference so VictimLeft can tell when the victim's slot now
    /// belongs to a different client.
    /// </summary>
    private ulong _swingVictimClientId;
    private ToyCatchPath _swingPath;
    private ToyCatchRule _swingRule;
    private int _swingDamage;
    private float _swingHitAt;
    private float _swingEndsAt;
    /// <summary>
    /// Flips to true at the hit moment, so each swing is tested at most once.
    /// </summary>
    private bool _swingTested;

    /// <summary>
    /// The agent's own updateRotation setting, saved at swing start and restored when the swing
    /// ends.
    /// </summary>
    private bool _swingAgentRotated;

    /// <summary>Reported-contact interval.</summary>
    private const float ContactReportInterval = 0.25f;

    /// <summary>The variant this prefab stands for, fixed for its whole life once spawned.</summary>
    private ToyKind _kind;
    private ToyKindRow _row;
    private IToyZombieSkill _skill;
    private ToyZombieVisual _visual;
    private bool _bound;
    private bool _started;
    private bool _attached;
    private bool _live;
    private bool _subscribed;
    private bool _shutDown;

    /// <summary>Host-only cadence while dying, which runs outside the base's gated tick.</summary>
    private float _deadTickTimer;

    /// <summary>Client-side throttle on reported contact.</summary>
    private float _nextContactReport;

    private BoxCollider _collisionBox;
    private ScanNodeProperties _scanNode;
    private GameObject _mapDot;
    private AudioSource _footstepSource;
    private AudioSource _whisperSource;
    private AudioSource _hitSource;
    private bool _whispering;

    private const float PeekRelayGap = 0.2f;
    private const float PeekSettleRate = 4f;
    private const float PeekLandingTolerance = 0.5f;
    private const string StalkLeftReverse = "stalk_l_reverse";
    private const string StalkRightReverse = "stalk_r_reverse";

    private ToyZombieAI.PeekPhase _peekPhase;
    private float _peekTimer;
    private float _peekLockoutEnd;
    private string _peekClip;
    private PeekStep _peekStep;
    private Vector3 _peekExit;
    private float _peekExitYaw;
    private Vector3 _peekHidden;
    private ToyState _peekReturnState;
    private float _peekDwell;
    private GameNetcodeStuff.PlayerControllerB _peekPlayer;
    private bool _peekCaughtEarly;
    private bool _peekHandBackBreath;
    private float _peekLeanSpeed;
    private float _peekRetreatSpeed;
    private float _peekReturnSpeed;
    private bool _peekReturnMoveToDestination;
    private bool _peekReturnMoveToTarget;
    private PeekStep _peekLocalStep;

    private bool _peekSawClip;
    private byte _peekSeenSerial;
    private bool _peekPoseApplied;

    private bool _peekRestKnown;
    private Vector3 _peekRestLocalPosition;
    private Quaternion _peekRestLocalRotation;
    private Vector3 _peekCollisionRestLocalPosition;
    private Vector3 _peekScanNodeRestLocalPosition;

    private System.Collections.Generic.List<ToyZombieAI.PendingSkillEvent> _pendingSkillEvents;

    private const string ReviveSound = "wav_teleport_remake";

    /// <summary>
    /// Static, so it is shared by every toy. It starts earlier than any clock reading.
    /// </summary>
    private static double _lastReviveRoll = double.NegativeInfinity;

    private bool _limp;

    private float _twitchUntil;
    private float _nextTwitch;

    private ToyFlinchHold _flinchHold;
    private float _flinchEndsAt;
    private int _flinchClipHash;
    private byte _flinchClipSerial;
    private float _flinchClipSpeed;

    private const float ArriveDistance = 1f;
    private const float StuckSeconds = 5f;
    private const float StuckMoveDistance = 0.5f;
    private const float FleeGiveUpSeconds = 20f;

    private const float NavSampleDistance = 3f;
    private const float ResubmitDistance = 0.25f;
    private const float IdleSpeed = 0.1f;

    private const int PatrolPickTries = 8;
    private const float PatrolRetrySeconds = 1f;

    private const float DashPlayerReach = 0.9525f;
    private const float DashPlayerHeight = 2;

    private const float DashSphereFraction = 0.8f; // of collider height
    private const float WalkableNormalY = 0.7f;

    private const string IdleClip = "idle";
    private const string WalkClip = "walk";
    private const string RunClip = "run";
    private const string StunClip = "stun";

    private static NavMeshPath _patrolPath;

    private ToyDash _dash;
    private bool _dashing;
    private float _dashEndsAt;
    private uint _dashHitMask;

    /// <summary>The nav agent's target; it must always name a walkable point.</summary>
    private bool _hasMovePoint;
    private Vector3 _movePoint;

    private ToyGait _moveGait;

    private bool _held;
    private bool _hasGoal;
    private ToyState _goalState = ToyState.Roaming;
    private Vector3 _goal;
    private ToyGait _goalGait = ToyGait.Walk;
    private bool _goalChecked;
    private bool _goalReached;
    private float _goalSetAt;

    private float _waitUntil;
    private float _stunEndsAt;
    private Vector3 _stuckFrom;
    private float _stuckSince;
    private bool _hasNextLeg;
    private Vector3 _nextLeg;
    private byte _seenClipSerial;

    /// <summary>Distance for attributing an unclaimed noise position to a hearer.</summary>
    private const float NoiseAttributionRange = 2.5f;

    /// <summary>Hysteresis for switching from the current target to a closer one.</summary>
    private const float TargetSwitchMargin = 1.5f;

    private Vector3 _lastKnownPosition;
    private bool _hasLastKnown;

    private GameNetcodeStuff.PlayerControllerB _fleeStunner;
    private ulong _fleeStunnerClientId;

    private GameNetcodeStuff.PlayerControllerB _lastRefusedVictim;
    private string _lastRefusal;

    /// <summary>
    /// ReferenceEquals rather than Unity's ==, so a destroyed player object still counts as held
    /// until the field is cleared.
    /// </summary>
    private bool IsExecuting => !ReferenceEquals(_executionVictim, null);
    private bool IsSwinging => _swinging;

    /// <summary>Switch for the diagnostic lines, read live.</summary>
    internal static bool DebugLogs => Plugin.ModConfig is { DebugLogs.Value: true };

    /// <summary>
    /// A diagnostic line, stamped with the clock, the zombie's network id and its kind.
    /// </summary>
    internal void HostLog(string message) =>
        Plugin.Log?.LogInfo($"[Toy Zombie] {Time.time:0.00} Toy {NetworkObjectId} {Kind}: {message}");

    /// <summary>
    /// Lands one hit and logs the health before and after. Host only.
    /// </summary>
    internal void HostDamageAndLog(GameNetcodeStuff.PlayerControllerB victim, int damage, string path)
    {
        // The host's dummy player never takes the hit or a log line.
        if (VictimRpc.IsHostDummy(victim))
            return;

        // Read before the damage call so the log can show both values.
        int before = victim.health;
        HostDamagePlayer(victim, damage);

        // For the host's own player the health can be read back directly. For anyone else the
        // damage is applied on their machine, so the log prints the value HealthAfterHit expects.
        HostLog(IsThisMachinesPlayer(victim)
            ? $"hit landed ({path}) on {LogName(victim)}: {damage} damage, health {before} -> {victim.health}"
            : $"hit landed ({path}) on {LogName(victim)}: {damage} damage, health {before} (last heard) -> {ToyCatchLogic.HealthAfterHit(before, damage, victim.criticallyInjured)} expected, applied on the client's machine");
    }

    /// <summary>Printable name and client id of a player.</summary>
    internal static string LogName(GameNetcodeStuff.PlayerControllerB player) =>
        player == null ? "no player" : $"{player.playerUsername} (client {player.actualClientId})";

    /// <summary>
    /// Logs a refused catch; the same reason for the same victim in a row is not repeated.
    /// </summary>
    private void HostLogRefusal(GameNetcodeStuff.PlayerControllerB victim, ToyCatchPath path, string reason)
    {
        // Suppression compares only against the immediately previous refusal, so a different
        // reason in between lets the first one log again.
        if (!DebugLogs || (ReferenceEquals(victim, _lastRefusedVictim) && string.Equals(reason, _lastRefusal, StringComparison.Ordinal)))
            return;

        _lastRefusedVictim = victim;
        _lastRefusal = reason;
        HostLog($"catch refused ({ToyCatchLogic.Describe(path)}) on {LogName(victim)}: {reason}; state {State}");
    }

    /// <summary>
    /// Fed to Land as the busy flag when a swing is judged.
    /// </summary>
    private static bool IsBusy(GameNetcodeStuff.PlayerControllerB victim) =>
        victim.inSpecialInteractAnimation || victim.isClimbingLadder || victim.inTerminalMenu;

    private void HostStartSwing(
        GameNetcodeStuff.PlayerControllerB victim,
        ToyCatchPath path,
        ToyCatchRule rule,
        int damage)
    {
        // Picks one of the row's attack clips from a uniform roll; the result is a 1-based clip
        // number.
        int clip = ToyCatchLogic.AttackClipIndex(Row.AttackClips, UnityEngine.Random.value);
        HostPlayClip(AttackClip + clip, 1f, IdleSpeed);

        float melee, length;
        // melee is -1 when the clip has no Melee event, and HitSeconds receives it unchanged.
        AttackClipTimes(clip, out melee, out length);
        float hitSeconds = ToySwingLogic.HitSeconds(melee, 1f);
        float now = Time.time;
        _swinging = true;
        _swingVictim = victim;
        _swingVictimClientId = victim.actualClientId;
        _swingPath = path;
        _swingRule = rule;
        _swingDamage = damage;
        // Both deadlines are absolute clock times taken from the same now, so the hit and the end
        // stay in step.
        _swingHitAt = now + hitSeconds;
        _swingEndsAt = now + ToySwingLogic.SwingSeconds(length, hitSeconds, 1f);
        _swingTested = false;
        if (agent != null)
        {
            _swingAgentRotated = agent.updateRotation;
            // Restored in HostEndSwing; every end path goes through there.
            agent.updateRotation = false; // the turn is ours to direct while the swing runs
        }
        if (DebugLogs)
            HostLog($"swing started ({ToyCatchLogic.Describe(path)}) on {LogName(victim)}: {AttackClip}{clip}, {damage} damage rolled, hit in {hitSeconds:0.00} s");
    }

    /// <summary>
    /// Host-side run of the wind-up, once per frame: turn, test, end.
    /// </summary>
    private void HostSwingFrame(float dt)
    {
        HostCheckSwing(despawned: false);

        if (!_swinging)
            return;

        float now = Time.time;
        if (now < _swingEndsAt && ToySwingLogic.Turns(HostSkillOwnsMovement(), IsDashing))
            HostTurnToward(_swingVictim, dt);

        // Reaches HostSwingHit at most once per swing because _swingTested becomes true there.
        if (!_swingTested && now >= _swingHitAt)
            HostSwingHit();

        // Re-checks _swinging because the hit test may already have ended the swing by switching
        // it to an execution.
        if (_swinging && now >= _swingEndsAt)
            HostEndSwing(ToySwingEnd.None);
    }

    /// <summary>
    /// Ends an in-flight swing the instant the state it rests on stops holding. Host only.
    /// </summary>
    private void HostCheckSwing(bool despawned)
    {
        if (!_swinging)
            return;

        GameNetcodeStuff.PlayerControllerB victim = _swingVictim;
        // Unity's == also treats a destroyed player as missing. Every victim read below is guarded
        // by this flag.
        bool has = victim != null;
        StartOfRound round = StartOfRound.Instance;

        ToySwingEnd end = ToySwingLogic.End(
            despawned: despawned,
            state: State,
            enemyDead: isEnemyDead,
            vanillaStunned: EnemyStun.IsStunned(this),
            flinching: IsFlinching,
            executing: IsExecuting,
            dashing: IsDashing,
            skillAllows: !has || HostMayCatch(victim),
            victimLeft: ToySwingLogic.VictimLeft(has, _swingVictimClientId,
                has ? victim.actualClientId : default(ulong), has && victim.isPlayerControlled, has && victim.isPlayerDead),
            roundEnding: round == null || round.shipIsLeaving || round.inShipPhase);

        if (end != ToySwingEnd.None)
            HostEndSwing(end);
    }

    private void HostEndSwing(ToySwingEnd end)
    {
        // Idempotent: a second end call does nothing, so the rotation is restored only once.
        if (!_swinging)
            return;

        _swinging = false;
        GameNetcodeStuff.PlayerControllerB victim = _swingVictim;
        _swingVictim = null;
        if (agent != null)
            agent.updateRotation = _swingAgentRotated;

        // A swing that already ran its test has logged its own result, so only untested ends are
        // logged here.
        if (!_swingTested && DebugLogs)
            HostLog($"swing ended without a test ({ToyCatchLogic.Describe(_swingPath)}) on {LogName(victim)}: {ToySwingLogic.Describe(end)}; state {State}");
    }

    /// <summary>
    /// Moves the yaw a bounded step toward the victim's ground point each frame.
    /// </summary>
    private void HostTurnToward(GameNetcodeStuff.PlayerControllerB victim, float dt)
    {
        Vector3 to = victim.transform.position - transform.position;
        // When no heading is produced, this frame leaves the rotation alone.
        if (!ToySwingLogic.TurnHeading(to.x, to.z, out float target))
            return;

        float next = Mathf.MoveTowardsAngle(transform.eulerAngles.y, target, 250f * dt);
        // The rotation is rebuilt from yaw alone, which drops any pitch or roll.
        transform.rotation = Quaternion.Euler(0f, next, 0f);
    }

    /// <summary>
    /// The host's test at the clip's melee moment: the hit gap, the reach, the cone and the sight
    /// together, the roll, and the land — or exactly why not.
    /// </summary>
    private void HostSwingHit()
    {
        _swingTested = true;
        GameNetcodeStuff.PlayerControllerB victim = _swingVictim;
        ToyCatchPath path = _swingPath;
        ToyZombieConfig config = Plugin.ModConfig;

        // Hit gaps are swept before one is read, so gaps of players who left are cleared first.
        HostSweepHitGaps();

        int slot = SlotOf(victim);
        Vector3 from, to;
        SwingPoints(victim, out from, out to);
        float gap = SwingGap(from, to, out bool overlapping);
        Vector3 forward = transform.forward;
        // The yaw between the toy's facing and the flat offset to the victim; overlapping is
        // passed along with it.
        float yawDelta = ToySwingLogic.ConeYaw(overlapping, forward.x, forward.z, to.x - from.x, to.z - from.z);
        ToySwingMiss testFailure = ToySwingLogic.Test(
            targetable: HostMayTarget(victim),
            gapOpen: HitGaps.IsOpen(slot, victim.actualClientId, Time.time),
            gap: gap,
            reach: config.SwingReach.Value,
            flatYaw: yawDelta,
            angle: config.SwingAngle.Value,
            judged: this,
            lineOfSight: SwingSightClear);

        ToyCatchOutcome outcome = ToyCatchOutcome.Refuse;
        ToyCatchReason reason = ToyCatchReason.Hit;
        // Only a swing that passed every geometric check is rolled by Land. Strike can still turn
        // the outcome into a miss when the body distance is not plausible contact.
        if (testFailure == ToySwingMiss.None)
        {
            outcome = ToySwingLogic.Land(
                _swingRule,
                victim.health,
                _swingDamage,
                config.ExecuteAtHealthPercent.Value,
                busy: IsBusy(victim),
                out reason);

            testFailure = ToySwingLogic.Strike(outcome,
                ToyCatchLogic.ContactPlausible(Vector3.Distance(transform.position, victim.transform.position)));
        }

        if (testFailure != ToySwingMiss.None)
        {
            // Every miss plays the swing sound and logs the cause with the measured gap and yaw.
            HostPlaySound("tz.attackswing");
            HostLog($"swing missed ({ToyCatchLogic.Describe(path)}) on {LogName(victim)}: {ToySwingLogic.Describe(testFailure)}; gap {gap:0.00} m, yaw {yawDelta:0} degrees{(overlapping ? " (overlapping)" : "")}");
            return;
        }

        if (outcome == ToyCatchOutcome.Refuse)
        {
            HostLogRefusal(victim, path, ToyCatchLogic.Describe(reason));
            return;
        }

        if (outcome == ToyCatchOutcome.Execute)
        {
            // The execution replaces the swing.
            HostEndSwing(ToySwingEnd.Executing);
            HostStartExecution(victim, path, reason);
            return;
        }

        // The hit gap starts before the damage lands, so this victim's slot is closed for the
        // configured interval from now.
        HitGaps.Start(slot, victim.actualClientId, Time.time, Plugin.ModConfig.HitIntervalSeconds.Value);
        HostDamageAndLog(victim, _swingDamage, ToyCatchLogic.Describe(path));
        RaiseCatchLanded(victim, execution: false);
    }

    /// <summary>
    /// to sits at the victim's body-centre height above their feet, not at the feet.
    /// </summary>
    private void SwingPoints(GameNetcodeStuff.PlayerControllerB victim, out Vector3 from, out Vector3 to)
    {
        // Through the collision box when there is one, otherwise the body point.
        from = _collisionBox != null ? _collisionBox.transform.TransformPoint(_collisionBox.center) : transform.position;
        Vector3 feet = victim.transform.position;
        to = new Vector3(feet.x, ToySwingLogic.BodyCentreY(feet.y), feet.z);
    }

    /// <summary>
    /// The gap between the collision box and the victim's body point, measured in the box's own frame.
    /// </summary>
    private float SwingGap(Vector3 from, Vector3 to, out bool overlapping)
    {
        Vector3 half = Vector3.zero;
        Quaternion rotation = transform.rotation;
        if (_collisionBox != null)
        {
            Transform t = _collisionBox.transform;
            Vector3 scale = t.lossyScale;
            Vector3 size = _collisionBox.size;
            // Mathf.Abs keeps the half-extents positive under a negative (mirrored) scale.
            half = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)) * 0.5f;
            rotation = t.rotation;
        }

        // Rotating the offset by the inverse rotation puts it in the box's axes, so the box can be
        // treated as axis-aligned.
        Vector3 local = Quaternion.Inverse(rotation) * (to - from);
        overlapping = ToySwingLogic.Overlaps(local.x, local.z, half.x, half.z);
        return ToySwingLogic.BodyGap(local.x, local.y, local.z, half.x, half.y, half.z);
    }

    /// <summary>
    /// The clip's melee moment and length; -1 and 0 for a clip that is not known.
    /// </summary>
    private void AttackClipTimes(int clip, out float melee, out float length)
    {
        // The kind's byte value is the index into the per-kind arrays.
        int kind = (byte)Kind;
        if (AttackMeleeSeconds[kind] == null)
            ReadAttackClips(kind);

        float[] events = AttackMeleeSeconds[kind];
        float[] lengths = AttackClipLengths[kind];
        // Clip numbers are 1-based: clip 2 reads index 1. Clip 0, or a number past the declared
        // count, is reported as not known.
        int index = clip - 1;
        bool found = index >= 0 && index < events.Length;
        melee = found ? events[index] : -1f;
        length = found ? lengths[index] : 0f;
    }

    /// <summary>
    /// Reads each declared attack clip's melee event and length, once per kind.
    /// </summary>
    private void ReadAttackClips(int kind)
    {
        // At least one slot even when the row declares zero attack clips.
        int count = Math.Max(1, Row.AttackClips);
        float[] events = new float[count];
        float[] lengths = new float[count];
        Animator animator = Visual != null ? Visual.Animator : null;
        RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
        // With no animator or controller the list is empty, so every melee time stays -1 and every
        // length stays 0.
        AnimationClip[] clips = controller != null ? controller.animationClips : Array.Empty<AnimationClip>();

        for (int i = 0; i < count; i++)
        {
            string name = AttackClip + (i + 1);
            events[i] = -1f;
            for (int j = 0; j < clips.Length; j++)
            {
                if (clips[j] == null || !string.Equals(clips[j].name, name, StringComparison.Ordinal))
                    continue;

                // Only the first clip with a matching name is used; the break below stops the
                // search.
                lengths[i] = clips[j].length;
                foreach (AnimationEvent e in clips[j].events)
                {
                    // The event is found by its string parameter "Melee", not by its function
                    // name.
                    if (string.Equals(e.stringParameter, "Melee", StringComparison.Ordinal))
                    {
                        events[i] = e.time;
                        break;
                    }
                }

                break;
            }

            // Warned once per kind and clip name, however many toys read it.
            if (events[i] < 0f)
                Plugin.WarningOnce($"melee-event:{Kind}:{name}",
                    $"[Toy Zombie] The {Kind} clip '{name}' has no 'Melee' event; its swing hits {0.25f} s after it starts.");
        }

        // Stored only after both arrays are filled, and a stored array makes later calls skip the
        // read.
        AttackMeleeSeconds[kind] = events;
        AttackClipLengths[kind] = lengths;
    }

    /// <summary>
    /// Sweeps the hit gaps once per frame for all toys.
    /// </summary>
    private static void HostSweepHitGaps()
    {
        int frame = Time.frameCount;
        if (frame == _hitGapSweptFrame)
            return;
        _hitGapSweptFrame = frame;

        StartOfRound round = StartOfRound.Instance;
        // Outside an active round, every gap is dropped at once.
        if (round == null || round.shipIsLeaving || round.inShipPhase || round.allPlayerScripts == null)
        {
            HitGaps.Clear();
            return;
        }

        foreach (GameNetcodeStuff.PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null)
                continue;
            HitGaps.Sweep(SlotOf(player), player.actualClientId, player.isPlayerControlled, player.isPlayerDead);
        }
    }

    /// <summary>
    /// Host: enter execution on a swing's positive test. Returns false when the claim is refused.
    /// </summary>
    private bool HostStartExecution(GameNetcodeStuff.PlayerControllerB victim, ToyCatchPath path, ToyCatchReason reason)
    {
        // The victim is set before the watch starts so a teleport from here on matches in
        // OnVictimTeleported.
        _executionVictim = victim;
        HostWatchTeleports();

        if (IsDashing)
            HostStopDash();

        HostSetMoveSpeed(0f);

        // Face the victim.
        Vector3 to = victim.transform.position - transform.position;
        // Unity's yaw puts +z at 0 and +x at 90 degrees, so an offset of (1, 0, 1) gives 45. Below
        // about 1 cm of horizontal offset the current yaw is kept.
        float yaw = (to.x * to.x + to.z * to.z > 0.0001f) ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : transform.eulerAngles.y;
        HostTeleport(transform.position, yaw);

        // Derived from the execution clip's length, which is 0 when the visual has no such clip.
        float length = ToyCatchLogic.ExecutionSeconds(ExecutionClipSeconds());
        _executionStart = Time.time;
        _executionSeconds = length;

        HostLog($"execution started ({ToyCatchLogic.Describe(path)}) on {LogName(victim)}: {ToyCatchLogic.Describe(reason)}");

        // Marks the victim as held by this toy; HostEndExecution clears it only if it still points
        // here.
        victim.inAnimationWithEnemy = this;

        HostSetState(ToyState.Executing);

        // HostSetState can run code that ends or replaces the execution, so the victim is checked
        // again before going on.
        if (!ReferenceEquals(_executionVictim, victim))
            return false;

        HostPlayClip(ExecutionClip, 2f, 0f);

        if (!string.IsNullOrEmpty(Row.JumpscareSound))
            HostPlaySound(Row.JumpscareSound);

        HostStartViewLock(victim, length);

        RaiseCatchLanded(victim, execution: true);
        return true;
    }

    /// <summary>
    /// Idempotent through the IsExecuting guard; the victim is cleared before anything else runs.
    /// </summary>
    private void HostEndExecution(ToyExecutionEnd end)
    {
        if (!IsExecuting)
            return;

        GameNetcodeStuff.PlayerControllerB victim = _executionVictim;
        _executionVictim = null;
        HostUnwatchTeleports();
        HostLog($"execution ended on {LogName(victim)}: {ToyCatchLogic.Describe(end)}; state {State}");

        if (victim != null)
        {
            // Left alone if another enemy has since taken the victim.
            if (victim.inAnimationWithEnemy == this)
                victim.inAnimationWithEnemy = null;

            HostEndViewLock(victim);
        }

        // A dead toy, or one whose state already moved off Executing, keeps that state; only a
        // still-executing toy goes back to idle and roaming.
        if (isEnemyDead || State != ToyState.Executing)
            return;

        HostPlayClip(HostIdleClip(IdleClip), HostIdleClipSpeed(1f), IdleSpeed);
        HostBeginRoaming(0f);
    }

    /// <summary>
    /// Keeps the round it subscribed to, so removal uses the same event even if
    /// StartOfRound.Instance changes.
    /// </summary>
    private void HostWatchTeleports()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.playerTeleportedEvent == null)
            return;

        if (_onVictimTeleported == null)
            _onVictimTeleported = OnVictimTeleported;

        round.playerTeleportedEvent.AddListener(_onVictimTeleported);
        _teleportWatch = round;
    }

    private void HostUnwatchTeleports()
    {
        StartOfRound round = _teleportWatch;
        _teleportWatch = null;
        // Tests the stored reference directly rather than with Unity's destroyed-object check.
        if (!ReferenceEquals(round, null) && round.playerTeleportedEvent != null)
            round.playerTeleportedEvent.RemoveListener(_onVictimTeleported);
    }

    /// <summary>
    /// Runs on the event's call stack, so exceptions are caught and passed to Fault instead of
    /// reaching the invoker.
    /// </summary>
    private void OnVictimTeleported(GameNetcodeStuff.PlayerControllerB player)
    {
        try
        {
            // Unity's == is true once this toy is destroyed while the listener is still attached;
            // in that case the handler removes itself.
            if (this == null)
                HostUnwatchTeleports();
            else if (IsExecuting && ReferenceEquals(player, _executionVictim))
                HostEndExecution(ToyExecutionEnd.Teleported);
        }
        catch (Exception exception) { Fault("ToyZombieAI.OnVictimTeleported", exception); }
    }

    /// <summary>
    /// The read flag is set before the search, so a missing clip is searched and warned about once
    /// per kind. After that only the stored length is returned.
    /// </summary>
    private float ExecutionClipSeconds()
    {
        int kind = (byte)Kind;
        if (ExecutionClipRead[kind])
            return ExecutionClipLengths[kind];

        ExecutionClipRead[kind] = true;
        Animator animator = Visual != null ? Visual.Animator : null;
        RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
        if (controller != null)
        {
            AnimationClip[] clips = controller.animationClips;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null && string.Equals(clips[i].name, ExecutionClip, StringComparison.Ordinal))
                {
                    ExecutionClipLengths[kind] = clips[i].length;
                    return clips[i].length;
                }
            }
        }

        Plugin.WarningOnce($"execution-clip:{Kind}",
            $"[Toy Zombie] The {Kind} visual has no '{ExecutionClip}' clip; its execution lasts {ToyCatchLogic.ExecutionSeconds(0f)} s.");
        return 0f;
    }

    /// <summary>Whether any live toy holds this player in an execution. Host only.</summary>
    private static bool AnyToyExecutes(GameNetcodeStuff.PlayerControllerB victim)
    {
        IReadOnlyList<ToyZombieAI> live = ToyZombieFamily.Live;
        for (int i = 0; i < live.Count; i++)
        {
            ToyZombieAI instance = live[i];
            if (instance != null && ReferenceEquals(instance._executionVictim, victim))
                return true;
        }
        return false;
    }

    /// <summary>This instance's kind — the table row every per-kind difference is read from.</summary>
    internal ToyKind Kind => _kind;

    internal AudioSource HitSource => _hitSource;
    internal ToyKindRow Row => _row;
    internal IToyZombieSkill Skill => _skill;

    /// <summary>Bound visual.</summary>
    internal ToyZombieVisual Visual => _visual;

    /// <summary>
    /// True once a kind has been bound.
    /// </summary>
    internal bool HasKind => _bound;

    /// <summary>
    /// Remembers a child this instance made, dropping entries that were destroyed.
    /// </summary>
    internal void TrackChild(GameObject child)
    {
        if (child == null)
            return;

        for (int i = _children.Count - 1; i >= 0; i--)
        {
            if (_children[i] == null)
                _children.RemoveAt(i);
        }

        _children.Add(child);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Only the server rolls the kind; clients take it from the snapshot.
        if (IsServer)
        {
            ToyKind kind = RollKind();
            ToyKindRow row = ToyKindTable.Get(kind);
            var snapshot = ToySnapshot.Initial;
            snapshot.Kind = (byte)kind;
            // A kind that spawns hidden starts with its visible flag off in the very first value
            // clients receive.
            if (row.SpawnsHidden)
                snapshot.SetFlag(ToySnapshot.FlagVisible, false);

            snapshot.LoopSoundHash = ToyZombieSounds.Hash(row.BreathSound);
            // One assignment of the whole struct, so the kind, the flags and the loop sound
            // replicate together.
            _snapshot.Value = snapshot;

            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            HostSetMoveSpeed(0f);
        }

        // Subscribes on every machine, the host included.
        _snapshot.OnValueChanged += OnSnapshotChanged;
        _subscribed = true;

        ToySnapshot applied = _snapshot.Value;
        // A kind byte of 255 is skipped here. Binding and going live happen only when Bind
        // succeeds.
        if (applied.Kind != 255 && Bind(applied))
            GoLive();
    }

    public override void Start()
    {
        // Vanilla fields are bound before base.Start, which runs right after.
        BindVanillaFields();
        base.Start();

        // A y position above -80 is taken as outside; SetEnemyOutside is called only when that
        // disagrees with the current flag.
        bool outsidePose = transform.position.y > -80f;
        if (outsidePose != isOutside)
            SetEnemyOutside(outsidePose);

        if (_visual != null)
        {
            // Hands the bound visual's renderers to the base enemy's renderer lists.
            skinnedMeshRenderers = _visual.SkinnedRenderers;
            meshRenderers = _visual.MeshRenderers;
        }

        _started = true;
        // GoLive is also reached from OnNetworkSpawn, so this covers whichever of the two finishes
        // later.
        GoLive();
    }

    public override void Update()
    {
        // Ownership is ensured before anything else runs this frame.
        _ownership.Ensure(this, Plugin.Log);

        base.Update();
        RouteWaitingSources();

        // Waiting sources are still routed before this check, even when not live.
        if (!_live)
            return;

        float dt = Time.deltaTime;

        if (IsServer)
        {
            RunHostFrame(dt);

            // The base does not tick a dead enemy, so the host ticks it here.
            if (isEnemyDead)
            {
                // The dead tick uses the AI interval as its cadence: with an interval of 0.2 s it
                // runs every 0.2 s of frame time.
                _deadTickTimer -= dt;
                if (_deadTickTimer <= 0f)
                {
                    _deadTickTimer = AIIntervalTime;
                    RunHostTick(AIIntervalTime);
                }
            }
        }

        // Checked again because the host frame or tick may have taken the toy out of live.
        if (_live)
            RunLocalFrame(dt);
    }

    public override void DoAIInterval()
    {
        // A live toy's host tick runs from here; the Update path covers a dead one.
        base.DoAIInterval();
        if (IsServer && _live)
            RunHostTick(AIIntervalTime);
    }

    /// <inheritdoc/>
    public override void HitEnemy(int force = 1, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // The base hit runs on every machine. Only the host goes on to the toy's own hit handling.
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (!IsServer || !_live)
            return;

        try { HostHandleHit(force, playerWhoHit, hitID); }
        catch (Exception exception) { Fault(nameof(HostHandleHit), exception); }
    }

    /// <inheritdoc/>
    public override void KillEnemy(bool destroy = false)
    {
        // Captured so only the transition from alive to dead runs the toy's own kill handling.
        bool wasDead = isEnemyDead;

        // The base reads the scan node while killing; hold it active for that and put it back.
        bool toggledScanNode = false;
        // Only a hidden node is toggled, and the finally block hides it again even if the base
        // kill throws.
        if (!destroy && _scanNode != null && !_scanNode.gameObject.activeSelf)
        {
            _scanNode.gameObject.SetActive(true);
            toggledScanNode = true;
        }

        try { base.KillEnemy(destroy); }
        finally
        {
            if (toggledScanNode)
                _scanNode.gameObject.SetActive(false);
        }

        // A repeat kill, or one the base did not complete, stops here.
        if (wasDead || !isEnemyDead)
            return;

        if (IsServer)
            HostSetState(ToyState.Dead);

        if (!_live)
            return;

        // Runs on every machine once live, not only on the host.
        try { ReviveOnKilled(); }
        catch (Exception exception) { Fault(nameof(ReviveOnKilled), exception); }
    }

    /// <inheritdoc/>
    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1, GameNetcodeStuff.PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        if (!IsServer || !_live)
            return;

        // The base stun runs everywhere; the senses react on the host only.
        try { SensesOnVanillaStun(setToStunned, setToStunTime, setStunnedByPlayer); }
        catch (Exception exception) { Fault(nameof(SensesOnVanillaStun), exception); }
    }

    /// <inheritdoc/>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        // Raised on every machine that hears the noise, host or not.
        RaiseNoiseHeard(noisePosition, noiseLoudness, noiseID);
    }

    /// <summary>
    /// Reports contact with the local player, at most once per report interval.
    /// </summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        // The throttle is set only after the collision check passes, so a rejected contact does
        // not use up the interval. With 0.25 s that allows at most 4 reports per second.
        if (!_live || Time.time < _nextContactReport)
            return;

        if (MeetsStandardPlayerCollisionConditions(other) == null)
            return;

        _nextContactReport = Time.time + ContactReportInterval;
        ReportLocalContact();
    }

    public override void OnNetworkDespawn()
    {
        // Shutdown runs before the base on both despawn and destroy, so it can run twice for one
        // toy.
        Shutdown();
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        Shutdown();
        base.OnDestroy();
    }

    /// <summary>
    /// One variant per spawn, rolled from the configured weights over the kinds that are alive;
    /// a valid ForceKind setting pins it.
    /// </summary>
    private static ToyKind RollKind()
    {
        ToyZombieConfig config = Plugin.ModConfig;
        for (int i = 0; i < AliveKinds.Length; i++)
            AliveKinds[i] = ToyZombieFamily.IsKindAlive((ToyKind)(byte)i);

        ToyKind? forced = null;
        string raw = config.ForceKind.Value;
        // A blank setting is silently ignored. A non-blank value that names no kind warns once per
        // distinct value, and the weights decide.
        if (ToyKindTable.TryParse(raw, out ToyKind named))
            forced = named;
        else if (!string.IsNullOrWhiteSpace(raw))
            Plugin.WarningOnce($"force-kind:{raw}", $"[Toy Zombie] ForceKind '{raw}' names no toy kind; the kind weights decide.");

        return ToyKindRoll.Roll(config.ReadKindWeights(), AliveKinds, forced, UnityEngine.Random.value);
    }
}
