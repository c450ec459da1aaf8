using HarmonyLib;
using PriveZa.AI;

namespace PriveZa.Patches;

/// <summary>
///     After HUDManager's UnderwaterScreenFilters, lowers the listener's low-pass cutoff
///     according to the possession muffle level.
///
///     Level resets with every round boundary so an interrupted possession cannot leave
///     later, unrelated audio dulled.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "UnderwaterScreenFilters")]
internal static class PossessionMufflePatch
{
    internal static float Level;

    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        // A level of zero or below leaves the vanilla filter untouched, including its enabled
        // state.
        if (Level <= 0f || __instance == null) return;

        UnityEngine.AudioLowPassFilter filter = __instance.audioListenerLowPass;
        if (filter == null) return;

        if (PassengerPossessionScenePolicy.TryMuffleCutoff(
            filter.cutoffFrequency, Level, out float cutoff))
        {
            // The filter is enabled only when the policy returns a cutoff.
            filter.enabled = true;
            filter.cutoffFrequency = cutoff;
        }
    }
}
