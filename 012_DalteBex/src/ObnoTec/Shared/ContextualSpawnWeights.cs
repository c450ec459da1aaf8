/*
 * Gives Dawn spawn weights for one creature from a SpawnWeightTable. Without context, the table's
 * default weight is scaled by the configured multiplier. With a context, the moon picks a tier
 * weight, a per-moon override may replace it, and the dungeon picks an interior multiplier before
 * the same scaling. The multiplier delegate is called on every request, so its current value is
 * used each time.
 */
using System;
using Dawn;

namespace ObnoTec.Shared;

internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
{
    private readonly SpawnWeightTable _table;
    private readonly Func<float> _multiplier;
    private readonly MoonWeightOverrides _moonOverrides;

    protected ContextualSpawnWeights(
        SpawnWeightTable table,
        string creatureName,
        Func<float> multiplier,
        Func<string> moonOverrides,
        Action<string> logWarning)
    {
        _table = table;
        // The multiplier is required; the table is not checked here.
        _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
        _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
    }

    /// <summary>
    /// With an interior multiplier of 1, only the default weight and the configured multiplier
    /// count.
    /// </summary>
    public int GetWeight() =>
        SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());

    public int GetWeight(SpawnWeightContext context)
    {
        int baseWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
        // Overrides come after the tier lookup, so a per-moon override replaces the tier weight
        // before the interior multiplier applies.
        baseWeight = DawnMoonWeightOverrides.Resolve(
            _moonOverrides, context.Moon, baseWeight);
        float interiorMultiplier = _table.GetInteriorMultiplier(
            GetInterior(context.Dungeon));
        return SpawnWeightTable.Scale(baseWeight, interiorMultiplier, _multiplier());
    }

    private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
    {
        // A null moon gets the Default tier.
        if (moon == null)
            return SpawnWeightTable.MoonTier.Default;

        NamespacedKey<DawnMoonInfo> key = moon.TypedKey;
        // Disabled is tested first, so a company, unimplemented or test moon is disabled whatever
        // else it matches. Moons not named below fall to Paid when they carry that tag, and to
        // Default otherwise.
        if (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) ||
            KeyEquals(key, MoonKeys.Test))
        {
            return SpawnWeightTable.MoonTier.Disabled;
        }

        if (KeyEquals(key, MoonKeys.Experimentation))
            return SpawnWeightTable.MoonTier.Experimentation;
        if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
            return SpawnWeightTable.MoonTier.AssuranceVow;
        if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March) ||
            KeyEquals(key, MoonKeys.Embrion))
        {
            return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
        }

        if (KeyEquals(key, MoonKeys.Adamance))
            return SpawnWeightTable.MoonTier.Adamance;
        if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
            return SpawnWeightTable.MoonTier.RendDine;
        if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice) ||
            KeyEquals(key, MoonKeys.Liquidation))
        {
            return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
        }

        return moon.HasTag(Tags.Paid)
            ? SpawnWeightTable.MoonTier.Paid
            : SpawnWeightTable.MoonTier.Default;
    }

    private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
    {
        // A null dungeon is classed as Unknown.
        if (dungeon == null)
            return SpawnWeightTable.Interior.Unknown;

        NamespacedKey<DawnDungeonInfo> key = dungeon.TypedKey;
        // Broad tag matching adds Bunker to the facility tags, and Lavish or Eerie to the mansion
        // tags.
        bool broad = _table.BroadInteriorTags;
        bool facility = KeyEquals(key, DungeonKeys.FacilityFlow) ||
            KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
            KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
            dungeon.HasTag(Tags.Industrial) || dungeon.HasTag(Tags.Mechanical) ||
            dungeon.HasTag(Tags.Factory) || (broad && dungeon.HasTag(Tags.Bunker));

        bool mansion = KeyEquals(key, DungeonKeys.MansionFlow) ||
            dungeon.HasTag(Tags.Gothic) || dungeon.HasTag(Tags.Grand) ||
            dungeon.HasTag(Tags.Ornate) || (broad &&
            (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));

        bool mineshaft = KeyEquals(key, DungeonKeys.MineshaftFlow) ||
            dungeon.HasTag(Tags.Cavern) || dungeon.HasTag(Tags.Quarry) ||
            dungeon.HasTag(Tags.Flooded);

        // The three flags are computed independently, so more than one can be true; the table
        // decides which interior results.
        return _table.ClassifyInterior(facility, mansion, mineshaft);
    }

    /// <summary>
    /// A null key on either side never matches, so two missing keys do not count as equal.
    /// </summary>
    private static bool KeyEquals<T>(
        NamespacedKey<T> left,
        NamespacedKey<T> right)
        where T : INamespaced =>
        left != null && right != null && left.Equals(right);
}
