/*
 * Holds each creature's spawn-weight preset and turns it into a final weight in three steps.
 * GetMoonWeight picks a base weight by moon tier, ClassifyInterior and GetInteriorMultiplier
 * choose a factor for the interior, and Scale multiplies both by a config multiplier, then rounds
 * and caps the result. The presets are immutable static instances built through the private
 * constructor. The struct holds no mutable state, and every method depends only on its fields and
 * arguments.
 */
namespace ObnoTec.Shared
{
    using System;

    /// <summary>
    /// Per-creature spawn weights by moon tier, scaled by an interior-class multiplier and a
    /// config multiplier.
    /// </summary>
    internal readonly struct SpawnWeightTable
    {
        /// <summary>
        /// Ceiling on a scaled weight; Scale never returns more than this.
        /// </summary>
        internal const int MaximumWeight = 100;
        /// <summary>
        /// Upper bound applied to the config multiplier before use, so a configured 10 acts as 5.
        /// </summary>
        internal const float MaximumMultiplier = 5f;

        /// <summary>
        /// Used for MoonTier.Default and for any tier value the switch doesn't list.
        /// </summary>
        internal readonly int DefaultWeight;
        internal readonly int Experimentation;
        internal readonly int AssuranceVow;
        internal readonly int OffenseMarchEmbrion;
        internal readonly int Adamance;
        internal readonly int RendDine;
        internal readonly int TitanArtificeLiquidation;
        internal readonly int Paid;

        /// <summary>
        /// Interior factors chosen by GetInteriorMultiplier; Unknown bypasses them and uses 1.
        /// </summary>
        internal readonly float Facility;
        internal readonly float Mansion;
        internal readonly float Mineshaft;
        internal readonly float Other;

        /// <summary>
        /// When set, an interior flagged as a mansion classifies as Mansion even if it is also a
        /// facility.
        /// </summary>
        internal readonly bool MansionFirst;
        internal readonly bool BroadInteriorTags;

        /// <summary>
        /// Arguments run in this order: default, the seven moon tiers from Experimentation to Paid,
        /// then the Facility, Mansion, Mineshaft and Other factors, then MansionFirst and
        /// BroadInteriorTags.
        /// </summary>
        internal static readonly SpawnWeightTable EyeMonster =
            new SpawnWeightTable(5, 3, 5, 7, 9, 11, 13, 10, 1f, 0.75f, 0.75f, 0.75f, false, true);

        internal static readonly SpawnWeightTable SimonSays =
            new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1.25f, 1f, 0.5f, 0.75f, false, true);

