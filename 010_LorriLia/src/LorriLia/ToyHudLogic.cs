using System;

namespace LorriLia;

/// <summary>
/// The on-screen edge indication and its handling. The overlay and the vignette share the
/// same edge-weighted shape — the nearer edge, with a little of the front-to-back influence — each
/// scaled by one intensity constant.
/// </summary>
internal static class ToyHudLogic
{
    internal const float RangeUnits = 1_500f;
    internal const float DefaultRangeMetres = 28.575f;

    // How the overlay depends on the player's position relative to the monster: a side counts for
    // more than the player's front-to-back axis, and behind the player a little more is thrown in.
    internal const float SideWeight = 0.75f;
    internal const float ForwardWeight = 0.25f;
    internal const float BehindGain = 1.10f;
    internal const float AlphaScale = 0.25f;
    internal const float BehindMinMetres = 0.019050f;

    // One knob scales the edge indication and its handling together.
    internal const float DefaultIntensity = 1f;
    internal const float MinIntensity = 0.05f;
    internal const float MaxIntensity = 10f;

    internal const string AmbienceClip = "tz_ambiencefull_short";
    internal const string TargetAmbienceClip = "wav_targetactor_ambience";

    // What the player can set in Settings, and the floor the ambience plays at rather than cutting off.
    internal const float DefaultAmbienceVolume = 0.5f;
    internal const float AmbienceFloorVolume = 0.01f;

    // How long the ambience is allowed to ride out a moment of not being heard before it fades.
    internal const float AmbienceGraceSeconds = 2f;

    // The overlay's strips are drawn at this speed, whatever the texture holds.
    internal const float OverlayFrameRate = 30f;

    // The frames in each strip.
    internal const int NoiseLeftFrames = 11;
    internal const int NoiseRightFrames = 10;
    internal const int NoiseDownFrames = 11;

    internal static bool InRange(float distance, float range) => distance <= range;

    /// <summary>How strongly each edge shows, for the given offset and distance.</summary>
    internal static OverlayAlphas Overlays(float rightOffset, float forwardOffset, float distance, float intensity)
    {
        // A zero, negative or NaN distance would divide to infinity or NaN, so it shows no edge at
        // all.
        if (!(distance > 0f))
        {
            return new OverlayAlphas(0f, 0f, 0f);
        }

        float sideways = rightOffset / distance;
        // Positive forwardOffset feeds both side edges a little; negative feeds only the bottom
        // edge.
        float behind = forwardOffset / distance;
        float rear = Clamp01(behind) * ForwardWeight;
        float scale = AlphaScale * intensity;
        float rightAlpha = (Clamp01(sideways) * SideWeight + rear) * scale;
        float leftAlpha = (Clamp01(-sideways) * SideWeight + rear) * scale;
        // The bottom edge waits until the offset is past a couple of centimetres behind, so a toy
        // level with the player doesn't flicker it. Example: offset -2, distance 4, intensity 1
        // gives 0.5 × 1.1 × 0.25 = 0.1375.
        float downAlpha = forwardOffset < -BehindMinMetres ? Clamp01(-behind) * BehindGain * scale : 0f;
        // Each alpha is clamped separately, so intensities above 1 saturate at full opacity rather
        // than overflow.
        return new OverlayAlphas(Clamp01(leftAlpha), Clamp01(rightAlpha), Clamp01(downAlpha));
    }

    /// <summary>The volume the ambience should be at this frame.</summary>
    internal static float AmbienceVolume(bool active, float secondsSinceActive, float configuredVolume)
    {
        // A zero setting silences it outright, skipping even the floor.
        if (configuredVolume <= 0f)
        {
            return 0f;
        }

        if (active)
        {
            // While heard it never drops below the floor, and a setting above 1 plays at 1.
            return Math.Max(AmbienceFloorVolume, Math.Min(configuredVolume, 1f));
        }

        // After the grace window it goes silent; inside it, only the floor plays.
        return secondsSinceActive < AmbienceGraceSeconds ? AmbienceFloorVolume : 0f;
    }

    /// <summary>The frame of a strip at the given moment and the window onto it.</summary>
    internal static FrameUv StripFrame(double elapsedSeconds, int frameCount)
    {
        // One frame or fewer means the whole texture is one frame.
        if (frameCount <= 1)
        {
            return new FrameUv(0, 0f, 1f);
        }

        int frame = 0;
        double step = Math.Floor(elapsedSeconds * OverlayFrameRate);
        // A NaN or infinite clock stays on frame 0, since casting either to int has no meaningful
        // result.
        if (!double.IsNaN(step) && !double.IsInfinity(step))
        {
            double remainder = step % frameCount;
            if (remainder < 0d)
            {
                // Negative elapsed time still lands in 0..frameCount-1. Example: step -1 with 11
                // frames gives 10.
                remainder += frameCount;
            }

            frame = (int)remainder;
        }

        return new FrameUv(frame, (float)frame / frameCount, 1f / frameCount);
    }

    /// <summary>How many frames actually fit in a strip's texture, which a replacement may have resized.</summary>
    internal static int UsableFrameCount(int textureWidth, int frameCount)
    {
        // A width that doesn't divide evenly by the frame count falls back to showing the whole
        // texture as one frame, so no frame is cut mid-strip.
        return frameCount <= 1 || textureWidth <= 0 || textureWidth % frameCount != 0 ? 1 : frameCount;
    }

    private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);

    internal readonly struct FrameUv
    {
        internal readonly int Frame;
        internal readonly float X;
        internal readonly float Width;

        internal FrameUv(int frame, float x, float width)
        {
            Frame = frame;
            X = x;
            Width = width;
        }
    }

    internal readonly struct OverlayAlphas
    {
        internal readonly float Left;
        internal readonly float Right;
        internal readonly float Down;

        internal OverlayAlphas(float left, float right, float down)
        {
            Left = left;
            Right = right;
            Down = down;
        }
    }
}
