/*
 * Run on the server for a spawned enemy, Ensure detects when the network object's owner is a
 * client. On first seeing each foreign owner, it logs one warning and hands ownership back to the
 * server. When the server's player is in the round's client list, it also syncs the enemy's local
 * ownership index and broadcasts it. If the same foreign owner is found on later calls, nothing
 * more is done until the server has owned the object again.
 */
namespace ObnoTec.Shared
{
    using BepInEx.Logging;
    using Unity.Netcode;

    /// <summary>
    /// Keeps a spawned enemy's NetworkObject owned by the server, restoring ownership and warning
    /// once for each foreign owner it finds.
    /// </summary>
    internal sealed class ServerOwnershipGuard
    {
        /// <summary>
        /// ulong.MaxValue means no foreign owner has been reported; the value is reset whenever the
        /// server owns the object, so a later move to the same client warns again.
        /// </summary>
        private ulong _reportedForeignOwner = ulong.MaxValue;

        internal void Ensure(EnemyAI enemy, ManualLogSource log)
        {
            if (!enemy.IsServer || !enemy.IsSpawned)
            {
                return;
            }

            var owner = enemy.OwnerClientId;
            if (owner == NetworkManager.ServerClientId)
            {
                this._reportedForeignOwner = ulong.MaxValue;
                return;
            }

            if (this._reportedForeignOwner == owner)
            {
                return;
            }

            this._reportedForeignOwner = owner;
            log?.LogWarning(
                $"[{enemy.GetType().Name}] NetworkObject owner moved to client {owner}; " +
                "restoring server ownership.");

            enemy.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
            if (StartOfRound.Instance != null && StartOfRound.Instance.ClientPlayerList.TryGetValue(
                    NetworkManager.ServerClientId,
                    out var id))
            {
                enemy.currentOwnershipOnThisClient = id;
                enemy.ChangeEnemyOwnerClientRpc(id);
            }
        }
    }
}
