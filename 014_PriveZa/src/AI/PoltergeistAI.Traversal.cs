using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI;

public partial class PoltergeistAI {
    private bool HasPhaseBodyClearance(Vector3 rootPosition) {
        GetPhaseBodyDimensions(out float radius, out float height);
        // The capsule radius is the body radius minus the DiveCrossFadeSeconds margin, floored at
        // 0.1; the same margin lifts the start point off the root so floor contact under the feet
        // is not read as a blocker.
        var diameter = Mathf.Max(0.1f, radius - DiveCrossFadeSeconds);
        var up = transform.up;
        var start = rootPosition + up * (radius + DiveCrossFadeSeconds);
        // The end point is never below the start point, so a squat body still gets a single sphere
        // probe rather than an inverted capsule.
        var end = rootPosition + up * Mathf.Max(radius + DiveCrossFadeSeconds, height - radius - DiveCrossFadeSeconds);
        var hits = Physics.OverlapCapsuleNonAlloc(start, end, diameter, _phaseClearanceHits, GeometryMask, QueryTriggerInteraction.Ignore);
        // A full buffer means some overlaps may have been dropped, so clearance cannot be proven
        // and the answer is no.
        if (hits == _phaseClearanceHits.Length)
            return false;
        for (var i = 0; i < hits; i++) {
            var collider = _phaseClearanceHits[i];
            // Each slot is cleared as it is read so no stale collider reference survives in the
            // shared buffer, even on an early return.
            _phaseClearanceHits[i] = null;
            if (IsPhaseGeometryCollider(collider))
                return false;
        }
        return true;
    }

    private void GetPhaseBodyDimensions(out float radius, out float height) {
        var scale = transform.lossyScale;
        var horizontal = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        var vertical = Mathf.Abs(scale.y);
        // With no agent, a default radius of 0.55 and height of 2.1 are scaled by the transform.
        // Example: agent radius 0.5 at scale x 2 and z 1 gives a radius of 1.0.
        radius = Mathf.Max(0.1f, (agent != null ? agent.radius : 0.55f) * horizontal);
        // The height is kept at least one diameter so the capsule in HasPhaseBodyClearance stays
        // well formed.
        height = Mathf.Max(radius * 2f, (agent != null ? agent.height : 2.1f) * vertical);
    }

    /// <summary>
    /// Returns whether the path from the agent to `destination` is a walk that
    /// exceeds `ratio` times the straight-line distance, with the real ratio handed back.
    /// Unreachable destinations are reported as worse.
    /// </summary>
    private bool PathIsWorseThan(Vector3 destination, float ratio, out float observed) {
        observed = float.PositiveInfinity;
        var origin = transform.position;
        var straight = Vector3.Distance(origin, destination);
        // A destination closer than JawClosedOpenness counts as already reached, with a ratio of
        // 0, so the division below never sees a near-zero straight distance.
        if (straight < JawClosedOpenness) {
            observed = 0f;
            return false;
        }
        var path = PhasePath;
        // The shared PhasePath is reused, so its corners are only valid until the next
        // CalculatePath call.
        if (!NavMesh.CalculatePath(origin, destination, agent.areaMask, path))
            return true;
        if (path.status != NavMeshPathStatus.PathComplete)
            return true;
        var corners = path.corners;
        var walked = 0f;
        for (var i = 1; i < corners.Length; i++)
            walked += Vector3.Distance(corners[i - 1], corners[i]);
        // Example: a straight distance of 4 m and a walk of 10 m around a wall give an observed
        // ratio of 2.5, which is worse than a ratio of 2.
        observed = walked / straight;
        return observed > ratio;
    }

    private void StartPhaseTraversal(PhasePlan plan, PhaseSource source) {
        // Only one traversal runs at a time; a second request while one is running is dropped
        // without counting it as accepted.
        if (_phaseRoutine != null)
            return;
        _phaseRejectCounts[(int)PhaseReject.Started]++;
        _phaseDiagPending = true;
        LogPhase("Phase started (" + source + "): clear wall in " + Vector3.Distance(transform.position, plan.Destination).ToString("F1")
            + "m over " + plan.Duration.ToString("F2") + "s, then resume toward a point "
            + Vector3.Distance(plan.Destination, plan.ResumeDestination).ToString("F1")
            + "m away; entry normal " + plan.EntryNormal.ToString("F2")
            + ", exit normal " + plan.ExitNormal.ToString("F2") + ".");
        _phaseActive = true;
        _phaseEnd = plan.Destination;
        // The pre-phase position is captured before the coroutine starts, because both the lerp
        // start and every agent-recovery fallback read it.
        _prePhasePosition = transform.position;
        _phaseRoutine = StartCoroutine(PhaseRoutine(plan, source));
    }

