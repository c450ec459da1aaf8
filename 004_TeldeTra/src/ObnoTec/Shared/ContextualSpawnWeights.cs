/*
 * Supplies a creature's spawn weight in two ways. The context-free GetWeight scales the table's
 * default weight by the multiplier delegate alone. The context-aware GetWeight looks up the table
 * weight for the moon's tier and lets the per-moon overrides replace it. It then scales that
 * weight by the table's factor for the classified interior and by the same delegate. The delegate
 * runs on every call, so its current value is the one used.
 */
using System;
using Dawn;

namespace ObnoTec.Shared
{
    internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
    {
        private readonly SpawnWeightTable _table;
        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _moonOverrides;

        protected ContextualSpawnWeights(SpawnWeightTable table, string creatureName, Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        {
            _table = table;
            // Only the multiplier is null-checked, because both GetWeight overloads invoke it on
            // every call.
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
        }

        public int GetWeight()
        {
            // The interior factor is fixed at 1, so only the table default and the live multiplier
            // shape this weight.
            return SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());
        }

        public int GetWeight(SpawnWeightContext context)
        {
            int weight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            // An override replaces the tier weight, but the interior factor and the multiplier
            // still scale it afterwards.
            weight = DawnMoonWeightOverrides.Resolve(_moonOverrides, context.Moon, weight);
            float interior = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
            return SpawnWeightTable.Scale(weight, interior, _multiplier());
        }

        /// <summary>
        /// The checks run in order and the first match wins. The disabling tags and the Test key
        /// come before any named moon, so a named moon with the Company tag still yields Disabled.
        /// A null moon gives Default, and an unlisted moon gives Paid only if it has the Paid tag.
        /// </summary>
        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
        {
            if (moon == null)
            {
                return SpawnWeightTable.MoonTier.Default;
            }

            var key = moon.TypedKey;
            if (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) || KeyEquals(key, MoonKeys.Test))
            {
                return SpawnWeightTable.MoonTier.Disabled;
            }

            if (KeyEquals(key, MoonKeys.Experimentation))
            {
                return SpawnWeightTable.MoonTier.Experimentation;
            }

            if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
            {
                return SpawnWeightTable.MoonTier.AssuranceVow;
            }

            if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March) || KeyEquals(key, MoonKeys.Embrion))
            {
                return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
            }

            if (KeyEquals(key, MoonKeys.Adamance))
            {
                return SpawnWeightTable.MoonTier.Adamance;
            }

            if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
            {
                return SpawnWeightTable.MoonTier.RendDine;
            }

            if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice) || KeyEquals(key, MoonKeys.Liquidation))
            {
                return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
            }

            return moon.HasTag(Tags.Paid) ? SpawnWeightTable.MoonTier.Paid : SpawnWeightTable.MoonTier.Default;
        }

        /// <summary>
        /// The three flags are computed independently and can overlap, as with a dungeon tagged
        /// both Factory and Cavern; ClassifyInterior settles the result. A null dungeon returns
        /// Unknown without consulting the table.
        /// </summary>
        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
        {
            if (dungeon == null)
            {
                return SpawnWeightTable.Interior.Unknown;
            }

            var key = dungeon.TypedKey;
            // When set, Bunker also counts as indoor, and Lavish or Eerie count as estate.
            bool broadTags = _table.BroadInteriorTags;
            bool indoor = KeyEquals(key, DungeonKeys.FacilityFlow) ||
                KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
                KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
                dungeon.HasTag(Tags.Industrial) || dungeon.HasTag(Tags.Mechanical) || dungeon.HasTag(Tags.Factory) ||
                (broadTags && dungeon.HasTag(Tags.Bunker));

            bool estate = KeyEquals(key, DungeonKeys.MansionFlow) ||
                dungeon.HasTag(Tags.Gothic) || dungeon.HasTag(Tags.Grand) || dungeon.HasTag(Tags.Ornate) ||
                (broadTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));

            bool mine = KeyEquals(key, DungeonKeys.MineshaftFlow) ||
                dungeon.HasTag(Tags.Cavern) || dungeon.HasTag(Tags.Quarry) || dungeon.HasTag(Tags.Flooded);

            return _table.ClassifyInterior(indoor, estate, mine);
        }

        private static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right) where T : INamespaced
        {
            // Casting to object skips any overloaded equality operator in the null test. A null on
            // either side gives false, so two null keys never match.
            return (object)left != null && (object)right != null && left.Equals(right);
        }
    }
}
