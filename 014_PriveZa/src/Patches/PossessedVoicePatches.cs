using GameNetcodeStuff;
using HarmonyLib;
using PriveZa.AI;

namespace PriveZa.Patches;

/// <summary>
///     Keeps a possessed worker's altered voice through the game's own per-frame
///     voice work by re-applying it after PlayerControllerB.Update and
///     StartOfRound.UpdatePlayerVoiceEffects.
/// </summary>
[HarmonyPatch]
internal static class PossessedVoicePatches
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        // Cheap exit while no voice is altered, since this postfix runs for every player every
        // frame.
        if (!PoltergeistPossessedVoice.AnyActive || __instance == null) return;
        PoltergeistPossessedVoice.ReassertPitchFor(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
    [HarmonyPostfix]
    private static void UpdatePlayerVoiceEffectsPostfix()
    {
        if (!PoltergeistPossessedVoice.AnyActive) return;
        // Runs after the game's own voice pass, so the altered voice is what remains.
        PoltergeistPossessedVoice.ReassertAll();
    }
}