    private IEnumerator PhaseRoutine(PhasePlan plan, PhaseSource source) {
        CheckFlightGate("phase traversal");
        StopFacilitySearch();
        SwitchToBehaviourState(StatePhasing);
        // Remember the intent, then yield the agent entirely: `moveTowardsDestination` is
        // engine state and a live value here would resume movement mid-phase.
        _moveTowardsDestinationBeforePhase = moveTowardsDestination;
        SuspendAgentForTraversal();

        AnnouncePhaseAudio();

        // The entry and exit points are published at chest height minus PhaseChestHeight, so
        // clients receive positions at root level.
        PublishTransit(TransitMode.Wall, _prePhasePosition, plan.Destination, plan.Duration,
            plan.EntryPoint - Vector3.up * PhaseChestHeight, plan.EntryNormal,
            plan.ExitPoint - Vector3.up * PhaseChestHeight, plan.ExitNormal);

        // Travel between fixed world endpoints so the motion does not depend on agent state.
        var start = _prePhasePosition;
        var end = plan.Destination;
        var duration = plan.Duration;
        var elapsed = 0f;
        // Death ends the lerp early, and FinishPhase then places the corpse wherever the body
        // stopped.
        while (elapsed < duration && !isEnemyDead) {
            elapsed += Time.deltaTime;
            // Clamp01 stops the last frame's overshoot of deltaTime from carrying the body past
            // the destination.
            var t = Mathf.Clamp01(elapsed / duration);
            transform.position = Vector3.Lerp(start, end, t);
            yield return null;
        }

        // The handle is cleared before FinishPhase, so StartPhaseTraversal can accept a new plan
        // as soon as this one ends.
        _phaseRoutine = null;
        FinishPhase(end, plan.ResumeDestination, source);
    }

