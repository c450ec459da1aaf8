/*
 * Computes a creature's spawn weight for the Dawn library, both without context and for a given
 * moon and dungeon. The contextual path maps the moon to a tier and takes that tier's authored
 * weight from the SpawnWeightTable. User moon overrides may then replace that weight, and the
 * dungeon is mapped to an interior class that yields a multiplier. All of these go to
 * SpawnWeightTable.Scale together with the global multiplier, and the multiplier delegate is
 * invoked on every request, so its current value always applies.
 */
using System;
using Dawn;
using Dawn.Utils;

namespace ObnoTec.Shared {
    internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext> {
        private readonly SpawnWeightTable _table;
        /// <summary>
        /// Invoked on every weight request rather than cached.
        /// </summary>
        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _moonOverrides;

        protected ContextualSpawnWeights(SpawnWeightTable table, string creatureName,
            Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning) {
            _table = table;
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
        }

        /// <summary>
        /// The context-free weight is the table's default weight with an interior multiplier of 1.
        /// </summary>
        public int GetWeight() =>
            SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());

        public int GetWeight(SpawnWeightContext context) {
            // The authored weight comes from the moon tier; DawnMoonWeightOverrides.Resolve then
            // substitutes any matching user override.
            int authoredWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            int moonWeight = DawnMoonWeightOverrides.Resolve(
                _moonOverrides, context.Moon, authoredWeight);
            float interiorMultiplier = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
            return SpawnWeightTable.Scale(moonWeight, interiorMultiplier, _multiplier());
        }

        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon) {
            if (moon == null) {
                return SpawnWeightTable.MoonTier.Default;
            }

            NamespacedKey<DawnMoonInfo> key = moon.TypedKey;
            // This check runs first, so a moon tagged Company or Unimplemented, or the Test moon,
            // is Disabled even if it would match a named tier below.
            if (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) ||
                KeyEquals(key, MoonKeys.Test)) {
                return SpawnWeightTable.MoonTier.Disabled;
            }

            if (KeyEquals(key, MoonKeys.Experimentation)) {
                return SpawnWeightTable.MoonTier.Experimentation;
            }

            if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow)) {
                return SpawnWeightTable.MoonTier.AssuranceVow;
            }

            if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March) ||
                KeyEquals(key, MoonKeys.Embrion)) {
                return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
            }

            if (KeyEquals(key, MoonKeys.Adamance)) {
                return SpawnWeightTable.MoonTier.Adamance;
            }

            if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine)) {
                return SpawnWeightTable.MoonTier.RendDine;
            }

            if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice) ||
                KeyEquals(key, MoonKeys.Liquidation)) {
                return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
            }

            // Moons not named above fall back by tag: a Paid tag gives Paid, and anything else
            // gives Default.
            if (!moon.HasTag(Tags.Paid)) {
                return SpawnWeightTable.MoonTier.Default;
            }

            return SpawnWeightTable.MoonTier.Paid;
        }

        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon) {
            if (dungeon == null) {
                return SpawnWeightTable.Interior.Unknown;
            }

            NamespacedKey<DawnDungeonInfo> key = dungeon.TypedKey;
            // With BroadInteriorTags on, Bunker also counts as industrial, and Lavish or Eerie
            // count as manor.
            bool broadTags = _table.BroadInteriorTags;
            bool industrial = KeyEquals(key, DungeonKeys.FacilityFlow) ||
                KeyEquals(key, DungeonKeys.FacilityFlowThreeExits) ||
                KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge) ||
                dungeon.HasTag(Tags.Industrial) || dungeon.HasTag(Tags.Mechanical) ||
                dungeon.HasTag(Tags.Factory) || (broadTags && dungeon.HasTag(Tags.Bunker));
            bool manor = KeyEquals(key, DungeonKeys.MansionFlow) ||
                dungeon.HasTag(Tags.Gothic) || dungeon.HasTag(Tags.Grand) ||
                dungeon.HasTag(Tags.Ornate) ||
                (broadTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));
            bool caveOrFlood = KeyEquals(key, DungeonKeys.MineshaftFlow) ||
                dungeon.HasTag(Tags.Cavern) || dungeon.HasTag(Tags.Quarry) ||
                dungeon.HasTag(Tags.Flooded);

            // The three flags are computed independently and can all be true at once;
            // ClassifyInterior decides among them.
            return _table.ClassifyInterior(industrial, manor, caveOrFlood);
        }

        private static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right) where T : INamespaced {
            // A null on either side counts as unequal, so a moon or dungeon without a key matches
            // none of the named keys.
            return left != null && right != null && left.Equals(right);
        }
    }
}
