using UnityEngine;

namespace SydeRio.Broadcast;

/// The screen's warning static, synthesized once on first use: greyscale noise frames with
/// scan-line banding, and a low white hiss. Deterministic across machines.
internal static class StaticNoise
{
    private const int FrameWidth = 128;
    private const int FrameHeight = 96;

    /// <summary>
    /// 44100 samples at 22050 Hz make the two second loop.
    /// </summary>
    private const int HissFrequency = 22050;
    private const int HissSamples = 44100;
    private const float HissAmplitude = 0.08f;

    /// The baked static frames, one per BroadcastRules.StaticFrameCount.
    private static Texture2D[] s_frames;
    private static AudioClip s_hiss;

    internal static Texture2D[] Frames => s_frames ?? (s_frames = BakeFrames());
    internal static AudioClip Hiss => s_hiss != null ? s_hiss : (s_hiss = BakeHiss());

    private static Texture2D[] BakeFrames()
    {
        var frames = new Texture2D[BroadcastRules.StaticFrameCount];
        var pixels = new Color32[FrameWidth * FrameHeight];
        // A fixed nonzero seed; xorshift stuck at zero would give flat frames.
        uint state = 0x9E3779B9u;

        for (int frame = 0; frame < frames.Length; frame++)
        {
            int i = 0;
            for (int y = 0; y < FrameHeight; y++)
            {
                // Scan-line banding over uniform noise, twice as dark on the dim lines.
                var dim = (y & 3) == 0;
                for (int x = 0; x < FrameWidth; x++)
                {
                    state = Next(state);
                    // The mask keeps the noise term at 0 to 215, so brightness is 24 to 239 and
                    // the byte never overflows.
                    var lum = (byte)(24 + (state & 215));
                    if (dim)
                        lum /= 2;
                    pixels[i++] = new Color32(lum, lum, lum, 255);
                }
            }

            var texture = new Texture2D(FrameWidth, FrameHeight, TextureFormat.RGBA32, false)
            {
                name = "LocustTVStatic" + frame,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The same pixel buffer is reused; SetPixels32 copies it before the next frame
            // overwrites it.
            texture.SetPixels32(pixels);
            // Apply with makeNoLongerReadable frees the CPU copy once uploaded.
            texture.Apply(false, true);
            frames[frame] = texture;
        }
        return frames;
    }

    /// Low-passed white noise at low amplitude, two seconds at the hiss rate.
    private static AudioClip BakeHiss()
    {
        var samples = new float[HissSamples];
        uint state = 0x2545F491u;
        float lp = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            state = Next(state);
            // Maps the full uint range to -1 to 1.
            float white = (float)state / uint.MaxValue * 2f - 1f;
            // One-pole low pass for a hiss rather than a surf.
            lp += (white - lp) * 0.5f;
            samples[i] = lp * HissAmplitude;
        }

        var clip = AudioClip.Create("LocustTVHiss", HissSamples, 1, HissFrequency, false);
        clip.SetData(samples, 0);
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    /// <summary>
    /// xorshift32 with shifts 13, 17, 5: the same seed gives the same frames and hiss on every
    /// machine.
    /// </summary>
    private static uint Next(uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return state;
    }
}