    private void FinishPhase(Vector3 destination, Vector3 resumeDestination, PhaseSource source) {
        _phaseActive = false;
        if (Cfg != null)
            _phaseCooldownTimer = Cfg.PhaseCooldown.Value;
        RestoreWallStoppingDistance();
        RestoreAgentAfterPhase(destination);
        // Transit is reset to none using the current position, so clients stop the crossing
        // presentation at the body's actual location.
        PublishTransit(TransitMode.None, transform.position, transform.position, 0f, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
        // The arrival window keeps possession refused for 0.45 s after landing;
        // PossessionGateRefusal checks this timestamp.
        _arrivalReadyAt = Time.time + 0.45f;
        _phaseVisualBlend = 0f;
        if (_phasePresentationActive)
            EndPhasePresentation();

        // A dead body still gets the agent, transit and visual restored above, but it gets no log,
        // audio or new orders.
        if (isEnemyDead)
            return;
        LogPhase("Phase ended (" + source + ") at the first body-cleared landing; resuming navigation "
            + Vector3.Distance(destination, resumeDestination).ToString("F1") + "m toward the committed destination.");

        if (!_phaseEmergenceAnnounced)
            AnnounceEmergenceAudio(destination);

        // Resume with fresh orders instead of finishing the approach: a flee emergence keeps
        // fleeing, anything else chases a valid target or goes back to roaming.
        if (source == PhaseSource.Flee) {
            // Only the flee branch restores the normal stopping distance here; the wall stopping
            // distance has already been restored above.
            RestoreAgentStoppingDistance();
            SwitchToBehaviourState(StateFleeing);
            StopAgentPath();
            return;
        }
        if (TargetIsValid()) {
            SwitchToBehaviourState(StateStalking);
            StopAgentPath();
        }
        else {
            ReturnToRoaming();
            StopAgentPath();
        }
    }

    private void RestoreAgentAfterPhase(Vector3 destination) {
        // The saved intent is restored before the warp, so the agent re-enables with the same
        // movement flag it had before the phase.
        moveTowardsDestination = _moveTowardsDestinationBeforePhase;
        ReturnAgentToNavMesh(destination, _prePhasePosition);
    }

    /// <summary>
    /// Parks the agent for the traversal: no path survives the phase, and the agent is disabled
    /// outright so neither an engine-side warp nor a stale path can fight the scripted transform.
    /// </summary>
    private void SuspendAgentForTraversal() {
        StopFacilitySearch();
        StopAgentPath();
        moveTowardsDestination = false;
        if (agent != null)
            agent.enabled = false;
    }

    /// <summary>
    /// Re-enables the agent and warps it onto the NavMesh at `landing`, falling back to the
    /// pre-phase position, a NavMesh snap near it and then the nearest AI node.
    /// </summary>
    private bool ReturnAgentToNavMesh(Vector3 landing, Vector3 prePhase) {
        if (agent == null)
            return false;
        // The transform is placed first so a failed warp still leaves the body at the landing
        // point rather than mid-wall.
        transform.position = landing;
        // Death landing: a warp would only drag the corpse off its rest position.
        if (isEnemyDead)
            return false;
        agent.enabled = true;
        // A successful Warp alone is not enough; only isOnNavMesh confirms that the agent can path
        // from this spot.
        if (agent.Warp(landing) && agent.isOnNavMesh) {
            _agentStranded = false;
            return true;
        }
        LogError("Agent restore: " + landing.ToString("F2") + " is off the NavMesh; walking back to the pre-phase position.");
        // Every fallback success returns false, so a true result always means the agent reached
        // the intended landing.
        if (TryWarpAgent(prePhase))
            return false;
        var roundManager = RoundManager.Instance;
        if (roundManager != null) {
            // The snap is tried within 6 m of the pre-phase position, then within 6 m of the
            // nearest AI node.
            var snapped = roundManager.GetNavMeshPosition(prePhase, default, 6f, agent.areaMask);
            if (roundManager.GotNavMeshPositionResult && TryWarpAgent(snapped))
                return false;
            var node = NearestAINode(prePhase);
            if (node != null) {
                snapped = roundManager.GetNavMeshPosition(node.position, default, 6f, agent.areaMask);
                if (roundManager.GotNavMeshPositionResult && TryWarpAgent(snapped))
                    return false;
            }
        }
        LogError("Poltergeist could not be returned to the NavMesh by any recovery step; it will be destroyed to release its power.");
        // No NavMesh position was usable, so recovery is deferred to the server tick.
        _agentStranded = true;
        return false;
    }

    private bool TryWarpAgent(Vector3 position) {
        // The transform is moved even if the warp fails, so each failed fallback leaves the body
        // at the last candidate tried.
        transform.position = position;
        if (!agent.Warp(position) || !agent.isOnNavMesh)
            return false;
        _agentStranded = false;
        Plugin.Log?.LogWarning("[PoltergeistAI] Agent recovered onto the NavMesh at " + position.ToString("F2") + ".");
        return true;
    }

    // Enemy nodes are NavMesh surface points, so the nearest one is a valid warp anchor when
    // the NavMesh snap near the pre-phase position misses.
    private Transform NearestAINode(Vector3 position) {
        var nodes = allAINodes;
        if (nodes == null)
            return null;
        Transform best = null;
        var bestSqr = float.MaxValue;
        for (var i = 0; i < nodes.Length; i++) {
            if (nodes[i] == null)
                continue;
            var sqr = (nodes[i].transform.position - position).sqrMagnitude;
            // Null nodes are skipped. On a tie the earlier node is kept, and an empty array
            // returns null.
            if (sqr >= bestSqr)
                continue;
            bestSqr = sqr;
            best = nodes[i].transform;
        }
        return best;
    }

    private bool TickStrandedAgentServer() {
        // The check waits until no ghost sequence or phase is running, because either one controls
        // the transform and could still land the body.
        if (!_agentStranded || _ghostActive || _phaseActive || !IsSpawned)
            return false;
        // The flag is cleared before the readiness check, so a stranded agent is only ever judged
        // once.
        _agentStranded = false;
        if (AgentReady)
            return false;
        LogError("Every NavMesh recovery step failed; destroying the Passenger so its power is released.");
        KillEnemyOnOwnerClient(true);
        return true;
    }

    /// <summary>
    /// Stops whatever the body is doing: ends a scrap throw, a lift and the ghost sequence,
    /// cancels the phase and restores the agent and the phase visual.
    /// </summary>
    private void AbortPhase() {
        AbortScrapThrow(ScrapThrowAbortReason.Concealed);
        EndLift(PassengerLiftEndReason.Concealed);
        AbortGhostSequence();
        ClearWallPresentation();
        RestoreWallStoppingDistance();
        // Only a wall-sourced approach is cancelled; other sources just have the approach flag
        // cleared below.
        if (_phaseApproaching && _approachSource == PhaseSource.Wall)
            CancelWallApproach("death or despawn");
        _phaseApproaching = false;
        if (_phaseRoutine != null) {
            StopCoroutine(_phaseRoutine);
            _phaseRoutine = null;
        }
        if (_phaseActive) {
            _phaseActive = false;
            // An interrupted phase lands back at the pre-phase position, not the planned
            // destination.
            RestoreAgentAfterPhase(_prePhasePosition);
        }
        // Only the server writes the network transit value, and only when the mode is not already
        // none.
        if (IsServer && IsSpawned && _transit.Value.Mode != TransitMode.None)
            PublishTransit(TransitMode.None, transform.position, transform.position, 0f, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
        SetTransitHidden(false);
        _phaseVisualBlend = 0f;
        if (_phasePresentationActive)
            EndPhasePresentation();
    }

    private void TickPhaseVisual(float dt) {
        TickWallPresentation();
        var crossing = CrossingTransit;
        // Travel owns its own transparency state; the generic fade below would tear its
        // materials down the first frame the mode changed.
        if (_transit.Value.Mode == TransitMode.Wall)
            return;
        // Outside a crossing the phase loop has nothing to accompany.
        if (!crossing && _phaseSource != null && _phaseSource.isPlaying)
            _phaseSource.Stop();
        // The merge owns its alpha until it completes; the generic fade below would tear its
        // shimmer down the first frame the crossing flag dropped.
        if (_mergeVfxActive)
            return;
        if (RevealDissolveActive)
            return;
        // A lunge's arrival shot owns the body's material: a concurrent shimmer fade here
        // would ride the same _phaseMaterialInstance.
        var lungePresenting = LungeBodyPresenting;
        var showing = !lungePresenting && (crossing && (Cfg == null || Cfg.PhaseVfxEnabled.Value));
        var scrapShimmer = !lungePresenting && ScrapThrowShimmerActive();
        var directorNet = _directorNet.Value;
        var haunting = !lungePresenting
            && IsSpawned && !isEnemyDead && !BodyConcealed && _possessedClientId.Value == NoPossessedPlayer && HauntDirectorPolicy.TranslucentRevealShown(directorNet.Phase, directorNet.Flags);
        // PassThrough gets the translucent look without an arrival beat.
        var temporalCover = !lungePresenting && IsSpawned && !isEnemyDead && !BodyConcealed && _possessedClientId.Value == NoPossessedPlayer && _travelPassThrough.Value;
        var showAny = showing || scrapShimmer || haunting || temporalCover;
        if (showAny && !_phasePresentationActive)
            BeginPhasePresentation();
        if (!_phasePresentationActive)
            return;
        // The throw shimmer is the most see-through so the object being flung remains
        // the readable subject of the cast.
        if (scrapShimmer)
            _phaseVisualTargetAlpha = 0.1f;
        else if (showing)
            _phaseVisualTargetAlpha = PhaseTargetAlpha();
        else if (haunting || temporalCover)
            _phaseVisualTargetAlpha = 0.4f;
        // Example: with PhaseVisualFadeSeconds at 0.5 and a dt of 0.05, the blend moves by 0.1 per
        // frame, so a full fade takes ten frames.
        _phaseVisualBlend = Mathf.MoveTowards(_phaseVisualBlend, showAny ? 1f : 0f, dt / PhaseVisualFadeSeconds);
        // The flicker runs on the network clock so every client sees the same pulse.
        if (_phaseMaterialInstance != null) {
            // Age is measured from the throw pickup during a shimmer, otherwise from the transit
            // start; both are server-time stamps, so every client computes the same value.
            var age = (float)(NetworkManager.ServerTime.Time
                - (scrapShimmer ? _scrapThrow.Value.PickupStarted : _transit.Value.Started));
            // The flicker scales the alpha between 0.64 and 1.0 of the target, at about 3.3 Hz,
            // since the sine argument is 21 rad/s.
            var flicker = 0.82f + 0.18f * Mathf.Sin(age * 21f);
            // At blend 0 the alpha is fully opaque (1). At blend 1 it is the target alpha times
            // the flicker.
            SetMaterialAlpha(_phaseMaterialInstance, Mathf.Lerp(1f, _phaseVisualTargetAlpha * flicker, _phaseVisualBlend));
            if (_phaseMaterialInstance.HasProperty("_UnlitColorMap")) {
                _phaseMaterialInstance.SetTextureOffset("_UnlitColorMap",
                    new Vector2(age * 0.37f, age * 0.61f));
            }
        }
        // The material is swapped back only once the fade-out has fully reached 0, so the swap
        // never pops mid-fade.
        if (!showAny && _phaseVisualBlend <= 0f)
            EndPhasePresentation();
    }

    private void BeginPhasePresentation() {
        _phasePresentationActive = true;
        ApplyPhaseVisual(true);
    }

    private void EndPhasePresentation() {
        _phasePresentationActive = false;
        ApplyPhaseVisual(false);
    }

    private float PhaseTargetAlpha() {
        // Brushing the exterior shows a faint ghostly form; a crossing reads clearly.
        return CrossingTransit ? 0.7f : 0.12f;
    }

    private void ApplyPhaseVisual(bool intangible) {
        CacheBodyRenderers();
        if (_bodyRenderers == null || _bodyRenderers.Length == 0)
            return;
        if (intangible) {
            var phaseMaterial = ResolvePhaseBodyMaterial();
            if (phaseMaterial == null) {
                LogError("Phase visual could not resolve Poltergeist_Phase; the creature stays opaque while phasing.");
                return;
            }
            // One body material per phase visual: refreshed from the base template each time.
            if (_phaseMaterialInstance == null)
                _phaseMaterialInstance = new Material(phaseMaterial);
            else {
                // The shader is copied before the properties, so the reused instance matches the
                // template even if the template's shader changed.
                _phaseMaterialInstance.shader = phaseMaterial.shader;
                _phaseMaterialInstance.CopyPropertiesFromMaterial(phaseMaterial);
            }
            // Target by mode: a new mode can arrive while a scrap throw still owns the
            // card, so the throw's 0.1 target must win for the switch to keep holding it.
            _phaseVisualTargetAlpha = ScrapThrowShimmerActive() ? 0.1f : PhaseTargetAlpha();
            // The fade then animates that alpha; any running reveal dissolve ends here.
            SetMaterialAlpha(_phaseMaterialInstance, 1f);
            EndRevealDissolve();
            for (var i = 0; i < _bodyRenderers.Length; i++) {
                if (_bodyRenderers[i] != null)
                    _bodyRenderers[i].sharedMaterial = _phaseMaterialInstance;
            }
            _phaseVisualApplied = true;
        }
        else if (_phaseVisualApplied) {
            for (var i = 0; i < _bodyRenderers.Length; i++) {
                if (_bodyRenderers[i] != null && _bodyMaterials[i] != null)
                    _bodyRenderers[i].sharedMaterial = _bodyMaterials[i];
            }
            _phaseVisualApplied = false;
        }
    }

    private void CacheBodyRenderers() {
        // The renderer cache is filled only once, so renderers added later are never included.
        if (_bodyRenderers != null)
            return;
        // GetComponentsInChildren(true) also reaches inactive descendants, so every form's
        // renderers are cached.
        _bodyRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        _bodyMaterials = new Material[_bodyRenderers.Length];
        for (var i = 0; i < _bodyRenderers.Length; i++)
            _bodyMaterials[i] = _bodyRenderers[i] != null ? _bodyRenderers[i].sharedMaterial : null;
    }

    /// <summary>
    /// Vanish audio at the origin, announced by the server.
    /// </summary>
    private void AnnouncePhaseAudio() {
        if (!IsServer)
            return;
        // Clearing the flag lets FinishPhase play the emergence audio unless something else
        // announces it first.
        _phaseEmergenceAnnounced = false;
        AnnounceVanishAudio(transform.position);
    }

    /// <summary>
    /// Resolves the hands that carry the swipes. The model bones are named `hand.L/R`.
    /// </summary>
    private void ResolveAttackHands() {
        // Lookup stops once both hands are found; a model missing a bone is searched again on
        // every call.
        if (_leftAttackHand != null && _rightAttackHand != null)
            return;
        foreach (var t in GetComponentsInChildren<Transform>(true)) {
            if (t == null)
                continue;
            if (_leftAttackHand == null && string.Equals(t.name, "hand.L", System.StringComparison.Ordinal))
                _leftAttackHand = t;
            else if (_rightAttackHand == null && string.Equals(t.name, "hand.R", System.StringComparison.Ordinal))
                _rightAttackHand = t;
            if (_leftAttackHand != null && _rightAttackHand != null)
                break;
        }
    }

    /// <summary>
    /// Continuous hit test over the hands' frame-to-frame travel paths against the player
    /// capsules. `skip` rejects a candidate (by the caller's mutable state) before it claims
    /// the running best, so a loser can never mask a still-valid contact.
    /// </summary>
    private bool TryFindAttackContact(Vector3 leftStart, Vector3 leftEnd, bool hasLeft, Vector3 rightStart, Vector3 rightEnd, bool hasRight,
        out PlayerControllerB victim, out Vector3 contactPoint, out float minGap, System.Predicate<PlayerControllerB> skip = null) {
        victim = null;
        contactPoint = Vector3.zero;
        minGap = float.PositiveInfinity;
        if (StartOfRound.Instance == null)
            return false;
        var players = StartOfRound.Instance.allPlayerScripts;
        if (players == null)
            return false;

        var best = float.MaxValue;
        // The gap probe is a debug-log-only summary; shipped builds skip its per-candidate
        // sqrt and min work.
        var measureGap = Cfg.DebugLogs.Value;
        for (var i = 0; i < players.Length; i++) {
            var player = players[i];
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                continue;
            if (!PlayerIsTargetable(player, false, false, true))
                continue;
            GetPlayerCollisionCapsule(player, out var bottom, out var top, out var radius);
            // Contact reach adds a fixed margin to the capsule radius; the swept hand segments
            // already cover the arc of the swing.
            var reach = radius + 0.3f;
            // Squared distances are compared throughout to avoid square roots. Example: a radius
            // of 0.4 gives a reach of 0.7 and a reachSqr of 0.49.
            var reachSqr = reach * reach;
            var hit = false;
            var candidatePoint = Vector3.zero;
            var candidateOther = Vector3.zero;
            var candidateSqr = float.MaxValue;
            if (hasLeft) {
                ClosestPointsOnSegments(leftStart, leftEnd, bottom, top, out var handPoint, out var bodyPoint);
                var sqr = (handPoint - bodyPoint).sqrMagnitude;
                // The gap is the distance to the capsule surface, so a negative value means the
                // hand went inside the capsule.
                if (measureGap)
                    minGap = Mathf.Min(minGap, Mathf.Sqrt(sqr) - radius);
                if (sqr <= reachSqr && !IsWorldPathBlocked(leftStart, handPoint, player)) {
                    hit = true;
                    candidateSqr = sqr;
                    candidatePoint = handPoint;
                    candidateOther = bodyPoint;
                }
            }
            if (hasRight) {
                ClosestPointsOnSegments(rightStart, rightEnd, bottom, top, out var handPoint, out var bodyPoint);
                var sqr = (handPoint - bodyPoint).sqrMagnitude;
                if (measureGap)
                    minGap = Mathf.Min(minGap, Mathf.Sqrt(sqr) - radius);
                // The right hand replaces the left hand's candidate only when it is strictly
                // closer.
                if (sqr <= reachSqr && sqr < candidateSqr && !IsWorldPathBlocked(rightStart, handPoint, player)) {
                    hit = true;
                    candidateSqr = sqr;
                    candidatePoint = handPoint;
                    candidateOther = bodyPoint;
                }
            }
            // Candidates are compared across players, and only a strictly closer one can replace
            // the current victim.
            if (!hit || candidateSqr >= best)
                continue;
            // `candidateOther` is the segment point the winning approach measured on, so a
            // separated path rejects against the real contact span rather than its midpoint.
            if (IsWorldPathBlocked(candidatePoint, candidateOther, player))
                continue;
            // A rejected candidate must never mask a still-valid one: it has to lose the
            // comparison before it claims the running-best distance.
            if (skip != null && skip(player))
                continue;
            best = candidateSqr;
            victim = player;
            // The midpoint splits the two closest points, which is the point most
            // representative of where contact actually read.
            contactPoint = Vector3.Lerp(candidatePoint, candidateOther, 0.5f);
        }
        return victim != null;
    }

    /// <summary>
    /// Reconstructs the player's collision capsule from its physical state so a frame that
    /// changed the size is judged as it reads, not at the default stance.
    /// </summary>
    private static void GetPlayerCollisionCapsule(PlayerControllerB player, out Vector3 bottom, out Vector3 top, out float radius) {
        // The living player body's capsule is its CharacterController; otherwise the player
        // collider's bounds stand in, and finally a default standing capsule.
        var controller = player.thisController;
        if (controller != null) {
            var ct = controller.transform;
            var ls = ct.lossyScale;
            radius = Mathf.Max(0.1f, controller.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z)));
            // The half height is at least the radius, so the capsule's core segment never inverts.
            var halfHeight = Mathf.Max(radius, controller.height * Mathf.Abs(ls.y) * 0.5f);
            var worldCenter = ct.TransformPoint(controller.center);
            var extent = ct.up * Mathf.Max(0f, halfHeight - radius);
            bottom = worldCenter - extent;
            top = worldCenter + extent;
            return;
        }
        var collider = player.playerCollider;
        if (collider != null) {
            var bounds = collider.bounds;
            // The smaller horizontal extent is used as the radius, so it stays inside the bounds.
            radius = Mathf.Max(0.1f, Mathf.Min(bounds.extents.x, bounds.extents.z));
            var legHalf = Mathf.Max(0f, bounds.extents.y - radius);
            bottom = bounds.center - Vector3.up * legHalf;
            top = bounds.center + Vector3.up * legHalf;
            return;
        }
        radius = 0.4f;
        bottom = player.transform.position + Vector3.up * radius;
        // The fallback capsule runs from 0.4 m to 2.1 m above the player's feet.
        top = player.transform.position + Vector3.up * 2.1f;
    }

