namespace PriveZa.AI;

using System;

/// <summary>Rules for one haunting level's leased phase/cadence machine.</summary><remarks>Pure: the spawning service lets battery gates, loot research and spawn eligibility veto a chosen beat.</remarks>
internal static class HauntEscalationPolicy
{
    internal const float DefaultPhaseMinSeconds = 35f;
    internal const float DefaultPhaseMaxSeconds = 60f;
    internal const float DefaultPhaseDropAfterSeconds = 180f;
    internal const float DefaultHiddenWindowFloorCutSeconds = 15f;
    internal const float DefaultRevealIntervalMinSeconds = 20f;
    internal const float DefaultRevealIntervalMaxSeconds = 45f;
    internal const float DefaultContactIntervalMinSeconds = 30f;
    internal const float DefaultContactIntervalMaxSeconds = 60f;
    internal const float DefaultPossessionIntervalMinSeconds = 20f;
    internal const float DefaultPossessionIntervalMaxSeconds = 40f;

    /// <summary>A refused possession re-offers sooner than a normal 20 to 40 seconds wait.</summary>
    internal const float PossessionRetryMinSeconds = 5f;

    internal const float PossessionRetryMaxSeconds = 10f;

    /// <summary>Start haunting with an immediate tell: first reveal lands 20 to 30 seconds in.</summary>
    internal const float FirstRevealMinSeconds = 20f;

    internal const float FirstRevealMaxSeconds = 30f;

    /// <summary>A possession refused this many times forgoes the owed lunge and stands down, so the Director can never predict a forced contact.</summary>
    internal const int LungeRefusalsToLapse = 3;
    internal const float PhaseLowerBound = 5f;
    internal const float PhaseUpperBound = 600f;
    internal const float DropAfterLowerBound = 10f;
    internal const float DropAfterUpperBound = 1800f;
    internal const float IntervalLowerBound = 5f;
    internal const float IntervalUpperBound = 600f;
    internal const float AmbientLowerBound = 5f;
    internal const float AmbientUpperBound = 120f;
    /// <summary>
    /// Below this many measured seconds State reports Grace whatever the fraction, so early samples
    /// can neither force nor block reveals.
    /// </summary>
    internal const float ShareGraceSeconds = 30f;
    /// <summary>
    /// Caps one tick or sample slice, so a stalled host adds at most 5 seconds of phase time or
    /// share weight; a 12 second gap counts as 5.
    /// </summary>
    internal const double MaxTickGapSeconds = 5d;
    /// <summary>
    /// The three weights total 100, so with every contact available they read directly as
    /// percentages.
    /// </summary>
    internal const float ContactLungeWeight = 40f;
    internal const float ContactThrowWeight = 30f;
    internal const float ContactLiftWeight = 30f;
    /// <summary>
    /// MaskOf sets bits by enum value and PickContact walks only bits 1 to 3, so the contact values
    /// must stay within 1 to 3.
    /// </summary>
    internal static readonly uint AllContactsMask =
        MaskOf(HauntContact.Lunge) | MaskOf(HauntContact.ScrapThrow) | MaskOf(HauntContact.Lift);

    /// <summary>
    /// Only A, B and C have a rolled length; D is open-ended and any other phase gets zero. Roll
    /// 0.5 over a 35 to 60 range gives 47.5 seconds.
    /// </summary>
    internal static float PhaseSeconds(in HauntEscalationSettings s, HauntPhase phase, float roll01) =>
        phase switch
        {
            HauntPhase.C => Uniform(s.PhaseCMinSeconds, s.PhaseCMaxSeconds, roll01),
            HauntPhase.B => Uniform(s.PhaseBMinSeconds, s.PhaseBMaxSeconds, roll01),
            HauntPhase.A => Uniform(s.PhaseAMinSeconds, s.PhaseAMaxSeconds, roll01),
            _ => 0f,
        };

    /// <summary>
    /// An unknown category returns positive infinity, which every comparison treats as never due.
    /// </summary>
    internal static float IntervalSeconds(in HauntEscalationSettings s, HauntBeatCategory category, float roll01) =>
        category switch
        {
            HauntBeatCategory.Possession => Uniform(
                s.PossessionIntervalMinSeconds,
                s.PossessionIntervalMaxSeconds,
                roll01),
            HauntBeatCategory.Contact => Uniform(
                s.ContactIntervalMinSeconds,
                s.ContactIntervalMaxSeconds,
                roll01),
            HauntBeatCategory.Reveal => Uniform(
                s.RevealIntervalMinSeconds,
                s.RevealIntervalMaxSeconds,
                roll01),
            _ => float.PositiveInfinity,
        };

