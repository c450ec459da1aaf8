/*
 * Runs the bull's server-side curious-approach phases, herd-wide fleeing, threat and loud-noise
 * detection, evening and morning cues, and the random trot burst. A flee starts when a trigger
 * such as a threat scan or a loud noise calls StartHerdFleeServer: the triggering bull begins its
 * run and each herd mate gets a queued flee with its own short random delay. TickFleeTimersServer
 * turns due queued flees into BeginFleeServer calls, which enter behaviour state 5 and set a flee
 * clock. TickFleeServer then keeps picking spots away from the followed threat until the clock
 * runs out and EndFleeServer returns the bull to grazing. Several methods clear _moving before
 * MoveTo and read it afterwards to learn whether that call started a move.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TeldeTra.AI
{
    public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Returns true once the bull is close enough to the reaction point to end the walk, and
        /// false while it is still walking or after it gives up. With goal 2, a bull at 2.2 m is
        /// done at once, a stalled bull at 3.2 m is accepted, and a stalled bull at 4 m ends the
        /// reaction.
        /// </summary>
        private bool TickCuriousWalkServer(float goal, float now)
        {
            float dist = PlanarDistance(transform.position, _reactionPoint);
            // A 0.3 m slack keeps the walk from hunting for the exact goal distance.
            if (dist <= goal + 0.3f)
                return true;
            // Counts as stalled when the agent has stopped, or when, after 0.3 s, the bull is
            // already within 1.05 m of its move target while still short of the goal around the
            // player.
            bool stalled = !_moving
                           || (now - _curiousPhaseStart > 0.3f
                               && PlanarDistance(transform.position, _moveTarget)
                               <= 1.05f);
            if (!stalled)
                return false;
            // Once stuck, a wider slack of 1.5 m past the goal still counts as having arrived.
            if (dist <= goal + 1.5f)
                return true;
            // A stalled bull that is still far off cannot reach the player, so the reaction ends
            // and the herd resumes.
            EndReactionServer(resumeHerd: true, reason: "no way to him");
            return false;
        }

        /// <summary>
        /// The pause lasts a random 1 to 2 s, and the networked curious flag is raised so clients
        /// can show it.
        /// </summary>
        private void BeginCuriousHesitateServer(float now)
        {
            StandStill();
            _curiousPhase = CuriousPhase.Hesitate;
            _curiousPhaseStart = now;
            _curiousPhaseEnd = now + BullRandom(1f, 2f);
            SetCuriousServer(true);
        }

        /// <summary>
        /// The curious flag is dropped before the sniff, which runs for a fixed 2.8 s and is played
        /// on clients through the ambient RPC.
        /// </summary>
        private void BeginCuriousSniffServer(float now)
        {
            StandStill();
            SetCuriousServer(false);
            _curiousPhase = CuriousPhase.Sniff;
            _curiousPhaseStart = now;
            _curiousPhaseEnd = now + 2.8f;
            AmbientClientRpc((int)AmbientAction.Sniff);
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: sniffs at player {_curiousPlayer.playerClientId} "
                    + $"{PlanarDistance(transform.position, _reactionPoint):0.0} m away.");
            }
        }

        /// <summary>Backs off on the Animator's back_off track when the way
        /// behind is clear; otherwise trots a few metres away from the
        /// player.</summary>
        private void BeginCuriousBackOffServer(float now)
        {
            Vector3 pos = transform.position;
            Vector3 back = -FlatForward();
            // The straight back-off covers 0.96 m. The midpoint at 0.48 m is tested with a looser
            // edge clearance (0.9) than the end point (1.6).
            float step = 0.96000004f;
            Vector3 to = pos + back * step;
            Vector3 mid = pos + back * (step * 0.5f);
            // Every test must pass for the animated back-off; a single failure falls through to
            // the trot-away branch below.
            if (HasAnimatorParameter(BackOffHash)
                && (!ShipExclusionEverywhere || IsClearOfGrazeExclusions(to))
                && !NavMesh.Raycast(pos, to, out _, ResolveAreaMask())
                && EdgeClearance(to, out _) >= 1.6f
                && EdgeClearance(mid, out _) >= 0.9f
                && !BodyObstructedAt(mid)
                && !BodyObstructedAt(to)
                && !FindProbeObstacleServer(back, step, out _))
            {
                StandStill();
                _curiousPhase = CuriousPhase.BackOff;
                _curiousPhaseStart = now;
                _curiousPhaseEnd = now + 1.2f;
                AmbientClientRpc((int)AmbientAction.BackOff);
                return;
            }
            // The trot-away runs directly away from the reaction point. When the bull stands
            // within 0.1 m of it (squared 0.01), there is no usable direction, so straight
            // backwards is used instead.
            Vector3 to_him = pos - _reactionPoint;
            to_him.y = 0f;
            Vector3 away_dir = to_him.sqrMagnitude > 0.01f
                ? to_him.normalized
                : back;
            // The trip is 3 to 4 m. With ShipExclusionEverywhere on, the point is pulled out of
            // the exclusion circles first.
            Vector3 away_raw = pos + away_dir * BullRandom(3f, 4f);
            Vector3 away = ShipExclusionEverywhere
                ? ClampOutsideGrazeExclusions(pos, away_raw)
                : away_raw;
            if (TryClearTripServer(away, 1.5f, checkPath: false,
                    out Vector3 resolved, out _))
            {
                // Clearing _moving means that afterwards it shows only whether this MoveTo call
                // started a move.
                _moving = false;
                MoveTo(resolved, 0f, MotionTier.Trot);
                if (_moving)
                {
                    _curiousPhase = CuriousPhase.StepAway;
                    _curiousPhaseStart = now;
                    _curiousPhaseEnd = now + 3f;
                    return;
                }
            }
            // This is reached when neither the animated back-off nor a trot-away could start.
            EndReactionServer(resumeHerd: true, reason: "no room to back off");
        }

        /// <summary>
        /// Closes a curious approach. The herd waits 60 to 120 s before its next curious approach.
        /// The player is kept as the head-up target, to rearm in 6 to 11 s. The next step-back is
        /// pushed at least 2 to 4 s out; Mathf.Max keeps any later time already set.
        /// </summary>
        private void FinishCuriousServer(string reason)
        {
            float now = Time.time;
            // The player is copied out first because the field is cleared on the next line.
            GameNetcodeStuff.PlayerControllerB player = _curiousPlayer;
            _curiousPlayer = null;
            SetCuriousServer(false);
            if (_herd != null)
                _herd.NextCuriousTime = now + BullRandom(60f,
                    120f);
            if (player != null)
            {
                _headUpPlayer = player.playerClientId;
                _headUpRearmTime = now + BullRandom(6f, 11f);
            }
            _nextStepBackTime = Mathf.Max(_nextStepBackTime,
                now + BullRandom(2f, 4f));
            Plugin.Log?.LogInfo($"[BeetleBull] bull {NetworkObjectId} curious approach ended ({reason})");
        }

        private void SetCuriousServer(bool curious)
        {
            // The networked value is written only while spawned and only when it changes, which
            // avoids redundant network writes.
            if (IsSpawned && _curious.Value != curious)
                _curious.Value = curious;
        }

        /// <summary>Ends the graze-spot drift once no sprinting player has
        /// been seen near the herd for a moment.</summary>
        private void TickLeaderAwarenessServer(float now)
        {
            if (_driftActive)
            {
                // Drift ends when the option is off or when _driftSeenTime is more than 0.6 s old.
                if (!DriftFromSprinters || now - _driftSeenTime > 0.6f)
                {
                    _driftActive = false;
                    if (DebugLogsEnabled)
                    {
                        Dbg($"#{NetworkObjectId}: no sprinting player near herd "
                            + $"{_herd?.Id}; graze spots no longer drift.");
                    }
                }
            }
        }

        /// <summary>Any colleague fleeing (or just queued to flee).</summary>
        private bool HerdFleeingServer()
        {
            // The bull's own flee or queued flee is checked first, before the herd scan.
            if (IsFleeingOrQueuedServer())
                return true;
            Herd herd = _herd;
            if (herd == null)
                return false;
            var list = herd.Members;
            for (int i = 0; i < list.Count; i++)
            {
                BeetleBullAI b = list[i];
                // Null entries, this bull and members that fail IsLivingMemberOf for this herd are
                // ignored.
                if (b != null && b != this && b.IsLivingMemberOf(herd)
                    && b.IsFleeingOrQueuedServer())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// State 5 is the state BeginFleeServer enters; a queued but not yet started flee counts
        /// the same.
        /// </summary>
        private bool IsFleeingOrQueuedServer()
            => currentBehaviourStateIndex == 5 || _fleePending;

        /// <summary>
        /// A flee may start only from state 0 or from state 5, which refreshes a running flee. It
        /// may not start while stunned or while a down response with a recorded attacker is active.
        /// </summary>
        private bool CanStartFleeServer()
        {
            int s = currentBehaviourStateIndex;
            if (!IsSpawned || isEnemyDead || (s != 0 && s != 5))
                return false;
            if (ObnoTec.Shared.EnemyStun.IsStunned(this))
                return false;
            return !_hasDownResponse || _downResponseAttacker == null;
        }

        /// <summary>The trigger's bull flees now; the rest of the herd is
        /// queued to follow after a short random stagger.</summary>
        private void StartHerdFleeServer(Vector3 threatPos, FleeCause cause,
            EnemyAI threatEnemy, GameNetcodeStuff.PlayerControllerB threatPlayer,
            bool includeSelf)
        {
            if (includeSelf)
            {
                // When this bull already has a queued flee, it is re-queued with its own due time.
                // QueueFleeServer keeps that time, so the newer threat details replace the old
                // ones without moving the start.
                if (_fleePending)
                {
                    QueueFleeServer(threatPos, cause, threatEnemy, threatPlayer,
                        _fleePendingTime);
                }
                else
                {
                    BeginFleeServer(threatPos, cause, threatEnemy, threatPlayer);
                }
            }
            Herd herd = _herd;
            if (herd == null)
                return;
            float now = Time.time;
            var list = herd.Members;
            for (int i = 0; i < list.Count; i++)
            {
                BeetleBullAI b = list[i];
                // Each eligible mate rolls its own 0 to 0.4 s stagger so the herd scatters
                // unevenly. A mate that is already queued keeps the earlier of its two due times.
                if (b == null || b == this || !b.IsLivingMemberOf(herd) || !b.CanStartFleeServer())
                    continue;
                b.QueueFleeServer(threatPos, cause, threatEnemy, threatPlayer,
                    now + b.BullRandom(0f, 0.4f));
            }
        }

        /// <summary>
        /// Keeps the earliest due time across calls, while the threat, cause, enemy and player
        /// always come from the latest call. Queued for 10.3 and then 10.1, the due time is 10.1; a
        /// later call for 10.4 leaves it at 10.1.
        /// </summary>
        private void QueueFleeServer(Vector3 threatPos, FleeCause cause,
            EnemyAI threatEnemy, GameNetcodeStuff.PlayerControllerB threatPlayer,
            float dueTime)
        {
            if (!_fleePending || dueTime < _fleePendingTime)
                _fleePendingTime = dueTime;
            _fleePending = true;
            _fleePendingThreat = threatPos;
            _fleePendingCause = cause;
            _fleePendingEnemy = threatEnemy;
            _fleePendingPlayer = threatPlayer;
        }

        private void BeginFleeServer(Vector3 threatPos, FleeCause cause,
            EnemyAI threatEnemy = null, GameNetcodeStuff.PlayerControllerB threatPlayer = null)
        {
            // The check is repeated here because queued flees reach this point later, when
            // conditions may have changed.
            if (!CanStartFleeServer())
                return;
            float now = Time.time;
            // A lying bull, or one within 1.5 s of starting to stand, cannot run yet. It is told
            // to stand and the flee is queued for _standUpStartTime plus 1.5 s, read after
            // StandUpServer.
            if (_lying.Value || (IsLyingServer && now < _standUpStartTime + 1.5f))
            {
                StandUpServer(reason: "flees");
                QueueFleeServer(threatPos, cause, threatEnemy, threatPlayer,
                    _standUpStartTime + 1.5f);
                return;
            }
            // The pending fields are cleared so TickFleeTimersServer does not start the same flee
            // a second time.
            _fleePending = false;
            _fleePendingEnemy = null;
            _fleePendingPlayer = null;
            _fleeThreatPosition = threatPos;
            _fleeThreatEnemy = threatEnemy;
            _fleeThreatPlayer = threatPlayer;
            // An already fleeing bull only refreshes its run. The end time becomes at least now
            // plus the last rolled duration and never shrinks: with 12 s, an end of 20 and now at
            // 15, it moves to 27.
            if (currentBehaviourStateIndex == 5)
            {
                _fleeCause = cause;
                _fleeEndTime = Mathf.Max(_fleeEndTime, now + _fleeSeconds);
                // When the current target lies closer to the new threat than the bull does, the
                // target is dropped and an immediate repick is allowed.
                if (_fleeTargetSet
                    && PlanarDistance(_fleeTarget, threatPos)
                    < PlanarDistance(transform.position, threatPos))
                {
                    _fleeTargetSet = false;
                    _nextFleePickTime = now;
                }
                return;
            }
            // A fresh flee first ends the trot burst, reaction, listen, moo echo, grudge and
            // grazing, so none of them keeps steering the bull during the run.
            CancelTrotBurstServer();
            if (_reaction != Reaction.None)
                EndReactionServer(resumeHerd: false, reason: "flees");
            _headLiftPending = false;
            if (_listenActive || IsListenStareKind(_listenKind.Value))
                EndListenServer(resumeHerd: false, reason: "flees");
            _mooEchoTime = -1f;
            DropGrudgeServer("flees");
            SetGrazing(false);
            StandStill();
            _fleeCause = cause;
            _fleeStartTime = now;
            // The run length is rolled between FleeSecondsMin and FleeSecondsMax and reused as the
            // extension when the flee is refreshed.
            _fleeSeconds = BullRandom(FleeSecondsMin, FleeSecondsMax);
            _fleeEndTime = now + _fleeSeconds;
            // With no target and the pick time set to now, the first TickFleeServer chooses a spot
            // at once.
            _fleeTargetSet = false;
            _nextFleePickTime = now;
            SetStateServer(5);
            // The bellow plays at most once every 6 s, however often flees begin.
            if (now >= _nextFleeBellowTime)
            {
                _nextFleeBellowTime = now + 6f;
                AmbientClientRpc((int)AmbientAction.FleeBellow);
            }
            Plugin.Log?.LogInfo($"[BeetleBull] bull {NetworkObjectId} (herd {FleeHerdIdServer()}) flees: "
                + $"{FleeCauseName(cause)} at {PlanarDistance(transform.position, threatPos):F1} m");
        }

        private void TickFleeTimersServer(float now)
        {
            // The pending fields are cleared before BeginFleeServer because that call may queue
            // the flee again, for example while the bull stands up.
            if (_fleePending && now >= _fleePendingTime)
            {
                EnemyAI enemy = _fleePendingEnemy;
                GameNetcodeStuff.PlayerControllerB player = _fleePendingPlayer;
                _fleePending = false;
                _fleePendingEnemy = null;
                _fleePendingPlayer = null;
                // The threat position is refreshed to where the followed enemy or player is now,
                // rather than where it was when queued.
                BeginFleeServer(FollowedThreatPosition(enemy, player, _fleePendingThreat),
                    _fleePendingCause, enemy, player);
            }
            /* A stun holds the pile past the run's own clock. */
            if (currentBehaviourStateIndex == 5 && now >= _fleeEndTime
                && !ObnoTec.Shared.EnemyStun.IsStunned(this))
            {
                EndFleeServer(now);
            }
        }

        /// <summary>Where the bull is running from right now: the followed
        /// enemy's position, else a living player's, else the last known
        /// spot.</summary>
        private static Vector3 FollowedThreatPosition(EnemyAI enemy,
            GameNetcodeStuff.PlayerControllerB player, Vector3 last)
        {
            if (enemy != null && !enemy.isEnemyDead)
                return enemy.transform.position;
            if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                return player.transform.position;
            return last;
        }

        /// <summary>
        /// Each tick follows the threat and decides whether to pick a new flee spot: when the
        /// current spot is used up, or sooner when the threat is within 8 m.
        /// </summary>
        private void TickFleeServer()
        {
            float now = Time.time;
            SetGrazing(false);
            _fleeThreatPosition = FollowedThreatPosition(_fleeThreatEnemy,
                _fleeThreatPlayer, _fleeThreatPosition);
            // While lying or busy with an ambient action, the bull stops and waits without
            // picking.
            if (IsLyingServer || now < _ambientBusyUntil)
            {
                if (_moving)
                    StandStill();
                return;
            }
            bool close = PlanarDistance(transform.position, _fleeThreatPosition)
                         < 8f;
            // A new spot is needed when none is set, when the agent has stopped or arrived, or
            // when the current trip has lasted over 30 s.
            bool needsSpot = !_fleeTargetSet || !_moving || ReachedMoveTarget()
                             || now - _moveStartTime > 30f;
            if (!needsSpot && !close)
                return;
            if (now < _nextFleePickTime)
                return;
            // Picks are throttled to once every 2 s, and a failed pick also waits the full 2 s.
            _nextFleePickTime = now + 2f;
            if (!TryPickFleeSpotServer(out Vector3 spot))
            {
                // On failure the bull stops only if it had no usable spot; a close-threat repick
                // that fails keeps the current run.
                if (needsSpot)
                {
                    _fleeTargetSet = false;
                    StandStill();
                }
                if (DebugLogsEnabled)
                {
                    Dbg($"#{NetworkObjectId}: no flee spot away from the threat "
                        + $"{PlanarDistance(transform.position, _fleeThreatPosition):0.0} m off; "
                        + $"{(needsSpot ? "stands" : "keeps its spot")}.");
                }
                return;
            }
            _moving = false;
            MoveTo(spot, 0f, MotionTier.Trot);
            // The target counts as set only if MoveTo started moving. _moveTarget is stored so
            // BeginFleeServer can later compare it with a new threat's position.
            _fleeTargetSet = _moving;
            _fleeTarget = _moveTarget;
            if (DebugLogsEnabled)
            {
                Dbg(_moving
                    ? $"#{NetworkObjectId}: flees ({FleeCauseName(_fleeCause)}) at the trot to "
                      + $"{spot}, {PlanarDistance(transform.position, spot):0.0} m off and "
                      + $"{PlanarDistance(spot, _fleeThreatPosition):0.0} m from the threat, "
                      + $"{_fleeEndTime - Time.time:0} s left."
                    : $"#{NetworkObjectId}: flee spot {spot} has no NavMesh; stands.");
            }
        }

        /// <summary>
        /// Makes up to 6 tries at random points 18 to 30 m off, within 35 degrees either side of
        /// the direction away from the threat. The first try that is fault-free and routed is
        /// returned at once; rejected tries are offered as fallbacks.
        /// </summary>
        private bool TryPickFleeSpotServer(out Vector3 spot)
        {
            spot = Vector3.zero;
            Vector3 pos = transform.position;
            Vector3 threat = _fleeThreatPosition;
            Vector3 away = pos - threat;
            away.y = 0f;
            // When the threat sits on the bull (within 0.1 m), the bull runs the way it faces.
            if (away.sqrMagnitude < 0.01f)
                away = FlatForward();
            // Yaw is measured from +Z toward +X to match Quaternion.Euler. An away vector of
            // (1,0,0) gives 90 degrees, which rotates forward back to (1,0,0).
            float awayYaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            var fallback = new GrazeFallback();
            for (int tries = 0; tries < 6; tries++)
            {
                float yaw = awayYaw + BullRandom(-35f, 35f);
                float ring = BullRandom(18f, 30f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f)
                              * Vector3.forward;
                Vector3 raw = pos
                    + dir * ring;
                ClearanceFault fault = MeasureClearPoint(raw, 3f,
                    out Vector3 candidate, out float clearance);
                // Points with no NavMesh nearby or blocked by a probe are discarded outright;
                // other faults may still serve as fallbacks.
                if (fault == ClearanceFault.NoNavMesh || fault == ClearanceFault.Probe)
                    continue;
                if (clearance < 0.9f || !IsClearOfGrazeExclusions(candidate))
                    continue;
                PathIsClear(pos, candidate, out float pathClearance, out bool routed);
                // The usable width is the narrower of the spot's own clearance and the clearance
                // along the path to it.
                float walkable = Mathf.Min(clearance, pathClearance);
                if (walkable < 0.9f)
                    continue;
                if (fault == ClearanceFault.None && routed)
                {
                    spot = candidate;
                    return true;
                }
                fallback.Offer(candidate, routed, accepted: false, walkable,
                    PlanarDistance(candidate, threat));
            }
            // After the loop, a fallback marked Complete is taken first, then a graze spot chosen
            // away from the threat, and only then any fallback at all.
            if (fallback.Has && fallback.Complete)
            {
                spot = fallback.Point;
                return true;
            }
            var avoid = new GrazeAvoid(GrazeAvoidKind.FromThreat, threat, pos);
            if (TryPickGrazeSpot(in avoid, out spot))
                return true;
            if (!fallback.Has)
                return false;
            spot = fallback.Point;
            return true;
        }

        private void EndFleeServer(float now)
        {
            float fled = now - _fleeStartTime;
            // The flee references and target are cleared before grazing begins, so the graze logic
            // starts without leftover threat state.
            ClearFleeServer();
            BeginGrazeServer();
            Plugin.Log?.LogInfo($"[BeetleBull] bull {NetworkObjectId} (herd {FleeHerdIdServer()}) "
                                + $"calmed after {fled:F0} s, regrouping");
        }

        private void ClearFleeServer()
        {
            _fleePending = false;
            _fleePendingEnemy = null;
            _fleePendingPlayer = null;
            _fleeThreatEnemy = null;
            _fleeThreatPlayer = null;
            _fleeTargetSet = false;
        }

        /// <summary>
        /// 0 stands for having no herd in the log lines.
        /// </summary>
        private int FleeHerdIdServer() => _herd == null ? 0 : _herd.Id;

        /// <summary>
        /// Causes without a listed name are logged by their enum name.
        /// </summary>
        private static string FleeCauseName(FleeCause cause) =>
            cause switch
            {
                FleeCause.Damage => "damage",
                FleeCause.HitMate => "hit-mate",
                FleeCause.Predator => "predator",
                FleeCause.Hostile => "hostile",
                FleeCause.Noise => "noise",
                FleeCause.Gunshot => "gunshot",
                FleeCause.Explosion => "explosion",
                FleeCause.Sprint => "sprint",
                _ => cause.ToString(),
            };

        private void TickThreatScanServer(float now)
        {
            if (now < _nextThreatScanTime)
                return;
            // The next scan time is set before the flee check, so a bull that cannot flee still
            // scans only every 0.8 to 1.2 s.
            _nextThreatScanTime = now + BullRandom(0.8f, 1.2f);
            if (!CanStartFleeServer())
                return;
            EnemyAI threat = FindSightedThreatServer(out FleeCause cause);
            if (threat != null)
            {
                // The threat's position is taken at detection, and BeginFleeServer follows the
                // enemy from then on.
                StartHerdFleeServer(threat.transform.position, cause, threat,
                    threatPlayer: null, includeSelf: true);
            }
        }

        /// <summary>The nearest living enemy the bull has line-of-sight to:
        /// a predator within PredatorRange when predator awareness is on,
        /// else a hostile enemy within HostileRange. Other bulls are never
        /// threats.</summary>
        private EnemyAI FindSightedThreatServer(out FleeCause cause)
        {
            cause = FleeCause.Hostile;
            RoundManager round = RoundManager.Instance;
            StartOfRound start = StartOfRound.Instance;
            if (round == null || start == null || round.SpawnedEnemies == null)
                return null;
            bool predatorScan = PredatorAwareness;
            // Ranges are compared squared to avoid square roots. The predator range is 0 when
            // predator awareness is off.
            float predatorRangeSq = predatorScan ? PredatorRange * PredatorRange : 0f;
            float hostileRange = HostileRange;
            float hostileRangeSq = hostileRange * hostileRange;
            // With both checks turned off, nothing can count as a threat.
            if (!predatorScan && hostileRange <= 0f)
                return null;
            var enemies = round.SpawnedEnemies;
            Vector3 pos = transform.position;
            // Without an eye transform, the bull looks from 2.6 m above its root.
            Vector3 eyePos = eye != null ? eye.position : pos + Vector3.up * 2.6f;
            float best = float.MaxValue;
            EnemyAI threat = null;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI e = enemies[i];
                if (e == null || e.isEnemyDead || e is BeetleBullAI)
                    continue;
                float sqr = (e.transform.position - pos).sqrMagnitude;
                // Enemies no closer than the best match so far are skipped, so the loop ends with
                // the nearest qualifying enemy.
                if (sqr >= best)
                    continue;
                // The predator test comes first. An enemy outside the predator range, or not a
                // predator, must still pass the hostile range and hostility test.
                bool isPredator = predatorScan && sqr <= predatorRangeSq && IsPredator(e);
                if (!isPredator
                    && (hostileRange <= 0f || sqr > hostileRangeSq || !IsHostileEnemy(e)))
                {
                    continue;
                }
                Vector3 mark = e.eye != null
                    ? e.eye.position
                    : e.transform.position + Vector3.up * 1.5f;
                // A hit on the line between the two eyes means the view is blocked, so that enemy
                // is ignored.
                if (Physics.Linecast(eyePos, mark, start.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                threat = e;
                best = sqr;
                cause = isPredator ? FleeCause.Predator : FleeCause.Hostile;
            }
            return threat;
        }

        /// <summary>
        /// Exactly these three enemy classes count as predators.
        /// </summary>
        private static bool IsPredator(EnemyAI enemy) =>
            enemy is MouthDogAI || enemy is RadMechAI || enemy is ForestGiantAI;

        /// <summary>Any enemy that is not a daytime enemy, or a daytime
        /// enemy the config names as hostile.</summary>
        private static bool IsHostileEnemy(EnemyAI enemy)
        {
            EnemyType type = enemy.enemyType;
            // An enemy with no type is never hostile.
            if (type == null)
                return false;
            return !type.isDaytimeEnemy
                   || (Plugin.ModConfig != null && Plugin.ModConfig.IsHostileEnemyName(type.enemyName));
        }

        /// <summary>The attack's direction: the nearest living enemy, else
        /// behind the bull.</summary>
        private EnemyAI FindDamageThreatServer(out Vector3 threat)
        {
            Vector3 pos = transform.position;
            // With no enemy near, the threat is placed 2 m behind the bull.
            threat = pos - FlatForward() * 2f;
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
                return null;
            var enemies = round.SpawnedEnemies;
            // 400 is 20 m squared, so only enemies within 20 m are considered. Because the
            // comparison is strictly greater, an enemy at an equal distance replaces the current
            // one.
            float best = 400f;
            EnemyAI closest = null;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI e = enemies[i];
                if (e == null || e.isEnemyDead || e is BeetleBullAI)
                    continue;
                float sqr = (e.transform.position - pos).sqrMagnitude;
                if (sqr > best)
                    continue;
                best = sqr;
                closest = e;
            }
            if (closest != null)
                threat = closest.transform.position;
            return closest;
        }

        /// <summary>
        /// Returns true whenever the noise qualifies, even if the bull cannot flee at that moment;
        /// this separates qualifying noises from ignored ones.
        /// </summary>
        private bool TryLoudNoiseFleeServer(Vector3 position, float loudness, int noiseID)
        {
            float range = LoudNoiseRange;
            // Noise IDs 6 and 7 are never treated as loud, nor are noises below LoudNoiseLoudness
            // or any noise when the range is 0 or less.
            if (range <= 0f || noiseID == 7 || noiseID == 6
                || loudness < LoudNoiseLoudness)
            {
                return false;
            }
            // The range test is a full 3D distance. Noises that IsHerdNoiseServer attributes to
            // the herd are ignored.
            if (Vector3.Distance(transform.position, position) > range || IsHerdNoiseServer(position))
                return false;
            if (CanStartFleeServer())
                StartHerdFleeServer(position, FleeCause.Noise, null, null, includeSelf: true);
            return true;
        }

        /// <summary>
        /// Visits every bull in every herd and starts a herd flee from each server-side bull within
        /// range that can flee. A mate already queued by an earlier bull in the loop re-enters
        /// StartHerdFleeServer with its queued due time, so it keeps its stagger.
        /// </summary>
        internal static void OnLoudNoiseServer(Vector3 position, float range, FleeCause cause)
        {
            float rangeSq = range * range;
            for (int h = 0; h < Herds.Count; h++)
            {
                var list = Herds[h].Members;
                for (int i = 0; i < list.Count; i++)
                {
                    BeetleBullAI b = list[i];
                    if (b == null || !b.IsServer || !b.CanStartFleeServer())
                        continue;
                    if ((b.transform.position - position).sqrMagnitude > rangeSq)
                        continue;
                    b.StartHerdFleeServer(position, cause, null, null, includeSelf: true);
                }
            }
        }

        private void TickEveningServer(float now, bool night, BeetleBullAI leader)
        {
            // By day the evening state is reset, so the next night starts fresh.
            if (!night)
            {
                _eveningStarted = false;
                _eveningMooPending = false;
                return;
            }
            // With the huddle option off, the night is marked as started without a moo.
            if (!EveningHuddle)
            {
                _eveningStarted = true;
                _eveningMooPending = false;
                return;
            }
            // On the first night tick, one moo is scheduled 0.5 to 3 s ahead.
            if (!_eveningStarted)
            {
                _eveningStarted = true;
                _eveningMooPending = true;
                _eveningMooTime = now + Random.Range(0.5f, 3f);
            }
            // The moo waits until the bull has no reaction, no herd mate is fleeing and the clip
            // actually plays. Until then it is retried on every tick.
            if (_eveningMooPending && now >= _eveningMooTime
                && _reaction == Reaction.None
                && !HerdFleeingServer() && TryPlayReactionClipServer(AmbientAction.Moo))
            {
                _eveningMooPending = false;
                if (DebugLogsEnabled)
                    Dbg($"#{NetworkObjectId}: evening moo.");
            }
            // Followers turn toward the leader at up to 90 degrees per second, scaled by the frame
            // time.
            if (leader != this && CanFaceLeaderServer(now))
                FaceTowards(leader.transform.position, 90f * Time.deltaTime);
        }

        private bool CanFaceLeaderServer(float now)
        {
            // Facing the leader requires a fully idle follower: state 0, not stunned, not lying,
            // not busy, not moving, settled, not listening, no reaction and no herd flee.
            return currentBehaviourStateIndex == 0
                   && !ObnoTec.Shared.EnemyStun.IsStunned(this)
                   && !IsLyingServer
                   && now >= _ambientBusyUntil
                   && !_moving
                   && _followerSettled
                   && !_listenActive
                   && _reaction == Reaction.None
                   && !HerdFleeingServer();
        }

        /// <summary>
        /// A follower trots along only while the leader trots with no reaction, and only when it is
        /// more than 6 m away or already trotting. At 4 m while walking, it keeps walking.
        /// </summary>
        private bool FollowsTrottingLeaderServer(BeetleBullAI leader, float distance)
        {
            if (!leader._moving || leader._agentTier != MotionTier.Trot
                || leader._reaction != Reaction.None)
                return false;
            return distance > 6f
                || (_moving && _agentTier == MotionTier.Trot);
        }

        /// <summary>
        /// The morning flag is used up by the first trip, which is always a trot. Later trips
        /// longer than RompMinDistance trot with probability RompChance, and all others walk.
        /// </summary>
        private MotionTier PickGrazeTripTierServer(Vector3 spot)
        {
            float trip = PlanarDistance(transform.position, spot);
            if (_morningTrot)
            {
                _morningTrot = false;
                if (DebugLogsEnabled)
                    Dbg($"#{NetworkObjectId}: herd {_herd?.Id}'s first trip of the day, {trip:0.0} m at the trot.");
                return MotionTier.Trot;
            }
            if (trip > RompMinDistance && Random.value < RompChance)
            {
                if (DebugLogsEnabled)
                    Dbg($"#{NetworkObjectId}: herd {_herd?.Id} romps, {trip:0.0} m at the trot.");
                return MotionTier.Trot;
            }
            return MotionTier.Walk;
        }

        private void TickMorningServer(bool night, BeetleBullAI leader)
        {
            // The morning flag is raised only on a night-to-day change, and only the leader keeps
            // it.
            if (_wasNight && !night)
                _morningTrot = true;
            _wasNight = night;
            if (leader != this)
                _morningTrot = false;
        }

        private void QueueTrotBurstRollServer(float time)
        {
            _burstRollPending = true;
            _burstRollTime = time;
        }

        private void CancelTrotBurstServer()
        {
            // Hits and flees cancel the social ambient, any pending burst roll and a running trot
            // burst.
            CancelSocialAmbientServer("hit or flee");
            _burstRollPending = false;
            if (_reaction == Reaction.TrotBurst)
                EndReactionServer(resumeHerd: true, reason: "hit");
        }

        private void TryStartTrotBurstServer(float now, bool night, BeetleBullAI leader)
        {
            float chance = TrotBurstChance;
            // No burst happens at night, for the leader, during the cooldown or when the chance is
            // 0 or less.
            if (chance <= 0f || night || leader == this || now < _nextTrotBurstTime)
                return;
            if (!CanReactServer() || _reaction != Reaction.None || _moving
                || _separating || now < _ambientBusyUntil)
            {
                return;
            }
            if (_hasDownResponse)
                return;
            if (_herd != null && _herd.Migrating)
                return;
            // The leader must be in state 0, and the follower's agent must be enabled and on the
            // NavMesh.
            if (leader.currentBehaviourStateIndex != 0
                || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }
            if (Random.value >= chance)
                return;
            Vector3 pos = transform.position;
            // The base heading is the bull's yaw plus or minus 45 degrees. The four tries go
            // ahead, right, left and back from it, each 6 to 10 m out.
            float roll = transform.eulerAngles.y + Random.Range(-45f, 45f);
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float offset = attempt switch
                {
                    1 => 90f,
                    2 => -90f,
                    3 => 180f,
                    _ => 0f,
                };
                Vector3 goal = pos
                    + Quaternion.Euler(0f, roll + offset, 0f) * Vector3.forward
                    * Random.Range(6f, 10f);
                if (!TryClearTripServer(goal, 2f, checkPath: true,
                        out Vector3 resolved, out string why))
                {
                    if (DebugLogsEnabled)
                        Dbg($"#{NetworkObjectId}: trot burst try {goal} refused ({why}).");
                    continue;
                }
                // The resolved point must lie outside the exclusions and at least 4 m away, or the
                // burst would look like a shuffle.
                if (!IsClearOfGrazeExclusions(resolved)
                    || PlanarDistance(pos, resolved) < 4f)
                {
                    continue;
                }
                // The reaction is set before MoveTo. If the move does not start, the reaction is
                // cleared directly without EndReactionServer and the next direction is tried.
                BeginReactionServer(Reaction.TrotBurst, 6f, resolved);
                _moving = false;
                MoveTo(resolved, 0f, MotionTier.Trot);
                if (!_moving)
                {
                    _reaction = Reaction.None;
                    continue;
                }
                // The 30 s cooldown applies only after a started burst; a failed attempt leaves
                // the timer unchanged so a later tick may roll again.
                _nextTrotBurstTime = now + 30f;
                if (DebugLogsEnabled)
                {
                    Dbg($"#{NetworkObjectId}: romps, trotting "
                        + $"{PlanarDistance(pos, resolved):0.0} m off before it rejoins its place.");
                }
                return;
            }
            if (DebugLogsEnabled)
                Dbg($"#{NetworkObjectId}: no clear NavMesh for a trot burst; stays.");
        }

        private Vector3 ClampOutsideGrazeExclusions(Vector3 from, Vector3 target)
        {
            // Pushes the target out of the ship circle (30 m) and the main-entrance circle (20 m).
            // Two passes are made because leaving one circle can land inside the other; if neither
            // pass clears the point, the start position is returned.
            if (IsClearOfGrazeExclusions(target))
                return target;
            Vector3 p = target;
            for (int i = 0; i < 2; i++)
            {
                if (_hasShipPosition)
                    p = ClampOutsideCircle(from, p, _shipPosition, 30f);
                if (_hasMainEntrance)
                    p = ClampOutsideCircle(from, p, _mainEntrancePosition, 20f);
                if (IsClearOfGrazeExclusions(p))
                    return p;
            }
            return from;
        }

        private static Vector3 ClampOutsideCircle(Vector3 from, Vector3 target,
            Vector3 centre, float radius)
        {
            // Targets already outside the radius are returned unchanged. Pushed points land on a
            // boundary 1 m beyond the radius.
            if ((target - centre).sqrMagnitude >= radius * radius)
                return target;
            float boundary = radius + 1f;
            float ox = from.x - centre.x, oz = from.z - centre.z;
            float fromSq = ox * ox + oz * oz;
            // From outside the boundary, the move is cut where the segment first meets the
            // boundary, using the smaller root of |o + t·d|² = boundary². With the centre at the
            // origin, radius 30, from (50,0) and target (0,0): a 2500, b -5000, c 1539, root 3100,
            // t 0.38, giving x = 31.
            if (fromSq >= boundary * boundary)
            {
                float dx = target.x - from.x, dz = target.z - from.z;
                float a = dx * dx + dz * dz;
                float b = 2f * (ox * dx + oz * dz);
                float c = fromSq - boundary * boundary;
                float disc = b * b - 4f * a * c;
                // A zero-length move or a segment that never reaches the boundary keeps the bull
                // where it is.
                if (a < 0.0001f || disc < 0f)
                    return from;
                float t = Mathf.Clamp01((-b - Mathf.Sqrt(disc)) / (2f * a));
                return from + (target - from) * t;
            }
            // A start between the radius and the boundary is already outside the circle, so it is
            // returned as the result.
            if ((from - centre).sqrMagnitude >= radius * radius)
                return from;
            // From inside the circle, the target is pushed out radially onto the boundary. A
            // target at the centre uses the start's direction instead, and +Z is used when both
            // sit at the centre. The target's height is kept.
            float ex = target.x - centre.x, ez = target.z - centre.z;
            float len = Mathf.Sqrt(ex * ex + ez * ez);
            if (len < 0.01f)
            {
                ex = ox; ez = oz;
                len = Mathf.Sqrt(fromSq);
                if (len < 0.01f)
                {
                    ex = 0f; ez = 1f; len = 1f;
                }
            }
            return new Vector3(centre.x + ex / len * boundary,
                target.y, centre.z + ez / len * boundary);
        }

        /// <summary>
        /// Runs on each client. It plays clacks on a timer only while the sparring flag is on, the
        /// Animator has no sparring parameter, and the bull is alive, unstunned and in state 0.
        /// </summary>
        private void TickSparringClacksLocal()
        {
            if (!_sparring.Value || _hasSparringParameter || isEnemyDead
                || ObnoTec.Shared.EnemyStun.IsStunned(this)
                || currentBehaviourStateIndex != 0)
            {
                _sparClacking = false;
                return;
            }
            float now = Time.time;
            // When sparring starts, the first clack is delayed 0.9 to 1.5 s; later clacks repeat
            // at the same random spacing.
            if (!_sparClacking)
            {
                _sparClacking = true;
                _nextSparClackTime = now + Random.Range(
                    0.9f, 1.5f);
            }
            if (now < _nextSparClackTime)
                return;
            OnSparClackEvent();
            _nextSparClackTime = now + Random.Range(
                0.9f, 1.5f);
        }
    }
}
