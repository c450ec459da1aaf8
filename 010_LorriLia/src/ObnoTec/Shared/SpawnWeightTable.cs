/*
 * Holds per-creature spawn weights keyed by moon tier together with multipliers for the interior
 * type, and turns them into one clamped integer weight. A caller looks up the moon weight with
 * GetMoonWeight, classifies the generated interior with ClassifyInterior, fetches that interior's
 * multiplier with GetInteriorMultiplier, and passes both plus a config multiplier to the static
 * Scale. The struct is readonly and its constructor is private, so the named static instances at
 * the end are the configured tables.
 */
using System;

namespace ObnoTec.Shared
{
    /// <summary>Spawn weights per moon tier, scaled by the interior the round generated.</summary>
    internal readonly struct SpawnWeightTable
    {
        /// <summary>
        /// Upper bound on Scale's result; any product that rounds above 100 is cut to 100.
        /// </summary>
        internal const int MaximumWeight = 100;
        /// <summary>
        /// Cap on the config multiplier in Scale; larger values count as 5 and negatives as 0.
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
        /// <summary>
        /// When set, ClassifyInterior reports Mansion even if the facility flag is also set;
        /// otherwise the facility flag wins.
        /// </summary>
        internal readonly bool MansionFirst;
        internal readonly bool BroadInteriorTags;

        /// <summary>
        /// Arguments follow the field order: default weight, seven moon-tier weights, four interior
        /// multipliers, then the two flags.
        /// </summary>
        private SpawnWeightTable(int defaultWeight, int experimentation, int assuranceVow, int offenseMarchEmbrion, int adamance, int rendDine, int titanArtificeLiquidation, int paid, float facility, float mansion, float mineshaft, float other, bool mansionFirst, bool broadInteriorTags)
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
        /// Disabled yields 0, which Scale then turns into 0; Default and any value outside the enum
        /// fall through to DefaultWeight.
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
        /// Checks flags in a fixed priority: mansion first only when MansionFirst is set, then
        /// facility, mansion and mineshaft, with Other when no flag is set. Example: with both
        /// facility and mansion true, Hushdoll gets Mansion but EyeMonster gets Facility.
        /// </summary>
        internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
        {
            if (MansionFirst && isMansion)
            {
                return Interior.Mansion;
            }
            if (isFacility)
            {
                return Interior.Facility;
            }
            if (isMansion)
            {
                return Interior.Mansion;
            }
            if (isMineshaft)
            {
                return Interior.Mineshaft;
            }
            return Interior.Other;
        }

        /// <summary>
        /// Unknown, or any value outside the enum, multiplies by 1, so the moon weight passes
        /// through unchanged.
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
            // A zero or negative moon weight short-circuits to 0 before any multiplier is applied.
            if (moonWeight <= 0)
            {
                return 0;
            }

            // Clamps the config multiplier into 0 to 5; a NaN passes through this clamp and is
            // caught by the check below.
            float multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
            float weight = moonWeight * interiorMultiplier * multiplier;
            // The negated comparison rejects zero, negative and NaN products alike, so a zero
            // interior or config multiplier gives 0.
            if (!(weight > 0f))
            {
                return 0;
            }
            // Rounds to nearest with Math.Round's default banker's rounding (2.5 becomes 2), then
            // clamps into 1 to 100, so any positive product keeps at least weight 1. Example:
            // EyeMonster on Adamance is 9, times 0.75 in a mansion and config 1, gives 6.75, which
            // rounds to 7.
            return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round((double)weight)));
        }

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
        /// CrookedChoir uses 15 on every tier, so only the interior multipliers change its weight.
        /// </summary>
        internal static readonly SpawnWeightTable CrookedChoir = new SpawnWeightTable(15, 15, 15, 15, 15, 15, 15, 15, 1f, 1.3333334f, 0.6666667f, 0.6666667f, true, true);
        /// <summary>
        /// BeetleBull peaks at 25 on AssuranceVow and Adamance and drops to 4 and 3 on RendDine and
        /// TitanArtificeLiquidation.
        /// </summary>
        internal static readonly SpawnWeightTable BeetleBull = new SpawnWeightTable(15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, false, true);

        /// <summary>
        /// Unknown is the zero value and is never returned by ClassifyInterior, which always picks
        /// one of the other four.
        /// </summary>
        internal enum Interior
        {
            Unknown,
            Facility,
            Mansion,
            Mineshaft,
            Other,
        }

        /// <summary>
        /// Default is the zero value, so an unset tier reads DefaultWeight through GetMoonWeight.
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
            Paid,
        }
    }
}