    /// <summary>
    /// The same roll feeds both windows and the shorter wins, so a retry is never slower than an
    /// ordinary possession wait. With 20 to 40 and roll 0.5 that is min(7.5, 30) = 7.5; with 5 to 6
    /// it is min(7.5, 5.5) = 5.5.
    /// </summary>
    internal static float PossessionRetrySeconds(
        in HauntEscalationSettings s,
        float roll01) =>
        Math.Min(
            Uniform(PossessionRetryMinSeconds, PossessionRetryMaxSeconds, roll01),
            IntervalSeconds(in s, HauntBeatCategory.Possession, roll01));

    internal static float AmbientIntervalSeconds(in HauntEscalationSettings s, float roll01) =>
        Uniform(s.AmbientIntervalMinSeconds, s.AmbientIntervalMaxSeconds, roll01);

    internal static float HiddenWindowSeconds(in HauntEscalationSettings s, float roll01) =>
        Uniform(s.HiddenWindowMinSeconds, s.HiddenWindowMaxSeconds, roll01);

    internal static float FirstRevealSeconds(float roll01) =>
        Uniform(FirstRevealMinSeconds, FirstRevealMaxSeconds, roll01);

    /// <summary>Phase A watches the player and Phase B adds only visible reveals; both are too soft for contact or possession.</summary>
    internal static bool PhaseAllowsAmbient(HauntPhase phase) =>
        phase is >= HauntPhase.A and <= HauntPhase.D;

    /// <summary>
    /// Relies on the enum order A &lt; B &lt; C &lt; D: contact opens at C, reveal at B, possession
    /// only at D; None passes nothing.
    /// </summary>
    internal static bool PhaseAllows(HauntPhase phase, HauntBeatCategory category)
    {
        switch (category)
        {
            case HauntBeatCategory.Contact:
                return phase is >= HauntPhase.C and <= HauntPhase.D;
            case HauntBeatCategory.Reveal:
                return phase is >= HauntPhase.B and <= HauntPhase.D;
            default:
                return category == HauntBeatCategory.Possession && phase == HauntPhase.D;
        }
    }

    /// <summary>
    /// Any byte outside A..D becomes None, so the cast never yields an undefined phase.
    /// </summary>
    internal static HauntPhase PhaseFromByte(byte phaseByte) =>
        phaseByte is >= (byte)HauntPhase.A and <= (byte)HauntPhase.D
            ? (HauntPhase)phaseByte
            : HauntPhase.None;

    internal static double HiddenWindowEndsAt(
        in HauntEscalationSettings s,
        HauntPhase phase,
        double windowStart,
        float windowSeconds,
        ShareState share)
    {
        // A non-finite start or length gives negative infinity, so now < end is always false and
        // the window never holds beats back.
        if (
            !Finite(windowStart)
            || float.IsNaN(windowSeconds)
            || float.IsInfinity(windowSeconds)
        )
        {
            return double.NegativeInfinity;
        }
        // A negative length counts as zero.
        double capped = Math.Max(0f, windowSeconds);
        // Below the visible floor, in phases that allow reveals, the window is cut short: start
        // 100, length 40 and a cut of 15 end at 115 instead of 140.
        if (share == ShareState.BelowFloor && PhaseAllows(phase, HauntBeatCategory.Reveal))
        {
            capped = Math.Min(capped, s.HiddenWindowFloorCutSeconds);
        }
        return windowStart + capped;
    }

