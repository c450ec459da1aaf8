/*
 * Computes a creature's Dawn spawn weight from a SpawnWeightTable that derived classes supply.
 * Without context, GetWeight uses the table's default weight. With a SpawnWeightContext, it maps
 * the moon to a tier, lets the moon overrides replace that tier's weight, classifies the dungeon
 * into an interior for the table's multiplier, and passes these with the live multiplier to
 * SpawnWeightTable.Scale.
 */
#nullable enable
using System;
using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Shared Dawn spawn weight: the table's moon weight (after moon overrides) and interior
    /// multiplier, scaled by a live multiplier.
    /// </summary>
    internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
    {
        private readonly SpawnWeightTable _table;
        /// <summary>
        /// Called on every GetWeight, so a changed setting takes effect at the next weighting
        /// without rebuilding this object.
        /// </summary>
        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides? _moonOverrides;

        protected ContextualSpawnWeights(
            SpawnWeightTable table,
            string creatureName,
            Func<float> multiplier,
            Func<string?>? moonOverrides,
            Action<string>? logWarning)
        {
            _table = table;
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
        }

        public int GetWeight()
        {
            // The interior factor is 1f here: with no context there is no dungeon to classify.
            return SpawnWeightTable.Scale(
                _table.DefaultWeight,
                1f,
                _multiplier());
        }
        public int GetWeight(SpawnWeightContext context)
        {
            var moonWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            // The tier weight goes in as the authored weight, and whatever Resolve returns is used
            // in its place.
            moonWeight = DawnMoonWeightOverrides.Resolve(_moonOverrides, context.Moon, moonWeight);
            var interiorMultiplier = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
            
            return SpawnWeightTable.Scale(moonWeight, interiorMultiplier, _multiplier());
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins: a moon tagged Company or
        /// Unimplemented, or the Test key, is Disabled before any key tier is tried. Moons matching
        /// no key fall to Paid when tagged so, else Default; a null moon is Default.
        /// </summary>
        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo? moon)
        {
            if (moon is null)
                return SpawnWeightTable.MoonTier.Default;

            var key = moon.TypedKey;
            if (
                moon.HasTag(Tags.Company) ||
                moon.HasTag(Tags.Unimplemented) ||
                KeyEquals(key, MoonKeys.Test))
                return SpawnWeightTable.MoonTier.Disabled;

            if (KeyEquals(key, MoonKeys.Experimentation))
                return SpawnWeightTable.MoonTier.Experimentation;

            if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
                return SpawnWeightTable.MoonTier.AssuranceVow;

            if (
                KeyEquals(key, MoonKeys.Offense) ||
                KeyEquals(key, MoonKeys.March) ||
                KeyEquals(key, MoonKeys.Embrion))
                return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;

            if (KeyEquals(key, MoonKeys.Adamance))
                return SpawnWeightTable.MoonTier.Adamance;

            if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
                return SpawnWeightTable.MoonTier.RendDine;

            if (
                KeyEquals(key, MoonKeys.Titan) ||
                KeyEquals(key, MoonKeys.Artifice) ||
                KeyEquals(key, MoonKeys.Liquidation))
                return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;

            return moon.HasTag(Tags.Paid)
                ? SpawnWeightTable.MoonTier.Paid
                : SpawnWeightTable.MoonTier.Default;
        }

        /// <summary>
        /// Only gathers three yes/no signals; the table's ClassifyInterior decides how they
        /// combine, including when more than one is set. BroadInteriorTags widens the industrial
        /// signal to Bunker and the classic one to Lavish and Eerie.
        /// </summary>
        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo? dungeon)
        {
            if (dungeon is null)
                return SpawnWeightTable.Interior.Unknown;

            var key = dungeon.TypedKey;

            var industrialSignal =
                KeyEquals(key, DungeonKeys.FacilityFlow) ||
                KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
                KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
                dungeon.HasTag(Tags.Industrial) ||
                dungeon.HasTag(Tags.Mechanical) ||
                dungeon.HasTag(Tags.Factory) ||
                (_table.BroadInteriorTags && dungeon.HasTag(Tags.Bunker));

            var classicBandSignal =
                KeyEquals(key, DungeonKeys.MansionFlow) ||
                dungeon.HasTag(Tags.Gothic) ||
                dungeon.HasTag(Tags.Grand) ||
                dungeon.HasTag(Tags.Ornate) ||
                (_table.BroadInteriorTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));

            var snareFleaClassicBandSignal =
                KeyEquals(key, DungeonKeys.MineshaftFlow) ||
                dungeon.HasTag(Tags.Cavern) ||
                dungeon.HasTag(Tags.Quarry) ||
                dungeon.HasTag(Tags.Flooded);

            return _table.ClassifyInterior(industrialSignal, classicBandSignal, snareFleaClassicBandSignal);
        }

        private static bool KeyEquals<T>(NamespacedKey<T>? left, NamespacedKey<T>? right)
            where T : INamespaced
        {
            // A null key on either side counts as unequal, so a moon or dungeon without a TypedKey
            // skips every key rule and is judged by its tags alone.
            return left is not null && right is not null && left.Equals(right);
        }
    }
}
