using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;
using ZENRIRIXCompany.Facility.Interior.Placement;

namespace SydeRio.Broadcast;

/// <summary>One rung of the placement ladder: the minimum entrance path distance, the minimum player distance and the clear ring around the body.</summary>
internal readonly struct TvLadderStep
{
    public readonly float MinEntranceDistance;
    public readonly float MinPlayerDistance;
    public readonly float Ring;

    public TvLadderStep(float minEntranceDistance, float minPlayerDistance, float ring)
    {
        MinEntranceDistance = minEntranceDistance;
        MinPlayerDistance = minPlayerDistance;
        Ring = ring;
    }
}

/// <summary>Finds the dungeon spot for one Locust TV: the placement service builds plans (<see cref="InteriorPlacementRequest.JudgeTileByFloor"/>),
/// <see cref="TvPlacementRules"/> decides whether a plan's spot is acceptable, and the shared reservation is taken only once a plan is accepted.<para/>
/// The search walks down the configured ladder one rung at a time and restarts from the top after a pause while players turned tiles down.
/// <see cref="Tick"/> spends at most about <see cref="FrameBudgetMs"/> ms of each frame.</summary>
internal sealed class TvPlacementJob : IDisposable
{
    private const string Label = "LocustTV";

    /// <summary>Eye height used when a player has no eye transform and for the doorway perspective point.</summary>
    private const float PlayerEyeHeight = 2.36f;

    /// <summary>How far into the room from the doorway's position the doorway perspective point sits (at most half the distance to the spot).</summary>
    private const float DoorwayInset = 1f;

    private const float FloorGap = 0.05f;

    /// <summary>Top of the ring's box above the floor.</summary>
    private const float RingTop = 2f;

    /// <summary>Thin slab left between the floor and the probe boxes.</summary>
    private const float ProbeSlab = 0.05f;

    /// <summary>Every layer.</summary>
    private const int AllLayers = -1;

    /// <summary>Layer 21, probed for hazard triggers inside the ring.</summary>
    private const int MapHazardsMask = 1 << 21;

    /// <summary>How long one Tick gets before it has to return.</summary>
    private const double FrameBudgetMs = 3.0;

    // The TV body in local space.
    private static readonly Vector3 BodyCentre = new(0f, 0.622079980f, 0.038399999f);
    private static readonly Vector3 BodySize = new(1.105919962f, 1.250559950f, 0.776959956f);

    /// <summary>Five screen points for the doorway line test.</summary>
    private static readonly Vector3[] ScreenPoints =
    {
        new(0.140160f, 0.380800f, 0.384f),
        new(-0.163840011f, 0.076800005f, 0.384f),
        new(0.444159985f, 0.076800005f, 0.384f),
        new(-0.163840011f, 0.684799972f, 0.384f),
        new(0.444159985f, 0.684799972f, 0.384f),
    };

    /// <summary>Free height the spot needs above the floor.</summary>
    private static readonly float RequiredHeadroom = TvPlacementRules.RequiredHeadroom(3.492f);

    private static readonly Collider[] Hits = new Collider[1];
    private static readonly List<Component> Components = new();

    private readonly string _origin;
    private readonly TvLadderStep[] _ladder;
    private readonly InteriorPlacementRequest _request;
    private readonly Func<bool> _shouldYield;
    private readonly Action<bool, InteriorPlacementPlan> _onPlan;
    private readonly string _ladderText;

    private TvPlacementStatus _status;
    private IEnumerator _build;
    private InteriorPlacementPlan _plan;
    private bool _sweeping;
    private double _retryAt;
    private readonly List<Tile> _excluded = new();
    private readonly List<KeyValuePair<Tile, TvSpotVerdict>> _rejected = new();
    private readonly Stopwatch _frame = new();
    private readonly int[] _rejects = new int[8];
    private readonly HashSet<Tile> _offered = new();
    private readonly HashSet<Tile> _ceilingOnly = new();
    private readonly HashSet<Tile> _passed = new();
    private int _step;
    private int _stepsLogged;
    private int _sweeps;
    private int _sweepOffers;
    private int _sweepPlayerRejects;
    private int _plans;
    private int _conflicts;
    private double _startedAt = double.NaN;
    private double _worstMs;
    private FixtureReservationHandle _reservation;
    private TvPose _pose;
    private string _accepted;
    private bool _deadline;
    private string _cause;
    private string _lastReject;

