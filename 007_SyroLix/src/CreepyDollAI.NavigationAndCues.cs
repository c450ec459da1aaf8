/*
 * Server-side navigation, roaming and combat cues for the doll, plus the client RPCs and local
 * effects that go with them. Checked navigation samples a requested point onto the NavMesh, plans
 * a path from the agent's own position, and either applies it or stops. A progress tracker
 * triggers recovery when that route stalls: first a repath to the same goal, then a short detour
 * to a nearby search node, and failing both a full stop. Roaming drives an AISearchRoutine and
 * restarts legs that stop closing on their node. Claw, idle and stun cues play on each client, and
 * the eye glow is driven through per-slot material property blocks.
 */
using Dawn.Utils;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        /// <summary>
        /// Returns the status of a path from the agent to the NavMesh point nearest requested, and
        /// the point the agent should head for. The path stays in _serverNavigationPath, so
        /// ApplyCheckedServerNavigation can reuse it only when called right after this method for
        /// the same point.
        /// </summary>
        private PursuitPathStatus CalculateServerNavigationDestination(Vector3 requested, float sampleRadius, out Vector3 chosen)
        {
            // Left at its default whenever the result is Invalid or the locomotion helper reports
            // a direct fallback.
            chosen = default(Vector3);
            // A disabled or off-mesh agent cannot plan, and a point with no NavMesh within
            // sampleRadius on the agent's area mask counts as unreachable.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh
                || !NavMesh.SamplePosition(requested, out NavMeshHit nearest, sampleRadius, agent.areaMask))
            {
                return PursuitPathStatus.Invalid;
            }

            _serverNavigationPath ??= new NavMeshPath();
            // Partial reports must describe the route this creature will occupy, so measure
            // from its current agent position while keeping playable-area sampling separate.
            if (!NavMesh.CalculatePath(agent.nextPosition, nearest.position, agent.areaMask, _serverNavigationPath))
            {
                return PursuitPathStatus.Invalid;
            }

            // A count that fills the whole buffer may mean the corners were cut off, so the last
            // corner could not be trusted and the path is rejected.
            int cornerCount = _serverNavigationPath.GetCornersNonAlloc(_serverNavigationCorners);
            if (cornerCount == 0 || cornerCount >= _serverNavigationCorners.Length)
            {
                return PursuitPathStatus.Invalid;
            }

            // Any Unity path status other than complete or partial maps to Invalid.
            PursuitPathStatus status = _serverNavigationPath.status == NavMeshPathStatus.PathComplete
                ? PursuitPathStatus.Complete
                : _serverNavigationPath.status == NavMeshPathStatus.PathPartial
                    ? PursuitPathStatus.Partial
                    : PursuitPathStatus.Invalid;
            // For a partial path this is where the route actually ends, which can differ from the
            // sampled goal.
            Vector3 lastCorner = _serverNavigationCorners[cornerCount - 1];
            HushdollLocomotion.ChoosePursuitDestination(
                status,
                nearest.position.x,
                nearest.position.y,
                nearest.position.z,
                lastCorner.x,
                lastCorner.y,
                lastCorner.z,
                out float chosenX,
                out float chosenY,
                out float chosenZ,
                out bool directFallback);

            // With directFallback set, the status is still returned but chosen keeps its default
            // value.
            if (!directFallback)
            {
                chosen = new Vector3(chosenX, chosenY, chosenZ);
            }

            return status;
        }

        /// <summary>
        /// Commits chosen as the navigation destination. When the destination is unchanged and the
        /// agent holds no path and none is pending, the path just computed is handed to the agent
        /// directly instead of waiting for another plan.
        /// </summary>
        private void ApplyCheckedServerNavigation(Vector3 chosen)
        {
            // Taken before destination is overwritten, because afterwards the comparison would
            // always be true.
            bool samePathReady = destination == chosen && !agent.hasPath && !agent.pathPending;
            destination = chosen;
            moveTowardsDestination = true;
            movingTowardsTargetPlayer = false;
            // Rotation is handed back to the agent only when AgentDrivesBodyRotation allows it, so
            // animation-driven turns are not overridden.
            agent.updateRotation = AgentDrivesBodyRotation();
            agent.isStopped = false;
            if (samePathReady)
            {
                agent.SetPath(_serverNavigationPath);
            }

            _hasServerNavigationDestination = true;
        }

        /// <summary>
        /// Clears every movement and recovery flag together, so no repath hold or stall count
        /// survives into the next route.
        /// </summary>
        private void StopCheckedServerNavigation()
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            _hasServerNavigationDestination = false;
            _serverNavigationRepathActive = false;
            _serverNavigationProgress.Reset();
            StopAgentPath();
        }

        /// <summary>
        /// Per-tick entry point for owned movement. True means navigation is still being driven,
        /// including while a recovery detour or repath hold is running or while the 0.25 s refresh
        /// throttle has not elapsed. False means no acceptable route was found this time.
        /// </summary>
        private bool TryDriveCheckedServerNavigation(Vector3 requested, bool requireComplete)
        {
            PrepareServerNavigationContext();
            // Recovery and repath holds take priority, so a fresh request cannot override a detour
            // that is under way.
            if (ContinueServerNavigationRecovery()
                || ContinueServerNavigationRepath(requested)
                || Time.time < _nextServerNavigationRefreshTime)
            {
                return true;
            }

            _nextServerNavigationRefreshTime = Time.time + 0.25f;
            // A required complete route must start from a point almost on the NavMesh (0.3 m).
            // Otherwise the goal may snap up to 3 m away.
            float sampleRadius = requireComplete ? 0.3f : 3f;
            PursuitPathStatus status = CalculateServerNavigationDestination(requested, sampleRadius, out Vector3 chosen);
            if (status == PursuitPathStatus.Invalid
                || (requireComplete && status != PursuitPathStatus.Complete))
            {
                // Pursuit keeps its previous destination when one refresh fails. Other owners stop
                // outright rather than drift toward an old goal.
                if (_serverNavigationOwner != ServerNavigationOwner.Pursuit)
                {
                    StopCheckedServerNavigation();
                }

                return false;
            }

            ApplyCheckedServerNavigation(chosen);
            return true;
        }

        /// <summary>
        /// Keeps a recent repath destination in force instead of replanning. Pursuit also passes
        /// how far the player has moved since the repath, and other owners pass zero. The
        /// locomotion helper then decides from the elapsed time, that distance and whether the doll
        /// has arrived.
        /// </summary>
        private bool ContinueServerNavigationRepath(Vector3 requested)
        {
            if (!_serverNavigationRepathActive)
            {
                return false;
            }

            // Only horizontal distance counts toward arrival, so slopes and stairs do not hold the
            // doll short of its goal.
            Vector3 offset = destination - transform.position;
            offset.y = 0f;
            // With a stoppingDistance of 1 m, arrival is within 1.25 m, compared as 1.5625 in
            // squared metres.
            float arrivalDistance = agent.stoppingDistance + 0.25f;
            float targetMoveSquared = _serverNavigationOwner == ServerNavigationOwner.Pursuit
                ? (requested - _serverNavigationRepathTarget).sqrMagnitude
                : 0f;
            if (HushdollLocomotion.ShouldHoldRepathDestination(
                Time.time - _serverNavigationRepathTime,
                targetMoveSquared,
                offset.sqrMagnitude <= arrivalDistance * arrivalDistance))
            {
                return true;
            }

            // Once the hold ends, the flag is cleared so the next TryDrive call replans normally.
            _serverNavigationRepathActive = false;
            return false;
        }

        /// <summary>
        /// A positive _serverNavigationRecoveryUntilTime marks travel to a detour node. Normal
        /// navigation is held off until that deadline passes or the node is reached.
        /// </summary>
        private bool ContinueServerNavigationRecovery()
        {
            if (_serverNavigationRecoveryUntilTime <= 0f)
            {
                return false;
            }

            Vector3 offset = destination - transform.position;
            offset.y = 0f;
            float arrivalDistance = agent.stoppingDistance + 0.25f;
            if (Time.time < _serverNavigationRecoveryUntilTime
                && offset.sqrMagnitude > arrivalDistance * arrivalDistance)
            {
                return true;
            }

            // Zeroing the refresh time lets the very next TryDrive call replan at once. The
            // progress reset stops the detour's own distance from counting toward the original
            // goal.
            _serverNavigationRecoveryUntilTime = 0f;
            _nextServerNavigationRefreshTime = 0f;
            _serverNavigationProgress.Reset();
            return false;
        }

        /// <summary>
        /// Feeds the doll's horizontal position to the progress tracker each tick. When the tracker
        /// reports a stall, recovery starts, aimed at the pursued player's current position or else
        /// at the current destination.
        /// </summary>
        private void TickServerNavigationProgress()
        {
            // A recovery node is intentional travel with its own short deadline. Keeping it
            // distinct avoids one sideways step looking like progress towards the original goal.
            bool trackingRoute = _serverNavigationOwner != ServerNavigationOwner.None
                && agent != null
                && agent.enabled
                && agent.isOnNavMesh
                && agent.updatePosition
                && moveTowardsDestination
                && !agent.isStopped
                && agent.remainingDistance > agent.stoppingDistance + 0.25f
                && _serverNavigationRecoveryUntilTime <= 0f
                && !NavigationStanceHandoverActive();
            // The tracker also receives trackingRoute, so it can pause while the agent is stopped,
            // already near its goal, detouring, or in a drop or rise animation.
            Vector3 position = transform.position;
            if (!_serverNavigationProgress.Tick(
                Time.timeAsDouble,
                position.x,
                position.z,
                trackingRoute,
                Plugin.ModConfig?.NoProgressSeconds?.Value ?? CreepyDollConfig.DefaultNoProgressSeconds))
            {
                return;
            }

            Vector3 requested = _serverNavigationOwner == ServerNavigationOwner.Pursuit
                ? _serverPursuitPlayer.transform.position
                : destination;
            RecoverServerNavigation(
                requested,
                _serverNavigationProgress.StalledMetres,
                _serverNavigationProgress.StalledSeconds,
                "no-progress",
                true);
        }

        /// <summary>
        /// True while layer 0 of the animator is in a Dropping or Rising state or is transitioning
        /// into one. The body is not expected to travel during those states, so stall tracking
        /// pauses.
        /// </summary>
        private bool NavigationStanceHandoverActive()
        {
            if (creatureAnimator == null)
            {
                return false;
            }

            LocomotionFamily current = ClassifyLocomotionState(
                creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            if (current == LocomotionFamily.Dropping || current == LocomotionFamily.Rising)
            {
                return true;
            }

            if (!creatureAnimator.IsInTransition(0))
            {
                return false;
            }

            LocomotionFamily next = ClassifyLocomotionState(
                creatureAnimator.GetNextAnimatorStateInfo(0).shortNameHash);
            return next == LocomotionFamily.Dropping || next == LocomotionFamily.Rising;
        }

        /// <summary>
        /// Tries in order: a repath to requested, then a 3 to 6 m detour to a reachable search
        /// node, then a full stop. A failed non-stall request skips the detour and stops at once.
        /// The outcome is logged.
        /// </summary>
        private void RecoverServerNavigation(
            Vector3 requested,
            float moved,
            double elapsed,
            string reason,
            bool progressStalled)
        {
            // No ownership means the position snapshot may belong to a previous route.
            // Never let that stale value emit a fresh recovery log or repath.
            if (_serverNavigationOwner == ServerNavigationOwner.None
                || agent == null
                || !agent.enabled
                || !agent.isOnNavMesh)
            {
                return;
            }

            // Any running repath hold is dropped, and the next normal refresh is pushed 0.25 s
            // out.
            _serverNavigationRepathActive = false;
            _nextServerNavigationRefreshTime = Time.time + 0.25f;
            // Do not restart a repath that has demonstrably not improved the situation.
            bool repeatedEquivalentStall = progressStalled && Time.time - _serverNavigationRepathTime <= 3f;
            if (!repeatedEquivalentStall)
            {
                // A 4 m sample radius lets the goal snap further than normal refreshes allow.
                PursuitPathStatus status = CalculateServerNavigationDestination(requested, 4f, out Vector3 chosen);
                // Counts as changed when the new point is at least 0.5 m from the current
                // destination (0.25 in squared metres).
                bool changedGoal = (chosen - destination).sqrMagnitude >= 0.25f;
                // Peek approaches accept only complete routes. A stall is answered by a repath
                // only if it moves the goal, since the same goal would stall again.
                bool repathed = status != PursuitPathStatus.Invalid
                    && (_serverNavigationOwner != ServerNavigationOwner.PeekApproach
                        || status == PursuitPathStatus.Complete)
                    && (!progressStalled || changedGoal);
                LogNavigationRecovery("repath", reason, moved, elapsed, repathed ? chosen : requested, repathed);
                if (repathed)
                {
                    ApplyCheckedServerNavigation(chosen);
                    _serverNavigationRepathTime = Time.time;
                    _serverNavigationRepathTarget = requested;
                    _serverNavigationRepathActive = true;
                    // The progress baseline restarts only when the stall is answered or the goal
                    // really moved, so a non-stall refresh keeps counting toward the existing
                    // stall.
                    if (progressStalled || changedGoal)
                    {
                        _serverNavigationProgress.Reset();
                    }

                    return;
                }
            }

            if (!progressStalled)
            {
                StopCheckedServerNavigation();
                return;
            }

            // Detour nodes are tried on rings at 3, 4.5 and 6 m, nearest ring first and each
            // direction in array order. The first acceptable node wins.
            Vector3 currentPosition = agent.nextPosition;
            for (int ring = 0; ring < 3; ring++)
            {
                float distance = 3f + ring * 1.5f;
                for (int direction = 0; direction < NavigationRecoveryDirections.Length; direction++)
                {
                    Vector3 node = currentPosition + NavigationRecoveryDirections[direction] * distance;
                    // Each probe needs a complete path to a NavMesh point within 1 m of the ring
                    // node.
                    if (CalculateServerNavigationDestination(node, 1f, out Vector3 chosen) != PursuitPathStatus.Complete)
                    {
                        continue;
                    }

                    Vector3 offset = chosen - currentPosition;
                    offset.y = 0f;
                    // The snapped node must still lie 3 to 6 m away horizontally. Anything closer
                    // is not a real detour, and anything further is too long for a 2 s deadline.
                    if (offset.sqrMagnitude < 3f * 3f || offset.sqrMagnitude > 6f * 6f)
                    {
                        continue;
                    }

                    ApplyCheckedServerNavigation(chosen);
                    // Sets a 2 s deadline for ContinueServerNavigationRecovery to hold this
                    // detour.
                    _serverNavigationRecoveryUntilTime = Time.time + 2f;
                    _serverNavigationProgress.Reset();
                    LogNavigationRecovery("search-node", repeatedEquivalentStall ? "repeat-stall" : reason, moved, elapsed, chosen, true);
                    return;
                }
            }

            // No ring produced a usable node, so navigation is abandoned and the failure is logged
            // against the original request.
            StopCheckedServerNavigation();
            LogNavigationRecovery("search-node", reason, moved, elapsed, requested, false);
        }

        // Picks the horizontally nearest player that fits the claw's contact geometry.
        private PlayerControllerB FindBasicAttackTarget()
        {
            // Runs only on the server, and returns null when no player list exists or no player
            // fits.
            if (!IsServer || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB best = null;
            float bestSquared = float.PositiveInfinity;
            foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            {
                // Line of sight is required but facing is not, so a player standing behind the
                // doll can still be picked.
                if (candidate == null || !PlayerFitsContactGeometry(
                    candidate, ContactRange, requireFacing: false, requireLineOfSight: true))
                {
                    continue;
                }

                Vector3 offset = candidate.transform.position - transform.position;
                offset.y = 0f;
                float squared = offset.sqrMagnitude;
                // Equal distances keep the earlier player in allPlayerScripts order.
                if (squared >= bestSquared)
                {
                    continue;
                }

                bestSquared = squared;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Puts the doll into roaming: clears any player target, makes sure the agent stands on the
        /// NavMesh (searching up to 8 m), hands movement to the roaming search and switches to
        /// behaviour state 1. Returns early while clawing or when the encounter state forbids
        /// roaming.
        /// </summary>
        private void RoamServer()
        {
            if (!IsServer || _isClawing || !EncounterStateAllowsRoaming())
            {
                return;
            }

            targetPlayer = null;
            movingTowardsTargetPlayer = false;

            if (!EnsureAgentOnNavMesh(8f))
            {
                LogMovementDiagnostic("roam skipped: agent is not on NavMesh");
                return;
            }

            agent.updateRotation = AgentDrivesBodyRotation();
            agent.isStopped = false;
            EnsureRoamingSearch();

            // Static visual test mode keeps the current behaviour state so the pose under test is
            // not disturbed.
            if (!StaticVisualTestMode && currentBehaviourStateIndex != 1)
            {
                SwitchToBehaviourState(1);
            }
        }

        /// <summary>
        /// Creates the shared search routine on first use and sets its options again on each call,
        /// so the search width follows whether the doll is currently lingering.
        /// </summary>
        private void ConfigureSearchDefaults()
        {
            if (facilitySearch == null)
            {
                facilitySearch = new AISearchRoutine();
            }

            facilitySearch.loopSearch = true;
            facilitySearch.randomized = false;
            facilitySearch.onlySearchNodesInLOS = false;
            // While lingering at an investigated spot the search stays within 12 m of it.
            bool drawnOutLinger = _serverInvestigating && _serverInvestigateLingering
                && _encounterState == EncounterState.Search;
            // With 200 m as the width outside a linger, the search can range far across the
            // interior.
            facilitySearch.searchWidth = drawnOutLinger
                ? 12f
                : 200f;
            facilitySearch.searchPrecision = HushdollTuning.RoamSearchPrecision;
        }

        /// <summary>
        /// Starts a fresh roaming search when the current one is missing, is some other routine, or
        /// has finished. Otherwise it keeps watch on the current leg.
        /// </summary>
        private void EnsureRoamingSearch()
        {
            if (!IsServer || isEnemyDead || _isClawing || !EncounterStateAllowsRoaming())
            {
                return;
            }

            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            ConfigureSearchDefaults();

            if (facilitySearch == null || currentSearch != facilitySearch || !facilitySearch.inProgress)
            {
                StartRoamingSearch(transform.position);
            }
            else
            {
                MaintainRoamSearchLeg();
            }
        }

        /// <summary>
        /// Restarts the roaming search from start. Any running search is stopped without clearing
        /// it, and the previous target choice and leg tracking are dropped so the routine picks a
        /// fresh node.
        /// </summary>
        private void StartRoamingSearch(Vector3 start)
        {
            if (!IsServer || isEnemyDead || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            ConfigureSearchDefaults();
            StopSearchIfNeeded(false);
            facilitySearch.choseTargetNode = false;
            _roamLegNode = null;
            StartSearch(start, facilitySearch);
        }

        /// <summary>
        /// Watches the walk toward the current search node and restarts the search toward that same
        /// node when the locomotion helper judges the leg stalled. Judgement uses time since the
        /// leg began and the distance at its start and now.
        /// </summary>
        private void MaintainRoamSearchLeg()
        {
            // choseTargetNode is cleared whenever the routine is neither waiting for nor
            // calculating a node.
            if (!facilitySearch.waitingForTargetNode && !facilitySearch.calculatingNodeInSearch)
            {
                facilitySearch.choseTargetNode = false;
            }

            GameObject node = facilitySearch.currentTargetNode;
            // With no node yet, or one still being chosen, there is no leg to measure, so tracking
            // resets.
            if (node == null || facilitySearch.waitingForTargetNode)
            {
                _roamLegNode = null;
                return;
            }

            float distance = Vector3.Distance(transform.position, node.transform.position);
            // A new node, or the same node on a later search pass, starts a new leg. The baseline
            // is taken and the leg is not judged on this tick.
            if (node != _roamLegNode || facilitySearch.timesFinishingSearch != _roamLegPass)
            {
                _roamLegNode = node;
                _roamLegPass = facilitySearch.timesFinishingSearch;
                _roamLegStartTime = Time.time;
                _roamLegStartDistance = distance;
                return;
            }

            float elapsed = Time.time - _roamLegStartTime;
            if (!HushdollLocomotion.ShouldRenewSearchLeg(elapsed, _roamLegStartDistance, distance))
            {
                return;
            }

            // The restart clears the routine's choice, so the node is put back into the unsearched
            // list and preset as the next target.
            StartRoamingSearch(transform.position);
            // Re-arm the search and send it straight back to the same node.
            if (!facilitySearch.unsearchedNodes.Contains(node))
            {
                facilitySearch.unsearchedNodes.Add(node);
            }

            facilitySearch.nextTargetNode = node;
            facilitySearch.choseTargetNode = true;
            // The renewed leg gets a fresh baseline so it is not judged stalled again at once.
            _roamLegNode = node;
            _roamLegPass = facilitySearch.timesFinishingSearch;
            _roamLegStartTime = Time.time;
            _roamLegStartDistance = distance;

            LogMovementDiagnostic(string.Format(
                "roam leg renewed after {0:0.0} s, {1:0.0} m from its node",
                elapsed,
                distance));

        }

        /// <summary>
        /// Starts a roaming search centred on the investigated point, then trims its node list to
        /// the linger area.
        /// </summary>
        private void StartLingerSearch()
        {
            StartRoamingSearch(_serverInvestigatePoint);
            NarrowSearchToLingerArea();
        }

        /// <summary>
        /// Cuts the search's unsearched nodes to the ones around the investigated point. Lists of
        /// four or fewer nodes are left alone.
        /// </summary>
        private void NarrowSearchToLingerArea()
        {
            List<GameObject> candidates = facilitySearch?.unsearchedNodes;
            if (candidates == null || candidates.Count <= 4)
            {
                return;
            }

            Vector3 anchor = _serverInvestigatePoint;
            // Sorting by squared distance from the anchor puts destroyed or null nodes last.
            candidates.Sort((a, b) =>
            {
                float left = a == null ? float.MaxValue : (a.transform.position - anchor).sqrMagnitude;
                float right = b == null ? float.MaxValue : (b.transform.position - anchor).sqrMagnitude;
                return left.CompareTo(right);
            });

            // Keep the four nearest nodes and every further one inside the linger range.
            float withdrawalSquared = 12f * 12f;
            // Example: sorted distances of 2, 5, 8, 11 and 13 m keep only the first four, since 13
            // m is over 12 m. Distances of 2, 3, 4, 5, 9 and 14 m keep five.
            int keep = 4;
            while (keep < candidates.Count)
            {
                GameObject node = candidates[keep];
                if (node == null || (node.transform.position - anchor).sqrMagnitude > withdrawalSquared)
                {
                    // The list is sorted, so the first node past 12 m, or the first null, ends the
                    // kept range.
                    break;
                }

                keep++;
            }

            if (keep < candidates.Count)
            {
                candidates.RemoveRange(keep, candidates.Count - keep);
            }
        }

        /// <summary>
        /// Stops the active search only when it is actually running. clear is passed through to
        /// StopSearch.
        /// </summary>
        private void StopSearchIfNeeded(bool clear)
        {
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch, clear);
            }
        }

        /// <summary>
        /// Syncs the agent's rotation flag with AgentDrivesBodyRotation, writing it only when the
        /// value differs.
        /// </summary>
        private void RefreshAgentRotationOwnership()
        {
            if (agent == null || !agent.enabled)
            {
                return;
            }

            bool shouldUpdateRotation = AgentDrivesBodyRotation();
            if (agent.updateRotation != shouldUpdateRotation)
            {
                agent.updateRotation = shouldUpdateRotation;
            }
        }

        /// <summary>
        /// Windup of the claw attack. Called on the server or host, it sends itself reliably to
        /// clients. The body runs only when the registered handler has set the Execute stage on a
        /// client or host.
        /// </summary>
        [ClientRpc]
        private void PlayClawClientRpc()
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute &&
                (manager.IsServer || manager.IsHost))
            {
                ClientRpcParams clientRpcParams = default(ClientRpcParams);
                FastBufferWriter bufferWriter = __beginSendClientRpc(424073923u, clientRpcParams, RpcDelivery.Reliable);
                __endSendClientRpc(ref bufferWriter, 424073923u, clientRpcParams, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost))
            {
                return;
            }

            // From here the RPC stage is set back to Send.
            __rpc_exec_stage = __RpcExecStage.Send;
            // Local receipt time of the windup, used by the victim-side hit check.
            _clawWindupSeenTime = Time.time;

            ResolveRuntimeReferences();
            PlayClipOneShot(
                creatureSFX ?? stepAudioSource,
                headSnapClip,
                0.7f,
                0.9f);
            PlayCueLocal(HushdollCue.ClawWhoosh, 1f);

            // Sound always plays, but the claw trigger is set only when an animator is present,
            // the contract is ready, animation is enabled and the doll is alive.
            if (creatureAnimator == null || StaticVisualTestMode || !PlayClawAnimation || isEnemyDead || !AnimatorContractReady())
            {
                return;
            }

            creatureAnimator.SetTrigger(AnimClaw);
        }

        /// <summary>
        /// Ends a claw on every client: it can play a swing foley and clears the claw trigger.
        /// </summary>
        [ClientRpc]
        private void ResolveClawClientRpc(bool playSwingCue)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute &&
                (manager.IsServer || manager.IsHost))
            {
                ClientRpcParams clientRpcParams = default(ClientRpcParams);
                FastBufferWriter bufferWriter = __beginSendClientRpc(424024989u, clientRpcParams, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in playSwingCue, default(FastBufferWriter.ForPrimitives));
                __endSendClientRpc(ref bufferWriter, 424024989u, clientRpcParams, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.Send;

            if (playSwingCue)
            {
                PlayClawSwingCueLocal();
            }

            if (creatureAnimator != null &&
                !StaticVisualTestMode &&
                AnimatorContractReady())
            {
                // Resetting the trigger keeps an unconsumed claw trigger from firing a late swing
                // animation.
                creatureAnimator.ResetTrigger(AnimClaw);
            }
        }

        // One random folley clip for the claw swing, avoiding an immediate repeat.
        private void PlayClawSwingCueLocal()
        {
            ResolveRuntimeReferences();
            // PickRandomClipIndex receives _lastFolleyClipIndex by reference. A negative result
            // means no clip is available, and nothing plays.
            int index = PickRandomClipIndex(folleyClips, ref _lastFolleyClipIndex);
            if (index < 0)
            {
                return;
            }

            AudioClip clip = folleyClips[index];
            PlayClipOneShot(
                creatureSFX != null ? creatureSFX : stepAudioSource,
                clip,
                ResolveFolleyClipGain(clip),
                UnityEngine.Random.Range(0.88f, 0.96f));
        }

        /// <summary>
        /// Carries one claw hit to all clients. Each plays the impact sound, but only the client
        /// whose local player has the given id applies the damage, after checking that the hit is
        /// plausible from its own view.
        /// </summary>
        [ClientRpc]
        private void ApplyClawHitClientRpc(ulong playerClientId, int damage)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute &&
                (manager.IsServer || manager.IsHost))
            {
                ClientRpcParams clientRpcParams = default(ClientRpcParams);
                FastBufferWriter bufferWriter = __beginSendClientRpc(3201220330u, clientRpcParams, RpcDelivery.Reliable);
                // Both arguments are bit-packed, so the handler must read them as bit-packed
                // values in the same order.
                BytePacker.WriteValueBitPacked(bufferWriter, playerClientId);
                BytePacker.WriteValueBitPacked(bufferWriter, damage);
                __endSendClientRpc(ref bufferWriter, 3201220330u, clientRpcParams, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.Send;

            PlayCueLocal(HushdollCue.ClawImpact, 1f);

            PlayerControllerB victim = StrictLocalPlayer();
            // Every other client stops here, so damage is applied once, on the victim's own
            // machine.
            if (victim == null || victim.actualClientId != playerClientId)
            {
                return;
            }

            bool alive = !victim.isPlayerDead;
            // The victim re-checks range and timing against its own view before taking damage.
            if (alive)
            {
                Vector3 offset = victim.transform.position - transform.position;
                Vector2 flat = new Vector2(offset.x, offset.z);
                float distance = flat.magnitude;
                // Seconds since this client saw the windup, which together with horizontal
                // distance and height difference lets ClawHitPlausible reject hits that arrive out
                // of range or out of time.
                float since = Time.time - _clawWindupSeenTime;

                if (!HushdollExecution.ClawHitPlausible(
                    distance, offset.y, ContactRange, since))
                {
                    Plugin.Log?.LogInfo($"{ExecutionLogPrefix}" + FormattableString.Invariant(
                        $"claw hit refused victim-side dist={distance:F2} dy={offset.y:F2} since={since:F2}"));
                    return;
                }
            }

            Plugin.Log?.LogInfo(
                "[CreepyDollAI][combat][victim] claw hit " +
                $"{(alive ? "applied" : "skipped")}: " +
                $"clientId={playerClientId}, damage={damage}, health={victim.health}, " +
                $"isPlayerDead={victim.isPlayerDead}.");

            // A dead victim is logged as skipped and never damaged again.
            if (alive)
            {
                victim.DamagePlayer(
                    damage,
                    true,
                    true,
                    CauseOfDeath.Mauling,
                    0,
                    false,
                    Vector3.zero);
            }
        }

        /// <summary>
        /// Returns FolleyGainQuietClip for clips whose name contains FolleyQuietClipName, ignoring
        /// case. Any other clip, and a null clip or name, gets full gain 1.
        /// </summary>
        private static float ResolveFolleyClipGain(AudioClip clip)
        {
            if (clip == null || clip.name == null)
            {
                return 1f;
            }

            if (clip.name.IndexOf(FolleyQuietClipName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 1f;
            }

            return FolleyGainQuietClip;
        }

        /// <summary>
        /// The server picks volume and pitch and sends them, so every client plays the idle beat
        /// with the same values.
        /// </summary>
        [ClientRpc]
        private void PlayIdleBeatClientRpc(
            float volume,
            float pitch)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute &&
                (manager.IsServer || manager.IsHost))
            {
                ClientRpcParams clientRpcParams = default(ClientRpcParams);
                FastBufferWriter bufferWriter = __beginSendClientRpc(2374545687u, clientRpcParams, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in volume, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in pitch, default(FastBufferWriter.ForPrimitives));
                __endSendClientRpc(ref bufferWriter, 2374545687u, clientRpcParams, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.Send;
            ResolveRuntimeReferences();
            PlayClipOneShot(
                idleAudioSource ?? creatureSFX,
                idleBeatClip,
                volume,
                pitch);
        }

        // Receive side of the four generated-form RPCs above: each handler reads the arguments in
        // the order the send wrote them and runs the RPC in the Execute stage.
        protected override void __initializeRpcs()
        {
            __registerRpc(424073923u, __rpc_handler_424073923, "PlayClawClientRpc");
            __registerRpc(424024989u, __rpc_handler_424024989, "ResolveClawClientRpc");
            __registerRpc(3201220330u, __rpc_handler_3201220330, "ApplyClawHitClientRpc");
            __registerRpc(2374545687u, __rpc_handler_2374545687, "PlayIdleBeatClientRpc");
            base.__initializeRpcs();
        }

        private static void __rpc_handler_424073923(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // Entering the Execute stage makes the RPC body run locally instead of sending again.
            // Setting the stage to None afterwards stops later direct calls from being treated as
            // received.
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((CreepyDollAI)target).PlayClawClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_424024989(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out bool playSwingCue, default(FastBufferWriter.ForPrimitives));
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((CreepyDollAI)target).ResolveClawClientRpc(playSwingCue);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_3201220330(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            ByteUnpacker.ReadValueBitPacked(reader, out ulong playerClientId);
            ByteUnpacker.ReadValueBitPacked(reader, out int damage);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((CreepyDollAI)target).ApplyClawHitClientRpc(playerClientId, damage);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_2374545687(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out float volume, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out float pitch, default(FastBufferWriter.ForPrimitives));
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((CreepyDollAI)target).PlayIdleBeatClientRpc(volume, pitch);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Local-only head snap, quieter than the claw windup at 0.55 gain and with a slight random
        /// pitch between 0.97 and 1.03.
        /// </summary>
        private void PlayHeadSnapLocal()
        {
            ResolveRuntimeReferences();
            PlayClipOneShot(
                creatureSFX != null ? creatureSFX : stepAudioSource,
                headSnapClip,
                0.55f,
                UnityEngine.Random.Range(0.97f, 1.03f));
        }

        // Plays a loose cue on the first available creature audio source.
        private void PlayCueLocal(HushdollCue cue, float gain)
        {
            AudioClip clip = HushdollLooseAudio.PickCue(cue);
            if (clip == null)
            {
                return;
            }

            ResolveRuntimeReferences();
            // The first present source among SFX, voice and step audio is used, at fixed pitch 1.
            PlayClipOneShot(
                creatureSFX != null ? creatureSFX : creatureVoice != null ? creatureVoice : stepAudioSource,
                clip,
                gain,
                1f);
        }

        // The brief spark for the stun, played locally on every client.
        private void PlayStunSparkLocal()
        {
            // The lookup repeats on each call while no spark is found, but FindStunSpark logs the
            // miss only once.
            if (_stunSpark == null)
            {
                _stunSpark = FindStunSpark();
            }

            if (_stunSpark != null)
            {
                _stunSpark.Play(true);
            }
        }

        /// <summary>
        /// StopEmittingAndClear also removes particles already alive, so no spark lingers after the
        /// stun.
        /// </summary>
        private void StopStunSparkLocal()
        {
            if (_stunSpark != null)
            {
                _stunSpark.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        // The spark particle system under the head bone; a missing one is logged once.
        private ParticleSystem FindStunSpark()
        {
            ResolveHeadTrackingReferences();
            if (_headBone != null)
            {
                // Inactive children are included, so a spark disabled in the prefab is still
                // found. The first exact, case-sensitive name match wins.
                ParticleSystem[] particles = _headBone.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    if (string.Equals(particles[i].name, StunSparkName, StringComparison.Ordinal))
                    {
                        return particles[i];
                    }
                }
            }

            if (!_stunSparkMissingLogged)
            {
                _stunSparkMissingLogged = true;
                Plugin.Log?.LogDebug(
                    "[CreepyDollAI] No StunSpark particle system under the head bone " +
                    $"({GetTransformPath(_headBone)}); the stun plays without its spark.");
            }

            return null;
        }

        /// <summary>
        /// Puts the eye glow back to its idle state and writes scale 1 only if another scale is
        /// applied.
        /// </summary>
        private void ResetEyeGlow()
        {
            // At negative infinity the elapsed times are infinite, so a stun reads as already past
            // its flicker until a real edge time is set.
            _eyeNoticeEdgeTime = float.NegativeInfinity;
            _eyeStunEdgeTime = float.NegativeInfinity;
            // -1 can never equal a computed sample, so the next stun flicker draws a fresh random
            // value.
            _eyeFlickerSample = -1;
            if (_eyeGlowAppliedScale != 1f)
            {
                ApplyEyeGlowScale(1f);
            }
        }

        /// <summary>
        /// Runs only while spawned and not despawning, and rewrites the glow only when the scale
        /// changes.
        /// </summary>
        private void TickEyeGlow()
        {
            if (!IsSpawned || _networkDespawning)
            {
                return;
            }

            float scale = ResolveEyeGlowScale(Time.time);
            if (scale != _eyeGlowAppliedScale)
            {
                ApplyEyeGlowScale(scale);
            }
        }

        /// <summary>
        /// Dead dolls show full glow. A stun flickers for 0.6 s and then dims to 0.3. Otherwise the
        /// notice curve decides the scale from the time since the last notice edge.
        /// </summary>
        private float ResolveEyeGlowScale(float now)
        {
            if (isEnemyDead)
            {
                return 1f;
            }

            if (ReplicatedEncounterState == EncounterState.Stunned)
            {
                float elapsed = now - _eyeStunEdgeTime;
                if (elapsed >= 0.6f)
                {
                    return 0.3f;
                }

                // The random value is redrawn 20 times a second. For example, elapsed 0.27 s gives
                // sample 5, which holds until 0.30 s.
                int sample = (int)(elapsed * 20f);
                if (sample != _eyeFlickerSample)
                {
                    _eyeFlickerSample = sample;
                    _eyeFlickerValue = UnityEngine.Random.value;
                }

                return _eyeFlickerValue;
            }

            return HushdollEyeGlow.NoticeScale(now - _eyeNoticeEdgeTime);
        }

        /// <summary>
        /// Stores the logical scale first, so TickEyeGlow stops retrying the same value even when
        /// no eye slots exist. SlotScale then maps it according to whether dedicated eye materials
        /// were found.
        /// </summary>
        private void ApplyEyeGlowScale(float scale)
        {
            _eyeGlowAppliedScale = scale;
            if (!ResolveEyeGlowSlots())
            {
                return;
            }

            float slotScale = HushdollEyeGlow.SlotScale(scale, _eyeGlowDedicated);
            if (slotScale == _eyeGlowWrittenScale)
            {
                return;
            }

            _eyeGlowWrittenScale = slotScale;
            // At full scale the property blocks are cleared so the shared material shows as authored.
            bool restoreShared = slotScale == 1f;
            // Only RGB is scaled and alpha is kept. A base of (2, 1, 0.5, 1) at 0.3 becomes (0.6,
            // 0.3, 0.15, 1).
            Color scaled = new Color(
                _eyeGlowBaseColor.r * slotScale,
                _eyeGlowBaseColor.g * slotScale,
                _eyeGlowBaseColor.b * slotScale,
                _eyeGlowBaseColor.a);
            for (int i = 0; i < _eyeGlowRenderers.Length; i++)
            {
                Renderer renderer = _eyeGlowRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                int slot = _eyeGlowSlots[i];
                if (restoreShared)
                {
                    renderer.SetPropertyBlock(null, slot);
                }
                else
                {
                    // Reading the slot's current block first keeps any other per-slot properties
                    // when the colour is written back.
                    renderer.GetPropertyBlock(_eyeGlowBlock, slot);
                    _eyeGlowBlock.SetColor(EmissiveColorId, scaled);
                    renderer.SetPropertyBlock(_eyeGlowBlock, slot);
                }
            }
        }

        // Collects every renderer slot that carries an emissive eye material; when none
        // is found, the slots using the runtime visual material are driven instead.
        private bool ResolveEyeGlowSlots()
        {
            // Once slots have been stored, even an empty set, they are never scanned again.
            if (_eyeGlowRenderers != null)
            {
                return _eyeGlowRenderers.Length > 0;
            }

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            List<Renderer> matchedRenderers = new List<Renderer>();
            List<int> matchedSlots = new List<int>();
            Material eyeSource = null;
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                // Particle renderers are skipped so effects such as the stun spark are never
                // tinted.
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material == null
                        || !material.HasProperty(EmissiveColorId)
                        || !HushdollEyeGlow.IsEyeGlowMaterialName(material.name))
                    {
                        continue;
                    }

                    // The first matching eye material supplies the base emissive colour that every
                    // slot is scaled from.
                    if (eyeSource == null)
                    {
                        eyeSource = material;
                    }

                    matchedRenderers.Add(renderer);
                    matchedSlots.Add(m);
                }
            }

            Material baseline = eyeSource;
            bool eyeSlotsFound = eyeSource != null;
            if (!eyeSlotsFound)
            {
                Material fallback = Plugin.RuntimeVisualMaterial;
                if (fallback == null || !fallback.HasProperty(EmissiveColorId))
                {
                    // Returning without storing arrays means the next call scans again.
                    return false;
                }

                baseline = fallback;
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer renderer = renderers[r];
                    if (renderer == null || renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }

                    Material[] materials = renderer.sharedMaterials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        // Compared by reference, so only slots using exactly this material are
                        // driven.
                        if (materials[m] == fallback)
                        {
                            matchedRenderers.Add(renderer);
                            matchedSlots.Add(m);
                        }
                    }
                }
            }

            _eyeGlowDedicated = eyeSlotsFound;
            _eyeGlowRenderers = matchedRenderers.ToArray();
            _eyeGlowSlots = matchedSlots.ToArray();
            // The base colour is read from the shared material, and later writes go only through
            // property blocks, so the material asset keeps its authored colour.
            _eyeGlowBaseColor = baseline.GetColor(EmissiveColorId);

            _eyeGlowBlock = _eyeGlowBlock ?? new MaterialPropertyBlock();
            return _eyeGlowRenderers.Length > 0;
        }

    }
}
