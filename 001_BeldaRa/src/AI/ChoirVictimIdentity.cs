/*
 * Resolves victim identities to live player controllers through VictimRpc.FromSlot. Slots above
 * int.MaxValue are rejected before each int cast, and a victim without a player slot resolves to
 * null or false. A player counts only while it is controlled or dead.
 */
using GameNetcodeStuff;
using UnityEngine;
using BeldaRa.Motion;
using ObnoTec.Shared;

namespace BeldaRa.AI;

internal static class ChoirVictimIdentity
{
    internal static PlayerControllerB FromVictim(ChoirVictim victim)
    {
        return victim.TryGetPlayerSlot(out ulong slot) ? FromSlot(slot) : null;
    }

    internal static PlayerControllerB FromSlot(ulong victimSlot)
    {
        if (victimSlot > int.MaxValue)
        {
            return null;
        }
        var player = VictimRpc.FromSlot((int)victimSlot);
        return player != null && (player.isPlayerControlled || player.isPlayerDead)
            ? player
            : null;
    }

    internal static bool AcceptCaptureReport(
        ChoirState state,
        ulong victimSlot,
        uint capture,
        ulong sender)
    {
        // Order matters: the reducer's check runs first, and the range test short-circuits before
        // the cast, so the sender-ownership lookup only sees valid slots.
        return ChoirStateReducer.AcceptCaptureReport(state, victimSlot, capture)
            && victimSlot <= int.MaxValue
            && VictimRpc.SenderOwnsSlot(sender, VictimRpc.FromSlot((int)victimSlot));
    }

    internal static bool IsVictimClient(ChoirVictim victim, ulong clientId)
    {
        // True only when the slot maps to a player whose actualClientId equals the given client
        // id.
        return victim.TryGetPlayerSlot(out ulong slot)
            && slot <= int.MaxValue
            && VictimRpc.FromSlot((int)slot) is var player
            && player != null
            && player.actualClientId == clientId;
    }
}
