/*
 * On the server, keeps a spawned enemy's NetworkObject owned by the server. When a client becomes
 * the owner, Ensure takes ownership back. If the server has a player entry, Ensure also points the
 * enemy's owner index at that player.
 */
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

internal sealed class ServerOwnershipGuard
{
    /// <summary>
    /// ulong.MaxValue means no foreign owner is being handled; the field resets once the server
    /// owns the object again.
    /// </summary>
    private ulong _reportedForeignOwner = ulong.MaxValue;

    internal void Ensure(EnemyAI enemy, ManualLogSource log)
    {
        if (!enemy.IsServer || !enemy.IsSpawned) {
            return;
        }

        ulong owner = enemy.OwnerClientId;
        if (owner == NetworkManager.ServerClientId) {
            _reportedForeignOwner = ulong.MaxValue;
            return;
        }

        // A repeat call with the same foreign owner returns here, so the warning and restore
        // happen once per foreign owner.
        if (_reportedForeignOwner == owner) {
            return;
        }

        // One report per owner change.
        _reportedForeignOwner = owner;
        log?.LogWarning($"[{enemy.GetType().Name}] NetworkObject owner moved to client {owner}; restoring server ownership.");

        enemy.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        if (StartOfRound.Instance != null &&
            StartOfRound.Instance.ClientPlayerList.TryGetValue(NetworkManager.ServerClientId, out int serverPlayerId)) {
            enemy.currentOwnershipOnThisClient = serverPlayerId;
            enemy.ChangeEnemyOwnerClientRpc(serverPlayerId);
        }
    }
}
