/*
 * Sets up a custom enemy when the plugin loads. Awake runs this assembly's runtime-initialize
 * hooks, reads config, applies Harmony patches and loads an asset bundle from beside the DLL. It
 * then completes the bundled prefab and registers it with DawnLib as an interior spawn with a
 * bestiary entry. ModAssets is the shared state every later loader reads, so the bundle must load
 * before any materials, prefab or clips are touched. A failed load or a missing prefab stops Awake
 * early with nothing registered. Loose audio loads in a coroutine that can finish after the
 * EnemyType is built, so the coroutine re-evaluates the death sound at its end.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using PriveZa.AI;
using PriveZa.AI.Voice;
using ObnoTec.Shared;

namespace PriveZa
{
    /// <summary>
    /// BepInEx entry point. The hard dependency means the loader will not start this plugin without
    /// DawnLib, while the two soft dependencies only affect load order when those plugins are
    /// present.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.poltergeist", "ZENRIRIX Poltergeist", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.interactions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zenririx.upgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// LoadBundle looks for this file in the plugin DLL's own folder.
        /// </summary>
        internal const string BundleFilename = "priveza.bundle";
        /// <summary>
        /// LoadBundlePrefab tries this name first. It is also part of the seed string for the
        /// prefab's network hash, so renaming it changes the ID that every peer must agree on.
        /// </summary>
        internal const string PrefabName = "Poltergeist";
        /// <summary>
        /// The second direct name LoadBundlePrefab tries; its fallback scan also matches it by file
        /// stem.
        /// </summary>
        internal const string AlternatePrefabName = "thc3";
        /// <summary>
        /// Combined with DawnEnemyKey to form the DawnLib registry key; DawnEnemyKey is also used
        /// as the terminal name keyword.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "passenger";
        /// <summary>
        /// Passed to the bestiary node as is, including the two trailing newlines.
        /// </summary>
        internal const string BestiaryText =
            "Passenger\n\nDanger level: high\n\nAn intangible facility resident that ignores walls entirely, drifting through them to reach a worker it has chosen. It does not claw. What it wants is worse: a wounded or unaware worker can be worn like a coat, and will turn on their own crew for as long as the thing keeps its grip. It does not enjoy being shot at, and leaves when it is.\n\n";

        /// <summary>
        /// Set from BepInEx's logger at the very start of Awake.
        /// </summary>
        internal static ManualLogSource Log;
        // Logged once: which layer the scan-node resolution settled on.
        private static bool _loggedScanNodeLayer;
        /// <summary>
        /// Built from BepInEx's config file in Awake. Prefab and enemy setup read agent speed,
        /// power level, max count and spawn weight from it, so it must exist before PreparePrefab
        /// runs.
        /// </summary>
        internal static PoltergeistConfig ModConfig;
        /// <summary>
        /// Read by every loader in this class. It stays null until LoadBundle succeeds, and the
        /// material and audio helpers return nothing while it is null.
        /// </summary>
        internal static AssetBundle ModAssets;
        /// <summary>
        /// Created once in Awake. RefreshDeathFallback later reaches the prefab's AI through it to
        /// rewrite the death sound.
        /// </summary>
        internal static EnemyType PoltergeistEnemyType;
        /// <summary>
        /// These materials are loaded by name in LoadPresentationMaterials and each may stay null.
        /// Only a missing phase or wall-disturbance material is logged as an error.
        /// </summary>
        internal static Material PhaseMaterial;
        internal static Material TransitBodyMaterial;
        internal static Material WallDisturbanceMaterial;
        // Optional: Poltergeist_PhaseDissolve, the cut-away dissolve the vanish plays
        // instead of the alpha fallback. Null on a pre-dissolve bundle.
        internal static Material PhaseDissolveMaterial;

        // Local-possession sound, loaded from a loose ogg file. Null if the file is missing: the loop goes silent.
        internal static AudioClip PossessedLoopClip;

        // Loose-audio folder under assets/.
        internal const string LooseAudioFolderName = "Poltergeist";
        /// <summary>
        /// Cached result of ResolveDiegeticMaster. It stays null until the game's sound manager
        /// exposes a Master group.
        /// </summary>
        private static AudioMixerGroup _diegeticMaster;
        /// <summary>
        /// Makes InitializeNetcodeRPCs scan the assembly once per process, even if Awake runs
        /// again.
        /// </summary>
        private static bool _netcodeInitialized;

        private void Awake()
        {
            Log = Logger;
            try
            {
                // Runs first, ahead of config, Harmony patching and prefab setup.
                InitializeNetcodeRPCs();
                ModConfig = new PoltergeistConfig(Config);
                Harmony harmony = new Harmony("zenririx.lethalcompany.poltergeist");
                // Applies every patch class in this assembly in one pass. The Dissonance encoder
                // patch is installed separately, on the same Harmony instance, through TryInstall.
                harmony.PatchAll(typeof(Plugin).Assembly);
                PossessedVoiceSender.ResetSession();
                Patches.DissonanceEncoderPatch.TryInstall(harmony);
                // A missing or unreadable bundle ends setup here. LoadBundle has already logged
                // why, and nothing is registered.
                if (!LoadBundle()) { return; }

                PassengerVictimClipLayer.ResolveFromBundle(ModAssets);
                // Subscribes the possession scene handler to PoltergeistAI's static
                // PossessionImpact event.
                PoltergeistAI.PossessionImpact += PassengerPossessionScene.OnPossessionImpact;
                LoadPresentationMaterials();
                // The coroutine runs on this plugin behaviour and can still be loading after the
                // enemy type below is created, which is why it ends by calling
                // RefreshDeathFallback.
                StartCoroutine(LoadLoosePossessionAudio());
                GameObject prefab = LoadBundlePrefab();
                if (prefab == null)
                {
                    Log.LogError($"Prefab '{PrefabName}' not found in {BundleFilename}.");
                    // Writes every asset path in the bundle to the error log so the mismatched
                    // name can be spotted.
                    DumpBundleAssets();
                    return;
                }

                // Completes the prefab (network ID, components, renderers, materials, states, scan
                // node, colliders) before the EnemyType captures it.
                PreparePrefab(prefab);
                PoltergeistEnemyType = CreateEnemyType(prefab);
                PoltergeistAI py = prefab.GetComponent<PoltergeistAI>();
                if (py != null)
                {
                    // Links the prefab's AI back to the EnemyType it belongs to.
                    py.enemyType = PoltergeistEnemyType;
                }

                // Passed as delegates, so PoltergeistSpawnWeights reads current config values each
                // time it calls them instead of values frozen here. The first delegate yields 0
                // whenever Enabled is off.
                PoltergeistSpawnWeights spawnWeights = new PoltergeistSpawnWeights(
                    () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                    () => ModConfig.MoonWeightOverrides.Value, message => Log.LogWarning(message));
                // The network prefab is registered whatever the Enabled setting is.
                DawnLib.RegisterNetworkPrefab(prefab);
                // Defines the enemy as an inside spawn under namespace:key, together with its
                // bestiary node, terminal keyword and tags.
                DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), PoltergeistEnemyType, builder => builder
                    .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Organic, Tags.Biped, Tags.Killable, Tags.Medium }));
                // Only an info line; registration above has already happened.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Poltergeist: registered network prefab; spawning disabled by config.");
                }
                Log.LogInfo("ZENRIRIX Poltergeist v2.0.0 loaded. Registered as 'Passenger'.");
            }
            catch (System.Exception ex)
            {
                // Any exception during setup lands here and is logged with its stack trace. Setup
                // steps completed before the throw are left in place.
                Log.LogError($"[ZENRIRIX Poltergeist] Initialization failed: {ex}");
            }
        }

        /// <summary>
        /// Finds every static method in this assembly marked with RuntimeInitializeOnLoadMethod and
        /// invokes it by reflection, one type at a time.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized) { return; }
            _netcodeInitialized = true;
            foreach (System.Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly makes each method be seen only on the type that declares it.
                    methods = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // A type whose methods cannot be listed is skipped, and the scan carries on
                    // with the next type.
                    continue;
                }
                foreach (MethodInfo method in methods)
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) { continue; }
                    try
                    {
                        // The call passes no instance and no arguments, so only parameterless
                        // static methods succeed. A failing method is logged, and the scan
                        // continues.
                        method.Invoke(null, null);
                    }
                    catch (System.Exception ex)
                    {
                        Log?.LogWarning($"[NetcodeInit] {t.Name}.{method.Name} failed: {ex.Message}");
                    }
                }
            }
        }

        private static bool LoadBundle()
        {
            // The bundle is expected in the same folder as the plugin DLL.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(root))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }
            string bundlePath = Path.Combine(root, BundleFilename);
            if (!File.Exists(bundlePath))
            {
                Log.LogError($"Missing asset bundle: {bundlePath}");
                return false;
            }
            // ModAssets takes the raw result, so it stays null when loading fails.
            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                Log.LogError($"AssetBundle.LoadFromFile returned null for {bundlePath}.");
                return false;
            }
            return true;
        }

        // Loads the possession loop and the loose Passenger cue takes from disk, then
        // re-wires the death fallback once the takes have resolved.
        private IEnumerator LoadLoosePossessionAudio()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A null assembly directory falls back to an empty string, which makes audioDir the
            // relative path assets/Poltergeist.
            string audioDir = Path.Combine(assemblyDir ?? string.Empty, "assets", LooseAudioFolderName);
            if (Directory.Exists(audioDir))
            {
                yield return LoadLooseClip(Path.Combine(audioDir, "plt_possession_loop_01.ogg"), clip => PossessedLoopClip = clip);
                Log.LogInfo($"[PoltergeistAudio] Local possession loop loaded: {PossessedLoopClip != null}.");
            }
            else
            {
                Log.LogWarning($"[PoltergeistAudio] Loose audio folder not found: {audioDir}. The local possession loop will be silent and the loose Passenger cues have no takes.");
            }
            // PassengerLooseCues.Load runs whether or not the folder exists.
            yield return PassengerLooseCues.Load(audioDir);
            // Runs only after the loose cue pool has loaded, so VanishDeathFallback can see
            // whether any death takes arrived.
            RefreshDeathFallback();
        }

        /// <summary>
        /// Coroutine that reads one audio file through UnityWebRequest. It calls onLoaded only on
        /// success; every failure path exits without calling back, so the caller's target keeps its
        /// previous value.
        /// </summary>
        internal static IEnumerator LoadLooseClip(string path, System.Action<AudioClip> onLoaded)
        {
            if (!File.Exists(path))
            {
                Log.LogWarning($"[PoltergeistAudio] Audio file not found: {path}");
                yield break;
            }
            string url = "file:///" + path.Replace('\\', '/');
            string extension = Path.GetExtension(path);
            AudioType audioType;
            // The extension picks the decoder, and the match ignores case, so .OGG also works.
            // Anything other than ogg, wav or mp3 is refused.
            if (string.Equals(extension, ".ogg", System.StringComparison.OrdinalIgnoreCase)) { audioType = AudioType.OGGVORBIS; }
            else if (string.Equals(extension, ".wav", System.StringComparison.OrdinalIgnoreCase)) { audioType = AudioType.WAV; }
            else if (string.Equals(extension, ".mp3", System.StringComparison.OrdinalIgnoreCase)) { audioType = AudioType.MPEG; }
            else
            {
                Log.LogWarning($"[PoltergeistAudio] Unsupported audio extension '{extension}', not loaded: {path}");
                yield break;
            }
            // The using block disposes the request on every exit, including the early yield
            // breaks.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning($"[PoltergeistAudio] Failed to load {path}: {request.error}");
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null) { yield break; }
                // Names the clip after the file stem; for example, plt_possession_loop_01.
                clip.name = Path.GetFileNameWithoutExtension(path);
                onLoaded(clip);
            }
        }

        private static GameObject LoadBundlePrefab()
        {
            // The two direct lookups cover bundles that store assets under these plain names. The
            // scan below catches bundles that store full paths, so a path ending in
            // poltergeist.prefab or thc3.prefab is still found by its stem, ignoring case.
            GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabName) ?? ModAssets.LoadAsset<GameObject>(AlternatePrefabName);
            if (prefab != null) { return prefab; }

            string[] names = ModAssets.GetAllAssetNames();
            for (int i = 0; i < names.Length; i++)
            {
                string assetName = names[i];
                // Backslashes are turned into slashes first, so the stem is split out the same way
                // whichever separator the path uses.
                string stem = Path.GetFileNameWithoutExtension(assetName.Replace('\\', '/'));
                if (string.Equals(stem, PrefabName, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(stem, AlternatePrefabName, System.StringComparison.OrdinalIgnoreCase))
                {
                    prefab = ModAssets.LoadAsset<GameObject>(assetName);
                    if (prefab != null) { return prefab; }
                }
            }

            return null;
        }

        /// <summary>
        /// Every material here is optional. A missing one is only logged: at error level for the
        /// phase and wall materials, and at info level for the dissolve.
        /// </summary>
        private static void LoadPresentationMaterials()
        {
            PhaseMaterial = LoadBundleMaterial("Poltergeist_Phase");
            TransitBodyMaterial = LoadBundleMaterial("PassengerTransitBody");
            WallDisturbanceMaterial = LoadBundleMaterial("PassengerWallDisturbance");
            PhaseDissolveMaterial = LoadBundleMaterial("Poltergeist_PhaseDissolve");
            if (PhaseMaterial == null) { Log?.LogError("[PoltergeistMaterial] Poltergeist_Phase is missing from the bundle: phasing and the death fade lose their translucency."); }
            if (WallDisturbanceMaterial == null) { Log?.LogError("[PoltergeistMaterial] PassengerWallDisturbance is missing: install the matching wall-combat-v3 bundle."); }
            if (PhaseDissolveMaterial == null) { Log?.LogInfo("[Passenger] Bundle has no Poltergeist_PhaseDissolve; the vanish uses the alpha fallback."); }
        }

        /// <summary>
        /// Three passes, each looser than the last: exact asset name, then a case-insensitive match
        /// on Material.name, then the first material whose name contains the requested text. For
        /// example, if no material named exactly Poltergeist_Phase exists, the third pass accepts
        /// Poltergeist_PhaseDissolve because it contains that text.
        /// </summary>
        private static Material LoadBundleMaterial(string materialName)
        {
            if (ModAssets == null) { return null; }
            Material material = ModAssets.LoadAsset<Material>(materialName);
            if (material != null) { return material; }
            // LoadAllAssets loads every material in the bundle, so this path is only taken after
            // the direct lookup fails.
            Material[] all = ModAssets.LoadAllAssets<Material>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && string.Equals(all[i].name, materialName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return all[i];
                }
            }
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name.IndexOf(materialName, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return all[i];
                }
            }
            return null;
        }

        // Phase highlight color (#6FA8FF), with a fixed fallback if it cannot be parsed.
        internal static Color ResolvePhaseLightColor()
        {
            // Returned only if parsing fails. Its channels sit close to the hex value: 0x6F is
            // 111/255 ≈ 0.44 and 0xA8 is 168/255 ≈ 0.66.
            Color fallback = new Color(0.44f, 0.66f, 1f, 1f);
            string value = "#6FA8FF";
            if (string.IsNullOrWhiteSpace(value)) { return fallback; }
            if (!ColorUtility.TryParseHtmlString(value.Trim(), out Color color)) { return fallback; }
            return color;
        }

        /// <summary>
        /// Turns the bundled prefab into a working enemy in place. It changes the loaded asset
        /// itself, so every spawned copy inherits these changes.
        /// </summary>
        private static void PreparePrefab(GameObject prefab)
        {
            // The hash step runs first and adds a NetworkObject if none exists, so the later
            // NetworkObject check only matters if that step threw.
            AssignUniqueNetworkHash(prefab);
            prefab.SetActive(true);
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");
            // Clamping the literal 1 always yields a uniform scale of 1.
            prefab.transform.localScale = Vector3.one * Mathf.Clamp(1f, 0.5f, 2.5f);

            PoltergeistAI ai = prefab.GetComponent<PoltergeistAI>();
            if (ai == null)
            {
                ai = prefab.AddComponent<PoltergeistAI>();
            }
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                prefab.AddComponent<NetworkObject>();
            }
            foreach (NetworkTransform networkTransform in prefab.GetComponents<NetworkTransform>())
            {
                // Each NetworkTransform is removed outright. This needs DestroyImmediate with
                // allowDestroyingAssets because the target is a prefab asset, not a scene
                // instance.
                Object.DestroyImmediate(networkTransform, allowDestroyingAssets: true);
            }

            // Looks for the Animator on the root first, then in children, including inactive ones.
            Animator animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Root motion is off so animation clips cannot move the body. AlwaysAnimate keeps
                // the animator running while off-screen.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                ai.creatureAnimator = animator;
            }
            else
            {
                Log.LogWarning("[Poltergeist] Prefab has no Animator.");
            }

            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                agent = prefab.AddComponent<NavMeshAgent>();
            }
            // ConfigureAgent sets the agent values, taking speed from config.
            ConfigureAgent(agent);
            ai.agent = agent;

            // The creature sound sources are child objects, created if missing, with a minimum
            // distance of 3 and maximum distances of 38 and 44.
            ai.creatureSFX = FindOrCreateAudioSource(prefab.transform, "CreatureSFX", 38f);
            ai.creatureVoice = FindOrCreateAudioSource(prefab.transform, "CreatureVoice", 44f);
            // FindOrCreateChild also resets an existing child's local position, so these offsets
            // replace whatever the bundle authored.
            ai.eye = FindOrCreateChild(prefab.transform, "EyeTransform", new Vector3(0f, 1.7f, 0.4f));
            ai.attackOrigin = FindOrCreateChild(prefab.transform, "AttackOrigin", new Vector3(0f, 1.15f, 0.85f));
            // Needs ModAssets loaded. It also records bundle coverage for hurt and death clips,
            // which the loose cue system reads.
            AssignPoltergeistAudio(ai);

            if (ai.GetComponent<PassengerCueAudio>() == null)
            {
                ai.gameObject.AddComponent<PassengerCueAudio>();
            }

            // Renderers are enabled first and their materials repaired next, then the
            // non-rendering parts follow. Helper objects named ScanNode, Collision or MapDot are
            // left out of the two renderer passes.
            EnsureRenderers(prefab, ai);
            RepairBrokenMaterials(prefab);
            EnsureBehaviourStates(ai);
            EnsureScanNode(prefab);
            EnsureCollision(prefab, ai);
        }

        private static void ConfigureAgent(NavMeshAgent agent)
        {
            // The radius of 0.55 and height of 2.1 below match the root capsule set in
            // EnsureCollision. updateRotation is off, so the agent moves the body without turning
            // it.
            agent.speed = ModConfig.RoamSpeed.Value;
            agent.angularSpeed = 380f;
            agent.acceleration = 16f;
            agent.stoppingDistance = 0.12f;
            agent.radius = 0.55f;
            agent.height = 2.1f;
            agent.baseOffset = 0f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.updateRotation = false;
            agent.areaMask = NavMesh.AllAreas;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 34;
        }

        /// <summary>
        /// Stores every renderer on the AI, helpers included. It then forces each non-helper
        /// renderer and its parents to be active, visible, and casting and receiving shadows.
        /// </summary>
        private static void EnsureRenderers(GameObject prefab, EnemyAI ai)
        {
            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            MeshRenderer[] meshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            ai.skinnedMeshRenderers = skinned;
            ai.meshRenderers = meshes;
            // One fixed box, 5.5 × 4.5 × 5.5 and centred 1.1 up, is used as the local bounds of
            // every skinned renderer.
            Bounds bounds = new Bounds(Vector3.up * 1.1f, new Vector3(5.5f, 4.5f, 5.5f));

            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer renderer = skinned[i];
                if (renderer == null || IsRuntimeHelperRenderer(renderer)) { continue; }
                ActivateRendererHierarchy(prefab.transform, renderer.transform);
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                // Keeps skinning updated even while the renderer is outside the view.
                renderer.updateWhenOffscreen = true;
                renderer.localBounds = bounds;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }

            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer renderer = meshes[i];
                if (renderer == null || IsRuntimeHelperRenderer(renderer)) { continue; }
                ActivateRendererHierarchy(prefab.transform, renderer.transform);
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }

            Log?.LogInfo($"[PoltergeistRenderer] Prepared {skinned.Length} skinned renderer(s), {meshes.Length} mesh renderer(s).");
        }

        // Materials that lost their shader during bundling render with the error shader. Rebind any
        // such material to a known-good shader, then copy over its textures and make it double-sided.
        private static void RepairBrokenMaterials(GameObject prefab)
        {
            // Walks every renderer, inactive ones included, and replaces each broken material slot
            // with a rebuilt copy. Slots that cannot be rebuilt are left as they are.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            int rebuilt = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || IsRuntimeHelperRenderer(renderer)) { continue; }
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) { continue; }
                bool changed = false;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (!IsMaterialBroken(materials[m])) { continue; }
                    Material repaired = RebuildMaterial(materials[m]);
                    if (repaired == null) { continue; }
                    materials[m] = repaired;
                    changed = true;
                    rebuilt++;
                }
                // The array returned by sharedMaterials is a copy, so the changes only take effect
                // when it is assigned back.
                if (changed) { renderer.sharedMaterials = materials; }
            }
            if (rebuilt > 0) { Log?.LogWarning($"[PoltergeistMaterial] Rebuilt {rebuilt} material(s) that lost their shader during bundling."); }
            else { Log?.LogInfo($"[PoltergeistMaterial] All bundled materials kept their shader; no repair needed."); }
        }

        /// <summary>
        /// A null slot counts as not broken, so empty slots are left alone. A missing shader, or
        /// any shader name containing InternalError, counts as broken.
        /// </summary>
        private static bool IsMaterialBroken(Material material)
        {
            if (material == null) { return false; }
            if (material.shader == null) { return true; }
            return material.shader.name.IndexOf("InternalError", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   material.shader.name.IndexOf("Hidden/InternalError", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Material RebuildMaterial(Material source)
        {
            // The first shader found wins, in order from the two HDRP names to URP and then the
            // built-in Standard. If none is found, the broken material is left in place.
            Shader shader = Shader.Find("HDRP/Lit") ??
                            Shader.Find("High Definition Render Pipeline/Lit") ??
                            Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard");
            if (shader == null)
            {
                Log?.LogError("[PoltergeistMaterial] No usable shader found in the game; cannot repair materials.");
                return null;
            }

            // For example, a source named Body becomes Body_Runtime; a null source gives
            // Poltergeist_Runtime.
            Material material = new Material(shader) { name = (source != null ? source.name : "Poltergeist") + "_Runtime" };
            CopyTexture(source, material, "_BaseColorMap", "_MainTex");
            CopyTexture(source, material, "_NormalMap", "_BumpMap");
            CopyTexture(source, material, "_MaskMap", "_MetallicGlossMap");
            CopyTexture(source, material, "_EmissiveColorMap", "_EmissionMap");
            // These helpers skip any property the chosen shader lacks, so one list of settings
            // serves every pipeline.
            SetMaterialColor(material, "_BaseColor", Color.white);
            SetMaterialColor(material, "_Color", Color.white);
            // Opaque surface with alpha clipping at 0.5 and culling off, so the mesh renders
            // cut-out and from both sides.
            SetMaterialFloat(material, "_SurfaceType", 0f);
            SetMaterialFloat(material, "_AlphaCutoffEnable", 1f);
            SetMaterialFloat(material, "_AlphaCutoff", 0.5f);
            SetMaterialFloat(material, "_Cutoff", 0.5f);
            material.EnableKeyword("_ALPHATEST_ON");
            SetMaterialFloat(material, "_DoubleSidedEnable", 1f);
            SetMaterialFloat(material, "_CullMode", 0f);
            SetMaterialFloat(material, "_CullModeForward", 0f);
            material.EnableKeyword("_DOUBLESIDED_ON");
            material.doubleSidedGI = true;
            // Both names are checked because the chosen shader may have only one of them, and
            // CopyTexture fills whichever it has.
            if (material.GetTexture("_NormalMap") != null || material.GetTexture("_BumpMap") != null)
            {
                material.EnableKeyword("_NORMALMAP");
            }
            return material;
        }

        /// <summary>
        /// Reads the HDRP property first and falls back to the built-in name. The texture is then
        /// written to both names wherever the destination has them.
        /// </summary>
        private static void CopyTexture(Material source, Material destination, string hdrpProperty, string standardProperty)
        {
            if (source == null) { return; }
            Texture texture = GetTextureIfPresent(source, hdrpProperty) ?? GetTextureIfPresent(source, standardProperty);
            if (texture == null) { return; }
            if (destination.HasProperty(hdrpProperty)) { destination.SetTexture(hdrpProperty, texture); }
            if (destination.HasProperty(standardProperty)) { destination.SetTexture(standardProperty, texture); }
        }

        private static Texture GetTextureIfPresent(Material material, string property)
        {
            if (material == null || !material.HasProperty(property)) { return null; }
            return material.GetTexture(property);
        }
        private static void SetMaterialColor(Material material, string property, Color value)
        {
            if (material != null && material.HasProperty(property)) { material.SetColor(property, value); }
        }
        private static void SetMaterialFloat(Material material, string property, float value)
        {
            if (material != null && material.HasProperty(property)) { material.SetFloat(property, value); }
        }

        /// <summary>
        /// Walks from the renderer up to and including the prefab root, switching on any object
        /// that is off. Stopping at the root keeps it from touching anything above the prefab.
        /// </summary>
        private static void ActivateRendererHierarchy(Transform prefabRoot, Transform rendererTransform)
        {
            Transform current = rendererTransform;
            while (current != null)
            {
                if (!current.gameObject.activeSelf) { current.gameObject.SetActive(true); }
                if (current == prefabRoot) { break; }
                current = current.parent;
            }
        }

        /// <summary>
        /// True when the renderer or any of its ancestors has ScanNode, Collision or MapDot in its
        /// name, ignoring case. The walk does not stop at the prefab root.
        /// </summary>
        private static bool IsRuntimeHelperRenderer(Renderer renderer)
        {
            Transform current = renderer != null ? renderer.transform : null;
            while (current != null)
            {
                // Replaces a null name with an empty string so IndexOf always has a string to
                // search.
                string name = current.name ?? string.Empty;
                if (name.IndexOf("ScanNode", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Collision", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("MapDot", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// The array is indexed by the numeric value of PoltergeistAI.State, so its order must
        /// follow that enum. The two Retired entries occupy the slots between Phasing and
        /// Possessing.
        /// </summary>
        private static void EnsureBehaviourStates(PoltergeistAI ai)
        {
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Roaming) },
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Stalking) },
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Phasing) },
                new EnemyBehaviourState { name = "Retired" },
                new EnemyBehaviourState { name = "Retired" },
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Possessing) },
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Fleeing) },
                new EnemyBehaviourState { name = nameof(PoltergeistAI.State.Dead) }
            };
            // The enemy starts in Roaming, with current and previous state set to the same value.
            ai.currentBehaviourStateIndex = (int)PoltergeistAI.State.Roaming;
            ai.previousBehaviourStateIndex = (int)PoltergeistAI.State.Roaming;
            ai.currentBehaviourState = ai.enemyBehaviourStates[(int)PoltergeistAI.State.Roaming];
        }

        /// <summary>
        /// Keeps one ScanNodeProperties and retires the rest. It then configures that node's
        /// object, trigger box and scan fields.
        /// </summary>
        internal static void EnsureScanNode(GameObject prefab)
        {
            // Prefer a node with an authored scan ID, then one with the canonical name.
            ScanNodeProperties scanNode = null;
            ScanNodeProperties[] existingNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < existingNodes.Length; i++)
            {
                ScanNodeProperties candidate = existingNodes[i];
                bool candidateAuthored = candidate.creatureScanID >= 0;
                bool heldAuthored = scanNode != null && scanNode.creatureScanID >= 0;
                bool candidateCanonicalName = string.Equals(candidate.gameObject.name, "ScanNode", System.StringComparison.Ordinal);
                bool heldCanonicalName = scanNode != null && string.Equals(scanNode.gameObject.name, "ScanNode", System.StringComparison.Ordinal);
                // Example: while the held node is unauthored and named ScanNode, a later candidate
                // with creatureScanID 5 named Node replaces it, because being authored outranks
                // the name. Between two nodes that are both authored or both unauthored, the
                // canonical name decides; otherwise the first one found is kept.
                if (scanNode == null ||
                    (candidateAuthored && !heldAuthored) ||
                    (candidateAuthored == heldAuthored && candidateCanonicalName && !heldCanonicalName))
                {
                    scanNode = candidate;
                }
            }
            if (existingNodes.Length > 1)
            {
                Log?.LogWarning($"[Poltergeist] Found {existingNodes.Length} scan nodes; retiring every duplicate.");
            }
            for (int i = 0; i < existingNodes.Length; i++)
            {
                if (existingNodes[i] != scanNode)
                {
                    RetireExtraScanNode(existingNodes[i], scanNode, prefab);
                }
            }

            // If no node exists, a ScanNode child at 1.3 up is found or created, and its component
            // is added further down.
            Transform scanTransform = scanNode != null ? scanNode.transform : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 1.3f, 0f));
            scanTransform.gameObject.name = "ScanNode";
            TrySetTag(scanTransform.gameObject, "DoNotSet");
            // If the layer name is undefined, ResolveLayerFallback supplies a fixed index.
            TrySetLayer(scanTransform.gameObject, "ScanNode");
            EnsureHierarchyActive(scanTransform, prefab.transform);
            scanTransform.gameObject.SetActive(true);
            // The layer report is written only on the first call in the process.
            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log?.LogInfo($"[Poltergeist] Scan node layer resolved to {scanTransform.gameObject.layer} " +
                    $"(NameToLayer(\"ScanNode\")={LayerMask.NameToLayer("ScanNode")}, fallback 22); " +
                    $"active={scanTransform.gameObject.activeInHierarchy}.");
            }

            BoxCollider scanCollider = scanTransform.GetComponent<BoxCollider>();
            if (scanCollider == null)
            {
                scanCollider = scanTransform.gameObject.AddComponent<BoxCollider>();
            }
            scanCollider.enabled = true;
            scanCollider.isTrigger = true;
            scanCollider.center = Vector3.zero;
            // Trigger box of 1.5 × 2.1 × 1.2, centred on the node.
            scanCollider.size = new Vector3(1.5f, 2.1f, 1.2f);

            bool createdScanNode = scanNode == null;
            if (createdScanNode)
            {
                scanNode = scanTransform.gameObject.AddComponent<ScanNodeProperties>();
            }
            // createdScanNode tells RepairScanNode whether the fields are fresh defaults or
            // authored values.
            PassengerContract.RepairScanNode(
                createdScanNode,
                ref scanNode.headerText,
                ref scanNode.subText,
                ref scanNode.maxRange,
                ref scanNode.minRange);
            // Line of sight and node type are set on every call, overriding any authored values.
            scanNode.requiresLineOfSight = true;
            scanNode.nodeType = 1;
        }

        private static void RetireExtraScanNode(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root)
        {
            if (extra == null) { return; }
            // When the stray sits on the root, or on the same object as the kept node, only the
            // component is removed, because destroying the object would remove the prefab or the
            // kept node.
            if (extra.gameObject == root || (preferred != null && extra.gameObject == preferred.gameObject))
            {
                // A valid scene means a live instance, which uses deferred Destroy. A prefab asset
                // has no scene and needs DestroyImmediate with allowDestroyingAssets.
                if (root.scene.IsValid()) { Object.Destroy(extra); }
                else { Object.DestroyImmediate(extra, allowDestroyingAssets: true); }
                return;
            }

            GameObject strayObject = extra.gameObject;
            // Deactivating the object and disabling its colliders takes effect at once, which
            // covers the rest of the frame before a deferred Destroy runs.
            strayObject.SetActive(false);
            Collider[] strayColliders = strayObject.GetComponents<Collider>();
            for (int i = 0; i < strayColliders.Length; i++)
            {
                strayColliders[i].enabled = false;
            }
            if (root.scene.IsValid()) { Object.Destroy(strayObject); }
            else { Object.DestroyImmediate(strayObject, allowDestroyingAssets: true); }
        }

        /// <summary>
        /// Sets up two colliders: a solid capsule on the root sized like the agent, and a trigger
        /// box on a Collision child that reports hits to the AI through EnemyAICollisionDetect.
        /// </summary>
        private static void EnsureCollision(GameObject prefab, PoltergeistAI ai)
        {
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>() ?? prefab.AddComponent<CapsuleCollider>();
            capsule.isTrigger = false;
            // Direction 1 is the Y axis. The centre of 1.05 is half the 2.1 height, so the
            // capsule's bottom sits at the root's origin.
            capsule.direction = 1;
            capsule.center = new Vector3(0f, 1.05f, 0f);
            capsule.radius = 0.55f;
            capsule.height = 2.1f;

            Transform collisionTransform = FindOrCreateChild(prefab.transform, "Collision", new Vector3(0f, 1f, 0f));
            TrySetTag(collisionTransform.gameObject, "Enemy");
            TrySetLayer(collisionTransform.gameObject, "Enemies");

            BoxCollider box = collisionTransform.GetComponent<BoxCollider>() ?? collisionTransform.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = Vector3.zero;
            box.size = new Vector3(1.5f, 2f, 1.4f);

            Rigidbody body = collisionTransform.GetComponent<Rigidbody>() ?? collisionTransform.gameObject.AddComponent<Rigidbody>();
            // A kinematic, gravity-free body lets the trigger register contacts without physics
            // moving the child.
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;

            EnemyAICollisionDetect detect = collisionTransform.GetComponent<EnemyAICollisionDetect>() ?? collisionTransform.gameObject.AddComponent<EnemyAICollisionDetect>();
            // Routes detected hits to this AI.
            detect.mainScript = ai;
            detect.alwaysAllowHitting = true;
            detect.canCollideWithEnemies = true;
            detect.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// Builds the EnemyType in memory from config values and fixed settings; nothing here
        /// touches a scene.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Passenger";
            type.enemyPrefab = prefab;
            type.PowerLevel = ModConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            type.MaxCount = ModConfig.MaxCount.Value;
            type.canDie = true;
            type.canBeStunned = true;
            type.canBeDestroyed = true;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 1f;
            type.destroyOnDeath = false;
            type.doorSpeedMultiplier = 1f;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.normalizedTimeInDayToLeave = 1f;
            // A flat value of 1 across the whole 0–1 range.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Falls from 1 down to 0.35 across the curve; for example, it is 0.675 at 0.5.
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.35f);
            type.useNumberSpawnedFalloff = true;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.MediumSpaces;
            PoltergeistAI ai = prefab.GetComponent<PoltergeistAI>();
            // The death fallback passed here is computed before the loose takes are known, and
            // RefreshDeathFallback evaluates it again later.
            CreatureSfx.Apply(type, ai, null, null, VanishDeathFallback(ai));
            return type;
        }

        // Only while both loose death takes are missing.
        private static AudioClip VanishDeathFallback(PoltergeistAI ai)
        {
            // Returns null when there is no AI, when the bundle supplied plt_death_01, or when at
            // least one loose death take is pooled. Otherwise it returns the vanish clip, which
            // may itself be null.
            if (ai == null || ai.deathClip != null || PassengerLooseCues.Pool(PassengerCue.Death).Length > 0) { return null; }
            return ai.vanishClip;
        }

        // Re-wires the death fallback once the loose takes resolve (resolve runs after prefab build).
        private static void RefreshDeathFallback()
        {
            // Reaches the AI through the shared EnemyType. If Awake stopped before building that
            // type, nothing happens.
            EnemyType type = PoltergeistEnemyType;
            PoltergeistAI ai = type != null && type.enemyPrefab != null ? type.enemyPrefab.GetComponent<PoltergeistAI>() : null;
            if (ai == null) { return; }
            AudioClip fallback = VanishDeathFallback(ai);
            // A null fallback is replaced by CreatureSfx.Silent, so this never leaves deathSFX
            // null.
            AudioClip death = fallback != null ? fallback : CreatureSfx.Silent;
            // Logs only when the value actually changes. The type and the AI always get the same
            // clip.
            if (type.deathSFX != death)
            {
                Log.LogInfo("[PoltergeistAudio] Loose death takes play the death wail; the vanish fallback is off.");
            }
            type.deathSFX = death;
            ai.dieSFX = death;
        }

        /// <summary>
        /// Reuses the named child and its AudioSource if present, so preparing the prefab again
        /// does not stack sources.
        /// </summary>
        private static AudioSource FindOrCreateAudioSource(Transform parent, string childName, float maxDistance)
        {
            Transform child = FindOrCreateChild(parent, childName, Vector3.zero);
            AudioSource source = child.GetComponent<AudioSource>() ?? child.gameObject.AddComponent<AudioSource>();
            ConfigureWorldAudioSource(source, 3f, maxDistance);
            return source;
        }

        /// <summary>
        /// Full 3D placement through reverb zones, plus an OccludeAudio component with reverb on,
        /// added if absent.
        /// </summary>
        internal static void ConfigureWorldAudioSource(AudioSource source, float minDistance, float maxDistance)
        {
            if (source == null) { return; }
            ApplyWorldPlacement(source, 1f, minDistance, maxDistance);
            source.reverbZoneMix = 1f;
            source.bypassReverbZones = false;

            // Occlusion through walls, with reverb.
            OccludeAudio occlude = source.GetComponent<OccludeAudio>();
            if (occlude == null) { occlude = source.gameObject.AddComponent<OccludeAudio>(); }
            occlude.useReverb = true;
        }

        // Dry placement: no reverb, no occlusion, no filters.
        internal static void ConfigureWorldAudioSourceDry(AudioSource source, float minDistance, float maxDistance)
        {
            if (source == null) { return; }
            ApplyWorldPlacement(source, 1f, minDistance, maxDistance);
            source.dopplerLevel = 0f; // slow aerial drift should not warp by pitch
            source.reverbZoneMix = 0f;
            source.bypassReverbZones = true;
            // Any occlusion or filter components already present are switched off rather than
            // removed, and none are added.
            OccludeAudio occlude = source.GetComponent<OccludeAudio>();
            if (occlude != null) { occlude.useReverb = false; occlude.enabled = false; }
            AudioLowPassFilter lowPass = source.GetComponent<AudioLowPassFilter>();
            if (lowPass != null) { lowPass.enabled = false; }
            AudioReverbFilter reverb = source.GetComponent<AudioReverbFilter>();
            if (reverb != null) { reverb.enabled = false; }
        }

        private static void ApplyWorldPlacement(AudioSource source, float spatialBlend, float minDistance, float maxDistance)
        {
            source.playOnAwake = false;
            source.spatialBlend = spatialBlend;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // The minimum is at least 0.1 and the maximum at least the minimum; for example, a
            // minimum of 3 and maximum of 2 gives 3 and 3. The mixer group is set only when it
            // resolves; otherwise the output is left as it was.
            source.minDistance = Mathf.Max(0.1f, minDistance);
            source.maxDistance = Mathf.Max(source.minDistance, maxDistance);
            AudioMixerGroup mixer = ResolveDiegeticMaster();
            if (mixer != null) { source.outputAudioMixerGroup = mixer; }
        }

        // Flat non-positional mix routed through the game's diegetic Master group. If the game's
        // mixer cannot be resolved yet, the source stays on Unity's default output.
        internal static void ConfigureLocalAudioSource(AudioSource source)
        {
            if (source == null) { return; }
            source.playOnAwake = false;
            // A spatialBlend of 0 makes the source fully 2D, so rolloff and distance settings have
            // no audible effect.
            source.spatialBlend = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.reverbZoneMix = 0f;
            source.bypassReverbZones = true;
            AudioMixerGroup mixer = ResolveDiegeticMaster();
            if (mixer != null) { source.outputAudioMixerGroup = mixer; }
        }

        // "Master" group under the game's diegetic mixer. Cached on success only.
        private static AudioMixerGroup ResolveDiegeticMaster()
        {
            if (_diegeticMaster != null) { return _diegeticMaster; }
            SoundManager manager = SoundManager.Instance;
            if (manager == null || manager.diageticMixer == null) { return null; }
            // FindMatchingGroups can return several groups; the first one is used.
            AudioMixerGroup[] groups = manager.diageticMixer.FindMatchingGroups("Master");
            if (groups != null && groups.Length > 0) { _diegeticMaster = groups[0]; }
            return _diegeticMaster;
        }

        // Loads the authored world clips from the bundle.
        private static void AssignPoltergeistAudio(PoltergeistAI ai)
        {
            if (ai == null || ModAssets == null) { return; }
            // Each clip is matched by file stem against every asset path in the bundle.
            string[] assets = ModAssets.GetAllAssetNames();
            ai.attackWhooshClips = LoadAudioClipSet(assets, "plt_attack_swipe_01");
            AudioClip[] emerge = LoadAudioClipSet(assets, "plt_emerge_01");
            ai.emergenceClip = emerge.Length > 0 ? emerge[0] : null;
            AudioClip[] vanish = LoadAudioClipSet(assets, "plt_vanish_01");
            ai.vanishClip = vanish.Length > 0 ? vanish[0] : null;
            // Hurt and death use the non-warning overload. Their absence is recorded as bundle
            // coverage for the loose cue system instead.
            ai.hurtClips = LoadAudioClipSet(assets, false, "plt_hurt_01", "plt_hurt_02");
            AudioClip[] death = LoadAudioClipSet(assets, false, "plt_death_01");
            ai.deathClip = death.Length > 0 ? death[0] : null;
            PassengerLooseCues.RecordBundleCoverage(PassengerCue.Hurt, ai.hurtClips.Length > 0);
            PassengerLooseCues.RecordBundleCoverage(PassengerCue.Death, ai.deathClip != null);
            // This array always has two slots, either of which may be null. Only the non-null
            // entries are counted.
            ai.throwWhooshClips = new[] { LoadAudioClip(assets, "plt_throw_whoosh_01"), LoadAudioClip(assets, "plt_throw_whoosh_02") };
            int throwWhoosh = 0;
            for (int i = 0; i < ai.throwWhooshClips.Length; i++)
            {
                if (ai.throwWhooshClips[i] != null) { throwWhoosh++; }
            }
            if (throwWhoosh == 0)
            {
                Log.LogWarning("[PoltergeistAudio] Throw whoosh plt_throw_whoosh_01/02 missing from priveza.bundle: the scrap throw is silent at release.");
            }
            // For example, with every clip present the total is 1 + 1 + 1 + 2 + 1 + 2 = 8.
            int count = ai.attackWhooshClips.Length + emerge.Length + vanish.Length +
                        ai.hurtClips.Length + death.Length + throwWhoosh;
            Log?.LogInfo($"[PoltergeistAudio] Loaded {count} authored world clip(s) from {BundleFilename}.");
        }

        /// <summary>
        /// The warning variant, used for the attack, emerge and vanish clips.
        /// </summary>
        private static AudioClip[] LoadAudioClipSet(string[] bundleAssets, params string[] clipNames)
        {
            return LoadAudioClipSet(bundleAssets, true, clipNames);
        }

        /// <summary>
        /// Keeps only the clips that loaded, so the result can be shorter than clipNames, and is
        /// empty when none are found.
        /// </summary>
        private static AudioClip[] LoadAudioClipSet(string[] bundleAssets, bool warnMissing, params string[] clipNames)
        {
            System.Collections.Generic.List<AudioClip> loaded = new System.Collections.Generic.List<AudioClip>(clipNames.Length);
            for (int i = 0; i < clipNames.Length; i++)
            {
                AudioClip clip = LoadAudioClip(bundleAssets, clipNames[i]);
                if (clip != null) { loaded.Add(clip); }
                else if (warnMissing) { Log?.LogWarning($"[PoltergeistAudio] Clip {clipNames[i]} missing from {BundleFilename}."); }
            }
            return loaded.ToArray();
        }

        /// <summary>
        /// Linear scan of the asset paths. The first path whose stem matches, ignoring case, and
        /// that loads as an AudioClip wins, so a same-named non-audio asset is passed over.
        /// </summary>
        private static AudioClip LoadAudioClip(string[] bundleAssets, string clipName)
        {
            for (int i = 0; i < bundleAssets.Length; i++)
            {
                string assetName = bundleAssets[i];
                if (!string.Equals(Path.GetFileNameWithoutExtension(assetName), clipName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                AudioClip clip = ModAssets.LoadAsset<AudioClip>(assetName);
                if (clip != null)
                {
                    return clip;
                }
            }
            return null;
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only. An existing child keeps
        /// its components but has its position overwritten.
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
            // worldPositionStays is false, so the new child's position is set relative to the
            // parent.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        /// <summary>
        /// Gives the NetworkObject a deterministic GlobalObjectIdHash, so every peer running this
        /// plugin derives the same ID for the prefab.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab)
        {
            try
            {
                var no = prefab.GetComponent<NetworkObject>();
                if (no == null)
                {
                    no = prefab.AddComponent<NetworkObject>();
                }
                // Takes the MD5 of the plugin ID, a dot and PrefabName in UTF-8, and reads the
                // first four digest bytes as a uint through BitConverter.
                var hash = System.BitConverter.ToUInt32(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("zenririx.lethalcompany.poltergeist" + "." + PrefabName)), 0);
                // Reflection tries a writable property first, then a field with that name, then
                // the backing field of an auto-property.
                var prop = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (prop != null && prop.CanWrite) { prop.SetValue(no, hash); return; }
                var field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                            typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) { field.SetValue(no, hash); }
            }
            catch (System.Exception ex)
            {
                // A failure is only a warning; the prefab keeps whatever hash it already had.
                Log.LogWarning($"Could not assign NetworkObject hash for Poltergeist: {ex.Message}");
            }
        }

        /// <summary>
        /// Called only after the prefab lookup fails. It lists each asset name at error level so
        /// the list appears next to that error.
        /// </summary>
        private static void DumpBundleAssets()
        {
            if (ModAssets == null) { return; }
            string[] names = ModAssets.GetAllAssetNames();
            for (int i = 0; i < names.Length; i++)
            {
                Log.LogError("  - " + names[i]);
            }
        }

        private static void TrySetTag(GameObject gameObject, string tag)
        {
            // Unity throws when a tag is not defined in the tag list. That exception is swallowed
            // and the object keeps its current tag.
            try { gameObject.tag = tag; }
            catch { }
        }

        private static void TrySetLayer(GameObject gameObject, string layerName)
        {
            if (gameObject == null) { return; }
            // NameToLayer returns -1 for an unknown name. The fallback then supplies fixed indices
            // for ScanNode and Enemies; any other unknown name leaves the layer untouched and logs
            // a warning.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0) { layer = ResolveLayerFallback(layerName); }
            if (layer >= 0 && layer <= 31) { gameObject.layer = layer; return; }
            Log?.LogWarning($"[Poltergeist] Layer '{layerName}' unresolved; '{gameObject.name}' stays on layer {gameObject.layer}.");
        }

        /// <summary>
        /// Covers only the two layer names this file assigns and returns -1 for every other name.
        /// </summary>
        private static int ResolveLayerFallback(string layerName)
        {
            if (string.Equals(layerName, "ScanNode", System.StringComparison.OrdinalIgnoreCase)) { return 22; }
            if (string.Equals(layerName, "Enemies", System.StringComparison.OrdinalIgnoreCase)) { return 19; }
            return -1;
        }

        /// <summary>
        /// Unlike ActivateRendererHierarchy, this calls SetActive on every step whatever the
        /// current state. If stopAt is not an ancestor, the walk continues up to the topmost
        /// parent.
        /// </summary>
        private static void EnsureHierarchyActive(Transform child, Transform stopAt)
        {
            Transform current = child;
            while (current != null)
            {
                current.gameObject.SetActive(true);
                if (current == stopAt) { break; }
                current = current.parent;
            }
        }
    }
}
