/*
 * Gives Dawn two spawn weights. The context-free weight is the table default scaled by a
 * multiplier callback. The contextual weight classifies the moon into a tier, takes that tier's
 * weight, lets a per-moon override replace it, then scales it by an interior multiplier chosen
 * from dungeon keys and tags and by the same callback. The callback runs on every call, so changes
 * to its source apply without rebuilding. Subclasses supply the table and callbacks through the
 * protected constructor.
 */
using System;
using Dawn;

namespace ObnoTec.Shared
{
    // Bridge for Dawn's plain and contextual weight interfaces; both delegate to the
    // same tier policy so the two modes cannot diverge.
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
            // Both GetWeight paths invoke the multiplier, so null is rejected here.
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
        }

        /// <summary>
        /// The plain path ignores moon and interior by passing an interior factor of 1.
        /// </summary>
        public int GetWeight() => SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());

        public int GetWeight(SpawnWeightContext context)
        {
            // The steps run in order: tier weight, then the override, then interior and multiplier
            // scaling. As a result, an overridden weight is still scaled by the interior.
            int weight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            weight = _moonOverrides.Resolve(context.Moon, weight);
            float interiorMultiplier = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
            return SpawnWeightTable.Scale(weight, interiorMultiplier, _multiplier());
        }

        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
        {
            // A null moon gets the Default tier.
            if (moon is null) return SpawnWeightTable.MoonTier.Default;

            NamespacedKey<DawnMoonInfo> key = moon.TypedKey;
            // Checked first, so Company or Unimplemented tags, or the Test key, disable spawning
            // regardless of the later matches.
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
            // The Paid tag is consulted only after every named key, so a named moon that is also
            // tagged Paid keeps its named tier.
            if (moon.HasTag(Tags.Paid)) return SpawnWeightTable.MoonTier.Paid;

            return SpawnWeightTable.MoonTier.Default;
        }

        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
        {
            // A null dungeon gets the Unknown interior.
            if (dungeon is null) return SpawnWeightTable.Interior.Unknown;
            NamespacedKey<DawnDungeonInfo> key = dungeon.TypedKey;
            // When set, Bunker also counts as industrial, and Lavish or Eerie as grand.
            bool broadTags = _table.BroadInteriorTags;
            // The three flags are independent, so a dungeon can set several; ClassifyInterior
            // receives all three.
            bool industrial =
                KeyEquals(key, DungeonKeys.FacilityFlow) ||
                KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
                KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
                dungeon.HasTag(Tags.Industrial) ||
                dungeon.HasTag(Tags.Mechanical) ||
                dungeon.HasTag(Tags.Factory) ||
                (broadTags && dungeon.HasTag(Tags.Bunker));
            bool grand =
                KeyEquals(key, DungeonKeys.MansionFlow) ||
                dungeon.HasTag(Tags.Gothic) ||
                dungeon.HasTag(Tags.Grand) ||
                dungeon.HasTag(Tags.Ornate) ||
                (broadTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));
            bool cavern =
                KeyEquals(key, DungeonKeys.MineshaftFlow) ||
                dungeon.HasTag(Tags.Cavern) ||
                dungeon.HasTag(Tags.Quarry) ||
                dungeon.HasTag(Tags.Flooded);
            return _table.ClassifyInterior(industrial, grand, cavern);
        }

        /// <summary>
        /// A null key on either side returns false, so a missing key never matches.
        /// </summary>
        private static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right)
            where T : INamespaced => left is not null && right is not null && left.Equals(right);
    }
}
