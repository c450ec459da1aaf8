/*
 * Handles two things for this enemy: short antler retaliation against other enemies, and in-place
 * turn animations. For a turn, the server asks ModerTurnLogic whether the wanted facing calls for
 * one, starts it locally and sends a direction and serial to clients through TurnClientRpc. Every
 * peer then advances the shared ModerTurnPresenter in LateUpdate, after the Animator has run,
 * feeding it a sample of the Animator state. It applies the presenter's root yaw delta to the
 * transform and its yaw offset to the model. The server may cancel a running turn, and does so by
 * sending direction 0 with the same serial, so each peer only cancels the turn that serial names.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Parameter hashes are computed once so the Animator calls below avoid hashing strings every
    /// frame.
    /// </summary>
    static readonly int LocomotionHash   = Animator.StringToHash("Locomotion");
    static readonly int MoveSpeedHash    = Animator.StringToHash("MoveSpeed");
    static readonly int StareHoldHash    = Animator.StringToHash("StareHold");
    static readonly int ForwardSpeedHash = Animator.StringToHash("ForwardSpeed");
    static readonly int TurnRateHash     = Animator.StringToHash("TurnRate");
    static readonly int WalkBackHash     = Animator.StringToHash("WalkBack");
    static readonly int TrotHash         = Animator.StringToHash("Trot");
    /// <summary>
    /// The index is shared with ActionStateHashes and ActionFrames, so entry i in all three
    /// describes the same action. The Stare trigger pairs with the StareUp state.
    /// </summary>
    static readonly int[] ActionTriggers =
    {
        Animator.StringToHash("Grab"),
        Animator.StringToHash("LiftCrush"),
        Animator.StringToHash("Throw"),
        Animator.StringToHash("AntlerHit"),
        Animator.StringToHash("DoorRip"),
        Animator.StringToHash("Stare"),
        Animator.StringToHash("Hit")
    };
    static readonly int[] ActionStateHashes =
    {
        Animator.StringToHash("Base Layer.Grab"),
        Animator.StringToHash("Base Layer.LiftCrush"),
        Animator.StringToHash("Base Layer.Throw"),
        Animator.StringToHash("Base Layer.AntlerHit"),
        Animator.StringToHash("Base Layer.DoorRip"),
        Animator.StringToHash("Base Layer.StareUp"),
        Animator.StringToHash("Base Layer.Hit")
    };
    // Frame counts of each action clip.
    static readonly int[] ActionFrames = { 72, 270, 96, 36, 300, 180, 30 };
    /// <summary>
    /// Full-path state hashes; they are compared against AnimatorStateInfo.fullPathHash, so they
    /// must include the layer and sub-state machine prefix.
    /// </summary>
    static readonly int StareHoldStateHash = Animator.StringToHash("Base Layer.StareHold");
    static readonly int IdleStateHash = Animator.StringToHash("Base Layer.Locomotion.Idle");
    static readonly int StareUpStateHash = Animator.StringToHash("Base Layer.StareUp");
    static readonly int StareDownStateHash = Animator.StringToHash("Base Layer.StareDown");
    static readonly int TurnLTrigger = Animator.StringToHash("TurnL");
    static readonly int TurnRTrigger = Animator.StringToHash("TurnR");
    static readonly int Turn180LTrigger = Animator.StringToHash("Turn180L");
    static readonly int Turn180RTrigger = Animator.StringToHash("Turn180R");
    static readonly int TurnStopTrigger = Animator.StringToHash("TurnStop");
    static readonly int TurnLStateHash = Animator.StringToHash("Base Layer.TurnL");
    static readonly int TurnRStateHash = Animator.StringToHash("Base Layer.TurnR");
    static readonly int Turn180LStateHash = Animator.StringToHash("Base Layer.Turn180L");
    static readonly int Turn180RStateHash = Animator.StringToHash("Base Layer.Turn180R");

    /// <summary>
    /// Two parallel slots, indexed 0 and 1, across these pin arrays; _pinSlot starts at -1 in both.
    /// </summary>
    readonly int[] _pinSlot = { -1, -1 };
    readonly DeadBodyInfo[] _pinBody = new DeadBodyInfo[2];
    readonly Transform[] _pinSocket = new Transform[2];
    readonly bool[] _pinAttached = new bool[2];
    readonly bool[] _pinClosed = new bool[2];
    readonly float[] _pinDeadline = new float[2];
    [SerializeField] ModerAudio audio = new ModerAudio();

    // client tells
    internal readonly NetworkVariable<int> Mood = new(
        0, NetworkVariableReadPermission.Everyone);
    /// <summary>
    /// Written by the server and readable on every client; -1 is the starting value.
    /// </summary>
    internal readonly NetworkVariable<int> HeldPlayerIndex = new(
        -1, NetworkVariableReadPermission.Everyone);
    internal readonly NetworkVariable<int> PinnedBodiesMask = new(
        0, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _pinnedPlayerLeft = new(
        -1, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _pinnedPlayerRight = new(
        -1, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _behaviourIndex = new(
        0, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _activeAction = new(
        -1, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<double> _activeActionStart = new(
        0.0, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _stareLookSlot = new(
        -1, NetworkVariableReadPermission.Everyone);

    // server state
    readonly ObnoTec.Shared.ServerOwnershipGuard _ownership = new();
    /// <summary>
    /// Fields from here are kept on the server; NetworkVariables mixed in among them are still
    /// replicated.
    /// </summary>
    ModerPlayer _approachPlayer = ModerPlayer.None;
    float _lastRollTime = float.NegativeInfinity;
    ModerPlayer _thrown = ModerPlayer.None;
    float _lastCallTime = float.NegativeInfinity;
    ModerQuarry _quarry = ModerQuarry.None;
    Vector3[] _ringPoints = Array.Empty<Vector3>();
    ModerFlatPoint[] _ringFlat = Array.Empty<ModerFlatPoint>();
    int _ringIndex = -1;
    int _lastVigilLandmark = -1;
    float _lastNoiseInvestigation = float.NegativeInfinity;
    int _legLandmark = -1;
    int _vigilNext = -1;
    readonly NetworkVariable<int> _hypnosisTargetSlot = new(
        -1, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<bool> _hypnosisAllowShip = new(
        false, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<bool> _hypnosisEngaged = new(
        false, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<bool> _bluffCharging = new(
        false, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<bool> _walkingBack = new(
        false, NetworkVariableReadPermission.Everyone);
    /// <summary>
    /// Starts at 15 for each new instance.
    /// </summary>
    float _agitation = 15f;
    float _hypnosisEngagedSince = float.NegativeInfinity;
    float _stareHeldStartedAt = float.NegativeInfinity;
    float _lastDoorSlamAgitationTime = float.NegativeInfinity;
    float[] _appeasedUntil = Array.Empty<float>();
    readonly Collider[] _scrapOverlapBuffer = new Collider[24];
    float[] _stalkWatchSeconds = Array.Empty<float>();
    bool[] _stalkWatchingNow = Array.Empty<bool>();
    readonly int[] _eventMarks = new int[12];
    int _seenState = -1;
    Material[] _eyeMaterials = Array.Empty<Material>();
    float _baseEyeLightIntensity = -1f;
    int _audioAction = -1;
    float _audioActionUntil = float.NegativeInfinity;
    int _seenAudioMood = int.MinValue;
    float _stareLowerStart = float.NegativeInfinity;
    float _shipDoorSearchedAt = float.NegativeInfinity;
    ModerPlayer _shipQuarry = ModerPlayer.None;
    readonly NetworkVariable<Vector3> _doorRipSnapshotRoot = new(
        Vector3.zero, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<float> _doorRipSnapshotYaw = new(
        0f, NetworkVariableReadPermission.Everyone);
    readonly NetworkVariable<int> _doorRipSnapshotId = new(
        0, NetworkVariableReadPermission.Everyone);
    float _lastEnemyHitTime = float.NegativeInfinity;
    float _lastEnemyHitVoiceTime = float.NegativeInfinity;
    readonly Dictionary<int, float> _retaliationTimes = new();
    float _lastFlinchTime = float.NegativeInfinity;
    /// <summary>
    /// Turn state machine shared by every turning method below; its Serial identifies the turn in
    /// progress.
    /// </summary>
    readonly ModerTurnPresenter _turn = new();
    void Retaliate(EnemyAI enemy)
    {
        // The push direction is flattened to the ground plane. If the enemy is closer than 1 cm
        // (sqrMagnitude 0.0001) the normalized vector would be unreliable, so this enemy's own
        // forward is used instead.
        var away = enemy.transform.position - transform.position;
        away.y = 0f;
        away = away.sqrMagnitude > 0.0001f ? away.normalized : transform.forward;
        enemy.HitEnemyOnLocalClient(
            2, away, null, playHitSFX: true, -1);
        // The hit is applied locally and only the sound is broadcast.
        AntlerRetaliationClientRpc();
        _retaliationFaceEnemy = enemy;
        // Clearing the player target makes FaceRetaliationTarget follow this enemy for the next
        // second, since it checks the player first.
        _retaliationFacePlayer = null;
        _retaliationFaceUntil = Time.time + 1f;
        if (Verbose)
        {
            var name = enemy.enemyType != null ? enemy.enemyType.enemyName : null;
            Plugin.Log?.LogInfo(
                $"[ModerAI] Antler retaliation: HitEnemy({2}) "
                + $"on {name} #{enemy.thisEnemyIndex}.");
        }
    }

    [ClientRpc]
    void AntlerRetaliationClientRpc()
    {
        PlaySfx(audio?.AntlerHit);
    }

    /// <summary>
    /// Clears both targets once the one-second window ends, retaliation is blocked, or the target
    /// has died, so stale references are not kept. A live player target wins over an enemy target.
    /// </summary>
    void FaceRetaliationTarget()
    {
        if (Time.time > _retaliationFaceUntil
            || RetaliationBlocked
            || (_retaliationFacePlayer != null && _retaliationFacePlayer.isPlayerDead)
            || (_retaliationFaceEnemy != null && _retaliationFaceEnemy.isEnemyDead))
        {
            _retaliationFacePlayer = null;
            _retaliationFaceEnemy = null;
            return;
        }
        if (_retaliationFacePlayer != null)
        {
            FaceTowards(_retaliationFacePlayer.transform.position);
            return;
        }
        if (_retaliationFaceEnemy != null)
            FaceTowards(_retaliationFaceEnemy.transform.position);
    }

    /// <summary>
    /// Returns true when a turn already owns the root yaw or has just been started, and returns the
    /// chooser's straighten flag when no turn is chosen. Clients always get false, because only the
    /// server chooses turns.
    /// </summary>
    bool TurnHoldsFacing(Quaternion wanted)
    {
        // Only the server picks turns; while a turn owns the root yaw it
        // just tracks the wanted facing.
        if (!IsServer) return false;
        var wantedYaw = wanted.eulerAngles.y;
        if (_turn.OwnsRootYaw)
        {
            // A running turn keeps the newest wanted yaw so that UpdateTurnLocal can check it for
            // an interrupt.
            _turnWantedYaw = wantedYaw;
            return true;
        }
        // no turn while the hit flinch is still playing
        if (Time.time - _lastFlinchTime < Seconds(ActionFrames[6])
            + 0.1f) return false;
        EnsureAnimatorParametersCached();
        // The chooser is given the signed yaw error, from -180 to 180, along with movement, busy
        // and cooldown conditions. It returns a direction of -1, 0 or 1 and reports whether the
        // turn should be the 180 variant.
        var direction = ModerTurnLogic.ChooseTurnOrChain(
            Mathf.DeltaAngle(transform.eulerAngles.y, wantedYaw),
            AgentSpeed(), !isEnemyDead, _doorRipLocal,
            !(_activeAction.Value == -1),
            TurnAllowedIn(State),
            AnimatorIdleSteady(),
            Time.time - _turn.LastTurnEndTime,
            _lastTurnDirection, _hasTurn180Params,
            out var straighten, out var is180);
        if (direction == 0) return straighten;
        // The byte cast wraps the serial, so 255 + 1 becomes 0. The serial is only stored after
        // BeginTurnLocal succeeds, so a refused turn does not use up a number.
        var serial = (byte)(_turnSerial + 1);
        if (!BeginTurnLocal(direction, serial, is180)) return false;
        _turnSerial = serial;
        _lastTurnDirection = direction;
        _turnStartState = State;
        _turnStartWantedYaw = wantedYaw;
        _turnWantedYaw = wantedYaw;

        // Wire encoding: ±1 is a normal turn, ±2 is a 180 turn and 0 is a cancel. For example, a
        // 180 turn to the left is sent as -2.
        var wire = is180 ? (sbyte)(direction * 2) : direction;
        TurnClientRpc(wire, serial);
        if (Verbose)
        {
            Plugin.Log?.LogInfo(
                $"[ModerAI] Turn {serial} {(is180 ? "180 " : "")}"
                + $"{(direction > 0 ? "right" : "left")} in {State}.");
        }
        return true;
    }

    [ClientRpc]
    void TurnClientRpc(sbyte direction, byte serial)
    {
        EnsureAnimatorParametersCached();
        // A client without the 180 parameters turns a ±2 message into an ordinary turn in the same
        // direction.
        if (direction == 0) CancelTurnLocal(serial);
        else if (!isEnemyDead && (direction == 1 || direction == -1))
            BeginTurnLocal(direction, serial, is180: false);
        else if (!isEnemyDead && (direction == 2 || direction == -2))
            BeginTurnLocal((sbyte)(direction > 0 ? 1 : -1), serial,
                is180: _hasTurn180Params);
    }

    bool BeginTurnLocal(sbyte direction, byte serial, bool is180)
    {
        EnsureAnimatorParametersCached();
        // A 180 turn is requested only when the Animator has its triggers; otherwise the ordinary
        // trigger is used.
        var twoHanded = is180 && _hasTurn180Params;
        var anim = Anim;
        if (anim == null
            || !_turn.Begin(direction, serial, transform.eulerAngles.y,
                Time.time, twoHanded)) return false;
        var right = direction == 1;
        // Clearing the pending triggers first stops a stale trigger from firing a second turn
        // after this one.
        ResetTurnTriggers(anim);
        if (twoHanded) anim.SetTrigger(right ? Turn180RTrigger : Turn180LTrigger);
        else anim.SetTrigger(right ? TurnRTrigger : TurnLTrigger);
        return true;
    }

    bool CancelTurnLocal(byte serial)
    {
        // The presenter refuses a serial that does not match its current turn, and in that case no
        // TurnStop trigger is sent.
        if (!_turn.Cancel(serial, Time.time)) return false;
        var anim = Anim;
        if (anim != null) anim.SetTrigger(TurnStopTrigger);
        return true;
    }

    void LateUpdate()
    {
        // runs after the Animator has updated this frame
        if (!_turn.Active && !_turnModelPosed) return;
        try { UpdateTurnLocal(); }
        catch (Exception exception)
        {
            // Exceptions are logged here rather than propagated out of LateUpdate.
            Plugin.Log?.LogError($"[ModerAI] LateUpdate failed: {exception}");
        }
    }

    void UpdateTurnLocal()
    {
        var anim = Anim;
        if (anim == null)
        {
            // With no Animator the turn cannot be sampled, so all turn state is dropped.
            _turn.Reset();
            _turnModelPosed = false;
            return;
        }
        if (_turn.Active)
        {
            var doorRip = _doorRipLocal;
            // Interrupts are decided only on the server and only while the turn owns the root yaw
            // outside a door rip. The local cancel must succeed before the 0 message is broadcast
            // with the same serial.
            if (IsServer && !doorRip && _turn.OwnsRootYaw
                && ModerTurnLogic.ShouldInterrupt(_turnStartWantedYaw,
                    _turnWantedYaw, State != _turnStartState, !isEnemyDead,
                    !(_activeAction.Value == -1),
                    AgentSpeed())
                && CancelTurnLocal(_turn.Serial))
            {
                TurnClientRpc(0, _turn.Serial);
            }
            // The presenter steps on every peer; the server and door-rip flags tell it who drives
            // the root yaw.
            _turn.Step(SampleTurn(anim), transform.eulerAngles.y, Time.time,
                IsServer, doorRip);
            // The yaw delta is applied in world space about the vertical axis.
            if (_turn.RootYawDelta != 0f)
                transform.Rotate(0f, _turn.RootYawDelta, 0f, Space.World);
            if (_turn.ResetTriggers) ResetTurnTriggers(anim);
            if (_turn.Aborted && Verbose)
                Plugin.Log?.LogInfo(
                    $"[ModerAI] Turn {_turn.Serial} dropped: the Animator never entered it.");
        }
        // while a turn plays the model carries its yaw offset;
        // otherwise it sits at rest
        if (_turn.Active)
        {
            anim.transform.localRotation =
                Quaternion.Euler(0f, _turn.ModelYawOffset, 0f);
            _turnModelPosed = true;
        }
        else
        {
            anim.transform.localRotation = Quaternion.identity;
            _turnModelPosed = false;
        }
    }

    /// <summary>
    /// Checks the Animator against the one state the current turn expects, chosen by direction and
    /// 180 flag.
    /// </summary>
    ModerTurnSample SampleTurn(Animator anim)
    {
        var state = _turn.Is180
            ? (_turn.Direction == 1 ? Turn180RStateHash : Turn180LStateHash)
            : (_turn.Direction == 1 ? TurnRStateHash : TurnLStateHash);
        var current = anim.GetCurrentAnimatorStateInfo(0);
        var inState = current.fullPathHash == state;
        var inTransition = anim.IsInTransition(0);
        var inNext = false;
        // Normalized time comes from the current state when it is the turn, otherwise from the
        // next state when blending into the turn, and is 0 otherwise.
        var normalized = inState ? current.normalizedTime : 0f;
        var transition = 0f;
        if (inTransition)
        {
            var next = anim.GetNextAnimatorStateInfo(0);
            inNext = next.fullPathHash == state;
            // while blending into the turn, use the next state's time
            if (inNext) normalized = next.normalizedTime;
            transition = anim.GetAnimatorTransitionInfo(0).normalizedTime;
        }
        return new ModerTurnSample(
            inState, inNext, inTransition, normalized, transition);
    }

    void ResetTurnTriggers(Animator anim)
    {
        EnsureAnimatorParametersCached();
        anim.ResetTrigger(TurnLTrigger);
        anim.ResetTrigger(TurnRTrigger);
        // The 180 triggers are only reset when the Animator has them.
        if (_hasTurn180Params)
        {
            anim.ResetTrigger(Turn180LTrigger);
            anim.ResetTrigger(Turn180RTrigger);
        }
        anim.ResetTrigger(TurnStopTrigger);
    }

    /// <summary>
    /// Unlike UpdateTurnLocal, this resets the model rotation immediately, without waiting for the
    /// next LateUpdate.
    /// </summary>
    void ResetTurnLocal()
    {
        _turn.Reset();
        // undo the model's turn yaw offset
        var anim = Anim;
        if (_turnModelPosed && anim != null)
            anim.transform.localRotation = Quaternion.identity;
        _turnModelPosed = false;
    }

    /// <summary>
    /// True only when the Animator is enabled and settled in Locomotion.Idle with no transition
    /// under way; a missing Animator counts as not steady.
    /// </summary>
    bool AnimatorIdleSteady()
    {
        var anim = Anim;
        if (anim == null || !anim.isActiveAndEnabled || anim.IsInTransition(0))
            return false;
        return anim.GetCurrentAnimatorStateInfo(0).fullPathHash == IdleStateHash;
    }

    float AgentSpeed()
    {
        // A missing or disabled agent counts as standing still.
        if (agent == null || !agent.enabled) return 0f;
        return agent.velocity.magnitude;
    }

    /// <summary>
    /// Turns are allowed in the movement states, and in Stare only during its Approach stage; every
    /// other state forbids them.
    /// </summary>
    bool TurnAllowedIn(ModerState state) => state switch
    {
        ModerState.Wander or ModerState.Stalk or ModerState.Chase
            or ModerState.Siege or ModerState.Flee => true,
        ModerState.Stare => _stareStage == ModerStareStage.Approach,
        _ => false
    };
}
