/*
 * Runs a herd bull's grazing, herd movement and anger on the server. A graze trip is chosen in a
 * fixed order: resume a running migration, regroup a scattered herd, start a migration, and only
 * then pick a spot near an outside AI node or a short local wander. If none of these starts a
 * move, the bull grazes in place. Node searches share the _triedGrazeNodes array so that one pick
 * never retries a node, and every candidate must stay outside the ship and main-entrance exclusion
 * radii. The anger path runs from alert through charge and ram contact to recovery, and a 20 s
 * grudge can send a resting bull back into alert.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using ObnoTec.Shared;

namespace TeldeTra.AI
{
    public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Makes up to four draws. Each draw picks one random node from those that are untried, 35
        /// to 80 m away in planar distance, and outside the exclusions, then snaps it to a clear
        /// NavMesh point within 6 m. That point is checked again against the exclusions and the
        /// distance band, and then for a clear path. The method returns false as soon as a draw
        /// finds no candidate at all, so running out of nodes ends the whole search.
        /// </summary>
        private bool TryPickMigrationSpotServer(out Vector3 spot)
        {
            spot = default;
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0) return false;

            Vector3 origin = transform.position;
            float minDistance = 35f;
            float maxDistance = 80f;

            // The slot number is also how many earlier entries of _triedGrazeNodes
            // IsTriedGrazeNode compares, so draw 2 skips the nodes recorded by draws 0 and 1.
            for (int slot = 0; slot <= 3; slot++)
            {
                int matching = 0;
                int picked = -1;
                Vector3 picked3d = default;
                for (int i = 0; i < nodes.Length; i++)
                {
                    GameObject node = nodes[i];
                    if (node == null || IsTriedGrazeNode(i, slot)) continue;

                    Vector3 position = node.transform.position;
                    float nodeDistance = PlanarDistance(origin, position);
                    if (nodeDistance < minDistance || nodeDistance > maxDistance || !IsClearOfGrazeExclusions(position)) continue;

                    // One-pass random choice: a node replaces the current pick when the draw
                    // returns zero. For example, the third matching node is kept with a Next(3)
                    // draw of zero, and the earlier picks survive the rest of the time.
                    matching++;
                    if (_bullRng.Next(matching) == 0)
                    {
                        picked3d = position;
                        picked = i;
                    }
                }

                if (picked < 0) return false;

                // The node is recorded before the NavMesh, band and path checks, so a node that
                // fails any of them is not drawn again in the next slot.
                _triedGrazeNodes[slot] = picked;
                if (!TryClearPoint(picked3d, 6f, out Vector3 planted, out _) ||
                    !IsClearOfGrazeExclusions(planted)) continue;

                float distance = PlanarDistance(origin, planted);
                // NavMesh drift can land the planted point outside the band, so draw again.
                if (distance < minDistance || distance > maxDistance) continue;

                if (!PathIsClear(origin, planted, out _, out bool complete)) continue;

                spot = planted;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ranks the living followers from 1 upward, with the leader left out. A follower's rank is
        /// 1 plus the number of other followers that come before it by _slotIndex, with ties broken
        /// by the lower NetworkObjectId. For example, followers with slots 2, 0 and 2 and ids 10, 5
        /// and 7 get ranks 3, 1 and 2.
        /// </summary>
        private static void AssignMigrationRanksServer(Herd herd, BeetleBullAI leader)
        {
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member == null) continue;
                // The reset comes first so that the leader and members no longer living in this
                // herd end with rank 0, which TickMigrationFollowerServer treats as not following.
                member._migrationRank = 0;

                if (member == leader || !member.IsLivingMemberOf(herd)) continue;

                int rank = 1;
                for (int j = 0; j < members.Count; j++)
                {
                    BeetleBullAI other = members[j];
                    if (other == null || other == member || other == leader ||
                        !other.IsLivingMemberOf(herd)) continue;
                    if (other._slotIndex < member._slotIndex ||
                        (other._slotIndex == member._slotIndex && other.NetworkObjectId < member.NetworkObjectId))
                        rank++;
                }

                member._migrationRank = rank;
                member._followerSettled = false;
            }
        }

        /// <summary>
        /// Sends the bull back toward the herd's shared MigrationTarget. If MoveTo does not start a
        /// move, the migration is ended for the whole herd and this bull grazes where it stands.
        /// </summary>
        private void ResumeMigrationServer(Herd herd)
        {
            // Back to the walk the trip started on.
            _grazePhase = GrazePhase.Walk;
            // Cleared so that the check after MoveTo reflects only this call.
            _moving = false;
            MoveTo(herd.MigrationTarget, 0f, MotionTier.Walk);

            if (_moving) return;

            EndMigrationServer(herd, "blocked trip");
            BeginGrazing();
        }

        /// <summary>
        /// Returns false when this bull is not a ranked follower of a migrating herd, leaving the
        /// tick to other logic. Otherwise it handles the tick and returns true, with grazing off
        /// and the follower graze phase held at Stand.
        /// </summary>
        private bool TickMigrationFollowerServer(BeetleBullAI leader)
        {
            Herd herd = _herd;
            if (herd == null || !herd.Migrating || _migrationRank <= 0) return false;

            _followerSettled = false;
            _followerGrazePhase = GrazePhase.Stand;
            SetGrazing(false);

            // The rank times 3.5 m sets how far back along the leader's trail this
            // follower walks, so followers line up in rank order instead of bunching.
            if (!herd.TryGetTrailPoint(leader.transform.position, _migrationRank * 3.5f, out Vector3 target))
            {
                // Still counts as handled: with no trail point, the follower waits in place
                // instead of falling back to grazing.
                StandStill();
                return true;
            }
            // The trail point is kept outside the ship and entrance exclusions.
            if (ShipExclusionEverywhere)
                target = ClampOutsideGrazeExclusions(transform.position, target);

            float distance = PlanarDistance(transform.position, target);
            // The follower stops only when it is close and the leader has also stopped, so a
            // follower near a moving leader keeps re-aiming at the trail.
            if (!leader._moving && distance <= 1.5f)
            {
                StandStill();
                return true;
            }

            // Hysteresis between walk and trot. Beyond 10 m the follower trots, and a follower
            // that is already trotting keeps trotting down to 6 m. At 8 m, for example, a walking
            // follower walks on while a trotting one keeps trotting, which stops it from switching
            // gait at a single threshold.
            var tier = distance > 10f
                       || (_moving && _agentTier == MotionTier.Trot && distance > 6f)
                ? MotionTier.Trot
                : MotionTier.Walk;
            MoveTo(target, 1f, tier);
            return true;
        }

        /// <summary>
        /// Does nothing unless the herd is migrating, so calls from several members end the
        /// migration only once. It zeroes the calm and due timers, empties the trail by resetting
        /// its count and head, and clears every member's rank and settled flag.
        /// </summary>
        private static void EndMigrationServer(Herd herd, string reason)
        {
            if (herd == null || !herd.Migrating) return;

            herd.Migrating = false;
            herd.CalmSeconds = 0f;
            herd.MigrationDueSeconds = 0f;
            herd.TrailCount = 0;
            herd.TrailHead = 0;

            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member == null) continue;
                member._migrationRank = 0;
                member._followerSettled = false;
            }

            Plugin.Log?.LogInfo(string.Format("[BeetleBull] herd {0} migration ended ({1})", herd.Id, reason));
        }

        /// <summary>
        /// Re-aims at the target's current position on each tick. An invalid target, or reaching
        /// the ChargeMaxSeconds deadline set in BeginChargeServer, hands the bull to recovery.
        /// </summary>
        private void TickChargeIntervalServer()
        {
            PlayerControllerB target = targetPlayer;
            if (!IsValidRamTarget(target) || Time.time >= _chargeEndTime)
            {
                BeginRecoverServer(0f);
                return;
            }

            MoveTo(target.transform.position, 0.5f, MotionTier.Charge);
        }

        private void TickRecoverServer()
        {
            // A pending back-step blocks the rest of recovery: until its time comes, no grudge or
            // calm check runs.
            if (_backAwayTime > 0f)
            {
                if (Time.time < _backAwayTime) return;
                // One back-step once the delay is over.
                _backAwayTime = 0f;
                BackAwayServer(6f);
            }

            // The grudge outranks the calm timer: a player still in the open after
            // the calm seconds re-aggros before the bull would go back to grazing.
            if (!_moving || Time.time >= _calmTime)
                if (TryResumeGrudgeServer()) return;

            // The calm time has passed and no grudge fired, so the bull goes back to grazing.
            if (Time.time >= _calmTime)
            {
                BeginGrazeServer();
                return;
            }

            // Before calm, a bull that arrives at its move target stops instead of pushing on.
            if (_moving && ReachedMoveTarget())
                StandStill();
        }

        /// <summary>
        /// Each earlier step that starts a trip returns at once. Passing allowRegroup false skips
        /// only the regroup step. If the pick or MoveTo fails, the bull grazes in place.
        /// </summary>
        private void BeginWalkToGrazeSpot(bool allowRegroup = true)
        {
            if (_herd != null && _herd.Migrating)
            {
                ResumeMigrationServer(_herd);
                return;
            }

            // A scattered herd comes together first: party up near the centroid
            // of its remaining members, then pick a graze spot again.
            if (allowRegroup && TryRegroupHerdServer()) return;
            if (TryBeginMigrationServer()) return;

            // The avoid rule steers the pick away from a player; the debug line reports when it
            // was active.
            GrazeAvoid avoid = DriftAvoidServer();
            if (!TryPickGrazeSpot(in avoid, out Vector3 spot))
            {
                BeginGrazing();
                return;
            }

            _grazePhase = GrazePhase.Walk;
            // Cleared so that the check after MoveTo shows whether this MoveTo started a move.
            _moving = false;
            MoveTo(spot, 0f, PickGrazeTripTierServer(spot));
            if (!_moving)
            {
                if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: graze spot {spot} rejected: no NavMesh point at it; grazing in place.");
                BeginGrazing();
                return;
            }

            if (DebugLogsEnabled)
                Dbg($"#{NetworkObjectId}: {(_agentTier == MotionTier.Trot ? "trotting" : "walking")} to graze spot {spot} ({PlanarDistance(transform.position, spot):0.0} m){(avoid.IsActive ? ", away from a sprinting player" : string.Empty)}.");
        }

        /// <summary>
        /// Returns true only when a regroup trip has actually started. A regroup point 10 m away or
        /// less, a point refused by TryClearTripServer, or a MoveTo that does not start all return
        /// false, and BeginWalkToGrazeSpot then moves on to migration and the graze pick.
        /// </summary>
        private bool TryRegroupHerdServer()
        {
            if (!TryGetRegroupPointServer(out Vector3 point)) return false;
            float distanceToMembers = PlanarDistance(transform.position, point);
            if (distanceToMembers <= 10f) return false;

            // The survival rule must not turn a regroup trip into a walk into the ship.
            if (ShipExclusionEverywhere)
                point = ClampOutsideGrazeExclusions(transform.position, point);
            if (!TryClearTripServer(point, 4f, true, out Vector3 destination, out string rejection))
            {
                if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: regroup point {point} refused ({rejection}); picking a graze spot.");
                return false;
            }

            _grazePhase = GrazePhase.Walk;
            _moving = false;
            MoveTo(destination, 0f, MotionTier.Trot);
            if (!_moving)
            {
                if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: regroup point {destination} has no NavMesh; picking a graze spot.");
                return false;
            }

            if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: herd {_herd?.Id} scattered, trotting {distanceToMembers:0.0} m to regroup.");
            return true;
        }

        // The members' centroid, with every living grazer's spawn-ring slot walked
        // off, so the spread out herd re-forms around the spot the slots were laid
        // around rather than around wherever the members happen to be standing.
        private bool TryGetRegroupPointServer(out Vector3 point)
        {
            point = default;
            Herd herd = _herd;
            if (herd == null) return false;

            Vector3 sum = Vector3.zero;
            int counted = 0;
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                // Only other living members that are grazing and not listening count, so this
                // bull's own stray position does not pull the point toward itself.
                if (member == null || member == this || !member.IsLivingMemberOf(herd) ||
                    member.currentBehaviourStateIndex != StateGraze || member.IsListeningServer) continue;

                // For example, members at x = 10 and x = 20 with slot offsets of +2 and −2 give 8
                // and 22, so the regroup point is at x = 15.
                sum += member.transform.position - member.DaySlotOffset();
                counted++;
            }

            // With no qualifying member there is nothing to regroup around.
            if (counted == 0) return false;
            point = sum / counted;
            return true;
        }

        private void BeginGrazing()
        {
            _grazePhase = GrazePhase.Graze;
            _phaseEndTime = Time.time + RollGrazeSeconds();
            // The first graze noise is due at once, not after the first interval.
            _nextGrazeNoiseTime = Time.time;
            StandStill();
            SetGrazing(true);
        }

        private void EmitGrazeNoiseServer()
        {
            // Rate-limited to one noise per 2.5 s. The timer advances even when the range is zero
            // or RoundManager is missing, so a disabled noise is not retried every tick.
            if (Time.time < _nextGrazeNoiseTime) return;

            _nextGrazeNoiseTime = Time.time + 2.5f;

            float noiseRange = GrazeNoiseRange;
            if (noiseRange <= 0f || RoundManager.Instance == null) return;

            RoundManager.Instance.PlayAudibleNoise(
                transform.position, noiseRange, GrazeNoiseLoudness,
                0, false, 0);
        }

        /// <summary>
        /// Seeking company is tried only when no avoid rule is active. A flee uses nodes only.
        /// Otherwise successive calls alternate between trying the local wander first and trying
        /// the nodes first, and each tally records its own rejections for the log.
        /// </summary>
        private bool TryPickGrazeSpot(in GrazeAvoid avoid, out Vector3 spot)
        {
            // Drifting a little is how a herd picks up its scattered members again.
            if (!avoid.IsActive && TryPickSeekCompanySpotServer(in avoid, out spot)) return true;

            bool flee = avoid.Kind == GrazeAvoidKind.FromThreat;
            // Threat fallbacks stay nodes: wandering into the open is not a flee.
            bool wanderFirst = !flee && _nextGrazeIsWander;
            // Toggled only outside a flee, so a flee leaves the wander and node alternation where
            // it was.
            if (!flee) _nextGrazeIsWander = !_nextGrazeIsWander;

            GrazeTally nodeTally = default;
            GrazeTally wanderTally = default;

            bool found;
            if (flee)
                found = TryPickNodeGrazeSpot(in avoid, ref nodeTally, out spot);
            else if (wanderFirst)
                found = TryPickLocalWanderSpot(in avoid, ref wanderTally, out spot)
                        || TryPickNodeGrazeSpot(in avoid, ref nodeTally, out spot);
            else
                found = TryPickNodeGrazeSpot(in avoid, ref nodeTally, out spot)
                        || TryPickLocalWanderSpot(in avoid, ref wanderTally, out spot);

            if (DebugLogsEnabled) LogGrazePick(flee, found, in nodeTally, in wanderTally);
            return found;
        }

        // A herd short of full size drifts a little toward a member of another
        // herd, so strays join up within a few grazes.
        private bool TryPickSeekCompanySpotServer(in GrazeAvoid avoid, out Vector3 spot)
        {
            spot = default;
            Herd herd = _herd;
            float seekRange = SeekCompanyRange;
            // Only the herd's leader seeks company, and only when the range setting is positive.
            if (herd == null || herd.Leader != this || seekRange <= 0f) return false;

            PruneHerdsServer();
            // Pruning first means the size check sees the herd's current membership.
            if (herd.Members.Count >= 6) return false;

            float meetRadius = MeetRadius;
            BeetleBullAI ally = NearestCompanyServer(herd, seekRange, out float allyDistance);
            // Gives up when no ally is found, when the ally is already within the meet radius, or
            // on a failed SeekCompanyChance roll.
            if (ally == null || allyDistance <= meetRadius || UnityEngine.Random.value >= SeekCompanyChance) return false;

            // Stop a little shy of the ally, on this bull's side of her.
            Vector3 from = transform.position;
            Vector3 allyPosition = ally.transform.position;
            Vector3 away = from - allyPosition;
            away.y = 0f;
            // For example, with the bull at x = 10, the ally at x = 0 and a 10 m meet radius, the
            // target is x = 6: between the two and 4 m shy of the meet radius.
            Vector3 target = allyPosition + away.normalized * (meetRadius * 0.6f);

            GrazeTally tally = default;
            GrazeFallback fallback = default;
            bool found = TryGrazeSpotNearNode(target, in avoid, from, ref fallback, ref tally, out spot);
            // A fallback with a complete path is good enough for a slide toward the herd.
            if (!found && fallback.Has && fallback.Complete) { spot = fallback.Point; found = true; }

            if (DebugLogsEnabled) Dbg(found
                ? $"#{NetworkObjectId}: herd {herd.Id} seeks company: graze spot {spot} near #{ally.NetworkObjectId} of herd {ally._herd.Id}, {allyDistance:0.0} m off."
                : $"#{NetworkObjectId}: herd {herd.Id} seeks company near #{ally.NetworkObjectId}, {allyDistance:0.0} m off: {tally.Describe(false)}; usual pick.");
            return found;
        }

        // The nearest member of another herd that could join this one without
        // passing six bulls.
        private BeetleBullAI NearestCompanyServer(Herd herd, float range, out float distance)
        {
            BeetleBullAI ally = null;
            float bestSquared = range * range;
            Vector3 from = transform.position;
            int memberCount = herd.Members.Count;
            for (int h = 0; h < Herds.Count; h++)
            {
                Herd company = Herds[h];
                if (company == herd || memberCount + company.Members.Count > 6) continue;
                List<BeetleBullAI> members = company.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    Vector3 p = members[i].transform.position;
                    float dx = p.x - from.x;
                    float dz = p.z - from.z;
                    float distanceSq = dx * dx + dz * dz;
                    if (distanceSq <= bestSquared) { bestSquared = distanceSq; ally = members[i]; }
                }
            }
            distance = Mathf.Sqrt(bestSquared);
            return ally;
        }

        // One line summarising what the pick rejected, instead of just "picked nothing".
        private void LogGrazePick(bool flee, bool found, in GrazeTally nodeTally, in GrazeTally wanderTally)
        {
            string detail = string.Empty;
            if (nodeTally.Note != null) detail = nodeTally.Note;
            else if (nodeTally.Tries > 0 && nodeTally.Rejected > 0) detail = nodeTally.Describe(false);
            if (wanderTally.Tries > 0 && wanderTally.Rejected > 0)
                detail = (detail.Length > 0 ? detail + ", " : string.Empty) + wanderTally.Describe(true);

            if (detail.Length > 0) Dbg($"#{NetworkObjectId}: graze: {detail}.");
            if (!found) Dbg($"#{NetworkObjectId}: graze: no clear node spot{(flee ? string.Empty : " or local point")}; {(flee ? "standing" : "grazing in place")}.");
        }

        /// <summary>
        /// Tries up to four nodes. Each is recorded in _triedGrazeNodes so the next choice skips
        /// it, and one fallback is shared across all of them. A fully clear spot returns at once;
        /// otherwise the best fallback found is used.
        /// </summary>
        private bool TryPickNodeGrazeSpot(in GrazeAvoid avoid, ref GrazeTally tally, out Vector3 spot)
        {
            spot = default;
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0)
            {
                tally.Note = "no outside AI nodes";
                return false;
            }

            Vector3 origin = transform.position;
            GrazeFallback fallback = default;
            int tried;
            for (tried = 0; tried <= 3;)
            {
                if (!TryChooseGrazeNode(nodes, in avoid, origin, tried, out Vector3 chosen, out int chosenIndex))
                {
                    // Running out of nodes after the first one just ends the loop so the fallback
                    // can be used. On the first try it means every node is excluded.
                    if (tried > 0) break;
                    if (DebugLogsEnabled)
                        tally.Note = $"all {nodes.Length} outside nodes are within 30 m of the ship or 20 m of the main entrance";
                    return false;
                }

                // tried is advanced here, so after the loop it counts the nodes used, which the
                // fallback log reports.
                _triedGrazeNodes[tried++] = chosenIndex;
                if (TryGrazeSpotNearNode(chosen, in avoid, origin, ref fallback, ref tally, out spot)) return true;
                // A fallback with a complete path is good enough; stop trying other nodes.
                if (fallback.Has && fallback.Complete) break;
            }

            // No fully clear spot around a node: take the best fallback.
            if (fallback.Has)
            {
                spot = fallback.Point;
                if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: no fully clear graze spot near {tried} node(s); taking {spot} ({(fallback.Complete ? "complete" : "partial")} path, {fallback.Clearance:0.0} m clearance{(avoid.IsActive ? $", {(fallback.Accepted ? "inside" : "outside")} the {avoid.Kind} rule, {fallback.Score:0.0} m off" : string.Empty)}).");
                return true;
            }
            return false;
        }

        // A short local wander: any direction, or a cone away from the player.
        private bool TryPickLocalWanderSpot(in GrazeAvoid avoid, ref GrazeTally tally, out Vector3 spot)
        {
            spot = default;
            Vector3 from = transform.position;

            // Away from the player: the cone points along the direction away from her.
            float awayDegrees = 0f;
            bool fleeing = false;
            if (avoid.Kind == GrazeAvoidKind.AwayFromPlayer)
            {
                Vector3 awayOffset = avoid.Origin - avoid.Point;
                awayOffset.y = 0f;
                if (awayOffset.sqrMagnitude > 0.0001f)
                {
                    // Atan2(x, z) gives the yaw measured from +z toward +x, matching
                    // Quaternion.Euler's yaw. An offset pointing along −z gives 180°, so probes
                    // then fall between 90° and 270°.
                    awayDegrees = Mathf.Atan2(awayOffset.x, awayOffset.z) * Mathf.Rad2Deg;
                    fleeing = true;
                }
            }

            // Six probes; a spot short of full clearance is kept as a fallback.
            GrazeFallback toward = default;
            for (int i = 0; i < 6; i++)
            {
                tally.Tries++;
                float yaw = fleeing ? awayDegrees + UnityEngine.Random.Range(-90f, 90f) : UnityEngine.Random.Range(0f, 360f);
                float distance = UnityEngine.Random.Range(5f, 8f);
                Vector3 offset = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 probe = from + offset * distance;
                ClearanceFault fault = MeasureClearPoint(probe, 1.5f, out Vector3 clear, out float clearance);

                // Probes that drift past 8 m while snapping to the NavMesh are dropped, which
                // keeps the wander local.
                if (fault == ClearanceFault.NoNavMesh || !IsClearOfGrazeExclusions(clear) || PlanarDistance(from, clear) > 8f)
                { tally.Other++; continue; }
                if (fault == ClearanceFault.None)
                {
                    spot = clear;
                    return true;
                }

                if (fault == ClearanceFault.Probe) tally.Probe++;
                else if (clearance < 0.9f) tally.Edge++;
                else toward.Offer(clear, true, true, clearance, 0f);
            }

            if (!toward.Has) return false;
            spot = toward.Point;
            return true;
        }

        /// <summary>
        /// Makes one pass over the nodes and keeps two random picks: one among all nodes the avoid
        /// rule accepts, and one among accepted nodes within 60 m straight-line (3600 squared). The
        /// near pick wins when there is one. If no node is accepted, the node with the highest
        /// avoid Score is used. The method returns false only when no untried node clears the
        /// exclusions.
        /// </summary>
        private bool TryChooseGrazeNode(GameObject[] nodes, in GrazeAvoid avoid, Vector3 origin, int tried, out Vector3 chosen, out int chosenIndex)
        {
            float closeRangeSquared = 60f * 60f;
            int totalNodes = 0;
            int matchingNodes = 0;
            int closeNodes = 0;
            Vector3 closeNode = default;
            int closeNodeIndex = -1;
            Vector3 anyNode = default;
            int anyNodeIndex = -1;
            float fallbackScore = float.MinValue;
            Vector3 fallbackNode = default;
            int fallbackNodeIndex = -1;

            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject node = nodes[i];
                if (node == null || IsTriedGrazeNode(i, tried)) continue;
                Vector3 position = node.transform.position;
                if (!IsClearOfGrazeExclusions(position)) continue;
                totalNodes++;
                if (avoid.IsActive)
                {
                    float score = avoid.Score(position);
                    // The highest-scoring node is tracked before the Accepts check, so the
                    // fallback can be a node the rule refuses.
                    if (score > fallbackScore) { fallbackScore = score; fallbackNode = position; fallbackNodeIndex = i; }
                    if (!avoid.Accepts(position)) continue;
                }

                matchingNodes++;
                // The same one-pass random choice as the migration pick: the nth matching node
                // replaces the pick with a zero draw out of n.
                if (UnityEngine.Random.Range(0, matchingNodes) == 0)
                {
                    anyNode = position;
                    anyNodeIndex = i;
                }

                if ((position - origin).sqrMagnitude > closeRangeSquared) continue;

                closeNodes++;
                if (UnityEngine.Random.Range(0, closeNodes) == 0)
                {
                    closeNode = position;
                    closeNodeIndex = i;
                }
            }

            if (matchingNodes > 0)
            {
                chosen = closeNodes > 0 ? closeNode : anyNode;
                chosenIndex = closeNodes > 0 ? closeNodeIndex : anyNodeIndex;
                return true;
            }

            chosen = fallbackNode;
            chosenIndex = fallbackNodeIndex;
            // chosen and chosenIndex are set even on failure. With no clear node the index is −1.
            if (totalNodes == 0) return false;

            if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: no outside node clears the {avoid.Kind} rule; taking the farthest, {fallbackScore:0.0} m off.");
            return true;
        }

        /// <summary>
        /// Looks only at the first tried entries, so stale indices from an earlier pick in later
        /// slots are ignored.
        /// </summary>
        private bool IsTriedGrazeNode(int index, int tried)
        {
            for (int i = 0; i < tried; i++)
                if (_triedGrazeNodes[i] == index) return true;
            return false;
        }

        /// <summary>
        /// Makes three attempts at random points within a 6 m disc around the node, then one at the
        /// node itself. Only a spot with no clearance fault, a complete path and the rule's
        /// acceptance is returned. Spots that pass clearance but miss one of those are offered to
        /// the shared fallback with their travel clearance and score.
        /// </summary>
        private bool TryGrazeSpotNearNode(Vector3 chosen, in GrazeAvoid avoid, Vector3 origin, ref GrazeFallback fallback, ref GrazeTally tally, out Vector3 spot)
        {
            spot = default;
            const float localAttemptRadius = 6f;
            // Three offset attempts, then the chosen node itself.
            const int candidateAttempts = 4;
            for (int attempt = 0; attempt < candidateAttempts; attempt++)
            {
                tally.Tries++;
                Vector3 target = chosen;
                if (attempt < candidateAttempts - 1)
                {
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * localAttemptRadius;
                    target += new Vector3(offset.x, 0f, offset.y);
                }
                ClearanceFault priority = MeasureClearPoint(target, localAttemptRadius, out Vector3 result, out float clearance);
                // A missing NavMesh point or an excluded spot is counted under Other and skipped.
                if (priority == ClearanceFault.NoNavMesh || !IsClearOfGrazeExclusions(result))
                {
                    tally.Other++;
                    continue;
                }
                // A probe fault, or less than 0.9 m of clearance, counts against the tally and
                // does not even become a fallback.
                if (priority == ClearanceFault.Probe || clearance < 0.9f)
                {
                    if (priority == ClearanceFault.Probe) tally.Probe++;
                    else tally.Edge++;
                    continue;
                }
                bool complete = true;
                float travelClearance = clearance;
                // A spot more than 8 m out, or a rule that needs a complete path,
                // gets its path checked as well.
                if (avoid.NeedsCompletePath || PlanarDistance(origin, result) > 8f)
                {
                    PathIsClear(origin, result, out float pathClearance, out complete);
                    // Travel clearance is the narrower of the spot's clearance and the path's, so
                    // a roomy spot behind a tight gap scores as tight.
                    travelClearance = Mathf.Min(clearance, pathClearance);
                    if (!complete && !avoid.NeedsCompletePath || travelClearance < 0.9f)
                    {
                        tally.Path++;
                        continue;
                    }
                }
                bool accepted = !avoid.IsActive || avoid.Accepts(result);
                if (priority == ClearanceFault.None && complete && accepted)
                {
                    spot = result;
                    return true;
                }
                fallback.Offer(result, complete, accepted, travelClearance, avoid.Score(result));
            }
            return false;
        }

        // A graze pick has to survive the survival rules that apply where the bull
        // stands — the ship's 30 m, the main entrance's 20 m — not just
        // the one it was asked about.
        private bool IsClearOfGrazeExclusions(Vector3 position)
        {
            float shipMin = 30f;
            float entranceMin = 20f;
            if (_hasShipPosition && (position - _shipPosition).sqrMagnitude < shipMin * shipMin)
                return false;
            if (_hasMainEntrance && (position - _mainEntrancePosition).sqrMagnitude < entranceMin * entranceMin)
                return false;
            return true;
        }

        private bool CanStartAlert()
        {
            // Alert can start only from grazing or recovery, and never while stunned.
            switch (currentBehaviourStateIndex)
            {
                case StateGraze:
                case StateRecover:
                    return !EnemyStun.IsStunned(this);
            }
            return false;
        }

        /// <summary>
        /// Any flee is cleared first. The charge is marked as a grudge follow-up only when the
        /// attacker is the current grudge target and the first ram on that grudge is done. The
        /// alert itself lasts 0.8 s.
        /// </summary>
        private void BeginAlertServer(PlayerControllerB attacker)
        {
            // Anger outranks a flee.
            ClearFleeServer();
            targetPlayer = attacker;
            PlayerControllerB grudge = GrudgeTargetServer();
            _grudgeFollowUpCharge = grudge != null && grudge == attacker && _grudgeFirstRamDone;
            movingTowardsTargetPlayer = false;
            SetGrazing(false);
            StandStill();
            _alertEndTime = Time.time + 0.8f;
            SetStateServer(StateAlert);
            HeadDuckClientRpc();
        }

        // Anger without a charge: the bull drops its head, stares, and takes its
        // own good time before the ram. targetPlayer is untouched, so the grudge
        // target and the ram logic see the anger as what it is.
        private void SetGrudgeServer(PlayerControllerB attacker)
        {
            // GrudgeTargetServer drops an expired grudge first, so a stale grudge on the same
            // player counts as new and resets the ram flags. A live grudge on the same attacker
            // only gets its timer extended.
            if (GrudgeTargetServer() != attacker)
            {
                _grudgePlayer = attacker;
                _grudgeFirstRamDone = false;
                _grudgeFollowUpCharge = false;
            }
            // The grudge lasts 20 seconds.
            _grudgeUntil = Time.time + 20f;
            if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: grudge on player {attacker.playerClientId} for 20 s.");
        }

        /// <summary>
        /// Reading the grudge also ends it when the 20 s have passed or the player is no longer an
        /// ordinary outside player. Callers therefore get null for a grudge that has lapsed without
        /// anything else clearing it.
        /// </summary>
        private PlayerControllerB GrudgeTargetServer()
        {
            PlayerControllerB target = _grudgePlayer;
            if (target == null) return null;
            if (Time.time >= _grudgeUntil) DropGrudgeServer("expired");
            else if (!IsOrdinaryOutsidePlayer(target)) DropGrudgeServer(PlayerGoneReason(target));
            else return target;
            return null;
        }

        private void DropGrudgeServer(string reason)
        {
            if (_grudgePlayer == null) return;
            _grudgePlayer = null;
            _grudgeFirstRamDone = false;
            if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: grudge over ({reason}).");
        }

        private static string PlayerGoneReason(PlayerControllerB player)
        {
            // Only the cases that are not dead are told apart: a living player who is not inside
            // the facility is reported as in the ship.
            if (player.isPlayerDead || !player.isPlayerControlled) return "player dead";
            return player.isInsideFactory ? "player in the facility" : "player in the ship";
        }

        // A grudging bull at rest re-raises the head for the grudge target walking
        // past within hearing. Returns true when it re-aggroed.
        private bool TryResumeGrudgeServer()
        {
            PlayerControllerB grudge = GrudgeTargetServer();
            if (grudge == null) return false;
            float distance = PlanarDistance(transform.position, grudge.transform.position);
            // Only within 25 m planar distance; a grudge target farther off is left alone.
            if (distance > 25f) return false;
            if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: re-charges (grudge {_grudgeUntil - Time.time:0} s left, {distance:0} m).");
            BeginAlertServer(grudge);
            return true;
        }

        private void BeginChargeServer()
        {
            // Starting a charge clears the per-charge state: the set of enemies already hit, so
            // each can be rammed once per charge, and the one-time blocked-line log.
            SetStateServer(StateCharge);
            _chargeEndTime = Time.time + ChargeMaxSeconds;
            _ramHitEnemies.Clear();
            _ramBlockedLogged = false;
            ConfigureAgentMotion(MotionTier.Charge);
            _moving = false;
            if (targetPlayer != null)
                MoveTo(targetPlayer.transform.position, 0.5f, MotionTier.Charge);
        }

        /// <summary>
        /// Checks a capsule of radius 1.2 m that includes triggers. The first valid player with a
        /// clear line is rammed, and the scan stops there. Other enemies are hit once each per
        /// charge, and other bulls are skipped. The number of hits is limited by the length of the
        /// _ramHits buffer.
        /// </summary>
        private void DetectRamContactServer()
        {
            ResolveRamCapsule(out Vector3 capsuleTop, out Vector3 capsuleBottom);
            int hitCount = Physics.OverlapCapsuleNonAlloc(
                capsuleTop,
                capsuleBottom,
                1.2f,
                _ramHits,
                _ramMask,
                QueryTriggerInteraction.Collide);

            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = _ramHits[i];
                if (hit == null) continue;

                PlayerControllerB player = hit.GetComponent<PlayerControllerB>();
                if (player != null)
                {
                    if (IsValidRamTarget(player) && HasClearRamLine(player))
                    {
                        RamPlayerServer(player);
                        return;
                    }

                    continue;
                }

                EnemyAICollisionDetect detector = hit.GetComponent<EnemyAICollisionDetect>();
                EnemyAI enemy = detector != null ? detector.mainScript : null;
                if (enemy == null || enemy == this || enemy.isEnemyDead || enemy is BeetleBullAI) continue;
                // Add returns false for an enemy already hit this charge, so repeated contact does
                // not hit it again.
                if (!_ramHitEnemies.Add(enemy)) continue;

                // The server-side enemy handles damage, ragdoll force, and death-state routing.
                enemy.HitEnemyOnLocalClient(2, FlatForward(), null, true);
            }
        }

        private void ResolveRamCapsule(out Vector3 top, out Vector3 bottom)
        {
            // The authored hit point wins, then the head bone, then an estimate from the pivot.
            if (ramHitPoint != null)
            {
                top = ramHitPoint.position;
            }
            else if (headBone != null)
            {
                top = headBone.position + FlatForward() * 1f;
            }
            else
            {
                top = transform.position + Vector3.up * 2.6f + FlatForward() * 1.6f;
            }

            bottom = top;
            // The capsule runs straight down from the top to no higher than 1 m above the pivot.
            // For example, with the pivot at 0 and the estimated top at 2.6, the bottom is at 1.0;
            // a top below that height collapses to a sphere.
            bottom.y = Mathf.Min(top.y, transform.position.y + 1f);
        }

        private bool HasClearRamLine(PlayerControllerB player)
        {
            // Without StartOfRound there is no collision mask to test against, so the ram is
            // refused.
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return false;

            int mask = round.collidersAndRoomMaskAndDefault;
            // The line runs from 1.9 m above the bull to 1.2 m above the player.
            Vector3 from = transform.position + Vector3.up * 1.9f;
            Vector3 to = player.transform.position + Vector3.up * 1.2f;
            // Two directed rays: a collider can be missed when cast from one side only.
            if (!Physics.Linecast(from, to, out RaycastHit blocked, mask, QueryTriggerInteraction.Ignore)
                && !Physics.Linecast(to, from, out blocked, mask, QueryTriggerInteraction.Ignore))
                return true;

            // A blocked line is logged only once per charge, because BeginChargeServer resets the
            // flag.
            if (!_ramBlockedLogged)
            {
                _ramBlockedLogged = true;
                if (DebugLogsEnabled) Dbg($"#{NetworkObjectId}: ram skipped, player slot {player.playerClientId} is behind '{blocked.collider.name}'.");
            }
            return false;
        }
    }
}