    /// <summary>Compatibility/test overload; normal AI uses the split-state spawning service.</summary>
    internal static HauntBeatCategory NextBeat(
        in HauntEscalationSettings s,
        HauntPhase phase,
        double now,
        double windowStart,
        float windowSeconds,
        double firstRevealDueAt,
        double revealDueAt,
        double contactDueAt,
        double possessionDueAt,
        ShareState share,
        bool contactPossible,
        bool possessionPossible,
        bool lungeOwed,
        out bool preferWatcher)
    {
        preferWatcher = false;
        // A non-finite clock schedules nothing.
        if (!Finite(now))
        {
            return HauntBeatCategory.None;
        }
        // Possession is checked before the first reveal and the hidden window, so neither holds a
        // due possession back; only an owed lunge does.
        if (
            possessionPossible
            && PhaseAllows(phase, HauntBeatCategory.Possession)
            && now >= possessionDueAt
            && !lungeOwed
        )
        {
            return HauntBeatCategory.Possession;
        }
        // This also fires in Phase A, where ordinary reveals are not allowed, and it ignores the
        // hidden window.
        if (PhaseAllowsAmbient(phase) && now >= firstRevealDueAt) // Start the level with an immediate tell.
        {
            return HauntBeatCategory.Reveal;
        }
        // Everything below waits out the hidden window.
        if (
            now
            < HiddenWindowEndsAt(
                in s,
                phase,
                windowStart,
                windowSeconds,
                share
            )
        )
        {
            return HauntBeatCategory.None;
        }
        // Contact outranks all reveal flavour: Director/watcher work yields when one is due.
        if (ContactWaiting(phase, now, contactDueAt, possessionDueAt, contactPossible, possessionPossible, lungeOwed))
        {
            return HauntBeatCategory.Contact;
        }
        // Above the ceiling reveals stop entirely, even when due.
        if (!PhaseAllows(phase, HauntBeatCategory.Reveal) || share == ShareState.AboveCeiling)
        {
            return HauntBeatCategory.None;
        }
        // Below the floor a reveal goes out without waiting for revealDueAt and asks for the
        // watcher; Grace and InBand both wait for the due time. This holds even when a null
        // cadence left every due time infinite.
        bool forced = share == ShareState.BelowFloor;
        // Written as a negated >= so a NaN due time reads as not due.
        if (!forced && !(now >= revealDueAt))
        {
            return HauntBeatCategory.None;
        }
        preferWatcher = forced;
        return HauntBeatCategory.Reveal;
    }

    /// <summary>Contact half on its own cadence, except a due lunge still owed gets the very next attempt — otherwise a refused Director could starve past that owed contact.</summary>
    internal static bool ContactWaiting(
        HauntPhase phase,
        double now,
        double contactDueAt,
        double possessionDueAt,
        bool contactPossible,
        bool possessionPossible,
        bool lungeOwed)
    {
        if (
            !Finite(now)
            || !contactPossible
            || !PhaseAllows(phase, HauntBeatCategory.Contact)
        )
        {
            return false;
        }
        // While a possession is due, contact takes the slot only when the lunge is owed; otherwise
        // possession goes first and contact waits regardless of contactDueAt.
        if (
            possessionPossible
            && PhaseAllows(phase, HauntBeatCategory.Possession)
            && now >= possessionDueAt
        )
        {
            return lungeOwed;
        }
        return now >= contactDueAt;
    }

    /// <inheritdoc cref="NextBeat(in HauntEscalationSettings, HauntPhase, double, double, float, double, double, double, double, ShareState, bool, bool, bool, out bool)" />
    internal static HauntBeatCategory NextBeat(
        in HauntEscalationSettings s,
        HauntPhase phase,
        double now,
        double windowStart,
        float windowSeconds,
        HauntCadence cadence,
        ShareState share,
        bool contactPossible,
        bool possessionPossible,
        bool lungeOwed,
        out bool preferWatcher
    ) =>
        NextBeat(
            in s,
            phase,
            now,
            windowStart,
            windowSeconds,
            cadence?.FirstRevealDueAt ?? double.PositiveInfinity,
            cadence?.RevealDueAt ?? double.PositiveInfinity,
            cadence?.ContactDueAt ?? double.PositiveInfinity,
            cadence?.PossessionDueAt ?? double.PositiveInfinity,
            share,
            contactPossible,
            possessionPossible,
            lungeOwed,
            out preferWatcher
        );

    /// <summary>
    /// Anything outside Lunge..Lift, None included, maps to no bit.
    /// </summary>
    internal static uint MaskOf(HauntContact contact) =>
        contact is >= HauntContact.Lunge and <= HauntContact.Lift ? 1u << (byte)contact : 0u;

    /// <summary>
    /// Takes a bit index, not the enum; an unknown index weighs zero.
    /// </summary>
    private static float ContactWeight(int contact) =>
        contact switch
        {
            (int)HauntContact.Lift => ContactLiftWeight,
            (int)HauntContact.ScrapThrow => ContactThrowWeight,
            (int)HauntContact.Lunge => ContactLungeWeight,
            _ => 0f,
        };

