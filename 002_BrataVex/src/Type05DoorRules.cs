using System;

namespace BrataVex;

/// <summary>
/// The door's decision rules, kept free of scene state.
/// </summary>
internal static class Type05DoorRules
{
    /// <summary>
    /// Why an operation may not begin, or null to allow it.
    /// </summary>
    public static string SealRefusal(in Type05SealFacts facts)
    {
        if (!facts.DoorsOn) return "doors-off";
        if (!facts.SealingOn) return "sealing-off";
        if (!facts.TacticsOn) return "tactics-off";
        if (!facts.Operational) return "offline";
        if (facts.OperationActive) return "operation";
        if (facts.TrapActive) return "trap";
        if (facts.CatchBusy) return "catch";
        // Only the Hunting and Searching sense phases may start an operation.
        if (facts.Sense is not Type05SensePhase.Hunting and not Type05SensePhase.Searching)
            return "sense";
        if (!facts.HasSighting) return "no-real-sight";
        if (!facts.SightingTargetValid) return "target-invalid";
        // Written as a negated comparison so a NaN age is refused as stale.
        if (!(facts.SightingAge <= 20d)) return "stale-sight";
        return null;
    }

    /// <summary>
    /// Depth the robot must stand inside the room plane: its radius plus the
    /// door's half thickness plus a small clearance, at least 1.016 m.
    /// </summary>
    public static float RequiredDepth(float robotRadius, float halfThickness)
    {
        // Example: radius 0.5 and half thickness 0.3 give 0.8508, so the 1.016 floor applies.
        float minimumClearance = 0.0508f;
        return MathF.Max(1.016f, robotRadius + halfThickness + minimumClearance);
    }

    /// <summary>
    /// Seal geometry check against the room centre along the room normal: the
    /// observation must lie inside the room and past the plane, and the robot
    /// deep enough inside; otherwise the refusal reason.
    /// </summary>
    public static string SealGeometry(Type05Point centre, Type05Point roomNormal,
        Type05Point robot, Type05Point observed, float robotRadius, float halfThickness)
    {
        float distance = Depth(centre, roomNormal, observed);
        // Negative depth means the observation is on the wrong side of the room plane.
        if (distance < 0f) return "observation-outside";
        // Negated so NaN is refused; an observation exactly 1.143 m past the plane is refused.
        if (!(distance > 1.143f))
            return "observation-near-plane";
        if (!(Depth(centre, roomNormal, robot) >= RequiredDepth(robotRadius, halfThickness)))
            return "robot-not-inside";
        return null;
    }

    /// <summary>
    /// Ids of the at-most-two eligible rooms within reach of the robot,
    /// nearest first.
    /// </summary>
    public static int NearestCandidates(Type05Point robot, Type05Point[] centres,
        bool[] eligible, int count, int[] into)
    {
        // Rooms must be strictly nearer than 8.89 m; NaN distances are skipped.
        const float reach = 8.89f;
        int found = 0;
        float nearest = 0f, second = 0f;
        for (int room = 0; room < count; room++)
        {
            if (!eligible[room]) continue;
            float d = Type05Point.Distance(robot, centres[room]);
            if (!(d < reach)) continue;
            if (found == 0) { into[0] = room; nearest = d; found = 1; continue; }
            // A new nearest pushes the old nearest into the second slot.
            if (d < nearest) { into[1] = into[0]; second = nearest; into[0] = room; nearest = d; found = 2; continue; }
            if (found == 1) { into[1] = room; second = d; found = 2; continue; }
            // Beats only the second, so the first slot stays.
            if (d < second) { into[1] = room; second = d; }
        }
        return found;
    }

