using System.Collections.Generic;
using HarmonyLib;

namespace SydeRio.Broadcast;

/// EntranceTeleport.Update reads enemy.isEnemyDead to judge enemy activity near the entrances.
/// This swaps that read for IsInactive, which also treats an unplaced LocustAI as dead, so only
/// placed Locusts count.
[HarmonyPatch]
internal static class EntranceActivityPatch
{
    /// <summary>
    /// Runs on every client's Update, so unplaced Locusts are ignored on hosts and clients alike.
    /// </summary>
    [HarmonyPatch(typeof(EntranceTeleport), "Update")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> UpdateTranspiler(
        IEnumerable<CodeInstruction> instructions
    )
    {
        var isEnemyDead = AccessTools.Field(typeof(EnemyAI), nameof(EnemyAI.isEnemyDead));
        var list = new List<CodeInstruction>(instructions);
        // Only the first isEnemyDead read is replaced; any later read in the method is left as it
        // was.
        int index = list.FindIndex(instruction => instruction.LoadsField(isEnemyDead));
        if (index < 0)
        {
            Plugin.Log.LogWarning(
                "EntranceTeleport.Update has no isEnemyDead read (another mod rewrote it?); "
                    + "an unplaced Locust may show as near activity."
            );
            return list;
        }

        // The field load takes the enemy from the stack and a static call taking that same enemy
        // consumes it the same way, so the stack stays balanced.
        list[index].opcode = System.Reflection.Emit.OpCodes.Call;
        list[index].operand = AccessTools.Method(
            typeof(EntranceActivityPatch),
            nameof(IsInactive)
        );
        return list;
    }

    private static bool IsInactive(EnemyAI enemy) =>
        enemy.isEnemyDead || (enemy is LocustAI locust && locust.BroadcastUnplaced);
}
