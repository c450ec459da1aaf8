/*
 * Turns an asset-bundle prefab into a networked, passive, interior-spawning creature and registers
 * it with DawnLib when the plugin wakes. Awake fixes the order. It loads the bundle and prefab,
 * only logs authoring problems, then wires components onto the bundled prefab itself. Next it
 * reads loose audio files from beside the DLL, builds the EnemyType, and finally registers the
 * prefab and enemy definition. The static fields are the shared state between these steps:
 * ModConfig must exist before prefab preparation reads it, and hit clips must be loaded before
 * CreateEnemyType reads the first one. A failed step either returns early or throws into the
 * single catch, so later steps never run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using ObnoTec.Shared;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using Unity.Netcode.Components;
using RalvaVik.AI;

namespace RalvaVik
{
    [BepInPlugin("zenririx.lethalcompany.harmonic", "ZENRIRIX Harmonic", "2.0.1")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bundle file handed to PluginBoot.LoadBundle; LogBundleError also quotes it in every
        /// authoring error.
        /// </summary>
        internal const string BundleFilename = "harmonic.bundle";
        internal const string PrefabName = "Harmonic";
        /// <summary>
        /// Subfolder under "assets" beside the plugin DLL where LoadLooseAudio looks for every
        /// clip.
        /// </summary>
        internal const string AudioFolderName = "Harmonic";
        internal const string DeathEffectName = "DustExplosion";
        /// <summary>
        /// Combined with DawnEnemyKey into the enemy's NamespacedKey; the key alone also becomes
        /// the terminal name keyword.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "harmonic";
        internal const string BestiaryText =
            "Harmonic\n\n" +
            "Danger level: ambient\n\n" +
            "A passive floating organism that wanders facilities while playing warped music. Its alarm call can briefly draw other creatures toward its location.\n\n";

        /// <summary>
        /// Upper bound when clamping the configured music maxDistance; the lower bound is 8 m.
        /// </summary>
        internal const float MusicMaxAudibleDistance = 65f;

        internal const float SfxMaxAudibleDistance = 42f;

        /// <summary>
        /// Cutoff for the low-pass filter put on each created source; 22000 Hz passes almost the
        /// whole audible range, so the filter is present but leaves the sound clear at this value.
        /// </summary>
        internal const float ClearAudioCutoff = 22000f;

        private const string BundleBuilderPath =
            "Assets/ZENRIRIX/Harmonic/Editor/HarmonicAssetBuilder.cs";
        /// <summary>
        /// Layer expected for the scan node when no layer is named "ScanNode"; used only by
        /// validation.
        /// </summary>
        private const int ScanNodeLayerFallback = 22;
        /// <summary>
        /// Wall-clock limit for each blocking audio load, checked while polling.
        /// </summary>
        private const double AudioLoadTimeoutSeconds = 10.0;

        /// <summary>
        /// Shared by the static helpers; every field is set during Awake, and a field stays null if
        /// Awake stops before reaching it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static HarmonicConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static EnemyType EnemyType;
        internal static string AssemblyDirectory;

        void Awake()
        {
            // Assigned outside the try so the catch block can always log.
            Log = Logger;
            try
            {
                PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);
                // Created before prefab preparation because ConfigureAgent, ApplyAudioDistances
                // and CreateEnemyType all read it.
                ModConfig = new HarmonicConfig(Config);
                // LoadLooseAudio builds its audio root from this directory.
                AssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                ModAssets = PluginBoot.LoadBundle(typeof(Plugin).Assembly, BundleFilename, Log);
                // Without a bundle nothing is prepared or registered, and EnemyType stays null.
                if (ModAssets == null)
                {
                    return;
                }

                GameObject bundledPrefab = ModAssets.LoadAsset<GameObject>(PrefabName);
                if (bundledPrefab == null)
                {
                    Log.LogError("Prefab 'Harmonic' not found in harmonic.bundle. Bundle contents:");
                    // Lists what the bundle does contain, so a misnamed prefab can be spotted.
                    PluginBoot.DumpBundleAssets(ModAssets, Log);
                    return;
                }

                // Only logs what the authored prefab lacks; it changes nothing.
                ValidateAuthoredPrefab(bundledPrefab);
                // Edits the bundled prefab asset directly, so every instance spawned from it
                // carries these components.
                HarmonicAI ai = PreparePrefab(bundledPrefab);
                ai.deathEffectPrefab = ModAssets.LoadAsset<GameObject>(DeathEffectName);
                // A missing effect is tolerated; only a warning is logged and boot continues.
                if (ai.deathEffectPrefab == null)
                {
                    Log.LogWarning($"[Harmonic] Death effect '{DeathEffectName}' not found in {BundleFilename}; death pop will hide the creature without particles.");
                }
                // Needs the prepared AI, and must run before CreateEnemyType, which reads
                // hitClips[0].
                LoadLooseAudio(ai);
                // The static must be set before RegisterWithDawn, which passes EnemyType to
                // DefineEnemy.
                EnemyType = CreateEnemyType(bundledPrefab, ai);
                ai.enemyType = EnemyType;
                RegisterWithDawn(bundledPrefab);

                // Disabling does not skip registration: the prefab is still registered for
                // networking, and the weight delegate returns 0 instead.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Harmonic: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Harmonic v2.0.1 loaded. Registered as 'Harmonic'.");
            }
            catch (Exception ex)
            {
                // Any exception ends boot here, leaving whichever statics were already set.
                Log.LogError("[ZENRIRIX Harmonic] Initialization failed: " + ex);
            }
        }

        /// <summary>
        /// The weight delegates read ModConfig each time they are invoked rather than capturing
        /// values now: with Enabled false they give 0 whatever the multiplier; with Enabled true
        /// and a multiplier of 1.5 they give 1.5.
        /// </summary>
        private static void RegisterWithDawn(GameObject prefab)
        {
            HarmonicSpawnWeights spawnWeights = new HarmonicSpawnWeights(
                delegate() { return ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f; },
                delegate() { return ModConfig.MoonWeightOverrides.Value; },
                delegate(string message) { Log.LogWarning(message); });
            // Registered as a network prefab whatever the config says.
            DawnLib.RegisterNetworkPrefab(prefab);
            DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), EnemyType, delegate(EnemyInfoBuilder builder)
            {
                // Defined only for the interior, matching isOutsideEnemy = false in
                // CreateEnemyType.
                builder.DefineInside(delegate(EnemyInfoBuilder.EnemyLocationBuilder location)
                    {
                        location.SetWeights(delegate(WeightTableBuilder<DawnMoonInfo, SpawnWeightContext> table)
                        {
                            table.SetGlobalWeight(spawnWeights);
                        });
                    })
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Passive, Tags.Organic, Tags.Killable });
            });
        }

        /// <summary>
        /// Expected layout is &lt;plugin dir&gt;/assets/Harmonic, holding an "idle music" folder of
        /// mp3 files, hit01–hit03.ogg, alarm.mp3, pop.mp3 and death.wav. Each file is optional: a
        /// missing or failed file is skipped with a warning. The arrays can therefore be shorter or
        /// empty, and the single clips can be null. If the root folder is missing, the method
        /// returns before touching any AI field.
        /// </summary>
        private static void LoadLooseAudio(HarmonicAI ai)
        {
            // If AssemblyDirectory is null the path becomes the relative "assets/Harmonic",
            // resolved against the process working directory.
            string root = Path.Combine(AssemblyDirectory ?? string.Empty, "assets", AudioFolderName);
            if (!Directory.Exists(root))
            {
                Log.LogWarning("[Harmonic] Audio directory not found: " + root);
                return;
            }

            List<AudioClip> music = new List<AudioClip>();
            string musicDir = Path.Combine(root, "idle music");
            if (Directory.Exists(musicDir))
            {
                string[] files = Directory.GetFiles(musicDir, "*.mp3", SearchOption.TopDirectoryOnly);
                // Sorting case-insensitively gives a stable playlist order whatever order the
                // filesystem returns.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    AudioClip clip = LoadAudioClip(files[i]);
                    if (clip != null)
                    {
                        music.Add(clip);
                    }
                }
            }

            List<AudioClip> hits = new List<AudioClip>();
            string[] hitNames = { "hit01.ogg", "hit02.ogg", "hit03.ogg" };
            for (int i = 0; i < hitNames.Length; i++)
            {
                AudioClip clip = LoadAudioClip(Path.Combine(root, hitNames[i]));
                if (clip != null)
                {
                    hits.Add(clip);
                }
            }

            // Arrays keep only the clips that loaded; for example, a missing hit02.ogg yields
            // hitClips = [hit01, hit03], length 2.
            ai.idleMusicClips = music.ToArray();
            ai.alarmClip = LoadAudioClip(Path.Combine(root, "alarm.mp3"));
            ai.deathPopClip = LoadAudioClip(Path.Combine(root, "pop.mp3"));
            ai.deathClip = LoadAudioClip(Path.Combine(root, "death.wav"));
            ai.hitClips = hits.ToArray();
            Log.LogInfo("[Harmonic] Audio loaded. idle=" + ai.idleMusicClips.Length
                + ", alarm=" + (ai.alarmClip != null)
                + ", pop=" + (ai.deathPopClip != null)
                + ", hits=" + ai.hitClips.Length + ".");
        }

        /// <summary>
        /// Loads one clip synchronously by polling a UnityWebRequest with 1 ms sleeps on the
        /// calling thread, so Awake blocks for up to AudioLoadTimeoutSeconds per file. It returns
        /// null for a missing file, a timeout or a failed request.
        /// </summary>
        private static AudioClip LoadAudioClip(string path)
        {
            if (!File.Exists(path))
            {
                Log.LogWarning("[Harmonic] Audio file not found: " + path);
                return null;
            }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                "file:///" + path.Replace('\\', '/'), ResolveAudioType(path)))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                Stopwatch timer = Stopwatch.StartNew();
                while (!operation.isDone)
                {
                    if (timer.Elapsed.TotalSeconds > AudioLoadTimeoutSeconds)
                    {
                        // The request is aborted before giving up, and the using block still
                        // disposes it.
                        request.Abort();
                        Log.LogWarning("[Harmonic] Timed out loading audio " + path + ".");
                        return null;
                    }
                    Thread.Sleep(1);
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("[Harmonic] Failed to load audio " + path + ": " + request.error);
                    return null;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    // The clip is named after the file without its extension, so hit01.ogg becomes
                    // "hit01".
                    clip.name = Path.GetFileNameWithoutExtension(path);
                }
                return clip;
            }
        }

        /// <summary>
        /// Extension matching ignores case, so "POP.MP3" maps to MPEG; any other extension passes
        /// UNKNOWN to the request.
        /// </summary>
        private static AudioType ResolveAudioType(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase))
            {
                return AudioType.MPEG;
            }
            if (string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase))
            {
                return AudioType.WAV;
            }
            if (string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase))
            {
                return AudioType.OGGVORBIS;
            }
            return AudioType.UNKNOWN;
        }

        /// <summary>
        /// Checks the authored prefab and logs every part that is missing or wrong.
        /// </summary>
        private static void ValidateAuthoredPrefab(GameObject prefab)
        {
            if (prefab.transform.Find("VisualRoot") == null)
            {
                LogBundleError("the VisualRoot child is missing, so the hover visual cannot run");
            }

            // The true argument makes every check here include inactive children.
            if (prefab.GetComponentInChildren<Animator>(true) == null)
            {
                LogBundleError("no Animator");
            }

            SkinnedMeshRenderer createdRenderer = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (createdRenderer == null)
            {
                LogBundleError("no SkinnedMeshRenderer");
            }
            else
            {
                Material[] materials = createdRenderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material mat = materials[i];
                    // Each material slot is checked separately, and its index is reported, for a
                    // null material, a null shader, or a shader unsupported on this machine.
                    if (mat == null || mat.shader == null || !mat.shader.isSupported)
                    {
                        LogBundleError("model material slot " + i + " ('"
                            + (mat != null ? mat.name : "null") + "') has no supported shader");
                    }
                }
            }

            ScanNodeProperties scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scanNode == null)
            {
                LogBundleError("no ScanNode with ScanNodeProperties, so the Harmonic cannot be scanned");
            }
            else
            {
                Collider trigger = scanNode.GetComponent<Collider>();
                if (trigger == null || !trigger.isTrigger)
                {
                    LogBundleError("the ScanNode has no trigger collider");
                }

                // NameToLayer returns -1 for an undefined name, and the fallback index is then
                // compared instead.
                int layer = LayerMask.NameToLayer("ScanNode");
                if (layer < 0)
                {
                    layer = ScanNodeLayerFallback;
                }
                if (scanNode.gameObject.layer != layer)
                {
                    LogBundleError("the ScanNode is on layer " + scanNode.gameObject.layer + ", not ScanNode (" + layer + ")");
                }
            }

            if (prefab.GetComponentInChildren<NetworkTransform>(true) != null)
            {
                LogBundleError("the prefab carries a NetworkTransform; remove it in the builder, "
                    + "because EnemyAI already replicates position through serverPosition and two "
                    + "writers jitter clients");
            }
        }

        /// <summary>
        /// Every authoring error names the bundle and the builder script, because validation only
        /// reports problems.
        /// </summary>
        private static void LogBundleError(string problem)
        {
            Log.LogError("[Harmonic] " + BundleFilename + ": " + problem
                + ". Fix it in " + BundleBuilderPath + " and rebuild the bundle; the plugin does not repair authored parts.");
        }

        /// <summary>
        /// Sets the prefab's network hash, identity and scale, and wires the AI, agent,
        /// audio, light, scan node, radar dot and collision.
        /// </summary>
        private static HarmonicAI PreparePrefab(GameObject prefab)
        {
            // A constant string is passed, so the hash input is identical on every machine.
            PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.harmonic." + PrefabName, Log);
            ScanNodeRepair.SetMaxRange(prefab, 15);
            PrefabPrep.TrySetTag(prefab, "Enemy", null);
            PrefabPrep.TrySetLayer(prefab, "Enemies", null);
            // BuildCollision divides its sizes by this same 0.72, so the two values must change
            // together.
            prefab.transform.localScale = Vector3.one * 0.72f;

            HarmonicAI ai = PrefabPrep.GetOrAddComponent<HarmonicAI>(prefab);
            ai.updatePositionThreshold = 0.3f;

            Animator creatureAnimator = prefab.GetComponentInChildren<Animator>(true);
            if (creatureAnimator != null)
            {
                creatureAnimator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                ai.creatureAnimator = creatureAnimator;
            }

            NavMeshAgent agent = PrefabPrep.GetOrAddComponent<NavMeshAgent>(prefab);
            // Agent speed comes from config here, so it is fixed at boot.
            ConfigureAgent(agent);
            ai.agent = agent;

            ai.visualRoot = prefab.transform.Find("VisualRoot");
            // The offset applies only when the child is created; an authored EyeTransform keeps
            // its own position.
            ai.eye = GetOrCreateChild(prefab.transform, "EyeTransform", new Vector3(0f, 0.35f, 0.2f));
            ai.musicSource = GetOrCreateAudioSource(prefab.transform, "HarmonicMusic");
            ai.sfxSource = GetOrCreateAudioSource(prefab.transform, "HarmonicSFX");
            ApplyAudioDistances(ai.musicSource, ai.sfxSource);
            // The base EnemyAI voice and SFX slots share the two sources created above rather than
            // getting their own.
            ai.creatureVoice = ai.musicSource;
            ai.creatureSFX = ai.sfxSource;

            // Must follow the visualRoot assignment, because the light is parented under it when
            // present.
            PrepareSpillLight(prefab, ai);

            PrepareScanNode(prefab);
            RadarDot.AddTo(prefab, Log);

            // Needs ai.visualRoot; without it only the hull is built and the hit trigger is
            // skipped.
            BuildCollision(prefab, ai);
            EnsureBehaviourStates(ai);

            return ai;
        }

        /// <summary>
        /// A soft purple point light of 3 m range and intensity 2, under the visual root when
        /// there is one so it follows the hover.
        /// </summary>
        private static void PrepareSpillLight(GameObject prefab, HarmonicAI ai)
        {
            Transform lightHolder = GetOrCreateChild(ai.visualRoot != null ? ai.visualRoot : prefab.transform, "HarmonicGlowSpill", new Vector3(0f, 0.85f, 0f));
            Light spill = PrefabPrep.GetOrAddComponent<Light>(lightHolder.gameObject);
            spill.type = LightType.Point;
            spill.shadows = LightShadows.None;
            spill.color = new Color(0.55f, 0.24f, 0.96f, 1f);
            spill.range = 3f;
            spill.intensity = 2f;
            spill.enabled = true;

            // HDRP reads its own light data, so the same range and intensity are set again; with
            // LightUnit.Lumen, the 2 means 2 lumens.
            HDAdditionalLightData hdLight = PrefabPrep.GetOrAddComponent<HDAdditionalLightData>(lightHolder.gameObject);
            hdLight.type = HDLightType.Point;
            hdLight.lightUnit = LightUnit.Lumen;
            hdLight.intensity = 2f;
            hdLight.range = 3f;
            hdLight.EnableShadows(false);
            hdLight.affectSpecular = false;
            hdLight.affectsVolumetric = false;

            ai.spillLight = spill;
            ai.spillLightData = hdLight;
        }

        /// <summary>
        /// Configures a ready Harmonic agent in place.
        /// </summary>
        private static void ConfigureAgent(NavMeshAgent agent)
        {
            // A zero or negative configured speed becomes 0.1; for example, -1 gives 0.1.
            agent.speed = Mathf.Max(0.1f, ModConfig.MoveSpeed.Value);
            agent.acceleration = 4.5f;
            agent.angularSpeed = 70f;
            agent.stoppingDistance = 0.55f;
            agent.radius = 0.32f;
            agent.height = 1.25f;
            agent.baseOffset = 0f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 55;
        }

        /// <summary>
        /// Clamps the configured music distance to 65 m and the SFX distance to 42 m.
        /// </summary>
        internal static void ApplyAudioDistances(AudioSource music, AudioSource sfx)
        {
            if (music != null)
            {
                // For example, a configured 100 becomes 65 and a configured 3 becomes 8.
                music.maxDistance = Mathf.Clamp(ModConfig.MusicMaxDistance.Value, 8f, MusicMaxAudibleDistance);
            }
            if (sfx != null)
            {
                sfx.maxDistance = Mathf.Clamp(ModConfig.SfxMaxDistance.Value, 8f, SfxMaxAudibleDistance);
            }
        }

        /// <summary>
        /// Replaces any authored states with three at fixed indices: 0 Roaming, 1 Alarm, 2 Dead.
        /// Reordering them changes which index means which state, and the AI starts in index 0.
        /// </summary>
        private static void EnsureBehaviourStates(HarmonicAI ai)
        {
            ai.enemyBehaviourStates = new EnemyBehaviourState[]
            {
                new EnemyBehaviourState { name = "Roaming" },
                new EnemyBehaviourState { name = "Alarm" },
                new EnemyBehaviourState { name = "Dead" }
            };
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        }

        /// <summary>
        /// Sets the scan node's header and clears its subtext, and makes its rigidbody kinematic.
        /// </summary>
        private static void PrepareScanNode(GameObject prefab)
        {
            ScanNodeProperties scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scanNode == null)
            {
                // Returns silently, since ValidateAuthoredPrefab has already logged a missing scan
                // node.
                return;
            }

            scanNode.headerText = "Harmonic";
            scanNode.subText = string.Empty;

            // A kinematic body without gravity keeps the scan trigger from being moved by physics.
            Rigidbody rb = PrefabPrep.GetOrAddComponent<Rigidbody>(scanNode.gameObject);
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
        }

        /// <summary>
        /// Adds the body capsule and the hit trigger a creature needs to be targetable.
        /// </summary>
        private static void BuildCollision(GameObject prefab, HarmonicAI ai)
        {
            // Sizes are world metres divided by the root scale, so they come out right after the
            // 0.72 scaling: radius 0.32/0.72 ≈ 0.444 and height 1.25/0.72 ≈ 1.736 local, matching
            // the agent's 0.32 m radius and 1.25 m height.
            float rootScale = 0.72f;
            float radius = 0.32f / rootScale,
                height = 1.25f / rootScale;
            Vector3 center = new Vector3(0f, 1.175f / rootScale, 0f);
            CapsuleCollider hull = PrefabPrep.GetOrAddComponent<CapsuleCollider>(prefab);
            hull.isTrigger = false;
            hull.direction = 1;
            hull.center = center;
            hull.radius = radius;
            hull.height = height;
            Rigidbody rootBody = PrefabPrep.GetOrAddComponent<Rigidbody>(prefab);
            rootBody.isKinematic = true;
            rootBody.useGravity = false;
            rootBody.detectCollisions = true;

            // The hit box is the model mesh's bounds seen from the visual root's space, plus a margin.
            Transform visualRootTransform = ai.visualRoot;
            SkinnedMeshRenderer meshRenderer = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (visualRootTransform == null || meshRenderer == null || meshRenderer.sharedMesh == null)
            {
                LogBundleError("there is no VisualRoot or model mesh to size the hit trigger from, so the Harmonic cannot be hit");
                return;
            }
            Bounds meshBounds = meshRenderer.sharedMesh.bounds;
            // Maps mesh-local points into visual-root space, so the box follows the visual root
            // even when the mesh sits deeper in the hierarchy.
            Matrix4x4 meshToRoot = visualRootTransform.worldToLocalMatrix * meshRenderer.transform.localToWorldMatrix;
            Bounds localBox = new Bounds(meshToRoot.MultiplyPoint3x4(meshBounds.center), Vector3.zero);
            // Bits 0, 1 and 2 of the corner index pick the x, y and z sign; for example, corner 5
            // (binary 101) gives (+1, -1, +1).
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                localBox.Encapsulate(meshToRoot.MultiplyPoint3x4(
                    meshBounds.center + Vector3.Scale(meshBounds.extents, sign)));
            }
            // The margin is divided by the root scale in the same way as the hull sizes.
            localBox.Expand(0.12f / rootScale);

            // The pivot sits at the box's bottom centre, and the collider centre is raised by
            // extents.y so the box spans upward from it. An existing Collision child is reused
            // without being moved.
            Transform collisionRoot = GetOrCreateChild(visualRootTransform, "Collision", new Vector3(localBox.center.x, localBox.min.y, localBox.center.z));
            PrefabPrep.TrySetTag(collisionRoot.gameObject, "Enemy", null);
            PrefabPrep.TrySetLayer(collisionRoot.gameObject, "Enemies", null);

            BoxCollider body = PrefabPrep.GetOrAddComponent<BoxCollider>(collisionRoot.gameObject);
            body.isTrigger = true;
            body.center = new Vector3(0f, localBox.extents.y, 0f);
            body.size = localBox.size;

            Rigidbody kinematicBody = PrefabPrep.GetOrAddComponent<Rigidbody>(collisionRoot.gameObject);
            kinematicBody.isKinematic = true;
            kinematicBody.useGravity = false;
            kinematicBody.detectCollisions = true;

            EnemyAICollisionDetect detector = PrefabPrep.GetOrAddComponent<EnemyAICollisionDetect>(collisionRoot.gameObject);
            // Links the trigger to this AI, so hits on the trigger reach the creature.
            detector.mainScript = ai;
            detector.alwaysAllowHitting = true;
            detector.canCollideWithEnemies = true;
            detector.onlyCollideWhenGrounded = false;
        }

        private static EnemyType CreateEnemyType(GameObject prefab, HarmonicAI ai)
        {
            // A fresh EnemyType is created on each boot rather than loaded from the bundle.
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Harmonic";
            type.enemyPrefab = prefab;

            type.PowerLevel = ModConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            // A configured count below 1 is raised to 1.
            type.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            type.EnemySize = EnemySize.Giant;

            type.canDie = true;
            type.canBeStunned = true;
            type.canBeDestroyed = true;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 1f;
            // Not destroyed on death, so the object stays in the scene after the creature dies.
            type.destroyOnDeath = false;
            type.doorSpeedMultiplier = 1f;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.pushPlayerDistance = 0f;
            type.pushPlayerForce = 0f;
            type.normalizedTimeInDayToLeave = 1f;
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Falloff runs linearly from 1 at 0 down to 0 at 1.
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            type.useNumberSpawnedFalloff = true;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.NoLimit;
            // The first loaded hit clip, or null when no hit clip loaded.
            AudioClip dataHit = ai.hitClips != null && ai.hitClips.Length > 0 ? ai.hitClips[0] : null;
            CreatureSfx.Apply(type, ai, dataHit, null, null);
            return type;
        }

        /// <summary>
        /// Default settings apply only to a newly added source; an authored AudioSource keeps its
        /// own values. The low-pass filter is added whenever one is missing.
        /// </summary>
        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName)
        {
            Transform child = GetOrCreateChild(parent, childName, Vector3.zero);
            AudioSource source = child.GetComponent<AudioSource>();
            if (source == null)
            {
                source = child.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 4f;
                source.dopplerLevel = 0f;
                source.spread = 55f;
            }

            if (source.GetComponent<AudioLowPassFilter>() == null)
            {
                AudioLowPassFilter lowPass = source.gameObject.AddComponent<AudioLowPassFilter>();
                lowPass.cutoffFrequency = ClearAudioCutoff;
                lowPass.lowpassResonanceQ = 1f;
            }
            return source;
        }

        /// <summary>
        /// Looks only at direct children of parent by exact name; an existing child is returned
        /// unchanged, and position, rotation and scale are set only on a new one.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                return existing;
            }
            GameObject child = new GameObject(name);
            existing = child.transform;
            existing.SetParent(parent, false);
            existing.localPosition = localPosition;
            existing.localRotation = Quaternion.identity;
            existing.localScale = Vector3.one;
            return existing;
        }
    }
}
