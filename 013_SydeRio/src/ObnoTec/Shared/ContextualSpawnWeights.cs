/*
 * Computes a creature's Dawn spawn weight in two forms. Without context, the table's default
 * weight is scaled by the live multiplier. With context, the code picks a weight by moon tier and
 * lets a configured moon override replace it. That weight is then scaled by an interior multiplier
 * and the live multiplier through SpawnWeightTable.Scale. Moon tiers come from moon tags and fixed
 * moon keys checked in a set order. The interior class comes from dungeon keys and tags, and some
 * of those tags count only when the table enables broad tags.
 */
using System;
using Dawn;
using SpawnWeightTable = ObnoTec.Shared.SpawnWeightTable;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Gives ordinary Dawn weights per-moon tiers, configured moon overrides and
    /// interior-tag coefficients. The Company moon, unimplemented moons and the
    /// test moon map to the disabled tier.
    /// </summary>
    internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
    {
        private readonly SpawnWeightTable _table;
        /// <summary>
        /// Invoked on every weight query and never cached, so a changed config value applies to the
        /// next query.
        /// </summary>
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
            // A null multiplier fails at construction rather than at the first weight query.
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(
                moonOverrides, logWarning, creatureName);
        }

        public int GetWeight()
        {
            // The context-free query uses the default weight and an interior factor of 1.
            return SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());
        }

        public int GetWeight(SpawnWeightContext context)
        {
            int baseWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            // An override for this moon replaces the tier weight, which is kept otherwise. The
            // interior multiplier is applied afterwards, so it also scales an override.
            baseWeight = _moonOverrides.Resolve(context.Moon, baseWeight);
            float interiorMultiplier = _table.GetInteriorMultiplier(
                GetInterior(context.Dungeon));
            return SpawnWeightTable.Scale(
                baseWeight, interiorMultiplier, _multiplier());
        }

        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
        {
            // A missing moon gets the Default tier.
            if (moon == null) return SpawnWeightTable.MoonTier.Default;
            NamespacedKey<DawnMoonInfo> key = moon.TypedKey;

            // The disabled checks come first, so a moon tagged Company or Unimplemented is
            // disabled even if its key matches one of the named tiers below.
            if (moon.HasTag(Tags.Company)
                || moon.HasTag(Tags.Unimplemented)
                || KeyEquals(key, MoonKeys.Test))
                return SpawnWeightTable.MoonTier.Disabled;

            if (KeyEquals(key, MoonKeys.Experimentation))
                return SpawnWeightTable.MoonTier.Experimentation;
            if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
                return SpawnWeightTable.MoonTier.AssuranceVow;
            if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March)
                || KeyEquals(key, MoonKeys.Embrion))
                return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
            if (KeyEquals(key, MoonKeys.Adamance))
                return SpawnWeightTable.MoonTier.Adamance;
            if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
                return SpawnWeightTable.MoonTier.RendDine;
            if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice)
                || KeyEquals(key, MoonKeys.Liquidation))
                return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
            // A moon matched by no key falls back to Paid when it carries the Paid tag, and to
            // Default otherwise.
            return moon.HasTag(Tags.Paid)
                ? SpawnWeightTable.MoonTier.Paid
                : SpawnWeightTable.MoonTier.Default;
        }

        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
        {
            // A missing dungeon is classed as Unknown.
            if (dungeon == null) return SpawnWeightTable.Interior.Unknown;
            NamespacedKey<DawnDungeonInfo> key = dungeon.TypedKey;
            // Broad tags add Bunker to industrial and add Lavish or Eerie to mansion, only when
            // the table enables them.
            bool broad = _table.BroadInteriorTags;
            bool industrial = KeyEquals(key, DungeonKeys.FacilityFlow)
                || KeyEquals(key, DungeonKeys.FacilityFlowThreeExits)
                || KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge)
                || dungeon.HasTag(Tags.Industrial)
                || dungeon.HasTag(Tags.Mechanical)
                || dungeon.HasTag(Tags.Factory)
                || (broad && dungeon.HasTag(Tags.Bunker));
            bool mansion = KeyEquals(key, DungeonKeys.MansionFlow)
                || dungeon.HasTag(Tags.Gothic) || dungeon.HasTag(Tags.Grand)
                || dungeon.HasTag(Tags.Ornate)
                || (broad && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));
            bool mineshaft = KeyEquals(key, DungeonKeys.MineshaftFlow)
                || dungeon.HasTag(Tags.Cavern) || dungeon.HasTag(Tags.Quarry)
                || dungeon.HasTag(Tags.Flooded);
            // The three flags are computed independently, so one dungeon can set several of them.
            // ClassifyInterior decides which class wins.
            return _table.ClassifyInterior(industrial, mansion, mineshaft);
        }

        private static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right)
            where T : INamespaced
        {
            // A null on either side counts as unequal, so a missing key matches nothing, not even
            // another null key.
            return left != null && right != null && Equals(left, right);
        }
    }
}
