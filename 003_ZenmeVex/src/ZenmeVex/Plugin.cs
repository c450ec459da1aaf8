/*
 * Builds and registers a stalking enemy at plugin start-up from an asset bundle that ships beside
 * the plugin DLL. Awake first runs the assembly's netcode initializers and reads the config. It
 * then loads the bundle, finds the prefab and rewires it in place: network id, scale, AI,
 * navigation agent, audio, renderers, scan node and colliders. Next it builds an EnemyType around
 * the prefab and hands both to DawnLib, which owns spawning from then on. All helpers are static
 * and share the logger, config and loaded bundle kept in static fields, so Awake must set those
 * before any helper that reads them runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using ZenmeVex.AI;
using ObnoTec.Shared;

namespace ZenmeVex
{
    /// <summary>
    /// The hard dependency on DawnLib means BepInEx loads this plugin only when that library is
    /// present, and loads it after that library.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.dreadweaver", "ZENRIRIX Dreadweaver", "1.2.1")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looked up in the plugin assembly's own directory by LoadBundle, not in a fixed plugins
        /// path.
        /// </summary>
        internal const string BundleFilename = "dreadweaver.bundle";
        internal const string PrefabName = "SK_Dreadweaver";
        /// <summary>
        /// Tried as a second asset name when PrefabName is not found; also used as the enemy's
        /// display name and as the scan-node header.
        /// </summary>
        internal const string AlternatePrefabName = "Dreadweaver";
        /// <summary>
        /// Namespace and key together form the DawnLib identifier; the key is also the terminal
        /// keyword for the enemy.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "dreadweaver";
        internal const string ScanNodeSubtitle = "";
        /// <summary>
        /// Shown as the bestiary entry through CreateBestiaryNode when the enemy is registered.
        /// </summary>
        internal const string BestiaryText =
            "Dreadweaver\n\n" +
            "Danger level: high\n\n" +
            "A facility stalker that fixates on a single worker. It stages a sequence " +
            "of sightings, each closer than the last, vanishing the moment it is " +
            "approached or watched too long. A third, very close sighting means the " +
            "hunt is nearly over.\n\n";

        /// <summary>
        /// Assigned first thing in Awake; helpers that may run outside Awake use the
        /// null-conditional form.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Read by ConfigureAgent, CreateEnemyType and the spawn-weight delegates, so it must be
        /// built before PreparePrefab runs.
        /// </summary>
        internal static DreadweaverConfig ModConfig;
        /// <summary>
        /// Stays loaded for the whole session, because the audio loaders read from it after the
        /// prefab is found.
        /// </summary>
        internal static AssetBundle ModAssets;
        internal static EnemyType DreadweaverEnemyType;
        /// <summary>
        /// Set before the scan starts, so a second call does nothing even if the first scan hit
        /// errors.
        /// </summary>
        private static bool _netcodeInitialized;
        /// <summary>
        /// Limits the scan-node layer diagnostic to one log line per process, however many times
        /// EnsureScanNode runs.
        /// </summary>
        private static bool _loggedScanNodeLayer;

        /// <summary>
        /// The order of steps matters: RPC setup and config come first, and the prefab is prepared
        /// before the EnemyType is built. The type is linked back onto the AI before DawnLib
        /// registration. Any exception is logged rather than rethrown, so a failure leaves the
        /// enemy unregistered without breaking the plugin load.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            try
            {
                InitializeNetcodeRPCs();
                ModConfig = new DreadweaverConfig(Config);

                // LoadBundle logs its own reason, so this path returns silently.
                if (!LoadBundle())
                {
                    return;
                }

                GameObject prefab = LoadBundlePrefab();
                if (prefab == null)
                {
                    Log.LogError($"Prefab '{PrefabName}' not found in {BundleFilename}.");
                    // Lists every asset in the bundle so a renamed prefab can be spotted from the
                    // log.
                    DumpBundleAssets();
                    return;
                }

                PreparePrefab(prefab);
                DreadweaverEnemyType = CreateEnemyType(prefab);

                // PreparePrefab adds a DreadweaverAI when it is missing, so this lookup finds one
                // whenever preparation succeeded.
                DreadweaverAI ai = prefab.GetComponent<DreadweaverAI>();
                if (ai != null)
                {
                    ai.enemyType = DreadweaverEnemyType;
                }

                RegisterWithDawn(prefab);

                // When spawning is disabled the prefab is still registered as a network prefab;
                // only its spawn weight drops to zero.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Dreadweaver: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Dreadweaver v1.2.1 loaded. Registered as 'dreadweaver'.");
            }
            catch (Exception ex)
            {
                Log.LogError($"[ZENRIRIX Dreadweaver] Initialization failed: {ex}");
            }
        }

        /// <summary>
        /// Registers the network prefab and defines the enemy as an inside spawn with a global
        /// weight, a bestiary node, a name keyword and five tags.
        /// </summary>
        private static void RegisterWithDawn(GameObject prefab)
        {
            // The weight delegates read config values each time they are called, not once here. A
            // change to Enabled or the multiplier therefore takes effect the next time DawnLib
            // asks for weights; with Enabled false the multiplier becomes 0.
            DreadweaverSpawnWeights spawnWeights = new DreadweaverSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            DawnLib.RegisterNetworkPrefab(prefab);
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                DreadweaverEnemyType,
                (EnemyInfoBuilder builder) => builder
                    .DefineInside(location => location
                        .SetWeights(
                            table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[]
                    {
                        Tags.Hostile,
                        Tags.Organic,
                        Tags.Killable,
                        Tags.Biped,
                        Tags.Medium
                    }));
        }

        /// <summary>
        /// Scans this assembly for static methods marked RuntimeInitializeOnLoadMethod and invokes
        /// each one by hand, so that any netcode registration they perform runs before the prefab
        /// is used. One failing type or method is logged and skipped, and the rest still run.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized) return;
            _netcodeInitialized = true;

            Type[] types;
            try { types = Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException rtle)
            {
                Log?.LogWarning("[NetcodeInit] Some types failed to load; initializing the rest: " + rtle.Message);
                // ReflectionTypeLoadException.Types holds null entries for the types that failed
                // to load; the loop below skips them.
                types = rtle.Types;
            }

            foreach (Type t in types)
            {
                if (t == null) continue;
                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly restricts the scan to each type's own static methods, so an
                    // inherited initializer is not invoked once per subclass.
                    methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch (Exception ex)
                {
                    Log?.LogWarning("[NetcodeInit] " + t.FullName + ": method scan failed: " + ex.Message);
                    continue;
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo mi = methods[i];
                    if (mi.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                        continue;
                    try { mi.Invoke(null, null); }
                    catch (Exception ex)
                    {
                        Log?.LogWarning("[NetcodeInit] " + t.Name + "." + mi.Name + " failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the bundle next to the executing assembly and stores it in ModAssets. It
        /// returns false with a logged error when the directory cannot be resolved, the file is
        /// missing or Unity fails to load it.
        /// </summary>
        private static bool LoadBundle()
        {
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(pluginDir))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string bundlePath = Path.Combine(pluginDir, BundleFilename);
            if (!File.Exists(bundlePath))
            {
                Log.LogError($"Missing asset bundle: {bundlePath}");
                return false;
            }

            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                Log.LogError($"AssetBundle.LoadFromFile returned null for {bundlePath}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// First tries both configured names directly. If neither loads, it walks every asset path
        /// and accepts one whose file name matches either name, or whose path ends in the matching
        /// prefab file, ignoring case. Backslashes are normalised first so the suffix test works
        /// for either separator. It returns null when nothing matches or nothing matching loads as
        /// a GameObject.
        /// </summary>
        private static GameObject LoadBundlePrefab()
        {
            GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabName)
                ?? ModAssets.LoadAsset<GameObject>(AlternatePrefabName);
            if (prefab != null)
            {
                return prefab;
            }

            string[] assetNames = ModAssets.GetAllAssetNames();
            for (int i = 0; i < assetNames.Length; i++)
            {
                string assetName = assetNames[i].Replace('\\', '/');
                string fileName = Path.GetFileNameWithoutExtension(assetName);
                if (!assetName.EndsWith("/sk_dreadweaver.prefab", StringComparison.OrdinalIgnoreCase) &&
                    !assetName.EndsWith("/dreadweaver.prefab", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fileName, PrefabName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fileName, AlternatePrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                prefab = ModAssets.LoadAsset<GameObject>(assetNames[i]);
                if (prefab != null)
                {
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Mutates the bundle's prefab asset itself, so every instance spawned later inherits these
        /// changes. The network hash is assigned first because it also adds the NetworkObject the
        /// later check relies on.
        /// </summary>
        private static void PreparePrefab(GameObject prefab)
        {
            AssignUniqueNetworkHash(prefab);
            prefab.SetActive(true);
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");
            // Scales the root by 1.75. Child offsets below are divided by 1.75 so their world
            // positions come out as written. For example, the eye sits at (0, 1.65, 0.25) / 1.75 ≈
            // (0, 0.943, 0.143) locally, which is 1.65 units up after scaling.
            prefab.transform.localScale = Vector3.one * 1.75f;

            DreadweaverAI ai = prefab.GetComponent<DreadweaverAI>();
            if (ai == null) ai = prefab.AddComponent<DreadweaverAI>();

            if (prefab.GetComponent<NetworkObject>() == null)
            {
                prefab.AddComponent<NetworkObject>();
            }

            Animator animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Root motion is turned off so the NavMeshAgent alone moves the transform.
                // AlwaysAnimate keeps the Animator updating when the model is off-screen.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                ai.visualAnimator = animator;
            }
            else
            {
                Log.LogWarning("[Dreadweaver] Prefab has no Animator.");
            }

            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null) agent = prefab.AddComponent<NavMeshAgent>();
            ConfigureAgent(agent);
            ai.agent = agent;

            ai.creatureSFX = FindOrCreateAudioSource(prefab.transform, "CreatureSFX", 42f);
            ai.creatureVoice = FindOrCreateAudioSource(prefab.transform, "CreatureVoice", 46f);
            ai.eye = FindOrCreateChild(prefab.transform, "EyeTransform",
                new Vector3(0f, 1.65f, 0.25f) / 1.75f);
            ai.attackOrigin = FindOrCreateChild(prefab.transform, "AttackOrigin",
                new Vector3(0f, 1.2f, 0.35f) / 1.75f);
            AssignDreadweaverAudio(ai);
            EnsureDreadweaverRendering(prefab, ai);
            EnsureBehaviourStates(ai);
            EnsureScanNode(prefab);
            EnsureCollision(prefab, ai);
        }

        /// <summary>
        /// The speed comes from config; the other values are fixed for this enemy.
        /// </summary>
        private static void ConfigureAgent(NavMeshAgent agent)
        {
            agent.speed = ModConfig.StalkMoveSpeed.Value;
            agent.angularSpeed = 420f;
            agent.acceleration = 18f;
            // Mathf.Max picks the larger value, so the stopping distance is 1.5274999, and 0.5
            // acts only as a floor.
            agent.stoppingDistance = Mathf.Max(0.5f, 1.5274999f);
            agent.radius = 0.35f;
            agent.height = 1.9f;
            agent.baseOffset = 0f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            // With updateRotation false the agent never turns the transform, so facing is left to
            // whatever code drives the AI.
            agent.updateRotation = false;
            // A mask of -1 sets every bit, allowing all NavMesh areas.
            agent.areaMask = -1;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 31;
        }

        /// <summary>
        /// Hands the AI every renderer found, including inactive ones and helper objects. Only the
        /// model's own renderers are then forced visible and opaque. Skinned meshes also get a
        /// fixed, oversized local bounds and off-screen updates, which keeps the model from being
        /// culled by stale animation bounds.
        /// </summary>
        private static void EnsureDreadweaverRendering(GameObject prefab, EnemyAI ai)
        {
            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            MeshRenderer[] meshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            ai.skinnedMeshRenderers = skinned;
            ai.meshRenderers = meshes;

            // A box 7.5 × 5.5 × 7.5 centred 1.25 units up, in the renderer's local space.
            Bounds rendererBounds = new Bounds(Vector3.up * 1.25f, new Vector3(7.5f, 5.5f, 7.5f));
            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer renderer = skinned[i];
                if (renderer == null || IsRuntimeHelperRenderer(renderer))
                {
                    continue;
                }

                ActivateRendererHierarchy(prefab.transform, renderer.transform);
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.updateWhenOffscreen = true;
                renderer.localBounds = rendererBounds;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                EnsureRendererHasOpaqueMaterial(renderer);
            }

            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer renderer = meshes[i];
                if (renderer == null || IsRuntimeHelperRenderer(renderer))
                {
                    continue;
                }

                ActivateRendererHierarchy(prefab.transform, renderer.transform);
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                EnsureRendererHasOpaqueMaterial(renderer);
            }

            Log?.LogInfo(
                "[DreadweaverRenderer] Prepared " +
                $"{skinned.Length} skinned renderer(s), {meshes.Length} mesh renderer(s).");
        }

        /// <summary>
        /// Walks from the renderer up to the prefab root and turns on each inactive object, because
        /// an inactive ancestor hides the renderer even when it is enabled itself. The root is
        /// included and is the last object touched.
        /// </summary>
        private static void ActivateRendererHierarchy(Transform prefabRoot, Transform rendererTransform)
        {
            Transform current = rendererTransform;
            while (current != null)
            {
                if (!current.gameObject.activeSelf)
                {
                    current.gameObject.SetActive(true);
                }

                if (current == prefabRoot) break;
                current = current.parent;
            }
        }

        /// <summary>
        /// Checks the renderer's object and every ancestor, up to the scene root. Any name
        /// containing ScanNode, Collision or MapDot, in any case, marks a helper; for example, a
        /// renderer under "Collision/Box" returns true.
        /// </summary>
        private static bool IsRuntimeHelperRenderer(Renderer renderer)
        {
            Transform current = renderer != null ? renderer.transform : null;
            while (current != null)
            {
                string name = current.name ?? string.Empty;
                if (name.IndexOf("ScanNode", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Collision", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// An empty material list is treated as one empty slot, which then gets a fresh material.
        /// Materials that are kept are changed in place, which alters the shared asset. The array
        /// is written back only when a slot was replaced, because sharedMaterials hands back a
        /// copy.
        /// </summary>
        private static void EnsureRendererHasOpaqueMaterial(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                materials = new Material[1];
            }

            bool replacedAny = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || material.shader == null || ShouldReplaceDreadweaverMaterial(material))
                {
                    materials[i] = CreateOpaqueDreadweaverMaterial(material);
                    replacedAny = true;
                    continue;
                }

                ForceOpaqueMaterial(material);
            }

            if (replacedAny)
            {
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Replaces materials whose shader failed to load (InternalError), any shader whose name
        /// contains Standard, and any material that uses alpha testing. It also replaces any
        /// material in the AlphaTest queue (2450) or in a queue at or above Transparent (3000).
        /// </summary>
        private static bool ShouldReplaceDreadweaverMaterial(Material material)
        {
            string shaderName = material.shader != null ? material.shader.name : string.Empty;
            if (shaderName.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (shaderName.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return material.IsKeywordEnabled("_ALPHATEST_ON") ||
                   material.renderQueue == 2450 ||
                   material.renderQueue >= 3000;
        }

        /// <summary>
        /// Uses the first shader found among HDRP Lit, HDRP Unlit, URP Lit, Standard and Diffuse.
        /// When none is found it copies the source material instead.
        /// </summary>
        private static Material CreateOpaqueDreadweaverMaterial(Material source)
        {
            Shader shader = Shader.Find("HDRP/Lit") ??
                            Shader.Find("HDRP/Unlit") ??
                            Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Diffuse");
            Material material = shader != null ? new Material(shader) : new Material(source);
            material.name = "M_DreadweaverRuntimeVisible";

            Texture baseTexture = source != null ? source.mainTexture : null;
            // Textures are read under built-in pipeline property names and written under both HDRP
            // and built-in names. Whichever shader was found gets them, and SetMaterialTexture
            // skips properties the shader lacks and textures that are null.
            Texture normalTexture = source != null && source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
            Texture maskTexture = source != null && source.HasProperty("_MetallicGlossMap") ? source.GetTexture("_MetallicGlossMap") : null;
            Texture occlusionTexture = source != null && source.HasProperty("_OcclusionMap") ? source.GetTexture("_OcclusionMap") : null;
            SetMaterialTexture(material, "_BaseColorMap", baseTexture);
            SetMaterialTexture(material, "_MainTex", baseTexture);
            SetMaterialTexture(material, "_NormalMap", normalTexture);
            SetMaterialTexture(material, "_BumpMap", normalTexture);
            SetMaterialTexture(material, "_MaskMap", maskTexture);
            SetMaterialTexture(material, "_MetallicGlossMap", maskTexture);
            SetMaterialTexture(material, "_OcclusionMap", occlusionTexture);
            ForceOpaqueMaterial(material);
            return material;
        }

        /// <summary>
        /// Sets both HDRP and built-in property names because the material may use either shader
        /// family. Properties the shader lacks are skipped silently.
        /// </summary>
        private static void ForceOpaqueMaterial(Material material)
        {
            if (material == null) return;

            SetMaterialColor(material, "_BaseColor", Color.white);
            SetMaterialColor(material, "_Color", Color.white);
            SetMaterialFloat(material, "_SurfaceType", 0f);
            SetMaterialFloat(material, "_BlendMode", 0f);
            SetMaterialFloat(material, "_AlphaCutoffEnable", 0f);
            SetMaterialFloat(material, "_AlphaClip", 0f);
            SetMaterialFloat(material, "_Cutoff", 0f);
            SetMaterialFloat(material, "_ZWrite", 1f);
            SetMaterialFloat(material, "_SrcBlend", 1f);
            SetMaterialFloat(material, "_DstBlend", 0f);
            SetMaterialFloat(material, "_AlphaSrcBlend", 1f);
            SetMaterialFloat(material, "_AlphaDstBlend", 0f);
            SetMaterialFloat(material, "_Mode", 0f);
            // Double-sided rendering and a cull mode of 0 (Off) draw back faces as well as front
            // faces.
            SetMaterialFloat(material, "_DoubleSidedEnable", 1f);
            SetMaterialFloat(material, "_CullMode", 0f);
            SetMaterialFloat(material, "_Cull", 0f);
            material.SetOverrideTag("RenderType", "Opaque");
            // A render queue of -1 tells Unity to use the shader's own default queue.
            material.renderQueue = -1;
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHATESTENABLE_ON");
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHABLEND_ON");
        }

        private static void SetMaterialTexture(Material material, string propertyName, Texture texture)
        {
            if (material != null && texture != null && material.HasProperty(propertyName))
            {
                material.SetTexture(propertyName, texture);
            }
        }

        private static void SetMaterialColor(Material material, string propertyName, Color color)
        {
            if (material != null && material.HasProperty(propertyName))
            {
                material.SetColor(propertyName, color);
            }
        }

        private static void SetMaterialFloat(Material material, string propertyName, float value)
        {
            if (material != null && material.HasProperty(propertyName))
            {
                material.SetFloat(propertyName, value);
            }
        }

        /// <summary>
        /// Array order must match the DreadweaverState enum, because the AI indexes these states by
        /// casting that enum to int. The current and previous states are both reset to
        /// HiddenAcquireTarget so the AI starts with no stale transition.
        /// </summary>
        private static void EnsureBehaviourStates(DreadweaverAI ai)
        {
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "HiddenAcquireTarget" },
                new EnemyBehaviourState { name = "HiddenFindWatch" },
                new EnemyBehaviourState { name = "SightingVisible" },
                new EnemyBehaviourState { name = "HiddenBetweenSightings" },
                new EnemyBehaviourState { name = "HiddenPreAttackDelay" },
                new EnemyBehaviourState { name = "AttackSetup" },
                new EnemyBehaviourState { name = "CrawlAdvance" },
                new EnemyBehaviourState { name = "Pursuit" },
                new EnemyBehaviourState { name = "AttackVanishReposition" },
                new EnemyBehaviourState { name = "Hit" },
                new EnemyBehaviourState { name = "Dead" },
            };
            ai.currentBehaviourStateIndex = (int)ZenmeVex.AI.DreadweaverState.HiddenAcquireTarget;
            ai.previousBehaviourStateIndex = (int)ZenmeVex.AI.DreadweaverState.HiddenAcquireTarget;
            ai.currentBehaviourState = ai.enemyBehaviourStates[(int)ZenmeVex.AI.DreadweaverState.HiddenAcquireTarget];
        }

        /// <summary>
        /// A node with a creature scan id (0 or more) beats one without. Among nodes equal on that
        /// test, a node named exactly "ScanNode" beats one that is not; otherwise the first one
        /// found is kept. For example, given A (id -1, named "ScanNode") and B (id 5, named
        /// "Node2"), B wins and A is retired. When the prefab has no node, a child named ScanNode
        /// is created 1.45 units up in local space.
        /// </summary>
        internal static void EnsureScanNode(GameObject prefab)
        {
            // Keep exactly one ScanNode; every other node in the model is retired.
            ScanNodeProperties preferredScanNode = null;
            ScanNodeProperties[] scanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < scanNodes.Length; i++)
            {
                ScanNodeProperties candidate = scanNodes[i];
                bool candidateHasCreatureId = candidate.creatureScanID >= 0;
                bool preferredHasCreatureId = preferredScanNode != null && preferredScanNode.creatureScanID >= 0;
                bool candidateIsCanonical = string.Equals(
                    candidate.gameObject.name,
                    "ScanNode",
                    StringComparison.Ordinal);
                bool preferredIsCanonical = preferredScanNode != null && string.Equals(
                    preferredScanNode.gameObject.name,
                    "ScanNode",
                    StringComparison.Ordinal);
                if (preferredScanNode == null
                    || (candidateHasCreatureId && !preferredHasCreatureId)
                    || (candidateHasCreatureId == preferredHasCreatureId
                        && candidateIsCanonical
                        && !preferredIsCanonical))
                {
                    preferredScanNode = candidate;
                }
            }

            if (scanNodes.Length > 1)
            {
                Log?.LogWarning(
                    $"[Dreadweaver] Found {scanNodes.Length} scan nodes; retiring every duplicate.");
            }

            for (int i = 0; i < scanNodes.Length; i++)
            {
                if (scanNodes[i] != preferredScanNode)
                {
                    RetireExtraScanNode(scanNodes[i], preferredScanNode, prefab);
                }
            }

            Transform scanTransform = preferredScanNode != null
                ? preferredScanNode.transform
                : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 1.45f, 0f));
            // Renaming the kept node gives later runs a canonical name to prefer, and makes
            // FindOrCreateChild reuse it instead of adding a new child.
            scanTransform.gameObject.name = "ScanNode";
            TrySetTag(scanTransform.gameObject, "DoNotSet");
            TrySetLayer(scanTransform.gameObject, "ScanNode");

            EnsureHierarchyActive(scanTransform, prefab.transform);
            scanTransform.gameObject.SetActive(true);
            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log?.LogInfo(
                    $"[Dreadweaver] Scan node layer resolved to {scanTransform.gameObject.layer} " +
                    $"(NameToLayer(\"ScanNode\")={LayerMask.NameToLayer("ScanNode")}, " +
                    "fallback 22); " +
                    $"active={scanTransform.gameObject.activeInHierarchy}.");
            }

            // The trigger box is the volume the scan hits; its size is local, so it is scaled by
            // the root's 1.75 like everything else.
            BoxCollider collider = scanTransform.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = scanTransform.gameObject.AddComponent<BoxCollider>();
            }

            collider.enabled = true;
            collider.isTrigger = true;
            collider.center = Vector3.zero;
            collider.size = new Vector3(1.75f, 2.35f, 1.35f);

            if (preferredScanNode == null)
            {
                preferredScanNode = scanTransform.gameObject.AddComponent<ScanNodeProperties>();
            }

            // The header text and range are set on every run, overwriting whatever the bundle
            // stored on the node.
            preferredScanNode.headerText = AlternatePrefabName;
            preferredScanNode.subText = ScanNodeSubtitle;
            preferredScanNode.maxRange = 25;
            preferredScanNode.minRange = 1;
            preferredScanNode.requiresLineOfSight = true;
            preferredScanNode.nodeType = 1;
        }

        /// <summary>
        /// When the extra node shares a GameObject with the root or with the kept node, only the
        /// component is destroyed so that object survives. Any other extra node has its object
        /// deactivated, its colliders disabled, and then destroyed.
        /// </summary>
        private static void RetireExtraScanNode(
            ScanNodeProperties extra,
            ScanNodeProperties preferred,
            GameObject root)
        {
            if (extra == null)
            {
                return;
            }

            if (extra.gameObject == root || (preferred != null && extra.gameObject == preferred.gameObject))
            {
                // An object with no valid scene is an asset, such as a prefab loaded from a
                // bundle. Destroy cannot be used on assets, so DestroyImmediate with asset
                // destruction allowed is used instead.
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

            GameObject extraObject = extra.gameObject;
            extraObject.SetActive(false);
            foreach (Collider collider in extraObject.GetComponents<Collider>())
            {
                collider.enabled = false;
            }

            if (root.scene.IsValid())
            {
                UnityEngine.Object.Destroy(extraObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(extraObject, true);
            }
        }

        /// <summary>
        /// Builds three pieces on the prefab. The root gets a solid capsule for physics. A
        /// "Collision" child gets a trigger hitbox that forwards hits to the AI. A "DoorNavigation"
        /// child gets a trigger that relays door contacts to the AI. Sizes are given in world units
        /// and divided by the 1.75 model scale.
        /// </summary>
        private static void EnsureCollision(GameObject prefab, DreadweaverAI ai)
        {
            CapsuleCollider collider = prefab.GetComponent<CapsuleCollider>() ?? prefab.AddComponent<CapsuleCollider>();
            collider.isTrigger = false;
            collider.direction = 1;
            // Mathf.Max guards against a zero divisor; with the constant 1.75 it has no effect.
            float modelScale = Mathf.Max(0.01f, 1.75f);
            // 0.95 / 1.75 ≈ 0.543 locally, which is 0.95 units up in world space after scaling.
            collider.center = new Vector3(0f, 0.95f / modelScale, 0f);
            collider.radius = DreadweaverGameplayPolicy.LocalDimension(
                0.35f,
                modelScale);
            collider.height = DreadweaverGameplayPolicy.LocalDimension(
                1.9f,
                modelScale);

            Transform collision = FindOrCreateChild(prefab.transform, "Collision", new Vector3(0f, 1.1f / modelScale, 0f));
            TrySetTag(collision.gameObject, "Enemy");
            TrySetLayer(collision.gameObject, "Enemies");
            BoxCollider hitbox = collision.GetComponent<BoxCollider>() ?? collision.gameObject.AddComponent<BoxCollider>();
            hitbox.isTrigger = true;
            hitbox.center = Vector3.zero;
            hitbox.size = new Vector3(0.75f, 2.04f, 0.65f) / modelScale;
            // The kinematic Rigidbody lets trigger events fire on this child without gravity or
            // physics moving it.
            Rigidbody rb = collision.GetComponent<Rigidbody>() ?? collision.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
            EnemyAICollisionDetect detect = collision.GetComponent<EnemyAICollisionDetect>() ?? collision.gameObject.AddComponent<EnemyAICollisionDetect>();
            detect.mainScript = ai;
            detect.alwaysAllowHitting = true;
            detect.canCollideWithEnemies = true;
            detect.onlyCollideWhenGrounded = false;

            Transform door = FindOrCreateChild(
                prefab.transform,
                "DoorNavigation",
                new Vector3(0f, 0.75f / modelScale, 0f));
            TrySetLayer(door.gameObject, "Enemies");
            BoxCollider doorTrigger = door.GetComponent<BoxCollider>() ?? door.gameObject.AddComponent<BoxCollider>();
            doorTrigger.isTrigger = true;
            // 0.9 / 1.75 ≈ 0.514 locally, which gives a 0.9-unit-wide box in world space.
            doorTrigger.size = new Vector3(0.9f, 1.4f, 0.9f) / modelScale;
            Rigidbody doorBody = door.GetComponent<Rigidbody>() ?? door.gameObject.AddComponent<Rigidbody>();
            doorBody.isKinematic = true;
            doorBody.useGravity = false;
            DreadweaverDoorTrigger relay = door.GetComponent<DreadweaverDoorTrigger>() ?? door.gameObject.AddComponent<DreadweaverDoorTrigger>();
            relay.owner = ai;

            // Stored on the AI so its code can reach the door trigger directly.
            ai.doorNavigationTrigger = doorTrigger;
        }

        /// <summary>
        /// Power level and max count come from config. The probability curve is a constant 1 across
        /// the day. The number-spawned falloff runs linearly from 1 down to 0.35. destroyOnDeath is
        /// false, so a killed enemy is not destroyed on death.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = AlternatePrefabName;
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = ModConfig.MaxCount.Value;
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1.1f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.35f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.MediumSpaces;

            CreatureSfx.Apply(enemyType, prefab.GetComponent<DreadweaverAI>());
            return enemyType;
        }

        /// <summary>
        /// Reuses or creates a named child holding a fully 3D source. Volume falls off linearly
        /// from 3 units out to maxDistance: 42 for effects and 46 for the voice.
        /// </summary>
        private static AudioSource FindOrCreateAudioSource(Transform parent, string childName, float maxDistance)
        {
            Transform child = FindOrCreateChild(parent, childName, Vector3.zero);
            AudioSource source = child.GetComponent<AudioSource>() ?? child.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = maxDistance;
            return source;
        }

        /// <summary>
        /// The AI always receives whatever subset of clips was found. A short set, or a missing
        /// jumpscare clip, logs a warning with the counts found but does not stop loading.
        /// </summary>
        private static void AssignDreadweaverAudio(DreadweaverAI ai)
        {
            if (ai == null || ModAssets == null)
            {
                return;
            }

            string[] assetNames = ModAssets.GetAllAssetNames();
            ai.spotClips = LoadAudioClipSet(assetNames, "Spot_01", "Spot_02", "Spot_03");
            ai.footstepClips = LoadAudioClipSet(
                assetNames,
                "Footstep Metal Running 1_01",
                "Footstep Metal Running 1_02",
                "Footstep Metal Running 1_03",
                "Footstep Metal Running 1_04",
                "Footstep Metal Running 1_05",
                "Footstep Metal Running 1_06",
                "Footstep Metal Running 1_07",
                "Footstep Metal Running 1_08");
            ai.initialAttackClip = LoadAudioClip(assetNames, "Jumpscare_InitialAttack_01");

            if (ai.spotClips.Length != 3 || ai.footstepClips.Length != 8 || ai.initialAttackClip == null)
            {
                Log?.LogWarning(
                    "[DreadweaverAudio] Incomplete bundle audio: " +
                    $"spots={ai.spotClips.Length}/3, footsteps={ai.footstepClips.Length}/8, " +
                    $"initialAttack={(ai.initialAttackClip != null ? 1 : 0)}/1.");
                return;
            }

            Log?.LogInfo("[DreadweaverAudio] Loaded 3 stalking stingers, 8 footsteps, and 1 initial-attack jumpscare.");
        }

        /// <summary>
        /// Missing clips are dropped rather than left as null entries, so the array may be shorter
        /// than the name list.
        /// </summary>
        private static AudioClip[] LoadAudioClipSet(string[] bundleAssets, params string[] clipNames)
        {
            System.Collections.Generic.List<AudioClip> clips = new System.Collections.Generic.List<AudioClip>(clipNames.Length);
            for (int i = 0; i < clipNames.Length; i++)
            {
                AudioClip clip = LoadAudioClip(bundleAssets, clipNames[i]);
                if (clip != null)
                {
                    clips.Add(clip);
                }
            }
            return clips.ToArray();
        }

        /// <summary>
        /// Compares each bundle path's file name, without its extension, to the clip name, ignoring
        /// case. The first match that loads as an AudioClip wins, and a warning is logged when none
        /// does.
        /// </summary>
        private static AudioClip LoadAudioClip(string[] bundleAssets, string clipName)
        {
            for (int i = 0; i < bundleAssets.Length; i++)
            {
                string assetName = bundleAssets[i];
                if (!string.Equals(Path.GetFileNameWithoutExtension(assetName), clipName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AudioClip clip = ModAssets.LoadAsset<AudioClip>(assetName);
                if (clip != null)
                {
                    return clip;
                }
            }

            Log?.LogWarning($"[DreadweaverAudio] Missing AudioClip '{clipName}' in {BundleFilename}.");
            return null;
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only. An existing child is
        /// moved to the given local position, so repeated setup always resets offsets. A new child
        /// keeps its local values because worldPositionStays is false.
        /// </summary>
        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                existing.localPosition = localPosition;
                return existing;
            }

            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        /// <summary>
        /// Derives a fixed id from the MD5 of a constant string: the first four digest bytes are
        /// read as a uint in platform byte order. Every client therefore computes the same
        /// GlobalObjectIdHash for the prefab. It tries a writable property first, then a field or
        /// the auto-property backing field, and logs a warning on any failure.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab)
        {
            try
            {
                NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
                if (networkObject == null)
                {
                    networkObject = prefab.AddComponent<NetworkObject>();
                }

                byte[] bytes = Encoding.UTF8.GetBytes("zenririx.lethalcompany.dreadweaver." + PrefabName);
                uint hash = BitConverter.ToUInt32(MD5.Create().ComputeHash(bytes), 0);

                const BindingFlags fieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags propertyFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo hashProperty = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", propertyFlags);
                if (hashProperty != null && hashProperty.CanWrite)
                {
                    hashProperty.SetValue(networkObject, hash);
                    return;
                }

                FieldInfo hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash", fieldFlags)
                    ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (hashField != null)
                {
                    hashField.SetValue(networkObject, hash);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not assign NetworkObject hash for Dreadweaver: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes each asset name at error level so it appears next to the missing-prefab error.
        /// </summary>
        private static void DumpBundleAssets()
        {
            if (ModAssets == null)
            {
                return;
            }

            foreach (string assetName in ModAssets.GetAllAssetNames())
            {
                Log.LogError($"  - {assetName}");
            }
        }

        /// <summary>
        /// Assigning a tag that is not defined in the project throws, so that exception is
        /// swallowed and the object keeps its current tag.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag)
        {
            try { gameObject.tag = tag; }
            catch { }
        }

        /// <summary>
        /// Looks the name up in the project's layers first and falls back to a fixed number when
        /// the name is not defined. It assigns only results within Unity's 0 to 31 layer range;
        /// anything else is logged and the object's layer is left as it was.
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
            }
            else
            {
                Log?.LogWarning(
                    $"[Dreadweaver] Layer '{layerName}' unresolved; " +
                    $"'{gameObject.name}' stays on layer {gameObject.layer}.");
            }
        }

        /// <summary>
        /// Covers only the two layer names this file uses; any other name returns -1, which
        /// TrySetLayer treats as unresolved.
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
        /// Unlike ActivateRendererHierarchy, calls SetActive on every object up to and including
        /// stopAt, whether or not it is already active.
        /// </summary>
        private static void EnsureHierarchyActive(Transform child, Transform stopAt)
        {
            Transform current = child;
            while (current != null)
            {
                current.gameObject.SetActive(true);
                if (current == stopAt) break;
                current = current.parent;
            }
        }
    }
}
