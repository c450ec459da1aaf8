using System;

namespace LorriLia;

/// <summary>
/// The peek rules, with no game behind them: whether a peek may start, the look rule,
/// the rolls, the facing test, the flipped-mesh yaw and the peek steps.
///
/// Nothing in here names a Unity type; <see cref="PeekVec3"/> stands in for the vector.
/// </summary>
internal static class PeekRules
{
    internal const string StalkLeft = "stalk_l";
    internal const string StalkRight = "stalk_r";
    internal const string ReverseSuffix = "_reverse";

    private const float RadiansToDegrees = 57.295776f;
    private const float DegreesToRadians = 0.017453292f;

    // Caps the unit so the floor in StepRoll never reaches max + 1.
    private const double JustBelowOne = 0.999999999999;

    /// <summary>
    /// The checks run in a fixed order, and the first one that fails names the reason; for example,
    /// with no target and a lockout running, NoTarget is returned.
    /// </summary>
    internal static PeekGate MayStart(in PeekGateFacts facts)
    {
        if (!facts.Enabled)
        {
            return PeekGate.Disabled;
        }
        if (!facts.KindCanPeek)
        {
            return PeekGate.KindCannotPeek;
        }
        if (!facts.HasTarget)
        {
            return PeekGate.NoTarget;
        }
        if (facts.LockoutRemaining > 0f)
        {
            return PeekGate.LockedOut;
        }
        if (!facts.SkillAllows)
        {
            return PeekGate.SkillVeto;
        }
        if (facts.SeenByAnyPlayer)
        {
            return PeekGate.SeenByPlayer;
        }
        if (facts.TargetFacingToy)
        {
            return PeekGate.TargetFacing;
        }
        if (facts.TargetFlashlightOn)
        {
            return PeekGate.FlashlightOn;
        }
        return PeekGate.Open;
    }

    /// <summary>
    /// Whether the look rule is on at all: a look angle of zero or less turns it off.
    /// </summary>
    internal static bool LookRuleOn(float lookAngleDegrees)
    {
        return lookAngleDegrees > 0f;
    }

    internal static bool FacesToward(
        PeekVec3 eye, PeekVec3 viewForward, PeekVec3 point, float halfAngleDegrees)
    {
        var forward = viewForward.Flat;
        var toward = (point - eye).Flat;

        // A point directly above or below the eye counts as faced.
        if (toward.Length < 0.0001f)
        {
            return true;
        }
        if (forward.Length < 0.0001f)
        {
            return false;
        }

        // atan2 of the cross and dot products gives the unsigned angle from 0 to 180, and stays
        // stable near 0 where acos would not.
        var degrees = (float)Math.Atan2(Math.Abs(PeekVec3.Cross(forward, toward).Y), PeekVec3.Dot(forward, toward))
            * RadiansToDegrees;
        return degrees <= halfAngleDegrees;
    }

    /// <summary>
    /// Uniform over [|min|, |max|] for a unit in [0, 1]; the unit is clamped. Reversed
    /// bounds swap rather than refuse.
    /// </summary>
    internal static float Roll(float min, float max, float unit)
    {
        if (max < min)
        {
            var swap = min;
            min = max;
            max = swap;
        }
        return min + (max - min) * Math.Min(1f, Math.Max(0f, unit));
    }

    /// <summary>
    /// A whole number on [|min|, |max|], inclusive, for a unit in [0, 1]. Reversed bounds swap.
    /// </summary>
    internal static float StepRoll(float min, float max, float unit)
    {
        if (max < min)
        {
            var swap = min;
            min = max;
            max = swap;
        }
        // For example, min 1, max 3 and unit 1 become 0.999999999999 * 3, which floors to 2, plus
        // 1 gives 3, never 4.
        var clamped = Math.Min(JustBelowOne, Math.Max(0d, unit));
        return (float)(Math.Floor(clamped * ((double)max - min + 1d)) + min);
    }

    /// <summary>
    /// The view yaw offset for the kind whose mesh was flipped; every other kind offsets by zero.
    /// </summary>
    internal static float ViewYawOffset(ToyKind kind)
    {
        return kind == ToyKind.BoBiGo ? 180f : 0f;
    }

    /// <summary>
    /// Whether the kind's lockout is the short one.
    /// </summary>
    internal static bool HasShortLockout(ToyKind kind)
    {
        return kind == ToyKind.BoBiGo;
    }

    /// <summary>False when the kind has no step on |left|'s side.</summary>
    internal static bool TryGetStep(ToyKind kind, bool left, float scale, out PeekStep step)
    {
        var row = left ? LeftSteps : RightSteps;
        // The kind is used directly as an index into the 12-entry rows.
        var index = (byte)kind;
        if (row[index].Seconds <= 0f)
        {
            step = default;
            return false;
        }
        var unscaled = row[index];
        step = new PeekStep(unscaled.Side * scale, unscaled.Forward * scale, unscaled.YawDegrees, unscaled.Seconds);
        return true;
    }

    /// <summary>
    /// The clip for a forward step, or null when the kind has no step. The right clip is
    /// taken when the sign of the kind's left step and |stepSign| differ.
    /// </summary>
    internal static string? ForwardClip(ToyKind kind, int stepSign)
    {
        if (!TryGetStep(kind, true, 1f, out var left))
        {
            return null;
        }
        // For example, kind 1 has a left side of -0.5715; with stepSign -1 both are negative, so
        // the left clip is used.
        var mirrored = left.Side < 0f != stepSign < 0;
        return mirrored ? StalkRight : StalkLeft;
    }

    /// <summary>
    /// The step's slide as a local offset and yaw at |lean|, clamped to [0, 1]. At a lean
    /// of 1 everything is zero; at 0 the full step is applied, negated.
    /// </summary>
    internal static void OffsetAt(
        in PeekStep step, float lean, out float x, out float z, out float yawDegrees)
    {
        // The lean goes from 0 to 1 and becomes a factor from -1 to 0; for example, a lean of 0.25
        // gives -0.75 of the step.
        var optional = Math.Min(1f, Math.Max(0f, lean)) - 1f;
        var yaw = -step.YawDegrees * DegreesToRadians;
        var sin = (float)Math.Sin(yaw);
        var cos = (float)Math.Cos(yaw);

        x = (step.Side * cos + step.Forward * sin) * optional;
        z = (-step.Side * sin + step.Forward * cos) * optional;
        yawDegrees = step.YawDegrees * optional;
    }

    /// <summary>
    /// One entry per kind; only kinds 1 through 3 have steps. The right row mirrors the
    /// left row's side and yaw.
    /// </summary>
    private static PeekStep[] BuildSteps(bool left)
    {
        // Entries left at default have zero seconds, which TryGetStep reads as no step.
        var row = new PeekStep[12];
        row[1] = left
            ? new PeekStep(-0.5715f, 0.5715f, -90.0000f, 1.00000f)
            : new PeekStep( 0.5715f, 0.5715f,  90.0000f, 1.00000f);

        row[2] = left
            ? new PeekStep(0.609600f, 0.60937f,  90.0000f, 1.01667f)
            : new PeekStep(-0.609600f, 0.60937f, -90.0000f, 1.01667f);

        row[3] = left
            ? new PeekStep(-0.478080f, 0.5416500f,  -90.8637f, 1.00000f)
            : new PeekStep( 0.478080f, 0.5416500f,   90.8637f, 1.00000f);
        return row;
    }

    private static readonly PeekStep[] LeftSteps = BuildSteps(true);
    private static readonly PeekStep[] RightSteps = BuildSteps(false);
}
