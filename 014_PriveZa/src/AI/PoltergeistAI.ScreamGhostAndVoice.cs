/*
 * Handles several Passenger jobs that share one partial class: lunge visibility and eye glow, a
 * server-side scream window, ghost target memory and noise hearing, short local ghost routes, and
 * the possessed-voice handshake between the victim's machine and the server. The scream path runs
 * OpenScreamWindow, then TickScreamWindow once per tick, which gathers qualifying cameras through
 * CollectScreamObservers and commits through BeginScream; the per-player cooldowns in the static
 * ScreamCooldowns dictionary are shared by every instance. The voice path has the victim's machine
 * report through a ServerRpc; the server checks it and writes a replicated flag, and that flag
 * lets the local sender begin. The remaining helpers answer geometry questions for ghost landings
 * and departures, and some of them keep short-lived memory of blocked spots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using ObnoTec.Shared;
using PriveZa.AI.Voice;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    private void SetLungeHidden(bool hidden)
    {
        // A repeated request with the same value only re-applies the merged state when hiding, and
        // a repeated unhide does nothing at all.
        if (_lungeHidden == hidden)
        {
            if (hidden)
            {
                // A repeated hidden edge still re-applies visibility.
                SetMergedRenderers(true);
                SetMergedColliders(true);
            }
            return;
        }
        _lungeHidden = hidden;
        if (hidden)
        {
            SetMergedRenderers(true);
            SetMergedColliders(true);
            // Only the first edge into hidden stops the presentation audio, so audio is not
            // stopped again on each repeated call.
            StopPresentationAudio();
            return;
        }
        // Exposure returns: the transit mode and a possessed vessel decide what stays shown and solid.
        byte phase = _transit.Value.Mode;
        // A vessel counts as exposed only while a player is possessed and this enemy is alive.
        bool exposedVessel = _possessedClientId.Value != NoPossessedPlayer && !isEnemyDead;
        // Renderers stay merged while transit hides the body, or while an exposed vessel has no
        // merge VFX running.
        SetMergedRenderers(_transitHidden || (exposedVessel && !_mergeVfxActive));
        // Colliders stay merged for transit hiding or an exposed vessel, and also for any transit
        // mode other than 0 or 3.
        SetMergedColliders(_transitHidden || exposedVessel
            || (phase != 0 && phase != 3));
    }

    private void EndLungePresentation()
    {
        // Unhiding comes first, so visibility is recomputed from the transit and possession state
        // before the animations, scream and eye flare are stopped.
        SetLungeHidden(false);
        StopDiveAnimation();
        StopLungeFlightAnimation(BodyConcealed);
        StopLungeScream();
        ClearLungeEyeFlare();
        _lungePresenting = false;
        // Forget which clip this flight touched, so the next flight starts fresh.
        _lungePresentedPhase = PassengerLungePhase.None;
        _lungePresentedAnim = PassengerLungeAnim.Untouched;
        // The dissolve tick runs last, after the presenting flag is cleared, so it sees the
        // presentation as already over.
        TickBodyDissolve();
    }

    /// <summary>
    /// Raises the eye socket's strength toward its peak in proportion to the flare.
    /// </summary>
    private void TickLungeEyeFlare(float flare)
    {
        // The negated comparison also catches NaN, so a NaN flare clears the glow the same way
        // zero or a negative value does.
        if (!(flare > 0f))
        {
            ClearLungeEyeFlare();
            return;
        }
        // If no suitable eye renderer exists, the flare is skipped silently; the lookup logs its
        // failure once.
        if (!ResolveLungeEyeRenderer())
        {
            return;
        }
        // Lerp clamps the flare to 0..1; for example, a base of 0.5 with a flare of 0.5 gives
        // 1.25, and any flare of 1 or more gives the peak of 2.
        float strength = Mathf.Lerp(_lungeEyeBaseStrength, 2f, flare);
        // An unchanged strength skips re-uploading the property block to the renderer.
        if (_lungeEyeFlaring && strength == _lungeEyeAppliedStrength)
        {
            return;
        }
        // One property block is created lazily and reused for every later flare.
        _lungeEyeBlock ??= new MaterialPropertyBlock();
        _lungeEyeBlock.SetFloat(LungeEyeSocketStrengthId, strength);
        _lungeEyeRenderer.SetPropertyBlock(_lungeEyeBlock);
        _lungeEyeAppliedStrength = strength;
        _lungeEyeFlaring = true;
    }

    private void ClearLungeEyeFlare()
    {
        // Clearing runs only while a flare is applied, so repeated calls cost nothing.
        if (!_lungeEyeFlaring)
        {
            return;
        }
        _lungeEyeFlaring = false;
        if (_lungeEyeRenderer != null)
        {
            // A null block removes the override, so the material's own socket strength shows
            // again.
            _lungeEyeRenderer.SetPropertyBlock(null);
        }
    }

    private bool ResolveLungeEyeRenderer()
    {
        // The lookup result is cached; later calls only report whether a renderer was found.
        if (_lungeEyeResolved)
        {
            return _lungeEyeRenderer != null;
        }
        // The flag is set before searching, so a failed lookup is never retried.
        _lungeEyeResolved = true;
        CacheBodyRenderers();
        // _bodyMaterials is read with the same index as _bodyRenderers, so the two arrays are
        // treated as parallel.
        for (int i = 0; _bodyRenderers != null && i < _bodyRenderers.Length; i++)
        {
            SkinnedMeshRenderer candidate = _bodyRenderers[i];
            if (candidate == null || RevealHauntPolicy.RoleForRendererName(candidate.name) != PassengerRendererRole.Drape)
            {
                continue;
            }
            Material material = _bodyMaterials[i];
            // The search stops at the first Drape renderer; if that renderer's material lacks the
            // property, no later Drape renderer is considered.
            if (material == null || !material.HasProperty(LungeEyeSocketStrengthId))
            {
                break;
            }
            _lungeEyeRenderer = candidate;
            // The material's own value becomes the resting strength that the flare lerps up from.
            _lungeEyeBaseStrength = material.GetFloat(LungeEyeSocketStrengthId);
            break;
        }
        if (_lungeEyeRenderer == null)
        {
            // Logged once, since the lookup is resolved only once.
            LogLunge("lunge eye flare: no PassengerSkin renderer whose material has _SocketStrength; the eyes do not flare");
        }
        return _lungeEyeRenderer != null;
    }

    /// <summary>
    /// A newly hosted session must not inherit timestamps from a replaced clock.
    /// </summary>
    internal static void ResetScreamCooldowns() => ScreamCooldowns.Clear();

    /// <summary>
    /// Opens the scream window for this materialization.
    /// </summary>
    /// <param name="revealSeconds">The remaining span until the reveal.</param>
    private void OpenScreamWindow(float revealSeconds)
    {
        // Only the server tracks the window; on clients the call does nothing.
        if (!IsServer)
        {
            return;
        }
        _screamOpenedAt = Time.time;
        // A negative span is clamped, so the reveal falls at the opening time; for example,
        // revealSeconds of -2 gives _screamRevealAt equal to _screamOpenedAt.
        _screamRevealAt = _screamOpenedAt + Mathf.Max(0f, revealSeconds);
        _screamDone = false;
        // Nearest-worker tracking starts at infinity, so the first measured player always becomes
        // the nearest; if no living player is ever measured, the close reason reads "no living
        // worker".
        _screamNearestDistance = float.PositiveInfinity;
        _screamNearestAngle = 0f;
        _screamNearestClear = _screamNearestCooling = false;
        LogGhost($"scream window opened: reveal in {_screamRevealAt - _screamOpenedAt:F2}s");
    }

    /// <summary>Revalidates the scream window once per tick.</summary>
    private void TickScreamWindow()
    {
        // Once the window is done, it stays inert until OpenScreamWindow runs again.
        if (!IsServer || _screamDone || Cfg == null)
        {
            return;
        }
        // A despawn closes the window with a log line, while a death only marks it done, without
        // logging.
        if (!IsSpawned)
        {
            CloseScreamWindow("despawned");
            return;
        }
        if (isEnemyDead)
        {
            _screamDone = true;
            return;
        }

        float now = Time.time;
        // The gate is rebuilt from config each tick, so config changes apply mid-window.
        var gate = new GhostCombatPolicy.ScreamGate(
            Cfg.ScreamWindowSeconds.Value,
            Cfg.ScreamRange.Value,
            Cfg.ScreamConeDegrees.Value);
        // alreadyScreamed is false: a window that already screamed returned at _screamDone above.
        if (!GhostCombatPolicy.ScreamWindowOpen(
            gate, now, _screamOpenedAt, _screamRevealAt, false))
        {
            // The close reason reports the nearest player's last measurement, gathered over every
            // tick this window ran.
            CloseScreamWindow(float.IsPositiveInfinity(_screamNearestDistance)
                ? "no living worker"
                : $"nearest worker dist={_screamNearestDistance:F2}m, angle={_screamNearestAngle:F1}deg, " +
                  $"clear={_screamNearestClear}, cooling={_screamNearestCooling}");
            return;
        }
        // While possessed, in behaviour state 5, transit-hidden or concealed, the window is paused
        // rather than closed; it can still expire on a later tick through the check above.
        if (_possessedClientId.Value != NoPossessedPlayer || currentBehaviourStateIndex == 5
            || _transit.Value.Mode == TransitMode.Hidden || BodyConcealed)
        {
            return;
        }
        // With no qualifying observer yet, the window stays open and is checked again next tick.
        if (!CollectScreamObservers(gate, now, out float distance, out float angle))
        {
            return;
        }
        BeginScream(now, $"{now - _screamRevealAt:F2}s after the reveal, first={_screamObservers[0]}, " +
                         $"dist={distance:F2}m, angle={angle:F1}deg");
    }

    /// <summary>Collects the players whose cameras qualify as scream observers.</summary>
    private bool CollectScreamObservers(GhostCombatPolicy.ScreamGate gate, float now,
        out float firstDistance, out float firstAngle)
    {
        // The outs are zero whenever no observer qualifies.
        firstDistance = 0f;
        firstAngle = 0f;
        // The observer list is a reused field, rebuilt from scratch on each call.
        _screamObservers.Clear();
        PlayerControllerB[] players = StartOfRound.Instance != null
            ? StartOfRound.Instance.allPlayerScripts
            : null;
        if (players == null)
        {
            return false;
        }

        // The face point includes the current flight altitude, so an airborne body is measured at
        // its raised face.
        Vector3 faceWorld = transform.position + Vector3.up *
                            (FaceHeight + FlightAltitudeNow);
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            // Players who are uncontrolled or dead, or who have no gameplay camera, are neither
            // observers nor candidates for nearest.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead
                || player.gameplayCamera == null)
            {
                continue;
            }
            Transform camera = player.gameplayCamera.transform;
            Vector3 eye = camera.position;
            float distance = Vector3.Distance(eye, faceWorld);
            // The angle is between the camera's forward and the direction to the face, so 0 means
            // looking straight at it.
            float angle = Vector3.Angle(camera.forward, faceWorld - eye);
            // The line counts as clear when no geometry in GeometryMask lies between eye and face;
            // trigger colliders are ignored.
            bool clear = !Physics.Linecast(eye, faceWorld, GeometryMask, QueryTriggerInteraction.Ignore);
            // A player with no cooldown entry gets 0, which never counts as cooling.
            float cooldownUntil = ScreamCooldowns.TryGetValue(player.playerClientId, out float until)
                ? until
                : 0f;
            // Nearest tracking includes players who do not qualify, so the close reason can
            // explain why nobody was counted.
            if (distance < _screamNearestDistance)
            {
                _screamNearestDistance = distance;
                _screamNearestAngle = angle;
                _screamNearestClear = clear;
                _screamNearestCooling = now < cooldownUntil;
            }

            if (!GhostCombatPolicy.ScreamObserverQualifies(
                gate, now, _screamOpenedAt, _screamRevealAt,
                distance, angle, clear, cooldownUntil))
            {
                continue;
            }
            // The first qualifying player in allPlayerScripts order supplies the reported distance
            // and angle.
            if (_screamObservers.Count == 0)
            {
                firstDistance = distance;
                firstAngle = angle;
            }
            _screamObservers.Add(player.playerClientId);
        }

        return _screamObservers.Count > 0;
    }

    /// <summary>Commits the scream and applies every observer's server-side cooldown.</summary>
    private void BeginScream(float now, string detail)
    {
        // The window is marked done before anything else, so this materialization screams only
        // once.
        _screamDone = true;
        for (int i = 0; i < _screamObservers.Count; i++)
        {
            // Each observer is put on a 15 s cooldown, which overwrites any earlier entry; for
            // example, a scream at now = 100 blocks that player until 115.
            ScreamCooldowns[_screamObservers[i]] = now + 15f;
        }
        LogGhost($"scream: {_screamObservers.Count} observer(s) {detail}");
        // The start time is kept in _screamStartedAt for later use.
        _screamStartedAt = now;
    }

    /// <summary>
    /// A scream from the doorway face, with the target always counted as the first observer.
    /// </summary>
    private void StartDoorwayScream(PlayerControllerB target)
    {
        if (!IsServer || Cfg == null || target == null)
        {
            return;
        }
        float now = Time.time;
        var gate = new GhostCombatPolicy.ScreamGate(
            Cfg.ScreamWindowSeconds.Value,
            Cfg.ScreamRange.Value,
            Cfg.ScreamConeDegrees.Value);
        // The collect result is ignored, because the target is forced into the list anyway.
        CollectScreamObservers(gate, now, out _, out _);
        // Removing before inserting leaves the target in the list exactly once and first, even if
        // it did not qualify, so it also gets the cooldown.
        _screamObservers.Remove(target.playerClientId);
        _screamObservers.Insert(0, target.playerClientId);
        // No window state is checked here, so this scream can begin whether or not a window is
        // open.
        BeginScream(now, $"from the doorway face, first={_screamObservers[0]}");
    }

    private void CloseScreamWindow(string reason)
    {
        // Closing is idempotent, so only the first close reason is logged.
        if (_screamDone)
        {
            return;
        }
        _screamDone = true;
        LogGhost($"scream window closed without a scream: {reason}");
    }

    /// <summary>
    /// Back-turned: standing <em>behind</em> the target.
    /// </summary>
    private bool TargetBackTurned()
    {
        if (targetPlayer == null)
        {
            return false;
        }
        // Only the horizontal offset from the target to this body is used; height differences are
        // ignored.
        Vector3 toFace = transform.position - targetPlayer.transform.position;
        toFace.y = 0f;
        // A squared horizontal distance no larger than JawClosedOpenness is too close to judge,
        // and returns false.
        if (toFace.sqrMagnitude <= JawClosedOpenness)
        {
            return false;
        }
        Vector3 look = GhostViewForward(targetPlayer);
        // The dot is below -0.2 when the target's look points away from the ghost; for a unit
        // look, that means an angle past about 101.5 degrees.
        return Vector3.Dot(look, toFace.normalized) < -0.2f;
    }

    /// <summary>
    /// The remembered position is used only when the memory belongs to the current target; with no
    /// target or a different one, the body's own position is returned.
    /// </summary>
    private Vector3 GhostTargetPosition =>
        _ghostKnownTarget == targetPlayer?.playerClientId
            ? _ghostKnownPosition
            : transform.position;

    private void RememberGhostTarget(PlayerControllerB player, string source)
    {
        // The velocity estimate resets when the target changes or when more than 1 s has passed
        // since the last evidence.
        bool newTarget = _ghostKnownTarget != player.playerClientId;
        float elapsed = Time.time - _ghostEvidenceAt;
        if (_ghostKnownTarget != player.playerClientId || elapsed > 1f)
        {
            _ghostKnownVelocity = Vector3.zero;
        }
        else if (elapsed > 0.02f)
        {
            // For example, moving 1 m in 0.25 s measures 4 m/s; blended half-and-half with a
            // previous 0, that gives 2 m/s; measurements are clamped to 8 m/s before blending.
            Vector3 measured = (player.transform.position - _ghostKnownPosition) / elapsed;
            measured.y = 0f;
            _ghostKnownVelocity = Vector3.Lerp(
                _ghostKnownVelocity, Vector3.ClampMagnitude(measured, 8f), 0.5f);
        }
        _ghostKnownTarget = player.playerClientId;
        // Position and time advance only after more than 0.02 s, so rapid calls do not shrink the
        // baseline and inflate the measured speed.
        if (newTarget || elapsed > 0.02f)
        {
            _ghostKnownPosition = player.transform.position;
            _ghostEvidenceAt = Time.time;
        }
        // The awareness source is updated on every call, even when position and time are not.
        _ghostAwareness = source;
    }

    /// <summary>
    /// Memory holds for 6 s after the last evidence.
    /// </summary>
    private bool GhostTargetRemembered =>
        targetPlayer != null &&
        _ghostKnownTarget == targetPlayer.playerClientId &&
        Time.time - _ghostEvidenceAt < 6f &&
        // Evidence expires with an unsafe target, rather than waiting for its memory age to run out.
        WallTargetEligible(targetPlayer);

    private bool GhostTargetKnown()
    {
        if (!WallTargetEligible(targetPlayer))
        {
            return false;
        }
        // Sight refreshes the memory on every call.
        if (HasLineOfSightTo(targetPlayer))
        {
            RememberGhostTarget(targetPlayer, "sight");
        }
        else if (DirectorEncounterActive && TargetIsValid())
        {
            // Without sight, an active encounter refreshes the memory at most once per 1.5 s, or
            // at once on a target change.
            if (_ghostKnownTarget != targetPlayer.playerClientId
                || Time.time - _ghostEvidenceAt >= 1.5f)
            {
                RememberGhostTarget(targetPlayer, "encounter");
            }
        }
        // During an active encounter with a valid target, the target counts as known even after
        // the memory has aged out.
        return GhostTargetRemembered || (DirectorEncounterActive && TargetIsValid());
    }

    /// <summary>
    /// Server-only hearing: a loud enough nearby noise becomes a point to investigate.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness,
        int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        // Hearing works only in behaviour state 0, when no phase or ghost activity is running; the
        // radius is min(14, loudness × 16), so a loudness of 0.5 is heard within 8 m, and any
        // loudness of 0.875 or more within 14 m, and only within 1.5 m of height.
        if (!IsServer || isEnemyDead || currentBehaviourStateIndex != 0
            || _phaseActive || _phaseApproaching || _ghostActive || noiseLoudness < 0.15f
            || float.IsNaN(noiseLoudness) || float.IsInfinity(noiseLoudness)
            || Vector3.Distance(transform.position, noisePosition) >
                Mathf.Min(14f, noiseLoudness * 16f)
            || Mathf.Abs(noisePosition.y - transform.position.y) > 1.5f)
        {
            return;
        }
        // The noise must lie within 1 m of this agent's NavMesh areas, otherwise it is ignored.
        if (!NavMesh.SamplePosition(noisePosition, out NavMeshHit hit,
            1f, agent.areaMask))
        {
            return;
        }
        _investigatePosition = hit.position;
        // An investigation lasts 6 s from the latest accepted noise, and a newer noise replaces
        // the point.
        _investigateUntil = Time.time + 6f;
        _ghostAwareness = "noise-location";
        LogPhase($"Passenger evidence t={Time.time:F2}: investigate noise at {hit.position:F2}.");
    }

    /// <summary>
    /// Keeps moving toward a pending investigation or exploration goal.
    /// Returns true only after a concrete movement command has been made.
    /// </summary>
    private bool DriveExplorationCommitment()
    {
        // An active investigation outranks the exploration goal.
        Vector3 goal = _investigateUntil > Time.time
            ? _investigatePosition
            : _explorationGoal;
        // With neither timer running, nothing is commanded and the caller keeps control.
        if (_investigateUntil <= Time.time && _explorationResumeUntil <= Time.time)
        {
            return false;
        }
        // Arriving within LungeDoorProbeHeight of the goal ends both commitments at once.
        if (Vector3.Distance(transform.position, goal) < LungeDoorProbeHeight)
        {
            _investigateUntil = _explorationResumeUntil = 0f;
            return false;
        }
        // The facility search is stopped before moving, so only one movement command drives the
        // agent.
        StopFacilitySearch();
        MoveTo(goal);
        return true;
    }

    private Vector3 ExplorationDestination()
    {
        if (_investigateUntil > Time.time)
        {
            return _investigatePosition;
        }
        if (_explorationResumeUntil > Time.time)
        {
            return _explorationGoal;
        }
        // The fallback is the current path's destination, or a point 8 m straight ahead.
        return agent != null && agent.hasPath
            ? agent.destination
            : transform.position + transform.forward * 8f;
    }

    private void TryAmbientReturn(ref WallPlan plan, Vector3 goal)
    {
        GetPhaseBodyDimensions(out float bodyRadius, out _);
        float baseline = Vector3.Distance(plan.Landing, goal);
        // Twelve horizontal directions, 30 degrees apart, are probed from chest height at the
        // goal, with 7 passed as the search distance.
        for (int i = 0; i < 12; i++)
        {
            Vector3 outward = Quaternion.Euler(0, i * 360f / 12f, 0) * Vector3.forward;
            if (!TryFindPhaseSurface(goal + Vector3.up * PhaseChestHeight, outward,
                7f, out RaycastHit candidateHit) ||
                Mathf.Abs(candidateHit.normal.y) > 0.35f)
            {
                // Surfaces whose normal has a y magnitude above 0.35 are skipped, so only
                // near-vertical walls can serve as exits.
                continue;
            }
            Vector3 exit = candidateHit.point - Vector3.up * PhaseChestHeight;
            // A candidate is rejected if it is the entry wall, lies more than 18 m from the entry,
            // has no NavMesh within 0.5 of the point pushed out from the wall, differs in height
            // from the approach by more than 0.8, or does not land at least 0.5 closer to the goal
            // than the current best.
            if (SameGhostWall(exit, candidateHit.normal, plan.Entry, plan.EntryNormal)
                || Vector3.Distance(exit, plan.Entry) > 18f ||
                !NavMesh.SamplePosition(exit + candidateHit.normal * (bodyRadius + GhostYawPublishSeconds),
                    out NavMeshHit landing, 0.5f, agent.areaMask) ||
                Mathf.Abs(landing.position.y - plan.Approach.y) > 0.8f ||
                Vector3.Distance(landing.position, goal) >= baseline - 0.5f)
            {
                continue;
            }
            WallPlan candidate = plan;
            candidate.Landing = landing.position;
            candidate.Exit = exit;
            candidate.ExitNormal = candidateHit.normal;
            // Each accepted candidate replaces the plan and tightens the baseline, so the closest
            // acceptable landing wins; if none passes, the plan is left unchanged.
            if (WallExitSafe(candidate) &&
                GhostExitHasContinuation(candidate.Landing, goal))
            {
                plan = candidate;
                baseline = Vector3.Distance(landing.position, goal);
            }
        }
    }

    /// <summary>
    /// The configured pressure is jittered by up to ±1 s and clamped to 2..6; for example, a config
    /// of 4 yields 3..5, and a config of 8 always yields 6.
    /// </summary>
    private float SolidCommitment() => Mathf.Clamp(
        Cfg.ManifestPressureSeconds.Value + UnityEngine.Random.Range(-1f, 1f), 2f, 6f);

    private void CommitGhostArrival()
    {
        // Outside a director reveal with wall phasing on, no reveal time is carried in.
        float revealAt = DirectorEncounterActive
            && Cfg.WallPhasingEnabled.Value
            && DirectorServerPhase != DirectorPhase.Reveal
            ? 0f : DirectorRevealSecondsLeft();
        // The policy combines the jittered commitment with the reveal time, and the result becomes
        // an absolute deadline.
        _ghostSolidUntil = Time.time + GhostCombatPolicy.SolidCommitSeconds(
            SolidCommitment(), revealAt, ScrapThrowAimHeight);
    }

    private bool TryGhostLocalRoute(Vector3 from, Vector3 to, float limit, out Vector3[] corners)
    {
        corners = null;
        // The budget allows 64 route queries per local movement, and GhostLocalMovement resets the
        // counter.
        if (++_ghostRouteQueries > 64)
        {
            _ghostRouteFailure = "local-route budget";
            return false;
        }
        // Routes climbing or dropping more than 0.8, or longer than the limit in straight
        // distance, are refused.
        if (Mathf.Abs(from.y - to.y) > 0.8f ||
            Vector3.Distance(from, to) > limit)
        {
            _ghostRouteFailure = "local-route distance/floor";
            return false;
        }
        // A clear straight segment needs no NavMesh path and yields just the two endpoints.
        if (GhostRoomSegmentClear(from, to, false))
        {
            corners = new[] { from, to };
            return true;
        }
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(from, to, agent.areaMask, path) ||
            path.status != NavMeshPathStatus.PathComplete)
        {
            _ghostRouteFailure = "incomplete local NavMesh route";
            return false;
        }
        Vector3[] points = path.corners;
        // The NavMesh route must have between 2 and 5 corners.
        if (points.Length < 2 || points.Length > 5)
        {
            _ghostRouteFailure = "local-route corner budget";
            return false;
        }
        float pathLength = 0f;
        float direct = Vector3.Distance(from, to);
        for (int i = 1; i < points.Length; i++)
        {
            pathLength += Vector3.Distance(points[i - 1], points[i]);
            Vector3 delta = to - from;
            // When from and to nearly coincide, the projection falls back to 0 instead of dividing
            // by a near-zero length.
            float along = delta.sqrMagnitude > FlightOffsetWriteEpsilon
                ? Mathf.Clamp01(Vector3.Dot(points[i] - from, delta) / delta.sqrMagnitude)
                : 0f;
            // Each corner is checked cumulatively: total length against the limit and against
            // direct × PuppetWaypointMinDistance + 1, sideways offset from the straight line, and
            // clearance of the new segment.
            if (pathLength > limit
                || pathLength > direct * PuppetWaypointMinDistance + 1f
                || Vector3.Distance(points[i], from + delta * along) >
                   PuppetUnreachableBackoffSeconds
                || !GhostRoomSegmentClear(
                    points[i - 1], points[i], false))
            {
                _ghostRouteFailure = "local detour/solid clearance: " + _ghostRouteFailure;
                return false;
            }
        }
        corners = points;
        return true;
    }

    private IEnumerator GhostLocalMovement(Vector3 destination, float speed,
        float limit = 12f)
    {
        // The counter is reset here, so each movement starts with a fresh 64-query budget.
        _ghostRouteQueries = 0;
        if (!TryGhostLocalRoute(transform.position, destination, limit, out Vector3[] points))
        {
            _ghostMoveFailed = true;
            LogGhost("blocked local approach: " + _ghostRouteFailure);
            yield break;
        }
        // Corner 0 is the starting position, so walking begins at index 1; it stops early when
        // GhostCanContinue turns false.
        for (int point = 1; point < points.Length && GhostCanContinue; point++)
        {
            yield return GhostSolidSegment(points[point], speed);
            // A segment can set the failure flag, which ends the whole movement.
            if (_ghostMoveFailed)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Whether the possessed victim's own machine reports that it processes the voice.
    /// </summary>
    internal bool PossessedVoiceSenderProcessed => _possessedVoiceSenderProcessed.Value;

    /// <summary>
    /// Subscribe and unsubscribe must be called in pairs, otherwise the handler runs twice or stays
    /// attached.
    /// </summary>
    private void SubscribePossessedVoice() => _possessedVoiceSenderProcessed.OnValueChanged +=
        OnPossessedVoiceSenderProcessedChanged;

    private void UnsubscribePossessedVoice() => _possessedVoiceSenderProcessed.OnValueChanged -=
        OnPossessedVoiceSenderProcessedChanged;

    /// <summary>Refreshes the victim's voice filter when the reported sender stage turns on.</summary>
    private void OnPossessedVoiceSenderProcessedChanged(bool previous, bool next)
    {
        // Only the change to true triggers a refresh; a change to false does nothing here.
        if (!next)
        {
            return;
        }
        PlayerControllerB victim = ResolvePlayerByClientId(_possessedClientId.Value);
        if (victim != null)
        {
            PoltergeistPossessedVoice.Refresh(victim);
        }
    }

    /// <summary>
    /// Server exit cleanup.
    /// </summary>
    private void ClearPossessedVoiceServer()
    {
        if (IsServer)
        {
            // Only the server may write the replicated flag, so the write happens only on the
            // server.
            _possessedVoiceSenderProcessed.Value = false;
        }
    }

    /// <summary>
    /// The victim's own machine reports whether it processes its voice; only the client
    /// owning the current victim's slot, for the current release sequence, is accepted.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReportPossessedVoiceSenderServerRpc(ulong victimSlot, uint releaseSequence,
        bool processing, ServerRpcParams rpcParams = default)
    {
        if (!IsServer)
        {
            return;
        }
        ulong possessed = _possessedClientId.Value;
        // The reported slot must equal the currently possessed id, otherwise no victim is
        // resolved.
        PlayerControllerB victim = possessed != NoPossessedPlayer && victimSlot == possessed
            ? ResolvePlayerByClientId(victimSlot)
            : null;
        // Reports carrying an old release sequence, naming the host dummy, or coming from a client
        // that does not own the slot are logged and dropped.
        if (victim == null || releaseSequence != _releasePoint.Value.Sequence ||
            VictimRpc.IsHostDummy(victim) ||
            !VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, victim))
        {
            LogPossession(
                $"Possessed voice report ignored: slot {victimSlot}, release {releaseSequence} from client " +
                $"{rpcParams.Receive.SenderClientId} is not the current victim's.");
            return;
        }

        // The accepted value replicates to every client and fires the change handler.
        _possessedVoiceSenderProcessed.Value = processing;
        LogPossession(processing
            ? $"Possessed voice processed on {victim.playerUsername}'s own machine; listeners drop their effect."
            : $"Possessed voice no longer processed on {victim.playerUsername}'s own machine; listeners return to their effect.");
    }

    /// <summary>The machine owning the local possessed victim reports whether its own voice processes.</summary>
    internal void TickPossessedVoiceLocal(PlayerControllerB victim)
    {
        // Config is read once into a local, so a single tick uses one consistent snapshot.
        PoltergeistConfig snapshot = Cfg;
        if (victim == null || snapshot == null || !IsSpawned)
        {
            return;
        }
        bool wanted = PossessedVoiceSender.CanProcess(
            snapshot.PossessedVoiceFilterEnabled.Value, snapshot.VoiceSenderSide.Value);
        // The first report is sent only once, and only when processing is wanted; if it is never
        // wanted, nothing is ever reported.
        if (!_possessedVoiceReported)
        {
            if (wanted)
            {
                _possessedVoiceReported = true;
                ReportPossessedVoiceSenderServerRpc(
                    victim.playerClientId, _releasePoint.Value.Sequence, true);
            }
        }
        else if (!_possessedVoiceStarted && wanted && _possessedVoiceSenderProcessed.Value)
        {
            // The sender begins only after the server's replicated flag reads true, which means
            // the report was accepted.
            _possessedVoiceStarted = true;
            PossessedVoiceSender.Begin(this, SettingsFromConfig(snapshot));
        }

        // Draining runs every tick, so reports and faults reach the log even while nothing
        // changes.
        bool stalled = DrainPossessedVoiceSender();
        if (_possessedVoiceReported && !_possessedVoiceRetracted &&
            (!wanted || (_possessedVoiceStarted && stalled && !PossessedVoiceSender.Active)))
        {
            // Retracts once when processing is no longer wanted or the sender has failed.
            _possessedVoiceRetracted = true;
            PossessedVoiceSender.End(this);
            ReportPossessedVoiceSenderServerRpc(
                victim.playerClientId, _releasePoint.Value.Sequence, false);
        }
    }

    /// <summary>
    /// Ends the local voice processing and resets the per-possession report state.
    /// </summary>
    internal void EndPossessedVoiceLocal()
    {
        // Resetting all three flags lets the next possession report, start and retract again.
        PossessedVoiceSender.End(this);
        _possessedVoiceReported = false;
        _possessedVoiceStarted = false;
        _possessedVoiceRetracted = false;
        // The final drain logs anything the ended sender left behind.
        DrainPossessedVoiceSender();
    }

    /// <summary>
    /// Routes the sender's reports and faults to the log. Returns true when a fault was taken.
    /// </summary>
    private static bool DrainPossessedVoiceSender()
    {
        // A budget report is logged as information and does not count as a fault.
        if (PossessedVoiceSender.TryTakeReport(out PossessedVoiceBudgetReport report))
        {
            Plugin.Log?.LogInfo(
                $"[Passenger] Possessed voice chain A: {report.MsPer20ms:F2} ms per 20 ms of voice " +
                $"(budget {report.BudgetMs:F2} ms); " +
                (report.SwitchedToChainB ? "switched to chain B for this session." : "staying on chain A."));
        }
        // Only a taken fault returns true; a report alone returns false.
        if (!PossessedVoiceSender.TryTakeFault(out Exception fault))
        {
            return false;
        }
        // The message depends on whether a sender is still active after the fault.
        Plugin.Log?.LogWarning(PossessedVoiceSender.Active
            ? $"[Passenger] Possessed voice chain of an earlier possession hit an error; the current possession keeps processing: {fault}"
            : "[Passenger] Possessed voice processing stopped after an error; the voice goes out unprocessed " +
              $"until the next possession: {fault}");
        return true;
    }

    private static PossessedVoiceSettings SettingsFromConfig(PoltergeistConfig cfg)
    {
        return new PossessedVoiceSettings(
            cfg.VoicePitchEnabled.Value,
            cfg.VoiceOctaveEnabled.Value,
            cfg.VoiceWhisperEnabled.Value,
            cfg.VoiceRingEnabled.Value,
            cfg.VoiceReverbEnabled.Value,
            cfg.VoiceFreezeEnabled.Value,
            cfg.VoiceDriveEnabled.Value,
            cfg.VoicePitchSemitones.Value,
            cfg.VoiceMonoBudgetMsPer20ms.Value);
    }

    /// <summary>
    /// Asks a disposable collider whether the body's capsule overlaps the obstacle in a way
    /// that separates along the movement direction.
    /// </summary>
    private bool GhostSeparatingContact(
        Collider obstacle, Vector3 from, Vector3 bottom, Vector3 top, float radius, Vector3 direction)
    {
        if (_ghostQueryBody == null)
        {
            // The query collider is created lazily as a child and kept disabled between queries.
            var queryObject = new GameObject("PassengerCollisionQuery");
            queryObject.transform.SetParent(transform, false);
            _ghostQueryBody = queryObject.AddComponent<CapsuleCollider>();
            _ghostQueryBody.enabled = false;
        }

        // Counteract a parented scaled model.
        _ghostQueryBody.transform.localScale = new Vector3(
            1f / transform.lossyScale.x,
            1f / transform.lossyScale.y,
            1f / transform.lossyScale.z);
        _ghostQueryBody.radius = radius;
        // The height runs end to end, so it adds both hemispherical caps to the segment length;
        // for example, a 1 m segment with radius 0.3 gives 1.6.
        _ghostQueryBody.height = Vector3.Distance(bottom, top) + 2f * radius;
        _ghostQueryBody.center = Vector3.zero;
        // Direction 1 aligns the capsule along the Y axis.
        _ghostQueryBody.direction = 1;
        _ghostQueryBody.isTrigger = true;
        _ghostQueryBody.enabled = true;
        try
        {
            // Penetration is computed at the segment midpoint with identity rotation, so the query
            // child's own transform placement does not matter.
            return Physics.ComputePenetration(
                _ghostQueryBody, (bottom + top) * 0.5f, Quaternion.identity,
                obstacle, obstacle.transform.position, obstacle.transform.rotation,
                out Vector3 separation, out float distance)
                && (Vector3.Dot(direction, separation) > 0.02f
                    || (distance < 0.025f && Vector3.Dot(direction, separation) >= -0.01f));
        }
        finally
        {
            // The collider is disabled in finally, so it stays inert even if the query throws.
            _ghostQueryBody.enabled = false;
        }
    }

    private bool GhostLandingRecentlyBlocked(Vector3 point)
    {
        for (int i = 0; i < _ghostBadLandings.Length; i++)
        {
            // A point is blocked while a quarantine entry is unexpired and lies within
            // PuppetStopDistance.
            if (Time.time < _ghostBadLandingUntil[i] &&
                Vector3.Distance(point, _ghostBadLandings[i]) < PuppetStopDistance)
            {
                return true;
            }
        }
        return false;
    }

    private void RecordGhostBlock()
    {
        _ghostObstacleAt = Time.time;
        // The blocked timer restarts on the first block, or after moving more than 0.8 m from
        // where the block began, so it measures time stuck in one place.
        if (_ghostBlockedSince < 0f || Vector3.Distance(transform.position, _ghostBlockedPosition) > 0.8f)
        {
            _ghostBlockedSince = Time.time;
            _ghostBlockedPosition = transform.position;
        }
    }

    private void RejectGhostBlockedLanding()
    {
        // A spot already quarantined nearby is not stored again.
        if (GhostLandingRecentlyBlocked(_ghostBlockedPosition))
        {
            return;
        }
        // The ring buffer overwrites its oldest slot; with four slots, for example, the fifth
        // rejection reuses slot 0.
        int index = _ghostBadLandingIndex++ % _ghostBadLandings.Length;
        _ghostBadLandings[index] = _ghostBlockedPosition;
        _ghostBadLandingUntil[index] = Time.time + 30f;
        LogGhost("quarantined blocked landing for 30s");
    }

    private bool GhostDepartureRouteClear(Vector3 landing, NavMeshPath path, Vector3 goal)
    {
        // Only the first stretch of the route is swept: the distance to the goal minus the
        // stand-off, clamped between GhostYawPublishSeconds and LungeDoorProbeHeight.
        float remaining = Mathf.Clamp(
            Vector3.Distance(landing, goal) - Cfg.StandOff.Value,
            GhostYawPublishSeconds, LungeDoorProbeHeight);
        Vector3 position = landing;
        foreach (Vector3 corner in path.corners)
        {
            while (Vector3.Distance(position, corner) > 0.05f
                   && remaining > 0f)
            {
                // Steps are at most GhostYawPublishSeconds long and never overshoot the corner or
                // the remaining budget.
                float distance = Mathf.Min(
                    GhostYawPublishSeconds, remaining, Vector3.Distance(position, corner));
                Vector3 next = Vector3.MoveTowards(position, corner, distance);
                if (!GhostNativeSweepClear(position, next, Cfg.ChaseSpeed.Value, true))
                {
                    return false;
                }
                position = next;
                remaining -= distance;
            }
            if (remaining <= 0f)
            {
                break;
            }
        }
        return true;
    }

    private bool GhostLandingCanDepart(Vector3 point)
    {
        // Four cardinal directions are probed 1.3 m out, and one passing direction is enough.
        float[] probes = { 0f, 90f, 180f, 270f };
        for (int i = 0; i < probes.Length; i++)
        {
            // A direction passes when its NavMesh sample within 0.45 lies farther than
            // ArmPreferredForward, a complete path exists, and that path starts clear over 6.2;
            // the shared EncounterPath is overwritten by each probe.
            if (NavMesh.SamplePosition(
                    point + Quaternion.Euler(0, probes[i], 0) * Vector3.forward * 1.3f,
                    out NavMeshHit departure, 0.45f, agent.areaMask) &&
                Vector3.Distance(point, departure.position) > ArmPreferredForward &&
                NavMesh.CalculatePath(point, departure.position, agent.areaMask, EncounterPath) &&
                EncounterPath.status == NavMeshPathStatus.PathComplete &&
                GhostPathStartsClearFrom(
                    point, EncounterPath,
                    6.2f, true))
            {
                return true;
            }
        }
        return false;
    }
}
