#nullable enable
using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Feeds a Dawn moon's key and names to the moon weight overrides.
    /// </summary>
    internal static class DawnMoonWeightOverrides
    {
        internal static int Resolve(
            this MoonWeightOverrides? overrides,
            DawnMoonInfo? moon,
            int authoredWeight)
        {
            // With no overrides or no moon, the table's authored weight passes through unchanged.
            if (overrides is null || moon is null)
                return authoredWeight;

            // Passes the key text, the bare key, the config name and the number-free planet name,
            // each of which may be null.
            return overrides.Resolve(
                moon.TypedKey?.ToString(),
                moon.TypedKey?.Key,
                moon.GetConfigName(),
                moon.GetNumberlessPlanetName(),
                authoredWeight);
        }
    }
}
