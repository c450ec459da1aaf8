/*
 * Maps player slot indexes and client ids to player controllers, decides whether a player counts
 * as local on this instance, and builds client RPC parameters addressed to one client. A
 * host-owned controlled player that is not the local controller is also treated as local. Both
 * targeting helpers return params that share one static one-element array, so each call replaces
 * the target seen by params built before it.
 */
using GameNetcodeStuff;
using Unity.Netcode;

namespace ObnoTec.Shared
{
    internal static class VictimRpc
    {
        private static readonly ulong[] SingleTarget = new ulong[1];

        /// <summary>
        /// Targets by actualClientId, whereas TargetOwner targets the network owner; the two may
        /// differ for a host-owned player object.
        /// </summary>
        internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.actualClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget }
            };
        }

        internal static bool IsLocalVictim(ulong actualClientId)
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // False when there is no network manager instance or no local controller yet.
            return local != null && local.actualClientId == actualClientId;
        }

        /// <summary>Resolves a controller from a player slot index.</summary>
        internal static PlayerControllerB FromSlot(int playerSlot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            // A negative index, one past the array, or no round returns null instead of throwing.
            if (players == null || playerSlot < 0 || playerSlot >= players.Length)
            {
                return null;
            }

            return players[playerSlot];
        }

        /// <summary>Finds a controlled or dead controller by its client id.</summary>
        internal static PlayerControllerB FromActualClientId(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            for (int index = 0; index < players.Length; index++)
            {
                PlayerControllerB player = players[index];
                // The first match wins; a slot that is neither controlled nor dead is skipped even
                // when its id matches.
                if (player != null && player.actualClientId == actualClientId
                    && (player.isPlayerControlled || player.isPlayerDead))
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>On the server, a host-owned controlled player object other than the local controller.</summary>
        internal static bool IsHostDummy(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            NetworkManager manager = NetworkManager.Singleton;
            // Requires this instance to be the server and the player object to be owned here and
            // controlled, so on a client it always returns false.
            if (manager == null || !manager.IsServer || !player.IsOwner || !player.isPlayerControlled)
            {
                return false;
            }

            GameNetworkManager gameManager = GameNetworkManager.Instance;

            return gameManager != null
                && gameManager.localPlayerController != null
                && player != gameManager.localPlayerController;
        }

        /// <summary>Accepts the local controller or a host-owned dummy whose reference differs from localPlayerController.</summary>
        internal static bool IsVictimLocal(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            GameNetworkManager gameManager = GameNetworkManager.Instance;
            return (gameManager != null && player == gameManager.localPlayerController)
                || IsHostDummy(player);
        }

        internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.OwnerClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget }
            };
        }

        /// <summary>Resolves a victim only after the slot value and current local-owner invariant are valid.</summary>
        internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
        {
            // Checked before the cast, since an unchecked cast keeps only the low 32 bits: slot
            // 4294967297 would become 1 and pick another player.
            if (playerSlot > int.MaxValue)
            {
                return null;
            }

            PlayerControllerB victim = FromSlot((int)playerSlot);
            // Null when the slot is empty, out of range, or not local by IsVictimLocal.
            return IsVictimLocal(victim) ? victim : null;
        }

        /// <summary>Confirms a sender is the current owner of the claimed player-object slot.</summary>
        internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
        {
            // Compares against the object's network owner, not its actualClientId.
            return player != null && player.OwnerClientId == senderClientId;
        }
    }
}
