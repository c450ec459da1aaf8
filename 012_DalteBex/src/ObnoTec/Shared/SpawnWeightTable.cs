/*
 * Turns a per-enemy preset, a moon tier, an interior and a config multiplier into one integer
 * spawn weight. A caller picks a preset and gets the base weight from GetMoonWeight. It maps the
 * interior flags to an Interior with ClassifyInterior and looks up that interior's factor with
 * GetInteriorMultiplier. It then passes all three numbers to the static Scale. The struct is
 * readonly and its constructor private, so the tables are built by the static presets at the end.
 */
using System;

namespace ObnoTec.Shared
{
    internal readonly struct SpawnWeightTable
    {
        /// <summary>
        /// Upper bound that Scale puts on any non-zero result: BeetleBull at 25 with config 5 gives
        /// 125, which is cut to 100.
        /// </summary>
        internal const int MaximumWeight = 100;
        /// <summary>
        /// Config multipliers are clamped to the range 0 to this value before use, so a config of
        /// 10 acts as 5.
        /// </summary>
        internal const float MaximumMultiplier = 5f;

        /// <summary>
        /// ClassifyInterior never produces Unknown; passed to GetInteriorMultiplier, it gets the
        /// neutral factor 1.
        /// </summary>
        internal enum Interior
        {
            Unknown,
            Facility,
            Mansion,
            Mineshaft,
            Other
        }

        /// <summary>
        /// Default, and any value without its own case, reads DefaultWeight; Disabled yields 0,
        /// which Scale passes through as 0.
        /// </summary>
        internal enum MoonTier
        {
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
        /// <summary>
        /// When true, a level flagged both mansion and facility is classed Mansion instead of
        /// Facility.
        /// </summary>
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
        /// Maps a tier to its stored base weight; for example, EyeMonster on RendDine returns 11.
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
        /// Checks the flags in a fixed priority of facility, mansion, then mineshaft, with mansion
        /// lifted to the front when MansionFirst is set; no flags gives Other. With all three flags
        /// set, Hushdoll gets Mansion and SimonSays gets Facility.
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
        /// The four real interiors read their stored factor; any other value, such as Unknown,
        /// returns 1 and leaves the weight unchanged.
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

        /// <summary>
        /// Multiplies base weight, interior factor and clamped config factor, rounds, and keeps any
        /// non-zero result between 1 and MaximumWeight. Example: EyeMonster on RendDine is 11,
        /// times Mansion 0.75, times config 1, giving 8.25, rounded to 8.
        /// </summary>
        internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
        {
            // A disabled or zero base weight stays 0 whatever the multipliers.
            if (moonWeight <= 0)
                return 0;

            float multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
            float scaled = moonWeight * interiorMultiplier * multiplier;
            // The negated comparison also catches a NaN product, for example from a NaN config,
            // and returns 0 before the cast.
            if (!(scaled > 0f))
                return 0;

            // Math.Round rounds halves to even, so 2.5 becomes 2; a small positive product such as
            // 0.3 rounds to 0 and is lifted to 1, so it still counts.
            return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(scaled)));
        }

        /// <summary>
        /// Arguments follow constructor order: default weight, then the seven tier weights from
        /// Experimentation to Paid, then the Facility, Mansion, Mineshaft and Other factors, then
        /// MansionFirst and BroadInteriorTags.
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
        /// <summary>
        /// The weight is 15 on every tier, so only the interior factor and the config vary the
        /// result; for Mansion, 15 times 1.3333334 gives 20.
        /// </summary>
        internal static readonly SpawnWeightTable CrookedChoir = new SpawnWeightTable(15, 15, 15, 15, 15, 15, 15, 15, 1f, 1.3333334f, 0.6666667f, 0.6666667f, true, true);
        /// <summary>
        /// Every interior factor is 1, so the interior has no effect on this preset's result.
        /// </summary>
        internal static readonly SpawnWeightTable BeetleBull = new SpawnWeightTable(15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, false, true);
    }
}