    /// <summary>
    /// Which threshold a route should cut: the nearest cuttable door within
    /// ten feet of the path's end, or -1.
    /// </summary>
    public static int PickRouteDoor(Type05Point pathEnd, Type05Point[] centres,
        bool[] cuttable, int count)
    {
        // Inclusive 3.048 m, measured in the plane only; ties keep the lower tile index.
        const float reach = 3.048f;
        int found = -1;
        float nearest = 0f;
        for (int tile = 0; tile < count; tile++)
        {
            if (!cuttable[tile]) continue;
            float distance = Type05Point.PlanarDistance(pathEnd, centres[tile]);
            if (!(distance <= reach)) continue;
            if (found < 0 || distance < nearest) { found = tile; nearest = distance; }
        }
        return found;
    }

    /// <summary>
    /// The work duration, clamped to 8..30 seconds.
    /// </summary>
    public static double ClampWorkSeconds(double configured) => Math.Clamp(configured, 8d, 30d);

    /// <summary>
    /// Where the native clip pose is taken: seal plays from the open end back,
    /// cut plays forward; other modes stay at the start.
    /// </summary>
    public static double UnweldClipTime(double elapsed, double duration, double nativeLength,
        Type05DoorMode mode)
    {
        // A zero or negative duration counts as finished, so seal poses at 0 and cut at the clip's
        // end.
        double fraction = duration > 0d ? Math.Clamp(elapsed / duration, 0d, 1d) : 1d;
        return mode switch
        {
            Type05DoorMode.Seal => (1d - fraction) * nativeLength,
            Type05DoorMode.Cut => fraction * nativeLength,
            _ => 0d,
        };
    }

    /// <summary>
    /// When a weld finished unpressed gets its cue, measured from the moment
    /// its work began.
    /// </summary>
    public static double WeldCueAt(double workStart, double duration) =>
        workStart + Math.Max(0d, duration - 7.83);

    /// <summary>
    /// One carried hit costs 25 integrity.
    /// </summary>
    public static int PressedIntegrity(int integrity) => Math.Max(0, integrity - 25);

    /// <summary>
    /// Rounds up: 100 needs 4 presses, 101 needs 5.
    /// </summary>
    public static int PressesToBreak(int maxIntegrity) =>
        maxIntegrity <= 0 ? 0 : (maxIntegrity + 24) / 25;

    /// <summary>
    /// The integrity setting, clamped to 25..1000.
    /// </summary>
    public static int ClampIntegrity(int configured) => Math.Clamp(configured, 25, 1000);

    /// <summary>
    /// Carried-shot server gate. The per-slot admission clock is checked last,
    /// so a blocked shot does not consume its window.
    /// </summary>
    public static string PressRefusal(in Type05PressFacts facts, Type05PressClock clock,
        int slot, double now)
    {
        if (!facts.WeldPresent) return "no-weld";
        if (!facts.WeldIdMatches) return "stale-weld";
        if (!facts.RoundMatches) return "round";
        if (!facts.SenderOwnsPlayer) return "sender";
        if (!facts.PlayerAlive) return "dead";
        if (facts.Captive) return "captive";
        if (!(facts.ReachDistance <= 2.159f))
            return "reach";
        if (!facts.LineClear) return "line";
        // Checked last because Admit records the time on success; each earlier refusal leaves the
        // slot's window untouched.
        if (!clock.Admit(slot, now)) return "cooldown";
        return null;
    }

    /// <summary>
    /// What a mirrored event makes the door do, given the mode of its running
    /// operation. Reboot cancels nothing.
    /// </summary>
    public static Type05DoorEffect Effect(Type05DoorEvent doorEvent, Type05DoorMode activeMode)
    {
        // The cancel flag is set only while an operation runs; in None these events add no cancel.
        var cancel = activeMode != Type05DoorMode.None
            ? Type05DoorEffect.CancelOperation
            : Type05DoorEffect.None;
        return doorEvent switch
        {
            Type05DoorEvent.Hurt or Type05DoorEvent.Stun or Type05DoorEvent.Shutdown
                or Type05DoorEvent.LeafRemoved or Type05DoorEvent.CatchBusy => cancel,
            Type05DoorEvent.Reboot => Type05DoorEffect.None,
            Type05DoorEvent.FinalDeath => cancel | Type05DoorEffect.ReleaseWelds | Type05DoorEffect.ClearTrap | Type05DoorEffect.ClearGrace,
            Type05DoorEvent.Despawn or Type05DoorEvent.RoundEnd => cancel | Type05DoorEffect.ReleaseWelds | Type05DoorEffect.ClearTrap | Type05DoorEffect.ClearGrace | Type05DoorEffect.ClearLedger,
            Type05DoorEvent.Handover => Type05DoorEffect.EndWait,
            Type05DoorEvent.SealingOff => activeMode switch
            {
                Type05DoorMode.Seal => Type05DoorEffect.CancelOperation,
                _ => Type05DoorEffect.None,
            },
            Type05DoorEvent.DoorsOff => cancel | Type05DoorEffect.ClearTrap,
            _ => Type05DoorEffect.None,
        };
    }

