/*
 * Helpers for aiming client RPCs at one player and for finding and classifying players: one-target
 * send params built on a shared buffer, lookups by slot or client id, and tests for whether a
 * player is local, a host dummy, or owned by an RPC's sender.
 */
using GameNetcodeStuff;
using Unity.Netcode;

namespace ObnoTec.Shared
{
    internal static class VictimRpc
    {
        /// <summary>
        /// One shared buffer: each TargetOnly or TargetOwner call overwrites element 0, and every
        /// returned params value holds this same array, so a result must be used before the next
        /// such call.
        /// </summary>
        private static readonly ulong[] SingleTarget = new ulong[1];

        /// <summary>
        /// Targets by actualClientId, whereas TargetOwner uses the network OwnerClientId.
        /// </summary>
        internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.actualClientId;
            return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
        }

        internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.OwnerClientId;
            return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
        }

        /// <summary>
        /// False when there is no network manager instance or no local player yet.
        /// </summary>
        internal static bool IsLocalVictim(ulong actualClientId)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            return localPlayer != null && localPlayer.actualClientId == actualClientId;
        }

        /// <summary>
        /// A missing player array or an out-of-range slot gives null; an in-range slot returns
        /// whatever the array holds there, which may itself be null.
        /// </summary>
        internal static PlayerControllerB FromSlot(int playerSlot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerSlot < 0 || playerSlot >= players.Length)
                return null;
            return players[playerSlot];
        }

        /// <summary>
        /// Linear scan returning the first match; entries that are neither controlled nor dead are
        /// skipped even when their id matches.
        /// </summary>
        internal static PlayerControllerB FromActualClientId(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.actualClientId == actualClientId && (player.isPlayerControlled || player.isPlayerDead))
                    return player;
            }
            return null;
        }

        // A player object the host owns and controls that is not the host's own player.
        internal static bool IsHostDummy(PlayerControllerB player)
        {
            if (player == null)
                return false;

            NetworkManager networkManager = NetworkManager.Singleton;
            // Only a server can report a dummy, and the player must also be owned on this machine
            // and currently controlled.
            if (networkManager == null || !networkManager.IsServer || !player.IsOwner || !player.isPlayerControlled)
                return false;

            GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
            return gameNetworkManager != null
                && gameNetworkManager.localPlayerController != null
                && player != gameNetworkManager.localPlayerController;
        }

        internal static bool IsVictimLocal(PlayerControllerB player)
        {
            if (player == null)
                return false;

            GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
            return (gameNetworkManager != null && player == gameNetworkManager.localPlayerController) || IsHostDummy(player);
        }

        internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
        {
            // The range check must come before the cast: unchecked, 4294967296 would become 0 and
            // select slot 0.
            if (playerSlot > int.MaxValue)
                return null;

            PlayerControllerB player = FromSlot((int)playerSlot);
            if (!IsVictimLocal(player))
                return null;
            return player;
        }

        internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
        {
            return player != null && player.OwnerClientId == senderClientId;
        }
    }
}
