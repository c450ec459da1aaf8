/*
 * Loads the creature's asset bundle at plugin startup, turns its prefab into a networked,
 * navigating, scannable enemy, and registers it with Dawn as an inside spawn. Awake runs the steps
 * in a fixed order: static initializers, config, the two bridges, Harmony patches, bundle, prefab
 * preparation, enemy type, then Dawn registration. PreparePrefab stores the cue clips on the AI
 * before CreateEnemyType reads them back by index. The static Log, ModConfig and ModAssets set in
 * Awake are shared by every later helper. A second namespace adds a capture-volume test and two
 * structs that code outside the assembly can read but not write.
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
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Unity.Netcode;
using BeldaRa.AI;

namespace BeldaRa
{
    [BepInPlugin("zenririx.lethalcompany.crookedchoir", "ZENRIRIX Crooked Choir", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zenririx.company", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolved against the folder that holds the plugin assembly, not the game's working
        /// directory.
        /// </summary>
        internal const string BundleFilename = "beldara.bundle";
        internal const string PrefabAssetPath = "assets/crookedchoir/beldara.prefab";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "crooked_choir";
        /// <summary>
        /// Passed to Dawn as the bestiary entry text when the enemy is defined.
        /// </summary>
        internal const string BestiaryText =
            "Crooked Choir\n\n" +
            "Danger level: high\n\n" +
            "A many-legged organism found inside abandoned facilities. It stalks " +
            "workers at a walk, breaks into a run once it is close, then throws its " +
            "whole body forward and slams its mouth shut. A worker caught between it " +
            "and the closing lips is devoured.\n\n" +
            "Step sideways out of its line before the jaws close. A missed strike " +
            "leaves it stumbling for a moment. A stun spoils a strike in progress, " +
            "but nothing frees a worker once the mouth has closed.\n\n";
        /// <summary>
        /// Shared static state. Awake sets these, and the static helpers below read them, so those
        /// helpers must not run before Awake has assigned them.
        /// </summary>
        internal static ManualLogSource Log;
        internal static CrookedChoirConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static EnemyType EnemyType;
        /// <summary>
        /// Guards InitializeNetcodeRPCs so its reflection pass runs at most once per process.
        /// </summary>
        private static bool _netcodeInitialized;
        /// <summary>
        /// Makes the scan-layer info message appear once, however many times EnsureScanNode runs.
        /// </summary>
        private static bool _loggedScanNodeLayer;

        /// <summary>
        /// Every step sits inside one try, so any thrown InvalidOperationException or
        /// MissingMemberException is logged and ends startup without crashing the loader.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                // Runs before anything touches networking, so the static initializers it invokes
                // have finished before the prefab is given a NetworkObject.
                InitializeNetcodeRPCs();
                ModConfig = new CrookedChoirConfig(Config);
                ChoirBloodFxBridge.Initialize();
                ChoirPreyBridge.Initialize();

                // A patching failure is logged, but loading continues, so the enemy still
                // registers without the patches.
                try
                {
                    new Harmony("zenririx.lethalcompany.crookedchoir").PatchAll(typeof(Plugin).Assembly);
                }
                catch (Exception exception)
                {
                    Log.LogError($"[CrookedChoir] Harmony patching failed: {exception}");
                }

                // A missing bundle file returns false and skips registration entirely. A bundle
                // that exists but fails to load throws instead.
                if (!LoadBundle())
                {
                    return;
                }

                GameObject prefab = LoadVisualPrefab();
                CrookedChoirAI ai = PreparePrefab(prefab);
                // CreateEnemyType needs the AI's cue clips, so it must follow PreparePrefab. The
                // AI then gets the type back, because the two reference each other.
                EnemyType = CreateEnemyType(prefab, ai);
                ai.enemyType = EnemyType;
                RegisterWithDawn(prefab);

                // Disabling by config does not skip registration. The network prefab and enemy
                // definition still exist, and only the spawn weight drops to zero.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Crooked Choir: registered network prefab; natural spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Crooked Choir v2.0.0 loaded. "
                    + "Registered as 'Crooked Choir'.");
            }
            catch (Exception exception)
            {
                Log.LogError($"[CrookedChoir] Initialization failed: {exception}");
            }
        }

        /// <summary>
        /// Forwards the plugin's per-frame tick to ChoirMaskedIdentity.
        /// </summary>
        private void Update()
        {
            ChoirMaskedIdentity.Update();
        }

        /// <summary>
        /// Builds the spawn-weight source from delegates, so config values are read each time they
        /// are invoked rather than fixed at registration. For example, turning Enabled off makes
        /// the global weight 0 from then on.
        /// </summary>
        private static void RegisterWithDawn(GameObject prefab)
        {
            CrookedChoirSpawnWeights spawnWeights = new(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // The prefab is registered for networking before the enemy definition that points at
            // it.
            DawnLib.RegisterNetworkPrefab(prefab);

            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                EnemyType,
                builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table
                            .SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Organic, Tags.Medium }));
        }

        /// <summary>
        /// Reflects over every type in this assembly and invokes each static method marked with
        /// RuntimeInitializeOnLoadMethod. Unity does not call those methods by itself for an
        /// assembly loaded as a plugin.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized)
            {
                return;
            }

            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }

            _netcodeInitialized = true;
        }

        /// <summary>
        /// A null or empty assembly directory throws. A missing file returns false after logging. A
        /// bundle Unity cannot load throws. Only a true result leaves ModAssets usable.
        /// </summary>
        private static bool LoadBundle()
        {
            string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            if (string.IsNullOrEmpty(pluginDir))
            {
                throw new InvalidOperationException("Could not resolve the plugin assembly directory.");
            }

            string bundlePath = Path.Combine(pluginDir, BundleFilename);
            if (!File.Exists(bundlePath))
            {
                Log.LogError($"[CrookedChoir] Missing asset bundle: {bundlePath}");
                return false;
            }

            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                throw new InvalidOperationException($"AssetBundle.LoadFromFile returned null for '{bundlePath}'.");
            }

            return true;
        }

        /// <summary>
        /// The prefab itself is required and throws if absent. Material repair is best-effort, and
        /// on failure the prefab is returned with whatever materials it has.
        /// </summary>
        internal static GameObject LoadVisualPrefab()
        {
            GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabAssetPath);
            if (prefab == null)
            {
                throw new InvalidOperationException(
                    $"Required prefab '{PrefabAssetPath}' is missing from {BundleFilename}.");
            }

            try
            {
                CrookedChoirVisualMaterials.Repair(prefab, ModAssets);
            }
            catch (Exception exception)
            {
                Log.LogError(
                    $"[CrookedChoir] Visual repair failed: {exception.GetType().Name}: "
                    + $"{exception.Message}; registering the prefab with its current materials.");
            }

            return prefab;
        }

        /// <summary>
        /// Optional effect. A missing asset and any exception both log a warning and return null,
        /// so callers must handle a null PipeBloodPrefab.
        /// </summary>
        internal static GameObject LoadPipeBloodPrefab()
        {
            try
            {
                GameObject prefab = ModAssets.LoadAsset<GameObject>("assets/crookedchoir/effects/choir_pipe_blood.prefab");
                if (prefab == null)
                {
                    Log.LogWarning(
                        "[CrookedChoir] Optional effect 'assets/crookedchoir/effects/choir_pipe_blood.prefab' is missing.");
                    return null;
                }

                return CrookedChoirEffectMaterials.Repair(prefab, Log);
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    $"[CrookedChoir] Optional pipe blood disabled: {exception.GetType().Name}: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// Preconditions: the root must have scale exactly one, and there must be a direct child
        /// named VisualRoot with an Animator that has a controller, plus a ChoirMotion anywhere
        /// under the prefab. Any miss throws before the prefab is modified.
        /// </summary>
        private static CrookedChoirAI PreparePrefab(GameObject prefab)
        {
            if (prefab.transform.localScale != Vector3.one)
            {
                throw new InvalidOperationException(
                    "Crooked Choir requires an unscaled navigation root; scale the authored visual hierarchy instead.");
            }

            Transform visualRoot = prefab.transform.Find("VisualRoot");
            Motion.ChoirMotion motion = prefab.GetComponentInChildren<Motion.ChoirMotion>(true);
            Animator visualAnimator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
            if (visualRoot == null || motion == null || visualAnimator == null
                || visualAnimator.runtimeAnimatorController == null)
            {
                throw new InvalidOperationException(
                    "Crooked Choir requires a VisualRoot child, serialized ChoirMotion bindings, "
                    + "and an authored Animator controller beneath VisualRoot.");
            }

            // Sets the root's tag and layer first, so the loop below copies the enemy layer (or
            // its fallback) onto every renderer under VisualRoot.
            SetEnemyObject(prefab);
            foreach (Renderer renderer in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                renderer.gameObject.layer = prefab.layer;
            }
            AssignUniqueNetworkHash(prefab);

            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                agent = prefab.AddComponent<NavMeshAgent>();
            }

            // Caps navigation speed at the slower of config and the authored walk envelope. For
            // example, a config of 5 and an envelope of 3.2 gives 3.2.
            agent.speed = Mathf.Min(ModConfig.WalkSpeed.Value, motion.Settings.WalkEnvelope.ForwardSpeed);
            agent.acceleration = 8f;
            agent.angularSpeed = 90f;
            agent.radius = 0.575f;
            agent.height = 2.3f;
            agent.baseOffset = 0f;
            agent.stoppingDistance = 0.23f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 50;

            CrookedChoirAI ai = prefab.GetComponent<CrookedChoirAI>();
            if (ai == null)
            {
                ai = prefab.AddComponent<CrookedChoirAI>();
            }

            ai.agent = agent;
            ai.enemyHP = ModConfig.HitPoints.Value;
            ai.VisualRoot = visualRoot;
            ai.Motion = motion;
            ai.VisualAnimator = visualAnimator;
            ai.creatureAnimator = visualAnimator;
            // (0, 1.75, 0.35) scaled by 1.15 gives (0, 2.0125, 0.4025). The position is used only
            // when no Eye child exists yet.
            ai.eye = GetOrCreateChild(prefab.transform, "Eye", new Vector3(0f, 1.75f, 0.35f) * 1.15f);
            ai.updatePositionThreshold = 0.1f;
            // Root motion is off, so the agent, not the animation, moves the root. AlwaysAnimate
            // keeps the animator running while off-screen.
            visualAnimator.applyRootMotion = false;
            visualAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", 1.5f, 15f);
            ai.creatureVoice = GetOrCreateAudioSource(prefab.transform, "CreatureVoice", 1f, 15f);
            // The arguments after the name are minDistance and spread. maxDistance is fixed inside
            // the helper.
            ai.FootstepSource = GetOrCreateAudioSource(prefab.transform, "CreatureFootsteps", 3f, 42f);

            ChoirMouthEmitter mouthEmitter = prefab.GetComponent<ChoirMouthEmitter>();
            if (mouthEmitter == null)
            {
                mouthEmitter = prefab.AddComponent<ChoirMouthEmitter>();
            }
            mouthEmitter.Configure(visualRoot, ai.creatureVoice.transform, ai.creatureSFX.transform);
            // Clips are looked up by file name under the bundle's audio folder. Each lookup
            // failure is reported through the warning callback rather than thrown.
            ChoirAudioClips audioClips = ChoirAudioClips.Load(
                name => ModAssets.LoadAsset<AudioClip>("assets/crookedchoir/audio/" + name),
                message => Log.LogWarning(message));
            ai.CueClips = audioClips.Cues;
            ai.ChatterClips = audioClips.Chatter;
            ai.StalkBreathClips = audioClips.StalkBreath;
            ai.FootstepClips = audioClips.Footsteps;
            ai.BundleFootstepsAuthored = audioClips.FootstepsAuthored;
            ai.PipeBloodPrefab = LoadPipeBloodPrefab();

            // Collision is set up before the scan node, because EnsureScanNode also adds a
            // kinematic body and trigger on its own child.
            EnsureCollision(prefab, ai);
            EnsureScanNode(prefab);
            return ai;
        }

        /// <summary>
        /// Builds the enemy type at runtime instead of loading one from the bundle. Power level and
        /// max count come from config, and the rest are fixed values.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab, CrookedChoirAI ai)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.name = "CrookedChoirEnemy";
            enemyType.enemyName = "Crooked Choir";
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = ModConfig.MaxCount.Value;
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.destroyOnDeath = false;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.doorSpeedMultiplier = 1f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.pushPlayerDistance = 0f;
            enemyType.pushPlayerForce = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // Constant weight 1 across the day. The falloff curve runs linearly from 1 at 0 to 0
            // at 1.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.SmallSpaces;
            // Requires CueClips to hold at least 16 entries. A shorter array throws here and
            // aborts startup through Awake's catch.
            enemyType.stunSFX = ai.CueClips[14];
            enemyType.hitBodySFX = ai.CueClips[13];
            // The enemy-voice hit sound reuses the body hit clip.
            enemyType.hitEnemyVoiceSFX = enemyType.hitBodySFX;
            enemyType.deathSFX = ai.CueClips[15];
            ai.dieSFX = enemyType.deathSFX;
            return enemyType;
        }

        /// <summary>
        /// Reuses an existing child and its AudioSource when present, then overwrites the playback
        /// settings either way. A newly created child sits at (0, 1.4375, 0).
        /// </summary>
        private static AudioSource GetOrCreateAudioSource(Transform root, string name, float minDistance, float spread)
        {
            Transform child = GetOrCreateChild(root, name, new Vector3(0f, 1.25f, 0f) * 1.15f);
            AudioSource source = child.GetComponent<AudioSource>();
            if (source == null)
            {
                source = child.gameObject.AddComponent<AudioSource>();
            }

            source.playOnAwake = false;
            source.loop = false;
            // Fully 3D with linear rolloff and no Doppler, so volume falls from minDistance to
            // zero at 15 units.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = 15f;
            source.spread = spread;
            return source;
        }

        /// <summary>
        /// Gives the root a solid capsule (radius 0.55 × 1.15 = 0.6325) and a child trigger capsule
        /// (0.65 × 1.15 = 0.7475). Both share the same center and height. The slightly larger
        /// trigger reaches contacts before the solid body does.
        /// </summary>
        private static void EnsureCollision(GameObject prefab, CrookedChoirAI ai)
        {
            CapsuleCollider bodyCollider = prefab.GetComponent<CapsuleCollider>();
            if (bodyCollider == null)
            {
                bodyCollider = prefab.AddComponent<CapsuleCollider>();
            }

            ConfigureCapsule(bodyCollider, 0.55f, false);
            // The body is kinematic, so trigger and collision events are produced without physics
            // moving the root under the agent.
            EnsureKinematicBody(prefab);

            Transform detect = GetOrCreateChild(prefab.transform, "CollisionDetect", Vector3.zero);
            // The detector child gets the enemy tag and layer itself, because a new child does not
            // inherit them from the root.
            SetEnemyObject(detect.gameObject);
            CapsuleCollider detectCollider = detect.GetComponent<CapsuleCollider>();
            if (detectCollider == null)
            {
                detectCollider = detect.gameObject.AddComponent<CapsuleCollider>();
            }

            ConfigureCapsule(detectCollider, 0.65f, true);
            EnsureKinematicBody(detect.gameObject);

            EnemyAICollisionDetect collisionDetect = detect.GetComponent<EnemyAICollisionDetect>();
            if (collisionDetect == null)
            {
                collisionDetect = detect.gameObject.AddComponent<EnemyAICollisionDetect>();
            }

            // Links hits on the trigger back to this AI instance.
            collisionDetect.mainScript = ai;
            collisionDetect.alwaysAllowHitting = true;
            collisionDetect.canCollideWithEnemies = true;
            collisionDetect.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// Direction 1 is the Y axis. Center height 1.25 × 1.15 = 1.4375 and height 2.5 × 1.15 =
        /// 2.875, so the capsule spans from the root up to 2.875.
        /// </summary>
        private static void ConfigureCapsule(CapsuleCollider collider, float radius, bool trigger)
        {
            collider.enabled = true;
            collider.isTrigger = trigger;
            collider.direction = 1;
            collider.center = new Vector3(0f, 1.25f, 0f) * 1.15f;
            collider.height = 2.875f;
            collider.radius = radius * 1.15f;
        }

        /// <summary>
        /// Picks one scan node, removes every other one, then normalizes the survivor's name,
        /// parent, transform, layer, collider and text. If there are no candidates, it creates a
        /// fresh "ScanNode" child.
        /// </summary>
        internal static void EnsureScanNode(GameObject prefab)
        {
            ScanNodeProperties selected = null;
            ScanNodeProperties[] scanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            // The first non-negative scan ID among all nodes, including one on the root. It is
            // applied only when a new node has to be created.
            int inheritedScanId = -1;
            for (int i = 0; i < scanNodes.Length; i++)
            {
                ScanNodeProperties node = scanNodes[i];
                if (node.creatureScanID >= 0 && inheritedScanId < 0)
                {
                    inheritedScanId = node.creatureScanID;
                }
                // A node on the root object is never selected, only removed below.
                if (node.gameObject == prefab)
                {
                    continue;
                }

                bool ownCandidate = node.creatureScanID >= 0;
                bool selectedDataBearing = selected != null && selected.creatureScanID >= 0;
                bool ownIsStockName = string.Equals(node.name, "ScanNode", StringComparison.Ordinal);
                bool selectedIsStockName = selected != null && string.Equals(selected.name, "ScanNode", StringComparison.Ordinal);
                // Preference order: any node first, then one with a scan ID over one without,
                // then, when both match on ID, one named "ScanNode". For example, [root id 5,
                // "Label" id −1, "ScanNode" id −1] selects "ScanNode", and inheritedScanId is 5.
                if (selected == null || (ownCandidate && !selectedDataBearing) || (ownCandidate == selectedDataBearing && ownIsStockName && !selectedIsStockName))
                {
                    selected = node;
                }
            }

            Transform scanTransform = selected != null
                ? selected.transform
                : GetOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 1.4f, 0f) * 1.15f);
            if (selected == null)
            {
                selected = scanTransform.gameObject.AddComponent<ScanNodeProperties>();
                selected.creatureScanID = inheritedScanId;
            }
            // Warns when more than one node was found, or when the only node found was not kept (a
            // root-attached one).
            if (scanNodes.Length > 1 || (scanNodes.Length == 1 && scanNodes[0] != selected))
            {
                Log.LogWarning("[CrookedChoir] Retiring duplicate or root-attached scan nodes.");
            }

            for (int i = 0; i < scanNodes.Length; i++)
            {
                ScanNodeProperties duplicate = scanNodes[i];
                if (duplicate == selected)
                {
                    continue;
                }

                // A separate leaf object that only carried the duplicate is deactivated and
                // destroyed whole. Otherwise only the component is removed, so the root, the
                // chosen transform and objects with children survive.
                if (duplicate.gameObject != prefab
                    && duplicate.gameObject != scanTransform.gameObject
                    && duplicate.transform.childCount == 0)
                {
                    duplicate.gameObject.SetActive(false);
                    RemoveObject(duplicate.gameObject, prefab);
                }
                else
                {
                    RemoveObject(duplicate, prefab);
                }
            }

            scanTransform.name = "ScanNode";
            // After reparenting directly under the root, the activation loop below reaches only
            // the scan node itself.
            scanTransform.SetParent(prefab.transform, false);
            scanTransform.localPosition = new Vector3(0f, 1.4f, 0f) * 1.15f;
            scanTransform.localRotation = Quaternion.identity;
            scanTransform.localScale = Vector3.one;
            scanTransform.gameObject.tag = "DoNotSet";
            // Uses the project's "ScanNode" layer when it is defined, otherwise layer 22.
            scanTransform.gameObject.layer = ResolveLayer("ScanNode", 22);
            for (Transform current = scanTransform;
                 current != null && current != prefab.transform;
                 current = current.parent)
            {
                current.gameObject.SetActive(true);
            }

            BoxCollider scanCollider = scanTransform.GetComponent<BoxCollider>();
            if (scanCollider == null)
            {
                scanCollider = scanTransform.gameObject.AddComponent<BoxCollider>();
            }
            scanCollider.enabled = true;
            scanCollider.isTrigger = true;
            scanCollider.center = Vector3.zero;
            scanCollider.size = new Vector3(0.75f, 1.35f, 0.75f) * 1.15f;
            // Size (0.75, 1.35, 0.75) × 1.15 = (0.8625, 1.5525, 0.8625), centered on the node 1.61
            // above the root. The kinematic body lets the trigger register queries.
            EnsureKinematicBody(scanTransform.gameObject);

            selected.headerText = "Crooked Choir";
            selected.subText = string.Empty;
            // Scannable from 1 to 13 units, and only with line of sight.
            selected.maxRange = 13;
            selected.minRange = 1;
            selected.requiresLineOfSight = true;
            selected.nodeType = 1;

            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log.LogInfo(
                    $"[CrookedChoir] Scan node layer resolved to {scanTransform.gameObject.layer} "
                    + $"(NameToLayer={LayerMask.NameToLayer("ScanNode")}, fallback 22).");
            }
        }

        /// <summary>
        /// A bundle-loaded prefab is in no valid scene, so deferred Destroy is replaced by
        /// immediate destruction that is allowed to touch assets. Scene instances use the normal
        /// deferred Destroy.
        /// </summary>
        private static void RemoveObject(UnityEngine.Object target, GameObject root)
        {
            if (root.scene.IsValid())
            {
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target, true);
            }
        }

        /// <summary>
        /// Adds a body only if one is missing, then makes it kinematic and gravity-free with
        /// collision detection on.
        /// </summary>
        private static void EnsureKinematicBody(GameObject target)
        {
            Rigidbody body = target.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = target.AddComponent<Rigidbody>();
            }

            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;
        }

        /// <summary>
        /// Finds a direct child by exact name. The given position applies only to a newly created
        /// child, and an existing child keeps its authored placement.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform child = parent.Find(name);
            if (child != null)
            {
                return child;
            }

            child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        private static void SetEnemyObject(GameObject target)
        {
            target.tag = "Enemy";
            target.layer = ResolveLayer("Enemies", 19);
        }

        /// <summary>
        /// NameToLayer returns −1 for an undefined name. In that case the given fallback number is
        /// returned.
        /// </summary>
        private static int ResolveLayer(string name, int vanillaFallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer >= 0 ? layer : vanillaFallback;
        }

        /// <summary>
        /// Derives the NetworkObject's global ID from an MD5 of a fixed string, taking the first
        /// four digest bytes as a uint in machine byte order. Every peer computes the same value,
        /// so all of them refer to this prefab by the same ID.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab)
        {
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                networkObject = prefab.AddComponent<NetworkObject>();
            }

            uint hash;
            using (MD5 md5 = MD5.Create())
            {
                byte[] digest = md5.ComputeHash(
                    Encoding.UTF8.GetBytes("zenririx.lethalcompany.crookedchoir.BeldaRa"));
                hash = BitConverter.ToUInt32(digest, 0);
            }

            PropertyInfo hashProperty = typeof(NetworkObject).GetProperty(
                "GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Tries a writable property first, then a field with the same name, then the
            // compiler-named backing field of an auto-property. If none exists, it throws, and
            // Awake's catch aborts loading.
            if (hashProperty != null && hashProperty.CanWrite)
            {
                hashProperty.SetValue(networkObject, hash);
                return;
            }

            FieldInfo hashField = typeof(NetworkObject).GetField(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? typeof(NetworkObject).GetField(
                    "<GlobalObjectIdHash>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            if (hashField == null)
            {
                throw new MissingMemberException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
            }

            hashField.SetValue(networkObject, hash);
        }
    }
}

namespace BeldaRa.Motion
{
    /// <summary>
    /// Tests whether a root-local point lies in a box that is open toward the root. X is symmetric
    /// about center.X. Z runs from −halfExtents.Z (behind the root) to center.Z + halfExtents.Z,
    /// rather than being centered on center.Z. The lower Y bound is lowered by the same depth.
    /// </summary>
    internal static class ChoirCaptureVolume
    {
        internal static bool Contains(Vec3 rootLocal, Vec3 center, Vec3 halfExtents)
        {
            // The negated comparisons also reject NaN extents, so zero, negative or NaN on any
            // axis always yields false.
            if (!(halfExtents.X > 0f) || !(halfExtents.Y > 0f) || !(halfExtents.Z > 0f))
            {
                return false;
            }

            float behind = halfExtents.Z;
            // Example: center (0, 1, 0.6) and halfExtents (0.5, 1, 0.4) accept |x| ≤ 0.5, −0.4 ≤ y
            // ≤ 2 and −0.4 ≤ z ≤ 1.0. A point at z = 0.1 is inside even though it is below
            // center.Z − 0.4.
            return Math.Abs(rootLocal.X - center.X) <= halfExtents.X
                && rootLocal.Y >= center.Y - halfExtents.Y - behind
                && rootLocal.Y <= center.Y + halfExtents.Y
                && rootLocal.Z >= -behind
                && rootLocal.Z <= center.Z + halfExtents.Z;
        }
    }
    /// <summary>
    /// A value type whose setters are internal, so code outside this assembly can read copies of a
    /// foot's state but cannot change any field.
    /// </summary>
    public struct ChoirFootState
    {
        public bool IsStance { get; internal set; }
        public bool HasContact { get; internal set; }
        public bool NeedsReplant { get; internal set; }
        public Vector3 ContactPosition { get; internal set; }
        public Vector3 TargetPosition { get; internal set; }
        public uint ContactRevision { get; internal set; }
        public uint ResetGeneration { get; internal set; }
        public float MaxReach { get; internal set; }
        public float ProceduralWeight { get; internal set; }
        public FootPhase Phase { get; internal set; }
        public FootRecovery Recovery { get; internal set; }
    }

    /// <summary>
    /// Motion diagnostics exposed under the same rule: public reads, writes only from inside this
    /// assembly. The uint counters sit beside int and float fields that each carry a single value.
    /// </summary>
    public struct ChoirMotionMetrics
    {
        public uint ResetGeneration { get; internal set; }
        public uint TotalReplants { get; internal set; }
        public uint EnvelopeExceededTicks { get; internal set; }
        public ChoirMotionResetReason LastResetReason { get; internal set; }
        public int SupportFallbackCount { get; internal set; }
        public int RaycastsThisTick { get; internal set; }
        public int DeferredQueriesThisTick { get; internal set; }
        public int MissesThisTick { get; internal set; }
        public int SaturatedQueriesThisTick { get; internal set; }
        public int SupportCount { get; internal set; }
        public int SupportPoseCandidates { get; internal set; }
        public bool SupportUsesPhysicalFallback { get; internal set; }
        public int AirborneCount { get; internal set; }
        public int RecoveryCount { get; internal set; }
        public int ReplantCount { get; internal set; }
        public int PlannerGlobalResetCount { get; internal set; }
        public float CurrentCadenceCyclesPerSecond { get; internal set; }
        public int UrgentLiftCount { get; internal set; }
        public int ExplicitStanceBreakCount { get; internal set; }
        public float HitchAnchorDisplacementLimit { get; internal set; }
        public bool EnvelopeExceeded { get; internal set; }
        public float MaxProceduralPositionOffset { get; internal set; }
        public float MaxProceduralRotationDegrees { get; internal set; }
        public float MaxBodyPositionOffset { get; internal set; }
        public float MaxBodyRotationDegrees { get; internal set; }
        public float ProceduralWeight { get; internal set; }
    }
}