    /// <summary>Where to look: a picked position with no preferred tile, or a spawn position whose tile becomes the preferred tile of the search.</summary>
    internal TvPlacementJob(Vector3 spawnPosition, bool fromPick)
    {
        var config = Plugin.ModConfig;
        var here = fromPick ? null : FindTile(spawnPosition);
        var at = FormattableString.Invariant($"({spawnPosition.x:0.0}, {spawnPosition.y:0.0}, {spawnPosition.z:0.0})");
        _origin = fromPick ? $"pick at {at}: no preferred tile" : $"spawn {at} in '{(here != null ? here.name : "no tile")}'";

        _ladder = TvPlacementRules.Ladder(config.MinEntranceDistance.Value, config.MinPlayerDistance.Value, config.ClearRadius.Value);
        _request = new InteriorPlacementRequest
        {
            Role = InteriorPlacementRole.ConsoleScreen,
            Footprint = FixtureFootprint.FreeStanding(BodySize.x, BodySize.y, BodySize.z),
            AllowEntranceRoom = false,
            JudgeTileByFloor = true,
            PreferredTile = here,
            ExcludedTiles = _excluded,
            DebugLabel = Label,
        };
        // The build checks this between queries, so one Tick costs about FrameBudgetMs plus a
        // single query.
        _shouldYield = () => _frame.Elapsed.TotalMilliseconds >= FrameBudgetMs;
        // A failed build leaves _plan null, which Advance reads as "no more candidates at this
        // rung".
        _onPlan = (found, plan) => _plan = found ? plan : null;

        var minEntrance = new string[_ladder.Length];
        var minPlayers = new string[_ladder.Length];
        var rings = new string[_ladder.Length];
        for (var i = 0; i < _ladder.Length; i++)
        {
            minEntrance[i] = FormattableString.Invariant($"{_ladder[i].MinEntranceDistance:0.#}");
            minPlayers[i] = FormattableString.Invariant($"{_ladder[i].MinPlayerDistance:0.#}");
            rings[i] = FormattableString.Invariant($"{_ladder[i].Ring:0.00}");
        }
        _ladderText = FormattableString.Invariant($"ladder entrance >= {string.Join("/", minEntrance)} m, players >= {string.Join("/", minPlayers)} m, ring {string.Join("/", rings)} m");
    }

    internal TvPose Pose => _pose;

    internal string Summary
    {
        get
        {
            var ceiling = FormattableString.Invariant($"ceiling rule (headroom {RequiredHeadroom:0.00} m): tiles offered {_offered.Count}, passed all but it {_ceilingOnly.Count}, passed with it {_passed.Count}, TV placed {(_status == TvPlacementStatus.Placed ? "yes" : "no")}");
            var totals = FormattableString.Invariant($"plans {_plans}, sweeps {_sweeps}, worst single Tick {_worstMs:0.00} ms");
            if (_status == TvPlacementStatus.Placed)
            {
                return $"{_origin}; {_accepted}; own checks rejected before it: {TvPlacementRules.RejectList(_rejects, _conflicts)}; {ceiling}; {totals}";
            }
            var reason = TvPlacementRules.GiveUpReason(_deadline, _sweeps, _offered.Count, _rejects, _conflicts, _lastReject);
            return $"{_origin}; gave up: {(_cause != null ? $"{_cause}; " : string.Empty)}{reason}; {_ladderText}; {ceiling}; {totals}";
        }
    }

    /// <summary>Advances the search within this frame's budget and returns the job's status; an exception ends the search.</summary>
    internal TvPlacementStatus Tick(double now)
    {
        if (_status != TvPlacementStatus.Pending)
        {
            return _status;
        }
        _frame.Restart();
        try
        {
            Advance(now);
        }
        catch (Exception exception)
        {
            GiveUp(deadline: false, cause: $"{exception.GetType().Name}: {exception.Message}");
        }
        _worstMs = Math.Max(_worstMs, _frame.Elapsed.TotalMilliseconds);
        return _status;
    }