    /// <summary>The first contact's lunge:throw:lift 40:30:30 odds, restricted to the contacts that are currently eligible.</summary>
    internal static HauntContact PickContact(uint availableMask, float roll01)
    {
        // Bits outside 1 to 3 in the mask are ignored.
        float total = 0f;
        for (int contact = 1; contact <= 3; contact++)
        {
            if ((availableMask & (1u << contact)) != 0)
            {
                total += ContactWeight(contact);
            }
        }
        // An empty mask yields None.
        if (total <= 0f)
        {
            return HauntContact.None;
        }
        // Scales the roll to the available total: with two 30-weight contacts the total is 60 and
        // roll 0.5 gives 30, which the first brings to exactly zero, so the second in bit order is
        // returned.
        float target = HauntDirectorPolicy.ClampRoll01(roll01) * total;
        var last = HauntContact.None;
        for (int contact = 1; contact <= 3; contact++)
        {
            if ((availableMask & (1u << contact)) == 0)
            {
                continue;
            }
            last = (HauntContact)(byte)contact;
            target -= ContactWeight(contact);
            if (target < 0f)
            {
                return last; // float rounding can never reward a disabled contact instead
            }
        }
        // Reached when a roll of 1 or rounding leaves the target at zero or above after the last
        // step; the last available contact then wins.
        return last;
    }

    /// <summary>An owed lunge is the very next Director attempt: while it is still available no other contact can be offered, and every other allowed contact keeps its ordinary odds when it is not.</summary>
    internal static HauntContact PickContact(
        uint availableMask,
        float roll01,
        bool lungeFirst)
    {
        if (lungeFirst && (availableMask & MaskOf(HauntContact.Lunge)) != 0)
        {
            return HauntContact.Lunge;
        }
        return PickContact(availableMask, roll01);
    }

    /// <summary>Throwing the last working rig gets every workable player bricked, so the full lobby setting withholds just that one contact while a single player works; nothing changes outside Phase D.</summary>
    internal static uint ContactsOffered(
        uint availableMask,
        HauntPhase phase,
        bool loneWorker
    ) =>
        loneWorker && phase == HauntPhase.D
            ? availableMask & ~MaskOf(HauntContact.ScrapThrow)
            : availableMask;

    /// <summary>Whether possession must stand down: its lunge is owed only while the contact saw use that turn, through a run of OR-lapsed possessions toward the single-player cap, and only while contact stays allowed — otherwise possession could strand the lobby without any contact at all.</summary>
    internal static bool LungeOwed(bool awaitsLunge, bool lungeEnabled, bool hauntingPossible) =>
        awaitsLunge && lungeEnabled && hauntingPossible;

    /// <summary>
    /// There is no ordering check: a min above max still yields a value between the two, just
    /// reversed against the roll.
    /// </summary>
    private static float Uniform(float min, float max, float roll01) =>
        min + ((max - min) * HauntDirectorPolicy.ClampRoll01(roll01));

    /// <summary>
    /// Infinity marks an unscheduled timer elsewhere, so it must never count as finite.
    /// </summary>
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Host-owned pause/resume clock. Losing visible progress drops one phase, but never below A.</summary>
/// <remarks>Pure arithmetic for deterministic unit tests; callers decide which missing tick, shutdown gap, or observer block counts as a loss.</remarks>
internal sealed class HauntEncounterClock
{
    /// <summary>
    /// NaN means no baseline yet; the first tick after that only sets one and adds no active time.
    /// </summary>
    private double _lastTickAt = double.NaN;
    /// <summary>
    /// NaN while held; otherwise the instant visible progress was lost.
    /// </summary>
    private double _lossStartedAt = double.NaN;
    private float _dropAfterSeconds;
    /// <summary>
    /// Limits a loss to one phase drop, however long it lasts.
    /// </summary>
    private bool _dropTaken;

    internal bool Running { get; private set; }
    internal bool Held { get; private set; }
    internal HauntPhase Phase { get; private set; }
    internal HauntPhase PreviousPhase { get; private set; }
    /// <summary>
    /// Held progress only; it decides the phase and is rewound on a drop.
    /// </summary>
    internal double ActiveSeconds { get; private set; }
    internal float PhaseASeconds { get; private set; }
    internal float PhaseBSeconds { get; private set; }
    internal float PhaseCSeconds { get; private set; }
    internal double LastLossSeconds { get; private set; }

    internal double SecondsIntoPhase =>
        Running ? ActiveSeconds - PhaseStartSeconds(Phase) : 0d;

    /// <summary>
    /// Cumulative starts, summed as doubles: lengths 40, 50 and 45 put B at 40, C at 90 and D at
    /// 135.
    /// </summary>
    internal double PhaseStartSeconds(HauntPhase phase) =>
        phase switch
        {
            HauntPhase.D => (double)PhaseASeconds + PhaseBSeconds + PhaseCSeconds,
            HauntPhase.C => (double)PhaseASeconds + PhaseBSeconds,
            HauntPhase.B => PhaseASeconds,
            _ => 0d,
        };

