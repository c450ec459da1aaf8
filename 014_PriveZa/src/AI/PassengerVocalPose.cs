/*
 * Gives the mouth opening across one normalised voicing, plus the inverse of its rising part.
 * Opening eases up to 0.08 by time 0.12 and to 0.94 by 0.28. It then holds there with a sine
 * accent of up to 0.06, scaled by energy, until 0.68, and eases back to 0 by time 1. RampTime
 * returns the time at which a given opening is first reached.
 */
using System;

namespace PriveZa.AI;

/// <summary>
/// The mouth pose while voicing.
/// </summary>
public static class PassengerVocalPose
{
    public const float AccentSeconds = 1.2f;
    public const float MaximumJawDegrees = 32f;
    public const float HoldOpening = .94f;

    public static float Opening(float normalizedTime, float energy)
    {
        if (normalizedTime <= 0f || normalizedTime >= 1f)
        {
            return 0f;
        }

        if (normalizedTime < .12f)
        {
            return .08f * Smooth(normalizedTime / .12f);
        }

        if (normalizedTime < .28f)
        {
            return .08f + .86f * Smooth((normalizedTime - .12f) / .16f);
        }

        if (normalizedTime < .68f)
        {
            float accent = (float)Math.Sin(
                Math.PI * (normalizedTime - .28f) / .40f);
            return HoldOpening + .06f * Clamp(energy) * accent;
        }

        return HoldOpening * (1f - Smooth((normalizedTime - .68f) / .32f));
    }

    public static float RampTime(float opening)
    {
        if (!(opening > 0f))
        {
            return 0f;
        }

        if (opening < .08f)
        {
            return .12f * SmoothInverse(opening / .08f);
        }

        if (opening < HoldOpening)
        {
            // Inverts the second rise: Opening(0.2) is 0.08 + 0.86 × Smooth(0.5) = 0.51, and
            // RampTime(0.51) maps back through SmoothInverse(0.5) to 0.2.
            return .12f + .16f * SmoothInverse((opening - .08f) / .86f);
        }

        return .28f;
    }

    private static float Clamp(float value)
    {
        return Math.Max(0f, Math.Min(1f, value));
    }

    private static float Smooth(float value)
    {
        value = Clamp(value);
        return value * value * (3f - 2f * value);
    }

    private static float SmoothInverse(float value)
    {
        value = Clamp(value);
        // Solves smoothstep 3v² − 2v³ for v with the trigonometric root, so 0.5 maps back to 0.5.
        return .5f
            - (float)Math.Sin(Math.Asin(1f - 2f * value) / 3d);
    }
}
