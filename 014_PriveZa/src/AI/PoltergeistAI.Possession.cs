/*
 * Runs the server side of a poltergeist possessing a player, moving the victim's body as a puppet
 * toward the nearest reachable teammate. BeginPossession claims the victim and cancels scrap
 * throws, lifts and lunges. Each tick, TickPossessionServer asks PoltergeistPossessionRelease
 * whether the possession must end, and TickPossessing hands the body to TickPuppetServer.
 * TickPuppetServer writes the networked gait, waypoint, look point and swing counter that clients
 * read, using NavMesh paths that steer around active turrets and unexploded mines.
 * ReleasePossession clears that state, publishes a release point, and starts a flee either at once
 * or after an emerge hold counted down by TickEmergeHold.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// <summary>
    /// Caches the answer per victim for half a second, so repeated calls in that window skip the
    /// per-player scan. Asking about a different victim refreshes the cache at once.
    /// </summary>
    private bool HasReachablePossessionTeammate(PlayerControllerB victim)
    {
        if (_teammateGateVictim == victim && Time.time < _teammateGateUntil)
        {
            return _teammateGateReachable;
        }

        // The cache is stamped before the scan, so even the early false return when no player list
        // exists is remembered for the full half second.
        _teammateGateVictim = victim;
        _teammateGateUntil = Time.time + 0.5f;
        _teammateGateReachable = false;

        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
        {
            return false;
        }

        // Stops at the first player TeammateReachable accepts. Whether the victim itself is
        // excluded is decided inside that check.
        for (int i = 0; i < players.Length; i++)
        {
            if (TeammateReachable(victim, players[i]))
            {
                _teammateGateReachable = true;
                break;
            }
        }

        return _teammateGateReachable;
    }

    /// <summary>
    /// Server only. A non-null ReservationRefusal leaves everything untouched and returns false. On
    /// success, scrap throw, lift and lunge are each ended first, so possession is the only active
    /// attack mode.
    /// </summary>
    private bool BeginPossession(PlayerControllerB victim)
    {
        if (!IsServer || ReservationRefusal(victim) != null)
        {
            return false;
        }

        _puppetTarget = null;
        AbortScrapThrow(ScrapThrowAbortReason.Possession);
        EndLift(PassengerLiftEndReason.Possession);
        AbortLunge(PassengerLungeEndReason.Possession);
        _unreachablePuppetTargets.Clear();
        _puppetTargetCheckAt = 0f;
        // The duration has a floor of one second, so a configured 0 or a negative value still
        // gives a 1s possession.
        float duration = Mathf.Max(1f, Cfg.PossessionDurationSeconds.Value);
        _possessionVictim = victim;
        _possessionExtensionGranted = false;
        _nextPossessedAttackAt = 0f;
        _puppetAttackHoldUntil = 0f;
        // Turrets and landmines are gathered once here, and PuppetSegmentIsClear checks against
        // these arrays for the rest of the possession.
        _puppetTurrets = Object.FindObjectsByType<Turret>(FindObjectsSortMode.None);
        _puppetMines = Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None);
        _puppetGait.Value = GaitHalted;
        _puppetLookPoint.Value = Vector3.zero;
        // The progress anchor and the last-known position both start at the victim's spot, so the
        // first stall check and the first movement delta are measured from here.
        _puppetProgressAnchor = victim.transform.position;
        _puppetProgressCheckedAt = Time.time;
        _puppetStuckRewrites = 0;
        _possessionVictimLastPosition = victim.transform.position;
        PublishTransit(TransitMode.None, transform.position, transform.position, 0f, default, default, default, default);
        // Start and end use network server time rather than Time.time, so every client sees the
        // same window. For example, now = 100.0 with a 30s duration gives an end of 130.0.
        double now = NetworkManager.ServerTime.Time;
        _possessionStartTime.Value = now;
        _possessionEndTime.Value = now + duration;
        // Records this poltergeist as the holder of the victim's slot. ReleasePossession undoes
        // this through ReleaseReservation.
        Reservations[victim.playerClientId] = this;
        ClearPossessedVoiceServer();
        _possessedClientId.Value = victim.playerClientId;
        SwitchToBehaviourState((int)State.Possessing);
        // The onset sting plays on every client at PuppetStopDistance above the victim's feet.
        PlayPossessionOnsetClientRpc(victim.transform.position + Vector3.up * PuppetStopDistance);
        LogPossession($"Possessed {victim.playerUsername} for {duration:F0}s.");
        return true;
    }

    /// <summary>
    /// Does nothing while an emerge hold is counting down or when no victim is held. Otherwise it
    /// keeps targetPlayer on the victim and stops the poltergeist's own NavMesh path, because
    /// movement now comes from the puppet logic.
    /// </summary>
    private void TickPossessing()
    {
        if (_emergeHoldTimer > 0f)
        {
            return;
        }
        PlayerControllerB victim = _possessionVictim;
        if (victim == null || _possessedClientId.Value == NoPossessedPlayer)
        {
            return;
        }
        targetPlayer = victim;
        StopAgentPath();
        TickPuppetServer(victim);
    }

    /// <summary>
    /// Builds a snapshot of the victim's state and lets PoltergeistPossessionRelease decide whether
    /// to end. If the victim object is gone, the last known position is used, so the movement delta
    /// is zero and every victim flag reads false.
    /// </summary>
    private void TickPossessionServer()
    {
        if (_possessedClientId.Value == NoPossessedPlayer)
        {
            return;
        }
        PlayerControllerB victim = _possessionVictim;
        bool victimPresent = victim != null;
        Vector3 currentPosition = victimPresent ? victim.transform.position : _possessionVictimLastPosition;
        // The literals 20 and 8f go to the release rule, along with the squared distance moved
        // since the previous tick. A 3m jump therefore arrives as 9.
        PossessionServerFacts facts = new PossessionServerFacts(
            victimPresent,
            victimPresent && victim.isPlayerDead,
            victimPresent && victim.isPlayerControlled,
            victimPresent ? victim.health : 0,
            20,
            PossessionSecondsRemaining,
            victimPresent && victim.inAnimationWithEnemy != null,
            victimPresent && victim.isInsideFactory,
            isOutside,
            victimPresent && TargetInShipSafety(victim),
            (currentPosition - _possessionVictimLastPosition).sqrMagnitude,
            8f);
        if (PoltergeistPossessionRelease.TryServerEnd(facts, out PossessionEndReason reason))
        {
            ReleasePossession(reason);
            return;
        }
        // This is updated only when the possession continues, so the next tick measures movement
        // from this tick's position.
        _possessionVictimLastPosition = currentPosition;
    }

    /// <summary>
    /// Ends each active hold on a teleported player in its own way. A lunge in its Pass, Dissolve,
    /// Withdraw or Reappear phase only gets a flag, so those phases can run on. Earlier phases
    /// abort outright, and a dive withdraws. A possessed player is released with VictimTeleported,
    /// and ReleasePossession then skips relocation.
    /// </summary>
    private void OnPlayerTeleportedServer(PlayerControllerB player)
    {
        if (!IsServer || isEnemyDead || player == null)
        {
            return;
        }
        if (_liftActive && player == _liftVictim)
        {
            EndLift(PassengerLiftEndReason.VictimTeleported);
        }
        if (_lungeActive && player == _lungeTarget)
        {
            if (_diveActive)
            {
                WithdrawPossessionDive(
                    PassengerLungeEndReason.TargetLost,
                    "worker teleported");
            }
            else if (_lungePhase == PassengerLungePhase.Pass ||
                     _lungePhase == PassengerLungePhase.Dissolve ||
                     _lungePhase == PassengerLungePhase.Withdraw ||
                     _lungePhase == PassengerLungePhase.Reappear)
            {
                _lungeTargetTeleported = true;
            }
            else
            {
                AbortLunge(PassengerLungeEndReason.TargetLost);
            }
        }
        if (player != _possessionVictim)
        {
            return;
        }
        ReleasePossession(PossessionEndReason.VictimTeleported);
    }

    internal void ReportPossessionRefusedLocal(PlayerControllerB victim)
    {
        if (_possessionRefused)
        {
            return;
        }
        // The flag is set before the spawn and null check, so a refusal that could not be sent is
        // not retried while the flag stays set.
        _possessionRefused = true;
        if (IsSpawned && victim != null)
        {
            RefusePossessionServerRpc(victim.playerClientId);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void RefusePossessionServerRpc(ulong victimSlot, ServerRpcParams rpcParams = default)
    {
        // Verified against the sender and resolved to the exact player object.
        // A refusal naming anyone but the current possession victim is ignored.
        if (ResolvePlayerByClientId(victimSlot) is not { } victim ||
            victim != _possessionVictim ||
            !ObnoTec.Shared.VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, victim))
        {
            return;
        }
        // The sender has been matched to the current victim, so this ends the live possession with
        // VictimInputHeldElsewhere.
        ReleasePossession(PossessionEndReason.VictimInputHeldElsewhere);
    }

    /// <summary>
    /// Decides the puppet's gait, waypoint and look point for one server tick. The order is:
    /// extension, onset lock, attack and recovery, arrival, stall detection, then path resolution.
    /// Each early return leaves the puppet halted with a logged reason.
    /// </summary>
    private void TickPuppetServer(PlayerControllerB victim)
    {
        float teammateDistance;
        PlayerControllerB nearestTeammate = FindNearestPuppetTeammate(victim, out teammateDistance);
        // Needs an unblocked world line between the two players, one unit above each position.
        // BeginPossession clears the flag, so this can happen once per possession.
        if (!_possessionExtensionGranted &&
            nearestTeammate != null &&
            teammateDistance <= PuppetUnreachableBackoffSeconds &&
            !IsWorldPathBlocked(
                victim.transform.position + Vector3.up,
                nearestTeammate.transform.position + Vector3.up,
                nearestTeammate))
        {
            // Reaching a teammate extends the possession once.
            _possessionExtensionGranted = true;
            // Adds ten seconds to the shared end time. For example, an end of 130.0 becomes 140.0.
            _possessionEndTime.Value += Mathf.Max(0f, 10f);
            LogPossession(
                "Possession extended +10s: " +
                $"reached {nearestTeammate.playerUsername} at {teammateDistance:F1}m.");
        }
        // Until the puppet is unlocked it stays still.
        if (!PossessionPuppetUnlocked())
        {
            SetPuppetGait(
                GaitHalted,
                "possession onset (hit and contort)");
            UpdatePuppetLookPoint(
                victim,
                nearestTeammate,
                teammateDistance,
                unlocked: false);
            return;
        }
        // The attack runs before the hold check, so a swing started this tick halts the puppet at
        // once for its 0.85s recovery.
        TryPossessedAttack(victim, nearestTeammate, teammateDistance);
        if (Time.time < _puppetAttackHoldUntil)
        {
            SetPuppetGait(GaitHalted, "possessed swing recovery");
            UpdatePuppetLookPoint(victim, nearestTeammate, teammateDistance, true);
            return;
        }
        // There are two arrival rules. Within PuppetStopDistance the puppet always stops. A puppet
        // that is already halted also stays put up to PuppetWaypointMinDistance, so small steps by
        // the teammate do not restart it.
        if (nearestTeammate != null &&
            (teammateDistance <= PuppetStopDistance ||
             (_puppetGait.Value == GaitHalted &&
              teammateDistance <= PuppetWaypointMinDistance)))
        {
            // Close enough to the teammate, or already halted near them.
            SetPuppetGait(GaitHalted, "arrived at teammate");
            UpdatePuppetLookPoint(victim, nearestTeammate, teammateDistance, true);
            return;
        }
        // Returns true while the last one-second check showed a stall. On the third consecutive
        // stall the counter exceeds 2 and the puppet halts and backs off the target.
        bool forceDetour = TickPuppetProgress(victim);
        if (forceDetour && _puppetStuckRewrites > 2)
        {
            // Repeated forced reroutes with no progress: the path is
            // genuinely dead. Stop and back off instead of retrying forever.
            SetPuppetGait(GaitHalted, "no progress after repeated waypoint rewrites");
            BackOffPuppetTarget();
            return;
        }
        Vector3 destination;
        // This is true exactly when no teammate was found, and it also decides whether partial
        // NavMesh paths are accepted.
        bool nearestIsEntrance = nearestTeammate == null;
        if (nearestTeammate != null)
        {
            destination = nearestTeammate.transform.position;
        }
        else
        {
            // Nobody is reachable: hold in place, unless the debug switch
            // sends the puppet to the main entrance instead.
            if (!Cfg.PossessionDebugAllowSolo.Value)
            {
                SetPuppetGait(
                    GaitHalted,
                    "no reachable teammate; holding until one is or the timer ends");
                UpdatePuppetLookPoint(victim, null, float.MaxValue, true);
                return;
            }
            // The second argument is true when the victim is outside the factory. A zero vector
            // back is treated as no entrance found.
            destination = RoundManager.FindMainEntrancePosition(
                getTeleportPosition: false,
                !victim.isInsideFactory);
            if (destination == Vector3.zero)
            {
                SetPuppetGait(GaitHalted, "no main entrance to walk toward");
                return;
            }
        }
        LogPossessionVerbose(
            "Puppet target: " + (nearestIsEntrance ? "main entrance" : nearestTeammate.playerUsername) + " " +
            $"at {Vector3.Distance(victim.transform.position, destination):F1}m.");
        // Partial paths are accepted only toward the entrance. Toward a teammate, a partial path
        // fails and the target is backed off.
        if (!TryResolvePuppetWaypoint(
                victim.transform.position, destination, nearestIsEntrance, forceDetour,
                out Vector3 waypoint))
        {
            SetPuppetGait(GaitHalted, "no clear waypoint this interval");
            BackOffPuppetTarget();
            return;
        }
        // The shared waypoint is rewritten only on a forced detour, when restarting from a halt,
        // or when it moves more than 0.4m. Small path jitter therefore does not cause constant
        // network writes.
        if (forceDetour || _puppetGait.Value == GaitHalted ||
            Vector3.Distance(_puppetWaypoint.Value, waypoint) > 0.4f)
        {
            LogPossessionVerbose(
                (forceDetour ? "Puppet waypoint forced rewrite: " : "Puppet waypoint rewrite: ") +
                $"{_puppetWaypoint.Value} -> {waypoint}.");
            _puppetWaypoint.Value = waypoint;
        }
        SetPuppetGait(
            ResolvePuppetSprint(victim, destination) ? GaitSprint : GaitWalk,
            null);
        UpdatePuppetLookPoint(victim, nearestTeammate, teammateDistance, true);
    }

    // The puppet looks at a nearby teammate or along its path; the look point
    // is only rewritten when it moves noticeably.
    private void UpdatePuppetLookPoint(
        PlayerControllerB victim, PlayerControllerB nearestTeammate, float teammateDistance,
        bool unlocked)
    {
        if (victim == null)
        {
            return;
        }
        // Eye height comes from the victim's camera when there is one, otherwise
        // PuppetLookEyeHeight above the feet. Only the waypoint case uses it, so the puppet looks
        // level along its path.
        float puppetEyeY = victim.gameplayCamera != null
            ? victim.gameplayCamera.transform.position.y
            : victim.transform.position.y + PuppetLookEyeHeight;
        Vector3 look;
        // ChooseLookSource receives 6 as its range argument. Any source other than Teammate or
        // Waypoint leaves the current look point unchanged.
        switch (PassengerPossessionSceneHeadLook.ChooseLookSource(
                    unlocked,
                    nearestTeammate != null,
                    teammateDistance,
                    6f,
                    _puppetGait.Value == GaitHalted,
                    _puppetWaypoint.Value != Vector3.zero))
        {
            case PuppetLookSource.Teammate:
                look = nearestTeammate.gameplayCamera != null
                    ? nearestTeammate.gameplayCamera.transform.position
                    : nearestTeammate.transform.position + Vector3.up * PuppetLookEyeHeight;
                break;
            case PuppetLookSource.Waypoint:
                look = _puppetWaypoint.Value;
                look.y = puppetEyeY;
                break;
            default:
                return;
        }
        // A zero look point means none has been set yet, so the first one is always written. After
        // that, moves of 5cm or less are ignored.
        if (_puppetLookPoint.Value != Vector3.zero &&
            Vector3.Distance(_puppetLookPoint.Value, look) <= 0.05f)
        {
            return;
        }
        _puppetLookPoint.Value = look;
    }

    /// <summary>
    /// Sprints when the horizontal distance is over 6, and once sprinting keeps sprinting down to
    /// 4.5. At 5m, a walking puppet keeps walking, while a sprinting one keeps sprinting until it
    /// is within 4.5m.
    /// </summary>
    private bool ResolvePuppetSprint(PlayerControllerB victim, Vector3 destination)
    {
        float walkSpeedX = Cfg != null ? 6f : 6f;
        if (walkSpeedX <= 0f)
        {
            return true;
        }
        Vector3 distanceVector = destination - victim.transform.position;
        // Height is dropped so that a destination up a ramp or stair does not add to the distance.
        distanceVector.y = 0f;
        float distance = distanceVector.magnitude;
        if (_puppetGait.Value == GaitSprint)
        {
            // Intentional hysteresis: once sprinting, dropping back to a walk
            // needs to be noticeably past the threshold, not flickered on
            // the same edge.
            return distance > Mathf.Max(0f, walkSpeedX - 1.5f);
        }
        return distance > walkSpeedX;
    }

    /// <summary>
    /// While the puppet moves, measures its horizontal travel once a second. Less than 0.15m in
    /// that second counts as a stall, bumps _puppetStuckRewrites and asks for a forced detour.
    /// Between checks it returns whether the last check stalled. Any halted tick resets everything.
    /// </summary>
    private bool TickPuppetProgress(PlayerControllerB victim)
    {
        Vector3 nowPosition = victim.transform.position;
        if (_puppetGait.Value == GaitHalted)
        {
            // Standing still is free: re-anchor and let a later move be judged
            // from here, not from wherever the last walk happened to be.
            _puppetProgressAnchor = nowPosition;
            _puppetProgressCheckedAt = Time.time;
            _puppetStuckRewrites = 0;
            return false;
        }
        if (Time.time - _puppetProgressCheckedAt < 1f)
        {
            return _puppetStuckRewrites > 0;
        }
        Vector3 delta = nowPosition - _puppetProgressAnchor;
        delta.y = 0f;
        float travelled = delta.magnitude;
        // The anchor moves to the current position on every check, so each second is judged on its
        // own rather than against where the walk began.
        _puppetProgressAnchor = nowPosition;
        _puppetProgressCheckedAt = Time.time;
        if (travelled >= 0.15f)
        {
            _puppetStuckRewrites = 0;
            return false;
        }
        _puppetStuckRewrites++;
        LogPossessionVerbose(
            $"Puppet made no progress ({travelled:F2}m in 1s); " +
            $"forced rewrite {_puppetStuckRewrites}/2.");
        return true;
    }

    // The possessed body swings at the nearest teammate; range and cooldown
    // keep it from being a kill switch.
    private void TryPossessedAttack(PlayerControllerB victim, PlayerControllerB teammate, float distance)
    {
        // The teammate must be within PuppetLookEyeHeight. The onset must be unlocked, the
        // cooldown must have passed, and the victim must be facing the teammate.
        if (Cfg == null || !Cfg.PossessedAttacksEnabled.Value ||
            victim == null || teammate == null ||
            !PossessionPuppetUnlocked() ||
            distance > PuppetLookEyeHeight ||
            Time.time < _nextPossessedAttackAt)
        {
            return;
        }
        if (!FacingPuppetTarget(victim, teammate))
        {
            return;
        }
        // The cooldown is the configured value, with LiftEntrySampleMeters as its floor.
        _nextPossessedAttackAt = Time.time +
            Mathf.Max(LiftEntrySampleMeters, Cfg.PossessedAttackCooldownSeconds.Value);
        // For 0.85s TickPuppetServer keeps the puppet halted. Damage is resolved separately in the
        // coroutine after a wind-up.
        _puppetAttackHoldUntil = Time.time + 0.85f;
        SetPuppetGait(GaitHalted, "possessed swing");
        _possessedAttackSwings.Value++;
        StartCoroutine(ResolvePossessedAttack(victim, teammate, _possessedAttackSwings.Value));
    }

    /// <summary>
    /// Stays locked when no elapsed possession time is available. Otherwise the scene policy
    /// decides from the elapsed seconds.
    /// </summary>
    private bool PossessionPuppetUnlocked()
    {
        return TryGetPossessionElapsed(out double elapsed) &&
               PassengerPossessionScenePolicy.PuppetUnlocked(elapsed);
    }

    private IEnumerator ResolvePossessedAttack(
        PlayerControllerB victim, PlayerControllerB teammate, int swing)
    {
        // The strike lands a moment into the swing.
        yield return new WaitForSeconds(0.3f);
        // With friendly fire off, the swing is only visual: the counter still advanced, but no
        // damage is dealt.
        if (Cfg == null || !Cfg.PossessedFriendlyFire.Value)
        {
            yield break;
        }
        // Everything is checked again after the wait, because the possession may have ended, or
        // either player may have died or turned away, during those 0.3 seconds.
        if (victim == null || teammate == null ||
            _possessedClientId.Value != victim.playerClientId ||
            teammate == victim ||
            !teammate.isPlayerControlled || teammate.isPlayerDead ||
            teammate.inAnimationWithEnemy != null ||
            victim.isPlayerDead || !FacingPuppetTarget(victim, teammate))
        {
            yield break;
        }
        Vector3 from = victim.gameplayCamera != null
            ? victim.gameplayCamera.transform.position
            : victim.transform.position;
        Vector3 to = teammate.transform.position + Vector3.up;
        // Damage reach is 2.7m, measured in 3D between the two players' positions.
        if (Vector3.Distance(victim.transform.position, teammate.transform.position) > 2.7f)
        {
            yield break;
        }
        // A room or default collider between the victim's eye and the teammate's chest blocks the
        // hit. Triggers are ignored.
        if (StartOfRound.Instance != null && Physics.Linecast(
                from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore))
        {
            yield break;
        }
        int damage = Mathf.Max(0, Cfg.PossessedAttackDamage.Value);
        // Sends the hit direction from eye to chest, the victim's client id as attacker, and the
        // expected health clamped at zero. For example, 40 health and 30 damage passes 10, while
        // 20 health passes 0.
        teammate.DamagePlayerFromOtherClientClientRpc(
            damage,
            (to - from).normalized,
            (int)victim.playerClientId,
            Mathf.Max(0, teammate.health - damage));
        LogPossession($"Possessed swing {swing} landed on {teammate.playerUsername} for {damage}.");
    }

    // Plays the swing pose on every client when the swing counter advances.
    private void OnPossessedAttackSwingsChanged(int previous, int next)
    {
        // Only increases play a swing, so a reset or an unchanged counter does nothing.
        if (next <= previous)
        {
            return;
        }
        // The parity of the count alternates the flag: odd counts pass true and even counts pass
        // false.
        PoltergeistPossessedPose.Swing(ResolvePlayerByClientId(_possessedClientId.Value), (next & 1) == 1);
    }

    private void SetPuppetGait(byte gait, string why)
    {
        // Setting the same gait again neither writes the network variable nor logs, so calling
        // this every tick costs nothing.
        if (_puppetGait.Value == gait)
        {
            return;
        }
        // A halt logs its reason when one is given. A change between walk and sprint logs the new
        // gait. Starting to move from a halt logs nothing.
        if (gait == GaitHalted && why != null)
        {
            LogPossessionVerbose($"Puppet halted: {why}.");
        }
        else if (gait != GaitHalted && _puppetGait.Value != GaitHalted)
        {
            LogPossessionVerbose($"Puppet gait: {(gait == GaitSprint ? "sprint" : "walk")}.");
        }
        _puppetGait.Value = gait;
    }

    private PlayerControllerB FindNearestPuppetTeammate(
        PlayerControllerB victim,
        out float distance)
    {
        return SelectPuppetTeammate(victim, out distance);
    }

    // Routes the puppet by NavMesh path instead of walking a straight line, so
    // it respects hazards: the next corner of the path to the destination is
    // the waypoint, with sideways detours for when that corner is unsafe.
    private bool TryResolvePuppetWaypoint(
        Vector3 from, Vector3 destination, bool allowPartial, bool forceDetour,
        out Vector3 waypoint)
    {
        // Both ends are snapped to the NavMesh: the victim within 4m and the destination within
        // 6m. If either fails to snap, there is no waypoint.
        waypoint = default;
        if (!NavMesh.SamplePosition(from, out NavMeshHit fromHit, 4f, -1) ||
            !NavMesh.SamplePosition(destination, out NavMeshHit destHit, 6f, -1))
        {
            LogPossessionVerbose("Puppet path: victim or destination is off the NavMesh.");
            return false;
        }
        NavMeshPath path = PuppetPath;
        bool calculated = NavMesh.CalculatePath(fromHit.position, destHit.position, -1, path);
        LogPossessionVerbose(
            $"Puppet path: status {path.status}, {path.corners.Length} corners, calculated {calculated}.");
        // corners[0] is the start itself, so fewer than two corners leaves nothing to walk toward.
        if (!calculated || path.corners.Length < 2)
        {
            return false;
        }
        if (path.status == NavMeshPathStatus.PathInvalid)
        {
            return false;
        }
        if (path.status == NavMeshPathStatus.PathPartial && !allowPartial)
        {
            return false;
        }

        // Starts at the first corner after the start. While that candidate is closer than
        // PuppetWaypointMinDistance, it moves to later corners, so the puppet is not handed a
        // point it already stands on.
        Vector3 waypointCandidate = path.corners[1];
        int corner = 2;
        while (corner < path.corners.Length &&
               Vector3.Distance(from, waypointCandidate) < PuppetWaypointMinDistance)
        {
            // Never advance the waypoint past a corner the NavMesh ray
            // cannot reach directly.
            if (NavMesh.Raycast(fromHit.position, path.corners[corner], out _, -1))
            {
                break;
            }
            waypointCandidate = path.corners[corner++];
        }
        Vector3 waypointTarget = waypointCandidate;

        // A hazard-free direct segment wins unless a detour is forced.
        if (!forceDetour && PuppetSegmentIsClear(from, waypointTarget))
        {
            LogPossessionVerbose(
                $"Puppet waypoint chosen: {waypointTarget} " +
                $"({Vector3.Distance(from, waypointTarget):F1}m).");
            waypoint = waypointTarget;
            return true;
        }

        // Unsafe or forced: try a sideways detour past the corner.
        Vector3 along = waypointTarget - from;
        along.y = 0f;
        // A near-zero horizontal offset gives no usable direction for a sideways vector, so no
        // detour is tried.
        if (along.sqrMagnitude < JawClosedOpenness)
        {
            return false;
        }
        // side is the horizontal perpendicular to the travel direction. The loop tries 3m to one
        // side, then 3m to the other, each snapped within 3m. It takes the first that is
        // hazard-free and reachable by an unobstructed NavMesh ray.
        Vector3 side = Vector3.Cross(Vector3.up, along.normalized);
        for (int direction = -1; direction <= 1; direction += 2)
        {
            if (NavMesh.SamplePosition(
                    waypointTarget + side * (3f * direction),
                    out NavMeshHit detour, 3f, -1) &&
                PuppetSegmentIsClear(from, detour.position) &&
                !NavMesh.Raycast(fromHit.position, detour.position, out _, -1))
            {
                LogPossessionVerbose($"Puppet waypoint detour {direction:+0;-0}: {detour.position}.");
                waypoint = detour.position;
                return true;
            }
        }
        if (forceDetour && PuppetSegmentIsClear(from, waypointTarget))
        {
            // Last resort when the detours fail: take the safe-looking corner
            // rather than nothing.
            LogPossessionVerbose($"Puppet waypoint fallback after failed detours: {waypointTarget}.");
            waypoint = waypointTarget;
            return true;
        }
        return false;
    }

    // A straight segment passing within range of an active turret or an
    // unexploded mine counts as unsafe.
    private bool PuppetSegmentIsClear(Vector3 from, Vector3 to)
    {
        // Turrets count only while active, with a 5m radius. Mines count until they explode, with
        // PuppetUnreachableBackoffSeconds as the radius. Null entries are skipped.
        if (_puppetTurrets != null)
        {
            float range = 5f;
            for (int i = 0; i < _puppetTurrets.Length; i++)
            {
                Turret turret = _puppetTurrets[i];
                if (turret == null || !turret.turretActive)
                {
                    continue;
                }
                if (SegmentWithinRadius(from, to, turret.transform.position, range))
                {
                    return false;
                }
            }
        }
        if (_puppetMines != null)
        {
            float keepOutRadius = PuppetUnreachableBackoffSeconds;
            for (int i = 0; i < _puppetMines.Length; i++)
            {
                Landmine mine = _puppetMines[i];
                if (mine == null || mine.hasExploded)
                {
                    continue;
                }
                if (SegmentWithinRadius(from, to, mine.transform.position, keepOutRadius))
                {
                    return false;
                }
            }
        }
        return true;
    }

    // XZ-plane test, and only when the point's height is near the segment's
    // own heights - a turret on the floor above must not read as a hazard in
    // the walkway below it.
    private static bool SegmentWithinRadius(Vector3 from, Vector3 to, Vector3 point, float radius)
    {
        // The point is rejected only when it is more than 4 away from both end heights. With ends
        // at y 0 and 1, a point at y 6 is rejected, but y 4.5 passes because it is 3.5 from the
        // upper end.
        if (Mathf.Abs(point.y - Mathf.Min(from.y, to.y)) > 4f &&
            Mathf.Abs(point.y - Mathf.Max(from.y, to.y)) > 4f)
        {
            return false;
        }
        Vector2 pointA = new Vector2(from.x, from.z);
        Vector2 pointB = new Vector2(to.x, to.z);
        Vector2 pointC = new Vector2(point.x, point.z);
        Vector2 ab = pointB - pointA;
        // t is the projection of the point onto the segment, clamped to its ends, which gives the
        // nearest point on it. A near-zero-length segment uses the start. For example, from (0,0)
        // to (10,0) with point (4,3) gives t 0.4, nearest (4,0) and distance 3.
        float t = ab.sqrMagnitude > 0.0001f
            ? Mathf.Clamp01(Vector2.Dot(pointC - pointA, ab) / ab.sqrMagnitude)
            : 0f;
        return Vector2.Distance(pointC, pointA + ab * t) <= radius;
    }

    private void ReleasePossession(PossessionEndReason reason)
    {
        // Server only. It does nothing when nobody is possessed, so a second release call changes
        // nothing.
        if (!IsServer || _possessedClientId.Value == NoPossessedPlayer)
        {
            return;
        }
        // The victim is captured before the fields are cleared, because relocation and the flee
        // threat still need its position.
        PlayerControllerB returningVictim = _possessionVictim;
        ReleaseReservation();
        // Per-player grace so the same body is not grabbed straight back.
        _repossessionAllowedAt[_possessedClientId.Value] =
            Time.time + Mathf.Max(0f, Cfg != null
                ? Cfg.PossessionCooldownPerPlayerSeconds.Value
                : 90f);
        LogPossession(
            $"Possession released ({reason}) with " +
            $"{Mathf.Max(0f, PossessionSecondsRemaining):F0}s remaining.");
        _possessionVictim = null;
        // The body emerges at the victim. Death or a teleport returns nothing.
        if (returningVictim != null && !isEnemyDead &&
            reason != PossessionEndReason.PoltergeistDied &&
            reason != PossessionEndReason.VictimTeleported)
        {
            RelocateToVictim(returningVictim);
        }
        // The network writes are wrapped so that an exception is logged and the flee setup below
        // still runs.
        try
        {
            _puppetGait.Value = GaitHalted;
            // A fresh sequence makes every client apply the release point.
            _releasePoint.Value = new ReleasePoint
            {
                Sequence = _releasePoint.Value.Sequence + 1,
                Position = transform.position,
                Yaw = transform.eulerAngles.y
            };
            ClearPossessedVoiceServer();
            // Clearing the id and both times marks that no possession is active, so TickPossessing
            // and TickPossessionServer return early from now on.
            _possessedClientId.Value = NoPossessedPlayer;
            _possessionEndTime.Value = 0d;
            _possessionStartTime.Value = 0d;
        }
        catch (Exception exception)
        {
            LogError("ReleasePossession: " + exception.Message);
        }
        // There is no flee after death or damage. Otherwise the threat is the victim's position,
        // or the poltergeist's own if the victim is gone.
        if (isEnemyDead || reason == PossessionEndReason.PoltergeistDied)
        {
            return;
        }
        if (reason == PossessionEndReason.PoltergeistDamaged)
        {
            return;
        }
        Vector3 threat = returningVictim != null
            ? returningVictim.transform.position
            : transform.position;
        // The hold is DoorwayLandingReach clamped at zero, or zero without a config. Zero flees at
        // once. Any positive hold defers the flee to TickEmergeHold, and TickPossessing also idles
        // meanwhile.
        float holdSeconds = Cfg != null
            ? Mathf.Max(0f, DoorwayLandingReach)
            : 0f;
        if (holdSeconds <= 0f)
        {
            BeginFlee(threat);
            return;
        }
        _emergeHoldTimer = holdSeconds;
        _emergeFleeThreat = threat;
        _emergeFleePending = true;
    }

    // The emerging body is placed on the NavMesh near the victim; with no
    // navigable point nearby it stays where it was parked.
    private void RelocateToVictim(PlayerControllerB victim)
    {
        // Skipped when the victim is on the other side of the facility entrance from the
        // poltergeist, or is in ship safety.
        if (victim.isInsideFactory == isOutside || TargetInShipSafety(victim))
        {
            LogPossession(
                "Release relocation skipped: the victim is past the " +
                "facility entrance or at the ship; the body emerges where it was parked.");
            return;
        }
        Vector3 victimPosition = victim.transform.position;
        // Uses the agent's area mask so that the point is one the agent can stand on. Without an
        // agent, all areas (-1) are allowed.
        int navArea = agent != null ? agent.areaMask : -1;
        if (!NavMesh.SamplePosition(victimPosition, out NavMeshHit ground, 4f, navArea))
        {
            LogPossession(
                "Release relocation found no NavMesh near the victim; the " +
                "body emerges where it was parked.");
            return;
        }
        // The transform, serverPosition and an enabled agent are all moved, so the three agree on
        // the new spot.
        transform.position = ground.position;
        serverPosition = ground.position;
        if (agent != null && agent.enabled)
        {
            agent.Warp(ground.position);
        }
    }

    // Counts down the emerge hold, then starts the pending flee.
    private void TickEmergeHold(float dt)
    {
        // Each tick subtracts dt. For example, a 1.5s hold with 0.5s ticks reaches zero on the
        // third tick and flees once. The pending flag is cleared even when this instance is not
        // the owner or is dead, and then no flee starts.
        if (_emergeHoldTimer <= 0f)
        {
            return;
        }
        _emergeHoldTimer -= dt;
        if (_emergeHoldTimer > 0f)
        {
            return;
        }
        _emergeHoldTimer = 0f;
        if (!_emergeFleePending)
        {
            return;
        }
        _emergeFleePending = false;
        if (IsOwner && !isEnemyDead)
        {
            BeginFlee(_emergeFleeThreat);
        }
    }

    [ClientRpc]
    public void PlayHowlClientRpc()
    {
        if (isEnemyDead)
        {
            return;
        }
        // The howl also plays the ScareLift voice from the start of its clip.
        SetAnimatorTrigger("doHowl");
        PlayScareVoice(PassengerCue.ScareLift, 0d);
    }

    private void PlayScareVoice(PassengerCue cue, double elapsed)
    {
        // Nothing plays when no clip is available for the cue.
        AudioClip clip = PickLooseCue(cue);
        if (clip == null)
        {
            return;
        }

        PassengerCueSlot slot = PassengerCueTable.Slot(cue);
        AudioSource source = FaceCueSource(ref _howlSource, "PassengerHowl");
        // The source is stopped before its clip, volume and distances are replaced, so a new cue
        // cuts off the one playing.
        source.Stop();
        source.clip = clip;
        source.volume = slot.Volume;
        source.minDistance = slot.MinDistance;
        source.maxDistance = slot.MaxDistance;
        // A positive elapsed time inside the clip seeks there, capped at JawClosedOpenness short
        // of the clip's end. Zero, negative or past-the-end values start at 0.
        source.time = elapsed > 0d && elapsed < clip.length
            ? Mathf.Min((float)elapsed, clip.length - JawClosedOpenness)
            : 0f;
        source.Play();
        if (Cfg != null && Cfg.DebugLogs.Value)
        {
            LogDebug($"Passenger scare: cue={cue}, clip={clip.name}.");
        }
    }

    private void PlayCue(
        PassengerCue cue,
        Vector3 position,
        double elapsed = 0d)
    {
        // Without a cue audio component, cues are skipped.
        if (_cueAudio != null)
        {
            _cueAudio.PlayAt(cue, position, elapsed);
        }
    }
    private AudioClip PickLooseCue(PassengerCue cue)
    {
        return _cueAudio != null ? _cueAudio.PickLoose(cue) : null;
    }
    // Plays the possess sting at the given spot on every client.
    [ClientRpc]
    public void PlayPossessionOnsetClientRpc(Vector3 position)
    {
        PlayCue(PassengerCue.ScarePossess, position);
    }

    private void OnPossessedClientIdChanged(ulong previousId, ulong nextId)
    {
        ApplyPossessedClientIdLocal(previousId, nextId, true);
    }

    // Any client applies the release point once possession has ended.
    private void OnReleasePointChanged(ReleasePoint previous, ReleasePoint next)
    {
        if (_possessedClientId.Value != NoPossessedPlayer)
        {
            return;
        }
        ApplyReleasePoint();
    }
}
