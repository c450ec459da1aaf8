/*
 * Server-side control of the bull's motion and recovery, plus the client presentation of rams,
 * flinches, death, animator parameters, late-join replay, variant skins, threat reporting and
 * footsteps. Server methods change behaviour through SetStateServer and ConfigureAgentMotion,
 * which also write the byte mirrors _networkState, _motionTier and _grazing. Clients read those
 * mirrors in UpdateAnimator and ApplyLateJoinState. Movement goes through MoveTo, which moves the
 * target out of the graze exclusions, samples the navmesh and releases the agent that StandStill
 * holds through EnemyStun. A ram runs from RamPlayerServer to RamHitClientRpc, where the victim is
 * pushed and damaged, and then into BeginRecoverServer. TrackMovement measures planar speed and
 * yaw rate, which drive the turn direction and animator playback speed.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace TeldeTra.AI
{
    /// <summary>
    /// Server-authoritative pasture bull. It grazes, roams and rests.
    /// It charges players who come too close, and a ram knocks them
    /// back and hurts them. Afterwards it holds still, calms, and
    /// backs away.
    /// </summary>
    public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Land a ram on a player: launch them up and forward, deal the
        /// ram damage (capped on a grudge follow-up), then hold still in
        /// Recover.
        /// </summary>
        private void RamPlayerServer(PlayerControllerB player)
        {
            // The direction mixes 0.75 up with 0.66 of flat forward and is normalized to about
            // (0.661 forward, 0.751 up), roughly 49° above the horizon. It is then scaled by
            // RamLaunchForce, so the force sets the length and never the angle.
            Vector3 launch = (Vector3.up * 0.75f + FlatForward() * 0.66f).normalized
                             * RamLaunchForce;
            int damage = RamDamage;
            bool followUp;
            // For the grudge target, the first ram sets _grudgeFirstRamDone and does full damage,
            // and every later ram on that player counts as a follow-up. Any other player counts as
            // a follow-up only during a grudge follow-up charge, and only if they are the current
            // target.
            if (GrudgeTargetServer() == player)
            {
                followUp = _grudgeFirstRamDone;
                _grudgeFirstRamDone = true;
            }
            else
            {
                followUp = _grudgeFollowUpCharge && player == targetPlayer;
            }
            // Follow-up damage is capped at 10: a RamDamage of 30 becomes 10, while a RamDamage of
            // 8 stays 8.
            if (followUp) damage = Mathf.Min(damage, 10);
            // The slot, damage and launch are computed here and sent to clients, which apply the
            // push and the hit. BeginRecoverServer then clears targetPlayer and holds the bull for
            // 1 second.
            RamHitClientRpc(player.playerClientId, damage, launch);
            BeginRecoverServer(1f);
            if (DebugLogsEnabled)
                Dbg($"#{NetworkObjectId}: rammed player slot {player.playerClientId}, " +
                    $"launch {launch} ({RamLaunchForce}), damage {damage}" +
                    $"{(followUp ? " (grudge follow-up)" : string.Empty)}; holding 1 s.");
        }

        /// <summary>
        /// Drop the target and enter Recover. With a hold, the bull
        /// stands still until the back-away time; without one it backs
        /// away at once.
        /// </summary>
        private void BeginRecoverServer(float holdSeconds = 0f)
        {
            // Clearing the target and the base chase flag stops the pursuit before the switch to
            // state 3 (Recover) at Walk tier. _calmTime marks CalmAfterSeconds from now.
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            SetStateServer(3);
            ConfigureAgentMotion(MotionTier.Walk);
            _calmTime = Time.time + CalmAfterSeconds;
            _moving = false;
            // With a hold, the bull stands and _backAwayTime records when the hold ends. Without
            // one, the time is zeroed and the bull backs away 6 m at once.
            if (holdSeconds > 0f)
            {
                StandStill();
                _backAwayTime = Time.time + holdSeconds;
                return;
            }
            _backAwayTime = 0f;
            BackAwayServer(6f);
        }

        /// <summary>
        /// Walk backwards along the bull's own line, kept clear of the
        /// ship and entrance. A point that is refused, or that does not
        /// end up behind the bull, leaves it standing.
        /// </summary>
        private void BackAwayServer(float distance = 6f)
        {
            // The retreat point lies distance metres straight behind the bull on the plane, using
            // its flat forward.
            Vector3 origin = transform.position;
            Vector3 back = -FlatForward();
            Vector3 point = origin + back * distance;
            // Clamping the point out of the exclusions can shift it sideways or even in front of
            // the bull, which is why IsBehind checks it next.
            if (ShipExclusionEverywhere)
                point = ClampOutsideGrazeExclusions(origin, point);
            if (IsBehind(origin, back, point))
            {
                // TryClearTripServer looks for a usable point within 4 m of the candidate. If it
                // refuses, the bull stands and the reason is logged.
                if (!TryClearTripServer(point, 4f, false, out Vector3 clear,
                        out string reason))
                {
                    StandStill();
                    if (DebugLogsEnabled)
                        Dbg($"#{NetworkObjectId}: back-off point {point} " +
                            $"refused ({reason}); stands.");
                    return;
                }
                // The cleared point may have moved, so it is checked again. _moving is reset so
                // MoveTo always issues a fresh request, even with a retarget distance of 0.
                if (IsBehind(origin, back, clear))
                {
                    _moving = false;
                    MoveTo(clear, 0f, MotionTier.Walk);
                    // If MoveTo stopped the bull, it has already stood still. If the sampled
                    // _moveTarget is still behind, the retreat proceeds. Otherwise the code falls
                    // through to StandStill, which cancels the move.
                    if (!_moving || IsBehind(origin, back, _moveTarget)) return;
                }
            }
            StandStill();
            if (DebugLogsEnabled)
                Dbg($"#{NetworkObjectId}: no retreat behind it clear of the " +
                    "ship and entrance; stands.");
        }

        /// <summary>
        /// Planar dot product with the back direction, strictly positive. Example: origin (0,0,0)
        /// facing +z gives back (0,0,-1); point (1,0,-6) scores 6 and counts as behind, (3,0,2)
        /// scores -2 and does not, and a point exactly abeam scores 0 and does not.
        /// </summary>
        private static bool IsBehind(Vector3 origin, Vector3 back, Vector3 point)
            => (point.x - origin.x) * back.x + (point.z - origin.z) * back.z > 0f;

        /// <summary>
        /// Entering Graze resets the graze cycle to its Stand phase and clears the follower and
        /// grudge follow-up flags. With the follow-up flag cleared, later rams on a non-grudge
        /// target are no longer capped.
        /// </summary>
        private void BeginGrazeServer()
        {
            SetStateServer(0);
            ConfigureAgentMotion(MotionTier.Walk);
            _grazePhase = GrazePhase.Stand;
            _followerSettled = false;
            _grudgeFollowUpCharge = false;
            StandStill();
        }

        /// <summary>
        /// Apply a state change on the server and update the
        /// late-join mirror. The base class performs the actual
        /// transition.
        /// </summary>
        private void SetStateServer(int state)
        {
            // Leaving Graze cancels this bull's social ambient card.
            if (state != 0) CancelSocialAmbientServer("left Graze");
            // The late-join mirror is written only after spawn and only when it differs. It is
            // updated even when the local behaviour index already matches.
            if (IsSpawned && _networkState.Value != (byte)state)
                _networkState.Value = (byte)state;
            // The base transition and its log run only on a real change of index.
            if (currentBehaviourStateIndex != state)
            {
                if (DebugLogsEnabled)
                    Dbg($"#{NetworkObjectId}: state " +
                        $"{StateName(currentBehaviourStateIndex)} -> {StateName(state)}.");
                SwitchToBehaviourState(state);
            }
        }

        /// <summary>
        /// Names for the state indices used across this file; any other value prints as its number.
        /// </summary>
        private static string StateName(int state) => state switch
        {
            0 => "Graze",
            1 => "Alert",
            2 => "Charge",
            3 => "Recover",
            4 => "Dead",
            5 => "Flee",
            _ => state.ToString(),
        };

        /// <summary>
        /// Mirrors the grazing pose for clients, where UpdateAnimator reads it.
        /// </summary>
        private void SetGrazing(bool grazing)
        {
            if (IsSpawned && _grazing.Value != grazing)
                _grazing.Value = grazing;
        }

        /// <summary>
        /// Set the agent's speed, acceleration and turn rate for a
        /// motion tier and mirror the tier to clients.
        /// </summary>
        private void ConfigureAgentMotion(MotionTier tier)
        {
            // Turning in place is only ticked on the Walk tier, so any other tier ends it. The
            // tier is recorded and mirrored even when there is no agent, and UpdateAnimator reads
            // mirrored byte 1 as trotting.
            _agentTier = tier;
            _probeSlowed = false;
            if (tier != MotionTier.Walk) _turningInPlace = false;
            if (IsSpawned && _motionTier.Value != (byte)tier)
                _motionTier.Value = (byte)tier;
            if (agent == null) return;
            // Acceleration and turn rate rise with the tier: Walk 6 and 90°/s, Trot 14 and 140°/s,
            // Charge 25 and 160°/s. Any tier other than Trot or Charge gets the Walk values.
            switch (tier)
            {
                case MotionTier.Trot:
                    agent.speed = TrotSpeed;
                    agent.acceleration = 14f;
                    agent.angularSpeed = 140f;
                    break;
                case MotionTier.Charge:
                    agent.speed = ChargeSpeed;
                    agent.acceleration = 25f;
                    agent.angularSpeed = 160f;
                    break;
                default: // Walk
                    agent.speed = WalkSpeed;
                    agent.acceleration = 6f;
                    agent.angularSpeed = 90f;
                    break;
            }
        }

        /// <summary>
        /// Move toward a point, at the Walk tier by default. Outside
        /// a charge, the point is first moved clear of the graze
        /// exclusions. A point that cannot be placed leaves the bull
        /// standing.
        /// </summary>
        private void MoveTo(Vector3 target,
            float retargetDistance,
            MotionTier tier = MotionTier.Walk)
        {
            // Any move ends the grazing pose, and a new tier reconfigures the agent before
            // pathing.
            SetGrazing(false);
            if (tier != _agentTier) ConfigureAgentMotion(tier);
            // Only moves outside a charge are routed, and only with ship exclusion on. detoured is
            // set when the clamp moved the target more than 0.5 m on the plane, for example a
            // target pushed 3 m out of an exclusion.
            bool routed = tier != MotionTier.Charge && ShipExclusionEverywhere;
            bool detoured = false;
            if (routed)
            {
                Vector3 detour = ClampOutsideGrazeExclusions(
                    transform.position, target);
                detoured = PlanarDistance(detour, target) > 0.5f;
                target = detour;
            }
            // A new path is made only when not moving, or when the requested target has moved more
            // than retargetDistance from the last request. The comparison uses the unsampled
            // target. Example: with retargetDistance 2, a 1.5 m shift keeps the current path and a
            // 2.5 m shift resamples.
            if (!_moving || (target - _requestedTarget).sqrMagnitude >
                retargetDistance * retargetDistance)
            {
                const float MoveSampleRadius = 4f;
                // A detoured target needs TryClearPoint, and any other target only a navmesh
                // sample within 4 m. A failed sample stands the bull still.
                if (!(detoured
                        ? TryClearPoint(target, MoveSampleRadius, out Vector3 p,
                            out _)
                        : TrySampleNavMesh(target, MoveSampleRadius, out p))
                    // A bull that is clear of the exclusions does not
                    // step into them; one already inside may continue
                    || (routed && !IsClearOfGrazeExclusions(p) &&
                        IsClearOfGrazeExclusions(transform.position)))
                {
                    StandStill();
                    return;
                }
                // The start time feeds ReachedPathEnd's one-second grace. The destination is the
                // sampled point, not the requested one.
                _requestedTarget = target;
                _moveTarget = p;
                _moveStartTime = Time.time;
                _moving = true;
                SetDestinationToPosition(_moveTarget, false);
            }
            // Releases the hold from StandStill on every call, even without a new path, unless the
            // bull is stunned or turning in place.
            if (!EnemyStun.IsStunned(this)
                && !_turningInPlace) EnemyStun.ReleaseAgent(this);
        }

        /// <summary>
        /// Rotate in place before a big heading change on the Walk
        /// tier: while turning, the agent is held and the bull faces
        /// its steering target, and the walk resumes once aligned. A
        /// blocked footprint skips the turn in place.
        /// </summary>
        private void TickTurnInPlaceServer()
        {
            // Turning in place needs a Walk-tier move, the option enabled and an agent on the
            // navmesh. Otherwise the blocked flag is cleared and any turn is ended.
            if (!_moving || _agentTier != MotionTier.Walk || !TurnInPlace
                || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                _turnFootprintBlocked = false;
                if (_turningInPlace) EndTurnInPlaceServer();
                return;
            }
            // While a path is pending, the current turn state is kept until the steering target is
            // current.
            if (agent.pathPending) return;
            Vector3 steering = agent.steeringTarget;
            Vector3 toSteering = steering - transform.position;
            toSteering.y = 0f;
            const float FaceDistance = 1f;
            // Within 1 m of the steering target on the plane, there is no reliable bearing.
            if (toSteering.sqrMagnitude < FaceDistance * FaceDistance)
            {
                // Too close to the steering target to give a bearing
                _turnFootprintBlocked = false;
                if (_turningInPlace) EndTurnInPlaceServer();
                return;
            }
            // The heading error runs from 0 to 180°. A turn starts above 60° and ends below 20°,
            // so the bull does not flicker at a single threshold.
            float error = Vector3.Angle(FlatForward(), toSteering);
            if (!_turningInPlace)
            {
                if (error <= 60f)
                {
                    _turnFootprintBlocked = false;
                    return;
                }
                // A turn refused once stays refused until the heading
                // error drops back in range.
                if (_turnFootprintBlocked) return;
                // Once the footprint probe has refused, it is not repeated each frame until the
                // error falls back to 60° or less.
                if (TurnFootprintBlockedServer())
                {
                    _turnFootprintBlocked = true;
                    if (DebugLogsEnabled)
                        Dbg($"#{NetworkObjectId}: footprint blocked for a " +
                            $"{error:0}° turn in place; arcs round instead.");
                    return;
                }
                // The agent is held so the bull rotates without moving along the path.
                _turningInPlace = true;
                EnemyStun.HoldAgent(this);
            }
            else if (error < 20f)
            {
                EndTurnInPlaceServer();
                return;
            }
            // Rotation is limited to 90° per second, so a 90° error falls under 20° in about 0.78
            // s if the steering target stays put.
            FaceTowards(steering, 90f * Time.deltaTime);
        }

        private void EndTurnInPlaceServer()
        {
            _turningInPlace = false;
            // A bull that is no longer moving, or that is stunned, stays held.
            if (_moving && !EnemyStun.IsStunned(this))
                EnemyStun.ReleaseAgent(this);
        }

        /// <summary>
        /// Stop where the bull stands: clear movement and turning
        /// and hold the agent.
        /// </summary>
        private void StandStill()
        {
            // moveTowardsDestination is the base class flag, and clearing it with the hold stops
            // both base movement and the agent.
            _moving = false;
            _turningInPlace = false;
            _separating = false;
            moveTowardsDestination = false;
            EnemyStun.HoldAgent(this);
        }

        /// <summary>True once the point is within 2 m on the plane,
        /// or the agent reports it has reached its path end.</summary>
        private bool ReachedMoveTarget()
            => PlanarDistance(transform.position, _moveTarget) <= 2f
               || ReachedPathEnd();

        /// <summary>True once a move older than a second has its
        /// agent within 2 m of the path end.</summary>
        private bool ReachedPathEnd()
            => _moving
               && Time.time - _moveStartTime > 1f
               && agent != null && agent.enabled
               && agent.isOnNavMesh && !agent.pathPending
               && agent.remainingDistance <= 2f;

        /// <summary>Turn toward a position, at most the given
        /// degrees this frame, no allocation.</summary>
        private void FaceTowards(Vector3 position, float maxDegrees)
        {
            // Only yaw changes because height is flattened. Within 0.1 m (squared 0.01), no
            // rotation is made, which avoids LookRotation of a near-zero vector.
            Vector3 toward = position - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(toward),
                maxDegrees);
        }

        /// <summary>The agent's navigation mask, with 0 read as
        /// every area.</summary>
        private int ResolveAreaMask() =>
            agentMask != 0 ? agentMask : NavMesh.AllAreas;

        /// <summary>One dwell between behaviour decisions, in the
        /// configured graze range (6-15 seconds by default).</summary>
        private float RollGrazeSeconds()
        {
            // The minimum is at least 1 s and the maximum at least the minimum. Config values of 0
            // and 5 give 1 to 5 s, while 8 and 4 give 8 to 8 s. Without config the range is 6 to
            // 15 s.
            float min = Mathf.Max(1f, Plugin.ModConfig?.GrazeSecondsMin.Value ?? 6f);
            float max = Mathf.Max(min,
                Plugin.ModConfig?.GrazeSecondsMax.Value ?? 15f);
            return BullRandom(min, max);
        }

        /// <summary>Night: past the enemy type's leave time, or the
        /// day mode is sundown or later.</summary>
        private bool IsNight()
        {
            // Without a TimeOfDay instance, it is always day. Without an enemy type, the leave
            // time is 1, so the day mode or a normalized time of 1 decides.
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return false;
            float leave = enemyType != null
                ? enemyType.normalizedTimeInDayToLeave : 1f;
            return tod.normalizedTimeOfDay >= leave
                   || tod.dayMode >= DayMode.Sundown;
        }

        /// <summary>A ram target is a controlled, living player
        /// outside the facility.</summary>
        private static bool IsValidRamTarget(
            PlayerControllerB player) =>
            player != null
            && player.isPlayerControlled
            && !player.isPlayerDead
            && !player.isInsideFactory;

        private Vector3 FlatForward()
        {
            // If the bull faces almost straight up or down, the flattened vector is near zero and
            // world forward is used instead.
            Vector3 flatForward = transform.forward;
            flatForward.y = 0f;
            return flatForward.sqrMagnitude > 0.0001f
                ? flatForward.normalized
                : Vector3.forward;
        }

        /// <summary>
        /// Horizontal distance only; height differences are ignored.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ---- Networking -------------------------------------------------

        [ClientRpc]
        private void HeadDuckClientRpc()
        {
            // A dead bull neither ducks nor calls.
            if (isEnemyDead) return;
            if (creatureAnimator != null)
                creatureAnimator.SetTrigger(HeadDuckHash);
            PlayVoiceWithJaw(alertClip, 1f, JawCue.Call);
        }

        [ClientRpc]
        private void RamHitClientRpc(ulong playerSlot, int damage, Vector3 launch)
        {
            if (!isEnemyDead)
            {
                // For 0.7 s, UpdateAnimator keeps Charging true even in Recover. If the animator
                // is not already in or entering Charge or RamHit, Charge is started from the
                // beginning before the trigger.
                _ramPresentationEndTime = Time.time + 0.7f;
                if (creatureAnimator != null)
                {
                    if (!IsAnimatorInCharge())
                        creatureAnimator.Play(ChargeStateHash, 0, 0f);
                    creatureAnimator.SetTrigger(RamHitHash);
                }
                CreatureAudioSetup.TransmitOneShot(creatureSFX, ramClip, 1f);
            }
            // The push and damage sit outside the isEnemyDead check, so they apply even if this
            // client already sees the bull dead. Nothing happens when the slot resolves to no
            // local player or a dead one.
            var victim = VictimRpc.LocalVictimFromSlot(playerSlot);
            if (victim == null || victim.isPlayerDead) return;
            // The launch is added to the victim's auto-fading external force after any wall
            // deflection. Damage 0 pushes without hurting.
            victim.externalForceAutoFade += DeflectLaunchFromWall(
                victim, launch);
            if (damage > 0)
                victim.DamagePlayer(damage, true, true, CauseOfDeath.Crushing);
        }

        /// <summary>
        /// Deflects the ram's launch off a wall the victim would be
        /// thrown into, so the push does not drive them into it.
        /// </summary>
        private static Vector3 DeflectLaunchFromWall(
            PlayerControllerB victim, Vector3 launch)
        {
            // A wall is looked for up to 4 m along the planar launch, from 1 m above the victim's
            // position. A hit whose normal has |y| above 0.7 is floor- or ceiling-like and is
            // ignored.
            StartOfRound setting = StartOfRound.Instance;
            Vector3 planar = new Vector3(launch.x, 0f, launch.z);
            float planarSpeed = planar.magnitude;
            if (setting == null || planarSpeed < 0.01f) return launch;
            if (!Physics.Raycast(
                    victim.transform.position + Vector3.up * 1f,
                    planar / planarSpeed, out RaycastHit hit, 4f,
                    setting.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)
                || Mathf.Abs(hit.normal.y) > 0.7f)
                return launch;
            Vector3 normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
            // towardWall is the part of the planar launch driving into the wall. Example: planar
            // (0,0,6) against normal (0,0,-1) gives 6. Adding 1.2 times that along the normal
            // gives (0,0,-1.2), a small outward bounce, and the vertical part is kept.
            float towardWall = -Vector3.Dot(planar, normal);
            if (towardWall <= 0f) return launch;
            planar += normal * (towardWall * 1.2f);
            Vector3 deflected = new Vector3(planar.x, launch.y, planar.z);
            if (DebugLogsEnabled)
                Dbg($"Ram launch {launch} deflected off " +
                    $"'{hit.collider.name}' {hit.distance:0.0} m ahead to " +
                    $"{deflected}.");
            return deflected;
        }

        /// <summary>
        /// The flinch on being hit: the hit trigger and a hurt call.
        /// </summary>
        [ClientRpc]
        private void HitFlinchClientRpc()
        {
            // A dead bull neither flinches nor cries.
            if (isEnemyDead) return;
            if (creatureAnimator != null)
                creatureAnimator.SetTrigger(HitHash);
            PlayVoiceWithJaw(BeetleBullSounds.PickHurtClip(), 1f, JawCue.Call);
        }

        // ---- Animator contract ------------------------------------------

        /// <summary>
        /// Restores the mirrored server state on a late-joining client.
        /// </summary>
        private void ApplyLateJoinState()
        {
            // Dead (4) kills the bull locally once, silences it and shows the dead pose. Other
            // states switch the local behaviour only when they are within enemyBehaviourStates.
            // The animator pose is replayed even when the state is out of range.
            int state = _networkState.Value;
            if (state == 4)
            {
                if (!isEnemyDead)
                {
                    KillEnemy();
                    // A corpse is not heard
                    if (creatureVoice != null) creatureVoice.Stop();
                }
                ReplayAnimatorState(state);
                return;
            }
            if (state != currentBehaviourStateIndex
                && state >= 0 && state < enemyBehaviourStates.Length)
                SwitchToBehaviourStateOnLocalClient(state);
            ReplayAnimatorState(state);
        }

        /// <summary>
        /// Replays the mirrored state's animator entry.
        /// </summary>
        private void ReplayAnimatorState(int state)
        {
            // Alert and Charge start the charge pose and Recover starts idle. Dead resets the
            // death trigger and jumps straight to the dead idle, then returns. Graze always calls
            // ReplayLyingAnimatorState first. Any other state does nothing.
            if (creatureAnimator == null) return;
            switch (state)
            {
                case 1:
                case 2:
                    creatureAnimator.Play(ChargeStateHash, 0, 0f);
                    break;
                case 3:
                    creatureAnimator.Play(IdleStateHash, 0, 0f);
                    break;
                case 4:
                    creatureAnimator.ResetTrigger(DeathHash);
                    creatureAnimator.Play(DeadIdleStateHash, 0, 0f);
                    return;
                case 0:
                    // Only a lying, sparring or curious bull needs its
                    // pose brought back.
                    if (!ReplayLyingAnimatorState() && !_sparring.Value
                        && !_curious.Value)
                        return;
                    break;
                default:
                    return;
            }
            // Pushes the parameters for the replayed pose right away rather than waiting for a
            // later update.
            UpdateAnimator();
        }

        /// <summary>Whether the animator sits in, or is entering,
        /// the Charge state.</summary>
        private bool IsAnimatorInCharge()
        {
            // Layer 0 only: Charge or RamHit now, or a transition heading into Charge.
            AnimatorStateInfo current = creatureAnimator.GetCurrentAnimatorStateInfo(0);
            if (current.shortNameHash == ChargeStateHash
                || current.shortNameHash == RamHitStateHash)
                return true;
            if (!creatureAnimator.IsInTransition(0)) return false;
            AnimatorStateInfo next = creatureAnimator.GetNextAnimatorStateInfo(0);
            return next.shortNameHash == ChargeStateHash;
        }

        private void TrackMovement(float deltaTime)
        {
            // Height is ignored. Both readings are smoothed with the factor 1 - exp(-8·dt), about
            // 0.125 at 60 fps. A zero dt gives a factor of 0 and leaves them unchanged.
            Vector3 position = transform.position;
            Vector3 motion = position - _lastFramePosition;
            motion.y = 0f;
            _lastFramePosition = position;
            float speed = deltaTime > 0f ? motion.magnitude / deltaTime : 0f;
            _planarSpeed = Mathf.Lerp(
                _planarSpeed, speed,
                1f - Mathf.Exp(-deltaTime * 8f));
            // DeltaAngle keeps the yaw step within ±180°. Yaw rates above 1080°/s, such as from a
            // snap of rotation, are dropped, but the yaw is still stored.
            float yaw = transform.eulerAngles.y;
            float yawRate = deltaTime > 0f
                ? Mathf.DeltaAngle(_lastFrameYaw, yaw) / deltaTime : 0f;
            _lastFrameYaw = yaw;
            if (Mathf.Abs(yawRate) <= 1080f)
                _yawRate = Mathf.Lerp(
                    _yawRate, yawRate,
                    1f - Mathf.Exp(-deltaTime * 8f));
        }

        /// <summary>
        /// Turn direction from measured motion: nearly still while
        /// yawing gives +1 or -1 by the yaw's sign, otherwise 0.
        /// </summary>
        private float MeasuredTurnDirection()
        {
            // Nonzero only when the bull is nearly still (below 0.3) and yawing faster than 30°/s.
            if (_planarSpeed >= 0.3f || Mathf.Abs(_yawRate) <= 30f) return 0f;
            return _yawRate < 0f ? -1f : 1f;
        }

        private void UpdateAnimator()
        {
            if (creatureAnimator == null) return;
            int state = currentBehaviourStateIndex;
            // On entering a state, stale triggers are cleared. HeadDuck is cleared on Recover,
            // Graze and Flee, RamHit and Hit on Graze, and the ambient triggers on every other
            // state.
            if (state != _animatedState)
            {
                // A state entry clears stale triggers.
                if (state == 3 || state == 0 || state == 5)
                    creatureAnimator.ResetTrigger(HeadDuckHash);
                if (state == 0)
                {
                    creatureAnimator.ResetTrigger(RamHitHash);
                    creatureAnimator.ResetTrigger(HitHash);
                }
                else ResetAmbientTriggers();
                _animatedState = state;
            }

            // The pose flags follow a priority order. Stun and lying suppress sparring, curious
            // and grazing, and sparring suppresses curious and grazing. Charging covers Alert,
            // Charge, and Recover within the ram window. Walking needs none of the others and a
            // measured speed above 0.2.
            bool stunned = EnemyStun.IsStunned(this);
            bool charging = state == 1 || state == 2
                            || state == 3 && Time.time < _ramPresentationEndTime;
            bool lying = state == 0 && _lying.Value;
            bool sparring = state == 0 && _sparring.Value && !stunned && !lying;
            bool curious = state == 0 && _curious.Value && !stunned && !lying
                           && !sparring;
            bool grazing = state == 0 && _grazing.Value && !stunned && !lying
                           && !sparring;
            bool walking = !charging && !grazing && !stunned && !lying
                           && !sparring && _planarSpeed > 0.2f;
            creatureAnimator.SetBool(StunnedHash, stunned);
            creatureAnimator.SetBool(ChargingHash, charging);
            creatureAnimator.SetBool(GrazingHash, grazing);
            creatureAnimator.SetBool(WalkingHash, walking);
            // Lying and the later optional parameters go through guarded setters or _has…Parameter
            // flags, while the four core bools are set directly.
            SetAnimatorBoolGuarded(LyingHash, lying);
            if (_hasSparringParameter)
                creatureAnimator.SetBool(SparringHash, sparring);
            if (_hasCuriousParameter)
                creatureAnimator.SetBool(CuriousHash, curious);
            SetAnimatorBoolGuarded(ListeningHash,
                state == 0 && ListeningPresented && !stunned && !lying && !sparring);
            SetAnimatorBoolGuarded(TrottingHash, walking && _motionTier.Value == 1);
            SetAnimatorFloatGuarded(SpeedHash, _planarSpeed);
            SetAnimatorFloatGuarded(TurnHash,
                charging || stunned || lying || sparring ? 0f : MeasuredTurnDirection());
            SetAnimatorBoolGuarded(SleepingHash, lying && IsSleepingPresentation);
            // Playback runs at 1 while stunned or lying, and otherwise follows
            // LocomotionPlaybackSpeed.
            creatureAnimator.speed = stunned || lying ? 1f : LocomotionPlaybackSpeed();
        }

        /// <summary>
        /// Playback speed for the locomotion states, scaled by measured
        /// speed (or yaw rate on the turn states) and clamped.
        /// </summary>
        private float LocomotionPlaybackSpeed()
        {
            // The turn states scale with yaw rate over 90°/s, clamped to 0.6–1.4: 45°/s gives 0.6
            // and 90°/s gives 1.
            int current = creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (current == TurnLStateHash || current == TurnRStateHash)
                return Mathf.Clamp(Mathf.Abs(_yawRate) / 90f,
                    0.6f, 1.4f);
            float referenceSpeed;
            float min = 0.6f;
            float max = 1.4f;
            // Walk is measured against 1.41 m/s and clamped to 0.5–1.5, so 1 m/s plays at about
            // 0.71. Trot is measured against 3.5 and Charge against 7, so a charge at 8 m/s plays
            // at about 1.14. Other states play at 1.
            if (current == WalkStateHash)
            {
                referenceSpeed = 1.41f;
                min = 0.5f;
                max = 1.5f;
            }
            else if (current == TrotStateHash) referenceSpeed = 3.5f;
            else if (current == ChargeStateHash) referenceSpeed = 7f;
            else return 1f;
            return Mathf.Clamp(_planarSpeed / referenceSpeed, min, max);
        }

        private void PresentDeath()
        {
            // Runs once per bull. Every locomotion bool and stale trigger is cleared so nothing
            // competes with the death trigger.
            if (_deathPresented || creatureAnimator == null) return;
            _deathPresented = true;
            CancelDustBathLocal();
            if (_hasSparringParameter)
                creatureAnimator.SetBool(SparringHash, false);
            if (_hasCuriousParameter)
                creatureAnimator.SetBool(CuriousHash, false);
            creatureAnimator.SetBool(WalkingHash, false);
            creatureAnimator.SetBool(GrazingHash, false);
            creatureAnimator.SetBool(ChargingHash, false);
            creatureAnimator.SetBool(StunnedHash, false);
            SetAnimatorBoolGuarded(TrottingHash, false);
            creatureAnimator.ResetTrigger(HeadDuckHash);
            creatureAnimator.ResetTrigger(RamHitHash);
            creatureAnimator.ResetTrigger(HitHash);
            creatureAnimator.SetTrigger(DeathHash);
            creatureAnimator.speed = 1f;
        }

        /// <summary>
        /// Network variable change callback; only the new value matters.
        /// </summary>
        private void OnVariantChanged(byte previous, byte current) =>
            ApplyVariant(current);

        /// <summary>
        /// Variant skin: swaps the body and eye materials whose names
        /// carry the variant prefix. Out-of-range variants fall back
        /// to the first.
        /// </summary>
        private void ApplyVariant(byte variant)
        {
            // Only variants 0–2 index the material tables, and any other value uses 0. Reapplying
            // the same index is skipped.
            int index = variant < 3 ? variant : 0;
            if (index == _appliedVariant) return;
            SwapVariantMaterial(bodyRenderer, "BB_Body_",
                Plugin.BodyVariantMaterials[index]);
            SwapVariantMaterial(eyesRenderer, "BB_Eyes_",
                Plugin.EyesVariantMaterials[index]);
            _appliedVariant = index;
        }

        private static void SwapVariantMaterial(
            SkinnedMeshRenderer renderer, string prefix, Material replacement)
        {
            if (renderer == null || replacement == null) return;
            // The array is edited and assigned back only if a slot changed. Every slot whose name
            // starts with the prefix, compared ordinally, is replaced. A slot already holding the
            // replacement is left alone.
            Material[] materials = renderer.sharedMaterials;
            bool swapped = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material != null && material != replacement
                    && material.name.StartsWith(
                        prefix, StringComparison.Ordinal))
                {
                    materials[i] = replacement;
                    swapped = true;
                }
            }
            if (swapped) renderer.sharedMaterials = materials;
        }

        // ---- IVisibleThreat ---------------------------------------------

        ThreatType IVisibleThreat.type => ThreatType.ForestGiant;
        /// <summary>
        /// Threat level is 3 while alive and 0 once dead. The look transform prefers the head bone,
        /// then the eye, then the root.
        /// </summary>
        int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition)
            => isEnemyDead ? 0 : 3;
        int IVisibleThreat.GetInterestLevel() => 1;
        Transform IVisibleThreat.GetThreatLookTransform() =>
            headBone != null ? headBone : (eye != null ? eye : transform);
        Transform IVisibleThreat.GetThreatTransform() => transform;
        /// <summary>
        /// Only the owner reports agent velocity; other peers report zero.
        /// </summary>
        Vector3 IVisibleThreat.GetThreatVelocity() =>
            IsOwner && agent != null && agent.enabled && agent.isOnNavMesh
                ? agent.velocity : Vector3.zero;
        float IVisibleThreat.GetVisibility() => isEnemyDead ? 0f : 1f;
        int IVisibleThreat.SendSpecialBehaviour(int id) => 0;
        GrabbableObject IVisibleThreat.GetHeldObject() => null;
        bool IVisibleThreat.IsThreatDead() => isEnemyDead;
    }

    /// <summary>
    /// Hoof footsteps: the bull's own surface clips where it has them,
    /// otherwise the game's footstep surface clips, heard locally and
    /// over transmitting walkie-talkies.
    /// </summary>
    public sealed partial class BeetleBullAI
    {
        /// <summary>
        /// Clamped to 0–1, with 0.9 when there is no config.
        /// </summary>
        private static float FootstepVolume => Mathf.Clamp01(
            Plugin.ModConfig?.FootstepVolume.Value ?? 0.9f);

        internal void OnFootstepEvent()
        {
            try
            {
                // Errors are logged rather than thrown. A step is skipped when the bull is dead,
                // the round is missing, volume is 0, or there are no surfaces or source.
                if (isEnemyDead) return;
                StartOfRound setting = StartOfRound.Instance;
                if (setting == null) return;

                float volume = FootstepVolume;
                if (volume <= 0f) return;

                FootstepSurface[] surfaces = ResolveFootstepSurfaces(setting);
                if (surfaces == null) return;
                AudioSource source = EnsureFootstepSource();
                if (source == null) return;
                // A footstep with no listener in range and no
                // transmitting radio is skipped.
                Vector3 steppingAt = transform.position;
                // A step is played for a listener within the source's max distance. With no such
                // listener, it still runs while any walkie is transmitting.
                bool heardByListener = FootstepListenerWithin(setting, steppingAt, source.maxDistance);
                if (!heardByListener && !AnyWalkieTransmitting()) return;
                FootstepSurface surface = surfaces[UpdateFootstepSurface(setting, surfaces, steppingAt)];
                bool charging = creatureAnimator != null
                                && creatureAnimator.GetBool(ChargingHash);
                BullSurface bullSurface = CurrentBullSurface(surface);
                AudioClip[] bullClips = BeetleBullSounds.StepClips(bullSurface);
                // The bull's own clips for the surface take precedence over the game's surface
                // clips.
                if (bullClips.Length > 0)
                {
                    PlayBullStep(source, bullClips, charging, volume, heardByListener);
                    return;
                }
                AudioClip[] clips = surface?.clips;
                if (clips == null || clips.Length == 0) return;

                int pick = UnityEngine.Random.Range(0, clips.Length);
                // A repeat of the last pick moves to the next clip. With 3 clips, a repeat of 2
                // becomes 0. With a single clip, the same clip plays again.
                if (pick == _previousFootstepClip)
                    pick = (pick + 1) % clips.Length;

                AudioClip clip = clips[pick];
                if (clip == null) return;

                // A charge uses a low fixed pitch and scales the volume by
                // ChargeFootstepVolumeScale, capped at 1. Otherwise the pitch is randomized
                // between 0.8 and 0.95.
                if (charging)
                {
                    source.pitch = 0.7f;
                    volume = Mathf.Min(1f, volume * ChargeFootstepVolumeScale);
                }
                else
                {
                    source.pitch = UnityEngine.Random.Range(0.8f, 0.95f);
                }
                _previousFootstepClip = pick;
                // Local playback needs a listener in range, but the walkie transmit call is made
                // either way.
                if (heardByListener) source.PlayOneShot(clip, volume);
                WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError(
                    $"[BeetleBullAI] OnFootstepEvent failed: {exception}");
            }
        }

        private BullSurface CurrentBullSurface(FootstepSurface surface)
        {
            // -1 means no terrain reading; 1 reads as grass and any other value as dirt. Without a
            // reading, the surface tag decides.
            if (_terrainFootstepGrass != -1)
                return _terrainFootstepGrass == 1
                    ? BullSurface.Grass : BullSurface.Dirt;
            return BeetleBullSounds.SurfaceFromTag(surface?.surfaceTag);
        }

        private void PlayBullStep(
            AudioSource source,
            AudioClip[] clips,
            bool charging,
            float volume,
            bool audibleHere)
        {
            AudioClip clip = BeetleBullSounds.PickRandom(clips, ref _previousBullStepClip);
            if (clip == null) return;
            // A charge uses pitch 0.8, a trotting animator uses the trot range, and otherwise the
            // walk range. Trotting counts only if the animator has the parameter.
            if (charging) source.pitch = 0.8f;
            else if (HasAnimatorParameter(TrottingHash)
                     && creatureAnimator.GetBool(TrottingHash))
                source.pitch = UnityEngine.Random.Range(BullTrotPitchMin, 0.95f);
            else source.pitch = UnityEngine.Random.Range(
                BullWalkPitchMin, BullWalkPitchMax);
            PlayFootstepClip(source, clip, volume, audibleHere);
            // A charge layers a second thud clip on the step at the same volume and pitch.
            if (charging)
            {
                AudioClip secondary = BeetleBullSounds.PickRandom(
                    BeetleBullSounds.ChargeThud,
                    ref _previousChargeThudClip);
                PlayFootstepClip(source, secondary, volume, audibleHere);
            }
        }
    }

}
