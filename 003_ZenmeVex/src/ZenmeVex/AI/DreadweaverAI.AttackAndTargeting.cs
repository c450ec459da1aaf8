/*
 * Runs the creature's attack loop on the server. It reveals at a chosen spot, then walks, crawls
 * or runs at the fixation target and starts a swing coroutine when in range. Damage goes by RPC
 * only to the victim's client, which reports a kill back. When the target escapes, the creature
 * vanishes, searches and reveals again, up to three links, before restarting the stalk cycle.
 * Shared fields tie the parts together: _targetClientId, _isAttackAnimating, _attackRoutine,
 * _nextAttackTime and _resolvePostTargetDownAfterSwing. Callers that set _nextActionTime after
 * EnterPhase must do so afterwards, because EnterPhase zeroes it.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI : EnemyAI
    {
        /// <summary>
        /// A first reveal teleports to position facing the target; a reengagement ignores position
        /// and only turns in place. Movement is held until the later of _presentationReadyAt + 0.12
        /// and now + 0.9. For example, if presentation is ready 1 second from now, the creature may
        /// move 1.12 seconds from now.
        /// </summary>
        private void CompleteAttackReveal(PlayerControllerB target, Vector3 position, AttackEngageMode engageMode, bool wasReengagement)
        {
            StopSearchIfNeeded();
            if (!wasReengagement)
            {
                TeleportFacing(position, GetPlayerFocusPoint(target));
            }
            else
            {
                FacePosition(GetPlayerFocusPoint(target), TurnSpeed * Time.deltaTime);
            }

            // These records feed the reposition flow: the target position seeds the recovery
            // search in BeginPursuitReposition, and the retry counter starts fresh for each
            // successful reveal.
            _lastAttackRevealPosition = transform.position;
            _hasLastAttackRevealPosition = true;
            _attackPlacementRetries = 0;
            _lastKnownAttackTargetPosition = target.transform.position;
            ResetAttackMovementRecovery(target);
            _attackEngageMode = engageMode;
            RevealServer(DecloakFlickerSeconds);
            PlayDirectionalCamoCueServer(wasReengagement ? 0.92f : 0.82f);

            _attackMovementReadyAt = Mathf.Max(_presentationReadyAt + 0.12f, Time.time + 0.9f);
            // Cleared here so TickPursuit refreshes the spotlight once after this reveal's hold
            // ends.
            _pursuitSpotlightProfileApplied = false;
            _nextAttackTime = DreadweaverGameplayPolicy.EarliestRevealDamage(Time.time, DecloakFlickerSeconds);
            _lostSightTimer = 0f;
            if (engageMode == AttackEngageMode.RunImmediately)
            {
                EnterPhase(StatePursuit);
            }
            else
            {
                // WalkThenRun picks one of two walk clips at random; every other non-run mode
                // crawls.
                _attackAdvanceAnimation = engageMode == AttackEngageMode.WalkThenRun
                    ? ChooseAttackWalkAnimation()
                    : AnimCrawl;
                // The advance is timed from the movement-ready time, so the reveal hold does not
                // shorten it. A walk revealed now ends roughly 0.9 + 3 = 3.9 seconds from now.
                _attackAdvanceEndTime = _attackMovementReadyAt + GetAttackAdvanceSeconds(engageMode);
                EnterPhase(StateCrawlAdvance);
            }
            // Called after EnterPhase so the agent stands still through the decloak. Both tick
            // methods keep it stopped until _attackMovementReadyAt.
            StopAgent();
            PlayAnimationServer(AnimWeaveFear, 0.08f, 0.16f);

            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] Attack reveal at {transform.position} ({engageMode}, reengage={wasReengagement}).");
            }
        }

        /// <summary>
        /// BeginPursuitReposition increments _rapidReengagementCount before the reveal is placed.
        /// So the first reposition (count 1) uses the even walk/crawl split. The second and third
        /// use 40% walk, 20% run and 40% crawl.
        /// </summary>
        private AttackEngageMode ChooseRepositionAttackEngageMode()
        {
            var roll = UnityEngine.Random.value;
            if (_rapidReengagementCount < 2)
            {
                return roll < 0.5f
                    ? AttackEngageMode.WalkThenRun
                    : AttackEngageMode.CrawlThenRun;
            }

            if (roll < 0.40f)
            {
                return AttackEngageMode.WalkThenRun;
            }

            if (roll < 0.60f)
            {
                return AttackEngageMode.RunImmediately;
            }

            return AttackEngageMode.CrawlThenRun;
        }

        private int ChooseAttackWalkAnimation()
        {
            return UnityEngine.Random.value < 0.5f ? AnimWalk1 : AnimWalk2;
        }

        /// <summary>
        /// A walk advance always lasts 3 seconds; a crawl uses CrawlAdvanceSeconds with a floor of
        /// 0.8.
        /// </summary>
        private float GetAttackAdvanceSeconds(AttackEngageMode engageMode)
        {
            return engageMode == AttackEngageMode.WalkThenRun
                ? 3f
                : Mathf.Max(0.8f, CrawlAdvanceSeconds);
        }

        /// <summary>
        /// Reads the stored mode from CompleteAttackReveal, so the speed matches the clip chosen
        /// there.
        /// </summary>
        private float GetAttackAdvanceSpeed()
        {
            return _attackEngageMode == AttackEngageMode.WalkThenRun
                ? AttackWalkSpeed
                : CrawlSpeed;
        }

        /// <summary>
        /// When the target becomes invalid mid-swing with a kill already reported, the creature
        /// holds still and the swing coroutine resolves at its end. Otherwise the outcome is
        /// resolved at once. The strike check comes before the advance timeout, so a target in
        /// range is swung at even on the last frame of the advance.
        /// </summary>
        private void TickCrawlAdvance(float deltaTime)
        {
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsValidTarget(target))
            {
                if (_resolvePostTargetDownAfterSwing && _isAttackAnimating)
                {
                    StopAgent();
                    return;
                }
                ResolvePostTargetDown();
                return;
            }

            // Refreshed each tick because the swing coroutine and the strike checks read
            // targetPlayer.
            targetPlayer = target;
            if (_isAttackAnimating)
            {
                StopAgent();
                return;
            }
            if (Time.time < _attackMovementReadyAt)
            {
                FacePosition(GetPlayerFocusPoint(target), TurnSpeed * deltaTime);
                StopAgent();
                return;
            }
            FollowAttackTarget(target, GetAttackAdvanceSpeed());
            FaceAttackMovement(target, deltaTime);

            // When movement recovery handles this tick, no strike or phase change happens in the
            // same frame.
            if (TickAttackMovementRecovery(target, deltaTime))
            {
                return;
            }

            if (Vector3.Distance(transform.position, target.transform.position) <= AttackRange
                && Time.time >= _nextAttackTime)
            {
                BeginAttackSwing(target);
            }
            else if (Time.time >= _attackAdvanceEndTime)
            {
                // The phase switch is paired with run speed and the run clip, since EnterPhase
                // only changes state and timers.
                EnterPhase(StatePursuit);
                ConfigureAgent(AttackSpeed);
                PlayAnimationServer(AnimRun, 0.14f, 0f);
            }
        }

        /// <summary>
        /// Pursuit behaves like the advance but at AttackSpeed. It also tracks lost sight and hands
        /// off to a vanish-and-reposition when the target gets away.
        /// </summary>
        private void TickPursuit(float deltaTime)
        {
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsValidTarget(target))
            {
                if (_resolvePostTargetDownAfterSwing && _isAttackAnimating)
                {
                    StopAgent();
                    return;
                }
                ResolvePostTargetDown();
                return;
            }

            targetPlayer = target;

            // The run ends in the attack pose. Let the clip/telegraph finish
            // before the damage frame and only then choose an exit.
            if (_isAttackAnimating)
            {
                StopAgent();
                return;
            }
            if (Time.time < _attackMovementReadyAt)
            {
                FacePosition(GetPlayerFocusPoint(target), TurnSpeed * deltaTime);
                StopAgent();
                return;
            }
            if (!_pursuitSpotlightProfileApplied)
            {
                _pursuitSpotlightProfileApplied = true;
                RefreshCreatureSpotlightServer();
            }
            FollowAttackTarget(target, AttackSpeed);
            FaceAttackMovement(target, deltaTime);

            if (TickAttackMovementRecovery(target, deltaTime))
            {
                return;
            }

            // Line of sight is recomputed only when PerceptionDue allows and is cached otherwise.
            // Being within 2.8 × AttackRange counts as contact even without sight; with
            // AttackRange 2, that is 5.6 units.
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (PerceptionDue())
            {
                _perceivedLineOfSight = distance <= CreatureSightRange
                    && HasClearLineOfSight(GetCreatureFocusPoint(), GetPlayerFocusPoint(target), target.transform);
            }
            if (_perceivedLineOfSight || distance <= AttackRange * 2.8f)
            {
                _lostSightTimer = 0f;
            }
            else if (TryTakeNoiseNearLastKnownTarget(out _))
            {
                _lostSightTimer = 0f;
            }
            else
            {
                _lostSightTimer += deltaTime;
            }

            // Either condition ends the run: distance beyond AttackLoseDistance, or no contact for
            // AttackLostSightGraceSeconds in a row.
            if (distance > AttackLoseDistance || _lostSightTimer >= AttackLostSightGraceSeconds)
            {
                BeginPursuitReposition("target escaped");
                return;
            }

            if (distance <= AttackRange && Time.time >= _nextAttackTime)
            {
                BeginAttackSwing(target);
            }
        }

        /// <summary>
        /// Counts rapid reengagements. With 3 already used, the chain ends and the stalk cycle
        /// restarts instead of repositioning again.
        /// </summary>
        private void BeginPursuitReposition(string reason)
        {
            if (_rapidReengagementCount >= 3)
            {
                RestartStalkCycle("target survived the reengagement chain");
                return;
            }

            _rapidReengagementCount++;
            StopManagedRoutines();
            StopAgent();
            VanishServer(true);
            EnterPhase(StateAttackVanishReposition);
            // Example: on the third link the extra delay is 2 × 1.25 = 2.5 seconds. The
            // first link adds nothing.
            var growingChainDelay = Mathf.Max(0, _rapidReengagementCount - 1) * 1.25f;
            // Must follow EnterPhase, which resets _nextActionTime to zero.
            _nextActionTime = Time.time
                + UnityEngine.Random.Range(PursuitRepositionCooldownMin, PursuitRepositionCooldownMax)
                + growingChainDelay;
            _attackStuckTimer = 0f;
            _nextAttackPathRepairTime = Time.time + AttackPathRepairCooldownSeconds;
            // Vector3.zero is treated as no remembered position, and the creature's own position
            // is searched instead.
            var remembered = _lastKnownAttackTargetPosition == Vector3.zero
                ? transform.position
                : _lastKnownAttackTargetPosition;
            StartAttackRecoverySearch(remembered);
            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] Pursuit reposition: {reason}.");
            }
        }

        /// <summary>
        /// While the reengage cue coroutine runs, nothing else happens. Before _nextActionTime the
        /// creature only keeps searching. After that, a placement attempt runs every 0.7 seconds.
        /// The search is relaxed once _repositionRelaxAt passes, 8 seconds after entering the
        /// phase. After 12 seconds without a spot, RetryAttackPlacement takes over.
        /// </summary>
        private void TickAttackVanishReposition()
        {
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsValidTarget(target))
            {
                ResolvePostTargetDown();
                return;
            }
            if (_reengageCueRoutine != null)
            {
                return;
            }
            // Fresh noise near the last known target position restarts the search there, at most
            // once every 4 seconds.
            if (Time.time >= _nextNoiseReseedTime
                && TryTakeNoiseNearLastKnownTarget(out Vector3 reseededNoise))
            {
                _nextNoiseReseedTime = Time.time + 4f;
                StartAttackRecoverySearch(reseededNoise);
            }
            if (Time.time < _nextActionTime)
            {
                MaintainAttackRecoverySearch(target.transform.position);
                return;
            }

            _nextActionTime = Time.time + 0.7f;
            bool relaxed = Time.time > _repositionRelaxAt;
            if (!TryFindAttackRevealPosition(
                    target,
                    relaxed,
                    PursuitRepositionMinDistance,
                    out Vector3 revealPosition,
                    Time.time - _phaseEnteredAt >= 8f))
            {
                MaintainAttackRecoverySearch(target.transform.position);
                if (Time.time - _phaseEnteredAt > 12f)
                {
                    RetryAttackPlacement(target, "no attack reposition found");
                }
                return;
            }

            BeginAttackReveal(
                target,
                revealPosition,
                ChooseRepositionAttackEngageMode());
        }

        /// <summary>
        /// Squared distances avoid a square root: the noise must lie within 12 units of
        /// _lastKnownAttackTargetPosition.
        /// </summary>
        private bool TryTakeNoiseNearLastKnownTarget(out Vector3 noisePosition)
        {
            if (!_noiseMemory.TryTake(3f, out noisePosition))
            {
                return false;
            }
            const float noiseRelevance = 12f;
            return (noisePosition - _lastKnownAttackTargetPosition).sqrMagnitude
                <= noiseRelevance * noiseRelevance;
        }

        /// <summary>
        /// Failed strike checks are throttled to one per PerceptionCheckInterval. The start check
        /// pads range by 0.75, more than the 0.45 used at the damage frame, so a swing can start
        /// slightly out of reach and still miss.
        /// </summary>
        private void BeginAttackSwing(PlayerControllerB target)
        {
            if (Time.time < _nextStrikeCheckTime)
            {
                return;
            }

            // No phase may carry a stale attack routine. Cancellation is
            // therefore centralized and also clears the attack-animation lock.
            if (_attackRoutine != null)
            {
                CancelAttackSwing(0f);
            }

            AttackProfile profile = ChooseAttackProfile();
            if (!CanStrikeTarget(target, profile, 0.75f))
            {
                _nextStrikeCheckTime = Time.time + PerceptionCheckInterval;
                return;
            }

            targetPlayer = target;
            _activeAttackProfile = profile;
            _attackRoutine = StartCoroutine(AttackSwingRoutine());
        }

        /// <summary>
        /// Cooldown is pushed only if a swing was animating. Max keeps any later cooldown already
        /// set, and a negative recovery counts as zero. Clearing the post-down flag stops a
        /// cancelled swing from resolving a kill later.
        /// </summary>
        private void CancelAttackSwing(float recoverySeconds)
        {
            if (_attackRoutine != null)
            {
                StopCoroutine(_attackRoutine);
                _attackRoutine = null;
            }

            if (_isAttackAnimating)
            {
                _nextAttackTime = Mathf.Max(_nextAttackTime, Time.time + Mathf.Max(0f, recoverySeconds));
            }

            _isAttackAnimating = false;
            _resolvePostTargetDownAfterSwing = false;
        }

        /// <summary>
        /// Plays at most once per creature, since the flag is set here and nothing in this code
        /// clears it. Without RPC support it plays only locally.
        /// </summary>
        private void TryPlayInitialAttackJumpscareServer()
        {
            if (!IsServer || _hasPlayedInitialAttackJumpscare || initialAttackClip == null)
            {
                return;
            }
            _hasPlayedInitialAttackJumpscare = true;
            if (CanSendRpc)
            {
                PlayOneShotClientRpc(OneShotInitialAttack, 1f);
            }
            else
            {
                PlayOneShotLocal(OneShotInitialAttack, 1f);
            }
        }

        /// <summary>
        /// The cooldown is set before the wind-up so ticks cannot start a second swing. During the
        /// wind-up the swing is cancelled with a full AttackCooldown if the target becomes invalid,
        /// the creature is stunned or dies, or the phase leaves pursuit and crawl.
        /// HitStaggerRoutine's switch to StateHit triggers that cancel.
        /// </summary>
        private IEnumerator AttackSwingRoutine()
        {
            int animation = _activeAttackProfile.AnimationCode;
            float totalDuration = GetAttackAnimationDuration(_activeAttackProfile);
            float strikeDelay = GetAttackStrikeDelay(_activeAttackProfile, totalDuration);

            _isAttackAnimating = true;
            _nextAttackTime = DreadweaverGameplayPolicy.NextSwingTime(Time.time, totalDuration, AttackCooldown);
            StopAgent();
            PlayAnimationServer(animation, 0.06f, 0f);
            TryPlayInitialAttackJumpscareServer();

            float strikeAt = Time.time + strikeDelay;
            while (Time.time < strikeAt)
            {
                if (!IsValidTarget(targetPlayer)
                    || EnemyStun.IsStunned(this)
                    || isEnemyDead
                    || (currentBehaviourStateIndex != StatePursuit
                        && currentBehaviourStateIndex != StateCrawlAdvance))
                {
                    CancelAttackSwing(AttackCooldown);
                    yield break;
                }
                FacePosition(GetPlayerFocusPoint(targetPlayer), TurnSpeed * Time.deltaTime);
                yield return null;
            }

            // Damage is attempted once per swing, at the strike frame, and only if no cancel or
            // stagger happened in between.
            if (_isAttackAnimating
                && !isEnemyDead
                && currentBehaviourStateIndex != StateHit)
            {
                ApplyAttackDamageIfValid();
            }

            // The remaining clip time is waited out, with 0.1 seconds as the floor, so
            // a strike placed near the end of the clip still gets a short recovery.
            yield return new WaitForSeconds(Mathf.Max(0.1f, totalDuration - strikeDelay));

            // Cleanup order matters: flags are cleared before ResolvePostTargetDown so a chain
            // pursuit starts with no swing lock. In the crawl phase, speed is left alone and the
            // next TickCrawlAdvance resumes following.
            bool resolveDown = _resolvePostTargetDownAfterSwing;
            _resolvePostTargetDownAfterSwing = false;
            _isAttackAnimating = false;
            _attackRoutine = null;
            if (resolveDown)
            {
                ResolvePostTargetDown();
            }
            else if (!isEnemyDead && currentBehaviourStateIndex == StatePursuit)
            {
                ConfigureAgent(AttackSpeed);
                PlayAnimationServer(AnimRun, 0.12f, 0f);
            }
        }

        /// <summary>
        /// Weighted roulette: negative weights count as zero, and the total is floored at 0.01 so
        /// all-zero weights still produce a roll. For example, with weights 1 and 3, a roll of 2.5
        /// becomes 1.5 after the first and -1.5 after the second, so the second profile wins. Float
        /// leftovers fall back to the last profile.
        /// </summary>
        private static AttackProfile ChooseAttackProfile()
        {
            float totalWeight = 0f;
            for (int i = 0; i < AttackProfiles.Length; i++)
            {
                totalWeight += Mathf.Max(0f, AttackProfiles[i].SelectionWeight);
            }
            float roll = UnityEngine.Random.value * Mathf.Max(0.01f, totalWeight);
            for (int i = 0; i < AttackProfiles.Length; i++)
            {
                roll -= Mathf.Max(0f, AttackProfiles[i].SelectionWeight);
                if (roll <= 0f)
                {
                    return AttackProfiles[i];
                }
            }
            return AttackProfiles[AttackProfiles.Length - 1];
        }

        /// <summary>
        /// The whole clip length is taken as the profile's RecoverySeconds.
        /// </summary>
        private float GetAttackAnimationDuration(AttackProfile profile)
        {
            return profile.RecoverySeconds;
        }

        /// <summary>
        /// An animation code that matches no profile falls back to AttackCooldown.
        /// </summary>
        private float GetAttackAnimationDuration(int animationCode)
        {
            for (int i = 0; i < AttackProfiles.Length; i++)
            {
                if (AttackProfiles[i].AnimationCode == animationCode)
                {
                    return GetAttackAnimationDuration(AttackProfiles[i]);
                }
            }
            return AttackCooldown;
        }

        /// <summary>
        /// The profile's strike time is scaled by configured over default damage delay, then
        /// clamped between 0.05 and 0.15 seconds before the clip ends. For example, a strike time
        /// of 0.6 at double the default delay gives 1.2, which a 1.0-second clip clamps to 0.85.
        /// </summary>
        private float GetAttackStrikeDelay(AttackProfile profile, float totalDuration)
        {
            float configuredScale = AttackDamageDelay / DefaultAttackDamageDelay;
            return Mathf.Clamp(profile.StrikeTimeSeconds * configuredScale, 0.05f, Mathf.Max(0.05f, totalDuration - 0.15f));
        }

        /// <summary>
        /// Only the server applies damage, and it re-checks the strike with a tighter 0.45 padding.
        /// Knockback is the horizontal direction to the target scaled to 18, plus 2 upward. When
        /// the target stands within 0.1 units horizontally, the creature's forward is used instead.
        /// </summary>
        private void ApplyAttackDamageIfValid()
        {
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsServer || !IsValidTarget(target))
            {
                return;
            }
            if (!CanStrikeTarget(target, _activeAttackProfile, 0.45f))
            {
                return;
            }

            Vector3 force = target.transform.position - transform.position;
            force.y = 0f;
            if (force.sqrMagnitude < 0.01f)
            {
                force = transform.forward;
            }
            force = force.normalized * 18f + Vector3.up * 2f;
            ApplyAttackDamageClientRpc(target.actualClientId, AttackDamage, force, VictimRpc.TargetOnly(target));
        }

        /// <summary>
        /// Every client receives the call, but only the living local player who is the victim takes
        /// damage. If that hit kills them, their client reports back to the server.
        /// </summary>
        [ClientRpc]
        private void ApplyAttackDamageClientRpc(ulong targetClientId, int damage, Vector3 force,
            ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (local == null || local.isPlayerDead) return;
            if (!VictimRpc.IsLocalVictim(targetClientId)) return;

            local.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, force);
            if (local.isPlayerDead || local.health <= 0)
            {
                ReportTargetDownServerRpc(targetClientId);
            }
        }

        /// <summary>
        /// The sender must be the victim itself, and the server re-checks that the player is dead.
        /// The killed id is stored even during a stagger, so a later ResolvePostTargetDown can
        /// still chain from it.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ReportTargetDownServerRpc(ulong targetClientId,
            ServerRpcParams serverRpcParams = default)
        {
            if (!IsServer || isEnemyDead
                || serverRpcParams.Receive.SenderClientId != targetClientId)
            {
                return;
            }
            _lastKilledTargetClientId = targetClientId;
            PlayerControllerB killed = ResolveTargetById(targetClientId);
            if (killed == null || !killed.isPlayerDead) return;

            if (_isHitStaggering) return;

            if (_isAttackAnimating)
            {
                // Keep the fixation until the committed animation reaches its
                // normal completion, then choose a chain target or reset.
                _resolvePostTargetDownAfterSwing = true;
            }
            else
            {
                ResolvePostTargetDown();
            }
        }

        /// <summary>
        /// The origin is attackOrigin or, without one, a point 0.65 of sight height up and 0.95 of
        /// horizontal scale ahead. Two range tests apply: feet to feet, and origin to a point 0.9
        /// above the target's feet.
        /// </summary>
        private bool CanStrikeTarget(PlayerControllerB target, AttackProfile profile, float rangePadding)
        {
            if (target == null)
            {
                return false;
            }

            Vector3 origin = attackOrigin != null
                ? attackOrigin.position
                : transform.position + Vector3.up * (GetSightOriginHeight() * 0.65f) + transform.forward * (GetHorizontalWorldScale() * 0.95f);
            Vector3 targetPoint = target.transform.position + Vector3.up * 0.9f;
            float range = AttackRange * profile.RangeMultiplier + Mathf.Max(0f, rangePadding);
            if (Vector3.Distance(transform.position, target.transform.position) > range)
            {
                return false;
            }

            Vector3 delta = targetPoint - origin;
            if (delta.magnitude > range)
            {
                return false;
            }
            Vector3 horizontal = delta;
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > 0.001f)
            {
                // The half-arc is clamped to 20–85 degrees. With a half-angle of 60, the cosine is
                // 0.5, so a target 70 degrees off forward (dot about 0.34) is rejected. Targets
                // almost straight above or below skip the arc test.
                float cosHalfArc = Mathf.Cos(Mathf.Clamp(AttackHitHalfAngle * profile.ArcMultiplier, 20f, 85f) * Mathf.Deg2Rad);
                if (Vector3.Dot(transform.forward, horizontal.normalized) < cosHalfArc)
                {
                    return false;
                }
            }

            return HasClearLineOfSight(origin, targetPoint, target.transform);
        }

        /// <summary>
        /// A chain happens only if the last killed id resolves to a dead player. The id is cleared
        /// either way, so a second call cannot chain again. If the creature is cloaked, a chain
        /// target triggers a half-length reveal, and the first hit is delayed by at least 1.5
        /// seconds.
        /// </summary>
        private void ResolvePostTargetDown()
        {
            PlayerControllerB killed = ResolveTargetById(_lastKilledTargetClientId);
            PlayerControllerB chainTarget = killed != null && killed.isPlayerDead
                ? FindChainTargetNear(killed)
                : null;
            _lastKilledTargetClientId = NoTargetClientId;

            if (chainTarget != null)
            {
                SetFixationTarget(chainTarget, "chain after kill");
                if (!_logicalVisible)
                {
                    RevealServer(Mathf.Max(0.05f, DecloakFlickerSeconds * 0.5f));
                }
                _nextAttackTime = Mathf.Max(_nextAttackTime, Time.time + 1.5f);
                _lostSightTimer = 0f;
                EnterPhase(StatePursuit);
                ConfigureAgent(AttackSpeed);
                PlayAnimationServer(AnimRun, 0.12f, 0f);
            }
            else
            {
                RestartStalkCycle("no chain target");
            }
        }

        /// <summary>
        /// Fully resets the attack chain back to the long sighting stage and hidden target
        /// acquisition. The first action waits 2.5–5 seconds.
        /// </summary>
        private void RestartStalkCycle(string reason)
        {
            StopManagedRoutines();
            StopSearchIfNeeded();
            StopAgent();
            VanishServer(_logicalVisible);

            _stage = SightingStage.Long;
            _rapidReengagementCount = 0;
            _attackPlacementRetries = 0;
            _hasLastAttackRevealPosition = false;
            _attackMovementReadyAt = 0f;
            SetFixationTarget(null, reason);
            EnterPhase(StateHiddenAcquireTarget);
            // Set after EnterPhase, which would otherwise zero it.
            _nextActionTime = Time.time + UnityEngine.Random.Range(2.5f, 5f);

            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] Restarting stalk cycle: {reason}.");
            }
        }

        /// <summary>
        /// Zeroing the action and perception timers lets the new phase act and perceive on its
        /// first tick unless the caller sets them afterwards. Some phases also reset their own
        /// bookkeeping here.
        /// </summary>
        private void EnterPhase(int state)
        {
            SetStateServer(state);
            _phaseEnteredAt = Time.time;
            _nextActionTime = 0f;
            _nextPerceptionTime = 0f;

            switch (state)
            {
                case StateHiddenFindWatch:
                    _hasPendingWatchPosition = false;
                    _isEndingSighting = false;
                    break;
                case StateSightingVisible:
                    _sightingFirstSeenAt = -1f;
                    _sightingSeenDistance = 0f;
                    _losLostSince = -1f;
                    _isEndingSighting = false;
                    break;
                case StateAttackVanishReposition:
                    _repositionRelaxAt = Time.time + 8f;
                    break;
            }
        }

        /// <summary>
        /// Stops the sighting-exit and reengage-cue coroutines and clears their handles so later
        /// checks see them as finished.
        /// </summary>
        private void StopHitInterruptedRoutines()
        {
            if (_sightingExitRoutine != null)
            {
                StopCoroutine(_sightingExitRoutine);
                _sightingExitRoutine = null;
            }
            _isEndingSighting = false;
            if (_reengageCueRoutine != null)
            {
                StopCoroutine(_reengageCueRoutine);
                _reengageCueRoutine = null;
            }
        }

        /// <summary>
        /// Clears the stun timer, the freeze and the stagger flag together, which lets report
        /// handling and ticks resume.
        /// </summary>
        private void EndHitStagger()
        {
            _damageStunUntil = 0f;
            ClearDamageStunFreeze();
            _isHitStaggering = false;
        }

        /// <summary>
        /// The phase is captured before switching to StateHit, so the recovery choice reflects what
        /// the creature was doing. The routine handle is cleared before EndHitStagger runs.
        /// </summary>
        private IEnumerator HitStaggerRoutine()
        {
            _isHitStaggering = true;
            StopSearchIfNeeded();
            int phaseBefore = currentBehaviourStateIndex;

            SetStateServer(StateHit);
            StopAgent();
            PlayAnimationServer(UnityEngine.Random.value < 0.35f ? AnimTakingDamage2 : AnimTakingDamage1, 0.05f, 0f);
            yield return new WaitForSeconds(DamageStunFreezeSeconds);
            _hitStaggerRoutine = null;
            EndHitStagger();

            if (isEnemyDead)
            {
                yield break;
            }

            // Setup, crawl, pursuit and reposition count as an active assault.
            bool wasActiveAssault = phaseBefore == StateAttackSetup || phaseBefore == StateCrawlAdvance || phaseBefore == StatePursuit || phaseBefore == StateAttackVanishReposition;
            PlayerControllerB attacker = ResolveTargetById(_lastHitByClientId);
            _lastHitByClientId = NoTargetClientId;
            PlayerControllerB current = ResolveTargetById(_targetClientId);

            // An interrupted assault goes back into pursuit if the creature is still visible. If
            // it is cloaked, it waits 0.8 seconds in phase 5.
            if (wasActiveAssault)
            {
                if (IsValidTarget(current))
                {
                    if (_logicalVisible)
                    {
                        EnterPhase(StatePursuit);
                        ConfigureAgent(AttackSpeed);
                        PlayAnimationServer(AnimRun, 0.12f, 0f);
                    }
                    else
                    {
                        EnterPhase(StateAttackSetup);
                        _nextActionTime = Time.time + 0.8f;
                    }
                }
                else
                {
                    ResolvePostTargetDown();
                }
                yield break;
            }

            // Outside an assault, a valid attacker becomes the new fixation target. Otherwise the
            // current target is kept if still valid.
            if (IsValidTarget(attacker))
            {
                SetFixationTarget(attacker, "retaliating against attacker");
            }

            if (IsValidTarget(ResolveTargetById(_targetClientId)))
            {
                VanishServer(true);
                EnterPhase(StateAttackSetup);
            }
            else
            {
                RestartStalkCycle("hit with no valid target");
            }
        }

        /// <summary>
        /// Server only, and a second call after death does nothing. The kill runs locally first,
        /// then is mirrored to clients when RPCs can be sent.
        /// </summary>
        private void DieFromDamage()
        {
            if (!IsServer || isEnemyDead)
            {
                return;
            }

            KillEnemy(false);
            if (CanSendRpc)
            {
                KillEnemyClientRpc(false);
            }
        }

        /// <summary>
        /// A valid target ends any grace gap and refreshes targetPlayer. Callers get null and
        /// decide for themselves.
        /// </summary>
        private PlayerControllerB RequireStalkTarget()
        {
            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsValidTarget(target))
            {
                return null;
            }
            _stalkTargetGapSince = -1f;
            targetPlayer = target;
            return target;
        }

        /// <summary>
        /// Tolerates a target that is briefly untargetable but still alive and controlled, for up
        /// to StalkTargetGraceSeconds from the first failed frame. Refreshing _phaseEnteredAt keeps
        /// phase timeouts from running during the gap.
        /// </summary>
        private bool HoldStalkThroughTargetGap()
        {
            PlayerControllerB retained = ResolveTargetById(_targetClientId);
            if (retained == null || retained.isPlayerDead || !retained.isPlayerControlled)
            {
                return false;
            }
            if (_stalkTargetGapSince < 0f) _stalkTargetGapSince = Time.time;
            if (Time.time - _stalkTargetGapSince > StalkTargetGraceSeconds)
            {
                return false;
            }
            _phaseEnteredAt = Time.time;
            return true;
        }

        /// <summary>
        /// Score is a random 0–3, plus 8 if no living ally is within 11 units or minus 2 per ally
        /// otherwise, plus (45 − distance) clamped to −10..16 and scaled by 0.1. For example, a
        /// lone player 20 units away scores 9.6 plus the random part, while one 5 units away with
        /// two allies scores −2.4 plus it. Ties keep the earlier player, and no valid player gives
        /// null.
        /// </summary>
        private PlayerControllerB ChooseFixationTarget()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB best = null;
            float bestScore = float.NegativeInfinity;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsValidTarget(player))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, player.transform.position);
                int alliesNear = CountLivingAlliesNear(player, 11f);
                float score = UnityEngine.Random.Range(0f, 3f);
                score += alliesNear == 0 ? 8f : -alliesNear * 2f;
                score += Mathf.Clamp(45f - distance, -10f, 16f) * 0.1f;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = player;
                }
            }

            return best;
        }

        /// <summary>
        /// Any target change clears lost-sight and gap timers and noise memory and reschedules or
        /// clears the stalking scares. The network variable and sync RPC go out only when the id
        /// differs from the last one sent.
        /// </summary>
        private void SetFixationTarget(PlayerControllerB player, string reason)
        {
            targetPlayer = player;
            _targetClientId = player != null ? player.actualClientId : ulong.MaxValue;
            _lostSightTimer = 0f;
            _stalkTargetGapSince = -1f;
            _nextPerceptionTime = 0f;
            _noiseMemory.Clear();
            if (player != null)
            {
                ScheduleInitialStalkingScares();
            }
            else
            {
                ClearStalkingScareTimers();
            }

            if (IsServer && CanSendRpc && _targetClientId != _lastSentTargetClientId)
            {
                _lastSentTargetClientId = _targetClientId;
                _networkTargetClientId.Value = _targetClientId;
                SyncTargetClientRpc(_targetClientId);
            }

            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] Target={(_targetClientId == NoTargetClientId ? "<none>" : _targetClientId.ToString())}; {reason}.");
            }
        }

        private PlayerControllerB ResolveTargetById(ulong clientId)
        {
            return clientId == NoTargetClientId
                ? null
                : VictimRpc.FromActualClientId(clientId);
        }

        /// <summary>
        /// A null player is rejected before the base targetability check.
        /// </summary>
        private bool IsValidTarget(PlayerControllerB player)
        {
            return player != null && PlayerIsTargetable(player, true, false, true);
        }

        /// <summary>
        /// Finds the nearest other valid player within ChainAttackRadius, measured from the killed
        /// player's body rather than the creature. A player exactly at the radius does not qualify.
        /// </summary>
        private PlayerControllerB FindChainTargetNear(PlayerControllerB killedTarget)
        {
            if (killedTarget == null
                || StartOfRound.Instance == null
                || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB best = null;
            float bestDistanceSqr = ChainAttackRadius * ChainAttackRadius;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == killedTarget || !IsValidTarget(player))
                {
                    continue;
                }

                float distanceSqr = (player.transform.position - killedTarget.transform.position).sqrMagnitude;
                if (distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    best = player;
                }
            }

            return best;
        }

        /// <summary>
        /// The panic value depends on the stage: Long gives max(12, 15) = 15, Medium gives max(8,
        /// 8.25) = 8.25, and any other stage uses ShortApproachVanishDistance.
        /// </summary>
        private void GetStageParameters(SightingStage stage, out float min, out float max, out float hold, out float panic)
        {
            switch (stage)
            {
                case SightingStage.Long:
                    min = 30f;
                    max = 50f;
                    hold = 1.35f;
                    panic = Mathf.Max(12f, min * 0.5f);
                    break;
                case SightingStage.Medium:
                    min = 15f;
                    max = 30f;
                    hold = 1.15f;
                    panic = Mathf.Max(8f, min * 0.55f);
                    break;
                default:
                    min = 4f;
                    max = 8f;
                    hold = 1f;
                    panic = ShortApproachVanishDistance;
                    break;
            }
        }
    }
}