        /// <summary>
        /// Mansion-first classifies an interior that is both a facility and a mansion as Mansion.
        /// </summary>
        internal static readonly SpawnWeightTable Hushdoll =
            new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);

        internal static readonly SpawnWeightTable Warden =
            new SpawnWeightTable(6, 4, 6, 8, 10, 11, 13, 10, 1.25f, 0.75f, 0.5f, 0.75f, false, true);

        internal static readonly SpawnWeightTable Type05 =
            new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);

        internal static readonly SpawnWeightTable Harmonic =
            new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 0.75f, 0.5f, 0.5f, false, false);

        internal static readonly SpawnWeightTable Passenger =
            new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);

        internal static readonly SpawnWeightTable BoiledOne =
            new SpawnWeightTable(3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, true, true);

        internal static readonly SpawnWeightTable Snipjack =
            new SpawnWeightTable(4, 2, 4, 6, 8, 10, 12, 9, 1f, 0.75f, 0.5f, 0.5f, false, false);

        internal static readonly SpawnWeightTable CookMonster =
            new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 1f, 0.5f, 0.75f, false, true);

        internal static readonly SpawnWeightTable Locust =
            new SpawnWeightTable(6, 4, 6, 8, 10, 12, 14, 10, 1f, 1f, 0.5f, 0.75f, false, true);

        /// <summary>Rates 15 in every moon tier.</summary>
        internal static readonly SpawnWeightTable CrookedChoir =
            new SpawnWeightTable(15, 15, 15, 15, 15, 15, 15, 15, 1f, 1.3333334f, 0.6666667f, 0.6666667f, true, true);

        /// <summary>
        /// Peaks on AssuranceVow and Adamance at 25 and drops to 4 and 3 on RendDine and
        /// TitanArtificeLiquidation, unlike the rising presets above.
        /// </summary>
        internal static readonly SpawnWeightTable BeetleBull =
            new SpawnWeightTable(15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, false, true);

        internal static readonly SpawnWeightTable Dreadweaver =
            new SpawnWeightTable(12, 10, 12, 14, 16, 18, 20, 16, 1.25f, 0.75f, 0.5f, 0.75f, false, true);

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
            this.DefaultWeight = defaultWeight;
            this.Experimentation = experimentation;
            this.AssuranceVow = assuranceVow;
            this.OffenseMarchEmbrion = offenseMarchEmbrion;
            this.Adamance = adamance;
            this.RendDine = rendDine;
            this.TitanArtificeLiquidation = titanArtificeLiquidation;
            this.Paid = paid;
            this.Facility = facility;
            this.Mansion = mansion;
            this.Mineshaft = mineshaft;
            this.Other = other;
            this.MansionFirst = mansionFirst;
            this.BroadInteriorTags = broadInteriorTags;
        }

        internal int GetMoonWeight(MoonTier tier)
        {
            // Disabled is checked ahead of the switch and gives 0, which Scale then keeps at 0.
            if (tier == MoonTier.Disabled)
            {
                return 0;
            }

            return tier switch
            {
                MoonTier.Experimentation => this.Experimentation,
                MoonTier.AssuranceVow => this.AssuranceVow,
                MoonTier.OffenseMarchEmbrion => this.OffenseMarchEmbrion,
                MoonTier.Adamance => this.Adamance,
                MoonTier.RendDine => this.RendDine,
                MoonTier.TitanArtificeLiquidation => this.TitanArtificeLiquidation,
                MoonTier.Paid => this.Paid,
                _ => this.DefaultWeight,
            };
        }

        internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
        {
            // Order decides overlaps: a facility-and-mansion interior is Facility unless
            // MansionFirst is set, a facility-and-mineshaft one is Facility, and no flags gives
            // Other, never Unknown.
            if (this.MansionFirst && isMansion)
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

        internal float GetInteriorMultiplier(Interior interior)
        {
            // Unknown, or any value outside the enum, leaves the weight unscaled at 1.0.
            return interior switch
            {
                Interior.Facility => this.Facility,
                Interior.Mansion => this.Mansion,
                Interior.Mineshaft => this.Mineshaft,
                Interior.Other => this.Other,
                _ => 1.0f,
            };
        }

        internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
        {
            // A zero or negative moon weight, including a disabled tier, yields 0 before any
            // multiplier is applied.
            if (moonWeight <= 0)
            {
                return 0;
            }

            // A NaN config multiplier passes both clamps as NaN, makes weighted NaN, and so falls
            // into the zero branch below.
            var multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
            var weighted = moonWeight * interiorMultiplier * multiplier;
            // Example: 9 × 0.75 × 2 = 13.5, and Math.Round's default to-even rounding gives 14.
            // Example: 1 × 0.5 × 0.5 = 0.25 rounds to 0 but is raised to 1, so any positive
            // product keeps a weight of at least 1.
            return !(weighted > 0f)
                ? 0
                : Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(weighted)));
        }

        /// <summary>
        /// Default is the zero value, so an unset tier falls back to DefaultWeight.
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

        /// <summary>
        /// Unknown is the zero value; ClassifyInterior never returns it.
        /// </summary>
        internal enum Interior
        {
            Unknown,
            Facility,
            Mansion,
            Mineshaft,
            Other,
        }
    }
}
