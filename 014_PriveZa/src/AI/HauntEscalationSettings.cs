/*
 * Normalises the escalation lifecycle's configuration once, in the constructor, so every reader of
 * these fields sees clamped values. Each (min, max) pair goes through
 * HauntDirectorPolicy.WindowBounds with its own fallback pair and bounds. The two single values go
 * through Single, which substitutes a fallback for a non-finite value and then clamps. Defaults
 * passes the fallback values themselves, and all of them lie within their bounds, so normalising
 * leaves them unchanged.
 */
using System;

namespace PriveZa.AI;

// The escalation lifecycle's settings: phase lengths, the drop-after time, and the
// roll windows for the timers the manager re-arms.
internal readonly struct HauntEscalationSettings
{
    // Every (min, max) window is clamped into its bounds, non-finite values fall
    // back to the defaults, and an inverted pair is swapped.
    internal readonly float PhaseAMinSeconds;
    internal readonly float PhaseAMaxSeconds;
    internal readonly float PhaseBMinSeconds;
    internal readonly float PhaseBMaxSeconds;
    internal readonly float PhaseCMinSeconds;
    internal readonly float PhaseCMaxSeconds;
    internal readonly float PhaseDropAfterSeconds;
    internal readonly float HiddenWindowMinSeconds;
    internal readonly float HiddenWindowMaxSeconds;
    internal readonly float HiddenWindowFloorCutSeconds;
    // Visible-time fractions, clamped to [0, 1].
    internal readonly float VisibleFloorFraction;
    internal readonly float VisibleCeilingFraction;
    internal readonly float AmbientIntervalMinSeconds;
    internal readonly float AmbientIntervalMaxSeconds;
    internal readonly float RevealIntervalMinSeconds;
    internal readonly float RevealIntervalMaxSeconds;
    internal readonly float ContactIntervalMinSeconds;
    internal readonly float ContactIntervalMaxSeconds;
    internal readonly float PossessionIntervalMinSeconds;
    internal readonly float PossessionIntervalMaxSeconds;

    internal HauntEscalationSettings(float phaseAMinSeconds, float phaseAMaxSeconds,
        float phaseBMinSeconds, float phaseBMaxSeconds,
        float phaseCMinSeconds, float phaseCMaxSeconds, float phaseDropAfterSeconds,
        float hiddenWindowMinSeconds, float hiddenWindowMaxSeconds,
        float hiddenWindowFloorCutSeconds,
        float visibleFloorFraction, float visibleCeilingFraction,
        float ambientIntervalMinSeconds, float ambientIntervalMaxSeconds,
        float revealIntervalMinSeconds, float revealIntervalMaxSeconds,
        float contactIntervalMinSeconds, float contactIntervalMaxSeconds,
        float possessionIntervalMinSeconds, float possessionIntervalMaxSeconds)
    {
        // Phases A, B and C share the 35-60 s fallback and the 5-600 s bounds: (3, 700) becomes
        // (5, 600), and (90, 40) is swapped to (40, 90).
        HauntDirectorPolicy.WindowBounds(phaseAMinSeconds, phaseAMaxSeconds, 35f, 60f, 5f, 600f,
            out PhaseAMinSeconds, out PhaseAMaxSeconds);
        HauntDirectorPolicy.WindowBounds(phaseBMinSeconds, phaseBMaxSeconds, 35f, 60f, 5f, 600f,
            out PhaseBMinSeconds, out PhaseBMaxSeconds);
        HauntDirectorPolicy.WindowBounds(phaseCMinSeconds, phaseCMaxSeconds, 35f, 60f, 5f, 600f,
            out PhaseCMinSeconds, out PhaseCMaxSeconds);
        // A non-finite drop-after time becomes 180 s, and the result is clamped to 10-1800 s, so 5
        // becomes 10.
        PhaseDropAfterSeconds = Single(phaseDropAfterSeconds, 180f, 10f, 1800f);
        HauntDirectorPolicy.WindowBounds(hiddenWindowMinSeconds, hiddenWindowMaxSeconds,
            15f, 45f, 2f, 300f, out HiddenWindowMinSeconds, out HiddenWindowMaxSeconds);
        // The floor cut shares the hidden window's 2-300 s range, but it is clamped on its own and
        // never compared with that window.
        HiddenWindowFloorCutSeconds = Single(hiddenWindowFloorCutSeconds, 15f, 2f, 300f);
        // The same rule the director settings apply to their visible fractions: fallback 0.1-0.2,
        // clamped to [0, 1], inverted pair swapped.
        HauntDirectorPolicy.WindowBounds(visibleFloorFraction, visibleCeilingFraction,
            0.1f, 0.2f, 0f, 1f, out VisibleFloorFraction, out VisibleCeilingFraction);
        // The ambient interval has the tightest upper bound, 120 s; the reveal, contact and
        // possession intervals below allow up to 600 s, each with its own fallback pair.
        HauntDirectorPolicy.WindowBounds(ambientIntervalMinSeconds, ambientIntervalMaxSeconds,
            15f, 45f, 5f, 120f, out AmbientIntervalMinSeconds, out AmbientIntervalMaxSeconds);
        HauntDirectorPolicy.WindowBounds(revealIntervalMinSeconds, revealIntervalMaxSeconds,
            20f, 45f, 5f, 600f, out RevealIntervalMinSeconds, out RevealIntervalMaxSeconds);
        HauntDirectorPolicy.WindowBounds(contactIntervalMinSeconds, contactIntervalMaxSeconds,
            30f, 60f, 5f, 600f, out ContactIntervalMinSeconds, out ContactIntervalMaxSeconds);
        HauntDirectorPolicy.WindowBounds(possessionIntervalMinSeconds, possessionIntervalMaxSeconds,
            20f, 40f, 5f, 600f, out PossessionIntervalMinSeconds, out PossessionIntervalMaxSeconds);
    }

    internal static readonly HauntEscalationSettings Defaults =
        new HauntEscalationSettings(
            phaseAMinSeconds: 35f, phaseAMaxSeconds: 60f,
            phaseBMinSeconds: 35f, phaseBMaxSeconds: 60f,
            phaseCMinSeconds: 35f, phaseCMaxSeconds: 60f,
            phaseDropAfterSeconds: 180f,
            hiddenWindowMinSeconds: 15f, hiddenWindowMaxSeconds: 45f,
            hiddenWindowFloorCutSeconds: 15f,
            visibleFloorFraction: 0.1f, visibleCeilingFraction: 0.2f,
            ambientIntervalMinSeconds: 15f, ambientIntervalMaxSeconds: 45f,
            revealIntervalMinSeconds: 20f, revealIntervalMaxSeconds: 45f,
            contactIntervalMinSeconds: 30f, contactIntervalMaxSeconds: 60f,
            possessionIntervalMinSeconds: 20f, possessionIntervalMaxSeconds: 40f);

    /// <summary>
    /// Unlike WindowBounds, a single value has no partner to swap with; the fallback too is clamped
    /// into the bounds.
    /// </summary>
    private static float Single(float value, float fallback, float lowerBound, float upperBound) =>
        Math.Clamp(!float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback, lowerBound, upperBound);
}
