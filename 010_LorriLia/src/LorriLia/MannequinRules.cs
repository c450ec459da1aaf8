using System;

namespace LorriLia;

/// <summary>
/// The mannequin's rules with no game behind them: its states, clip speeds, lockout,
/// patrol wait, appear and dismiss tests, controller height and ranges in metres.
/// </summary>
internal static class MannequinRules
{

    internal const byte HiddenState = 0;
    internal const byte ShownState = 1;
    internal const byte VanishingState = 2;

    internal const float AppearClipSpeed = 1f * 2f;

    internal const float VanishClipSpeed = 3f;

    internal const float ForceFlashlightRepeatSeconds = 1f;

    /// <summary>
    /// The lockout at difficulty 1; it is divided by the clamped difficulty.
    /// </summary>
    internal const float LockoutBaseSeconds = 10f;

    internal const int PatrolWaitMinSeconds = 3;
    internal const int PatrolWaitMaxSeconds = 7;

    internal static float LockoutSeconds(int difficulty)
    {
        // The difficulty is clamped to 1 through 5, so the lockout runs from 10 s down to 2 s.
        var clamped = Math.Max(1, Math.Min(5, difficulty));
        return LockoutBaseSeconds / clamped;
    }

    internal static bool IsShown(byte skillState)
    {
        return skillState == ShownState;
    }

    /// <summary>
    /// A whole number of seconds on [<see cref="PatrolWaitMinSeconds"/>, <see cref="PatrolWaitMaxSeconds"/>]
    /// for a unit in [0, 1].
    /// </summary>
    internal static float PatrolWaitSeconds(double unit)
    {
        var span = PatrolWaitMaxSeconds - PatrolWaitMinSeconds + 1;
        // For example, a unit of 0.5 gives span 5 and step 2, so the wait is 5 s; a unit of 1 is
        // clamped to 7 s.
        var step = (int)Math.Floor(unit * span);
        return PatrolWaitMinSeconds + Math.Max(0, Math.Min(span - 1, step));
    }

    internal static bool ShouldForceFlashlight(bool shown, bool targetLit, float distance, bool lockout)
    {
        // The same tests as ShouldAppear, except that the target's light must be off.
        return !shown && !targetLit && !lockout && distance <= AppearRangeMetres;
    }

    internal static bool ShouldAppear(bool shown, bool targetLit, float distance, bool lockout)
    {
        return !shown && targetLit && !lockout && distance <= AppearRangeMetres;
    }

    /// <summary>The caller supplies the line-of-sight verdict.</summary>
    internal static bool DismissesOnLightOff(float distance, bool lineOfSightClear)
    {
        return lineOfSightClear && distance <= DismissRangeMetres;
    }

    /// <summary>
    /// True when a targetable light that was on is now off; |wasLit| keeps the last state.
    /// </summary>
    internal static bool LightSwitchedOff(bool targetable, bool lit, ref bool wasLit)
    {
        bool switchedOff = targetable && wasLit && !lit;
        // An untargetable player resets wasLit, so becoming targetable again with the light off is
        // never taken as a switch-off.
        wasLit = targetable && lit;
        return switchedOff;
    }

    internal static bool PatrolHides(bool shown, bool executing, bool lockout)
    {
        return shown && !executing && !lockout;
    }

    /// <summary>
    /// The vanish time: the despawn clip played at <see cref="VanishClipSpeed"/>.
    /// </summary>
    internal static float VanishSeconds(float despawnClipSeconds)
    {
        // A clip length of zero or less gives no vanish time.
        return despawnClipSeconds > 0f ? despawnClipSeconds / VanishClipSpeed : 0f;
    }

    /// <summary>
    /// Below the ceiling by <see cref="CeilingOffsetMetres"/> when one was hit, else the open height.
    /// </summary>
    internal static float ControllerHeight(bool hitCeiling, float ceilingHeightAboveOrigin)
    {
        return hitCeiling ? ceilingHeightAboveOrigin - CeilingOffsetMetres : OpenHeightMetres;
    }


    /// <summary>
    /// These are static readonly rather than const, because they are computed by a call.
    /// </summary>
    internal static readonly float AppearRangeMetres = ToyUnits.Metres(800f);

    internal static readonly float DismissRangeMetres = ToyUnits.Metres(1500f);

    internal static readonly float CeilingOffsetMetres = ToyUnits.Metres(15f) * 1.82f;

    internal static readonly float CeilingTraceMetres = ToyUnits.Metres(2500f);

    internal static readonly float OpenHeightMetres = ToyUnits.Metres(120f) * 1.82f;

    internal static readonly float StringWidthMetres = ToyUnits.Metres(2f) * 1.82f;
}
