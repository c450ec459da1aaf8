/*
 * Extension that passes a Dawn moon's full key, bare key, config name and numberless planet name
 * to MoonWeightOverrides. It returns the authored weight unchanged when either the overrides or
 * the moon is null.
 */
using Dawn;
using Dawn.Utils;

namespace ObnoTec.Shared {
    internal static class DawnMoonWeightOverrides {
        internal static int Resolve(this MoonWeightOverrides overrides, DawnMoonInfo moon, int authoredWeight) {
            if (overrides == null || moon == null) {
                return authoredWeight;
            }

            NamespacedKey key = moon.TypedKey;
            return overrides.Resolve(key?.ToString(), key?.Key, moon.GetConfigName(),
                moon.GetNumberlessPlanetName(), authoredWeight);
        }
    }
}