    public void Dispose()
    {
        EndBuild();
        if (_reservation.IsValid)
        {
            FixtureReservationRegistry.Release(_reservation);
        }
        _reservation = default;
        if (_status == TvPlacementStatus.Pending)
        {
            GiveUp(deadline: false, cause: "disposed before a spot was found");
        }
    }

    private void Advance(double now)
    {
        // NaN marks "not started", so the first Tick that runs sets the clock that the deadline
        // and Outcome measure from.
        if (double.IsNaN(_startedAt))
        {
            _startedAt = now;
        }
        // TickStep decides from the start time and the retry time whether this Tick searches,
        // waits for a retry or has run out of time.
        var tickStep = TvPlacementRules.TickStep(_startedAt, now, _sweeping, _retryAt);
        if (tickStep == TvTickStep.GiveUp)
        {
            GiveUp(deadline: true, cause: null);
        }
        // Waiting, and the deadline just reached by GiveUp above, both end the Tick here without
        // touching the build.
        if (tickStep != TvTickStep.Search)
        {
            return;
        }

        if (!_sweeping)
        {
            BeginSweep();
        }
        while (_frame.Elapsed.TotalMilliseconds < FrameBudgetMs)
        {
            if (_build == null)
            {
                // Cleared before each build so that a plan from an earlier build can never be
                // judged again.
                _plan = null;
                ++_plans;
                _build = InteriorPlacementService.TryBuildPlanBudgeted(_request, _onPlan, _shouldYield);
            }
            if (_build.MoveNext())
            {
                // Leave at once after any yield: the slice is used up, and the next Tick resumes
                // the same enumerator where it stopped.
                return; // every yield is a query's boundary, and this call's whole slice is gone
            }
            _build = null;
            // A finished build with no plan, or a plan with no tile, means this rung has no
            // candidates left, so the search drops a rung or ends the sweep.
            if (_plan == null || _plan.Pose.Tile == null)
            {
                if (Relax(now))
                {
                    continue;
                }
                return;
            }
            // A rejected tile is already in _excluded, so the loop starts a fresh build that can
            // no longer offer it.
            if (TryAccept(_plan, now))
            {
                return;
            }
        }
    }

    /// <summary>Each sweep starts at the top of the ladder with no excluded tiles.</summary>
    private void BeginSweep()
    {
        _sweeping = true;
        ++_sweeps;
        _sweepOffers = _sweepPlayerRejects = 0;
        _step = 0;
        _excluded.Clear();
        _rejected.Clear();
        UseStep();
    }

