/*
 * Holds the haunt director's pure rules and the bookkeeping that measures an encounter.
 * HauntDirectorSettings carries configured values, and HauntDirectorPolicy turns rolls in [0, 1]
 * into picks and durations. It also judges whether a reveal, committed action, shadow move or
 * phase change may happen. EncounterVisibilityCounter must be started with Begin before Sample
 * accrues anything. It adds up visible, line-of-sight and encounter seconds, counts reveal runs
 * and logs each reveal start in a RevealLedger. End closes the encounter into an
 * EncounterVisibilitySummary, which Format renders as a log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PriveZa.AI;

// The rules the director obeys. Everything is static and pure: every roll-to-value
// conversion lives here.
internal readonly struct HauntDirectorSettings
{
    internal readonly float VisibleFloorFraction;
    internal readonly float VisibleCeilingFraction;
    internal readonly float RevealMaxSeconds;
    internal readonly float HiddenWindowMinSeconds;
    internal readonly float HiddenWindowMaxSeconds;
    internal readonly float AmbientIntervalMinSeconds;
    internal readonly float AmbientIntervalMaxSeconds;
    internal readonly int ScrapThrowsPerRound;
    internal readonly int LiftsPerRound;
    /// <summary>
    /// AmbientWeights[k] is the weight of the AmbientHaunt whose integer value is k; a missing,
    /// non-finite or non-positive entry counts as zero.
    /// </summary>
    internal readonly float[] AmbientWeights;
    internal readonly float RevealMinSeconds;
    internal readonly float StareMinSeconds;
    internal readonly float StareMaxSeconds;
    internal readonly float StareVanishOnLookAwayChance;
    internal readonly float TranslucentRevealChance;

    internal HauntDirectorSettings(float visibleFloorFraction, float visibleCeilingFraction,
        float revealMaxSeconds, float hiddenWindowMinSeconds, float hiddenWindowMaxSeconds,
        float ambientIntervalMinSeconds, float ambientIntervalMaxSeconds,
        int scrapThrowsPerRound, int liftsPerRound, float[] ambientWeights,
        float revealMinSeconds = HauntDirectorPolicy.DefaultRevealMinSeconds,
        float stareMinSeconds = HauntDirectorPolicy.DefaultStareMinSeconds,
        float stareMaxSeconds = HauntDirectorPolicy.DefaultStareMaxSeconds,
        float stareVanishOnLookAwayChance = HauntDirectorPolicy.DefaultStareVanishOnLookAwayChance,
        float translucentRevealChance = HauntDirectorPolicy.DefaultTranslucentRevealChance)
    {
        // Only the visible fractions are normalised here: a non-finite value takes its default,
        // both are clamped to [0, 1], and an inverted pair is swapped; every other argument is
        // stored as given.
        HauntDirectorPolicy.WindowBounds(visibleFloorFraction, visibleCeilingFraction,
            HauntDirectorPolicy.DefaultVisibleFloorFraction,
            HauntDirectorPolicy.DefaultVisibleCeilingFraction, 0f, 1f,
            out VisibleFloorFraction, out VisibleCeilingFraction);
        RevealMaxSeconds = revealMaxSeconds;
        HiddenWindowMinSeconds = hiddenWindowMinSeconds;
        HiddenWindowMaxSeconds = hiddenWindowMaxSeconds;
        AmbientIntervalMinSeconds = ambientIntervalMinSeconds;
        AmbientIntervalMaxSeconds = ambientIntervalMaxSeconds;
        ScrapThrowsPerRound = scrapThrowsPerRound;
        LiftsPerRound = liftsPerRound;
        // The array is kept by reference, so every copy of this struct shares it and sees any
        // later change to its entries.
        AmbientWeights = ambientWeights;
        RevealMinSeconds = revealMinSeconds;
        StareMinSeconds = stareMinSeconds;
        StareMaxSeconds = stareMaxSeconds;
        StareVanishOnLookAwayChance = stareVanishOnLookAwayChance;
        TranslucentRevealChance = translucentRevealChance;
    }

    /// <summary>
    /// Named arguments leave RevealMinSeconds and the stare values at their parameter defaults, so
    /// a watcher holds 10-30 s and other reveals are rolled between 1.5 s and 4 s.
    /// </summary>
    internal static readonly HauntDirectorSettings Defaults =
        new HauntDirectorSettings(
            visibleFloorFraction: HauntDirectorPolicy.DefaultVisibleFloorFraction,
            visibleCeilingFraction: HauntDirectorPolicy.DefaultVisibleCeilingFraction,
            revealMaxSeconds: 4f,
            hiddenWindowMinSeconds: 15f, hiddenWindowMaxSeconds: 45f,
            ambientIntervalMinSeconds: 15f, ambientIntervalMaxSeconds: 45f,
            scrapThrowsPerRound: 2, liftsPerRound: 2,
            ambientWeights: new[] { 0f, 20f, 10f, 5f, 10f, 10f, 65f },
            translucentRevealChance: HauntDirectorPolicy.DefaultTranslucentRevealChance);
}

internal static class HauntDirectorPolicy
{
    // The shadow's sight gap: spawn 6-20 m out, dissolve past 25 m.
    internal const float ShadowMinMeters = 6f;
    internal const float ShadowMaxMeters = 20f;
    internal const float VisibilityRangeMeters = 25f;
    internal const float RollingWindowSeconds = 120f;
    internal const float PulseMinSeconds = 0.3f;
    internal const float PulseMaxSeconds = 0.8f;
    internal const float LightsOutSeconds = 2f;
    internal const float ShadowRetargetMinSeconds = 2f;
    internal const float ShadowRetargetMaxSeconds = 12f;
    internal const float ConcealLeadSeconds = 1.1f;
    internal const float DefaultHiddenWindowMinSeconds = 15f;
    internal const float DefaultHiddenWindowMaxSeconds = 45f;
    internal const float DefaultAmbientIntervalMinSeconds = 15f;
    internal const float DefaultAmbientIntervalMaxSeconds = 45f;
    internal const float DefaultRevealMinSeconds = 1.5f;
    internal const float DefaultStareMinSeconds = 10f;
    internal const float DefaultStareMaxSeconds = 30f;
    internal const float DefaultStareVanishOnLookAwayChance = 0.5f;
    internal const float DefaultTranslucentRevealChance = 0.25f;
    internal const float DefaultVisibleFloorFraction = 0.1f;
    internal const float DefaultVisibleCeilingFraction = 0.2f;

    internal const float HiddenWindowLowerBound = 2f;
    internal const float HiddenWindowUpperBound = 300f;

    /// <summary>
    /// The range a configured stare window is clamped into by StareBounds.
    /// </summary>
    internal const float StareLowerBound = 2f;
    internal const float StareUpperBound = 60f;

    // Set when a reveal rolled the translucent paint.
    internal const byte TranslucentRevealFlag = 1 << 0;

    // Tolerance for comparing planned seconds against budgets and caps.
    private const float BudgetToleranceSeconds = 0.001f;

    // Before this much encounter time has run, the visible ceiling is not judged.
    internal const float VisibilityGraceSeconds = 30f;
    /// <summary>
    /// Fixed regardless of settings; a lunge's budget is its planned seconds, so a lunge plan over
    /// 6 s is refused as too long.
    /// </summary>
    internal const float LungeBeatCapSeconds = 6f;
    internal const AmbientHaunt LastAmbient = AmbientHaunt.GhostHaunt;
    private const RevealBeat LastBeat = RevealBeat.Lunge;

    // Clamps a (min, max) window into its bounds, falling back to the defaults for
    // non-finite values, and swaps an inverted pair.
    internal static void WindowBounds(float min, float max, float defaultMin, float defaultMax,
        float lowerBound, float upperBound, out float low, out float high)
    {
        // With the stare arguments, (NaN, 400) becomes (10, 60), and (50, 5) stays in bounds and
        // is swapped to (5, 50).
        low = Math.Clamp(Finite(min) ? min : defaultMin, lowerBound, upperBound);
        high = Math.Clamp(Finite(max) ? max : defaultMax, lowerBound, upperBound);
        if (low > high) (low, high) = (high, low);
    }

    /// <summary>
    /// The stare window is normalised on every read because the settings constructor stores it
    /// unchecked.
    /// </summary>
    private static void StareBounds(in HauntDirectorSettings s,
        out float min, out float max) =>
        WindowBounds(s.StareMinSeconds, s.StareMaxSeconds,
            DefaultStareMinSeconds, DefaultStareMaxSeconds,
            StareLowerBound, StareUpperBound, out min, out max);

    /// <summary>
    /// A kind outside (None, LastAmbient] maps to 0, so it can never appear in an availability
    /// mask; otherwise the bit index is the kind's integer value.
    /// </summary>
    internal static uint MaskOf(AmbientHaunt kind) =>
        kind > AmbientHaunt.None && kind <= LastAmbient
            ? 1u << (int)kind : 0u;

    // The masked total as a float, capped at the float maximum.
    internal static float AmbientWeightTotal(in HauntDirectorSettings s, uint availableMask) =>
        (float)Math.Min(float.MaxValue, AmbientTotal(s, availableMask));

    // Sums run in double; a non-finite or non-positive weight counts as zero.
    private static double AmbientTotal(in HauntDirectorSettings s, uint availableMask)
    {
        double total = 0d;
        for (int i = (int)AmbientHaunt.None + 1; i <= (int)LastAmbient; i++)
            total += AmbientWeight(s, availableMask, i);
        return total;
    }

    private static float AmbientWeight(in HauntDirectorSettings s, uint availableMask, int kind)
    {
        // A kind contributes nothing when its mask bit is off or when the weights array is missing
        // or too short to hold it.
        if ((availableMask & (1u << kind)) == 0u || s.AmbientWeights == null ||
            kind >= s.AmbientWeights.Length) return 0f;
        float w = s.AmbientWeights[kind];
        return Finite(w) && w > 0f ? w : 0f;
    }

    // Weighted pick over the available kinds; None when nothing is available or the
    // total weight is zero.
    internal static AmbientHaunt PickAmbient(in HauntDirectorSettings s, uint availableMask,
        float roll01)
    {
        // Each kind wins with probability weight / total. Example: two available kinds weighing 20
        // and 10 give a total of 30. A roll of 0.7 gives a pick of 21; the first subtraction
        // leaves 1 and the second leaves -9, so the second kind is chosen.
        double total = AmbientTotal(s, availableMask);
        if (total <= 0d) return AmbientHaunt.None;
        double pick = ClampRoll01(roll01) * total;
        AmbientHaunt last = AmbientHaunt.None;
        for (int i = (int)AmbientHaunt.None + 1; i <= (int)LastAmbient; i++)
        {
            float w = AmbientWeight(s, availableMask, i);
            if (w <= 0f) continue;
            last = (AmbientHaunt)(byte)i;
            pick -= w;
            if (pick < 0d) return last;
        }
        return last; // float rounding at the top edge lands on the last kind
    }

    internal static uint MaskOf(RevealBeat beat) =>
        beat > RevealBeat.None && beat <= LastBeat ? 1u << (int)beat : 0u;

    // Weighted pick over the available beats; None when none are.
    internal static RevealBeat PickRevealBeat(uint availableMask, float roll01)
    {
        // The weights are fixed in RevealBeatWeight, so Lunge and any beat not listed there weigh
        // zero and are never picked, even with their bit set.
        float total = 0f;
        for (int i = (int)RevealBeat.None + 1; i <= (int)LastBeat; i++)
            if ((availableMask & (1u << i)) != 0) total += RevealBeatWeight(i);
        if (total <= 0f) return RevealBeat.None;
        // Example: with only Hallway (40) and Emergence (60) available, the total is 100 and
        // Emergence wins 60 % of rolls.
        float pick = ClampRoll01(roll01) * total;
        RevealBeat last = RevealBeat.None;
        for (int i = (int)RevealBeat.None + 1; i <= (int)LastBeat; i++)
        {
            float w = RevealBeatWeight(i);
            if ((availableMask & (1u << i)) == 0 || w <= 0f) continue;
            last = (RevealBeat)(byte)i;
            pick -= w;
            if (pick < 0f) return last;
        }
        return last;
    }

    private static float RevealBeatWeight(int beat) =>
        beat == (int)RevealBeat.Hallway ? 40f :
        beat == (int)RevealBeat.Watcher ? 30f :
        beat == (int)RevealBeat.Emergence ? 60f :
        beat == (int)RevealBeat.Stare ? 20f :
        beat == (int)RevealBeat.Roll ? 20f : 0f;

    internal static string StagingName(BeatStaging staging) =>
        staging == BeatStaging.Fallback ? "fallback" : "ideal";

    // Per-beat cap: the lunge has its own fixed cap, the watcher uses the stare
    // window's maximum, every other beat the reveal maximum.
    internal static float RevealBeatCap(in HauntDirectorSettings s, RevealBeat beat)
    {
        if (beat == RevealBeat.Lunge) return LungeBeatCapSeconds;
        if (beat == RevealBeat.Watcher)
        {
            StareBounds(s, out _, out float max);
            return max;
        }
        return s.RevealMaxSeconds;
    }

    // The planned hold for one beat, or NaN when the planned seconds or the
    // configured maximum are not usable numbers.
    internal static float RevealBudgetSeconds(in HauntDirectorSettings s, RevealBeat beat,
        float plannedSeconds, float roll01)
    {
        // A watcher ignores the plan: its hold is rolled within the stare window, so 10-30 s with
        // roll 0.5 gives 20 s.
        if (beat == RevealBeat.Watcher)
        {
            StareBounds(s, out float min, out float max);
            return min + (max - min) * ClampRoll01(roll01);
        }
        if (!Finite(plannedSeconds) || plannedSeconds < 0f) return float.NaN;
        // A lunge holds exactly its plan; its 6 s cap is enforced later by RevealAllowed.
        if (beat == RevealBeat.Lunge) return plannedSeconds;
        if (!Finite(s.RevealMaxSeconds)) return float.NaN;
        // The floor is the reveal minimum (1.5 s if non-finite, at least 0, at most the maximum),
        // raised to the plan. Example with min 1.5 and max 4: plan 2 with roll 0.5 gives floor 2
        // and result 3. Plan 5 gives floor and result 5, which RevealAllowed refuses as over the 4
        // s cap.
        float floor = Math.Max(Math.Min(Finite(s.RevealMinSeconds) ? Math.Max(0f, s.RevealMinSeconds) : DefaultRevealMinSeconds, s.RevealMaxSeconds), plannedSeconds);
        float max2 = Math.Max(floor, s.RevealMaxSeconds);
        return floor + (max2 - floor) * ClampRoll01(roll01);
    }

    // A plan longer than its budget, or a budget over the beat's cap, is refused as
    // too long. Invalid visible or encounter seconds are refused as over budget, and
    // past the grace time so is visible time over the ceiling fraction of the
    // encounter.
    internal static RevealRefusal RevealAllowed(in HauntDirectorSettings s, RevealBeat beat,
        float visibleSeconds, float encounterSeconds, float plannedSeconds,
        float budgetSeconds)
    {
        // The 0.001 s tolerance keeps tiny float differences between plan, budget and cap from
        // refusing a reveal.
        float cap = RevealBeatCap(s, beat);
        if (!Finite(plannedSeconds) || plannedSeconds < 0f || !Finite(budgetSeconds) ||
            budgetSeconds < 0f || !Finite(cap) || cap < 0f ||
            plannedSeconds > budgetSeconds + BudgetToleranceSeconds ||
            budgetSeconds > cap + BudgetToleranceSeconds) return RevealRefusal.TooLong;
        // The && binds before ||, so the ceiling is judged only from 30 s of encounter time on.
        // With ceiling 0.2, 7 s visible in a 30 s encounter exceeds 6 s and is refused, while the
        // same 7 s at 29 s passes.
        float ceiling = s.VisibleCeilingFraction;
        return !Finite(visibleSeconds) || !Finite(encounterSeconds) || visibleSeconds < 0f ||
            encounterSeconds < 0f ||
            encounterSeconds >= VisibilityGraceSeconds &&
            visibleSeconds > (double)ceiling * encounterSeconds ?
            RevealRefusal.OverBudget : RevealRefusal.None;
    }

    // Remaining seconds of a reveal's budget, floored at zero.
    internal static float RevealSecondsLeft(float budgetSeconds, float revealElapsed) =>
        Finite(budgetSeconds) && Finite(revealElapsed)
            ? Math.Max(0f, budgetSeconds - revealElapsed) : 0f;

    // The per-reveal extras byte: watchers and emergences roll the translucent paint.
    internal static byte RevealFlags(in HauntDirectorSettings s, RevealBeat beat, float roll01) =>
        (byte)((beat == RevealBeat.Watcher || beat == RevealBeat.Emergence) &&
            Finite(s.TranslucentRevealChance) && s.TranslucentRevealChance > 0f &&
            (s.TranslucentRevealChance >= 1f ||
             ClampRoll01(roll01) < s.TranslucentRevealChance)
            ? TranslucentRevealFlag : 0);

    // Translucency shows only in the reveal phase with the flag set.
    internal static bool TranslucentRevealShown(byte phaseByte, byte flags) =>
        DerivePhase(phaseByte) == DirectorPhase.Reveal &&
        (flags & TranslucentRevealFlag) != 0;

    /// <summary>
    /// Needs contactDue and a non-negative count. A scrap throw or lift passes while the count is
    /// under that action's per-round limit: with a limit of 2, counts 0 and 1 pass and 2 is
    /// refused. Every other action is refused.
    /// </summary>
    internal static bool CommittedAllowed(in HauntDirectorSettings s, CommittedAction action,
        bool contactDue, int usedThisRound)
    {
        if (!contactDue || usedThisRound < 0) return false;
        if (action == CommittedAction.ScrapThrow) return usedThisRound < s.ScrapThrowsPerRound;
        return action == CommittedAction.Lift && usedThisRound < s.LiftsPerRound;
    }

    // Committed while one is in flight, unchanged while the body is concealed,
    // reveal otherwise.
    internal static DirectorPhase NextServerPhase(DirectorPhase current, bool committedActive,
        bool bodyConcealed)
    {
        // An in-flight committed action outranks concealment; a concealed body keeps whatever
        // phase it already had, Committed included.
        if (committedActive) return DirectorPhase.Committed;
        return bodyConcealed ? current : DirectorPhase.Reveal;
    }

    internal static bool ConcealDue(bool encounterActive, bool committedActive,
        bool wallPhasing) => encounterActive && !committedActive && wallPhasing;

    // Relocate when outside the sight gap after the minimum retarget time, or
    // always after the maximum retarget time.
    internal static bool ShadowRelocateDue(float distanceToGroup, float secondsSinceLastMove)
    {
        // The && binds before ||. Examples: at 25 m after 3 s the shadow relocates; at 10 m it
        // relocates only once 12 s have passed; at 4 m after 1 s it does not.
        return (distanceToGroup < ShadowMinMeters ||
                distanceToGroup > ShadowMaxMeters) && secondsSinceLastMove >= ShadowRetargetMinSeconds ||
            secondsSinceLastMove >= ShadowRetargetMaxSeconds;
    }

    /// <summary>
    /// Roll 0 gives 6 m, 1 gives 20 m and 0.5 gives 13 m; PulseSeconds maps 0.5 to 0.55 s the same
    /// way.
    /// </summary>
    internal static float ShadowDistance(float roll01) =>
        ShadowMinMeters + (ShadowMaxMeters - ShadowMinMeters) * ClampRoll01(roll01);

    internal static float PulseSeconds(float roll01) =>
        PulseMinSeconds + (PulseMaxSeconds - PulseMinSeconds) * ClampRoll01(roll01);

    // Compares squared distances (no square root).
    internal static bool InVisibilityRange(float distanceSquared) =>
        distanceSquared <= VisibilityRangeMeters * VisibilityRangeMeters;

    /// <summary>
    /// Bytes 1-3 are cast straight to DirectorPhase; any other byte reads as None.
    /// </summary>
    internal static DirectorPhase DerivePhase(byte phaseByte) =>
        phaseByte >= (byte)1 && phaseByte <= (byte)3
            ? (DirectorPhase)phaseByte : DirectorPhase.None;

    internal static float ClampRoll01(float value)
    {
        // A non-finite roll becomes the midpoint, so a pick lands mid-range instead of propagating
        // NaN.
        if (!Finite(value)) return 0.5f;
        return Math.Clamp(value, 0f, 1f);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Holds the five beats that have a pick weight; Lunge is not in it.
    /// </summary>
    internal static readonly uint RevealBeatsMask = MaskOf(RevealBeat.Hallway) |
        MaskOf(RevealBeat.Watcher) | MaskOf(RevealBeat.Emergence) |
        MaskOf(RevealBeat.Stare) | MaskOf(RevealBeat.Roll);
}

// Reveal starts over a rolling window: the largest count of starts seen in any
// 120 s span.
internal sealed class RevealLedger
{
    /// <summary>
    /// Start times in recording order; pruning drops only from the head, so times are expected to
    /// arrive in non-decreasing order.
    /// </summary>
    private readonly Queue<double> _starts = new Queue<double>(16);

    /// <summary>
    /// The peak queue length right after a Record, i.e. the most starts within 120 s ending at some
    /// recorded start.
    /// </summary>
    internal int MaxInAnyWindow { get; private set; }

    internal void Clear()
    {
        _starts.Clear();
        MaxInAnyWindow = 0;
    }

    internal void Record(double startTime)
    {
        // A non-finite time leaves both the queue and the peak unchanged.
        if (double.IsNaN(startTime) || double.IsInfinity(startTime)) return;
        Prune(startTime);
        _starts.Enqueue(startTime);
        MaxInAnyWindow = Math.Max(MaxInAnyWindow, _starts.Count);
    }

    internal int CountInWindow(double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return 0;
        Prune(now);
        int count = 0;
        // Starts stamped after now are kept but not counted.
        foreach (double start in _starts)
            if (start <= now) count++;
        return count;
    }

    private void Prune(double now)
    {
        // A start exactly 120 s old is dropped: with now at 200, a start at 80 goes and one at
        // 80.5 stays.
        double cutoff = now - HauntDirectorPolicy.RollingWindowSeconds;
        while (_starts.Count > 0 && _starts.Peek() <= cutoff) _starts.Dequeue();
    }
}

// Accumulates an encounter's encounter, visible and line-of-sight seconds plus
// reveal counts from timestamped samples.
internal sealed class EncounterVisibilityCounter
{
    private double _visibleSeconds;
    private double _lineOfSightSeconds;
    private double _encounterSeconds;

    internal bool Active { get; private set; }
    internal int Index { get; private set; }
    internal float VisibleSeconds => (float)_visibleSeconds;
    internal float EncounterSeconds => (float)_encounterSeconds;
    internal float LineOfSightSeconds => (float)_lineOfSightSeconds;

    // Zero while no encounter time has accrued.
    internal float VisibleFraction => _encounterSeconds > 0d
        ? (float)(_visibleSeconds / _encounterSeconds) : 0f;

    // A reveal is a maximal run of samples with the body shown.
    internal int Reveals { get; private set; }
    internal float LongestRevealSeconds => (float)_longestRevealSeconds;
    internal bool InReveal { get; private set; }

    private double _currentRevealSeconds;
    private double _longestRevealSeconds;
    private bool _onScreen;
    private bool _lineOfSight;

    private readonly RevealLedger _ledger = new RevealLedger();
    /// <summary>
    /// NaN until Begin; SampleSeconds turns a NaN gap into zero elapsed time.
    /// </summary>
    private double _lastSampleTime = double.NaN;

    /// <summary>
    /// Restarts numbering, so the next Begin yields Index 1.
    /// </summary>
    internal void ResetIndex()
    {
        Index = 0;
        Active = false;
        ClearTotals();
    }

    /// <summary>
    /// ClearTotals runs first because it resets the sample clock to NaN; setting the clock
    /// afterwards makes the first Sample measure from this moment.
    /// </summary>
    internal void Begin(double now)
    {
        ClearTotals();
        Index++;
        Active = true;
        _lastSampleTime = now;
    }

    private void ClearTotals()
    {
        _ledger.Clear();
        _lastSampleTime = double.NaN;
        _visibleSeconds = _lineOfSightSeconds = _encounterSeconds =
            _currentRevealSeconds = _longestRevealSeconds = 0d;
        Reveals = 0;
        InReveal = false;
        _onScreen = _lineOfSight = false;
    }

    // Adds the time since the last sample; a sample stamped before the last one
    // is ignored.
    internal void Sample(double now, bool bodyShown, bool onScreen, bool lineOfSight = false)
    {
        // Samples before Begin or after End are ignored.
        if (!Active || !Finite(now)) return;
        if (Finite(_lastSampleTime) && now < _lastSampleTime) return;
        // Example: samples at 10.0 and 10.4 add 0.4 s, while a 3 s gap adds only 1 s.
        double elapsed = SampleSeconds(now);
        _encounterSeconds += elapsed;
        // Encounter time always accrues; visible time needs the body both shown and on screen;
        // line-of-sight time also counts a shown body that is only in line of sight.
        if (bodyShown && onScreen) _visibleSeconds += elapsed;
        if (bodyShown && (onScreen || lineOfSight)) _lineOfSightSeconds += elapsed;
        if (bodyShown)
        {
            if (!InReveal)
            {
                InReveal = true;
                Reveals++;
                // The start is stamped at the beginning of the interval that first showed the
                // body. With the previous sample at 10.0 and this one at 10.2, 10.0 is recorded;
                // after a clamped gap the stamp is now minus one second.
                _ledger.Record(now - elapsed);
            }
            _currentRevealSeconds += elapsed;
            if (_currentRevealSeconds > _longestRevealSeconds)
                _longestRevealSeconds = _currentRevealSeconds;
        }
        else
        {
            // Any sample without the body ends the run, so the next shown sample begins a new
            // reveal.
            InReveal = false;
            _currentRevealSeconds = 0d;
        }
        _lastSampleTime = now;
        _onScreen = onScreen;
        _lineOfSight = lineOfSight;
    }

    internal int RevealsInWindow(double now) => _ledger.CountInWindow(now);

    // Takes a final sample with the last flags and returns the encounter summary.
    internal EncounterVisibilitySummary End(double now)
    {
        // The closing sample reuses the last shown state and flags, crediting the time since the
        // previous sample as if nothing changed.
        if (Active) Sample(now, InReveal, _onScreen, _lineOfSight);
        Active = false;
        InReveal = false;
        _currentRevealSeconds = 0d;
        // Index and totals stay readable after End until the next Begin or ResetIndex.
        return new EncounterVisibilitySummary(Index, VisibleSeconds, EncounterSeconds,
            Reveals, _ledger.MaxInAnyWindow, LongestRevealSeconds, LineOfSightSeconds);
    }

    // Each sample's contribution is clamped to at most one second.
    private double SampleSeconds(double now)
    {
        // A NaN clock gives a NaN difference, which yields zero; the clamp's lower bound also
        // zeroes any negative gap.
        double elapsed = now - _lastSampleTime;
        return Finite(elapsed) ? Math.Clamp(elapsed, 0d, 1d) : 0d;
    }

    private static bool Finite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    // The encounter's diagnostic log line.
    internal static string Format(in EncounterVisibilitySummary s, string phase,
        float shareFraction, float shareSeconds) =>
        string.Format(CultureInfo.InvariantCulture,
            "[Passenger] Encounter {0}: seen {1:0.0} s ({2:0.0} %), line of sight {3:0.0} s, encounter {4:0} s, " +
            "reveals {5} (max {6} per 2 min), longest reveal {7:0.0} s, phase {8}, visible from B {9:0.0} % of {10:0} s",
            s.Index, s.VisibleSeconds, s.VisibleFraction * 100f, s.LineOfSightSeconds,
            s.EncounterSeconds, s.Reveals, s.MaxRevealsPerTwoMinutes,
            s.LongestRevealSeconds, phase, shareFraction * 100f, shareSeconds);
}

// One encounter's diagnostics.
internal readonly struct EncounterVisibilitySummary
{
    internal readonly int Index;
    internal readonly float VisibleSeconds;
    internal readonly float EncounterSeconds;
    internal readonly float LineOfSightSeconds;
    internal readonly int Reveals;
    /// <summary>
    /// The ledger's peak over the encounter; Format reports it per 2 min because the window is 120
    /// s.
    /// </summary>
    internal readonly int MaxRevealsPerTwoMinutes;
    internal readonly float LongestRevealSeconds;
    internal readonly float VisibleFraction;

    internal EncounterVisibilitySummary(int index, float visibleSeconds,
        float encounterSeconds, int reveals, int maxRevealsPerTwoMinutes,
        float longestRevealSeconds, float lineOfSightSeconds)
    {
        Index = index;
        VisibleSeconds = visibleSeconds;
        EncounterSeconds = encounterSeconds;
        Reveals = reveals;
        MaxRevealsPerTwoMinutes = maxRevealsPerTwoMinutes;
        LongestRevealSeconds = longestRevealSeconds;
        LineOfSightSeconds = lineOfSightSeconds;
        // Recomputed from the float totals; zero for an encounter with no accrued time.
        VisibleFraction = encounterSeconds > 0f ? visibleSeconds / encounterSeconds : 0f;
    }
}
