/*
 * Both StartOfRound postfixes run the same ResetRoundState, so anything added there applies at
 * game start and between rounds alike.
 */
using HarmonyLib;
using ObnoTec.Shared;
using PriveZa.AI;
using PriveZa.AI.Voice;

// Round boundaries: StartOfRound.ReviveDeadPlayers (between-round cleanup) and StartOfRound.Start.
namespace PriveZa.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class RoundResetPatches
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
            PlayerInputLock.ClearAll();
            PoltergeistAI.ResetRoundState();
            PoltergeistAI.ResetScreamCooldowns();
            PoltergeistAI.ResetHallwayCrossCooldowns();
            PoltergeistAI.ResetScrapThrowRoundState();
            PoltergeistAI.ResetLiftRoundState();
            PoltergeistAI.ResetFlightRoundState();
            PoltergeistAI.ResetLungeRoundState();
            PoltergeistAI.ResetRoamRoundState();
            PoltergeistAI.ResetDirectorRoundState();
            PossessedVoiceSender.EndAll();
            PassengerPossessionScene.Clear();
            // Level 0 makes the muffle postfix return early, so it stops lowering the listener's
            // cutoff.
            PossessionMufflePatch.Level = 0f;
        }
    }
}
