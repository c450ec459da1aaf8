/*
 * Loads the creature's asset bundle when the BepInEx plugin wakes, then turns the authored prefab
 * into a network-ready enemy and registers it for spawning through DawnLib. Awake drives one fixed
 * sequence: netcode hooks, configuration, bundle, prefab validation, prefab preparation, loose
 * audio, enemy type creation and Dawn registration. Each later step reads state an earlier step
 * left in the static fields (Log, ModConfig, AssemblyDirectory, ModAssets, EnemyType), so the
 * order matters. The second half holds helpers that rebuild particle materials at runtime, and
 * other code can call them through RepairParticleRenderers. That path keeps a per-material cache
 * and a shared fallback material and dust texture in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using RalvaVik.AI;
using ObnoTec.Shared;

namespace RalvaVik;

[BepInPlugin("zenririx.lethalcompany.harmonic", "ZENRIRIX Harmonic", "2.0.0")]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Looked up in the plugin's own directory, not in a subfolder; LoadBundle fails if the file is
    /// absent.
    /// </summary>
    internal const string BundleFilename = "harmonic.bundle";
    internal const string PrefabName = "Harmonic";
    internal const string DeathEffectName = "DustExplosion";
    internal const string AudioFolderName = "Harmonic";

    internal const string DawnNamespace = "zenririx_monsters";
    internal const string DawnEnemyKey = "harmonic";
    internal const string BestiaryText = "Harmonic\n\nDanger level: ambient\n\nA passive floating organism that wanders facilities while playing warped music. Its alarm call can briefly draw other creatures toward its location.\n\n";

    /// <summary>
    /// Upper bound for the configured music range; ApplyAudioDistances clamps the config value into
    /// 8 to 65.
    /// </summary>
    internal const float MusicMaxAudibleDistance = 65f;
    internal const float SfxMaxAudibleDistance = 42f;
    /// <summary>
    /// Starting cutoff for every low-pass filter added in GetOrCreateAudioSource.
    /// </summary>
    internal const float ClearAudioCutoff = 22000f;

    /// <summary>
    /// Only appears in LogBundleError messages, to point at where authored parts of the prefab are
    /// built; nothing here reads that file.
    /// </summary>
    private const string BundleBuilderPath = "Assets/ZENRIRIX/Harmonic/Editor/HarmonicAssetBuilder.cs";

    /// <summary>
    /// Used when the project defines no layer named ScanNode, both when checking the scan node and
    /// in ResolveLayerFallback.
    /// </summary>
    private const int ScanNodeLayerFallback = 22;
    /// <summary>
    /// Upper limit for the blocking wait in LoadAudioClip; a clip that takes longer is aborted and
    /// left null.
    /// </summary>
    private const double AudioLoadTimeoutSeconds = 10.0;

    internal static ManualLogSource Log;
    internal static HarmonicConfig ModConfig;
    internal static AssetBundle ModAssets;
    internal static EnemyType EnemyType;
    internal static string AssemblyDirectory;
    /// <summary>
    /// Guards InitializeNetcodeRPCs so the reflected initializers run at most once even if Awake
    /// runs again.
    /// </summary>
    private static bool _netcodeInitialized;
    /// <summary>
    /// Shared replacement used for every null material slot, created on first need in
    /// GetOrCreateRuntimeParticleMaterial.
    /// </summary>
    private static Material _fallbackParticleMaterial;
    private static Texture2D _runtimeParticleTexture;
    /// <summary>
    /// Tint written into every runtime particle material by ApplyParticleColor.
    /// </summary>
    private static readonly Color RuntimeParticleDustColor = new(0.52f, 0.50f, 0.46f, 0.72f);
    /// <summary>
    /// Maps each source material to the replacement built for it, so renderers that share a
    /// material also share one replacement.
    /// </summary>
    private static readonly Dictionary<Material, Material> RuntimeParticleMaterials = [];
    private void Awake()
    {
        // Set first because every later step, including the netcode initializer warnings, logs
        // through this static.
        Log = Logger;

        try
        {
            // Runs before anything else in the assembly touches networking, so the reflected
            // initializers are in place before the prefab gets its NetworkObject.
            InitializeNetcodeRPCs();
            ModConfig = new HarmonicConfig(Config);
            // LoadBundle and LoadLooseAudio both build paths from this directory, so it must be
            // set before either runs.
            AssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!LoadBundle())
            {
                // LoadBundle has already logged why; the plugin stays loaded but registers
                // nothing.
                return;
            }

            GameObject prefab = ModAssets.LoadAsset<GameObject>(PrefabName);
            if (prefab == null)
            {
                Log.LogError($"Prefab '{PrefabName}' not found in {BundleFilename}. Bundle contents:");
                DumpBundleAssets();
                return;
            }

            GameObject deathEffect = ModAssets.LoadAsset<GameObject>(DeathEffectName);
            if (deathEffect == null)
            {
                Log.LogWarning($"[Harmonic] Death effect '{DeathEffectName}' not found in {BundleFilename}; death pop will hide the creature without particles.");
            }

            // Only logs problems; preparation below continues even if the authored prefab fails
            // every check.
            ValidateAuthoredPrefab(prefab);
            HarmonicAI ai = PreparePrefab(prefab, deathEffect);
            // Must come before CreateEnemyType, which reads the first loaded hit clip from the AI
            // component.
            LoadLooseAudio(ai);
            EnemyType = CreateEnemyType(prefab, ai);
            ai.enemyType = EnemyType;
            // Registration happens even when spawning is disabled; the disabled state only drives
            // the spawn weight to zero.
            RegisterWithDawn(prefab);
            if (!ModConfig.Enabled.Value)
            {
                Log.LogInfo("ZENRIRIX Harmonic: registered network prefab; spawning disabled by config.");
            }
            Log.LogInfo($"ZENRIRIX Harmonic v2.0.0 loaded. Registered as '{PrefabName}'.");
        }
        catch (Exception exception)
        {
            // Any exception stops the sequence where it was thrown, so later statics such as
            // EnemyType may stay null.
            Log.LogError($"[ZENRIRIX Harmonic] Initialization failed: {exception}");
        }
    }

    private static void RegisterWithDawn(GameObject prefab)
    {
        // The lambdas read the configuration each time they are invoked rather than once here;
        // while Enabled is false the weight factor is 0, so the enemy stays registered but gets no
        // spawn weight.
        HarmonicSpawnWeights spawnWeights = new(
            () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
            () => ModConfig.MoonWeightOverrides.Value,
            message => Log.LogWarning(message));

        DawnLib.RegisterNetworkPrefab(prefab);
        // Defines the enemy for interior spawning only, with one global weight source, a bestiary
        // entry and a name keyword that both use DawnEnemyKey.
        DawnLib.DefineEnemy(
            NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
            EnemyType,
            builder => builder
                .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                .CreateBestiaryNode(BestiaryText)
                .CreateNameKeyword(DawnEnemyKey)
                .AddTags(Tags.Passive, Tags.Organic, Tags.Killable));
    }

    /// <summary>
    /// Scans every type in this assembly and invokes each static method marked with
    /// RuntimeInitializeOnLoadMethod, since it calls them by reflection here instead of relying on
    /// Unity to run them.
    /// </summary>
    private static void InitializeNetcodeRPCs()
    {
        if (_netcodeInitialized) return;
        _netcodeInitialized = true;
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            MethodInfo[] methods;
            // Types whose methods cannot be listed are skipped rather than aborting the scan.
            try { methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly); }
            catch { continue; }
            foreach (var method in methods)
            {
                // DeclaredOnly plus the attribute check means only methods declared on each type
                // and carrying the attribute are invoked; inherited ones are reached through their
                // own declaring type.
                if (method.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                // A failing initializer only logs a warning, and the loop continues with the
                // remaining methods.
                try { method.Invoke(null, null); }
                catch (Exception ex) { Log?.LogWarning($"[NetcodeInit] {type.Name}.{method.Name} failed: {ex.Message}"); }
            }
        }
    }


    /// <summary>
    /// Returns true only when the bundle file exists next to the assembly and Unity loads it; each
    /// failure path logs its own reason and leaves ModAssets unchanged or null.
    /// </summary>
    private static bool LoadBundle()
    {
        if (string.IsNullOrEmpty(AssemblyDirectory))
        {
            Log.LogError("Could not resolve plugin assembly directory.");
            return false;
        }

        string bundlePath = Path.Combine(AssemblyDirectory, BundleFilename);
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
    /// Reads audio from assets/Harmonic beside the assembly and assigns it to the AI component.
    /// Files that are missing or fail to load are skipped for the arrays and left null for the
    /// single clips, so the AI must cope with empty arrays and null clips.
    /// </summary>
    private static void LoadLooseAudio(HarmonicAI ai)
    {
        // If AssemblyDirectory is null the empty string makes this a relative path, which then
        // usually fails the Directory.Exists check.
        string audioFolder = Path.Combine(
            AssemblyDirectory ?? string.Empty,
            "assets",
            AudioFolderName);
        if (!Directory.Exists(audioFolder))
        {
            Log.LogWarning($"[Harmonic] Audio directory not found: {audioFolder}");
            return;
        }

        List<AudioClip> idleClips = [];
        string idleMusicFolder = Path.Combine(audioFolder, "idle music");
        if (Directory.Exists(idleMusicFolder))
        {
            string[] files = Directory.GetFiles(idleMusicFolder, "*.mp3", SearchOption.TopDirectoryOnly);
            // Case-insensitive ordinal sorting fixes the order of idle tracks across file systems,
            // so index N names the same clip on every machine with the same files.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                AudioClip clip = LoadAudioClip(file);
                if (clip != null) idleClips.Add(clip);
            }
        }

        List<AudioClip> hitClips = [];
        // Only these three names are tried, in this order; for example, with hit02.wav absent the
        // array holds the clips from hit01 and hit03 at indices 0 and 1.
        foreach (string fileName in new[] { "hit01.wav", "hit02.wav", "hit03.wav" })
        {
            AudioClip clip = LoadAudioClip(Path.Combine(audioFolder, fileName));
            if (clip != null) hitClips.Add(clip);
        }

        ai.idleMusicClips = [.. idleClips];
        ai.alarmClip = LoadAudioClip(Path.Combine(audioFolder, "alarm.mp3"));
        ai.deathClip = LoadAudioClip(Path.Combine(audioFolder, "death.wav"));
        ai.deathPopClip = LoadAudioClip(Path.Combine(audioFolder, "pop.mp3"));
        ai.hitClips = [.. hitClips];
        Log.LogInfo($"[Harmonic] Audio loaded. idle={ai.idleMusicClips.Length}, alarm={ai.alarmClip != null}, death={ai.deathClip != null}, pop={ai.deathPopClip != null}, hits={ai.hitClips.Length}.");
    }

    /// <summary>
    /// Loads a clip synchronously by starting a UnityWebRequest on a file URL and polling it until
    /// it finishes, with a ten-second cap. It returns null for a missing file, a timeout or a
    /// failed request.
    /// </summary>
    private static AudioClip LoadAudioClip(string path)
    {
        if (!File.Exists(path))
        {
            Log.LogWarning($"[Harmonic] Audio file not found: {path}");
            return null;
        }

        string url = "file:///" + path.Replace('\\', '/');
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
            url,
            ResolveAudioType(path));
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();
        Stopwatch timeout = Stopwatch.StartNew();
        // Busy-waits on the calling thread, sleeping 1 ms per pass, so Awake does not return until
        // each clip is loaded or timed out.
        while (!operation.isDone)
        {
            if (timeout.Elapsed.TotalSeconds > AudioLoadTimeoutSeconds)
            {
                // Aborting before returning stops the transfer; the using declaration then
                // disposes the request.
                request.Abort();
                Log.LogWarning($"[Harmonic] Timed out loading audio {path}.");
                return null;
            }

            Thread.Sleep(1);
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogWarning($"[Harmonic] Failed to load audio {path}: {request.error}");
            return null;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip != null)
        {
            // Naming the clip after its file, without extension, makes the counts and names in
            // logs traceable to files.
            clip.name = Path.GetFileNameWithoutExtension(path);
        }
        return clip;
    }

    /// <summary>
    /// Picks the decoder from the extension alone, case-insensitively; any extension other than mp3
    /// or wav gives UNKNOWN and is left to Unity to handle.
    /// </summary>
    private static AudioType ResolveAudioType(string path)
    {
        string extension = Path.GetExtension(path);
        if (string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return AudioType.MPEG;
        }
        return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)
            ? AudioType.WAV
            : AudioType.UNKNOWN;
    }

    /// <summary>
    /// Checks the authored prefab against what the later preparation and the AI rely on, and logs
    /// one error per problem found. It changes nothing on the prefab.
    /// </summary>
    private static void ValidateAuthoredPrefab(GameObject prefab)
    {
        if (prefab.transform.Find("VisualRoot") == null)
        {
            LogBundleError("the VisualRoot child is missing, so the hover visual cannot run");
        }

        if (prefab.GetComponentInChildren<Animator>(true) == null)
        {
            LogBundleError("no Animator");
        }

        SkinnedMeshRenderer visual = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (visual == null)
        {
            LogBundleError("no SkinnedMeshRenderer");
        }
        else
        {
            Material[] materials = visual.sharedMaterials;
            // Every material slot is checked, so a mesh with three slots and one broken shader
            // logs exactly one error naming that slot's index.
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || material.shader == null || !material.shader.isSupported)
                {
                    LogBundleError($"model material slot {i} ('{(material != null ? material.name : "null")}') has no supported shader");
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
            Collider scanCollider = scanNode.GetComponent<Collider>();
            if (scanCollider == null || !scanCollider.isTrigger)
            {
                LogBundleError("the ScanNode has no trigger collider");
            }

            // The expected layer comes from the project's layer names, falling back to
            // ScanNodeLayerFallback when ScanNode is not defined.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer < 0)
            {
                scanLayer = ScanNodeLayerFallback;
            }
            if (scanNode.gameObject.layer != scanLayer)
            {
                LogBundleError($"the ScanNode is on layer {scanNode.gameObject.layer}, not ScanNode ({scanLayer})");
            }
        }

        // Only reports the component; it stays on the prefab.
        if (prefab.GetComponentInChildren<NetworkTransform>(true) != null)
        {
            LogBundleError("the prefab carries a NetworkTransform; remove it in the builder, because EnemyAI already replicates position through serverPosition and two writers jitter clients");
        }
    }

    private static void LogBundleError(string problem)
    {
        Log.LogError($"[Harmonic] {BundleFilename}: {problem}. Fix it in {BundleBuilderPath} and rebuild the bundle; the plugin does not repair authored parts.");
    }

    /// <summary>
    /// Configures the prefab in place and returns its AI component with agent, animator, audio,
    /// scan node, collision and behaviour states wired up. Runs once per load on the bundle asset
    /// itself, so every spawned instance inherits these settings.
    /// </summary>
    private static HarmonicAI PreparePrefab(GameObject prefab, GameObject deathEffect)
    {
        // Gives the NetworkObject a hash derived only from a fixed string, so every machine
        // computes the same id for this prefab.
        AssignUniqueNetworkHash(prefab, "Harmonic");
        TrySetTag(prefab, "Enemy");
        TrySetLayer(prefab, "Enemies");

        // BuildCollision divides its sizes by this same 0.72; changing one without the other would
        // make the colliders the wrong size.
        prefab.transform.localScale = Vector3.one * 0.72f;
        HarmonicAI ai = GetOrAddComponent<HarmonicAI>(prefab);
        // Passed through to the base enemy class unchanged; its meaning is defined there.
        ai.updatePositionThreshold = 0.30f;

        Animator animator = prefab.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            // CullUpdateTransforms leaves the animator running off-screen but skips writing
            // transforms while the creature is not visible.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            ai.creatureAnimator = animator;
        }

        NavMeshAgent agent = GetOrAddComponent<NavMeshAgent>(prefab);
        ConfigureAgent(agent);
        ai.agent = agent;

        // Transform.Find returns null when VisualRoot is absent; BuildCollision then logs an error
        // and skips the hit trigger.
        ai.visualRoot = prefab.transform.Find("VisualRoot");
        // Created only if missing; an authored EyeTransform child keeps its own position.
        ai.eye = GetOrCreateChild(prefab.transform, "EyeTransform", new Vector3(0f, 0.35f, 0.2f));
        ai.musicSource = GetOrCreateAudioSource(prefab.transform, "HarmonicMusic");
        ai.sfxSource = GetOrCreateAudioSource(prefab.transform, "HarmonicSFX");
        ApplyAudioDistances(ai.musicSource, ai.sfxSource);
        // The base enemy fields point at the same two sources, so base-class audio and the
        // creature's own music and effects share these two emitters.
        ai.creatureVoice = ai.musicSource;
        ai.creatureSFX = ai.sfxSource;
        ai.deathEffectPrefab = deathEffect;

        PrepareScanNode(prefab);
        BuildCollision(prefab, ai);
        // Runs last so the returned component always carries a valid current state.
        EnsureBehaviourStates(ai);
        return ai;
    }

    private static void ConfigureAgent(NavMeshAgent agent)
    {
        // Speed is floored at 0.1, so a config value of 0 or below still lets the agent move
        // slowly instead of freezing.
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
    /// Clamps configured ranges to 8 up to the per-type maximum, for example music 100 becomes 65
    /// and sfx 3 becomes 8. Null sources are skipped, and the method is internal so other code can
    /// reapply it.
    /// </summary>
    internal static void ApplyAudioDistances(AudioSource music, AudioSource sfx)
    {
        if (music != null)
        {
            music.maxDistance = Mathf.Clamp(ModConfig.MusicMaxDistance.Value, 8f, MusicMaxAudibleDistance);
        }

        if (sfx != null)
        {
            sfx.maxDistance = Mathf.Clamp(ModConfig.SfxMaxDistance.Value, 8f, SfxMaxAudibleDistance);
        }
    }

    /// <summary>
    /// Replaces any authored states with exactly three, whose order must match the
    /// HarmonicBehaviourState values because the indices below cast that enum to int.
    /// </summary>
    private static void EnsureBehaviourStates(HarmonicAI ai)
    {
        ai.enemyBehaviourStates =
        [
            new EnemyBehaviourState { name = nameof(HarmonicBehaviourState.Roaming) },
            new EnemyBehaviourState { name = nameof(HarmonicBehaviourState.Alarm) },
            new EnemyBehaviourState { name = nameof(HarmonicBehaviourState.Dead) },
        ];
        ai.currentBehaviourStateIndex = (int)HarmonicBehaviourState.Roaming;
        ai.previousBehaviourStateIndex = (int)HarmonicBehaviourState.Roaming;
        ai.currentBehaviourState = ai.enemyBehaviourStates[(int)HarmonicBehaviourState.Roaming];
    }

    /// <summary>
    /// Does nothing when no ScanNodeProperties exists; ValidateAuthoredPrefab has already logged
    /// that case.
    /// </summary>
    private static void PrepareScanNode(GameObject prefab)
    {
        ScanNodeProperties scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
        if (scanNode == null)
        {
            return;
        }

        scanNode.headerText = "Harmonic";
        scanNode.subText = string.Empty;

        // A kinematic, gravity-free body lets the scan trigger take part in trigger detection
        // without physics moving it.
        Rigidbody rigidbody = GetOrAddComponent<Rigidbody>(scanNode.gameObject);
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        rigidbody.detectCollisions = true;
    }

    /// <summary>
    /// Adds a solid capsule matching the nav agent and a larger trigger box fitted to the mesh,
    /// which carries the component that reports hits to the AI. Reads ai.visualRoot, so
    /// PreparePrefab must set it first.
    /// </summary>
    private static void BuildCollision(GameObject prefab, HarmonicAI ai)
    {
        float prefabScale = 0.72f;
        // Sizes are given in the prefab's local space, so dividing by the 0.72 scale restores
        // world sizes: radius 0.32/0.72 ≈ 0.444 local becomes 0.32 in the world, and height
        // 1.25/0.72 ≈ 1.736 becomes 1.25.
        float agentRadius = 0.32f / prefabScale;
        float agentHeight = 1.25f / prefabScale;
        // The local center y of 1.175/0.72 ≈ 1.632 places the capsule 1.175 world units up.
        Vector3 collisionCenter = new Vector3(0f, 1.175f / prefabScale, 0f);

        CapsuleCollider body = GetOrAddComponent<CapsuleCollider>(prefab);
        body.isTrigger = false;
        // Direction 1 aligns the capsule with the local Y axis.
        body.direction = 1;
        body.center = collisionCenter;
        body.radius = agentRadius;
        body.height = agentHeight;

        Rigidbody bodyRigidbody = GetOrAddComponent<Rigidbody>(prefab);
        bodyRigidbody.isKinematic = true;
        bodyRigidbody.useGravity = false;
        bodyRigidbody.detectCollisions = true;

        Transform visualRoot = ai.visualRoot;
        SkinnedMeshRenderer visual = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // Without a mesh or root there is nothing to measure, so only the solid capsule is built
        // and the creature cannot take hits.
        if (visualRoot == null || visual == null || visual.sharedMesh == null)
        {
            LogBundleError("there is no VisualRoot or model mesh to size the hit trigger from, so the Harmonic cannot be hit");
            return;
        }

        Bounds meshBounds = visual.sharedMesh.bounds;
        // Maps mesh-local points into VisualRoot space, so the box fits the mesh even when the
        // mesh transform is offset, rotated or scaled under the root.
        Matrix4x4 toVisualRoot = visualRoot.worldToLocalMatrix * visual.transform.localToWorldMatrix;
        // Starts as a zero-size box at the transformed center, so the Encapsulate calls grow it to
        // exactly the transformed corners.
        Bounds meshInVisualSpace = new Bounds(toVisualRoot.MultiplyPoint3x4(meshBounds.center), Vector3.zero);
        // Each of the eight bit patterns picks a sign per axis; for example i = 5 has bits 1 and 4
        // set and gives corner (+1, -1, +1).
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(
                (i & 1) == 0 ? -1f : 1f,
                (i & 2) == 0 ? -1f : 1f,
                (i & 4) == 0 ? -1f : 1f);
            meshInVisualSpace.Encapsulate(toVisualRoot.MultiplyPoint3x4(
                meshBounds.center + Vector3.Scale(meshBounds.extents, corner)));
        }

        // Bounds.Expand grows the total size by this amount, about 0.167 local units, so each face
        // moves out by half that, about 0.06 world units after the 0.72 scale.
        meshInVisualSpace.Expand(0.12f / prefabScale);

        // The child sits at the box's bottom center and the collider center is raised by the half
        // height below, so the box's lower face lines up with the mesh's lowest point. An existing
        // Collision child is reused without being moved.
        Transform collisionRoot = GetOrCreateChild(
            visualRoot,
            "Collision",
            new Vector3(meshInVisualSpace.center.x, meshInVisualSpace.min.y, meshInVisualSpace.center.z));
        TrySetTag(collisionRoot.gameObject, "Enemy");
        TrySetLayer(collisionRoot.gameObject, "Enemies");

        BoxCollider collider = GetOrAddComponent<BoxCollider>(collisionRoot.gameObject);
        collider.isTrigger = true;
        collider.center = new Vector3(0f, meshInVisualSpace.extents.y, 0f);
        collider.size = meshInVisualSpace.size;

        // A kinematic body on the trigger lets it report overlaps while it moves with the animated
        // visual root.
        Rigidbody triggerRigidbody = GetOrAddComponent<Rigidbody>(collisionRoot.gameObject);
        triggerRigidbody.isKinematic = true;
        triggerRigidbody.useGravity = false;
        triggerRigidbody.detectCollisions = true;

        EnemyAICollisionDetect detect = GetOrAddComponent<EnemyAICollisionDetect>(collisionRoot.gameObject);
        detect.mainScript = ai;
        detect.alwaysAllowHitting = true;
        detect.canCollideWithEnemies = true;
        detect.onlyCollideWhenGrounded = false;
    }

    /// <summary>
    /// Builds the EnemyType in memory from config and fixed values, and passes the first loaded hit
    /// clip, or null when none loaded, to CreatureSfx as the spotted sound.
    /// </summary>
    private static EnemyType CreateEnemyType(GameObject prefab, HarmonicAI ai)
    {
        EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = PrefabName;
        enemyType.enemyPrefab = prefab;
        enemyType.PowerLevel = ModConfig.PowerLevel.Value;
        enemyType.DiversityPowerLevel = 1;
        // Floored at 1 so a config value of 0 or less still allows one instance.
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
        enemyType.pushPlayerDistance = 0f;
        enemyType.pushPlayerForce = 0f;
        enemyType.normalizedTimeInDayToLeave = 1f;
        // A flat curve at value 1 over the range 0 to 1.
        enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        // Falls linearly from 1 at input 0 to 0 at input 1.
        enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        enemyType.useNumberSpawnedFalloff = true;
        enemyType.disableAnimatorWhenFar = false;
        enemyType.SizeLimit = NavSizeLimit.NoLimit;

        AudioClip hitClip = ai.hitClips != null && ai.hitClips.Length > 0 ? ai.hitClips[0] : null;
        CreatureSfx.Apply(
            enemyType,
            ai,
            spottedClip: hitClip,
            despawnAngryClip: null,
            despawnNormalClip: null);
        return enemyType;
    }

    /// <summary>
    /// Returns the component already on the object when present, so rerunning preparation on the
    /// same prefab never adds duplicates.
    /// </summary>
    private static T GetOrAddComponent<T>(GameObject target) where T : Component
    {
        T existing = target.GetComponent<T>();
        return existing != null ? existing : target.AddComponent<T>();
    }

    /// <summary>
    /// Defaults such as full 3D blend and logarithmic rolloff are set only on a newly added source;
    /// an authored source keeps its own settings. A low-pass filter is added in either case if one
    /// is missing.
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
            AudioLowPassFilter filter = source.gameObject.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = ClearAudioCutoff;
            filter.lowpassResonanceQ = 1f;
        }
        return source;
    }

    /// <summary>
    /// Transform.Find with a plain name searches direct children only, so a matching grandchild is
    /// not found and a new child is created.
    /// </summary>
    private static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition)
    {
        Transform existing = parent.Find(name);
        if (existing != null)
        {
            return existing;
        }

        Transform child = new GameObject(name).transform;
        // Passing false keeps the local values set below instead of preserving a world position.
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        child.localRotation = Quaternion.identity;
        child.localScale = Vector3.one;
        return child;
    }

    /// <summary>
    /// Depth-first search that checks the node itself before its children, comparing names
    /// case-insensitively and returning the first match. Null parents and blank names give null.
    /// </summary>
    internal static Transform FindChildRecursive(Transform parent, string name)
    {
        if (parent == null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        if (string.Equals(parent.name, name, StringComparison.OrdinalIgnoreCase))
        {
            return parent;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindChildRecursive(parent.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces particle materials that are null, use an invalid, unsupported, Standard or URP
    /// shader, or have no base texture. The array is written back only when a slot changed, so
    /// renderers with usable materials are left untouched.
    /// </summary>
    internal static void RepairParticleRenderers(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            if (renderer == null)
            {
                continue;
            }

            // sharedMaterials returns a copy, which is why the edited array has to be reassigned
            // below.
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }

            bool changed = false;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null || ShouldReplaceShader(material.shader) || GetBaseTexture(material) == null)
                {
                    materials[materialIndex] = GetOrCreateRuntimeParticleMaterial(material);
                    changed = true;
                }
            }

            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Returns the cached replacement for a source material, or the shared fallback for a null one,
    /// and otherwise builds a new transparent unlit dust material. If no shader is found it returns
    /// the source unchanged, which is null for an empty slot.
    /// </summary>
    private static Material GetOrCreateRuntimeParticleMaterial(Material source)
    {
        // The existing != null test uses Unity's null check, so a destroyed cached material is
        // rebuilt instead of being returned.
        if (source != null && RuntimeParticleMaterials.TryGetValue(source, out Material existing) && existing != null)
        {
            return existing;
        }

        if (source == null && _fallbackParticleMaterial != null)
        {
            return _fallbackParticleMaterial;
        }

        Shader shader = FindRuntimeParticleShader();
        if (shader == null)
        {
            return source;
        }

        Material created = new(shader)
        {
            name = "HarmonicRuntimeParticle",
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The source's own texture is kept when it has one; otherwise the generated dust sprite is
        // used.
        Texture texture = GetBaseTexture(source) ?? GetOrCreateRuntimeParticleTexture();
        ApplyBaseTexture(created, texture);
        ApplyParticleColor(created, RuntimeParticleDustColor);
        MakeTransparentUnlit(created);

        if (source != null)
        {
            RuntimeParticleMaterials[source] = created;
        }
        else
        {
            _fallbackParticleMaterial = created;
        }

        return created;
    }

    /// <summary>
    /// Tries particle shaders in order and takes the first one that exists and is supported, then
    /// HDRP/Unlit, then Unlit/Transparent, and finally any shader from FindVisibleShader, which may
    /// still be null.
    /// </summary>
    private static Shader FindRuntimeParticleShader()
    {
        string[] particleShaders =
        [
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
        ];

        for (int i = 0; i < particleShaders.Length; i++)
        {
            Shader shader = Shader.Find(particleShaders[i]);
            if (shader != null && shader.isSupported)
            {
                return shader;
            }
        }

        Shader hdrpUnlit = Shader.Find("HDRP/Unlit");
        if (hdrpUnlit != null && hdrpUnlit.isSupported)
        {
            return hdrpUnlit;
        }

        return Shader.Find("Unlit/Transparent") ?? FindVisibleShader();
    }

    /// <summary>
    /// Builds a 64 by 64 white sprite once and caches it; only the alpha channel carries the shape,
    /// a soft disc with a wavy rim.
    /// </summary>
    private static Texture2D GetOrCreateRuntimeParticleTexture()
    {
        if (_runtimeParticleTexture != null)
        {
            return _runtimeParticleTexture;
        }

        const int TextureSize = 64;
        Texture2D texture = new(TextureSize, TextureSize, TextureFormat.RGBA32, true)
        {
            name = "HarmonicRuntimeDustSprite",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };

        Color32[] pixels = new Color32[TextureSize * TextureSize];
        for (int y = 0; y < TextureSize; y++)
        {
            // Maps pixel centers into -1 to 1; for example y = 0 gives (0.5/64)*2 - 1 ≈ -0.984.
            float normalizedY = (((y + 0.5f) / TextureSize) * 2f) - 1f;
            for (int x = 0; x < TextureSize; x++)
            {
                float normalizedX = (((x + 0.5f) / TextureSize) * 2f) - 1f;
                float angle = Mathf.Atan2(normalizedY, normalizedX);
                float distance = Mathf.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY);
                // The rim radius wobbles around 0.94 by up to about 0.07, with three and seven
                // lobes around the circle.
                float boundary = 0.94f + Mathf.Sin(angle * 3f + 0.45f) * 0.045f + Mathf.Sin(angle * 7f - 0.8f) * 0.025f;
                // Distances up to 0.08 give 0 and so full alpha; at or beyond the rim they give 1
                // and so zero alpha, with a smooth falloff between.
                float edge = Mathf.InverseLerp(0.08f, boundary, distance);
                float alpha = Mathf.SmoothStep(1f, 0f, edge);
                // Multiplies alpha by a pattern between 0.76 and 1; at the center pixel (32, 32)
                // it is about 0.90, giving an alpha byte of about 230.
                float noise = 0.88f
                    + 0.08f * Mathf.Sin(normalizedX * 8.3f + normalizedY * 3.7f)
                    + 0.04f * Mathf.Sin(normalizedY * 11.1f - normalizedX * 2.9f);
                byte alphaByte = (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha * noise) * 255f);
                pixels[y * TextureSize + x] = new Color32(255, 255, 255, alphaByte);
            }
        }

        texture.SetPixels32(pixels);
        // Generates mipmaps and drops the CPU copy of the pixels, so the texture cannot be read or
        // edited afterwards.
        texture.Apply(true, true);
        _runtimeParticleTexture = texture;
        return texture;
    }

    /// <summary>
    /// Writes the color into every known color property the shader has, so the tint applies across
    /// several shader families.
    /// </summary>
    private static void ApplyParticleColor(Material material, Color color)
    {
        if (material == null)
        {
            return;
        }

        string[] colorProperties = ["_BaseColor", "_Color", "_TintColor", "_UnlitColor"];
        for (int i = 0; i < colorProperties.Length; i++)
        {
            if (material.HasProperty(colorProperties[i]))
            {
                material.SetColor(colorProperties[i], color);
            }
        }
    }

    /// <summary>
    /// Sets transparency values only on properties the shader has, then forces transparent keywords
    /// and the transparent render queue.
    /// </summary>
    private static void MakeTransparentUnlit(Material material)
    {
        SetFloatIfPresent(material, "_SurfaceType", 1f);
        SetFloatIfPresent(material, "_BlendMode", 0f);
        SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
        SetFloatIfPresent(material, "_SrcBlend", 5f);
        SetFloatIfPresent(material, "_DstBlend", 10f);
        SetFloatIfPresent(material, "_AlphaSrcBlend", 5f);
        SetFloatIfPresent(material, "_AlphaDstBlend", 10f);
        SetFloatIfPresent(material, "_ZWrite", 0f);
        SetFloatIfPresent(material, "_TransparentZWrite", 0f);
        SetFloatIfPresent(material, "_ZTestDepthEqualForOpaque", 4f);
        SetFloatIfPresent(material, "_CullMode", 0f);
        SetFloatIfPresent(material, "_TransparentCullMode", 0f);

        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_BLENDMODE_ALPHA");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
        material.DisableKeyword("_BLENDMODE_ADD");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // HDRP shaders derive keywords and passes from these properties, so validation is run to
        // bring them in line.
        if (material.shader != null && material.shader.name.StartsWith("HDRP/", StringComparison.OrdinalIgnoreCase))
        {
            HDMaterial.ValidateMaterial(material);
        }
    }

    /// <summary>
    /// True for null or error shaders, unsupported shaders, and shaders named Standard or
    /// containing Universal Render Pipeline.
    /// </summary>
    private static bool ShouldReplaceShader(Shader shader)
    {
        if (IsInvalidShader(shader))
        {
            return true;
        }

        if (!shader.isSupported)
        {
            return true;
        }

        string shaderName = shader.name ?? string.Empty;
        return string.Equals(shaderName, "Standard", StringComparison.OrdinalIgnoreCase)
            || shaderName.IndexOf("Universal Render Pipeline", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Null counts as invalid, so callers may pass a material's shader without checking it first.
    /// </summary>
    private static bool IsInvalidShader(Shader shader)
    {
        if (shader == null)
        {
            return true;
        }

        string shaderName = shader.name ?? string.Empty;
        return shaderName.IndexOf("Hidden/InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the first of these shaders that exists, or null if none do.
    /// </summary>
    private static Shader FindVisibleShader()
    {
        return Shader.Find("HDRP/Lit")
            ?? Shader.Find("HDRP/Unlit")
            ?? Shader.Find("Standard")
            ?? Shader.Find("Universal Render Pipeline/Lit")
            ?? Shader.Find("Unlit/Texture");
    }

    /// <summary>
    /// Checks texture slots in a fixed order and returns the first assigned one, skipping
    /// properties the shader lacks.
    /// </summary>
    private static Texture GetBaseTexture(Material material)
    {
        if (material == null)
        {
            return null;
        }

        string[] textureProperties = ["_BaseColorMap", "_UnlitColorMap", "_MainTex", "_BaseMap"];
        for (int i = 0; i < textureProperties.Length; i++)
        {
            if (!material.HasProperty(textureProperties[i]))
            {
                continue;
            }

            Texture texture = material.GetTexture(textureProperties[i]);
            if (texture != null)
            {
                return texture;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the texture into every matching slot rather than just the first, so whichever one the
    /// shader samples is filled.
    /// </summary>
    private static void ApplyBaseTexture(Material material, Texture texture)
    {
        if (material == null || texture == null)
        {
            return;
        }

        string[] textureProperties = ["_BaseColorMap", "_UnlitColorMap", "_MainTex", "_BaseMap"];
        for (int i = 0; i < textureProperties.Length; i++)
        {
            if (material.HasProperty(textureProperties[i]))
            {
                material.SetTexture(textureProperties[i], texture);
            }
        }
    }

    private static void SetFloatIfPresent(Material material, string property, float value)
    {
        if (material != null && material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }

    /// <summary>
    /// Computes an MD5 hash of a fixed key and keeps its first four bytes as a uint, so the id is
    /// the same on every machine. It is written by reflection, first through a writable property,
    /// then a field or the auto-property backing field, and any failure only logs a warning.
    /// </summary>
    private static void AssignUniqueNetworkHash(GameObject prefab, string key)
    {
        try
        {
            NetworkObject networkObject = GetOrAddComponent<NetworkObject>(prefab);
            string value = "zenririx.lethalcompany.harmonic." + key;
            uint hash = BitConverter.ToUInt32(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(value)), 0);
            PropertyInfo stableHashProperty = typeof(NetworkObject).GetProperty(
                "GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (stableHashProperty != null && stableHashProperty.CanWrite)
            {
                stableHashProperty.SetValue(networkObject, hash);
                return;
            }

            FieldInfo existingField = typeof(NetworkObject).GetField(
                "GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? typeof(NetworkObject).GetField(
                    "<GlobalObjectIdHash>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            if (existingField != null)
            {
                existingField.SetValue(networkObject, hash);
            }
        }
        catch (Exception exception)
        {
            Log.LogWarning($"[Harmonic] Could not assign NetworkObject hash: {exception.Message}");
        }
    }

    /// <summary>
    /// Assigning an undefined tag throws, so the exception is swallowed here.
    /// </summary>
    private static void TrySetTag(GameObject obj, string tag)
    {
        try
        {
            obj.tag = tag;
        }
        catch
        {
            // The tag is undefined in this project; the object keeps its authored or default tag.
        }
    }

    /// <summary>
    /// Resolves the layer by name, then by ResolveLayerFallback, and assigns it only if it falls
    /// within 0 to 31; otherwise the object keeps its current layer and a warning is logged.
    /// </summary>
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

        if (layer >= 0 && layer <= 31)
        {
            obj.layer = layer;
        }
        else
        {
            Log?.LogWarning($"[Harmonic] Layer '{layerName}' unresolved; '{obj.name}' stays on layer {obj.layer}.");
        }
    }

    /// <summary>
    /// Knows only ScanNode and Enemies; any other name gives -1, which TrySetLayer treats as
    /// unresolved.
    /// </summary>
    private static int ResolveLayerFallback(string layerName)
    {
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

    /// <summary>
    /// Lists every asset name in the bundle so a missing prefab can be matched against what the
    /// bundle actually holds.
    /// </summary>
    private static void DumpBundleAssets()
    {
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
