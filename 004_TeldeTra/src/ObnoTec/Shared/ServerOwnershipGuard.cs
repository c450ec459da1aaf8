/*
 * On the server, hands a spawned enemy's NetworkObject back to server ownership whenever a client
 * owns it, logging once per foreign owner and sending the host's ownership index to clients
 * through the enemy's RPC.
 */
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared
{
    internal sealed class ServerOwnershipGuard
    {
        /// <summary>
        /// ulong.MaxValue means nothing reported; it is reset once the server owns the object, so a
        /// later move to the same client warns again.
        /// </summary>
        private ulong _reportedForeignOwner = ulong.MaxValue;

        internal void Ensure(EnemyAI enemy, ManualLogSource log)
        {
            if (!enemy.IsServer || !enemy.IsSpawned)
            {
                return;
            }

            ulong ownerId = enemy.OwnerClientId;
            if (ownerId == NetworkManager.ServerClientId)
            {
                _reportedForeignOwner = ulong.MaxValue;
                return;
            }

            // A repeat call seeing the same owner neither logs nor calls ChangeOwnership again.
            if (_reportedForeignOwner == ownerId)
            {
                return;
            }

            _reportedForeignOwner = ownerId;
            log?.LogWarning(
                $"[{enemy.GetType().Name}] NetworkObject owner moved to client {ownerId}; restoring server ownership.");
            enemy.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);

            // The index is only set and sent when ClientPlayerList has an entry for the server's
            // id.
            if (StartOfRound.Instance != null
                && StartOfRound.Instance.ClientPlayerList.TryGetValue(
                    NetworkManager.ServerClientId,
                    out int hostOwnershipIndex))
            {
                enemy.currentOwnershipOnThisClient = hostOwnershipIndex;
                enemy.ChangeEnemyOwnerClientRpc(hostOwnershipIndex);
            }
        }
    }
}