    /// <summary>
    /// Phase lengths are rolled once here and stay fixed for the run; the clock starts held in
    /// Phase A.
    /// </summary>
    internal void Start(in HauntEscalationSettings s, double now, float rollA, float rollB, float rollC)
    {
        PhaseASeconds = HauntEscalationPolicy.PhaseSeconds(s, HauntPhase.A, rollA);
        PhaseBSeconds = HauntEscalationPolicy.PhaseSeconds(s, HauntPhase.B, rollB);
        PhaseCSeconds = HauntEscalationPolicy.PhaseSeconds(s, HauntPhase.C, rollC);
        _dropAfterSeconds = s.PhaseDropAfterSeconds;
        Running = Held = true;
        Phase = HauntPhase.A;
        PreviousPhase = HauntPhase.None;
        ActiveSeconds = LastLossSeconds = 0d;
        // A non-finite start leaves no baseline, so the first good tick only sets one.
        _lastTickAt = HauntEscalationPolicy.Finite(now) ? now : double.NaN;
        _lossStartedAt = double.NaN;
        _dropTaken = false;
    }

    internal void Clear()
    {
        Running = Held = false;
        Phase = PreviousPhase = HauntPhase.None;
        ActiveSeconds = LastLossSeconds = PhaseASeconds = PhaseBSeconds = PhaseCSeconds = 0f;
        _dropAfterSeconds = 0f;
        _lastTickAt = _lossStartedAt = double.NaN;
        _dropTaken = false;
    }

    internal HauntClockChange Tick(double now, bool held)
    {
        // Late or non-finite ticks are dropped without moving the baseline, so time never runs
        // backwards.
        if (
            !Running
            || !HauntEscalationPolicy.Finite(now)
            || (
                HauntEscalationPolicy.Finite(_lastTickAt) && now < _lastTickAt
            )
        )
        {
            return HauntClockChange.None;
        }
        // Read before overwriting, so a loss is dated from the last tick that was still held.
        double previousTick = _lastTickAt;
        _lastTickAt = now;
        if (!held)
        {
            if (Held)
            {
                Held = false;
                // Dating the loss from the previous tick counts the unseen gap as lost time.
                _lossStartedAt = HauntEscalationPolicy.Finite(previousTick)
                    ? previousTick
                    : now;
                _dropTaken = false;
            }
            // While lost, active time stands still; only the drop timer runs.
            return DropDue(now) ? Drop(now) : HauntClockChange.None;
        }

        if (!Held)
        {
            // A loss that outlived the limit drops on the return tick: lost at 100 and back at 300
            // with a 180 limit drops one phase and records 200 seconds.
            var change = DropDue(now) ? Drop(now) : HauntClockChange.None;
            LastLossSeconds = now - _lossStartedAt;
            // The return tick adds no active time; accrual resumes from the next held tick.
            Held = true;
            _lossStartedAt = double.NaN;
            _dropTaken = false;
            return change;
        }

        if (HauntEscalationPolicy.Finite(previousTick))
        {
            ActiveSeconds += System.Math.Min(
                now - previousTick,
                HauntEscalationPolicy.MaxTickGapSeconds);
        }
        // Phases only rise here, while held; going down happens only through Drop.
        var next = PhaseAt(ActiveSeconds);
        if (next == Phase)
        {
            return HauntClockChange.None;
        }
        PreviousPhase = Phase;
        Phase = next;
        return HauntClockChange.Advanced;
    }

    /// <summary>
    /// Strictly greater: a loss of exactly the limit does not drop.
    /// </summary>
    private bool DropDue(double now) =>
        !_dropTaken
        && HauntEscalationPolicy.Finite(_lossStartedAt)
        && now - _lossStartedAt > _dropAfterSeconds;

    private HauntClockChange Drop(double now)
    {
        _dropTaken = true;
        LastLossSeconds = now - _lossStartedAt;
        PreviousPhase = Phase;
        // Never below A; None also lands on A.
        Phase = Phase is HauntPhase.None or HauntPhase.A
            ? HauntPhase.A
            : (HauntPhase)((byte)Phase - 1);
        // Rewinds to the start of the lower phase so it runs in full again: in C with A 40 and B
        // 50, a drop to B sets active time to 40 and B lasts its whole 50 once more.
        ActiveSeconds = PhaseStartSeconds(Phase);
        return HauntClockChange.Dropped;
    }

