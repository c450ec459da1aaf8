using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TeldeTra.AI;

public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
{
    // --- Dynamic liveliness: react to what you do ------------------------

    private static float LoudNoiseLoudness =>
        Mathf.Clamp01(Plugin.ModConfig?.LoudNoiseLoudness.Value ?? 0.9f);
    private static float LoudNoiseRange =>
        Mathf.Max(0f, Plugin.ModConfig?.LoudNoiseRange.Value ?? 30f);

    // --- Sprint flight ----------------------------------------------------
    // Only a player sprinting AT the bull, inside a close cone and closing
    // fast enough, starts a herd flight.
    private static float SprintFleeRange =>
        Mathf.Max(0f, Plugin.ModConfig?.SprintFleeRange.Value ?? 12f);
    private static float SprintClosingSpeed =>
        Mathf.Max(0f, Plugin.ModConfig?.SprintClosingSpeed.Value ?? 4.5f);
    private static float SprintConeDegrees =>
        Mathf.Clamp(Plugin.ModConfig?.SprintConeDegrees.Value ?? 25f, 0f, 180f);

    // --- Curious bulls ----------------------------------------------------
    // One herd member may walk toward a human who stands still within
    // CuriousRange and does not sprint.
    private static bool CuriousApproach => Plugin.ModConfig?.CuriousApproach.Value ?? true;
    private static float CuriousStillSeconds =>
        Mathf.Max(0.5f, Plugin.ModConfig?.CuriousStillSeconds.Value ?? 6f);
    private static float CuriousRange => Mathf.Max(1f, Plugin.ModConfig?.CuriousRange.Value ?? 12f);

    // Server-side predicate: true while a liveliness reaction owns the bull.
    private bool LivelinessOwnsMovementServer()
    {
        return _reaction != Reaction.None;
    }

    // The server view of "the herd is in a window": nothing social or
    // targeted may start against a busy bull.
    private bool LivelinessBusyServer => _reaction != Reaction.None || HerdFleeingServer();

    // Glance kinds: looking at a player (3) or at a point (4).
    private static bool IsGlanceKind(byte kind) => kind == 3 || kind == 4;

    // Micro-behaviour rolls on the per-instance RNG.
    private float BullRandom(float min, float max) => min + (float)_bullRng.NextDouble() * (max - min);

    // Spawn-tick initialisation of the liveliness state.
    private void StartLivelinessServer()
    {
        float now = Time.time;
        _nextApproachScanTime = now + BullRandom(0f, 0.35f);
        _nextThreatScanTime = now + BullRandom(0f, 1.2f);
        bool night = IsNight();
        _eveningStarted = night;
        _wasNight = night;
        _morningTrot = !night;
    }

    // Death: every liveliness timer and flag dies with the bull.
    private void ResetLivelinessServer()
    {
        CancelSocialAmbientServer("death");
        _reaction = Reaction.None;
        _curiousPlayer = null;
        SetCuriousServer(false);
        _headLiftPending = false;
        _eveningMooPending = false;
        _driftActive = false;
        ClearFleeServer();
        _slotHoldPlayer = ulong.MaxValue;
        _morningTrot = false;
        _burstRollPending = false;
        ResetRestServer();
    }

    // The liveliness timers, all server-side: leader decisions, flight,
    // threat scan, evening and morning, the player scan and the reactions.
    private void LivelinessServerTick()
    {
        if (!IsSpawned || isEnemyDead)
        {
            return;
        }

        float now = Time.time;
        bool night = IsNight();

        // The leader alone runs the elected herd decisions: the awareness
        // window, migration, and the curious scan.
        BeetleBullAI leader = ResolveLeaderServer();
        // Only the leader runs herd-wide decisions. Every bull runs its own timers and player
        // scan.
        if (leader == this)
        {
            TickLeaderAwarenessServer(now);
            TickMigrationServer(now, night);
            TickCuriousScanServer(now, night);
        }

        TickFleeTimersServer(now);
        TickThreatScanServer(now);
        TickEveningServer(now, night, leader);
        TickMorningServer(night, leader);

        if (_burstRollPending && now >= _burstRollTime)
        {
            _burstRollPending = false;
            TryStartTrotBurstServer(now, night, leader);
        }

        bool canReact = CanReactServer();

        // The next scan is rescheduled first. The scan may start a flight or a reaction, so
        // whether the bull can react is read again afterwards.
        if (now >= _nextApproachScanTime)
        {
            _nextApproachScanTime = now + BullRandom(0.2f, 0.35f);
            ScanPlayersServer(now, leader, canReact);
            canReact = canReact && CanReactServer();
        }

        // Once the reaction window closes, an open reaction ends without resuming the herd. A
        // pending head lift is also dropped rather than left to fire later.
        if (!canReact)
        {
            if (_reaction != Reaction.None)
            {
                EndReactionServer(false, ReactionInterruptReason());
            }
            else
            {
                ClearGlanceAimServer();
            }
            _headLiftPending = false;
            return;
        }

        if (_reaction != Reaction.None)
        {
            TickReactionServer(now);
        }

        // A queued head lift starts once its delay is over.
        if (_headLiftPending && now >= _headLiftTime)
        {
            _headLiftPending = false;
            BeginHeadLiftServer(_headLiftPoint);
        }

    }

    // The reactions' own window: Graze, not stunned, not lying, no social
    // ambient, not listening and the herd not fleeing.
    private bool CanReactServer()
    {
        return currentBehaviourStateIndex == StateGraze &&
               !ObnoTec.Shared.EnemyStun.IsStunned(this) &&
               !IsLyingServer &&
               !SocialAmbientBusyServer && !_listenActive && !HerdFleeingServer();
    }

    private string ReactionInterruptReason()
    {
        if (currentBehaviourStateIndex != StateGraze) return "left Graze";
        if (ObnoTec.Shared.EnemyStun.IsStunned(this)) return "stunned";
        if (IsLyingServer) return "lying";
        if (_listenActive) return "listening";
        return "herd flees";
    }

    private void BeginReactionServer(Reaction reaction, float seconds, Vector3 point)
    {
        float now = Time.time;
        // Replacing a head reaction still starts its cooldown, so chained reactions cannot skip
        // the 4 to 9 s gap.
        StartHeadReactionCooldownServer(_reaction);
        if (_reaction == Reaction.Curious && reaction != Reaction.Curious)
        {
            FinishCuriousServer("interrupted by " + reaction);
        }
        _reaction = reaction;
        _reactionStartTime = now;
        _reactionEndTime = now + seconds;
        _reactionPoint = point;
    }

    private void TickReactionServer(float now)
    {
        switch (_reaction)
        {
            case Reaction.HeadUp:
            case Reaction.HeadLift:
                if (now >= _reactionEndTime)
                {
                    EndReactionServer(true, "head down");
                }
                break;

            case Reaction.Startle:
                // Face the noise, then settle back.
                FaceTowards(_reactionPoint, 90f * Time.deltaTime);
                if (now >= _reactionEndTime)
                {
                    EndReactionServer(true, "freeze over");
                }
                break;

            case Reaction.StepBack:
                bool arrived = !_moving ||
                    (now - _reactionStartTime > 0.3f && PlanarDistance(transform.position, _moveTarget) <= 1.05f);
                if (arrived || now >= _reactionEndTime)
                {
                    ReanchorFollowSlotServer();
                    EndReactionServer(true, arrived ? "stepped back" : "step back timed out");
                }
                break;

            case Reaction.TrotBurst:
                bool arrivedBurst = !_moving ||
                    (now - _reactionStartTime > 0.3f && ReachedMoveTarget());
                if (arrivedBurst || now >= _reactionEndTime)
                {
                    EndReactionServer(true, arrivedBurst ? "burst over" : "burst timed out");
                }
                break;

            case Reaction.Curious:
                TickCuriousServer(now);
                break;
        }
    }

    private void EndReactionServer(bool resumeHerd, string reason)
    {
        Reaction ended = _reaction;
        // The cooldown is taken from the ended reaction before `_reaction` is cleared.
        StartHeadReactionCooldownServer(ended);
        _reaction = Reaction.None;
        if (ended == Reaction.Curious)
        {
            FinishCuriousServer(reason);
        }
        ClearGlanceAimServer();
        if (resumeHerd)
        {
            StandStill();
            // Resume whatever phase the herd is in rather than forcing graze.
            if (ResolveLeaderServer() == this)
            {
                if (_grazePhase == GrazePhase.Graze)
                {
                    SetGrazing(!IsNight());
                }
                else if (_grazePhase == GrazePhase.Walk)
                {
                    // The reaction's move replaced the walk's; hand over to
                    // HeadUp so the walk is restarted through the usual path.
                    _grazePhase = GrazePhase.HeadUp;
                    _phaseEndTime = Time.time + 1.5f;
                }
            }
        }
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: {ended} over ({reason}).");
        }
    }

    private void StartHeadReactionCooldownServer(Reaction ended)
    {
        if (ended == Reaction.HeadUp || ended == Reaction.HeadLift || ended == Reaction.Startle)
        {
            _nextHeadReactionTime = Time.time + BullRandom(4f, 9f);
        }
    }

    private void SetGlancePlayerServer(ulong slot)
    {
        if (!IsSpawned || _listenActive)
        {
            return;
        }
        // The network variables are written only on change, so repeated calls do not cause
        // replication traffic.
        if (_listenPlayer.Value != slot)
        {
            _listenPlayer.Value = slot;
        }
        if (_listenKind.Value != 3)
        {
            _listenKind.Value = 3;
        }
    }

    // Startles glance at the noise SOURCE, not at its maker.
    private void SetGlancePointServer(Vector3 point)
    {
        if (!IsSpawned || _listenActive)
        {
            return;
        }
        if (_listenPlayer.Value != ulong.MaxValue)
        {
            _listenPlayer.Value = ulong.MaxValue;
        }
        _listenPoint.Value = point;
        if (_listenKind.Value != 4)
        {
            _listenKind.Value = 4;
        }
    }

    // End-of-reaction aim cleanup. Only ever touches a glance aim, so a
    // Listen look that shares the network slot is never fought.
    private void ClearGlanceAimServer()
    {
        // Nothing is cleared while a listen aim holds the shared slot.
        if (!IsSpawned || !IsGlanceKind(_listenKind.Value))
        {
            return;
        }
        _listenKind.Value = 0;
        if (_listenPlayer.Value != ulong.MaxValue)
        {
            _listenPlayer.Value = ulong.MaxValue;
        }
    }

    // One pass over the players: a sprinter charging the bull starts a herd
    // flight, sprinters nearby drift the graze spots, and the nearest seen
    // player gets a step-back or a head-up.
    private void ScanPlayersServer(float now, BeetleBullAI leader, bool canReact)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }
        bool headUp = canReact && HeadUpOnApproach;
        bool drift = canReact && DriftFromSprinters;
        // A zero range switches off charger detection when a flight may not start, and that also
        // skips the sprint test for flight.
        float fleeRange = CanStartFleeServer() ? SprintFleeRange : 0f;
        if (headUp)
        {
            RearmHeadUpServer(now);
        }
        float headUpRange = HeadUpRange;
        Vector3 pos = transform.position;
        PlayerControllerB nearest = null;
        float nearestDistance = float.MaxValue;
        PlayerControllerB charger = null;
        float chargerDistance = float.MaxValue;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (!IsOrdinaryOutsidePlayer(player))
            {
                continue;
            }
            BeetleBullPlayerMotion.Sample(player);
            float distance = Vector3.Distance(pos, player.transform.position);
            // Only a candidate nearer than the current charger is tested, so the closest
            // qualifying sprinter becomes the charger.
            bool fleeCandidate = fleeRange > 0f && distance <= fleeRange && distance < chargerDistance;
            bool driftCandidate = drift && distance <= 14f;
            // The sprint check is skipped unless the player can count towards flight or drift.
            bool sprinting = (fleeCandidate || driftCandidate) && IsPlayerSprinting(player);
            if (sprinting && fleeCandidate && IsSprintingAtServer(player, pos))
            {
                charger = player;
                chargerDistance = distance;
            }
            if (sprinting && driftCandidate)
            {
                // Sprinter notes always go to the leader, so the whole herd shares one drift point
                // whichever member saw the sprinter.
                leader.NoteSprinterServer(player.transform.position, distance, now);
            }
            if (headUp && distance <= headUpRange && distance < nearestDistance && HasListenLineOfSight(round, player))
            {
                nearest = player;
                nearestDistance = distance;
            }
        }
        // A charger takes priority and ends the scan, so no step-back or head-up starts in the
        // same pass.
        if (charger != null)
        {
            StartHerdFleeServer(charger.transform.position, FleeCause.Sprint, null, charger, true);
            return;
        }
        if (nearest == null)
        {
            return;
        }
        // A step-back is tried first, and the head-up is only a fallback when no step-back starts.
        if (!TryStepBackServer(nearest, nearestDistance, now))
        {
            TryHeadUpServer(nearest, nearestDistance, now);
        }
    }

    // True when the player's velocity closes on the bull fast enough and
    // points inside the sprint cone.
    private static bool IsSprintingAtServer(PlayerControllerB player, Vector3 bull)
    {
        if (!BeetleBullPlayerMotion.TryGetVelocity(player, out Vector3 velocity))
        {
            return false;
        }
        Vector3 toBull = bull - player.transform.position;
        toBull.y = 0f;
        float gap = toBull.magnitude;
        // With the player almost on the bull there is no usable direction, so a sprint at it is
        // not detected.
        if (gap < 0.01f)
        {
            return false;
        }
        Vector3 direction = toBull / gap;
        // Both conditions must hold. The velocity has to close at SprintClosingSpeed or more and
        // point within SprintConeDegrees of the bull. A fast sideways sprint fails the first test
        // even inside the cone.
        return Vector3.Dot(velocity, direction) >= SprintClosingSpeed &&
               Vector3.Angle(velocity, direction) <= SprintConeDegrees;
    }

    private static bool IsOrdinaryOutsidePlayer(PlayerControllerB player)
    {
        return IsValidRamTarget(player) && !player.isInHangarShipRoom;
    }

    private static bool IsPlayerSprinting(PlayerControllerB player)
    {
        // The owner's isSprinting flag; other players fall back to the
        // replicated animation state.
        if (player.IsOwner)
        {
            return player.isSprinting;
        }
        Animator animator = player.playerBodyAnimator;
        return animator != null &&
               animator.GetCurrentAnimatorStateInfo(0).tagHash == PlayerSprintingTagHash;
    }

    // ---- Head up at a nearby player ----

    // The last head-up player stays armed until the rearm time passes or
    // he leaves range.
    private void RearmHeadUpServer(float now)
    {
        if (_headUpPlayer == ulong.MaxValue)
        {
            return;
        }
        // The armed player is released once its rearm time passes, or when it leaves HeadUpRange +
        // 2 m. The 2 m margin keeps a player hovering at the edge from retriggering the head-up.
        if (now >= _headUpRearmTime)
        {
            _headUpPlayer = ulong.MaxValue;
            return;
        }
        PlayerControllerB armed = ListenPlayerFromSlot(_headUpPlayer);
        if (!IsOrdinaryOutsidePlayer(armed) ||
            Vector3.Distance(transform.position, armed.transform.position) > HeadUpRange + 2f)
        {
            _headUpPlayer = ulong.MaxValue;
        }
    }

    private void TryHeadUpServer(PlayerControllerB player, float distance, float now)
    {
        // Only a grazing bull lifts its head. Besides the shared head cooldown, the same player
        // cannot retrigger it until released.
        if (now < _nextHeadReactionTime || _reaction != Reaction.None || !_grazing.Value ||
            _headUpPlayer != ulong.MaxValue)
        {
            return;
        }
        BeginReactionServer(Reaction.HeadUp, BullRandom(1.0f, 2.0f), player.transform.position);
        SetGrazing(false);
        StandStill();
        SetGlancePlayerServer(player.playerClientId);
        _headUpPlayer = player.playerClientId;
        _headUpRearmTime = now + BullRandom(6f, 11f);
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: head up at player {player.playerClientId} {distance:0.0} m away for {_reactionEndTime - now:0.0} s.");
        }
    }

    // ---- Step back from a too-close player ----

    // A player inside StepBackRange makes the bull trot a few metres away
    // from him. Returns true when a step-back started.
    private bool TryStepBackServer(PlayerControllerB player, float distance, float now)
    {
        float range = StepBackRange;
        if (range <= 0f || distance > range || now < _nextStepBackTime)
        {
            return false;
        }
        // Never interrupts a walk, another move or a higher reaction; a
        // bull already mid head-up may still hop back out of the way.
        if (_moving || now < _ambientBusyUntil ||
            (_reaction != Reaction.None && _reaction != Reaction.HeadUp))
        {
            return false;
        }
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        // The cooldown is taken before planning, so a bull with no room is not replanned on every
        // scan.
        _nextStepBackTime = now + BullRandom(2f, 4f);
        Vector3 pos = transform.position;
        Vector3 playerPos = player.transform.position;
        Vector3 away = pos - playerPos;
        away.y = 0f;
        // A player standing on the bull gives no away direction, so the bull backs along its own
        // rear instead.
        Vector3 backward = away.sqrMagnitude > 0.01f ? away.normalized : -FlatForward();
        Vector3 aim = pos + backward * BullRandom(2f, 3f);
        if (ShipExclusionEverywhere)
        {
            aim = ClampOutsideGrazeExclusions(pos, aim);
        }

        // The spot must be reachable by a clear move and lie farther from
        // the player.
        if (!TryClearTripServer(aim, 1.5f, false, out Vector3 spot, out string planReason))
        {
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: player {player.playerClientId} {distance:0.0} m away; no clear room to step back ({planReason}), stays.");
            }
            return false;
        }
        // The cleared spot must end up at least 0.5 m farther from the player than the bull is
        // now, otherwise the trip is not worth making. Clamping or path clearing can turn the aim
        // back towards the player.
        if (PlanarDistance(spot, playerPos) <= PlanarDistance(pos, playerPos) + 0.5f)
        {
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: player {player.playerClientId} {distance:0.0} m away; no room to step back, stays.");
            }
            return false;
        }

        // Clear any previous move state, then move at the trot.
        _moving = false;
        MoveTo(
            spot,
            0f,
            MotionTier.Trot);
        if (!_moving)
        {
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: player {player.playerClientId} {distance:0.0} m away; step-back spot {spot} refused, stays.");
            }
            return false;
        }

        BeginReactionServer(Reaction.StepBack, 2.5f, spot);
        SetGrazing(false);
        SetGlancePlayerServer(player.playerClientId);
        // The step-back also arms the head-up player, so the same person cannot prompt another
        // head-up right after it.
        _headUpPlayer = player.playerClientId;
        _headUpRearmTime = now + BullRandom(6f, 11f);
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: player {player.playerClientId} {distance:0.0} m away; stepping back {PlanarDistance(pos, spot):0.0} m at the trot.");
        }
        return true;
    }

    // After a step-back a follower re-anchors its herd slot at its new spot
    // instead of walking back, and holds it while the player stays near.
    private void ReanchorFollowSlotServer()
    {
        BeetleBullAI leader = ResolveLeaderServer();
        if (leader == this)
        {
            return;
        }
        // The new offset from the leader becomes the slot, so a follower that stepped back does
        // not walk straight back towards the player.
        Vector3 offset = transform.position - leader.transform.position;
        offset.y = 0f;
        // A follower standing on the leader's position has no usable offset, so its slot and hold
        // stay unchanged.
        if (offset.sqrMagnitude < 0.01f)
        {
            return;
        }
        float gap = offset.magnitude;
        ReanchorSlotServer(offset);
        _followerSettled = true;
        // The hold is keyed to the head-up player that TryStepBackServer recorded.
        _slotHoldPlayer = _headUpPlayer;
        _slotHoldDistance = gap;
        _slotHoldTime = Time.time;
        _slotHoldRearmSeconds = BullRandom(6f, 11f);
    }

    // Walk-planning hook: while the step-back hold is live and the player
    // stays near, the stepped-back bull's slot is not a place to walk to.
    private bool HoldsSteppedBackSlotServer(Vector3 huddleSlot)
    {
        if (_slotHoldPlayer == ulong.MaxValue)
        {
            return false;
        }
        float now = Time.time;
        PlayerControllerB player = ListenPlayerFromSlot(_slotHoldPlayer);
        // The hold lasts while three things hold: fewer than _slotHoldRearmSeconds have passed,
        // the player is a valid outside player, and the player is within HeadUpRange + 2 m of the
        // bull. Once any of these fails, the hold is dropped for good.
        if (now - _slotHoldTime < _slotHoldRearmSeconds &&
            IsOrdinaryOutsidePlayer(player) &&
            Vector3.Distance(transform.position, player.transform.position) <= HeadUpRange + 2f)
        {
            // Self-extending while the slot stays near the player.
            if (PlanarDistance(huddleSlot, player.transform.position) <= StepBackRange)
            {
                _slotHoldTime = now;
            }
            return true;
        }
        _slotHoldPlayer = ulong.MaxValue;
        return false;
    }

    // ---- Drift the grazing spot away from sprinters ----

    // A player sprinting close marks the spot; graze spots picked while the
    // mark is live drift away from it.
    private void NoteSprinterServer(Vector3 position, float distance, float now)
    {
        // Only a sprinter within 8 m switches drift on. Sprinters farther out merely update the
        // point while drift is already active, and never start it.
        if (distance <= 8f)
        {
            bool fresh = !_driftActive;
            if (fresh && DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: a player sprints {distance:0.0} m from herd {_herd?.Id}; graze spots drift away from him.");
            }
            _driftActive = true;
        }
        else if (!_driftActive)
        {
            return;
        }
        // The newest sprinter overwrites the drift point, so graze spots avoid only the last one
        // noted.
        _driftPoint = position;
        _driftSeenTime = now;
    }

    private GrazeAvoid DriftAvoidServer()
    {
        return _driftActive && DriftFromSprinters
            ? new GrazeAvoid(GrazeAvoidKind.AwayFromPlayer, _driftPoint, transform.position)
            : default;
    }

    // ---- Startle on noise, head lift on a mate's startle ----

    private void DetectStartleNoiseServer(Vector3 position, float loudness, int noiseID)
    {
        // Noise IDs 6 and 7 are never startle sources, and neither is any noise of loudness 0.6 or
        // below. Distance is checked separately, only after the cheaper gates pass.
        if (!StartleOnNoise || !IsSpawned || noiseID == 7 || noiseID == 6 ||
            loudness <= 0.6f)
        {
            return;
        }
        float now = Time.time;
        // A bull already stepping back or startled is not restarted by another noise, even once
        // the 4 s startle gap has passed.
        if (now < _nextStartleTime || !CanReactServer() ||
            _reaction == Reaction.StepBack || _reaction == Reaction.Startle)
        {
            return;
        }
        float distance = Vector3.Distance(transform.position, position);
        if (distance > 15f)
        {
            return;
        }
        // Noise made by the herd itself never startles it.
        if (IsHerdNoiseServer(position))
        {
            return;
        }

        // The startle lockout is set before alerting mates. A mate's own startle in the same pulse
        // cannot then queue a head lift back onto this bull.
        _nextStartleTime = now + 4f;
        BeginReactionServer(Reaction.Startle, 1.0f, position);
        StandStill();
        SetGrazing(false);
        SetGlancePointServer(position);
        bool fluttered = TryPlayReactionClipServer(AmbientAction.Flutter);
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: startled by noise {noiseID} (loudness {loudness:0.00}) {distance:0.0} m away{(fluttered ? ", fluttering" : string.Empty)}.");
        }
        // The alert reaches mates within 8 m of this bull, not of the noise. Each mate's own
        // lockout and its 70% roll then decide whether it lifts its head.
        AlertHerdMatesServer(position, now);
    }

    // True when any live herd member stands within 1.5 m of the noise.
    private static bool IsHerdNoiseServer(Vector3 position)
    {
        const float HerdNoiseRadiusSq = 1.5f * 1.5f;
        for (int h = 0; h < Herds.Count; h++)
        {
            List<BeetleBullAI> members = Herds[h].Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member != null && !member.isEnemyDead &&
                    (member.transform.position - position).sqrMagnitude < HerdNoiseRadiusSq)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // Herd mates within 8 m queue a head lift towards the same point.
    private void AlertHerdMatesServer(Vector3 point, float now)
    {
        BeetleBullAI.Herd herd = _herd;
        if (herd == null)
        {
            return;
        }
        const float AlertRadiusSq = 8f * 8f;
        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++)
        {
            BeetleBullAI member = members[i];
            if (member == null || member == this || !member.IsLivingMemberOf(herd))
            {
                continue;
            }
            if ((member.transform.position - transform.position).sqrMagnitude > AlertRadiusSq)
            {
                continue;
            }
            member.QueueHeadLiftServer(point, now);
        }
    }

    /// <summary>
    /// Rather than a reaction cooldown, the startle time gates the queueing. One startle pulse
    /// lifts each mate's head at most once, and a bull that just startled ignores its mates' alerts
    /// for 4 s.
    /// </summary>
    private void QueueHeadLiftServer(Vector3 point, float now)
    {
        // Same server beat as the startle itself: at most one queue per pulse.
        if (now < _nextStartleTime)
        {
            return;
        }
        // The 4 s lockout is taken before the 70% roll. A bull that loses the roll still cannot be
        // queued again during that pulse.
        _nextStartleTime = now + 4f;
        if (now < _nextHeadReactionTime || !CanReactServer() ||
            ((_reaction != Reaction.None && _reaction != Reaction.TrotBurst) ||
             BullRandom(0f, 1f) >= 0.7f))
        {
            return;
        }
        _headLiftPending = true;
        _headLiftTime = now + BullRandom(0.35f, 1.4f);
        _headLiftPoint = point;
    }

    private void BeginHeadLiftServer(Vector3 point)
    {
        // The cooldown and reaction are checked again at start time, because a reaction may have
        // begun during the 0.35 to 1.4 s delay. A trot burst may still be replaced by the head
        // lift.
        if (Time.time < _nextHeadReactionTime || (_reaction != Reaction.None && _reaction != Reaction.TrotBurst))
        {
            return;
        }
        BeginReactionServer(Reaction.HeadLift, 1.0f, point);
        StandStill();
        SetGrazing(false);
        SetGlancePointServer(point);
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: lifts its head towards a herd mate's startle, noise {Vector3.Distance(transform.position, point):0.0} m away.");
        }
    }

    // ---- Curious bulls ----

    // Leader-run scan: the nearest eligible bull with line of sight to a
    // still, non-sprinting player within range turns curious.
    private void TickCuriousScanServer(float now, bool night)
    {
        if (now < _nextCuriousScanTime)
        {
            return;
        }
        // The scan time is pushed forward before any early return, so the scan runs about once a
        // second even when it finds nothing.
        _nextCuriousScanTime = now + BullRandom(0.8f, 1.2f);
        Herd herd = _herd;
        if (!CuriousApproach || night || herd == null || herd.Migrating ||
            now < herd.NextCuriousTime || HerdFleeingServer())
        {
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }
        // At most one bull may be curious or sparring at a time.
        List<BeetleBullAI> members = herd.Members;
        // A herd-wide guard: if any living member is already curious or in a spar, the whole scan
        // stops, so two of these windows never overlap.
        for (int i = 0; i < members.Count; i++)
        {
            BeetleBullAI teevee = members[i];
            if (teevee != null && teevee.IsLivingMemberOf(herd) &&
                (teevee._reaction == Reaction.Curious ||
                 teevee._sparPartner != null || teevee._sparring.Value))
            {
                return;
            }
        }
        float stillThreshold = CuriousStillSeconds;
        float range = CuriousRange;
        BeetleBullAI picked = null;
        PlayerControllerB pickedPlayer = null;
        float pickedDistance = float.MaxValue;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (!IsOrdinaryOutsidePlayer(player))
            {
                continue;
            }
            Vector3 mist = player.transform.position;
            // Players standing in the graze exclusion zones are skipped, so a bull is never drawn
            // into those areas.
            if (ShipExclusionEverywhere && !IsClearOfGrazeExclusions(mist))
            {
                continue;
            }
            // Motion is sampled before the still-time check so that StillSeconds reads fresh data,
            // even for a player the approach scan did not sample this tick.
            BeetleBullPlayerMotion.Sample(player);
            if (BeetleBullPlayerMotion.StillSeconds(player) < stillThreshold ||
                IsPlayerSprinting(player))
            {
                continue;
            }
            // Nearest bull that will take this player wins; the other
            // members keep grazing.
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI candidate = members[i];
                if (candidate == null || !candidate.IsLivingMemberOf(herd) ||
                    !candidate.CanTurnCuriousServer(now))
                {
                    continue;
                }
                float gap = Vector3.Distance(candidate.transform.position, mist);
                if (gap > range || gap >= pickedDistance ||
                    !candidate.HasListenLineOfSight(round, player))
                {
                    continue;
                }
                picked = candidate;
                pickedPlayer = player;
                pickedDistance = gap;
            }
        }
        if (picked != null)
        {
            picked.BeginCuriousServer(pickedPlayer, now);
        }
    }

    // A bull may START a curious approach only while it can react, owns no
    // other reaction and stands on the NavMesh.
    private bool CanTurnCuriousServer(float now)
    {
        return CanReactServer() && _reaction == Reaction.None && !_separating &&
               now >= _ambientBusyUntil && !_hasDownResponse &&
               agent != null && agent.enabled && agent.isOnNavMesh;
    }

    private void BeginCuriousServer(PlayerControllerB player, float now)
    {
        Vector3 point = player.transform.position;
        BeginReactionServer(Reaction.Curious, 20f, point);
        _curiousPlayer = player;
        SetGrazing(false);
        StandStill();
        SetGlancePlayerServer(player.playerClientId);
        Plugin.Log?.LogInfo($"[BeetleBull] bull {NetworkObjectId} (herd {_herd?.Id}) curious about player {player.playerClientId}");

        // A bull that begins 4.8 m or less from the player skips the approach walk. That walk
        // would only stop about 3.7 m out, so little distance would be gained.
        if (PlanarDistance(transform.position, point) <= 4.8f)
        {
            BeginCuriousHesitateServer(now);
        }
        else
        {
            BeginCuriousWalkServer(CuriousPhase.Approach, 4.5f, now);
        }
    }

    // The curious phase machine: approach, hesitate, come close, sniff,
    // then back off. Up to the close phase, losing the player ends it.
    private void TickCuriousServer(float now)
    {
        // The reaction's overall deadline comes first, so every phase is capped by the
        // 20 seconds given at the start.
        if (now >= _reactionEndTime)
        {
            EndReactionServer(true, "timed out");
            return;
        }
        if (IsNight())
        {
            EndReactionServer(true, "nightfall");
            return;
        }
        // The player is checked in every phase up to and including Close. After that, in Sniff,
        // BackOff and StepAway, the bull finishes its routine even if the player moves or leaves.
        if (_curiousPhase <= CuriousPhase.Close)
        {
            string lost = CuriousPlayerLostReason(_curiousPlayer);
            if (lost != null)
            {
                EndReactionServer(true, lost);
                return;
            }
        }

        switch (_curiousPhase)
        {
            case CuriousPhase.Approach:
                if (TickCuriousWalkServer(4.5f, now))
                {
                    BeginCuriousHesitateServer(now);
                }
                break;

            case CuriousPhase.Hesitate:
                FaceTowards(_reactionPoint, 90f * Time.deltaTime);
                if (now >= _curiousPhaseEnd)
                {
                    SetCuriousServer(false);
                    // Close enough: sniff; otherwise walk closer first.
                    if (PlanarDistance(transform.position, _reactionPoint) <= 2.3f)
                    {
                        BeginCuriousSniffServer(now);
                    }
                    else
                    {
                        BeginCuriousWalkServer(CuriousPhase.Close, 2.0f, now);
                    }
                }
                break;

            case CuriousPhase.Close:
                if (TickCuriousWalkServer(2.0f, now))
                {
                    BeginCuriousSniffServer(now);
                }
                break;

            case CuriousPhase.Sniff:
                FaceTowards(_reactionPoint, 90f * Time.deltaTime);
                if (now >= _curiousPhaseEnd)
                {
                    BeginCuriousBackOffServer(now);
                }
                break;

            case CuriousPhase.BackOff:
                if (now >= _curiousPhaseEnd)
                {
                    // The BackOff deadline is checked before moving, so the last tick never steps
                    // the bull back after its time is up.
                    EndReactionServer(true, "backed off");
                    break;
                }
                FaceTowards(_reactionPoint, 90f * Time.deltaTime);
                // Back away while facing the player; stop when the body or
                // a probe is blocked.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    // Each tick the bull backs 0.8 m per second along its own rear. The check
                    // probes a little past that step, so it stops before it would touch anything.
                    Vector3 reverse = -FlatForward();
                    float back = 0.8f * Time.deltaTime;
                    if (BodyObstructedAt(transform.position + reverse * back) ||
                        FindProbeObstacleServer(reverse, 0.5f + back, out _))
                    {
                        EndReactionServer(true, "no room to back off");
                        break;
                    }
                    // The step is applied with agent.Move rather than a destination, so the agent
                    // does not turn round and the bull keeps facing the player.
                    agent.Move(reverse * back);
                }
                break;

            case CuriousPhase.StepAway:
                bool arrived = !_moving ||
                    (now - _curiousPhaseStart > 0.3f &&
                     PlanarDistance(transform.position, _moveTarget) <= 1.05f);
                if (arrived || now >= _curiousPhaseEnd)
                {
                    EndReactionServer(true, arrived ? "stepped back" : "step back timed out");
                }
                break;
        }
    }

    private string CuriousPlayerLostReason(PlayerControllerB player)
    {
        if (player == null)
        {
            return "player gone";
        }
        if (player.isPlayerDead)
        {
            return "player died";
        }
        if (!player.isPlayerControlled || player.isInsideFactory)
        {
            return "player gone";
        }
        if (player.isInHangarShipRoom)
        {
            return "player entered the ship";
        }
        if (IsPlayerSprinting(player))
        {
            return "player sprints";
        }
        // The walk and sniff targets are measured from the point captured when the reaction began.
        // A player who shifts more than 1 m makes those targets stale, so the reaction ends.
        if (PlanarDistance(player.transform.position, _reactionPoint) > 1f)
        {
            return "player moved";
        }
        return null;
    }

    // Walk to a spot about `goal` metres from the player, on the line from
    // the player to the bull.
    private void BeginCuriousWalkServer(CuriousPhase phase, float goal, float now)
    {
        Vector3 point = _reactionPoint;
        Vector3 dir = transform.position - point;
        dir.y = 0f;
        Vector3 away = dir.sqrMagnitude > 0.01f ? dir.normalized : -FlatForward();
        // Standing on the player's spot leaves no direction away from him, so the bull's own
        // backward direction is used instead.
        Vector3 aim = point + away * Mathf.Max(0.5f, goal - 0.8f);
        if (!TryClearTripServer(aim, 1.5f, true, out Vector3 spot, out string planReason))
        {
            EndReactionServer(true, "no way to him (" + planReason + ")");
            return;
        }
        // The move flag is cleared before MoveTo so that, afterwards, `_moving` shows only whether
        // this request was accepted.
        _moving = false;
        MoveTo(
            spot,
            0f,
            MotionTier.Walk);
        // A refused MoveTo ends the whole curious reaction, so the bull never stays stuck in a
        // walk phase with nothing to walk to.
        if (!_moving)
        {
            EndReactionServer(true, "no way to him");
            return;
        }
        // The phase and its start time are set only after the move is accepted. A failed walk
        // therefore leaves the previous phase in place until the reaction ends.
        _curiousPhase = phase;
        _curiousPhaseStart = now;
    }
}
