/*
 * Drives the haunt's exhaustion effect: the host owns the meter model and advances it every frame,
 * while the targeted client reports whether its player is moving. The target client sends its
 * movement flag only when it changes, at most once per quarter second. The host accepts it only
 * from the target's slot and feeds it to the model together with a teammate multiplier. When the
 * model emits events, the host sends them to the target, whose screen plays them if that player is
 * still the local target.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace RalraTec;

/// <summary>Boiled One Exhaustion behavior host.</summary>
public sealed class BoiledOneExhaustion : NetworkBehaviour
{
    private IBoiledOneHaunt _haunt;
    private BoiledOneScreen _screen;
    private BoiledOneExhaustionModel _model;
    /// <summary>
    /// The host's latest movement report and the player it belongs to.
    /// </summary>
    private PlayerControllerB _movingTarget;
    private bool _targetMoving;
    /// <summary>
    /// Client-side report state: whether this client was the target last frame, the flag last sent
    /// and when the next send is allowed.
    /// </summary>
    private bool _wasLocalTarget;
    private bool _sentMoving;
    private float _nextReportTime;

    private void Awake()
    {
        _haunt = GetComponent<IBoiledOneHaunt>();
        _screen = GetComponent<BoiledOneScreen>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Only the host has a model, so AdvanceHost never runs on clients.
        if (IsServer) _model = new BoiledOneExhaustionModel(new System.Random());
    }

    private void Update()
    {
        if (_haunt == null || !IsSpawned) return;
        if (IsServer && _model != null) AdvanceHost();
        ReportMoving();
    }

    private void AdvanceHost()
    {
        var target = _haunt.Target;
        // A new target counts as not moving until it reports, so the previous target's movement is
        // not carried over.
        if (target != _movingTarget)
        {
            _movingTarget = target;
            _targetMoving = false;
        }

        var settings = Plugin.ModConfig.ReadExhaustionSettings();
        var events = _model.Advance(Time.deltaTime, _haunt, _targetMoving, settings,
            TeammateGainMultiplier(target));
        if (events == BoiledOneExhaustionEvents.None) return;

        // The effects go to the current target only.
        target = _haunt.Target;
        // The target is read again after Advance, and the events are dropped when there is no
        // target.
        if (target != null)
            PlayEffectsClientRpc((byte)events, target.actualClientId, VictimRpc.TargetOnly(target));
    }

    /// <summary>Returns the configured multiplier when a teammate counts as near the target.</summary>
    private static float TeammateGainMultiplier(PlayerControllerB target)
    {
        var multiplier = Plugin.ModConfig.TeammateExhaustionMultiplier.Value;
        var sor = StartOfRound.Instance;
        // A multiplier of 1 or more yields 1 without scanning the players.
        if (multiplier >= 1f || target == null || sor == null) return 1f;

        var players = sor.allPlayerScripts;
        Vector3 origin = target.transform.position;
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null) continue;
            // The squared distance is passed, and the first player who counts as a teammate
            // returns the multiplier.
            if (BoiledOneExhaustionRules.CountsAsTeammate(
                    player == target, player.isPlayerControlled, player.isPlayerDead,
                    (origin - player.transform.position).sqrMagnitude))
            {
                return multiplier;
            }
        }
        return 1f;
    }

    /// <summary>Reports changes in the local target's movement to the host, at most every quarter second.</summary>
    private void ReportMoving()
    {
        var local = _haunt.IsLocalTarget;
        if (local && !_wasLocalTarget)
        {
            // Matches the host, which treats a new target as not moving, and lets the first change
            // be sent at once.
            _sentMoving = false;
            _nextReportTime = 0;
        }
        _wasLocalTarget = local;
        if (!local || _haunt.Phase != BoiledOnePhase.Haunting || _haunt.TargetInShip) return;

        var net = GameNetworkManager.Instance;
        var player = net != null ? net.localPlayerController : null;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled ||
            player.thisController == null)
        {
            return;
        }

        var velocity = player.thisController.velocity;
        velocity.y = 0;
        // Horizontal speed above the threshold, or a jump, counts as moving.
        var moving = velocity.magnitude > 1.905f || player.isFallingFromJump;
        // Unsent changes are retried every frame: if true is sent at 1.0 s and the player stops at
        // 1.1 s, false goes out at 1.25 s if still stopped.
        if (moving == _sentMoving || Time.time < _nextReportTime) return;
        _sentMoving = moving;
        _nextReportTime = Time.time + 0.25f;
        ReportMovingServerRpc(moving);
    }

    /// <summary>Accepted only from the current target, so another client cannot steer the host's meters.</summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReportMovingServerRpc(bool moving, ServerRpcParams rpcParams = default)
    {
        try
        {
            if (_haunt == null) return;
            var target = _haunt.Target;
            // Reports from any client other than the current target's are ignored.
            if (!VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, target)) return;
            // Recording the target here stops AdvanceHost from resetting this report as a target
            // change.
            _movingTarget = target;
            _targetMoving = moving;
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so a bad report cannot break the host's RPC handling.
            Plugin.Log.LogError($"ReportMovingServerRpc: {ex}");
        }
    }

    /// <param name="targetClientId">Client id of the target the effects belong to.</param>
    [ClientRpc]
    private void PlayEffectsClientRpc(byte events, ulong targetClientId, ClientRpcParams clientRpcParams = default)
    {
        // Both the client id and the haunt must name the local player, so effects are skipped if
        // the target changed before the call arrived.
        if (_haunt == null || !VictimRpc.IsLocalVictim(targetClientId) || !_haunt.IsLocalTarget) return;
        _screen.Play((BoiledOneExhaustionEvents)events);
    }
}
