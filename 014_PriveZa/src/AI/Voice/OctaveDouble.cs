/*
 * Adds an octave-down copy of the voice. A pitch shifter set to −12 semitones for both pitch and
 * formant produces the wet signal, and a ring buffer then delays it so its total delay equals
 * WetLatencySamples. The dry signal is added undelayed. Reset must run first; it resets the
 * shifter and sizes the ring.
 */
using System;

namespace PriveZa.AI.Voice;

/// <summary>
/// Adds a delayed copy of the voice, pitch-shifted one octave down, in sample lockstep.
/// </summary>
internal sealed class OctaveDouble : IDspStage
{
    private float[]? delay;
    private int position;
    private float mix;

    public string Name => "octave";
    public int LatencySamples => 0; // the dry signal is deliberately left undelayed
    public int WetLatencySamples { get; private set; }
    public bool Enabled { get; set; } = true;
    public float Mix { get; set; } = 0.30f;
    public float DelayMilliseconds { get; set; } = 30;

    private readonly PitchFormantShift pitch = new(1024)
    {
        PitchSemitones = -12,
        FormantSemitones = -12
    };

    public void Reset(int sampleRate)
    {
        pitch.Reset(sampleRate);
        // At 48 kHz the 1024-reference shifter uses a 1024-sample frame, and 30 ms is 1440
        // samples, so the wet delay is 1440 and the ring holds 1440 − 1024 = 416 samples.
        WetLatencySamples = Math.Max(pitch.LatencySamples,
            (int)Math.Round(sampleRate * DspMath.Clamp(DelayMilliseconds, 25, 40) / 1000));
        // Never negative because of the Max above; it is zero when the shifter's own latency
        // already exceeds the requested delay.
        delay = new float[WetLatencySamples - pitch.LatencySamples];
        mix = DspMath.Clamp(Mix, 0, 1);
        position = 0;
    }

    public void Process(float[] buffer, int offset, int count)
    {
        DspMath.Validate(buffer, offset, count);
        if (!Enabled) return;
        for (var n = offset; n < offset + count; n++)
        {
            var dry = DspMath.Clean(buffer[n]);
            // Tick is called directly, so the shifter's own Enabled flag has no effect here.
            var wet = pitch.Tick(dry);
            // Read-then-write delays by exactly the ring length.
            if (delay!.Length > 0)
            {
                var delayed = delay[position];
                delay[position] = wet;
                if (++position == delay.Length) position = 0;
                wet = delayed;
            }
            buffer[n] = DspMath.Clean(dry + mix * wet);
        }
    }
}
