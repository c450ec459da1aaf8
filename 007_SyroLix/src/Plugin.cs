/*
 * Turns an asset-bundle enemy prefab into a spawnable, networked Hushdoll and registers it with
 * DawnLib when BepInEx loads the plugin. Awake runs the assembly's static netcode initializers,
 * reads the config, and loads the bundle that sits beside the DLL. It then finds the prefab and
 * EnemyType, patches the prefab in place and fills in or creates the EnemyType. Last, it registers
 * both with DawnLib, using a spawn weight that reads the config. The patching covers the agent,
 * animator, materials, audio, scan node and colliders. ModAssets must be loaded before any bundle
 * lookup, and ModConfig must exist before PreparePrefab and ConfigureEnemyType read it. The two
 * runtime materials are cached in static fields, so every renderer and every later RepairVisuals
 * call shares the same instances.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace SyroLix {
    /// <summary>
    /// The GUID in the first argument also appears inside AssignUniqueNetworkHash's identity
    /// string. The hard dependency means BepInEx refuses to load this plugin when DawnLib is
    /// absent, so every DawnLib call below can assume it is present.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.creepydoll", "ZENRIRIX Creepy Doll", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Resolved against the folder holding this plugin's DLL in LoadBundle, so the bundle must
        /// ship next to the assembly.
        /// </summary>
        internal const string BundleFilename = "syrolix.bundle";
        /// <summary>
        /// Tried first as an exact LoadAsset name; LoadBundleAsset falls back to matching a path
        /// ending or a file name without extension.
        /// </summary>
        internal const string PrefabName = "SyroLix";
        internal const string EnemyTypeAssetName = "CreepyDollEnemy";
        /// <summary>
        /// Combined with DawnEnemyKey into the namespaced key passed to DawnLib.DefineEnemy;
        /// DawnEnemyKey is also reused as the terminal name keyword.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "hushdoll";
        /// <summary>
        /// Passed unchanged to CreateBestiaryNode; the trailing blank lines are part of the text
        /// DawnLib receives.
        /// </summary>
        internal const string BestiaryText =
            "Hushdoll\n\n" +
            "Danger level: high\n\n" +
            "A robotic doll whose footsteps clank as it roams. While anyone keeps it in sight it only walks, stalking whoever it has spotted. The moment nobody is looking, it drops to all fours and rushes. Keep it in sight and back away; a teammate watching it protects you as well.\n\n";

        /// <summary>
        /// Set at the very start of Awake; helpers that might run earlier or elsewhere use Log?. so
        /// they tolerate it still being null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static CreepyDollConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static EnemyType EnemyType;
        /// <summary>
        /// Keeps InitializeNetcodeRPCs from invoking the static initializers a second time if Awake
        /// runs again in the same domain.
        /// </summary>
        private static bool _netcodeInitialized;
        /// <summary>
        /// Limits the scan-node layer diagnostic in EnsureScanNode to one log line, however many
        /// times that method runs.
        /// </summary>
        private static bool _loggedScanNodeLayer;
        /// <summary>
        /// Lazily built by CreateRuntimeVisualMaterial and then returned as-is, so every renderer
        /// patched by RepairVisuals shares this one instance; edits to it show on every doll.
        /// </summary>
        private static Material _runtimeVisualMaterial;
        /// <summary>
        /// Lazily built by CreateRuntimeDarkMaterial from the visual material's shader, so both
        /// materials render through the same pipeline.
        /// </summary>
        private static Material _runtimeDarkMaterial;
        /// <summary>
        /// Used as the _EmissiveIntensity and as each RGB channel of _EmissiveColor, but only in
        /// pinpoint-eye mode.
        /// </summary>
        private const float EyePinpointEmission = 8f;

        internal static Material RuntimeVisualMaterial => _runtimeVisualMaterial;
        /// <summary>
        /// Fixed to false, so ConfigureAnimatorForCurrentMode takes its early return and the
        /// Animator stays enabled with its controller.
        /// </summary>
        internal static bool StaticVisualTestMode => false;
        /// <summary>
        /// Fixed to zero, so ApplyVisualYawOffset sets VisualRoot's local rotation back to
        /// identity.
        /// </summary>
        internal static float VisualYawOffsetDegrees => 0f;
        internal static bool StabilizeVisualRoot => true;
        internal static bool StabilizeVisualHorizontal => false;
        internal static bool PlayAttackAnimation => true;

        /// <summary>
        /// The order matters. Config must exist before the prefab is patched, because agent speed,
        /// stopping distance, power level and max count read it. The prefab must be patched before
        /// the EnemyType is configured, and registration comes last so DawnLib receives the
        /// finished prefab and type.
        /// </summary>
        private void Awake() {
            Log = Logger;
            try {
                // Runs before anything touches the prefab, so the RPC handler registration done by
                // the generated static initializers is in place before the prefab is registered as
                // a network prefab.
                InitializeNetcodeRPCs();
                ModConfig = new CreepyDollConfig(Config);

                // A missing or unreadable bundle ends setup here with the reason already logged;
                // nothing is registered, so the enemy never appears.
                if (!LoadBundle()) return;

                // The first argument is the bundle name to try and the second a lowercase path
                // ending such as "/syrolix.prefab" for the fallback scan.
                GameObject prefab = LoadBundleAsset<GameObject>(PrefabName, "/syrolix.prefab");
                EnemyType = LoadBundleAsset<EnemyType>(EnemyTypeAssetName, "/creepydollenemy.asset");
                // When the bundled EnemyType already points at a prefab, that prefab wins over the
                // one found by name, so the type and the prefab being patched stay paired.
                if (EnemyType != null && EnemyType.enemyPrefab != null) prefab = EnemyType.enemyPrefab;

                if (prefab == null) {
                    Log.LogError("Prefab '" + PrefabName + "' not found in " + BundleFilename + ".");
                    // Lists every asset path in the bundle as error lines so the actual asset
                    // names can be compared against PrefabName.
                    DumpBundleAssets();
                    return;
                }

                // Must run before ConfigureEnemyType because that method reads the CreepyDollAI
                // component, which PreparePrefab adds if the prefab lacked it.
                PreparePrefab(prefab);

                if (EnemyType == null) {
                    // Without a bundled EnemyType, a fresh ScriptableObject is built; otherwise
                    // the bundled one is overwritten with the same values, so config wins either
                    // way.
                    EnemyType = CreateEnemyType(prefab);
                } else {
                    ConfigureEnemyType(EnemyType, prefab);
                }

                CreepyDollAI ai = prefab.GetComponent<CreepyDollAI>();
                // Links the AI to the exact EnemyType instance handed to DawnLib, including the
                // case where a new one was created above.
                if (ai != null) ai.enemyType = EnemyType;

                RegisterWithDawn(prefab);

                // The prefab is still registered when disabled so network spawning stays
                // consistent; only the spawn weight drops to zero through the delegate in
                // RegisterWithDawn.
                if (!ModConfig.Enabled.Value) Log.LogInfo("ZENRIRIX Creepy Doll: registered network prefab; spawning disabled by config.");
                Log.LogInfo("ZENRIRIX Creepy Doll v2.0.0 loaded. Registered as 'Hushdoll'.");
            } catch (Exception ex) {
                Log.LogError("[" + "ZENRIRIX Creepy Doll" + "] Initialization failed: " + ex);
            }
        }

        /// <summary>
        /// The weight sources are passed as delegates, not values, so each read of ModConfig
        /// happens when HushdollSpawnWeights invokes them. Disabling the enemy yields a weight of 0
        /// without removing the registration. The third delegate routes that class's warnings into
        /// this plugin's log.
        /// </summary>
        private static void RegisterWithDawn(GameObject prefab) {
            HushdollSpawnWeights spawnWeights = new HushdollSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // Registers the patched prefab as a network prefab so hosts and clients can spawn it
            // by the hash set in AssignUniqueNetworkHash.
            DawnLib.RegisterNetworkPrefab(prefab);

            // Defines the enemy for interior spawning only, with a single global weight, a
            // bestiary page from BestiaryText, the "hushdoll" name keyword and four tags.
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                EnemyType,
                enemy => enemy
                    .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Biped, Tags.Medium }));
        }

        /// <summary>
        /// Reflects over every type in this assembly and calls each static method marked
        /// RuntimeInitializeOnLoadMethod directly. The generated netcode registration therefore
        /// runs at plugin load, not at whatever point the engine might otherwise call it. Each
        /// method's failure is logged and the loop goes on to the next.
        /// </summary>
        private static void InitializeNetcodeRPCs() {
            if (_netcodeInitialized) return;
            _netcodeInitialized = true;

            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes()) {
                MethodInfo[] methods;
                try {
                    // DeclaredOnly with both visibilities catches private generated initializers
                    // without revisiting inherited ones; a type whose methods can't be read is
                    // skipped.
                    methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                } catch {
                    continue;
                }

                foreach (MethodInfo method in methods) {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                    try {
                        // Null target and null arguments match a static parameterless method; one
                        // that needs parameters throws here and is logged as a warning.
                        method.Invoke(null, null);
                    } catch (Exception ex) {
                        Log?.LogWarning("[NetcodeInit] " + type.Name + "." + method.Name + " failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false with one logged reason on the first failure: no assembly folder, no file
        /// at that path, or a null bundle. True means ModAssets is non-null.
        /// </summary>
        private static bool LoadBundle() {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(folder)) {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string bundlePath = Path.Combine(folder, BundleFilename);
            if (!File.Exists(bundlePath)) {
                Log.LogError("Missing asset bundle: " + bundlePath);
                return false;
            }

            // The bundle stays loaded in ModAssets for the plugin's lifetime because later lookups
            // (audio clips, scored textures) read from it.
            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null) {
                Log.LogError("AssetBundle.LoadFromFile returned null for " + bundlePath + ".");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries the short name first, then scans every asset path. Unity reports these paths in
        /// lowercase, so backslashes are normalised and the match is case-insensitive. For example
        /// "assets/doll/creepydollenemy.asset" matches on the ending "/creepydollenemy.asset". A
        /// path that matches but holds another asset type loads as null, and the scan continues.
        /// Null means nothing of type T matched.
        /// </summary>
        private static T LoadBundleAsset<T>(string shortName, string pathEnding) where T : UnityEngine.Object {
            T asset = ModAssets.LoadAsset<T>(shortName);
            if (asset != null) {
                return asset;
            }

            foreach (string name in ModAssets.GetAllAssetNames()) {
                string normalized = name.Replace('\\', '/');
                string file = Path.GetFileNameWithoutExtension(normalized);
                if (normalized.EndsWith(pathEnding, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, shortName, StringComparison.OrdinalIgnoreCase)) {
                    asset = ModAssets.LoadAsset<T>(name);
                    if (asset != null) {
                        return asset;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Mutates the bundle prefab itself, so every instance spawned from it inherits these
        /// components and settings. The network hash is set first, before DawnLib sees the prefab.
        /// Missing required components are added with a warning instead of aborting.
        /// </summary>
        private static void PreparePrefab(GameObject prefab) {
            AssignUniqueNetworkHash(prefab, PrefabName);

            CreepyDollAI ai = prefab.GetComponent<CreepyDollAI>();
            if (ai == null) {
                ai = prefab.AddComponent<CreepyDollAI>();
                Log.LogWarning("[CreepyDoll] Prefab was missing CreepyDollAI; added at runtime.");
            }

            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null) {
                agent = prefab.AddComponent<NavMeshAgent>();
                Log.LogWarning("[CreepyDoll] Prefab was missing a root NavMeshAgent; added at runtime.");
            }
            ai.agent = agent;
            // Starts the agent at the configured minimum walk speed; the configured speed range is
            // read nowhere else in this class.
            agent.speed = ModConfig.WalkSpeedMin.Value;
            agent.acceleration = 22.5f;
            agent.angularSpeed = 150f;
            agent.radius = 0.28f;
            agent.height = 1.05f;
            agent.baseOffset = 0.0f;
            // Stops short of the contact range so the doll halts inside reach. A ContactRange of 2
            // gives 1.44, while 0.5 gives 0.36, which the floor raises to 0.5.
            agent.stoppingDistance = Math.Max(0.5f, ModConfig.ContactRange.Value * 0.72f);
            agent.autoRepath = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 45;

            // Prefers a root Animator and otherwise takes the first one below it, including
            // inactive children, so a disabled visual child is still found.
            Animator animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            if (animator != null) {
                ConfigureAnimatorForCurrentMode(animator, "prefab");
                ai.creatureAnimator = animator;
            }

            RepairVisuals(prefab, "prefab");
            // Runs after RepairVisuals. The true argument turns on the log line naming the
            // VisualRoot path.
            ApplyVisualYawOffset(prefab, "prefab", true);

            ai.creatureSFX = FindAudioSource(prefab, "CreatureSFX");
            // Each optional source falls back to CreatureSFX, and the idle source first to the
            // voice source. If CreatureSFX itself is missing, every unmatched slot stays null.
            ai.creatureVoice = FindAudioSource(prefab, "CreatureVoice") ?? ai.creatureSFX;
            ai.stepAudioSource = FindAudioSource(prefab, "StepSFX") ?? ai.creatureSFX;
            ai.idleAudioSource = FindAudioSource(prefab, "IdleVoice") ?? ai.creatureVoice ?? ai.creatureSFX;
            ai.constantAudioSource = FindAudioSource(prefab, "ConstantLoopSFX") ?? ai.creatureSFX;

            // Clips already set on the prefab are kept. Missing bundle files are skipped with a
            // warning, so the array can be shorter than listed or empty.
            if (ai.idleClips == null || ai.idleClips.Length == 0) {
                ai.idleClips = LoadBundleAudioClips("idle 1.mp3", "idle 2.mp3", "idle noise.wav");
            }
            if (ai.folleyClips == null || ai.folleyClips.Length == 0) {
                ai.folleyClips = LoadBundleAudioClips("folley01.ogg", "folley02.ogg");
            }
            if (ai.constantClip == null) {
                ai.constantClip = LoadBundleAudioClip("static_loop_1.ogg");
            }
            // The second lookup only runs when the preferred loop clip is missing, so
            // static_loop_1.ogg wins over constant.mp3; the kill clip below works the same way.
            if (ai.constantClip == null) {
                ai.constantClip = LoadBundleAudioClip("constant.mp3");
            }
            if (ai.killClip == null) {
                ai.killClip = LoadBundleAudioClip("slash_kill.ogg");
            }
            if (ai.killClip == null) {
                ai.killClip = LoadBundleAudioClip("kill.mp3");
            }
            if (ai.headSnapClip == null) {
                ai.headSnapClip = LoadBundleAudioClip("head_snap.wav");
            }
            // Loads extra audio from loose files in the plugin folder, the same folder the bundle
            // is read from.
            HushdollLooseAudio.Load(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Transform.Find with a plain name checks direct children only, so a nested "Eye" or
            // "AttackOrigin" leaves the existing references untouched.
            Transform eye = prefab.transform.Find("Eye");
            if (eye != null) ai.eye = eye;

            Transform attackOrigin = prefab.transform.Find("AttackOrigin");
            if (attackOrigin != null) ai.attackOrigin = attackOrigin;

            // EnsureScanNode and EnsureCollision may create the ScanNode and CollisionDetect
            // children. AlignBodyMarkers must run after them so newly created markers are
            // positioned too. DisablePhysicalVisualColliders runs last and leaves scan-node
            // colliders alone.
            EnsureScanNode(prefab);
            EnsureCollision(prefab, ai);
            AlignBodyMarkers(prefab);
            DisablePhysicalVisualColliders(prefab);
        }

        /// <summary>
        /// Moves the eye, attack origin, hitbox and scan node to fixed local positions and reshapes
        /// the hitbox collider. An existing hitbox is therefore also sized by FitHitbox here. The
        /// audit string records each old and new position in one log line.
        /// </summary>
        private static void AlignBodyMarkers(GameObject prefab) {
            Transform root = prefab.transform;
            // Accepts either child name; when both exist, "CollisionDetect" is used, matching the
            // lookup order in EnsureCollision.
            Transform hitbox = root.Find("CollisionDetect") ?? root.Find("Collision");
            string audit =
                MoveBodyMarker(root.Find("Eye"), new Vector3(0f, 3.79f, 0.18f)) +
                MoveBodyMarker(root.Find("AttackOrigin"), new Vector3(0f, 2f, 0f)) +
                MoveBodyMarker(hitbox, HitboxLocalPosition) +
                MoveBodyMarker(root.Find("ScanNode"), ScanNodeLocalPosition);
            if (hitbox != null) {
                FitHitbox(hitbox.GetComponent<Collider>());
            }

            // TrimEnd strips the final "; " separator. With no markers found, the audit is empty
            // and the log ends with ": .".
            Log?.LogInfo("[CreepyDoll] Body markers on the v08 body: " + audit.TrimEnd(';', ' ') + ".");
        }

        /// <summary>
        /// Returns an empty string for a missing marker so it drops out of the audit. Otherwise the
        /// result looks like "Eye (0.00, 1.20, 0.00) -&gt; (0.00, 3.79, 0.18); ".
        /// </summary>
        private static string MoveBodyMarker(Transform marker, Vector3 localPosition) {
            if (marker == null) return string.Empty;
            Vector3 previous = marker.localPosition;
            marker.localPosition = localPosition;
            return marker.name + " " + previous.ToString("F2") + " -> " + localPosition.ToString("F2") + "; ";
        }

        /// <summary>
        /// Shared with EnsureCollision for a newly created detector, so a new or moved hitbox ends
        /// up at the same height.
        /// </summary>
        private static Vector3 HitboxLocalPosition {
            get { return new Vector3(0f, 2.1f, 0f); }
        }

        private static Vector3 ScanNodeLocalPosition {
            get { return new Vector3(0f, 2.1f, 0f); }
        }

        /// <summary>
        /// Direction 1 is the Y axis, so the capsule stands upright, centred on the marker. At the
        /// marker's height of 2.1 and height 4.2 it spans local Y 0 to 4.2 under an unscaled root.
        /// The box gets the same 0.84 footprint (twice the 0.42 radius). Any other collider type is
        /// left unchanged.
        /// </summary>
        private static void FitHitbox(Collider hitbox) {
            CapsuleCollider capsule = hitbox as CapsuleCollider;
            if (capsule != null) {
                capsule.direction = 1;
                capsule.center = Vector3.zero;
                capsule.radius = 0.42f;
                capsule.height = 4.2f;
                return;
            }
            BoxCollider box = hitbox as BoxCollider;
            if (box != null) {
                box.center = Vector3.zero;
                box.size = new Vector3(0.84f, 4.2f, 0.84f);
            }
        }

        /// <summary>
        /// Picks one primary ScanNodeProperties. A node tied to a creature scan ID (ID of 0 or
        /// more) beats one that is not. Between equally tied nodes, one named "ScanNode" beats one
        /// that is not; otherwise the earlier node stays. Example: an untied "ScanNode" and a tied
        /// "Marker" give "Marker". Every other node is retired, and the primary is renamed,
        /// re-layered, activated, and given a trigger box and a fixed header and range.
        /// </summary>
        internal static void EnsureScanNode(GameObject prefab) {
            ScanNodeProperties primary = null;
            ScanNodeProperties[] nodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < nodes.Length; i++) {
                ScanNodeProperties candidate = nodes[i];
                bool candidateTied = candidate.creatureScanID >= 0;
                bool primaryTied = primary != null && primary.creatureScanID >= 0;
                bool candidateNamed = string.Equals(candidate.gameObject.name, "ScanNode", StringComparison.Ordinal);
                bool primaryNamed = primary != null
                    && string.Equals(primary.gameObject.name, "ScanNode", StringComparison.Ordinal);
                if (primary == null || (candidateTied && !primaryTied) || (candidateTied == primaryTied && candidateNamed && !primaryNamed)) {
                    primary = candidate;
                }
            }
            // Only a warning; the loop below retires the duplicates whether or not this logs.
            if (nodes.Length > 1) {
                Log?.LogWarning("[Hushdoll] Found " + nodes.Length + " scan nodes; retiring every duplicate.");
            }
            for (int i = 0; i < nodes.Length; i++) {
                if (nodes[i] != primary) {
                    RetireExtraScanNode(nodes[i], primary, prefab);
                }
            }
            // With no node found, an existing "ScanNode" child is reused or a new one is created
            // at ScanNodeLocalPosition.
            Transform scanNode = primary != null ? primary.transform : FindOrCreateChild(prefab.transform, "ScanNode", ScanNodeLocalPosition);
            scanNode.gameObject.name = "ScanNode";
            // Goes through TrySetTag, so a tag that isn't defined in the project leaves the old
            // tag instead of throwing out of the method.
            TrySetTag(scanNode.gameObject, "DoNotSet");
            TrySetLayer(scanNode.gameObject, "ScanNode");
            // Activates the node and every ancestor up to the prefab root; an inactive parent
            // would otherwise keep the node inactive in the hierarchy.
            EnsureHierarchyActive(scanNode, prefab.transform);
            scanNode.gameObject.SetActive(true);
            if (!_loggedScanNodeLayer) {
                _loggedScanNodeLayer = true;
                Log?.LogInfo("[Hushdoll] Scan node layer resolved to " + scanNode.gameObject.layer
                    + " (NameToLayer(\"ScanNode\")=" + LayerMask.NameToLayer("ScanNode")
                    + ", fallback " + ResolveLayerFallback("ScanNode") + "); "
                    + "active=" + scanNode.gameObject.activeInHierarchy + ".");
            }

            // A trigger box centred on the node, so it takes up a fixed volume without pushing
            // anything.
            BoxCollider collider = scanNode.GetComponent<BoxCollider>() ?? scanNode.gameObject.AddComponent<BoxCollider>();
            collider.enabled = true;
            collider.isTrigger = true;
            collider.center = Vector3.zero;
            collider.size = new Vector3(0.75f, 1.35f, 0.75f);

            // Kinematic and without gravity, so the body never moves the node but still takes part
            // in collision queries.
            Rigidbody body = scanNode.GetComponent<Rigidbody>() ?? scanNode.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;

            // When no node existed, the properties component is added to the object chosen above,
            // and the settings below then apply to it.
            primary = primary ?? scanNode.gameObject.AddComponent<ScanNodeProperties>();
            primary.headerText = "Hushdoll";
            primary.subText = string.Empty;
            primary.maxRange = 13;
            primary.minRange = 1;
            // Combined with the range of 1 to 13, the node is scannable only within that distance
            // and with a clear line of sight.
            primary.requiresLineOfSight = true;
            primary.nodeType = 1;
        }

        /// <summary>
        /// When the duplicate shares its GameObject with the root or the primary, only the
        /// component is destroyed, so that object survives. Otherwise the whole object is
        /// deactivated and its colliders disabled at once, then destroyed. A prefab asset has no
        /// valid scene, so DestroyImmediate with asset destruction allowed is used there; scene
        /// instances go through the deferred Destroy.
        /// </summary>
        private static void RetireExtraScanNode(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root) {
            if (extra == null) return;
            if (extra.gameObject == root || (preferred != null && extra.gameObject == preferred.gameObject)) {
                if (root.scene.IsValid()) UnityEngine.Object.Destroy(extra);
                else UnityEngine.Object.DestroyImmediate(extra, true);
                return;
            }
            GameObject marker = extra.gameObject;
            marker.SetActive(false);
            // Disabling colliders first makes the retired marker inert immediately, even though
            // the deferred Destroy only takes effect later in the frame.
            foreach (Collider rejected in marker.GetComponents<Collider>()) rejected.enabled = false;
            if (root.scene.IsValid()) UnityEngine.Object.Destroy(marker);
            else UnityEngine.Object.DestroyImmediate(marker, true);
        }

        /// <summary>
        /// Gives the root a solid capsule for physical contact and one trigger collider on the
        /// detector child, wired to the AI. Both are tagged and layered as enemies. It then
        /// re-points every EnemyAICollisionDetect in the hierarchy at this AI.
        /// </summary>
        internal static void EnsureCollision(GameObject prefab, CreepyDollAI ai) {
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");

            CapsuleCollider rootCollider = prefab.GetComponent<CapsuleCollider>() ?? prefab.AddComponent<CapsuleCollider>();
            rootCollider.enabled = true;
            rootCollider.isTrigger = false;
            rootCollider.direction = 1;
            // Centre 1.95 and height 3.9 make the capsule run from local Y 0 up to 3.9, resting on
            // the root's origin.
            rootCollider.center = new Vector3(0f, 1.95f, 0f);
            rootCollider.radius = 0.30f;
            rootCollider.height = 3.9f;

            Transform detect = prefab.transform.Find("CollisionDetect") ?? prefab.transform.Find("Collision") ?? FindOrCreateChild(prefab.transform, "CollisionDetect", HitboxLocalPosition);
            TrySetTag(detect.gameObject, "Enemy");
            TrySetLayer(detect.gameObject, "Enemies");

            Collider detectCollider = detect.GetComponent<Collider>();
            // Only a newly added collider is sized here; an existing one keeps its shape until
            // AlignBodyMarkers calls FitHitbox later in PreparePrefab.
            if (detectCollider == null) {
                detectCollider = detect.gameObject.AddComponent<CapsuleCollider>();
                FitHitbox(detectCollider);
            }
            detectCollider.enabled = true;
            detectCollider.isTrigger = true;

            // Disables every other collider on the detector so it has just one trigger volume.
            Collider[] others = detect.GetComponents<Collider>();
            for (int i = 0; i < others.Length; i++) {
                if (others[i] != null && others[i] != detectCollider) others[i].enabled = false;
            }
            // Kinematic rigidbody so the trigger collider produces trigger events without physics
            // moving the child.
            Rigidbody body = detect.GetComponent<Rigidbody>() ?? detect.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;

            EnemyAICollisionDetect collisionDetect = detect.GetComponent<EnemyAICollisionDetect>() ?? detect.gameObject.AddComponent<EnemyAICollisionDetect>();
            collisionDetect.mainScript = ai;
            collisionDetect.alwaysAllowHitting = true;
            collisionDetect.canCollideWithEnemies = false;
            collisionDetect.onlyCollideWhenGrounded = false;
            // Covers detectors elsewhere in the hierarchy, so no detector points at another AI
            // script.
            RepairCollisionDetectMainScripts(prefab, ai);
        }

        /// <summary>
        /// Returns how many detectors were re-pointed at this AI; detectors already pointing at it
        /// aren't counted, though their flags are still reset. A null root or AI returns 0 without
        /// touching anything.
        /// </summary>
        internal static int RepairCollisionDetectMainScripts(GameObject root, CreepyDollAI ai) {
            if (root == null || ai == null) return 0;

            EnemyAICollisionDetect[] detectors = root.GetComponentsInChildren<EnemyAICollisionDetect>(true);
            int repaired = 0;
            for (int i = 0; i < detectors.Length; i++) {
                EnemyAICollisionDetect detector = detectors[i];
                if (detector == null) continue;
                if (detector.mainScript != ai) {
                    detector.mainScript = ai;
                    repaired++;
                }
                detector.alwaysAllowHitting = true;
                detector.canCollideWithEnemies = false;
                detector.onlyCollideWhenGrounded = false;
            }
            return repaired;
        }

        /// <summary>
        /// Turns off every collider under VisualRoot except those belonging to a scan node, so the
        /// mesh doesn't collide alongside the root capsule. Returns how many were disabled, 0 when
        /// there is no VisualRoot.
        /// </summary>
        internal static int DisablePhysicalVisualColliders(GameObject root) {
            if (root == null) return 0;
            Transform visualRoot = root.transform.Find("VisualRoot");
            if (visualRoot == null) return 0;

            Collider[] colliders = visualRoot.GetComponentsInChildren<Collider>(true);
            int disabled = 0;
            for (int i = 0; i < colliders.Length; i++) {
                Collider collider = colliders[i];
                if (collider == null || collider.GetComponentInParent<ScanNodeProperties>() != null) continue;
                collider.enabled = false;
                disabled++;
            }
            return disabled;
        }

        /// <summary>
        /// Derives both lookup keys from the file name, so "idle 1.mp3" is tried as the asset "idle
        /// 1" and then by the path ending "/idle 1.mp3". A null result is logged as a warning and
        /// returned.
        /// </summary>
        private static AudioClip LoadBundleAudioClip(string fileName) {
            AudioClip clip = LoadBundleAsset<AudioClip>(Path.GetFileNameWithoutExtension(fileName), "/" + fileName);
            if (clip == null) {
                Log?.LogWarning("[CreepyDoll] Missing bundled audio clip '" + fileName + "'.");
            }
            return clip;
        }

        /// <summary>
        /// Missing clips are skipped, so the result never contains null entries but can be empty.
        /// </summary>
        private static AudioClip[] LoadBundleAudioClips(params string[] fileNames) {
            List<AudioClip> clips = new List<AudioClip>(fileNames.Length);
            for (int i = 0; i < fileNames.Length; i++) {
                AudioClip clip = LoadBundleAudioClip(fileNames[i]);
                if (clip != null) {
                    clips.Add(clip);
                }
            }
            return clips.ToArray();
        }

        /// <summary>
        /// Builds or reuses the shared visual and dark materials, then visits each renderer.
        /// Particle renderers and any under a scan node are skipped. The rest are re-enabled, moved
        /// to layer 0, made to cast and receive shadows, and given the shared materials. Returns
        /// the count of renderers processed. The context string only labels the log output.
        /// </summary>
        internal static int RepairVisuals(GameObject root, string context) {
            if (root == null) return 0;
            Material extracted = CreateRuntimeVisualMaterial(root);
            // The dark material is created with the visual material's shader so both render in the
            // same pipeline. With no visual material it falls back to its own shader search.
            Material darkRigid = CreateRuntimeDarkMaterial(extracted != null ? extracted.shader : null);
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            int rendererCount = 0;
            int skinnedCount = 0;
            int meshCount = 0;
            int eyeGlowSlots = 0;
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                if (renderer.GetComponentInParent<ScanNodeProperties>() != null) continue;
                // Activates the renderer's chain up to the root, because an enabled renderer under
                // an inactive parent still wouldn't draw.
                EnsureHierarchyActive(renderer.transform, root.transform);
                renderer.gameObject.layer = 0;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.allowOcclusionWhenDynamic = false;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                // Passing null clears any per-renderer property overrides, which would otherwise
                // take precedence over the values on the shared material.
                renderer.SetPropertyBlock(null);

                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null) {
                    skinnedCount++;
                    skinned.updateWhenOffscreen = true;
                    // Fixed bounds, a 12-unit cube around local Y 1.05, and updating while
                    // offscreen keep the skinned mesh from being culled when animation moves it
                    // past its original bounds.
                    skinned.localBounds = new Bounds(new Vector3(0f, 1.05f, 0f), new Vector3(12f, 12f, 12f));
                } else if (renderer is MeshRenderer) {
                    meshCount++;
                }

                // Without a visual material, renderers keep their original materials and no
                // eye-glow slots are counted.
                if (extracted != null) {
                    eyeGlowSlots += AssignMaterial(renderer, extracted, darkRigid);
                }
                rendererCount++;
            }

            if (Log != null) {
                string texture = GetPrimaryTextureName(extracted);
                Log.LogInfo("[CreepyDoll] Visual repair (" + context + ") on '" + root.name + "': renderers=" + rendererCount + ", skinned=" + skinnedCount + ", mesh=" + meshCount + ", material=" + (extracted?.shader?.name ?? "none") + " (forced runtime), darkMaterial=" + (darkRigid?.shader?.name ?? "none") + ", texture=" + texture + ".");
                LogVisualDiagnostics(root, context);
                // The eye-glow summary is logged only for the "prefab" context, once per patched
                // prefab, not for every other context.
                if (string.Equals(context, "prefab", StringComparison.Ordinal)) {
                    LogEyeGlowMaterial(extracted, eyeGlowSlots);
                }
            }

            return rendererCount;
        }

        private static void LogEyeGlowMaterial(Material material, int dedicatedSlots) {
            string summary = dedicatedSlots > 0
                ? FormattableString.Invariant($"eye glow: dedicated slot(s)={dedicatedSlots}")
                : "eye glow: shared body slot (notice flare off, stun dims only)";
            if (material == null) {
                Log.LogInfo("[CreepyDoll] Runtime visual material: none. " + summary);
                return;
            }

            Texture emissiveMap = GetTextureIfPresent(material, "_EmissiveColorMap");
            string emissiveColor = material.HasProperty("_EmissiveColor")
                ? material.GetColor("_EmissiveColor").ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                : "<none>";
            string keywords = string.Join(" ", material.shaderKeywords);
            Log.LogInfo(FormattableString.Invariant(
                $"[CreepyDoll] Runtime visual material '{material.name}': shader={(material.shader != null ? material.shader.name : "<none>")}, keywords=[{keywords}], _EmissiveColorMap={(emissiveMap != null ? emissiveMap.name : "<none>")}, _EmissiveColor={emissiveColor}. {summary}"));
        }

        /// <summary>
        /// Returns the first non-scan-node material that has a texture in any of the four
        /// base-colour slots MaterialHasVisualTexture checks, or null.
        /// </summary>
        private static Material FindExistingVisualMaterial(GameObject root) {
            if (root == null) return null;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.GetComponentInParent<ScanNodeProperties>() != null) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;
                for (int j = 0; j < materials.Length; j++) {
                    Material material = materials[j];
                    if (MaterialHasVisualTexture(material)) return material;
                }
            }
            return null;
        }

        private static bool MaterialHasVisualTexture(Material material) {
            if (material == null || material.shader == null) {
                return false;
            }
            // Checks the base-colour slot names used by the different pipelines; a material needs
            // only one of them filled.
            return GetTextureIfPresent(material, "_BaseColorMap") != null
                || GetTextureIfPresent(material, "_MainTex") != null
                || GetTextureIfPresent(material, "_UnlitColorMap") != null
                || GetTextureIfPresent(material, "_BaseMap") != null;
        }

        private static string GetPrimaryTextureName(Material material) {
            Texture texture = GetTextureIfPresent(material, "_BaseColorMap")
                ?? GetTextureIfPresent(material, "_MainTex")
                ?? GetTextureIfPresent(material, "_UnlitColorMap")
                ?? GetTextureIfPresent(material, "_BaseMap");
            return texture != null ? texture.name : "<none>";
        }

        /// <summary>
        /// Sets an absolute rotation instead of adding to the current one, so repeated calls don't
        /// accumulate. Does nothing when there is no direct VisualRoot child.
        /// </summary>
        internal static void ApplyVisualYawOffset(GameObject root, string context, bool log = true) {
            if (root == null) return;
            Transform visualRoot = root.transform.Find("VisualRoot");
            if (visualRoot == null) return;

            float yaw = VisualYawOffsetDegrees;
            visualRoot.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (log) {
                Log?.LogInfo("[CreepyDoll] Applied visual yaw offset " + yaw.ToString("0.##") + " degrees to '" + GetHierarchyPath(root.transform, visualRoot) + "' (" + context + ").");
            }
        }

        internal static void ConfigureAnimatorForCurrentMode(Animator animator, string context) {
            if (animator == null) return;
            // Root motion is off so animation clips don't move the transform; position stays with
            // the NavMeshAgent. AlwaysAnimate keeps animating when no camera sees the renderer.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            if (!StaticVisualTestMode) {
                animator.enabled = true;
                return;
            }
            // Reached only in static test mode. The controller name is read before it is cleared
            // so the warning can report what was removed.
            string controllerName = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "<none>";
            animator.runtimeAnimatorController = null;
            animator.enabled = false;
            Log?.LogWarning("[CreepyDoll] Static visual test mode is ON for " + context + "; disabled Animator '" + animator.name + "' controller '" + controllerName + "'. This spawn should show the imported/rest doll mesh without pack animation deformation.");
        }

        /// <summary>
        /// Logs the state, shader, material slots and bounds of at most the first four
        /// non-scan-node renderers, and warns when there are none. Does nothing when logging isn't
        /// set up yet.
        /// </summary>
        internal static void LogVisualDiagnostics(GameObject root, string context) {
            if (root == null || Log == null) return;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            int diagnosed = 0;
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.GetComponentInParent<ScanNodeProperties>() != null) continue;
                Material material = renderer.sharedMaterial;
                string shader = material != null && material.shader != null ? material.shader.name : "<none>";
                string bounds = "center=" + renderer.bounds.center + ", size=" + renderer.bounds.size;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                string skinnedInfo = skinned != null
                    ? ", updateWhenOffscreen=" + skinned.updateWhenOffscreen + ", rootBone=" + (skinned.rootBone != null ? skinned.rootBone.name : "<none>")
                    : string.Empty;
                string slots = GetMaterialSlotSummary(renderer);
                Log.LogInfo("[CreepyDoll] Visual " + context + " renderer '" + GetHierarchyPath(root.transform, renderer.transform) + "': active=" + renderer.gameObject.activeInHierarchy + ", enabled=" + renderer.enabled + ", layer=" + renderer.gameObject.layer + ", shader=" + shader + ", materials=" + slots + ", " + bounds + skinnedInfo + ".");
                diagnosed++;
                if (diagnosed >= 4) break;
            }
            if (diagnosed == 0) {
                Log.LogWarning("[CreepyDoll] Visual diagnostics (" + context + ") found no non-scan renderers under '" + root.name + "'.");
            }
        }

        private static string GetMaterialSlotSummary(Renderer renderer) {
            if (renderer == null) return "[]";
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) return "[]";
            string[] parts = new string[materials.Length];
            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                string name = material != null ? material.name : "<null>";
                string shader = material != null && material.shader != null ? material.shader.name : "<none>";
                parts[i] = i + ":" + name + "/" + shader;
            }
            return "[" + string.Join(", ", parts) + "]";
        }

        /// <summary>
        /// Goes through the slots one by one. Eye-glow slots keep their material and are counted.
        /// Dark slots get the shared dark material, unless they hold a bundled dark or rigid
        /// material that is kept, and fall back to the visual material when no dark one exists.
        /// Every other slot gets the visual material. A renderer with no slots just gets the visual
        /// material and reports 0.
        /// </summary>
        private static int AssignMaterial(Renderer renderer, Material material, Material darkMaterial) {
            if (renderer == null || material == null) return 0;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) {
                renderer.sharedMaterial = material;
                return 0;
            }
            int eyeGlowSlots = 0;
            for (int i = 0; i < materials.Length; i++) {
                if (materials[i] != null && HushdollEyeGlow.IsEyeGlowMaterialName(materials[i].name)) {
                    eyeGlowSlots++;
                } else if (IsDarkMaterialSlot(materials[i], i, materials.Length)) {
                    materials[i] = ShouldPreserveDarkMaterial(materials[i]) ? materials[i] : (darkMaterial ?? material);
                } else {
                    materials[i] = material;
                }
            }
            // The sharedMaterials getter returns a copy, so the edited array must be assigned back
            // for the changes to apply.
            renderer.sharedMaterials = materials;
            return eyeGlowSlots;
        }

        /// <summary>
        /// A slot counts as dark when its material name contains "dark" or "rigid", or when it is
        /// slot 0 of several. So for slots ["Body", "Eyes"], slot 0 is dark. A null material
        /// contributes an empty name, and only the index rule can apply to it.
        /// </summary>
        private static bool IsDarkMaterialSlot(Material material, int index, int materialCount) {
            string name = material != null ? material.name : string.Empty;
            return name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rigid", StringComparison.OrdinalIgnoreCase) >= 0
                || (materialCount > 1 && index == 0);
        }

        /// <summary>
        /// Keeps bundled materials whose names mention dark or rigid. Names of the runtime dark
        /// materials are excluded, so a second pass swaps them back to the current shared dark
        /// material instead of keeping a stale copy.
        /// </summary>
        private static bool ShouldPreserveDarkMaterial(Material material) {
            if (material == null) return false;
            string name = material.name ?? string.Empty;
            if (name.IndexOf("CreepyDollDarkRigid", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("RuntimeDarkRigid", StringComparison.OrdinalIgnoreCase) >= 0) {
                return false;
            }
            return name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rigid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Built once and cached. The shader search prefers HDRP Lit, then HDRP Unlit, then
        /// built-in and URP shaders. The base texture comes from the best-scoring bundle texture or
        /// the prefab's own materials. Normal, mask, metallic, occlusion and eye-emissive textures
        /// are each picked by their own scoring. Returns null, and caches nothing, when no shader
        /// is found.
        /// </summary>
        private static Material CreateRuntimeVisualMaterial(GameObject root) {
            if (_runtimeVisualMaterial != null) {
                return _runtimeVisualMaterial;
            }

            Shader shader = Shader.Find("HDRP/Lit")
                ?? Shader.Find("High Definition Render Pipeline/Lit")
                ?? Shader.Find("HDRenderPipeline/Lit")
                ?? Shader.Find("HDRP/Unlit")
                ?? Shader.Find("High Definition Render Pipeline/Unlit")
                ?? Shader.Find("HDRenderPipeline/Unlit")
                ?? Shader.Find("Standard")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Unlit/Texture")
                ?? Shader.Find("Unlit/Color");
            if (shader == null) {
                Log?.LogWarning("[CreepyDoll] Could not find a compatible runtime shader for the visual material.");
                return null;
            }

            Texture texture = FindBaseTextureFromPrefab(root);
            Texture normalTexture = FindBundledTextureByScore(ScoreNormalTextureAssetName);
            Texture maskMapTexture = FindBundledTextureByScore(ScoreMaskMapTextureAssetName);
            Texture metallicTexture = FindBundledTextureByScore(ScoreMetallicTextureAssetName);
            Texture occlusionTexture = FindBundledTextureByScore(ScoreAmbientOcclusionTextureAssetName);
            Texture pinpointEmissiveTexture = FindBundledTextureByScore(ScoreEyePinpointTextureAssetName);

            _runtimeVisualMaterial = new Material(shader);
            _runtimeVisualMaterial.name = "CreepyDoll_RuntimeVisible";
            _runtimeVisualMaterial.doubleSidedGI = true;
            // Forces the opaque geometry queue, matching the transparency and alpha keywords
            // disabled further down.
            _runtimeVisualMaterial.renderQueue = (int)RenderQueue.Geometry;

            if (texture != null) {
            // Writes the texture into every slot name the supported shaders use;
            // SetTextureIfPresent ignores slots the chosen shader lacks.
            SetTextureIfPresent(_runtimeVisualMaterial, "_BaseColorMap", texture);
            SetTextureIfPresent(_runtimeVisualMaterial, "_MainTex", texture);
            SetTextureIfPresent(_runtimeVisualMaterial, "_UnlitColorMap", texture);
            SetTextureIfPresent(_runtimeVisualMaterial, "_BaseMap", texture);
            SetColorIfPresent(_runtimeVisualMaterial, "_UnlitColor", Color.white);
            SetColorIfPresent(_runtimeVisualMaterial, "_BaseColor", Color.white);
            SetColorIfPresent(_runtimeVisualMaterial, "_Color", Color.white);
            Log?.LogInfo("[CreepyDoll] Runtime visual material using texture '" + texture.name + "' with shader '" + shader.name + "'.");
            } else {
                // Without any base texture, the material is tinted a fixed pink and a warning is
                // logged.
                Color fallback = new Color(1f, 0.2f, 0.85f, 1f);
                SetColorIfPresent(_runtimeVisualMaterial, "_UnlitColor", fallback);
                SetColorIfPresent(_runtimeVisualMaterial, "_BaseColor", fallback);
                SetColorIfPresent(_runtimeVisualMaterial, "_Color", fallback);
                Log?.LogWarning("[CreepyDoll] Runtime visual material could not find a texture; using fallback color with shader '" + shader.name + "'.");
            }

            bool usePackMask = false;
            if (normalTexture != null) {
                SetTextureIfPresent(_runtimeVisualMaterial, "_NormalMap", normalTexture);
                SetTextureIfPresent(_runtimeVisualMaterial, "_BumpMap", normalTexture);
                SetFloatIfPresent(_runtimeVisualMaterial, "_NormalScale", 1f);
                SetFloatIfPresent(_runtimeVisualMaterial, "_BumpScale", 1f);
                SetFloatIfPresent(_runtimeVisualMaterial, "_NormalMapSpace", 0f);
                _runtimeVisualMaterial.EnableKeyword("_NORMALMAP");
                _runtimeVisualMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            if (maskMapTexture != null) {
                SetTextureIfPresent(_runtimeVisualMaterial, "_MaskMap", maskMapTexture);
                _runtimeVisualMaterial.EnableKeyword("_MASKMAP");
            }

            // Pinpoint eye mode needs all three textures together. It switches emission to the eye
            // texture at strength 8, and turns off double-sided rendering and geometric specular
            // AA.
            bool pinpointEyeMode = pinpointEmissiveTexture != null
                && normalTexture != null
                && maskMapTexture != null;
            if (pinpointEyeMode) {
                SetTextureIfPresent(_runtimeVisualMaterial, "_EmissiveColorMap", pinpointEmissiveTexture);
                _runtimeVisualMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
                _runtimeVisualMaterial.EnableKeyword("_DISABLE_SSR_TRANSPARENT");
            }

            if (metallicTexture != null) {
                SetTextureIfPresent(_runtimeVisualMaterial, "_MetallicGlossMap", metallicTexture);
            }

            if (occlusionTexture != null) {
                SetTextureIfPresent(_runtimeVisualMaterial, "_OcclusionMap", occlusionTexture);
            }

            // True only for a mask-map name that contains "maskmap" but not "hdrp". Example:
            // "creepydoll_maskmap.png" raises smoothness to 0.35, while
            // "creepydoll_hdrp_maskmap.png" keeps 0.28.
            usePackMask = maskMapTexture != null
                && maskMapTexture.name != null
                && maskMapTexture.name.IndexOf("hdrp", StringComparison.OrdinalIgnoreCase) < 0
                && maskMapTexture.name.IndexOf("maskmap", StringComparison.OrdinalIgnoreCase) >= 0;
            SetFloatIfPresent(_runtimeVisualMaterial, "_Metallic", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_Smoothness", usePackMask ? 0.35f : 0.28f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_SmoothnessRemapMin", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_SmoothnessRemapMax", 0.35f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_Glossiness", usePackMask ? 0.35f : 0.28f);

            SetFloatIfPresent(_runtimeVisualMaterial, "_SurfaceType", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_BlendMode", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_AlphaCutoffEnable", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_ZWrite", 1f);
            // A cull value of 0 is CullMode.Off. It is written under every cull property name the
            // candidate shaders might use, so back faces are drawn.
            SetFloatIfPresent(_runtimeVisualMaterial, "_Cull", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_CullMode", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_CullModeForward", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_OpaqueCullMode", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_TransparentCullMode", 0f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_DoubleSidedEnable", pinpointEyeMode ? 0f : 1f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_EmissiveIntensity", pinpointEyeMode ? EyePinpointEmission : 0.25f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_AlbedoAffectEmissive", pinpointEyeMode ? 0f : 1f);
            // The negative third component mirrors the normal for back faces, matching the
            // double-sided setting above.
            SetColorIfPresent(_runtimeVisualMaterial, "_DoubleSidedConstants", new Color(1f, 1f, -1f, 0f));
            SetColorIfPresent(_runtimeVisualMaterial, "_EmissiveColor", pinpointEyeMode ? new Color(EyePinpointEmission, EyePinpointEmission, EyePinpointEmission, 1f) : new Color(0.12f, 0.12f, 0.12f, 1f));
            _runtimeVisualMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _runtimeVisualMaterial.DisableKeyword("_ALPHATEST_ON");
            _runtimeVisualMaterial.DisableKeyword("_ALPHABLEND_ON");
            _runtimeVisualMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Turns off keywords whose textures are missing, so the shader doesn't sample empty
            // normal or mask slots.
            if (normalTexture == null) {
                _runtimeVisualMaterial.DisableKeyword("_NORMALMAP");
                _runtimeVisualMaterial.DisableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            if (maskMapTexture == null) {
                _runtimeVisualMaterial.DisableKeyword("_MASKMAP");
            }
            if (pinpointEyeMode) {
                _runtimeVisualMaterial.DisableKeyword("_DOUBLESIDED_ON");
            } else {
                _runtimeVisualMaterial.EnableKeyword("_DOUBLESIDED_ON");
            }
            SetFloatIfPresent(_runtimeVisualMaterial, "_EnableGeometricSpecularAA", pinpointEyeMode ? 0f : 1f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_SpecularAAScreenSpaceVariance", 0.1f);
            SetFloatIfPresent(_runtimeVisualMaterial, "_SpecularAAThreshold", 0.2f);
            // The keyword is enabled only when the shader actually has the matching property,
            // avoiding a keyword the shader can't use.
            if (!pinpointEyeMode && _runtimeVisualMaterial.HasProperty("_EnableGeometricSpecularAA")) {
                _runtimeVisualMaterial.EnableKeyword("_ENABLE_GEOMETRIC_SPECULAR_AA");
            }

            return _runtimeVisualMaterial;
        }

        /// <summary>
        /// Built once and cached. Uses the passed shader when given and otherwise searches the same
        /// chain as the visual material, without the unlit texture shader. Returns null when
        /// nothing is found; AssignMaterial then falls back to the visual material for dark slots.
        /// </summary>
        private static Material CreateRuntimeDarkMaterial(Shader shader) {
            if (_runtimeDarkMaterial != null) {
                return _runtimeDarkMaterial;
            }

            shader = shader
                ?? Shader.Find("HDRP/Lit")
                ?? Shader.Find("High Definition Render Pipeline/Lit")
                ?? Shader.Find("HDRenderPipeline/Lit")
                ?? Shader.Find("HDRP/Unlit")
                ?? Shader.Find("High Definition Render Pipeline/Unlit")
                ?? Shader.Find("HDRenderPipeline/Unlit")
                ?? Shader.Find("Standard")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Unlit/Color");
            if (shader == null) {
                return null;
            }

            _runtimeDarkMaterial = new Material(shader);
            _runtimeDarkMaterial.name = "CreepyDoll_RuntimeDarkRigid";
            _runtimeDarkMaterial.doubleSidedGI = true;
            _runtimeDarkMaterial.renderQueue = (int)RenderQueue.Geometry;

            // A fixed dark grey, with low smoothness, no textures, and the same opaque,
            // double-sided, no-cull setup as the visual material.
            Color darkColor = new Color(0.24f, 0.235f, 0.25f, 1f);
            SetColorIfPresent(_runtimeDarkMaterial, "_UnlitColor", darkColor);
            SetColorIfPresent(_runtimeDarkMaterial, "_BaseColor", darkColor);
            SetColorIfPresent(_runtimeDarkMaterial, "_Color", darkColor);
            SetFloatIfPresent(_runtimeDarkMaterial, "_Metallic", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_Smoothness", 0.12f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_SmoothnessRemapMin", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_SmoothnessRemapMax", 0.18f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_Glossiness", 0.12f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_SurfaceType", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_BlendMode", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_AlphaCutoffEnable", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_ZWrite", 1f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_Cull", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_CullMode", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_CullModeForward", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_OpaqueCullMode", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_TransparentCullMode", 0f);
            SetFloatIfPresent(_runtimeDarkMaterial, "_DoubleSidedEnable", 1f);
            SetColorIfPresent(_runtimeDarkMaterial, "_DoubleSidedConstants", new Color(1f, 1f, -1f, 0f));
            _runtimeDarkMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _runtimeDarkMaterial.DisableKeyword("_ALPHATEST_ON");
            _runtimeDarkMaterial.DisableKeyword("_ALPHABLEND_ON");
            _runtimeDarkMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            _runtimeDarkMaterial.DisableKeyword("_NORMALMAP");
            _runtimeDarkMaterial.DisableKeyword("_NORMALMAP_TANGENT_SPACE");
            _runtimeDarkMaterial.EnableKeyword("_DOUBLESIDED_ON");

            return _runtimeDarkMaterial;
        }

        /// <summary>
        /// Prefers the best-scoring bundled texture. Failing that, it takes the first base-colour
        /// texture on any non-particle renderer of the prefab, checking the slot names in the same
        /// order as GetPrimaryTextureName.
        /// </summary>
        private static Texture FindBaseTextureFromPrefab(GameObject root) {
            if (root == null) return null;
            Texture bundled = FindBestBundledTexture();
            if (bundled != null) return bundled;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;
                for (int j = 0; j < materials.Length; j++) {
                    Material material = materials[j];
                    if (material == null) continue;
                    Texture texture = GetTextureIfPresent(material, "_BaseColorMap")
                        ?? GetTextureIfPresent(material, "_MainTex")
                        ?? GetTextureIfPresent(material, "_UnlitColorMap")
                        ?? GetTextureIfPresent(material, "_BaseMap");
                    if (texture != null) return texture;
                }
            }
            return null;
        }

        private static Texture FindBestBundledTexture() {
            return FindBundledTextureByScore(ScoreTextureAssetName);
        }

        /// <summary>
        /// Looks only at .jpg and .png asset paths. It loads a texture only when its score beats
        /// the best so far, so ties keep the earlier asset and lower scores are never loaded. The
        /// result is returned only if the best score is positive; with no candidates the score
        /// stays int.MinValue and the method returns null.
        /// </summary>
        private static Texture FindBundledTextureByScore(Func<string, int> scoreTexture) {
            if (ModAssets == null || scoreTexture == null) return null;
            Texture best = null;
            int bestScore = int.MinValue;
            foreach (string name in ModAssets.GetAllAssetNames()) {
                string normalized = name.Replace('\\', '/');
                if (!normalized.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    && !normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                int score = scoreTexture(normalized);
                if (score <= bestScore) continue;
                Texture texture = ModAssets.LoadAsset<Texture>(name);
                if (texture != null) {
                    best = texture;
                    bestScore = score;
                }
            }
            return bestScore > 0 ? best : null;
        }

        /// <summary>
        /// Adds points for base-colour hints and subtracts for other map types.
        /// "assets/textures/creepydoll_basecolor.png" scores 100 + 80 + 40 + 20 = 240, the last 20
        /// for "texture" inside "textures". "assets/textures/creepydoll_normal.png" scores 100 + 20
        /// - 100 = 20: still positive, but far lower.
        /// </summary>
        private static int ScoreTextureAssetName(string normalized) {
            int score = 0;
            if (normalized.IndexOf("/textures/", StringComparison.OrdinalIgnoreCase) >= 0) score += 100;
            if (normalized.IndexOf("lambert1_albedo", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
            if (normalized.IndexOf("albedo", StringComparison.OrdinalIgnoreCase) >= 0) score += 50;
            if (normalized.IndexOf("diffuse", StringComparison.OrdinalIgnoreCase) >= 0) score += 40;
            if (normalized.IndexOf("creepydoll_basecolor", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
            if (normalized.IndexOf("basecolor", StringComparison.OrdinalIgnoreCase) >= 0) score += 40;
            if (normalized.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) score -= 80;
            if (normalized.IndexOf("texture", StringComparison.OrdinalIgnoreCase) >= 0) score += 20;
            if (normalized.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0) score -= 100;
            if (normalized.IndexOf("emissive", StringComparison.OrdinalIgnoreCase) >= 0) score -= 200;
            if (normalized.IndexOf("roughness", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("metallic", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("_ao", StringComparison.OrdinalIgnoreCase) >= 0) score -= 80;
            return score;
        }

        /// <summary>
        /// The -100 baseline means a bare "normal" name scores -20 and is rejected.
        /// "creepydoll_normal.png" scores -100 + 200 + 80 = 180, and any name with "mask" or
        /// another map type drops well below zero.
        /// </summary>
        private static int ScoreNormalTextureAssetName(string normalized) {
            int score = -100;
            if (normalized.IndexOf("lambert1_normal", StringComparison.OrdinalIgnoreCase) >= 0) score += 220;
            if (normalized.IndexOf("creepydoll_normal", StringComparison.OrdinalIgnoreCase) >= 0) score += 200;
            if (normalized.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
            if (normalized.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) score -= 200;
            if (normalized.IndexOf("albedo", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("diffuse", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("roughness", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("metallic", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("_ao", StringComparison.OrdinalIgnoreCase) >= 0) score -= 200;
            return score;
        }

        /// <summary>
        /// "creepydoll_hdrp_maskmap" scores -100 + 260 + 120 + 90 = 370 against 350 for
        /// "creepydoll_maskmap", so the HDRP variant wins when both exist. A plain "maskmap" name
        /// still scores 110.
        /// </summary>
        private static int ScoreMaskMapTextureAssetName(string normalized) {
            int score = -100;
            if (normalized.IndexOf("creepydoll_hdrp_maskmap", StringComparison.OrdinalIgnoreCase) >= 0) score += 260;
            if (normalized.IndexOf("creepydoll_maskmap", StringComparison.OrdinalIgnoreCase) >= 0) score += 240;
            if (normalized.IndexOf("maskmap", StringComparison.OrdinalIgnoreCase) >= 0) score += 120;
            if (normalized.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) score += 90;
            if (normalized.IndexOf("metallic", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("_ao", StringComparison.OrdinalIgnoreCase) >= 0) score -= 200;
            if (normalized.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("albedo", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("diffuse", StringComparison.OrdinalIgnoreCase) >= 0) score -= 200;
            return score;
        }

        /// <summary>
        /// Scores 1 for a match and 0 otherwise. Only positive results count, and ties don't
        /// replace, so the first matching asset is used.
        /// </summary>
        private static int ScoreEyePinpointTextureAssetName(string normalized) {
            return normalized.IndexOf("creepydoll_emissive", StringComparison.OrdinalIgnoreCase) >= 0
                ? 1
                : 0;
        }

        /// <summary>
        /// "lambert1_metallic" scores -100 + 220 + 80 = 200; any other "metallic" name scores -20
        /// and is rejected.
        /// </summary>
        private static int ScoreMetallicTextureAssetName(string normalized) {
            int score = -100;
            if (normalized.IndexOf("lambert1_metallic", StringComparison.OrdinalIgnoreCase) >= 0) score += 220;
            if (normalized.IndexOf("metallic", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
            return score;
        }

        /// <summary>
        /// "lambert1_ao" also contains "_ao", so it scores -100 + 220 + 80 = 200; other "_ao" or
        /// "occlusion" names reach only -20 and are rejected.
        /// </summary>
        private static int ScoreAmbientOcclusionTextureAssetName(string normalized) {
            int score = -100;
            if (normalized.IndexOf("lambert1_ao", StringComparison.OrdinalIgnoreCase) >= 0) score += 220;
            if (normalized.IndexOf("_ao", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("occlusion", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
            return score;
        }
        /// <summary>
        /// The HasProperty checks let one code path configure whichever shader was found, skipping
        /// property names that shader lacks. The setters below also skip a null material, and the
        /// texture setter skips a null texture.
        /// </summary>
        private static Texture GetTextureIfPresent(Material material, string property) {
            return material != null && material.HasProperty(property) ? material.GetTexture(property) : null;
        }

        private static void SetTextureIfPresent(Material material, string property, Texture value) {
            if (material != null && value != null && material.HasProperty(property)) material.SetTexture(property, value);
        }

        private static void SetColorIfPresent(Material material, string property, Color value) {
            if (material != null && material.HasProperty(property)) material.SetColor(property, value);
        }

        private static void SetFloatIfPresent(Material material, string property, float value) {
            if (material != null && material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// Activates the child and each parent up to and including stopAt. If stopAt isn't an
        /// ancestor, the walk continues to the top of the hierarchy.
        /// </summary>
        private static void EnsureHierarchyActive(Transform child, Transform stopAt) {
            Transform current = child;
            while (current != null) {
                current.gameObject.SetActive(true);
                if (current == stopAt) break;
                current = current.parent;
            }
        }

        /// <summary>
        /// Builds a path like "SyroLix/VisualRoot/Body". A child outside the root's hierarchy
        /// yields its full path prefixed with the root's name, and the root itself yields just its
        /// name.
        /// </summary>
        private static string GetHierarchyPath(Transform root, Transform child) {
            if (root == null || child == null) return "<unknown>";
            string path = child.name;
            Transform current = child.parent;
            while (current != null && current != root) {
                path = current.name + "/" + path;
                current = current.parent;
            }
            if (child == root) return root.name;
            return root.name + "/" + path;
        }

        /// <summary>
        /// Looks only at direct children of the prefab root. Returns null when the child is missing
        /// or has no AudioSource.
        /// </summary>
        private static AudioSource FindAudioSource(GameObject prefab, string name) {
            Transform t = prefab.transform.Find(name);
            return t != null ? t.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// Reuses an existing direct child of that name unchanged; the position is applied only to
        /// a newly created child.
        /// </summary>
        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition) {
            Transform existing = parent.Find(name);
            if (existing != null) return existing;

            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        private static EnemyType CreateEnemyType(GameObject prefab) {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            ConfigureEnemyType(type, prefab);
            return type;
        }

        /// <summary>
        /// Overwrites these fields whether the type came from the bundle or was just created, so
        /// config values replace whatever the asset held. The probability curve is a flat 1 across
        /// the day. The spawn-count falloff runs linearly from 1 down to 0.
        /// </summary>
        private static void ConfigureEnemyType(EnemyType enemyType, GameObject prefab) {
            enemyType.enemyName = "Hushdoll";
            enemyType.enemyPrefab = prefab;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = ModConfig.MaxCount.Value;
            enemyType.canDie = false;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = false;
            enemyType.destroyOnDeath = false;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.pushPlayerForce = 0f;
            enemyType.pushPlayerDistance = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.doorSpeedMultiplier = 1f;
            enemyType.SizeLimit = NavSizeLimit.SmallSpaces;
            ObnoTec.Shared.CreatureSfx.Apply(
                enemyType,
                prefab.GetComponent<CreepyDollAI>(),
                null,
                null,
                null);
        }

        /// <summary>
        /// Assigning a tag that isn't defined in the project throws in Unity; the exception is
        /// swallowed and the object keeps its previous tag.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag) {
            try {
                gameObject.tag = tag;
            } catch {
            }
        }

        /// <summary>
        /// Tries the project's layer name first, then the fixed fallback index. The layer is
        /// applied only when the result is a valid index from 0 to 31; otherwise a warning is
        /// logged and the object keeps its current layer.
        /// </summary>
        private static void TrySetLayer(GameObject gameObject, string layerName) {
            if (gameObject == null) return;
            int layer = LayerMask.NameToLayer(layerName);
            string resolvedVia = "NameToLayer";
            if (layer < 0) {
                layer = ResolveLayerFallback(layerName);
                resolvedVia = "fallback";
            }
            if (layer >= 0 && layer <= 31) {
                gameObject.layer = layer;
                Log?.LogInfo("[CreepyDoll] Layer '" + layerName + "' resolved to " + layer + " via " + resolvedVia + " for '" + gameObject.name + "'.");
            } else {
                Log?.LogWarning("[CreepyDoll] Layer '" + layerName + "' unresolved (NameToLayer and fallback both failed); '" + gameObject.name + "' stays on layer " + gameObject.layer + ".");
            }
        }

        /// <summary>
        /// Returns fixed indices for the two layer names this plugin uses, and -1 for any other
        /// name, which TrySetLayer treats as unresolved.
        /// </summary>
        private static int ResolveLayerFallback(string layerName) {
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase)) return 22;
            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase)) return 19;
            return -1;
        }

        /// <summary>
        /// Derives a stable GlobalObjectIdHash from a fixed identity string: the first four bytes
        /// of its MD5 digest become a uint. Every machine running the plugin then computes the same
        /// ID for the prefab. The value is written through a property when one is writable,
        /// otherwise through a field of that name. Without a NetworkObject nothing changes, and any
        /// exception is logged as a warning.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab, string key) {
            try {
                Unity.Netcode.NetworkObject networkObject = prefab.GetComponent<Unity.Netcode.NetworkObject>();
                if (networkObject == null) return;
                string identity = "zenririx.lethalcompany.creepydoll." + key;
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                byte[] value = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(identity));
                uint hash = BitConverter.ToUInt32(value, 0);
                PropertyInfo property = typeof(Unity.Netcode.NetworkObject).GetProperty("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite) {
                    property.SetValue(networkObject, hash);
                } else {
                    FieldInfo field = typeof(Unity.Netcode.NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null) field.SetValue(networkObject, hash);
                }
            } catch (Exception ex) {
                Log.LogWarning("[CreepyDoll] Failed to assign NetworkObject hash: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs each asset path as its own error line; does nothing if the bundle never loaded.
        /// </summary>
        private static void DumpBundleAssets() {
            if (ModAssets == null) return;
            foreach (string name in ModAssets.GetAllAssetNames()) {
                Log.LogError("  - " + name);
            }
        }
    }
}
