/*
 * Resolves players by slot or client id and builds ClientRpcParams addressed to one client.
 * TargetOnly and TargetOwner both fill the one shared array, so params from an earlier call change
 * on the next call; send each before building another. Slot lookups read
 * StartOfRound.allPlayerScripts and return null instead of throwing when the list is missing or
 * the index is out of range.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

// The single-target array is reused across sends.
internal static class VictimRpc
{
    private static readonly ulong[] SingleTarget = new ulong[1];

    /// <summary>
    /// Addresses the player by actualClientId, whereas TargetOwner uses the NetworkObject's
    /// OwnerClientId; the two methods differ only in which id they read.
    /// </summary>
    internal static ClientRpcParams TargetOnly(PlayerControllerB victim) {
        SingleTarget[0] = victim.actualClientId;
        return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
    }

    internal static bool IsLocalVictim(ulong actualClientId) {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && local.actualClientId == actualClientId;
    }

    internal static PlayerControllerB FromSlot(int playerSlot) {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        return players != null && playerSlot >= 0 && playerSlot < players.Length ? players[playerSlot] : null;
    }

    internal static PlayerControllerB FromActualClientId(ulong actualClientId) {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) {
            return null;
        }

        // The first match wins; slots that are neither controlled nor dead are skipped even when
        // their id matches.
        for (int index = 0; index < players.Length; index++) {
            PlayerControllerB player = players[index];
            if (player != null && player.actualClientId == actualClientId
                                && (player.isPlayerControlled || player.isPlayerDead)) {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// True only on the server, for a controlled player object that the server owns and that is not
    /// the server's own local player.
    /// </summary>
    internal static bool IsHostDummy(PlayerControllerB player) {
        if (player == null) {
            return false;
        }

        NetworkManager network = NetworkManager.Singleton;
        GameNetworkManager game = GameNetworkManager.Instance;
        return network != null && network.IsServer && player.IsOwner && player.isPlayerControlled &&
               game != null && game.localPlayerController != null && player != game.localPlayerController;
    }

    internal static bool IsVictimLocal(PlayerControllerB player) {
        if (player == null) {
            return false;
        }

        GameNetworkManager game = GameNetworkManager.Instance;
        // && binds tighter than ||, so this is true for the local player, or for any player
        // IsHostDummy accepts.
        return game != null && player == game.localPlayerController || IsHostDummy(player);
    }

    internal static ClientRpcParams TargetOwner(PlayerControllerB victim) {
        SingleTarget[0] = victim.OwnerClientId;
        return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
    }

    internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot) {
        // Larger values would wrap in the cast, with 4294967297 becoming 1, so they are refused.
        if (playerSlot > int.MaxValue) {
            return null;
        }

        PlayerControllerB player = FromSlot((int)playerSlot);
        return IsVictimLocal(player) ? player : null;
    }

    internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player) {
        return player != null && player.OwnerClientId == senderClientId;
    }
}
