/*
 * Helpers that map players to network ids and slots and build ClientRpcParams aimed at one client.
 * TargetOnly and TargetOwner both write into one shared single-element array, so params returned
 * by an earlier call see the target of a later one; use each result before calling again. The
 * local-victim checks treat both the local player controller and a host-owned dummy as local.
 */
using GameNetcodeStuff;
using Unity.Netcode;

namespace ObnoTec.Shared
{
    /// <summary>Resolves victims from network ids and slots, and targets client RPCs at them.</summary>
    internal static class VictimRpc
    {
        private static readonly ulong[] SingleTarget = new ulong[1];

        /// <summary>
        /// Targets the victim's actualClientId, while TargetOwner targets OwnerClientId; the victim
        /// is dereferenced, so it must not be null.
        /// </summary>
        internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.actualClientId;
            return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
        }

        /// <summary>
        /// False when there is no network manager or local player; otherwise compares the local
        /// player's actualClientId.
        /// </summary>
        internal static bool IsLocalVictim(ulong actualClientId)
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            return local != null && local.actualClientId == actualClientId;
        }

        /// <summary>
        /// Indexes allPlayerScripts directly: a missing round or an out-of-range slot gives null,
        /// and an in-range entry is returned without checking who controls it.
        /// </summary>
        internal static PlayerControllerB FromSlot(int playerSlot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerSlot < 0 || playerSlot >= players.Length)
            {
                return null;
            }
            return players[playerSlot];
        }

        internal static PlayerControllerB FromActualClientId(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            // Linear scan returning the first player with a matching actualClientId who is either
            // controlled or dead; matches that are neither are skipped.
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.actualClientId == actualClientId &&
                    (player.isPlayerControlled || player.isPlayerDead))
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// True only on the server, for a controlled player object this peer owns that is not its
        /// local player controller.
        /// </summary>
        internal static bool IsHostDummy(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || !player.IsOwner || !player.isPlayerControlled)
            {
                return false;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager != null && manager.localPlayerController != null && player != manager.localPlayerController;
        }

        internal static bool IsVictimLocal(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            return (manager != null && player == manager.localPlayerController) || IsHostDummy(player);
        }

        internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
        {
            SingleTarget[0] = victim.OwnerClientId;
            return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
        }

        /// <summary>
        /// Slots above int.MaxValue are rejected before the cast, which would otherwise wrap to a
        /// wrong or negative index; other slots go through FromSlot and then IsVictimLocal.
        /// </summary>
        internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
        {
            if (playerSlot > int.MaxValue)
            {
                return null;
            }

            PlayerControllerB player = FromSlot((int)playerSlot);
            return IsVictimLocal(player) ? player : null;
        }

        /// <summary>
        /// Compares the RPC sender with the player's OwnerClientId; a null player gives false.
        /// </summary>
        internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
        {
            return player != null && player.OwnerClientId == senderClientId;
        }
    }
}
