/*
 * Runs the Moder's patrol and its server-side mood director. MaintainPatrol is the per-tick entry
 * point: it retries building a ring of reachable landmarks around the territory anchor, diverts to
 * any pending noise, and otherwise alternates between walking a leg and holding a vigil. Legs and
 * vigils hand off through shared fields such as _legLandmark, _vigilNext and _lastVigilLandmark,
 * so the patrol methods are meant to run in that tick order. The rest of the code runs on the
 * server, apart from the local hypnosis report and the client RPC. It holds the hypnosis offer
 * state in network variables, raises agitation from door slams, lights, crowding and lingering
 * hypnosis, and turns dropped scrap into truces.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI
{
    public sealed partial class ModerAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// One patrol step. Pending noise is handled before the vigil check, so a noise heard
        /// mid-vigil cancels that vigil and starts its leg in the same call. A running vigil
        /// returns early, so no leg arrival or stall checks run while the Moder stands watch.
        /// </summary>
        private void MaintainPatrol(float now)
        {
            float patrolSpeed = PatrolSpeed;
            // BuildRing pushes _nextRingBuildTime forward before anything can fail, so a ring that
            // can't be built is retried at RingRetrySeconds intervals, not on every call.
            if (!_ringBuilt && now >= _nextRingBuildTime)
            {
                BuildRing(now);
            }

            if (_noisePending)
            {
                InvestigateNoise(patrolSpeed, now);
            }

            if (_vigilActive)
            {
                StepVigil(patrolSpeed, now);
                return;
            }

            if (!_legActive)
            {
                ResumePatrol(patrolSpeed, now);
                return;
            }

            float legRemaining = FlatDistance(transform.position, _legTarget);
            if (ModerPatrolLogic.Arrived(legRemaining))
            {
                ArriveAtLeg(patrolSpeed, now);
                return;
            }

            // LegStalled takes the leg record by ref so it can update its own progress
            // bookkeeping. A stalled ring or ship-edge leg is abandoned for a freshly picked
            // landmark, which may be the ship edge (-2).
            if (ModerPatrolLogic.LegStalled(ref _leg, legRemaining, now))
            {
                // An enemy-noise leg has no ring fallback: a stalled one walks
                // back to normal patrol.
                if (_legLandmark == -3)
                {
                    ResumePatrol(patrolSpeed, now);
                    return;
                }

                StartLeg(PickLandmark(), patrolSpeed, now);
            }
        }

        /// <summary>
        /// Clears the leg, the vigil, the pre-picked next landmark and any pending noise, and
        /// reports whether a leg or vigil was actually running. The ring, _ringIndex and
        /// _lastVigilLandmark are kept, so patrol picks up from the same ring afterwards.
        /// </summary>
        private bool CancelPatrol()
        {
            bool wasActive = _vigilActive || _legActive;
            _vigilActive = false;
            _vigilNext = -1;
            _legActive = false;
            _noisePending = false;
            return wasActive;
        }

        private void CancelPatrolForStalk()
        {
            // The repath clock is reset only when a patrol was really interrupted.
            if (CancelPatrol())
            {
                // Restart the Stalk repath clock so it retargets right away.
                _nextStalkRepathTime = 0f;
            }
        }

        /// <summary>
        /// During a vigil, face the vigil's current heading; no-op off a vigil.
        /// </summary>
        private void UpdateVigilFacing()
        {
            if (!_vigilActive)
            {
                return;
            }

            // The vigil yaw rotates world forward about the Y axis. For example, a yaw of 90 faces
            // +X from the current position.
            FaceTowards(transform.position + Quaternion.Euler(0f, _vigilYaw, 0f) * Vector3.forward);
        }

        /// <summary>
        /// Picks patrol landmarks from the level's AI nodes. Each node is filtered by ship distance
        /// and anchor distance, snapped to a nav-mesh point with a complete path, and stored
        /// compactly. Only ring candidates go to SelectRing, and the ship-edge point is chosen
        /// separately from every candidate.
        /// </summary>
        private void BuildRing(float now)
        {
            _nextRingBuildTime = now + RingRetrySeconds;

            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0 || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            float territory = Config.TerritoryRadius.Value;
            float minShip = Mathf.Max(35f, 10f);
            Collider ship = StartOfRound.Instance != null ? StartOfRound.Instance.shipBounds : null;

            // Resolve each candidate node to a referenceable nav-mesh point first,
            // so the pure selection below measures reachable landmarks only.
            Vector3[] nodePoints = new Vector3[nodes.Length];
            float[] nodeShipDistance = new float[nodes.Length];
            bool[] nodeIsRing = new bool[nodes.Length];
            int candidates = 0;
            int ringCandidates = 0;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null)
                {
                    continue;
                }

                Vector3 position = nodes[i].transform.position;
                // With no ship collider the distance stays infinite, so the node is never excluded
                // as ship footprint and never qualifies as a ship edge, leaving the ring test
                // alone to decide.
                float shipDistance = float.PositiveInfinity;
                if (ship != null)
                {
                    shipDistance = FlatDistance(position, ship.ClosestPoint(position));
                    // The landed ship's footprint is outside the ring entirely.
                    if (shipDistance <= 10f)
                    {
                        continue;
                    }
                }

                float anchorDistance = FlatDistance(position, _territoryAnchor);
                // The ring band runs from 5 units out to twice the territory radius. With a radius
                // of 20, nodes between 5 and 40 units from the anchor qualify.
                bool isRing = anchorDistance >= 5f
                              && anchorDistance <= territory * 2f;
                // A ship-edge node qualifies on distance alone and joins the pool.
                bool isShipEdge = shipDistance >= minShip
                                  && shipDistance <= 50f;
                if (!isRing && !isShipEdge)
                {
                    continue;
                }

                // The stored point is the snapped nav-mesh position, not the raw node position, so
                // later legs aim at a point the agent has already pathed to.
                if (!TryPatrolPoint(position, LandmarkSampleRadius, out Vector3 referenceable))
                {
                    continue;
                }

                // The three candidate arrays are filled from index 0, so only their first
                // `candidates` entries are valid. The tail keeps default values.
                nodePoints[candidates] = referenceable;
                nodeShipDistance[candidates] = shipDistance;
                nodeIsRing[candidates] = isRing;
                candidates++;
                if (isRing)
                {
                    ringCandidates++;
                }
            }

            ModerFlatPoint[] ringPoints = new ModerFlatPoint[ringCandidates];
            // candidateOf maps each ring-point index back to its candidate index, so the indices
            // SelectRing returns can be turned back into nav-mesh points.
            int[] candidateOf = new int[ringCandidates];
            int ringIndex = 0;
            for (int i = 0; i < candidates; i++)
            {
                if (nodeIsRing[i])
                {
                    ringPoints[ringIndex] = FlatPoint(nodePoints[i]);
                    candidateOf[ringIndex] = i;
                    ringIndex++;
                }
            }

            int[] ring = ModerPatrolLogic.SelectRing(
                FlatPoint(_territoryAnchor), ringPoints, territory, UnityEngine.Random.value);
            if (ring.Length == 0)
            {
                if (Verbose)
                {
                    Plugin.Log?.LogInfo(string.Format(
                        "[ModerAI] No reachable patrol landmark among {0} nodes; keeping watch, retry in {1:0} s.",
                        nodes.Length, 10f));
                }

                return;
            }

            // Keep at least two landmarks so the Mask always has somewhere else to go.
            int count = Mathf.Max(ring.Length, 2);
            _ringPoints = new Vector3[count];
            _ringFlat = new ModerFlatPoint[count];
            for (int i = 0; i < count; i++)
            {
                _ringPoints[i] = i < ring.Length ? nodePoints[candidateOf[ring[i]]] : _territoryAnchor;
                _ringFlat[i] = FlatPoint(_ringPoints[i]);
            }

            // The copy trims the distances to the valid candidates, so the unfilled tail (zeros)
            // can't be picked. The returned index points straight into nodePoints, and it may be a
            // ship-edge node that isn't in the ring.
            float[] shipDistances = new float[candidates];
            Array.Copy(nodeShipDistance, shipDistances, candidates);
            int edge = ModerPatrolLogic.PickShipEdge(shipDistances);
            // When no edge is found, _shipEdgePoint keeps whatever it held before. Only
            // _shipEdgeKnown gates its use in PickLandmark.
            _shipEdgeKnown = edge >= 0;
            if (_shipEdgeKnown)
            {
                _shipEdgePoint = nodePoints[edge];
                _shipEdgeFromAnchor = FlatDistance(_territoryAnchor, _shipEdgePoint);
            }

            // Set only after a successful selection, which stops MaintainPatrol from retrying.
            _ringBuilt = true;
            if (Verbose)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "[ModerAI] Patrol ring: {0} landmarks{1}, ship edge {2}.",
                    count, count > ring.Length ? " (spawn point added)" : string.Empty,
                    _shipEdgeKnown ? string.Format("{0:0} m from spawn", _shipEdgeFromAnchor) : "none"));
            }
        }

        /// <summary>
        /// Starts a leg toward the ring landmark NearestRingIndex returns for the current position,
        /// with the last vigil landmark handed in as well. A negative result turns into a landmark
        /// vigil instead.
        /// </summary>
        private void ResumePatrol(float speed, float now)
        {
            int landmark = ModerPatrolLogic.NearestRingIndex(
                FlatPoint(transform.position), _ringFlat, _lastVigilLandmark);
            if (landmark < 0)
            {
                // No usable landmarks yet; stand watch.
                BeginVigil(ModerVigilKind.Landmark, -1, now);
                return;
            }

            _ringIndex = landmark;
            StartLeg(landmark, speed, now);
        }

        /// <summary>
        /// Returns -2 for the ship edge or a ring index. The pick counter goes up on every call,
        /// including ship-edge picks, and _ringIndex is left unchanged when -2 is returned. The
        /// ship edge can only be chosen while it is known and the ship has landed.
        /// </summary>
        private int PickLandmark()
        {
            _pickNumber++;
            if (ModerPatrolLogic.PicksShipEdge(
                    _pickNumber, PatrolNight, _shipEdgeKnown && PatrolShipLanded,
                    _shipEdgeFromAnchor, Config.TerritoryRadius.Value))
            {
                return -2;
            }

            _ringIndex = ModerPatrolLogic.NextRingIndex(_ringIndex, _ringPoints.Length, UnityEngine.Random.value);
            return _ringIndex;
        }

        /// <summary>
        /// Handles only -2 and ring indices. A noise leg (-3) must go through the overload that
        /// takes an explicit target, as InvestigateNoise does.
        /// </summary>
        private Vector3 LandmarkPoint(int landmark)
            => landmark == -2 ? _shipEdgePoint : _ringPoints[landmark];

        private void StartLeg(int landmark, float speed, float now)
        {
            StartLeg(landmark, LandmarkPoint(landmark), speed, now);
        }

        /// <summary>
        /// Resets the stall tracker with the starting distance, then calls Move to restore speed
        /// and acceleration, because BeginVigil halted the agent, and only then sets the
        /// destination.
        /// </summary>
        private void StartLeg(int landmark, Vector3 target, float speed, float now)
        {
            _legActive = true;
            _legLandmark = landmark;
            _legTarget = target;
            _leg = ModerPatrolLogic.StartLeg(FlatDistance(transform.position, target), now);
            Move(speed, DefaultAcceleration);
            GoTo(target);
        }

        /// <summary>
        /// Ends the current leg and chooses what follows: a noise vigil, an immediate new leg, or a
        /// landmark vigil.
        /// </summary>
        private void ArriveAtLeg(float speed, float now)
        {
            _legActive = false;
            int arrived = _legLandmark;

            // An enemy-noise leg ends in a noise vigil rather than a landmark one.
            if (arrived == -3)
            {
                BeginVigil(ModerVigilKind.Noise, -3, now);
                return;
            }

            // Never pause twice in a row at the same landmark.
            if (arrived == _lastVigilLandmark)
            {
                // The repeat landmark gets no vigil. The Moder leaves at once for a newly picked
                // landmark.
                StartLeg(PickLandmark(), speed, now);
                return;
            }

            // The vigil kind depends on whether the arrival was the ship edge (-2) and on whether
            // it is patrol night.
            BeginVigil(ModerPatrolLogic.LandmarkVigilKind(
                arrived == -2, PatrolNight), arrived, now);
        }

        /// <summary>
        /// Stops the agent and starts a timed vigil whose length VigilSeconds draws with a random
        /// roll.
        /// </summary>
        private void BeginVigil(ModerVigilKind kind, int landmark, float now)
        {
            // Stop physically; the next leg resumes the agent via Move.
            Halt();
            _legActive = false;
            _vigilActive = true;
            _vigilStart = now;
            _vigilDuration = ModerPatrolLogic.VigilSeconds(kind, UnityEngine.Random.value);
            _vigilTurned = false;
            // Only real ring landmarks and the ship edge are recorded. Vigils at -1 and -3 leave
            // the no-repeat rule untouched.
            if (landmark >= 0 || landmark == -2)
            {
                _lastVigilLandmark = landmark;
            }

            // The next leg is chosen now, before VigilStartYaw runs, because the default facing
            // looks toward that landmark. Noise vigils and an empty ring store -1, so StepVigil
            // resumes through the nearest landmark.
            _vigilNext = kind == ModerVigilKind.Noise || _ringPoints.Length == 0
                ? -1
                : PickLandmark();
            _vigilYaw = VigilStartYaw(kind);
        }

        /// <summary>
        /// Ends the vigil once its duration passes and starts either the pre-picked leg or a
        /// nearest-landmark resume. Before that, it applies at most one random turn.
        /// </summary>
        private void StepVigil(float speed, float now)
        {
            float elapsed = now - _vigilStart;
            if (elapsed >= _vigilDuration)
            {
                _vigilActive = false;
                int next = _vigilNext;
                _vigilNext = -1;
                if (next == -1)
                {
                    ResumePatrol(speed, now);
                }
                else
                {
                    StartLeg(next, speed, now);
                }

                return;
            }

            // _vigilTurned limits each vigil to a single turn, whatever VigilTurnDue would
            // otherwise allow.
            if (ModerPatrolLogic.VigilTurnDue(elapsed, _vigilDuration, _vigilTurned))
            {
                _vigilTurned = true;
                _vigilYaw += ModerPatrolLogic.VigilTurnDegrees(UnityEngine.Random.value);
            }
        }

        /// <summary>
        /// Works out the starting yaw from the facing rule for this vigil kind and the current ship
        /// distance. Every branch falls back to the current yaw when it has no usable target.
        /// </summary>
        private float VigilStartYaw(ModerVigilKind kind)
        {
            float fallback = transform.eulerAngles.y;

            // PatrolShipDistance is infinite when the ship is absent, not landed or leaving.
            ModerVigilFacing facing = ModerPatrolLogic.VigilFacing(kind, PatrolShipDistance(transform.position));

            switch (facing)
            {
                case ModerVigilFacing.Ship:
                    Collider ship = StartOfRound.Instance != null ? StartOfRound.Instance.shipBounds : null;
                    return ship != null ? YawTowards(ship.bounds.center, fallback) : fallback;
                case ModerVigilFacing.Noise:
                    return YawTowards(_investigatedNoise, fallback);
                default:
                    // Faces the landmark BeginVigil already picked. With none (-1), the current
                    // heading is kept.
                    return _vigilNext == -1
                        ? fallback
                        : YawTowards(LandmarkPoint(_vigilNext), fallback);
            }
        }

        /// <summary>
        /// Clears the pending flag first, so an unreachable noise is dropped rather than retried on
        /// every tick.
        /// </summary>
        private void InvestigateNoise(float speed, float now)
        {
            _noisePending = false;

            // The point must be reachable on foot; unpathable noises are ignored.
            if (!TryPatrolPoint(_pendingNoise, 5f, out Vector3 point))
            {
                return;
            }

            // Cut whatever I was doing, whether this interrupts a leg or a vigil.
            _vigilActive = false;
            _vigilNext = -1;
            // The raw noise position is kept for vigil facing, while the leg itself walks to the
            // snapped nav-mesh point.
            _investigatedNoise = _pendingNoise;
            StartLeg(-3, point, speed, now);
        }

        /// <summary>
        /// Snaps a position to the nav mesh within sampleRadius and succeeds only if the snap
        /// worked and the agent can compute a complete path there. The shared path1 buffer is
        /// overwritten, and on early failure `point` is just the input position.
        /// </summary>
        private bool TryPatrolPoint(Vector3 position, float sampleRadius, out Vector3 point)
        {
            point = position;
            RoundManager rm = RoundManager.Instance;
            if (rm == null || agent == null || !agent.enabled || !agent.isOnNavMesh || path1 == null)
            {
                return false;
            }

            point = rm.GetNavMeshPosition(position, rm.navHit, sampleRadius, agentMask);
            return rm.GotNavMeshPositionResult && agent.CalculatePath(point, path1) && path1.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// 9 is 3 units squared. The Moder's own position is checked first, then every living
        /// spawned enemy.
        /// </summary>
        private bool NoiseNearEnemy(Vector3 noisePosition)
        {
            if ((transform.position - noisePosition).sqrMagnitude <= 9f)
            {
                return true;
            }

            List<EnemyAI> spawned = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            if (spawned == null)
            {
                return false;
            }

            for (int i = 0; i < spawned.Count; i++)
            {
                EnemyAI enemy = spawned[i];
                if (enemy != null && !enemy.isEnemyDead && (enemy.transform.position - noisePosition).sqrMagnitude <= 9f)
                {
                    return true;
                }
            }

            return false;
        }

        private static float PatrolShipDistance(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.shipBounds == null || !round.shipHasLanded || round.shipIsLeaving)
            {
                return float.PositiveInfinity;
            }

            return FlatDistance(position, round.shipBounds.ClosestPoint(position));
        }

        /// <summary>
        /// Atan2(x, z) gives a Unity yaw where 0 faces +Z. A target straight along +X gives 90.
        /// Targets within 0.1 units horizontally keep the fallback, since their direction is
        /// unreliable.
        /// </summary>
        private float YawTowards(Vector3 position, float fallback)
        {
            Vector3 flat = position - transform.position;
            flat.y = 0f;
            return flat.sqrMagnitude < 0.01f
                ? fallback
                : Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        }

        private static ModerFlatPoint FlatPoint(Vector3 position) => new ModerFlatPoint(position.x, position.z);

        private bool DynamicDirectorActive => Config != null && Config.DynamicDirectorEnabled.Value;

        internal Vector3 HypnosisEyePosition => EyePosition;

        internal AudioClip HypnosisResonanceClip => audio != null ? audio.StareDrone : null;

        /// <summary>
        /// These properties read networked values, so clients see the server's hypnosis and action
        /// flags.
        /// </summary>
        internal bool IsHypnosisFlareActive => !isEnemyDead && _hypnosisEngaged.Value;

        internal bool IsWalkingBackLocal => _walkingBack.Value;

        internal bool IsBluffChargingLocal => _bluffCharging.Value;

        /// <summary>
        /// allowShip is copied out before every check, so callers get it even when false is
        /// returned. An offer exists only in Stare, or in Siege with action 5, and only for the
        /// player in the networked target slot.
        /// </summary>
        internal bool IsOfferingHypnosisTo(PlayerControllerB player, out bool allowShip)
        {
            allowShip = _hypnosisAllowShip.Value;
            if (isEnemyDead || !IsSpawned || player == null)
            {
                return false;
            }

            ModerState state = State;
            if (state != ModerState.Stare && !(state == ModerState.Siege && _activeAction.Value == 5))
            {
                return false;
            }

            int target = _hypnosisTargetSlot.Value;
            return target >= 0 && VictimRpc.FromSlot(target) == player;
        }

        /// <summary>
        /// Runs on a client and reports hypnosis status for the local player's own slot. It does
        /// nothing when that player has no slot.
        /// </summary>
        internal void ReportHypnosisStatusLocal(bool engaged, bool brokenCleanly)
        {
            if (!IsSpawned || isEnemyDead)
            {
                return;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            int slot = SlotOf(manager != null ? manager.localPlayerController : null);
            if (slot < 0)
            {
                return;
            }

            ReportHypnosisStatusServerRpc(slot, engaged, brokenCleanly);
        }

        /// <summary>
        /// RequireOwnership is false so any client can call this RPC. SenderOwnsSlot then ties the
        /// claimed slot to the calling client before anything changes.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ReportHypnosisStatusServerRpc(int playerSlot, bool engaged, bool brokenCleanly, ServerRpcParams rpcParams = default)
        {
            if (!IsServer || !IsSpawned || isEnemyDead || playerSlot < 0)
            {
                return;
            }

            PlayerControllerB sender = VictimRpc.FromSlot(playerSlot);
            if (!VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, sender))
            {
                return;
            }

            // The status report may race a change of hypnosis target.
            if (_hypnosisTargetSlot.Value != playerSlot)
            {
                return;
            }

            // The engagement time stamped here is what UpdateAgitationServer measures hypnosis
            // lingering against.
            _hypnosisEngaged.Value = engaged;
            if (engaged)
            {
                _hypnosisEngagedSince = Time.time;
                return;
            }

            // NegativeInfinity marks hypnosis as not engaged.
            _hypnosisEngagedSince = float.NegativeInfinity;
            // Only a clean break reported during the stare counts, and only once.
            if (brokenCleanly && State == ModerState.Stare && !_stareCleanBreakApplied)
            {
                _stareCleanBreakApplied = true;
                _stareBrokenCleanly = true;
                if (DynamicDirectorActive)
                {
                    AdjustAgitation(ModerMoodLogic.AgitationCleanBreakCalm, "clean hypnosis break");
                }
            }
        }

        /// <summary>
        /// A target slot of -1 makes IsOfferingHypnosisTo return false for every player.
        /// </summary>
        private void ClearHypnosisServer()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            _hypnosisTargetSlot.Value = -1;
            _hypnosisAllowShip.Value = false;
            _hypnosisEngaged.Value = false;
            _hypnosisEngagedSince = float.NegativeInfinity;
        }

        private void BeginHypnosisOfferServer(PlayerControllerB target, bool allowShip)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            // The slot becomes -1 when there is no target or hypnosis is disabled in the config. A
            // missing Config counts as enabled.
            int slot = target != null && (Config == null || Config.HypnosisEnabled.Value) ? SlotOf(target) : -1;
            _hypnosisAllowShip.Value = allowShip;
            _hypnosisTargetSlot.Value = slot;
            _hypnosisEngaged.Value = false;
            _hypnosisEngagedSince = float.NegativeInfinity;
        }

        /// <summary>
        /// Starts agitation at the configured value, or 15 when there is no config. It also seeds
        /// the door state, so doors already closed at start don't count as a slam.
        /// </summary>
        private void InitializeDirectorServer()
        {
            _agitation = Config != null ? Config.InitialAgitation.Value : 15f;
            _shipHarassmentCount = 0;
            _siegeHarassment = false;
            _wasShipDoorsClosed = StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;
            // Phase offset: the first scrap scan runs before the first nudge.
            _nextScrapScanTime = Time.time + 10f;
            _nextScrapNudgeTime = Time.time + 20f;
        }

        /// <summary>
        /// Only applies on the server with the director enabled. ApplyAgitationDelta decides the
        /// resulting value, and only changes of at least 0.5 are logged.
        /// </summary>
        private void AdjustAgitation(float delta, string reason)
        {
            if (!IsServer || !DynamicDirectorActive)
            {
                return;
            }

            float previous = _agitation;
            _agitation = ModerMoodLogic.ApplyAgitationDelta(_agitation, delta);

            if (Verbose && Mathf.Abs(_agitation - previous) >= 0.5f)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "[ModerAI] Agitation {0:F1} -> {1:F1} ({2}; {3}).",
                    previous, _agitation, ModerMoodLogic.DispositionOf(_agitation), reason));
            }
        }

        /// <summary>
        /// Gathers this tick's agitation rise from a door slam, a light aimed at the Moder,
        /// aggressive crowding and lingering hypnosis. It then hands the rise, whether anything
        /// acted, the configured decay and a time-of-day baseline to StepAgitation.
        /// </summary>
        private void UpdateAgitationServer(float elapsed, float now)
        {
            if (!DynamicDirectorActive || Config == null)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }

            float rise = 0f;
            bool acted = false;

            bool doorsClosed = round.hangarDoorsClosed;
            if (doorsClosed && !_wasShipDoorsClosed && round.shipHasLanded && !round.shipIsLeaving
                && now >= _lastDoorSlamAgitationTime + DoorSlamCooldownSeconds
                && PatrolShipDistance(transform.position) <= DoorSlamSenseRange)
            {
                _lastDoorSlamAgitationTime = now;
                rise += ModerMoodLogic.AgitationDoorSlamTaunt;
                acted = true;
            }

            // Updated on every call, so only the open-to-closed transition can count as a slam.
            _wasShipDoorsClosed = doorsClosed;

            PlayerControllerB[] players = round.allPlayerScripts;
            Vector3 eyePos = EyePosition;
            Vector3 modPos = transform.position;

            bool lightAtMod = false;
            bool crowding = false;

            // Flashlight and crowding each count once however many players trigger them. The loop
            // stops early once both are found.
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!IsTargetable(player))
                {
                    continue;
                }

                float flatDist = FlatDistance(player.transform.position, modPos);

                if (!crowding && flatDist < ModerMoodLogic.CrowdingRange
                    && IsPlayerCrowdingAggressively(player, flatDist) && HasLineOfSight(player))
                {
                    crowding = true;
                }

                if (!lightAtMod && flatDist <= ModerMoodLogic.FlashlightProvokeRange && IsShiningLightAtModer(player, eyePos))
                {
                    lightAtMod = true;
                }

                if (lightAtMod && crowding)
                {
                    break;
                }
            }

            if (lightAtMod)
            {
                // The per-second rates are scaled by elapsed time, so a 0.2 s tick adds a fifth of
                // each rate.
                rise += ModerMoodLogic.AgitationFlashlightPerSecond * elapsed;
                acted = true;
            }

            if (crowding)
            {
                rise += ModerMoodLogic.AgitationCrowdingPerSecond * elapsed;
                acted = true;
            }

            if (State == ModerState.Stare && _hypnosisEngaged.Value && now - _hypnosisEngagedSince >= ModerMoodLogic.AgitationHypnosisLingerStartSeconds)
            {
                rise += ModerMoodLogic.AgitationHypnosisLingerPerSecond * elapsed;
                acted = true;
            }

            // normalizedTimeOfDay falls back to 0 when TimeOfDay is missing.
            float baseline = ModerMoodLogic.BaselineAgitationFloor(
                TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f,
                Config.NightApproachStart.Value);

            _agitation = ModerMoodLogic.StepAgitation(
                _agitation, elapsed, Config.AgitationDecayPerSecond.Value, baseline, acted, rise);
        }

        /// <summary>
        /// The caller has already checked CrowdingRange. Within it, sprinting counts at any
        /// distance, while walking counts only under 3.2 units and uncrouched. A crouching player
        /// at 3.0 units doesn't count.
        /// </summary>
        private static bool IsPlayerCrowdingAggressively(PlayerControllerB player, float flatDist)
        {
            if (player == null)
            {
                return false;
            }

            if (player.isSprinting)
            {
                return true;
            }

            return flatDist < 3.2f && !player.isCrouching;
        }

        /// <summary>
        /// A held flashlight in use takes precedence, beaming from its bulb, then the camera, then
        /// the body. Otherwise an enabled helmet light beams from the camera. The beam must reach
        /// the eye within range, fall inside a 20 degree cone and have line of sight.
        /// </summary>
        private bool IsShiningLightAtModer(PlayerControllerB player, Vector3 eyePos)
        {
            if (player == null)
            {
                return false;
            }

            Transform beamSource = null;
            FlashlightItem flashlight = player.currentlyHeldObjectServer as FlashlightItem;
            if (flashlight != null && flashlight.isBeingUsed)
            {
                beamSource = flashlight.flashlightBulb != null ? flashlight.flashlightBulb.transform
                    : player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            }
            else if (player.helmetLight != null && player.helmetLight.enabled)
            {
                beamSource = player.gameplayCamera != null ? player.gameplayCamera.transform : player.helmetLight.transform;
            }

            if (beamSource == null)
            {
                return false;
            }

            Vector3 toMod = eyePos - beamSource.position;
            float dist = toMod.magnitude;
            // Only a light within range of my eyes and aimed at them counts.
            if (dist > ModerMoodLogic.FlashlightProvokeRange || dist < 0.1f)
            {
                return false;
            }

            if (Vector3.Angle(beamSource.forward, toMod) > 20f)
            {
                return false;
            }

            return HasLineOfSight(player);
        }

        /// <summary>
        /// A hit from a player clears that player's truce and adds agitation, and may switch the
        /// Moder's state. A null attacker counts as an enemy hit and only adds agitation.
        /// </summary>
        private void OnProvokedByHitServer(PlayerControllerB attacker)
        {
            if (attacker != null)
            {
                int slot = SlotOf(attacker);
                if (slot >= 0 && slot < _appeasedUntil.Length)
                {
                    _appeasedUntil[slot] = 0f;
                }

                AdjustAgitation(ModerMoodLogic.AgitationHitByPlayer, "hit by " + PlayerName(attacker));

                if (State == ModerState.Stare && !_siegeDoorway)
                {
                    // A stare broken by a hit turns to Chase on the attacker, or on FollowUpTarget
                    // when the attacker can't be targeted; with neither it falls back to Wander.
                    _senseTarget = IsTargetable(attacker) ? attacker : FollowUpTarget();
                    Mood.Value = (int)ModerMood.Hunt;
                    EnterState(_senseTarget != null ? ModerState.Chase : ModerState.Wander);
                    return;
                }

                // Outside a stare, a hit turns into a chase only at agitation 60 or higher, while
                // wandering or stalking, and only against a targetable attacker.
                if (DynamicDirectorActive && _agitation >= 60f
                    && (State == ModerState.Wander || State == ModerState.Stalk) && IsTargetable(attacker))
                {
                    Mood.Value = (int)ModerMood.Hunt;
                    _senseTarget = attacker;
                    EnterState(ModerState.Chase);
                    return;
                }

                return;
            }

            AdjustAgitation(ModerMoodLogic.AgitationHitByEnemy, "hit by enemy");
        }

        /// <summary>
        /// A player is appeased while now is before their truce end. A slot out of range counts as
        /// not appeased.
        /// </summary>
        private bool IsPlayerAppeased(PlayerControllerB player, float now)
        {
            if (player == null)
            {
                return false;
            }

            int slot = SlotOf(player);
            return slot >= 0 && slot < _appeasedUntil.Length && now < _appeasedUntil[slot];
        }

        /// <summary>
        /// Resizes the per-player buffers when the player count changes. Reallocation discards
        /// stored truces and watch times. Item tracking is at least 4 slots wide, widened to the
        /// largest inventory, and is reallocated whenever either dimension changes.
        /// </summary>
        private void EnsurePlayerTrackingBuffers(PlayerControllerB[] players)
        {
            if (players == null)
            {
                return;
            }

            int playerCount = players.Length;
            if (_appeasedUntil.Length != playerCount)
            {
                _appeasedUntil = new float[playerCount];
            }

            if (_stalkWatchSeconds.Length != playerCount)
            {
                _stalkWatchSeconds = new float[playerCount];
                _stalkWatchingNow = new bool[playerCount];
            }

            int slotCapacity = 4;
            for (int i = 0; i < playerCount; i++)
            {
                if (players[i] != null && players[i].ItemSlots != null && players[i].ItemSlots.Length > slotCapacity)
                {
                    slotCapacity = players[i].ItemSlots.Length;
                }
            }

            if (_trackedPlayerItems == null || _trackedPlayerCapacity != playerCount || _trackedSlotCapacity != slotCapacity)
            {
                _trackedPlayerItems = new GrabbableObject[playerCount, slotCapacity];
                _trackedItemWasScrap = new bool[playerCount, slotCapacity];
                _trackedPlayerCapacity = playerCount;
                _trackedSlotCapacity = slotCapacity;
            }
        }

        /// <summary>
        /// Spots scrap that sat in a player's slot at the last poll and now lies loose near the
        /// Moder. The player must be alive, controlled, outside the factory and within
        /// OfferingMaxPlayerDistance. Detection compares against the previous snapshot before this
        /// poll overwrites it, so the order of the two loops matters.
        /// </summary>
        private void PollScrapOfferingsServer(ModerState state, float now)
        {
            if (!DynamicDirectorActive || Config == null || !Config.ScrapOfferingEnabled.Value)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return;
            }

            PlayerControllerB[] players = round.allPlayerScripts;
            EnsurePlayerTrackingBuffers(players);

            // A chase accepts offerings only while agitation is below 80.
            bool eligibleState = state == ModerState.Stare || state == ModerState.Stalk
                || state == ModerState.Wander || (state == ModerState.Chase && _agitation < 80f);

            for (int p = 0; p < players.Length; p++)
            {
                PlayerControllerB player = players[p];
                GrabbableObject[] slots = player != null ? player.ItemSlots : null;
                int visibleSlots = slots != null ? Math.Min(slots.Length, _trackedSlotCapacity) : 0;

                if (eligibleState && player != null && !player.isPlayerDead && player.isPlayerControlled
                    && !player.isInsideFactory && FlatDistance(player.transform.position, transform.position) <= OfferingMaxPlayerDistance)
                {
                    for (int slot = 0; slot < _trackedSlotCapacity; slot++)
                    {
                        GrabbableObject item = _trackedPlayerItems[p, slot];
                        // Items that are held, pocketed, owned, deactivated, in the ship room or
                        // still in one of the player's slots are not counted as dropped.
                        if (!_trackedItemWasScrap[p, slot] || item == null || item.isHeld || item.isPocketed
                            || item.playerHeldBy != null || item.deactivated || item.isInShipRoom
                            || IsStillInSlots(item, slots, visibleSlots))
                        {
                            continue;
                        }

                        if (FlatDistance(item.transform.position, transform.position) <= 14f)
                        {
                            AcceptScrapOfferingServer(player, p, item.transform.position, state, now);
                            // Clearing eligibility limits each poll to one accepted offering, but
                            // the snapshot below still updates for every player.
                            eligibleState = false;
                            break;
                        }
                    }
                }

                // The snapshot is refreshed for every player, even ineligible ones, so a drop made
                // while ineligible is gone by the next poll.
                for (int slot = 0; slot < _trackedSlotCapacity; slot++)
                {
                    GrabbableObject item = slot < visibleSlots ? slots[slot] : null;
                    _trackedPlayerItems[p, slot] = item;
                    _trackedItemWasScrap[p, slot] = item != null && item.itemProperties != null && item.itemProperties.isScrap;
                }
            }
        }

        /// <summary>
        /// Matches by reference over the first slotCount slots, so an item moved to another slot
        /// still counts as kept.
        /// </summary>
        private static bool IsStillInSlots(GrabbableObject item, GrabbableObject[] slots, int slotCount)
        {
            if (slots == null)
            {
                return false;
            }

            for (int i = 0; i < slotCount; i++)
            {
                if (slots[i] == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Grants a truce to the player index given as `slot`, calms agitation, starts an
        /// inspection of the item's position and signals clients. It then reacts to the current
        /// state: a stare ends cleanly, and a chase of this same player turns to Flee.
        /// </summary>
        private void AcceptScrapOfferingServer(PlayerControllerB player, int slot, Vector3 itemPosition,
            ModerState state, float now)
        {
            // With no config the truce lasts 45 seconds.
            float truce = Config != null ? Config.OfferingTruceSeconds.Value : 45f;
            if (slot >= 0 && slot < _appeasedUntil.Length)
            {
                _appeasedUntil[slot] = now + truce;
            }

            AdjustAgitation(ModerMoodLogic.AgitationOfferingCalm, "scrap offering from " + PlayerName(player));

            _offeringInspectActive = true;
            _offeringInspectUntil = now + OfferingInspectSeconds;
            _offeringInspectPosition = itemPosition;
            if (IsSpawned)
            {
                OfferingAcceptClientRpc();
            }

            if (Verbose)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "[ModerAI] Accepted scrap offering from {0}; appeased for {1:0} s.",
                    PlayerName(player), (double)truce));
            }

            if (state == ModerState.Stare && !_siegeDoorway)
            {
                ClearHypnosisServer();
                _stareBrokenCleanly = true;
                // Only a rising or holding stare is lowered here. Other stages keep their own
                // deadline.
                if (_stareStage == ModerStareStage.Rising || _stareStage == ModerStareStage.Holding)
                {
                    if (IsSpawned)
                    {
                        EndStareHoldClientRpc();
                    }

                    ClearActionServer();
                    _stareStage = ModerStareStage.Lowering;
                    _stareStageDeadline = now + Seconds(36);
                }

                return;
            }

            if (state == ModerState.Chase && targetPlayer == player)
            {
                _senseTarget = null;
                EnterState(ModerState.Flee);
            }
        }

        [ClientRpc]
        private void OfferingAcceptClientRpc()
        {
            // A voice cue only; the truce itself is kept on the server.
            if (!isEnemyDead && AudioAction == -1)
            {
                PlayVoice(audio != null ? audio.FleeSnort : null);
            }
        }
    }
}
