using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BrataVex.World;

namespace BrataVex;

// The mind's hop from the body it runs to a dormant one: the choice of body for each kind of
// handover, the hop itself, and what a sleeping body hears and reaches.
public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Moves the mind into body <paramref name="to"/>: the body left behind stands where the robot
    /// stood (resting, shut down or destroyed), the robot wakes in the new body's place with that
    /// body's plate, reactor and blood, and resumes once the wake has played.
    /// </summary>
    private bool TryHandover(Type05HandoverKind kind, int to, double ruleNow, double clipNow)
    {
        if (_ledger == null || !_ledger.Ready || Refused(kind, ruleNow, clipNow))
        {
            return false;
        }

        int from = _ledger.Current;
        bool destroyed = kind == Type05HandoverKind.Destroyed;
        Type05State state = State;
        Vector3 here = transform.position;
        Type05BodyRecord retired = _ledger.Record(from);
        retired.Shown.Mode = kind == Type05HandoverKind.Depleted ? Type05BodyMode.Shutdown
            : destroyed ? Type05BodyMode.Destroyed : Type05BodyMode.Resting;
        retired.Shown.HasPose = true;
        retired.Shown.X = here.x;
        retired.Shown.Y = here.y;
        retired.Shown.Z = here.z;
        retired.Shown.Yaw = transform.eulerAngles.y;
        retired.Shown.ClipStart = ServerNow;
        retired.Shown.Plate = state.PlateHealth;
        retired.Shown.BloodLevel = state.BloodLevel;
        retired.Reactor = state.ReactorHealth;
        retired.RecoverAt = kind == Type05HandoverKind.Depleted ? _recoverAt : double.NegativeInfinity;
        // Only a destroyed robot may take a body that is still cooling down.
        if (!_ledger.Commit(to, retired, _reactorMax, clipNow, destroyed, out Type05BodyRecord taken))
        {
            Reject(kind, HandoverReject.Ineligible, ruleNow);
            return false;
        }

        CarryTarget(state);
        CancelBodyWork(ruleNow, clipNow);
        if (Type05Body.TryGet(from, out Type05Body left))
        {
            left.WriteState(retired.Shown);
        }
        if (Type05Body.TryGet(to, out Type05Body entered))
        {
            entered.WriteState(taken.Shown);
        }

        Vector3 pose = new Vector3(taken.Shown.X, taken.Shown.Y, taken.Shown.Z);
        float yaw = taken.Shown.Yaw;
        transform.SetPositionAndRotation(pose, Quaternion.Euler(0f, yaw, 0f));
        if (agent != null)
        {
            agent.Warp(pose);
        }
        serverPosition = pose;
        VanillaTargetYaw(this) = yaw;
        VanillaPreviousYaw(this) = yaw;

        // A hop out of a shut-down or falling body leaves that body's recovery behind.
        _rebooting = false;
        openDoorSpeedMultiplier = enemyType != null ? enemyType.doorSpeedMultiplier : openDoorSpeedMultiplier;
        Type05State next = Type05ClipPlan.BeginWaking(Type05ClipPlan.WithPools(State, taken.Shown.Plate, taken.Reactor), ServerNow, to);
        next = Type05BloodRules.WithBody(next, taken.Shown.BloodLevel);
        next.TransferGeneration = state.TransferGeneration + 1;
        next.TransferX = pose.x;
        next.TransferY = pose.y;
        next.TransferZ = pose.z;
        next.TransferYaw = yaw;
        WritePhase(next);

        _handoverWake = true;
        _handoverWakeEnd = clipNow + Plugin.ClipLengths[(int)Type05Clip.Wake];
        _lastTransferAt = ruleNow;
        _proximityDwell.Clear();
        Type05Wake.OnMindMoved(from, to, destroyed);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover transfer robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation} ({HandoverKindText(kind)}): body {from} -> {to}, pose ({pose.x:F2}, {pose.y:F2}, {pose.z:F2}) yaw {yaw:F1}, plate {taken.Shown.Plate:F2}, reactor {taken.Reactor:F2}, carried {(_hasCarriedTarget ? _carriedTargetSlot.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none")}"));
        return true;
    }

    // A target the robot is onto but not hunting is carried through the hop, so the new body
    // can take it up again.
    private void CarryTarget(in Type05State state)
    {
        if (_hunt.Active || _hasCarriedTarget)
        {
            return;
        }
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        int slot = state.TargetSlot;
        PlayerControllerB player = players != null && (uint)slot < (uint)players.Length ? players[slot] : null;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
        {
            return;
        }
        _hasCarriedTarget = true;
        _carriedTargetSlot = slot;
        _carriedTargetClient = player.actualClientId;
        _carriedTargetPoint = player.transform.position;
    }

    /// <summary>
    /// A player who comes near a sleeping body, clearly nearer to it than to the robot, in its
    /// line and noticed by it, wakes that body once the pairing has held for the dwell.
    /// </summary>
    private bool ProximityHandover(double ruleNow, double clipNow)
    {
        if (!SleepersSense || ruleNow < _proximityCheckAt)
        {
            return false;
        }
        _proximityCheckAt = ruleNow + Type05HandoverTuning.ProximityTick;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || _proximityTracks == null || State.SensePhase != Type05SensePhase.None || !WorkPhase(State.Phase))
        {
            _proximityDwell.Clear();
            return false;
        }

        float radius = Plugin.ModConfig.ProximityWake.Value;
        Vector3 eyeOffset = EyeOffset();
        int bestBody = -1, bestSlot = -1;
        ulong bestClient = 0UL;
        float bestSquared = float.PositiveInfinity;
        PlayerControllerB[] players = round.allPlayerScripts;
        for (int slot = 0; slot < players.Length && slot < _proximityTracks.Length; slot++)
        {
            PlayerControllerB player = players[slot];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory)
            {
                continue;
            }
            Vector3 feet = player.transform.position;
            Vector3 eyes = player.gameplayCamera != null ? player.gameplayCamera.transform.position : feet + Vector3.up * 1.6f;
            float speed = ProximitySpeed(slot, player.actualClientId, feet, ruleNow);
            float leaderSquared = (feet - transform.position).sqrMagnitude;
            for (int body = 0; body < _ledger.Count; body++)
            {
                if (!_ledger.Eligible(body, clipNow))
                {
                    continue;
                }
                Type05BodyState shown = _ledger.Record(body).Shown;
                Vector3 bodyEye = BodyEye(in shown, eyeOffset);
                float squared = (feet - new Vector3(shown.X, shown.Y, shown.Z)).sqrMagnitude;
                if (!Type05HandoverRules.ProximityCandidate(squared, leaderSquared, radius, bestSquared))
                {
                    continue;
                }
                bool line = BodyLineClear(body, bodyEye, eyes, round.collidersAndRoomMaskAndDefault);
                bool sees = line && BodySees(bodyEye, shown.Yaw, feet, eyes, line);
                bool notices = Type05HandoverRules.Notices(Mathf.Sqrt(squared), player.isCrouching, speed, sees);
                if (Type05HandoverRules.ProximityPair(squared, leaderSquared, radius, bestSquared, line, notices))
                {
                    bestBody = body;
                    bestSlot = slot;
                    bestClient = player.actualClientId;
                    bestSquared = squared;
                }
            }
        }

        if (bestBody < 0)
        {
            _proximityDwell.Clear();
            return false;
        }
        if (!_proximityDwell.Update(bestBody, bestSlot, bestClient, ruleNow))
        {
            return false;
        }

        LogChoose(Type05HandoverKind.Proximity, bestBody, ruleNow, FormattableString.Invariant(
            $"player {bestSlot}/{bestClient} at {Mathf.Sqrt(bestSquared):F2} m, held since {_proximityDwell.Since:F3}"));
        PlayerControllerB near = players[bestSlot];
        _hasCarriedTarget = true;
        _carriedTargetSlot = bestSlot;
        _carriedTargetClient = bestClient;
        _carriedTargetPoint = near.transform.position;
        if (TryHandover(Type05HandoverKind.Proximity, bestBody, ruleNow, clipNow))
        {
            return true;
        }
        ClearCarried();
        return false;
    }

    /// <summary>
    /// Hands the mind to the body within <paramref name="radius"/> of the target whose walk there
    /// beats the robot's own (Type05HandoverRules.CloserPath).
    /// </summary>
    private bool CloserBodyHandover(Type05HandoverKind kind, Type05Point target, float radius, double ruleNow, double clipNow)
    {
        Vector3 goal = ToVector(target);
        bool currentComplete = PathTo(transform.position, goal, out float currentLength);
        int best = -1;
        bool bestComplete = currentComplete;
        float bestLength = currentLength;
        for (int body = 0; body < _ledger.Count; body++)
        {
            if (!_ledger.Eligible(body, clipNow))
            {
                continue;
            }
            Type05BodyState shown = _ledger.Record(body).Shown;
            Vector3 at = new Vector3(shown.X, shown.Y, shown.Z);
            if ((at - goal).sqrMagnitude >= radius * radius)
            {
                continue;
            }
            bool complete = PathTo(at, goal, out float length);
            if (Type05HandoverRules.CloserPath(bestComplete, bestLength, complete, length))
            {
                best = body;
                bestComplete = complete;
                bestLength = length;
            }
        }
        if (best < 0)
        {
            return false;
        }

        LogChoose(kind, best, ruleNow, FormattableString.Invariant(
            $"target ({target.X:F2}, {target.Y:F2}, {target.Z:F2}), radius {radius:F2}, path {bestLength:F2} against {(currentComplete ? currentLength.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "none")}"));
        return TryHandover(kind, best, ruleNow, clipNow);
    }

    /// <summary>
    /// While searching, a body standing ahead of where the lost player was heading, and nearer to
    /// that point than the robot by the ambush margin, takes the mind and lies in wait there.
    /// </summary>
    private bool AmbushHandover(double ruleNow, double clipNow)
    {
        Type05Config config = Plugin.ModConfig;
        if (!config.Ambush.Value || !config.SearchTactics.Value
            || !Type05HandoverRules.AmbushDue(ruleNow, _nextAmbushAt, _lastTransferAt))
        {
            return false;
        }
        bool seen = _hunt.TryLastSighting(out Type05Point observed, out float vx, out float vz, out double observedAt);
        if (!Type05HandoverRules.Prediction(seen, observed, true, vx, vz, observedAt, ruleNow, out Type05Point predicted))
        {
            return false;
        }
        _nextAmbushAt = ruleNow + Type05HandoverTuning.AmbushCooldown;

        Vector3 goal = ToVector(predicted);
        bool currentComplete = PathTo(transform.position, goal, out float currentLength);
        int count = 0;
        for (int body = 0; body < _ledger.Count && count < Type05HandoverTuning.AmbushCandidates; body++)
        {
            Type05BodyState shown = _ledger.Record(body).Shown;
            Type05Point at = new Type05Point(shown.X, shown.Y, shown.Z);
            if (_ledger.Eligible(body, clipNow) && Type05HandoverRules.AmbushFits(at, predicted, observed, vx, vz))
            {
                _handoverIndices[count] = body;
                _handoverSquared[count++] = Type05Point.Distance(at, predicted);
            }
        }
        int best = -1;
        float bestLength = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            Type05BodyState shown = _ledger.Record(_handoverIndices[i]).Shown;
            bool complete = PathTo(new Vector3(shown.X, shown.Y, shown.Z), goal, out float length);
            if (Type05HandoverRules.AmbushSaves(currentComplete, currentLength, complete, length) && length < bestLength)
            {
                best = _handoverIndices[i];
                bestLength = length;
            }
        }
        if (best < 0)
        {
            return false;
        }

        LogChoose(Type05HandoverKind.Ambush, best, ruleNow, FormattableString.Invariant(
            $"predicted ({predicted.X:F2}, {predicted.Y:F2}, {predicted.Z:F2}), path {bestLength:F2} against {currentLength:F2}"));
        if (!TryHandover(Type05HandoverKind.Ambush, best, ruleNow, clipNow))
        {
            return false;
        }
        _ambushLive = true;
        _ambushUntil = ruleNow + Type05HandoverTuning.AmbushWait;
        _ambushWatch = goal;
        return true;
    }

    /// <summary>Whether the sleeping body hears the noise being weighed; sets its distance and wall.</summary>
    private bool BodyHears(int body)
    {
        Type05BodyState shown = _ledger.Record(body).Shown;
        Vector3 bodyEye = BodyEye(in shown, EyeOffset());
        Vector3 point = ToVector(_heardNoise.Position);
        _heardDistance = Vector3.Distance(new Vector3(shown.X, shown.Y, shown.Z), point);
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMask : 0;
        _heardWall = !BodyLineClear(body, bodyEye, point + Vector3.up * SettleSeconds, mask);
        return Type05Hearing.CanHear(_heardNoise.Loudness, _heardNoise.Kind, _heardNoise.Extra, _heardDistance, _heardWall, in _heardSettings);
    }

    /// <summary>Whether the sleeping body can walk all the way to the noise being weighed.</summary>
    private bool BodyReaches(int body)
    {
        Type05BodyState shown = _ledger.Record(body).Shown;
        return PathTo(new Vector3(shown.X, shown.Y, shown.Z), ToVector(_heardNoise.Position), out _);
    }

    /// <summary>Logs each body as it becomes or stops being able to take the mind, five times a second at most.</summary>
    private void LogEligibleBodies(double clipNow)
    {
        if (_eligibleLogged == null || RuleNow < _eligibleCheckAt)
        {
            return;
        }
        _eligibleCheckAt = RuleNow + EligibleCheckSeconds;
        for (int body = 0; body < _ledger.Count && body < _eligibleLogged.Length; body++)
        {
            bool eligible = _ledger.Eligible(body, clipNow);
            if (eligible == _eligibleLogged[body])
            {
                continue;
            }
            _eligibleLogged[body] = eligible;
            Type05BodyRecord record = _ledger.Record(body);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover eligible robot {NetworkObjectId} at {clipNow:F3}: body {body} {(eligible ? "open" : "closed")}, mode {record.Shown.Mode}, recover {record.RecoverAt:F3}"));
        }
    }

    // A walk from one point to another on the navmesh: true when it arrives, with its length.
    private static bool PathTo(Vector3 from, Vector3 to, out float length)
    {
        length = float.PositiveInfinity;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }
        Vector3[] corners = path.corners;
        length = 0f;
        for (int i = 1; i < corners.Length; i++)
        {
            length += Vector3.Distance(corners[i - 1], corners[i]);
        }
        return true;
    }

    [ClientRpc]
    private void PlayCueClientRpc(Type05CuePacket p)
    {
        if (_audio == null)
        {
            return;
        }
        _audio.Accept(p.EventId, p.Cue, p.StartedAt, p.Volume, p.Pitch, (Type05CueGroup)p.Group, p.Leaves, p.Count, out _);
        // Every peer sees the step of a bloodied foot where it lands.
        if (p.Cue == _audioCatalogue.FootstepCue)
        {
            OnBloodStep(p.Side);
        }
    }

    private void OnNetworkSpawnBlood()
    {
        _bloodFeet[0] = Plugin.FindChildRecursive(transform, BloodFootLeftName);
        _bloodFeet[1] = Plugin.FindChildRecursive(transform, BloodFootRightName);
        _bloodHand = Plugin.FindChildRecursive(transform, BloodHandName);
        _bloodHandRing = Plugin.FindChildRecursive(transform, BloodHandRingName);
        // Drops fall from between the two hand markers, so both must be there.
        _bloodCanDrip = _bloodHand != null && _bloodHandRing != null;
        _bloodHasPosition = false;
        _bloodCoat = new Type05BloodCoat(GetComponentsInChildren<Renderer>(true));
    }
}
