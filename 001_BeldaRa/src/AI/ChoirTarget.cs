/*
 * Wraps either a player or a soldier enemy as one capture target. Each factory builds a
 * ChoirVictim identity, from the player's client id or the enemy's network object id, stores that
 * reference with the other one left null, and keeps the transform.
 */
using GameNetcodeStuff;
using UnityEngine;
using BeldaRa.Motion;

namespace BeldaRa.AI;

internal readonly struct ChoirTarget
{
    internal readonly ChoirVictim Victim;
    internal readonly PlayerControllerB Player;
    internal readonly EnemyAI Soldier;
    internal readonly Transform Root;

    private ChoirTarget(
        ChoirVictim victim,
        PlayerControllerB player,
        EnemyAI soldier,
        Transform root)
    {
        Victim = victim;
        Player = player;
        Soldier = soldier;
        Root = root;
    }

    internal static ChoirTarget For(PlayerControllerB player)
    {
        // A null argument yields default, so Root is null and Present reads false.
        return player == null
            ? default
            : new ChoirTarget(
                ChoirVictim.Player(player.playerClientId),
                player,
                null,
                player.transform);
    }

    internal static ChoirTarget For(EnemyAI soldier)
    {
        return soldier == null
            ? default
            : new ChoirTarget(
                ChoirVictim.Soldier(soldier.NetworkObjectId),
                null,
                soldier,
                soldier.transform);
    }

    /// <summary>
    /// Absence is judged only by Root, so a default-built target reports no target.
    /// </summary>
    internal bool Present => Root != null;
}
