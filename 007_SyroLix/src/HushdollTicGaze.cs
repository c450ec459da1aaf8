using System;

namespace SyroLix
{
    /// <summary>
    /// A unit quaternion as four floats, so the composition math is testable without Unity types.
    /// </summary>
    internal readonly struct TicGazeRotation
    {
        /// <summary>The identity: no rotation at all.</summary>
        internal static readonly TicGazeRotation Identity = new TicGazeRotation(0f, 0f, 0f, 1f);

        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;
        internal readonly float W;

        internal TicGazeRotation(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>False for zero, NaN and infinite quaternions.</summary>
        internal bool IsUsable
        {
            get
            {
                double lengthSquared = LengthSquared;
                // The product is below 1e-12 for a zero quaternion, and NaN fails the comparison,
                // so both read as unusable.
                return lengthSquared > 1e-12 && !double.IsInfinity(lengthSquared);
            }
        }

        private double LengthSquared => ((double)X * X) + ((double)Y * Y) + ((double)Z * Z) + ((double)W * W);

        /// <summary>The Hamilton product: <c>a * b</c> is the rotation by <c>a</c> after <c>b</c>.</summary>
        internal static TicGazeRotation Multiply(TicGazeRotation a, TicGazeRotation b) => new TicGazeRotation(
            (a.W * b.X) + (a.X * b.W) + (a.Y * b.Z) - (a.Z * b.Y),
            (a.W * b.Y) + (a.Y * b.W) + (a.Z * b.X) - (a.X * b.Z),
            (a.W * b.Z) + (a.Z * b.W) + (a.X * b.Y) - (a.Y * b.X),
            (a.W * b.W) - (a.X * b.X) - (a.Y * b.Y) - (a.Z * b.Z));

        /// <summary>The conjugate, which is the inverse of any unit rotation.</summary>
        internal TicGazeRotation Inverse() => new TicGazeRotation(-X, -Y, -Z, W);

        internal TicGazeRotation Normalized()
        {
            if (!IsUsable)
            {
                // An unusable rotation falls back to no rotation rather than spreading NaN.
                return Identity;
            }
            double length = Math.Sqrt(LengthSquared);
            double scale = 1d / length;
            return new TicGazeRotation((float)(X * scale), (float)(Y * scale), (float)(Z * scale), (float)(W * scale));
        }

        /// <summary>
        /// The identity taken part of the way round the great circle toward this rotation, so
        /// <c>t = 0.5</c> is exactly half of the quaternion's own angle.
        /// </summary>
        internal TicGazeRotation SlerpFromIdentity(float t)
        {
            // The negated test also returns the identity for NaN.
            if (!(t > 0f))
            {
                return Identity;
            }
            TicGazeRotation rotation = Normalized();
            double x = rotation.X;
            double y = rotation.Y;
            double z = rotation.Z;
            double w = rotation.W;
            if (w < 0d)
            {
                // The nearer way round: -q and q name the same rotation.
                x = -x;
                y = -y;
                z = -z;
                w = -w;
            }
            if (t >= 1f)
            {
                // Returns the nearer-way form, so t = 1 may give -q, the same rotation.
                return new TicGazeRotation((float)x, (float)y, (float)z, (float)w);
            }
            double axisLength = Math.Sqrt((x * x) + (y * y) + (z * z));
            if (axisLength < 1e-6)
            {
                // The two are already nearly the same rotation, where the sine form is 0/0.
                double blend = 1d - t;
                // Plain linear blend from the identity, renormalised; with the axis near zero it
                // is accurate enough.
                return new TicGazeRotation(
                    (float)(x * t),
                    (float)(y * t),
                    (float)(z * t),
                    (float)(blend + (w * t))).Normalized();
            }
            // After the sign flip w is non-negative, so the half angle lies in 0 to 90 degrees and
            // the slerp takes the short arc.
            double halfAngle = Math.Atan2(axisLength, w);
            // E.g. a 90 degree rotation at t = 0.5 gives a 45 degree rotation about the same axis.
            double scale = Math.Sin(halfAngle * t) / axisLength;
            return new TicGazeRotation(
                (float)(x * scale),
                (float)(y * scale),
                (float)(z * scale),
                (float)Math.Cos(halfAngle * t));
        }
    }

    /// <summary>
    /// The tic's gaze composition as a pure function, taken apart from Unity so it can be tested
    /// without a running game.
    /// </summary>
    internal static class HushdollTicGaze
    {
        /// <summary>
        /// The bone's weight for one animator reading: how much of the tic state is playing, scaled by
        /// the layer weight. A tic layer at weight one with no transition gives exactly <c>1f</c>.
        /// </summary>
        internal static float Weight(
            float layerWeight,
            bool currentIsTic,
            bool inTransition,
            bool nextIsTic,
            float transitionProgress01)
        {
            if (float.IsNaN(layerWeight) || float.IsNaN(transitionProgress01))
            {
                return 0f;
            }
            float progress = Clamp01(transitionProgress01);
            float fromTic;
            if (!inTransition)
            {
                // Outside a transition the tic state is either fully on or fully off.
                fromTic = currentIsTic ? 1f : 0f;
            }
            else if (currentIsTic)
            {
                // Tic to tic stays full; leaving the tic fades out as the transition runs, e.g.
                // progress 0.25 leaves 0.75.
                fromTic = nextIsTic ? 1f : 1f - progress;
            }
            else
            {
                fromTic = nextIsTic ? progress : 0f;
            }
            return Clamp01(fromTic * Clamp01(layerWeight));
        }

        /// <summary>
        /// <c>gaze x (rest⁻¹ x animated)</c>, with the head's motion relative to its rest taken only
        /// <paramref name="weight"/> of the way round. At weight zero, or with any unusable input, the
        /// gaze comes back unchanged.
        /// </summary>
        internal static TicGazeRotation Compose(
            TicGazeRotation gazeLocal,
            TicGazeRotation animatedLocal,
            TicGazeRotation restLocal,
            float weight)
        {
            if (!(weight > 0f) || !gazeLocal.IsUsable || !animatedLocal.IsUsable || !restLocal.IsUsable)
            {
                return gazeLocal;
            }
            // Taking the head's offset from its rest makes a head that sits at rest add nothing to
            // the gaze.
            TicGazeRotation relative = TicGazeRotation.Multiply(restLocal.Normalized().Inverse(), animatedLocal.Normalized());
            // Applied after the gaze in the bone's local frame, so the tic rides on top of
            // wherever the doll looks.
            return TicGazeRotation.Multiply(gazeLocal, relative.SlerpFromIdentity(weight)).Normalized();
        }

        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            if (value > 1f)
            {
                return 1f;
            }
            return value;
        }
    }

