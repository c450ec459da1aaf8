/*
 * Runs the Type05 robot's catch on the server: PickupRefusal vets a pickup, a held victim is
 * turned toward a clear throw heading, and launch, damage and kill effects go by client RPC to the
 * victim's client alone. Every RPC carries the catch serial, slot and client id, and
 * CatchStatusServerRpc checks replies against them before landing or aborting. CloseCatch is the
 * single reset of the shared _catch fields, reached through AbortCatch or FinishCatch.
 * CacheHeldPose must run before HeldRootAt or ArcClear, which read its snapshot. The file also
 * drives the low-grab approach during a hunt and fans the Unity and Netcode lifecycle out to
 * per-feature hooks.
 */
namespace BrataVex;

using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using static BrataVex.Plugin;

public sealed partial class Type05AI : EnemyAI
{
  /// <summary>
  /// Asks PickupRefusal for a reason string, where null means accepted. A refusal is recorded and
  /// the catch aborts with resume. Acceptance marks the stage Held, writes it into the replicated
  /// state, seeds the catch yaw from the cached pose and sends a control RPC to the victim's client
  /// only.
  /// </summary>
  private void CatchPickup(PlayerControllerB victim)
  {
    Vector3 feet = victim.transform.position;
    float distance = Vector3.Distance(_catchRoot, feet);
    // The head height and floor stored here feed HeldRootAt, so they must be set before any held
    // root is computed.
    _catchHeadHeight = Type05VictimHold.HeadHeight(victim);
    _catchFloor = feet.y;
    CacheHeldPose();
    // True when the victim is in an animation tied to another enemy or in a special interact
    // animation. An animation with this robot never counts.
    bool inCutscene = victim.inAnimationWithEnemy != (EnemyAI)this
      && (victim.inAnimationWithEnemy != null || victim.inSpecialInteractAnimation);
    // the standing Throw's lane check is the last gate
    bool gapFree = _catchAction != Type05CatchAction.Throw
      || !StandingRoomBlocked(victim, transform.position, transform.forward);
    // The first argument checks that the player in the slot is still the client the catch was
    // addressed to.
    string refusal = Type05CatchRules.PickupRefusal(victim.actualClientId == _catchClientId,
      victim.isPlayerDead, victim.isPlayerControlled, inCutscene, ToPoint(_catchRoot), ToPoint(feet),
      _catchLow, gapFree);
    if (refusal != null)
    {
      // Failure details are kept; the stored root is the robot's current position, not _catchRoot.
      _pickupFailure = refusal;
      _pickupFailureSlot = _catchSlot;
      _pickupFailureClientId = _catchClientId;
      _pickupFailureFeet = feet;
      _pickupFailureRoot = transform.position;
      // The abort reason is the refusal prefixed with "pickup-".
      AbortCatch("pickup-" + refusal, resume: true);
      return;
    }
    _catchStage = Type05CatchStage.Held;
    WriteState(Type05ClipPlan.WithCatch(State, _catchSerial, _catchSlot, _catchClientId, Type05CatchStage.Held));
    _catchYaw = _heldRobotYaw;
    // Only actions that Throws accepts start heading planning, with the current yaw as the base.
    if (Type05CatchRules.Throws(_catchAction)) _throwPlan.Begin(_catchYaw);
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch hold robot {NetworkObjectId} serial {_catchSerial} anchor {"Socket_Grab_R"} distance {distance:F2}"));
    CatchControlClientRpc(_catchSerial, _catchSlot, _catchClientId, VictimRpc.TargetOnly(victim));
  }

