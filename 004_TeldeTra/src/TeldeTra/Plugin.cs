/*
 * Loads when the mod loader starts the plugin and turns one prefab from an asset bundle beside the
 * plugin DLL into a networked daytime outdoor enemy that DawnLib registers and spawns. Awake runs
 * fixed steps: netcode RPC registration, config, Harmony patches, bundle, sounds, prefab, variant
 * materials, validation, prefab preparation, EnemyType creation, DawnLib registration. A missing
 * bundle or prefab logs an error and stops before anything is registered. Validation only logs,
 * while PreparePrefab changes the in-memory prefab through get-or-add helpers, so authored
 * components are reused rather than duplicated. The static fields (Log, ModConfig, ModAssets,
 * EnemyType and the variant material arrays) are shared state, filled during Awake.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using TeldeTra.AI;
using ObnoTec.Shared;

namespace TeldeTra
{
    /// <summary>
    /// The GUID string is repeated literally as the Harmony id and as the seed prefix in
    /// AssignUniqueNetworkHash, so editing one copy does not change the others.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.beetlebull", "ZENRIRIX Beetle Bull", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolved against AssemblyDirectory in LoadBundle and also passed to
        /// BeetleBullSounds.Load.
        /// </summary>
        internal const string BundleFilename = "beetlebull.bundle";
        /// <summary>
        /// Used both as the bundle asset name and as the key hashed into the NetworkObject id, so
        /// renaming it changes the network id.
        /// </summary>
        internal const string PrefabName = "BeetleBull";
        /// <summary>
        /// Combined with DawnEnemyKey through NamespacedKey.From to form the enemy's DawnLib key.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "beetle_bull";
        internal const string TerminalKeyword = "beetlebull";
        internal const string BestiaryText =
            "Beetle Bull\n\n" +
            "Danger level: low, unless struck\n\n" +
            "A heavy armoured grazer that roams the open ground of a moon in small herds and ignores anyone who " +
            "leaves it alone. Strike one and that bull lowers its horns and charges, throwing its attacker through " +
            "the air. Eyeless Dogs and Old Birds hunt it.\n\n";

        /// <summary>
        /// Sizes both material arrays; LoadVariantMaterials indexes VariantSuffixes with the same
        /// counter, so the suffix array needs at least this many entries.
        /// </summary>
        internal const int VariantCount = 3;
        private static readonly string[] VariantSuffixes = { "A", "B", "C" };
        /// <summary>
        /// Filled by LoadVariantMaterials, one slot per variant index 0 to 2; a slot stays null
        /// when its material is missing from the bundle.
        /// </summary>
        internal static readonly Material[] BodyVariantMaterials = new Material[VariantCount];
        internal static readonly Material[] EyesVariantMaterials = new Material[VariantCount];
        /// <summary>
        /// Material names are the prefix plus a suffix, e.g. "BB_Body_" + "B" gives "BB_Body_B" for
        /// index 1.
        /// </summary>
        internal const string BodyMaterialPrefix = "BB_Body_";
        internal const string EyesMaterialPrefix = "BB_Eyes_";
        /// <summary>
        /// Matched exactly and case-sensitively by FindSkinnedRenderer, so a renderer whose name
        /// differs only in case is not found.
        /// </summary>
        internal const string BodyRendererName = "BeetleBull_Body";
        internal const string EyesRendererName = "BeetleBull_Eyes";
        internal const string HeadBoneName = "Head";
        internal const string RamHitPointName = "RamHitPoint";
        internal const string KickDustFxName = "KickDustFx";
        internal const string DustBathFxName = "DustBathFx";

        /// <summary>
        /// Only quoted in LogBundleError messages; the plugin never reads this file.
        /// </summary>
        private const string BundleBuilderPath =
            "Assets/ZENRIRIX/BeetleBull/Editor/BeetleBullAssetBuilder.cs";

        // Used when LayerMask.NameToLayer("ScanNode") returns -1.
        private const int ScanNodeLayerFallback = 22;

        /// <summary>
        /// Null until Awake assigns it, which is why InitializeNetcodeRPCs and TrySetLayer log
        /// through the null-conditional operator.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Read lazily by the spawn-weight closures and by ConfigureAgent, ApplyAudioDistance and
        /// CreateEnemyType, so it must be set before any of those run.
        /// </summary>
        internal static BeetleBullConfig ModConfig;
        internal static AssetBundle ModAssets;
        /// <summary>
        /// Built from the prepared prefab and then written back into the AI component so the two
        /// reference each other.
        /// </summary>
        internal static EnemyType EnemyType;
        internal static string AssemblyDirectory;

        /// <summary>
        /// Guards the reflection sweep so repeated calls invoke the initialisers only once per
        /// process.
        /// </summary>
        private static bool _netcodeInitialized;

        private void Awake()
        {
            // Assigned first because every later step, including the helpers, logs through Log.
            Log = Logger;

            try
            {
                // Runs before config and bundle loading, so the RPC handlers are registered even
                // when a later step fails.
                InitializeNetcodeRPCs();
                ModConfig = new BeetleBullConfig(Config);
                AssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Separate try block: a patching failure is logged and loading carries on to the
                // bundle.
                try
                {
                    new Harmony("zenririx.lethalcompany.beetlebull").PatchAll(typeof(Plugin).Assembly);
                }
                catch (Exception ex)
                {
                    Log.LogError($"[BeetleBull] Harmony patching failed: {ex}");
                }

                // Returning here leaves EnemyType null and registers nothing with DawnLib.
                if (!LoadBundle())
                {
                    return;
                }

                // Sounds must be loaded before PreparePrefab and CreateEnemyType, which copy clips
                // from BeetleBullSounds.
                BeetleBullSounds.Load(ModAssets, Log, BundleFilename);

                GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabName);
                if (prefab == null)
                {
                    Log.LogError("Prefab 'BeetleBull' not found in beetlebull.bundle. Bundle contents:");
                    // Lists every asset name in the bundle so a renamed or misspelt prefab can be
                    // spotted in the log.
                    DumpBundleAssets();
                    return;
                }

                LoadVariantMaterials();
                // Reports authoring problems but never stops loading; the steps below fall back
                // where they can.
                ValidateAuthoredPrefab(prefab);

                // CreateEnemyType needs the AI component and the AI needs the finished EnemyType,
                // so the reference is set after both exist.
                BeetleBullAI ai = PreparePrefab(prefab);
                EnemyType = CreateEnemyType(prefab, ai);
                ai.enemyType = EnemyType;

                // Registration happens even when spawning is disabled, because the spawn weight
                // closure then returns zero.
                RegisterWithDawn(prefab);

                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Beetle Bull: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Beetle Bull v2.0.0 loaded. Registered as 'Beetle Bull'.");
            }
            catch (Exception ex)
            {
                Log.LogError($"[ZENRIRIX Beetle Bull] Initialization failed: {ex}");
            }
        }

        private static void RegisterWithDawn(GameObject prefab)
        {
            // The closures are held rather than evaluated now, so config values are read when
            // DawnLib asks; with Enabled false the multiplier passed is 0, with Enabled true and
            // multiplier 1.5 it is 1.5.
            BeetleBullSpawnWeights spawnWeights = new BeetleBullSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // The prefab is registered as a network prefab before DefineEnemy uses the EnemyType
            // that points at it.
            DawnLib.RegisterNetworkPrefab(prefab);

            // Defines the enemy for daytime spawning with a global weight, a bestiary entry, a
            // terminal keyword and four tags.
            DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), EnemyType,
                builder => builder
                    .DefineDaytime(location => location.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Tags.Passive, Tags.Organic, Tags.Killable, Tags.Large }));
        }

        /// <summary>
        /// Runs every [RuntimeInitializeOnLoadMethod] in this assembly, which registers the netcode
        /// callbacks for [ServerRpc]/[ClientRpc] methods.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            // Once the flag is set, later calls return at once, even if the first sweep logged
            // failures.
            if (_netcodeInitialized)
            {
                return;
            }

            _netcodeInitialized = true;

            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly keeps inherited statics out, so each initialiser is found once,
                    // on the type that declares it.
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // Types whose methods cannot be reflected are skipped rather than aborting the
                    // whole sweep.
                    continue;
                }

                foreach (MethodInfo method in methods)
                {
                    // Only static methods marked RuntimeInitializeOnLoadMethod are invoked, each
                    // with no arguments.
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (Exception ex)
                    {
                        // A failing initialiser is logged by type and method name and the sweep
                        // moves on to the next one.
                        Log?.LogWarning($"[NetcodeInit] {type.Name}.{method.Name} failed: {ex.Message}");
                    }
                }
            }
        }

        private static bool LoadBundle()
        {
            // AssemblyDirectory comes from Path.GetDirectoryName, which can give null or empty,
            // and Path.Combine needs a directory.
            if (string.IsNullOrEmpty(AssemblyDirectory))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string path = Path.Combine(AssemblyDirectory, BundleFilename);
            if (!File.Exists(path))
            {
                Log.LogError($"Missing asset bundle: {path}");
                return false;
            }

            // Unity returns null here rather than throwing when the file cannot be read as a
            // bundle.
            ModAssets = AssetBundle.LoadFromFile(path);
            if (ModAssets == null)
            {
                Log.LogError($"AssetBundle.LoadFromFile returned null for {path}.");
                return false;
            }

            return true;
        }

        private static void LoadVariantMaterials()
        {
            for (int i = 0; i < VariantCount; i++)
            {
                // Body and eye materials share index i, so slot i of both arrays belongs to the
                // same variant.
                BodyVariantMaterials[i] = LoadVariantMaterial(BodyMaterialPrefix + VariantSuffixes[i]);
                EyesVariantMaterials[i] = LoadVariantMaterial(EyesMaterialPrefix + VariantSuffixes[i]);
            }
        }

        /// <summary>
        /// Returns whatever the bundle holds: null when missing, or the material even when its
        /// shader is unsupported, after logging the problem.
        /// </summary>
        private static Material LoadVariantMaterial(string materialName)
        {
            Material material = ModAssets.LoadAsset<Material>(materialName);
            if (material == null)
            {
                LogBundleError($"variant material '{materialName}' is missing, so bulls of that variant keep the authored colour");
            }
            else if (material.shader == null || !material.shader.isSupported)
            {
                LogBundleError($"variant material '{materialName}' has no supported shader");
            }

            return material;
        }

        private static void ValidateAuthoredPrefab(GameObject prefab)
        {
            // Each check below logs one error per missing part and moves on; the prefab is never
            // changed here.
            if (prefab.transform.Find("VisualRoot") == null)
            {
                LogBundleError("the VisualRoot child is missing");
            }

            // The true argument includes inactive children, matching how PreparePrefab later finds
            // the Animator.
            if (prefab.GetComponentInChildren<Animator>(true) == null)
            {
                LogBundleError("no Animator, so the bull cannot animate");
            }

            if (FindChildRecursive(prefab.transform, HeadBoneName) == null)
            {
                LogBundleError("no 'Head' bone, so the eye and the ram fallback use fixed offsets");
            }

            if (FindChildRecursive(prefab.transform, RamHitPointName) == null)
            {
                LogBundleError("no 'RamHitPoint' under the Head bone, so the ram uses the fallback point");
            }

            if (FindSkinnedRenderer(prefab, BodyRendererName) == null)
            {
                LogBundleError("no 'BeetleBull_Body' SkinnedMeshRenderer, so colour variants cannot apply");
            }

            if (FindSkinnedRenderer(prefab, EyesRendererName) == null)
            {
                LogBundleError("no 'BeetleBull_Eyes' SkinnedMeshRenderer, so eye variants cannot apply");
            }

            SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers.Length == 0)
            {
                LogBundleError("no SkinnedMeshRenderer");
            }

            // Every material slot of every skinned renderer is checked; a null slot is reported as
            // having no supported shader.
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || material.shader == null || !material.shader.isSupported)
                    {
                        LogBundleError($"'{renderer.name}' material slot {i} ('{(material != null ? material.name : "null")}') has no supported shader");
                    }
                }
            }

            ScanNodeProperties scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan == null)
            {
                LogBundleError("no ScanNode with ScanNodeProperties, so the Beetle Bull cannot be scanned");
            }
            else
            {
                Collider scanCollider = scan.GetComponent<Collider>();
                if (scanCollider == null || !scanCollider.isTrigger)
                {
                    LogBundleError("the ScanNode has no trigger collider");
                }

                // NameToLayer gives -1 when the project defines no such layer; the fallback then
                // sets the expected layer for the comparison.
                int scanLayer = LayerMask.NameToLayer("ScanNode");
                if (scanLayer < 0)
                {
                    scanLayer = ScanNodeLayerFallback;
                }

                if (scan.gameObject.layer != scanLayer)
                {
                    LogBundleError($"the ScanNode is on layer {scan.gameObject.layer}, not ScanNode ({scanLayer})");
                }
            }

            // Only reported; PreparePrefab does not remove an existing NetworkTransform.
            if (prefab.GetComponentInChildren<NetworkTransform>(true) != null)
            {
                LogBundleError("the prefab carries a NetworkTransform; remove it in the builder, because EnemyAI already replicates position through serverPosition and two writers jitter clients");
            }
        }

        private static void LogBundleError(string problem)
        {
            // Every bundle problem shares this one message format.
            Log.LogError($"[BeetleBull] beetlebull.bundle: {problem}. Fix it in {BundleBuilderPath} and rebuild the bundle; the plugin does not repair authored parts.");
        }

        private static BeetleBullAI PreparePrefab(GameObject prefab)
        {
            // The network id is set first, before any other component is added to the prefab.
            AssignUniqueNetworkHash(prefab, PrefabName);
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");

            BeetleBullAI ai = GetOrAddComponent<BeetleBullAI>(prefab);
            ai.updatePositionThreshold = 0.3f;

            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // With CullUpdateTransforms, Unity skips writing bone transforms while the
                // renderers are off screen but keeps the state machine running.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                ai.creatureAnimator = animator;
                GetOrAddComponent<BeetleBullJawDriver>(animator.gameObject);
                EnsureAnimationRelay(animator, ai);
            }

            Transform visualRoot = prefab.transform.Find("VisualRoot");
            // Stays null when VisualRoot is missing, and the ground conform component is then not
            // added.
            ai.headAimBodyFrame = visualRoot;

            if (visualRoot != null)
            {
                GetOrAddComponent<BeetleBullGroundConform>(visualRoot.gameObject);
            }

            NavMeshAgent agent = GetOrAddComponent<NavMeshAgent>(prefab);
            ConfigureAgent(agent);
            ai.agent = agent;

            ai.headBone = FindChildRecursive(prefab.transform, HeadBoneName);
            if (ai.headBone != null)
            {
                // The root's forward direction expressed in the head bone's local space at the
                // prefab's current pose; with an identity bone rotation this equals the root's
                // forward.
                ai.headRestForwardLocal = Quaternion.Inverse(ai.headBone.rotation) * prefab.transform.forward;
            }

            ai.ramHitPoint = FindChildRecursive(prefab.transform, RamHitPointName);
            // Without a head bone the eye becomes a child 2.6 up and 1.6 forward of the root, or
            // an existing child of that name.
            ai.eye = ai.headBone != null
                ? ai.headBone
                : GetOrCreateChild(prefab.transform, "EyeTransform", new Vector3(0f, 2.6f, 1.6f));

            ai.bodyRenderer = FindSkinnedRenderer(prefab, BodyRendererName);
            ai.eyesRenderer = FindSkinnedRenderer(prefab, EyesRendererName);

            // Same height as the body collider centre in BuildCollision.
            Vector3 bodyLocal = new Vector3(0f, 1.9f, 0f);
            AudioSource sfx = GetOrCreateAudioSource(prefab.transform, "BeetleBullSFX", bodyLocal);
            ApplyAudioDistance(sfx);

            // Placing the voice under the head bone makes it follow the head's animation;
            // otherwise it sits at body height on the root.
            AudioSource voice = ai.headBone != null
                ? GetOrCreateAudioSource(ai.headBone, "BeetleBullVoice", Vector3.zero)
                : GetOrCreateAudioSource(prefab.transform, "BeetleBullVoice", bodyLocal);
            ApplyAudioDistance(voice);

            ai.creatureSFX = sfx;
            ai.creatureVoice = voice;

            AssignAmbientAssets(prefab, ai);

            PrepareScanNode(prefab);
            BuildCollision(prefab, ai);
            EnsureBehaviourStates(ai);
            return ai;
        }

        private static void ConfigureAgent(NavMeshAgent agent)
        {
            // The floor of 0.1 keeps a zero or negative WalkSpeed setting from stopping the agent.
            agent.speed = Mathf.Max(0.1f, ModConfig.WalkSpeed.Value);
            agent.acceleration = 6f;
            agent.angularSpeed = 90f;
            agent.stoppingDistance = 0.8f;
            agent.radius = 1.3f;
            agent.height = 2.9f;
            agent.baseOffset = 0f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 50;
        }

        private static void EnsureAnimationRelay(Animator animator, BeetleBullAI ai)
        {
            BeetleBullAnimationRelay relay =
                GetOrAddComponent<BeetleBullAnimationRelay>(animator.gameObject);
            // The owner is set even when the relay already existed, so it always points at this
            // AI.
            relay.owner = ai;
        }

        private static void AssignAmbientAssets(GameObject prefab, BeetleBullAI ai)
        {
            ai.kickDustClip = BeetleBullSounds.KickDust;
            ai.alertClip = BeetleBullSounds.Alert;
            ai.ramClip = BeetleBullSounds.RamHit;

            Transform kickDust = FindChildRecursive(prefab.transform, KickDustFxName);
            // Null when the child is missing or has no ParticleSystem; only the kick dust case is
            // logged, and only as info.
            ai.kickDustFx = kickDust != null ? kickDust.GetComponent<ParticleSystem>() : null;

            Transform dustBath = FindChildRecursive(prefab.transform, DustBathFxName);
            ai.dustBathFx = dustBath != null ? dustBath.GetComponent<ParticleSystem>() : null;


            if (ai.kickDustFx == null)
            {
                Log.LogInfo("[BeetleBull] beetlebull.bundle: optional kick dust: ParticleSystem child 'KickDustFx' missing.");
            }
        }

        internal static void ApplyAudioDistance(AudioSource sfx)
        {
            if (sfx != null)
            {
                // Null sources are skipped; the distance has a floor of 3.5, so a setting of 2
                // gives 3.5 and 40 gives 40.
                sfx.maxDistance = Mathf.Max(3.5f, ModConfig.SfxMaxDistance.Value);
            }
        }

        private static void EnsureBehaviourStates(BeetleBullAI ai)
        {
            // Array position is the state index, so reordering entries changes what each index
            // means; all six drive the Animator bool "Charging", true only for Alert and Charge.
            ai.enemyBehaviourStates = new EnemyBehaviourState[]
            {
                new EnemyBehaviourState { name = "Graze", IsAnimTrigger = false, parameterString = "Charging", boolValue = false },
                new EnemyBehaviourState { name = "Alert", IsAnimTrigger = false, parameterString = "Charging", boolValue = true },
                new EnemyBehaviourState { name = "Charge", IsAnimTrigger = false, parameterString = "Charging", boolValue = true },
                new EnemyBehaviourState { name = "Recover", IsAnimTrigger = false, parameterString = "Charging", boolValue = false },
                new EnemyBehaviourState { name = "Dead", IsAnimTrigger = false, parameterString = "Charging", boolValue = false },
                new EnemyBehaviourState { name = "Fleeing", IsAnimTrigger = false, parameterString = "Charging", boolValue = false }
            };

            // Starts in Graze, index 0, with no prior state.
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        }

        private static void PrepareScanNode(GameObject prefab)
        {
            ScanNodeProperties scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan == null)
            {
                // No scan node means nothing to prepare; ValidateAuthoredPrefab has already logged
                // it.
                return;
            }

            scan.headerText = "Beetle Bull";
            scan.subText = string.Empty;

            // A kinematic rigidbody without gravity lets the scan trigger take part in physics
            // queries without physics moving it.
            Rigidbody rb = GetOrAddComponent<Rigidbody>(scan.gameObject);
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
        }

        private static void BuildCollision(GameObject prefab, BeetleBullAI ai)
        {
            // The body box is 2.4 by 2 by 3.4 centred 1.9 up; the trigger child uses the same
            // centre scaled by 1.1, giving 2.64 by 2.2 by 3.74.
            Vector3 bodySize = new Vector3(2.4f, 2f, 3.4f);
            Vector3 bodyCenter = new Vector3(0f, 1.9f, 0f);

            BoxCollider body = GetOrAddComponent<BoxCollider>(prefab);
            body.isTrigger = false;
            body.center = bodyCenter;
            body.size = bodySize;

            // Kinematic so physics never pushes the enemy; movement comes from the NavMeshAgent.
            Rigidbody rb = GetOrAddComponent<Rigidbody>(prefab);
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;

            // Reuses an existing direct child named Collision; the tag and layer are set on it
            // either way.
            Transform collision = GetOrCreateChild(prefab.transform, "Collision", Vector3.zero);
            TrySetTag(collision.gameObject, "Enemy");
            TrySetLayer(collision.gameObject, "Enemies");

            BoxCollider collider = GetOrAddComponent<BoxCollider>(collision.gameObject);
            collider.isTrigger = true;
            collider.center = bodyCenter;
            collider.size = bodySize * 1.1f;

            Rigidbody collisionRb = GetOrAddComponent<Rigidbody>(collision.gameObject);
            collisionRb.isKinematic = true;
            collisionRb.useGravity = false;
            collisionRb.detectCollisions = true;

            // Routes hits on the trigger child to this EnemyAI.
            EnemyAICollisionDetect detector = GetOrAddComponent<EnemyAICollisionDetect>(collision.gameObject);
            detector.mainScript = ai;
            detector.alwaysAllowHitting = true;
            detector.canCollideWithEnemies = true;
            detector.onlyCollideWhenGrounded = false;
        }

        private static EnemyType CreateEnemyType(GameObject prefab, BeetleBullAI ai)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = "Beetle Bull";
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            // MaxCount has a floor of 1, so a config of 0 still allows one.
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            // Group size is clamped to 1 through 4, so a config of 6 gives 4 and 0 gives 1.
            enemyType.spawnInGroupsOf = Mathf.Clamp(ModConfig.GroupSize.Value, 1, 4);
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1f;
            enemyType.isOutsideEnemy = true;
            enemyType.isDaytimeEnemy = true;
            enemyType.pushPlayerDistance = 0f;
            enemyType.pushPlayerForce = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // Constant 1 over the day, while the falloff curve drops linearly from 1 at 0 to 0 at
            // 1.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.SmallSpaces;
            enemyType.EnemySize = EnemySize.Medium;
            enemyType.WaterType = EnemyWaterType.None;

            // Passes the stun and death clips from BeetleBullSounds with null in the middle slot,
            // along with the AI component.
            CreatureSfx.Apply(enemyType, ai, BeetleBullSounds.Stunned, null, BeetleBullSounds.Death);
            return enemyType;
        }

        private static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            // Unity's overloaded null check treats a destroyed component as missing, so a new one
            // is added in that case.
            T existing = target.GetComponent<T>();
            return existing != null ? existing : target.AddComponent<T>();
        }

        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            Transform child = GetOrCreateChild(parent, childName, localPosition);
            AudioSource source = child.GetComponent<AudioSource>();
            // The defaults below apply only to a newly added source; an authored AudioSource keeps
            // its own settings.
            if (source == null)
            {
                source = child.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 2.5f;
                source.dopplerLevel = 0f;
                source.spread = 0f;
            }

            return source;
        }

        private static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            // A plain name looks only among direct children, and an existing child keeps its
            // position; localPosition is applied only when the child is created.
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                return existing;
            }

            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            child.localRotation = Quaternion.identity;
            child.localScale = Vector3.one;
            return child;
        }


        private static Transform FindChildRecursive(Transform parent, string name)
        {
            // A null parent or a blank name returns null without searching.
            if (parent == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Depth-first pre-order with case-sensitive matching: a transform is checked before
            // its children, and the first match wins.
            if (string.Equals(parent.name, name, StringComparison.Ordinal))
            {
                return parent;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform result = FindChildRecursive(parent.GetChild(i), name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact-name lookup only.
        /// </summary>
        private static SkinnedMeshRenderer FindSkinnedRenderer(GameObject prefab, string rendererName)
        {
            // Includes inactive renderers and returns the first exact match in hierarchy order.
            SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (string.Equals(renderers[i].name, rendererName, StringComparison.Ordinal))
                {
                    return renderers[i];
                }
            }

            return null;
        }

        private static void AssignUniqueNetworkHash(GameObject prefab, string key)
        {
            try
            {
                // The digest input is fixed text plus key, so every machine running this code
                // computes the same id, which host and clients need to agree on the prefab.
                NetworkObject network = GetOrAddComponent<NetworkObject>(prefab);
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("zenririx.lethalcompany.beetlebull." + key));
                // The first four digest bytes are read as a uint in the machine's byte order.
                uint value = BitConverter.ToUInt32(hash, 0);

                PropertyInfo prop = typeof(NetworkObject).GetProperty(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Tries a writable property first, then a plain field, then the auto-property
                // backing field; if none exists the id is left unchanged with no log.
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(network, value);
                    return;
                }

                FieldInfo field =
                    typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(network, value);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[BeetleBull] Could not assign NetworkObject hash: {ex.Message}");
            }
        }

        private static void TrySetTag(GameObject obj, string tag)
        {
            try
            {
                // Unity throws when a tag is not defined in the project; the exception is
                // swallowed and the object keeps its current tag.
                obj.tag = tag;
            }
            catch
            {
            }
        }

        private static void TrySetLayer(GameObject obj, string layerName)
        {
            if (obj == null)
            {
                return;
            }

            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                layer = ResolveLayerFallback(layerName);
            }

            // Only layers 0 to 31 exist, so an unresolved -1 falls through to the warning and the
            // object keeps its layer.
            if (layer >= 0 && layer < 32)
            {
                obj.layer = layer;
                return;
            }

            Log?.LogWarning($"[BeetleBull] Layer '{layerName}' unresolved; '{obj.name}' stays on layer {obj.layer}.");
        }

        private static int ResolveLayerFallback(string layerName)
        {
            // The comparison ignores case; "Enemies" maps to 19, "ScanNode" to the scan node
            // fallback, and any other name to -1, which TrySetLayer treats as unresolved.
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            {
                return ScanNodeLayerFallback;
            }

            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase))
            {
                return 19;
            }

            return -1;
        }

        private static void DumpBundleAssets()
        {
            // Does nothing when no bundle is loaded.
            if (ModAssets == null)
            {
                return;
            }

            foreach (string name in ModAssets.GetAllAssetNames())
            {
                Log.LogError($"  - {name}");
            }
        }
    }
}
