/*
 * Picks places near the target player where a phasing body can come out of hiding: floor or
 * ceiling spots on a ring around the target, wall surfaces found by ray scans, and wall passes
 * that pair an entry wall with an exit wall across the target's front. CollectGhostSurfaces fills
 * and score-sorts _ghostSurfaces, and TryGhostPass and CollectGhostWallExits read it, so the scan
 * must run before them. The ring and wall collectors write one plan per facing tier into
 * _ghostExitOptions and return a three-bit mask of the tiers they filled. PickGhostExitTier then
 * draws a tier from that mask. A small ring buffer of recently used walls raises the score of
 * walls used again soon.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI;

public partial class PoltergeistAI
{
    /// <summary>
    /// Builds a floor or ceiling emergence plan. A surface with zero weight is never collected, so
    /// it can never be picked.
    /// </summary>
    private bool TryPlanFloorEmergence(out GhostPlan plan)
    {
        plan = default;
        if (!WallTargetEligible(targetPlayer) || !GhostTargetKnown()) return false;
        float floorWeight = Cfg.ConcealFloorWeight.Value, ceilingWeight = Cfg.ConcealCeilingWeight.Value;
        // Tier masks use bit n for tier n. The reveal mask 6 (0b110) leaves out tier 0, which the
        // ring plans mark as Rear; 7 allows all three tiers.
        bool reveal = GhostRevealDue; int tiers = reveal ? 6 : 7;
        int floorMask = floorWeight > 0f
            ? CollectGhostRingExits(GhostPattern.Floor, ConcealSurface.Floor, tiers, reveal) : 0;
        int ceilingMask = ceilingWeight > 0f
            ? CollectGhostRingExits(GhostPattern.Floor, ConcealSurface.Ceiling, tiers, reveal) : 0;
        // If the reveal-only search finds nothing on either surface, both surfaces are collected
        // again over all tiers without the reveal filter.
        if (reveal && floorMask == 0 && ceilingMask == 0)
        {
            LogGhost("reveal tier: no candidate");
            floorMask = floorWeight > 0f ? CollectGhostRingExits(GhostPattern.Floor, ConcealSurface.Floor, 7) : 0;
            ceilingMask = ceilingWeight > 0f ? CollectGhostRingExits(GhostPattern.Floor, ConcealSurface.Ceiling, 7) : 0;
        }
        // The wall weight is 0 and walls are flagged unavailable, so only floor or ceiling can
        // come out. The tier is then drawn from the chosen surface's own mask.
        if (!GhostCombatPolicy.PickSurface(0f, floorWeight, ceilingWeight, false,
            floorMask != 0, ceilingMask != 0, UnityEngine.Random.value, out ConcealSurface surface) ||
            !PickGhostExitTier(surface == ConcealSurface.Floor ? floorMask : ceilingMask, out FaceTier tier))
        {
            _ghostRouteFailure = "no floor or ceiling exit 2-8m from the target";
            return false;
        }
        plan = GhostExitOption(surface, tier); plan.OpenVanish = true;
        // Approach and entry are both set to the current position, so the emergence starts where
        // the body already stands.
        plan.Wall.Approach = plan.Wall.Entry = transform.position;
        return true;
    }

    /// <summary>
    /// Runs two passes over the tiers. Pass 0 tries tiers 0 and 1 from the mask. Pass 1 tries tier
    /// 2 only if pass 0 found nothing. For example, tiers=7 with tier 1 found gives 0b010, and tier
    /// 2 is never tried; tiers=6 with nothing found in pass 0 falls through to tier 2. Each tier
    /// gets up to GhostRingAttempts random bearings, and the first valid one wins.
    /// </summary>
    private int CollectGhostRingExits(GhostPattern pattern, ConcealSurface kind, int tiers, bool revealOnly = false)
    {
        if (!WallTargetEligible(targetPlayer)) return 0;
        Vector3 target = GhostTargetPosition, forward = GhostViewForward(targetPlayer);
        // While phasing, the position before the phase is the spot to avoid. Candidates within 3 m
        // of it are rejected below.
        Vector3 refused = _phaseActive ? _prePhasePosition : transform.position;
        int foundMask = 0; _ghostRouteQueries = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            int pending = pass == 0 ? tiers & 3 : foundMask == 0 ? tiers & 0b100 : 0;
            for (int want = 0; want < 3; want++)
            {
                if ((pending & (1 << want)) == 0) continue;
                for (int attempt = 0; attempt < GhostRingAttempts; attempt++)
                {
                    // The bearing is drawn for the wanted tier and rotated about the vertical from
                    // the target's flat view heading.
                    float angle = GhostCombatPolicy.RingBearing((FaceTier)(byte)want, UnityEngine.Random.value, UnityEngine.Random.value);
                    // 5-8 m from the target in the reveal tier.
                    float distance = revealOnly ? UnityEngine.Mathf.Lerp(5f, 8f, UnityEngine.Random.value)
                        : GhostCombatPolicy.RingDistance(UnityEngine.Random.value);
                    Vector3 bearing = UnityEngine.Quaternion.Euler(0f, angle, 0f) * forward;
                    bool bearingHaveNavMeshHit = NavMesh.SamplePosition(target + bearing * distance, out NavMeshHit hit, LiftEntrySampleMeters, agent.areaMask);
                    // Only the horizontal distance is checked against the ring; the height
                    // difference is passed separately.
                    Vector3 flat = hit.position - target; flat.y = 0f;
                    // A candidate must also be within 24 m of the body and actually fall in the
                    // wanted tier when measured from the landed NavMesh point.
                    if (!GhostCombatPolicy.FloorRingCandidateValid(flat.magnitude, bearingHaveNavMeshHit, hit.position.y - target.y) ||
                        Vector3.Distance(hit.position, refused) < 3f || Vector3.Distance(hit.position, transform.position) > 24f ||
                        (byte)GhostCombatPolicy.FaceTierOf(GhostViewAngle(hit.position)) != want) continue;
                    if (revealOnly && !GhostRevealCandidate(hit.position)) continue;
                    if (!GhostRingLandingValid(hit.position, target, kind, out Vector3 surface) ||
                        !GhostExitHasContinuation(hit.position, target)) continue;
                    // Each surface kind gets three consecutive slots, one per tier. A later
                    // success in the same tier would overwrite its slot, but the break below stops
                    // after the first.
                    _ghostExitOptions[(int)kind * 3 + want] = new GhostPlan
                    {
                        Pattern = pattern, Rear = want == 0, PlannedTier = (FaceTier)(byte)want, Reveal = revealOnly,
                        Wall = new WallPlan { Landing = hit.position, Exit = surface, ExitNormal = kind == ConcealSurface.Floor ? Vector3.up : Vector3.down, Target = target, TargetId = targetPlayer.playerClientId }
                    };
                    foundMask |= 1 << want;
                    break;
                }
            }
        }
        return foundMask;
    }

    /// <summary>
    /// Needs a clear line to the target at probe height, full floor support, and a safe arrival.
    /// For a ceiling, the exit is where TryGhostCeiling lands. For a floor, the exit is the
    /// supported floor point, which must also be clear below.
    /// </summary>
    private bool GhostRingLandingValid(Vector3 landing, Vector3 target, ConcealSurface kind, out Vector3 surface)
    {
        surface = landing;
        if (Physics.Linecast(landing + Vector3.up * LungeDoorProbeHeight, target + Vector3.up * LungeDoorProbeHeight,
            GeometryMask, QueryTriggerInteraction.Ignore) || !GhostFloorSurface(landing, out Vector3 floor) || !ArrivalIsSafe(landing, 1.6f, false)) return false;
        if (kind == ConcealSurface.Ceiling) return TryGhostCeiling(landing, out surface);
        surface = floor; return GhostBelowFloorClear(floor);
    }

    // Re-audit a committed vertical exit against the current target position.
    private bool GhostVerticalExitValid(GhostPlan plan)
    {
        // The plan is void if the target changed player or is no longer eligible.
        if (!WallTargetEligible(targetPlayer) || targetPlayer.playerClientId != plan.Wall.TargetId) return false;
        Vector3 target = GhostTargetPosition;
        Vector3 flat = plan.Wall.Landing - target; flat.y = 0f;
        // Repeats the ring checks against where the target is now. The recomputed exit must lie
        // within DirectorSampleSeconds of the stored exit.
        if (!GhostCombatPolicy.FloorRingCandidateValid(flat.magnitude, true, plan.Wall.Landing.y - target.y) ||
            !GhostRingLandingValid(plan.Wall.Landing, target, GhostSurfaceKind(plan.Wall.ExitNormal), out Vector3 surface) ||
            Vector3.Distance(surface, plan.Wall.Exit) > DirectorSampleSeconds) return false;
        _ghostRouteQueries = 0;
        return GhostExitHasContinuation(plan.Wall.Landing, target);
    }

    // Floor support read under the body footprint; the out param is the first
    // probe's hit point.
    private bool GhostFloorSurface(Vector3 landing, out Vector3 surface)
    {
        // Each footprint probe is a unit offset scaled by the body radius. It casts 1 m down from
        // 0.5 m above, so it must hit within 0.35 m of the landing height on ground at least as
        // flat as DoorwayLandingReach. Every later probe must sit within 0.12 m of the first hit.
        // For example, first hit at 0.00 and another at 0.15 is rejected as a step.
        surface = landing;
        if (!TryGhostFloor(landing, out Vector3 front)) return false;
        GetPhaseBodyDimensions(out float radius, out _);
        for (int i = 0; i < FloorSupportProbes.Length; i++)
        {
            Vector3 probe = FloorSupportProbes[i] * radius;
            if (!Physics.Raycast(landing + probe + Vector3.up * 0.5f, Vector3.down,
                out RaycastHit support, 1f, GhostEmergenceFloorMask, QueryTriggerInteraction.Ignore)
                || support.normal.y < DoorwayLandingReach || Mathf.Abs(support.point.y - landing.y) > 0.35f) return false;
            if (i == 0) surface = support.point;
            else if (Mathf.Abs(support.point.y - surface.y) > 0.12f) return false;
        }
        return true;
    }

    // Flat view heading of the player, falling back to the body forward.
    private Vector3 GhostViewForward(GameNetcodeStuff.PlayerControllerB player)
    {
        Vector3 forward = player.gameplayCamera != null
            ? player.gameplayCamera.transform.forward : player.transform.forward;
        forward.y = 0f;
        // A view almost straight up or down flattens to a near-zero vector. The body forward is
        // returned in that case, without flattening.
        return forward.sqrMagnitude > JawClosedOpenness
            ? forward.normalized : player.transform.forward;
    }

    // Angle of a point off the target player's view heading.
    private float GhostViewAngle(Vector3 point)
    {
        Vector3 direction = point - targetPlayer.transform.position; direction.y = 0f;
        // Vector3.Angle is unsigned (0 to 180), so points mirrored left and right of the heading
        // give the same angle and tier.
        return Vector3.Angle(GhostViewForward(targetPlayer), direction);
    }

    private void DescribeGhostView(Vector3 point, out float angle, out bool visible, out bool rear)
    {
        angle = GhostViewAngle(point); rear = GhostCombatPolicy.FaceTierOf(angle) == FaceTier.Rear;
        GhostPointVisibility(targetPlayer, point, 0f, out bool head, out bool feet);
        // A point counts as visible only when both the head and feet checks see it.
        visible = head && feet;
    }

    /// <summary>
    /// Same wall means within 2.8 m with normals less than roughly 45 degrees apart (dot above
    /// 0.7).
    /// </summary>
    private bool SameGhostWall(Vector3 a, Vector3 na, Vector3 b, Vector3 nb) =>
        Vector3.Distance(a, b) < 2.8f && Vector3.Dot(na, nb) > 0.7f;

    /// <summary>
    /// Adds 12 for every remembered wall used in the last 20 seconds that matches. Two matches add
    /// 24, which outweighs the angle and distance terms of a typical score.
    /// </summary>
    private float RecentGhostWallPenalty(GhostSurface surface)
    {
        float penalty = 0f;
        for (int i = 0; i < _ghostRecentCount; i++)
            if (Time.time - _ghostRecentTimes[i] < 20f &&
                SameGhostWall(surface.Point, surface.Normal, _ghostRecentWalls[i], _ghostRecentNormals[i])) penalty += 12f;
        return penalty;
    }

    private void RememberGhostWall(Vector3 point, Vector3 normal)
    {
        // Normals with near-zero length are not remembered.
        if (normal.sqrMagnitude < 0.5f) return;
        _ghostRecentWalls[_ghostRecentIndex] = point;
        _ghostRecentNormals[_ghostRecentIndex] = normal;
        _ghostRecentTimes[_ghostRecentIndex] = Time.time;
        // Circular write: once the buffer is full, the oldest entry is overwritten and the count
        // stays at capacity.
        _ghostRecentIndex = (_ghostRecentIndex + 1) % _ghostRecentWalls.Length;
        _ghostRecentCount = Math.Min(_ghostRecentCount + 1, _ghostRecentWalls.Length);
    }

    private bool TryGhostSurface(RaycastHit hit, Vector3 target, out GhostSurface surface)
    {
        surface = default;
        // Only near-vertical hits count as walls. A normal with a vertical part above 0.35 is a
        // floor, ceiling or slope.
        if (Mathf.Abs(hit.normal.y) > 0.35f) return false;
        Vector3 point = hit.point - Vector3.up * PhaseChestHeight;
        GetPhaseBodyDimensions(out float radius, out _);
        // The landing is sampled just out from the wall, along its normal. It must end up at least
        // 0.7 radius in front of the wall, within 12 m and 6 m of height from the target, on
        // floor, and safe to arrive at.
        if (!NavMesh.SamplePosition(point + hit.normal * (radius + GhostYawPublishSeconds),
            out NavMeshHit sample, 0.65f, agent.areaMask)
            || Vector3.Dot(sample.position - point, hit.normal) < radius * 0.7f
            || Vector3.Distance(sample.position, target) > 12f
            || Mathf.Abs(sample.position.y - target.y) > 6f
            || !TryGhostFloor(sample.position, out _)
            || !ArrivalIsSafe(sample.position, 1.25f, false))
            return false;
        // Casting back from the landing toward the wall must hit within 0.8 m of the original
        // point. This confirms the landing faces the same wall.
        if (!TryFindPhaseSurface(sample.position + Vector3.up * PhaseChestHeight, -hit.normal,
            3f, out RaycastHit rear)
            || Vector3.Distance(rear.point - Vector3.up * PhaseChestHeight, point) > 0.8f) return false;
        Vector3 declared = target - sample.position;
        // Any phase surface between the landing and the target rejects the wall, because the body
        // must have a clear line after emerging.
        if (TryFindPhaseSurface(sample.position + Vector3.up * PhaseChestHeight, declared.normalized,
            declared.magnitude, out _)) return false;
        surface = new GhostSurface
        {
            Point = point, Normal = hit.normal, Landing = sample.position,
            ViewAngle = GhostViewAngle(sample.position),
            Rear = GhostCombatPolicy.FaceTierOf(GhostViewAngle(sample.position)) == FaceTier.Rear
        };
        // Lower is better. It favours a view angle near 50 degrees and a landing 3.3 m from the
        // target. For example, 90 degrees at 5.3 m gives 40*0.035 + 2*0.45 = 2.3, plus any
        // recent-wall penalty.
        surface.Score = Mathf.Abs(surface.ViewAngle - 50f) * 0.035f +
            Mathf.Abs(declared.magnitude - 3.3f) * 0.45f + RecentGhostWallPenalty(surface);
        return true;
    }

    private void CollectGhostSurfaces()
    {
        BeginGhostSurfaces();
        for (int ring = 0; ring < 3; ring++) CollectGhostSurfaceRing(ring);
        FinishGhostSurfaces();
    }

    private void BeginGhostSurfaces()
    {
        _ghostSurfaces.Clear();
        _ghostSurfaceTarget = GhostTargetPosition;
        _ghostSurfaceForward = GhostViewForward(targetPlayer);
        // The target is snapped down to the floor when one is found, so all rings are cast from
        // floor-based heights.
        if (TryGhostFloor(_ghostSurfaceTarget, out Vector3 targetFloor)) _ghostSurfaceTarget = targetFloor;
    }

    private void CollectGhostSurfaceRing(int ring)
    {
        // The list is capped at 48 surfaces across all three rings.
        if (_ghostSurfaces.Count >= 48) return;
        Vector3 target = _ghostSurfaceTarget;
        Vector3 forward = _ghostSurfaceForward;
        // Ring 0 is centred on the target, ring 1 is 1.5 m ahead along the view, and ring 2 is 1.5
        // m behind.
        Vector3 center = target + (ring == 1 ? forward * 1.5f : ring == 2 ? -forward * 1.5f : Vector3.zero);
        // Rings 1 and 2 are skipped when geometry blocks the line from the target to their centre,
        // so no ring is scanned from behind a wall.
        if (ring > 0 && Physics.Linecast(target + Vector3.up * PhaseChestHeight,
            center + Vector3.up * PhaseChestHeight, GeometryMask, QueryTriggerInteraction.Ignore)) return;
        for (int i = 0; i < 24 && _ghostSurfaces.Count < 48; i++)
        {
            // Each ring has 24 rays 15 degrees apart. The ring*5 degree offset makes the three
            // rings fill in between each other.
            Vector3 direction = Quaternion.Euler(0f, i * 15f + ring * 5f, 0f) * forward;
            if (!TryFindPhaseSurface(center + Vector3.up * PhaseChestHeight, direction,
                12f, out RaycastHit hit) || !TryGhostSurface(hit, target, out GhostSurface surface)) continue;
            bool duplicate = false;
            // A new hit is a duplicate when it is within ScrapThrowAimHeight of an earlier one
            // with nearly the same normal (dot above 0.8). The earlier one is kept.
            foreach (GhostSurface existing in _ghostSurfaces)
                if (Vector3.Distance(existing.Point, surface.Point) < ScrapThrowAimHeight && Vector3.Dot(existing.Normal, surface.Normal) > 0.8f)
                { duplicate = true; break; }
            if (!duplicate) _ghostSurfaces.Add(surface);
        }
    }

    /// <summary>
    /// Ascending sort, so the best score comes first. Callers that take the first N take the N
    /// best.
    /// </summary>
    private void FinishGhostSurfaces() => _ghostSurfaces.Sort((a, b) => a.Score.CompareTo(b.Score));

    // Capsule sweep of the body from one point to another, ignoring own colliders
    // and, unless requested, players.
    private bool GhostBodySweepClear(Vector3 from, Vector3 to, bool includePlayers)
    {
        GetPhaseBodyDimensions(out float radius, out float height);
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 1e-5f) return true;
        // The capsule runs from just above the feet to just below the head. It is shrunk by
        // DiveCrossFadeSeconds on each side, with a radius never under 0.1.
        int hitCount = Physics.CapsuleCastNonAlloc(
            from + Vector3.up * (radius + DiveCrossFadeSeconds),
            from + Vector3.up * Mathf.Max(radius + DiveCrossFadeSeconds, height - radius - DiveCrossFadeSeconds),
            Mathf.Max(0.1f, radius - DiveCrossFadeSeconds), delta.normalized, _ghostMoveHits, delta.magnitude,
            GhostPhysicalMask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so it counts as blocked rather than clear.
        if (hitCount == _ghostMoveHits.Length) { _ghostRouteFailure = "capsule hit buffer full"; return false; }
        for (int i = 0; i < hitCount; i++)
        {
            Collider collider = _ghostMoveHits[i].collider;
            if (collider == null || collider.transform.IsChildOf(transform)) continue;
            if (!includePlayers && (ResolveColliderOwner(collider) & ColliderOwner.Player) != 0) continue;
            _ghostRouteFailure = $"capsule blocker={collider.name}, layer={LayerMask.LayerToName(collider.gameObject.layer)}, parent={collider.transform.parent?.name}";
            return false;
        }
        return true;
    }

    private bool GhostRoomSegmentClear(Vector3 from, Vector3 to, bool throughPlayers = false)
    {
        // Segments are limited to 0.8 m of rise and 18 m of length. NavMesh.Raycast returns true
        // when the NavMesh edge blocks the line.
        if (Mathf.Abs(from.y - to.y) > 0.8f || Vector3.Distance(from, to) > 18f) { _ghostRouteFailure = "solid distance/floor bound"; return false; }
        if (NavMesh.Raycast(from, to, out NavMeshHit navigation, agent.areaMask)) { _ghostRouteFailure = "solid NavMesh obstruction"; return false; }
        if (!GhostBodySweepClear(from, to, false)) return false;
        // Samples at LiftEntrySampleMeters spacing, including both ends. For example, a 5 m
        // segment with a 1 m step gives 6 samples. With throughPlayers set, each sample uses the
        // lunge arrival check instead of the safe-arrival check.
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / LiftEntrySampleMeters);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 sample = Vector3.Lerp(from, to, steps == 0 ? 0f : i / (float)steps);
            if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, 0.3f, agent.areaMask)
                || Mathf.Abs(hit.position.y - sample.y) > GhostYawPublishSeconds
                || (throughPlayers ? LungeArrivalFailure(hit.position) != null : !ArrivalIsSafe(hit.position, 0f, false)))
            { _ghostRouteFailure = "solid floor support/occupancy"; return false; }
        }
        return true;
    }

    private WallPlan GhostWallPlan(GhostSurface surface) => new()
    {
        Landing = surface.Landing, Exit = surface.Point, ExitNormal = surface.Normal,
        Target = GhostTargetPosition, TargetId = targetPlayer.playerClientId
    };
    /// <summary>
    /// Pass midpoints are sampled in front of the target at each offset and lateral pair. Each
    /// midpoint is paired with an entry and an exit from the 12 best surfaces.
    /// </summary>
    private bool TryGhostPass(out GhostPlan plan, GhostSurface? committedEntry, int tiers, bool revealOnly = false)
    {
        plan = default; Vector3 forward = GhostViewForward(targetPlayer);
        Vector3 lateral = Vector3.Cross(Vector3.up, forward), target = GhostTargetPosition;
        GetPhaseBodyDimensions(out float bodyRadius, out float bodyHeight);
        int midpointCount = 0;
        foreach (float offset in GhostPassOffsets)
            foreach (float side in GhostPassLaterals)
            {
                if (!NavMesh.SamplePosition(target + forward * Mathf.Max(offset, bodyRadius + ArmPreferredForward) + lateral * side,
                    out NavMeshHit hit, 0.65f, agent.areaMask) || !ArrivalIsSafe(hit.position, 1.25f, false)) continue;
                _ghostPassMidpoints[midpointCount] = hit.position; _ghostPassMidpointOffsets[midpointCount++] = offset;
            }
        int ranked = Math.Min(12, _ghostSurfaces.Count), pairings = 0;
        for (int mp = 0; mp < midpointCount; mp++)
            for (int a = 0; a < ranked; a++)
            {
                GhostSurface entry = _ghostSurfaces[a];
                float entrySide = Vector3.Dot(entry.Landing - target, lateral);
                // The entry tier must be allowed by the mask bits 1 and 2 only, so tier 0 is never
                // an entry. The entry must also sit at least DoorwayLandingReach off the view
                // line, and must not be the committed entry's wall.
                if ((tiers & 0b110 & (1 << (int)GhostCombatPolicy.FaceTierOf(entry.ViewAngle))) == 0 || Mathf.Abs(entrySide) < DoorwayLandingReach ||
                    (committedEntry.HasValue && SameGhostWall(entry.Point, entry.Normal, committedEntry.Value.Point, committedEntry.Value.Normal)) ||
                    (revealOnly && !GhostRevealCandidate(entry.Landing))) continue;
                for (int b = 0; b < ranked; b++)
                {
                    GhostSurface exit = _ghostSurfaces[b]; float exitSide = Vector3.Dot(exit.Landing - target, lateral);
                    // The exit must not be rear and must be on the opposite side. The side product
                    // must be below -0.8, so 1.0 and -1.0 pass while 0.5 and -1.0 fail. It must
                    // also face a different way and be at least 3.2 m from the entry.
                    if (exit.Rear || entrySide * exitSide >= -0.8f || Vector3.Dot(entry.Normal, exit.Normal) > 0.35f ||
                        SameGhostWall(entry.Point, entry.Normal, exit.Point, exit.Normal) || Vector3.Distance(entry.Point, exit.Point) < 3.2f) continue;
                    _ghostPassScores[pairings] = entry.Score + exit.Score * 0.4f +
                        _ghostPassMidpointOffsets[mp] + Vector3.Distance(entry.Landing, exit.Landing) * 0.1f;
                    // Packs the three indices in base 12. For example, mp=2, a=3, b=5 gives 329,
                    // which decodes below as b=329%12=5, a=(329/12)%12=3 and mp=329/144=2.
                    _ghostPassPairings[pairings++] = (mp * 12 + a) * 12 + b;
                }
            }
        // The scores and packed pairings are sorted together, best first.
        Array.Sort(_ghostPassScores, _ghostPassPairings, 0, pairings);
        int attempts = Math.Min(24, pairings);
        // Checks at most 24 pairings per call, starting at _ghostPassProbeOffset and wrapping. A
        // plan needs local routes of at most 18 m from entry to pass point to departure, an
        // attached entry, and a reserved return.
        for (int shown = 0; shown < attempts; shown++)
        {
            int candidate = _ghostPassPairings[(_ghostPassProbeOffset + shown) % pairings];
            GhostPlan choice = new()
            {
                Pattern = GhostPattern.WallPass, Wall = GhostWallPlan(_ghostSurfaces[(candidate / 12) % 12]),
                Departure = _ghostSurfaces[candidate % 12],
                PassPoint = _ghostPassMidpoints[candidate / (12 * 12)],
            };
            if (TryGhostLocalRoute(choice.Wall.Landing, choice.PassPoint, 18f, out _) &&
                TryGhostLocalRoute(choice.PassPoint, choice.Departure.Landing, 18f, out _) &&
                AttachGhostEntry(ref choice, committedEntry) &&
                TryReservePassReturn(ref choice))
            {
                choice.PlannedTier = GhostExitTier(choice); choice.Reveal = revealOnly; plan = choice;
                _ghostPassProbeOffset = 0; return true;
            }
        }
        // When untried pairings remain, the next call resumes after this batch. Otherwise the
        // window resets to the start.
        if (pairings > attempts) { _ghostPassProbeOffset = (_ghostPassProbeOffset + attempts) % pairings; _ghostRouteFailure = "pending: more wall-pass candidates"; }
        else _ghostPassProbeOffset = 0;
        return false;
    }

    private bool TryGhostReturn(GhostPattern pattern, out GhostPlan plan, GhostSurface? committedEntry)
    {
        plan = default;
        // Reveal tier first, then all tiers.
        int found = GhostRevealDue ? CollectGhostWallExits(pattern, committedEntry, 6, revealOnly: true) : 0;
        if (found == 0)
        {
            if (GhostRevealDue) LogGhost("reveal tier: no candidate");
            _ghostRouteQueries = 0;
            found = CollectGhostWallExits(pattern, committedEntry, 7);
        }
        if (!PickGhostExitTier(found, out FaceTier tier)) return false;
        plan = GhostExitOption(ConcealSurface.Wall, tier);
        return true;
    }
    /// <summary>
    /// Uses the same two-pass tier scheme as the ring search. The surfaces are score-sorted, so the
    /// first accepted surface per tier is the best-scored one. The plan is stored at the tier index
    /// alone. Scanning stops once every pending tier is filled.
    /// </summary>
    private int CollectGhostWallExits(GhostPattern pattern, GhostSurface? committedEntry, int tiers, bool revealOnly = false)
    {
        int foundMask = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            int pending = pass == 0 ? tiers & 0b011 : foundMask == 0 ? tiers & 0b100 : 0;
            if (pending == 0) continue;
            foreach (GhostSurface surface in _ghostSurfaces)
            {
                int tier = (int)GhostCombatPolicy.FaceTierOf(surface.ViewAngle), tierMask = 1 << tier;
                if ((pending & tierMask) == 0 || (foundMask & tierMask) != 0 || Vector3.Distance(surface.Point, transform.position) > 24f ||
                    (committedEntry.HasValue && SameGhostWall(surface.Point, surface.Normal, committedEntry.Value.Point, committedEntry.Value.Normal)) ||
                    (revealOnly && !GhostRevealCandidate(surface.Landing)) || !GhostExitHasContinuation(surface.Landing,
                    GhostTargetPosition)) continue;
                GhostPlan option = new()
                    { Pattern = pattern, Wall = GhostWallPlan(surface), Rear = surface.Rear, PlannedTier = (FaceTier)(byte)tier, Reveal = revealOnly };
                if (!AttachGhostEntry(ref option, committedEntry)) continue;
                _ghostExitOptions[tier] = option; foundMask |= tierMask;
                if ((foundMask & pending) == pending) break;
            }
        }
        return foundMask;
    }

    /// <summary>
    /// Converts mask bits 0, 1 and 2 into availability flags for the weighted random tier draw.
    /// </summary>
    private bool PickGhostExitTier(int found, out FaceTier tier) => GhostCombatPolicy.PickFaceTier(
        (found & 0b001) != 0, (found & 0b010) != 0, (found & 0b100) != 0,
        UnityEngine.Random.value, out tier);
}
