namespace SydeRio.Broadcast;

/// The vent-pick bookkeeping as pure functions over its observable state: no RoundManager, no
/// EnemyVent, so the rules the interception patches enforce are checkable without the managers
/// running. The methods mirror vanilla AssignRandomEnemyToVent and the
/// EnemyVent.SyncVentSpawnTimeClientRpc suppression LocustPickInterception applies.
internal static class PickAccounting
{
    /// A vent can be assigned only while fewer than `maxCount` have spawned.
    internal static bool CanAssign(in PickLedger l, int maxCount) => l.NumberSpawned < maxCount;

    /// What vanilla AssignRandomEnemyToVent does to its own state: powers always, diversity once,
    /// numberSpawned always, the vent occupied. VentSynced is false when catching up with a round
    /// already past the pick.
    internal static PickLedger VanillaAssign(
        PickLedger l,
        float powerLevel,
        int diversityPowerLevel,
        bool catchingUp
    )
    {
        // Both powers grow on every assignment; diversity only on the first of this type.
        l.Power += powerLevel;
        l.PowerNoDeaths += powerLevel;
        l.VentOccupied = true;
        l.VentSynced = !catchingUp;
        // Checked before HasSpawnedAtLeastOne is set, so diversity is counted only on the first
        // spawn.
        if (!l.HasSpawnedAtLeastOne)
            l.Diversity += diversityPowerLevel;
        l.NumberSpawned++;
        l.HasSpawnedAtLeastOne = true;
        return l;
    }

    /// The vent spawn's host-side write, which sets nothing else.
    internal static PickLedger VanillaVentSpawn(PickLedger l)
    {
        l.VentOccupied = false;
        return l;
    }

    /// The intercepted pick: the vent left unoccupied and never synced, the accounting kept.
    internal static PickLedger Intercept(PickLedger l)
    {
        // Power, diversity and numberSpawned are left as the vanilla assignment set them, so an
        // intercepted pick costs the same as a vent spawn.
        l.VentOccupied = false;
        l.VentSynced = false;
        return l;
    }

    /// The host's SyncVentSpawnTimeClientRpc prefix condition; receivers keep the original
    /// running.
    internal static bool ShouldSuppressVentSync(bool isServer, bool enemyIsLocust) =>
        isServer && enemyIsLocust;

    /// The interception's observed-diff condition: this call occupied a Locust vent.
    internal static bool ShouldIntercept(
        bool ventOccupiedBefore,
        bool ventOccupiedAfter,
        bool assignedIsLocust
    ) => !ventOccupiedBefore && ventOccupiedAfter && assignedIsLocust;
}
