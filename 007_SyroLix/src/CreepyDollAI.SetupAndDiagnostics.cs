/*
 * Fills in missing component, audio, transform and bone references on the doll at runtime,
 * configures and places its NavMeshAgent, and writes rate-limited diagnostic log lines.
 * ResolveRuntimeReferences assigns only fields that are still null, then calls
 * ResolveHeadTrackingReferences, which caches bones and their rest rotations using exact-name and
 * substring searches over the rig. ConfigureAgent enables the agent after seeding the root onto
 * the NavMesh, applies the stance-based speed and then runs EnsureAgentOnNavMesh. Spawn correction
 * and NavMesh recovery both go through MoveRootTo, which moves the transform and warps the agent
 * together. The logging helpers share per-instance timestamp fields to throttle output, and the
 * darkness helpers reset the server's darkness caches.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        /// <summary>
        /// Each reference is assigned only when it is still null, so values already set on the
        /// prefab are kept. Transform.Find with a plain name checks direct children only, so every
        /// named object must sit right under the root.
        /// </summary>
        private void ResolveRuntimeReferences()
        {
            if (agent == null)
            {
                // The root object is checked before an agent is added. An added agent starts with
                // Unity's default settings until ConfigureAgent overwrites radius, height, masks
                // and the rest.
                agent = GetComponent<NavMeshAgent>();
                if (agent == null)
                {
                    agent = gameObject.AddComponent<NavMeshAgent>();
                    Plugin.Log?.LogWarning("[CreepyDollAI] Instance was missing a root NavMeshAgent; added at runtime.");
                }
            }

            if (creatureAnimator == null)
            {
                // An Animator on the root is preferred. Passing true to GetComponentInChildren
                // also finds animators on inactive children.
                creatureAnimator = GetComponent<Animator>() ?? GetComponentInChildren<Animator>(true);
            }

            if (creatureSFX == null)
            {
                var sourceTransform = transform.Find("CreatureSFX");
                if (sourceTransform != null)
                {
                    creatureSFX = sourceTransform.GetComponent<AudioSource>();
                }
            }

            if (creatureVoice == null)
            {
                var sourceTransform = transform.Find("CreatureVoice");
                if (sourceTransform != null)
                {
                    creatureVoice = sourceTransform.GetComponent<AudioSource>();
                }
            }

            if (stepAudioSource == null)
            {
                var sourceTransform = transform.Find("StepSFX");
                if (sourceTransform != null)
                {
                    stepAudioSource = sourceTransform.GetComponent<AudioSource>();
                }
            }

            if (idleAudioSource == null)
            {
                var sourceTransform = transform.Find("IdleVoice");
                if (sourceTransform != null)
                {
                    idleAudioSource = sourceTransform.GetComponent<AudioSource>();
                }
            }

            if (constantAudioSource == null)
            {
                var sourceTransform = transform.Find("ConstantLoopSFX");
                if (sourceTransform != null)
                {
                    constantAudioSource = sourceTransform.GetComponent<AudioSource>();
                }
            }

            if (eye == null)
            {
                var eyeTransform = transform.Find("Eye");
                if (eyeTransform != null)
                {
                    eye = eyeTransform;
                }
            }

            if (attackOrigin == null)
            {
                var attackOriginTransform = transform.Find("AttackOrigin");
                if (attackOriginTransform != null)
                {
                    attackOrigin = attackOriginTransform;
                }
            }

            // Bone lookup runs after the animator is resolved above because its humanoid branch
            // needs creatureAnimator.
            EnsureIdleAudioSourceSettings();
            ResolveHeadTrackingReferences();
            Plugin.RepairCollisionDetectMainScripts(gameObject, this);
            Plugin.DisablePhysicalVisualColliders(gameObject);
        }

        /// <summary>
        /// After all four tracked bones are found, later calls return at once. Until then, each
        /// call retries only the bones that are still null, because every assignment below is
        /// guarded by a null check.
        /// </summary>
        private void ResolveHeadTrackingReferences()
        {
            if (_headTrackingReferencesResolved)
            {
                return;
            }

            // VisualRoot is searched first and the whole creature second, so a matching bone under
            // VisualRoot wins over a same-named transform elsewhere.
            var visualSearchRoot = GetVisualSearchRoot();

            // Humanoid bones first, then name-based search as a fallback for imported rigs.
            if (_headBone == null && creatureAnimator != null && creatureAnimator.isHuman)
            {
                _headBone = creatureAnimator.GetBoneTransform(HumanBodyBones.Head);
            }

            if (_neckBone == null && creatureAnimator != null && creatureAnimator.isHuman)
            {
                _neckBone = creatureAnimator.GetBoneTransform(HumanBodyBones.Neck);
            }

            // Fallback order: exact names under the visual root, exact names under the whole
            // creature, then a substring match on "head". The substring step rejects any name that
            // also contains nub, end, target or scan, so "Head_End" is skipped and "Bip001 Head"
            // is kept. Because each name is tried over the whole tree before the next, list order
            // sets priority: "CC_Base_Head" wins over "Head" wherever the two sit in the
            // hierarchy.
            if (_headBone == null)
            {
                _headBone =
                    FindDescendantByName(
                        visualSearchRoot,
                        "CC_Base_Head",
                        "Bip001 Head",
                        "Bip Head",
                        "head",
                        "Head"
                    )
                    ?? FindDescendantByName(
                        transform,
                        "CC_Base_Head",
                        "Bip001 Head",
                        "Bip Head",
                        "head",
                        "Head"
                    )
                    ?? FindDescendantByNamePart(visualSearchRoot, "head", "nub", "end", "target", "scan")
                    ?? FindDescendantByNamePart(transform, "head", "nub", "end", "target", "scan");
            }

            // Neck follows the same order as the head. Its substring step needs "neck" and skips
            // names that also contain target or scan.
            if (_neckBone == null)
            {
                _neckBone =
                    FindDescendantByName(
                        visualSearchRoot,
                        "CC_Base_NeckTwist01",
                        "CC_Base_NeckTwist02",
                        "Bip001 Neck",
                        "Bip Neck",
                        "neck_01",
                        "Neck"
                    )
                    ?? FindDescendantByName(
                        transform,
                        "CC_Base_NeckTwist01",
                        "CC_Base_NeckTwist02",
                        "Bip001 Neck",
                        "Bip Neck",
                        "neck_01",
                        "Neck"
                    )
                    ?? FindDescendantByNamePart(visualSearchRoot, "neck", "target", "scan")
                    ?? FindDescendantByNamePart(transform, "neck", "target", "scan");
            }

            // The spine bones have no humanoid or substring fallback. When no exact name matches
            // they stay null, _headTrackingReferencesResolved stays false, and the whole lookup
            // runs again on every call.
            if (_lowerSpineBone == null)
            {
                _lowerSpineBone =
                    FindDescendantByName(
                        visualSearchRoot,
                        "CC_Base_Spine01",
                        "Bip001 Spine",
                        "Bip Spine",
                        "spine_01",
                        "Spine"
                    )
                    ?? FindDescendantByName(
                        transform,
                        "CC_Base_Spine01",
                        "Bip001 Spine",
                        "Bip Spine",
                        "spine_01",
                        "Spine"
                    );
            }

            if (_upperSpineBone == null)
            {
                _upperSpineBone =
                    FindDescendantByName(
                        visualSearchRoot,
                        "CC_Base_Spine02",
                        "Bip001 Spine1",
                        "Bip Spine1",
                        "spine_02",
                        "Chest"
                    )
                    ?? FindDescendantByName(
                        transform,
                        "CC_Base_Spine02",
                        "Bip001 Spine1",
                        "Bip Spine1",
                        "spine_02",
                        "Chest"
                    );
            }

            // The hip is resolved like the head, humanoid bone first, but it does not count toward
            // the resolved flag below.
            if (_hipBone == null && creatureAnimator != null && creatureAnimator.isHuman)
            {
                _hipBone = creatureAnimator.GetBoneTransform(HumanBodyBones.Hips);
            }

            if (_hipBone == null)
            {
                _hipBone =
                    FindDescendantByName(
                        visualSearchRoot,
                        "CC_Base_Hip",
                        "Bip001 Pelvis",
                        "Bip Pelvis",
                        "pelvis",
                        "Hips"
                    )
                    ?? FindDescendantByName(
                        transform,
                        "CC_Base_Hip",
                        "Bip001 Pelvis",
                        "Bip Pelvis",
                        "pelvis",
                        "Hips"
                    );
            }

            // Rest rotations are read only on the first call, from whatever pose the bones have at
            // that moment. The flag is set even when a bone is missing, so a head or neck found on
            // a later call never gets a rest rotation and its _has…TicRest flag stays false.
            if (!_ticRestReadDone)
            {
                _ticRestReadDone = true;
                if (_headBone != null)
                {
                    _headTicRestLocal = _headBone.localRotation;
                    _hasHeadTicRest = true;
                }

                if (_neckBone != null)
                {
                    _neckTicRestLocal = _neckBone.localRotation;
                    _hasNeckTicRest = true;
                }
            }

            // Only head, neck and both spine bones decide "resolved". A missing hip or eye does
            // not block the early return.
            _headTrackingReferencesResolved = _headBone != null
                && _neckBone != null
                && _lowerSpineBone != null
                && _upperSpineBone != null;
        }

        /// <summary>
        /// The found VisualRoot is cached. While it is absent, every call runs Find again and falls
        /// back to the creature root.
        /// </summary>
        private Transform GetVisualSearchRoot()
        {
            if (_visualRoot == null)
            {
                _visualRoot = transform.Find("VisualRoot");
            }

            return _visualRoot != null ? _visualRoot : transform;
        }

        /// <summary>
        /// Each name is searched across the entire subtree before the next name is tried, and the
        /// first name with any match returns. Null root or null names give null.
        /// </summary>
        private static Transform? FindDescendantByName(Transform? root, params string[] names)
        {
            if (root == null || names == null)
            {
                return null;
            }

            for (var index = 0; index < names.Length; index++)
            {
                var match = FindDescendantByName(root, names[index]);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order and case-insensitive, and the root itself can match. "head"
        /// matches a transform named "Head", and of two same-named transforms the one reached first
        /// in child order is returned.
        /// </summary>
        private static Transform? FindDescendantByName(Transform? root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (var childIndex = 0; childIndex < root.childCount; childIndex++)
            {
                var match = FindDescendantByName(root.GetChild(childIndex), name);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Both the node name and the required part are normalized before a case-insensitive
        /// substring test. For example, "Rig:Head_Top_End" becomes "RigHeadTopEnd": it contains
        /// "head" but also "end", so it is rejected. "Bip001 Head" becomes "Bip001Head" and is
        /// accepted.
        /// </summary>
        private static Transform? FindDescendantByNamePart(Transform? root, string requiredPart, params string[] excludedParts)
        {
            if (root == null || string.IsNullOrEmpty(requiredPart))
            {
                return null;
            }

            var normalizedName = NormalizeTransformName(root.name);
            var normalizedRequired = NormalizeTransformName(requiredPart);
            var matches = normalizedName.IndexOf(normalizedRequired, StringComparison.OrdinalIgnoreCase) >= 0;
            if (matches && excludedParts != null)
            {
                for (var index = 0; index < excludedParts.Length; index++)
                {
                    // Excluded parts that normalize to empty are skipped. IndexOf with an empty
                    // string returns 0, so keeping them would reject every name.
                    var excluded = NormalizeTransformName(excludedParts[index]);
                    if (!string.IsNullOrEmpty(excluded) &&
                        normalizedName.IndexOf(excluded, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches = false;
                        break;
                    }
                }
            }

            if (matches)
            {
                return root;
            }

            // A node that fails the test, or matches but is excluded, still has its children
            // searched, so a valid bone below an excluded helper can be found.
            for (var childIndex = 0; childIndex < root.childCount; childIndex++)
            {
                var match = FindDescendantByNamePart(root.GetChild(childIndex), requiredPart, excludedParts);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Only spaces, underscores, hyphens and colons are removed; case and every other character
        /// are kept, and case is handled by the callers' comparisons.
        /// </summary>
        private static string NormalizeTransformName(string value)
        {
            return string.IsNullOrEmpty(value)
                ? string.Empty
                : value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).Replace(":", string.Empty);
        }

        /// <summary>
        /// Nothing happens while the agent is missing or disabled. TickServerStanceRamp calls this
        /// again each tick on ramp stances so the speed keeps following the ramp clock.
        /// </summary>
        private void ApplyAgentSpeed()
        {
            if (agent == null || !agent.enabled)
            {
                return;
            }

            agent.speed = ResolveServerAgentSpeed();
        }

        /// <summary>
        /// The agent's travel speed for the current stance, including the stance ramp clock.
        /// </summary>
        private float ResolveServerAgentSpeed()
        {
            // The property value is copied into a local because an argument passed with the in
            // modifier must be a variable, not a property.
            var ramps = SpeedRamps;
            return HushdollStareDown.TravelSpeed(
                _encounterState,
                ServerRushLow,
                _serverStanceRamp.Elapsed(_encounterState, Time.time),
                in ramps);
        }

        /// <summary>
        /// Server-side stance ramp clock: cleared during an execution, otherwise tracked
        /// against the current stance, re-applying the agent speed on ramp stances.
        /// </summary>
        private void TickServerStanceRamp()
        {
            // Only the server keeps the ramp clock, and it stops ticking once the doll is dead.
            if (!IsServer || isEnemyDead)
            {
                return;
            }

            // While an execution is active, Clear runs every tick and no stance is tracked.
            // Tracking resumes from the current stance and time once the execution ends.
            if (ServerExecutionActive)
            {
                _serverStanceRamp.Clear();
                return;
            }

            // Track runs every tick. The agent speed is pushed only on ramp stances; other stances
            // keep the speed most recently applied.
            _serverStanceRamp.Track(_encounterState, Time.time);
            if (HushdollStareDown.IsRampStance(_encounterState))
            {
                ApplyAgentSpeed();
            }
        }

        /// <summary>
        /// Configures the agent's movement parameters and places it on the NavMesh.
        /// </summary>
        private void ConfigureAgent()
        {
            // This uses the same fallback as ResolveRuntimeReferences, so it still works when it
            // runs before that method.
            if (agent == null)
            {
                agent = GetComponent<NavMeshAgent>();
                if (agent == null)
                {
                    agent = gameObject.AddComponent<NavMeshAgent>();
                    Plugin.Log?.LogWarning("[CreepyDollAI] ConfigureAgent added a missing root NavMeshAgent.");
                }
            }

            // The root is snapped to the NavMesh within 8 m before the agent is enabled, so the
            // agent starts on the mesh. If sampling fails, the agent is enabled in place and the
            // 24 m EnsureAgentOnNavMesh call at the end gets a wider try.
            if (!agent.enabled)
            {
                // Seed the root onto the NavMesh before the component is enabled.
                if (NavMesh.SamplePosition(transform.position, out var seedHit, 8f, NavMesh.AllAreas))
                {
                    transform.position = seedHit.position;
                }
                agent.enabled = true;
            }
            // ApplyAgentSpeed returns early on a disabled agent, so it must run after the enable
            // above.
            ApplyAgentSpeed();
            agent.acceleration = Acceleration;
            agent.angularSpeed = AngularSpeed;
            agent.radius = 0.5f;
            agent.height = 2f;
            agent.baseOffset = 0f;
            agent.stoppingDistance = 0.6f;
            agent.autoBraking = true;
            // When the agent does not own rotation, body facing comes from FacePosition, which
            // writes transform.rotation directly.
            agent.updateRotation = AgentDrivesBodyRotation();
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 45;
            // The area mask comes from RoundManager for this enemy type's size limit. It falls
            // back to -1, meaning all areas, when either RoundManager or enemyType is missing.
            agentMask = RoundManager.Instance != null && enemyType != null
                ? RoundManager.Instance.GetLayermaskForEnemySizeLimit(enemyType, false, -1)
                : -1;
            agent.areaMask = agentMask;
            agent.autoTraverseOffMeshLink = true;
            // A positive value already set is kept. Otherwise it uses the enemy type's positive
            // doorSpeedMultiplier, or 1.
            if (openDoorSpeedMultiplier <= 0f)
            {
                openDoorSpeedMultiplier = enemyType != null && enemyType.doorSpeedMultiplier > 0f ? enemyType.doorSpeedMultiplier : 1f;
            }
            EnsureAgentOnNavMesh(24f);
        }

        /// <summary>
        /// An existing non-empty node list is kept. Otherwise the round's inside nodes are used,
        /// then any object tagged "AINode", and an empty array is used rather than leaving null.
        /// </summary>
        private void RepairFacilityAINodes()
        {
            if (allAINodes != null && allAINodes.Length > 0)
            {
                return;
            }
            var nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("AINode");
            }
            allAINodes = nodes ?? new GameObject[0];
        }

        /// <summary>
        /// Returns true when the agent is already on the NavMesh, or when a warp to the nearest
        /// sampled point within searchRadius puts it there. It returns false for a missing or
        /// disabled agent or when no point is found. The root is moved even if the warp does not
        /// land on the mesh.
        /// </summary>
        private bool EnsureAgentOnNavMesh(float searchRadius = 8f)
        {
            if (agent == null || !agent.enabled)
            {
                return false;
            }
            if (agent.isOnNavMesh)
            {
                return true;
            }
            if (NavMesh.SamplePosition(transform.position, out var hit, searchRadius, NavMesh.AllAreas))
            {
                // logAlways is false here, so the placement line appears only with DebugLogs on.
                MoveRootTo(hit.position, $"nearest NavMesh within {searchRadius:0.#}m", ResolveReferencePlayer(), false);
                if (agent.isOnNavMesh)
                {
                    LogMovementDiagnostic("warped agent onto nearest NavMesh");
                    return true;
                }
            }
            // LogMovementDiagnostic is throttled to once per 1.5 s, so repeated failures within
            // that window are not all logged.
            LogMovementDiagnostic("could not find nearby NavMesh");
            return false;
        }

        /// <summary>
        /// Dev-only placement: when <see cref="DevSnapSpawnNearPlayer"/> is on and the
        /// doll is far from a player or off the NavMesh, snap her onto the NavMesh in
        /// front of the reference player.
        /// </summary>
        private void CorrectPrototypeSpawnPlacement()
        {
            // The distance is measured before any move. Its 0 default for a null player is never
            // used, because a null player returns below before the distance check.
            var player = ResolveReferencePlayer();
            var agentUsable = agent != null && agent.enabled && agent.isOnNavMesh;
            var distanceBefore = player != null ? Vector3.Distance(transform.position, player.transform.position) : 0f;
            // With the dev snap off, or with no player to snap to, the doll only gets a wider 32 m
            // NavMesh recovery and a spawn log line.
            if (!DevSnapSpawnNearPlayer)
            {
                EnsureAgentOnNavMesh(32f);
                LogSpawnDiagnostic("Dev snap disabled");
                return;
            }
            if (player == null)
            {
                EnsureAgentOnNavMesh(32f);
                LogSpawnDiagnostic("No reference player for dev snap");
                return;
            }
            // A doll already on the NavMesh and within 25 m of the player is left in place.
            if (agentUsable && distanceBefore <= 25f)
            {
                LogSpawnDiagnostic("Kept dev spawn placement");
                return;
            }

            // Forward is flattened to the ground plane. When the player looks almost straight up
            // or down, the flat part is near zero, so world forward is used instead.
            var forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // The offset is at least 2.5 m. A DevSpawnDistance of 1 still places the target 2.5 m
            // ahead of the player.
            var target = player.transform.position + forward * Mathf.Max(2.5f, DevSpawnDistance);

            // Because || short-circuits, navTarget holds the first success: the point in front
            // within 18 m, then the player's own position within 18 m, then the doll's current
            // position within 40 m.
            if (TryFindNavPosition(target, 18f, out var navTarget) ||
                TryFindNavPosition(player.transform.position, 18f, out navTarget) ||
                TryFindNavPosition(transform.position, 40f, out navTarget))
            {
                MoveRootTo(navTarget, "dev snap to player-near NavMesh", player, true);
                return;
            }

            // With no NavMesh found, a ray is cast from 30 m above the target down 80 m, on all
            // layers and ignoring triggers, so ground from 30 m above to 50 m below the target can
            // be hit. If nothing is hit, the target height is kept.
            var fallback = target;
            if (Physics.Raycast(target + Vector3.up * 30f, Vector3.down, out var hit, 80f, ~0, QueryTriggerInteraction.Ignore))
            {
                fallback.y = hit.point.y;
            }
            MoveRootTo(fallback, "dev snap to player fallback without NavMesh", player, true);
        }

        private bool TryFindNavPosition(Vector3 origin, float radius, out Vector3 position)
        {
            if (NavMesh.SamplePosition(origin, out var hit, radius, NavMesh.AllAreas))
            {
                position = hit.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The transform is set first and the agent is then warped to the same point. Warp's result
        /// is reported as agentWarped. Dev-snap callers pass logAlways, while other callers log
        /// only with DebugLogs.
        /// </summary>
        private void MoveRootTo(Vector3 position, string reason, PlayerControllerB referencePlayer, bool logAlways)
        {
            var before = transform.position;
            transform.position = position;
            var warped = false;
            if (agent != null && agent.enabled)
            {
                warped = agent.Warp(position);
            }

            if (logAlways || DebugLogs)
            {
                var playerText = referencePlayer != null
                    ? $", playerPos={referencePlayer.transform.position}, distanceToPlayer={Vector3.Distance(transform.position, referencePlayer.transform.position):0.00}"
                    : string.Empty;
                Plugin.Log?.LogInfo($"[CreepyDollAI] Spawn placement: {reason}; before={before}, after={transform.position}, agentWarped={warped}, agentOnNavMesh={agent != null && agent.enabled && agent.isOnNavMesh}{playerText}.");
            }
        }

        /// <summary>
        /// The local player is chosen whenever one exists. Otherwise it takes the first living
        /// entry in allPlayerScripts, then the first non-null entry even if dead, and null when the
        /// list is missing or holds only nulls.
        /// </summary>
        private PlayerControllerB? ResolveReferencePlayer()
        {
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
            {
                return GameNetworkManager.Instance.localPlayerController;
            }

            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB? fallback = null;
            foreach (var candidate in StartOfRound.Instance.allPlayerScripts)
            {
                if (candidate == null)
                {
                    continue;
                }

                fallback ??= candidate;
                if (!candidate.isPlayerDead)
                {
                    return candidate;
                }
            }

            return fallback;
        }

        /// <summary>
        /// The short overloads default to this frame's delta time and to AngularSpeed.
        /// </summary>
        private void FacePosition(Vector3 target)
        {
            FacePosition(target, Time.deltaTime);
        }

        private void FacePosition(Vector3 target, float stepSeconds)
        {
            FacePosition(target, stepSeconds, AngularSpeed);
        }

        /// <summary>Flat rotation toward a target at a given degrees-per-second pace.</summary>
        private void FacePosition(Vector3 target, float stepSeconds, float degreesPerSecond)
        {
            // Only yaw is changed, because the height difference is dropped. Targets within about
            // 3 cm (squared length 0.001) return without turning and without recording a facing
            // target. With 120 degrees per second and a 0.5 s step, the turn is at most 60
            // degrees; negative steps turn by zero.
            var direction = target - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // The full target rotation is recorded, even when RotateTowards covers only part of
            // the turn this step.
            RecordServerFacingTarget(rotation);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, rotation, degreesPerSecond * Mathf.Max(0f, stepSeconds));
        }

        /// <summary>
        /// Unlike the other helpers, this one is not gated by DebugLogs or a timer; every call
        /// writes a line.
        /// </summary>
        private void LogSpawnDiagnostic(string reason)
        {
            var player = ResolveReferencePlayer();
            var playerText = player != null ? $", playerPos={player.transform.position}, distanceToPlayer={Vector3.Distance(transform.position, player.transform.position):0.00}" : ", playerPos=<none>";
            var hasAgent = agent != null;
            Plugin.Log?.LogInfo($"[CreepyDollAI] {reason}. IsServer={IsServer}, agent={hasAgent}, enabled={hasAgent && agent.enabled}, onNavMesh={hasAgent && agent.enabled && agent.isOnNavMesh}, animator={creatureAnimator != null}, pos={transform.position}{playerText}.");
        }

        /// <summary>
        /// One-shot runtime diagnostics dump: bones, agent settings, collision detect
        /// repairs and every collider under the creature.
        /// </summary>
        private void LogHushdollRuntimeDiagnostics(string context)
        {
            // The flag is set before any work, so the dump happens at most once per instance,
            // whichever context calls first.
            if (_loggedRuntimeDiagnostics)
            {
                return;
            }

            _loggedRuntimeDiagnostics = true;

            // The bone lookup and both Plugin passes are run again here so the dump reports their
            // current results alongside the bone and collider state.
            ResolveHeadTrackingReferences();
            var repairedDetects = Plugin.RepairCollisionDetectMainScripts(gameObject, this);
            var disabledVisualColliders = Plugin.DisablePhysicalVisualColliders(gameObject);
            var detects = GetComponentsInChildren<EnemyAICollisionDetect>(true);
            var colliders = GetComponentsInChildren<Collider>(true);
            var agentText = agent != null
                ? $"agent enabled={agent.enabled}, onNavMesh={agent.enabled && agent.isOnNavMesh}, radius={agent.radius:0.00}, height={agent.height:0.00}, stoppingDistance={agent.stoppingDistance:0.00}, areaMask={agent.areaMask}, updateRotation={agent.updateRotation}"
                : "agent=<none>";

            var colliderSummary = new System.Text.StringBuilder();
            for (var index = 0; index < colliders.Length; index++)
            {
                var current = colliders[index];
                if (current == null)
                {
                    continue;
                }

                if (colliderSummary.Length > 0)
                {
                    colliderSummary.Append("; ");
                }

                // One entry per non-null collider, including inactive ones, because
                // GetComponentsInChildren was called with true.
                colliderSummary.Append($"{current.GetType().Name} on {GetTransformPath(current.transform)} (layer={LayerMask.LayerToName(current.gameObject.layer)}, trigger={current.isTrigger}, enabled={current.enabled})");
            }

            Plugin.Log?.LogInfo($"[CreepyDollAI] Runtime diagnostics ({context}): head={GetTransformPath(_headBone)}, neck={GetTransformPath(_neckBone)}, eye={GetTransformPath(eye)}, {agentText}, collisionDetects={detects.Length}, repairedDetects={repairedDetects}, disabledVisualColliders={disabledVisualColliders}, colliders={colliders.Length} [{colliderSummary}].");
        }

        /// <summary>
        /// Builds a slash-separated path from the top ancestor down to the target, for example
        /// "Doll/VisualRoot/Head". At most 32 ancestors are prepended, so the top of a deeper
        /// hierarchy is omitted.
        /// </summary>
        private static string GetTransformPath(Transform? target)
        {
            if (target == null)
            {
                return "<none>";
            }

            var path = target.name;
            var parent = target.parent;
            var depth = 0;
            while (parent != null && depth++ < 32)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Server-side head state log; identical messages are throttled to one per 0.25 s.
        /// </summary>
        private void LogHeadStateEvent(string message)
        {
            // Server only. A message identical to the previous one is dropped until 0.25 s after
            // it was logged, while a different message always logs and restarts the window. For
            // example, "A" logs at 1.0 s, is dropped at 1.1 s and logs again at 1.3 s.
            if (!IsServer || string.IsNullOrEmpty(message))
            {
                return;
            }

            if (string.Equals(message, _lastHeadStateLogLine, StringComparison.Ordinal)
                && Time.time < _nextHeadStateLogTime)
            {
                return;
            }

            _lastHeadStateLogLine = message;
            _nextHeadStateLogTime = Time.time + 0.25f;
            Plugin.Log?.LogInfo("[CreepyDollAI][head] " + message);
        }

        /// <summary>
        /// Footfall diagnostic: foot and hand contacts counted since the last report,
        /// the replicated locomotion speed and the network step seed.
        /// </summary>
        private void LogFootfallDiagnostic()
        {
            // No report is made when nothing touched down. The counters reset only after a report,
            // so the counts cover the whole time since the last report, which is at least 10 s.
            if (!DebugLogs || Time.time < _nextFootfallDiagnosticTime
                || (_footfallFootContacts == 0 && _footfallHandContacts == 0))
            {
                return;
            }

            _nextFootfallDiagnosticTime = Time.time + 10f;
            Plugin.Log?.LogInfo(
                $"[CreepyDollAI][steps] last 10s: feet={_footfallFootContacts}, hands={_footfallHandContacts}, "
                + $"speed={ReplicatedLocomotionSpeed:0.00} m/s, low={ReplicatedLow}, seed={_networkStepSeed.Value}, "
                + $"server={IsServer}.");
            _footfallFootContacts = 0;
            _footfallHandContacts = 0;
        }

        /// <summary>
        /// Server-side roam diagnostic, at most once per second.
        /// </summary>
        private void LogRoamDiagnostic()
        {
            if (!DebugLogs || !IsServer || isEnemyDead || Time.time < _nextRoamDiagnosticTime)
            {
                return;
            }

            _nextRoamDiagnosticTime = Time.time + 1f;
            // Clawing overrides the encounter state in the label, and a planted observation adds
            // "+planted".
            var stateText = _isClawing
                ? "slash"
                : $"{_encounterState}{(_serverObservationPlanted ? "+planted" : string.Empty)}";
            string agentText;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agentText = $"stopped={agent.isStopped}, hasPath={agent.hasPath}, pending={agent.pathPending}, status={agent.pathStatus}, remaining={agent.remainingDistance:0.00}, speed={agent.velocity.magnitude:0.00}/{agent.desiredVelocity.magnitude:0.00}, areaMask={agent.areaMask}";
            }
            else
            {
                agentText = "agent=<off navmesh>";
            }

            // The unsearched count shows -1 when the node list is null.
            var searchText = currentSearch is { inProgress: true }
                ? $"search inProgress, node={(currentSearch.currentTargetNode != null ? Vector3.Distance(transform.position, currentSearch.currentTargetNode.transform.position).ToString("0.0") + "m" : "<none>")}, unsearched={(currentSearch.unsearchedNodes?.Count ?? -1)}, waitingForNode={currentSearch.waitingForTargetNode}"
                : "search stopped";
            // ulong.MaxValue is treated as "no client" for both observation and pursuit.
            Plugin.Log?.LogInfo($"[CreepyDollAI] Roam diagnostic: mode={stateText}, {agentText}, {searchText}, observed={_serverObservationClientId != ulong.MaxValue}, pursuit={(_serverPursuitClientId != ulong.MaxValue ? _serverPursuitClientId.ToString() : "none")}, spotConfirmed={_serverSpotConfirmed}, plantSpent={_serverObservationPlantSpent}, agentOwnsRotation={agent != null && agent.updateRotation}, headYaw={_headAim.Yaw:0.0}, crouch={_localCrouchAmount:0.00}.");
        }

        private void LogMovementDiagnostic(string reason)
        {
            // One 1.5 s timer is shared by every reason, so a different reason arriving inside the
            // window is dropped as well.
            if (!DebugLogs || Time.time < _nextMovementDiagnosticTime)
            {
                return;
            }

            _nextMovementDiagnosticTime = Time.time + 1.5f;
            var hasAgent = agent != null;
            Plugin.Log?.LogInfo($"[CreepyDollAI] Movement diagnostic: {reason}; hasAgent={hasAgent}, enabled={hasAgent && agent.enabled}, onNavMesh={hasAgent && agent.enabled && agent.isOnNavMesh}, pos={transform.position}.");
        }

        /// <summary>
        /// One diagnostic line per navigation recovery step (DebugLogs gated): stage,
        /// distance moved, elapsed time and the chosen destination.
        /// </summary>
        private void LogNavigationRecovery(string stage, string reason, float moved, double elapsed, Vector3 chosen, bool accepted)
        {
            if (!DebugLogs)
            {
                return;
            }

            // Invariant formatting keeps '.' as the decimal separator whatever the machine's
            // culture.
            Plugin.Log?.LogInfo(System.FormattableString.Invariant(
                $"[CreepyDollAI][navigation] state={_encounterState}, moved={moved:0.000} m, elapsed={elapsed:0.000} s, stage={stage}, reason={reason}, accepted={accepted}, destination=({chosen.x:0.000}, {chosen.y:0.000}, {chosen.z:0.000})."));
        }

        /// <summary>
        /// An existing array with at least two states is kept. Otherwise two states are built, both
        /// setting the "Low" parameter to false, and the current state is reset to index 0.
        /// </summary>
        private void EnsureBehaviourStates()
        {
            if (enemyBehaviourStates != null && enemyBehaviourStates.Length >= 2)
            {
                return;
            }

            enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "Idle", IsAnimTrigger = false, parameterString = "Low", boolValue = false },
                new EnemyBehaviourState { name = "Moving", IsAnimTrigger = false, parameterString = "Low", boolValue = false }
            };
            currentBehaviourStateIndex = 0;
            currentBehaviourState = enemyBehaviourStates[0];
        }

        // Clients read the synced network value.
        internal bool ReplicatedDark => _networkLocomotion.Value.Dark;

        // Server-evaluated darkness.
        private bool ServerDark => _serverDarkness.Dark;

        // Dark and crawling while watched is allowed by config (defaults to allowed).
        private bool ServerDarkLetsHerCrawl =>
            ServerDark && (Plugin.ModConfig?.AllowCrawlWhenWatched?.Value ?? true);

        /// <summary>
        /// Clears the darkness result and every light, item and candidate cache, resets both timers
        /// to 0 and marks the cache dirty. The ray-test delegate is created only once and reused
        /// across resets.
        /// </summary>
        private void ResetServerDarkness()
        {
            _serverDarkness.Clear();
            _serverDarkNextEvaluationTime = 0f;
            _serverDarkNextItemRefreshTime = 0f;
            _serverDarkCacheDirty = true;
            _serverDarkBreaker = null;
            _serverDarkSceneLights.Clear();
            _serverDarkPlayerLights.Clear();
            _serverDarkItemLights.Clear();
            _serverDarkRegisteredItems.Clear();
            _serverDarkRegisteredItemIds.Clear();
            _serverDarkCandidates.Clear();
            _serverDarkCandidateSources.Clear();
            if (_serverDarkRayTest == null)
            {
                _serverDarkRayTest = ServerDarknessRayClear;
            }
        }

        /// <summary>
        /// The "dead" line is logged only when the doll was dark, but the darkness state is cleared
        /// either way.
        /// </summary>
        private void ClearServerDarknessOnDeath()
        {
            if (_serverDarkness.Dark)
            {
                LogDarkness("dark=false reason=dead");
            }
            _serverDarkness.Clear();
        }
    }
}
