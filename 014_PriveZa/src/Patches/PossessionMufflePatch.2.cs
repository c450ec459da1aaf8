using HarmonyLib;
using UnityEngine;
using PriveZa.AI;

// While a muffle level is set, the listener's low-pass filter is lowered after the game's own
// underwater filter update.
namespace PriveZa.Patches
{
    /// <summary>
    /// Postfix on the game's underwater filter update, so the muffle cutoff overrides the value
    /// vanilla just wrote.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "UnderwaterScreenFilters")]
    internal static class PossessionMufflePatch
    {
        /// <summary>
        /// 0 or below means no muffle. Round reset sets it back to 0.
        /// </summary>
        internal static float Level;

        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            if (Level <= 0f || __instance == null) return;
            AudioLowPassFilter lp = __instance.audioListenerLowPass;
            if (lp == null) return;
            // The scene policy decides whether the current cutoff should be lowered. The filter is
            // only touched when it returns true.
            if (PassengerPossessionScenePolicy.TryMuffleCutoff(
                lp.cutoffFrequency, Level, out float cutoff))
            {
                // The filter may be disabled when not underwater, so it is enabled along with the
                // new cutoff.
                lp.enabled = true;
                lp.cutoffFrequency = cutoff;
            }
        }
    }
}
