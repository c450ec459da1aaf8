/*
 * Per-creature spawn weights: each static table holds a base weight for every moon tier and a
 * multiplier for every interior kind. GetMoonWeight picks the weight, ClassifyInterior and
 * GetInteriorMultiplier pick the multiplier, and Scale combines both with a config multiplier into
 * a whole weight from 0 to 100. For example, Passenger on Adamance in a mansion at config 1 gives
 * 7 × 1.25 × 1 = 8.75, which rounds to 9.
 */
using System;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Immutable, and the constructor is private, so every named table is declared here; a default
    /// instance has all weights and multipliers at 0 and both flags false.
    /// </summary>
    internal readonly struct SpawnWeightTable
    {
        /// <summary>
        /// Upper cap on what Scale returns: BeetleBull's 25 at the top config of 5 would give 125
        /// and is cut to 100.
        /// </summary>
        internal const int MaximumWeight = 100;
        /// <summary>
        /// Config multipliers above 5 are clamped down to 5 before use, and negative ones up to 0.
        /// </summary>
        internal const float MaximumMultiplier = 5f;

        internal enum Interior
        {
            Unknown = 0,
            Facility = 1,
            Mansion = 2,
            Mineshaft = 3,
            Other = 4
        }

        internal enum MoonTier
        {
            Default = 0,
            Disabled = 1,
            Experimentation = 2,
            AssuranceVow = 3,
            OffenseMarchEmbrion = 4,
            Adamance = 5,
            RendDine = 6,
            TitanArtificeLiquidation = 7,
            Paid = 8
        }

        /// <summary>
        /// Arguments run: default weight, the seven moon-tier weights, then the Facility, Mansion,
        /// Mineshaft and Other multipliers, then MansionFirst and BroadInteriorTags.
        /// </summary>
        internal static readonly SpawnWeightTable EyeMonster = new SpawnWeightTable(5, 3, 5, 7, 9, 11, 13, 10, 1f, 0.75f, 0.75f, 0.75f, false, true);
        internal static readonly SpawnWeightTable SimonSays = new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1.25f, 1f, 0.5f, 0.75f, false, true);
        internal static readonly SpawnWeightTable Hushdoll = new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);
        internal static readonly SpawnWeightTable Warden = new SpawnWeightTable(6, 4, 6, 8, 10, 11, 13, 10, 1.25f, 0.75f, 0.5f, 0.75f, false, true);
        internal static readonly SpawnWeightTable Type05 = new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);
        internal static readonly SpawnWeightTable Harmonic = new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 0.75f, 0.5f, 0.5f, false, false);
        internal static readonly SpawnWeightTable Passenger = new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);
        internal static readonly SpawnWeightTable BoiledOne = new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);
        internal static readonly SpawnWeightTable Snipjack = new SpawnWeightTable(4, 2, 4, 6, 8, 10, 12, 9, 1f, 0.75f, 0.5f, 0.5f, false, false);
        internal static readonly SpawnWeightTable CookMonster = new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 1f, 0.5f, 0.75f, false, true);
        internal static readonly SpawnWeightTable Locust = new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 1f, 0.5f, 0.75f, false, true);
        internal static readonly SpawnWeightTable CrookedChoir = new SpawnWeightTable(15, 15, 15, 15, 15, 15, 15, 15, 1f, 1.3333334f, 0.6666667f, 0.6666667f, true, true);
        internal static readonly SpawnWeightTable BeetleBull = new SpawnWeightTable(15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, false, true);

        internal readonly int DefaultWeight;
        internal readonly int Experimentation;
        internal readonly int AssuranceVow;
        internal readonly int OffenseMarchEmbrion;
        internal readonly int Adamance;
        internal readonly int RendDine;
        internal readonly int TitanArtificeLiquidation;
        internal readonly int Paid;
        internal readonly float Facility;
        internal readonly float Mansion;
        internal readonly float Mineshaft;
        internal readonly float Other;
        internal readonly bool MansionFirst;
        internal readonly bool BroadInteriorTags;

        private SpawnWeightTable(int defaultWeight, int experimentation, int assuranceVow, int offenseMarchEmbrion,
            int adamance, int rendDine, int titanArtificeLiquidation, int paid,
            float facility, float mansion, float mineshaft, float other,
            bool mansionFirst, bool broadInteriorTags)
        {
            DefaultWeight = defaultWeight;
            Experimentation = experimentation;
            AssuranceVow = assuranceVow;
            OffenseMarchEmbrion = offenseMarchEmbrion;
            Adamance = adamance;
            RendDine = rendDine;
            TitanArtificeLiquidation = titanArtificeLiquidation;
            Paid = paid;
            Facility = facility;
            Mansion = mansion;
            Mineshaft = mineshaft;
            Other = other;
            MansionFirst = mansionFirst;
            BroadInteriorTags = broadInteriorTags;
        }

        /// <summary>
        /// Disabled yields 0, which Scale turns into 0; Default and any value not named in the
        /// switch, including casts outside the enum, fall back to DefaultWeight.
        /// </summary>
        internal int GetMoonWeight(MoonTier tier)
        {
            switch (tier)
            {
                case MoonTier.Disabled:
                    return 0;
                case MoonTier.Experimentation:
                    return Experimentation;
                case MoonTier.AssuranceVow:
                    return AssuranceVow;
                case MoonTier.OffenseMarchEmbrion:
                    return OffenseMarchEmbrion;
                case MoonTier.Adamance:
                    return Adamance;
                case MoonTier.RendDine:
                    return RendDine;
                case MoonTier.TitanArtificeLiquidation:
                    return TitanArtificeLiquidation;
                case MoonTier.Paid:
                    return Paid;
                default:
                    return DefaultWeight;
            }
        }

        /// <summary>
        /// Flags are checked in priority order and the first true one wins: with both isFacility
        /// and isMansion set, a MansionFirst table returns Mansion and any other table returns
        /// Facility; with no flag set the result is Other, and Unknown is never returned.
        /// </summary>
        internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
        {
            if (MansionFirst && isMansion)
                return Interior.Mansion;
            if (isFacility)
                return Interior.Facility;
            if (isMansion)
                return Interior.Mansion;
            if (isMineshaft)
                return Interior.Mineshaft;
            return Interior.Other;
        }

        /// <summary>
        /// Unknown or any unnamed value gives 1, leaving the moon weight unchanged.
        /// </summary>
        internal float GetInteriorMultiplier(Interior interior)
        {
            switch (interior)
            {
                case Interior.Facility:
                    return Facility;
                case Interior.Mansion:
                    return Mansion;
                case Interior.Mineshaft:
                    return Mineshaft;
                case Interior.Other:
                    return Other;
                default:
                    return 1f;
            }
        }

        internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
        {
            if (moonWeight <= 0)
                return 0;

            // A NaN config passes through Math.Min and Math.Max as NaN, and the check below then
            // turns it into 0.
            float multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
            float scaled = moonWeight * interiorMultiplier * multiplier;
            // Written as a negated comparison so that NaN, zero and negative products, such as one
            // made with a negative interior multiplier, all return 0.
            if (!(scaled > 0f))
                return 0;

            // Math.Round rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4; a small positive
            // product such as 1 × 0.5 × 0.5 = 0.25 rounds to 0 but is lifted to 1, so a weight
            // that passes the checks never drops out.
            return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round((double)scaled)));
        }
    }
}
