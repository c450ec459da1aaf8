/*
 * Declares private nested types for DreadweaverAI: three enums of sighting and engagement choices,
 * an immutable attack profile value, and small mutable holders pairing a renderer with materials,
 * a light with an intensity, and an intensity with a count.
 */
using UnityEngine;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI : EnemyAI
    {
        private enum SightingPresentation
        {
            HallwayEnd,
            CornerReveal,
            DeadEndBehind,
        }

        private enum SightingStage
        {
            Long,
            Medium,
            Short,
        }

        /// <summary>
        /// Every field is readonly and set only by the constructor, so a profile cannot change
        /// after creation; default(AttackProfile) leaves all six values at zero.
        /// </summary>
        private struct AttackProfile
        {
            public readonly int AnimationCode;
            public readonly float StrikeTimeSeconds;
            public readonly float RecoverySeconds;
            public readonly float RangeMultiplier;
            public readonly float ArcMultiplier;
            public readonly float SelectionWeight;

            public AttackProfile(
                int animationCode,
                float strikeTimeSeconds,
                float recoverySeconds,
                float rangeMultiplier,
                float arcMultiplier,
                float selectionWeight)
            {
                AnimationCode = animationCode;
                StrikeTimeSeconds = strikeTimeSeconds;
                RecoverySeconds = recoverySeconds;
                RangeMultiplier = rangeMultiplier;
                ArcMultiplier = arcMultiplier;
                SelectionWeight = selectionWeight;
            }
        }

        private enum AttackEngageMode
        {
            WalkThenRun,
            RunImmediately,
            CrawlThenRun,
        }

        private sealed class CamoShellRenderer
        {
            public Renderer Renderer;
            public Material[] Materials;
        }

        /// <summary>
        /// As a struct, copying one into a local gives an independent copy, so changing Intensity
        /// there leaves the stored entry unchanged.
        /// </summary>
        private struct FlickerLight
        {
            public Light Light;
            public float Intensity;
        }

        /// <summary>
        /// A class, so every reference to one instance sees changes made to Intensity and Holders.
        /// </summary>
        private sealed class LightBaseline
        {
            public float Intensity;
            public int Holders;
        }
    }
}
