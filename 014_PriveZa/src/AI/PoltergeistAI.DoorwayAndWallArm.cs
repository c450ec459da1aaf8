/*
 * Plans and runs the poltergeist's moves through walls, plus the per-frame visuals that every
 * client derives from the networked transit record. Planning scores wall entry points in a ring
 * around the body, builds traversal, breach, doorway-face and wall-arm plans, and stores one
 * result and one reason string per pattern in arrays indexed by the pattern's byte value.
 * BeginGhostChoices has to run before EvaluateGhostChoice, because the Traverse case reads the
 * entry list that it fills. The doorway-face and wall-arm haunts run as coroutines. The
 * presentation ticks read _transit and time it against NetworkManager.ServerTime, so watchers see
 * the same arm, stare and dissolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Fills the caller's list with reachable wall entries near the body, sorted by ascending
        /// cost. The list is cleared first, so entries from an earlier call never survive. With no
        /// usable wall, the list ends up empty.
        /// </summary>
        private void CollectEntryOptions(List<WallPlan> entries)
        {
            entries.Clear();
            // In behaviour state 0 the heading is judged against the exploration destination; in
            // any other state it is judged against the ghost target.
            Vector3 toward = currentBehaviourStateIndex == 0
                ? ExplorationDestination() - transform.position
                : GhostTargetPosition - transform.position;
            // Flattened so the heading angle compares horizontal directions only.
            toward.y = 0f;
            // Keeps the ring offset in the range 0 to 15 degrees. For example, Time.time 100 gives
            // 5 degrees and Time.time 400 gives 20 % 15 = 5 degrees, so the twelve 30-degree rays
            // slowly sweep the gaps between them.
            float rotation = Time.time * 0.05f % 15f;
            Dictionary<Vector3, float> scores = new Dictionary<Vector3, float>();
            // Spread the wall scans around the ring; the rotating offset shifts the directions over time.
            for (int i = 0; i < 12; i++)
            {
                Vector3 direction = Quaternion.Euler(0f, i * 30f + rotation, 0f) * transform.forward;
                // Each ray starts at chest height and reaches at most 6 m.
                if (!TryFindPhaseSurface(transform.position + Vector3.up * PhaseChestHeight, direction, 6f,
                        out RaycastHit entry))
                    continue;
                // Drops the hit back down to foot level, so Entry lies in the same vertical frame
                // as the approach point.
                Vector3 wall = entry.point - Vector3.up * PhaseChestHeight;
                // A normal with |y| above 0.35 belongs to a floor, a ceiling or a steep slope
                // rather than a wall. Walls already carrying a recent penalty are skipped, and so
                // are walls with no walkable approach point.
                if (Mathf.Abs(entry.normal.y) > 0.35f
                    || RecentGhostWallPenalty(new GhostSurface { Point = wall, Normal = entry.normal }) > 0f
                    || !TryWallApproachPoint(wall, entry.normal, out Vector3 approach, out float moveCost, true))
                    continue;
                // Treats a hit within 1 m of a kept entry, with normals more than about 37 degrees
                // alike (dot above 0.8), as the same wall face. The first one found is kept.
                if (entries.Exists(p => Vector3.Distance(p.Entry, wall) < 1f
                    && Vector3.Dot(p.EntryNormal, entry.normal) > 0.8f))
                    continue;
                float heading = Vector3.Angle(toward, approach - transform.position);
                // Cost is the move cost plus 0.025 per degree of heading error. For example, move
                // cost 3 with the approach 90 degrees off the desired heading gives 3 + 2.25 =
                // 5.25.
                scores[wall] = moveCost + heading * 0.025f
                    + RecentGhostWallPenalty(new GhostSurface { Point = wall, Normal = entry.normal });
                entries.Add(new WallPlan { Approach = approach, Entry = wall, EntryNormal = entry.normal });
            }
            // Sorts in ascending order, so the cheapest entry comes first. The sort looks up each
            // score by Entry point, which is why the dictionary is keyed on it.
            entries.Sort((a, b) => scores[a.Entry].CompareTo(scores[b.Entry]));
        }

        /// <summary>
        /// Picks from the prepared entries the one wall crossing whose far-side landing gets
        /// closest to the goal. It also fills the exit, the target and the target id on the chosen
        /// plan. It returns false when no entry survives every check.
        /// </summary>
        private bool TryTraversalPlan(Vector3 goal, out WallPlan best, List<WallPlan> entries)
        {
            best = default;
            float bestScore = float.MaxValue;
            foreach (WallPlan option in entries)
            {
                // Copied into a local because the plan's fields are filled in per candidate below.
                WallPlan candidate = option;
                // Casts straight into the wall, against its outward normal.
                Vector3 direction = -candidate.EntryNormal;
                // The near face must be found within 3 m of the approach. A landing and an
                // opposite face must then resolve within 7 m, there must be floor under the
                // landing, and the landing height must stay within LungeDoorProbeHeight of the
                // approach. The landing spot must also pass the 1.25 m arrival check.
                if (!TryFindPhaseSurface(candidate.Approach + Vector3.up * PhaseChestHeight, direction,
                        3f, out RaycastHit start)
                    || !TryResolvePhaseLanding(start, direction, candidate.Approach, 7f,
                        out Vector3 resolved, out RaycastHit opposite)
                    || opposite.collider == null
                    || !TryGhostFloor(resolved, out Vector3 landing)
                    || Mathf.Abs(landing.y - candidate.Approach.y) > LungeDoorProbeHeight
                    || !ArrivalIsSafe(landing, 1.25f, false))
                    continue;
                float before = Vector3.Distance(candidate.Approach, goal);
                float after = Vector3.Distance(landing, goal);
                // Allows a crossing that ends up to 0.5 m farther from the goal. For example, 10 m
                // before allows up to 10.5 m after.
                if (after > before + 0.5f
                    || RecentGhostWallPenalty(new GhostSurface { Point = candidate.Entry, Normal = candidate.EntryNormal }) > 0f)
                    continue;
                candidate.Landing = landing;
                candidate.Exit = opposite.point - Vector3.up * PhaseChestHeight;
                candidate.ExitNormal = opposite.normal;
                candidate.Target = goal;
                // Uses ulong.MaxValue as the target id when there is no target player.
                candidate.TargetId = targetPlayer != null ? targetPlayer.playerClientId : ulong.MaxValue;
                // These checks run after the exit fields are set, because they read the completed
                // plan.
                if (!WallExitSafe(candidate) || !GhostExitHasContinuation(landing, goal))
                    continue;
                // The landing's distance to the goal is the main term. The walk to the approach
                // point adds a weighted share, using LiftEntrySampleMeters as the weight.
                float score = after + Vector3.Distance(transform.position, candidate.Approach) * LiftEntrySampleMeters;
                if (score >= bestScore)
                    continue;
                bestScore = score;
                best = candidate;
            }
            // The best score is still float.MaxValue only when no candidate was accepted.
            return bestScore < float.MaxValue;
        }

        /// <summary>
        /// Prepares a round of pattern evaluation. Surfaces and entry options are gathered once
        /// here and reused by every EvaluateGhostChoice call in the round, and the per-pattern
        /// results from the last round are wiped.
        /// </summary>
        private void BeginGhostChoices()
        {
            _ghostRouteQueries = 0;
            CollectGhostSurfaces();
            CollectEntryOptions(_ghostEntryOptions);
            ClearGhostChoices();
        }

        private void ClearGhostChoices()
        {
            Array.Clear(_ghostOptions, 0, _ghostOptions.Length);
            Array.Clear(_ghostChoiceReasons, 0, _ghostChoiceReasons.Length);
        }

        /// <summary>
        /// Tries to build a plan for one pattern. It writes the plan into _ghostOptions and a
        /// reason string into _ghostChoiceReasons, both at the pattern's byte index. It returns
        /// whether the pattern is ready.
        /// </summary>
        private bool EvaluateGhostChoice(GhostPattern pattern, GhostSurface? committedEntry)
        {
            _ghostRouteQueries = 0;
            _ghostRouteFailure = "no suitable geometry";
            if (GhostCombatPolicy.Retired(pattern))
            {
                _ghostChoiceReasons[(byte)pattern] = "retired";
                return false;
            }
            // HallwayCross is never planned here and is always reported as not ready.
            if (pattern == GhostPattern.HallwayCross)
            {
                _ghostChoiceReasons[(byte)pattern] = "own beat";
                return false;
            }
            bool ready = false;
            GhostPlan plan = default;
            if (pattern == GhostPattern.WallPass)
            {
                ready = TryGhostPass(out plan, committedEntry, 6, false);
            }
            else if (pattern == GhostPattern.Floor)
            {
                ready = TryPlanFloorEmergence(out plan);
            }
            else if (pattern == GhostPattern.Breach)
            {
                // Breach tries a direct wall toward the target and tags the plan with the target's
                // position and client id.
                if (TryDirectWall(GhostTargetPosition, out WallPlan direct))
                {
                    direct.Target = GhostTargetPosition;
                    direct.TargetId = targetPlayer.playerClientId;
                    plan = new GhostPlan { Pattern = pattern, Wall = direct };
                    ready = true;
                }
            }
            else if (pattern == GhostPattern.Traverse)
            {
                // Traverse needs _ghostEntryOptions to be filled, which BeginGhostChoices does.
                if (TryTraversalPlan(GhostTargetPosition, out WallPlan traversal, _ghostEntryOptions))
                {
                    plan = new GhostPlan { Pattern = pattern, Wall = traversal };
                    ready = true;
                }
            }
            else
            {
                // Every pattern not named above goes to TryGhostReturn.
                ready = TryGhostReturn(pattern, out plan, committedEntry);
            }
            if (ready)
            {
                // The exit tier is computed only for a ready plan, and only a ready plan is
                // stored. A failed pattern keeps the cleared entry.
                plan.PlannedTier = GhostExitTier(plan);
                _ghostOptions[(byte)pattern] = plan;
            }
            _ghostChoiceReasons[(byte)pattern] = ready ? "ready" : _ghostRouteFailure;
            return ready;
        }

        /// <summary>
        /// Searches the target's view for a wall face the ghost can emerge from. The best candidate
        /// is written into plan. It returns null on success, or a short reason string when nothing
        /// qualifies.
        /// </summary>
        private string DoorwayPlanFailure(float revealMax, ref GhostPlan plan)
        {
            PlayerControllerB target = targetPlayer;
            if (Cfg == null || !WallTargetEligible(target) || target.gameplayCamera == null)
                return "no eligible target";
            // A per-player scream cooldown blocks this plan until Time.time passes the stored
            // time.
            if (ScreamCooldowns.TryGetValue(target.playerClientId, out float cooldownUntil)
                && Time.time < cooldownUntil)
                return "scream cooling down";
            Vector3 targetFeet = target.transform.position;
            Vector3 eye = target.gameplayCamera.transform.position;
            Vector3 forward = GhostViewForward(target);
            // Falls back to the feet position when no floor is found under the player.
            Vector3 floor = TryGhostFloor(targetFeet, out Vector3 targetFloor) ? targetFloor : targetFeet;
            // The sweep starts at chest height above the player's floor, not at the camera.
            Vector3 fan = new Vector3(eye.x, floor.y + PhaseChestHeight, eye.z);
            GetPhaseBodyDimensions(out float bodyExtent, out _);
            // The ray length covers 4 m plus the body's extent plus the landing reach.
            float distanceCap = 4f + bodyExtent + DoorwayLandingReach;
            float best = float.NegativeInfinity;
            // Nine horizontal rays fan from -40 to +40 degrees around the view direction, 10
            // degrees apart.
            for (int pitch = 0; pitch < 9; pitch++)
            {
                Vector3 direction = Quaternion.Euler(0f, -40f + pitch * 10f, 0f) * forward;
                if (!TryFindPhaseSurface(fan, direction, distanceCap, out RaycastHit hit))
                    continue;
                Vector3 faceSkew = fan - hit.point;
                faceSkew.y = 0f;
                // The surface must be wall-like (|normal.y| at most 0.3) and must face the player.
                // A dot of at least 0.5 keeps the normal within 60 degrees of the direction back
                // toward the fan origin. A hit that lands right at the origin is skipped.
                if (Mathf.Abs(hit.normal.y) > 0.3f || faceSkew.sqrMagnitude < 0.0001f
                    || Vector3.Dot(hit.normal, faceSkew.normalized) < 0.5f)
                    continue;
                // The surface has to resolve and lie within 24 m of the ghost's current position.
                if (!TryGhostSurface(hit, floor, out GhostSurface surface)
                    || Vector3.Distance(surface.Point, transform.position) > 24f)
                    continue;
                Vector3 to = surface.Landing - targetFeet;
                to.y = 0f;
                float distance = to.magnitude;
                float off = Vector3.Angle(forward, to);
                // A first pass with visibility assumed true rejects bad distance or angle before
                // the more costly line-of-sight cast runs.
                if (!RevealHauntPolicy.DoorwayPlacementOk(distance, off, true, true))
                    continue;
                // Line of sight runs from the player's eye to face height above the landing,
                // against the geometry mask only, ignoring triggers.
                bool clear = !Physics.Linecast(eye, surface.Landing + Vector3.up * FaceHeight,
                    GeometryMask, QueryTriggerInteraction.Ignore);
                if (!RevealHauntPolicy.DoorwayPlacementOk(distance, off, clear, true))
                    continue;
                GhostPlan candidate = new GhostPlan { Pattern = GhostPattern.DoorwayFace, Wall = GhostWallPlan(surface) };
                // The time budget adds hidden travel to the exit's inner point, emergence through
                // the wall, and a later floor crossing. Plans that exceed revealMax plus a small
                // epsilon are dropped.
                float planned = RevealHauntPolicy.DoorwayPlannedSeconds(
                    HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(transform.position, GhostExitInside(candidate))),
                    GhostSurfaceSeconds(default, candidate.Wall.ExitNormal),
                    GhostSurfaceSeconds(Vector3.up, default));
                if (planned > revealMax + FlightOffsetWriteEpsilon)
                    continue;
                // The highest score wins. Candidates near an active door are passed to the scoring
                // policy as a separate input.
                float score = RevealHauntPolicy.DoorwayScore(distance, off, DoorNear(hit.point, 1.5f));
                if (score <= best)
                    continue;
                best = score;
                candidate.PlannedTier = GhostExitTier(candidate);
                plan = candidate;
                // Written each time a candidate improves, so the stored time matches the plan
                // finally chosen.
                _hauntEmergenceSeconds[(int)GhostPattern.DoorwayFace] = planned;
            }
            return float.IsNegativeInfinity(best) ? "no landing 2-4 m in view" : null;
        }

        /// <summary>
        /// Reports whether any active door lock sits within radius of the point, measured
        /// horizontally only. A null door array counts as no door.
        /// </summary>
        private bool DoorNear(Vector3 point, float radius)
        {
            EnsureSlamDoors();
            DoorLock[] doors = _slamDoors;
            for (int i = 0; doors != null && i < doors.Length; i++)
            {
                if (doors[i] != null && doors[i].isActiveAndEnabled
                    && HorizontalDistance(doors[i].transform.position, point) <= radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Server coroutine for the doorway-face reveal. It travels hidden to the exit and
        /// re-checks the plan, then emerges. It faces the target and may scream, stands for a
        /// while, then leaves by sinking into the floor or dissolving. Every yield is followed by a
        /// GhostCanContinue or HauntingAlive check, so an interrupted haunt stops without moving
        /// on.
        /// </summary>
        private IEnumerator HauntingDoorwayFace(GhostPlan plan)
        {
            _ghostExecutingPlan = plan;
            yield return GhostHiddenTravel(GhostExitInside(plan));
            if (!GhostCanContinue)
                yield break;
            PlayerControllerB target = targetPlayer;
            // The world can change during the hop, so the target, its id, the exit and the landing
            // floor are checked again before the ghost shows itself.
            if (!WallTargetEligible(target) || target.playerClientId != plan.Wall.TargetId
                || !WallExitSafe(plan.Wall)
                || !TryGhostFloor(plan.Wall.Landing, out _))
            {
                LogGhost($"haunting doorway face: exit invalid after the hop; staying hidden; {_ghostRouteFailure}");
                yield break;
            }
            Vector3 landing = plan.Wall.Landing;
            _ghostPattern = GhostPattern.DoorwayFace;
            CheckFlightGate("ghost exit");
            SetGhostStage(GhostStage.Emerge);
            float emergedAt = Time.time;
            // The emergence runs from the exit's inner point to the landing through the recorded
            // exit face.
            yield return WallCrossing(GhostExitInside(plan), landing, GhostSurfaceSeconds(default, plan.Wall.ExitNormal),
                default, default, plan.Wall.Exit, plan.Wall.ExitNormal);
            if (!GhostCanContinue)
                yield break;
            // The landing can fill up during the emergence. The haunt then stops with a recorded
            // failure instead of placing the body.
            if (!ArrivalIsSafe(landing, 1.25f, false))
            {
                _ghostFailure = "landing occupied during doorway face";
                yield break;
            }
            FinishPhase(landing, landing, PhaseSource.Wall);
            RememberGhostWall(plan.Wall.Exit, plan.Wall.ExitNormal);
            _phaseCooldownTimer = 0f;
            moveTowardsDestination = false;
            LogGhostEmergence(plan);
            FaceGhostTarget();
            SetGhostStage(GhostStage.Grace);
            // Counts as gated when a scream has already started since emergedAt. Both values come
            // from Time.time, so the doorway does not start a second scream on top of it.
            bool gated = _screamStartedAt >= emergedAt;
            if (!gated)
                StartDoorwayScream(targetPlayer);
            // The stand phase lasts LungeDoorProbeHeight seconds, and ends early if the haunt can
            // no longer continue.
            float standUntil = Time.time + LungeDoorProbeHeight;
            while (GhostCanContinue && Time.time < standUntil)
                yield return null;
            if (!GhostCanContinue)
                yield break;
            // The distance is taken only for the closing log line.
            float distance = HorizontalDistance(landing, targetPlayer.transform.position);
            CancelClawAttack();
            EndGhostNavigation();
            CheckFlightGate("doorway face sink");
            Vector3 from = transform.position;
            bool sink = GhostFloorSinkValid(from, out Vector3 floor);
            // Stores the pre-phase position and movement flag before the agent is suspended, for
            // the phase logic that follows.
            _prePhasePosition = from;
            _moveTowardsDestinationBeforePhase = false;
            SuspendAgentForTraversal();
            _phaseActive = true;
            if (sink)
            {
                SwitchToBehaviourState(2);
                AnnouncePhaseAudio();
                SetGhostStage(GhostStage.Enter);
                // The sink reuses the plan with its entry moved to the floor point under the body,
                // facing up. GhostEntryInside then resolves a point beneath the floor.
                GhostPlan sinkPlan = plan;
                sinkPlan.OpenVanish = false;
                sinkPlan.Wall.Entry = floor;
                sinkPlan.Wall.EntryNormal = Vector3.up;
                yield return WallCrossing(from, GhostEntryInside(sinkPlan),
                    GhostSurfaceSeconds(Vector3.up, default),
                    floor, Vector3.up, default, default);
            }
            else
            {
                LogRevealHaunt($"Doorway face: no floor to sink through at {from:F2}; dissolving instead.");
                // Without a floor to sink through, the body dissolves in place, and the behaviour
                // state changes only if the haunt survived the dissolve.
                yield return RevealDissolve(from);
                if (HauntingAlive)
                    SwitchToBehaviourState(2);
            }
            if (!HauntingAlive)
                yield break;
            LogRevealHaunt($"Doorway face: {(gated ? "gated scream" : "own scream")} at {distance:F1} m; "
                         + $"{(sink ? "floor sink" : "dissolve")}.");
            // Hands the landing point to ConcealHaunt once the ghost has left.
            ConcealHaunt(landing);
        }

        /// <summary>
        /// Finds a wall beside the target for the arm. Rays are cast left and right from a point
        /// 0.5 m below the camera, at each forward offset. It keeps the hit whose offset is nearest
        /// ArmPreferredForward and whose distance is nearest 1.5 m, and records a reason string for
        /// WallArm.
        /// </summary>
        private bool TryPlanWallArm(out Vector3 wall, out Vector3 normal)
        {
            PlayerControllerB target = targetPlayer;
            float bestScore = float.PositiveInfinity;
            wall = normal = default;
            if (WallTargetEligible(target) && target.gameplayCamera != null)
            {
                Vector3 eye = target.gameplayCamera.transform.position - Vector3.up * 0.5f;
                Vector3 forward = GhostViewForward(target);
                // In Unity's left-handed frame, up crossed with forward gives the player's right.
                // The side value of -1 or +1 then picks left or right.
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                for (int fi = 0; fi < ArmForwardOffsets.Length; fi++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float forwardOffset = ArmForwardOffsets[fi];
                        // Each ray reaches 2.05 m. Colliders belonging to a door lock are refused.
                        if (!TryFindPhaseSurface(eye + forward * forwardOffset, right * side,
                                2.05f, out RaycastHit hit)
                            || hit.collider.GetComponentInParent<DoorLock>() != null)
                            continue;
                        Vector3 faceSkew = eye - hit.point;
                        faceSkew.y = 0f;
                        // pushOff measures how squarely the wall faces the player. A hit at the
                        // eye's horizontal position gets -1, which the placement policy receives
                        // as the worst facing.
                        float pushOff = faceSkew.sqrMagnitude > 0.0001f
                            ? Vector3.Dot(hit.normal, faceSkew.normalized) : -1f;
                        if (!RevealHauntPolicy.ArmPlacementOk(hit.distance, forwardOffset,
                                hit.normal.y, pushOff))
                            continue;
                        // For example, offset 1.0 with a preferred 0.5, and a hit at 1.2 m, scores
                        // 0.5 + 0.3 = 0.8. Lower is better.
                        float score = Mathf.Abs(forwardOffset - ArmPreferredForward)
                            + Mathf.Abs(hit.distance - 1.5f);
                        if (score >= bestScore)
                            continue;
                        bestScore = score;
                        wall = hit.point;
                        // The normal is flattened so the arm lies horizontal.
                        normal = Flat(hit.normal);
                    }
                }
            }
            bool ready = !float.IsPositiveInfinity(bestScore);
            _ghostChoiceReasons[(byte)GhostPattern.WallArm] = ready ? "ready" : "no wall 1-2 m beside the target";
            return ready;
        }

        /// <summary>
        /// Server coroutine that keeps the body pinned where it hid while clients draw the arm from
        /// the published transit. One knock attempt happens when ArmKnockAt is reached, then the
        /// transit is closed.
        /// </summary>
        private IEnumerator HauntingWallArm(Vector3 wall, Vector3 normal)
        {
            PlayerControllerB target = targetPlayer;
            Vector3 hidden = transform.position;
            _ghostPattern = GhostPattern.WallArm;
            SetGhostStage(GhostStage.Reach);
            // Appearance is server-owned after commit: every watcher gets the same anchor and timing.
            PublishTransit(TransitMode.Hidden, hidden, hidden, DoorwayLandingReach, wall, normal, default, default);
            SetTransitHidden(true);
            float startedAt = Time.time;
            string knock = "not reached";
            bool knockDue = true;
            while (HauntingAlive && Time.time - startedAt < DoorwayLandingReach)
            {
                // Re-pins the position each frame so nothing moves the hidden body during the
                // reach.
                transform.position = hidden;
                if (knockDue && Time.time - startedAt >= RevealHauntPolicy.ArmKnockAt)
                {
                    knockDue = false;
                    knock = WallArmKnock(target, wall);
                }
                yield return null;
            }
            if (!HauntingAlive)
                yield break;
            LogRevealHaunt($"Wall arm: target={(target != null ? target.playerUsername : "none")} wall={wall:F2} knock={knock}.");
            _ghostPattern = GhostPattern.Haunting;
            SetGhostStage(GhostStage.Hidden);
            // Publishing a zero duration makes TickWallArm's elapsed < Duration test fail on
            // clients, which tears the arm down.
            PublishTransit(TransitMode.Hidden, hidden, hidden, 0f, default, default, default, default);
            SetTransitHidden(true);
        }

        /// <summary>
        /// Decides whether the arm knocks the target's held item loose and returns a log string
        /// describing the outcome. Only the final branch sends the RPC.
        /// </summary>
        private string WallArmKnock(PlayerControllerB target, Vector3 wall)
        {
            float roll = UnityEngine.Random.value;
            if (!RevealHauntPolicy.ArmKnockRollAllows(roll))
                return $"roll {roll:F2} missed";
            if (target == null || !target.isPlayerControlled || target.isPlayerDead)
                return "target gone";
            // Uses a point 0.5 m below the camera, or chest height above the feet when there is no
            // camera, so the distance matches how the arm was placed.
            Vector3 eye = target.gameplayCamera != null
                ? target.gameplayCamera.transform.position - Vector3.up * 0.5f
                : target.transform.position + Vector3.up * PhaseChestHeight;
            float distance = Vector3.Distance(eye, wall);
            if (distance > PuppetLookEyeHeight)
                return $"target {distance:F1} m from the arm";
            if (!target.isHoldingObject || target.currentlyHeldObjectServer == null)
                return "target holds nothing";
            // The arm discards the victim's current slot only.
            WallArmKnockClientRpc(
                unchecked((int)target.playerClientId),
                VictimRpc.TargetOwner(target)
            );
            return $"knocked (roll {roll:F2}, {distance:F1} m)";
        }

        [ClientRpc]
        public void WallArmKnockClientRpc(int victimSlot, ClientRpcParams clientRpcParams = default)
        {
            if (isEnemyDead)
            {
                return;
            }
            PlayerControllerB victim = VictimRpc.FromSlot(victimSlot);
            if (victim == null || !victim.IsOwner || !victim.isPlayerControlled || victim.isPlayerDead
                || !victim.isHoldingObject || victim.inSpecialInteractAnimation || victim.inTerminalMenu
                || victim.isClimbingLadder || victim.isGrabbingObjectAnimation || victim.inAnimationWithEnemy != null)
            {
                return;
            }
            PassengerLiftSlotFacts facts = PassengerLiftLock.CurrentSlotFacts(victim);
            // The lift slot policy has the final say on whether the current slot may be dropped.
            if (!PassengerLiftPolicy.ShouldDiscardCurrentSlot(in facts))
            {
                return;
            }
            // Drops the held item without placing it or parenting it.
            victim.DiscardHeldObject(placeObject: false, parentObjectTo: null,
                placePosition: default, matchRotationOfParent: true);
            Plugin.Log?.LogInfo($"[Passenger] Wall arm knocked slot {victim.currentItemSlot} loose from {victim.playerUsername}");
        }

        private bool RevealDissolveActive => _revealDissolve != null && _revealDissolve.Active;
        /// <summary>
        /// True during a wall transit whose stage is not one of the solid stages listed below.
        /// </summary>
        private bool CrossingTransit => _transit.Value.Mode == TransitMode.Wall && !SolidRevealStage(_transit.Value.Stage);
        private static bool SolidRevealStage(byte stage) => stage == 12 || stage == (byte)GhostStage.Dissolve; // watch, dissolve

        /// <summary>
        /// Per-frame client presentation. Elapsed time is server time minus the transit's start, so
        /// clients that join late pick up each effect at the same point.
        /// </summary>
        private void TickRevealPresentation()
        {
            // Once the enemy is despawned or dead, every effect is torn down.
            if (!IsSpawned || isEnemyDead || NetworkManager == null)
            {
                StopRevealPresentation();
                return;
            }
            Transit transit = _transit.Value;
            double elapsed = NetworkManager.ServerTime.Time - transit.Started;
            TickWatchAnimation(in transit, elapsed);
            TickWatcherStare(in transit, elapsed);
            TickRevealDissolve(in transit, elapsed);
            TickWallArm(in transit, elapsed);
        }

        private void StopRevealPresentation()
        {
            EndRevealDissolve();
            EndWallArm();
            StopWatchAnimation();
        }

        /// <summary>
        /// The watch animation starts on wall transits with pattern and stage both 12. It is left
        /// running through the Dissolve stage of that pattern and stopped in any other case.
        /// </summary>
        private void TickWatchAnimation(in Transit transit, double elapsed)
        {
            bool liftWatch = transit.Mode == TransitMode.Wall && transit.Pattern == 12;
            if (liftWatch && transit.Stage == 12)
                StartWatchAnimation(elapsed);
            else if (!liftWatch || transit.Stage != (byte)GhostStage.Dissolve)
                StopWatchAnimation();
        }

        /// <summary>
        /// The stare cue plays at most once per transit sequence. _stareSequence records the last
        /// sequence played, and the policy compares it with the current one.
        /// </summary>
        private void TickWatcherStare(in Transit transit, double elapsed)
        {
            if (!PassengerCuePolicy.WatcherStareCueDue(transit.Mode, transit.Pattern == 12, transit.Stage == 12,
                    transit.Sequence, _stareSequence, elapsed))
                return;
            _stareSequence = transit.Sequence;
            if (_cueAudio != null)
                _cueAudio.PlayTakeAt(PassengerCue.GhostStare, unchecked((int)transit.Sequence) & int.MaxValue,
                    transit.From + Vector3.up * FaceHeight, elapsed);
        }

        /// <summary>
        /// The fourth argument of CrossFadeInFixedTime is a time offset in seconds, so a late
        /// observer starts the clip already elapsed. NaN or negative elapsed starts it from 0.
        /// </summary>
        private void StartWatchAnimation(double elapsed)
        {
            if (_watchAnimPlaying || creatureAnimator == null || !WatchStatePresent())
                return;
            float normalized = double.IsNaN(elapsed) || elapsed <= 0d ? 0f : (float)elapsed;
            creatureAnimator.CrossFadeInFixedTime(WatchStateHash, 0.15f, 0, normalized);
            _watchAnimPlaying = true;
        }

        /// <summary>
        /// Returns to idle only if the watch state is still the one playing and no dive or vertical
        /// animation has taken the animator.
        /// </summary>
        private void StopWatchAnimation()
        {
            if (!_watchAnimPlaying)
                return;
            _watchAnimPlaying = false;
            if (creatureAnimator != null && creatureAnimator.isActiveAndEnabled
                && !isEnemyDead && !_diveAnimPlaying && !VerticalAnimationActive
                && AnimatorPlaying(WatchStateHash))
                creatureAnimator.CrossFadeInFixedTime(IdleStateHash, 0.15f, 0);
        }

        /// <summary>
        /// Caches whether the animator has the watch state: 0 means not checked yet, 1 present, -1
        /// absent. The check waits until the animator is initialized.
        /// </summary>
        private bool WatchStatePresent()
        {
            if (_watchStateKnown == 0 && creatureAnimator.isInitialized)
                _watchStateKnown = creatureAnimator.HasState(0, WatchStateHash) ? 1 : -1;
            return _watchStateKnown > 0;
        }

        /// <summary>
        /// Works out one body opacity from three sources and applies it. A value of -1 means no
        /// dissolve, and it also ends any running one.
        /// </summary>
        private void TickRevealDissolve(in Transit transit, double elapsed)
        {
            float opacity = -1f;
            if (transit.Mode == TransitMode.Wall && transit.Stage == (byte)GhostStage.Dissolve)
            {
                opacity = RevealHauntPolicy.DissolveProgress(elapsed, transit.Duration);
                // Afterimages spawn once per transit, keyed on the GhostId and Started pair, so
                // repeated ticks do not spawn duplicates.
                if (RevealHauntPolicy.AfterimagesDue(elapsed)
                    && (transit.GhostId != _afterimageGhostId || transit.Started != _afterimageStarted))
                {
                    _afterimageGhostId = transit.GhostId;
                    _afterimageStarted = transit.Started;
                    if (transit.Pattern == 12)
                        PlayCue(PassengerCue.WatcherVanish, transit.From, elapsed);
                    SpawnDissolveAfterimages(elapsed);
                }
            }
            else if (transit.Mode == TransitMode.Wall && transit.Pattern == 12 && transit.Stage == 12
                && elapsed < 0.35f)
            {
                // Fades over the first 0.35 s of the watch stage. For example, elapsed 0.1 gives 1
                // - 0.286 = 0.714.
                opacity = 1f - UnityEngine.Mathf.Clamp01((float)(elapsed / 0.35f));
            }
            else
            {
                // A player yank or lunge reaction drives the same shared body fade.
                opacity = UnityEngine.Mathf.Max(LungeBodyFade(), LiftBodyFade());
            }

            // An active merge effect takes priority over this dissolve.
            if (opacity < 0f || _mergeVfxActive)
            {
                EndRevealDissolve();
                return;
            }
            if (!RevealDissolveActive && !BeginRevealDissolve())
                return;
            _revealDissolve.Apply(opacity);
        }

        /// <summary>
        /// Dissolve-only tick that shares the guard and the elapsed-time rule of
        /// TickRevealPresentation.
        /// </summary>
        private void TickBodyDissolve()
        {
            if (!IsSpawned || isEnemyDead || NetworkManager == null)
            {
                EndRevealDissolve();
                return;
            }
            Transit transit = _transit.Value;
            TickRevealDissolve(in transit, NetworkManager.ServerTime.Time - transit.Started);
        }

        private void SpawnDissolveAfterimages(double elapsed)
        {
            CacheBodyRenderers();
            if (TryResolveVisualRoot())
                PassengerAfterimage.Spawn(transform, _visualRoot, _bodyRenderers, (float)elapsed);
        }

        /// <summary>
        /// Prepares the body dissolve and reports whether it is running. With no renderers or no
        /// material, it warns once and leaves the body to appear and vanish without a fade.
        /// </summary>
        private bool BeginRevealDissolve()
        {
            CacheBodyRenderers();
            if (_bodyRenderers == null || _bodyRenderers.Length == 0)
            {
                WarnRevealDissolveOnce(ref _revealDissolveNoRenderersWarned, "no body renderers");
                return false;
            }
            if (!PassengerDissolveFx.MaterialAvailable)
            {
                WarnRevealDissolveOnce(ref _revealDissolveNoMaterialWarned, "no usable material ("
                    + "Poltergeist_PhaseDissolve with _DissolveOffest, or Poltergeist_Phase)");
                return false;
            }
            // Any phase presentation is ended before the dissolve takes over the body.
            if (_phasePresentationActive)
            {
                _phaseVisualBlend = 0f;
                EndPhasePresentation();
            }
            // The effect object is created once and reused by later dissolves.
            if (_revealDissolve == null)
                _revealDissolve = new PassengerDissolveFx(_bodyRenderers);
            return _revealDissolve.Begin();
        }

        /// <summary>
        /// Each reason has its own flag, passed by ref, so each warning is logged only once.
        /// </summary>
        private static void WarnRevealDissolveOnce(ref bool warned, string reason)
        {
            if (warned)
                return;
            warned = true;
            Plugin.Log?.LogWarning($"[Passenger] Body dissolve cannot start: {reason}; the body shows and hides at once.");
        }

        private void EndRevealDissolve()
        {
            if (_revealDissolve != null)
                _revealDissolve.End();
        }

        /// <summary>
        /// Client-side arm driver. The arm exists only while a hidden transit with pattern and
        /// stage 14 is within its duration. Outside that window it is torn down every frame.
        /// </summary>
        private void TickWallArm(in Transit transit, double elapsed)
        {
            bool arming = transit.Mode == TransitMode.Hidden && transit.Pattern == 14 && transit.Stage == 14
                && elapsed >= 0d && elapsed < transit.Duration;
            if (!arming)
            {
                EndWallArm();
                return;
            }
            // A new transit sequence rebuilds the arm even while one is showing, so a second reach
            // never reuses the last arm's state.
            if (!_wallArmStarted || _wallArmSequence != transit.Sequence)
            {
                EndWallArm();
                _wallArmStarted = true;
                _wallArmSequence = transit.Sequence;
                _wallArm = PassengerWallArm.Create(transit.WallA, transit.NormalA, transform.lossyScale.x);
                // The scrape sound plays only on a fresh start, judged by the policy against 0.3
                // s. An observer arriving late sees the arm silently.
                if (PassengerCueTable.FreshStart(elapsed, 0.3))
                    PlayCue(PassengerCue.ArmScrape, transit.WallA, elapsed);
                // When config is missing, the wall effect shows by default.
                if (Cfg == null || Cfg.PhaseVfxEnabled.Value)
                {
                    // The effect is centred chest height below the wall hit.
                    Vector3 wallCentre = transit.WallA - Vector3.up * PhaseChestHeight;
                    _wallArmFx = PoltergeistWallDisturbance.Create(Plugin.WallDisturbanceMaterial, wallCentre,
                        transit.NormalA, transit.Duration, (int)transit.Sequence);
                }
            }
            // The pose and the wall effect both follow the same elapsed seconds, so clients stay
            // in step.
            float seconds = (float)elapsed;
            _wallArm?.Pose(RevealHauntPolicy.ArmPoseAt(seconds));
            if (_wallArmFx != null)
                _wallArmFx.ShowAt(seconds);
        }

        /// <summary>
        /// Can be called repeatedly. With nothing built it only clears the started flag, so the
        /// next arming window rebuilds the arm.
        /// </summary>
        private void EndWallArm()
        {
            _wallArmStarted = false;
            if (_wallArm != null)
            {
                _wallArm.Destroy();
                _wallArm = null;
            }
            if (_wallArmFx != null)
            {
                PoltergeistWallDisturbance.Release(_wallArmFx.gameObject);
                _wallArmFx = null;
            }
        }
    }
}