  /// <summary>
  /// Plans the final lane from the pose at this moment and marks the stage Thrown. The launch time
  /// sent in the effect is kept in _catchLaunchTime, which StatusAccepted later compares against
  /// the server clock.
  /// </summary>
  private void CatchLaunch(PlayerControllerB victim, double clipNow)
  {
    CacheHeldPose();
    float yaw = _heldRobotYaw;
    Vector3 origin = HeldRootAt(yaw);
    Vector3 launchRobot = _heldRobot;
    float launchYaw = yaw;
    // The lane is planned from the held root at the current yaw, with the configured distance,
    // speed and lift.
    Type05PlayerCapsule capsule = Type05PlayerCapsule.Of(victim);
    Type05ThrowLane lane = Type05ThrowLane.Plan(origin, launchRobot, launchYaw, capsule,
      _catchThrowDistance, _catchThrowSpeed, _catchThrowLift);
    _catchStage = Type05CatchStage.Thrown;
    WriteState(Type05ClipPlan.WithCatch(State, _catchSerial, _catchSlot, _catchClientId, Type05CatchStage.Thrown));
    ForceTransformSend();
    _catchLaunchTime = clipNow;
    LogCatchLane(yaw, lane, true);
    LogCatchEffect(Type05CatchEffect.Launch, 0, lane.Speed, lane.Lift);
    CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Launch,
      lane.Origin, yaw, lane.Speed, lane.Lift, _catchLaunchTime, _catchThrowDamage,
      VictimRpc.TargetOnly(victim));
  }

  /// <summary>
  /// Non-holding actions need the victim within 2.3 units of the robot, or the catch aborts. Holds
  /// deal throw damage and others deal slap damage.
  /// </summary>
  private void CatchDamage(PlayerControllerB victim)
  {
    bool held = Type05CatchRules.Holds(_catchAction);
    if (!held && Vector3.Distance(transform.position, victim.transform.position) > 2.3f)
    {
      AbortCatch("victim-moved", resume: true);
      return;
    }
    int amount = held ? _catchThrowDamage : _catchSlapDamage;
    // A zero or negative amount sends nothing and leaves _catchDamageSent false, so CloseCatch
    // cannot record survival on this path.
    if (amount <= 0) return;
    _catchDamageSent = true;
    LogCatchEffect(Type05CatchEffect.Damage, amount, 0f, 0f);
    CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Damage,
      Vector3.zero, 0f, 0f, 0f, _catchLaunchTime, amount, VictimRpc.TargetOnly(victim));
  }

  /// <summary>
  /// Sets the kill flag that CloseCatch reads to spare a surviving victim, then sends a Kill effect
  /// with a zeroed payload.
  /// </summary>
  private void CatchKill(PlayerControllerB victim)
  {
    _catchKillSent = true;
    LogCatchEffect(Type05CatchEffect.Kill, 0, 0f, 0f);
    CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Kill,
      Vector3.zero, 0f, 0f, 0f, 0.0, 0, VictimRpc.TargetOnly(victim));
  }

  /// <summary>
  /// With an aim set, turns toward AimYaw by at most turn speed times frame time, and commits only
  /// when the swept arc is clear. Otherwise a blocked frame leaves the yaw unchanged until the next
  /// one. Without an aim, scores a batch of candidate headings reachable before launch.
  /// </summary>
  private void UpdateHeldTurn(PlayerControllerB victim, float elapsed)
  {
    CacheHeldPose();
    Type05PlayerCapsule capsule = Type05PlayerCapsule.Of(victim);
    if (_throwPlan.HasAim)
    {
      float target = Type05ThrowRules.TurnToward(_catchYaw, _throwPlan.AimYaw, _catchTurnSpeed, Time.deltaTime);
      float delta = target - _catchYaw;
      if (delta != 0f && ArcClear(_catchYaw, delta, capsule))
      {
        _catchYaw = target;
        transform.rotation = Quaternion.Euler(0f, target, 0f);
      }
      return;
    }
    double ruleNow = RuleNow;
    _throwPlan.TryRestart(ruleNow, _catchYaw);
    // The reachable turn is turn speed times the time left until Launch in this action's timeline,
    // clamped at zero. At 180 degrees per second with Launch at 1.5 s and 1.0 s elapsed, 90
    // degrees can be reached.
    float ahead = _catchTurnSpeed * Math.Max(0f, Plugin.CatchTimelines[(int)_catchAction].TimeOf(Type05CatchEffect.Launch) - elapsed);
    // The batch is a run of consecutive candidate indices starting at first.
    int count = _throwPlan.TakeHeadings(out int first);
    for (int candidate = first; candidate < first + count; candidate++)
    {
      float yaw = _throwPlan.BaseYaw + Type05ThrowRules.HeadingOffset(candidate);
      // DeltaAngle gives the shortest signed turn, in the range -180 to 180 degrees.
      float delta = Mathf.DeltaAngle(_catchYaw, yaw);
      float aim;
      // A heading counts if its direct turn fits and is clear, or else if TryAlternate yields a
      // turn that fits and is clear. Candidates passing neither test are skipped without planning
      // a lane.
      bool direct = Math.Abs(delta) <= ahead && ArcClear(_catchYaw, delta, capsule);
      if (direct) aim = delta;
      else if (Type05ThrowRules.TryAlternate(delta, out float alternate)
        && Math.Abs(alternate) <= ahead && ArcClear(_catchYaw, alternate, capsule))
        aim = alternate;
      else continue;
      // The lane starts from the root the victim would have after the robot turned to this yaw.
      Vector3 root = HeldRootAt(yaw);
      Type05ThrowLane lane = Type05ThrowLane.Plan(root, _heldRobot, yaw, capsule,
        _catchThrowDistance, _catchThrowSpeed, _catchThrowLift);
      _headingLanes[candidate] = lane;
      _throwPlan.Consider(candidate, lane.Planned, lane.Full, lane.Distance, aim);
    }
    _throwPlan.Settle(ruleNow);
    if (_throwPlan.HasAim)
    {
      // Mathf.Repeat wraps the aim yaw into the range from zero up to SightCallWidth for the log.
      LogCatchLane(Mathf.Repeat(_throwPlan.AimYaw, SightCallWidth),
        _headingLanes[_throwPlan.AimHeading], false);
    }
  }

  /// <summary>
  /// Splits the turn into ArcSteps segments, rejects a blocked start, then sweeps the capsule
  /// between successive held roots. Zero steps counts as clear with no check. A 90-degree turn in 3
  /// steps tests roots at +30, +60 and +90 degrees.
  /// </summary>
  private bool ArcClear(float fromYaw, float delta, in Type05PlayerCapsule capsule)
  {
    int arcSteps = Type05ThrowRules.ArcSteps(delta);
    if (arcSteps == 0) return true;
    Vector3 previous = HeldRootAt(fromYaw);
    if (capsule.Blocked(previous)) return false;
    for (int step = 1; step <= arcSteps; step++)
    {
      Vector3 now = HeldRootAt(fromYaw + delta * step / (float)arcSteps);
      if (capsule.Sweep(previous, now, out _)) return false;
      previous = now;
    }
    return true;
  }

  private void CacheHeldPose()
  {
    _heldRobot = transform.position;
    _heldRobotYaw = transform.eulerAngles.y;
    // The offset is a world-space vector at the cached yaw, which HeldRootAt rotates.
    _heldSocketOffset = _grabSocket.position - _heldRobot;
  }

  /// <summary>
  /// Rotates the cached socket offset about the vertical axis by the yaw change to predict the
  /// socket, then HeldRoot turns that into a victim root using the head height and floor. When yaw
  /// equals the cached yaw, the predicted socket is the current socket.
  /// </summary>
  private Vector3 HeldRootAt(float yaw)
  {
    Vector3 expectedSocket = _heldRobot
      + Quaternion.Euler(0f, yaw - _heldRobotYaw, 0f) * _heldSocketOffset;
    return Type05VictimHold.HeldRoot(expectedSocket, _catchHeadHeight, _catchFloor);
  }

  /// <summary>
  /// Does nothing unless a catch is live. Slot and client are captured before CloseCatch resets
  /// them to -1 and 0, because LeaveAttacking needs them afterward.
  /// </summary>
  private void AbortCatch(string reason, bool resume)
  {
    if (!_catchLive) return;
    bool wasAttacking = State.Phase == Type05Phase.Attacking;
    int slot = _catchSlot;
    ulong client = _catchClientId;
    LogCatchAbort(reason);
    StopCueGroupHost(Type05CueGroup.Choke);
    if (CatchSoundsWait) _audioCursor.Clear();
    CloseCatch(reason, write: true);
    // The robot leaves Attacking only if it was attacking and the caller asked to resume.
    if (wasAttacking && resume)
    {
      double now = ServerNow;
      LeaveAttacking(now, now, slot, client);
    }
  }

  /// <summary>
  /// A normal end: it logs and closes but does not leave Attacking.
  /// </summary>
  private void FinishCatch(string reason)
  {
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch end robot {NetworkObjectId} serial {_catchSerial} reason {reason}"));
    CloseCatch(reason, write: true);
  }

  /// <summary>
  /// If damage or a kill was sent and the slot still holds the same client, player-controlled and
  /// alive, survival is recorded. After a kill that client is also spared for 30 seconds of rule
  /// time, so RuleNow 100 gives 130. All catch fields are then reset.
  /// </summary>
  private void CloseCatch(string reason, bool write)
  {
    if (_catchDamageSent || _catchKillSent)
    {
      PlayerControllerB victimAtClose = VictimRpc.FromSlot(_catchSlot);
      if (victimAtClose != null && victimAtClose.actualClientId == _catchClientId
        && victimAtClose.isPlayerControlled && !victimAtClose.isPlayerDead)
      {
        // History and spares are created lazily, sized by the player slot count.
        _catchHistory ??= new Type05CatchHistory(CatchSlots());
        _catchHistory.MarkSurvived(_catchSlot, _catchClientId);
        if (_catchKillSent)
        {
          _catchSpares ??= new Type05CatchSpares(CatchSlots());
          double until = RuleNow + 30.0;
          _catchSpares.Spare(_catchSlot, _catchClientId, until);
          Log.LogInfo(FormattableString.Invariant($"[Type05] catch spared robot {NetworkObjectId} serial {_catchSerial} slot {_catchSlot} actual {_catchClientId} until {until:F3} reason {reason}"));
        }
      }
    }
    _catchCursor.Cancel();
    _catchLive = false;
    _catchSlot = -1;
    _catchClientId = 0;
    _catchStage = Type05CatchStage.None;
    _catchDamageSent = false;
    _catchKillSent = false;
    _catchLanded = false;
    _catchRefusal = null;
    // Ending the catch in the replicated state is skipped when write is false or the object is not
    // spawned.
    if (write && IsSpawned) WriteState(Type05ClipPlan.EndCatch(State));
  }

  private static int CatchSlots()
  {
    PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
    // Falls back to 4 slots when StartOfRound or its player array is missing.
    return players != null ? players.Length : 4;
  }

  /// <summary>
  /// Enters idle, then hunts the same target if its slot can still be read. Otherwise it searches
  /// from _catchFeet. A slot of -1 skips the read.
  /// </summary>
  private void LeaveAttacking(double start, double clipNow, int slot, ulong clientId)
  {
    EnterIdle(start);
    if (slot != -1 && ReadTarget(slot, clientId, out TargetReadout lost) == TargetRead.Read)
    {
      BeginHunt(slot, clientId, lost.Feet, "catch", clipNow);
      return;
    }
    BeginSearch(-1, Type05CatchRules.SearchClient(slot, clientId), _catchFeet, "catch", true, clipNow);
  }

  // ---- rpc ----
  [ClientRpc]
  private void CatchControlClientRpc(int serial, int slot, ulong clientId, ClientRpcParams rpcParams = default)
  {
    if (_victimHold != null) _victimHold.OnControl(serial, slot, clientId);
  }

  [ClientRpc]
  private void CatchEffectClientRpc(int serial, int slot, ulong clientId, byte effect,
    Vector3 origin, float yaw, float speed, float lift, double launchTime, int damage,
    ClientRpcParams rpcParams = default)
  {
    Type05CatchEffect kind = (Type05CatchEffect)effect;
    // Unknown effect bytes and a missing victim hold are dropped.
    if (_victimHold == null || (kind != Type05CatchEffect.Launch
      && kind != Type05CatchEffect.Damage && kind != Type05CatchEffect.Kill)) return;
    _victimHold.OnEffect(serial, slot, clientId, kind, origin, yaw, speed, lift,
      launchTime, damage);
  }

  [ServerRpc(RequireOwnership = false)]
  private void CatchStatusServerRpc(int serial, byte status, ServerRpcParams rpcParams = default)
  {
    if (!IsServer) return;
    Type05CatchStatus reached = (Type05CatchStatus)status;
    double clipNow = ServerNow;
    PlayerControllerB serialVictim = VictimRpc.FromSlot(_catchSlot);
    // The first failing check sets the reason: no live catch, a non-positive or stale serial, a
    // sender other than the catch client, a slot now holding another client, a status outside the
    // four reply kinds, or a stage rule. Null means accepted.
    string refusal = !_catchLive ? "idle"
      : serial <= 0 || serial != _catchSerial ? "serial"
      : rpcParams.Receive.SenderClientId != _catchClientId ? "sender"
      : serialVictim == null || serialVictim.actualClientId != _catchClientId ? "slot"
      : reached != Type05CatchStatus.Refused && reached != Type05CatchStatus.Cancelled
        && reached != Type05CatchStatus.Landed && reached != Type05CatchStatus.KillRefused ? "status"
      : !Type05CatchRules.StatusAccepted(_catchStage, reached, _catchLanded, clipNow, _catchLaunchTime,
        _catchKillSent) ? "stage"
      : null;
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch status robot {NetworkObjectId} serial {serial} status {reached} accepted {Flag(refusal == null)} reason {refusal ?? "ok"}"));
    if (refusal != null) return;
    // Landed does not end the catch. It records the landing time and, when throw damage is
    // positive, marks damage sent so CloseCatch treats the victim as hit. Other statuses abort
    // with resume, and KillRefused maps to "spared".
    if (reached == Type05CatchStatus.Landed)
    {
      _catchLanded = true;
      _catchLandedAt = clipNow;
      if (_catchThrowDamage > 0) _catchDamageSent = true;
    }
    else AbortCatch(reached == Type05CatchStatus.Refused ? "refused"
      : reached == Type05CatchStatus.KillRefused ? "spared" : "cancelled", resume: true);
  }

  private void LogCatchAbort(string reason)
  {
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch abort robot {NetworkObjectId} serial {_catchSerial} reason {reason} stage {_catchStage}"));
  }

  private void LogCatchLane(float heading, in Type05ThrowLane lane, bool final)
  {
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch lane robot {NetworkObjectId} serial {_catchSerial} heading {heading:F1} predicted {lane.Distance:F2} landing {Flag(lane.Landing)} full {Flag(lane.Full)} final {Flag(final)}"));
  }

  private void LogCatchEffect(Type05CatchEffect effect, int amount, float speed, float lift)
  {
    Log.LogInfo(FormattableString.Invariant($"[Type05] catch effect robot {NetworkObjectId} serial {_catchSerial} effect {effect} amount {amount} speed {speed:F2} lift {lift:F2}"));
  }

  /// <summary>
  /// Active while a low grab is handled and the running hunt targets the same slot and client.
  /// </summary>
  private bool LowGrabActive { get { return _lowHandled && _hunt != null && _hunt.Active
    && _hunt.Slot == _lowSlot && _hunt.ClientId == _lowClientId; } }
  /// <summary>
  /// At the goal while waiting, or within 0.3048 units of the watch goal.
  /// </summary>
  private bool LowGrabAtGoal { get { return LowGrabActive
    && (_lowWaits || Vector3.Distance(transform.position, LowGrabGoal) <= 0.3048f); } }
  private Vector3 LowGrabGoal { get { return ToVector(_lowWatch.Goal); } }

  /// <summary>
  /// Returns true when the low grab drove this frame and false after stopping it. It gates on a
  /// readable target, the config and any give-up exclusion, then derives sense and basis. Live
  /// basis follows the live feet; any other basis reuses the remembered feet and marks the sense
  /// Committed.
  /// </summary>
  private bool UpdateLowGrab(bool read, bool visible, in TargetReadout target, double ruleNow, double clipNow)
  {
    Vector3 robot = transform.position;
    int slot = _hunt.Slot;
    ulong client = _hunt.ClientId;
    Type05Config config = ModConfig;
    if (!read || !Type05LowGrabRules.Allowed(config.LowGrab.Value, _world != null,
      Type05LowGrabRules.Excluded(slot, client, ruleNow, _lowGaveUpSlot, _lowGaveUpClientId, _lowGaveUpUntil)))
    {
      StopLowGrab(robot, _lowFeet, Type05LowSense.None, ruleNow);
      return false;
    }
    Type05Point from = ToPoint(robot);
    Vector3 feet = target.Feet;
    float liveDistance = Vector3.Distance(robot, feet);
    // The line test runs only within 6.604 units; beyond that the line counts as blocked.
    bool line = liveDistance < 6.604f
      && Type05LowGrabRules.LineClear(_world, from, ToPoint(feet));
    bool sameTarget = slot == _lowSlot && client == _lowClientId;
    // A first frame or a new target restarts timing through BeginLowGrab.
    bool beginning = !_lowHandled || !sameTarget;
    Type05LowSense sense = Type05LowGrabRules.Sense(visible, ruleNow - _hunt.SeenAt,
      config.ChaseMomentumSeconds.Value, liveDistance, line);
    Type05LowBasis basis = Type05LowGrabRules.Basis(sense, sameTarget, ruleNow, _lowCommittedAt);
    if (basis == Type05LowBasis.None)
    {
      StopLowGrab(robot, _lowFeet, sense, ruleNow);
      return false;
    }
    bool live = basis == Type05LowBasis.Live;
    Vector3 goal = live ? feet : _lowFeet;
    float distance = live ? liveDistance : Vector3.Distance(robot, goal);
    // Cover is checked only for a live basis; a remembered goal passes true to Holds.
    bool pocket = Type05LowGrabRules.Holds(!live || UnderCover(target.Player, feet, out _), distance);
    if (live)
    {
      _lowSlot = slot;
      _lowClientId = client;
      _lowFeet = feet;
      // The commit time is refreshed only while the pocket holds; otherwise negative infinity
      // clears it for Basis.
      _lowCommittedAt = pocket ? ruleNow : double.NegativeInfinity;
    }
    else sense = Type05LowSense.Committed;
    if (!pocket)
    {
      StopLowGrab(robot, goal, sense, ruleNow);
      return false;
    }

    Type05Point target2 = ToPoint(goal);
    // A direct reach is tried only on a live basis, and it admits the catch.
    if (live && Type05LowGrabRules.Reaches(from, target2, line))
    {
      if (beginning) BeginLowGrab(robot, goal, sense, ruleNow);
      _lowWatch.Grabbed();
      _lowWaits = true;
      LogLowGrab("grab", robot, goal, sense, ruleNow);
      AdmitCatch(line, Type05LowGrabRules.LowReach(from, target2), true, distance, clipNow);
      // If the hunt is no longer active after admitting the catch, the handled flag is cleared so
      // a later low grab begins fresh.
      if (!_hunt.Active) _lowHandled = false;
      return true;
    }

    // With no direct reach, goal finding decides between walking and stopping.
    Type05LowMode mode = _lowGoals.Find(_world, slot, client, from, target2, ruleNow);
    if (mode == Type05LowMode.None)
    {
      StopLowGrab(robot, goal, sense, ruleNow);
      return false;
    }
    if (beginning) BeginLowGrab(robot, goal, sense, ruleNow);
    _lowWatch.Aim(mode, _lowGoals.Goal);
    switch (_lowWatch.Step(Vector3.Distance(robot, LowGrabGoal), ruleNow, _lowWatchSeconds))
    {
      case Type05LowStep.Walk:
        _lowWaits = false;
        LogLowGrab(mode == Type05LowMode.Approach ? "approach" : "post", robot, goal, sense, ruleNow);
        break;
      case Type05LowStep.Wait:
        _lowWaits = true;
        LogLowGrab("wait", robot, goal, sense, ruleNow);
        break;
      case Type05LowStep.Failed:
        _lowGoals.Fail(ruleNow);
        LogLowGrab("failed", robot, goal, sense, ruleNow);
        Type05Point failed = _lowGoals.FailedPoint;
        Log.LogInfo(FormattableString.Invariant(
          $"[Type05] catch low robot {NetworkObjectId} slot {_lowSlot} actual {_lowClientId} failed point ({failed.X:F2},{failed.Y:F2},{failed.Z:F2}) until {_lowGoals.FailedUntil:F3}"));
        break;
      case Type05LowStep.GaveUp:
        GiveUpLowGrab(robot, goal, sense, ruleNow, clipNow);
        break;
    }
    // Still true after a give-up, since this frame was handled here.
    return true;
  }

  /// <summary>
  /// Clearing _lowState ensures the "start" line is logged even when it repeats.
  /// </summary>
  private void BeginLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
  {
    _lowHandled = true;
    _lowWaits = false;
    _lowStartedAt = ruleNow;
    _lowWatchSeconds = ModConfig.LowGrabWatchSeconds.Value;
    _lowState = null;
    LogLowGrab("start", robot, feet, sense, ruleNow);
  }

  /// <summary>
  /// Excludes this slot and client for 20 seconds of rule time through Excluded in UpdateLowGrab.
  /// When both memory options are on, it stores the failed point if still remembered, otherwise the
  /// current goal. It then ends the hunt.
  /// </summary>
  private void GiveUpLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow, double clipNow)
  {
    _lowGaveUpSlot = _lowSlot;
    _lowGaveUpClientId = _lowClientId;
    _lowGaveUpUntil = ruleNow + 20.0;
    Type05Config config = ModConfig;
    bool remember = config.SearchTactics.Value && config.InvestigationMemory.Value;
    if (remember)
    {
      _memory.Failed(_world, _lowGoals.Remembers(ruleNow) ? _lowGoals.FailedPoint : _lowGoals.Goal, ruleNow);
    }
    _lowHandled = false;
    _lowWaits = false;
    _lowState = "gave-up";
    Log.LogInfo(LowGrabLine("gave-up", robot, feet, sense, ruleNow) + (remember ? " memory 1" : " memory 0"));
    EndHunt(Type05HuntEnd.LowGrabGaveUp, ruleNow, clipNow);
  }

  /// <summary>
  /// The watch always stops, but the stop line logs only if a grab was handled.
  /// </summary>
  private void StopLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
  {
    _lowWatch.StopWatch();
    if (!_lowHandled) return;
    _lowHandled = false;
    _lowWaits = false;
    LogLowGrab("stop", robot, feet, sense, ruleNow);
  }

  private void LogLowGrab(string state, Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
  {
    // Repeats of the same state are suppressed, except "failed", which logs every time.
    if (state == _lowState && state != "failed") return;
    _lowState = state;
    Log.LogInfo(LowGrabLine(state, robot, feet, sense, ruleNow));
  }

  private string LowGrabLine(string state, Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
  {
    Type05Point goal = _lowWatch.Goal;
    Vector3 delta = feet - robot;
    // The horizontal distance ignores height: a delta of (3, 4, 4) gives horizontal 5, distance
    // about 6.40 and dy 4.
    float horizontal = new Vector2(delta.x, delta.z).magnitude;
    return FormattableString.Invariant($"[Type05] catch low robot {NetworkObjectId} slot {_lowSlot} actual {_lowClientId} state {state} goal ({goal.X:F2},{goal.Y:F2},{goal.Z:F2}) distance {delta.magnitude:F2} horizontal {horizontal:F2} dy {delta.y:F2} sensed {sense.ToString().ToLowerInvariant()} elapsed {ruleNow - _lowStartedAt:F2} watch {_lowWatchSeconds:F1}");
  }

  public override void Awake()
  {
    base.Awake();
    AwakeDoorLedger();
  }

  /// <summary>
  /// Runs each feature's spawn hook in a fixed order; only the server logs the motion interval.
  /// </summary>
  public override void OnNetworkSpawn()
  {
    base.OnNetworkSpawn();
    OnNetworkSpawnBodies();
    OnNetworkSpawnDamage();
    OnNetworkSpawnBlood();
    OnNetworkSpawnPersonality();
    OnNetworkSpawnLamp();
    OnNetworkSpawnScan();
    OnNetworkSpawnTorch();
    OnNetworkSpawnDoorLedger();
    OnNetworkSpawnState();
    OnNetworkSpawnAudio();
    OnNetworkSpawnCatch();
    if (IsServer) Log.LogInfo(FormattableString.Invariant(
      $"[Type05] motion interval robot {NetworkObjectId} at {RuleNow:F3} vanilla interval off; position sent every {AIIntervalTime:F2} s"));
  }

  /// <summary>
  /// Releases the catch first and calls the base teardown last.
  /// </summary>
  public override void OnNetworkDespawn()
  {
    ReleaseCatchHere("despawn");
    DisposeScan("despawn");
    OnNetworkDespawnDoors();
    OnNetworkDespawnDoorLedger();
    OnNetworkDespawnTorch();
    DropDirector();
    OnNetworkDespawnHandover();
    OnNetworkDespawnDamage();
    ReleaseBlood("despawn");
    OnNetworkDespawnAudio();
    OnNetworkDespawnState();
    OnNetworkDespawnSenses();
    OnNetworkDespawnPersonality();
    OnNetworkDespawnLamp();
    OnNetworkDespawnBodies();
    base.OnNetworkDespawn();
  }

  public override void OnDestroy()
  {
    ReleaseCatchHere("destroy");
    DisposeScan("destroy");
    ReleaseDoorsHere("destroy");
    DropDirector();
    ReleaseBlood("destroy");
    base.OnDestroy();
  }

  public override void Start()
  {
    base.Start();
    // Turns off the base class's own movement toward a destination and toward the target player.
    moveTowardsDestination = false;
    movingTowardsTargetPlayer = false;
    StartPresentation();
    StartBodies();
  }

  /// <summary>
  /// The server writes HeldInterval into the base interval field before base.Update. The previous
  /// yaw is read first, so a change made inside base.Update counts as a rotation message.
  /// </summary>
  public override void Update()
  {
    _ownership.Ensure(this, Log);
    if (IsServer) VanillaInterval.Invoke(this) = HeldInterval;
    float priorRotationVector = VanillaPreviousYaw.Invoke(this);
    base.Update();
    if (IsServer)
    {
      SendPosition();
      if (VanillaPreviousYaw.Invoke(this) != priorRotationVector) CountRotationMessage();
      UpdateDirector();
    }
    UpdateVoice();
    UpdateMotion();
    UpdatePresentation();
    UpdateBlood();
    UpdateDamagePresentation();
    UpdateAudio();
    UpdateDoorLedger();
    UpdateFear();
  }

  /// <summary>
  /// Owner only, and not while dead or in a special animation. Sends are spaced by AIIntervalTime
  /// on RuleNow: an interval of 0.2 at time 10 sets the next send to 10.2.
  /// </summary>
  private void SendPosition()
  {
    double now = RuleNow;
    if (!IsOwner || isEnemyDead || inSpecialAnimation || now < _positionSendAt) return;
    _positionSendAt = now + AIIntervalTime;
    SyncPositionToClients();
  }

  /// <summary>
  /// Every peer looks up the core and plate; only a server that has not declined seeds the health
  /// pools and damage policy into the replicated state.
  /// </summary>
  private void OnNetworkSpawnDamage()
  {
    _core = Plugin.FindChildRecursive(transform, "core");
    Transform plate = Plugin.FindChildRecursive(transform, "Type05Plate");
    _plateRenderer = plate != null ? plate.GetComponent<Renderer>() : null;
    if (!IsServer || _declined) return;
    Type05Config config = ModConfig;
    float plateMax = config.PlateHealth.Value;
    _reactorMax = config.ReactorHealth.Value;
    _state.Value = new Type05NetState
    {
      Value = Type05ClipPlan.WithDamagePolicy(Type05ClipPlan.WithPools(State, plateMax, _reactorMax), config.ElectricalFault.Value, config.PlateDebris.Value)
    };
    Log.LogInfo(FormattableString.Invariant(
      $"[Type05] damage ready robot={NetworkObjectId} plate={plateMax:F2} reactor={_reactorMax:F2} armour={config.Armour.Value:F2} destructible={Flag(config.Destructible.Value)} recovery={config.RecoverySeconds.Value:F2} canDie={Flag(enemyType.canDie)} canBeStunned={Flag(enemyType.canBeStunned)}"));
  }
}
