/*
 * Runs this enemy's server-side behaviour state machine, the lifecycle hooks around it, and the
 * per-side dead-body pins. Each AI interval, DoAIInterval updates agitation, does nothing more
 * while an action routine runs, builds a ModerSenses snapshot through Sense, lets a sheltered
 * quarry or a mood roll override its mood fields, and may rewrite it for a close attack.
 * ModerMoodLogic.Next then picks the state: a change goes through EnterState (LeaveStateServer,
 * then BeginStateServer), while no change runs Maintain. _senseTarget is shared state, cleared and
 * refilled by Sense and its helpers, then read by EnterState and Maintain. The pin helpers keep
 * two local body attachments in step with the networked PinnedBodiesMask and per-side pinned
 * player slots.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using ObnoTec.Shared;
using DalteBex.World;

namespace DalteBex.AI
{
    public sealed partial class ModerAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// True when either side, 0 or 1, has its bit set in the pin mask and records playerIndex
        /// as its pinned player. The mask is read once, so both sides are checked against the same
        /// value.
        /// </summary>
        private bool IsPinnedSlot(int playerIndex)
        {
            int mask = PinnedBodiesMask.Value;
            for (int side = 0; side <= 1; side++)
            {
                if (ModerMoodLogic.IsPinned(mask, side) && PinnedPlayer(side) == playerIndex)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Clears one side's bit in the networked mask and resets its pinned player to -1. On
        /// clients it returns without changing anything, so a client's local view only changes once
        /// the server's values arrive.
        /// </summary>
        private void ServerClearPin(int side)
        {
            if (!IsServer)
                return;

            PinnedBodiesMask.Value = ModerMoodLogic.WithoutPin(PinnedBodiesMask.Value, side);
            SetPinnedPlayer(side, -1);
        }

        /// <summary>
        /// For each side, derives the networked slot, which is -1 when the side's bit is clear, and
        /// compares it with the locally cached _pinSlot. A change detaches any old body and opens a
        /// fresh attach window. An attached body is then checked to confirm it still hangs from
        /// this side's socket. An unattached, still-open side tries to attach until its deadline
        /// passes, then gives up and clears the pin.
        /// </summary>
        private void ReconcilePins()
        {
            int mask = PinnedBodiesMask.Value;
            for (int side = 0; side <= 1; side++)
            {
                int slot = ModerMoodLogic.IsPinned(mask, side) ? PinnedPlayer(side) : -1;
                if (slot != _pinSlot[side])
                {
                    DetachPin(side);
                    _pinSlot[side] = slot;
                    // A side with no pinned player starts closed, so no attach attempts are made
                    // for it.
                    _pinClosed[side] = slot < 0;
                    // The attach window restarts on every slot change. With Time.time at 10 and a
                    // window of W seconds, attempts continue until 10 + W.
                    _pinDeadline[side] = UnityEngine.Time.time + PinAttachWindowSeconds;
                }

                if (slot < 0)
                    continue;
                if (_pinAttached[side])
                {
                    DeadBodyInfo live = _pinBody[side];
                    // The pin is dropped when the body is gone, is deactivated, or now hangs from
                    // a different transform than the one this side attached it to.
                    if (live == null || live.deactivated || !ReferenceEquals(live.attachedTo, _pinSocket[side]))
                    {
                        _pinAttached[side] = false;
                        _pinBody[side] = null;
                        _pinSocket[side] = null;
                        _pinClosed[side] = true;
                        ServerClearPin(side);
                    }
                    continue;
                }

                // A closed side is not retried until the networked slot changes again.
                if (_pinClosed[side])
                    continue;
                PlayerControllerB player = VictimRpc.FromSlot(slot);
                Transform socket = PinSocket(side);
                // Attachment needs both the socket and a ready body. A missing socket is treated
                // like an unready body and only ends the attempts at the deadline.
                if (socket != null && IsAttachable(player))
                    AttachPin(side, player.deadBody, socket);
                else if (UnityEngine.Time.time >= _pinDeadline[side])
                {
                    _pinClosed[side] = true;
                    ServerClearPin(side);
                }
            }
        }

        /// <summary>
        /// A body qualifies only for a dead player, when it exists, is active and not deactivated,
        /// hangs from nothing yet, and has a non-null limb at DeadBodyLimbIndex. That means
        /// bodyParts.Length must be greater than the index.
        /// </summary>
        private static bool IsAttachable(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerDead)
                return false;

            DeadBodyInfo body = player.deadBody;
            return body != null
                && !body.deactivated
                && body.gameObject.activeSelf
                && body.attachedTo == null
                && body.bodyParts != null
                && body.bodyParts.Length > DeadBodyLimbIndex
                && body.bodyParts[DeadBodyLimbIndex] != null;
        }

        /// <summary>
        /// Hangs the body by its DeadBodyLimbIndex limb from the socket, pins it to the socket's
        /// position exactly, and stops players from grabbing it back. Body and socket are recorded
        /// so DetachPin and ReconcilePins can later confirm the attachment is still this side's.
        /// </summary>
        private void AttachPin(int side, DeadBodyInfo body, Transform socket)
        {
            body.attachedLimb = body.bodyParts[DeadBodyLimbIndex];
            body.attachedTo = socket;
            body.matchPositionExactly = true;
            body.canBeGrabbedBackByPlayers = false;
            _pinBody[side] = body;
            _pinSocket[side] = socket;
            _pinAttached[side] = true;
        }

        private void DetachPin(int side)
        {
            DeadBodyInfo body = _pinBody[side];
            // The body is unhooked only if it still hangs from this side's socket, so a body moved
            // elsewhere in the meantime keeps its new attachment.
            if (_pinAttached[side] && body != null && ReferenceEquals(body.attachedTo, _pinSocket[side]))
            {
                body.attachedTo = null;
                body.attachedLimb = null;
                body.matchPositionExactly = false;
            }

            // The side's cached references are cleared whether or not the body was unhooked.
            _pinBody[side] = null;
            _pinSocket[side] = null;
            _pinAttached[side] = false;
        }

        /// <summary>
        /// Detaches both sides, caches slot -1 and marks them closed. If the networked mask still
        /// names a player, the next ReconcilePins sees a slot change and opens a new attach window.
        /// </summary>
        private void DetachAllPins()
        {
            for (int side = 0; side <= 1; side++)
            {
                DetachPin(side);
                _pinSlot[side] = -1;
                _pinClosed[side] = true;
            }
        }

        /// <summary>
        /// EnterState switches the base behaviour with (int)next, so this cast reads back the same
        /// enum value.
        /// </summary>
        private ModerState State => (ModerState)currentBehaviourStateIndex;
        /// <summary>
        /// May be null. Start, DoAIInterval, HitEnemy and RollMood check for that before using it.
        /// </summary>
        private static ModerConfig Config => Plugin.ModerConfig;
        private static bool Verbose => Plugin.ModerConfig != null && Plugin.ModerConfig.VerboseLogging.Value;
        /// <summary>
        /// Builds a new value from the current config on every read, so config edits apply from the
        /// next use. It dereferences Config without a null check; DoAIInterval returns earlier when
        /// Config is null.
        /// </summary>
        private ModerTuning Tuning => new ModerTuning(
            Config.ChargeMinRange.Value, Config.ChargeMaxRange.Value,
            Config.StareFleeChance.Value, Config.CloseAttackRange.Value,
            Config.StareChargeRange.Value);

        /// <summary>
        /// Falls back in order: the single eye transform, the midpoint of both eyes, then a point
        /// FallbackEyeHeight above the root. Example: eyes at (0, 2, 0) and (0.4, 2, 0) give (0.2,
        /// 2, 0).
        /// </summary>
        private Vector3 EyePosition
        {
            get
            {
                if (eye != null) return eye.position;
                if (eyeL != null && eyeR != null) return (eyeL.position + eyeR.position) * 0.5f;
                return transform.position + Vector3.up * FallbackEyeHeight;
            }
        }

        /// <summary>
        /// The point used for players' line-of-sight checks against this enemy, preferring
        /// scanPoint when present.
        /// </summary>
        private Vector3 LookedAtPoint => scanPoint != null ? scanPoint.position : EyePosition;

        /// <summary>
        /// Runs on every peer. Only the server sets the territory anchor, starts the director,
        /// rolls a mood and enters Wander. Any exception is logged instead of propagating.
        /// </summary>
        public override void Start()
        {
            try
            {
                base.Start();
                if (animator == null) animator = creatureAnimator;
                // A configured health of 0 or below still yields 1 HP.
                if (Config != null) enemyHP = Mathf.Max(1, Config.Health.Value);
                _audioRouted = RouteAudio();
                EnsureAnimatorParametersCached();
                ApplyEyeEmission();
                InstallThreatColliders();
                if (GetComponent<ModerHypnosisController>() == null) gameObject.AddComponent<ModerHypnosisController>();
                if (animEvents == null)
                    Plugin.Log?.LogWarning("[ModerAI] No ModerAnimEvents relay is wired; every action falls back to its clip timer.");

                // Seeds the no-target timer, so the first "no target" roll counts from spawn
                // instead of from time 0.
                _lastTargetTime = Time.time;
                if (IsServer)
                {
                    _territoryAnchor = transform.position;
                    InitializeDirectorServer();
                    RollMood("spawn");
                    // Wander is passed as its own previous state; since that is not Flee, no roll
                    // is marked pending at spawn.
                    BeginStateServer(ModerState.Wander, ModerState.Wander, null);
                }
                if (Verbose)
                    Plugin.Log?.LogInfo($"[ModerAI] Spawned #{thisEnemyIndex} at {transform.position}, HP {enemyHP}, mood {(ModerMood)Mood.Value}.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ModerAI] Start failed: {e}");
            }
        }

        /// <summary>
        /// Subscribes to held-player changes, then applies the current value as a change from -1,
        /// so a peer joining mid-hold shows the held player at once. Non-server peers also apply
        /// the spawn snapshot.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            EnsureAnimatorParametersCached();
            HeldPlayerIndex.OnValueChanged += OnHeldPlayerIndexChanged;
            ApplyHeldPlayerIndexLocal(-1, HeldPlayerIndex.Value);
            if (!IsServer)
                ApplySpawnSnapshot();
        }

        public override void OnNetworkDespawn()
        {
            StopActionRoutine();
            // Removes the handler added in OnNetworkSpawn.
            HeldPlayerIndex.OnValueChanged -= OnHeldPlayerIndexChanged;
            _walkBackActive = false;
            _walkBackFacePlayer = null;
            // Restores agent rotation, which walk-back turns off.
            if (agent != null) agent.updateRotation = true;
            ClearLocalPresentation();
            ResetSiegeState();
            base.OnNetworkDespawn();
        }

        /// <summary>
        /// Performs the same local cleanup as despawn, plus destroying the eye materials.
        /// </summary>
        public override void OnDestroy()
        {
            StopActionRoutine();
            _walkBackActive = false;
            _walkBackFacePlayer = null;
            if (agent != null) agent.updateRotation = true;
            ClearLocalPresentation();
            DestroyEyeMaterials();
            ResetSiegeState();
            base.OnDestroy();
        }

        /// <summary>
        /// Runs every frame on every peer. Ownership is ensured before base.Update, presentation
        /// and the look-insanity tick run everywhere, and server logic runs only while spawned and
        /// alive.
        /// </summary>
        public override void Update()
        {
            try
            {
                _ownership.Ensure(this, Plugin.Log);

                base.Update();
                UpdatePresentation();
                VisibleThreatInsanity.Tick(this, LookedAtPoint, Time.deltaTime);
                if (IsServer && IsSpawned && !isEnemyDead)
                    UpdateServer();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ModerAI] Update failed: {e}");
            }
        }

        /// <summary>
        /// Server-only decision tick. It returns early without a config, when everyone is dead, or
        /// when the enemy is dead or unspawned.
        /// </summary>
        public override void DoAIInterval()
        {
            try
            {
                base.DoAIInterval();
                if (!IsServer || !IsSpawned || isEnemyDead || Config == null
                    || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                {
                    return;
                }

                float now = Time.time;
                // The first interval has no previous timestamp, so AIIntervalTime stands in.
                // Otherwise it is the real gap, for example 12.2 - 12.0 = 0.2.
                float elapsed = _lastIntervalTime > 0f ? now - _lastIntervalTime : AIIntervalTime;
                _lastIntervalTime = now;

                // Agitation is updated before the action-routine check, so it keeps changing while
                // an action plays.
                UpdateAgitationServer(elapsed, now);
                // While an action routine runs, no sensing, roll or transition happens.
                if (_actionRoutine != null)
                    return;
                ModerState before = State;
                PollScrapOfferingsServer(before, now);
                ModerSenses senses = Sense(before, elapsed, now);
                if (senses.HasTarget)
                    _lastTargetTime = now;

                ModerState next;
                // When StepQuarry holds, the senses are forced to a sheltered quarry in Siege mood
                // and no mood roll happens this interval.
                if (StepQuarry(before, now))
                {
                    _senseTarget = VictimRpc.FromSlot(_quarry.Slot);
                    senses.QuarrySheltered = true;
                    senses.Mood = ModerMood.Siege;
                    senses.RollPending = false;
                }
                else
                {
                    float cooldown = Config.MoodCooldownSeconds.Value;
                    // With the director active, a roll pending and agitation under 60, the
                    // cooldown becomes the smaller of the configured value and CallMinSeconds.
                    if (DynamicDirectorActive && _rollPending && _agitation < 60f)
                        cooldown = Mathf.Min(cooldown, CallMinSeconds);
                    if (ModerMoodLogic.ShouldRollMood(before, now - _lastRollTime, now - _lastTargetTime, _rollPending, cooldown))
                    {
                        // A pending roll, set when Flee ended into Wander, is logged as "flee
                        // ended"; any other roll is logged as "no target".
                        RollMood(_rollPending ? "flee ended" : "no target");
                        // Refreshes the snapshot so Next sees the mood just rolled.
                        senses.Mood = (ModerMood)Mood.Value;
                        senses.RollPending = false;
                    }
                }

                ModerTuning tuning = Tuning;
                // A close attack rewrites the snapshot before Next runs, so Next decides on the
                // close target.
                if (ModerMoodLogic.ShouldCloseAttack(before, senses, tuning))
                    PrepareCloseAttack(before, ref senses, now);

                next = ModerMoodLogic.Next(before, senses, tuning);
                // Maintain runs only when the state is unchanged; a new state gets its setup from
                // BeginStateServer instead.
                if (next != before)
                    EnterState(next);
                else
                    Maintain(before, elapsed, now);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ModerAI] DoAIInterval failed: {e}");
            }
        }

        /// <summary>
        /// Runs on every peer that receives the hit.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (isEnemyDead) return;

            // A missing config counts as invulnerable.
            bool invulnerable = Config == null || Config.Invulnerable.Value;
            // Only hits that name no player are passed to NoteEnemyHit.
            if (playerWhoHit == null) NoteEnemyHit(force, invulnerable);

            // Flinch and provocation apply on the server even when the enemy is invulnerable.
            if (IsServer)
            {
                TryFlinch(playerWhoHit);
                OnProvokedByHitServer(playerWhoHit);
            }

            if (invulnerable) return;

            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            PlayHurtAudioLocal();
            // Every hit removes at least 1 HP, even with force 0.
            enemyHP -= Mathf.Max(1, force);
            if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Hit for {force}; HP now {enemyHP}.");
            // Only the owner starts the kill, so each death is started from a single client.
            if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
        }

        public override void KillEnemy(bool destroy = false)
        {
            try
            {
                if (isEnemyDead) return;
                // Returns without effect unless ModerThreatLogic says this kill applies to the
                // destroy flag and this enemy type.
                if (!ModerThreatLogic.KillTakesEffect(destroy, enemyType.canBeDestroyed, enemyType.canDie)) return;

                StopActionRoutine();
                ResetSiegeState();
                if (IsServer)
                {
                    CancelPatrol();
                    StopWalkBackServer();
                    ClearHypnosisServer();
                    // Networked values are written only while spawned.
                    if (IsSpawned)
                    {
                        _bluffCharging.Value = false;
                        HeldPlayerIndex.Value = -1;
                        ClearActionServer();
                    }
                    _quarry = ModerQuarry.None;
                    _nextSiegeTime = 0f;
                }

                ReleaseHeldLocal(HeldPlayerIndex.Value);
                EndDoorRipLocal(false, false);
                base.KillEnemy(destroy);
                // The antler triggers and torso hitbox are switched off after the base kill.
                SetColliderEnabled(antlerTriggerL, false);
                SetColliderEnabled(antlerTriggerR, false);
                SetColliderEnabled(torsoHitbox, false);
                PlayDeathAudioLocal();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ModerAI] KillEnemy failed: {e}");
            }
        }

        /// <summary>
        /// Builds the per-interval snapshot. Mood, roll, idle, director and agitation fields come
        /// first, then _senseTarget is cleared and the close target is found. The state-specific
        /// branch follows, and ship routing runs last so it reads the final _senseTarget.
        /// </summary>
        private ModerSenses Sense(ModerState state, float elapsed, float now)
        {
            var senses = new ModerSenses
            {
                Mood = (ModerMood)Mood.Value,
                RollPending = _rollPending,
                Idle = IdleActivity,
                DynamicDirector = DynamicDirectorActive,
                Agitation = _agitation,
            };
            _senseTarget = null;
            SenseCloseTarget(ref senses, now);

            switch (state)
            {
                case ModerState.Wander:
                {
                    // The flag is true only when the director is active and agitation is below 80.
                    PlayerControllerB sighted = FindVisiblePlayer(DynamicDirectorActive && _agitation < 80f);
                    _senseTarget = sighted;
                    senses.HasTarget = sighted != null;
                    senses.TargetVisible = sighted != null;
                    break;
                }

                case ModerState.Stalk:
                {
                    _stalkNearest = FindNearestPlayer(out float distance);
                    senses.HasTarget = _stalkNearest != null;
                    senses.NearestPlayerDistance = distance;
                    // Approach is judged against the sample stored on the previous interval.
                    senses.NearestApproaching = TrackApproach(_stalkNearest, distance, now);
                    senses.NearestLooking = _stalkNearest != null
                        && _stalkNearest.HasLineOfSightToPosition(LookedAtPoint, 15f, LookRange);
                    senses.LookedAtSeconds = UpdateLookedAt(elapsed);
                    // A player who has been looking at the enemy is preferred over the nearest
                    // one.
                    _senseTarget = _looker != null ? _looker : _stalkNearest;
                    break;
                }

                case ModerState.Stare:
                    // In doorway mode a target counts as present even when targetPlayer is not
                    // targetable.
                    senses.HasTarget = _siegeDoorway || IsTargetable(targetPlayer);
                    senses.StareStage = _stareStage;
                    senses.StareReared = _stareStage >= ModerStareStage.Rising;
                    senses.StareHoldDone = _stareStage == ModerStareStage.Done;
                    senses.StareRoll = _stareRoll;
                    senses.StareBrokenCleanly = _stareBrokenCleanly;
                    if (_stareStage == ModerStareStage.Approach)
                        senses.StareApproachFailed = StareApproachFailed(now);

                    if (_siegeDoorway)
                    {
                        senses.ShipEntryEnded = ShipEntryEnded(now);
                        PlayerControllerB standing = ShipQuarry();
                        // The ship quarry counts as reachable only after the stare hold is done
                        // and before ship entry has ended.
                        senses.ShipQuarryReachable = senses.StareHoldDone && !senses.ShipEntryEnded && CanEnterShipTo(standing);
                        // Otherwise falls back to any player within 3 of the door, who is then
                        // reported as in reach.
                        _senseTarget = senses.ShipQuarryReachable ? standing : FindPlayerAtDoor(3f);
                        senses.PlayerInReach = !senses.ShipQuarryReachable && _senseTarget != null;
                    }
                    else
                    {
                        _senseTarget = targetPlayer;
                        if (senses.HasTarget)
                        {
                            senses.TargetDistance = Vector3.Distance(transform.position, targetPlayer.transform.position);
                            senses.ChargeLineClear = ChargeLineClear(targetPlayer);
                        }
                    }
                    break;

                case ModerState.Chase:
                    SenseChase(ref senses, now);
                    break;

                case ModerState.Charge:
                {
                    senses.BluffCharge = _bluffCharging.Value;
                    // A bluff charge brakes once, within 7 flat units of the target. It halts and
                    // tells clients, and the braked flag then ends the charge.
                    if (senses.BluffCharge && !_bluffBraked && targetPlayer != null
                        && FlatDistance(transform.position, targetPlayer.transform.position) <= 7f)
                    {
                        _bluffBraked = true;
                        Halt();
                        if (IsSpawned) BluffBrakeClientRpc();
                    }

                    // The charge ends once braked. After a hit it ends at the timer; before a hit
                    // it ends within 2 of the end point or at the deadline.
                    senses.ChargeEnded = _bluffBraked || (_chargeHit
                        ? now >= _chargeHitTime + Seconds(36)
                        : FlatDistance(transform.position, _chargeEnd) <= 2f || now >= _chargeDeadline);
                    if (senses.ChargeEnded)
                    {
                        _senseTarget = FollowUpTarget();
                        senses.HasTarget = _senseTarget != null;
                    }
                    else
                    {
                        senses.HasTarget = true;
                        _senseTarget = targetPlayer;
                    }
                    break;
                }

                case ModerState.Grab:
                    senses.ActionDone = _actionDone;
                    senses.Threw = _threw;
                    senses.ThrowRoll = _throwRoll;
                    senses.NonLethalGrab = _nonLethalGrab;
                    if (_actionDone)
                    {
                        _senseTarget = FollowUpTarget();
                        senses.HasTarget = _senseTarget != null;
                    }
                    break;

                case ModerState.Siege:
                    SenseSiege(ref senses, now);
                    break;

                case ModerState.Flee:
                    if (_walkBackActive)
                    {
                        // A walk-back ends at its time limit, within 6 of the destination, or when
                        // the player to face is gone or no longer targetable.
                        senses.FleeArrived = now >= _walkBackUntil
                            || FlatDistance(transform.position, _fleeDestination) <= 6f
                            || _walkBackFacePlayer == null
                            || !IsTargetable(_walkBackFacePlayer);
                    }
                    else
                    {
                        // While leaving the ship only the deadline ends the flee; distance to the
                        // destination does not.
                        senses.FleeArrived = now >= _fleeDeadline
                            || (!_shipExiting && FlatDistance(transform.position, _fleeDestination) <= 6f);
                    }
                    break;
            }

            SenseShipRouting(ref senses, state, now);
            return senses;
        }

        /// <summary>
        /// The doorway counts as blocked only when the target is in the ship room, no ship
        /// encounter is already under way, and the siege gate refuses a new one.
        /// </summary>
        private void SenseShipRouting(ref ModerSenses s, ModerState state, float now)
        {
            s.TargetInShipRoom = _senseTarget != null && _senseTarget.isInHangarShipRoom;
            s.ShipEncounterActive = state == ModerState.Siege || _siegeDoorway || _shipPursuing;
            s.ShipDoorwayBlocked = s.TargetInShipRoom
                && !s.ShipEncounterActive
                && !ModerMoodLogic.CanStartShipEncounter(SiegeGate(now));
        }

        /// <summary>
        /// Picks the nearest player within CloseAttackRange that ModerMoodLogic accepts as a
        /// close-attack candidate.
        /// </summary>
        private void SenseCloseTarget(ref ModerSenses s, float now)
        {
            _closeTarget = null;
            float range = Config.CloseAttackRange.Value;
            // A range of zero, below zero or NaN turns close attacks off, because !(range > 0) is
            // true for NaN.
            if (!(range > 0f))
                return;

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round.allPlayerScripts;
            bool doorsClosed = round.hangarDoorsClosed;
            Vector3 position = transform.position;
            float closest = float.MaxValue;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null)
                    continue;

                float distance = FlatDistance(player.transform.position, position);
                // closest only shrinks for accepted candidates, so a rejected nearer player does
                // not hide a farther candidate. Example: with range 3, players at 1.8 (rejected)
                // and 2.5 (accepted) give 2.5.
                if (distance > range || distance >= closest)
                    continue;

                bool targetable = IsTargetable(player);
                bool visible = targetable && HasLineOfSight(player);
                if (ModerMoodLogic.IsCloseAttackCandidate(targetable, visible, player.isInHangarShipRoom, doorsClosed, distance, range))
                {
                    _closeTarget = player;
                    closest = distance;
                }
            }

            s.CloseTargetPresent = _closeTarget != null;
            // The distance is 0 when there is no close target.
            s.CloseTargetDistance = s.CloseTargetPresent ? closest : 0f;
            s.CloseTargetAppeased = _closeTarget != null && IsPlayerAppeased(_closeTarget, now);
            s.CloseTargetAggressive = _closeTarget != null && IsPlayerCrowdingAggressively(_closeTarget, closest);
        }

        /// <summary>
        /// Compares the stored previous position of the same player, measured from the enemy's
        /// current position, with this interval's distance over the time since that sample. It then
        /// stores this interval's sample. A different or new player never counts as approaching on
        /// its first sample.
        /// </summary>
        private bool TrackApproach(PlayerControllerB nearest, float distance, float now)
        {
            ModerPlayer player = PlayerRef(nearest);
            bool approaching = player.IsSame(_approachPlayer)
                && ModerMoodLogic.IsApproaching(FlatDistance(_approachPosition, transform.position), distance, now - _approachTime);
            _approachPlayer = player;
            _approachPosition = nearest != null ? nearest.transform.position : Vector3.zero;
            _approachTime = now;
            return approaching;
        }

        /// <summary>
        /// Needs _closeTarget to be non-null, which the ShouldCloseAttack check before the call is
        /// expected to guarantee. It makes the snapshot describe a visible close target and reruns
        /// ship routing for it.
        /// </summary>
        private void PrepareCloseAttack(ModerState state, ref ModerSenses s, float now)
        {
            PlayerControllerB close = _closeTarget;
            _senseTarget = close;
            s.HasTarget = true;
            s.TargetVisible = true;
            s.TargetDistance = Vector3.Distance(transform.position, close.transform.position);
            s.SecondsSinceTargetSeen = 0f;
            SenseShipRouting(ref s, state, now);
            ModerStareStage stage = _stareStage;

            // A stare stage with a clip still playing has that clip cancelled on clients, and the
            // stage is marked Done so Next is free to leave Stare.
            if (state == ModerState.Stare && ModerMoodLogic.StareClipCancelNeeded(stage))
            {
                if (IsSpawned)
                {
                    if (ModerMoodLogic.StareHoldInterruptNeeded(stage))
                        EndStareHoldClientRpc();
                    CancelActionClientRpc();
                }
                ClearActionServer();
                _stareStage = ModerStareStage.Done;
                s.StareStage = ModerStareStage.Done;
                s.StareReared = true;
                s.StareHoldDone = true;
            }

            if (Verbose)
                Plugin.Log?.LogInfo($"[ModerAI] CloseAttack: {s.Mood}/{state}{(state == ModerState.Stare ? "/" + stage : state == ModerState.Wander || state == ModerState.Stalk ? "/" + s.Idle : string.Empty)} -> Chase {PlayerName(close)} {s.CloseTargetDistance:0.0} m");
        }

        /// <summary>
        /// During ship pursuit only the ship quarry is tracked. Entry ends on timeout or when the
        /// ship can no longer be entered, and reach means within 3 with line of sight.
        /// </summary>
        private void SenseChase(ref ModerSenses s, float now)
        {
            if (_shipPursuing)
            {
                _senseTarget = ShipQuarry();
                s.ShipEntryEnded = ShipEntryEnded(now) || !CanEnterShipTo(_senseTarget);
                s.HasTarget = !s.ShipEntryEnded;
                if (s.HasTarget)
                {
                    s.TargetDistance = Vector3.Distance(transform.position, _senseTarget.transform.position);
                    s.PlayerInReach = s.TargetDistance <= 3f && HasLineOfSight(_senseTarget);
                }
                return;
            }

            PlayerControllerB target = IsTargetable(targetPlayer) ? targetPlayer : null;
            // While the quarry's player is the occupant and still sheltered, no other visible
            // player is picked up as a replacement.
            bool onQuarry = _quarry.Player.IsSame(QuarryOccupant())
                && IsSheltered(VictimRpc.FromSlot(_quarry.Slot));
            // The current target is kept when it is within 60 of the eyes and in sight, which
            // refreshes the last-seen time.
            if (target != null && Vector3.Distance(EyePosition, AimPosition(target)) <= 60f && HasLineOfSight(target))
                _lastSeenTime = now;
            else if (!onQuarry)
            {
                PlayerControllerB refind = FindVisiblePlayer();
                if (refind != null)
                {
                    target = refind;
                    _lastSeenTime = now;
                }
            }
            _senseTarget = target;
            s.HasTarget = target != null;
            // Stays at zero only while the target is re-seen each interval; the chase gives up
            // based on this gap.
            s.SecondsSinceTargetSeen = now - _lastSeenTime;
            if (target == null)
                return;
            float targetDistance = Vector3.Distance(transform.position, target.transform.position);
            s.TargetDistance = targetDistance;
            s.PlayerInReach = targetDistance <= 3f && HasLineOfSight(target);
            // Readiness comes from the cooldown set when leaving Charge. The line check is skipped
            // when the charge is not ready.
            s.ChargeReady = now >= _nextChargeTime;
            s.ChargeLineClear = s.ChargeReady && ChargeLineClear(target);
        }

        /// <summary>
        /// Applies ship routing before the switch. Heading to Siege, or toward a player in the ship
        /// without an ongoing pursuit, is blocked when the siege gate refuses. RouteShipTarget may
        /// reroute, and a blocked Siege becomes Flee. Then comes teardown, the quarry update, the
        /// networked index, the base switch and the setup.
        /// </summary>
        private void EnterState(ModerState next)
        {
            ModerState previous = State;
            PlayerControllerB sensedTarget = _senseTarget;
            bool sensedInShip = sensedTarget != null && sensedTarget.isInHangarShipRoom;
            bool pursuing = previous == ModerState.Siege || _siegeDoorway || _shipPursuing;
            bool blocked = (next == ModerState.Siege || (sensedInShip && !pursuing))
                && !ModerMoodLogic.CanStartShipEncounter(SiegeGate(Time.time));
            next = ModerMoodLogic.RouteShipTarget(next, sensedInShip, pursuing, blocked);
            if (next == ModerState.Siege && blocked)
                next = ModerState.Flee;
            if (next == ModerState.Siege)
            {
                _siegeFromQuarryHandover = _quarry.Slot >= 0 && IsSheltered(VictimRpc.FromSlot(_quarry.Slot));
                RememberShipQuarry(sensedTarget);
                // Entering Siege sets the mood directly and resets the roll timer, so no roll
                // replaces it straight away.
                Mood.Value = (int)ModerMood.Siege;
                _lastRollTime = Time.time;
                _rollPending = false;
            }
            LeaveStateServer(previous, next);
            _quarry = ModerMoodLogic.QuarryOnEnter(_quarry, previous, next, (ModerMood)Mood.Value, PlayerRef(sensedTarget), _thrown, Time.time);
            if (Verbose)
                Plugin.Log?.LogInfo($"[ModerAI] {previous} -> {next} (mood {(ModerMood)Mood.Value}, target {PlayerName(sensedTarget)}).");
            _behaviourIndex.Value = (int)next;
            SwitchToBehaviourState((int)next);
            BeginStateServer(next, previous, sensedTarget);
        }

        /// <summary>
        /// Clears the facing target, action, walk-back and movement flag for every transition, then
        /// undoes state-specific work.
        /// </summary>
        private void LeaveStateServer(ModerState previous, ModerState next)
        {
            _faceTarget = null;
            ClearActionServer();
            StopWalkBackServer();
            movingTowardsTargetPlayer = false;
            switch (previous)
            {
                case ModerState.Wander:
                case ModerState.Stalk:
                    CancelPatrol();
                    _nudgeTargetItem = null;
                    _nudgeInspecting = false;
                    break;
                case ModerState.Stare:
                    ClearHypnosisServer();
                    _starePreFaceActive = false;
                    _siegeHarassment = false;
                    _lastStareTarget = targetPlayer;
                    if (ModerMoodLogic.StareClipCancelNeeded(_stareStage) && IsSpawned)
                    {
                        if (ModerMoodLogic.StareHoldInterruptNeeded(_stareStage))
                            EndStareHoldClientRpc();
                        // A stare clip still playing is not cancelled when moving into Grab.
                        if (next != ModerState.Grab)
                            CancelActionClientRpc();
                    }
                    break;
                case ModerState.Flee:
                    _shipExiting = false;
                    break;
                case ModerState.Charge:
                    // The charge cooldown starts on leaving Charge; SenseChase reports ChargeReady
                    // only after it.
                    _nextChargeTime = Time.time + ChargeCooldownSeconds;
                    _bluffBraked = false;
                    if (IsSpawned) _bluffCharging.Value = false;
                    if (agent != null) agent.acceleration = DefaultAcceleration;
                    break;
                case ModerState.Siege:
                    ClearHypnosisServer();
                    _siegeHarassment = false;
                    // RollMood treats Siege as ineligible until this time.
                    _nextSiegeTime = Time.time + Config.MoodCooldownSeconds.Value;
                    break;
            }
        }

        private void BeginStateServer(ModerState state, ModerState previous, PlayerControllerB target)
        {
            float now = Time.time;
            switch (state)
            {
                case ModerState.Wander:
                    targetPlayer = null;
                    _shipPursuing = false;
                    _shipExiting = false;
                    _shipQuarry = ModerPlayer.None;
                    _siegeDoorway = false;
                    // Coming from Flee marks a roll pending. That suppresses the Hunt call until
                    // DoAIInterval rolls a new mood.
                    if (previous == ModerState.Flee)
                        _rollPending = true;
                    Move(Config.WalkSpeed.Value, acceleration: DefaultAcceleration);
                    if (Mood.Value == (int)ModerMood.Hunt && !_rollPending)
                        TryCall(true);
                    break;

                case ModerState.Stalk:
                    _lookedAtSeconds = 0f;
                    _looker = null;
                    if (_stalkWatchSeconds.Length > 0)
                        Array.Clear(_stalkWatchSeconds, 0, _stalkWatchSeconds.Length);
                    _approachPlayer = ModerPlayer.None;
                    _nextStalkRepathTime = 0f;
                    Move(Config.ProwlSpeed.Value, acceleration: DefaultAcceleration);
                    TryCall(true);
                    break;

                case ModerState.Stare:
                    BeginStare(previous, target);
                    break;

                case ModerState.Chase:
                    // Sets the last-seen time to now, so a chase does not start with a stale gap.
                    _lastSeenTime = now;
                    BeginShipPursuit(target, now);
                    Move(Config.RunSpeed.Value, acceleration: DefaultAcceleration);
                    ChaseTarget(target);
                    break;

                case ModerState.Charge:
                    BeginCharge(target, now);
                    break;

                case ModerState.Grab:
                    BeginGrab(target);
                    break;

                case ModerState.Siege:
                    BeginSiege(now);
                    break;

                case ModerState.Flee:
                    BeginFlee(previous, now);
                    break;
            }
        }

        /// <summary>
        /// Per-interval upkeep for the unchanged state.
        /// </summary>
        private void Maintain(ModerState state, float elapsed, float now)
        {
            switch (state)
            {
                case ModerState.Wander:
                    MaintainOutdoorScrapMischief(now);
                    // Patrol is skipped while an item is being nudged.
                    if (_nudgeTargetItem == null)
                        MaintainPatrol(now);
                    if (Mood.Value == (int)ModerMood.Hunt && !_rollPending)
                        TryCall(false);
                    break;

                case ModerState.Stalk:
                    MaintainStalk(now);
                    TryCall(false);
                    break;

                case ModerState.Stare:
                    MaintainStare(elapsed, now);
                    break;

                case ModerState.Chase:
                    // Repaths only when sensing chose a player other than the current target.
                    if (_senseTarget != null && !ReferenceEquals(_senseTarget, targetPlayer))
                        ChaseTarget(_senseTarget);
                    break;

                case ModerState.Siege:
                    MaintainSiege();
                    break;

                case ModerState.Flee:
                    // Once the enemy is no longer inside the ship, the flee is started again with
                    // Flee as the previous state.
                    if (_shipExiting && !InsideShip(transform.position, transform.eulerAngles.y))
                    {
                        _shipExiting = false;
                        BeginFlee(ModerState.Flee, now);
                    }
                    break;
            }
        }

        /// <summary>
        /// Picks a mood from the configured weights, current agitation and a random value. Siege is
        /// eligible only when enabled, a player is in the closed ship, and the siege cooldown has
        /// passed. It also resets the roll timer and clears the pending flag.
        /// </summary>
        private void RollMood(string reason)
        {
            ModerConfig config = Config;
            if (config == null) return;
            ModerMoodWeights weights = new ModerMoodWeights(
                config.HuntWeight.Value, config.StalkWeight.Value, config.StareWeight.Value, config.SiegeWeight.Value);
            bool siegeEligible = ModerMoodLogic.SiegeEligible(config.SiegeEnabled.Value, PlayerInsideClosedShip(), Time.time < _nextSiegeTime);
            ModerMood newMood = ModerMoodLogic.PickMoodForAgitation(weights, _agitation, siegeEligible, DynamicDirectorActive, UnityEngine.Random.value);
            Mood.Value = (int)newMood;
            _lastRollTime = Time.time;
            _rollPending = false;
            if (Verbose)
            {
                // Logs when the chosen mood carries no weight, meaning no eligible mood had any.
                bool degenerate = ModerMoodLogic.RollWeight(weights, newMood, siegeEligible) <= 0;
                Plugin.Log?.LogInfo($"[ModerAI] Mood {newMood} ({reason}; agitation {_agitation:0.0}/{ModerMoodLogic.DispositionOf(_agitation)}; siege eligible {siegeEligible}{(degenerate ? "; no eligible mood has weight" : string.Empty)}).");
            }
        }
    }
}
