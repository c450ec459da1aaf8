/*
 * Distortion stage: sample-and-hold at a reduced rate and quantisation to a reduced bit depth,
 * blended into the signal by BitcrushMix, then a drive-scaled soft clip. Reset turns the public
 * settings into clamped working values, and Process applies them per sample.
 */
using System;

namespace PriveZa.AI.Voice;

/// <summary>Deliberate sample/rate reduction followed by soft saturation.</summary>
internal sealed class DriveBitcrush : IDspStage
{
    private double holdStep, clock;
    private float held, steps, drive, mix, normalise;

    public string Name => "drive";
    public int LatencySamples => 0;
    public bool Enabled { get; set; } = true;
    public float Drive { get; set; } = 1.3f;
    public float BitcrushMix { get; set; } = 0.05f;
    public float CrushRateHz { get; set; } = 16000;
    public float CrushBits { get; set; } = 10;

    public void Reset(int sampleRate)
    {
        DspMath.Rate(sampleRate);
        drive = DspMath.Clamp(Drive, 1, 8);
        mix = DspMath.Clamp(BitcrushMix, 0, 1);
        // Levels per unit of amplitude: 10 bits gives 2^10 / 2 = 512 steps on each side of zero.
        steps = (float)Math.Pow(2, DspMath.Clamp(CrushBits, 2, 16)) * 0.5f;
        // Fraction of a hold period per input sample. 16000 / 48000 = 1/3 takes a new held value
        // every third sample; at or above the sample rate it updates every sample.
        holdStep = Math.Min(1, (double)DspMath.Clamp(CrushRateHz, 1000, 192000) / sampleRate);
        // Normalises so an input of 1.0 still leaves at 1.0. With drive 1.3, SoftClip(1.3) ≈
        // 0.884, giving a gain of about 1.13.
        normalise = 1 / DspMath.SoftClip(drive);
        clock = 0;
        held = 0;
    }

    public void Process(float[] buffer, int offset, int count)
    {
        DspMath.Validate(buffer, offset, count);
        if (!Enabled) return;
        for (var n = offset; n < offset + count; n++)
        {
            var dry = DspMath.Clean(buffer[n]);
            clock += holdStep;
            if (clock >= 1)
            {
                clock -= 1;
                // Snaps the current sample to the nearest multiple of 1/steps and holds it until
                // the clock wraps again.
                held = (float)Math.Round(dry * steps) / steps;
            }
            dry += (held - dry) * mix;
            buffer[n] = DspMath.Clean(DspMath.SoftClip(dry * drive) * normalise);
        }
    }
}
