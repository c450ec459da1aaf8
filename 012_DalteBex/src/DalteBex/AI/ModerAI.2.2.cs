/*
 * Runs Moder's behaviour as a server-side sense, decide and act loop, while every peer shows the
 * replicated result. On each AI interval the server builds a ModerSenses snapshot for the current
 * state with Sense. It then lets an active quarry or a mood re-roll adjust that snapshot, applies
 * the close-attack override, and asks ModerMoodLogic.Next for a state. A change goes through
 * EnterState (leave hook, ship routing, begin hook), and no change goes to Maintain. Every frame,
 * each peer applies presentation and the insanity tick, and reconciles the replicated antler pins
 * (PinnedBodiesMask plus one player index per side) into local dead-body attachments.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace DalteBex.AI;

/// <summary>
/// Moder the Antler Monster: a server-authoritative state machine that
/// replaces the default EnemyAI behaviour. Clients animate and play audio
/// from the replicated state.
/// </summary>
public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Reads the base class's behaviour index as a ModerState; EnterState writes the same (int)next
    /// into both _behaviourIndex and SwitchToBehaviourState, which keeps this cast meaningful.
    /// </summary>
    private ModerState State => (ModerState)currentBehaviourStateIndex;

    /// <summary>
    /// Fetched from the plugin on each access, so it can be null; Start, DoAIInterval, HitEnemy and
    /// RollMood test for that before reading entries.
    /// </summary>
    private static ModerConfig Config => Plugin.ModerConfig;

    /// <summary>
    /// Returns false while the config is absent instead of dereferencing it, so logging checks can
    /// appear anywhere.
    /// </summary>
    private static bool Verbose =>
        Plugin.ModerConfig != null && Plugin.ModerConfig.VerboseLogging.Value;

    /// <summary>
    /// A fresh value is built from the config entries on each access, so edited values take effect
    /// on the next interval; DoAIInterval reads it once into a local and passes that same copy by
    /// in to ShouldCloseAttack and Next.
    /// </summary>
    private ModerTuning Tuning => new ModerTuning(
        Config.ChargeMinRange.Value,
        Config.ChargeMaxRange.Value,
        Config.StareFleeChance.Value,
        Config.CloseAttackRange.Value,
        Config.StareChargeRange.Value);

    /// <summary>
    /// Picks, in order, the dedicated eye transform, else the midpoint of both eyes, else a fixed
    /// height above the root; eyes at (0,2,1) and (0,2,-1) give (0,2,0).
    /// </summary>
    private Vector3 EyePosition
    {
        get
        {
            if (eye != null)
            {
                return eye.position;
            }

            if (eyeL != null && eyeR != null)
            {
                return (eyeL.position + eyeR.position) * 0.5f;
            }

            return transform.position + Vector3.up * FallbackEyeHeight;
        }
    }

    /// <summary>
    /// The point players must see for Moder to count as looked at; both the insanity tick and Stalk
    /// sensing use it, so it falls back to the eye position when no scan point is wired.
    /// </summary>
    private Vector3 LookedAtPoint => scanPoint != null ? scanPoint.position : EyePosition;

    public override void Start()
    {
        try
        {
            base.Start();
            // Falls back to the base class's creatureAnimator when no animator was assigned.
            if (animator == null)
            {
                animator = creatureAnimator;
            }

            if (Config != null)
            {
                // Clamped to at least 1, so a configured 0 or -5 still spawns with 1 HP rather
                // than at the kill threshold HitEnemy checks.
                enemyHP = Mathf.Max(1, Config.Health.Value);
            }

            _audioRouted = RouteAudio();
            ApplyEyeEmission();
            InstallThreatColliders();

            if (animEvents == null)
            {
                // Without the ModerAnimEvents relay every action falls back
                // to its clip timer.
                Plugin.Log?.LogWarning(
                    "[ModerAI] No ModerAnimEvents relay is wired; every action falls back to its clip timer.");
            }

            // Seeds the time of the last target so the no-target span fed to ShouldRollMood counts
            // from spawn rather than from time zero.
            _lastTargetTime = Time.time;

            // Only the server fixes the territory anchor, the first mood and the first state;
            // clients get them through replicated values and ApplySpawnSnapshot.
            if (IsServer)
            {
                _territoryAnchor = transform.position;
                RollMood("spawn");
                // Passing Wander as the previous state means the Wander begin branch leaves
                // _rollPending false, so a Hunt mood can call at once.
                BeginStateServer(ModerState.Wander, ModerState.Wander, null);
            }

            if (Verbose)
            {
                Plugin.Log?.LogInfo(
                    $"[ModerAI] Spawned #{thisEnemyIndex} at {transform.position}, HP {enemyHP}, mood {(ModerMood)Mood.Value}.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ModerAI] Start failed: {ex}");
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // OnValueChanged fires only on later changes, so the current value is applied right away
        // with -1 as the old index to cover a hold already set before this peer spawned.
        HeldPlayerIndex.OnValueChanged += OnHeldPlayerIndexChanged;
        ApplyHeldPlayerIndexLocal(-1, HeldPlayerIndex.Value);
        if (!IsServer)
        {
            // Clients take the server's state from the snapshot; the server already holds it.
            ApplySpawnSnapshot();
        }
    }

    public override void OnNetworkDespawn()
    {
        // The action routine stops before the handler is removed and presentation cleared, so no
        // running action touches torn-down state; base teardown comes last.
        StopActionRoutine();
        HeldPlayerIndex.OnValueChanged -= OnHeldPlayerIndexChanged;
        ClearLocalPresentation();
        ResetSiegeState();
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Covers the paths OnNetworkDespawn misses, such as the object
        // being destroyed outright.
        StopActionRoutine();
        ClearLocalPresentation();
        ResetSiegeState();
        base.OnDestroy();
    }

    [ClientRpc]
    private void KillPinnedVictimClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
    {
        // Each receiving client maps the slot to its own local player; the early return when there
        // is no match or the player is already dead prevents a second KillPlayer from a repeated
        // RPC.
        var victim = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(playerSlot);
        if (victim == null || victim.isPlayerDead)
        {
            return;
        }

        victim.KillPlayer(
            Vector3.zero,
            true,
            (CauseOfDeath)ThrowPickupFrame,
            0);
    }

    // ----- Both antlers ---------------------------------------------------

    /// <summary>
    /// The <see cref="GameNetcodeStuff.PlayerControllerB"/> slot pinned by
    /// one antler, or -1 while that antler is free.
    /// </summary>
    private int PinnedPlayer(int side)
    {
        // Side 0 is the left antler and any other value the right; PinSocket and SetPinnedPlayer
        // use the same split.
        return side == 0 ? _pinnedPlayerLeft.Value : _pinnedPlayerRight.Value;
    }

    private void SetPinnedPlayer(int side, int playerIndex)
    {
        if (side == 0)
        {
            _pinnedPlayerLeft.Value = playerIndex;
        }
        else
        {
            _pinnedPlayerRight.Value = playerIndex;
        }
    }

    private Transform PinSocket(int side)
    {
        return side == 0 ? antlerSocketL : antlerSocketR;
    }

    /// <summary>Whether any antler currently holds the player in that slot.</summary>
    private bool IsPinnedSlot(int playerIndex)
    {
        // A slot counts as pinned only if that side's mask bit is set and its index matches, so an
        // index left over after its bit was cleared does not count.
        var mask = PinnedBodiesMask.Value;
        for (var side = 0; side <= 1; side++)
        {
            if (ModerMoodLogic.IsPinned(mask, side) && PinnedPlayer(side) == playerIndex)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Releases one antler's pin hold (server).</summary>
    private void ServerClearPin(int side)
    {
        // Only the server may write the network variables, so clients reaching this through
        // ReconcilePins return without change and wait for the replicated clear.
        if (!IsServer)
        {
            return;
        }

        // The bit is cleared before the index reset; IsPinnedSlot and ReconcilePins only read the
        // index when the bit is set.
        PinnedBodiesMask.Value = ModerMoodLogic.WithoutPin(PinnedBodiesMask.Value, side);
        SetPinnedPlayer(side, -1);
    }

    /// <summary>
    /// Reconciles each antler's body attachment with the replicated state:
    /// attaches the dead victim's body to the socket, re-checks validity
    /// every frame, and detaches it when the antler lets go.
    /// </summary>
    private void ReconcilePins()
    {
        // Per side, the target slot is the replicated player index when the mask bit is set, else
        // -1; local arrays _pinSlot, _pinClosed, _pinDeadline and _pinAttached track how far this
        // peer got.
        var mask = PinnedBodiesMask.Value;
        for (var side = 0; side <= 1; side++)
        {
            var slot = ModerMoodLogic.IsPinned(mask, side) ? PinnedPlayer(side) : -1;
            // On any slot change the old body is detached and the side restarts: closed when there
            // is no slot, otherwise open with a 2-second grace; slot 3 appearing at t=10 may
            // attach until t=12.
            if (slot != _pinSlot[side])
            {
                DetachPin(side);
                _pinSlot[side] = slot;
                _pinClosed[side] = slot < 0;
                _pinDeadline[side] = Time.time + 2f;
            }

            if (slot < 0)
            {
                continue;
            }

            // Once attached, the side only checks that its body is still active and still on this
            // socket; on failure it closes and asks the server to clear the pin.
            if (_pinAttached[side])
            {
                var attached = _pinBody[side];
                // The body can vanish or be re-parented under the antler.
                if (attached == null || attached.deactivated
                    || !ReferenceEquals(attached.attachedTo, _pinSocket[side]))
                {
                    _pinAttached[side] = false;
                    _pinBody[side] = null;
                    _pinSocket[side] = null;
                    _pinClosed[side] = true;
                    ServerClearPin(side);
                }
                continue;
            }

            // A closed side tries nothing until the slot changes again.
            if (_pinClosed[side])
            {
                continue;
            }

            var player = VictimRpc.FromSlot(slot);
            var socket = PinSocket(side);
            // Attaches when the socket exists and the body qualifies; otherwise the side keeps
            // retrying each pass until the grace deadline.
            if (socket != null && IsAttachable(player))
            {
                AttachPin(side, player.deadBody, socket);
            }
            else if (Time.time >= _pinDeadline[side])
            {
                // No dead body appeared in time (or this peer lacks the
                // socket): give up and clear the pin.
                _pinClosed[side] = true;
                ServerClearPin(side);
            }
        }
    }

    private static bool IsAttachable(PlayerControllerB player)
    {
        // Needs a dead player whose body is active, not deactivated, not already attached to
        // anything, and has at least six parts with part 5 set; the attachedTo check keeps a body
        // another holder has.
        if (player == null || !player.isPlayerDead)
        {
            return false;
        }

        var body = player.deadBody;
        return body != null && !body.deactivated && body.gameObject.activeSelf
               && body.attachedTo == null && body.bodyParts != null
               && body.bodyParts.Length > 5
               && body.bodyParts[5] != null;
    }

    /// <summary>
    /// Attaches the body by limb 5 to the socket, matching its position
    /// exactly, and stops players from grabbing it back.
    /// </summary>
    private void AttachPin(int side, DeadBodyInfo body, Transform socket)
    {
        // The body is hung by part 5 from the socket; _pinBody and _pinSocket remember the pair so
        // ReconcilePins and DetachPin can later tell whether it is still this side's.
        body.attachedLimb = body.bodyParts[5];
        body.attachedTo = socket;
        body.matchPositionExactly = true;
        body.canBeGrabbedBackByPlayers = false;
        _pinBody[side] = body;
        _pinSocket[side] = socket;
        _pinAttached[side] = true;
    }

    /// <summary>Restores base body-physics state and drops the reference.</summary>
    private void DetachPin(int side)
    {
        var body = _pinBody[side];
        // The body's fields are reset only if it still hangs from this side's socket, so a body
        // since attached elsewhere keeps that attachment; the references are dropped either way.
        if (_pinAttached[side] && body != null && ReferenceEquals(body.attachedTo, _pinSocket[side]))
        {
            body.attachedTo = null;
            body.attachedLimb = null;
            body.matchPositionExactly = false;
        }

        _pinBody[side] = null;
        _pinSocket[side] = null;
        _pinAttached[side] = false;
    }

    /// <summary>
    /// Every antler releases its pinned body. Only clears local state.
    /// </summary>
    private void DetachAllPins()
    {
        for (var side = 0; side <= 1; side++)
        {
            // Slot -1 and closed means that if the mask still holds a player, the next
            // ReconcilePins sees a mismatch and restarts that side with a fresh grace deadline.
            DetachPin(side);
            _pinSlot[side] = -1;
            _pinClosed[side] = true;
        }
    }

    // ----- Per-frame machine ----------------------------------------------

    /// <summary>
    /// Every peer: ensure ownership, apply the replicated presentation and
    /// run the local ticks; the server also runs its own update.
    /// </summary>
    public override void Update()
    {
        try
        {
            // Ownership is ensured before base.Update so the rest of the frame runs under the
            // expected owner; any exception is logged per frame instead of escaping Unity's update
            // loop.
            _ownership.Ensure(this, Plugin.Log);
            base.Update();
            UpdatePresentation();
            VisibleThreatInsanity.Tick(this, LookedAtPoint, Time.deltaTime);
            // After death the server stops its own update, but presentation and the insanity tick
            // still run on every peer.
            if (IsServer && !isEnemyDead)
            {
                UpdateServer();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ModerAI] Update failed: {ex}");
        }
    }

    /// <summary>
    /// Server: sense, decide, act.
    /// </summary>
    public override void DoAIInterval()
    {
        try
        {
            base.DoAIInterval();

            // Clients, dead enemies, a missing config, a missing round or a wiped crew all skip
            // the decision step.
            if (!IsServer || isEnemyDead || Config == null)
            {
                return;
            }

            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }

            var now = Time.time;
            // The first interval has no earlier stamp, so it uses AIIntervalTime; stamps 5.0 then
            // 5.2 give 0.2 seconds.
            var elapsed = _lastIntervalTime > 0f ? now - _lastIntervalTime : AIIntervalTime;
            _lastIntervalTime = now;

            // The stamp is already updated, so while an action routine runs, decisions pause but
            // the next elapsed value after it ends covers only one interval.
            if (_actionRoutine != null)
            {
                return;
            }

            var previous = State;
            var senses = Sense(previous, elapsed, now);
            if (senses.HasTarget)
            {
                _lastTargetTime = now;
            }

            // An active quarry overrides the mood roll: the snapshot targets the quarry's player,
            // forces Siege mood, and drops any pending roll for this interval.
            if (StepQuarry(previous, now))
            {
                _senseTarget = VictimRpc.FromSlot(_quarry.Slot);
                senses.QuarrySheltered = true;
                senses.Mood = ModerMood.Siege;
                senses.RollPending = false;
            }
            else if (ModerMoodLogic.ShouldRollMood(
                         previous, now - _lastRollTime, now - _lastTargetTime,
                         _rollPending, Config.MoodCooldownSeconds.Value))
            {
                // A pending roll set when a flee ends is logged as "flee ended"; otherwise the
                // roll comes from time without a target.
                RollMood(_rollPending ? "flee ended" : "no target");
                senses.Mood = (ModerMood)Mood.Value;
                senses.RollPending = false;
            }

            var tuning = Tuning;
            // The close attack patches the senses before Next runs, so Next decides from the close
            // player rather than the state branch's target.
            if (ModerMoodLogic.ShouldCloseAttack(previous, in senses, in tuning))
            {
                PrepareCloseAttack(previous, ref senses, now);
            }

            // A new state goes through EnterState, which may still reroute it; the same state only
            // runs its Maintain step.
            var next = ModerMoodLogic.Next(previous, in senses, in tuning);
            if (next != previous)
            {
                EnterState(next);
            }
            else
            {
                Maintain(previous, now);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ModerAI] DoAIInterval failed: {ex}");
        }
    }

    /// <summary>
    /// Absorbs the damage while invulnerable; otherwise takes the hit and
    /// dies at zero HP.
    /// </summary>
    public override void HitEnemy(
        int force = 1,
        PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false,
        int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }

        // Damage is absorbed when the config is missing or set invulnerable.
        var absorb = Config == null || Config.Invulnerable.Value;

        // Hits with no player source go to NoteEnemyHit with the absorb flag, before the absorb
        // check can return.
        if (playerWhoHit == null)
        {
            NoteEnemyHit(force, absorb);
        }

        if (IsServer)
        {
            // The server tries to flinch even on an absorbed hit, so an invulnerable Moder still
            // reacts.
            TryFlinch(playerWhoHit);
        }

        if (absorb)
        {
            return;
        }

        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        PlayHurtAudioLocal();
        // At least 1 HP is always lost; HP 3 with force 2 drops to 1, and force 0 still costs 1.
        enemyHP -= Mathf.Max(1, force);
        if (Verbose)
        {
            Plugin.Log?.LogInfo($"[ModerAI] Hit for {force}; HP now {enemyHP}.");
        }

        // Only the owner starts the kill, so other peers that also process the hit do not trigger
        // it a second time.
        if (enemyHP <= 0 && IsOwner)
        {
            KillEnemyOnOwnerClient();
        }
    }

    /// <summary>Local death: releases any held player and shuts down the
    /// hitboxes.</summary>
    public override void KillEnemy(bool destroy = false)
    {
        try
        {
            // Returning when already dead makes repeat calls do nothing.
            if (isEnemyDead)
            {
                return;
            }

            StopActionRoutine();
            ResetSiegeState();
            if (IsServer)
            {
                // The server first ends patrol, replicates the release of any held player, clears
                // the action, and forgets the quarry and siege cooldown.
                CancelPatrol();
                // Release the victim before the normal cleanup.
                HeldPlayerIndex.Value = -1;
                ClearActionServer();
                _quarry = ModerQuarry.None;
                _nextSiegeTime = 0f;
            }

            ReleaseHeldLocal(HeldPlayerIndex.Value);
            EndDoorRipLocal(false, false);

            base.KillEnemy(destroy);
            // Colliders off so no stale hit window survives, then the death
            // audio on every peer.
            SetColliderEnabled(antlerTriggerL, false);
            // Both antler triggers and the torso hitbox are switched off after base.KillEnemy, on
            // every peer.
            SetColliderEnabled(antlerTriggerR, false);
            SetColliderEnabled(torsoHitbox, false);
            PlayDeathAudioLocal();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ModerAI] KillEnemy failed: {ex}");
        }
    }

    // ----- Sensing ----------------------------------------------------------

    private ModerSenses Sense(ModerState state, float elapsed, float now)
    {
        var senses = new ModerSenses
        {
            Mood = (ModerMood)Mood.Value,
            RollPending = _rollPending,
            Idle = IdleActivity
        };
        // Cleared each interval, so a branch that picks nobody leaves no target from the previous
        // interval.
        _senseTarget = null;
        // The close-attack candidate is sensed for every state, before the state branch.
        SenseCloseTarget(ref senses);

        switch (state)
        {
            case ModerState.Wander:
            {
                var visible = FindVisiblePlayer();
                _senseTarget = visible;
                senses.HasTarget = visible != null;
                senses.TargetVisible = visible != null;
                break;
            }

            case ModerState.Stalk:
            {
                // Stalk tracks the nearest player for approach and looking; the target is the
                // player currently looking, if any, else the nearest.
                _stalkNearest = FindNearestPlayer(out var distance);
                senses.HasTarget = _stalkNearest != null;
                senses.NearestPlayerDistance = distance;
                senses.NearestApproaching = TrackApproach(_stalkNearest, distance, now);

                // The nearest player decides whether Moder is being looked
                // at; the target is the last looker, else the nearest.
                senses.NearestLooking = _stalkNearest != null
                    && _stalkNearest.HasLineOfSightToPosition(LookedAtPoint, 15f, LookRange);
                // elapsed accumulates the time spent being looked at, so it depends on the real
                // interval length computed in DoAIInterval.
                senses.LookedAtSeconds = UpdateLookedAt(elapsed);
                _senseTarget = _looker != null ? _looker : _stalkNearest;
                break;
            }

            case ModerState.Stare:
            {
                // At a ship doorway the stare keeps a target even when targetPlayer is not
                // targetable.
                senses.HasTarget = _siegeDoorway || IsTargetable(targetPlayer);
                senses.StareStage = _stareStage;
                senses.StareReared = _stareStage >= ModerStareStage.Rising;
                senses.StareHoldDone = _stareStage == ModerStareStage.Done;
                senses.StareRoll = _stareRoll;
                if (_stareStage == ModerStareStage.Approach)
                {
                    // The approach-failure test only runs during the Approach stage.
                    senses.StareApproachFailed = StareApproachFailed(now);
                }

                if (_siegeDoorway)
                {
                    senses.ShipEntryEnded = ShipEntryEnded(now);
                    var quarry = ShipQuarry();
                    // The ship quarry is reachable only after the stare hold finished, while the
                    // entry window is still open and the quarry can be reached inside.
                    senses.ShipQuarryReachable = senses.StareHoldDone
                        && !senses.ShipEntryEnded
                        && CanEnterShipTo(quarry);
                    _senseTarget = senses.ShipQuarryReachable
                        ? quarry
                        : FindPlayerAtDoor(3f);
                    // When not going for the quarry, whoever stands within 3 of the door becomes
                    // the target and counts as in reach.
                    senses.PlayerInReach = !senses.ShipQuarryReachable
                        && _senseTarget != null;
                }
                else
                {
                    _senseTarget = targetPlayer;
                    if (senses.HasTarget)
                    {
                        senses.TargetDistance = Vector3.Distance(
                            transform.position,
                            targetPlayer.transform.position);
                    }
                }

                break;
            }

            case ModerState.Chase:
            {
                SenseChase(ref senses, now);
                break;
            }

            case ModerState.Charge:
            {
                // Ends on arrival, after the hit hold, or at the deadline.
                senses.ChargeEnded = _chargeHit
                    ? now >= _chargeHitTime + Seconds(36)
                    : FlatDistance(transform.position, _chargeEnd) <= 2f
                        || now >= _chargeDeadline;
                if (senses.ChargeEnded)
                {
                    _senseTarget = FollowUpTarget();
                    senses.HasTarget = _senseTarget != null;
                }
                else
                {
                    // While the charge runs, the target is taken as present whatever the senses
                    // say.
                    senses.HasTarget = true;
                    _senseTarget = targetPlayer;
                }

                break;
            }

            case ModerState.Grab:
            {
                senses.ActionDone = _actionDone;
                senses.Threw = _threw;
                senses.ThrowRoll = _throwRoll;
                if (_actionDone)
                {
                    // After the throw, resume toward whoever is now visible.
                    _senseTarget = FollowUpTarget();
                    senses.HasTarget = _senseTarget != null;
                }
                break;
            }

            case ModerState.Siege:
            {
                SenseSiege(ref senses, now);
                break;
            }

            case ModerState.Flee:
            {
                // While leaving the ship only the deadline ends the flee.
                senses.FleeArrived = now >= _fleeDeadline
                    || (!_shipExiting
                        && FlatDistance(transform.position, _fleeDestination) <= 6f);
                break;
            }
        }

        // Runs after the branch so it judges the target that branch chose.
        SenseShipRouting(ref senses, state, now);
        return senses;
    }

    /// <summary>
    /// The ship facts common to every state: whether the target is in the
    /// ship room, whether a ship encounter is already running, and whether
    /// a new one would be blocked.
    /// </summary>
    private void SenseShipRouting(ref ModerSenses s, ModerState state, float now)
    {
        s.TargetInShipRoom = _senseTarget != null && _senseTarget.isInHangarShipRoom;
        s.ShipEncounterActive = state == ModerState.Siege || _siegeDoorway || _shipPursuing;
        var blocked = s.TargetInShipRoom && !s.ShipEncounterActive;
        // Thanks to short-circuiting, SiegeGate is built only when the target is in the ship room
        // with no encounter running.
        s.ShipDoorwayBlocked = blocked && !ModerMoodLogic.CanStartShipEncounter(SiegeGate(now));
    }

    /// <summary>
    /// The nearest player inside close-attack range that qualifies as a
    /// close-attack candidate.
    /// </summary>
    private void SenseCloseTarget(ref ModerSenses s)
    {
        // Cleared first, so a range of 0 or less leaves no stale close target.
        _closeTarget = null;
        var range = Config.CloseAttackRange.Value;
        if (range <= 0f)
        {
            return;
        }

        var roster = StartOfRound.Instance;
        var all = roster.allPlayerScripts;
        var doorsClosed = roster.hangarDoorsClosed;
        var position = transform.position;
        var nearest = float.MaxValue;
        for (var i = 0; i < all.Length; i++)
        {
            var candidate = all[i];
            if (candidate == null)
            {
                continue;
            }

            var flat = FlatDistance(candidate.transform.position, position);
            // Range and nearness are checked before targetability and line of sight, so those
            // tests only run for players that could win; with range 5, players at 4 then 3 pick 3,
            // and a later 4.5 is skipped.
            if (flat > range || flat >= nearest)
            {
                continue;
            }

            var targetable = IsTargetable(candidate);
            // Line of sight is only tested for targetable players.
            var sight = targetable && HasLineOfSight(candidate);
            if (!ModerMoodLogic.IsCloseAttackCandidate(
                    targetable, sight, candidate.isInHangarShipRoom,
                    doorsClosed, flat, range))
            {
                continue;
            }

            _closeTarget = candidate;
            nearest = flat;
        }

        s.CloseTargetPresent = _closeTarget != null;
        // Distance is reported as 0 when no player qualified.
        s.CloseTargetDistance = s.CloseTargetPresent ? nearest : 0f;
    }

    /// <summary>
    /// Nearest-player approach tracker: whether the same player as last
    /// interval has come closer. An invalid player resets the baseline.
    /// </summary>
    private bool TrackApproach(PlayerControllerB nearest, float distance, float now)
    {
        var current = PlayerRef(nearest);
        // Approach counts only for the same player as last interval; the player's previous
        // position is measured against Moder's current position and compared with the new distance
        // over the time since the last call.
        var approaching = current.IsSame(_approachPlayer)
            && ModerMoodLogic.IsApproaching(
                FlatDistance(_approachPosition, transform.position),
                distance,
                now - _approachTime);
        _approachPlayer = current;
        // A missing player stores a zero position and the none reference as the new baseline.
        _approachPosition = nearest != null
            ? nearest.transform.position
            : Vector3.zero;
        _approachTime = now;
        return approaching;
    }

    /// <summary>
    /// Overrides whatever the machine picked this interval with the close
    /// attack: targets the close player, cancels a running stare, and logs
    /// the interrupted window.
    /// </summary>
    private void PrepareCloseAttack(ModerState state, ref ModerSenses s, float now)
    {
        var target = _closeTarget;
        // The close player is treated as seen this instant, and ship routing is sensed again
        // because the target changed.
        _senseTarget = target;
        s.HasTarget = true;
        s.TargetVisible = true;
        s.TargetDistance = Vector3.Distance(transform.position, target.transform.position);
        s.SecondsSinceTargetSeen = 0f;
        SenseShipRouting(ref s, state, now);

        var stage = _stareStage;
        // A running stare is cut only when its stage needs it: the hold interrupt RPC goes first
        // if the hold is running, then the clip cancel and server action clear, and the senses are
        // marked Done so Next treats the stare as finished.
        if (state == ModerState.Stare
            && ModerMoodLogic.StareClipCancelNeeded(stage))
        {
            if (ModerMoodLogic.StareHoldInterruptNeeded(stage))
            {
                EndStareHoldClientRpc();
            }
            CancelActionClientRpc();
            ClearActionServer();
            _stareStage = ModerStareStage.Done;
            s.StareStage = ModerStareStage.Done;
            s.StareReared = true;
            s.StareHoldDone = true;
        }

        if (Verbose)
        {
            // Labels the interrupted window with the stare stage, or the idle activity in Wander
            // or Stalk, for the log line.
            var window = state == ModerState.Stare
                ? "/" + stage
                : (state == ModerState.Wander || state == ModerState.Stalk)
                    ? "/" + s.Idle
                    : string.Empty;
            Plugin.Log?.LogInfo(
                $"[ModerAI] CloseAttack: {s.Mood}/{state}{window} -> Chase "
                + $"{PlayerName(target)} {s.CloseTargetDistance:F1} m");
        }
    }

    /// <summary>
    /// The Chase's senses: keeps the current target while it is in eye
    /// range and sight, otherwise takes over any visible player unless the
    /// quarry is sheltered.
    /// </summary>
    private void SenseChase(ref ModerSenses s, float now)
    {
        // Committed ship pursuit: only the entry grace or an unreachable
        // quarry can end it.
        if (_shipPursuing)
        {
            _senseTarget = ShipQuarry();
            // The pursuit ends when the entry window closes or the quarry can no longer be reached
            // inside; either clears HasTarget.
            s.ShipEntryEnded = ShipEntryEnded(now) || !CanEnterShipTo(_senseTarget);
            s.HasTarget = !s.ShipEntryEnded;
            if (s.HasTarget)
            {
                s.TargetDistance = Vector3.Distance(
                    transform.position, _senseTarget.transform.position);
                // Reach means within 3 with line of sight.
                s.PlayerInReach = s.TargetDistance <= 3f
                    && HasLineOfSight(_senseTarget);
            }
            return;
        }

        // The current target is kept only while it stays targetable.
        var current = IsTargetable(targetPlayer) ? targetPlayer : null;

        // A sheltered quarry keeps Moder from repicking another visible
        // player.
        var held = _quarry.Player.IsSame(QuarryOccupant())
            && IsSheltered(VictimRpc.FromSlot(_quarry.Slot));

        if (current != null)
        {
            var eye = EyePosition;
            // A target within 60 of the eye and in sight refreshes the last-seen time; otherwise,
            // unless the quarry is held, any visible player replaces it.
            if (Vector3.Distance(eye, AimPosition(current)) <= 60f
                && HasLineOfSight(current))
            {
                _lastSeenTime = now;
            }
            else if (!held)
            {
                var visible = FindVisiblePlayer();
                if (visible != null)
                {
                    current = visible;
                    _lastSeenTime = now;
                }
            }
        }
        else if (!held)
        {
            var visible = FindVisiblePlayer();
            if (visible != null)
            {
                current = visible;
                _lastSeenTime = now;
            }
        }

        _senseTarget = current;
        s.HasTarget = current != null;
        // If the target was neither seen nor replaced, the time since last seen keeps growing:
        // last seen at 10 and now 14 gives 4.
        s.SecondsSinceTargetSeen = now - _lastSeenTime;
        if (current == null)
        {
            return;
        }

        var distance = Vector3.Distance(transform.position, current.transform.position);
        s.TargetDistance = distance;
        s.PlayerInReach = distance <= 3f
            && HasLineOfSight(current);
        // The charge line is only checked once the 8-second charge cooldown from LeaveStateServer
        // has passed.
        s.ChargeReady = now >= _nextChargeTime;
        s.ChargeLineClear = s.ChargeReady && ChargeLineClear(current);
    }

    // ----- State lifecycle --------------------------------------------------

    /// <summary>
    /// Routes the transition through the ship rules; a Siege that cannot
    /// start the ship encounter flees instead.
    /// </summary>
    private void EnterState(ModerState next)
    {
        var previous = State;
        var sensedTarget = _senseTarget;
        var targetInShipRoom = sensedTarget != null && sensedTarget.isInHangarShipRoom;
        var encounterActive = previous == ModerState.Siege
            || _siegeDoorway || _shipPursuing;
        var doorwayBlocked = false;
        // The ship gate is evaluated only for a Siege request or a ship-room target with no
        // encounter running; otherwise the doorway is not treated as blocked.
        if (next == ModerState.Siege || (targetInShipRoom && !encounterActive))
        {
            var gate = SiegeGate(Time.time);
            doorwayBlocked = !ModerMoodLogic.CanStartShipEncounter(in gate);
        }

        // After ship routing, a Siege that still cannot start becomes a Flee.
        next = ModerMoodLogic.RouteShipTarget(next, targetInShipRoom, encounterActive, doorwayBlocked);
        if (next == ModerState.Siege && doorwayBlocked)
        {
            next = ModerState.Flee;
        }
        // Entering Siege counts as a mood roll: it sets Siege mood, restarts the roll timer and
        // drops any pending roll.
        if (next == ModerState.Siege)
        {
            RememberShipQuarry(sensedTarget);
            Mood.Value = (int)ModerMood.Siege;
            _lastRollTime = Time.time;
            _rollPending = false;
        }

        // The old state is torn down before the quarry updates and the index changes; the new
        // state begins last, seeing the new index.
        LeaveStateServer(previous);
        _quarry = ModerMoodLogic.QuarryOnEnter(
            _quarry, previous, next, (ModerMood)Mood.Value,
            PlayerRef(sensedTarget), _thrown, Time.time);

        if (Verbose)
        {
            Plugin.Log?.LogInfo($"[ModerAI] {previous} -> {next} (mood {(ModerMood)Mood.Value}, target {PlayerName(sensedTarget)}).");
        }

        _behaviourIndex.Value = (int)next;
        SwitchToBehaviourState((int)next);
        BeginStateServer(next, previous, sensedTarget);
    }

    private void LeaveStateServer(ModerState previous)
    {
        // Every exit clears the facing target, the current action and target-following, before the
        // per-state cleanup.
        _faceTarget = null;
        ClearActionServer();
        movingTowardsTargetPlayer = false;

        switch (previous)
        {
            case ModerState.Wander:
            case ModerState.Stalk:
                CancelPatrol();
                break;
            case ModerState.Flee:
                // Any exit from the flee ends the ship exit run.
                _shipExiting = false;
                break;
            case ModerState.Charge:
                // Leaving Charge delays the next charge by 8 seconds and restores the acceleration
                // of 12 that Move gets elsewhere.
                _nextChargeTime = Time.time + 8f;
                if (agent != null)
                {
                    agent.acceleration = 12f;
                }
                break;
            case ModerState.Siege:
                // The siege cooldown equals the mood cooldown; RollMood's siege eligibility reads
                // _nextSiegeTime.
                _nextSiegeTime = Time.time + Config.MoodCooldownSeconds.Value;
                break;
        }
    }

    private void BeginStateServer(ModerState state, ModerState previous,
                                  PlayerControllerB target)
    {
        var now = Time.time;
        switch (state)
        {
            case ModerState.Wander:
            {
                // Wander drops the target and all ship pursuit, exit, quarry and doorway flags.
                targetPlayer = null;
                _shipPursuing = false;
                _shipExiting = false;
                _shipQuarry = ModerPlayer.None;
                _siegeDoorway = false;
                // Wander entered from Flee marks a roll pending, which makes ShouldRollMood
                // re-roll with reason "flee ended" and mutes the Hunt call until then.
                if (previous == ModerState.Flee)
                {
                    _rollPending = true;
                }

                Move(Config.WalkSpeed.Value, 12f);
                if (Mood.Value == (int)ModerMood.Hunt && !_rollPending)
                {
                    // Hunt announces itself with a call on entry.
                    TryCall(immediate: true);
                }
                break;
            }

            case ModerState.Stalk:
            {
                // Look time, looker, approach baseline and repath timer restart so Stalk senses
                // start fresh.
                _lookedAtSeconds = 0f;
                _looker = null;
                _approachPlayer = ModerPlayer.None;
                _nextStalkRepathTime = 0f;
                Move(Config.ProwlSpeed.Value, 12f);
                TryCall(immediate: true);
                break;
            }

            case ModerState.Stare:
            {
                BeginStare(previous, target);
                break;
            }

            case ModerState.Chase:
            {
                // The last-seen time starts at entry, so SecondsSinceTargetSeen begins at 0.
                _lastSeenTime = now;
                BeginShipPursuit(target, now);
                Move(Config.RunSpeed.Value, 12f);
                ChaseTarget(target);
                break;
            }

            case ModerState.Charge:
            {
                BeginCharge(target, now);
                break;
            }

            case ModerState.Grab:
            {
                BeginGrab(target);
                break;
            }

            case ModerState.Siege:
            {
                BeginSiege(now);
                break;
            }

            case ModerState.Flee:
            {
                BeginFlee(now);
                break;
            }
        }
    }

    private void Maintain(ModerState state, float now)
    {
        switch (state)
        {
            case ModerState.Wander:
                MaintainPatrol(now);
                if (Mood.Value == (int)ModerMood.Hunt && !_rollPending)
                {
                    TryCall(immediate: false);
                }
                break;

            case ModerState.Stalk:
                MaintainStalk(now);
                TryCall(immediate: false);
                break;

            case ModerState.Stare:
                MaintainStare(now);
                break;

            case ModerState.Chase:
            {
                // The chase retargets only when sensing picked someone other than targetPlayer.
                if (_senseTarget != null && _senseTarget != targetPlayer)
                {
                    ChaseTarget(_senseTarget);
                }
                break;
            }

            case ModerState.Siege:
                MaintainSiege();
                break;

            case ModerState.Flee:
            {
                // Once out of the ship, the exit run is replaced by an
                // ordinary flee.
                if (_shipExiting && !InsideShip(transform.position, transform.eulerAngles.y))
                {
                    _shipExiting = false;
                    BeginFlee(now);
                }

                break;
            }
        }
    }

    private void RollMood(string reason)
    {
        var config = Config;
        if (config == null)
        {
            return;
        }

        var weights = new ModerMoodWeights(
            config.HuntWeight.Value,
            config.StalkWeight.Value,
            config.StareWeight.Value,
            config.SiegeWeight.Value);
        var siegeEligible = ModerMoodLogic.SiegeEligible(
            config.SiegeEnabled.Value,
            PlayerInsideClosedShip(),
            Time.time < _nextSiegeTime);
        // Weights and siege eligibility go to PickMood with a Random.value draw in [0,1].
        var mood = ModerMoodLogic.PickMood(weights, siegeEligible, UnityEngine.Random.value);
        Mood.Value = (int)mood;
        _lastRollTime = Time.time;
        _rollPending = false;

        if (Verbose)
        {
            // The log notes when the picked mood had no weight.
            var noWeight = ModerMoodLogic.RollWeight(weights, mood, siegeEligible) <= 0;
            Plugin.Log?.LogInfo(
                $"[ModerAI] Mood {mood} ({reason}; siege eligible {siegeEligible}"
                + $"{(noWeight ? "; no eligible mood has weight" : string.Empty)}).");
        }
    }

    private void BeginStare(ModerState previous, PlayerControllerB target)
    {
        _stareStage = ModerStareStage.Approach;
        _stareRoll = UnityEngine.Random.value;
        // A stare that follows Siege becomes a doorway stare aimed at the ship quarry and rears
        // right away.
        if (previous == ModerState.Siege)
        {
            _siegeDoorway = true;
            // The entry window is set only when _siegeOpenedDoor is false; otherwise the existing
            // _shipEntryUntil stays.
            if (!_siegeOpenedDoor)
            {
                _shipEntryUntil = Time.time + Config.ShipEntrySeconds.Value;
            }
            targetPlayer = ShipQuarry();
            if (targetPlayer == null)
            {
                // Without a ship quarry, the target falls back to a player within 15 of the door.
                targetPlayer = FindPlayerAtDoor(15f);
            }

            BeginStareRear();
            return;
        }

        targetPlayer = target;
        // Rears at once unless the mood is Stare and the previous state was not Stalk.
        if (Mood.Value != (int)ModerMood.Stare || previous == ModerState.Stalk)
        {
            BeginStareRear();
            return;
        }

        // A stare mood first walks up to the target before rearing.
        Move(Config.WalkSpeed.Value, 12f);
        ChaseTarget(target);
        // The approach deadline is 10 seconds plus StareHoldSeconds called with 1 and the
        // configured hold bounds.
        _stareStageDeadline = Time.time + 10f
            + ModerMoodLogic.StareHoldSeconds(
                1d, Config.StareHoldMin.Value, Config.StareHoldMax.Value);
        // A zero path-check time makes MaintainStare check the path on its first pass.
        _stareNextPathCheck = 0f;
    }

    private void BeginStareRear()
    {
        Halt();
        _faceTarget = targetPlayer;
        // The StareUp event mark is kept so the rise can detect that event; the deadline is the
        // clip time to that event plus 0.5 seconds, the clip-timer fallback for when no event
        // arrives.
        _stareUpMark = EventMark(ModerAnimEvent.StareUp);
        _stareStage = ModerStareStage.Rising;
        _stareStageDeadline = Time.time + Seconds(StareUpEventFrame) + 0.5f;
        // The look slot is -1 without a target; it is both replicated and sent in the RPC.
        var lookSlot = targetPlayer != null ? SlotOf(targetPlayer) : -1;
        _stareLookSlot.Value = lookSlot;
        RecordActionServer(ModerAction.Stare);
        StareClientRpc(lookSlot);
    }
}
