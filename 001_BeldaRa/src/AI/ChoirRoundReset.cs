using HarmonyLib;

namespace BeldaRa.AI;

// Clears the per-round state when the round starts, revives dead players or is destroyed.
[HarmonyPatch(typeof(StartOfRound))]
internal static class ChoirRoundReset
{
    /// <summary>
    /// Prefix so the mimic and devour state clears before dead players are revived. Only this path
    /// passes true.
    /// </summary>
    [HarmonyPatch("ReviveDeadPlayers"), HarmonyPrefix]
    private static void ReviveDeadPlayersPrefix() => CrookedChoirAI.ResetRoundState(true);
    [HarmonyPatch("Start"), HarmonyPrefix]
    private static void StartPrefix() => CrookedChoirAI.ResetRoundState(false);
    [HarmonyPatch("OnDestroy"), HarmonyPrefix]
    private static void DestroyPrefix() => CrookedChoirAI.ResetRoundState(false);
}