    /// <summary>
    /// The tic's short voice glitch: six segments over <see cref="LengthSeconds"/>, each with its own
    /// gain and pitch multiplier, started when the doll tics and clearing itself when it runs out.
    /// </summary>
    internal struct HushdollTicGlitch
    {
        /// <summary>
        /// Length of one shaped sample in seconds, the end of the last segment.
        /// </summary>
        internal const float LengthSeconds = 0.28f;

        /// <summary>
        /// End of the first silent segment, in seconds since the sample started.
        /// </summary>
        internal const float HitSeconds = 0.035f;

        /// <summary>
        /// End of the second silent segment.
        /// </summary>
        internal const float SecondAccentSeconds = 0.115f;

        /// <summary>End of the hit.</summary>
        private const float HitEndSeconds = 0.075f;

        /// <summary>End of the second accent.</summary>
        private const float SecondAccentEndSeconds = 0.165f;

        /// <summary>End of the third silent segment.</summary>
        private const float ThirdCutEndSeconds = 0.205f;

        /// <summary>Gain of the hit.</summary>
        private const float HitGain = 1.5f;

        /// <summary>Pitch multiplier of the hit.</summary>
        private const float HitPitch = 0.6f;

        /// <summary>Gain of the second accent.</summary>
        private const float SecondAccentGain = 1.15f;

        /// <summary>Pitch multiplier of the second accent.</summary>
        private const float SecondAccentPitch = 0.75f;

        /// <summary>Gain of the tail.</summary>
        private const float TailGain = 0.85f;

        /// <summary>Pitch multiplier of the tail.</summary>
        private const float TailPitch = 0.9f;

        /// <summary>
        /// Pitch multiplier of the silent segments.
        /// </summary>
        internal const float CatchUpPitch = 1.3130436f;

        /// <summary>
        /// The envelope in seconds from sample start, each an end time with its gain and pitch.
        /// </summary>
        private static readonly Segment[] Envelope =
        {
            new Segment(HitSeconds, 0f, CatchUpPitch),
            new Segment(HitEndSeconds, HitGain, HitPitch),
            new Segment(SecondAccentSeconds, 0f, CatchUpPitch),
            new Segment(SecondAccentEndSeconds, SecondAccentGain, SecondAccentPitch),
            new Segment(ThirdCutEndSeconds, 0f, CatchUpPitch),
            new Segment(LengthSeconds, TailGain, TailPitch)
        };
        private float _startTime;

        private bool _active;

        internal bool Active => _active;

        internal bool Start(bool enabled, float now)
        {
            if (!enabled)
            {
                return false;
            }
            _startTime = now;
            _active = true;
            return true;
        }

        internal void Cancel() => this = default;

        /// <summary>
        /// Samples the active glitch at the current frame. Returns false when nothing is active, in which
        /// case both outputs are the identity so the caller can apply them unconditionally.
        /// <paramref name="frameSeconds"/> is the previous tick's duration (0 before one is known);
        /// sampling at the frame midpoint keeps the clock lag centered instead of always late.
        /// </summary>
        internal bool TrySample(float now, float frameSeconds, out float gain, out float pitchMultiplier)
        {
            if (_active)
            {
                // With a 0.02 second frame, a sample at 0.1 seconds since start reads the envelope
                // at 0.11.
                float elapsed = (now - _startTime) + (frameSeconds > 0f ? frameSeconds * 0.5f : 0f);
                if (elapsed < LengthSeconds)
                {
                    Shape(elapsed, out gain, out pitchMultiplier);
                    return true;
                }
                // Running out clears itself, so callers need not Cancel.
                _active = false;
            }
            gain = 1f;
            pitchMultiplier = 1f;
            return false;
        }