    /// <summary>Falls one rung and re-offers the rejected tiles whose verdict the loosened rung turns around (<see cref="TvPlacementRules.Relaxes"/>).
    /// At the bottom of the ladder the sweep ends: it is retried after a pause when <see cref="TvPlacementRules.ShouldRetry"/> allows, otherwise the search gives up.</summary>
    /// <returns>Whether another rung started; false when this Tick should return.</returns>
    private bool Relax(double now)
    {
        if (_step + 1 < _ladder.Length)
        {
            ++_step;
            // Walks backwards so that RemoveAt leaves the indices still to be visited unchanged.
            for (var index = _rejected.Count - 1; index >= 0; --index)
            {
                // Only rejections that the looser rung could reverse are offered again; the rest
                // stay excluded for this sweep.
                if (TvPlacementRules.Relaxes(_rejected[index].Value, _ladder[_step - 1], _ladder[_step]))
                {
                    _excluded.Remove(_rejected[index].Key);
                    _rejected.RemoveAt(index);
                }
            }
            UseStep();
            return true;
        }

        // The sweep is over, so the next Tick that searches starts a new one from the top rung.
        _sweeping = false;
        // A new sweep is only worth it when players were part of the reason tiles failed; a sweep
        // with nothing player dependent would find the same result again.
        if (!TvPlacementRules.ShouldRetry(_sweepOffers, _sweepPlayerRejects))
        {
            GiveUp(deadline: false, cause: null);
            return false;
        }
        // The retry pause is 5 s; the 90 s named in the log is how long the clock allows in all.
        _retryAt = now + 5d;
        // Logged only after the first sweep, so retries do not repeat the message.
        if (_sweeps == 1)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"Locust TV placement: players turned down at least one offered tile, retrying every {5d:0} s for up to {90d:0} s"));
        }
        return false;
    }

    /// <summary>Copies the current rung into the request and logs each rung the first time it is reached.</summary>
    private void UseStep()
    {
        var attempt = _ladder[_step];
        _request.MinEntranceDistance = attempt.MinEntranceDistance;
        _request.FreeStandingClearanceRadiusMeters = attempt.Ring;
        // _stepsLogged holds the deepest rung logged so far, so later sweeps that come back to
        // rungs already reached stay quiet.
        if (_step >= _stepsLogged)
        {
            _stepsLogged = _step + 1;
            Plugin.Log.LogInfo(FormattableString.Invariant($"Locust TV placement step {_step + 1}/{_ladder.Length}: entrance path >= {attempt.MinEntranceDistance:0.#} m, players >= {attempt.MinPlayerDistance:0.#} m, ring {attempt.Ring:0.00} m; {_origin}"));
        }
    }

    /// <summary>Decides this plan's verdict and returns whether the job is over; <c>false</c> means the tile was rejected and stays
    /// excluded while the sweep goes on with the next candidate.</summary>
    private bool TryAccept(InteriorPlacementPlan plan, double now)
    {
        var placement = plan.Pose;
        var tile = placement.Tile;
        _offered.Add(tile);
        ++_sweepOffers;

        var attempt = _ladder[_step];
        var staticMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var yaw = placement.Rotation.eulerAngles.y;
        var rotation = Quaternion.Euler(0f, yaw, 0f);
        // Everything after this is measured from the seated floor point, not from the raw nav
        // point.
        var position = SeatOnFloor(placement.Position, staticMask, out var ringBase);
        var objective = IsObjectiveRoom(tile);
        var doorway = FacingDoorway(tile);
        var seesScreen = DoorwaySeesScreen(doorway, position, rotation, out var yawOff, out var blocked);
        var ringClear = RingClear(position, rotation, ringBase, attempt.Ring, out var blocker);
        var headroom = FreeHeight(position, rotation, out var ceilingBlocker);
        var nearest = NearestPlayer(position, rotation, staticMask, out var seen);
        var verdict = TvPlacementRules.Judge(objective, seesScreen, ringClear, headroom, RequiredHeadroom, seen, placement.EntrancePathDistance, nearest, attempt);
        if (verdict == TvSpotVerdict.Accepted)
        {
            _passed.Add(tile);
        }
        else
        {
            // Judging the tile again with full headroom shows whether the ceiling was the only reason it failed.
            var freeHeight = TvPlacementRules.Judge(objective, seesScreen, ringClear, RequiredHeadroom, RequiredHeadroom, seen, placement.EntrancePathDistance, nearest, attempt);
            if (verdict == TvSpotVerdict.CeilingTooLow && freeHeight == TvSpotVerdict.Accepted)
            {
                _ceilingOnly.Add(tile);
            }
        }

        // Outcome can turn even a passing spot into a give up once the time since _startedAt has
        // run past the deadline.
        switch (TvPlacementRules.Outcome(verdict, _startedAt, now))
        {
            case TvPlacementStatus.Placed:
                // The reservation covers the body plus the clear ring on both sides, so with a 0.5
                // m ring the width is 1.106 + 1.0 = 2.106 m.
                var footprint = FixtureFootprint.FreeStanding(BodySize.x + 2f * attempt.Ring, BodySize.y, BodySize.z + 2f * attempt.Ring);
                if (FixtureReservationRegistry.TryReserve(Label, footprint, position, rotation, out _reservation, out var conflict))
                {
                    _pose = new TvPose(position, yaw);
                    _status = TvPlacementStatus.Placed;
                    _accepted = FormattableString.Invariant($"tile '{placement.TileName}' tier {plan.FallbackTier}, entrance path {placement.EntrancePathDistance:0.0} m, step {_step + 1}/{_ladder.Length} (entrance >= {attempt.MinEntranceDistance:0.#} m, players >= {attempt.MinPlayerDistance:0.#} m), ring {attempt.Ring:0.00} m; check 1 doorway '{doorway.name}' sees the whole screen (yaw off {yawOff:0} deg, 0/{ScreenPoints.Length} lines blocked); check 2 ring clear to {RingTop:0.0} m; check 3 no player in sight, nearest {nearest:0.0} m; check 4 not an objective room; check 5 headroom {headroom:0.00} m needs {RequiredHeadroom:0.00} m");
                    return true;
                }
                // A reservation clash rejects the tile without entering _rejected, so no later
                // rung offers it again in this sweep.
                ++_conflicts;
                Reject(tile, $"reservation conflict with '{conflict.ExistingLabel}'");
                return false;
            case TvPlacementStatus.GaveUp:
                GiveUp(deadline: true, cause: null);
                return true;
        }

        // The verdict's byte value indexes _rejects, which holds 8 counters, so each verdict value
        // must stay below 8.
        ++_rejects[(byte)verdict];
        if (TvPlacementRules.IsPlayerDependent(verdict))
        {
            ++_sweepPlayerRejects;
        }
        // Stored with its verdict so that Relax can decide whether a looser rung reverses it.
        _rejected.Add(new KeyValuePair<Tile, TvSpotVerdict>(tile, verdict));
        // The ceiling verdict can only follow a clear ring, so in that case the ceiling blocker is
        // the useful collider to report; otherwise it is the ring blocker.
        Reject(tile, Describe(verdict, plan, doorway, yawOff, blocked, ringClear ? ceilingBlocker : blocker, headroom, nearest, attempt));
        return false;
    }

    /// <summary>Excludes the rejected tile from the candidate pool for the rest of the sweep and logs the reason.</summary>
    private void Reject(Tile tile, string why)
    {
        _excluded.Add(tile);
        _lastReject = $"tile '{tile.name}' {why}";
        Plugin.Log.LogDebug("Locust TV placement: rejected " + _lastReject);
    }

    private static string Describe(TvSpotVerdict verdict, InteriorPlacementPlan plan, Doorway doorway, float yawOff, int blocked, Collider blocker, float headroom, float nearest, TvLadderStep step) => verdict switch
    {
        TvSpotVerdict.ObjectiveRoom => "objective room",
        TvSpotVerdict.DoorwayView => doorway != null ? FormattableString.Invariant($"doorway '{doorway.name}' view: yaw off {yawOff:0} deg, {blocked}/{ScreenPoints.Length} lines blocked") : "no used doorway",
        TvSpotVerdict.Cluttered => FormattableString.Invariant($"ring holds '{blocker.name}' (layer {blocker.gameObject.layer}{(blocker.isTrigger ? ", trigger" : string.Empty)})"),
        TvSpotVerdict.CeilingTooLow => FormattableString.Invariant($"headroom {headroom:0.00} m needs {RequiredHeadroom:0.00} m under '{(blocker != null ? blocker.name : "nothing")}' (layer {(blocker != null ? blocker.gameObject.layer : -1)})"),
        TvSpotVerdict.SeenByPlayer => "a living player has line of sight",
        TvSpotVerdict.TooNearEntrance => FormattableString.Invariant($"entrance path {plan.Pose.EntrancePathDistance:0.0} m (tier {plan.FallbackTier}), needs {step.MinEntranceDistance:0.#} m"),
        _ => FormattableString.Invariant($"nearest player {nearest:0.0} m, needs {step.MinPlayerDistance:0.#} m"),
    };

    private void GiveUp(bool deadline, string cause)
    {
        EndBuild();
        _sweeping = false;
        _status = TvPlacementStatus.GaveUp;
        _deadline = deadline;
        _cause = cause;
    }

    /// <summary>Disposes the running plan build, if any, and forgets it.</summary>
    private void EndBuild()
    {
        (_build as IDisposable)?.Dispose();
        _build = null;
    }

    /// <summary>Drops the nav point onto the static floor found within 0.5 m above and below it; the ring's base is the higher of the nav point and that floor.</summary>
    private static Vector3 SeatOnFloor(Vector3 navPoint, int staticMask, out float ringBase)
    {
        Vector3 floor = navPoint;
        // The ray starts 0.5 m above and runs 1 m, so floors from 0.5 m above to 0.5 m below the
        // nav point are found; if none is hit the nav point is kept.
        if (Physics.Raycast(navPoint + Vector3.up * 0.5f, Vector3.down, out var surface, 1f, staticMask, QueryTriggerInteraction.Ignore))
        {
            floor.y = surface.point.y;
        }
        // The ring box starts from the higher of the two points, so a floor below the nav point
        // does not lower the box into the geometry.
        ringBase = Mathf.Max(navPoint.y, floor.y);
        return floor;
    }

    /// <summary>The tile of the current dungeon whose bounds hold <paramref name="point"/>, or null.</summary>
    private static Tile FindTile(Vector3 point)
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.dungeonGenerator == null || roundManager.dungeonGenerator.Generator == null)
        {
            return null;
        }
        var dungeon = roundManager.dungeonGenerator.Generator.CurrentDungeon;
        if (dungeon == null)
        {
            return null;
        }
        for (var index = 0; index < dungeon.AllTiles.Count; ++index)
        {
            var tile = dungeon.AllTiles[index];
            if (tile != null && tile.Bounds.Contains(point))
            {
                return tile;
            }
        }
        return null;
    }

    /// <summary>Whether the tile is an objective room, by its name (<see cref="TvPlacementRules.IsObjectiveTileName"/>) or by any of its components
    /// (<see cref="TvPlacementRules.IsObjectiveComponent"/>).</summary>
    private static bool IsObjectiveRoom(Tile tile)
    {
        if (TvPlacementRules.IsObjectiveTileName(tile.name))
        {
            return true;
        }
        // Components is a shared static list; it is cleared after use so it keeps no references
        // and the next call starts empty.
        tile.GetComponentsInChildren(true, Components);
        var found = false;
        for (var index = 0; index < Components.Count && !found; ++index)
        {
            found = Components[index] != null && TvPlacementRules.IsObjectiveComponent(Components[index].GetType().FullName);
        }
        Components.Clear();
        return found;
    }

    /// <summary>The used doorway horizontally closest to <paramref name="tile"/>'s center, ignoring doorways at the center itself.</summary>
    private static Doorway FacingDoorway(Tile tile)
    {
        var center = tile.Bounds.center;
        Doorway best = null;
        var bestGap = float.PositiveInfinity;
        for (var index = 0; index < tile.UsedDoorways.Count; ++index)
        {
            var doorway = tile.UsedDoorways[index];
            if (doorway == null)
            {
                continue;
            }
            var away = doorway.transform.position - center;
            away.y = 0f;
            var gap = away.sqrMagnitude; // floor-plane; magnitude stays squared with no sqrt
            // Doorways within 1 cm of the centre, where the squared distance is below 0.0001, have
            // no usable direction and are skipped.
            if (gap >= 0.0001f && gap < bestGap)
            {
                bestGap = gap;
                best = doorway;
            }
        }
        return best;
    }

    /// <summary>Rule 1: from an eye-height point just inside <paramref name="doorway"/>, counts the screen points whose line of sight is blocked and measures how far
    /// the screen's facing is off the doorway; <see cref="TvPlacementRules.SeesScreen"/> decides from both.</summary>
    private static bool DoorwaySeesScreen(Doorway doorway, Vector3 position, Quaternion rotation, out float yawOff, out int blocked)
    {
        yawOff = float.NaN;
        blocked = 0;
        if (doorway == null)
        {
            return false;
        }
        var hole = doorway.transform.position;
        var away = position - hole;
        away.y = 0f;
        var distance = away.magnitude;
        // A spot almost under the doorway has no horizontal direction to normalise, so it fails
        // the view test.
        if (distance < 0.01f)
        {
            return false;
        }
        away /= distance;
        // Measures the angle between the screen's forward and the direction back to the doorway; 0
        // means the screen faces the doorway straight on.
        yawOff = Vector3.Angle(rotation * Vector3.forward, -away);
        // The eye point is inset by at most half the distance to the spot, so for a spot 1.2 m
        // away it sits 0.6 m in, not past the TV.
        var perspective = hole + away * Mathf.Min(DoorwayInset, distance * 0.5f) + Vector3.up * PlayerEyeHeight;
        for (var index = 0; index < ScreenPoints.Length; ++index)
        {
            if (Physics.Linecast(perspective, position + rotation * ScreenPoints[index], AllLayers, QueryTriggerInteraction.Ignore))
            {
                ++blocked;
            }
        }
        return TvPlacementRules.SeesScreen(yawOff, blocked);
    }

    /// <summary>No solid collider, and no trigger on the hazard layer, may overlap the ring's box around the body.</summary>
    private static bool RingClear(Vector3 position, Quaternion rotation, float ringBase, float ring, out Collider blocker)
    {
        var halfExtents = new Vector3(BodySize.x * 0.5f + ring, (RingTop - ProbeSlab) * 0.5f, BodySize.z * 0.5f + ring);
        var center = new Vector3(position.x, ringBase + ProbeSlab + halfExtents.y, position.z) + rotation * new Vector3(0f, 0f, BodyCentre.z);
        // The first query ignores triggers on every layer; the second finds only triggers on the
        // hazard layer.
        var overlaps = Physics.OverlapBoxNonAlloc(center, halfExtents, Hits, rotation, AllLayers, QueryTriggerInteraction.Ignore) > 0
                    || Physics.OverlapBoxNonAlloc(center, halfExtents, Hits, rotation, MapHazardsMask, QueryTriggerInteraction.Collide) > 0;
        blocker = overlaps ? Hits[0] : null;
        // Hits is a shared static buffer, so it is cleared so that the blocker result alone keeps
        // the collider.
        Hits[0] = null;
        return !overlaps;
    }

    /// <summary>How much of <see cref="RequiredHeadroom"/> stands free above the footprint (up to that much). OverlapBox first, because BoxCast never reports
    /// a cast that starts inside a collider; then a thin box is cast upward from the floor to find the nearest surface above.</summary>
    private static float FreeHeight(Vector3 position, Quaternion rotation, out Collider blocker)
    {
        // The box spans the body's width and a 1.024 m depth centred 0.896 m forward, so it tests
        // the space in front of the body rather than the body itself.
        var halfExtents = new Vector3(BodySize.x * 0.5f, (RequiredHeadroom - ProbeSlab) * 0.5f, 0.512f);
        var center = new Vector3(position.x, position.y + ProbeSlab + halfExtents.y, position.z) + rotation * new Vector3(0f, 0f, 0.896f);
        blocker = null;
        if (Physics.OverlapBoxNonAlloc(center, halfExtents, Hits, rotation, AllLayers, QueryTriggerInteraction.Ignore) == 0)
        {
            return RequiredHeadroom;
        }
        blocker = Hits[0];
        Hits[0] = null;
        var scanExtents = new Vector3(halfExtents.x, ProbeSlab * 0.5f, halfExtents.z);
        center.y = position.y + ProbeSlab + scanExtents.y;
        // The cast runs from the top of the first slab to RequiredHeadroom minus one more slab,
        // which keeps it inside the probed column.
        if (!Physics.BoxCast(center, scanExtents, Vector3.up, out var hit, rotation, RequiredHeadroom - ProbeSlab - ProbeSlab, AllLayers, QueryTriggerInteraction.Ignore))
        {
            // The overlap found something but the cast hit nothing, so the blocker must already
            // sit inside the starting slab; only one slab height counts as free.
            return ProbeSlab;
        }
        blocker = hit.collider;
        // The two slabs below the cast are added to the travel distance, so the result is measured
        // from the floor.
        return ProbeSlab * 2f + hit.distance;
    }

    /// <summary>Distance from the nearest living player, seen or not. <paramref name="seen"/> is set when a player inside the factory has a clear line
    /// from the eye to the body's centre or to the top of its back.</summary>
    private static float NearestPlayer(Vector3 position, Quaternion rotation, int staticMask, out bool seen)
    {
        seen = false;
        var nearest = float.PositiveInfinity;
        var face = position + rotation * BodyCentre;
        var plate = position + rotation * new Vector3(0f, BodySize.y, BodyCentre.z);
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }
            // Every living, controlled player counts toward distance, inside or outside the
            // factory.
            nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, position));
            // Once one player sees the TV, later players only update the distance.
            if (seen || !player.isInsideFactory)
            {
                continue;
            }
            var eye = player.playerEye != null ? player.playerEye.position : player.transform.position + Vector3.up * PlayerEyeHeight;
            // Either line alone counts as seen; only static geometry can block it.
            seen = !Physics.Linecast(eye, face, staticMask, QueryTriggerInteraction.Ignore) || !Physics.Linecast(eye, plate, staticMask, QueryTriggerInteraction.Ignore);
        }
        return nearest;
    }

}
