/*
 * Loads the creature's asset bundle at plugin start, repairs and configures its prefab at runtime,
 * builds an EnemyType for it and registers both with DawnLib for networking and indoor spawning.
 * Awake runs a fixed sequence: the assembly's netcode initializers, config, Harmony patches,
 * bundle and prefab loading, then PreparePrefab, CreateEnemyType and RegisterWithDawn.
 * PreparePrefab edits the loaded prefab asset in place, so every spawned copy inherits the
 * children, colliders, audio sources, scan node and animation events it finds or creates. Audio
 * lookups share one cached list of the bundle's clips and fall back through name searches to
 * generated sine tones. A missing bundle or prefab stops Awake before anything is registered.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace LorleRo
{
    /// <summary>
    /// BepInEx will not load this plugin unless DawnLib is present, because of the hard dependency.
    /// The GUID string is reused as the Harmony id, and with a trailing dot it prefixes the text
    /// hashed into the network id.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.scissorscreature", "ZENRIRIX Scissors Creature", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// LoadBundle looks for this file in the same directory as the plugin DLL.
        /// </summary>
        internal const string BundleFilename = "lorlero.bundle";
        // The loader accepts either the current or the legacy prefab name.
        internal const string PrefabName = "LorleRo";
        /// <summary>
        /// LoadBundlePrefab tries this name second, and it also matches the lowercase
        /// "/&lt;name&gt;.prefab" form of it while scanning asset paths.
        /// </summary>
        internal const string LegacyPrefabName = "LGUScissorsCreature";
        /// <summary>
        /// DawnNamespace and DawnEnemyKey together form the enemy's namespaced key, and the key
        /// also becomes its terminal name keyword.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "snipjack";
        /// <summary>
        /// Passed unchanged to CreateBestiaryNode in RegisterWithDawn.
        /// </summary>
        internal const string BestiaryText = "Snipjack\n\nDanger level: high\n\nA slow-moving construct with a clockwork wheel on its back and oversized shears mounted forward. It winds itself at whatever it sees ahead of it. Once fully wound, it rushes its target with rapid snipping for a few seconds, until the strain shakes the whole machine apart. Until then it can be hurt, and enough blows will break it apart early.\n\n";

        /// <summary>
        /// Assigned first thing in Awake, and every static helper below logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// PreparePrefab, CreateEnemyType, InjectFootstepEvents and the spawn weight delegates all
        /// read this, so it must exist before any of them runs.
        /// </summary>
        internal static ScissorsCreatureConfig ModConfig;
        /// <summary>
        /// Set by LoadBundle and never unloaded here. LoadAudioClip and LoadAllAudioClips treat a
        /// null value as "no clips".
        /// </summary>
        internal static AssetBundle ModAssets;
        /// <summary>
        /// One instance, shared by the prefab's AI component and the DawnLib enemy definition.
        /// </summary>
        internal static EnemyType EnemyType;
        /// <summary>
        /// Cache for LoadAllAudioClips. Null means the bundle has not been enumerated yet. A failed
        /// enumeration stores an empty array, so enumeration is tried at most once per process.
        /// </summary>
        private static AudioClip[] _bundleAudioClips;
        /// <summary>
        /// Makes InitializeNetcodeRPCs a no-op after its first run, so initializers are never
        /// invoked twice.
        /// </summary>
        private static bool _netcodeInitialized;
        /// <summary>
        /// Limits the scan-node layer diagnostic to the first EnsureScanNode call.
        /// </summary>
        private static bool _loggedScanNodeLayer;

        private void Awake()
        {
            Log = Logger;

            try
            {
                // Netcode's RuntimeInitializeOnLoadMethod hooks are not run for this late-loaded
                // assembly, so run them by hand, early.
                InitializeNetcodeRPCs();
                // The config must be built here, before PreparePrefab reads health, walk speed and
                // playback scale from it.
                ModConfig = new ScissorsCreatureConfig(Config);

                try
                {
                    // A patching failure is logged but does not stop loading, so the creature is
                    // still registered without the patches.
                    new Harmony("zenririx.lethalcompany.scissorscreature").PatchAll(typeof(Plugin).Assembly);
                }
                catch (Exception ex)
                {
                    Log.LogError($"[ZENRIRIX Scissors Creature] Harmony patching failed: {ex}");
                }

                // LoadBundle logs its own reason for failing, so Awake just stops here.
                if (!LoadBundle())
                {
                    return;
                }

                GameObject prefab = LoadBundlePrefab();
                if (prefab == null)
                {
                    Log.LogError($"[ZENRIRIX Scissors Creature] Prefab '{PrefabName}' not found in {BundleFilename}.");

                    // Lists every asset path in the bundle so a renamed prefab can be spotted in
                    // the log.
                    foreach (string name in ModAssets.GetAllAssetNames())
                    {
                        Log.LogError($"  - {name}");
                    }

                    return;
                }

                // Must run before CreateEnemyType, which reads the ScissorsCreatureAI component
                // that PreparePrefab adds when it is missing.
                PreparePrefab(prefab);

                EnemyType = CreateEnemyType(prefab);
                ScissorsCreatureAI ai = prefab.GetComponent<ScissorsCreatureAI>();
                if (ai != null)
                {
                    // Links the AI back to the EnemyType instance that DawnLib will also hold.
                    ai.enemyType = EnemyType;
                }

                // Registration happens regardless of the Enabled setting. Turning it off only
                // drives the spawn weight to zero through the delegate built in RegisterWithDawn.
                RegisterWithDawn(prefab);
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Scissors Creature: registered network prefab; spawning disabled by config.");
                }
                Log.LogInfo("ZENRIRIX Scissors Creature v2.0.0 loaded. Registered as 'Snipjack'.");
            }
            catch (Exception ex)
            {
                // Any exception not caught by the inner handlers ends up here, leaving the
                // creature partly set up and possibly unregistered.
                Log.LogError($"[ZENRIRIX Scissors Creature] Initialization failed: {ex}");
            }
        }

        /// <summary>
        /// Registers the prefab as a network prefab, then defines the enemy as indoor-only with a
        /// config-driven global spawn weight, a bestiary entry, a terminal keyword and five tags.
        /// </summary>
        private static void RegisterWithDawn(GameObject prefab)
        {
            // The delegates are handed to SnipjackSpawnWeights rather than called here, so they
            // read the config values in effect when invoked. With Enabled false the multiplier
            // delegate returns 0 whatever the multiplier is set to, and parse problems are
            // reported as log warnings.
            SnipjackSpawnWeights spawnWeights = new SnipjackSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            DawnLib.RegisterNetworkPrefab(prefab);
            // DefineInside restricts spawning to interior locations. The weight table uses one
            // global weight object instead of per-moon entries, and the per-moon override text is
            // passed to that object.
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                EnemyType,
                builder => builder.DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Killable, Tags.Biped, Tags.Medium }));
        }

        /// <summary>
        /// Runs, by reflection, every static method in this assembly marked
        /// RuntimeInitializeOnLoadMethod, because Netcode's generated RPC registration hooks are
        /// not run for a late-loaded assembly.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized)
            {
                return;
            }

            _netcodeInitialized = true;

            // Every type in the executing assembly is scanned, nested and generated ones included.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly keeps each method to the type that declares it, so a method is
                    // seen once during the scan.
                    methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // Types whose methods cannot be reflected are skipped instead of aborting the
                    // whole scan.
                    continue;
                }

                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // Invoked with no target and no arguments, so only parameterless static
                        // initializers can succeed. A throwing initializer is logged and the scan
                        // continues with the next method.
                        method.Invoke(null, null);
                    }
                    catch (Exception ex)
                    {
                        Log?.LogWarning($"[NetcodeInit] {type.Name}.{method.Name} failed: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when ModAssets holds a loaded bundle. Each failure path logs a
        /// specific reason and leaves the caller to stop.
        /// </summary>
        private static bool LoadBundle()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Location can be empty for an assembly loaded from bytes, in which case no directory
            // can be derived.
            if (string.IsNullOrEmpty(assemblyDirectory))
            {
                Log.LogError("[ZENRIRIX Scissors Creature] Could not resolve plugin assembly directory.");
                return false;
            }

            string bundlePath = Path.Combine(assemblyDirectory, BundleFilename);
            if (!File.Exists(bundlePath))
            {
                Log.LogError($"[ZENRIRIX Scissors Creature] Missing asset bundle: {bundlePath}");
                return false;
            }

            // AssetBundle.LoadFromFile returns null on failure instead of throwing, hence the null
            // check that follows.
            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                Log.LogError($"[ZENRIRIX Scissors Creature] AssetBundle.LoadFromFile returned null for {bundlePath}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the prefab in three stages: exact current name, exact legacy name, then a scan of
        /// the bundle's asset paths. Returns null when all three miss.
        /// </summary>
        private static GameObject LoadBundlePrefab()
        {
            GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabName);
            if (prefab != null)
            {
                return prefab;
            }

            prefab = ModAssets.LoadAsset<GameObject>(LegacyPrefabName);
            if (prefab != null)
            {
                Log.LogInfo($"Loaded legacy prefab '{LegacyPrefabName}' from {BundleFilename}; runtime registration will still use 'ZENRIRIX Scissors Creature'.");
                return prefab;
            }

            // Path scan. For example, "assets/creatures/lorlero.prefab" ends with
            // "/lorlero.prefab" and matches. A path whose file name without extension equals
            // PrefabName in any case also matches.
            foreach (string assetName in ModAssets.GetAllAssetNames())
            {
                // Backslashes are turned into forward slashes so the "/name.prefab" suffix test
                // works for paths built on either separator.
                string normalized = assetName.Replace('\\', '/');
                bool isPrefab = normalized.EndsWith($"/{PrefabName.ToLower()}.prefab", StringComparison.OrdinalIgnoreCase) ||
                    normalized.EndsWith($"/{LegacyPrefabName.ToLower()}.prefab", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(normalized), PrefabName, StringComparison.OrdinalIgnoreCase);
                if (isPrefab)
                {
                    prefab = ModAssets.LoadAsset<GameObject>(assetName);
                    if (prefab != null)
                    {
                        // Only a path match on the legacy name is logged. A current-name match
                        // returns silently.
                        if (normalized.EndsWith($"/{LegacyPrefabName.ToLower()}.prefab", StringComparison.OrdinalIgnoreCase))
                        {
                            Log.LogInfo($"Loaded legacy prefab asset '{normalized}' from {BundleFilename}.");
                        }

                        return prefab;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns the loaded prefab into a working enemy by filling in or repairing its network id,
        /// scale, AI fields, navigation agent, audio sources and clips, footstep events, eye and
        /// attack points, behaviour states, scan node, colliders and materials. Every change lands
        /// on the prefab asset, so later spawns inherit it.
        /// </summary>
        private static void PreparePrefab(GameObject prefab)
        {
            // The network hash is set before the prefab is registered in RegisterWithDawn.
            AssignUniqueNetworkHash(prefab, PrefabName);
            // This uniform root scale is what CreateFootstepAudioSource divides by when it places
            // the foot-level source.
            prefab.transform.localScale = Vector3.one * 0.4862f;

            ScissorsCreatureAI ai = prefab.GetComponent<ScissorsCreatureAI>();
            if (ai == null)
            {
                ai = prefab.AddComponent<ScissorsCreatureAI>();
            }

            // Configured health is clamped to at least 1. A config value of 0 or -5 both become 1.
            ai.enemyHP = Mathf.Max(1, ModConfig.Health.Value);

            Animator animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Root motion is off so the animation never moves the body. Position comes only
                // from the NavMeshAgent.
                animator.applyRootMotion = false;
                ai.creatureAnimator = animator;
            }
            else
            {
                Log.LogWarning($"[ScissorsCreature] Prefab has no Animator.");
            }

            // The agent is looked for on the root, then on children including inactive ones. Only
            // when neither has one is a new agent added to the root.
            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>() ?? prefab.GetComponentInChildren<NavMeshAgent>(true);
            if (agent == null)
            {
                agent = prefab.AddComponent<NavMeshAgent>();
                Log.LogWarning($"[ScissorsCreature] Prefab had no NavMeshAgent; added one at the root.");
            }

            ai.agent = agent;
            // Movement-sync settings on the base AI: the distance threshold for sending a position
            // update, and the speed used when moving toward a synced position.
            ai.updatePositionThreshold = 0.02f;
            ai.syncMovementSpeed = 0.25f;
            // Only the walk speed comes from config. The turn rate, acceleration, size and
            // avoidance values are fixed.
            agent.speed = ModConfig.WalkSpeed.Value;
            agent.angularSpeed = 11.7f;
            agent.acceleration = 2.6f;
            agent.stoppingDistance = 0.0f;
            agent.radius = 0.46071577f;
            agent.height = 2.317976f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            // In Unity's avoidance, a lower priority number means more important, so agents with
            // higher numbers give way to this one.
            agent.avoidancePriority = 35;

            // Each source is found by its direct child name or created at the root origin, then
            // set to 3D playback with the shared close rolloff.
            ai.creatureSFX = FindOrCreateAudioSource(prefab, "CreatureSFX");
            ai.creatureVoice = FindOrCreateAudioSource(prefab, "CreatureVoice");
            ai.tickingAudioSource = FindOrCreateAudioSource(prefab, "TickingAudio");
            ai.alarmAudioSource = FindOrCreateAudioSource(prefab, "AlarmAudio");
            // The footstep source copies its mixer and volume settings from creatureSFX, so
            // creatureSFX must be assigned first.
            ai.footstepAudioSource = CreateFootstepAudioSource(prefab, ai.creatureSFX);
            // Must run before MeasureFootstepLead below, which reads the footstepClip this fills
            // in.
            RecoverAudioClips(ai);

            // Loose rush-step files are read from the plugin's own directory, not from the bundle.
            ai.rushStepClips = SnipjackLooseAudio.LoadRushSteps(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            if (ai.rushStepClips.Length != 0)
            {
                Log.LogInfo($"[ScissorsCreature] Rush step: {ai.rushStepClips.Length} loose variant(s) " +
                    "from assets/Snipjack; every rush foot plant plays one.");
            }
            else
            {
                Log.LogInfo("[ScissorsCreature] Rush step: no loaded assets/Snipjack/rush_step*.wav; " +
                    "the bundled run cue plays on left-foot plants.");
            }

            if (animator != null)
            {
                // Events are added only when an Animator exists, because the clips come from its
                // controller.
                InjectFootstepEvents(animator, MeasureFootstepLead(ai.footstepClip));
            }

            Vector3 eyeLocal = new Vector3(0.0f, 3.41220f, 0.20000f);
            ai.eye = FindOrCreateChild(prefab.transform, "EyeTransform", eyeLocal);
            // FindOrCreateChild keeps an existing child's position, so the local position is
            // assigned again to force these coordinates even on an authored child.
            ai.eye.localPosition = eyeLocal;
            Vector3 attackLocal = new Vector3(0.0f, 2.81220f, 2.20000f);
            ai.attackOrigin = FindOrCreateChild(prefab.transform, "AttackOrigin", attackLocal);
            ai.attackOrigin.localPosition = attackLocal;
            // Searched at any depth. It stays null if the bone is not in the hierarchy.
            ai.wheelBone = FindChildRecursive(prefab.transform, "back_windup_wheel_mount");

            EnsureBehaviourStates(ai);
            EnsureScanNode(prefab);
            EnsureCollision(prefab, ai);
            RemoveWheelInteractionProxy(prefab);
            HideWheelArtifacts(prefab);
            CapBodySmoothness(prefab);
            // Calling LoadAllAudioClips here only reads the cache that RecoverAudioClips already
            // filled.
            Log.LogInfo(
                $"[ScissorsCreature] Audio ready. bundleClips={LoadAllAudioClips().Length}, snips={(ai.snipClips != null ? ai.snipClips.Length : 0)}, footstep={ai.footstepClip != null}, run={ai.attackRunClip != null}, ticking={ai.tickingClip != null}, alarm={ai.alarmClip != null}, idle={ai.idleGrowlClip != null}, windup={ai.windupClip != null}, attacked={ai.attackedByPlayerClip != null}, snipKill={ai.snipKillClip != null}, fallApart={ai.fallApartClip != null}.");
        }

        /// <summary>
        /// Caps smoothness and turns on geometric specular anti-aliasing for opaque HDRP Lit
        /// materials on every renderer, including inactive ones. These are shared materials, so the
        /// change affects every renderer that uses them.
        /// </summary>
        private static void CapBodySmoothness(GameObject prefab)
        {
            HashSet<Material> capped = new HashSet<Material>();
            int applied = 0;
            Renderer[] allRenderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < allRenderers.Length; r++)
            {
                Material[] mats = allRenderers[r].sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material material = mats[i];
                    // The set makes each material count once, even when several renderers or slots
                    // share it.
                    if (material == null || !capped.Add(material)) continue;
                    if (material.shader == null || !material.shader.name.StartsWith("HDRP/Lit", StringComparison.Ordinal)) continue;
                    // A non-zero _SurfaceType marks a transparent surface, and those are skipped.
                    if (material.HasProperty("_SurfaceType") && material.GetFloat("_SurfaceType") != 0f) continue;
                    // Smoothness is remapped into 0 to 0.35 and the base value set to 0.35. Each
                    // property is written only if the shader has it.
                    if (material.HasProperty("_SmoothnessRemapMin")) material.SetFloat("_SmoothnessRemapMin", 0f);
                    if (material.HasProperty("_SmoothnessRemapMax")) material.SetFloat("_SmoothnessRemapMax", 0.35f);
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.35f);
                    if (material.HasProperty("_EnableGeometricSpecularAA"))
                    {
                        material.SetFloat("_EnableGeometricSpecularAA", 1f);
                        material.EnableKeyword("_ENABLE_GEOMETRIC_SPECULAR_AA");
                    }
                    if (material.HasProperty("_SpecularAAScreenSpaceVariance")) material.SetFloat("_SpecularAAScreenSpaceVariance", 0.1f);
                    if (material.HasProperty("_SpecularAAThreshold")) material.SetFloat("_SpecularAAThreshold", 0.2f);
                    // The count covers only materials that reached this point: non-null, first
                    // seen, HDRP Lit and opaque.
                    applied++;
                }
            }
            Log.LogInfo($"Snipjack: smoothness capped at 0.35 and specular AA on for {applied} body material(s) (#287).");
        }

        /// <summary>
        /// Replaces any authored behaviour states with exactly four, in a fixed order: index 0
        /// IdleWalk, 1 WindupWalk, 2 RushSnipping and 3 FallingApart. Each state fires its animator
        /// trigger when entered.
        /// </summary>
        private static void EnsureBehaviourStates(ScissorsCreatureAI ai)
        {
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "IdleWalk", IsAnimTrigger = true, parameterString = "DoIdleWalk" },
                new EnemyBehaviourState { name = "WindupWalk", IsAnimTrigger = true, parameterString = "DoWindupWalk" },
                new EnemyBehaviourState { name = "RushSnipping", IsAnimTrigger = true, parameterString = "DoRushSnipping" },
                new EnemyBehaviourState { name = "FallingApart", IsAnimTrigger = true, parameterString = "DoFallApart" },
            };
            // Current and previous state both start at index 0, so the creature begins in
            // IdleWalk.
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        }

        /// <summary>
        /// Keeps exactly one scan node on the prefab. It prefers a node with a creature scan ID of
        /// 0 or more, then among equals one whose object is named "ScanNode", otherwise the first
        /// found. For example, [A: id -1 on "ScanNode", B: id 4 on "Head"] keeps B. The others are
        /// retired, and the survivor is given its name, tag, layer, trigger box and fixed scan
        /// settings.
        /// </summary>
        internal static void EnsureScanNode(GameObject prefab)
        {
            ScanNodeProperties authored = null;
            ScanNodeProperties[] scanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < scanNodes.Length; i++)
            {
                ScanNodeProperties candidate = scanNodes[i];
                bool candidateHasID = candidate.creatureScanID >= 0;
                bool authoredHasID = authored != null && authored.creatureScanID >= 0;
                bool candidateIsRoot = string.Equals(candidate.gameObject.name, "ScanNode", StringComparison.Ordinal);
                bool authoredIsRoot = authored != null && string.Equals(authored.gameObject.name, "ScanNode", StringComparison.Ordinal);
                if (authored == null ||
                    (candidateHasID && !authoredHasID) ||
                    (candidateHasID == authoredHasID && candidateIsRoot && !authoredIsRoot))
                {
                    authored = candidate;
                }
            }
            if (scanNodes.Length > 1)
            {
                Log?.LogWarning($"[Snipjack] Found {scanNodes.Length} scan nodes; retiring every duplicate.");
            }
            for (int i = 0; i < scanNodes.Length; i++)
            {
                if (scanNodes[i] != authored)
                {
                    RetireExtraScanNode(scanNodes[i], authored, prefab);
                }
            }
            // With no scan node at all, a direct child named ScanNode is reused or created at
            // 3.4622 units up, and the properties component is added further down.
            Transform root = authored != null ? authored.transform : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 3.4622f, 0f));

            root.gameObject.name = "ScanNode";
            TrySetTag(root.gameObject, "DoNotSet");
            TrySetLayer(root.gameObject, "ScanNode");
            // The node and each parent up to the prefab root are activated, so an authored node
            // under an inactive object still scans.
            EnsureHierarchyActive(root, prefab.transform);
            root.gameObject.SetActive(true);
            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log?.LogInfo($"[Snipjack] Scan node layer resolved to {root.gameObject.layer} " +
                    $"(NameToLayer(\"ScanNode\")={LayerMask.NameToLayer("ScanNode")}, fallback 22); " +
                    $"active={root.gameObject.activeInHierarchy}.");
            }

            // The node needs an enabled trigger BoxCollider. It is centered on the node and sized
            // 0.9 by 1.2 by 0.9 in local units.
            BoxCollider trigger = root.GetComponent<BoxCollider>() ?? root.gameObject.AddComponent<BoxCollider>();
            trigger.enabled = true;
            trigger.isTrigger = true;
            trigger.center = Vector3.zero;
            trigger.size = new Vector3(0.9f, 1.2f, 0.9f);

            // Only the no-authored-node case adds a component here, to the object just created or
            // reused above.
            authored = authored ?? root.gameObject.AddComponent<ScanNodeProperties>();
            authored.headerText = "Snipjack";
            authored.subText = "";
            // Scannable from 1 to 13 units and only with line of sight. The sub-text is emptied.
            authored.maxRange = 13;
            authored.minRange = 1;
            authored.requiresLineOfSight = true;
            authored.nodeType = 1;
        }

        /// <summary>
        /// Removes one surplus scan node. If it sits on the prefab root or on the same object as
        /// the kept node, only the component is destroyed so that object survives. Otherwise its
        /// whole object is deactivated, its colliders disabled and the object destroyed.
        /// </summary>
        private static void RetireExtraScanNode(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root)
        {
            if (extra == null)
            {
                return;
            }

            if (extra.gameObject == root || (preferred != null && extra.gameObject == preferred.gameObject))
            {
                // A prefab loaded from a bundle is not in a valid scene, and Unity only lets
                // DestroyImmediate with asset destruction allowed remove parts of it. Objects in a
                // scene use the deferred Destroy.
                if (root.scene.IsValid())
                {
                    UnityEngine.Object.Destroy(extra);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(extra, true);
                }

                return;
            }

            GameObject retired = extra.gameObject;
            // Destroy is deferred until later in the frame, so the object is deactivated and its
            // colliders disabled first, to stop it being scanned or hit in the meantime.
            retired.SetActive(false);
            foreach (Collider collider in retired.GetComponents<Collider>())
            {
                collider.enabled = false;
            }

            if (root.scene.IsValid())
            {
                UnityEngine.Object.Destroy(retired);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(retired, true);
            }
        }

        /// <summary>
        /// Builds the creature's physics in three layers: a solid upright capsule on the root, a
        /// forward trigger hit box that relays hits to the AI, and a slimmer solid doorway box. It
        /// also disables any legacy blocker and collider objects so only these remain.
        /// </summary>
        private static void EnsureCollision(GameObject prefab, ScissorsCreatureAI ai)
        {
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");

            // Root capsule along Y, 0.34 radius and 3.6122 tall, centered 2.0011 up. Its reference
            // is stored on the AI.
            CapsuleCollider bodyBlocker = prefab.GetComponent<CapsuleCollider>();
            if (bodyBlocker == null)
            {
                bodyBlocker = prefab.AddComponent<CapsuleCollider>();
            }

            bodyBlocker.isTrigger = false;
            bodyBlocker.direction = 1; // Y axis
            bodyBlocker.center = new Vector3(0f, 2.0011f, 0.05f);
            bodyBlocker.radius = 0.34f;
            bodyBlocker.height = 3.6122f;
            ai.bodyBlockerCollider = bodyBlocker;

            // An authored BodyBlocker child is switched off, collider and object both, so that
            // only the root capsule blocks bodies.
            Transform bodyBlockerChild = prefab.transform.Find("BodyBlocker");
            if (bodyBlockerChild != null)
            {
                Collider childCollider = bodyBlockerChild.GetComponent<Collider>();
                if (childCollider != null)
                {
                    childCollider.enabled = false;
                }

                bodyBlockerChild.gameObject.SetActive(false);
            }

            // Same local offset as AttackOrigin in PreparePrefab, so the hit box sits around the
            // forward shears.
            Vector3 collisionLocal = new Vector3(0.0f, 2.81220f, 2.20000f);
            Transform collision = FindOrCreateChild(prefab.transform, "Collision", collisionLocal);
            collision.localPosition = collisionLocal;
            TrySetTag(collision.gameObject, "Enemy");
            TrySetLayer(collision.gameObject, "Enemies");

            BoxCollider hitBox = collision.GetComponent<BoxCollider>();
            if (hitBox == null)
            {
                hitBox = collision.gameObject.AddComponent<BoxCollider>();
            }

            // The hit box is a trigger, and its kinematic, gravity-free rigidbody lets trigger
            // contacts register without physics moving the box.
            hitBox.isTrigger = true;
            hitBox.center = Vector3.zero;
            hitBox.size = new Vector3(1.7f, 0.95f, 2.3f);

            Rigidbody hitRigidbody = collision.GetComponent<Rigidbody>();
            if (hitRigidbody == null)
            {
                hitRigidbody = collision.gameObject.AddComponent<Rigidbody>();
            }

            hitRigidbody.isKinematic = true;
            hitRigidbody.useGravity = false;
            hitRigidbody.detectCollisions = true;

            EnemyAICollisionDetect hitDetector = collision.GetComponent<EnemyAICollisionDetect>();
            if (hitDetector == null)
            {
                hitDetector = collision.gameObject.AddComponent<EnemyAICollisionDetect>();
            }

            // The relay forwards contacts to the AI. It accepts hits at any time, collides with
            // other enemies and does not require the creature to be grounded.
            hitDetector.mainScript = ai;
            hitDetector.alwaysAllowHitting = true;
            hitDetector.canCollideWithEnemies = true;
            hitDetector.onlyCollideWhenGrounded = false;

            // Each legacy collider is looked for at any depth and disabled if present. Missing
            // ones are ignored.
            DisableLegacySolidCollider(prefab.transform, "PhysicalBodyCollider");
            DisableLegacySolidCollider(prefab.transform, "PhysicalHeadCollider");
            DisableLegacySolidCollider(prefab.transform, "ScissorsPhysicalCollider");

            // The doorway box is 0.58 wide against the capsule's 0.68 diameter, and 3.3122 tall
            // against 3.6122.
            EnsurePhysicalBox(prefab.transform, ai, "ScissorsDoorwayPhysicalCollider",
                new Vector3(0f, 1.9011f, 0.04f), new Vector3(0.58f, 3.3122f, 0.58f));
        }

        /// <summary>
        /// Finds or creates a direct child and makes it a solid, kinematic BoxCollider of the given
        /// size. It is tagged and layered like the enemy and wired to the AI like the hit box.
        /// </summary>
        private static void EnsurePhysicalBox(Transform root, ScissorsCreatureAI ai, string name, Vector3 localPosition, Vector3 size)
        {
            Transform collider = FindOrCreateChild(root, name, localPosition);
            // The rotation is reset and the scale set to one, so the size argument is in
            // root-local units.
            collider.SetParent(root, false);
            collider.localPosition = localPosition;
            collider.localRotation = Quaternion.identity;
            collider.localScale = Vector3.one;
            TrySetTag(collider.gameObject, "Enemy");
            TrySetLayer(collider.gameObject, "Enemies");

            BoxCollider box = collider.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = collider.gameObject.AddComponent<BoxCollider>();
            }

            box.enabled = true;
            box.isTrigger = false;
            box.center = Vector3.zero;
            box.size = size;

            Rigidbody rb = collider.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = collider.gameObject.AddComponent<Rigidbody>();
            }

            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;

            EnemyAICollisionDetect relay = collider.GetComponent<EnemyAICollisionDetect>();
            if (relay == null)
            {
                relay = collider.gameObject.AddComponent<EnemyAICollisionDetect>();
            }

            relay.mainScript = ai;
            relay.alwaysAllowHitting = true;
            relay.canCollideWithEnemies = true;
            relay.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// Neutralizes one legacy collider object found by name at any depth: disables all its
        /// colliders and its rigidbody's collision detection, then deactivates the object.
        /// </summary>
        private static void DisableLegacySolidCollider(Transform root, string name)
        {
            Transform target = FindChildRecursive(root, name);
            if (target == null)
            {
                return;
            }

            Collider[] colliders = target.GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
            }

            Rigidbody rigidbody = target.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.detectCollisions = false;
            }

            target.gameObject.SetActive(false);
        }

        /// <summary>
        /// Deletes the proxy object from the prefab asset. Allowing asset destruction is what lets
        /// DestroyImmediate act on a bundle-loaded prefab.
        /// </summary>
        private static void RemoveWheelInteractionProxy(GameObject prefab)
        {
            Transform proxy = FindChildRecursive(prefab.transform, "BackWindupWheel_InteractionProxy");
            if (proxy != null)
            {
                UnityEngine.Object.DestroyImmediate(proxy.gameObject, true);
            }
        }

        /// <summary>
        /// Hides, without destroying, every renderer whose name contains the bracket name in any
        /// case, so the objects and any children stay in place.
        /// </summary>
        private static void HideWheelArtifacts(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                string rendererName = renderer.name ?? string.Empty;
                string transformName = renderer.transform.name ?? string.Empty;
                if (rendererName.IndexOf("BackWindupWheel_MountBracket", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    transformName.IndexOf("BackWindupWheel_MountBracket", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Builds the EnemyType at runtime with config-driven power level and max count, and fixed
        /// stun, death, spawn-curve and placement settings.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = "Snipjack";
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            // Max count is clamped to at least 1, just like health.
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            // A flat probability curve gives equal weight across the whole level time, and the
            // falloff curve lowers the odds from 1 to 0.65 as more of this enemy spawn.
            enemyType.probabilityCurve = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(1f, 1f));
            enemyType.numberSpawnedFalloff = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(1f, 0.65f));
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;

            // Runs after all fields above are set, with the prefab's AI component, which
            // PreparePrefab has already ensured exists.
            CreatureSfx.Apply(enemyType, prefab.GetComponent<ScissorsCreatureAI>());

            return enemyType;
        }

        /// <summary>
        /// Returns the AudioSource on the named direct child, creating the child at the prefab
        /// origin and the source if missing. Existing sources are overwritten to full 3D, no play
        /// on awake and the shared close rolloff.
        /// </summary>
        private static AudioSource FindOrCreateAudioSource(GameObject prefab, string childName)
        {
            Transform child = prefab.transform.Find(childName);
            if (child == null)
            {
                child = FindOrCreateChild(prefab.transform, childName, Vector3.zero);
            }

            AudioSource source = child.GetComponent<AudioSource>();
            if (source == null)
            {
                source = child.gameObject.AddComponent<AudioSource>();
            }

            source.playOnAwake = false;
            source.spatialBlend = 1f;
            ApplyCloseRolloff(source);
            return source;
        }

        /// <summary>
        /// Places a source at foot level, copying mixer group, blend, doppler, priority and volume
        /// from creatureSFX. The local height is divided by the root scale: at 0.4862 it is 0.1 /
        /// 0.4862, about 0.2057, which puts the source 0.1 units up after scaling.
        /// </summary>
        private static AudioSource CreateFootstepAudioSource(GameObject prefab, AudioSource creatureSfx)
        {
            Vector3 footLocalPosition = new Vector3(0f, 0.1f / prefab.transform.localScale.y, 0f);
            Transform child = FindOrCreateChild(prefab.transform, "Footsteps", footLocalPosition);
            AudioSource source = child.GetComponent<AudioSource>();
            if (source == null)
            {
                source = child.gameObject.AddComponent<AudioSource>();
            }

            source.outputAudioMixerGroup = creatureSfx.outputAudioMixerGroup;
            source.spatialBlend = creatureSfx.spatialBlend;
            source.dopplerLevel = creatureSfx.dopplerLevel;
            source.priority = creatureSfx.priority;
            source.volume = creatureSfx.volume;
            source.playOnAwake = false;
            ApplyCloseRolloff(source);
            return source;
        }

        /// <summary>
        /// Logarithmic falloff, at full volume within 2 units and rolling off out to 35, with
        /// spread 0 so the sound comes from one point.
        /// </summary>
        private static void ApplyCloseRolloff(AudioSource source)
        {
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            source.spread = 0f;
        }

        /// <summary>
        /// Works out how far footstep events should lead the foot contact, from the clip's first
        /// onset where its samples can be read. It passes -1 when the clip is null, cannot be
        /// decoded or cannot be read, and the result is always logged.
        /// </summary>
        private static float MeasureFootstepLead(AudioClip clip)
        {
            float measured = -1f;
            // GetData only returns samples for compressed clips loaded with Decompress On Load, so
            // other load types skip straight to the unreadable path.
            if (clip != null && clip.loadType == AudioClipLoadType.DecompressOnLoad)
            {
                try
                {
                    if (clip.loadState != AudioDataLoadState.Loaded)
                    {
                        clip.LoadAudioData();
                    }

                    // Reads at most the first quarter second. At 44100 Hz that is 11025 frames,
                    // fewer if the clip is shorter, and the buffer holds frames times channels
                    // interleaved samples.
                    int window = Mathf.Min(clip.samples, clip.frequency / 4);
                    if (window > 0 && clip.channels > 0)
                    {
                        var head = new float[window * clip.channels];
                        if (clip.GetData(head, 0))
                        {
                            // The 0.03 argument is the onset level given to the detector, and its
                            // result is reported as the onset time in seconds.
                            measured = SnipjackFootstepEvents.FirstOnsetSeconds(
                                head, head.Length, clip.channels, clip.frequency, 0.03f);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"[ScissorsCreature] Could not read footstep clip samples: {ex.Message}");
                }
            }

            string name = clip != null ? clip.name : string.Empty;
            float lengthSeconds = clip != null ? clip.length : 0f;
            // The final lead comes from the helper, given the measured onset or -1, plus the clip
            // name and length.
            float effective = SnipjackFootstepEvents.EffectiveSoundLeadSeconds(measured, name, lengthSeconds);
            string source = measured >= 0f ? $"onset {measured:0.000} s" : "samples unreadable";
            string loadType = clip != null ? clip.loadType.ToString() : "none";
            Log.LogInfo(
                $"[ScissorsCreature] Footstep lead: '{name}' ({lengthSeconds:0.000} s, load type {loadType}) {source} -> walk events lead "
                + $"{effective:0.0000} s.");
            return effective;
        }

        /// <summary>
        /// Adds measured OnStep animation events to each controller clip that has a known footstep
        /// table. A clip is skipped if it already has authored OnStep events, or if its length
        /// differs from the table's span by more than one frame.
        /// </summary>
        private static void InjectFootstepEvents(Animator animator, float soundLeadSeconds)
        {
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null)
            {
                return;
            }

            var seen = new HashSet<AnimationClip>();
            // A controller can list the same clip for several states, so the set keeps events from
            // being added twice.
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip == null || !seen.Add(clip))
                {
                    continue;
                }

                // Clips with no footstep table entry are left unchanged.
                SnipjackFootstepEvents.ClipSteps steps = SnipjackFootstepEvents.Find(clip.name);
                if (steps == null)
                {
                    continue;
                }

                if (HasAnimationEvent(clip, "OnStep"))
                {
                    Log.LogInfo($"[ScissorsCreature] {clip.name} has authored OnStep events; not adding measured ones.");
                    continue;
                }

                // Staleness check: the table's last-frame time must match the clip length to
                // within one frame's duration, or the recorded contact frames no longer line up
                // with the animation.
                float contactSpan = SnipjackFootstepEvents.FrameSeconds(steps.LastFrame);
                if (Mathf.Abs(clip.length - contactSpan) > SnipjackFootstepEvents.FrameSeconds(1))
                {
                    Log.LogWarning(
                        $"[ScissorsCreature] {clip.name} is {clip.length:0.000} s, not the measured {contactSpan:0.000} s: "
                        + "the clip was re-authored and its footstep table is stale, so no OnStep events were added.");
                    continue;
                }

                // The lead in clip seconds depends on walk speed and the walk playback scale as
                // well as the sound lead.
                float idleScale = ModConfig.WalkPlaybackScale.Value;
                float leadClipSeconds = SnipjackFootstepEvents.LeadClipSeconds(
                    steps, ModConfig.WalkSpeed.Value, idleScale, soundLeadSeconds);
                // Event times are clamped to [0, length - 0.0001]. For a 1.2 s clip the latest is
                // 1.1999 s, which keeps events inside the clip.
                float maxTime = Mathf.Max(0f, clip.length - 0.0001f);
                var events = new AnimationEvent[steps.Contacts.Count];
                for (int c = 0; c < events.Length; c++)
                {
                    // Each contact's first item is its frame and its second becomes the event's
                    // integer parameter. DontRequireReceiver keeps a missing OnStep handler from
                    // logging errors.
                    float time = SnipjackFootstepEvents.EventTimeSeconds(
                        steps.Contacts[c].Item1, steps.LastFrame, leadClipSeconds, clip.isLooping);
                    events[c] = new AnimationEvent
                    {
                        time = Mathf.Clamp(time, 0f, maxTime),
                        functionName = "OnStep",
                        intParameter = steps.Contacts[c].Item2,
                        messageOptions = SendMessageOptions.DontRequireReceiver,
                    };
                }

                // Keyframe order matters.
                Array.Sort(events, (a, b) => a.time.CompareTo(b.time));
                // Events are added one by one in time order, after the sort above.
                for (int c = 0; c < events.Length; c++)
                {
                    clip.AddEvent(events[c]);
                }

                Log.LogInfo($"[ScissorsCreature] Added {events.Length} measured OnStep events to {clip.name} "
                    + $"(sound lead {leadClipSeconds:0.000} clip-s, loops={clip.isLooping}).");
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive match on the function name. Null entries are skipped.
        /// </summary>
        private static bool HasAnimationEvent(AnimationClip clip, string functionName)
        {
            AnimationEvent[] existing = clip.events;
            for (int e = 0; e < existing.Length; e++)
            {
                if (existing[e] != null && string.Equals(existing[e].functionName, functionName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills every cue on the AI. A clip already on the prefab is kept unless a preferred
        /// bundle name wins. Otherwise each cue tries named bundle assets, then a substring search
        /// of all bundle clips, then, for most cues, a generated tone. Windup, hit reaction and
        /// fall-apart have no tone and may stay null.
        /// </summary>
        private static void RecoverAudioClips(ScissorsCreatureAI ai)
        {
            if (ai == null)
            {
                return;
            }

            // Load each authored clip explicitly and keep generated tones as last-resort fallbacks.
            AudioClip[] bundleClips = LoadAllAudioClips();
            // A bundle clip named step_01 takes precedence even over a footstep clip already set
            // on the prefab.
            AudioClip rushStepClip = LoadFirstAudioClip("step_01");
            ai.footstepClip = rushStepClip ??
                ai.footstepClip ??
                LoadFirstAudioClip("OCULITH_WALK_ONCE_MAIN", "oculith_walk_once_main") ??
                FindFirstAudioClip(bundleClips, "walk", "step", "foot") ??
                CreateProceduralClip("ScissorsFootstepFallback", 0.20f, 115f, 0.26f);
            // The final fallback is footstepClip, which the step above has already filled, at
            // worst with a generated tone.
            ai.attackRunClip = ai.attackRunClip ??
                LoadFirstAudioClip("OCULITH_RUN_ONCE_MAIN", "oculith_run_once_main") ??
                FindFirstAudioClip(bundleClips, "run", "rush") ??
                ai.footstepClip;
            ai.tickingClip = ai.tickingClip ??
                LoadFirstAudioClip("ticking", "tick") ??
                FindFirstAudioClip(bundleClips, "tick", "clock") ??
                CreateProceduralClip("ScissorsTickingFallback", 0.12f, 880f, 0.22f);
            ai.alarmClip = ai.alarmClip ??
                LoadFirstAudioClip("alarm", "siren") ??
                FindFirstAudioClip(bundleClips, "alarm", "siren") ??
                CreateProceduralClip("ScissorsAlarmFallback", 0.7f, 620f, 0.2f);
            ai.idleGrowlClip = ai.idleGrowlClip ??
                LoadFirstAudioClip("03-HUM-NECRO", "hum_necro_idle", "idle_growl") ??
                FindFirstAudioClip(bundleClips, "hum", "necro", "idle", "growl") ??
                CreateProceduralClip("ScissorsIdleFallback", 0.9f, 58f, 0.18f);
            ai.snipKillClip = ai.snipKillClip ??
                LoadFirstAudioClip("snipkill", "snip_kill") ??
                FindFirstAudioClip(bundleClips, "snipkill", "snip kill", "kill", "snip") ??
                CreateProceduralClip("ScissorsSnipKillFallback", 0.22f, 1260f, 0.34f);
            // Windup, hit reaction and fall-apart use RecoverAuthoredClip, which warns and leaves
            // the cue silent instead of generating a tone.
            ai.windupClip = RecoverAuthoredClip(
                ai.windupClip, bundleClips, "windup", "notice_player", "notice", "windup");
            ai.attackedByPlayerClip = RecoverAuthoredClip(
                ai.attackedByPlayerClip, bundleClips, "hit reaction", "attacked_by_player", "attacked", "hurt");
            ai.fallApartClip = RecoverAuthoredClip(
                ai.fallApartClip, bundleClips, "fall-apart", "snipjack_fallapart", "fallapart", "fall_apart");

            AudioClip primarySnipClip = LoadFirstAudioClip("snip");
            // A single clip named "snip" replaces any existing array. Failing that, an empty or
            // all-null array is replaced by the numbered pool. A usable existing array is kept.
            ai.snipClips = primarySnipClip != null
                ? new[] { primarySnipClip }
                : NeedsClipArray(ai.snipClips)
                    ? LoadAudioClipPool("snip01", "snip02", "snip04", "snip05")
                    : ai.snipClips;
            // If the pool is still empty, up to eight bundle clips whose names contain snip,
            // scissor, cut or slash are used, and a single generated tone otherwise.
            if (NeedsClipArray(ai.snipClips))
            {
                AudioClip[] selectedSnips = SelectAudioClips(bundleClips, 8, "snip", "scissor", "cut", "slash");
                ai.snipClips = selectedSnips.Length > 0
                    ? selectedSnips
                    : new[] { CreateProceduralClip("ScissorsSnipFallback", 0.14f, 1450f, 0.32f) };
            }
        }

        /// <summary>
        /// Keeps a non-null current clip. Otherwise it tries clipName as an exact asset or clip
        /// name, then the first bundle clip containing any pattern. The role text is used only in
        /// the warning logged when nothing is found.
        /// </summary>
        private static AudioClip RecoverAuthoredClip(
            AudioClip current,
            AudioClip[] bundleClips,
            string role,
            string clipName,
            params string[] patterns)
        {
            if (current != null)
            {
                return current;
            }

            AudioClip clip = LoadAudioClip(clipName, warnMissing: false) ??
                FindFirstAudioClip(bundleClips, patterns);
            if (clip == null)
            {
                Log.LogWarning($"[ScissorsCreature] No {role} clip ('{clipName}') in {BundleFilename}; that cue will be silent.");
            }

            return clip;
        }

        /// <summary>
        /// Loads one clip by asset name, then falls back to a case-insensitive exact match against
        /// the names of all bundle clips. Returns null for a missing bundle or a blank name.
        /// </summary>
        private static AudioClip LoadAudioClip(string clipName, bool warnMissing = true)
        {
            if (ModAssets == null || string.IsNullOrWhiteSpace(clipName))
            {
                return null;
            }

            AudioClip clip = ModAssets.LoadAsset<AudioClip>(clipName);
            if (clip == null)
            {
                clip = FindExactAudioClip(LoadAllAudioClips(), clipName);
            }

            if (clip == null && warnMissing)
            {
                Log.LogWarning($"[ScissorsCreature] Missing audio clip in bundle: {clipName}");
            }

            return clip;
        }

        /// <summary>
        /// Tries the names in order and returns the first that loads. No warnings are logged for
        /// the misses.
        /// </summary>
        private static AudioClip LoadFirstAudioClip(params string[] clipNames)
        {
            if (clipNames == null)
            {
                return null;
            }

            for (int i = 0; i < clipNames.Length; i++)
            {
                AudioClip clip = LoadAudioClip(clipNames[i], warnMissing: false);
                if (clip != null)
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every listed name that loads, skipping misses. If none load it tries "snip", so
        /// the result can still be empty.
        /// </summary>
        private static AudioClip[] LoadAudioClipPool(params string[] clipNames)
        {
            var clips = new List<AudioClip>(clipNames != null ? clipNames.Length : 0);
            if (clipNames != null)
            {
                for (int i = 0; i < clipNames.Length; i++)
                {
                    AudioClip clip = LoadAudioClip(clipNames[i], warnMissing: false);
                    if (clip != null)
                    {
                        clips.Add(clip);
                    }
                }
            }

            if (clips.Count == 0)
            {
                AudioClip clip = LoadAudioClip("snip", warnMissing: false);
                if (clip != null)
                {
                    clips.Add(clip);
                }
            }

            return clips.ToArray();
        }

        /// <summary>
        /// True when the array is null, empty or holds only null entries, meaning callers must
        /// build a new one.
        /// </summary>
        private static bool NeedsClipArray(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0)
            {
                return true;
            }

            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads every AudioClip in the bundle on first call and caches the result, logging names
        /// and lengths once. A missing bundle or a failed enumeration caches an empty array.
        /// </summary>
        private static AudioClip[] LoadAllAudioClips()
        {
            if (_bundleAudioClips != null)
            {
                return _bundleAudioClips;
            }

            if (ModAssets == null)
            {
                _bundleAudioClips = Array.Empty<AudioClip>();
                return _bundleAudioClips;
            }

            try
            {
                _bundleAudioClips = ModAssets.LoadAllAssets<AudioClip>() ?? Array.Empty<AudioClip>();
                Log.LogInfo($"[ScissorsCreature] Bundle audio clips: {BuildClipNameList(_bundleAudioClips)}");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[ScissorsCreature] Could not enumerate bundle audio clips: {ex.Message}");
                _bundleAudioClips = Array.Empty<AudioClip>();
            }

            return _bundleAudioClips;
        }

        /// <summary>
        /// Case-insensitive whole-name comparison. The first match in array order wins.
        /// </summary>
        private static AudioClip FindExactAudioClip(AudioClip[] clips, string clipName)
        {
            if (clips == null || string.IsNullOrWhiteSpace(clipName))
            {
                return null;
            }

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip != null && string.Equals(clip.name, clipName, StringComparison.OrdinalIgnoreCase))
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// One-result form of SelectAudioClips. Returns null when nothing matches.
        /// </summary>
        private static AudioClip FindFirstAudioClip(AudioClip[] clips, params string[] patterns)
        {
            AudioClip[] selected = SelectAudioClips(clips, 1, patterns);
            return selected.Length > 0 ? selected[0] : null;
        }

        /// <summary>
        /// Walks the clips in bundle order and keeps each one whose name contains any pattern as a
        /// case-insensitive substring, stopping at take results. The bundle order decides priority,
        /// not the pattern order. For example, with clips [footstep_a, walk_b] and patterns walk,
        /// step, foot, the first match is footstep_a.
        /// </summary>
        private static AudioClip[] SelectAudioClips(AudioClip[] clips, int take, params string[] patterns)
        {
            var selected = new List<AudioClip>();
            if (clips == null || patterns == null)
            {
                return selected.ToArray();
            }

            for (int i = 0; i < clips.Length && selected.Count < take; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null)
                {
                    continue;
                }

                string clipName = clip.name ?? string.Empty;
                for (int p = 0; p < patterns.Length; p++)
                {
                    string pattern = patterns[p];
                    if (string.IsNullOrWhiteSpace(pattern))
                    {
                        continue;
                    }

                    if (clipName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        selected.Add(clip);
                        break;
                    }
                }
            }

            return selected.ToArray();
        }

        /// <summary>
        /// Builds the "name (length s)" list for the bundle log, with &lt;null&gt; for empty slots
        /// and "(none)" for an empty array.
        /// </summary>
        private static string BuildClipNameList(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0)
            {
                return "(none)";
            }

            var names = new List<string>(clips.Length);
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                names.Add(clip != null ? $"{clip.name} ({clip.length:0.00}s)" : "<null>");
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Generates a mono sine tone at 22050 Hz with a 20 ms fade-in and a 60 ms fade-out. For
        /// example, 0.20 s at 115 Hz gives 4410 samples, with full amplitude from 0.02 s to 0.14 s.
        /// A warning is logged each time one is generated.
        /// </summary>
        private static AudioClip CreateProceduralClip(string name, float duration, float frequency, float amplitude)
        {
            int sampleRate = 22050;
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(duration * sampleRate));
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;
                float fadeIn = Mathf.Clamp01(t / 0.020f);
                float fadeOut = Mathf.Clamp01((duration - t) / 0.060f);
                float envelope = fadeIn * fadeOut;
                samples[i] = Mathf.Sin(t * frequency * Mathf.PI * 2f) * amplitude * envelope;
            }

            // The clip is created non-streamed, so the samples set next are what plays.
            AudioClip clip = AudioClip.Create(name, sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            Log.LogWarning($"[ScissorsCreature] Using generated fallback audio clip '{name}'. Rebuild {BundleFilename} with authored clips for final audio.");
            return clip;
        }

        /// <summary>
        /// Transform.Find with a plain name only checks direct children. A found child keeps its
        /// own position, and the localPosition argument applies only to a newly created child.
        /// </summary>
        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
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

        /// <summary>
        /// Depth-first search that checks the node itself before its children, in child order, and
        /// returns the first match.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null)
            {
                return null;
            }

            if (parent.name == name)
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
        /// Assigning an undefined tag throws UnityException, so a missing tag only produces a
        /// warning.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag)
        {
            try
            {
                gameObject.tag = tag;
            }
            catch (UnityException)
            {
                Log.LogWarning($"[ScissorsCreature] Tag '{tag}' was not found; leaving '{gameObject.name}' unchanged.");
            }
        }

        /// <summary>
        /// Looks the layer up by name, then through the fixed fallback table. Only results from 0
        /// to 31 are applied, and anything else logs a warning and leaves the layer unchanged.
        /// </summary>
        private static void TrySetLayer(GameObject gameObject, string layerName)
        {
            if (gameObject == null)
            {
                return;
            }

            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                layer = ResolveLayerFallback(layerName);
            }

            if (layer >= 0 && layer <= 31)
            {
                gameObject.layer = layer;
                return;
            }

            Log.LogWarning($"[ScissorsCreature] Layer '{layerName}' was not found; leaving '{gameObject.name}' unchanged.");
        }

        /// <summary>
        /// Fixed indices used only when name lookup fails: 22 for ScanNode, 19 for Enemies, and -1
        /// for any other name.
        /// </summary>
        private static int ResolveLayerFallback(string layerName)
        {
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            {
                return 22;
            }

            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase))
            {
                return 19;
            }

            return -1;
        }

        /// <summary>
        /// Activates the object and each ancestor up to and including stopAt. If stopAt is not an
        /// ancestor, the walk continues to the top of the hierarchy.
        /// </summary>
        private static void EnsureHierarchyActive(Transform child, Transform stopAt)
        {
            for (Transform current = child; current != null; current = current.parent)
            {
                current.gameObject.SetActive(true);
                if (current == stopAt)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Gives the prefab's NetworkObject an id derived from a fixed string, so every peer
        /// computes the same value for the same key. The id is the first four bytes of the MD5 of
        /// the prefix plus hashKey, read as a uint in the machine's byte order. It is written
        /// through a writable GlobalObjectIdHash property if there is one, otherwise through a
        /// field of that name. Any failure is logged and the existing id is left.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab, string hashKey)
        {
            try
            {
                NetworkObject net = prefab.GetComponent<NetworkObject>();
                if (net == null)
                {
                    net = prefab.AddComponent<NetworkObject>();
                }

                var md5 = System.Security.Cryptography.MD5.Create();
                byte[] input = System.Text.Encoding.UTF8.GetBytes("zenririx.lethalcompany.scissorscreature." + hashKey);
                byte[] hash = md5.ComputeHash(input);
                uint generated = BitConverter.ToUInt32(hash, 0);

                var hashProperty = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (hashProperty != null && hashProperty.CanWrite)
                {
                    hashProperty.SetValue(net, generated);
                    return;
                }

                var hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (hashField != null)
                {
                    hashField.SetValue(net, generated);
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[ScissorsCreature] AssignUniqueNetworkHash failed: {ex}");
            }
        }
    }
}
