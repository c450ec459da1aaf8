using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using PriveZa.AI;

namespace PriveZa.Patches
{
    // Vanilla keeps rewriting voice pitch; while a possession voice is active it is re-applied
    // after the game's own writes.
    [HarmonyPatch]
    internal static class PossessedVoicePatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            // Cheap early-out: this postfix runs every frame for every player.
            if (!PoltergeistPossessedVoice.AnyActive || __instance == null)
            {
                return;
            }

            // Vanilla Update can rewrite this player's pitch, so the possession pitch is set again
            // afterwards.
            PoltergeistPossessedVoice.ReassertPitchFor(__instance);
        }

        // Runs after the game updates every player's voice effects, so one pass re-applies the
        // possession voice for the whole roster.
        [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
        [HarmonyPostfix]
        private static void UpdatePlayerVoiceEffectsPostfix()
        {
            if (!PoltergeistPossessedVoice.AnyActive)
            {
                return;
            }

            // One call covers every player, because the vanilla method has just rewritten all of
            // them.
            PoltergeistPossessedVoice.ReassertAll();
        }
    }
}
