using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

// Shared logic between ZENRIRIX plugins.
internal static class VictimRpc
{
    /// <summary>
    /// One shared array serves every call, so the params returned by a call are only valid until
    /// the next TargetOnly or TargetOwner call overwrites the id.
    /// </summary>
    private static readonly ulong[] SingleTarget = new ulong[1];

    // Sends a ClientRpc to a single victim. The array is allocated once.
    internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
    {
        // Uses actualClientId, which can differ from the controller's owner id; TargetOwner uses
        // the owner id instead.
        SingleTarget[0] = victim.actualClientId;
        return new ClientRpcParams
        {
            Send = new ClientRpcSendParams { TargetClientIds = SingleTarget },
        };
    }

    // True on the client whose local player has this client id.
    internal static bool IsLocalVictim(ulong actualClientId)
    {
        // Null when no game network manager exists yet, so no client counts as the victim.
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && local.actualClientId == actualClientId;
    }

    // Looks a player up by slot; null when the slot is out of range.
    internal static PlayerControllerB FromSlot(int playerSlot)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        // Negative or too-large slots return null instead of throwing.
        if (players == null || playerSlot < 0 || playerSlot >= players.Length)
        {
            return null;
        }

        return players[playerSlot];
    }

    // Looks up a controlled or dead player by client id.
    internal static PlayerControllerB FromActualClientId(ulong actualClientId)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            // A player who is neither controlled nor dead is an unused slot and is skipped even if
            // the id matches.
            if (p != null && p.actualClientId == actualClientId
                && (p.isPlayerControlled || p.isPlayerDead))
            {
                return p;
            }
        }

        return null;
    }

    // A controlled player owned by the host that is not the host's local player.
    internal static bool IsHostDummy(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        NetworkManager network = NetworkManager.Singleton;
        // Only the server can hold a dummy; on clients this is always false.
        if (network == null || !network.IsServer || !player.IsOwner
            || !player.isPlayerControlled)
        {
            return false;
        }

        GameNetworkManager manager = GameNetworkManager.Instance;
        return manager != null && manager.localPlayerController != null
            && player != manager.localPlayerController;
    }

    // The local player, or a host dummy the host answers for.
    internal static bool IsVictimLocal(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        GameNetworkManager manager = GameNetworkManager.Instance;

        // && binds tighter than ||, so this reads as (is the local player) or (is a host dummy).
        return manager != null && player == manager.localPlayerController || IsHostDummy(player);
    }

    // Like TargetOnly but it targets the controller's owner client id.
    internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
    {
        SingleTarget[0] = victim.OwnerClientId;
        return new ClientRpcParams
        {
            Send = new ClientRpcSendParams { TargetClientIds = SingleTarget },
        };
    }

    // Turns a slot into a controller when that player is handled locally,
    // otherwise null.
    internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
    {
        // Values above int.MaxValue would wrap negative on the cast, so they are rejected first.
        if (playerSlot > int.MaxValue)
        {
            return null;
        }

        PlayerControllerB player = FromSlot((int)playerSlot);
        return IsVictimLocal(player) ? player : null;
    }

    // True when the RPC sender owns this player's controller.
    internal static bool SenderOwnsSlot(ulong senderClientId,
        PlayerControllerB player)
    {
        // Null player never matches any sender.
        return player != null && player.OwnerClientId == senderClientId;
    }

}
