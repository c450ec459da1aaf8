using System;

namespace SyroLix
{
    /// <summary>
    /// Footfall phase tables shared by the speed-scaled animator and the host-owned
    /// patter scheduler. Keeping them pure is what makes impact timing match the
    /// visible foot planting.
    /// </summary>
    internal static class HushdollFootfalls
    {
        internal const float MinimumSpeed = 0.05f;
        internal const float LimbGateSeconds = 0.06f;

        // The same limb may legitimately appear far apart in a different trunk
        // movement's wrapped loop. Only genuinely close neighbours are spread.
        internal const float MaxInterpolatedSpread = 0.15f;
        internal const float HandVolumeScale = 0.7f;
        internal const int LimbCount = 4;
        private const float Absent = -1f;

        // Contact phases per clip, normalized to the clip length.
        private struct ContactClip
        {
            internal readonly string Name;
            internal readonly float Threshold;
            internal readonly float LengthSeconds;
            private readonly float _footL;
            private readonly float _footR;
            private readonly float _handL;
            private readonly float _handR;

            internal ContactClip(string name, float threshold, float lengthSeconds,
                float footL, float footR, float handL, float handR)
            {
                Name = name;
                Threshold = threshold;
                LengthSeconds = lengthSeconds;
                _footL = footL;
                _footR = footR;
                _handL = handL;
                _handR = handR;
            }

            internal float PhaseFor(FootfallLimb limb)
            {
                switch (limb)
                {
                    case FootfallLimb.FootL: return _footL;
                    case FootfallLimb.FootR: return _footR;
                    case FootfallLimb.HandL: return _handL;
                    case FootfallLimb.HandR: return _handR;
                    default: return Absent;
                }
            }
        }

        private static readonly ContactClip[] UprightClips = new ContactClip[]
        {
            // Idle starts and ends in the same replay pose, so it carries no event
            // phases.
            new ContactClip("Idle", 0f, 4f, Absent, Absent, Absent, Absent),
            new ContactClip("Walk1", 0.6f, 2.4f, 0.9931f, 0.4861f, Absent, Absent),
            new ContactClip("Walk2", 1.25f, 1.2f, 0.0278f, 0.5139f, Absent, Absent),
            new ContactClip("Walk3", 2f, 1.2f, 0.0694f, 0.5694f, Absent, Absent),
            new ContactClip("Walk4", 3f, 1.2f, 0.0833f, 0.5972f, Absent, Absent),
        };

        private static readonly ContactClip[] LowClips = new ContactClip[]
        {
            new ContactClip("Crawl1", 2.5f, 1.2f,
                0.3750f, 0.9722f, 0.8611f, 0.6250f),
            new ContactClip("Crawl2", 4.3f, 0.6f,
                0.4167f, 0.0278f, 0.8889f, 0.6667f),
            new ContactClip("Crawl3", 6.5f, 0.6f,
                0.4444f, 0.0556f, 0.9167f, 0.6944f),
        };

        private static readonly float[] ReferencePhases;
        private static readonly int[] PoolRanks;

        static HushdollFootfalls()
        {
            ReferencePhases = BuildReferencePhases();
            PoolRanks = BuildPoolRanks();
        }

        // Each limb's reference phase is the first clip of its tree that has one;
        // a limb with no phase in any clip stays absent.
        private static float[] BuildReferencePhases()
        {
            // Eight slots hold two trees of four limbs each, the upright tree first, matching the
            // layout TableIndex expects.
            var phases = new float[8];
            for (int track = 0; track < 2; track++)
            {
                ContactClip[] clips = track == 0 ? UprightClips : LowClips;
                for (int limb = 0; limb < LimbCount; limb++)
                {
                    float phase = Absent;
                    // The loop stops at the first clip that reports a non-negative phase for the
                    // limb.
                    for (int i = 0; i < clips.Length && phase < 0f; i++)
                        phase = clips[i].PhaseFor((FootfallLimb)limb);
                    phases[track * LimbCount + limb] = phase;
                }
            }
            return phases;
        }

        private static int[] BuildPoolRanks()
        {
            // Of a left/right pair, the side whose reference phase comes second
            // ranks after the other. This expresses gait order without assuming
            // which side takes each step.
            var ranks = new int[ReferencePhases.Length];
            for (int limb = 0; limb < ranks.Length; limb++)
            {
                // XOR with 1 pairs slot 0 with 1 and 2 with 3, so this assumes each left/right
                // pair occupies adjacent enum values within a tree.
                int other = limb ^ 1;
                float phase = ReferencePhases[limb];
                float otherPhase = ReferencePhases[other];
                // Equal phases are broken by slot index, so exactly one side of a tied pair ranks
                // 1; a limb whose partner is absent ranks 0.
                ranks[limb] = otherPhase >= 0f
                    && (otherPhase < phase || (otherPhase == phase && other < limb))
                    ? 1 : 0;
            }
            return ranks;
        }

