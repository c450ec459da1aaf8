/*
 * Runs after StartOfRound.Start and ReviveDeadPlayers. It releases any active victim hold, clears
 * victim effects and clears all input locks, so none of them carries into the next round.
 */
using HarmonyLib;
using ObnoTec.Shared;

namespace RalraTec.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class BoiledOneKillRoundResetPatches
    {
        [HarmonyPatch("ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void ReviveDeadPlayersPostfix()
        {
            ResetRoundState();
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix()
        {
            ResetRoundState();
        }

        private static void ResetRoundState()
        {
            BoiledOneVictimHold.ReleaseActive();
            BoiledOneVictimEffects.Clear();
            PlayerInputLock.ClearAll();
        }
    }
}
