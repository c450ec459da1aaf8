/*
 * The prefix passes its decision to the postfix through Harmony's __state. That value is false for
 * other enemies, which run the original unchanged, and for switches the creature refuses. The
 * postfix notifies the creature only when the switch went ahead.
 */
using Unity.Netcode;
using HarmonyLib;

namespace LorleRo.Patches;

/// <summary>
/// Brackets every EnemyAI.SwitchToBehaviourStateOnLocalClient call with the creature's
/// state-machine gate (ScissorsCreatureAI.AllowsLocalStateSwitch / OnLocalStateSwitched).
/// Other enemies are unaffected.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourStateOnLocalClient))]
internal static class SnipjackStateGatePatches
{
    [HarmonyPrefix]
    private static bool Prefix(EnemyAI __instance, int stateIndex, out bool __state)
    {
        __state = false;
        if (__instance is not ScissorsCreatureAI ai)
        {
            return true;
        }

        __state = ai.AllowsLocalStateSwitch(stateIndex);
        // Returning false skips the original method, and __state stays false, so
        // OnLocalStateSwitched is not called.
        return __state;
    }

    [HarmonyPostfix]
    private static void Postfix(EnemyAI __instance, bool __state)
    {
        if (__state)
        {
            ((ScissorsCreatureAI)__instance).OnLocalStateSwitched();
        }
    }
}
