/*
 * Abstract base that gives Dawn integer spawn weights for this creature. Without context,
 * GetWeight scales the table's default weight by the multiplier alone. With a SpawnWeightContext,
 * the moon is mapped to a tier and its table weight can be replaced through
 * DawnMoonWeightOverrides.Resolve. The dungeon is then mapped to an interior class whose
 * multiplier joins the final Scale call. The multiplier delegate is invoked on every call, so a
 * changed value takes effect on the next weight request.
 */
using System;
using Dawn;

namespace ObnoTec.Shared;

/// <summary>
/// Shared contextual selection for curated levels, with legacy/modded levels
/// remaining eligible through their broad Dawn tags.
/// </summary>
internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
{
    readonly SpawnWeightTable _table;
    readonly Func<float> _multiplier;
    readonly MoonWeightOverrides _moonOverrides;

    protected ContextualSpawnWeights(
        SpawnWeightTable table,
        string creatureName,
        Func<float> multiplier,
        Func<string> moonOverrides,
        Action<string> logWarning)
    {
        _table = table;
        // The multiplier is required here, while the table is stored as given.
        _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
        // The override parser is built once per instance; it receives the text supplier rather
        // than a fixed string.
        _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
    }

    public int GetWeight()
    {
        // An interior factor of 1f means the context-free weight ignores interiors entirely.
        return SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());
    }

    public int GetWeight(SpawnWeightContext context)
    {
        int moonWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
        // The override runs after the tier lookup, so a per-moon override can replace whatever
        // weight its tier would give.
        moonWeight = DawnMoonWeightOverrides.Resolve(_moonOverrides, context.Moon, moonWeight);
        float interiorMultiplier = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
        return SpawnWeightTable.Scale(moonWeight, interiorMultiplier, _multiplier());
    }

    /// <summary>
    /// Order matters. Company, unimplemented and test moons are disabled before any other check.
    /// Named moons are matched by key before the Paid tag, so they never fall into the Paid tier.
    /// Any other moon gets Paid if tagged, else Default. A null moon also gets Default.
    /// </summary>
    static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
    {
        if (moon == null)
            return SpawnWeightTable.MoonTier.Default;

        NamespacedKey<DawnMoonInfo> key = moon.TypedKey;
        if (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) || KeyEquals(key, MoonKeys.Test))
            return SpawnWeightTable.MoonTier.Disabled;
        if (KeyEquals(key, MoonKeys.Experimentation))
            return SpawnWeightTable.MoonTier.Experimentation;
        if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
            return SpawnWeightTable.MoonTier.AssuranceVow;
        if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March) || KeyEquals(key, MoonKeys.Embrion))
            return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
        if (KeyEquals(key, MoonKeys.Adamance))
            return SpawnWeightTable.MoonTier.Adamance;
        if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
            return SpawnWeightTable.MoonTier.RendDine;
        if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice) || KeyEquals(key, MoonKeys.Liquidation))
            return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
        return moon.HasTag(Tags.Paid) ? SpawnWeightTable.MoonTier.Paid : SpawnWeightTable.MoonTier.Default;
    }

    /// <summary>
    /// Instance method because the broad-tag rule comes from the table. A dungeon can raise more
    /// than one flag; ClassifyInterior decides which class wins.
    /// </summary>
    SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
    {
        if (dungeon == null)
            return SpawnWeightTable.Interior.Unknown;

        NamespacedKey<DawnDungeonInfo> key = dungeon.TypedKey;
        // When set, a Bunker tag also counts as industrial, and a Lavish or Eerie tag counts as
        // manor.
        bool broadTags = _table.BroadInteriorTags;
        bool industrial = KeyEquals(key, DungeonKeys.FacilityFlow) ||
                          KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
                          KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
                          dungeon.HasTag(Tags.Industrial) ||
                          dungeon.HasTag(Tags.Mechanical) ||
                          dungeon.HasTag(Tags.Factory) ||
                          (broadTags && dungeon.HasTag(Tags.Bunker));
        bool manor = KeyEquals(key, DungeonKeys.MansionFlow) ||
                     dungeon.HasTag(Tags.Gothic) ||
                     dungeon.HasTag(Tags.Grand) ||
                     dungeon.HasTag(Tags.Ornate) ||
                     (broadTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));
        // Mine has no broad-only tags, so BroadInteriorTags never changes this flag.
        bool mine = KeyEquals(key, DungeonKeys.MineshaftFlow) ||
                    dungeon.HasTag(Tags.Cavern) ||
                    dungeon.HasTag(Tags.Quarry) ||
                    dungeon.HasTag(Tags.Flooded);
        return _table.ClassifyInterior(industrial, manor, mine);
    }

    static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right)
        where T : INamespaced
    {
        // A null on either side gives false, so two missing keys never count as equal.
        return left != null && right != null && left.Equals(right);
    }
}
