/*
 * Adds a pitched-down, distorted copy of an AudioSource's own signal, plus noise and hum that
 * follow the input level, on Unity's audio thread. Initialize sizes a mono delay line and derives
 * per-sample coefficients from the output rate. OnAudioFilterRead then does the per-frame work: it
 * downmixes each frame into that line and reads two overlapping grains back through Read and
 * Window. The result goes through ring modulation, a sample-and-hold crusher and SoftClip, and is
 * added equally to every channel. The public controls are read and clamped once per callback, so a
 * change takes effect at the next buffer. BeginRelease and EffectEnabled steer a wet gain that
 * ramps between 0 and 1 rather than switching.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace PriveZa.AI;

/// <summary>
/// DSP layer for one possessed voice, added on top of the AudioSource it sits on.
/// </summary>
public sealed class PossessedVoiceDsp : MonoBehaviour
{
    public float DemonLayerMix = 0.5f;
    public float RingFrequency = 48f;
    public float RingMix = 0.15f;
    public float NoiseGateMix = 0.018f;
    public float BitcrushMix = 0.05f;
    public float HumMix;
    public float Drive = 1.3f;
    public float CrushRateHz = 16000f;
    public float CrushBits = 10f;
    /// <summary>
    /// Volatile because the audio thread reads it while other code, such as BeginRelease, writes
    /// it. Setting it false fades the wet layer to zero over the ramp time instead of cutting it.
    /// </summary>
    public volatile bool EffectEnabled = true;

    private const double TwoPi = 6.283185307179586;

    /// <summary>
    /// Seed of the per-instance xorshift32 generator. It must stay non-zero, since xorshift maps
    /// zero to zero forever.
    /// </summary>
    private uint _noiseState = 0x9e3779b9;

    /// <summary>
    /// Mono delay line, written once per frame at _write. Read interpolates at fractional positions
    /// behind that point.
    /// </summary>
    private float[] _buffer;
    private int _write;
    private double _sampleRate;

    /// <summary>
    /// Grain length in samples (90 ms). _grainPhase counts from 0 up to it and wraps.
    /// </summary>
    private float _grainLength;
    private float _grainPhase;
    private double _wowPhase;
    private double _ringPhase;
    private double _humPhase;
    private double _holdClock;
    private float _held;
    private float _envelope;
    private float _wetGain;
    /// <summary>
    /// Per-sample smoothing coefficients and the wet-gain ramp step. Initialize sets all three from
    /// the sample rate.
    /// </summary>
    private float _attack;
    private float _release;
    private float _ramp;
    /// <summary>
    /// Updated with Interlocked so that ProcessedFrames can read the 64-bit count from another
    /// thread without tearing.
    /// </summary>
    private long _processedFrames;
    private bool _ready;

    public bool IsReleasing { get; private set; }
    public long ProcessedFrames => Interlocked.Read(ref _processedFrames);

    private void Awake()
    {
        Initialize(AudioSettings.outputSampleRate);
    }

    internal void Initialize(int rate)
    {
        // _ready is cleared first and set last, so OnAudioFilterRead returns early while the
        // buffer and coefficients are being replaced.
        _ready = false;
        _sampleRate = rate > 0 ? rate : 48000;
        // Holds 200 ms of samples plus slack. At 48 kHz that is 9608 entries, while the longest
        // read delay is 4 + 144 + 2160 = 2308 samples, so reads stay well inside the line.
        _buffer = new float[(int)(_sampleRate * 0.2) + 8];
        _grainLength = (float)(_sampleRate * 0.09);
        // One-pole coefficients of the form 1 − e^(−1/(rate·τ)), with τ of 5 ms for attack and 100
        // ms for release. _ramp moves the wet gain from 0 to 1 in 60 ms, which is 1/2880 per frame
        // at 48 kHz.
        _attack = (float)(1d - Math.Exp(-1d / (_sampleRate * 0.005)));
        _release = (float)(1d - Math.Exp(-1d / (_sampleRate * 0.1)));
        _ramp = (float)(1d / (_sampleRate * 0.06));
        _write = 0;
        _grainPhase = _envelope = _wetGain = _held = 0;
        _wowPhase = _ringPhase = _humPhase = _holdClock = 0;
        _ready = true;
    }

    public void BeginRelease()
    {
        // Nothing in this class clears IsReleasing again, Initialize included.
        IsReleasing = true;
        // Disabling the effect ramps the wet layer out; the dry signal passes unchanged.
        EffectEnabled = false;
    }

    private static float Clamp(float value, float min, float max)
    {
        // NaN and infinity map to the lower bound so they never reach the output.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return min;
        }
        return value < min ? min : value > max ? max : value;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        // Unity calls this on the audio thread. Any unexpected layout passes
        // through untouched.
        if (!_ready || data == null || channels < 1 || data.Length % channels != 0)
        {
            return;
        }

        // Each control is clamped here, for example drive to 1–8 and ring frequency to 10–400 Hz.
        // Clamp also turns NaN into the lower bound.
        float demon = Clamp(DemonLayerMix, 0f, 2f);
        float gate = Clamp(NoiseGateMix, 0f, 1f);
        float hum = Clamp(HumMix, 0f, 0.1f);
        float ring = Clamp(RingMix, 0f, 1f);
        float crush = Clamp(BitcrushMix, 0f, 1f);
        float drive = Clamp(Drive, 1f, 8f);
        float ringHz = Clamp(RingFrequency, 10f, 400f);
        // levels is half the number of quantizer steps. At 10 bits it is 512, so held values snap
        // to multiples of 1/512.
        float levels = (float)Math.Pow(2, Clamp(CrushBits, 2f, 16f)) * 0.5f;
        // hold is the fraction of a held sample that each frame advances. 16000 Hz at a 48000 Hz
        // output gives 1/3, so the held value updates every third frame. Any rate at or above the
        // output rate gives 1, an update every frame.
        double hold = Math.Min(1, Clamp(CrushRateHz, 1000f, 192000f) / _sampleRate);
        // gain makes a full-scale wet value come out at 1 after drive. For example, SoftClip(1.3)
        // ≈ 0.884, so gain ≈ 1.13.
        float gain = 1f / SoftClip(drive);
        // Ring and crush only reshape the wet grains, which demon then scales, so only demon, gate
        // or hum can make the layer audible. With all three at zero the wet gain ramps to zero.
        int targetEnabled = EffectEnabled && (demon > 0f || gate > 0f || hum > 0f) ? 1 : 0;
        float targetWet = targetEnabled;
        // data interleaves the channels, so one frame is that many consecutive samples.
        int frames = data.Length / channels;

        for (int i = 0; i < frames; i++)
        {
            int offset = i * channels;
            float input = 0f;
            // Downmix the frame to mono.
            for (int channel = 0; channel < channels; channel++)
            {
                input += data[offset + channel];
            }
            input /= channels;
            // The current frame is stored before Read runs, and _write advances only afterwards.
            _buffer[_write] = input;

            // Envelope follower with a fast attack and a slow release.
            float magnitude = Math.Abs(input);
            _envelope += (magnitude - _envelope) * (magnitude > _envelope ? _attack : _release);
            // Tiny envelope values snap to zero so the decay ends at exactly 0.
            if (_envelope < 1e-6f)
            {
                _envelope = 0;
            }

            // Two overlapping windowed grains read the delay line with a
            // growing delay, which lowers the pitch.
            float phaseA = _grainPhase;
            // Grain B runs half a grain behind A. Two Hann windows offset by half a period sum to
            // 1, so the crossfade keeps a steady level.
            float phaseB = phaseA + _grainLength * 0.5f;
            if (phaseB >= _grainLength)
            {
                phaseB -= _grainLength;
            }
            float wow = (float)Math.Sin(_wowPhase);
            // A slow wow moves the read delay by up to 3 ms.
            float pitchOff = (wow + 1f) * (float)(_sampleRate * 0.0015);
            // Each grain's delay grows by 0.5 sample per frame, so its read point advances at half
            // speed, an octave down. The 4-sample floor keeps every read at least 4 samples behind
            // the write position.
            float wet = Read(4f + pitchOff + 0.5f * phaseA) * Window(phaseA / _grainLength)
                + Read(4f + pitchOff + 0.5f * phaseB) * Window(phaseB / _grainLength);
            _grainPhase++;
            if (_grainPhase >= _grainLength)
            {
                _grainPhase -= _grainLength;
            }

            if (++_write >= _buffer.Length)
            {
                _write = 0;
            }

            // The modulo keeps each phase inside [0, 2π). The ring carrier also wobbles by ±4 Hz
            // with the same wow.
            _wowPhase = (_wowPhase + TwoPi * 0.37 / _sampleRate) % TwoPi;
            _ringPhase = (_ringPhase + TwoPi * (ringHz + 4f * wow) / _sampleRate) % TwoPi;
            _humPhase = (_humPhase + TwoPi * 50 / _sampleRate) % TwoPi;

            // Partial-depth ring modulation. At ring = 0.15 the multiplier swings between 0.7 and
            // 1.0.
            wet *= 1f - ring + ring * (float)Math.Sin(_ringPhase);
            _holdClock += hold;
            if (_holdClock >= 1)
            {
                _holdClock--;
                // Sample-and-hold quantizer. Each time the hold clock wraps, it takes the current
                // wet value rounded to the nearest 1/levels step.
                _held = (float)Math.Round(wet * levels) / levels;
            }
            // crush crossfades from the unquantized wet value (crush 0) to the held, quantized one
            // (crush 1).
            wet += (_held - wet) * crush;
            wet = SoftClip(wet * drive) * gain;

            // xorshift32 noise, kept per instance.
            _noiseState ^= _noiseState << 13;
            _noiseState ^= _noiseState >> 17;
            _noiseState ^= _noiseState << 5;
            // The low 24 bits, scaled by 2^−23 and shifted down by 1, give noise in [−1, 1).
            float noise = (_noiseState & 0xffffff) / 8388608f - 1f;
            // Noise and the 50 Hz hum are both scaled by the input envelope, so they follow the
            // voice and vanish in silence.
            float noiseGate = _envelope * (gate * noise + hum * (float)Math.Sin(_humPhase));
            // Moves the wet gain toward its 0 or 1 target by at most _ramp per frame.
            _wetGain = targetWet > _wetGain
                ? Math.Min(targetWet, _wetGain + _ramp)
                : Math.Max(targetWet, _wetGain - _ramp);
            float layer = (wet * demon + noiseGate) * _wetGain;
            // With nothing to add, for example once the wet gain has reached zero, the frame is
            // left exactly as received and skips the output clamp.
            if (layer == 0)
            {
                continue;
            }
            for (int channel = 0; channel < channels; channel++)
            {
                // The same mono layer goes to every channel, and each sum is limited to [−1, 1].
                data[offset + channel] = Clamp(data[offset + channel] + layer, -1f, 1f);
            }
        }

        Interlocked.Add(ref _processedFrames, frames);
    }

    private float Read(float delay)
    {
        // Fractional position delay samples behind _write, wrapped once into the buffer. The
        // delays passed in here are positive and much shorter than the buffer.
        float index = _write - delay;
        if (index < 0)
        {
            index += _buffer.Length;
        }
        if (index >= _buffer.Length)
        {
            // Adding the length to a tiny negative float can round up to exactly the length; that
            // case maps to slot 0.
            index = 0;
        }

        int i = (int)index;
        // Linear interpolation between slot i and the next slot, wrapping at the end of the
        // buffer.
        int j = (i + 1) % _buffer.Length;
        float fraction = index - i;
        return _buffer[i] + (_buffer[j] - _buffer[i]) * fraction;
    }

    private static float Window(float phase)
    {
        // Hann window: 0 at phases 0 and 1, with a peak of 1 at phase 0.5.
        return 0.5f - 0.5f * (float)Math.Cos(TwoPi * phase);
    }

    // Rational tanh approximant, clamped to +-3 where it reaches +-1.
    private static float SoftClip(float x)
    {
        x = Clamp(x, -3, 3);
        float x2 = x * x;
        // At ±3 this gives exactly ±1; at 1 it gives 28/36 ≈ 0.778.
        return x * (27 + x2) / (27 + 9 * x2);
    }
}
