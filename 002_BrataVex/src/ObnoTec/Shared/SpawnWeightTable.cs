/*
 * Stores, per monster, a spawn weight for each moon tier and a multiplier for each interior kind.
 * GetMoonWeight picks a tier's weight, and ClassifyInterior reduces the interior flags to one
 * kind. GetInteriorMultiplier turns that kind into a multiplier. Scale then combines a weight and
 * a multiplier with a clamped config multiplier into the final integer weight. The static presets
 * at the bottom are the per-monster tables.
 */
using System;

namespace ObnoTec.Shared;

// One monster's spawn rate per moon, plus how it reacts to the kind of interior.
// A moon tier not listed here keeps that monster's default weight.
internal readonly struct SpawnWeightTable
{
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

    internal enum Interior
    {
        Unknown,
        Facility,
        Mansion,
        Mineshaft,
        Other,
    }

    internal const int MaximumWeight = 100;

    // The config multiplier is clamped to this.
    internal const float MaximumMultiplier = 5f;

    private SpawnWeightTable(int defaultWeight, int experimentation, int assuranceVow,
        int offenseMarchEmbrion, int adamance, int rendDine, int titanArtificeLiquidation, int paid,
        float facility, float mansion, float mineshaft, float other,
        bool mansionFirst, bool broadInteriorTags) {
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
    /// Disabled forces 0 whatever the table holds; Default and any value outside the listed cases
    /// fall back to DefaultWeight. For example, EyeMonster returns 11 for RendDine.
    /// </summary>
    internal int GetMoonWeight(MoonTier tier) {
        return tier switch {
            MoonTier.Disabled => 0,
            MoonTier.Experimentation => Experimentation,
            MoonTier.AssuranceVow => AssuranceVow,
            MoonTier.OffenseMarchEmbrion => OffenseMarchEmbrion,
            MoonTier.Adamance => Adamance,
            MoonTier.RendDine => RendDine,
            MoonTier.TitanArtificeLiquidation => TitanArtificeLiquidation,
            MoonTier.Paid => Paid,
            _ => DefaultWeight,
        };
    }

    /// <summary>
    /// The order of the tests decides what happens when several flags are set: with MansionFirst a
    /// mansion flag beats facility, otherwise facility wins. With both facility and mansion true,
    /// Hushdoll gives Mansion and EyeMonster gives Facility; with no flags set, either gives Other.
    /// </summary>
    internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft) {
        if (MansionFirst && isMansion) {
            return Interior.Mansion;
        }

        if (isFacility) {
            return Interior.Facility;
        }

        if (isMansion) {
            return Interior.Mansion;
        }

        if (isMineshaft) {
            return Interior.Mineshaft;
        }

        return Interior.Other;
    }

    /// <summary>
    /// Unknown, or any unlisted value, yields 1, so the weight passes through unchanged.
    /// </summary>
    internal float GetInteriorMultiplier(Interior interior) {
        return interior switch {
            Interior.Facility => Facility,
            Interior.Mansion => Mansion,
            Interior.Mineshaft => Mineshaft,
            Interior.Other => Other,
            _ => 1f,
        };
    }

    // Rounded, then clamped to [1, MaximumWeight] when positive, so any tuning still lands on a legal weight.
    internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier) {
        // Checked first so that a zero or negative weight, such as Disabled's 0, stays 0 whatever
        // the multipliers are.
        if (moonWeight <= 0) {
            return 0;
        }

        // A NaN config multiplier comes through both Min and Max still NaN; the raw test below
        // turns it into 0.
        float scale = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
        float raw = moonWeight * interiorMultiplier * scale;
        // The negated comparison catches NaN as well as zero or negative products, such as those
        // from a negative interior multiplier.
        if (!(raw > 0f)) {
            return 0;
        }

        // Math.Round sends halves to the even neighbour. EyeMonster's default 5 in a mineshaft at
        // config 1 gives 3.75, so 4. A raw of 2.5 gives 2, and a raw of 0.2 rounds to 0 but is
        // lifted to 1. BeetleBull's 25 at config 5 gives 125, which is capped at 100.
        return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(raw)));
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
    /// Makes ClassifyInterior test the mansion flag before the facility flag.
    /// </summary>
    internal readonly bool MansionFirst;
    internal readonly bool BroadInteriorTags;

    /// <summary>
    /// Arguments run in this order: default weight, then the seven tiers from Experimentation to
    /// Paid, then the Facility, Mansion, Mineshaft and Other multipliers, then MansionFirst and
    /// BroadInteriorTags.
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
    /// Every tier is 15, so of the tiers only Disabled changes this monster's moon weight.
    /// </summary>
    internal static readonly SpawnWeightTable CrookedChoir = new SpawnWeightTable(15, 15, 15, 15, 15, 15, 15, 15, 1f, 4f / 3f, 2f / 3f, 2f / 3f, true, true);
    /// <summary>
    /// All interior multipliers are 1, so the interior kind never changes this monster's weight.
    /// </summary>
    internal static readonly SpawnWeightTable BeetleBull = new SpawnWeightTable(15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, false, true);
}
