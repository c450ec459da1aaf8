/*
 * A Harmony prefix runs before every MaskedPlayerEnemy.KillEnemy call and passes the dying
 * instance to CrookedChoirAI.SettleChargedMaskedKill; the game's own kill logic still runs
 * afterwards.
 */
using HarmonyLib;
using BeldaRa.Motion;

namespace BeldaRa.AI;

[HarmonyPatch(typeof(MaskedPlayerEnemy))]
internal static class ChoirMaskedPower
{
    [HarmonyPatch(nameof(MaskedPlayerEnemy.KillEnemy))]
    [HarmonyPrefix]
    private static void KillEnemyPrefix(MaskedPlayerEnemy __instance)
    {
        CrookedChoirAI.SettleChargedMaskedKill(__instance);
    }
}
