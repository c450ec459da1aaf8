/*
 * Plans and runs the hunter's reveals and decides when a reveal is due, alongside the
 * doorway-unstuck recovery. On the server, BeginGhostEmergenceWatch records each visible emergence
 * and TickGhostEmergenceWatches later resolves it as seen or unseen into a per-client streak;
 * GhostRevealDue reads that streak, and PreferGhostRevealChoices uses it to narrow the option
 * bitmask to reveal candidates. The visibility helpers (viewport, range and linecast tests) serve
 * candidate checks, emergence watches, Watcher stand scoring and the Watcher coroutine alike.
 * Watcher stands are planned into a cheapest pick, and HauntingWatcher then travels there hidden,
 * shows the body and steps RevealHauntPolicy each frame until it exits into a lunge or a dissolve
 * and re-conceal. A reveal dive is planned once per reveal by TryRevealDive, held in
 * _revealDivePending/_revealDivePlan, and started later by BeginPendingRevealDive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PriveZa;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// <summary>
    /// Escalating recovery while the ghost is held up in a doorway; true means it took over
    /// movement this tick. It first keeps driving a committed escape step, then after one second
    /// blocked tries a single ring step around the door, and finally re-conceals through
    /// TryStartHaunting at a limited rate.
    /// </summary>
    private bool TryGhostUnstuck()
    {
        // A negative _ghostBlockedSince means no block is recorded; any running phase, ghost
        // route, scrap throw or lift owns movement, so recovery stays out of the way.
        if (_ghostBlockedSince < 0f
            || !AgentReady
            || _phaseActive
            || _phaseApproaching
            || _ghostActive
            || _scrapThrowActive
            || _liftActive)
        {
            return false;
        }
        // Having moved farther than LungeDoorProbeHeight from the recorded block point counts as
        // free: both timers reset, so a later block can again try the ring step.
        if (Vector3.Distance(transform.position, _ghostBlockedPosition) > LungeDoorProbeHeight)
        {
            _ghostBlockedSince = -1f;
            _ghostEscapeUntil = 0f;
            return false;
        }
        // While a committed escape window is open and navigation still runs, keep ticking it and
        // report the tick as handled.
        if (Time.time < _ghostEscapeUntil && _ghostNavigating)
        {
            TickGhostNavigation();
            return true;
        }
        // One second of grace before escalating, so brief stalls in a doorway do not trigger
        // recovery.
        if (Time.time - _ghostBlockedSince < 1f)
        {
            return false;
        }

        // The current landing is rejected and the route query count reset before any new route is
        // tried.
        RejectGhostBlockedLanding();
        _ghostRouteQueries = 0;

        // Exit second: committed ring step around the blocking door.
        if (_ghostEscapeUntil == 0f)
        {
            // Each attempt rotates the backward direction by i × 22.5° about the vertical axis and
            // steps 2 m along it; i = 4 gives a point 2 m away at 90° from straight behind.
            for (int i = 0; i < GhostRingAttempts; i++)
            {
                Vector3 inward = -transform.forward;
                Vector3 step = transform.position
                               + (Quaternion.Euler(0f, i * 22.5f, 0f) * inward)
                               * 2f;
                // The step is snapped within 0.5 m; a snapped point within 1.5 m of the hunter is
                // too short to leave the doorway and is skipped.
                if (!NavMesh.SamplePosition(step, out NavMeshHit sampled, 0.5f, agent.areaMask)
                    || Vector3.Distance(sampled.position, transform.position) < 1.5f)
                {
                    continue;
                }
                if (!ArrivalIsSafe(sampled.position, 1.25f)
                    || !BeginGhostNavigation(sampled.position, Cfg.ChaseSpeed.Value))
                {
                    continue;
                }
                // The escape window length reuses LungeDoorProbeHeight, counted here in seconds.
                _ghostEscapeUntil = Time.time + LungeDoorProbeHeight;
                LogGhost("committed doorway escape step");
                return true;
            }
            // A non-zero value that has already expired marks the ring step as tried and failed:
            // it is not retried until the block clears, and the navigation branch above does not
            // fire.
            _ghostEscapeUntil = Time.time;
        }

        // Last rung: re-conceal to escape the stuck-in-door state.
        if (Time.time < _ghostRecoveryProbeAt || !GhostTargetKnown())
        {
            return false;
        }
        _ghostRecoveryProbeAt = Time.time + ArmPreferredForward;
        if (!TryStartHaunting())
        {
            return false;
        }
        // After a successful re-conceal the ring step becomes available again for a future block.
        _ghostEscapeUntil = 0f;
        LogGhost("blocked doorway recovery: re-concealed");
        return true;
    }

    /// <summary>Consecutive emergences of this hunter that the target did not see.</summary>
    private int GhostUnseenStreak(ulong slot)
    {
        // A slot with no entry reads as a streak of 0.
        return _ghostUnseenStreaks.TryGetValue(slot, out int streak) ? streak : 0;
    }

    /// <summary>
    /// True when the target's unseen run has reached the configured limit.
    /// Server only.
    /// </summary>
    private bool GhostRevealDue =>
        IsServer
        && targetPlayer != null
        && RevealPolicy.ShouldReveal(
            GhostUnseenStreak(targetPlayer.playerClientId),
            Cfg.RevealAfterUnseen.Value);

    /// <summary>
    /// Runs only when the reveal tier is due. Restricts the available options
    /// to reveal candidates and marks them as reveals.
    /// When no reveal candidate exists, all options stay available.
    /// </summary>
    private int PreferGhostRevealChoices(int available)
    {
        // available is a bitmask in which bit i marks _ghostOptions[i] as selectable. Example:
        // available = 0b1011 (options 0, 1, 3) with only option 3 a candidate returns 0b1000 and
        // sets option 3's Reveal flag.
        if (!GhostRevealDue)
        {
            return available;
        }
        int reveal = 0;
        // Index 0 is never tested, so whenever any reveal candidate exists, option 0 drops out of
        // the result.
        for (int i = 1; i < _ghostOptions.Length; i++)
        {
            int bit = 1 << i;
            if ((available & bit) == 0
                || !GhostRevealCandidate(_ghostOptions[i].Wall.Landing))
            {
                continue;
            }
            // Only chosen options get Reveal set; flags left on other options from earlier calls
            // are not cleared here.
            _ghostOptions[i].Reveal = true;
            reveal |= bit;
        }
        if (reveal != 0)
        {
            return reveal;
        }
        // With no candidate the mask is returned unchanged, so a due reveal never leaves the ghost
        // without options.
        LogGhost("reveal tier: no candidate");
        return available;
    }

    /// <summary>
    /// A player's view of a world point, tested at chest height: whether it
    /// is in that player's camera viewport and, if so, whether the eye ray
    /// to it is clear of geometry.
    /// </summary>
    private void GhostPointVisibility(
        PlayerControllerB player,
        Vector3 point,
        float margin,
        out bool inViewport,
        out bool clearLineOfSight)
    {
        // Both outputs stay false for a missing player or camera; line of sight is only tested
        // when the point is in the viewport, so a false clearLineOfSight may simply mean out of
        // view.
        inViewport = clearLineOfSight = false;
        if (player == null || player.gameplayCamera == null)
            return;
        // The tested point is raised by PhaseChestHeight; callers that want an exact height
        // subtract it first, as the Watcher loop does for the head.
        Vector3 chest = point + Vector3.up * PhaseChestHeight;
        Vector3 view = player.gameplayCamera.WorldToViewportPoint(chest);
        // The margin reaches RevealPolicy.InViewport; callers pass 0.1 for landing candidates and
        // 0.05 for emergence and gaze checks.
        inViewport = RevealPolicy.InViewport(view.x, view.y, view.z, margin);
        Vector3 eye = player.gameplayCamera.transform.position;
        if (inViewport)
        {
            clearLineOfSight = !Physics.Linecast(
                eye, chest, GeometryMask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// True when any live, controlled worker has the point on screen within
    /// visibility range and with a clear eye ray.
    /// </summary>
    private static bool AnyWorkerOnScreen(Vector3 point)
    {
        // Scans every player script, skipping empty, uncontrolled or dead ones, and returns on the
        // first worker passing WorkerHasOnScreen; with no StartOfRound it reports false.
        PlayerControllerB[] players =
            StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts
                : null;
        if (players == null)
            return false;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB worker = players[i];
            if (worker == null || !worker.isPlayerControlled || worker.isPlayerDead)
                continue;
            if (WorkerHasOnScreen(worker, point)) return true;
        }
        return false;
    }

    /// <summary>
    /// One pass: any worker that has the point visibly on screen, AND the
    /// exception — any worker with a camera and a clear eye line to the point
    /// while it is off screen. Returns on a visible hit; the exception keeps
    /// scanning while it may find a visible one.
    /// </summary>
    private static bool AnyWorkerOnScreen(Vector3 point, out bool lineOfSight)
    {
        // lineOfSight reports an in-range worker with a camera who has a clear ray to the point
        // while it is off their screen; it is reset before returning true, so it can only be true
        // when the method returns false.
        lineOfSight = false;
        PlayerControllerB[] players =
            StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts
                : null;
        if (players == null)
            return false;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB worker = players[i];
            if (worker == null || !worker.isPlayerControlled || worker.isPlayerDead)
                continue;
            Vector3 viewport = WorkerViewportPoint(worker, point, out Vector3 eye);
            // Range is tested first on the squared eye distance, so far workers cost no linecast.
            if (!HauntDirectorPolicy.InVisibilityRange(
                    (point - eye).sqrMagnitude))
                continue;
            bool onCamera = RevealPolicy.OnScreenViewport(
                viewport.x, viewport.y, viewport.z);
            // Off-screen workers are only ray-tested while no off-screen sighting is recorded yet
            // and only when they have a camera; a worker without one counts only if the virtual
            // view puts the point on screen.
            bool facing = !lineOfSight && worker.gameplayCamera != null;
            if (!onCamera && !facing)
                continue;
            // An occluded ray rules the worker out for both the hit and the exception.
            if (Physics.Linecast(eye, point, GeometryMask,
                    QueryTriggerInteraction.Ignore))
                continue;
            // A visible on-screen hit ends the scan at once and overrides any earlier off-screen
            // sighting.
            if (onCamera)
            {
                lineOfSight = false;
                return true;
            }
            lineOfSight = true;
        }
        return false;
    }

    /// <summary>
    /// All three must hold: within visibility range of the eye, on screen by
    /// RevealPolicy.OnScreenViewport, and a clear ray from eye to the point as given, with no
    /// height offset.
    /// </summary>
    private static bool WorkerHasOnScreen(PlayerControllerB player, Vector3 point)
    {
        Vector3 viewport = WorkerViewportPoint(player, point, out Vector3 eye);
        return HauntDirectorPolicy.InVisibilityRange((point - eye).sqrMagnitude)
               && RevealPolicy.OnScreenViewport(viewport.x, viewport.y, viewport.z)
               && !Physics.Linecast(
                   eye, point, GeometryMask,
                   QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Viewport point for a worker — their camera when they have one, else a
    /// virtual view from playerEye position+forward with a 66° vertical FOV.
    /// </summary>
    private static Vector3 WorkerViewportPoint(
        PlayerControllerB player,
        Vector3 point,
        out Vector3 eye)
    {
        // With a camera the real viewport coordinates are used, and the eye is the camera
        // position.
        Camera camera = player.gameplayCamera;
        if (camera != null)
        {
            eye = camera.transform.position;
            return camera.WorldToViewportPoint(point);
        }
        // Without a camera the orientation comes from playerEye, or else the body transform, and
        // the eye from WorkerEye, so such a worker still gets a viewport estimate from the fixed
        // field-of-view values passed below.
        Transform look =
            player.playerEye != null ? player.playerEye : player.transform;
        eye = WorkerEye(player);
        Vector3 to = point - eye;
        Vector3 forward = look.forward;
        Vector3 up = look.up;
        RevealPolicy.VirtualViewportPoint(
            new ViewVec(to.x, to.y, to.z),
            new ViewVec(forward.x, forward.y, forward.z),
            new ViewVec(up.x, up.y, up.z),
            66f,
            1.6538461f,
            out float x,
            out float y,
            out float z);
        return new Vector3(x, y, z);
    }

    /// <summary>Eye position: camera → playerEye → head height above the body.</summary>
    private static Vector3 WorkerEye(PlayerControllerB player)
    {
        // The fallback order is camera, then playerEye, then 1.6 m above the body origin.
        if (player.gameplayCamera != null) return player.gameplayCamera.transform.position;
        if (player.playerEye != null) return player.playerEye.position;
        return player.transform.position + Vector3.up * 1.6f;
    }

    /// <summary>
    /// A landing qualifies by its face tier from the target's view angle and its horizontal
    /// distance from the target's feet. The first Candidate call assumes the landing is in view and
    /// clear, so tier and distance alone can reject it before any viewport or linecast work; only
    /// survivors get the real visibility test at margin 0.1.
    /// </summary>
    private bool GhostRevealCandidate(Vector3 landing)
    {
        if (targetPlayer == null)
        {
            return false;
        }
        Vector3 toLanding = landing - targetPlayer.transform.position;
        toLanding.y = 0f;
        FaceTier landingTier =
            GhostCombatPolicy.FaceTierOf(GhostViewAngle(landing));
        float distance = toLanding.magnitude;
        if (!RevealPolicy.Candidate(landingTier, distance, true, true))
        {
            return false;
        }
        GhostPointVisibility(
            targetPlayer,
            landing,
            0.1f,
            out bool inViewport,
            out bool clear);
        return RevealPolicy.Candidate(
            landingTier, distance, inViewport, clear);
    }

    /// <summary>
    /// Starts watching whether the target sees a committed active emergence.
    /// </summary>
    private void BeginGhostEmergenceWatch(byte mode, Vector3 normalB)
    {
        // Watches start only on the server for an active ghost in Cross mode with a non-zero
        // normalB and a target; normalB is only tested for zero. The start time comes from the
        // transit, and the tick measures age against NetworkManager.ServerTime on the same clock.
        if (!IsServer || !_ghostActive || mode != PoltergeistAI.TransitMode.Cross
            || normalB.sqrMagnitude == 0f || targetPlayer == null)
        {
            return;
        }
        _ghostEmergenceWatches.Add(new GhostEmergenceWatch
        {
            Target = targetPlayer,
            Slot = targetPlayer.playerClientId,
            Started = _transit.Value.Started
        });
    }

    /// <summary>
    /// Updates per-client consecutive-unseen counters. An emergence counts as
    /// seen if the target has it in view with a clear line of sight within
    /// 3 s of its start; after 3 s without that it counts as unseen.
    /// </summary>
    private void TickGhostEmergenceWatches()
    {
        if (!IsServer || _ghostEmergenceWatches.Count == 0)
        {
            return;
        }
        // One server-time sample is shared by every watch in this pass.
        double now = NetworkManager.ServerTime.Time;
        int i = 0;
        while (i < _ghostEmergenceWatches.Count)
        {
            GhostEmergenceWatch watch = _ghostEmergenceWatches[i];
            double age = now - watch.Started;
            bool seen = false;
            // Seeing is only tested up to 3 s, while the transit is not Hidden and the target is
            // controlled and alive; the test uses the hunter's current position, not the emergence
            // point.
            if (age <= 3.0
                && _transit.Value.Mode != PoltergeistAI.TransitMode.Hidden
                && watch.Target != null
                && watch.Target.isPlayerControlled
                && !watch.Target.isPlayerDead)
            {
                GhostPointVisibility(
                    watch.Target,
                    transform.position,
                    0.05f,
                    out bool viewSeen,
                    out bool lineSeen);
                seen = viewSeen && lineSeen;
            }
            // Unseen watches younger than 3 s wait. Example: age 1.2 s and unseen waits; age 2.0 s
            // and seen resolves as seen; at exactly 3.0 s the test still runs, but an unseen
            // result resolves as unseen because waiting needs age below 3.0.
            if (!seen && age < 3.0)
            {
                i++;
                continue;
            }
            // RevealPolicy.NextStreak turns the old streak and the outcome into the new value
            // stored per client slot, which GhostRevealDue reads.
            int streak = RevealPolicy.NextStreak(
                GhostUnseenStreak(watch.Slot), seen);
            _ghostUnseenStreaks[watch.Slot] = streak;
            LogGhost(
                seen
                    ? $"emergence seen by target={watch.Slot} after {age:F2}s"
                    : $"emergence unseen by target={watch.Slot} (streak={streak})");
            // i is not advanced after RemoveAt, because the next watch shifts into this index.
            _ghostEmergenceWatches.RemoveAt(i);
        }
    }

    /// <summary>Terse execution log for the committed intent after a route.</summary>
    private void LogGhostEmergence(GhostPlan plan)
    {
        // Surface and tier are recomputed at the hunter's current position, so the log compares
        // the achieved tier with the planned one.
        ConcealSurface surface = GhostSurfaceKind(plan.Wall.ExitNormal);
        FaceTier tier = GhostCombatPolicy.FaceTierOf(
            GhostViewAngle(transform.position));
        LogGhost(
            $"emerged; surface={surface}, tier={tier}, "
            + $"planned={plan.PlannedTier}, "
            + $"reveal={plan.Reveal}, "
            + $"unseen-streak={GhostUnseenStreak(plan.Wall.TargetId)}");
    }

    private static void LogRevealHaunt(string message)
    {
        // Nothing is logged while Plugin.Log is null.
        Plugin.Log?.LogInfo($"[Passenger] {message}");
    }

    private static GhostPattern RevealHauntPattern(RevealBeat beat)
    {
        // Any beat not listed, None included, maps to GhostPattern.None.
        switch (beat)
        {
            case RevealBeat.Lunge: return GhostPattern.Lunge;
            case RevealBeat.WallArm: return GhostPattern.WallArm;
            case RevealBeat.DoorwayFace: return GhostPattern.DoorwayFace;
            case RevealBeat.Watcher: return GhostPattern.Watcher;
        }
        return GhostPattern.None;
    }

    private void ClearRevealHauntState(bool keepPendingDive = false)
    {
        // Abort a lunge the reveal started before dropping state.
        if (_lungeFromReveal)
        {
            AbortLunge(PassengerLungeEndReason.Ghost);
        }
        // Clearing _revealDiveChecked lets the next reveal run its dive check again; -100 puts the
        // scream start far in the past.
        _revealBeat = RevealBeat.None;
        _revealDiveChecked = false;
        _screamStartedAt = -100f;
        // keepPendingDive keeps a planned dive alive so BeginPendingRevealDive can still launch it
        // after this reset.
        if (keepPendingDive)
            return;
        _revealDivePending = false;
        _revealDivePlan = default;
    }

    /// <summary>
    /// Plans at most one possession dive per reveal; true means a plan is pending, and the dive
    /// itself only starts in BeginPendingRevealDive. The director must allow a stalking dive and
    /// RevealDiveCheckDue must accept the horizontal distance against the current dive MaxRange.
    /// </summary>
    private bool TryRevealDive(PlayerControllerB target)
    {
        if (_revealDiveChecked || target == null || Cfg == null)
            return false;
        if (!DirectorAllowsStalkingDive())
            return false;
        float distance =
            HorizontalDistance(transform.position, target.transform.position);
        if (!PassengerDivePolicy.RevealDiveCheckDue(
                _revealDiveChecked, true,
                distance, DiveSettingsNow().MaxRange))
        {
            return false;
        }
        // The check is marked done before planning, so a refused dive is not replanned every frame
        // of the same reveal.
        _revealDiveChecked = true;
        _revealDivePending = TryPlanPossessionDive(
            true, out _revealDivePlan, out string withheld);
        if (!_revealDivePending)
        {
            // On refusal the Possession category is rearmed through the director with the withheld
            // reason.
            DirectorRearm(
                HauntBeatCategory.Possession,
                "refused: reveal dive, no dive cleared: " + withheld,
                true,
                true);
        }
        LogRevealHaunt(
            $"Reveal dive check ({_revealBeat}): dist={distance:F1}m phase D possession due "
            + (_revealDivePending
                ? "diving at " + _revealDivePlan.Victim.playerUsername
                : "no dive cleared: " + withheld));
        return _revealDivePending;
    }

    /// <summary>
    /// Consumes the pending plan exactly once: it is cleared before validation, so a plan dropped
    /// here is never retried.
    /// </summary>
    private void BeginPendingRevealDive()
    {
        if (!_revealDivePending)
        {
            return;
        }
        PossessionDivePlan plan = _revealDivePlan;
        _revealDivePending = false;
        _revealDivePlan = default;
        PlayerControllerB victim = plan.Victim;
        // The dive launches only if, at the end of the sequence, the hunter is spawned on the
        // server, alive, visible, not phasing or lunging, without a ghost failure, in the stalking
        // state, and the victim is still controlled and alive.
        if (!IsServer
            || !IsSpawned
            || isEnemyDead
            || _ghostActive
            || _ghostFailure != null
            || _phaseActive
            || _lungeActive
            || currentBehaviourStateIndex != StateStalking
            || victim == null
            || !victim.isPlayerControlled
            || victim.isPlayerDead)
        {
            LogRevealHaunt(
                "Reveal dive dropped: the sequence did not finish standing in the open");
            return;
        }
        BeginPossessionDive(victim, plan.Launch, plan.Relocate, plan.Distance, plan.Settings);
    }

    /// <summary>
    /// Picks a Watcher stand and records the refusal reason for the
    /// Watcher selection slot.
    /// </summary>
    private bool TryPlanWatcher(out Vector3 stand)
    {
        // A null failure means success; the reason, or "ready", is stored in the Watcher slot of
        // _ghostChoiceReasons.
        stand = default;
        string failure = WatcherPlanFailure(ref stand);
        _ghostChoiceReasons[(int)GhostPattern.Watcher] = failure ?? "ready";
        return failure == null;
    }

    /// <summary>
    /// Collects candidates from several sources into one cheapest WatcherPick: doors near the
    /// target, corridor ends around the target's facing, the hunter's own spot and nearest NavMesh
    /// edge, a ring around the hunter and a ring around the target. Each goes through
    /// ConsiderWatcherStand; an infinite cost at the end means no candidate passed.
    /// </summary>
    private string WatcherPlanFailure(ref Vector3 stand)
    {
        PlayerControllerB target = targetPlayer;
        if (!WallTargetEligible(target))
        {
            return "no eligible target";
        }
        Vector3 feet = target.transform.position;
        Vector3 eye = WorkerEye(target);
        Vector3 forward = GhostViewForward(target);
        // The target's snapped floor point within 1.5 m anchors the corridor probes and the target
        // ring.
        if (!NavMesh.SamplePosition(feet, out NavMeshHit floorHit, 1.5f, agent.areaMask))
        {
            return "target off the NavMesh";
        }
        // Prefer doorways near the target first.
        WatcherPick best = new() { Cost = float.PositiveInfinity };
        // Each active door's position is snapped to the NavMesh within 1.5 m and used as a stand
        // candidate.
        EnsureSlamDoors();
        DoorLock[] doors = _slamDoors;
        for (int d = 0; doors != null && d < doors.Length; d++)
        {
            DoorLock door = doors[d];
            if (door == null || !door.isActiveAndEnabled)
            {
                continue;
            }
            Vector3 chest = door.transform.position;
            // Doors more than 16.5 m horizontally from the target's feet are skipped before any
            // NavMesh query.
            if (HorizontalDistance(chest, feet) > 16.5f)
                continue;
            if (!NavMesh.SamplePosition(
                    chest, out NavMeshHit anchorHit, 1.5f, agent.areaMask))
            {
                continue;
            }
            ConsiderWatcherStand(
                anchorHit.position, target, feet, eye,
                WatcherStandSource.Doorway, ref best);
        }
        // Then corridor ends probed around the player's facing.
        for (int i = 0; i < 12; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * forward;
            Vector3 far = floorHit.position + dir * 15f;
            // NavMesh.Raycast returns true when blocked: the stand sits 0.5 m back from the hit
            // along the ray, otherwise at the full 15 m. Example: a wall 6 m ahead gives a
            // candidate at 5.5 m.
            Vector3 end = NavMesh.Raycast(floorHit.position, far, out NavMeshHit wallHit, agent.areaMask)
                ? wallHit.position - dir * 0.5f
                : far;
            if (NavMesh.SamplePosition(end, out NavMeshHit endHit, 1f, agent.areaMask))
            {
                ConsiderWatcherStand(
                    endHit.position, target, feet, eye,
                    WatcherStandSource.CorridorEnd, ref best);
            }
        }
        Vector3 origin = transform.position;
        // If the hunter is not within 1 m of the NavMesh the own-spot and edge candidates are
        // skipped, but the ring below still probes from the raw origin.
        if (NavMesh.SamplePosition(origin, out NavMeshHit originHit, 1f, agent.areaMask))
        {
            ConsiderWatcherStand(
                originHit.position, target, feet, eye,
                WatcherStandSource.Open, ref best);
            // The nearest NavMesh edge, nudged inward onto the mesh.
            if (NavMesh.FindClosestEdge(
                    originHit.position, out NavMeshHit edge, agent.areaMask)
                && NavMesh.SamplePosition(
                    Vector3.MoveTowards(
                        edge.position, originHit.position, 0.5f),
                    out NavMeshHit nudged, 1f, agent.areaMask))
            {
                ConsiderWatcherStand(
                    nudged.position, target, feet, eye,
                    WatcherStandSource.Open, ref best);
            }
        }
        // ... and a coarse ring around the hunter itself.
        for (int i = 0; i < 8; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
            // Radii 3, 6 and 9 m in 8 directions give 24 probes.
            for (float radius = 3f; radius <= 9f; radius += 3f)
            {
                if (NavMesh.SamplePosition(
                        origin + dir * radius, out NavMeshHit ringHit, 1f, agent.areaMask))
                {
                    ConsiderWatcherStand(
                        ringHit.position, target, feet, eye,
                        WatcherStandSource.Open, ref best);
                }
            }
        }
        // The ring around the target uses the 12 corridor directions at each WatcherRingRadii
        // radius.
        for (int i = 0; i < 12; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * forward;
            for (int j = 0; j < WatcherRingRadii.Length; j++)
            {
                if (NavMesh.SamplePosition(
                        floorHit.position + dir * WatcherRingRadii[j],
                        out NavMeshHit ringHit, 1f, agent.areaMask))
                {
                    ConsiderWatcherStand(
                        ringHit.position, target, feet, eye,
                        WatcherStandSource.Open, ref best);
                }
            }
        }
        if (float.IsPositiveInfinity(best.Cost))
        {
            return "no stand point 4-15 m with "
                   + "line of sight (doors, corridors, neighbourhood)";
        }
        // best.Source, Distance and OnScreen exist only for the log line below.
        stand = best.Stand;
        LogRevealHaunt(
            $"Watcher plan: {best.Source} stand at {best.Distance:F1} m, "
            + (best.OnScreen
                ? "on the target's screen"
                : "off the target's screen (no candidate on it)"));
        return null;
    }

    /// <summary>
    /// Scores one Watcher stand candidate by its source, distance and whether
    /// the target has it on screen; keeps it when it beats the current pick.
    /// </summary>
    private void ConsiderWatcherStand(
        Vector3 candidate,
        PlayerControllerB target,
        Vector3 feet,
        Vector3 eye,
        WatcherStandSource source,
        ref WatcherPick pick)
    {
        // Placement is tested on the horizontal distance from the target's feet first, before any
        // viewport work.
        float distance = HorizontalDistance(candidate, feet);
        if (!RevealHauntPolicy.WatcherPlacementOk(distance, true))
        {
            return;
        }
        Vector3 chest = candidate + Vector3.up * PhaseChestHeight;
        Vector3 viewport = WorkerViewportPoint(target, chest, out Vector3 _);
        bool onCamera = RevealPolicy.OnScreenViewport(
            viewport.x, viewport.y, viewport.z);
        // Costing with the viewport result alone lets candidates that cannot beat the current pick
        // skip WatcherStandOk's linecast and arrival check.
        if (!(RevealHauntPolicy.WatcherStandCost(source, distance, onCamera) < pick.Cost)
            || !WatcherStandOk(candidate, feet, eye))
        {
            return;
        }
        // The stricter onScreen also needs visibility range and a clear ray to the chest, and the
        // cost is recomputed with it before the final comparison.
        bool onScreen = onCamera && WorkerHasOnScreen(target, chest);
        float cost = RevealHauntPolicy.WatcherStandCost(source, distance, onScreen);
        if (!(cost < pick.Cost))
        {
            return;
        }
        pick = new WatcherPick
        {
            Stand = candidate,
            Cost = cost,
            Distance = distance,
            Source = source,
            OnScreen = onScreen
        };
    }

    /// <summary>
    /// Same contract as TryPlanWatcher and writes its reason to the same Watcher slot of
    /// _ghostChoiceReasons.
    /// </summary>
    private bool TryPlanOverShoulderStand(out Vector3 stand)
    {
        stand = default;
        string failure = OverShoulderPlanFailure(ref stand);
        _ghostChoiceReasons[(int)GhostPattern.Watcher] = failure ?? "ready";
        return failure == null;
    }

    /// <summary>
    /// Picks the cheapest stand 3.5–5 m behind the target, within 35° either
    /// side of straight behind.
    /// </summary>
    private string OverShoulderPlanFailure(ref Vector3 stand)
    {
        PlayerControllerB target = targetPlayer;
        if (!WallTargetEligible(target))
        {
            return "no eligible target";
        }
        Vector3 feet = target.transform.position;
        Vector3 eye = WorkerEye(target);
        Vector3 behind = -GhostViewForward(target);
        float bestCost = float.PositiveInfinity;
        // 15 yaw steps of 5° from -35° to 35°, times radii 3.5, 4.0, 4.5 and 5.0 m, give 60
        // probes; step = -3, ring = 2 probes at -15° and 4.5 m.
        for (int step = -7; step <= 7; step++)
        {
            float yaw = step * 5f;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * behind;
            for (int ring = 0; ring <= 3; ring++)
            {
                float radius = 3.5f + ring * 0.5f;
                // The nominal cost is compared before sampling, so probes that cannot beat the
                // best skip the NavMesh query.
                if (!(RevealHauntPolicy.OverShoulderStandCost(radius, yaw) < bestCost)
                    || !NavMesh.SamplePosition(
                        feet + dir * radius, out NavMeshHit hit, 1f, agent.areaMask))
                {
                    continue;
                }
                // The snapped point can sit up to 1 m from the probe, so the real horizontal
                // distance and angle from straight behind are recomputed, costed and
                // placement-checked again.
                Vector3 offset = hit.position - feet;
                offset.y = 0f;
                float distance = offset.magnitude;
                float angle = Vector3.Angle(behind, offset);
                float cost = RevealHauntPolicy.OverShoulderStandCost(distance, angle);
                if (cost < bestCost
                    && RevealHauntPolicy.OverShoulderPlacementOk(distance, angle, true)
                    && WatcherStandOk(hit.position, feet, eye))
                {
                    stand = hit.position;
                    bestCost = cost;
                }
            }
        }
        if (!float.IsPositiveInfinity(bestCost))
        {
            return null;
        }
        return "no over-the-shoulder stand 3.5-5 m behind";
    }

    /// <summary>
    /// Shared Watcher stand tests: the body stands within 2 m of the target's
    /// floor level, the face is visible from the worker's eye past geometry,
    /// and the arrival spot is free.
    /// </summary>
    private bool WatcherStandOk(Vector3 candidate, Vector3 feet, Vector3 eye)
    {
        // Cheapest tests run first: the 2 m height gap, then one linecast to face height, then
        // ArrivalIsSafe.
        float levelGap = Mathf.Abs(candidate.y - feet.y);
        return levelGap <= 2f
               && !Physics.Linecast(
                   eye,
                   candidate + Vector3.up * FaceHeight,
                   GeometryMask,
                   QueryTriggerInteraction.Ignore)
               && ArrivalIsSafe(candidate);
    }

    /// <summary>
    /// Coroutine for a Watcher or over-the-shoulder reveal: a hidden hop to the stand, checks, then
    /// the body is shown facing the target and stepped by RevealHauntPolicy each frame until an
    /// exit. The exit then sets feedback flags and ends in a lunge when lungeOnExit allows and a
    /// plan exists, or otherwise in a visible dissolve and re-conceal at the stand.
    /// </summary>
    private IEnumerator HauntingWatcher(
        Vector3 stand, bool overShoulder, bool lungeOnExit)
    {
        // The nested coroutine runs to completion before any check below.
        yield return GhostHiddenTravel(stand);
        if (!GhostCanContinue)
        {
            LogGhost("haunting watcher: target out of reach after the hop; staying hidden");
            yield break;
        }
        // The stand is rechecked because it may have been taken while the hop ran.
        if (!ArrivalIsSafe(stand))
        {
            LogGhost("haunting watcher: stand point occupied after the hop; staying hidden");
            yield break;
        }
        // Re-check the just-hopped target's distance before any body rotation:
        // a near worker would see the hunter turn and vanish.
        PlayerControllerB target = targetPlayer;
        PoltergeistConfig cfg = Cfg;
        // Without config the proximity cap defaults to 3 m.
        float proximityCap = cfg != null
            ? cfg.WatcherProximityDissolveMeters.Value
            : 3f;
        if (RevealHauntPolicy.WatcherWithinProximity(
                HorizontalDistance(stand, target.transform.position),
                proximityCap))
        {
            LogGhost(
                $"haunting watcher: worker within {proximityCap:0.0} m of the stand after the hop; staying hidden");
            yield break;
        }

        RememberGhostTarget(target, "watcher");
        _ghostPattern = GhostPattern.Watcher;
        // Order matters: the body is placed and faced before the Cross transit is published and
        // made visible, so clients see it already standing and turned toward the target.
        transform.position = stand;
        FaceGhostTarget();
        _phaseActive = false;
        SwitchToBehaviourState(StateStalking);
        SetGhostStage(GhostStage.Watch);
        PublishTransit(
            PoltergeistAI.TransitMode.Cross,
            stand,
            stand,
            DirectorRevealSecondsLeft());
        SetTransitHidden(false);

        float shownAt = Time.time;
        // The stand state draws two random values and takes the stare dissolve window, which
        // defaults to 2–3 s without config.
        RevealHauntPolicy.WatcherStand watch = RevealHauntPolicy.WatcherStand.Begin(
            overShoulder,
            Random.value,
            cfg != null ? cfg.WatcherStareDissolveMinSeconds.Value : 2f,
            cfg != null ? cfg.WatcherStareDissolveMaxSeconds.Value : 3f,
            Random.value,
            proximityCap);
        float vanishOnLookAway = DirectorSettings().StareVanishOnLookAwayChance;
        bool letGo = false;
        float distance = HorizontalDistance(stand, target.transform.position);
        if (overShoulder)
        {
            LogRevealHaunt(
                $"Watcher: over-the-shoulder stand at {distance:0.0} m");
        }
        // The yaw goes onto the wire rate-limited (see TurnStandToward).
        float publishedYaw = transform.eulerAngles.y;
        // The first yaw publish is allowed one GhostYawPublishSeconds interval after the reveal.
        float yawPublishAt =
            Time.time + GhostYawPublishSeconds;
        WatcherExit exit = WatcherExit.None;

        while (exit == WatcherExit.None)
        {
            // The first check happens one frame after the reveal.
            yield return null;

            if (!HauntingAlive)
            {
                yield break;
            }
            // An ended encounter, a changed target or any let-go reason ends the stand as a
            // Timeout with letGo set, which blocks a lunge exit.
            if (!DirectorEncounterActive
                || targetPlayer != target
                || HauntingLetGo() != null)
            {
                exit = WatcherExit.Timeout;
                letGo = true;
                break;
            }

            distance = HorizontalDistance(
                stand, target.transform.position);
            // Called every frame, but TryRevealDive plans only once per reveal; on success the
            // route is marked landed and complete and the coroutine ends without a dissolve,
            // leaving the dive pending.
            if (TryRevealDive(target))
            {
                _hauntLanded = true;
                _ghostCompletedRoute = true;
                _ghostOutcome = "watcher dive";
                LogRevealHaunt($"Watcher: Dive at {distance:F1} m after {Time.time - shownAt:F1} s (contact={watch.Contact}, dwell {watch.Dwell:F2}/{watch.DwellTarget:F2}).");
                yield break;
            }

            TurnStandToward(target.transform.position, ref publishedYaw, ref yawPublishAt);

            // Gaze is only judged for a target with a camera; the head point is lowered by
            // PhaseChestHeight because GhostPointVisibility raises it again, so the head itself is
            // tested.
            bool lookedAt = false;
            PlayerControllerB watched = target;
            if (watched.gameplayCamera != null)
            {
                Transform aimCamera = watched.gameplayCamera.transform;
                Vector3 head =
                    stand + Vector3.up * FaceHeight;
                GhostPointVisibility(watched, head - Vector3.up * PhaseChestHeight,
                    0.05f, out bool inView, out bool clear);
                lookedAt = RevealHauntPolicy.WatcherLookedAt(
                    Vector3.Angle(aimCamera.forward, head - aimCamera.position),
                    inView,
                    clear);
            }

            bool wasContact = watch.Contact;
            // Any live worker, not only the target, counts for onScreen at DirectorBodySeenPoint.
            bool onScreen = AnyWorkerOnScreen(DirectorBodySeenPoint());
            // While unseen, the director may be waiting for contact.
            bool lookAwaiting = !onScreen && DirectorContactWaiting();
            // Each frame advances the stand's timers by Time.deltaTime; the loop ends when a
            // non-None exit comes back.
            exit = RevealHauntPolicy.StepWatcherStand(
                ref watch,
                lookedAt,
                onScreen,
                lookAwaiting,
                distance,
                DirectorRevealSecondsLeft(),
                Time.deltaTime,
                Random.value,
                vanishOnLookAway);
            // Logged only on the frame contact first becomes true.
            if (!wasContact && watch.Contact)
            {
                LogRevealHaunt(
                    overShoulder
                        ? $"Watcher: looked at for {watch.DwellTarget:0.0} s, staring"
                        : $"Watcher: eye contact at {distance:F1} m, holding");
            }
        }

        LogRevealHaunt(
            $"Watcher: {(overShoulder ? "OverShoulder " : "")}{exit} at {distance:F1} m after {Time.time - shownAt:F1} s "
            + $"(contact={watch.Contact}, dwell "
            + $"{watch.Dwell:F2}/{watch.DwellTarget:F2}, stare "
            + $"{watch.StareSeconds:F2}/{watch.StareTarget:F2} s, "
            + $"proximity {watch.ProximityMeters:F1} m, "
            + $"on screen {watch.OnScreenSeconds:F1} s, unseen run "
            + $"{watch.UnseenSeconds:F1} s).");

        // Unseen-stand reveal feedback.
        if (RevealHauntPolicy.WatcherStandWentUnseen(
                exit, watch.OnScreenSeconds, letGo))
        {
            _revealStandUnseen = true;
        }

        // A Yield hands the beat to the facing wait instead of dissolving.
        if (exit == WatcherExit.Yield)
        {
            _hauntYieldedToContact = true;
        }

        // A held stand may resolve as a lunge instead of dissolving when the
        // caller armed it.
        RevealLungePlan lungePlan = default;
        // A lunge needs the caller's flag, no let-go, an exit kind that permits it and a
        // successful visible lunge plan.
        bool lunge = lungeOnExit
                     && !letGo
                     && RevealHauntPolicy.WatcherExitMayLunge(exit)
                     && TryPlanVisibleLunge(out lungePlan);
        if (overShoulder)
        {
            LogRevealHaunt(
                "Watcher: OverShoulder exit -> " + (lunge ? "lunge" : "dissolve"));
        }

        if (lunge)
        {
            yield return HauntingLunge(lungePlan);
        }
        else
        {
            // Dissolve for 0.5 s, then return to phasing and conceal at the stand unless the
            // haunting died meanwhile.
            yield return RevealDissolve(stand);
            if (!HauntingAlive)
            {
                yield break;
            }
            _moveTowardsDestinationBeforePhase = false;
            _phaseActive = true;
            SwitchToBehaviourState(StatePhasing);
            ConcealHaunt(stand);
        }
    }

    /// <summary>
    /// The stand turns to face the player; the wire is updated on a change of
    /// 8° or more, or on any change once the publish interval has passed.
    /// </summary>
    private void TurnStandToward(
        Vector3 at, ref float publishedYaw, ref float yawPublishAt)
    {
        // Turns at up to 380° per second and skips turning when the horizontal offset's squared
        // length is not above JawClosedOpenness. Example of publishing: a 10° drift publishes at
        // once, a 3° drift waits for yawPublishAt, and 0.05° or less never publishes.
        Vector3 toward = at - transform.position;
        toward.y = 0f;
        if (toward.sqrMagnitude > JawClosedOpenness)
        {
            Quaternion face =
                Quaternion.LookRotation(toward);
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                face,
                380f * Time.deltaTime);
        }
        float yaw = transform.eulerAngles.y;
        float drift = Mathf.Abs(Mathf.DeltaAngle(publishedYaw, yaw));
        if (drift >= 8f
            || (drift > 0.05f && Time.time >= yawPublishAt))
        {
            // The transit value is read, its yaw changed and the whole value assigned back, so the
            // stored transit carries the new yaw.
            PoltergeistAI.Transit transit = _transit.Value;
            transit.Yaw = publishedYaw = yaw;
            _transit.Value = transit;
            yawPublishAt = Time.time + GhostYawPublishSeconds;
        }
    }

    /// <summary>
    /// A brief visible dissolve at the point; the caller conceals afterwards.
    /// </summary>
    private IEnumerator RevealDissolve(Vector3 point)
    {
        // The point is published as a Cross transit from itself to itself lasting 0.5 s, matching
        // the local wait below, which also ends early when the haunting dies.
        _ghostStage = GhostStage.Dissolve;
        LogGhost("stage");
        PublishTransit(
            PoltergeistAI.TransitMode.Cross,
            point,
            point,
            0.5f);
        SetTransitHidden(false);
        float until = Time.time + 0.5f;
        while (HauntingAlive && Time.time < until)
        {
            yield return null;
        }
    }

    private void ConcealHaunt(Vector3 anchor)
    {
        // The anchor becomes both the pre-phase position and the haunt anchor, while the Hidden
        // transit uses the current position with zero duration.
        _prePhasePosition = _hauntAnchor = anchor;
        _ghostPattern = GhostPattern.Haunting;
        SetGhostStage(GhostStage.Hidden);
        PublishTransit(
            PoltergeistAI.TransitMode.Hidden,
            transform.position,
            transform.position,
            0f);
        SetTransitHidden(true);
        _hauntReconcealed = true;
    }

    /// <summary>
    /// Same contract as TryPlanWatcher, storing the reason in the DoorwayFace slot.
    /// </summary>
    private bool TryPlanDoorwayFace(float revealMax, out GhostPlan plan)
    {
        plan = default;
        string failure = DoorwayPlanFailure(revealMax, ref plan);
        _ghostChoiceReasons[(int)GhostPattern.DoorwayFace] = failure ?? "ready";
        return failure == null;
    }
}