    private HauntPhase PhaseAt(double activeSeconds)
    {
        // Past D's start the answer stays D.
        if (activeSeconds < PhaseStartSeconds(HauntPhase.B))
        {
            return HauntPhase.A;
        }
        return activeSeconds < PhaseStartSeconds(HauntPhase.C)
            ? HauntPhase.B
            : activeSeconds < PhaseStartSeconds(HauntPhase.D) ? HauntPhase.C : HauntPhase.D;
    }
}

/// <summary>Ambient, Director-eligible, and contact timers kept separate under one lobby clock.</summary>
internal sealed class HauntCadence
{
    /// <summary>
    /// Positive infinity marks a timer as unscheduled; no comparison against now ever fires it.
    /// </summary>
    internal double AmbientDueAt { get; private set; } = double.PositiveInfinity;

    internal double RevealDueAt { get; private set; } = double.PositiveInfinity;

    internal double ContactDueAt { get; private set; } = double.PositiveInfinity;

    internal double PossessionDueAt { get; private set; } = double.PositiveInfinity;

    /// <summary>Host-runtime shadow of the tell-first window; never synchronized, so a lobby join simply rolls its own.</summary>
    internal double FirstRevealDueAt { get; private set; } = double.PositiveInfinity;

    /// <summary>Live possession attempts turned away by a battery gate or the loot study, reset whenever it spawns.</summary>
    internal int PossessionRefusals { get; private set; }

    /// <summary>Whether this prowl's lunge has been spent — on a completed attempt or by standing down on a contact that never came.</summary>
    internal bool LungeDelivered { get; private set; }

    /// <summary>Length of the possession run that gave contact every chance — lead and loot gates, never the level — and failed; the run resets whenever a lunge actually lands.</summary>
    internal int LungeRefusals { get; private set; }

    /// <summary>A possession is still owed its committed lunge until one lands or a bounded run of refusals lapses it.</summary>
    internal bool PossessionAwaitsLunge => !LungeDelivered && LungeRefusals < HauntEscalationPolicy.LungeRefusalsToLapse;

    internal void Clear()
    {
        // Also resets the lunge run, so a cleared cadence owes a fresh lunge.
        AmbientDueAt = RevealDueAt = ContactDueAt = PossessionDueAt = FirstRevealDueAt = double.PositiveInfinity;
        PossessionRefusals = 0;
        LungeDelivered = false;
        LungeRefusals = 0;
    }

    /// <summary>A new or resumed service rolls its own first-reveal window, whatever the clock carried over.</summary>
    internal void Start(
        in HauntEscalationSettings s,
        double now,
        float ambientRoll01,
        float firstRevealRoll01)
    {
        // Clearing first drops every timer and the lunge run before ambient and the first reveal
        // are armed again.
        Clear();
        RearmAmbient(s, now, ambientRoll01);
        // A non-finite clock leaves the first reveal unscheduled; roll 0.5 lands it 25 seconds in.
        FirstRevealDueAt = HauntEscalationPolicy.Finite(now)
            ? now + HauntEscalationPolicy.FirstRevealSeconds(firstRevealRoll01)
            : double.PositiveInfinity;
    }

    /// <summary>A delivered lunge ends the owed run; a refusal lengthens it, past which possession stands down for good.</summary>
    internal void NoteLunge(bool delivered)
    {
        if (delivered)
        {
            // Stays true until Reengage or Clear, so later possessions owe nothing more.
            LungeDelivered = true;
            LungeRefusals = 0;
        }
        else
        {
            // Unbounded; it is only compared with LungeRefusalsToLapse, so the third refusal
            // lapses the owed lunge.
            LungeRefusals++;
        }
    }

    internal void RearmAmbient(in HauntEscalationSettings s, double now, float roll01) =>
        AmbientDueAt = HauntEscalationPolicy.Finite(now)
            ? now + HauntEscalationPolicy.AmbientIntervalSeconds(s, roll01)
            : double.PositiveInfinity;