    /// <summary>
    /// Closest points between two segments (Ericson, Real-Time Collision Detection).
    /// </summary>
    private static void ClosestPointsOnSegments(Vector3 firstStart, Vector3 firstEnd, Vector3 secondStart, Vector3 secondEnd,
        out Vector3 firstPoint, out Vector3 secondPoint) {
        var d1 = firstEnd - firstStart;
        var d2 = secondEnd - secondStart;
        var r = firstStart - secondStart;
        var a = Vector3.Dot(d1, d1);
        var e = Vector3.Dot(d2, d2);
        var f = Vector3.Dot(d2, r);

        float s, t;
        // Segments shorter than about 1 mm are treated as points, which avoids dividing by a or e.
        if (a <= 1e-6f && e <= 1e-6f) {
            s = 0f;
            t = 0f;
        }
        else if (a <= 1e-6f) {
            s = 0f;
            t = Mathf.Clamp01(f / e);
        }
        else {
            var c = Vector3.Dot(d1, r);
            if (e <= 1e-6f) {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else {
                var b = Vector3.Dot(d1, d2);
                var denom = a * e - b * b;
                // Parallel segments, where denom is near zero, start from s = 0 and let the
                // clamping of t below resolve the pair.
                s = denom > 1e-6f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else if (t > 1f) {
                    t = 1f;
                    s = Mathf.Clamp01((b - c) / a);
                }
            }
        }
        firstPoint = firstStart + d1 * s;
        secondPoint = secondStart + d2 * t;
    }

    /// <summary>True when world geometry (not the victim and not the creature) lies between the two points.</summary>
    private bool IsWorldPathBlocked(Vector3 from, Vector3 to, PlayerControllerB ignoredPlayer) {
        var delta = to - from;
        var distance = delta.magnitude;
        // Points within a few centimetres are effectively touching; a raycast over that range is
        // parameter noise, so treat them as unblocked.
        if (distance <= 0.03f || StartOfRound.Instance == null)
            return false;
        // The ray is normalized by dividing by the distance, which the early return has already
        // kept above 0.03.
        var count = Physics.RaycastNonAlloc(new Ray(from, delta / distance), _lineOfSightHits, distance,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++) {
            var collider = _lineOfSightHits[i].collider;
            // Hits on the creature's own colliders are ignored, so its own body never blocks its
            // claws.
            if (collider == null || collider.transform.IsChildOf(transform))
                continue;
            if (ignoredPlayer != null && collider.transform.IsChildOf(ignoredPlayer.transform))
                continue;
            return true;
        }
        return false;
    }

    private static AudioSource PlayDetachedClip(AudioClip clip, Vector3 position, float volume, string objectName) {
        if (clip == null)
            return null;
        var holder = new GameObject(objectName);
        holder.transform.position = position;
        var source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        Plugin.ConfigureWorldAudioSource(source, 2f, 30f);
        source.volume = volume;
        source.Play();
        // The holder object outlives the clip by GhostYawPublishSeconds, so the tail of the sound
        // is not cut off.
        Destroy(holder, clip.length + GhostYawPublishSeconds);
        return source;
    }

    [ClientRpc]
    public void ApplyClawDamageClientRpc(ulong victimSlot, int damage, Vector3 force, ClientRpcParams clientRpcParams = default) {
        var victim = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(victimSlot);
        // The slot is resolved on the receiving client; a missing or already-dead victim takes no
        // damage.
        if (victim == null || victim.isPlayerDead)
            return;
        victim.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, force);
    }

