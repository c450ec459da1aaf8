/*
 * Passes a moon's full key, bare key, config name and numberless planet name to the overrides.
 * With no overrides or no moon, the authored weight is returned unchanged.
 */
using Dawn;

namespace ObnoTec.Shared
{
    internal static class DawnMoonWeightOverrides
    {
        internal static int Resolve(this MoonWeightOverrides overrides, DawnMoonInfo moon, int authoredWeight)
        {
            if (overrides == null || moon == null)
            {
                return authoredWeight;
            }

            return overrides.Resolve(moon.TypedKey?.ToString(), moon.TypedKey?.Key, moon.GetConfigName(), moon.GetNumberlessPlanetName(), authoredWeight);
        }
    }
}
