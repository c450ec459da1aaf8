/*
 * Plans and runs the enemy's concealment sequence, in which it sinks into a wall, floor or
 * ceiling, waits hidden near its target and then stages reveal, contact or possession beats. A
 * GhostPlan holds the entry and exit surfaces and is filled in by entry attachment, surface choice
 * and exit checks. TryStartHaunting builds a plan and hands it to StartGhostSequence. That starts
 * RunGhostSequence, which steps ExecuteGhostSequence and its nested coroutines, from navigation
 * through GhostEnter to HauntingLoop. State is shared through fields such as _ghostActive,
 * _phaseActive, _ghostExecutingPlan and _ghostChoiceReasons, and every planning helper returns
 * null on success or a reason string on failure.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PriveZa.AI;

public partial class PoltergeistAI
{
    /// <summary>
    /// Reads a flat table that holds three tiers per surface. A surface index of 1 with a tier
    /// index of 2 reads slot 1*3+2 = 5.
    /// </summary>
    GhostPlan GhostExitOption(ConcealSurface surface, FaceTier tier) => _ghostExitOptions[
        (int)surface * 3 + (int)tier];

    /// <summary>
    /// Fills in the entry side of the plan and reports whether the entry and exit together make a
    /// usable pair. A committed entry is used as given. Otherwise the first stored entry option
    /// that lies on a different wall from the exit is taken. If no option qualifies, the enemy
    /// vanishes in the open where it stands.
    /// </summary>
    bool AttachGhostEntry(ref GhostPlan plan, GhostSurface? committedEntry)
    {
        if (committedEntry is GhostSurface entry)
        {
            plan.Wall.Approach = entry.Landing;
            plan.Wall.Entry = entry.Point;
            plan.Wall.EntryNormal = entry.Normal;
            plan.OpenVanish = false;
        }
        else
        {
            var found = false;
            foreach (var option in _ghostEntryOptions)
            {
                // Options on the exit's own wall are skipped, so the list's order decides which of
                // the remaining walls is preferred.
                if (!SameGhostWall(option.Entry, option.EntryNormal, plan.Wall.Exit, plan.Wall.ExitNormal))
                {
                    plan.Wall.Approach = option.Approach;
                    plan.Wall.Entry = option.Entry;
                    plan.Wall.EntryNormal = option.EntryNormal;
                    plan.OpenVanish = false;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // With a zero normal the entry counts as no surface, and the open-vanish flag
                // exempts it from the different-wall test below.
                plan.Wall.Approach = plan.Wall.Entry = transform.position;
                plan.Wall.EntryNormal = Vector3.zero;
                plan.OpenVanish = true;
            }
        }
        // The return value is checked even for a committed entry. A committed entry on the exit's
        // wall, or more than 24 m from the exit, yields false.
        return Vector3.Distance(plan.Wall.Entry, plan.Wall.Exit) <= 24f &&
            (plan.OpenVanish || !SameGhostWall(plan.Wall.Entry, plan.Wall.EntryNormal, plan.Wall.Exit, plan.Wall.ExitNormal));
    }

    /// <summary>
    /// Clears the previous choice results, then tests patterns 1 through lastPattern and sets bit p
    /// for each one that passes. Bit 0 is never set. If patterns 2 and 4 pass, the mask is 0b10100
    /// = 20.
    /// </summary>
    int EvaluateGhostChoices(GhostSurface? committedEntry, int lastPattern)
    {
        BeginGhostChoices();
        int mask = 0;
        for (byte p = 1; p <= lastPattern; p++)
            if (EvaluateGhostChoice((GhostPattern)p, committedEntry))
                mask |= 1 << p;
        return mask;
    }

    /// <summary>
    /// Re-checks a stored plan just before it is used. Floor and ceiling exits go to the vertical
    /// check. A wall exit needs the same eligible target, a landing within 24 m of the target with
    /// floor under it, and a safe exit. A WallPass plan also needs a safe return wall and local
    /// routes of at most 18 m from the landing to the pass point and on to the departure landing.
    /// </summary>
    bool GhostExitValid(GhostPlan plan)
    {
        if (GhostSurfaceKind(plan.Wall.ExitNormal) != ConcealSurface.Wall) return GhostVerticalExitValid(plan);
        if (!WallTargetEligible(targetPlayer) || targetPlayer.playerClientId != plan.Wall.TargetId ||
            Vector3.Distance(plan.Wall.Landing, GhostTargetPosition) > 24f ||
            !WallExitSafe(plan.Wall) || !TryGhostFloor(plan.Wall.Landing, out _)) return false;
        // The route-query counter is zeroed so the continuation and route checks below start from
        // a fresh count.
        _ghostRouteQueries = 0;
        if (!GhostExitHasContinuation(plan.Wall.Landing, GhostTargetPosition)) return false;
        return plan.Pattern != GhostPattern.WallPass ||
            (plan.HasReturn && WallExitSafe(plan.ReturnWall) &&
                GhostExitHasContinuation(plan.ReturnWall.Landing, GhostTargetPosition) &&
                TryGhostLocalRoute(plan.Wall.Landing, plan.PassPoint, 18f, out _) &&
                TryGhostLocalRoute(plan.PassPoint, plan.Departure.Landing, 18f, out _));
    }

    /// <summary>
    /// Classifies a surface by its normal's vertical part. (0,1,0) is a floor and (0,-1,0) is a
    /// ceiling. (0.6,0.8,0) counts as a wall, because 0.8 is not strictly above the threshold.
    /// </summary>
    static ConcealSurface GhostSurfaceKind(Vector3 normal) => normal.y > 0.8f
        ? ConcealSurface.Floor : normal.y < -0.8f ? ConcealSurface.Ceiling : ConcealSurface.Wall;

    FaceTier GhostExitTier(GhostPlan plan) => GhostCombatPolicy.FaceTierOf(GhostViewAngle(plan.Wall.Landing));

    /// <summary>
    /// Falls back to 0.24 s when the policy gives no positive duration for the vertical motion
    /// between the two normals.
    /// </summary>
    static float GhostSurfaceSeconds(Vector3 entryNormal, Vector3 exitNormal) =>
        GhostCombatPolicy.VerticalMotionSeconds(GhostCombatPolicy.VerticalMotionOf(entryNormal.y, exitNormal.y))
        is > 0f and var seconds ? seconds : 0.24f;

    /// <summary>
    /// Gives the point inside the entry surface that the body moves to. Floor and ceiling cases are
    /// measured from _prePhasePosition, which GhostEnter sets before calling this. A wall entry is
    /// pushed back along its normal by the body depth plus 0.1. With a depth of 0.5, an entry at
    /// (10,0,0) and a normal of (1,0,0), the result is (9.4,0,0).
    /// </summary>
    Vector3 GhostEntryInside(GhostPlan plan)
    {
        var returnPoint = _prePhasePosition;
        switch (GhostSurfaceKind(plan.Wall.EntryNormal))
        {
            case ConcealSurface.Floor:
                return returnPoint - Vector3.up * 2.35f;
            case ConcealSurface.Ceiling:
                return returnPoint + Vector3.up * GhostCombatPolicy.CeilingTravel(
                    plan.Wall.Entry.y - returnPoint.y);
            default:
                if (plan.OpenVanish) return returnPoint;
                GetPhaseBodyDimensions(out var surfaceDepth, out _);
                return plan.Wall.Entry - plan.Wall.EntryNormal * (surfaceDepth + 0.1f);
        }
    }

    /// <summary>
    /// Mirrors GhostEntryInside for the exit. Floor and ceiling offsets are measured from the
    /// landing rather than the pre-phase position, and there is no open-vanish case.
    /// </summary>
    Vector3 GhostExitInside(GhostPlan plan)
    {
        switch (GhostSurfaceKind(plan.Wall.ExitNormal))
        {
            case ConcealSurface.Floor:
                return plan.Wall.Landing - Vector3.up * 2.35f;
            case ConcealSurface.Ceiling:
                return plan.Wall.Landing + Vector3.up * GhostCombatPolicy.CeilingTravel(
                    plan.Wall.Exit.y - plan.Wall.Landing.y);
            default:
                GetPhaseBodyDimensions(out var exitDepth, out _);
                return plan.Wall.Exit - plan.Wall.ExitNormal * (exitDepth + 0.1f);
        }
    }

    /// <summary>
    /// For patterns other than WallPass, Breach and Traverse, this may replace the wall entry with
    /// a floor spot below or a ceiling spot above the current position. The Floor pattern considers
    /// only the floor. Other patterns make a weighted random pick among the wall (unless vanishing
    /// in the open), the floor and the ceiling. When no pick is viable, or the wall is picked, the
    /// plan is left unchanged.
    /// </summary>
    void ChooseGhostEntrySurface(ref GhostPlan plan)
    {
        if (plan.Pattern is GhostPattern.WallPass or GhostPattern.Breach or GhostPattern.Traverse) return;
        var origin = transform.position;
        // Starts at the origin because the ceiling probe is skipped for the Floor pattern and
        // would otherwise leave the point unset.
        var ceilingPoint = origin;
        var floorValid = GhostFloorSinkValid(origin, out var floorPoint);
        var ceilingValid = plan.Pattern != GhostPattern.Floor && TryGhostCeiling(origin, out ceilingPoint);
        // Preset to Floor because the Floor pattern never calls the picker. A valid floor then
        // selects the floor point below.
        var selected = ConcealSurface.Floor;
        var viable = plan.Pattern == GhostPattern.Floor ? floorValid :
            GhostCombatPolicy.PickSurface(Cfg.ConcealWallWeight.Value, Cfg.ConcealFloorWeight.Value,
                Cfg.ConcealCeilingWeight.Value, !plan.OpenVanish, floorValid, ceilingValid, Random.value,
                out selected);
        LogGhost($"concealment entry surface={(viable ? selected.ToString() : plan.OpenVanish ? "OpenVanish" : "Wall")}; valid wall={!plan.OpenVanish}, floor={floorValid}, ceiling={ceilingValid}");
        if (!viable || selected == ConcealSurface.Wall) return;
        plan.OpenVanish = false;
        plan.Wall.Approach = origin;
        plan.Wall.Entry = selected == ConcealSurface.Floor ? floorPoint : ceilingPoint;
        plan.Wall.EntryNormal = selected == ConcealSurface.Floor ? Vector3.up : Vector3.down;
    }

    /// <summary>
    /// Stages in which the route is already under way. GhostCanContinue accepts them even while the
    /// target is not currently known.
    /// </summary>
    bool GhostFinishingReservedRoute => _ghostStage is GhostStage.Enter or GhostStage.Hidden or GhostStage.Emerge or
        GhostStage.Pass or GhostStage.Grace or GhostStage.Watch or GhostStage.Dissolve or GhostStage.Reach;

    /// <summary>
    /// Keeps the sequence going only while it still belongs to the same living target within 26 m,
    /// with no recorded failure and the feature enabled.
    /// </summary>
    bool GhostCanContinue => IsSpawned && _ghostActive && !isEnemyDead && _ghostFailure == null &&
        Cfg.WallPhasingEnabled.Value && WallTargetEligible(targetPlayer) &&
        targetPlayer.playerClientId == _ghostTargetId &&
        Vector3.Distance(transform.position, targetPlayer.transform.position) < 26f &&
        (GhostTargetKnown() || GhostFinishingReservedRoute);

    /// <summary>
    /// A new sequence may start only on the server, when no other phase, throw, lift or lunge is
    /// running, when the arrival and solid cooldowns have passed, and when no player is possessed.
    /// </summary>
    bool GhostSequenceBlocked() =>
        !IsServer || !IsSpawned || !AgentReady || isEnemyDead || _ghostActive || _phaseActive || _phaseApproaching ||
        _phaseRoutine != null || _scrapThrowActive || _liftActive || _lungeActive ||
        Time.time < _arrivalReadyAt || Time.time < _ghostSolidUntil ||
        _possessedClientId.Value != NoPossessedPlayer ||
        !Cfg.WallPhasingEnabled.Value;

    /// <summary>
    /// Starts a Haunting sequence. During a director encounter it starts only while the director's
    /// committed action is inactive, and it conceals in place without collecting entries. Otherwise
    /// the enemy must have been blocked for at least 1 s. Blocked at t=10 and checked at t=10.6,
    /// the elapsed 0.6 s is too short and the call returns false.
    /// </summary>
    bool TryStartHaunting()
    {
        if (GhostSequenceBlocked() || !WallTargetEligible(targetPlayer) || !GhostTargetKnown()) return false;
        var committed = DirectorEncounterActive;
        if (committed ? DirectorCommittedActive :
            _ghostBlockedSince < 0f || Time.time - _ghostBlockedSince < 1f) return false;
        // Clears the per-haunt beat flags so no claim or pending throw carries over from an
        // earlier haunt.
        _hauntBeat = HauntBeatCategory.None;
        _hauntBeatClaimed = _hauntBeatShown = _hauntThrowPending = false;
        var plan = new GhostPlan { Pattern = GhostPattern.Haunting };
        plan.Wall.Target = GhostTargetPosition;
        plan.Wall.TargetId = targetPlayer.playerClientId;
        var entries = 0;
        if (!committed)
        {
            _ghostRouteQueries = 0;
            CollectEntryOptions(_ghostEntryOptions);
            entries = _ghostEntryOptions.Count;
        }
        // Takes the first collected entry option as is, with no same-wall test, because this plan
        // has no exit. With no entries the enemy vanishes where it stands.
        if (entries > 0)
        {
            var entry = _ghostEntryOptions[0];
            plan.Wall.Approach = entry.Approach;
            plan.Wall.Entry = entry.Entry;
            plan.Wall.EntryNormal = entry.EntryNormal;
        }
        else { plan.OpenVanish = true; plan.Wall.Approach = plan.Wall.Entry = transform.position; }
        // The 4.0 s printed here matches the fixed hidden window that HauntingHide uses when no
        // director encounter is active.
        _ghostPlanReason = committed
            ? $"haunting: concealed in place, escalation phase {_hauntClock.Phase}"
            : $"haunting: blocked relocation {4f:F1}s, wall entries={entries}";
        StartGhostSequence(plan);
        return true;
    }

    /// <summary>
    /// Plans a reveal beat in the order the policy picks, then tells the policy whether that order
    /// produced a plan (a null result) so it can update the unseen-stand state.
    /// </summary>
    string PlanRevealBeat(ref HauntBeatPlan beat, bool preferWatcher)
    {
        var order = RevealHauntPolicy.RevealDrawOrderFor(preferWatcher, _revealStandUnseen);
        var planned = PlanRevealBeatInOrder(ref beat, order);
        _revealStandUnseen = RevealHauntPolicy.UnseenStandAfterPlan(_revealStandUnseen, order, planned == null);
        return planned;
    }

    /// <summary>
    /// Tries reveal beats until one plans, and returns null on the first success. Watcher can be
    /// forced first or held back until last, and the rest are drawn at random from the remaining
    /// mask. For example, if WallArm fails and DoorwayFace then also fails, the result is "no
    /// reveal planned (WallArm: …; DoorwayFace: …)".
    /// </summary>
    string PlanRevealBeatInOrder(ref HauntBeatPlan beat, RevealDrawOrder order)
    {
        var tried = "";
        var remaining = HauntDirectorPolicy.RevealBeatsMask;
        var watcherMask = HauntDirectorPolicy.MaskOf(RevealBeat.Watcher);
        if (order == RevealDrawOrder.WatcherFirst)
        {
            var watcher = PlanRevealDraw(ref beat, RevealBeat.Watcher);
            if (watcher == null) return null;
            tried = "Watcher: " + watcher + "; ";
            remaining &= ~watcherMask;
        }
        var watcherLast = order == RevealDrawOrder.WatcherLast && (remaining & watcherMask) != 0u;
        if (watcherLast) remaining &= ~watcherMask;
        while (remaining != 0u)
        {
            var pick = HauntDirectorPolicy.PickRevealBeat(remaining, Random.value);
            // A None pick stops the draw early, even if bits remain.
            if (pick == RevealBeat.None) break;
            remaining &= ~HauntDirectorPolicy.MaskOf(pick);
            var planned = PlanRevealDraw(ref beat, pick);
            if (planned == null) return null;
            tried += $"{pick}: {planned}; ";
        }
        if (watcherLast)
        {
            var watcher = PlanRevealDraw(ref beat, RevealBeat.Watcher);
            if (watcher == null) return null;
            tried = tried + "Watcher: " + watcher + "; ";
        }
        return "no reveal planned (" + tried.TrimEnd(' ', ';') + ")";
    }

    /// <summary>
    /// Watcher and Emergence each have a fallback kind. The second kind is tried only when the
    /// first fails, and the draw fails only if both do. The fallback overwrites the fields the
    /// first attempt wrote into beat. Any other draw is planned directly, and an unknown value
    /// yields a failure string.
    /// </summary>
    string PlanRevealDraw(ref HauntBeatPlan beat, RevealBeat draw)
    {
        if (draw == RevealBeat.Watcher)
        {
            var primary = PlanHauntBeat(ref beat, HauntBeatKind.Watcher);
            if (primary == null) return null;
            var extra = PlanHauntBeat(ref beat, HauntBeatKind.OverShoulder);
            return extra != null ? $"{primary}; over the shoulder: {extra}" : null;
        }
        if (draw == RevealBeat.Emergence)
        {
            var interior = PlanHauntBeat(ref beat, HauntBeatKind.Emergence);
            if (interior == null) return null;
            var floor = PlanHauntBeat(ref beat, HauntBeatKind.FloorEmergence);
            return floor != null ? $"{interior}; floor/ceiling: {floor}" : null;
        }
        if (draw == RevealBeat.WallArm) return PlanHauntBeat(ref beat, HauntBeatKind.WallArm);
        return draw == RevealBeat.DoorwayFace ? PlanHauntBeat(ref beat, HauntBeatKind.DoorwayFace)
            : draw == RevealBeat.HallwayCross ? PlanHauntBeat(ref beat, HauntBeatKind.HallwayCross)
            : "not a reveal beat";
    }

    /// <summary>
    /// Sets the beat's kind and category, then fills the fields that kind needs. It returns null
    /// when planned, otherwise a reason, which for most kinds is the text last stored for the
    /// matching pattern. Watcher and over-the-shoulder failures both report the Watcher pattern's
    /// reason. WallArm needs a fixed 1 s, and DoorwayFace takes its need from the stored emergence
    /// seconds.
    /// </summary>
    string PlanHauntBeat(ref HauntBeatPlan beat, HauntBeatKind kind)
    {
        beat.Kind = kind;
        var revealMax = DirectorSettings().RevealMaxSeconds;
        if (kind is HauntBeatKind.Watcher or HauntBeatKind.OverShoulder)
        {
            beat.Beat = RevealBeat.Watcher;
            if (!(kind == HauntBeatKind.Watcher
                ? TryPlanWatcher(out beat.Stand)
                : TryPlanOverShoulderStand(out beat.Stand)))
                return _ghostChoiceReasons[(int)GhostPattern.Watcher];
            return null;
        }
        if (kind == HauntBeatKind.WallArm)
        {
            beat.Beat = RevealBeat.WallArm;
            beat.Need = 1f;
            if (!TryPlanWallArm(out beat.ArmWall, out beat.ArmNormal)) return _ghostChoiceReasons[(int)GhostPattern.WallArm];
            return null;
        }
        if (kind == HauntBeatKind.Emergence)
        {
            beat.Beat = RevealBeat.Emergence;
            return PlanHauntEmergence(ref beat, revealMax);
        }
        if (kind == HauntBeatKind.FloorEmergence)
        {
            beat.Beat = RevealBeat.Emergence;
            if (!TryPlanFloorEmergence(out beat.Ghost))
                return "no floor or ceiling exit 2-8 m from the target in its sight";
            HauntEmergenceSeconds(beat.Ghost, out var landsSolid, out var hop, out var legs);
            beat.Timing = new HauntEmergenceTiming { LandsSolid = landsSolid, Hop = hop, Legs = legs };
            if (!GhostCombatPolicy.RevealBeatOffered(landsSolid, hop, legs, revealMax, ScrapThrowAimHeight))
                return $"floor emergence over the reveal cap: {hop + legs:F2}s";
            return null;
        }
        if (kind == HauntBeatKind.DoorwayFace)
        {
            beat.Beat = RevealBeat.DoorwayFace;
            if (!TryPlanDoorwayFace(revealMax, out beat.Ghost))
                return _ghostChoiceReasons[(int)GhostPattern.DoorwayFace];
            beat.Need = _hauntEmergenceSeconds[(int)GhostPattern.DoorwayFace];
            return null;
        }
        if (kind == HauntBeatKind.HallwayCross)
        {
            beat.Beat = RevealBeat.HallwayCross;
            return PlanHauntCross(ref beat, revealMax);
        }
        return "no beat";
    }

    /// <summary>
    /// Evaluates emergence patterns from WallPass through Breach, with the entry pinned at the
    /// current hidden position through a witness surface. Each eligible pattern's timing is cached,
    /// and only patterns the reveal cap allows stay in the fitted mask. A rejected plan with a 0.60
    /// s hop and 1.10 s of legs records "over the reveal cap: 1.70s".
    /// </summary>
    string PlanHauntEmergence(ref HauntBeatPlan beat, float revealMax)
    {
        var aimHeight = ScrapThrowAimHeight;
        var witness = new GhostSurface { Point = transform.position, Landing = transform.position };
        var eligible = EvaluateGhostChoices(witness, (int)GhostPattern.Breach);
        var fitted = 0;
        for (var p = (int)GhostPattern.WallPass; p <= (int)GhostPattern.Breach; p++)
        {
            if ((eligible & (1 << p)) == 0) continue;
            var plan = _ghostOptions[p];
            HauntEmergenceSeconds(plan, out var landsSolid, out var hop, out var legs);
            _hauntEmergenceTiming[p] = new HauntEmergenceTiming { LandsSolid = landsSolid, Hop = hop, Legs = legs };
            if (GhostCombatPolicy.RevealBeatOffered(landsSolid, hop, legs, revealMax, aimHeight))
                fitted |= 1 << p;
            else _ghostChoiceReasons[p] = $"over the reveal cap: {hop + legs:F2}s";
        }
        if (fitted == 0 || !SelectGhostChoice(fitted, out beat.Ghost))
            return $"no emergence inside the reveal cap; choices={string.Join("|", _ghostChoiceReasons)}";
        // Copies the cached timing of whichever pattern the selector chose, so later budgeting
        // uses that plan's numbers.
        beat.Timing = _hauntEmergenceTiming[(int)beat.Ghost.Pattern];
        return null;
    }

    /// <summary>
    /// Plans a hallway drive-by once this target's cooldown has passed. The hidden hop is timed by
    /// the distance to the line's start. The crossing time is fitted against the hop and the reveal
    /// cap, using the configured speed and a fallback speed of 14. A non-positive fitted time means
    /// the beat is not offered.
    /// </summary>
    string PlanHauntCross(ref HauntBeatPlan beat, float revealMax)
    {
        if (!HallwayCrossCooldowns.Ready(targetPlayer.playerClientId, Time.time)) return HallwayCrossNotDue;
        if (!TryPlanHallwayCross(transform.position, out beat.Line, out var reason))
        {
            ReportHallwayCrossSkipped("haunting", reason);
            return reason;
        }
        beat.CrossHop = HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(transform.position, beat.Line.Start));
        var length = Vector3.Distance(beat.Line.Start, beat.Line.End);
        beat.CrossSeconds = GhostCombatPolicy.FitRevealLeg(
            HallwayCrossPolicy.CrossSeconds(length, Cfg.HallwayCrossSpeed.Value), beat.CrossHop, revealMax,
            HallwayCrossPolicy.CrossSeconds(length, 14f));
        return beat.CrossSeconds > 0f ? null : "drive-by does not fit the reveal cap";
    }

    // Random.value is consumed once per beat claim, unconditionally and before budgeting.
    static void HauntClaimSeconds(in HauntBeatPlan beat, in HauntDirectorSettings settings,
        out float planned, out float budget)
    {
        var jitter = Random.value;
        // Each category supplies its own need to the budget. Watcher passes zero, Emergence passes
        // its worst-case need, the drive-by passes hop plus crossing time, and other beats pass
        // their fixed Need, which also becomes the planned time.
        if (beat.Beat == RevealBeat.Watcher)
        {
            budget = HauntDirectorPolicy.RevealBudgetSeconds(in settings, RevealBeat.Watcher, 0f, jitter);
            planned = RevealHauntPolicy.WatcherPlannedSeconds(budget);
        }
        else if (beat.Beat == RevealBeat.Emergence)
        {
            var timing = beat.Timing;
            var worst = GhostCombatPolicy.RevealBeatNeedSeconds(timing.LandsSolid, timing.Hop,
                timing.Legs, ScrapThrowAimHeight);
            budget = HauntDirectorPolicy.RevealBudgetSeconds(in settings, RevealBeat.Emergence, worst, jitter);
            planned = GhostCombatPolicy.RevealBeatPlannedSeconds(
                timing.LandsSolid, timing.Hop, timing.Legs, budget);
        }
        else if (beat.Beat == RevealBeat.HallwayCross)
        {
            budget = HauntDirectorPolicy.RevealBudgetSeconds(in settings, RevealBeat.HallwayCross,
                beat.CrossHop + beat.CrossSeconds, jitter);
            planned = beat.CrossSeconds;
        }
        else
        {
            planned = beat.Need;
            budget = HauntDirectorPolicy.RevealBudgetSeconds(in settings, beat.Beat, planned, jitter);
        }
    }

    /// <summary>
    /// Commits the plan. Unless the lunge came from a reveal, it aborts any lunge. It then marks
    /// the sequence active under a new id bound to the current target, saves the movement flag in
    /// _ghostSavedMove, stops search and pathing, and clears published transit before the coroutine
    /// starts.
    /// </summary>
    void StartGhostSequence(GhostPlan plan)
    {
        if (!_lungeFromReveal) AbortLunge(PassengerLungeEndReason.Ghost);
        _ghostActive = true; _ghostFailure = null; _ghostId++; _ghostTargetId = targetPlayer.playerClientId;
        _ghostSavedMove = moveTowardsDestination; moveTowardsDestination = false;
        StopFacilitySearch(); StopAgentPath(); _loseTargetTimer = 0f; _ghostOutcome = "committed"; _ghostCompletedRoute = false;
        _ghostRepositionDue = false;
        EndGhostNavigation();
        PublishTransit(TransitMode.None, transform.position, transform.position, 0f, default, default, default, default);
        var exitSurface = GhostSurfaceKind(plan.Wall.ExitNormal);
        var exitTier = GhostExitTier(plan);
        var exitFace = $"{exitSurface}/{exitTier}";
        LogPhase($"Ghost sequence {_ghostId} committed: {plan.Pattern}; {_ghostPlanReason}; entry={plan.Wall.Entry:F2}, exit={plan.Wall.Exit:F2}, exit-face={exitFace}, next-wall={plan.Departure.Point:F2}, open-vanish={plan.OpenVanish}.");
        _ghostRoutine = StartCoroutine(RunGhostSequence(plan));
    }

    /// <summary>
    /// Steps nested coroutines with an explicit stack instead of yielding them to Unity, so an
    /// exception at any depth lands here. The catch wraps only MoveNext because C# forbids yield
    /// inside a try that has a catch. A failure is stored in _ghostFailure and ends the loop, as
    /// does _ghostActive turning false. Values other than enumerators, such as wait objects, are
    /// passed to Unity.
    /// </summary>
    IEnumerator RunGhostSequence(GhostPlan plan)
    {
        yield return null;
        var stack = new Stack<IEnumerator>();
        stack.Push(ExecuteGhostSequence(plan));
        try
        {
            while (stack.Count > 0 && _ghostActive)
            {
                object current = null;
                var moved = false;
                try { moved = stack.Peek().MoveNext(); if (moved) current = stack.Peek().Current; }
                catch (System.Exception caught) { _ghostFailure = $"{caught.GetType().Name}: {caught.Message}"; LogError("Ghost sequence failed: " + caught); break; }
                // A finished enumerator is popped and disposed, and its parent resumes on the next
                // pass.
                if (!moved) { (stack.Pop() as System.IDisposable)?.Dispose(); continue; }
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
        }
        finally
        {
            while (stack.Count > 0) (stack.Pop() as System.IDisposable)?.Dispose();
            // Cleanup runs when the loop ends, breaks on a failure or is disposed. The sequence
            // finishes first, then any reveal dive or contact throw that a beat left pending is
            // started.
            FinishGhostSequence();
            BeginPendingRevealDive();
            BeginPendingContactThrow();
        }
    }

    /// <summary>
    /// Forces the Haunting pattern and lets the entry surface change. The plan is stored again
    /// after each change so other code reading _ghostExecutingPlan sees the current entry. For a
    /// wall entry, the enemy walks to the approach point first. A blocked route records a failure,
    /// marks the wall to be remembered, ends the solid cooldown and stops.
    /// </summary>
    IEnumerator ExecuteGhostSequence(GhostPlan plan)
    {
        _ghostPattern = GhostPattern.Haunting;
        plan.Pattern = GhostPattern.Haunting;
        _ghostExecutingPlan = plan;
        ChooseGhostEntrySurface(ref plan);
        _ghostExecutingPlan = plan;
        if (!plan.OpenVanish && GhostSurfaceKind(plan.Wall.EntryNormal) == ConcealSurface.Wall)
        {
            SetGhostStage(GhostStage.Approach);
            yield return GhostNavigate(plan.Wall.Approach, Cfg.ChaseSpeed.Value);
            if (_ghostMoveFailed)
            {
                _ghostFailure = "entry route blocked"; _ghostOutcome = "entry blocked; changing route";
                RememberGhostWall(plan.Wall.Entry, plan.Wall.EntryNormal); _ghostSolidUntil = Time.time;
                yield break;
            }
            // Do not erase the face when the navigator is only within its final tolerance of the designated point.
            if (Vector3.Distance(transform.position, plan.Wall.Approach) > 0.35f)
            {
                // Arriving more than 0.35 m from the approach turns the entry into an open vanish
                // at the current position, rather than sinking into a wall it does not touch.
                plan.OpenVanish = true; plan.Wall.Entry = transform.position; plan.Wall.EntryNormal = Vector3.zero;
                _ghostExecutingPlan = plan;
            }
        }
        if (!HauntingAlive || HauntingLetGo() != null) yield break;
        yield return GhostEnter(plan);
        // The loop needs phase to be active after entry, because GhostEnter can return early
        // without entering.
        if (!HauntingAlive || !_phaseActive) yield break;
        yield return HauntingLoop();
    }

    bool HauntingAlive => IsSpawned && _ghostActive && !isEnemyDead && _ghostFailure == null;

    /// <summary>
    /// Returns why the haunt should end, or null to keep it. The 55 m limit here is looser than the
    /// 26 m that GhostCanContinue uses.
    /// </summary>
    string HauntingLetGo()
    {
        if (!Cfg.WallPhasingEnabled.Value) return "wall phasing disabled";
        if (!WallTargetEligible(targetPlayer) || targetPlayer.playerClientId != _ghostTargetId) return "target lost";
        return Vector3.Distance(transform.position, targetPlayer.transform.position) > 55f ? "target out of range" : null;
    }

    /// <summary>
    /// Waits for ground contact first if the enemy is airborne, then re-checks liveness. The
    /// pre-phase position is recorded before the crossing because GhostEntryInside measures floor
    /// and ceiling depths from it. An open vanish crosses in place for 0.22 s with no surface.
    /// Otherwise the body moves into the entry surface for its vertical-motion time. Only wall
    /// entries are remembered.
    /// </summary>
    IEnumerator GhostEnter(GhostPlan plan)
    {
        if (!FlightGrounded) { yield return WaitForFlightGround("ghost entry"); if (!HauntingAlive || HauntingLetGo() != null) yield break; }
        CancelClawAttack();
        EndGhostNavigation();
        CheckFlightGate("ghost entry");
        AnnouncePhaseAudio();
        _prePhasePosition = transform.position; _moveTowardsDestinationBeforePhase = false;
        SuspendAgentForTraversal();
        _phaseActive = true;
        SwitchToBehaviourState(2);
        SetGhostStage(GhostStage.Enter);
        if (plan.OpenVanish) yield return WallCrossing(transform.position, transform.position, 0.22f, default, default, default, default);
        else yield return WallCrossing(transform.position, GhostEntryInside(plan), GhostSurfaceSeconds(plan.Wall.EntryNormal, default),
                plan.Wall.Entry, plan.Wall.EntryNormal, default, default);
        if (!plan.OpenVanish && GhostSurfaceKind(plan.Wall.EntryNormal) == ConcealSurface.Wall)
            RememberGhostWall(plan.Wall.Entry, plan.Wall.EntryNormal);
    }

    /// <summary>
    /// Each cycle hides, shadows the target until a beat is due or a reason to leave appears, runs
    /// the beat, and then reconceals if needed. The cycle ends when a beat hands off to the
    /// committed path.
    /// </summary>
    IEnumerator HauntingLoop()
    {
        _hauntAnchor = _prePhasePosition;
        _hauntTravelEnd = 0f; _hauntDisengage = null;
        while (HauntingAlive)
        {
            _hauntLanded = _hauntReconcealed = false;
            HauntingHide(DirectorEncounterActive ? "between beats" : "blocked relocation");
            yield return HauntingShadow();
            if (!HauntingAlive) yield break;
            if (_hauntDisengage != null) { yield return HauntingDisengage(); yield break; }
            DirectorBeatChosen(_hauntDue, _hauntPreferWatcher);
            if (_hauntDue == HauntBeatCategory.Possession) yield return HauntingPossessionBeat();
            else if (_hauntDue == HauntBeatCategory.Contact) yield return HauntingContactBeat();
            else yield return HauntingRevealBeat(_hauntPreferWatcher);
            if (!HauntingAlive) yield break;
            // A reveal/contact that armed the normal committed path is not over.
            if (_revealDivePending || _hauntThrowPending || DirectorCommittedActive) yield break;
            // Reconceal before the next wait.
            if (_transit.Value.Mode != TransitMode.Hidden && !_hauntReconcealed)
            {
                yield return HauntingReconceal();
                if (!HauntingAlive || !_phaseActive) yield break;
            }
        }
    }

    /// <summary>
    /// Opens a hidden window, taken from the director or a fixed 4 s. Having drifted more than 0.5
    /// m from the anchor sets _hauntMovedAt to -100, which makes the elapsed time given to the
    /// relocation check very large.
    /// </summary>
    void HauntingHide(string why)
    {
        _ghostPattern = GhostPattern.Haunting;
        var window = DirectorEncounterActive ? DirectorEnterHidden() : 4f;
        _ghostHiddenEnd = Time.time + window;
        if (Vector3.Distance(transform.position, _hauntAnchor) > 0.5f) _hauntMovedAt = -100f;
        SetGhostStage(GhostStage.Hidden);
        PublishTransit(TransitMode.Hidden, transform.position, transform.position, window, default, default, default, default);
        SetTransitHidden(true);
        LogGhost($"haunting hidden window={window:F2}s left ({why})");
    }

    /// <summary>
    /// Sinks again in place through an open-vanish plan. Only a successful entry moves the anchor
    /// and marks the enemy reconcealed. The distance is NaN when there is no target, so the log
    /// prints it as such.
    /// </summary>
    IEnumerator HauntingReconceal()
    {
        _ghostPattern = GhostPattern.Haunting;
        var plan = new GhostPlan { Pattern = GhostPattern.Haunting, OpenVanish = true };
        plan.Wall.Approach = plan.Wall.Entry = transform.position;
        _ghostExecutingPlan = plan;
        yield return GhostEnter(plan);
        if (!_phaseActive) yield break;
        _hauntAnchor = _prePhasePosition;
        _hauntReconcealed = true;
        var dist = targetPlayer != null ? HorizontalDistance(transform.position, targetPlayer.transform.position) : float.NaN;
        LogRevealHaunt($"Director reconcealed in place (vanish) at {dist:F1} m from the target");
    }

    /// <summary>
    /// Runs every frame while hidden, pinning the position to the transit hidden point. It leaves
    /// when there is a let-go reason, or when there is no director and the hidden window has
    /// expired. With a director, and when not traversing, it asks for a due beat every
    /// DirectorSampleSeconds. Because askAt starts at 0, the first ask is immediate.
    /// </summary>
    IEnumerator HauntingShadow()
    {
        var rememberAt = 0f;
        var askAt = 0f;
        _hauntDue = HauntBeatCategory.None; _hauntPreferWatcher = false;
        while (HauntingAlive)
        {
            transform.position = TransitHiddenPoint();
            var director = DirectorEncounterActive;
            _hauntDisengage = HauntingLetGo() ?? (!director && Time.time >= _ghostHiddenEnd ? "no encounter to haunt" : null);
            if (_hauntDisengage != null) yield break;
            var traversing = Time.time < _hauntTravelEnd;
            if (director && !traversing && Time.time >= askAt)
            {
                askAt = Time.time + DirectorSampleSeconds;
                _hauntDue = DirectorDueBeat(out _hauntPreferWatcher);
                if (_hauntDue != HauntBeatCategory.None) yield break;
            }
            // The target is refreshed every 1.5 s, and relocation is considered only when no
            // traversal is in progress.
            if (Time.time >= rememberAt) { RememberGhostTarget(targetPlayer, "haunting"); rememberAt = Time.time + 1.5f; }
            if (!traversing && HauntDirectorPolicy.ShadowRelocateDue(
                    NearestLivingPlayerDistance(transform.position), Time.time - _hauntMovedAt))
                RelocateHauntShadow();
            yield return null;
        }
    }
}
