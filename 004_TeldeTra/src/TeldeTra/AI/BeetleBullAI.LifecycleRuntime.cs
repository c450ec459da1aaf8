/*
 * Runs the bull's lifecycle on every peer and its decisions on the server. On spawn the server
 * rolls a variant, and each peer applies it and follows later changes. Start sets health and
 * audio, then runs server setup on the host or applies late-join state on clients. Update does
 * per-frame presentation everywhere and adds stun edges, ambient, listen, liveliness and
 * blocked-movement ticks on the server. DoAIInterval runs the current state's server tick, and
 * HitEnemy and KillEnemy apply damage, herd flight and death. Each lifecycle override logs
 * exceptions through Plugin.Log instead of letting them escape, and the static properties read the
 * mod config with floored defaults.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace TeldeTra.AI
{
    public sealed partial class BeetleBullAI
    {
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            try
            {
                if (IsServer)
                {
                    // The int overload of Random.Range excludes its upper bound, so the variant is
                    // 0, 1 or 2. Only the server writes it, and clients receive the replicated
                    // value.
                    _variant.Value = (byte)UnityEngine.Random.Range(
                        0, 3);
                }
                // The value is applied right after subscribing because OnValueChanged reports only
                // later changes, and a client may already hold the server's value at spawn.
                _variant.OnValueChanged += OnVariantChanged;
                ApplyVariant(_variant.Value);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] OnNetworkSpawn failed: {exception}");
            }
        }

        public override void OnNetworkDespawn()
        {
            try
            {
                // Listener, ambient and herd cleanup run before base.OnNetworkDespawn, while this
                // object is still spawned.
                _variant.OnValueChanged -= OnVariantChanged;
                CancelSocialAmbientServer("despawned");
                RemoveFromHerdRegistryServer();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] OnNetworkDespawn failed: {exception}");
            }
            base.OnNetworkDespawn();
        }

        public override void Start()
        {
            try
            {
                base.Start();
                // Health comes from config with a default of 8 and a floor of 1, so a configured 0
                // still gives 1 HP.
                base.enemyHP = Health;
                // These seed the per-frame tracking so the first TrackMovement call measures from
                // the spawn pose and not from zero.
                _lastFramePosition = transform.position;
                _lastFrameYaw = transform.eulerAngles.y;
                Plugin.ApplyAudioDistance(base.creatureSFX);
                // The routing result is kept because Update retries the routing each frame until
                // it succeeds.
                _audioRouted = CreatureAudioSetup.ConfigureSpatial(base.creatureSFX, occlude: true);
                HasAnimatorParameter(SparringHash);
                // Only the server builds herd, RNG and mask state. A client instead rebuilds what
                // it needs from the replicated state.
                if (IsServer) StartServer();
                else ApplyLateJoinState();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] Start failed: {exception}");
            }
        }

        public override void Update()
        {
            try
            {
                _ownership.Ensure(this, Plugin.Log);
                base.Update();
                if (!_audioRouted) _audioRouted = CreatureAudioSetup.ConfigureSpatial(base.creatureSFX, occlude: true);
                // Movement tracking and ambient presentation run on every peer even after death.
                // The dead check comes after them.
                TrackMovement(UnityEngine.Time.deltaTime);
                TickAmbientPresentation();
                if (base.isEnemyDead) return;

                // TrackStun runs on every peer and updates _wasStunned, but the returned stun edge
                // is acted on only by the server.
                var edge = EnemyStun.TrackStun(this, ref _wasStunned);
                if (IsServer)
                {
                    if (edge != StunEdge.None) OnStunEdgeServer(edge);
                    TickServer();
                }
                // These server ticks run after TickServer within the same frame, so they see any
                // state change it made.
                if (IsServer)
                {
                    AmbientServerTick();
                    ListenServerTick();
                    LivelinessServerTick();
                    TickBlockedServer();
                }
                // Animator parameters are pushed on every peer, but only while the bull is alive.
                UpdateAnimator();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] Update failed: {exception}");
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so the listen logic sees this
            // frame's final poses.
            try { ListenLateUpdate(); }
            catch (Exception exception) { Plugin.Log?.LogError($"[BeetleBullAI] LateUpdate failed: {exception}"); }
        }

        public override void DoAIInterval()
        {
            try
            {
                if (!IsServer || base.isEnemyDead) return;
                // Herd meetings tick before the stun and agent checks, so they advance even when
                // the bull cannot move.
                TickHerdMeetServer();

                if (EnemyStun.IsStunned(this))
                {
                    // A stunned bull holds its agent and only syncs its position. It returns
                    // before base.DoAIInterval.
                    EnemyStun.HoldAgent(this);
                    base.SyncPositionToClients();
                    return;
                }

                // Without an enabled agent on the navmesh, no state tick can path, so the bull
                // only syncs its position.
                if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                {
                    base.SyncPositionToClients();
                    return;
                }

                switch (base.currentBehaviourStateIndex)
                {
                    case StateFlee:  TickFleeServer(); break;
                    case StateGraze:
                        // Grazing herd logic yields to any ambient, listen or liveliness behaviour
                        // that currently owns movement.
                        if (!AmbientHoldsHerdServer() && !ListenOwnsMovementServer() &&
                            !LivelinessOwnsMovementServer())
                        {
                            TickHerdServer();
                        }
                        break;
                    case StateCharge:  TickChargeIntervalServer(); break;
                    case StateRecover: TickRecoverServer(); break;
                }
                // The base interval is reached only with a usable agent and no stun. States not
                // listed in the switch, such as Dead, fall through to it.
                base.DoAIInterval();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] DoAIInterval failed: {exception}");
            }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            try
            {
                // The base hit runs on every peer, while damage and reactions below are applied
                // only by the server.
                base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
                if (!IsServer || base.isEnemyDead) return;

                // Every hit costs at least 1 HP, so a force of 0 still deals 1. For example, a
                // force of 3 takes 8 HP down to 5.
                base.enemyHP -= Mathf.Max(1, force);
                if (_herd != null && _herd.Migrating) EndMigrationServer(_herd, "hit");
                if (_reaction == Reaction.Curious)
                    EndReactionServer(false, "hit");
                // A hit from an ordinary outside player records a grudge and sends the herd
                // fleeing from that player's position.
                if (playerWhoHit != null && IsOrdinaryOutsidePlayer(playerWhoHit))
                {
                    SetGrudgeServer(playerWhoHit);
                    StartHerdFleeServer(playerWhoHit.transform.position, FleeCause.HitMate,
                        null, playerWhoHit, false);
                }
                // On a lethal hit with no player to blame, the herd first flees from the nearest
                // damage threat. The owner client then performs the kill.
                if (base.enemyHP <= 0)
                {
                    if (playerWhoHit == null)
                    {
                        var damageThreat = FindDamageThreatServer(
                            out var damageThreatPoint);
                        StartHerdFleeServer(damageThreatPoint, FleeCause.Damage, damageThreat,
                            null, false);
                    }
                    base.KillEnemyOnOwnerClient();
                    return;
                }
                // A non-lethal hit with no player starts a herd flight only when a flight may
                // begin. Its final argument is true here and false on the lethal path.
                if (playerWhoHit == null && CanStartFleeServer())
                {
                    var damageThreat = FindDamageThreatServer(out var damageThreatPoint);
                    StartHerdFleeServer(damageThreatPoint, FleeCause.Damage, damageThreat,
                        null, true);
                }
                // A bull that is down defers its reaction, and the rest of the hit handling is
                // skipped.
                if (DeferHitWhileDownServer(
                    playerWhoHit,
                    playerWhoHit != null ? "hit by a player" : "hit"))
                {
                    return;
                }
                // A valid ram target that can be alerted on starts an alert. Any other hit only
                // plays a flinch on clients.
                if (playerWhoHit != null && CanStartAlert() && IsValidRamTarget(playerWhoHit))
                {
                    BeginAlertServer(playerWhoHit);
                }
                else
                {
                    HitFlinchClientRpc();
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] HitEnemy failed: {exception}");
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // The base call can leave the enemy alive. In that case nothing below runs.
            if (!base.isEnemyDead) return;
            try
            {
                PresentDeath();
                if (IsServer)
                {
                    // The server clears targeting, movement and follow-up charge flags before
                    // entering the Dead state and leaving the herd.
                    targetPlayer = null;
                    _moving = false;
                    _grudgeFollowUpCharge = false;
                    ResetLivelinessServer();
                    SetStateServer(StateDead);
                    LeaveHerdServer();
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[BeetleBullAI] KillEnemy failed: {exception}");
            }
        }

        private void StartServer()
        {
            // The upper and lower 32 bits of the network id are mixed with the instance id, using
            // multiplier 397. Unchecked wraps any overflow instead of throwing.
            var uniqueId = unchecked(
                (int)base.NetworkObjectId * 397 ^
                (int)(base.NetworkObjectId >> 32)) * 397 ^
                base.GetInstanceID();
            // XORing in TickCount gives each bull its own generator, and the same bull gets a
            // different sequence on another run.
            _bullRng = new System.Random(
                unchecked(uniqueId * 397) ^
                Environment.TickCount);

            var round = StartOfRound.Instance;
            _hasShipPosition = round != null && round.elevatorTransform != null;
            if (_hasShipPosition) _shipPosition = round.elevatorTransform.position;
            _mainEntrancePosition = RoundManager.FindMainEntrancePosition(false, true);
            // A zero vector from FindMainEntrancePosition counts as no main entrance.
            _hasMainEntrance = _mainEntrancePosition != Vector3.zero;

            var enemies = LayerMask.NameToLayer("Enemies");
            // The ram mask covers players plus the Enemies layer. With no round and no Enemies
            // layer it falls back to 8 | 1 << 19.
            _ramMask = (round != null ? round.playersMask : 8) |
                (1 << (enemies >= 0 ? enemies : 19));
            // The clearance masks are built here because the probes and point checks read them.
            StartClearanceServer();
            ConfigureAgentMotion(MotionTier.Walk);

            StartLivelinessServer();

            // An empty herd registry means no bull is active, so static player-motion data left
            // over from before is cleared before the first herd is founded.
            if (Herds.Count == 0) BeetleBullPlayerMotion.Clear();
            FoundHerdServer();
            ApplyAvoidancePriorityServer();
        }

        private static int Health => Mathf.Max(1, Plugin.ModConfig?.Health.Value ?? 8);
        private static float WalkSpeed => Mathf.Max(0.1f,
            Plugin.ModConfig?.WalkSpeed.Value ?? 1.41f);
        private static float ChargeSpeed => Mathf.Max(0.1f,
            Plugin.ModConfig?.ChargeSpeed.Value ?? 7.0f);
        /// <summary>
        /// TrotSpeed defaults to 3.5 when unconfigured; every speed is floored at 0.1.
        /// </summary>
        private static float TrotSpeed => Mathf.Max(0.1f,
            Plugin.ModConfig?.TrotSpeed.Value ?? 3.5f);
        private static bool TurnInPlace => Plugin.ModConfig?.TurnInPlace.Value ?? true;
        private static bool DebugLogsEnabled => Plugin.ModConfig != null &&
            Plugin.ModConfig.DebugLogs.Value;
        private static int RamDamage => Mathf.Max(0, Plugin.ModConfig?.RamDamage.Value ?? 35);
        private static float RamLaunchForce => Mathf.Max(0f,
            Plugin.ModConfig?.RamLaunchForce.Value ?? 32.0f);
        private static float ChargeMaxSeconds => Mathf.Max(0.5f,
            Plugin.ModConfig?.ChargeMaxSeconds.Value ?? 4.0f);
        private static float CalmAfterSeconds => Mathf.Max(0f,
            Plugin.ModConfig?.CalmAfterSeconds.Value ?? 10f);
        private static float NightSpacing => Mathf.Max(1f,
            Plugin.ModConfig?.NightSpacing.Value ?? 4f);
        private static float FollowDistanceMin => Mathf.Max(1f,
            Plugin.ModConfig?.FollowDistanceMin.Value ?? 3f);
        /// <summary>
        /// The maximum is floored at the minimum, so a configured max of 3 with a min of 5 gives 5.
        /// </summary>
        private static float FollowDistanceMax => Mathf.Max(FollowDistanceMin,
            Plugin.ModConfig?.FollowDistanceMax.Value ?? 8f);
        private static float GrazeNoiseRange => Mathf.Max(0f,
            Plugin.ModConfig?.GrazeNoiseRange.Value ?? 18f);
        private static float GrazeNoiseLoudness => Mathf.Clamp01(
            Plugin.ModConfig?.GrazeNoiseLoudness.Value ?? 0.6f);
        private static float MeetRadius => Mathf.Max(5f,
            Plugin.ModConfig?.MeetRadius.Value ?? 25f);
        private static float SeekCompanyRange => Mathf.Max(0f,
            Plugin.ModConfig?.SeekCompanyRange.Value ?? 120f);
        private static float SeekCompanyChance => Mathf.Clamp01(
            Plugin.ModConfig?.SeekCompanyChance.Value ?? 0.5f);
        private static float MigrationMinutesMin => Mathf.Max(1f,
            Plugin.ModConfig?.MigrationMinutesMin.Value ?? 3f);
        private static float MigrationMinutesMax => Mathf.Max(MigrationMinutesMin,
            Plugin.ModConfig?.MigrationMinutesMax.Value ?? 6f);

        private static void Dbg(string message)
        {
            // The message string is built before this check. Callers with costly messages test
            // DebugLogsEnabled themselves.
            if (DebugLogsEnabled) Plugin.Log?.LogInfo("[BeetleBullAI] " + message);
        }
    }
}
