/*
 * Loads a bird-like enemy from an asset bundle at plugin start, prepares its prefab for the game's
 * enemy systems, and registers it with DawnLib as a daytime outdoor spawn. Awake runs the steps in
 * a fixed order: config, bundle, sounds, prefab checks, prefab wiring, enemy type creation, Dawn
 * registration, then Harmony patches and a round reset hook. The static fields hold the config,
 * bundle and enemy type, and later steps read them. Prefab problems are only logged; loading stops
 * only when the bundle or the prefab itself is missing.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.AI;

namespace SelroDor
{
    [BepInPlugin("zenririx.lethalcompany.crestfowl", "ZENRIRIX Crestfowl", "2.0.1")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string DisplayName = "Crestfowl";
        internal const string NetworkHashKey = "Crestfowl";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "crestfowl";
        internal const string TerminalKeyword = "crestfowl";

        /// <summary>
        /// Passed to Dawn as the terminal bestiary entry; the trailing blank lines are part of the
        /// text shown.
        /// </summary>
        internal const string BestiaryText =
            "Crestfowl\n\n" +
            "Danger level: skittish, defensive when cornered\n\n" +
            "A horse-sized peafowl that forages across open moon terrain alone, capable of short " +
            "wing-assisted leaps and glides. Easily startled by running, loud voices or large predators, " +
            "it fans its train, hisses and bolts away — kicking fiercely only if struck, cornered up close, " +
            "or robbed of scrap it is pecking. Workers who approach quietly from outside its view, crouch " +
            "still when spotted, or drop scrap to distract it can climb onto its back and ride it across " +
            "the moon.\n\n";

        /// <summary>
        /// Only used inside bundle error messages, so a maintainer knows which builder script
        /// produces the assets being checked.
        /// </summary>
        private const string BundleBuilderPath = "src/SelroDor/unity/Editor/CrestfowlAssetBuilder.cs";

        /// <summary>
        /// Assigned directly to the mount trigger's layer in BuildMountTrigger instead of being
        /// looked up by name.
        /// </summary>
        private const int InteractableObjectLayer = 9;

        internal static ManualLogSource Log;
        internal static CrestfowlConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static EnemyType EnemyType;

        private void Awake()
        {
            // Set first because every later step, including the catch block, logs through this
            // field.
            Log = Logger;
            try
            {
                ObnoTec.Shared.PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);
                // Config must exist before PreparePrefab and CreateEnemyType, which read walk
                // speed, sound distance, power level and max count from it.
                ModConfig = new CrestfowlConfig(Config);
                ModAssets = ObnoTec.Shared.PluginBoot.LoadBundle(typeof(Plugin).Assembly, "selrodor.bundle", Log);
                // A null bundle ends startup with nothing registered; the Harmony patches and
                // round reset hook are skipped as well.
                if (ModAssets == null)
                {
                    return;
                }

                // Sounds load before the prefab is prepared because PreparePrefab assigns the
                // glide loop clip and CreateEnemyType passes the stun and death clips.
                CrestfowlSounds.Load(ModAssets, Log);
                GameObject creaturePrefab = ModAssets.LoadAsset<GameObject>("Assets/ZENRIRIX/Crestfowl/Prefabs/Crestfowl.prefab");
                if (creaturePrefab == null)
                {
                    Log.LogError("No prefab at 'Assets/ZENRIRIX/Crestfowl/Prefabs/Crestfowl.prefab' in selrodor.bundle.");
                    ObnoTec.Shared.PluginBoot.DumpBundleAssets(ModAssets, Log);
                    return;
                }

                // Only logs problems; preparation continues even when the authored prefab fails
                // checks, falling back to generated anchors where it can.
                ValidateAuthoredPrefab(creaturePrefab);
                CrestfowlAI ai = PreparePrefab(creaturePrefab);
                // The enemy type is built after the AI component exists, and is then written back
                // to it, so prefab and type point at each other.
                EnemyType = CreateEnemyType(creaturePrefab, ai);
                ai.enemyType = EnemyType;
                // Must follow CreateEnemyType because RegisterWithDawn passes the static EnemyType
                // field to Dawn.
                RegisterWithDawn(creaturePrefab);

                Harmony harmony = new Harmony("zenririx.lethalcompany.crestfowl");
                // Ties CrestfowlRideLock.ReleaseAll to round and session resets under the "riders"
                // key.
                ObnoTec.Shared.RoundReset.RegisterRoundAndSession("riders", CrestfowlRideLock.ReleaseAll);
                ObnoTec.Shared.RoundResetPatches.Install(harmony, Log.LogError);
                harmony.PatchAll(typeof(Plugin).Assembly);

                // Disabling does not skip registration; the prefab stays a network prefab and only
                // its spawn weight drops to zero.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Crestfowl: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Crestfowl v2.0.1 loaded. Registered as '" + DisplayName + "'.");
            }
            catch (Exception ex)
            {
                Log.LogError("[ZENRIRIX Crestfowl] Initialization failed: " + ex);
            }
        }

        private static void RegisterWithDawn(GameObject prefab)
        {
            // The lambdas read the config when called rather than capturing values now; with
            // Enabled off the multiplier becomes 0 regardless of SpawnWeightMultiplier.
            CrestfowlSpawnWeights spawnWeights = new CrestfowlSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            DawnLib.RegisterNetworkPrefab(prefab);
            DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), EnemyType, builder =>
            {
                // Only a daytime spawn table is defined, matching isDaytimeEnemy and
                // isOutsideEnemy in CreateEnemyType.
                builder
                    .DefineDaytime(location => location.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Dawn.Tags.Hostile, Dawn.Tags.Organic, Dawn.Tags.Killable, Dawn.Tags.Biped, Dawn.Tags.Large });
            });
        }

        /// <summary>
        /// Checks the bundle's prefab against what PreparePrefab expects, writing one error per
        /// problem through LogBundleError; it never throws or stops loading.
        /// </summary>
        private static void ValidateAuthoredPrefab(GameObject prefab)
        {
            if (prefab.transform.Find("VisualRoot") == null)
            {
                LogBundleError("the VisualRoot child is missing");
            }

            if (prefab.GetComponentInChildren<Animator>(true) == null)
            {
                LogBundleError("no Animator, so the bird cannot animate");
            }

            if (ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "SeatAnchor", false) == null)
            {
                LogBundleError("no 'SeatAnchor', so the rider sits at a fixed point that does not follow the back");
            }

            if (ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "RiderGripL", false) == null
                || ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "RiderGripR", false) == null)
            {
                LogBundleError("no 'RiderGripL' or 'RiderGripR', so the rider's hands do not follow the neck");
            }

            if (ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "Head", false) == null)
            {
                LogBundleError("no 'Head' bone, so the eye and the voice sit at fixed points");
            }

            SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers.Length == 0)
            {
                LogBundleError("no SkinnedMeshRenderer");
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    Material material = materials[slot];
                    // Each material slot is checked, so a renderer with three materials where slot
                    // 2 is null logs one error naming slot 2.
                    if (material == null || material.shader == null || !material.shader.isSupported)
                    {
                        LogBundleError("'" + renderers[i].name + "' material slot " + slot
                            + " ('" + (material != null ? material.name : "null") + "') has no supported shader");
                    }
                }
            }

            ScanNodeProperties scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scanNode == null)
            {
                LogBundleError("no ScanNode with ScanNodeProperties, so the Crestfowl cannot be scanned");
                // Returns early because the collider and layer checks below need a scan node to
                // inspect.
                return;
            }

            Collider scanCollider = scanNode.GetComponent<Collider>();
            if (scanCollider == null || !scanCollider.isTrigger)
            {
                LogBundleError("the ScanNode has no trigger collider");
            }

            // Falls back to PrefabPrep's layer resolver when the layer name is not defined, and
            // the node's layer is then compared against that result.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer < 0)
            {
                scanLayer = ObnoTec.Shared.PrefabPrep.ResolveLayerFallback("ScanNode");
            }

            if (scanNode.gameObject.layer != scanLayer)
            {
                LogBundleError("the ScanNode is on layer " + scanNode.gameObject.layer
                    + ", not ScanNode (" + scanLayer + ")");
            }
        }

        private static void LogBundleError(string problem)
        {
            Log.LogError("[Crestfowl] selrodor.bundle: " + problem + ". Fix it in "
                + BundleBuilderPath + " and rebuild the bundle.");
        }

        /// <summary>
        /// Turns the authored prefab into a working enemy: network hash, tag and layer, AI
        /// component, animator, agent, bone anchors, audio, scan node, collision, mount trigger and
        /// ride lock. Components that already exist are reused through GetOrAddComponent, and
        /// missing anchors are created as children at CrestfowlTuning positions.
        /// </summary>
        private static CrestfowlAI PreparePrefab(GameObject prefab)
        {
            // The hash key is derived from a fixed string, so every client computes the same
            // network id for the prefab.
            ObnoTec.Shared.PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.crestfowl." + NetworkHashKey, Log);
            ObnoTec.Shared.PrefabPrep.TrySetTag(prefab, "Enemy", Log);
            ObnoTec.Shared.PrefabPrep.TrySetLayer(prefab, "Enemies", Log);

            CrestfowlAI ai = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<CrestfowlAI>(prefab);
            ai.updatePositionThreshold = 0.3f;

            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // AlwaysAnimate keeps the animator updating when off screen, and root motion is
                // off so only the NavMeshAgent moves the root.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
                ai.creatureAnimator = animator;

                // The relay sits on the animator's object, which may be a child, and is pointed
                // back at the AI.
                ObnoTec.Shared.PrefabPrep.GetOrAddComponent<CrestfowlAnimationRelay>(animator.gameObject).owner = ai;
            }

            NavMeshAgent agent = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<NavMeshAgent>(prefab);
            ConfigureAgent(agent);
            ai.agent = agent;

            ai.visualRoot = prefab.transform.Find("VisualRoot");
            ai.headBone = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "Head", false);
            ai.beakTip = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "BeakTip", false);
            // A seat anchor is always produced, even when the prefab lacks one, so riding code
            // gets a non-null transform.
            ai.seatAnchor = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "SeatAnchor", false) ?? CreateSeatAnchor(prefab.transform);
            ai.riderGripLeft = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "RiderGripL", false);
            ai.riderGripRight = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "RiderGripR", false);
            // Falls back in order: an authored EyePoint, then the Head bone, then a generated
            // EyePoint at CrestfowlTuning.EyePosition.
            ai.eye = ObnoTec.Shared.PrefabPrep.FindChildRecursive(prefab.transform, "EyePoint", false)
                ?? ai.headBone
                ?? GetOrCreateChild(prefab.transform, "EyePoint", CrestfowlTuning.EyePosition);
            ai.attackOrigin = GetOrCreateChild(prefab.transform, "AttackOrigin", CrestfowlTuning.AttackOriginPosition);

            ai.dismountLeft = GetOrCreateChild(prefab.transform, "DismountLeft", CrestfowlTuning.DismountLeftPosition);
            ai.dismountRight = GetOrCreateChild(prefab.transform, "DismountRight", CrestfowlTuning.DismountRightPosition);
            ai.dismountBack = GetOrCreateChild(prefab.transform, "DismountBack", CrestfowlTuning.DismountBackPosition);

            ai.creatureSFX = CreateAudioSource(prefab.transform, "CreatureSFX", CrestfowlTuning.SfxPosition);
            // Parenting the voice to the head bone at zero offset makes calls follow head
            // movement; without a head it sits at the fixed SFX point.
            ai.creatureVoice = ai.headBone != null
                ? CreateAudioSource(ai.headBone, "CreatureVoice", Vector3.zero)
                : CreateAudioSource(prefab.transform, "CreatureVoice", CrestfowlTuning.SfxPosition);
            ai.footstepSource = CreateAudioSource(prefab.transform, "Footsteps", CrestfowlTuning.FootstepPosition);
            ai.glideSource = CreateAudioSource(prefab.transform, "GlideLoop", CrestfowlTuning.SfxPosition);
            // The glide loop starts silent and not playing; it has a clip and looping set so other
            // code only needs to start it and raise volume.
            ai.glideSource.loop = true;
            ai.glideSource.playOnAwake = false;
            ai.glideSource.volume = 0f;
            ai.glideSource.clip = CrestfowlSounds.GlideLoop;

            PrepareScanNode(prefab);
            ObnoTec.Shared.RadarDot.LowerAuthored(prefab);
            BuildCollision(prefab, ai);

            if (ai.visualRoot != null)
            {
                // Ground conform is added only when a VisualRoot exists; nothing replaces it
                // otherwise.
                ObnoTec.Shared.PrefabPrep.GetOrAddComponent<CrestfowlGroundConform>(ai.visualRoot.gameObject);
            }

            ai.mountTrigger = BuildMountTrigger(prefab);

            ai.rideLock = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<CrestfowlRideLock>(prefab);
            ai.rideLock.bird = ai;
            EnsureBehaviourStates(ai);
            return ai;
        }

        /// <summary>
        /// Speed comes from config but is kept at 0.1 or more, so a configured 0 or negative value
        /// gives 0.1 rather than a stopped agent.
        /// </summary>
        private static void ConfigureAgent(NavMeshAgent agent)
        {
            agent.speed = Mathf.Max(0.1f, ModConfig.WildWalkSpeed.Value);
            agent.acceleration = 12f;
            agent.angularSpeed = 220f;
            agent.stoppingDistance = 1.2f;
            agent.radius = 1f;
            agent.height = 3.5f;
            agent.baseOffset = 0f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 48;
        }

        /// <summary>
        /// Prefers the Spine_Mid bone as parent so the seat moves with the back, otherwise uses the
        /// root.
        /// </summary>
        private static Transform CreateSeatAnchor(Transform root)
        {
            Transform spine = ObnoTec.Shared.PrefabPrep.FindChildRecursive(root, "Spine_Mid", false);
            Transform anchor = new GameObject("SeatAnchor").transform;
            // Parenting happens before the world position is set, so the anchor lands at the same
            // root-space point whichever parent was chosen.
            anchor.SetParent(spine != null ? spine : root, false);
            anchor.position = root.TransformPoint(CrestfowlTuning.SeatAnchorPosition);
            anchor.rotation = root.rotation;
            return anchor;
        }

        /// <summary>
        /// Does nothing without a scan node; ValidateAuthoredPrefab has already logged that case.
        /// </summary>
        private static void PrepareScanNode(GameObject prefab)
        {
            ScanNodeProperties scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scanNode == null)
            {
                return;
            }

            scanNode.headerText = DisplayName;
            scanNode.subText = string.Empty;

            // Sets the scan node's maximum scan range to 27.
            ObnoTec.Shared.ScanNodeRepair.SetMaxRange(prefab, 27);

            // The scan node gets a kinematic rigidbody of its own so its trigger collider is not
            // moved by physics.
            Rigidbody scanBody = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<Rigidbody>(scanNode.gameObject);
            MakeKinematic(scanBody);
        }

        /// <summary>
        /// Builds two colliders: a solid box on the root and a trigger hitbox on a "Collision"
        /// child sharing the same center but sized by HitboxSize. The child's
        /// EnemyAICollisionDetect relays hits and player contact to the AI.
        /// </summary>
        private static void BuildCollision(GameObject prefab, CrestfowlAI ai)
        {
            BoxCollider body = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<BoxCollider>(prefab);
            body.isTrigger = false;
            body.center = CrestfowlTuning.BodyCenter;
            body.size = CrestfowlTuning.BodySize;

            Rigidbody rigidbody = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<Rigidbody>(prefab);
            MakeKinematic(rigidbody);

            Component hitbox = GetOrCreateChild(prefab.transform, "Collision", Vector3.zero);
            ObnoTec.Shared.PrefabPrep.TrySetTag(hitbox.gameObject, "Enemy", Log);
            ObnoTec.Shared.PrefabPrep.TrySetLayer(hitbox.gameObject, "Enemies", Log);

            BoxCollider trigger = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<BoxCollider>(hitbox.gameObject);
            trigger.isTrigger = true;
            trigger.center = CrestfowlTuning.BodyCenter;
            trigger.size = CrestfowlTuning.HitboxSize;

            Rigidbody hitboxBody = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<Rigidbody>(hitbox.gameObject);
            MakeKinematic(hitboxBody);

            EnemyAICollisionDetect relay = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<EnemyAICollisionDetect>(hitbox.gameObject);
            // Without mainScript the relay has no AI to forward collisions to.
            relay.mainScript = ai;
            relay.alwaysAllowHitting = true;
            relay.canCollideWithEnemies = true;
            relay.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// An authored MountTrigger box keeps its own center and size; only a newly added box takes
        /// the tuning values.
        /// </summary>
        private static Collider BuildMountTrigger(GameObject prefab)
        {
            Transform child = GetOrCreateChild(prefab.transform, "MountTrigger", Vector3.zero);
            ObnoTec.Shared.PrefabPrep.TrySetTag(child.gameObject, "InteractTrigger", Log);
            child.gameObject.layer = InteractableObjectLayer;

            BoxCollider box = child.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = child.gameObject.AddComponent<BoxCollider>();
                box.center = CrestfowlTuning.MountTriggerCenter;
                box.size = CrestfowlTuning.MountTriggerSize;
            }

            box.isTrigger = true;
            // The trigger starts disabled, so the bird cannot be mounted until some other code
            // enables it.
            box.enabled = false;

            Rigidbody body = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<Rigidbody>(child.gameObject);
            MakeKinematic(body);
            return box;
        }

        /// <summary>
        /// Builds one behaviour state per CrestfowlState name in the order Enum.GetNames returns
        /// them. Every state drives the "Threat" animator bool, true only for index 1 and false for
        /// all others, and the AI starts in state 0. An enum with no names would make states[0]
        /// throw, which Awake's catch would log.
        /// </summary>
        private static void EnsureBehaviourStates(CrestfowlAI ai)
        {
            string[] names = Enum.GetNames(typeof(CrestfowlState));
            EnemyBehaviourState[] states = new EnemyBehaviourState[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                states[i] = new EnemyBehaviourState
                {
                    name = names[i],
                    IsAnimTrigger = false,
                    parameterString = "Threat",
                    boolValue = i == 1
                };
            }

            ai.enemyBehaviourStates = states;
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = states[0];
        }

        /// <summary>
        /// Creates the enemy type in memory rather than loading one from the bundle, with values
        /// taken from config where they exist.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab, CrestfowlAI ai)
        {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Crestfowl";
            type.enemyPrefab = prefab;
            type.PowerLevel = ModConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            // MaxCount is kept at 1 or more, so a configured 0 still allows one Crestfowl.
            type.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            type.spawnInGroupsOf = 1;
            type.canDie = true;
            type.canBeStunned = true;
            type.canBeDestroyed = true;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 1f;
            type.destroyOnDeath = false;
            type.doorSpeedMultiplier = 1f;
            type.isOutsideEnemy = true;
            type.isDaytimeEnemy = true;
            type.pushPlayerDistance = 0f;
            type.pushPlayerForce = 0f;
            type.normalizedTimeInDayToLeave = 1f;
            // A constant curve of 1 gives the same spawn probability at every point in the day.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Falls linearly from 1 to 0, so each Crestfowl already spawned lowers the chance of
            // another.
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            type.useNumberSpawnedFalloff = true;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.MediumSpaces;
            type.EnemySize = EnemySize.Medium;
            type.WaterType = EnemyWaterType.Any;
            // The second clip slot is passed as null, so only stun and death sounds are supplied.
            ObnoTec.Shared.CreatureSfx.Apply(type, ai,
                CrestfowlSounds.Stunned,
                null,
                CrestfowlSounds.Death);
            return type;
        }

        /// <summary>
        /// Kinematic and gravity-free so scripts, not physics, move the body, while
        /// detectCollisions stays on so triggers and hits still register.
        /// </summary>
        private static void MakeKinematic(Rigidbody body)
        {
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;
        }

        private static AudioSource CreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            AudioSource source = ObnoTec.Shared.PrefabPrep.GetOrCreateAudioSource(parent, childName, localPosition);
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.dopplerLevel = 0f;
            source.spread = 0f;
            // Keeps maxDistance at least 1 above minDistance; with minDistance 1 and a configured
            // 0, maxDistance becomes 2.
            source.maxDistance = Mathf.Max(source.minDistance + 1f, ModConfig.SfxMaxDistance.Value);
            return source;
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only, so a deeper match is not
        /// reused and a new child is made.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                // An existing child keeps its authored position; localPosition is applied only to
                // children created here.
                return existing;
            }

            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            child.localRotation = Quaternion.identity;
            child.localScale = Vector3.one;
            return child;
        }
    }
}
