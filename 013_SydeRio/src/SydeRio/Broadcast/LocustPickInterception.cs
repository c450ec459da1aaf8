using HarmonyLib;

namespace SydeRio.Broadcast;

/// Every host pick that would occupy a Locust vent is cancelled and turned into a plain spawn.
/// The prefix snapshots the vent's occupancy and the pick accounting, the postfix compares them
/// and, when this call occupied a Locust vent, frees the vent and spawns the enemy at the vent's
/// floor node directly. SyncVentSpawnTimeClientRpc's prefix suppresses the host's deferred
/// hatch-open for a Locust.
[HarmonyPatch]
internal static class LocustPickInterception
{
    /// <summary>
    /// Set only for the duration of the direct spawn below, so code reached from
    /// SpawnEnemyGameObject can tell the intercepted pick apart.
    /// </summary>
    private static bool s_spawningPick;

    /// Whether the spawn now running is the intended broadcast pick itself; consumed once.
    internal static bool TakeSpawningPick()
    {
        bool spawning = s_spawningPick;
        s_spawningPick = false;
        return spawning;
    }

    /// State -> (vent occupied, power, powerNoDeaths, diversity, numberSpawned).
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
    [HarmonyPrefix]
    private static void AssignRandomEnemyToVentPrefix(
        RoundManager __instance,
        EnemyVent vent,
        out (bool, float, float, int, int) __state
    )
    {
        var locust = Plugin.LocustEnemyType;
        // Captured before the original runs so the postfix can spot a vent that this call occupied
        // and log the accounting change.
        __state =
        (
            vent != null && vent.occupied,
            __instance.currentEnemyPower,
            __instance.currentEnemyPowerNoDeaths,
            __instance.currentInsideEnemyDiversityLevel,
            locust != null ? locust.numberSpawned : 0
        );
    }

    /// Spawns the pick directly instead when this call occupied a Locust vent, leaving the vent
    /// unoccupied.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
    [HarmonyPostfix]
    private static void AssignRandomEnemyToVentPostfix(
        RoundManager __instance,
        EnemyVent vent,
        (bool, float, float, int, int) __state
    )
    {
        var locust = Plugin.LocustEnemyType;
        // Only the host intercepts; clients never run the pick.
        if (
            !__instance.IsServer
            || vent == null
            || locust == null
            || !PickAccounting.ShouldIntercept(__state.Item1, vent.occupied, vent.enemyType == locust)
        )
            return;

        // The vent is freed before spawning so it stays open for later picks; power and
        // numberSpawned stay as the original left them.
        vent.occupied = false;
        s_spawningPick = true;
        // The finally clears the flag even if the spawn throws, so a later unrelated spawn is not
        // taken for the pick.
        try
        {
            __instance.SpawnEnemyGameObject(
                vent.floorNode.position,
                vent.floorNode.eulerAngles.y,
                vent.enemyTypeIndex,
                null
            );
        }
        finally
        {
            s_spawningPick = false;
        }

        Plugin.Log.LogInfo(
            $"Locust pick intercepted at vent {vent.name}: power {__state.Item2}->{__instance.currentEnemyPower}, "
                + $"powerNoDeaths {__state.Item3}->{__instance.currentEnemyPowerNoDeaths}, "
                + $"diversity {__state.Item4}->{__instance.currentInsideEnemyDiversityLevel}, "
                + $"numberSpawned {__state.Item5}->{locust.numberSpawned}; no vent opened"
        );
    }

    /// Drops the vent's deferred hatch-open on the host when it targets a Locust.
    [HarmonyPatch(typeof(EnemyVent), nameof(EnemyVent.SyncVentSpawnTimeClientRpc))]
    [HarmonyPrefix]
    private static bool SyncVentSpawnTimeClientRpcPrefix(EnemyVent __instance, int enemyIndex) =>
        !PickAccounting.ShouldSuppressVentSync(__instance.IsServer, IsLocust(enemyIndex));

    /// <summary>
    /// Out-of-range indices and a missing level or Locust type are treated as not a Locust, so the
    /// RPC runs unchanged.
    /// </summary>
    private static bool IsLocust(int enemyIndex)
    {
        var level = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
        return level != null
            && Plugin.LocustEnemyType != null
            && enemyIndex >= 0
            && enemyIndex < level.Enemies.Count
            && level.Enemies[enemyIndex].enemyType == Plugin.LocustEnemyType;
    }
}
