using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using BrataVex.World;

namespace BrataVex.Patches;

// Vent spawns of the robot are taken over by the wake on the server: the roll is reported when
// it is picked, the vanilla emergence is replaced, and the wake decides where a spawn goes.
[HarmonyPatch(typeof(RoundManager))]
static class Type05SpawnPatches
{
    [HarmonyPatch(nameof(RoundManager.AssignRandomEnemyToVent))]
    [HarmonyPostfix]
    static void AssignRandomEnemyToVentPostfix(RoundManager __instance, EnemyVent vent, float spawnTime, bool __result)
    {
        // __result false means no enemy was assigned, so nothing is reported.
        if (__result && __instance.IsServer && vent != null && vent.enemyType == Plugin.Type05EnemyType)
            Type05Wake.OnRollPicked(__instance, vent, spawnTime);
    }

    // Runs last, so another prefix that already skipped the original is respected.
    [HarmonyPatch(nameof(RoundManager.SpawnEnemyFromVent))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static bool SpawnEnemyFromVentPrefix(RoundManager __instance, EnemyVent vent, bool __runOriginal)
    {
        if (!__runOriginal || !__instance.IsServer || vent == null || vent.enemyType != Plugin.Type05EnemyType)
            return __runOriginal;

        Type05Wake.OnRollEmerged(__instance, vent);
        // The vanilla emergence is replaced entirely; the wake spawns the robot itself.
        return false;
    }

    // A spawn of this robot that the wake did not make itself either gets its position from the
    // wake or is cancelled.
    [HarmonyPatch(nameof(RoundManager.SpawnEnemyGameObject))]
    [HarmonyPrefix]
    static bool SpawnEnemyGameObjectPrefix(
        RoundManager __instance,
        ref Vector3 spawnPosition,
        ref float yRot,
        int enemyNumber,
        EnemyType enemyType,
        ref NetworkObjectReference __result,
        bool __runOriginal)
    {
        // OwnSpawn marks spawns the wake starts itself, so they pass through without being
        // redirected back into the wake.
        if (!__runOriginal || !__instance.IsServer || Type05Wake.OwnSpawn || !IsType05(__instance, enemyNumber, enemyType))
            return __runOriginal;

        // True means the wake filled in spawnPosition and yRot and the original spawns there.
        if (Type05Wake.OnForcedSpawn(ref spawnPosition, ref yRot))
            return true;

        // No spawn: the caller gets an empty reference.
        __result = new NetworkObjectReference((NetworkObject)null);
        return false;
    }

    // A roll still pending after the spawn call is handed back to the wake as an orphan.
    [HarmonyPatch(nameof(RoundManager.SpawnEnemyGameObject))]
    [HarmonyFinalizer]
    static void SpawnEnemyGameObjectFinalizer(RoundManager __instance)
    {
        // A finalizer runs even when the spawn throws, so a pending roll is never left stranded.
        if (Type05Wake.HasPending)
            Type05Wake.OnTakeOrphan(__instance);
    }

    static bool IsType05(RoundManager round, int enemyNumber, EnemyType enemyType)
    {
        // An explicit enemyType wins; otherwise enemyNumber indexes the current level's Enemies
        // list, bounds-checked.
        if (enemyType != null)
            return enemyType == Plugin.Type05EnemyType;

        SelectableLevel level = round.currentLevel;
        return enemyNumber >= 0
            && level != null
            && enemyNumber < level.Enemies.Count
            && level.Enemies[enemyNumber].enemyType == Plugin.Type05EnemyType;
    }
}
