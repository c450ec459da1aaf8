namespace ObnoTec.Shared
{
    using GameNetcodeStuff;
    using Unity.Netcode;

    /// <summary>
    /// Helpers for sending client RPCs to a single victim and for resolving the victim on the
    /// receiving side.
    /// </summary>
    internal static class VictimRpc
    {
        /// <summary>
        /// Shared and overwritten on every call, so the params from one call are only good until
        /// the next TargetOnly or TargetOwner call; they are meant to be used straight away on the
        /// main thread.
        /// </summary>
        private static readonly ulong[] SingleTarget = new ulong[1];

        // One shared single-element array avoids allocating a target list per call.
        internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
        {
            // actualClientId is the transport-side client id, which is what TargetClientIds
            // expects.
            SingleTarget[0] = victim.actualClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget },
            };
        }

        /// <summary>True when the local player has the client id given.</summary>
        internal static bool IsLocalVictim(ulong actualClientId)
        {
            var local = GameNetworkManager.Instance?.localPlayerController;
            return local != null && local.actualClientId == actualClientId;
        }

        /// <summary>Indexes the player list by slot, returning null when the slot is out of range.</summary>
        internal static PlayerControllerB FromSlot(int playerSlot)
        {
            var all = StartOfRound.Instance?.allPlayerScripts;
            // Negative or too-large slots give null instead of an index exception; an existing
            // slot can still hold a null entry.
            return all == null || playerSlot < 0 || playerSlot >= all.Length
                ? null
                : all[playerSlot];
        }

        /// <summary>
        /// Resolves a victim from an <c>actualClientId</c> carried over the wire, accepting only a
        /// player that is controlled or dead.
        /// </summary>
        internal static PlayerControllerB FromActualClientId(ulong actualClientId)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            for (var i = 0; i < players.Length; i++)
            {
                var player = players[i];
                // Unused or disconnected slots can carry a stale id, so only controlled or dead
                // players are accepted; the first match wins.
                if (player != null
                    && player.actualClientId == actualClientId
                    && (player.isPlayerControlled || player.isPlayerDead))
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// True on the server for a controlled player it owns that is not the local player.
        /// </summary>
        internal static bool IsHostDummy(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            var networkManager = NetworkManager.Singleton;
            // The host owns the player objects of slots nobody controls remotely; an owned,
            // controlled one other than the local player is handled on the host as if local.
            if (networkManager == null || !networkManager.IsServer
                || !player.IsOwner || !player.isPlayerControlled)
            {
                return false;
            }

            var gameNetwork = GameNetworkManager.Instance;
            return gameNetwork != null && gameNetwork.localPlayerController != null
                                       && (player != gameNetwork.localPlayerController);
        }

        /// <summary>True when the player is the local player or the host dummy.</summary>
        internal static bool IsVictimLocal(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            var gameNetwork = GameNetworkManager.Instance;
            return gameNetwork != null && player == gameNetwork.localPlayerController
                   || IsHostDummy(player);
        }

        internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
        {
            // OwnerClientId, not actualClientId, so a host-owned player routes the RPC to the
            // host.
            SingleTarget[0] = victim.OwnerClientId;
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = SingleTarget },
            };
        }

        /// <summary>
        /// Resolves the victim named by player slot; returns it when it is local, else null.
        /// </summary>
        internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
        {
            // Slots above int.MaxValue would turn negative on the cast, so they are rejected
            // first.
            if (playerSlot > int.MaxValue)
            {
                return null;
            }

            var player = FromSlot((int)playerSlot);
            return player == null || !IsVictimLocal(player) ? null : player;
        }

        internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
        {
            // Lets a ServerRpc accept a request only from the client that owns the player in the
            // named slot.
            return player != null && player.OwnerClientId == senderClientId;
        }
    }
}
