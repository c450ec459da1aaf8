/*
 * Runs the visible-sighting phase. Each tick the creature stands still facing the target,
 * refreshes cached perception flags on a throttle and then tests its exit conditions in a fixed
 * order. Any exit goes through EndSighting, which starts a single exit coroutine guarded by
 * _isEndingSighting. That coroutine vanishes the creature, with an optional sideways dodge for
 * seen Long or Medium sightings. CompleteSightingTransition then picks the next phase: a retry of
 * the same stage if the sighting went unseen, otherwise a step from Long to Medium to Short, and
 * after a seen Short sighting the pre-attack delay. The static helpers supply per-stage distances,
 * timeouts and volumes.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI
    {
        private void TickSightingVisible(float deltaTime)
        {
            PlayerControllerB target = RequireStalkTarget();
            if (target == null)
            {
                // When the gap can be held the sighting still ends cleanly through EndSighting
                // instead of restarting the whole stalk cycle.
                if (HoldStalkThroughTargetGap())
                {
                    EndSighting("target briefly untargetable");
                }
                else
                {
                    RestartStalkCycle("target lost while visible");
                }
                return;
            }

            // Once an exit coroutine owns the creature, the tick leaves it alone.
            if (_isEndingSighting)
            {
                return;
            }

            StopAgent();
            FaceTargetForStalking(target);
            GetStageParameters(_stage, out float minDistance, out float maxDistance, out float stareSeconds, out float lookAwayExitDistance);
            stareSeconds = Mathf.Max(SightingMinimumStareSeconds, stareSeconds);
            float distance = Vector3.Distance(transform.position, target.transform.position);
            // The approach radius is the larger of the stage's look-away distance and the
            // presentation-specific radius.
            float exitDistance = Mathf.Max(lookAwayExitDistance, GetApproachExitDistance(_pendingPresentation, _stage, minDistance, maxDistance));
            // Perception is re-sampled only when due; between samples the cached flags from the
            // last check drive every decision below.
            if (PerceptionDue())
            {
                _perceivedTargetSees = TargetSeesCreature(target);
                _perceivedByOtherPlayer = NonTargetPlayerSeesCreature(target);
                // Short stalks and sightings already seen count as in line of sight without a
                // raycast.
                _perceivedLineOfSight = _stage == SightingStage.Short
                    || _sightingFirstSeenAt >= 0f
                    || HasClearLineOfSight(GetCreatureFocusPoint(), GetPlayerFocusPoint(target), target.transform);
            }
            // Sight by the target is ignored until the presentation is ready, so seeing the
            // creature mid-setup does not start the stare timer.
            bool targetSeesCreature = Time.time >= _presentationReadyAt && _perceivedTargetSees;
            // The first-seen time and distance are recorded once and serve as the baseline for the
            // hold timer and the "moved closer" test.
            if (targetSeesCreature && _sightingFirstSeenAt < 0f)
            {
                _sightingFirstSeenAt = Time.time;
                _sightingSeenDistance = distance;
            }
            // Short stalks wait briefly for a fair reveal but are not abandoned merely because
            // someone walks directly at the dead-end. The player has simply caught the ambush early.
            if ((_stage != SightingStage.Short || _sightingFirstSeenAt >= 0f)
                && TryGetClosestLivingPlayer(out _, out float closestPlayerDistance)
                && closestPlayerDistance <= exitDistance)
            {
                EndSighting("player too close");
                return;
            }

            if (_perceivedByOtherPlayer)
            {
                EndSighting("seen by another player");
                return;
            }

            if (targetSeesCreature)
            {
                // This ends once the target is more than SightingSeenCloseThreshold nearer than
                // when first seen; first seen at 20 m gives a cutoff of 20 minus that threshold.
                if (distance < _sightingSeenDistance - SightingSeenCloseThreshold)
                {
                    EndSighting("target moved closer");
                    return;
                }

                if (Time.time - _sightingFirstSeenAt >= Mathf.Max(SightingMinimumStareSeconds, stareSeconds))
                {
                    EndSighting("hold complete");
                }

                return;
            }

            // After the target looks away, the hold keeps counting from the first sighting rather
            // than restarting.
            if (_sightingFirstSeenAt >= 0f)
            {
                if (Time.time - _sightingFirstSeenAt >= stareSeconds)
                {
                    EndSighting("hold complete after look-away");
                }

                return;
            }

            // Unseen Long and Medium sightings track when line of sight was lost; -1 means it is
            // currently held.
            if (_stage != SightingStage.Short)
            {
                if (_perceivedLineOfSight)
                {
                    _losLostSince = -1f;
                }
                else if (_losLostSince < 0f)
                {
                    _losLostSince = Time.time;
                }

                // Line of sight can dip briefly. Retain it through the grace window before
                // invalidating a long/medium reveal position.
                if ((_losLostSince >= 0f && Time.time - _losLostSince > WatchLosGraceSeconds)
                    || distance > maxDistance * 1.35f)
                {
                    // Drifting beyond 1.35 times the stage's max distance also ends it; a max of
                    // 30 gives a cutoff of 40.5.
                    EndSighting("watch position became bad");
                    return;
                }
            }
            else if (Time.time >= _nextActionTime)
            {
                // For Short stalks, the corner path check is throttled to once every
                // 0.75 seconds.
                _nextActionTime = Time.time + 0.75f;
                // HasShortCompletePath is called with 22 as its third argument; a false result
                // ends the sighting.
                if (!HasShortCompletePath(transform.position, target.transform.position, 22f))
                {
                    EndSighting("target left the corner area");
                    return;
                }
            }

            // Only unseen sightings reach this, since every seen branch returned above; the time
            // counts from entering the phase, 7.5 s for HallwayEnd and 4.5 s for others.
            if (Time.time - _phaseEnteredAt > GetUnseenPresentationTimeout(_pendingPresentation))
            {
                EndSighting("sighting timed out");
            }
        }

        private void EndSighting(string reason)
        {
            // Repeated exit requests during one exit are ignored, so only one exit coroutine runs.
            if (_isEndingSighting)
            {
                return;
            }

            _sightingExitRoutine = StartCoroutine(EndSightingRoutine(reason));
        }

        private IEnumerator EndSightingRoutine(string reason)
        {
            // The coroutine's first part runs inside StartCoroutine, so the flag is already set
            // when EndSighting returns and the tick's guard takes effect.
            _isEndingSighting = true;
            // Whether the sighting was seen is fixed here and decides both the exit style and the
            // next phase.
            bool wasSeen = _sightingFirstSeenAt >= 0f;
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] {_stage}/{_pendingPresentation} sighting ending ({reason}); seen={wasSeen}.");
            }

            if (target != null)
            {
                FaceTargetForStalking(target);
            }

            if (!wasSeen && _stage == SightingStage.Short)
            {
                // A short sighting that was never seen vanishes at once and is retried.
                VanishServer(false, 0f);
                // Flags and handle are cleared before the transition so the next phase starts
                // without a stale exit in progress.
                _isEndingSighting = false;
                _sightingExitRoutine = null;
                CompleteSightingTransition(wasSeen);
                yield break;
            }

            Vector3 dodgeDestination = Vector3.zero;
            int dodgeAnimation = AnimDodgeBackward;
            // The dodge runs only when a dodge is rolled and a destination is found; otherwise the
            // creature stops and vanishes in place.
            if (ShouldAttemptDodgeExit(target) && TryFindDodgeExitDestination(target, out dodgeDestination, out dodgeAnimation))
            {
                PlayAnimationServer(dodgeAnimation, 0.04f, 0f);
                // The dodge speed has a floor of 7.5; an AttackSpeed of 8 gives 9.5.
                MoveAgentTo(dodgeDestination, Mathf.Max(7.5f, AttackSpeed + 1.5f), 0.15f, false);
                yield return new WaitForSeconds(ExitDodgeVisibleSeconds);
                // The creature stays visible for the dodge time, turns camouflaged, then after
                // 0.26 s snaps onto the navmesh within 2 units of the goal.
                VanishServer(true, ExitDodgeCamoSeconds);
                float dodgeSeconds = 0.26f;
                yield return new WaitForSeconds(Mathf.Max(0.05f, dodgeSeconds));
                if (TrySampleNavPosition(dodgeDestination, 2f, out Vector3 settledPosition))
                {
                    MoveRootTo(settledPosition, transform.rotation);
                }
            }
            else
            {
                StopAgent();
                yield return new WaitForSeconds(0.08f);
                VanishServer(true, null);
                // The vanish flicker is given at least 0.12 s before the phase changes.
                yield return new WaitForSeconds(Mathf.Max(0.12f, VanishFlickerSeconds));
            }

            _isEndingSighting = false;
            _sightingExitRoutine = null;
            CompleteSightingTransition(wasSeen);
        }

        private void CompleteSightingTransition(bool wasSeen)
        {
            // An unseen sighting keeps its stage and waits a retry delay before trying again.
            if (!wasSeen)
            {
                EnterPhase(StateHiddenBetweenSightings);
                _nextActionTime = Time.time + Random.Range(SightingRetryMin, SightingRetryMax);
                return;
            }

            if (_stage == SightingStage.Short)
            {
                EnterPhase(StateHiddenPreAttackDelay);
                _nextActionTime = Time.time + Random.Range(AttackDelayMin, AttackDelayMax);
            }
            else
            {
                // A seen Long becomes Medium and a seen Medium becomes Short; Short is handled
                // above.
                _stage = _stage == SightingStage.Long ? SightingStage.Medium : SightingStage.Short;
                EnterPhase(StateHiddenBetweenSightings);
                _nextActionTime = Time.time + Random.Range(SightingIntervalMin, SightingIntervalMax);
            }
        }

        private int ChooseSightingIntroAnimation()
        {
            return AnimWeaveFear;
        }

        private float GetSightingIntroNormalizedTime()
        {
            // Closer stages start the intro animation later into its clip: 0.08, then 0.12, then
            // 0.16.
            return _stage switch
            {
                SightingStage.Long => 0.08f,
                SightingStage.Medium => 0.12f,
                _ => 0.16f
            };
        }

        private void PlayStalkingRevealSoundServer(PlayerControllerB target)
        {
            if (!IsServer || target == null)
            {
                return;
            }

            // A random stinger clip is picked, or -1 when none exist, in which case only the
            // directional cue below plays.
            int clip = spotClips != null && spotClips.Length > 0 ? Random.Range(0, spotClips.Length) : -1;
            if (clip >= 0)
            {
                float volume = GetSpotStingerVolume(clip);
                // The stinger is placed 1.1 units above the target's feet, so it sounds at the
                // target's head.
                Vector3 stingerPosition = target.transform.position + Vector3.up * 1.1f;
                if (CanSendRpc)
                {
                    PlayStalkingRevealSoundClientRpc(clip, stingerPosition, volume);
                }
                else
                {
                    PlayStalkingRevealSoundLocal(clip, stingerPosition, volume);
                }
            }

            // The cue gets louder as stages close in: 0.48 for Long, 0.62 for Medium, 0.78 for
            // Short.
            PlayDirectionalCamoCueServer(_stage == SightingStage.Short ? 0.78f : _stage == SightingStage.Medium ? 0.62f : 0.48f);
        }

        private static float GetSpotStingerVolume(int clipIndex)
        {
            // Per-clip volume levels; any index past 2 falls back to 0.85.
            return clipIndex switch
            {
                0 => 0.72f,
                1 => 1f,
                2 => 0.82f,
                _ => 0.85f
            };
        }

        private void PlayDirectionalCamoCueServer(float volume)
        {
            if (CanSendRpc)
            {
                // The volume is clamped to 0 to 1 on both the networked and local paths.
                PlayOneShotClientRpc(OneShotDirectionalCamo, Mathf.Clamp01(volume));
            }
            else
            {
                PlayOneShotLocal(OneShotDirectionalCamo, Mathf.Clamp01(volume));
            }
        }

        private static float GetUnseenPresentationTimeout(SightingPresentation presentation)
        {
            return presentation switch
            {
                SightingPresentation.HallwayEnd => 7.5f,
                _ => 4.5f
            };
        }

        /// <summary>
        /// Radius within which any living player ends the sighting. For example, a Long
        /// hallway-end sighting with minDistance 30 gives max(18, 19.5) = 19.5.
        /// </summary>
        private static float GetApproachExitDistance(SightingPresentation presentation, SightingStage stage, float minDistance, float maxDistance)
        {
            // HallwayEnd at Medium or Short uses max(10, 0.7 × minDistance); a min of 20 gives 14.
            if (presentation == SightingPresentation.HallwayEnd)
            {
                return stage == SightingStage.Long
                    ? Mathf.Max(18f, minDistance * 0.65f)
                    : Mathf.Max(10f, minDistance * 0.7f);
            }

            // DeadEndBehind ignores stage and distance.
            if (presentation == SightingPresentation.DeadEndBehind)
            {
                return 5.5f;
            }

            // Other presentations use a fixed 4.25 for Short, else max(6, half of minDistance); a
            // min of 20 gives 10.
            return stage == SightingStage.Short
                ? 4.25f
                : Mathf.Max(6f, minDistance * 0.5f);
        }

        private bool ShouldAttemptDodgeExit(PlayerControllerB target)
        {
            // Short, unseen or targetless sightings never dodge.
            if (target == null || _stage == SightingStage.Short || _sightingFirstSeenAt < 0f)
            {
                return false;
            }

            // Within 12 m of the target the creature never dodges.
            if (Vector3.Distance(transform.position, target.transform.position) < 12f)
            {
                return false;
            }

            float chance = _stage == SightingStage.Long ? LongSightingDodgeChance : MediumSightingDodgeChance;
            // Random.value lies in 0 to 1, so a chance of 0.4 dodges on about 40% of eligible
            // exits.
            return Random.value <= chance;
        }

        private bool TryFindDodgeExitDestination(PlayerControllerB target, out Vector3 destination, out int animationCode)
        {
            destination = Vector3.zero;
            animationCode = AnimDodgeBackward;
            if (target == null)
            {
                return false;
            }

            // The points, candidate directions and scores are all in the horizontal plane.
            Vector3 creature = transform.position;
            Vector3 targetPosition = GetPlayerFocusPoint(target);
            Vector3 side = transform.right;
            side.y = 0f;
            // Degenerate vectors fall back to world right and to the creature's backward
            // direction.
            side = side.sqrMagnitude > 0.001f ? side.normalized : Vector3.right;
            Vector3 outward = creature - targetPosition;
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.001f ? outward.normalized : -transform.forward;

            // Five candidates: left and right, both diagonals away from the target, and straight
            // away.
            Vector3[] directions =
            {
                side,
                -side,
                (side + outward).normalized,
                (-side + outward).normalized,
                outward
            };

            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 direction = directions[i];
                // A diagonal can collapse to near zero when side and outward cancel, so it is
                // skipped.
                if (direction.sqrMagnitude < 0.001f)
                {
                    continue;
                }

                // Each candidate lies 4.875 to 7.8 m out. It is snapped to the navmesh within 3.5
                // units and rejected if within 2.6 units of any player or if the path check fails.
                Vector3 candidate = creature + (direction.normalized * Random.Range(4.875f, 7.8f));
                if (!TrySampleNavPosition(candidate, 3.5f, out Vector3 sampled)
                    || TooCloseToAnyPlayer(sampled, 2.6f)
                    || !HasShortCompletePath(creature, sampled, 12f))
                {
                    continue;
                }

                Vector3 candidateSight = GetCandidateSightPoint(sampled);
                bool unseenAtCandidate = PlayerWouldSeePosition(target, candidateSight, RevealUnseenHalfAngle);
                bool currentlySeen = !HasClearLineOfSight(targetPosition, candidateSight, target.transform);
                // A candidate survives only when HasClearLineOfSight from the target's focus
                // returns false and PlayerWouldSeePosition returns false.
                if (!currentlySeen || unseenAtCandidate)
                {
                    continue;
                }

                float sideScore = Mathf.Abs(Vector3.Dot(direction.normalized, side));
                float distanceScore = Vector3.Distance(creature, sampled);
                // Every surviving candidate gets the same 2.5 bonus, so ranking comes from
                // sideways alignment ×4, distance ×0.25 and a 0–1 random term; a pure side move of
                // 6 m scores 8 plus up to 1.
                float score = (sideScore * 4f) + (distanceScore * 0.25f) + (currentlySeen ? 2.5f : 0f) + Random.Range(0f, 1f);
                if (score > bestScore)
                {
                    bestScore = score;
                    destination = sampled;
                    // The dodge direction is right when the move has a non-negative component
                    // along the creature's right, else left; the backward code remains only on
                    // failure.
                    animationCode = Vector3.Dot(direction.normalized, side) >= 0f ? AnimDodgeRight : AnimDodgeLeft;
                }
            }

            // The score stays at negative infinity only when every candidate was rejected.
            return !float.IsNegativeInfinity(bestScore);
        }
    }
}