    /// <summary>
    /// Plays the attack animation and whoosh on every client.
    /// </summary>
    [ClientRpc]
    public void PlayAttackAnimationClientRpc(int attackIndex) {
        if (isEnemyDead)
            return;
        // A client playing its own lunge flight animation keeps that pose; the animator
        // attack clips would fight it.
        if (!_lungeFlightAnimPlaying) {
            // The attack index is clamped to 0..2, so an out-of-range value still selects a valid
            // clip.
            SetAnimatorInt("attackIndex", Mathf.Clamp(attackIndex, 0, 2));
            SetAnimatorTrigger("doAttack");
        }
        // The whoosh plays even while the lunge pose suppresses the animator trigger.
        PlayRandomClip(_swipeSource, attackWhooshClips, 0.65f);
    }

    private string PossessionGateRefusal(PlayerControllerB target) {
        if (!PassengerDivePolicy.ArrivalWindowOpen(Time.time, _arrivalReadyAt))
            return "arrival reaction window";
        var reservation = ReservationRefusal(target);
        if (reservation != null)
            return reservation;
        if (LiftHoldsPlayer(target))
            return "target is held in a Passenger's lift";
        // The cooldown left is shown rounded to whole seconds.
        if (_repossessionAllowedAt.TryGetValue(target.playerClientId, out var freeAt) && Time.time < freeAt)
            return "re-possession cooldown (" + (freeAt - Time.time).ToString("F0") + "s left)";
        if (TargetInShipSafety(target))
            return "target is inside the ship safety radius";
        if (target.inAnimationWithEnemy != null)
            return "target is held by another enemy";
        // The looker's own lock check: a remote victim's lock lives on the remote client.
        if (IsLocalPossessionVictim(target) && ObnoTec.Shared.PlayerInputLock.IsHeldExternally(target))
            return "target's look/move input is held by something else";
        if (!HasReachablePossessionTeammate(target)) {
            // Test-only: a debug setting allows a possession with no second teammate.
            if (!Cfg.PossessionDebugAllowSolo.Value)
                return "no valid teammate to puppet the victim toward";
        }
        return null;
    }

    private bool TargetInShipSafety(PlayerControllerB target) {
        var radius = 20f;
        // Radius is a fixed 20 m, so this branch never runs.
        if (radius <= 0f)
            return false;
        // Being inside the hangar room or the elevator refuses possession regardless of distance.
        if (target.isInHangarShipRoom || target.isInElevator)
            return true;
        Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        return elevator != null && Vector3.Distance(target.transform.position, elevator.position) <= radius;
    }

}
