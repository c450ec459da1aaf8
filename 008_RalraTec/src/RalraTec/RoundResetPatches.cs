/*
 * Calls BoiledOneAI.ResetRoundState after StartOfRound.Start and ReviveDeadPlayers. Harmony runs
 * these postfixes as well as those in BoiledOneKillRoundResetPatches on the same methods.
 */
namespace RalraTec
{
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound))]
    internal static class RoundResetPatches
    {
        [HarmonyLib.HarmonyPatch("ReviveDeadPlayers")]
        [HarmonyLib.HarmonyPostfix]
        private static void ReviveDeadPlayersPostfix()
        {
            BoiledOneAI.ResetRoundState();
        }

        [HarmonyLib.HarmonyPatch("Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void StartPostfix()
        {
            BoiledOneAI.ResetRoundState();
        }
    }
}
