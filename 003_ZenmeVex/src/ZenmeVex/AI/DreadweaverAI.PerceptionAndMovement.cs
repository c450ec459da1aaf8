/*
 * Handles the creature's visibility and sight checks, its NavMesh movement, freezing during damage
 * stun, and placement tests, all as part of DreadweaverAI. The sight checks share one path: each
 * loops over StartOfRound's living, controlled players, tests their camera's view cone in
 * PlayerWouldSeePosition, and then casts a ray in HasClearLineOfSight. Movement goes through
 * ConfigureAgent, which enables the agent, applies fixed agent settings once and caches the last
 * speed. Other helpers reset _appliedAgentSpeed to -1 so that the next ConfigureAgent call writes
 * speed and stopping distance again. During pursuit, TickAttackMovementRecovery watches for
 * stalled progress, refreshes the path under a cooldown and, as a last step, calls
 * BeginPursuitReposition. Placement helpers sample the NavMesh and then test a capsule overlap,
 * which uses the same layer mask as the sight rays.
 */
using System;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI : EnemyAI
    {
        /// <summary>
        /// Gives a camo material the source material's texture and a strongly tinted, partly
        /// transparent colour. Null on either side leaves the material unchanged.
        /// </summary>
        private static void ApplySourceTintToCamoMaterial(Material material, Material source)
        {
            if (material == null || source == null)
            {
                return;
            }

            // The first texture property the source has wins, and source.mainTexture is the last
            // fallback. If every lookup gives null, the setters below skip, so the target keeps
            // its own textures.
            Texture sourceTexture = GetMaterialTexture(source, "_BaseColorMap")
                ?? GetMaterialTexture(source, "_BaseMap")
                ?? GetMaterialTexture(source, "_MainTex")
                ?? source.mainTexture;
            // The same texture goes to each of the three property names the target has, whichever
            // naming convention its shader uses.
            SetMaterialTextureIfPresent(material, "_BaseColorMap", sourceTexture);
            SetMaterialTextureIfPresent(material, "_BaseMap", sourceTexture);
            SetMaterialTextureIfPresent(material, "_MainTex", sourceTexture);

            // A source with neither colour property counts as white.
            Color sourceColor = GetMaterialColor(source, "_BaseColor")
                ?? GetMaterialColor(source, "_Color")
                ?? Color.white;
            Color toxicGreen = new Color(0.08f, 0.52f, 0.6f, 1f);
            Color purpleOwned = new Color(0.06f, 0.85f, 0.95f, 1f);
            // The source keeps only 0.18 × 0.78 ≈ 0.14 of the final colour. For a white source: r
            // = 0.08 + 0.92 × 0.18 = 0.2456, then 0.2456 + (0.06 − 0.2456) × 0.22 ≈ 0.205.
            // Likewise g ≈ 0.66 and b ≈ 0.733.
            Color final = Color.Lerp(toxicGreen, sourceColor, 0.18f);
            final = Color.Lerp(final, purpleOwned, 0.22f);
            // Alpha is forced after both lerps, so the source's alpha has no effect.
            final.a = 0.38f;
            SetMaterialColorIfPresent(material, "_BaseColor", final);
            SetMaterialColorIfPresent(material, "_Color", final);
        }

        /// <summary>
        /// Returns null when the material is null or lacks the property, which lets callers chain
        /// fallbacks with ??.
        /// </summary>
        private static Texture GetMaterialTexture(Material material, string propertyName)
        {
            return material != null && material.HasProperty(propertyName)
                ? material.GetTexture(propertyName)
                : null;
        }

        /// <summary>
        /// Nullable so that a missing property can be told apart from a real black or zero colour
        /// in the ?? chain above.
        /// </summary>
        private static Color? GetMaterialColor(Material material, string propertyName)
        {
            return material != null && material.HasProperty(propertyName)
                ? (Color?)material.GetColor(propertyName)
                : null;
        }

        /// <summary>
        /// Skips a null texture, so a failed lookup never clears a texture the material already
        /// has.
        /// </summary>
        private static void SetMaterialTextureIfPresent(Material material, string propertyName, Texture texture)
        {
            if (material != null && texture != null && material.HasProperty(propertyName))
            {
                material.SetTexture(propertyName, texture);
            }
        }

        /// <summary>
        /// Walks from the given transform up through every parent and matches names
        /// case-insensitively by substring. One match on any ancestor is enough. A null start
        /// returns false.
        /// </summary>
        private static bool IsRuntimeHelperTransform(Transform start)
        {
            for (Transform current = start; current != null; current = current.parent)
            {
                string name = current.name ?? string.Empty;
                if (name.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ScanNode", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf(CamoShellName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hides or shows the body renderers without losing which ones were off to begin with. A
        /// renderer is enabled only when shown is true and its default flag was true.
        /// </summary>
        private void SetRenderersShown(bool shown)
        {
            // CaptureVisuals runs before the renderer and default arrays are read, which this loop
            // relies on.
            CaptureVisuals();
            _renderersShown = shown;

            for (int i = 0; i < _bodyRenderers.Length; i++)
            {
                Renderer renderer = _bodyRenderers[i];
                if (renderer != null)
                {
                    renderer.enabled = shown && _bodyRendererDefaults[i];
                }
            }

            if (visualAnimator != null)
            {
                // While hidden, the animator switches to CullUpdateTransforms. While shown, it
                // animates always.
                visualAnimator.cullingMode = shown
                    ? AnimatorCullingMode.AlwaysAnimate
                    : AnimatorCullingMode.CullUpdateTransforms;
            }
        }

        /// <summary>
        /// Toggles body colliders while keeping each one's default flag. The door navigation
        /// trigger ignores the argument: it stays on as long as the enemy is alive, so hiding does
        /// not change it.
        /// </summary>
        private void SetCollidersEnabled(bool enabled)
        {
            CaptureVisuals();

            for (int i = 0; i < _bodyColliders.Length; i++)
            {
                Collider collider = _bodyColliders[i];
                if (collider != null)
                {
                    collider.enabled = collider == doorNavigationTrigger
                        ? !isEnemyDead && _bodyColliderDefaults[i]
                        : enabled && _bodyColliderDefaults[i];
                }
            }
        }

        /// <summary>
        /// Throttles perception to at most one true result per PerceptionCheckInterval. A true
        /// result also schedules the next window, so a second call in the same window returns
        /// false.
        /// </summary>
        private bool PerceptionDue()
        {
            if (Time.time < _nextPerceptionTime)
            {
                return false;
            }

            _nextPerceptionTime = Time.time + PerceptionCheckInterval;
            return true;
        }

        private bool TargetSeesCreature(PlayerControllerB player)
        {
            // Before the creature is logically visible, or before _presentationReadyAt has passed,
            // the creature cannot be seen at all.
            if (!_logicalVisible || Time.time < _presentationReadyAt)
            {
                return false;
            }

            return PlayerWouldSeePosition(player, GetCreatureFocusPoint(), SpotHalfAngle);
        }

        /// <summary>
        /// Uses the same sight test as TargetSeesCreature, but asks whether anyone other than the
        /// target would see the creature. It returns on the first player who does.
        /// </summary>
        private bool NonTargetPlayerSeesCreature(PlayerControllerB target)
        {
            if (!_logicalVisible || Time.time < _presentationReadyAt || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == target || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                if (PlayerWouldSeePosition(player, GetCreatureFocusPoint(), SpotHalfAngle))
                {
                    return true;
                }
            }

            return false;
        }

        private bool AnyPlayerWouldSeePosition(Vector3 targetPoint, float halfAngle)
        {
            // Passing null as the exclusion excludes nobody, because null players are skipped
            // before the comparison.
            return AnyOtherPlayerWouldSeePosition(targetPoint, null, halfAngle);
        }

        private bool AnyOtherPlayerWouldSeePosition(Vector3 targetPoint, PlayerControllerB excluded, float halfAngle)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == excluded || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                if (PlayerWouldSeePosition(player, targetPoint, halfAngle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A view-cone test from the player's camera, followed by a ray check. halfAngle is in
        /// degrees. For example, 60 gives cos 60° = 0.5, so any direction whose dot product with
        /// the camera's forward is below 0.5 is rejected.
        /// </summary>
        private bool PlayerWouldSeePosition(PlayerControllerB player, Vector3 targetPoint, float halfAngle)
        {
            if (player == null || player.gameplayCamera == null)
            {
                return false;
            }

            Vector3 eyePosition = player.gameplayCamera.transform.position;
            Vector3 toTarget = targetPoint - eyePosition;
            float distance = toTarget.magnitude;

            // Points almost on the eye (0.05 or less) count as unseen, which also avoids dividing
            // by zero below. The range cap is CreatureSightRange + 15.
            if (distance <= 0.05f || distance > CreatureSightRange + 15f)
            {
                return false;
            }

            Vector3 direction = toTarget / distance;
            float dot = Vector3.Dot(player.gameplayCamera.transform.forward, direction);
            if (dot < Mathf.Cos(halfAngle * Mathf.Deg2Rad))
            {
                return false;
            }

            // The player's own hierarchy is ignored, so the viewer's body does not block its own
            // view.
            return HasClearLineOfSight(eyePosition, targetPoint, player.transform);
        }

        /// <summary>
        /// Returns true when nothing outside this creature and the ignored player's hierarchy lies
        /// between the two points. Points 0.05 or less apart count as clear.
        /// </summary>
        private bool HasClearLineOfSight(Vector3 from, Vector3 to, Transform ignoredPlayerRoot)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.05f)
            {
                return true;
            }

            int mask = ResolveLineOfSightMask();
            // The ray stops 0.05 short of the target, so a surface at the end point does not count
            // as a blocker. Hits are written into the shared _lineOfSightHits buffer, and any hit
            // beyond its capacity is not returned.
            int hitCount = Physics.RaycastNonAlloc(
                from,
                delta / distance,
                _lineOfSightHits,
                distance - 0.05f,
                mask,
                QueryTriggerInteraction.Ignore);

            // Hits are checked in whatever order the buffer holds them. Any hit that blocks is
            // enough to return false, so their order does not change the result.
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = _lineOfSightHits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                Transform hitTransform = collider.transform;
                // Hits on the creature's own colliders are skipped.
                if (hitTransform == null || hitTransform.IsChildOf(transform))
                {
                    continue;
                }

                if (ignoredPlayerRoot != null && hitTransform.IsChildOf(ignoredPlayerRoot))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts living, controlled players other than the target whose distance to the target is
        /// within radius, boundary included. Squared distances avoid a square root.
        /// </summary>
        private int CountLivingAlliesNear(PlayerControllerB target, float radius)
        {
            if (target == null || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return 0;
            }

            int count = 0;
            float radiusSq = radius * radius;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == target || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                if ((player.transform.position - target.transform.position).sqrMagnitude <= radiusSq)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Same test as TooCloseToNonTargetPlayer with no player excluded.
        /// </summary>
        private bool TooCloseToAnyPlayer(Vector3 position, float radius)
        {
            return TooCloseToNonTargetPlayer(position, null, radius);
        }

        /// <summary>
        /// True on the first living, controlled player (other than excluded) within radius of the
        /// position, boundary included.
        /// </summary>
        private bool TooCloseToNonTargetPlayer(Vector3 position, PlayerControllerB excluded, float radius)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }

            float radiusSq = radius * radius;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == excluded || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                if ((player.transform.position - position).sqrMagnitude <= radiusSq)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the nearest living, controlled player to the creature's root. On a tie the earlier
        /// entry in allPlayerScripts wins. With no candidate, it returns false with a null player
        /// and infinite distance.
        /// </summary>
        private bool TryGetClosestLivingPlayer(out PlayerControllerB closestPlayer, out float closestDistance)
        {
            closestPlayer = null;
            closestDistance = float.PositiveInfinity;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestPlayer = player;
                }
            }

            return closestPlayer != null;
        }

        /// <summary>
        /// With an eye transform, the eye's world position is used directly. Without one, the root
        /// is raised by the fallback sight height.
        /// </summary>
        private Vector3 GetCreatureFocusPoint()
        {
            return eye != null
                ? eye.position
                : transform.position + Vector3.up * GetSightOriginHeight();
        }

        /// <summary>
        /// Applies the current sight height to a root position other than the current one, for
        /// testing sight from a candidate spot.
        /// </summary>
        private Vector3 GetCandidateSightPoint(Vector3 rootPosition)
        {
            return rootPosition + Vector3.up * GetSightOriginHeight();
        }

        /// <summary>
        /// The eye's height above the root, at least 0.5. Without an eye, it is EyeHeight scaled by
        /// the vertical world scale.
        /// </summary>
        private float GetSightOriginHeight()
        {
            if (eye != null)
            {
                return Mathf.Max(0.5f, eye.position.y - transform.position.y);
            }

            return EyeHeight * GetVerticalWorldScale();
        }

        /// <summary>
        /// Uses the larger absolute x or z lossy scale, at least 0.1. Absolute values handle
        /// mirrored scales: (−2, 1, 0.5) gives 2.
        /// </summary>
        private float GetHorizontalWorldScale()
        {
            Vector3 scale = transform.lossyScale;
            return Mathf.Max(
                0.1f,
                Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
        }

        private float GetVerticalWorldScale()
        {
            return Mathf.Max(0.1f, Mathf.Abs(transform.lossyScale.y));
        }

        /// <summary>
        /// A null player maps to Vector3.zero. Without a camera, a point 1.45 above the player root
        /// stands in for the eyes.
        /// </summary>
        private static Vector3 GetPlayerFocusPoint(PlayerControllerB player)
        {
            if (player == null)
            {
                return Vector3.zero;
            }

            return player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.45f;
        }

        /// <summary>
        /// Camera forward flattened onto the ground plane. When looking almost straight up or down,
        /// the flat vector nearly vanishes (squared length 0.001 or less), so world forward is
        /// returned instead.
        /// </summary>
        private static Vector3 GetFlatCameraForward(PlayerControllerB player)
        {
            Vector3 forward = player != null && player.gameplayCamera != null
                ? player.gameplayCamera.transform.forward
                : player != null
                    ? player.transform.forward
                    : Vector3.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Gets the agent ready to move at the given speed. Agent-wide settings are applied only
        /// once, and speed-related settings are rewritten only when the speed changes.
        /// </summary>
        private void ConfigureAgent(float speed)
        {
            if (agent == null)
            {
                return;
            }

            if (!agent.enabled)
            {
                // A disabled agent is first snapped to NavMesh within 8 units, so that enabling it
                // is more likely to place it on the mesh. If sampling fails, it is enabled where
                // it stands.
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit placement, 8f, NavMesh.AllAreas))
                {
                    transform.position = placement.position;
                }

                agent.enabled = true;
            }

            // Off the mesh, nothing else is applied. The speed cache stays unchanged, so a later
            // call will try again.
            if (!agent.isOnNavMesh)
            {
                return;
            }

            if (agent.isStopped)
            {
                agent.isStopped = false;
            }

            // The flag keeps later calls from overwriting these settings. Rotation is not driven
            // by the agent; facing is handled by FacePosition elsewhere.
            if (!_agentFixedSettingsApplied)
            {
                _agentFixedSettingsApplied = true;
                agent.angularSpeed = TurnSpeed;
                agent.acceleration = Acceleration;
                agent.radius = DreadweaverGameplayPolicy.NavigationRadius;
                agent.height = DreadweaverGameplayPolicy.NavigationHeight;
                agent.autoRepath = true;
                agent.updateRotation = false;
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                agent.avoidancePriority = 31;
            }

            // Stopping distance and autoBraking are tied to this speed check. Methods that change
            // them set _appliedAgentSpeed to −1 so the next call restores them. Example:
            // AttackRange 2 gives a stopping distance of 1.3, and AttackRange 0.5 gives 0.325,
            // which is raised to 0.5.
            if (_appliedAgentSpeed != speed)
            {
                _appliedAgentSpeed = speed;
                agent.speed = speed;
                agent.stoppingDistance = Mathf.Max(0.5f, AttackRange * 0.65f);
                agent.autoBraking = true;
            }
        }

        /// <summary>
        /// Chases the target. startingTarget is read before SetMovingTowardsTargetPlayer changes
        /// the movement flags, so it reflects whether a chase was already running.
        /// </summary>
        private void FollowAttackTarget(PlayerControllerB target, float speed)
        {
            bool startingTarget = !movingTowardsTargetPlayer || !moveTowardsDestination;
            ConfigureAgent(speed);
            SetMovingTowardsTargetPlayer(target);
            moveTowardsDestination = true;

            // When a chase starts, the destination interval is zeroed and a destination is both
            // computed and set, so a path is requested within this same call.
            if (startingTarget && agent != null && agent.enabled && agent.isOnNavMesh)
            {
                setDestinationToPlayerInterval = 0f;
                NavigateTowardsTargetPlayer();
                agent.SetDestination(destination);
            }
        }

        /// <summary>
        /// Faces along the agent's desired horizontal velocity. Below a speed of 0.2 (squared
        /// 0.04), it faces the target's focus point instead, which avoids spinning from tiny
        /// velocities.
        /// </summary>
        private void FaceAttackMovement(PlayerControllerB target, float deltaTime)
        {
            Vector3 velocity = agent != null && agent.enabled && agent.isOnNavMesh
                ? agent.desiredVelocity
                : Vector3.zero;
            velocity.y = 0f;

            Vector3 faceTarget = velocity.sqrMagnitude > 0.04f
                ? transform.position + velocity
                : GetPlayerFocusPoint(target);

            FacePosition(faceTarget, TurnSpeed * deltaTime);
        }

        /// <summary>
        /// The movement flags are cleared even when the agent is missing or disabled. The path and
        /// velocity are reset only while the agent is on the mesh.
        /// </summary>
        private void StopAgent()
        {
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;

            if (agent == null || !agent.enabled)
            {
                return;
            }

            if (agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
                agent.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Adds a timed freeze when damage is taken. Max keeps a longer freeze already in place:
        /// with one ending at t = 12, a 1 s stun at t = 10 still ends at 12.
        /// </summary>
        private void BeginDamageStunFreeze()
        {
            if (IsServer)
            {
                CancelAttackSwing(0.5f);
            }

            _damageStunUntil = Mathf.Max(_damageStunUntil, Time.time + DamageStunFreezeSeconds);
            ApplyDamageStunFreeze();
        }

        /// <summary>
        /// Updates the freeze state each call and returns whether the enemy is frozen. A timed
        /// damage freeze only holds the agent. The animators are paused to speed 0 only while
        /// _wasStunned is set.
        /// </summary>
        private bool ApplyDamageStunFreeze()
        {
            StunEdge edge = EnemyStun.TrackStun(this, ref _wasStunned);
            if (IsServer && edge == StunEdge.Started)
            {
                StopSearchIfNeeded();
            }

            // _wasStunned is updated by the TrackStun call just above, so this reads the current
            // stun state.
            bool frozenByDamage = _wasStunned || Time.time < _damageStunUntil;
            if (!frozenByDamage)
            {
                // The agent is released only if this code was the one holding it.
                if (_agentHeldForFreeze)
                {
                    _agentHeldForFreeze = false;
                    EnemyStun.ReleaseAgent(this);
                }

                ClearDamageStunFreeze();
                return false;
            }

            EnemyStun.HoldAgent(this);
            _agentHeldForFreeze = true;
            // An attack swing already running is cancelled on the server every frame the freeze
            // lasts.
            if (IsServer && _attackRoutine != null)
            {
                CancelAttackSwing(0.5f);
            }

            if (!_wasStunned)
            {
                ClearDamageStunFreeze();
                return true;
            }

            // The animator speed from before the freeze is stored only on the first frozen frame,
            // so later frames do not store the paused speed 0. The 0.01 floor means restoring it
            // never leaves the animator stuck at 0.
            if (!_damageStunFrozen)
            {
                Animator animator = creatureAnimator != null ? creatureAnimator : visualAnimator;
                _preDamageStunAnimatorSpeed = animator != null ? Mathf.Max(0.01f, animator.speed) : 1f;
                _damageStunFrozen = true;
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.speed = 0f;
            }

            if (visualAnimator != null && visualAnimator != creatureAnimator)
            {
                visualAnimator.speed = 0f;
            }

            return true;
        }

        /// <summary>
        /// Restores both animators only after a stun pause. Otherwise it does nothing, so animator
        /// speeds set elsewhere are not overwritten.
        /// </summary>
        private void ClearDamageStunFreeze()
        {
            if (!_damageStunFrozen)
            {
                return;
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.speed = _preDamageStunAnimatorSpeed;
            }

            if (visualAnimator != null && visualAnimator != creatureAnimator)
            {
                visualAnimator.speed = _preDamageStunAnimatorSpeed;
            }

            _damageStunFrozen = false;
        }

        /// <summary>
        /// Drives the agent to a fixed point instead of a player, with its own stopping distance
        /// (at least 0.05) and braking. Returns SetDestination's result, or false if the agent
        /// cannot move.
        /// </summary>
        private bool MoveAgentTo(Vector3 destination, float speed, float stoppingDistance, bool autoBrake)
        {
            if (agent == null)
            {
                return false;
            }

            ConfigureAgent(speed);
            if (!agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            this.destination = destination;
            agent.isStopped = false;
            agent.stoppingDistance = Mathf.Max(0.05f, stoppingDistance);
            agent.autoBraking = autoBrake;
            // Set to −1 so the next ConfigureAgent call restores the speed-linked stopping
            // distance and braking that were overridden here.
            _appliedAgentSpeed = -1f;
            return agent.SetDestination(destination);
        }

        /// <summary>
        /// Creates the recovery search on first use and reapplies its settings on every call. The
        /// search width is AttackLoseDistance, but never less than 36.
        /// </summary>
        private void ConfigureAttackSearchDefaults()
        {
            if (attackRecoverySearch == null)
            {
                attackRecoverySearch = new AISearchRoutine();
            }

            attackRecoverySearch.loopSearch = true;
            attackRecoverySearch.randomized = true;
            attackRecoverySearch.onlySearchNodesInLOS = false;
            attackRecoverySearch.searchWidth = Mathf.Max(36f, AttackLoseDistance);
            attackRecoverySearch.searchPrecision = 6f;
        }

        /// <summary>
        /// Replaces any search in progress with the attack recovery search at stalk speed. The
        /// server only; it needs a live agent on the mesh.
        /// </summary>
        private void StartAttackRecoverySearch(Vector3 start)
        {
            if (!IsServer || isEnemyDead || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            ConfigureAttackSearchDefaults();
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch, true);
            }

            ConfigureAgent(StalkMoveSpeed);
            // A stopping distance of 0 lets the search reach each node. The −1 cache makes a later
            // ConfigureAgent call restore the normal value.
            agent.stoppingDistance = 0f;
            _appliedAgentSpeed = -1f;
            movingTowardsTargetPlayer = false;
            StartSearch(start, attackRecoverySearch);
        }

        /// <summary>
        /// Starts the recovery search only when it is not already the current search in progress,
        /// so it can be called every tick without restarting.
        /// </summary>
        private void MaintainAttackRecoverySearch(Vector3 preferredStart)
        {
            if (!IsServer || isEnemyDead || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            ConfigureAttackSearchDefaults();
            if (currentSearch == attackRecoverySearch && attackRecoverySearch.inProgress)
            {
                return;
            }

            StartAttackRecoverySearch(preferredStart);
        }

        /// <summary>
        /// Sets the starting point for progress sampling: current position, current distance to the
        /// target (infinite with no target), a zeroed stuck timer, and the next sample time.
        /// </summary>
        private void ResetAttackMovementRecovery(PlayerControllerB target)
        {
            _lastAttackProgressPosition = transform.position;
            _lastAttackProgressDistance = target != null
                ? Vector3.Distance(transform.position, target.transform.position)
                : float.PositiveInfinity;
            _attackStuckTimer = 0f;
            _nextAttackProgressCheckTime = Time.time + AttackProgressCheckIntervalSeconds;
        }

        /// <summary>
        /// Watches pursuit for stalls. It returns true exactly when it has called
        /// BeginPursuitReposition, and false when the chase should simply go on.
        /// </summary>
        private bool TickAttackMovementRecovery(PlayerControllerB target, float deltaTime)
        {
            if (!IsServer || target == null || _isAttackAnimating)
            {
                return false;
            }

            _lastKnownAttackTargetPosition = target.transform.position;

            if (agent == null || !agent.enabled)
            {
                BeginPursuitReposition("agent unavailable");
                return true;
            }

            if (!agent.isOnNavMesh)
            {
                if (TryRepairAgentOntoNavMesh())
                {
                    ResetAttackMovementRecovery(target);
                    return false;
                }

                BeginPursuitReposition("off navmesh");
                return true;
            }

            // Any search in progress is stopped, because pursuit drives the agent directly.
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch, true);
            }

            float targetDistance = Vector3.Distance(transform.position, target.transform.position);
            // Within 1.8 × AttackRange, the enemy counts as engaged, so stall tracking is reset.
            if (targetDistance <= AttackRange * 1.8f)
            {
                ResetAttackMovementRecovery(target);
                return false;
            }

            // An invalid or partial path is checked only after the path finishes calculating.
            // While the repair cooldown is running, this block is skipped and the normal progress
            // sampling below runs.
            if (!agent.pathPending && (
                    agent.pathStatus == NavMeshPathStatus.PathInvalid ||
                    agent.pathStatus == NavMeshPathStatus.PathPartial))
            {
                if (Time.time >= _nextAttackPathRepairTime)
                {
                    _nextAttackPathRepairTime = Time.time + AttackPathRepairCooldownSeconds;
                    if (TryRefreshAttackPath(target))
                    {
                        // A successful refresh still adds time, capped at 3.5, so a path that
                        // stays partial can build up stuck time without reaching the cap through
                        // refreshes alone.
                        _attackStuckTimer = Mathf.Min(
                            _attackStuckTimer + AttackProgressCheckIntervalSeconds,
                            3.5f);
                        return false;
                    }

                    _attackStuckTimer += AttackProgressCheckIntervalSeconds;
                    if (_attackStuckTimer >= AttackStuckRecoverySeconds)
                    {
                        BeginPursuitReposition("no complete path to target");
                        return true;
                    }

                    return false;
                }
            }

            // Progress is sampled once per AttackProgressCheckIntervalSeconds. Between samples,
            // nothing changes.
            if (Time.time < _nextAttackProgressCheckTime)
            {
                return false;
            }

            // Each sample adds at least one full interval to the stuck timer, even when called
            // with a short deltaTime.
            float sampleDelta = Mathf.Max(deltaTime, AttackProgressCheckIntervalSeconds);
            _nextAttackProgressCheckTime = Time.time + AttackProgressCheckIntervalSeconds;
            Vector3 movedFlat = transform.position - _lastAttackProgressPosition;
            movedFlat.y = 0f;
            float approachDelta = _lastAttackProgressDistance - targetDistance;
            _lastAttackProgressPosition = transform.position;
            _lastAttackProgressDistance = targetDistance;

            // When the agent is not chasing a player directly, it needs a finished path with
            // distance still to cover. With a stopping distance of 1.3, that means more than 2.2
            // (the floor is 1.5).
            bool hasActiveGroundPath = movingTowardsTargetPlayer ||
                (agent.hasPath &&
                 !agent.pathPending &&
                 agent.remainingDistance > Mathf.Max(agent.stoppingDistance + 0.9f, 1.5f));
            // Any one of these counts as progress: a horizontal move of 0.18, closing 0.18 on the
            // target, or a speed above √0.03 ≈ 0.17.
            bool progressed = movedFlat.magnitude >= 0.18f ||
                approachDelta >= 0.18f ||
                agent.velocity.sqrMagnitude > 0.03f;

            if (!hasActiveGroundPath || progressed)
            {
                _attackStuckTimer = 0f;
                return false;
            }

            _attackStuckTimer += sampleDelta;
            // The soft repair refreshes the path. A failed refresh has already pushed the cooldown
            // forward, so the hard check below waits for that cooldown to pass.
            if (_attackStuckTimer >= AttackSoftPathRepairSeconds && Time.time >= _nextAttackPathRepairTime)
            {
                _nextAttackPathRepairTime = Time.time + AttackPathRepairCooldownSeconds;
                if (TryRefreshAttackPath(target))
                {
                    return false;
                }
            }

            // The hard fallback needs 7 s of stall and an elapsed repair cooldown.
            if (_attackStuckTimer < 7f || Time.time < _nextAttackPathRepairTime)
            {
                return false;
            }

            _nextAttackPathRepairTime = Time.time + AttackPathRepairCooldownSeconds;
            BeginPursuitReposition("movement stalled");
            return true;
        }

        /// <summary>
        /// Re-aims the chase at the target's nearest clear NavMesh point within 4, or at the
        /// target's raw position if there is none. Returns whether the destination was accepted.
        /// </summary>
        private bool TryRefreshAttackPath(PlayerControllerB target)
        {
            if (target == null || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            if (!TrySampleNavPosition(target.transform.position, 4f, out Vector3 navTarget))
            {
                navTarget = target.transform.position;
            }

            targetPlayer = target;
            movingTowardsTargetPlayer = true;
            moveTowardsDestination = true;
            destination = navTarget;
            agent.isStopped = false;
            // The old path is cleared before the new destination is set, so a stale partial path
            // is not kept.
            agent.ResetPath();
            SetMovingTowardsTargetPlayer(target);
            bool queued = agent.SetDestination(navTarget);

            if (queued && DebugLogs)
            {
                Plugin.Log?.LogInfo("[DreadweaverAI] Refreshed attack path before falling back to camo reposition.");
            }

            return queued;
        }

        /// <summary>
        /// Samples the mesh within 5 units using the agent's own area mask, then moves the root
        /// there. Success is judged by the agent's state after the move, not by the sample.
        /// </summary>
        private bool TryRepairAgentOntoNavMesh()
        {
            if (agent == null)
            {
                return false;
            }

            int mask = agent.areaMask;
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 5f, mask))
            {
                return false;
            }

            MoveRootTo(hit.position, transform.rotation);
            return agent.enabled && agent.isOnNavMesh;
        }

        /// <summary>
        /// Snaps to NavMesh (radius at least 0.5), then searches for a clear spot (radius at least
        /// 1). On failure, position is Vector3.zero and the result is false.
        /// </summary>
        private bool TrySampleNavPosition(Vector3 origin, float radius, out Vector3 position)
        {
            int mask = agent != null ? agent.areaMask : NavMesh.AllAreas;
            if (NavMesh.SamplePosition(origin, out NavMeshHit hit, Mathf.Max(0.5f, radius), mask)
                && TryResolveClearNavPosition(hit.position, Mathf.Max(1f, radius), out position))
            {
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Returns the origin if the capsule there is clear. Otherwise it tries 3 rings of 8
        /// NavMesh samples around it, 24 in all, and keeps the first clear one.
        /// </summary>
        private bool TryResolveClearNavPosition(Vector3 origin, float searchRadius, out Vector3 position)
        {
            GetPlacementCapsule(origin, out _, out _, out float capsuleRadius);
            if (HasPlacementClearance(origin))
            {
                position = origin;
                return true;
            }

            int mask = agent != null ? agent.areaMask : NavMesh.AllAreas;
            // The ring limit is searchRadius or 2.5 capsule radii, whichever is larger, clamped to
            // 1.25–7. With searchRadius 4 and a capsule radius of 0.5, it is 4.
            float maxRadius = Mathf.Clamp(Mathf.Max(searchRadius, capsuleRadius * 2.5f), 1.25f, 7f);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Ring radii go from 0.75 toward maxRadius. With maxRadius 4, they are about 1.83,
                // 2.92 and 4.
                float fraction = (attempt + 1f) / 3f;
                float attemptRadius = Mathf.Lerp(0.75f, maxRadius, fraction);
                for (int sample = 0; sample < 8; sample++)
                {
                    // Each ring is rotated 0.37 rad further, so the three rings do not test the
                    // same directions.
                    float angle = sample / 8f * Mathf.PI * 2f + attempt * 0.37f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    if (NavMesh.SamplePosition(
                            origin + direction * attemptRadius,
                            out NavMeshHit hit,
                            Mathf.Max(1.25f, capsuleRadius * 0.85f),
                            mask)
                        && HasPlacementClearance(hit.position))
                    {
                        position = hit.position;
                        return true;
                    }
                }
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// True when the placement capsule at the position overlaps no collider outside the
        /// creature's own hierarchy. It uses the sight-ray layer mask, and triggers are ignored.
        /// </summary>
        private bool HasPlacementClearance(Vector3 position)
        {
            GetPlacementCapsule(position, out Vector3 point0, out Vector3 point1, out float radius);
            int mask = ResolveLineOfSightMask();
            int overlapCount = Physics.OverlapCapsuleNonAlloc(
                point0,
                point1,
                radius,
                _placementColliders,
                mask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < overlapCount; i++)
            {
                Collider overlap = _placementColliders[i];
                // Each entry in the shared _placementColliders buffer is cleared as it is read.
                _placementColliders[i] = null;
                if (overlap == null || overlap.isTrigger)
                {
                    continue;
                }

                Transform overlapTransform = overlap.transform;
                if (overlapTransform == null || !overlapTransform.IsChildOf(transform))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
