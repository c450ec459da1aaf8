/*
 * Turns players into RPC targets and finds which player a network message refers to. TargetOnly
 * and TargetOwner build ClientRpcParams aimed at one client, using actualClientId or
 * OwnerClientId. The lookups map a slot index or actualClientId back to a PlayerControllerB from
 * StartOfRound's player array. IsVictimLocal decides whether this machine acts for a given player.
 */
using GameNetcodeStuff;
using Unity.Netcode;

namespace ObnoTec.Shared
{
    internal static class VictimRpc
    {
        /// <summary>
        /// Both targeting methods share this array and overwrite it on each call; returned params
        /// hold the same array, so earlier params point at whichever client was set last.
        /// </summary>
        private static readonly ulong[] SingleTarget = new ulong[1];

        internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.actualClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget }
            };
        }

        internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.OwnerClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget }
            };
        }

        internal static bool IsLocalVictim(ulong actualClientId)
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            return local != null && local.actualClientId == actualClientId;
        }

        /// <summary>
        /// Returns null when the player array is missing or the index falls outside it; an in-range
        /// slot may still hold null.
        /// </summary>
        internal static PlayerControllerB FromSlot(int playerSlot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerSlot < 0 || playerSlot >= players.Length)
                return null;
            return players[playerSlot];
        }

        /// <summary>
        /// Skips slots that are neither controlled nor dead, and returns the first match.
        /// </summary>
        internal static PlayerControllerB FromActualClientId(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.actualClientId == actualClientId
                    && (player.isPlayerControlled || player.isPlayerDead))
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// True on the server for a player this host owns and controls that is not its own local
        /// controller.
        /// </summary>
        internal static bool IsHostDummy(PlayerControllerB player)
        {
            if (player == null)
                return false;

            NetworkManager networkManager = NetworkManager.Singleton;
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
            return (gameNetworkManager != null && player == gameNetworkManager.localPlayerController)
                || IsHostDummy(player);
        }

        /// <summary>
        /// Rejects values above int.MaxValue before the cast, which would otherwise wrap them to
        /// negative indexes; returns the player only if this machine acts for it.
        /// </summary>
        internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
        {
            if (playerSlot > int.MaxValue)
                return null;

            PlayerControllerB player = FromSlot((int)playerSlot);
            if (!IsVictimLocal(player))
                return null;
            return player;
        }

        /// <summary>
        /// Compares against OwnerClientId, not actualClientId; a null player gives false.
        /// </summary>
        internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
        {
            return player != null && player.OwnerClientId == senderClientId;
        }
    }
}