    internal void SyncPhase(
        in HauntEscalationSettings s,
        HauntPhase phase,
        double now,
        float roll01)
    {
        // Ambient and first-reveal timers are dropped outside A..D and are not re-armed here when
        // a phase allows them again.
        if (!HauntEscalationPolicy.PhaseAllowsAmbient(phase))
        {
            AmbientDueAt = FirstRevealDueAt = double.PositiveInfinity;
        }
        // A scheduled timer keeps its time; a newly allowed one becomes due at once, so entering C
        // makes contact due on the next check.
        RevealDueAt = Synced(in s, HauntBeatCategory.Reveal, RevealDueAt, phase, now, roll01);
        ContactDueAt = Synced(
            in s,
            HauntBeatCategory.Contact,
            ContactDueAt,
            phase,
            now,
            roll01
        );
        PossessionDueAt = Synced(
            in s,
            HauntBeatCategory.Possession,
            PossessionDueAt,
            phase,
            now,
            roll01
        );
        // Leaving D forgets refusals, so re-entering D starts with the quick retry again.
        if (!HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Possession))
        {
            PossessionRefusals = 0;
        }
    }

    /// <summary>
    /// Only counters reset; every timer keeps its schedule.
    /// </summary>
    internal void Reengage()
    {
        PossessionRefusals = 0;
        LungeDelivered = false;
        LungeRefusals = 0;
    }

    /// <summary>A beat class is re-armed only where the current phase still permits it.</summary>
    internal void Rearm(
        in HauntEscalationSettings s,
        HauntBeatCategory category,
        HauntPhase phase,
        double now,
        float roll01)
    {
        double due = HauntEscalationPolicy.PhaseAllows(phase, category)
            ? Arm(s, category, now, roll01)
            : double.PositiveInfinity;
        if (category == HauntBeatCategory.Reveal)
        {
            RevealDueAt = due;
            FirstRevealDueAt = double.PositiveInfinity; // the tell-first reveal is met; its window never re-rolls.
            return;
        }
        if (category == HauntBeatCategory.Contact)
        {
            ContactDueAt = due;
            return;
        }
        // Any other category, ambient included, changes nothing here.
        if (category == HauntBeatCategory.Possession)
        {
            PossessionDueAt = due;
            // A granted possession restores the quick retry for its next refusal.
            PossessionRefusals = 0;
        }
    }

    /// <summary>A battery or loot refusal re-offers possession quickly and earlier than the normal wait, never in a command loop; contact has no retry rule so it waits its ordinary interval.</summary>
    internal void RearmRefused(
        in HauntEscalationSettings s,
        HauntBeatCategory category,
        HauntPhase phase,
        double now,
        float roll01)
    {
        // A refused reveal or contact rearms normally; a refused reveal still consumes the
        // first-reveal window.
        if (category != HauntBeatCategory.Possession)
        {
            Rearm(in s, category, phase, now, roll01);
            return;
        }
        // Outside D no refusal is counted and possession is unscheduled.
        if (!HauntEscalationPolicy.PhaseAllows(phase, category))
        {
            PossessionDueAt = double.PositiveInfinity;
            return;
        }
        PossessionRefusals++;
        // Only the first refusal in a row gets the quick retry; later ones wait the ordinary
        // interval. Roll 0.5 on the defaults gives 7.5 seconds, then 30.
        float interval = PossessionRefusals == 1
            ? HauntEscalationPolicy.PossessionRetrySeconds(in s, roll01)
            : HauntEscalationPolicy.IntervalSeconds(in s, HauntBeatCategory.Possession, roll01);
        PossessionDueAt = HauntEscalationPolicy.Finite(now)
            ? now + interval
            : double.PositiveInfinity;
    }

    /// <summary>Next clock instant for one category; infinity means that beat is not scheduled.</summary>
    internal double DueAt(HauntBeatCategory category) =>
        category switch
        {
            HauntBeatCategory.Possession => PossessionDueAt,
            HauntBeatCategory.Contact => ContactDueAt,
            HauntBeatCategory.Reveal => RevealDueAt,
            _ => double.PositiveInfinity,
        };

    internal bool Due(HauntBeatCategory category, double now) => now >= DueAt(category);

    internal void Defer(double seconds)
    {
        // Zero, negative or non-finite deferrals are ignored.
        if (!HauntEscalationPolicy.Finite(seconds) || seconds <= 0d)
        {
            return;
        }
        // Every scheduled timer shifts by the same amount, keeping their spacing; unscheduled ones
        // stay unscheduled.
        if (HauntEscalationPolicy.Finite(AmbientDueAt))
        {
            AmbientDueAt += seconds;
        }
        if (HauntEscalationPolicy.Finite(RevealDueAt))
        {
            RevealDueAt += seconds;
        }

        if (HauntEscalationPolicy.Finite(ContactDueAt))
        {
            ContactDueAt += seconds;
        }

        if (HauntEscalationPolicy.Finite(PossessionDueAt))
        {
            PossessionDueAt += seconds;
        }

        if (HauntEscalationPolicy.Finite(FirstRevealDueAt))
        {
            FirstRevealDueAt += seconds;
        }
    }

