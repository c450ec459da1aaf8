/*
 * Resolves damage to the robot on the server and shows the result on every machine. A hit enters
 * through HitEnemy, and ReceiveHit finds the hit zone from the shooter's aim and reduces the plate
 * and reactor pools. It then either starts a hurt reaction, writes the new pools alone, or calls
 * Deplete, which leads to a timed shutdown and reboot or to the Dying and Dead phases.
 * UpdateDamage and UpdateStun advance those phases each tick. ApplyDamage mirrors each
 * synchronised state write into health, plate visibility, loose-plate debris, spark timing and
 * deferred client kills. The director part tracks player slots once a second and hands its
 * decisions to the withdrawal and search code.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Runs on every machine that registers a hit. The base handling always runs first, but
        /// pools and phases change only through ReceiveHit on the server.
        /// </summary>
        public override void HitEnemy(
            int force = 1,
            PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false,
            int hitID = -1
        )
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

            // Clients and unspawned objects stop after the base call. They see the outcome only
            // when the server's state write reaches them through ApplyDamage.
            if (base.IsServer && base.IsSpawned)
            {
                ReceiveHit(force, playerWhoHit, hitID);
            }
        }

        // Server only. The result goes out through the synchronised state.
        private void ReceiveHit(int force, PlayerControllerB playerWhoHit, int hitID)
        {
            var state = State;
            var now = ServerNow;
            // Dormant, Shutdown, Dying and Dead robots take no damage. The hit is logged with a
            // reason and the pools stay untouched.
            var ignored =
                state.Phase == Type05Phase.Dormant ? "dormant"
                : state.Phase == Type05Phase.Shutdown ? "offline"
                : state.Phase is Type05Phase.Dying or Type05Phase.Dead ? "dead"
                : null;

            if (ignored is not null)
            {
                // Only a shut-down robot has a meaningful deadline, which is its reboot time
                // _recoverAt. Other ignored phases log a dash.
                var deadline = state.Phase == Type05Phase.Shutdown
                    ? _recoverAt.ToString("F3", CultureInfo.InvariantCulture)
                    : "-";
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] damage ignored robot={NetworkObjectId} reason={ignored} force={force} deadline={deadline}"));
                return;
            }

            // A zero or negative force changes nothing and is not logged. This check comes after
            // the ignored-phase branch, so hits on an inactive robot are still reported whatever
            // their force.
            if (force <= 0)
            {
                return;
            }

            // The fallback hit point is the agent's mid-height above the transform. With an agent
            // height of 2 it sits 1 unit above the feet.
            var origin =
                transform.position + Vector3.up * (agent.height * 0.5f);
            // The core bone position is what the chest test measures against, while origin is what
            // the hit point is projected onto.
            var fallbackCore = _core.position;
            // These defaults stand when no player or camera is known: the point is the body
            // centre, the hit never counts as chest, and the zone source is logged as unlocated.
            var point = origin;
            var chest = false;
            var zoneSource = "unlocated";
            var missText = "-";

            // A hit from a player in a vehicle animation keeps the defaults. It is never a chest
            // hit, and only the source label changes.
            if (playerWhoHit != null && playerWhoHit.inVehicleAnimation)
            {
                zoneSource = "vehicle";
            }
            else if (playerWhoHit != null && playerWhoHit.gameplayCamera != null)
            {
                zoneSource = "host-aim";
                var hitCamera = playerWhoHit.gameplayCamera.transform;
                // The hit point becomes the spot on the shooter's view ray closest to the body
                // centre. It later drives the hurt clip choice through its distances and its local
                // height and side offset.
                var ray = Type05DamageRules.ClosestOnRay(
                    ToPoint(hitCamera.position),
                    ToPoint(hitCamera.forward),
                    ToPoint(origin));
                // The chest decision uses a separate measure: how far the view ray passes from the
                // core bone. IsChest judges that distance, and the value is logged to three
                // decimals.
                var miss = Type05DamageRules.RayMiss(
                    ToPoint(hitCamera.position),
                    ToPoint(hitCamera.forward),
                    ToPoint(fallbackCore));
                chest = Type05DamageRules.IsChest(miss);
                missText = miss.ToString("F3", CultureInfo.InvariantCulture);
                point = ToVector(ray);
            }

            var config = Plugin.ModConfig;
            // The pre-hit pools are kept both for the log and for the penetration and break tests
            // below.
            var plate = state.PlateHealth;
            var reactor = state.ReactorHealth;
            // ApplyHit alone turns the old pools, force, chest flag and armour setting into the
            // new pools. Nothing is written to the state yet.
            Type05DamageRules.ApplyHit(
                plate,
                reactor,
                force,
                chest,
                config.Armour.Value,
                out var newPlate,
                out var newReactor);
            // The counter numbers accepted hits for the log only. Ignored and zero-force hits do
            // not advance it.
            _hitSeq++;
            var playerId =
                playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1;

            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage hit robot={NetworkObjectId} seq={_hitSeq} zoneSource={zoneSource} zone={(chest ? "chest" : "elsewhere")} force={force} player={playerId} hitID={hitID} plate={plate:F2}->{newPlate:F2} reactor={reactor:F2}->{newReactor:F2} core=({fallbackCore.x:F2},{fallbackCore.y:F2},{fallbackCore.z:F2}) miss={missText}"));

            // HitNotice is told whether this hit empties the reactor before any phase change is
            // written.
            HitNotice(playerWhoHit, hitID, newReactor <= 0f);

            // A reactor at or below zero skips every hurt reaction. The depletion path writes the
            // zeroed pools and the new phase itself.
            if (newReactor <= 0f)
            {
                NoteDepletedBy(playerWhoHit);
                Deplete(state, now);
                return;
            }

            // Both tests use the plate value from before the hit. A chest hit on a plate that
            // still had health counts as penetration, and a chest hit on an already bare plate
            // counts as a break.
            var platePenetration = chest && plate > 0f;
            var plateBreak = chest && plate <= 0f;
            // The planned state carries the new pools. It is written either by StartHurt, which
            // layers the hurt phase on top, or directly in the else branch, so the pools are
            // always stored.
            var planned = Type05ClipPlan.WithPools(state, newPlate, newReactor);
            // HurtBlocked returns a reason string or null. It weighs the hurt setting, the phase,
            // any current stun and whether now has reached the cooldown _nextHurt set by the last
            // StartHurt.
            var ineligible = Type05DamageRules.HurtBlocked(
                config.HurtAnimations.Value,
                state.Phase,
                EnemyStun.IsStunned(this),
                now,
                _nextHurt);
            // The point in the robot's own space gives the height (local.y) and side (local.x) of
            // the hit for clip selection.
            var local = transform.InverseTransformPoint(point);

            // SelectHurt is evaluated only when nothing blocks a reaction. _movingCycle is passed
            // by reference, so the chosen moving variant can advance from one hit to the next.
            if (ineligible is null
                && Type05DamageRules.SelectHurt(
                    platePenetration,
                    plateBreak,
                    Planar(agent.velocity),
                    config.MovementVariants.Value,
                    ref _movingCycle,
                    _random,
                    Vector3.Distance(point, origin),
                    Vector3.Distance(point, _headBone.position),
                    local.y,
                    agent.height,
                    local.x,
                    out var clip))
            {
                StartHurt(planned, clip, now);
            }
            else
            {
                // No reaction, so only the pools change and the phase keeps running.
                WriteState(planned);
                // A missing reaction is logged only when it was blocked or the hit struck a bare
                // plate. In the second case the reason reads "core". An unblocked hit for which
                // SelectHurt picked nothing passes silently.
                if (ineligible is not null || plateBreak)
                {
                    Plugin.Log.LogInfo(
                        $"[Type05] damage reaction blocked robot={NetworkObjectId} reason={ineligible ?? "core"}");
                }
            }
        }

        // Hurt aborts a catch, the current motion step and any sensing.
        private void StartHurt(Type05State state, Type05Clip clip, double clipNow)
        {
            // An attacking robot first abandons its catch and has the catch cleared from the
            // state, so the hurt phase never inherits catch data.
            if (state.Phase == Type05Phase.Attacking)
            {
                AbortCatch("hurt", false);
                state = Type05ClipPlan.EndCatch(state);
            }

            // Only horizontal motion counts. _hurtDirection is the unit heading, or zero when the
            // robot stands still, and StumbleSpeed turns the clip and speed into the slide speed
            // that UpdateDamage applies during Hurt.
            var velocity = agent.velocity;
            velocity.y = 0f;
            var speed = velocity.magnitude;
            _hurtDirection = speed > 0f ? velocity / speed : Vector3.zero;
            _hurtSpeed = Type05DamageRules.StumbleSpeed(clip, speed);

            // The door event, motion step and sensing are all closed before the state is rebuilt,
            // because the hurt state overwrites what they were tracking.
            DoorEvent(Type05DoorEvent.Hurt, "hurt");
            AbortStep(clipNow);
            CancelSense("hurt", clipNow);
            var length = Plugin.ClipLengths[(int)clip];
            // The next allowed hurt time is derived from this clip's start and length. HurtBlocked
            // compares against it on later hits.
            _nextHurt = Type05DamageRules.NextHurt(clipNow, length);

            // ShownPose reports the pose currently on screen, so the hurt clip can blend from
            // where the body visibly is.
            ShownPose(state, clipNow, out var from, out var drop);
            // BeginHurt sets the hurt clip and EndDoorOp clears any door operation in the same
            // write.
            state = Type05ClipPlan.EndDoorOp(
                Type05ClipPlan.BeginHurt(state, clipNow, clip, from, drop));
            WritePhase(state);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage reaction robot={NetworkObjectId} clip={Type05ClipPlan.StateName(clip)} speed={_hurtSpeed:F2} end={clipNow + length:F3} next={_nextHurt:F3}"));
        }

        // Cancels a verification or a search before a reaction overwrites either.
        private void CancelSense(string reason, double clipNow)
        {
            // With no sense tracker or no active sensing there is nothing to cancel, and nothing
            // is logged.
            var sensing = State.SensePhase;
            if (_senses is null || sensing == Type05SensePhase.None)
            {
                return;
            }

            // The scanner cue is stopped only if, at this clip time, the verification is in its
            // scanning part.
            if (sensing == Type05SensePhase.Verifying
                && _senses.VerifyPhase(clipNow, false, false, out _) == Type05VerifyPhase.Scanning)
            {
                StopCueGroupHost(Type05CueGroup.Scanner);
            }

            if (sensing == Type05SensePhase.Searching)
            {
                EndSearchAction(reason, clipNow, false);
            }

            // Every cancellation clears the hunt handle and any remembered pickup failure, then
            // reports an outcome of -1 with both flags false to the sense tracker.
            LogHuntCancel(reason);
            _hunt.ClearHandle();
            _pickupFailure = null;
            _senses.Outcome(-1, false, false);
        }

        // Server, at zero reactor. A destructible build enters Dying and kills
        // once the fall has played; otherwise the robot shuts down and reboots
        // at the recovery time.
        private void Deplete(Type05State state, double clipNow)
        {
            // Settings are read at depletion time, so a setting changed mid-round applies to the
            // next depletion.
            var config = Plugin.ModConfig;
            var destructible = config.Destructible.Value;
            var recoverySeconds = config.RecoverySeconds.Value;
            var corpseLifetimeSeconds = config.CorpseLifetimeSeconds.Value;

            NoteDepletion(clipNow);
            // The reason string is chosen by the same destructible flag that later picks Dying or
            // Shutdown.
            AbortCatch(destructible ? "dying" : "shutdown", false);
            state = Type05ClipPlan.EndCatch(state);
            // Clearing _rebooting means a Waking phase left from an earlier reboot stops advancing
            // through UpdateDamage. Zeroing _hurtSpeed stops any stumble slide.
            _rebooting = false;
            _hurtSpeed = 0f;

            DoorEvent(Type05DoorEvent.Shutdown, destructible ? "dying" : "shutdown");
            AbortStep(clipNow);
            CancelSense(destructible ? "dying" : "shutdown", clipNow);

            // Remembered sounds are dropped so nothing heard before the depletion carries over.
            _hearing?.Clear();

            if (inSpecialAnimationWithPlayer != null)
            {
                CancelSpecialAnimationWithPlayer();
            }

            // A downed robot opens doors at speed zero until Reboot restores the enemy type's
            // multiplier.
            openDoorSpeedMultiplier = 0f;
            // Both pools are set to zero before the pose is sampled and the new phase is built on
            // top.
            state = Type05ClipPlan.WithPools(state, 0f, 0f);
            ShownPose(state, clipNow, out var from, out var drop);

            if (!destructible)
            {
                // _cycle counts shutdowns for the log. _shutdownPosition lets Reboot report how
                // far the body drifted while it was down.
                _cycle++;
                _recoverAt = Type05DamageRules.RecoverAt(clipNow, recoverySeconds);
                _shutdownPosition = transform.position;
                state = Type05ClipPlan.EndDoorOp(
                    Type05ClipPlan.BeginShutdown(state, clipNow, from, drop));
                WritePhase(state);

                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] damage shutdown robot={NetworkObjectId} cycle={_cycle} start={clipNow:F3} clipEnd={clipNow + Plugin.ClipLengths[(int)Type05Clip.Shutdown]:F3} recoverAt={_recoverAt:F3} killCalls={_killCalls}"));
            }
            else
            {
                // The lifetime is stored now and used only once the fall ends, when UpdateDamage
                // schedules removal of the corpse.
                _corpseLifetime = corpseLifetimeSeconds;
                state = Type05ClipPlan.EndDoorOp(
                    Type05ClipPlan.BeginDying(state, clipNow, Type05Clip.FallStart, from, drop));
                WritePhase(state);
                LogFinal(Type05Phase.Dying, Type05Clip.FallStart, clipNow);
            }
        }

        // Server. Advances the hurt, shutdown, reboot, dying and dead phases.
        private bool UpdateDamage(double clipNow)
        {
            // Returns true while a damage phase owns this tick: Hurt, Shutdown, Dying, Dead, and
            // Waking while a reboot is running. It returns false otherwise.
            var state = State;

            switch (state.Phase)
            {
                case Type05Phase.Hurt:
                {
                    // The stumble slide moves the agent by speed times frame time. At 1.5 and a
                    // 0.02 s frame that is 0.03 units per tick, applied only while on the NavMesh.
                    if (_hurtSpeed > 0f && agent.isOnNavMesh)
                    {
                        agent.Move(_hurtDirection * (_hurtSpeed * Time.deltaTime));
                    }

                    // The hurt ends at the clip's start plus its length from Plugin.ClipLengths,
                    // indexed by the stored clip.
                    var end = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
                    if (clipNow >= end)
                    {
                        // After a slide, the transform is sent at once so clients settle on the
                        // final position.
                        if (_hurtSpeed > 0f)
                        {
                            ForceTransformSend();
                        }

                        _hurtSpeed = 0f;
                        // Continuing from the clip end rather than from now keeps later timing
                        // aligned with the animation even when the tick lands late.
                        ContinueAfterStop(SenseNext.FreshStop, end);
                    }

                    return true;
                }
                case Type05Phase.Shutdown:
                {
                    // The reboot is stamped with _recoverAt rather than with now, so the wake clip
                    // starts exactly at the scheduled time.
                    if (clipNow >= _recoverAt)
                    {
                        Reboot(_recoverAt);
                    }

                    return true;
                }
                case Type05Phase.Waking:
                {
                    // A Waking phase that did not come from Reboot is left to other code.
                    if (!_rebooting)
                    {
                        return false;
                    }

                    var wakeLength = Plugin.ClipLengths[(int)Type05Clip.Wake];
                    // When the wake clip is done, the normal loop starts at the exact end time of
                    // the wake. The state is then re-read, because StartLoop has written a new
                    // one.
                    if (Type05ClipPlan.WakeDone(state, clipNow, wakeLength))
                    {
                        _rebooting = false;
                        StartLoop(state.ClipStartTime + wakeLength);
                        var resumed = State;
                        Plugin.Log.LogInfo(
                            $"[Type05] damage resumed robot={NetworkObjectId} cycle={_cycle} phase={resumed.Phase} sense={resumed.SensePhase}");
                    }

                    return true;
                }
                case Type05Phase.Dying:
                {
                    // Dying runs in two stages, FallStart then FallEnd. Each stage waits for its
                    // own clip to finish.
                    var clipEnd = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
                    if (clipNow < clipEnd)
                    {
                        return true;
                    }

                    // The second stage starts at the first stage's end time with no blend clip and
                    // zero drop, so the two clips join without a gap.
                    if (state.Clip == (int)Type05Clip.FallStart)
                    {
                        WritePhase(Type05ClipPlan.BeginDying(
                            state, clipEnd, Type05Clip.FallEnd, (Type05Clip)Type05State.NoClip, 0f));
                        LogFinal(Type05Phase.Dying, Type05Clip.FallEnd, clipEnd);
                    }
                    else if (HoldsFallForHandover())
                    {
                        return true;
                    }
                    else
                    {
                        // The Dead phase is written before FinalKill, because KillEnemy on clients
                        // only accepts a kill once they see Dead.
                        WritePhase(Type05ClipPlan.Dead(state));
                        DoorEvent(Type05DoorEvent.FinalDeath, "death");
                        FinalKill();
                        _corpseRemoveAt =
                            Type05DamageRules.CorpseRemoveAt(clipNow, _corpseLifetime);
                        LogFinal(Type05Phase.Dead, Type05Clip.FallEnd, clipNow);
                    }

                    return true;
                }
                case Type05Phase.Dead:
                {
                    // The removal time is set to infinity before despawning, so the corpse is
                    // removed only once.
                    if (clipNow >= _corpseRemoveAt)
                    {
                        _corpseRemoveAt = double.PositiveInfinity;
                        Plugin.Log.LogInfo(FormattableString.Invariant(
                            $"[Type05] damage corpse removed robot={NetworkObjectId} at={clipNow:F3}"));
                        NetworkObject.Despawn();
                    }

                    return true;
                }
            }

            return false;
        }

        private void LogFinal(Type05Phase phase, Type05Clip clip, double at)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage final robot={NetworkObjectId} phase={phase} clip={Type05ClipPlan.StateName(clip)} at={at:F3} killCalls={_killCalls}"));
        }

        private void Reboot(double at)
        {
            // The log records the lamp, door speed and drift as they stood during shutdown. It is
            // written before doors are restored.
            var lamp = _lamp != null ? Flag(_lamp.enabled) : "-";
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage gate robot={NetworkObjectId} phase=Shutdown speed={Planar(agent.velocity):F2} drift={Vector3.Distance(transform.position, _shutdownPosition):F3} senses=skipped lamp={lamp} doors={openDoorSpeedMultiplier:F2}"));

            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            // This flag lets the Waking case in UpdateDamage advance the reboot to completion.
            _rebooting = true;

            // The reactor refills to _reactorMax while the plate stays at zero, so a rebooted
            // robot has no plate.
            var planned = Type05ClipPlan.WithPools(
                State, 0f, _reactorMax);
            ShownPose(planned, at, out var from, out var drop);
            planned = Type05ClipPlan.BeginRebooting(planned, at, from, drop);
            // The current position and yaw are stored in the state's transfer fields as part of
            // the same write.
            var pos = transform.position;
            planned.TransferX = pos.x;
            planned.TransferY = pos.y;
            planned.TransferZ = pos.z;
            planned.TransferYaw = transform.eulerAngles.y;
            WritePhase(planned);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage reboot robot={NetworkObjectId} cycle={_cycle} at={at:F3} plate={planned.PlateHealth:F2} reactor={planned.ReactorHealth:F2}/{_reactorMax:F2} clip={Type05ClipPlan.StateName(Type05Clip.Wake)} pose=({pos.x:F2},{pos.y:F2},{pos.z:F2}) yaw={planned.TransferYaw:F1} gen={planned.TransferGeneration}"));
        }

        private bool UpdateStun(double clipNow)
        {
            // TrackStun compares against _wasStunned to report only the moments a stun starts or
            // ends. On other ticks it reports None.
            var edge = EnemyStun.TrackStun(this, ref _wasStunned);
            if (edge is not StunEdge.None)
            {
                // A recovery estimate is logged only for the start of a timed stun. For example,
                // clipNow 10, timer 1 and multiplier 2 give 12.000. Indefinite stuns and end edges
                // log a dash.
                var writable =
                    edge == StunEdge.Started && stunnedIndefinitely <= 0
                        ? FormattableString.Invariant(
                            $"{clipNow + stunNormalizedTimer * enemyType.stunTimeMultiplier:F3}")
                        : "-";
                Plugin.Log.LogInfo(
                    $"[Type05] damage stun robot={NetworkObjectId} edge={edge} phase={State.Phase} recoverAt={writable}");
            }

            // A stun that begins during door work interrupts that work once, at the start edge.
            if (edge == StunEdge.Started && DoorBusy)
            {
                StunDoorWork(clipNow);
            }

            // While stunned the agent is held, and returning true tells the caller this tick is
            // taken.
            if (_wasStunned)
            {
                EnemyStun.HoldAgent(this);
                return true;
            }

            // On the end edge the agent is released only when the current motion step is Walk.
            if (edge == StunEdge.Ended && _step == MotionStep.Walk)
            {
                EnemyStun.ReleaseAgent(this);
            }

            return false;
        }

        private void FinalKill()
        {
            // _finalKill is the server's only pass through the KillEnemy gate. canDie is true just
            // for this call and is reset in finally even if the kill throws.
            _finalKill = true;
            _killCalls++;
            enemyType.canDie = true;
            try
            {
                KillEnemyOnOwnerClient();
            }
            finally
            {
                enemyType.canDie = false;
            }
        }

        /// <summary>
        /// Kills are gated by this component's own rules, not by health alone. A repeat call on an
        /// already dead robot does nothing.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (isEnemyDead)
            {
                return;
            }

            var machine = IsServer ? "host" : "client";
            // The server allows a kill only after FinalKill. A client allows one only once the
            // synchronised phase is Dead.
            var permitted = IsServer ? _finalKill : State.Phase == Type05Phase.Dead;
            if (!permitted)
            {
                // A client asked to kill during Dying remembers the request. ApplyDamage replays
                // it when Dead arrives. Other refusals are only logged.
                var deferred = !IsServer && State.Phase == Type05Phase.Dying;
                _killDeferred |= deferred;
                Plugin.Log.LogInfo($"[Type05] damage kill {(deferred ? "deferred" : "refused")} robot={NetworkObjectId} machine={machine} phase={State.Phase}");
                return;
            }

            // creatureAnimator is null for the whole base kill and restored in finally. The
            // destroy argument is never passed on.
            var animator = creatureAnimator;
            creatureAnimator = null;
            enemyType.canDie = permitted;
            try
            {
                base.KillEnemy(false);
            }
            finally
            {
                enemyType.canDie = false;
                creatureAnimator = animator;
            }

            Plugin.Log.LogInfo($"[Type05] damage killed robot={NetworkObjectId} machine={machine} killCalls={(IsServer ? _killCalls.ToString() : "-")}");
        }

        // Every machine, on every write to the sync record and once after spawn.
        private void ApplyDamage(in Type05State previous, in Type05State current, bool spawn)
        {
            // The health seen by the base enemy comes from the reactor pool alone, through
            // ShownHealth.
            enemyHP = Type05DamageRules.ShownHealth(current.ReactorHealth);

            // The plate mesh is drawn only while plate health is positive, so a depleted or
            // rebooted robot shows a bare chest.
            var plateAttached = current.PlateHealth > 0f;
            if (_plateRenderer != null)
            {
                _plateRenderer.enabled = plateAttached;
            }

            // PlateBreaks decides from the old and new plate health, the body index and the spawn
            // flag whether this write is the moment the plate came off.
            if (Type05DamageRules.PlateBreaks(
                    previous.PlateHealth,
                    current.PlateHealth,
                    previous.BodyIndex,
                    current.BodyIndex,
                    spawn))
            {
                // Body indices 0 to 7 use their own slot and any other index shares slot 8. Body 3
                // maps to slot 3, and -1 or 12 map to 8.
                var slot = PlateSlot(current.BodyIndex);
                // Debris is made only when the state asks for it and the slot is empty, so each
                // slot holds at most one loose plate.
                if (current.PlateDebris && _loosePlates[slot] == null)
                {
                    DropLoosePlate(slot);
                }

                LogPlate(current.PlateDebris ? "spawned" : "disabled");
            }
            else if (spawn && !plateAttached)
            {
                LogPlate("initially-bare");
            }

            // On spawn a late joiner resumes the spark beats of the current clip at the elapsed
            // time. With no beats for that phase and clip the index is zero.
            if (spawn)
            {
                var beats = Type05DamageRules.SparkTimes(
                    current.Phase, (Type05Clip)current.Clip);
                _sparkNext = beats is null
                    ? 0
                    : Type05DamageRules.FirstSpark(
                        beats, (float)(ServerNow - current.ClipStartTime));
            }
            else if (previous.Phase != current.Phase || previous.Clip != current.Clip)
            {
                _sparkNext = 0;
            }

            // Only writes that touch a pool, the spawn application, or a move into or out of a
            // damage phase are logged.
            if (spawn
                || !previous.PlateHealth.Equals(current.PlateHealth)
                || !previous.ReactorHealth.Equals(current.ReactorHealth)
                || (previous.Phase != current.Phase
                    && (DamagePhase(previous.Phase) || DamagePhase(current.Phase))))
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] damage sync robot={NetworkObjectId} machine={(IsServer ? "host" : "client")} plate={current.PlateHealth:F2} reactor={current.ReactorHealth:F2} hp={enemyHP} phase={current.Phase} spawnApply={Flag(spawn)}"));
            }

            // On spawn a dead robot is only presented as dead, without running a kill. On a client
            // with a deferred kill, KillEnemy runs now that Dead permits it.
            if (current.Phase == Type05Phase.Dead && !isEnemyDead)
            {
                if (spawn)
                {
                    PresentDead();
                }
                else if (!IsServer && _killDeferred)
                {
                    _killDeferred = false;
                    KillEnemy();
                }
            }
        }

        private static bool DamagePhase(Type05Phase phase)
        {
            return phase is Type05Phase.Hurt or Type05Phase.Shutdown or Type05Phase.Dying
                or Type05Phase.Dead;
        }

        private static int PlateSlot(int body)
        {
            return body is >= 0 and < 8 ? body : 8;
        }

        private int LoosePlateCount()
        {
            var count = 0;
            for (var index = 0; index < _loosePlates.Length; index++)
            {
                if (_loosePlates[index] != null)
                {
                    count++;
                }
            }

            return count;
        }

        private void LogPlate(string debris)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage plate robot={NetworkObjectId} attached=false debris={debris} layer={12} count={LoosePlateCount()}"));
        }

        // The presentation half of a kill: the scan node's collider and the
        // agent are switched off.
        private void PresentDead()
        {
            // Sets the dead flag directly, without KillEnemy, for machines that join after the
            // kill.
            isEnemyDead = true;

            var scan = GetComponentInChildren<ScanNodeProperties>();
            var scanCollider = scan != null ? scan.GetComponent<Collider>() : null;
            if (scanCollider != null)
            {
                scanCollider.enabled = false;
            }

            if (agent != null)
            {
                agent.enabled = false;
            }
        }

        private void UpdateDamagePresentation()
        {
            var state = State;
            // Sparks play only while the state marks an electrical fault and a core bone exists.
            if (!state.ElectricalFault || _core == null)
            {
                return;
            }

            var beats = Type05DamageRules.SparkTimes(
                state.Phase, (Type05Clip)state.Clip);
            if (beats is null)
            {
                return;
            }

            var elapsed = (float)(ServerNow - state.ClipStartTime);
            // Every beat whose time has passed plays in the same frame. With beats 0.2, 0.5 and
            // 0.9, elapsed 0.6 and index 0, two sparks play and the index becomes 2.
            while (_sparkNext < beats.Length && beats[_sparkNext] <= elapsed)
            {
                Type05Body.PlaySpark(_core.position, _core);
                _sparkNext++;
            }
        }

        private void DropLoosePlate(int slot)
        {
            if (_plateRenderer == null)
            {
                return;
            }

            var bone = _plateRenderer.transform;
            var world = bone.lossyScale;
            var scale = world;
            Mesh mesh;
            // A skinned plate is baked into a new mesh owned by this slot and destroyed on
            // despawn, and its scale stays at one. A plain mesh filter's shared mesh gets the
            // bone's world scale instead.
            if (_plateRenderer is SkinnedMeshRenderer skinned)
            {
                var baked = new Mesh { name = "Type05LoosePlate" };
                _loosePlateMeshes[slot] = baked;
                skinned.BakeMesh(baked);
                baked.RecalculateBounds();
                mesh = baked;
                scale = Vector3.one;
            }
            else
            {
                var filter = _plateRenderer.GetComponent<MeshFilter>();
                mesh = filter == null ? null : filter.sharedMesh;
            }

            // Without a mesh no debris is made and the slot stays empty. A baked mesh is already
            // recorded by then.
            if (mesh == null)
            {
                return;
            }

            var debris = new GameObject("Type05LoosePlate")
            {
                layer = 12,
            };
            // The object is recorded in its slot at once, which lets ApplyDamage and the despawn
            // cleanup find it.
            _loosePlates[slot] = debris;
            debris.transform.SetPositionAndRotation(bone.position, bone.rotation);
            debris.transform.localScale = scale;

            var filter2 = debris.AddComponent<MeshFilter>();
            filter2.sharedMesh = mesh;
            var renderer = debris.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = _plateRenderer.sharedMaterials;
            // AcquirePlate is asked for a coat matching the current blood level. Any coat left in
            // the slot is released before the new one is stored.
            var coat = _bloodCoat?.AcquirePlate(State.BloodLevel, out _);
            ReleaseLoosePlateCoat(slot);
            if (coat != null)
            {
                _loosePlateCoats[slot] = coat;
                Type05BloodCoat.SetBaseMap(renderer, 0, coat);
            }

            // The box is sized from the mesh bounds in the debris object's own space.
            var box = debris.AddComponent<BoxCollider>();
            var bounds = mesh.bounds;
            box.center = bounds.center;
            box.size = bounds.size;
            box.includeLayers = 855638016;
            box.excludeLayers = 1074790912;

            var body = debris.AddComponent<Rigidbody>();
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode =
                CollisionDetectionMode.ContinuousDynamic;
            // The plate starts moving forward and down from the robot, with a random spin on each
            // axis within plus or minus the spin constant.
            body.velocity =
                transform.forward * 0.635f + Vector3.down * 0.381f;
            const float spin = 0.7853982f;
            body.angularVelocity = new Vector3(
                UnityEngine.Random.Range(-spin, spin),
                UnityEngine.Random.Range(-spin, spin),
                UnityEngine.Random.Range(-spin, spin));
        }

        private void OnNetworkDespawnDamage()
        {
            // The count is taken before clearing so the log reports how many plates existed.
            var count = LoosePlateCount();
            // Each slot is emptied in full: object, baked mesh and coat, so nothing of a despawned
            // robot stays in the scene.
            for (var index = 0; index < _loosePlates.Length; index++)
            {
                if (_loosePlates[index] != null)
                {
                    Destroy(_loosePlates[index]);
                }

                if (_loosePlateMeshes[index] != null)
                {
                    Destroy(_loosePlateMeshes[index]);
                }

                ReleaseLoosePlateCoat(index);
                _loosePlates[index] = null;
                _loosePlateMeshes[index] = null;
            }

            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] damage cleanup robot={NetworkObjectId} loosePlate={count}"));
        }

        private void ReleaseLoosePlateCoat(int slot)
        {
            // Calling this on an empty slot only sets it to null.
            if (_loosePlateCoats[slot] is not null)
            {
                Type05BloodAssets.Release(_loosePlateCoats[slot]);
            }
            _loosePlateCoats[slot] = null;
        }

        private void CreateDirector()
        {
            // One director slot per player script. Without a round instance there are zero slots
            // and zero-length arrays.
            var slots = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts.Length
                : 0;
            _director = new Type05DirectorMind(slots);
            _directorInputs = new Type05DirectorInput[slots];
            _directorSelectable = new bool[slots];
            _directorTried = new bool[slots];
            // The withdrawal buffers have a fixed size of 12, independent of the player count.
            _withdrawNodes = new Vector3[12];
            _withdrawAway = new float[12];
        }

        private void DropDirector()
        {
            // Once the director is null, UpdateDirector returns at its first check.
            _director = null;
            _directorRunning = false;
            _withdrawPending = false;
        }

        // Server, once a second while enabled: tracks every player slot, feeds
        // the director its inputs and reports phase changes.
        private void UpdateDirector()
        {
            if (_director is null || StartOfRound.Instance == null)
            {
                return;
            }

            // Director timing uses RuleNow, not the clip clock used by the damage phases.
            var now = RuleNow;
            var config = Plugin.ModConfig;
            // Turning the director off stops it once. Later disabled calls just return.
            if (!config.DirectorEnabled.Value)
            {
                if (_directorRunning)
                {
                    StopDirector(now);
                }

                return;
            }

            var strength = config.DirectorStrength.Value;
            // Starting sets _directorTickAt to now, so the first tick runs in this same call.
            if (!_directorRunning)
            {
                StartDirector(now, config, strength);
            }

            if (now < _directorTickAt)
            {
                return;
            }

            _directorTickAt = now + 1d;
            var players = StartOfRound.Instance.allPlayerScripts;
            // Slots are bounded by both the live player array and the director's size, whichever
            // is smaller.
            var count = Math.Min(players.Length, _director.Slots);
            var state = State;
            var active = DirectorActive(state.Phase);
            var position = transform.position;

            for (var slot = 0; slot < count; slot++)
            {
                var player = players[slot];
                var valid = player != null && player.isPlayerControlled && !player.isPlayerDead;
                // Invalid players report client 0 and, below, infinite distance and no engagement
                // or visibility.
                var clientId = valid ? player.actualClientId : 0UL;
                // The previous client is read before Track updates the record, so removal and
                // replacement are logged against, and cleaned up for, the player who left.
                var previousClient = _director.Client(slot);
                var track = _director.Track(slot, valid, clientId, now);
                if (track != Type05DirectorTrack.None)
                {
                    LogRecord(slot, track, previousClient, clientId, player, now);
                }

                if (track == Type05DirectorTrack.Removed || track == Type05DirectorTrack.Replaced)
                {
                    DirectorGone(previousClient, now);
                }

                ref var input = ref _directorInputs[slot];
                input.Valid = valid;
                input.ClientId = clientId;
                // Distance is measured only while the robot is in an active phase. Otherwise it
                // counts as infinitely far.
                input.RobotDistance = valid && active
                    ? Vector3.Distance(position, player.transform.position)
                    : float.PositiveInfinity;
                input.Engaged = valid && Engages(slot, clientId);
                input.Visible = valid && LastSaw(slot, clientId);
            }

            var pursuit = DirectorPursuit(state, active);
            // Adaptive pressure applies only when both AdaptivePressure and SearchTactics are on.
            _director.Pursue(
                now,
                config.AdaptivePressure.Value && config.SearchTactics.Value,
                in pursuit,
                config.DirectorReliefSeconds.Value);

            if (_director.PendingReliefBegun)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director relief pending robot {NetworkObjectId} at {now:F3}: pursuit pressure {_director.PendingRelief:F3}"));
            }

            if (_director.ReliefBegun)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director relief start robot {NetworkObjectId} at {now:F3}: pursuit pressure {_director.PendingRelief:F3}, until {_director.ReliefUntil:F3}"));
            }

            // Tick runs after every input and the pursuit update are in place, so this second's
            // decisions use fresh data.
            _director.Tick(now, strength, _directorInputs, _random);

            for (var slot = 0; slot < count; slot++)
            {
                var before = _director.PhaseBefore(slot);
                var after = _director.Phase(slot);
                // Only slots with a record whose phase changed in this tick are reported.
                if (!_director.Has(slot) || before == after)
                {
                    continue;
                }

                var released = _director.EnteredRelease(slot);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director phase robot {NetworkObjectId} at {now:F3} slot {slot} client {_director.Client(slot)}: {before} -> {after}{(released ? " (released)" : "")}, pressure {_director.Pressure(slot):F2}, intensity {_director.Intensity(slot):F2}, heat {_director.Heat(slot):F2}, rest until {_director.RestUntil(slot):F3}"));

                // A slot entering release has a withdrawal from that player queued.
                if (released)
                {
                    PendWithdrawal(slot, players[slot], strength, now);
                }
            }
        }

        private void StartDirector(double now, Type05Config config, int strength)
        {
            // The deferred-trail counter is reset with each start.
            _directorRunning = true;
            _directorTickAt = now;
            _trailsDeferred = 0;
            _director.Start(now);
            var profile = Type05DirectorTuning.Profile(strength);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director begin robot {NetworkObjectId} at {now:F3}: {_director.Slots} slots, strength {strength} (release {profile.Release:F0}, pressure {profile.PressureSeconds:F0} s, rest {profile.RestMin:F0}-{profile.RestMax:F0} s, reach x{profile.Reach:F2}, interval x{profile.Interval:F2}), interval {config.DirectorIntervalSeconds.Value:F1} s, radius {config.DirectorRadius.Value:F2} m, relief {config.DirectorReliefSeconds.Value:F1} s, adaptive pressure {Flag(config.AdaptivePressure.Value)}, cold trails {Flag(config.ColdTrails.Value)}, first attempt {_director.NextHint:F3}"));
        }

        private void StopDirector(double now)
        {
            // ulong.MaxValue marks no client for the order and trail owners. _directorStopped
            // records that a stop has taken place.
            _director.Clear();
            _directorRunning = false;
            _directorStopped = true;
            _withdrawPending = false;
            _withdrawLeg = false;
            _orderClient = ulong.MaxValue;
            _searchTrailOwner = ulong.MaxValue;
            _directorNoPlayer = false;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director off robot {NetworkObjectId} at {now:F3}: records, trails, relief and withdrawal cleared"));
        }

        // A tracked player left or was replaced: drop whatever still points at them.
        private void DirectorGone(ulong clientId, double now)
        {
            // Each reference to the departed client is cleared on its own, so a shared client id
            // clears all of them.
            if (_searchTrailOwner == clientId)
            {
                _searchTrailOwner = ulong.MaxValue;
            }

            if (_orderClient == clientId)
            {
                _orderClient = ulong.MaxValue;
            }

            // A queued withdrawal is dropped only when it belongs to this client. Withdrawals for
            // others stay pending.
            if (!_withdrawPending || _withdrawClient != clientId)
            {
                return;
            }

            _withdrawPending = false;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw dropped robot {NetworkObjectId} at {now:F3} client {clientId}: gone, from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}"));
        }
    }
}
