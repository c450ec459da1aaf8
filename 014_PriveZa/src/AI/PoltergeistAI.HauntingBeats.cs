/*
 * Runs the haunting beats of the ghost enemy, which are hidden relocation near the target, reveal
 * beats, contact beats (lunge, lift or scrap throw), the possession dive and the emergence
 * sequence behind some reveals. Most beat coroutines first finish hidden travel to `_hauntAnchor`,
 * recheck `HauntingAlive` and `GhostCanContinue` after each yield, plan and claim with the
 * director, run a sub-coroutine and report through `DirectorBeatEnd`. Point pickers sample the
 * NavMesh on 45-degree headings and filter by height, occupancy (`ArrivalIsSafe`) and unblocked
 * lines from living players. State is shared through `_hauntAnchor`, `_prePhasePosition`, the
 * `_haunt*` flags and the networked `_transit` value, which holds mode, endpoints, yaw and stage.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// <summary>
    /// Moves the hidden ghost to a new shadow point near the target. The move time is stamped
    /// before the pick, so it updates even when no point is found and the anchor stays where it
    /// was.
    /// </summary>
    void RelocateHauntShadow()
    {
        _hauntMovedAt = Time.time;
        if (!TryPickShadowPoint(out var point)) return;
        var from = TransitHiddenPoint();
        // Travel time comes from the straight-line distance between the current hidden point and
        // the new point.
        var travelSeconds = HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(from, point));
        PublishTransit(TransitMode.Hidden, from, point, travelSeconds,
            default, default, default, default);
        // The anchor and pre-phase position move to the destination right away, while the ghost is
        // still in transit, so later beats head for the new point.
        _hauntTravelEnd = Time.time + travelSeconds;
        _prePhasePosition = _hauntAnchor = point;
    }

    /// <summary>
    /// Tries 8 headings 45 degrees apart at a randomly drawn ring distance, starting from a random
    /// offset. For example, an offset of 30 tests 30, 75, 120 and so on up to 345 degrees. The
    /// first point no player can see wins. Otherwise the first point that is only seen is returned
    /// as a fallback, so true does not mean unseen. The method returns false with a default point
    /// only when no heading gives a usable NavMesh point.
    /// </summary>
    bool TryPickShadowPoint(out Vector3 point)
    {
        point = default;
        var target = targetPlayer.transform.position;
        var distance = HauntDirectorPolicy.ShadowDistance(Random.value);
        var off = Random.value * DiveYawEaseDegreesPerSecond;
        var fallback = false;
        for (var i = 0; i < 8; i++)
        {
            // The candidate is snapped to the NavMesh within 2 m and rejected if it lies more than
            // 2 m above or below the target, which keeps points on other floors out.
            if (!NavMesh.SamplePosition(
                    target + Quaternion.Euler(0f, off + i * 45f, 0f) * Vector3.forward * distance,
                    out var hit, 2f, agent.areaMask)
                || Mathf.Abs(hit.position.y - target.y) > 2f)
                continue;
            if (!AnyWorkerHasLineTo(hit.position))
            {
                point = hit.position;
                return true;
            }
            // Only the first visible candidate is kept, and later visible ones do not replace it.
            if (!fallback)
            {
                point = hit.position;
                fallback = true;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Reports whether any living, controlled player with a camera has an unblocked line from the
    /// eye to chest height above the point. There is no facing or field-of-view test, so a player
    /// looking away still counts.
    /// </summary>
    static bool AnyWorkerHasLineTo(Vector3 point)
    {
        var players = StartOfRound.Instance != null
            ? StartOfRound.Instance.allPlayerScripts : null;
        // With no round or player list, the point is treated as seen, which makes the callers
        // avoid it or fall back.
        if (players == null) return true;
        var at = point + Vector3.up * PhaseChestHeight;
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || player.isPlayerDead || !player.isPlayerControlled
                || player.gameplayCamera == null) continue;
            var eye = player.gameplayCamera.transform.position;
            // Eyes farther away than the `MaxPlausibleSpeed` value are skipped, and so is any line
            // that `GeometryMask` geometry blocks. Trigger colliders never block.
            if (Vector3.Distance(eye, at) > MaxPlausibleSpeed
                || Physics.Linecast(eye, at, GeometryMask, QueryTriggerInteraction.Ignore))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lets the haunt go by finding a landing out of every player's sight near the anchor and
    /// surfacing there. Each failed search waits 0.5 s, holding the ghost at the hidden transit
    /// point each frame. The timeout is checked only after a failed search, so about 16 retries fit
    /// in the 8 s window. On timeout `_ghostFailure` is set and the ghost never surfaces. If the
    /// haunt dies while waiting, the coroutine ends quietly.
    /// </summary>
    IEnumerator HauntingDisengage()
    {
        _ghostOutcome = "haunting let go: " + _hauntDisengage;
        LogGhost(_ghostOutcome);
        var giveUpAt = Time.time + 8f;
        Vector3 landing;
        while (!TryFindUnseenLanding(_hauntAnchor, out landing))
        {
            if (Time.time >= giveUpAt)
            {
                _ghostFailure = "let go with no landing out of sight";
                yield break;
            }
            var retryAt = Time.time + 0.5f;
            while (HauntingAlive && Time.time < retryAt)
            {
                // Pins the body to the hidden transit point on every frame of the wait.
                transform.position = TransitHiddenPoint();
                yield return null;
            }
            if (!HauntingAlive) yield break;
        }
        transform.position = landing;
        FinishPhase(landing, landing, PhaseSource.Wall);
        _ghostCompletedRoute = true;
    }

    /// <summary>
    /// Tests 17 candidates: the origin itself, then 8 headings at 3 m, then the same 8 headings at
    /// 6 m. For i from 9 to 16, (i-1)*45 runs from 360 to 675 degrees, which repeats 0 to 315. A
    /// candidate must snap within 1 m, stay within 0.8 m of the origin's height, be clear at a 1.25
    /// radius, have ghost floor under it and be unseen. On failure the landing falls back to the
    /// origin and the result is false.
    /// </summary>
    bool TryFindUnseenLanding(Vector3 origin, out Vector3 landing)
    {
        for (var i = 0; i <= 16; i++)
        {
            if (NavMesh.SamplePosition(i == 0 ? origin
                        : origin + Quaternion.Euler(0f, (i - 1) * 45f, 0f) * Vector3.forward
                            * (i <= 8 ? 3f : 6f),
                    out var hit, 1f, agent.areaMask)
                && Mathf.Abs(hit.position.y - origin.y) <= 0.8f
                && ArrivalIsSafe(hit.position, 1.25f)
                && TryGhostFloor(hit.position, out _)
                && !AnyWorkerHasLineTo(hit.position))
            {
                landing = hit.position;
                return true;
            }
        }
        landing = origin;
        return false;
    }

    IEnumerator HauntingRevealBeat(bool preferWatcher)
    {
        // Arrives at the anchor hidden before planning, so the plan is made from where the ghost
        // will actually start.
        yield return HauntingToAnchor();
        if (!HauntingAlive) yield break;
        if (!GhostCanContinue)
        {
            DirectorBeatEnd(false, "target out of reach");
            yield break;
        }
        RememberGhostTarget(targetPlayer, "haunting");
        HauntBeatPlan beat = default;
        // `PlanRevealBeat` fills the beat by ref. A non-null return is the refusal reason, and a
        // null return means the plan is usable.
        var failure = PlanRevealBeat(ref beat, preferWatcher);
        if (failure != null)
        {
            DirectorBeatEnd(false, failure);
            yield break;
        }
        var settings = DirectorSettings();
        // The planned duration and budget come from the beat and the director settings. A refused
        // claim ends the beat with the refusal and both figures to one decimal place.
        HauntClaimSeconds(beat, settings, out var planned, out var budget);
        if (!DirectorTryClaimReveal(beat.Beat, planned, budget, out var refusal))
        {
            DirectorBeatEnd(false,
                $"{beat.Kind} claim refused: {refusal} " +
                $"(planned {planned:F1}s, budget {budget:F1}s)");
            yield break;
        }
        // These flags reset only once the claim is granted. The "shown" test at the end of the
        // beat reads `_hauntBeatShown` and reads `_hauntLanded` and `_hauntReconcealed` without
        // resetting them here.
        _revealBeat = beat.Beat;
        _revealDiveChecked = false;
        _hauntBeatClaimed = true;
        _hauntBeatShown = false;
        LogGhost($"haunting beat: {beat.Kind} granted, budget={budget:F2}s, " +
            $"planned={planned:F2}s" +
            (beat.Beat == RevealBeat.Emergence
                ? $", {beat.Ghost.Pattern}; {_ghostPlanReason}" : ""));
        // Watcher and OverShoulder share one coroutine, told apart by the flag, and Emergence and
        // FloorEmergence share `HauntingEmergence`. A kind not listed runs nothing and is judged
        // only by the flags below.
        if (beat.Kind is HauntBeatKind.Watcher or HauntBeatKind.OverShoulder)
            yield return HauntingWatcher(beat.Stand,
                beat.Kind == HauntBeatKind.OverShoulder, false);
        else if (beat.Kind == HauntBeatKind.WallArm)
            yield return HauntingWallArm(beat.ArmWall, beat.ArmNormal);
        else if (beat.Kind is HauntBeatKind.Emergence or HauntBeatKind.FloorEmergence)
            yield return HauntingEmergence(beat.Ghost);
        else if (beat.Kind == HauntBeatKind.DoorwayFace)
            yield return HauntingDoorwayFace(beat.Ghost);
        else if (beat.Kind == HauntBeatKind.HallwayCross)
        {
            yield return GhostHallwayCrossLeg(beat.Line, "haunting");
            // A completed crossing counts as shown and leaves her concealed again. An uncrossed
            // leg that ends still hidden is only logged.
            if (_hallwayCrossed) _hauntReconcealed = true;
            else if (HauntingAlive && _transit.Value.Mode == TransitMode.Hidden)
                LogGhost("haunting drive-by dropped after the claim");
        }
        // The beat counts as shown if any flag is set or the transit has left Hidden mode, since
        // she is then out of concealment.
        var shown = _hauntBeatShown || _hauntLanded || _hauntReconcealed
            || _transit.Value.Mode != TransitMode.Hidden;
        DirectorBeatEnd(shown,
            shown ? $"{beat.Kind} shown" : $"{beat.Kind} ended before it showed her");
    }

    /// <summary>
    /// Tries the contacts allowed by the director mask, one at a time, in the order the escalation
    /// policy picks. Each pick's bit is cleared first, so no contact is retried, and the loop ends
    /// when the mask empties or the policy returns None. A failed attempt appends a reason and
    /// moves on. A lunge or a delivered lift closes the beat. A surfaced scrap throw leaves the
    /// beat open and sets `_hauntThrowPending`, which `BeginPendingContactThrow` later consumes and
    /// closes.
    /// </summary>
    IEnumerator HauntingContactBeat()
    {
        var remaining = DirectorContactMask();
        var reasons = "";
        while (remaining != 0)
        {
            var choice = HauntEscalationPolicy.PickContact(
                remaining, Random.value, DirectorLungeOwed());
            if (choice == HauntContact.None) break;
            remaining &= ~HauntEscalationPolicy.MaskOf(choice);
            yield return HauntingToAnchor();
            if (!HauntingAlive) yield break;
            if (!GhostCanContinue)
            {
                DirectorBeatEnd(false, "target out of reach");
                yield break;
            }
            if (choice == HauntContact.Lunge)
            {
                // A lunge that cannot be planned within the 6 value is reported to the director as
                // not flown. Its reason is taken from a stored choice-reason slot.
                if (!TryPlanRevealLunge(6f, out var plan))
                {
                    DirectorNoteLunge(false);
                    reasons += "lunge: " + _ghostChoiceReasons[15] + "; ";
                    continue;
                }
                _lungeFlew = false;
                _contactLungePending = true;
                yield return HauntingLunge(plan);
                // `_lungeFlew` is cleared before the lunge, so the beat ends as shown only if the
                // lunge coroutine set it.
                DirectorBeatEnd(_lungeFlew,
                    _lungeFlew ? "lunge flew" : "lunge refused at its flight");
                yield break;
            }
            var lift = choice == HauntContact.Lift;
            if (!TryPickContactHop(lift, out var hop))
            {
                reasons += lift
                    ? "lift: no hidden point 3-6 m from the target; "
                    : "throw: no point 5-10 m in the target's sight; ";
                continue;
            }
            // The hidden hop happens before the lift or throw checks, and the anchor moves to the
            // hop. A later failure therefore retries the next contact from the new spot.
            yield return GhostHiddenTravel(hop);
            if (!HauntingAlive) yield break;
            _prePhasePosition = _hauntAnchor = hop;
            if (lift)
            {
                // A directed lift blocks here until `_liftActive` clears or the haunt ends.
                if (TryBeginDirected(CommittedAction.Lift, BeatStaging.Fallback))
                {
                    while (_liftActive && HauntingAlive) yield return null;
                    if (!HauntingAlive) yield break;
                    DirectorBeatEnd(true, "lift delivered from concealment");
                    yield break;
                }
                reasons += "lift: refused while concealed; ";
                continue;
            }
            if (!FindScrapThrowItem(true, out _, out var point, out var pathMeters))
            {
                reasons += "throw: no item in reach; ";
                continue;
            }
            if (!ArrivalIsSafe(hop, 1.25f))
            {
                reasons += "throw: the point is occupied; ";
                continue;
            }
            // Surfaces at the hop and marks the route complete. The beat stays open for the
            // pending throw.
            transform.position = hop;
            FinishPhase(hop, hop, PhaseSource.Wall);
            FaceGhostTarget();
            _hauntLanded = true;
            _ghostCompletedRoute = true;
            _hauntThrowPending = true;
            _ghostOutcome = "surfaced for a scrap throw";
            LogRevealHaunt(
                $"Director contact: surfaced {HorizontalDistance(hop, targetPlayer.transform.position):F1} " +
                $"m from the target for a scrap throw");
            yield break;
        }
        // Joins the collected reasons. For example, "lift: ...; throw: ...; " loses its trailing
        // spaces and semicolons.
        DirectorBeatEnd(false, "no contact started" +
            (reasons.Length > 0 ? ": " + reasons.TrimEnd(' ', ';') : ""));
    }

    IEnumerator HauntingPossessionBeat()
    {
        yield return HauntingToAnchor();
        if (!HauntingAlive) yield break;
        // The victim is captured before any yield that follows, so a target switch does not change
        // who the dive names.
        var victim = targetPlayer;
        if (!GhostCanContinue)
        {
            DirectorBeatEnd(false, "target out of reach");
            yield break;
        }
        var settings = DiveSettingsNow();
        // The ring launch is tried first. Because of the short-circuit, diving from the current
        // spot is evaluated only when the ring fails, so `farEnough` stays 0 and `openRefusal`
        // stays null when the ring succeeds.
        var clear = TryPickDiveLaunch(victim, settings,
            out var launch, out var rejections);
        var farEnough = 0f;
        string openRefusal = null;
        var hereClear = !clear && DiveFromHereClear(victim, settings, true,
            out farEnough, out openRefusal);
        var launchChoice = PassengerDivePolicy.ChooseLaunch(
            true, clear, hereClear);
        if (launchChoice == PassengerDiveLaunch.Refused)
        {
            DirectorBeatEnd(false, PassengerDivePolicy.NoLaunchRefusal(
                victim.playerUsername, farEnough, rejections, openRefusal));
            yield break;
        }
        // In the fallback case the launch is the current position, so no hop is made.
        if (launchChoice == PassengerDiveLaunch.HereFallback)
        {
            LogLunge(PassengerDivePolicy.LaunchFallbackLine(
                victim.playerUsername, rejections, farEnough));
            launch = transform.position;
        }
        if (launchChoice == PassengerDiveLaunch.Ring)
            yield return GhostHiddenTravel(launch);
        if (!HauntingAlive) yield break;
        if (!GhostCanContinue)
        {
            DirectorBeatEnd(false, "target out of reach after the hop");
            yield break;
        }
        if (!ArrivalIsSafe(launch, 1.25f))
        {
            // The anchor moves to the launch point even though it is occupied, so the next beat
            // starts from there.
            _hauntAnchor = _prePhasePosition = launch;
            DirectorBeatEnd(false, "launch point occupied");
            yield break;
        }
        transform.position = launch;
        FinishPhase(launch, launch, PhaseSource.Wall);
        FaceGhostTarget();
        _hauntLanded = true;
        _ghostCompletedRoute = true;
        // Waits for the arrival window relative to `_arrivalReadyAt` and rechecks life and reach
        // every frame.
        while (!PassengerDivePolicy.ArrivalWindowOpen(Time.time, _arrivalReadyAt))
        {
            yield return null;
            if (!HauntingAlive) yield break;
            if (!GhostCanContinue)
            {
                DirectorBeatEnd(false, "target out of reach while surfacing");
                yield break;
            }
        }
        var farMeters = HorizontalDistance(launch, victim.transform.position);
        // A cleared dive is stored in `_revealDivePlan` with the pending flag set, and the beat
        // ends as shown.
        if (TryPlanPossessionDive(true, out _revealDivePlan, out var diveRefusal))
        {
            _revealDivePending = true;
            _ghostOutcome = "possession dive";
            DirectorBeatEnd(true, $"dive at {_revealDivePlan.Victim.playerUsername} " +
                $"from {farMeters:F1} m");
            yield break;
        }
        DirectorBeatEnd(false, $"no dive cleared after surfacing {farMeters:F1} m away: " +
            diveRefusal);
    }

    /// <summary>
    /// Travels only while the transit mode is Hidden and the ghost is more than 0.3 m off the
    /// anchor. Otherwise the coroutine ends without waiting a frame.
    /// </summary>
    IEnumerator HauntingToAnchor()
    {
        if (_transit.Value.Mode == TransitMode.Hidden
            && Vector3.Distance(transform.position, _hauntAnchor) > 0.3f)
            yield return GhostHiddenTravel(_hauntAnchor);
    }

    /// <summary>
    /// Picks a hop point for a lift, 3 to 6 m away and starting behind the target's view, or for a
    /// throw, 5 to 10 m away and starting on the side the ghost is on. The first ring sits at the
    /// midpoint (4.5 or 7.5 m) and the second at the far distance (6 or 10 m). Headings alternate
    /// around the base yaw: 0, +45, -45, +90, -90, +135, -135, +180. Snapped points must fall
    /// within 0.5 m of the distance range and 1.5 m of height, and must be clear.
    /// </summary>
    bool TryPickContactHop(bool lift, out Vector3 point)
    {
        point = default;
        var target = targetPlayer;
        if (target == null || agent == null) return false;
        var targetAt = target.transform.position;
        var aim = target.gameplayCamera != null
            ? target.gameplayCamera.transform.position
            : targetAt + Vector3.up * PuppetLookEyeHeight;
        var forward = lift ? -GhostViewForward(target) : transform.position - targetAt;
        forward.y = 0f;
        // A near-zero horizontal direction, for example when the ghost stands directly above the
        // target, falls back to world forward.
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        var baseYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        var nearMeters = lift ? 3f : 5f;
        var farMeters = lift ? 6f : 10f;
        for (var ring = 0; ring < 2; ring++)
        {
            var meters = ring == 0 ? (nearMeters + farMeters) * 0.5f : farMeters;
            for (var i = 0; i < 8; i++)
            {
                var step = (i + 1) / 2;
                var heading = baseYaw + (i % 2 == 1 ? step : -step) * 45f;
                if (!NavMesh.SamplePosition(
                        targetAt + Quaternion.Euler(0f, heading, 0f) * Vector3.forward * meters,
                        out var hit, 1.5f, agent.areaMask)
                    || Mathf.Abs(hit.position.y - targetAt.y) > 1.5f)
                    continue;
                var horizontal = HorizontalDistance(hit.position, targetAt);
                if (horizontal < nearMeters - 0.5f || horizontal > farMeters + 0.5f
                    || !ArrivalIsSafe(hit.position, 1.25f)) continue;
                // Only a throw needs an unblocked line from the target's eye (its camera, or the
                // eye-height fallback) to chest height at the point.
                if (!lift && IsWorldPathBlocked(aim, hit.position
                    + Vector3.up * PhaseChestHeight, target))
                    continue;
                point = hit.position;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Consumes the throw flag set by the contact beat. After the first call, later calls return at
    /// once until the flag is set again. The throw is dropped if this is not the server, the enemy
    /// is dead, a ghost sequence is still active or a ghost failure is recorded. Either way the
    /// beat is closed with the result.
    /// </summary>
    void BeginPendingContactThrow()
    {
        if (!_hauntThrowPending) return;
        _hauntThrowPending = false;
        if (!IsServer || isEnemyDead || _ghostActive || _ghostFailure != null)
        {
            DirectorBeatEnd(false,
                "scrap throw dropped: the sequence did not finish standing in the open");
            return;
        }
        var began = TryBeginDirected(
            CommittedAction.ScrapThrow, BeatStaging.Fallback);
        DirectorBeatEnd(began,
            began
                ? $"scrap throw {ScrapThrowItemName} at {_scrapThrowPathMeters:F1} m"
                : "scrap throw refused: " + ScrapThrowRefusal());
    }

    /// <summary>
    /// Estimates the hidden hop time and the visible leg time of an emergence plan before it is
    /// claimed. Breach and Traverse hop to the wall approach and cross to the landing. Other
    /// patterns hop to the exit-inside point, and their legs add 0.7 s for the grace hold in
    /// `HauntingEmergence`. WallPass also adds both walking routes at the pass speed plus 0.24 s.
    /// For example, 9 m of route at speed 3 adds 3.24 s.
    /// </summary>
    void HauntEmergenceSeconds(GhostPlan plan, out bool landsSolid,
        out float hop, out float legs)
    {
        landsSolid = plan.Pattern != GhostPattern.WallPass;
        if (plan.Pattern is GhostPattern.Breach or GhostPattern.Traverse)
        {
            hop = HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(
                transform.position, plan.Wall.Approach));
            legs = GhostCrossingSeconds(Vector3.Distance(
                plan.Wall.Approach, plan.Wall.Landing));
            return;
        }
        hop = HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(
            transform.position, GhostExitInside(plan)));
        legs = GhostSurfaceSeconds(default, plan.Wall.ExitNormal) + 0.7f;
        if (plan.Pattern != GhostPattern.WallPass) return;
        // The route query counter is reset before the two route lookups below.
        _ghostRouteQueries = 0;
        var routeLength = GhostLocalRouteLength(plan.Wall.Landing, plan.PassPoint)
            + GhostLocalRouteLength(plan.PassPoint, plan.Departure.Landing);
        // The speed is floored at 0.1 so a zero setting cannot divide by zero. An unroutable leg
        // makes the total infinite.
        legs += routeLength / Mathf.Max(0.1f, Cfg.WallPassSpeed.Value) + 0.24f;
    }

    /// <summary>
    /// Sums the segment lengths of the local route, using the same 18 value the pass movement uses.
    /// With no route, the result is positive infinity.
    /// </summary>
    float GhostLocalRouteLength(Vector3 from, Vector3 to)
    {
        if (!TryGhostLocalRoute(from, to, 18f,
                out var route)) return float.PositiveInfinity;
        var meters = 0f;
        for (var i = 1; i < route.Length; i++)
            meters += Vector3.Distance(route[i - 1], route[i]);
        return meters;
    }

    /// <summary>
    /// Maps distance to a crossing time at 18 per second, clamped to 0.22 to 0.45 s. For example, 3
    /// m gives 0.167, raised to 0.22. 6 m gives 0.33, and 10 m gives 0.556, lowered to 0.45.
    /// </summary>
    static float GhostCrossingSeconds(float distance)
        => Mathf.Clamp(distance / 18f, 0.22f, 0.45f);

    IEnumerator HauntingEmergence(GhostPlan plan)
    {
        _ghostExecutingPlan = plan;
        var crossing = plan.Pattern is GhostPattern.Breach or GhostPattern.Traverse;
        yield return GhostHiddenTravel(
            crossing ? plan.Wall.Approach : GhostExitInside(plan));
        if (!GhostCanContinue) yield break;
        // The exit is rechecked after the hop because things may have changed during travel. An
        // invalid exit leaves her hidden without recording a failure.
        if (!crossing && !GhostExitValid(plan))
        {
            LogGhost("haunting emergence: exit invalid after the hop; staying hidden; "
                + _ghostRouteFailure);
            yield break;
        }
        _ghostPattern = _ghostLastPattern = plan.Pattern;
        if (crossing)
        {
            CheckFlightGate("ghost crossing");
            AnnouncePhaseAudio();
            SetGhostStage(GhostStage.Enter);
            yield return WallCrossing(transform.position, plan.Wall.Landing,
                GhostCrossingSeconds(Vector3.Distance(transform.position, plan.Wall.Landing)),
                plan.Wall.Entry, plan.Wall.EntryNormal,
                plan.Wall.Exit, plan.Wall.ExitNormal);
            // The landing is revalidated after the crossing, and an occupied or unreachable
            // landing is recorded as a ghost failure.
            if (!GhostCanContinue || !ArrivalIsSafe(plan.Wall.Landing, 1.25f))
            {
                _ghostFailure = "continuous crossing landing changed";
                yield break;
            }
            FinishPhase(plan.Wall.Landing, plan.Wall.Landing, PhaseSource.Wall);
            RememberGhostWall(plan.Wall.Entry, plan.Wall.EntryNormal);
            RememberGhostWall(plan.Wall.Exit, plan.Wall.ExitNormal);
        }
        else
        {
            CheckFlightGate("ghost exit");
            SetGhostStage(GhostStage.Emerge);
            yield return WallCrossing(GhostExitInside(plan), plan.Wall.Landing,
                GhostSurfaceSeconds(default, plan.Wall.ExitNormal), default, default,
                plan.Wall.Exit, plan.Wall.ExitNormal);
            if (!GhostCanContinue) yield break;
            if (!ArrivalIsSafe(plan.Wall.Landing, 1.25f))
            {
                _ghostFailure = "landing occupied during reveal";
                yield break;
            }
            FinishPhase(plan.Wall.Landing, plan.Wall.Landing, PhaseSource.Wall);
            // Only an exit on a wall surface is remembered as a ghost wall.
            if (GhostSurfaceKind(plan.Wall.ExitNormal) == ConcealSurface.Wall)
                RememberGhostWall(plan.Wall.Exit, plan.Wall.ExitNormal);
        }
        // After arrival the phase cooldown is zeroed and destination steering is stopped before
        // the 0.7 s grace hold.
        CommitGhostArrival();
        _phaseCooldownTimer = 0f;
        moveTowardsDestination = false;
        LogGhostEmergence(plan);
        SetGhostStage(GhostStage.Grace);
        yield return GhostHold(0.7f);
        if (!GhostCanContinue) yield break;
        if (plan.Pattern == GhostPattern.WallPass)
        {
            SetGhostStage(GhostStage.Pass);
            yield return GhostLocalMovement(
                plan.PassPoint, Cfg.WallPassSpeed.Value, 18f);
            if (!_ghostMoveFailed && GhostCanContinue)
                yield return GhostLocalMovement(
                    plan.Departure.Landing, Cfg.WallPassSpeed.Value, 18f);
            if (!_ghostMoveFailed && GhostCanContinue)
            {
                LogGhost("pass reached the departure wall; diving back into hiding");
                // The departure plan has the departure wall's point and normal as its entry and
                // OpenVanish turned off, so `GhostEnter` dives into that wall.
                var departure = plan;
                departure.OpenVanish = false;
                departure.Wall.Entry = plan.Departure.Point;
                departure.Wall.EntryNormal = plan.Departure.Normal;
                yield return GhostEnter(departure);
                // If the dive-in left a phase active, she is hidden again. The anchor returns to
                // the pre-phase position and the beat counts as reconcealed instead of landed.
                if (_phaseActive)
                {
                    _hauntAnchor = _prePhasePosition;
                    _hauntReconcealed = true;
                    _ghostOutcome = "pass completed; hidden again";
                    yield break;
                }
                if (!GhostCanContinue) yield break;
            }
            else
            {
                _ghostOutcome = "pass blocked; visible recovery";
                LogGhost("pass blocked; recover visibly without an extra departure");
            }
        }
        // Both a blocked pass and a failed dive-in that can still continue fall through to here.
        // She counts as landed and keeps pressure on the target.
        _hauntLanded = true;
        _ghostCompletedRoute = true;
        yield return GhostPressure();
    }

    /// <summary>
    /// Moves the body visibly and solidly in a straight line. Moves shorter than the
    /// `PhaseVisualFadeSeconds` value are skipped. Speed is floored at 0.1 and duration at 0.05 s,
    /// so 6 m at speed 3 takes 2 s. The occupancy and sweep checks each frame stop her where she is
    /// and set `_ghostMoveFailed`. The transit always returns to None, and losing the NavMesh
    /// afterwards is recorded as a failure unless she is dead.
    /// </summary>
    IEnumerator GhostSolidSegment(Vector3 destination, float speed)
    {
        _ghostMoveFailed = false;
        var from = transform.position;
        if (Vector3.Distance(from, destination) < PhaseVisualFadeSeconds) yield break;
        if (!GhostRoomSegmentClear(from, destination))
        {
            _ghostMoveFailed = true;
            LogGhost("solid path blocked before commitment: " + _ghostRouteFailure);
            yield break;
        }
        SuspendAgentForTraversal();
        _phaseActive = false;
        SwitchToBehaviourState(1);
        // She faces the known target, or the destination when the target is unknown or directly
        // above her.
        var direction = (GhostTargetKnown() ? GhostTargetPosition : destination) - from;
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.01f)
        {
            direction = destination - from;
            direction.y = 0f;
        }
        if (direction.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(direction);
        var duration = Mathf.Max(0.05f, Vector3.Distance(from, destination)
            / Mathf.Max(0.1f, speed));
        PublishTransit(TransitMode.Cross, from, destination, duration,
            default, default, default, default);
        SetTransitHidden(false);
        SetMergedColliders(false);
        var elapsed = 0f;
        var publishedYaw = transform.eulerAngles.y;
        var yawPublishAt = Time.time + GhostYawPublishSeconds;
        while (elapsed < duration && GhostCanContinue)
        {
            elapsed = Mathf.Min(duration, elapsed + Time.deltaTime);
            var position = Vector3.Lerp(from, destination, elapsed / duration);
            if (!GhostBodySweepClear(transform.position, position, true)
                || !ArrivalIsSafe(position, 0f))
            {
                _ghostMoveFailed = true;
                LogGhost("solid path interrupted by occupancy");
                break;
            }
            transform.position = position;
            var look = (GhostTargetRemembered ? GhostTargetPosition : destination)
                - transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(look), 380f * Time.deltaTime);
            var yaw = transform.eulerAngles.y;
            var change = Mathf.Abs(Mathf.DeltaAngle(publishedYaw, yaw));
            // Yaw is published when it changes by 8 degrees or more, or by more than 0.05 degrees
            // once the publish interval has passed. This limits writes to the networked value.
            if (change >= 8f
                || (change > 0.05f && Time.time >= yawPublishAt))
            {
                // The struct is read, changed and assigned back, because changing a copy would not
                // update the network variable.
                var transit = _transit.Value;
                transit.Yaw = publishedYaw = yaw;
                _transit.Value = transit;
                yawPublishAt = Time.time + GhostYawPublishSeconds;
            }
            yield return null;
        }
        PublishTransit(TransitMode.None, transform.position, transform.position,
            0f, default, default, default, default);
        if (!isEnemyDead && !ReturnAgentToNavMesh(transform.position, from))
            _ghostFailure = "solid segment lost its NavMesh";
    }

    /// <summary>
    /// After a landed route she keeps visible pressure on the target until the solid commitment
    /// set at arrival (ManifestPressureSeconds) runs out; a blocked approach ends it early.
    /// </summary>
    IEnumerator GhostPressure()
    {
        while (GhostCanContinue && Time.time < _ghostSolidUntil && TickManifestPressure())
            yield return null;
        // Navigation ends whichever condition stopped the loop.
        EndGhostNavigation();
    }

    /// <summary>
    /// Waits up to the given seconds but returns early when the ghost can no longer continue.
    /// Callers recheck `GhostCanContinue` afterwards.
    /// </summary>
    IEnumerator GhostHold(float seconds)
    {
        var until = Time.time + seconds;
        while (Time.time < until && GhostCanContinue) yield return null;
    }

    /// <summary>
    /// Turns only around the vertical axis, and does nothing when the target is within 0.1 m
    /// horizontally.
    /// </summary>
    void FaceGhostTarget()
    {
        if (targetPlayer == null) return;
        var direction = targetPlayer.transform.position - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(direction);
    }

    void SetGhostStage(GhostStage stage)
    {
        _ghostStage = stage;
        var transit = _transit.Value;
        // With no transit running, the published endpoints and yaw are set to the current pose, so
        // the stage is sent with a valid position.
        if (transit.Mode == TransitMode.None)
        {
            transit.From = transit.To = transform.position;
            transit.Yaw = transform.eulerAngles.y;
        }
        transit.GhostId = _ghostId;
        transit.Pattern = (byte)_ghostPattern;
        transit.Stage = (byte)stage;
        _transit.Value = transit;
        LogGhost("stage");
    }

    void LogGhost(string detail)
    {
        // The view details are added only when a target exists. Otherwise the log says the target
        // is unavailable.
        var view = "target unavailable";
        if (targetPlayer != null)
        {
            DescribeGhostView(transform.position, out var angleDegrees,
                out var inView, out var targetSeesBehind);
            view = $"view-angle={angleDegrees:F0}, in-view={inView}, " +
                $"rear={targetSeesBehind}, target={targetPlayer.playerClientId}";
        }
        LogPhase($"Ghost t={Time.time:F2}, enemy={NetworkObjectId}, awareness={_ghostAwareness}, " +
            $"outcome={_ghostOutcome}, solid-until={_ghostSolidUntil:F2}, seq={_ghostId}, " +
            $"pattern={_ghostPattern}, stage={_ghostStage}, claw={_clawStage}, " +
            $"transit={_transit.Value.Mode}, position={transform.position:F2}; {view}; {detail}.");
    }

    void CancelClawAttack()
    {
        // The epoch changes on every cancel, so any value saved before the cancel no longer
        // matches it.
        _clawEpoch++;
        _clawStage = ClawStage.None;
    }
}