        internal static FootfallPool PoolFor(FootfallLimb limb)
        {
            switch (limb)
            {
                case FootfallLimb.HandL:
                case FootfallLimb.HandR:
                    return FootfallPool.Hands;
                default:
                    return FootfallPool.Feet;
            }
        }

        internal static bool TryEffectivePhase(FootfallTree tree, float blendSpeed,
            FootfallLimb limb, out float phase)
        {
            phase = 0f;
            ContactClip[] clips;
            if (tree == FootfallTree.Upright)
                clips = UprightClips;
            else if (tree == FootfallTree.Low)
                clips = LowClips;
            else
                return false;
            // At or below the first threshold only the first clip counts; for Upright that is
            // Idle, so every limb is absent there.
            if (blendSpeed <= clips[0].Threshold)
            {
                phase = clips[0].PhaseFor(limb);
                return phase >= 0f;
            }

            for (int i = 1; i < clips.Length; i++)
            {
                if (blendSpeed > clips[i].Threshold)
                    continue;

                float lower = clips[i - 1].PhaseFor(limb);
                float upper = clips[i].PhaseFor(limb);
                // When only one neighbouring clip has the limb, its phase is used unblended rather
                // than blended against an absent value.
                if (lower < 0f || upper < 0f)
                {
                    phase = lower >= 0f ? lower : upper;
                    return phase >= 0f;
                }

                // Weight runs 0 at the lower threshold to 1 at the upper; for example, blend speed
                // 1.6 between Walk2 (1.25) and Walk3 (2) gives 0.35/0.75, about 0.467.
                float weight = (blendSpeed - clips[i - 1].Threshold)
                    / (clips[i].Threshold - clips[i - 1].Threshold);
                phase = EffectivePhase(lower, upper, weight);
                return true;
            }

            // Above the last threshold the last clip's phase holds unchanged.
            phase = clips[clips.Length - 1].PhaseFor(limb);
            return phase >= 0f;
        }

        /// <summary>
        /// A short exact-phase blend belongs to one motion. Separately valid
        /// clips can be half a gait apart, so shortest-arc interpolation would
        /// synthesize a third contact; choose the dominant target instead.
        /// </summary>
        internal static float EffectivePhase(float phaseA, float phaseB, float weightB)
        {
            double delta = (double)phaseB - phaseA;
            // Delta is taken on the short way round the unit circle, so 0.9931 to 0.0278 is
            // +0.0347, not -0.9653.
            if (delta > 0.5)
                delta -= 1.0;
            else if (delta < -0.5)
                delta += 1.0;

            if (Math.Abs(delta) >= MaxInterpolatedSpread)
                return weightB > 0.5f ? phaseB : phaseA;

            double phase = phaseA + delta * weightB;
            float wrapped = (float)(phase - Math.Floor(phase));
            // Rounding in the float cast can produce exactly 1, which is folded back to 0 to keep
            // the result in [0, 1).
            return wrapped < 1f ? wrapped : 0f;
        }

        internal static bool TryContactPhase(FootfallTree tree, float blendSpeed,
            FootfallLimb limb, out double phase)
        {
            phase = 0;
            float effective;
            if (!TryEffectivePhase(tree, blendSpeed, limb, out effective))
                return false;
            double reference = ReferencePhases[TableIndex(tree, limb)];
            // The lag is wrapped into (-0.5, 0.5] so the returned phase stays within half a loop
            // of the fixed reference; the returned value can therefore fall outside [0, 1).
            double lag = effective - reference;
            if (lag > 0.5)
                lag -= 1.0;
            else if (lag <= -0.5)
                lag += 1.0;
            phase = reference + lag;
            return true;
        }

        internal static int PoolRank(FootfallTree tree, FootfallLimb limb)
        {
            return PoolRanks[TableIndex(tree, limb)];
        }

        private static int TableIndex(FootfallTree tree, FootfallLimb limb)
        {
            // Tree values are taken as 1-based, so None must never reach this; callers reject it
            // first via TryEffectivePhase.
            return (((byte)tree) - 1) * LimbCount + (int)limb;
        }
    }
}