    /// <summary>
    /// Why a seal must not begin on one specific door right now, or null: the
    /// just-broken door's cooldown first, then a planner retry's spacing, then
    /// the ledger of recently refused thresholds.
    /// </summary>
    public static string SealDoorHold(Type05DoorGrace grace, in Type05SealRetry retry,
        Type05SealRefusals refusals, ulong door, Type05Point observation,
        Type05Point robot, double now)
    {
        // Order sets which reason is reported when several apply.
        if (grace.Refuses(door, now)) return "grace";
        if (retry.Waiting(door, now)) return "retry-wait";
        // The door id is narrowed to int to key the refusal ledger.
        return refusals.Blocked((int)door, observation, robot, now) ? "refused-recently" : null;
    }

    /// <summary>
    /// One tick of seal's end predicate: settled once shut with a still leaf,
    /// timeout after two seconds, else nothing yet.
    /// </summary>
    public static string CloseSettle(bool leafPresent, bool leafMoving, double shutSeconds) =>
        shutSeconds > 0d && leafPresent && !leafMoving ? "settled"
        : shutSeconds > 2d ? "timeout"
        : null;

    /// <summary>
    /// Whether a failed close counts toward the three-attempt retry limit.
    /// </summary>
    public static bool CountsAsSealRetry(string reason) =>
        reason is "leaf-removed" or "door-opened" or "deadline";

    /// <summary>
    /// Which apply step the leaf needs to match the desired door state.
    /// </summary>
    public static Type05DoorApply Reconcile(Type05DoorStatus desired, int desiredWeldId,
        int desiredIntegrity, Type05DoorStatus applied, int appliedWeldId,
        int appliedIntegrity, bool cutApplied, bool leafPresent)
    {
        bool welded = applied == Type05DoorStatus.Welded;
        // Idle desire or a missing leaf releases any weld and never applies a cut.
        if (desired == Type05DoorStatus.None || !leafPresent)
            return !welded ? Type05DoorApply.None : Type05DoorApply.ReleaseWeld;
        if (desired == Type05DoorStatus.Welded)
        {
            if (!welded) return Type05DoorApply.ApplyWeld;
            // A different weld id is only released this step; the new weld is applied on a later
            // reconcile.
            if (appliedWeldId != desiredWeldId) return Type05DoorApply.ReleaseWeld;
            return appliedIntegrity != desiredIntegrity ? Type05DoorApply.UpdateIntegrity : Type05DoorApply.None;
        }
        if (welded)
            return cutApplied ? Type05DoorApply.ReleaseWeld : Type05DoorApply.ReleaseAndApplyCut;
        return cutApplied ? Type05DoorApply.None : Type05DoorApply.ApplyCut;
    }

    /// <summary>
    /// Whether the work commits: only seal needs the leaf present.
    /// </summary>
    public static bool WorkCommits(Type05DoorMode mode, bool leafPresent) =>
        mode != Type05DoorMode.Seal || leafPresent;

    /// <summary>Distance of a point from the room centre along the normal, in the XZ plane.</summary>
    private static float Depth(Type05Point centre, Type05Point normal, Type05Point point) =>
        (point.X - centre.X) * normal.X + (point.Z - centre.Z) * normal.Z;
}
