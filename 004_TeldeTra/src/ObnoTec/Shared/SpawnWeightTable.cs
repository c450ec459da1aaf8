/*
 * Holds per-creature spawn tuning: an integer weight for each moon tier and a float multiplier for
 * each interior kind. A caller maps the moon to a MoonTier and reads its weight with
 * GetMoonWeight, classifies the level with ClassifyInterior, fetches that interior's multiplier,
 * and combines both with a config multiplier in Scale, which returns a weight from 0 to 100. The
 * constructor is private, so new profiles have to be added here as static fields.
 */
using System;

namespace ObnoTec.Shared
{
    /// <summary>Scrap-style multiplier tables kept behind one immutable value object.</summary>
    internal readonly struct SpawnWeightTable
    {
        /// <summary>
        /// Upper bound of Scale's result; any positive product is lifted to at least 1.
        /// </summary>
        internal const int MaximumWeight = 100;
        /// <summary>
        /// Config multipliers above this are cut to 5 before scaling; the interior multiplier is
        /// not clamped.
        /// </summary>
        internal const float MaximumMultiplier = 5f;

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

        private SpawnWeightTable(
            int defaultWeight,
            int experimentation,
            int assuranceVow,
            int offenseMarchEmbrion,
            int adamance,
            int rendDine,
            int titanArtificeLiquidation,
            int paid,
            float facility,
            float mansion,
            float mineshaft,
            float other,
            bool mansionFirst,
            bool broadInteriorTags)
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

        internal int GetMoonWeight(MoonTier tier)
        {
            // Disabled yields 0, which Scale keeps at 0; Default and any value not listed fall
            // back to DefaultWeight.
            switch (tier)
            {
                case MoonTier.Disabled: return 0;
                case MoonTier.Experimentation: return Experimentation;
                case MoonTier.AssuranceVow: return AssuranceVow;
                case MoonTier.OffenseMarchEmbrion: return OffenseMarchEmbrion;
                case MoonTier.Adamance: return Adamance;
                case MoonTier.RendDine: return RendDine;
                case MoonTier.TitanArtificeLiquidation: return TitanArtificeLiquidation;
                case MoonTier.Paid: return Paid;
                default: return DefaultWeight;
            }
        }

        internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
        {
            // With isFacility and isMansion both true, MansionFirst false gives Facility and true
            // gives Mansion; with no flag set the result is Other, never Unknown.
            if (MansionFirst && isMansion) return Interior.Mansion;
            if (isFacility) return Interior.Facility;
            if (isMansion) return Interior.Mansion;
            if (isMineshaft) return Interior.Mineshaft;
            return Interior.Other;
        }

        internal float GetInteriorMultiplier(Interior interior)
        {
            switch (interior)
            {
                case Interior.Facility: return Facility;
                case Interior.Mansion: return Mansion;
                case Interior.Mineshaft: return Mineshaft;
                case Interior.Other: return Other;
                // Unknown, the enum's default value, leaves the weight unscaled.
                default: return 1f;
            }
        }

        internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
        {
            // Zero or negative moon weights end here whatever the multipliers are.
            if (moonWeight <= 0)
            {
                return 0;
            }

            float multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
            float scaled = moonWeight * interiorMultiplier * multiplier;
            // Written as !(scaled > 0f) so a NaN product returns 0 as well as a zero or negative
            // one.
            if (!(scaled > 0f))
            {
                return 0;
            }

            // Math.Round rounds halves to even, then the result is held between 1 and 100: weight
            // 1 × 0.5 × 1 = 0.5 rounds to 0 and becomes 1, and 13 × 0.75 × 5 = 48.75 gives 49.
            return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(scaled)));
        }

        // Keep these profiles beside the pure value type so every creature file is a
        // small declaration instead of repeating scrap-style weight mathematics.
        internal static readonly SpawnWeightTable EyeMonster = new SpawnWeightTable(
            5,
            3,
            5,
            7,
            9,
            11,
            13,
            10,
            1f,
            0.75f,
            0.75f,
            0.75f,
            false,
            true);

        /// <summary>
        /// Arguments follow the constructor: default weight, the seven tier weights from
        /// Experimentation to Paid, the Facility, Mansion, Mineshaft and Other multipliers, then
        /// the two flags. Here a TitanArtificeLiquidation weight of 11 in a mineshaft scales to
        /// 5.5, which rounds to 6.
        /// </summary>
        internal static readonly SpawnWeightTable SimonSays = new SpawnWeightTable(
            3,
            1,
            3,
            5,
            7,
            9,
            11,
            8,
            1.25f,
            1f,
            0.5f,
            0.75f,
            false,
            true);

        /// <summary>
        /// Type05, Passenger and BoiledOne repeat these exact arguments; with MansionFirst true a
        /// level flagged both facility and mansion gets the 1.25 mansion multiplier, so Paid 8
        /// becomes 10.
        /// </summary>
        internal static readonly SpawnWeightTable Hushdoll = new SpawnWeightTable(
            3,
            1,
            3,
            5,
            7,
            9,
            11,
            8,
            1f,
            1.25f,
            0.5f,
            0.75f,
            true,
            true);

        /// <summary>
        /// With Facility at 1.25, the Experimentation weight of 4 scales to exactly 5 in a
        /// facility.
        /// </summary>
        internal static readonly SpawnWeightTable Warden = new SpawnWeightTable(
            6,
            4,
            6,
            8,
            10,
            11,
            13,
            10,
            1.25f,
            0.75f,
            0.5f,
            0.75f,
            false,
            true);

        internal static readonly SpawnWeightTable Type05 = new SpawnWeightTable(
            3,
            1,
            3,
            5,
            7,
            9,
            11,
            8,
            1f,
            1.25f,
            0.5f,
            0.75f,
            true,
            true);

        /// <summary>
        /// Other at 0.5 halves weights on unclassified interiors, e.g. Paid 10 gives 5.
        /// </summary>
        internal static readonly SpawnWeightTable Harmonic = new SpawnWeightTable(
            6,
            4,
            6,
            8,
            10,
            12,
            14,
            10,
            1f,
            0.75f,
            0.5f,
            0.5f,
            false,
            false);

        internal static readonly SpawnWeightTable Passenger = new SpawnWeightTable(
            3,
            1,
            3,
            5,
            7,
            9,
            11,
            8,
            1f,
            1.25f,
            0.5f,
            0.75f,
            true,
            true);

        internal static readonly SpawnWeightTable BoiledOne = new SpawnWeightTable(
            3,
            1,
            3,
            5,
            7,
            9,
            11,
            8,
            1f,
            1.25f,
            0.5f,
            0.75f,
            true,
            true);

        internal static readonly SpawnWeightTable Snipjack = new SpawnWeightTable(
            4,
            2,
            4,
            6,
            8,
            10,
            12,
            9,
            1f,
            0.75f,
            0.5f,
            0.5f,
            false,
            false);

        /// <summary>
        /// Locust uses these same arguments.
        /// </summary>
        internal static readonly SpawnWeightTable CookMonster = new SpawnWeightTable(
            6,
            4,
            6,
            8,
            10,
            12,
            14,
            10,
            1f,
            1f,
            0.5f,
            0.75f,
            false,
            true);

        internal static readonly SpawnWeightTable Locust = new SpawnWeightTable(
            6,
            4,
            6,
            8,
            10,
            12,
            14,
            10,
            1f,
            1f,
            0.5f,
            0.75f,
            false,
            true);

        /// <summary>
        /// Every tier has 15, so only the interior changes the result: 15 × 4/3 gives 20 in a
        /// mansion and 15 × 2/3 gives 10 in a mineshaft or other interior.
        /// </summary>
        internal static readonly SpawnWeightTable CrookedChoir = new SpawnWeightTable(
            15,
            15,
            15,
            15,
            15,
            15,
            15,
            15,
            1f,
            4f / 3f,
            2f / 3f,
            2f / 3f,
            true,
            true);

        /// <summary>
        /// All four multipliers are 1, so with a config multiplier of 1 the moon weight passes
        /// through Scale unchanged, e.g. AssuranceVow gives 25.
        /// </summary>
        internal static readonly SpawnWeightTable BeetleBull = new SpawnWeightTable(
            15,
            12,
            25,
            20,
            25,
            4,
            3,
            12,
            1f,
            1f,
            1f,
            1f,
            false,
            true);

        /// <summary>
        /// An open-terrain daytime creature: its weight follows the moon, and the interior does not
        /// scale it.
        /// </summary>
        internal static readonly SpawnWeightTable Crestfowl = new SpawnWeightTable(
            12,
            10,
            20,
            18,
            20,
            4,
            3,
            10,
            1f,
            1f,
            1f,
            1f,
            false,
            true);

        /// <summary>
        /// ClassifyInterior never returns Unknown, and GetInteriorMultiplier maps it to 1.
        /// </summary>
        internal enum Interior
        {
            Unknown,
            Facility,
            Mansion,
            Mineshaft,
            Other
        }

        internal enum MoonTier
        {
            /// <summary>
            /// Default is the enum's zero value, so an unset tier reads DefaultWeight.
            /// </summary>
            Default,
            Disabled,
            Experimentation,
            AssuranceVow,
            OffenseMarchEmbrion,
            Adamance,
            RendDine,
            TitanArtificeLiquidation,
            Paid
        }
    }
}