        /// <summary>Pure segment lookup, exposed so segment boundaries and shape are testable without
        /// the clock.</summary>
        internal static void Shape(float elapsed, out float gain, out float pitchMultiplier)
        {
            // Negative or NaN elapsed times and anything past the last segment return the
            // identity.
            if (elapsed >= 0f)
            {
                for (int i = 0; i < Envelope.Length; i++)
                {
                    // End times rise through the array, so the first end past elapsed is the
                    // segment that covers it; at exactly 0.035 the hit begins.
                    if (elapsed < Envelope[i].End)
                    {
                        gain = Envelope[i].Gain;
                        pitchMultiplier = Envelope[i].Pitch;
                        return;
                    }
                }
            }
            gain = 1f;
            pitchMultiplier = 1f;
        }

        /// <summary>
        /// Whether a running glitch keeps going: only while the network is live and the doll is alive,
        /// not stunned, not presenting an execution and not low.
        /// </summary>
        internal static bool Continues(
            bool networkLive, bool alive, bool stunned, bool executionPresenting, bool low) =>
            networkLive && alive && !stunned && !executionPresenting && !low;

        /// <summary>
        /// The held glitch pass's per-slot decision: a dead slot is dropped, a slot still playing from
        /// the same source is applied, and any other is restored and dropped.
        /// </summary>
        internal static TicGlitchSlotStep SlotStep(bool alive, bool playing, bool sameSource)
        {
            if (!alive)
            {
                return TicGlitchSlotStep.Drop;
            }
            return playing && sameSource ? TicGlitchSlotStep.Apply : TicGlitchSlotStep.RestoreAndDrop;
        }

        /// <summary>
        /// One envelope segment: its end time, gain and pitch multiplier.
        /// </summary>
        private readonly struct Segment
        {
            internal readonly float End;
            internal readonly float Gain;
            internal readonly float Pitch;

            internal Segment(float end, float gain, float pitch)
            {
                End = end;
                Gain = gain;
                Pitch = pitch;
            }
        }
    }

    /// <summary>
    /// One doll's hold on a shared audio channel: it remembers the authored base volume and pitch,
    /// tells its own writes apart from outside changes, and hands the base back on restore.
    /// </summary>
    internal struct HushdollTicGlitchChannel
    {
        private float _baseVolume;
        private float _basePitch;
        private float _writtenVolume;
        private float _writtenPitch;
        private bool _held;
        private bool _written;

        internal bool Held => _held;
        internal float BaseVolume => _baseVolume;
        internal float BasePitch => _basePitch;

        /// <summary>Seeds the base until this channel has written; afterwards moves it only when the
        /// observed value differs from this channel's own last write.</summary>
        internal void Observe(float currentVolume, float currentPitch)
        {
            // Until this channel writes, each observation reseeds the base from the live values.
            if (!_held || !_written)
            {
                _held = true;
                _baseVolume = currentVolume;
                _basePitch = currentPitch;
                return;
            }
            // Exact comparison against the read-back value, so a source that clamps or rounds the
            // write still reads as this channel's own write.
            if (currentVolume != _writtenVolume)
            {
                _baseVolume = currentVolume;
            }
            if (currentPitch != _writtenPitch)
            {
                _basePitch = currentPitch;
            }
        }

        internal float VolumeFor(float gain) => GlitchedVolume(_baseVolume, gain);

        internal float PitchFor(float pitchMultiplier) => GlitchedPitch(_basePitch, pitchMultiplier);

        /// <summary>Records the read-back values of this channel's own write, so the next observation can
        /// tell a source-side change (which moves the base) apart from its own write.</summary>
        internal void Wrote(float readBackVolume, float readBackPitch)
        {
            _writtenVolume = readBackVolume;
            _writtenPitch = readBackPitch;
            _written = true;
        }

        /// <summary>
        /// Stops holding the channel and gives back the current authored base in the same step.
        /// </summary>
        internal void Restore(float currentVolume, float currentPitch, out float volume, out float pitch)
        {
            // Observing first picks up any outside change made since the last write before the
            // base is handed back.
            Observe(currentVolume, currentPitch);
            volume = _baseVolume;
            pitch = _basePitch;
            Release();
        }

        internal void Release() => this = default;

        /// <summary>
        /// The base volume scaled by the sample gain, clamped to [0, 1]; a NaN product gives 0.
        /// </summary>
        internal static float GlitchedVolume(float baseVolume, float gain)
        {
            float scaled = baseVolume * gain;
            if (!(scaled > 0f))
            {
                // Zero, negative and NaN products all mute the channel.
                return 0f;
            }
            return scaled < 1f ? scaled : 1f;
        }

        /// <summary>The base pitch scaled by the sample's pitch multiplier.</summary>
        internal static float GlitchedPitch(float basePitch, float pitchMultiplier) => basePitch * pitchMultiplier;
    }
}
