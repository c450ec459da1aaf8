/*
 * Loads the plugin's asset bundle, rebuilds the bundled enemy prefab in place, and registers it
 * with DawnLib as an inside-only enemy. Awake drives the sequence: it runs the assembly's
 * runtime-init hooks, builds the config, loads the bundle beside the DLL, runs
 * SetupPrefabComponents, builds the EnemyType, and then calls RegisterWithDawn.
 * SetupPrefabComponents finds or creates named child objects, configures their colliders, audio
 * and layers, and writes references into EyeMonsterAI fields. CreateEnemyType must run after setup
 * because it reads the vocal clips that WireAudioClips fills. The static fields are set once in
 * Awake and read by every helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using EyeMonster.AI;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace EyeMonster;

/// <summary>
/// The hard dependency keeps BepInEx from loading this plugin without DawnLib, which
/// RegisterWithDawn calls unconditionally.
/// </summary>
[BepInPlugin("zenririx.lethalcompany.eyemonster", "ZENRIRIX Eye Monster", "2.0.0")]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Combined with DawnEnemyKey into the namespaced key passed to DefineEnemy.
    /// </summary>
    internal const string DawnNamespace = "zenririx_monsters";
    internal const string DawnEnemyKey = "eye_monster";
    /// <summary>
    /// Passed verbatim to CreateBestiaryNode.
    /// </summary>
    internal const string BestiaryText =
        "Eye Monster\n\n" +
        "Danger level: high\n\n" +
        "A wandering ocular creature that watches workers but leaves them alone. It " +
        "only minds being stared at or lit up: hold its gaze too long and it grows " +
        "agitated, then attacks; shine a light into its eye and it recoils, then " +
        "charges whoever held the light. Look away and keep your light off it, and it " +
        "loses interest.\n\n";

    /// <summary>
    /// Assigned first in Awake. Most helpers call it without a null check.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Must exist before SetupPrefabComponents, because ConfigureAgent and CreateEnemyType read its
    /// values.
    /// </summary>
    internal static EyeMonsterConfig ModConfig;
    /// <summary>
    /// Read by the clip and material loaders, so it must be non-null before SetupPrefabComponents
    /// runs.
    /// </summary>
    internal static AssetBundle ModAssets;
    /// <summary>
    /// Stays null if Awake returns early or throws before CreateEnemyType.
    /// </summary>
    internal static EnemyType EyeMonsterEnemy;

    /// <summary>
    /// Guards InitializeNetcodeRPCs so the hooks run at most once per process, even if Awake runs
    /// again.
    /// </summary>
    private static bool _netcodeInitialized;
    /// <summary>
    /// One-shot flags, so the scan-layer info and the missing-eye-bone warning are logged once
    /// rather than on every setup.
    /// </summary>
    private static bool _loggedScanNodeLayer;
    private static bool _loggedMissingAudioEyeBone;

    private void Awake()
    {
        Log = Logger;

        try
        {
            // Runs before any prefab work, so that anything those hooks set up exists by the time
            // the prefab is registered.
            InitializeNetcodeRPCs();
            ModConfig = new EyeMonsterConfig(Config);

            // The bundle file is expected in the same folder as this plugin's DLL.
            var bundlePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "eyemonster.bundle");
            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            // Every early return leaves the plugin loaded with no enemy registered. The catch
            // block is not reached in this case.
            if (ModAssets == null) { Log.LogError("Failed to load asset bundle at: " + bundlePath); return; }

            var prefab = ModAssets.LoadAsset<GameObject>("EyeMonster");
            if (prefab == null) { Log.LogError("Failed to load EyeMonster prefab from bundle."); return; }

            // Mutates the loaded prefab asset itself, so each instance spawned from it inherits
            // these changes.
            SetupPrefabComponents(prefab);
            // Must follow SetupPrefabComponents, since CreateEnemyType reads ai.vocalClips filled
            // by WireAudioClips.
            EyeMonsterEnemy = CreateEnemyType(prefab);

            var ai = prefab.GetComponent<EyeMonsterAI>();
            if (ai == null) { Log.LogError("EyeMonster prefab does not contain EyeMonsterAI."); return; }
            ai.enemyType = EyeMonsterEnemy;

            // Registration happens even when the config disables spawning. The disabled case is
            // handled by the weight callback returning 0.
            RegisterWithDawn(prefab);

            if (!ModConfig.Enabled.Value)
                Log.LogInfo("ZENRIRIX Eye Monster: registered network prefab; spawning disabled by config.");

            Log.LogInfo("ZENRIRIX Eye Monster v2.0.0 loaded.");
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to initialize ZENRIRIX Eye Monster: {ex}");
        }
    }

    private static void RegisterWithDawn(GameObject prefab)
    {
        // Delegates are passed instead of values, so config is read whenever they are invoked
        // rather than fixed at startup. For example, Enabled=false yields 0f no matter what
        // SpawnWeightMultiplier holds.
        var spawnWeights = new EyeMonsterSpawnWeights(
            () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
            () => ModConfig.MoonWeightOverrides.Value,
            message => Log.LogWarning(message));

        // The network prefab is registered before the enemy definition that refers to it.
        DawnLib.RegisterNetworkPrefab(prefab);
        // DefineInside limits spawning to interiors. The single global weight comes from
        // spawnWeights, and "eye monster" becomes the terminal name keyword.
        DawnLib.DefineEnemy(
            NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
            EyeMonsterEnemy,
            builder => builder.DefineInside(location => location
                    .SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                .CreateBestiaryNode(BestiaryText)
                .CreateNameKeyword("eye monster")
                .AddTags(Tags.Hostile, Tags.Organic, Tags.Killable, Tags.Medium));
    }

    private static void InitializeNetcodeRPCs()
    {
        if (_netcodeInitialized)
            return;

        // The flag is set before the scan, so a hook that throws cannot cause a second full pass
        // later.
        _netcodeInitialized = true;

        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            MethodInfo[] methods;
            // GetTypes/GetMethods can throw for types whose dependencies fail to load; such types
            // are skipped rather than aborting the scan. DeclaredOnly plus Static limits the
            // search to static methods each type declares itself.
            try { methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); }
            catch { continue; }

            foreach (var m in methods)
            {
                if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                    continue;
                // The call is invoked with no arguments, so only parameterless static hooks
                // succeed. A failure is logged and the loop moves on to the next method.
                try { m.Invoke(null, null); }
                catch (Exception ex) { Log?.LogWarning($"[NetcodeInit] {type.Name}.{m.Name} failed: {ex.Message}"); }
            }
        }
    }

    private static void SetupPrefabComponents(GameObject prefab)
    {
        // Root tag and layer go through the Try helpers, so a missing tag or layer only logs a
        // warning.
        TrySetTag(prefab, "Enemy");
        TrySetLayer(prefab, "Enemies");

        CapBodySmoothness(prefab);

        var ai = prefab.GetComponent<EyeMonsterAI>();
        // Bailing here leaves the tag, layer and material changes applied but skips all wiring
        // below.
        if (ai == null) { Log.LogError("[EyeMon] EyeMonsterAI is missing from the bundled prefab."); return; }

        // EnemyAI already replicates position and yaw on its own; a second
        // network transform on the prefab would contest it and make clients jitter.
        var netTransforms = prefab.GetComponentsInChildren<NetworkTransform>(true);
        // allowDestroyingAssets is true because the prefab is a loaded asset rather than a scene
        // object, and components on assets can only be removed this way.
        foreach (var nt in netTransforms)
            UnityEngine.Object.DestroyImmediate(nt, true);
        if (netTransforms.Length > 0)
            Log.LogInfo("[EyeMon] Removed ClientNetworkTransform from the prefab: EnemyAI already replicates position (serverPosition) and yaw, and two writers jitter clients.");

        ai.updatePositionThreshold = 0.3f;

        var agent = prefab.GetComponent<NavMeshAgent>();
        if (agent == null)
            agent = prefab.AddComponent<NavMeshAgent>();
        // Speed is copied from RoamSpeed once at load, so later config edits do not reach this
        // prefab. The same agent is handed to the AI.
        ConfigureAgent(agent);
        ai.agent = agent;

        // The animator is resolved before EnsureAnimationRelay, which needs it.
        var animator = ResolveAnimator(prefab, ai);
        EnsureAnimationRelay(prefab, ai, animator);
        EnsureEyeAnchor(prefab, ai);
        EnsureScanNode(prefab);
        EnsureMapDot(prefab);
        EnsureCollision(prefab, ai);
        EnsureExclusiveAudio(prefab, ai);
        EnsureSlimeTrail(prefab, ai);
        EnsureBehaviourStates(ai);
        WireAudioClips(ai);
        // Loose audio is loaded from the same directory the bundle came from.
        EyeMonsterLooseAudio.Load(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    }

    private static void CapBodySmoothness(GameObject prefab)
    {
        // Opaque HDRP/Lit body materials get their smoothness capped and geometric
        // specular AA enabled, so the glossy look stays without bright glints.
        var sharedHere = new HashSet<Material>();
        int fixedHere = 0;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        foreach (var m in r.sharedMaterials)
        {
            // HashSet.Add returns false for a material already seen, so each shared material is
            // processed once.
            if (m == null || !sharedHere.Add(m)) continue;
            if (m.shader == null || !m.shader.name.StartsWith("HDRP/Lit", StringComparison.Ordinal)) continue;
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") != 0f) continue; // transparent materials are left alone
            if (m.name.StartsWith("EyeMonsterSlime", StringComparison.Ordinal)) continue;      // slime trail keeps its look
            // Remapping smoothness into 0–0.35 together with a base value of 0.35 keeps the result
            // at or below 0.35 for every texel.
            if (m.HasProperty("_SmoothnessRemapMin")) m.SetFloat("_SmoothnessRemapMin", 0f);
            if (m.HasProperty("_SmoothnessRemapMax")) m.SetFloat("_SmoothnessRemapMax", 0.35f);
            if (m.HasProperty("_Smoothness"))         m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_EnableGeometricSpecularAA"))
            {
                m.SetFloat("_EnableGeometricSpecularAA", 1f);
                // The float property and the shader keyword are both set, so the specular-AA
                // shader variant is actually selected.
                m.EnableKeyword("_ENABLE_GEOMETRIC_SPECULAR_AA");
            }
            if (m.HasProperty("_SpecularAAScreenSpaceVariance")) m.SetFloat("_SpecularAAScreenSpaceVariance", 0.1f);
            if (m.HasProperty("_SpecularAAThreshold")) m.SetFloat("_SpecularAAThreshold", 0.2f);
            fixedHere++;
        }
        Log.LogInfo($"EyeMonster: smoothness capped at 0.35 and specular AA on for {fixedHere} body material(s) (#287).");
    }

    private static void ConfigureAgent(NavMeshAgent agent)
    {
        agent.speed = ModConfig.RoamSpeed.Value;
        agent.angularSpeed = 180f;
        agent.acceleration = 12f;
        // A stopping distance of 0 makes the agent drive all the way to its destination point.
        agent.stoppingDistance = 0f;
        agent.radius = 0.42f;
        agent.height = 2.3f;
        agent.baseOffset = 0f;
        agent.autoRepath = true;
        agent.autoTraverseOffMeshLink = true;
    }

    private static Animator ResolveAnimator(GameObject prefab, EyeMonsterAI ai)
    {
        // Lookup order is the Animator on VisualRoot, or on the root if there is no VisualRoot.
        // Failing that, the first Animator anywhere in the hierarchy is used, including inactive
        // children and the root itself.
        var visualRoot = prefab.transform.Find("VisualRoot");
        var animator = visualRoot != null
            ? visualRoot.GetComponent<Animator>()
            : prefab.GetComponent<Animator>();
        if (animator == null)
            animator = prefab.GetComponentInChildren<Animator>(true);
        ai.creatureAnimator = animator;
        return animator;
    }

    private static void EnsureAnimationRelay(GameObject prefab, EyeMonsterAI ai, Animator animator)
    {
        // No relay is added when there is no animator or when it sits on the root. Otherwise an
        // existing relay is reused, and its owner is rewired to this AI every time.
        if (animator == null || animator.gameObject == prefab) return;
        var relay = animator.GetComponent<EyeMonsterAnimationRelay>();
        if (relay == null)
        {
            relay = animator.gameObject.AddComponent<EyeMonsterAnimationRelay>();
        }
        relay.owner = ai;
    }

    private static void EnsureEyeAnchor(GameObject prefab, EyeMonsterAI ai)
    {
        // An existing "Eye" child is kept, but FindOrCreateChild always resets its local position
        // to 1.45 m up and 0.45 m forward.
        var eye = FindOrCreateChild(prefab.transform, "Eye", new Vector3(0f, 1.45f, 0.45f));
        TrySetLayer(eye.gameObject, "Enemies");
        ai.eye = eye;
    }

    internal static void EnsureScanNode(GameObject prefab)
    {
        ScanNodeProperties scanNode = null;
        var scanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
        // Picks one node to keep. A node with creatureScanID >= 0 beats one without. Among equals,
        // a node whose object is named "ScanNode" wins, and remaining ties keep the first found.
        // Example: A has ID -1 and the name "ScanNode", B has ID 5 and the name "Node"; B wins
        // because having an ID outranks the name.
        for (int i = 0; i < scanNodes.Length; i++)
        {
            var candidate = scanNodes[i];
            bool candidateHasId = candidate.creatureScanID >= 0;
            bool bestHasId = scanNode != null && scanNode.creatureScanID >= 0;
            bool candidateIsScanNode = string.Equals(candidate.gameObject.name, "ScanNode", StringComparison.Ordinal);
            bool bestIsScanNode = scanNode != null && string.Equals(scanNode.gameObject.name, "ScanNode", StringComparison.Ordinal);
            if (scanNode == null ||
                (candidateHasId && !bestHasId) ||
                (candidateHasId == bestHasId && candidateIsScanNode && !bestIsScanNode))
            {
                scanNode = candidate;
            }
        }
        if (scanNodes.Length > 1)
            Log?.LogWarning($"[EyeMon] Found {scanNodes.Length} scan nodes; retiring every duplicate.");
        // Every node other than the chosen one is retired, so exactly one scan node remains.
        for (int i = 0; i < scanNodes.Length; i++)
        {
            if (scanNodes[i] != scanNode)
                RetireExtraScanNode(scanNodes[i], scanNode, prefab);
        }

        // A fresh child is created only when the prefab had no scan node at all. The component
        // itself is added further down.
        var scanTransform = scanNode != null
            ? scanNode.transform
            : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 1.15f, 0f));
        // Position and name are forced even on a reused node, so later lookups by "ScanNode" find
        // it.
        scanTransform.localPosition = new Vector3(0f, 1.15f, 0f);
        scanTransform.gameObject.name = "ScanNode";
        TrySetTag(scanTransform.gameObject, "DoNotSet");
        // The layer is resolved by name, with 22 as the fallback.
        TrySetLayer(scanTransform.gameObject, "ScanNode");
        // Activates every ancestor up to the root, so the node is active in the hierarchy and not
        // merely active itself.
        EnsureHierarchyActive(scanTransform, prefab.transform);
        scanTransform.gameObject.SetActive(true);
        if (!_loggedScanNodeLayer)
        {
            _loggedScanNodeLayer = true;
            Log.LogInfo("[EyeMon] Scan node layer resolved to " + scanTransform.gameObject.layer +
                        " (NameToLayer(\"ScanNode\")=" + LayerMask.NameToLayer("ScanNode") + ", fallback 22); " +
                        "active=" + scanTransform.gameObject.activeInHierarchy + ".");
        }

        // The trigger box is reused if one exists and is reset to a 1.8×2.2×1.8 m box centred on
        // the node.
        var scanCollider = scanTransform.GetComponent<BoxCollider>();
        if (scanCollider == null)
            scanCollider = scanTransform.gameObject.AddComponent<BoxCollider>();
        scanCollider.enabled = true;
        scanCollider.isTrigger = true;
        scanCollider.center = Vector3.zero;
        scanCollider.size = new Vector3(1.8f, 2.2f, 1.8f);

        // Adds the component only when no node existed. Every field below is then overwritten for
        // both the reused and the new case.
        scanNode = scanNode ?? scanTransform.gameObject.AddComponent<ScanNodeProperties>();
        scanNode.headerText = "Eye Monster";
        scanNode.subText = string.Empty;
        scanNode.maxRange = 25;
        scanNode.minRange = 1;
        scanNode.nodeType = 1;
        scanNode.requiresLineOfSight = true;
    }

    private static void RetireExtraScanNode(
        ScanNodeProperties extra,
        ScanNodeProperties preferred,
        GameObject root)
    {
        if (extra == null) return;
        // When the duplicate shares an object with the root or with the kept node, only the
        // component is removed, since destroying the object would take those with it.
        if (extra.gameObject == root || (preferred != null && extra.gameObject == preferred.gameObject))
        {
            // A prefab asset has no valid scene, so it needs DestroyImmediate with asset
            // destruction allowed. A scene instance uses deferred Destroy instead.
            if (root.scene.IsValid())
                UnityEngine.Object.Destroy(extra);
            else
                UnityEngine.Object.DestroyImmediate(extra, true);
            return;
        }

        var go = extra.gameObject;
        // Deactivating the object and disabling its colliders takes effect immediately, whereas a
        // deferred Destroy only completes at the end of the frame.
        go.SetActive(false);
        foreach (var collider in go.GetComponents<Collider>())
            collider.enabled = false;
        if (root.scene.IsValid())
            UnityEngine.Object.Destroy(go);
        else
            UnityEngine.Object.DestroyImmediate(go, true);
    }

    private static void EnsureMapDot(GameObject prefab)
    {
        // Only an empty tagged child on the MapRadar layer is created here, and no renderer is
        // added.
        var mapDot = FindOrCreateChild(prefab.transform, "MapDot", new Vector3(0f, 0.95f, 0f));
        TrySetTag(mapDot.gameObject, "DoNotSet");
        TrySetLayer(mapDot.gameObject, "MapRadar");
    }

    private static void EnsureCollision(GameObject prefab, EyeMonsterAI ai)
    {
        // The solid, non-trigger box on the root gives the body its physical bulk.
        var physicalCollider = prefab.GetComponent<BoxCollider>();
        if (physicalCollider == null)
            physicalCollider = prefab.AddComponent<BoxCollider>();
        physicalCollider.enabled = true;
        physicalCollider.isTrigger = false;
        physicalCollider.center = new Vector3(0f, 1.15f, 0f);
        physicalCollider.size = new Vector3(2.05f, 2.3f, 2.05f);

        var hitbox = FindOrCreateChild(prefab.transform, "Collision", Vector3.zero);
        TrySetTag(hitbox.gameObject, "Enemy");
        TrySetLayer(hitbox.gameObject, "Enemies");

        // The separate trigger box on the "Collision" child is slightly larger than the body box
        // (2.3×2.4×2.3 m against 2.05×2.3×2.05 m).
        var hitCollider = hitbox.GetComponent<BoxCollider>();
        if (hitCollider == null)
            hitCollider = hitbox.gameObject.AddComponent<BoxCollider>();
        hitCollider.enabled = true;
        hitCollider.isTrigger = true;
        hitCollider.center = new Vector3(0f, 1.2f, 0f);
        hitCollider.size = new Vector3(2.3f, 2.4f, 2.3f);

        var rb = hitbox.GetComponent<Rigidbody>();
        if (rb == null)
            rb = hitbox.gameObject.AddComponent<Rigidbody>();
        // Unity trigger events need a Rigidbody on one side. Making it kinematic without gravity
        // means physics never moves the hitbox.
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.detectCollisions = true;

        WireHitDetector(hitbox.gameObject, ai);
    }

    private static void WireHitDetector(GameObject host, EyeMonsterAI ai)
    {
        // An existing detector is reused and its settings are overwritten.
        var detector = host.GetComponent<EnemyAICollisionDetect>();
        if (detector == null)
            detector = host.AddComponent<EnemyAICollisionDetect>();
        detector.mainScript = ai;
        detector.alwaysAllowHitting = true;
        detector.canCollideWithEnemies = false;
        detector.onlyCollideWhenGrounded = false;
    }

    private static void EnsureExclusiveAudio(GameObject prefab, EyeMonsterAI ai)
    {
        var visualRoot = prefab.transform.Find("VisualRoot");
        Transform opticalAnchor = null;
        if (visualRoot != null)
        {
            // Case-sensitive search for a bone named exactly "eye" under VisualRoot, taking the
            // first match in depth-first order. The "Eye" anchor on the root does not match.
            foreach (var candidate in visualRoot.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(candidate.name, "eye", StringComparison.Ordinal))
                {
                    opticalAnchor = candidate;
                    break;
                }
            }
        }
        var creatureAudioParent = opticalAnchor != null ? opticalAnchor : prefab.transform;
        // Transform.Find only checks direct children of the root. A CreatureAudio already under
        // the eye bone is picked up by FindOrCreateChild on that parent instead.
        var creatureAudio = prefab.transform.Find("CreatureAudio");
        if (creatureAudio == null)
            creatureAudio = FindOrCreateChild(creatureAudioParent, "CreatureAudio", Vector3.zero);

        // All vocal and effect sounds play from one source on the eye bone of the
        // rig. Without that bone the source sits 1.10 m above the root instead.
        creatureAudio.SetParent(creatureAudioParent, false);
        creatureAudio.localPosition = opticalAnchor != null ? Vector3.zero : new Vector3(0f, 1.1f, 0f);
        creatureAudio.localRotation = Quaternion.identity;
        if (opticalAnchor == null && !_loggedMissingAudioEyeBone)
        {
            _loggedMissingAudioEyeBone = true;
            Log.LogWarning("[EyeMon] Optical bone 'eye' is missing under VisualRoot; keeping CreatureAudio at the root's +1.10 m fallback.");
        }
        TrySetLayer(creatureAudio.gameObject, "Enemies");

        var vocalSource = creatureAudio.GetComponent<AudioSource>();
        if (vocalSource == null)
            vocalSource = creatureAudio.gameObject.AddComponent<AudioSource>();
        ConfigureSpatialAudio(vocalSource);

        // One AudioSource backs all three AI audio fields, so vocal, effect and exclusive sounds
        // share a single emitter.
        ai.exclusiveAudioSource = vocalSource;
        ai.creatureSFX = vocalSource;
        ai.creatureVoice = vocalSource;

        var footsteps = FindOrCreateChild(prefab.transform, "CreatureFootsteps", new Vector3(0f, 0.15f, 0f));
        TrySetLayer(footsteps.gameObject, "Enemies");
        var footstepSource = footsteps.GetComponent<AudioSource>();
        if (footstepSource == null)
            footstepSource = footsteps.gameObject.AddComponent<AudioSource>();
        ConfigureSpatialAudio(footstepSource);
        ai.footstepAudioSource = footstepSource;

        // Each legacy child is stopped, cleared and disabled, unless its source is the one kept
        // above. Missing children are ignored.
        DisableLegacyAudio(prefab.transform.Find("CreatureSFX"), vocalSource);
        DisableLegacyAudio(prefab.transform.Find("CreatureVoice"), vocalSource);
        DisableLegacyAudio(prefab.transform.Find("LoopSource"), vocalSource);
    }

    private static void DisableLegacyAudio(Transform legacyTransform, AudioSource retainedSource)
    {
        if (legacyTransform == null) return;
        var legacySource = legacyTransform.GetComponent<AudioSource>();
        if (legacySource == null || legacySource == retainedSource) return;
        legacySource.Stop();
        legacySource.playOnAwake = false;
        legacySource.loop = false;
        legacySource.clip = null;
        legacySource.enabled = false;
    }

    private static void ConfigureSpatialAudio(AudioSource source)
    {
        source.playOnAwake = false;
        source.loop = false;
        // A spatialBlend of 1 makes the source fully 3D. Volume falls off logarithmically from 2 m
        // and the source is inaudible beyond 35 m.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 2f;
        source.maxDistance = 35f;
        source.spread = 0f;
    }

    private static void EnsureSlimeTrail(GameObject prefab, EyeMonsterAI ai)
    {
        var trail = prefab.GetComponent<EyeMonsterSlimeTrail>();
        if (trail == null)
            trail = prefab.AddComponent<EyeMonsterSlimeTrail>();

        // The material may come back null. The trail component is still added and linked, and only
        // a warning is logged.
        trail.slimeMaterial = LoadMaterial("EyeMonsterSlime");
        ai.slimeTrail = trail;
        if (trail.slimeMaterial == null)
            Log.LogWarning("[EyeMon] EyeMonsterSlime material is missing from the bundle.");
    }

    private static void EnsureBehaviourStates(EyeMonsterAI ai)
    {
        // Array position is the state index: 0 Roaming, 1 Watching, 2 Chasing, 3 Attacking, 4
        // Blinded, 5 Retreating. Only Chasing sets isWalking to true.
        ai.enemyBehaviourStates = new[]
        {
            WalkingState("Roaming", false),
            WalkingState("Watching", false),
            WalkingState("Chasing", true),
            WalkingState("Attacking", false),
            WalkingState("Blinded", false),
            WalkingState("Retreating", false)
        };
        // The AI starts in Roaming, with previous and current indexes equal so no transition is
        // pending.
        ai.currentBehaviourStateIndex = 0;
        ai.previousBehaviourStateIndex = ai.currentBehaviourStateIndex;
        ai.currentBehaviourState = ai.enemyBehaviourStates[ai.currentBehaviourStateIndex];
    }

    /// <summary>
    /// Every state drives the Animator bool "isWalking" rather than firing a trigger.
    /// </summary>
    private static EnemyBehaviourState WalkingState(string name, bool walking) => new EnemyBehaviourState
    {
        name = name,
        IsAnimTrigger = false,
        parameterString = "isWalking",
        boolValue = walking
    };

    private static void WireAudioClips(EyeMonsterAI ai)
    {
        // Missing clips are dropped, so each array can be shorter than its name list, or empty.
        ai.idleClips = LoadAudioClips("eyemonster_idle_01", "eyemonster_idle_02");
        ai.vocalClips = LoadAudioClips("eyemonster_vocal_01", "eyemonster_vocal_02");
        ai.playerHitClips = LoadAudioClips("eyemonster_player_hit_01");
        ai.runStepClips = LoadAudioClips(
            "eyemonster_step_01",
            "eyemonster_step_02",
            "eyemonster_step_03");
    }

    /// <summary>
    /// Found clips are packed to the front and the result is trimmed. For example, with three names
    /// and the second one missing, count ends at 2 and a two-element array holding the first and
    /// third clips is returned, with no null gaps.
    /// </summary>
    private static AudioClip[] LoadAudioClips(params string[] names)
    {
        var clips = new AudioClip[names.Length];
        int count = 0;
        for (int i = 0; i < names.Length; i++)
        {
            var clip = LoadAudioClip(names[i]);
            if (clip != null) clips[count++] = clip;
        }
        // When every clip loads, the original array is returned without copying.
        if (count == clips.Length) return clips;
        var packed = new AudioClip[count];
        Array.Copy(clips, packed, count);
        return packed;
    }

    // Bundle asset names may carry the .wav extension or a folder path, so try
    // those forms before reporting a missing clip.
    private static AudioClip LoadAudioClip(string shortName)
    {
        var clip = ModAssets.LoadAsset<AudioClip>(shortName);
        if (clip != null) return clip;

        var alt = ModAssets.LoadAsset<AudioClip>(shortName + ".wav");
        if (alt != null) return alt;

        // Asset names from GetAllAssetNames are full paths. Requiring a leading "/" stops
        // "step_01" from matching a name like "xstep_01.wav", and the first matching path wins.
        foreach (var pathName in ModAssets.GetAllAssetNames())
        {
            if (pathName.EndsWith("/" + shortName + ".wav", StringComparison.OrdinalIgnoreCase))
                return ModAssets.LoadAsset<AudioClip>(pathName);
        }

        Log.LogWarning("[EyeMon] Audio clip missing from bundle: " + shortName);
        return null;
    }

    /// <summary>
    /// Uses the same three lookups as LoadAudioClip but logs nothing; EnsureSlimeTrail reports a
    /// miss.
    /// </summary>
    private static Material LoadMaterial(string shortName)
    {
        var material = ModAssets.LoadAsset<Material>(shortName);
        if (material != null) return material;

        var alt = ModAssets.LoadAsset<Material>(shortName + ".mat");
        if (alt != null) return alt;

        foreach (var pathName in ModAssets.GetAllAssetNames())
        {
            if (pathName.EndsWith("/" + shortName + ".mat", StringComparison.OrdinalIgnoreCase))
                return ModAssets.LoadAsset<Material>(pathName);
        }

        return null;
    }

    private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
    {
        // An existing child is reused, but its local position is overwritten on every call.
        var child = parent.Find(name);
        if (child == null)
        {
            child = new GameObject(name).transform;
            child.SetParent(parent, false);
        }
        child.localPosition = localPosition;
        return child;
    }

    private static void TrySetTag(GameObject target, string tagName)
    {
        // Assigning a tag the project does not define throws UnityException, which is turned into
        // a warning here.
        try { target.tag = tagName; }
        catch (UnityException) { Log.LogWarning($"[EyeMon] Tag '{tagName}' is unavailable for '{target.name}'."); }
    }

    /// <summary>
    /// Resolves <paramref name="layerName"/> by name and assigns it, falling back
    /// to a known layer index when the name lookup fails.
    /// </summary>
    internal static void TrySetLayer(GameObject target, string layerName)
    {
        if (target == null) return;

        int layerId = UnityEngine.LayerMask.NameToLayer(layerName);
        if (layerId < 0) layerId = ResolveLayerFallback(layerName);

        // Unity layers run from 0 to 31. Anything outside that range, including -1 from a failed
        // lookup, is logged and the layer is left unchanged.
        if (layerId < 0 || layerId > 31)
        {
            Log.LogWarning($"[EyeMon] Layer '{layerName}' is unavailable for '{target.name}'.");
            return;
        }

        target.layer = layerId;
    }

    /// <summary>
    /// Layer index used only when the name lookup fails.
    /// </summary>
    private static int ResolveLayerFallback(string layerName)
    {
        // The match is case-insensitive. Any name other than these two yields -1.
        if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            return 22;
        if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase))
            return 19;
        return -1;
    }

    private static void EnsureHierarchyActive(Transform child, Transform stopAt)
    {
        // Walks from the child up to stopAt inclusive, activating each object. If stopAt is not an
        // ancestor, the walk continues to the top of the hierarchy.
        for (var transform = child;
             transform != null;
             transform = transform.parent)
        {
            transform.gameObject.SetActive(true);
            if (transform == stopAt)
                break;
        }
    }

    private static EnemyType CreateEnemyType(GameObject prefab)
    {
        var enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = "Eye Monster";
        enemyType.enemyPrefab = prefab;
        enemyType.PowerLevel = ModConfig.PowerLevel.Value;
        // Pool size, cost and limits come from config at load time. The remaining fields are fixed
        // for every session.
        enemyType.DiversityPowerLevel = 1;
        enemyType.MaxCount = ModConfig.MaxCount.Value;
        enemyType.canDie = true;
        enemyType.canBeStunned = true;
        enemyType.stunTimeMultiplier = 1f;
        enemyType.doorSpeedMultiplier = 1f;
        enemyType.stunGameDifficultyMultiplier = 1f;
        enemyType.destroyOnDeath = false;
        enemyType.isOutsideEnemy = false;
        enemyType.isDaytimeEnemy = false;
        // The probability curve is flat at 1 across 0–1. The falloff curve drops linearly from 1
        // to 0.65.
        enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.65f);
        enemyType.useNumberSpawnedFalloff = true;
        enemyType.SizeLimit = NavSizeLimit.SmallSpaces;

        var ai = prefab.GetComponent<EyeMonsterAI>();
        var vocalClips = ai != null ? ai.vocalClips : null;
        // Both clips come from vocalClips: the first serves as the snarl and the last as the
        // player-hit clip. With only one vocal clip loaded, both are that same clip, and with none
        // both are null.
        var snarlClip = vocalClips != null && vocalClips.Length > 0 ? vocalClips[0] : null;
        var playerHitClip = vocalClips != null && vocalClips.Length > 0 ? vocalClips[vocalClips.Length - 1] : null;
        CreatureSfx.Apply(enemyType, ai, snarlClip, playerHitClip, null);

        return enemyType;
    }

}