    internal bool AmbientDue(double now) => now >= AmbientDueAt;

    /// <summary>Soonest due instant among the categories this phase allows.</summary>
    internal double EarliestBeatDueAt(HauntPhase phase)
    {
        // The ambient timer is not included; only beat timers count.
        double earliest = double.PositiveInfinity;
        if (HauntEscalationPolicy.PhaseAllowsAmbient(phase))
        {
            earliest = Math.Min(earliest, FirstRevealDueAt);
        }
        if (HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Reveal))
        {
            earliest = Math.Min(earliest, RevealDueAt);
        }
        if (HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Contact))
        {
            earliest = Math.Min(earliest, ContactDueAt);
        }
        if (HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Possession))
        {
            earliest = Math.Min(earliest, PossessionDueAt);
        }
        return earliest;
    }

    private static double Synced(
        in HauntEscalationSettings s,
        HauntBeatCategory category,
        double dueAt,
        HauntPhase phase,
        double now,
        float roll01
    ) =>
        HauntEscalationPolicy.PhaseAllows(phase, category)
            ? HauntEscalationPolicy.Finite(dueAt)
                ? dueAt
                : HauntEscalationPolicy.Finite(now) ? now : double.PositiveInfinity
            : double.PositiveInfinity;

    private static double Arm(
        in HauntEscalationSettings s,
        HauntBeatCategory category,
        double now,
        float roll01
    ) =>
            HauntEscalationPolicy.Finite(now)
            ? now + HauntEscalationPolicy.IntervalSeconds(s, category, roll01)
            : double.PositiveInfinity;
}

/// <summary>Lobby share of visible working-floor presence since the service began; continuity is requested by the authority, not inferred from host sweeps.</summary>
/// <remarks>Only authority telemetry may call <see cref="Sample" />; clients only ever obey the snapshotted decision.</remarks>
internal sealed class HauntVisibleShare
{
    /// <summary>
    /// NaN means no baseline; the next sample only sets one.
    /// </summary>
    private double _lastSampleAt = double.NaN;
    private bool _lastHeld;
    private double _measuredSeconds;
    private double _visibleSeconds;

    internal float MeasuredSeconds => (float)_measuredSeconds;

    internal float VisibleSeconds => (float)_visibleSeconds;

    /// <summary>
    /// Zero until something is measured, avoiding a division by zero.
    /// </summary>
    internal float Fraction => _measuredSeconds > 0d ? (float)(_visibleSeconds / _measuredSeconds) : 0f;

    internal void Clear()
    {
        _lastSampleAt = double.NaN;
        _lastHeld = false;
        _measuredSeconds = _visibleSeconds = 0d;
    }

    /// <summary>Authority telemetry in Phase B+: status, monotonic time, and one working-floor opinion only.</summary>
    internal void Sample(double now, bool held, HauntPhase phase, bool visibleSeen)
    {
        // Late or non-finite samples are ignored and keep the old baseline.
        if (!HauntEscalationPolicy.Finite(now) || (HauntEscalationPolicy.Finite(_lastSampleAt) && now < _lastSampleAt))
        {
            return;
        }
        // Only an uninterrupted authority-held Phase B+ slice weighs; gaps redefine the floor evidence.
        double previous = held && _lastHeld
            && HauntEscalationPolicy.Finite(_lastSampleAt)
            && HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Reveal)
            ? Math.Min(now - _lastSampleAt, HauntEscalationPolicy.MaxTickGapSeconds)
            : 0d;
        // The baseline moves even when the slice is not counted, so a gap or unheld stretch is
        // skipped rather than credited later.
        _lastSampleAt = now;
        _lastHeld = held;
        _measuredSeconds += previous;
        // The whole slice follows the visibility reading taken at its end.
        if (visibleSeen)
        {
            _visibleSeconds += previous;
        }
    }

    /// <summary>
    /// Under 30 measured seconds this is Grace; a fraction exactly at the floor or ceiling counts
    /// as InBand. 24 visible of 60 measured gives 0.4.
    /// </summary>
    internal ShareState State(in HauntEscalationSettings s) =>
        _measuredSeconds < HauntEscalationPolicy.ShareGraceSeconds
            ? ShareState.Grace
            : Fraction switch
            {
                var f when f < s.VisibleFloorFraction => ShareState.BelowFloor,
                var f when f > s.VisibleCeilingFraction => ShareState.AboveCeiling,
                _ => ShareState.InBand,
            };
}
