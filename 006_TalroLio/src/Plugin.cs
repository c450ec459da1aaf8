/*
 * Sets up the Warden enemy when BepInEx loads the plugin. Awake registers netcode RPC handlers,
 * binds config, loads flyingtv.bundle and pulls the prefab and its audio out of it. It then adds
 * the network, navigation, scan and collision pieces the game expects to the prefab, defines the
 * enemy with DawnLib and starts the spawn manager. The loading steps share the static fields here
 * (Bundle, FlyingTVPrefab, the clip fields, FlyingTVEnemyType), so their order in Awake matters:
 * LoadBundleAsset needs Bundle, ApplyAudioToPrefab needs the prefab, and RegisterEnemy needs both.
 * A failed bundle or prefab load stops setup before anything is registered.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;

namespace TalroLio
{
    /// <summary>
    /// Plugin entry point; BepInEx creates it once and calls Awake. The dependency attribute makes
    /// BepInEx load DawnLib first, and RegisterEnemy calls into it.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.flyingtv", "ZENRIRIX Flying TV", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Expected beside the plugin DLL in AssemblyDirectory; LoadBundle stops setup if it is
        /// absent.
        /// </summary>
        internal const string BundleFileName = "flyingtv.bundle";
        internal const string PrefabAssetName = "FlyingTVPrefab";
        /// <summary>
        /// DawnNamespace and DawnEnemyKey together form the namespaced key given to
        /// DawnLib.DefineEnemy; the key is also used as the terminal name keyword.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "warden";
        /// <summary>
        /// Assigned from BaseUnityPlugin.Logger at the start of Awake; several helpers use Log?. so
        /// they do not throw if called while it is still null.
        /// </summary>
        internal static ManualLogSource Log;
        // Scan-node diagnostics are logged once per session.
        private static bool _loggedScanNodeLayer;
        /// <summary>
        /// Bestiary entry handed to CreateBestiaryNode during RegisterEnemy.
        /// </summary>
        internal const string BestiaryText = "Warden\n\nDanger level: low\n\nA floating television that approaches employees and demands they watch its documentation. Stand still and face the screen to remain safe. If you move or look away, it will become hostile.\n\n";

        /// <summary>
        /// Stays loaded for the session; LoadBundleAsset reads from it, so LoadBundle must have set
        /// it before any asset lookup.
        /// </summary>
        internal static AssetBundle Bundle;
        /// <summary>
        /// The bundle prefab itself, changed in place by EnsurePrefabRuntimeRefs and
        /// ApplyAudioToPrefab, so instances made from it carry those changes.
        /// </summary>
        internal static GameObject FlyingTVPrefab;
        /// <summary>
        /// Built by CreateEnemyType in RegisterEnemy; FlyingTVManager refuses to spawn while it is
        /// null.
        /// </summary>
        internal static EnemyType FlyingTVEnemyType;
        /// <summary>
        /// Directory of the plugin DLL and the root for both the bundle path and the loose audio
        /// folder.
        /// </summary>
        internal static string AssemblyDirectory;

        // Loose-file audio: assemblyDir\assets\FlyingTV\warden_stay.wav|.ogg|.mp3
        // overrides the bundle's stay warning clip.
        private const string LooseAudioFolderName = "FlyingTV";
        /// <summary>
        /// Upper bound on how long DecodeLooseClip blocks on one file before aborting the request.
        /// </summary>
        private const float LooseAudioTimeoutSeconds = 5f;
        /// <summary>
        /// Each clip field holds what LoadAudioClips found, or null when the clip was not found.
        /// </summary>
        internal static AudioClip GreetingsClip;
        internal static AudioClip NoncomplianceClip;
        internal static AudioClip ComplianceClip;
        internal static AudioClip PropellerClip;
        internal static AudioClip StayClip;
        internal static AudioClip HitClankClip;
        internal static AudioClip SmokeLoopClip;
        internal static AudioClip IdleHumClip;
        internal static AudioClip ExplosionClip;
        /// <summary>
        /// Probe order for loose files; LoadLooseClip only tries the first extension whose file
        /// exists.
        /// </summary>
        private static readonly string[] LooseAudioExtensions = { ".wav", ".ogg", ".mp3" };

        /// <summary>
        /// Static guard so the reflection pass in InitializeNetcodeRPCs runs at most once per
        /// process, even if Awake runs again.
        /// </summary>
        private static bool _netcodeInitialized;

        private void Awake()
        {
            // Captured before anything else, since every later step logs through Log.
            Log = Logger;
            try
            {
                // Runs first so the netcode-patched RPC handlers are registered.
                InitializeNetcodeRPCs();

                // Config must be bound before CreateEnemyType and the spawn-weight callbacks read
                // its entries.
                FlyingTVConfig.Bind(Config);
                // Location of the executing assembly, which is this plugin's DLL; an empty
                // location is treated as fatal by LoadBundle.
                AssemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // Without the bundle or the prefab nothing can be registered, so setup stops here;
                // the cause was already logged inside the call.
                if (!LoadBundle()) return;
                if (!LoadAssets()) return;
                // Must follow LoadAssets, since it writes clip references onto the prefab's
                // FlyingTVAi.
                LoadAudioClips();
                RegisterEnemy();
                // Creates the persistent manager that listens for the debug spawn key.
                FlyingTVManager.EnsureInstance();

                // Disabling does not skip registration: the network prefab and the enemy are still
                // defined, and the spawn-weight callback built in RegisterEnemy returns 0 instead.
                if (!FlyingTVConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Flying TV: registered network prefab; spawning disabled by config.");
                }
                Log.LogInfo($"ZENRIRIX Flying TV v2.0.0 loaded from {AssemblyDirectory}. Flying TV enemy registered. Runtime marker: real-screen-face-marker + attack-noncompliance + vanilla-death-explosion + damage-wobble-search.");
            }
            catch (Exception e)
            {
                // Any exception from the steps above is logged rather than rethrown, leaving
                // whatever was registered before it in place.
                Log.LogError($"Failed to initialize ZENRIRIX Flying TV: {e}");
            }
        }

        // Invokes every [RuntimeInitializeOnLoadMethod] in this assembly; netcode-patched
        // MonoBehaviours carry one that registers their RPC handlers.
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized) return;
            _netcodeInitialized = true;

            // Public and non-public static methods declared on each type itself are scanned.
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;

            // GetTypes lists every type in this assembly, nested types included.
            foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
            {
                System.Reflection.MethodInfo[] methods;
                // A type whose methods cannot be reflected is skipped instead of ending the whole
                // pass.
                try { methods = type.GetMethods(flags); }
                catch { continue; }
                foreach (var m in methods)
                {
                    if (m.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                    // Static, parameterless call; a failing initializer is logged and the loop
                    // goes on with the rest.
                    try { m.Invoke(null, null); }
                    catch (Exception ex)
                    {
                        Log?.LogWarning($"[NetcodeInit] {type.Name}.{m.Name} failed: {ex.Message}");
                    }
                }
            }
        }

        private static bool LoadBundle()
        {
            if (string.IsNullOrEmpty(AssemblyDirectory))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            var bundlePath = Path.Combine(AssemblyDirectory, BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Log.LogError($"Bundle not found at {bundlePath}. Build the Unity FlyingTV bundle and place it beside TalroLio.dll.");
                return false;
            }

            // LoadFromFile returns null rather than throwing when the file cannot be loaded as a
            // bundle, hence the separate null check.
            Bundle = AssetBundle.LoadFromFile(bundlePath);
            if (Bundle == null)
            {
                Log.LogError($"AssetBundle.LoadFromFile returned null for {bundlePath}.");
                return false;
            }

            Log.LogInfo($"Bundle loaded from {bundlePath}.");
            return true;
        }

        private static bool LoadAssets()
        {
            // Looks the prefab up by asset name first, then by the path ending; see
            // LoadBundleAsset.
            FlyingTVPrefab = LoadBundleAsset<GameObject>(PrefabAssetName, "/flyingtvprefab.prefab");
            if (FlyingTVPrefab == null)
            {
                Log.LogError("Prefab 'FlyingTVPrefab' was not found in flyingtv.bundle.");
                return false;
            }

            // The prefab is fixed up once here, on the asset, before audio is applied and before
            // it is registered with the network.
            EnsurePrefabRuntimeRefs(FlyingTVPrefab);
            return true;
        }

        // Loads the AudioClips from flyingtv.bundle (the stay warning from a loose file
        // first) and wires them onto the FlyingTVAi component on the prefab. Called
        // between LoadAssets and RegisterEnemy so the prefab is fully decorated before
        // it is registered.
        private static void LoadAudioClips()
        {
            GreetingsClip = LoadBundleAsset<AudioClip>("Greetings", "/greetings.wav");
            NoncomplianceClip = LoadBundleAsset<AudioClip>("Noncompliance_01", "/noncompliance_01.wav");
            ComplianceClip = LoadBundleAsset<AudioClip>("Compliance_01", "/compliance_01.wav");
            PropellerClip = LoadBundleAsset<AudioClip>("PropellerLoop", "/propellerloop.wav");
            // warden_stay: the loose clip wins, else the bundle.
            bool stayFileFound;
            // In the branch below stayFileFound means a loose file existed but could not be
            // decoded, and the warning then drops the clause saying no loose file exists. Example:
            // an unreadable warden_stay.wav plus a missing bundle clip logs only that the stay
            // warning falls back to Noncompliance_01.
            AudioClip stayClip = LoadLooseClip("warden_stay", out stayFileFound);
            if (stayClip == null)
            {
                stayClip = LoadOptionalClip("warden_stay", "/warden_stay.ogg",
                    (stayFileFound ? string.Empty : "it has no loose assets\\FlyingTV\\warden_stay.wav, .ogg or .mp3 either, so ")
                    + "the stay warning falls back to Noncompliance_01");
            }
            StayClip = stayClip;
            // Optional effect clips.
            HitClankClip = LoadOptionalClip("warden_hit_clank", "/warden_hit_clank.ogg", "hits stay silent");
            SmokeLoopClip = LoadOptionalClip("warden_smoke_loop", "/warden_smoke_loop.ogg", "the damage smoke stays silent");
            IdleHumClip = LoadOptionalClip("warden_idle_hum", "/warden_idle_hum.ogg", "the video hum stays silent");
            ExplosionClip = LoadOptionalClip("warden_explosion", "/warden_explosion.ogg", "the death explosion stays silent");

            // Requests sample data for the four main clips up front; LoadOptionalClip already did
            // this for the optional ones.
            GreetingsClip?.LoadAudioData();
            NoncomplianceClip?.LoadAudioData();
            ComplianceClip?.LoadAudioData();
            PropellerClip?.LoadAudioData();

            // Only the four main clips are reported here; optional clips log their own warning
            // when missing.
            Log.LogInfo($"[FlyingTV] Audio: Greetings={GreetingsClip != null}, Noncompliance={NoncomplianceClip != null}, Compliance={ComplianceClip != null}, Propeller={PropellerClip != null}");

            if (FlyingTVPrefab != null)
            {
                ApplyAudioToPrefab(FlyingTVPrefab);
            }
        }

        // Finds <assemblyDir>\assets\FlyingTV\<stem>.<wav|ogg|mp3> and decodes it.
        // fileFound reports that a file exists. A null return means no file or
        // undecodable, so the caller falls back to the bundle clip.
        private static AudioClip LoadLooseClip(string stem, out bool fileFound)
        {
            fileFound = false;
            // A null AssemblyDirectory becomes an empty string, which makes the folder path
            // relative to the process working directory.
            string folder = Path.Combine(AssemblyDirectory ?? string.Empty, "assets", LooseAudioFolderName);
            for (int i = 0; i < LooseAudioExtensions.Length; i++)
            {
                string path = Path.Combine(folder, stem + LooseAudioExtensions[i]);
                if (!File.Exists(path))
                {
                    continue;
                }

                // Returns after the first existing file whether or not it decodes, so a broken
                // .wav means the .ogg and .mp3 are never tried.
                fileFound = true;
                AudioClip clip = DecodeLooseClip(path, stem);
                if (clip != null)
                {
                    Log.LogInfo($"[FlyingTV] Audio clip '{stem}' loaded from {path}.");
                }
                return clip;
            }
            return null;
        }

        // Loads the file synchronously: polls the request until it is done or the
        // timeout elapses. Must run on the main thread.
        private static AudioClip DecodeLooseClip(string path, string name)
        {
            // The extension picks the AudioType; an unknown one returns null before any request is
            // made.
            AudioType type = ResolveLooseAudioType(path);
            if (type == AudioType.UNKNOWN)
            {
                Log.LogWarning($"[FlyingTV] Loose audio {path} has an unsupported extension.");
                return null;
            }

            // Builds a file URL from the path, with backslashes turned into forward slashes.
            string url = "file:///" + path.Replace('\\', '/');
            try
            {
                // The using block disposes the request on every exit, including the timeout and
                // error returns.
                using (UnityEngine.Networking.UnityWebRequest request =
                    UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(url, type))
                {
                    UnityEngine.Networking.UnityWebRequestAsyncOperation op = request.SendWebRequest();
                    System.Diagnostics.Stopwatch timeout = System.Diagnostics.Stopwatch.StartNew();
                    // Busy-waits on the calling thread, sleeping 1 ms per check, so Awake stalls
                    // until the load finishes or LooseAudioTimeoutSeconds pass.
                    while (!op.isDone)
                    {
                        if (timeout.Elapsed.TotalSeconds > LooseAudioTimeoutSeconds)
                        {
                            request.Abort();
                            Log.LogWarning($"[FlyingTV] Timed out loading loose audio {path}.");
                            return null;
                        }

                        System.Threading.Thread.Sleep(1);
                    }

                    // Anything other than Success, such as a missing or unreadable file, returns
                    // null and sends the caller to the bundle clip.
                    if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        Log.LogWarning($"[FlyingTV] Failed to load loose audio {path}: {request.error}");
                        return null;
                    }

                    // The decoded clip is named after the stem, e.g. warden_stay.
                    AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                    if (clip != null)
                    {
                        clip.name = name;
                    }
                    return clip;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request or the decode become null as well, which also sends
                // the caller to the bundle clip.
                Log.LogWarning($"[FlyingTV] Loose audio {path} failed: {ex.Message}");
                return null;
            }
        }

        private static AudioType ResolveLooseAudioType(string path)
        {
            // Comparisons ignore case, so .OGG maps to OGGVORBIS too; any other extension is
            // UNKNOWN.
            string ext = Path.GetExtension(path);
            if (string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase)) return AudioType.WAV;
            if (string.Equals(ext, ".ogg", StringComparison.OrdinalIgnoreCase)) return AudioType.OGGVORBIS;
            if (string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase)) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }

        // Optional bundle clip: warns (never throws) on absence so the caller keeps its
        // safe fallback; loads the audio data immediately.
        private static AudioClip LoadOptionalClip(string shortName, string pathEnding, string fallback)
        {
            // A missing clip produces a single warning that ends with the caller's fallback text,
            // e.g. "...; hits stay silent."; a found clip has its sample data requested right
            // away.
            AudioClip clip = LoadBundleAsset<AudioClip>(shortName, pathEnding);
            if (clip == null)
            {
                Log.LogWarning($"[FlyingTV] Audio clip '{shortName}' is missing from {BundleFileName}; {fallback}.");
            }
            else
            {
                clip.LoadAudioData();
            }
            return clip;
        }

        // Maps the static clip fields onto the FlyingTVAi AudioClip refs on the prefab.
        private static void ApplyAudioToPrefab(GameObject prefab)
        {
            // No FlyingTVAi means nothing to wire. Each field is overwritten only by a non-null
            // clip, so a reference already on the prefab survives a missing asset.
            var ai = prefab.GetComponent<global::TalroLio.FlyingTVAi>();
            if (ai == null) return;

            if (GreetingsClip != null) ai.greetingsClip = GreetingsClip;
            if (NoncomplianceClip != null) ai.noncomplianceClip = NoncomplianceClip;
            if (ComplianceClip != null) ai.complianceClip = ComplianceClip;
            if (PropellerClip != null) ai.propellerLoopClip = PropellerClip;
            if (StayClip != null) ai.stayClip = StayClip;
            if (HitClankClip != null) ai.hitClankClip = HitClankClip;
            if (SmokeLoopClip != null) ai.smokeLoopClip = SmokeLoopClip;
            if (IdleHumClip != null) ai.idleHumClip = IdleHumClip;
            if (ExplosionClip != null) ai.explosionClip = ExplosionClip;
        }

        private void RegisterEnemy()
        {
            // PowerLevel and MaxCount are read from config at this moment; later edits to them do
            // not change this EnemyType.
            FlyingTVEnemyType = CreateEnemyType(FlyingTVPrefab);

            // Set AI.enemyType once the EnemyType exists at runtime.
            var ai = FlyingTVPrefab.GetComponent<FlyingTVAi>();
            // The prefab's AI gets the same EnemyType instance that DawnLib is given below.
            if (ai != null) ai.enemyType = FlyingTVEnemyType;

            // Spawn chance follows the config multiplier (0 disables).
            var spawnWeights = new FlyingTVSpawnWeights(
                () => FlyingTVConfig.Enabled.Value ? FlyingTVConfig.SpawnWeightMultiplier.Value : 0f,
                () => FlyingTVConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // Registers the prefab in DawnLib's network prefab list, then defines the enemy as
            // inside-only with the Warden weight source, a bestiary entry, the 'warden' keyword
            // and four tags.
            DawnLib.RegisterNetworkPrefab(FlyingTVPrefab);
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                FlyingTVEnemyType,
                builder => builder
                    .DefineInside(inside => inside
                        .SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(DawnEnemyKey)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Killable, Tags.Medium }));
            Log.LogInfo("[FlyingTV] Enemy registered as 'Warden'.");
        }

        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            // A runtime ScriptableObject rather than a bundle asset; only the fields set below
            // differ from EnemyType defaults.
            var type = ScriptableObject.CreateInstance<EnemyType>();

            type.enemyName = "Warden";
            type.enemyPrefab = prefab;

            // Config values are copied once; DiversityPowerLevel is fixed at 1.
            type.PowerLevel = FlyingTVConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            type.MaxCount = FlyingTVConfig.MaxCount.Value;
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
            // probabilityCurve stays at 1 over the whole 0..1 range; numberSpawnedFalloff drops
            // linearly from 1 to 0.55 over the same range and is switched on by
            // useNumberSpawnedFalloff.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.55f);
            type.useNumberSpawnedFalloff = true;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.NoLimit;

            ObnoTec.Shared.CreatureSfx.Apply(type, prefab.GetComponent<FlyingTVAi>(), null, null, null);

            return type;
        }

        internal static void EnsurePrefabRuntimeRefs(GameObject prefab)
        {
            // The tag is best-effort; TrySetTag ignores a tag the project does not define.
            TrySetTag(prefab, "Enemy");

            // Reuses an existing NetworkObject on the root or adds one.
            var networkObject = prefab.GetComponent<NetworkObject>() ?? prefab.AddComponent<NetworkObject>();
            networkObject.SynchronizeTransform = true;

            // Every NetworkTransform on the root object, not its children, is removed;
            // DestroyImmediate with allowDestroyingAssets true is needed because this edits a
            // loaded asset, where Destroy is not allowed.
            foreach (var networkTransform in prefab.GetComponents<NetworkTransform>())
            {
                UnityEngine.Object.DestroyImmediate(networkTransform, true);
            }

            // Searches children, inactive ones included, before adding an agent to the root. The
            // agent moves the transform but never rotates it or aligns its up axis, leaving
            // rotation to other code.
            var agent = prefab.GetComponentInChildren<NavMeshAgent>(true) ?? prefab.AddComponent<NavMeshAgent>();
            agent.updatePosition = true;
            agent.updateRotation = false;
            agent.updateUpAxis = false;
            agent.baseOffset = 0f;
            // Radius 0.65 and height 1.35 match the root capsule set in EnsureCollision.
            agent.radius = 0.65f;
            agent.height = 1.35f;
            agent.autoTraverseOffMeshLink = true;
            // An area mask of 0 lets the agent use no area, so it becomes AllAreas; any nonzero
            // mask on the prefab is kept.
            if (agent.areaMask == 0) agent.areaMask = NavMesh.AllAreas;
            agent.enabled = true;

            // The AI must exist before EnsureCollision, which points the collision detector at it.
            var ai = prefab.GetComponent<FlyingTVAi>() ?? prefab.AddComponent<FlyingTVAi>();
            EnsureScanNode(prefab);
            EnsureCollision(prefab, ai);
            // Runs after EnsureScanNode and EnsureCollision, so the ScanNode and Collision
            // children they create match the helper-name rules and have their renderers switched
            // off.
            HideHelperVisuals(prefab.transform);
            // First Animator anywhere under the prefab, inactive ones included; root motion is off
            // and AlwaysAnimate keeps it animating when off screen.
            ai.creatureAnimator = prefab.GetComponentInChildren<Animator>(true);
            if (ai.creatureAnimator != null)
            {
                ai.creatureAnimator.applyRootMotion = false;
                ai.creatureAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // References already set on the AI are kept; only empty ones are filled.
            if (ai.visualRoot == null)
            {
                Transform visualRoot = prefab.transform.Find("VisualRoot");
                if (visualRoot != null) ai.visualRoot = visualRoot;
            }

            if (ai.screenRenderer == null)
            {
                // Tries the four names in order and takes the first depth-first, case-insensitive
                // match. If the match has no Renderer, screenRenderer stays null.
                Transform tvMeshTransform = FindChildRecursive(prefab.transform, "TV.smd")
                    ?? FindChildRecursive(prefab.transform, "TV")
                    ?? FindChildRecursive(prefab.transform, "FlyingTVEmbeddedScreenSurface")
                    ?? FindChildRecursive(prefab.transform, "FlyingTVScreenSurface");
                if (tvMeshTransform != null) ai.screenRenderer = tvMeshTransform.GetComponent<Renderer>();
            }

            if (ai.videoAudioSource == null)
            {
                Transform videoAudioTransform = FindChildRecursive(prefab.transform, "VideoAudio");
                if (videoAudioTransform != null) ai.videoAudioSource = videoAudioTransform.GetComponent<AudioSource>();
            }

            // Clears the spatializer flags on every AudioSource in the prefab, inactive ones
            // included.
            foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                DisableUnsupportedSpatialization(source);
            }
        }

        private static void DisableUnsupportedSpatialization(AudioSource source)
        {
            if (source == null) return;
            source.spatialize = false;
            source.spatializePostEffects = false;
        }

        internal static void EnsureScanNode(GameObject prefab)
        {
            // Prefers a node with a valid creature scan id, then one named "ScanNode";
            // every other node is retired so at most one remains.
            ScanNodeProperties existingScanNode = null;
            var allScanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            // Selection example: node A (id -1, named ScanNode) and node B (id 3, named Node) give
            // B, since a valid id beats the canonical name. With equal validity the node named
            // ScanNode wins, otherwise the first one found stays.
            for (var i = 0; i < allScanNodes.Length; i++)
            {
                var candidate = allScanNodes[i];
                bool candidateValidId = candidate.creatureScanID >= 0;
                bool existingValidId = existingScanNode != null && existingScanNode.creatureScanID >= 0;
                bool candidateIsCanonical = string.Equals(candidate.gameObject.name, "ScanNode", StringComparison.Ordinal);
                bool existingIsCanonical = existingScanNode != null && string.Equals(existingScanNode.gameObject.name, "ScanNode", StringComparison.Ordinal);
                if (existingScanNode == null
                    || (candidateValidId && !existingValidId)
                    || (candidateValidId == existingValidId && candidateIsCanonical && !existingIsCanonical))
                {
                    existingScanNode = candidate;
                }
            }
            if (allScanNodes.Length > 1)
            {
                Log?.LogWarning($"[FlyingTV] Found {allScanNodes.Length} scan nodes; retiring every duplicate.");
            }
            // Every node except the chosen one is retired, whether or not the warning above was
            // logged.
            for (var i = 0; i < allScanNodes.Length; i++)
            {
                if (allScanNodes[i] != existingScanNode) RetireExtraScanNode(allScanNodes[i], existingScanNode, prefab);
            }

            // With no node at all, a new ScanNode child is created 0.25 above the root.
            var scanTransform = existingScanNode != null
                ? existingScanNode.transform
                : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 0.25f, 0f));
            scanTransform.gameObject.name = "ScanNode";
            TrySetTag(scanTransform.gameObject, "DoNotSet");
            TrySetLayer(scanTransform.gameObject, "ScanNode");
            // Every ancestor up to the prefab root is activated, so the node is active in the
            // hierarchy and not just locally.
            EnsureHierarchyActive(scanTransform, prefab.transform);
            scanTransform.gameObject.SetActive(true);
            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log?.LogInfo($"[FlyingTV] Scan node layer resolved to {scanTransform.gameObject.layer} "
                    + $"(NameToLayer(\"ScanNode\")={LayerMask.NameToLayer("ScanNode")}, fallback 22); "
                    + $"active={scanTransform.gameObject.activeInHierarchy}.");
            }

            // The node gets a box trigger of 1.4 by 1.2 by 0.75 centred on it, plus a kinematic
            // body that ignores gravity.
            var scanCollider = scanTransform.GetComponent<BoxCollider>();
            if (scanCollider == null) scanCollider = scanTransform.gameObject.AddComponent<BoxCollider>();
            scanCollider.enabled = true;
            scanCollider.isTrigger = true;
            scanCollider.center = Vector3.zero;
            scanCollider.size = new Vector3(1.4f, 1.2f, 0.75f);

            var scanBody = scanTransform.GetComponent<Rigidbody>() ?? scanTransform.gameObject.AddComponent<Rigidbody>();
            scanBody.isKinematic = true;
            scanBody.useGravity = false;
            scanBody.detectCollisions = true;

            // A freshly created node gets its ScanNodeProperties here; the values below overwrite
            // whatever an existing node had.
            if (existingScanNode == null) existingScanNode = scanTransform.gameObject.AddComponent<ScanNodeProperties>();
            existingScanNode.headerText = "Warden";
            existingScanNode.subText = string.Empty;
            existingScanNode.maxRange = 20;
            existingScanNode.minRange = 1;
            existingScanNode.requiresLineOfSight = true;
            existingScanNode.nodeType = 1;
        }

        private static void RetireExtraScanNode(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root)
        {
            if (extra == null) return;
            // When the extra shares a GameObject with the root or the kept node, only the
            // component goes, because destroying the object would take the prefab root or the kept
            // node with it.
            bool sameAsRoot = extra.gameObject == root;
            bool samePreferred = preferred != null && extra.gameObject == preferred.gameObject;

            // Objects in a scene are destroyed normally; prefab assets need DestroyImmediate.
            if (sameAsRoot || samePreferred)
            {
                if (root.scene.IsValid()) UnityEngine.Object.Destroy(extra);
                else UnityEngine.Object.DestroyImmediate(extra, true);
                return;
            }

            var duplicateGameObject = extra.gameObject;
            // It is deactivated and its colliders are disabled first, so it stops acting at once
            // even though Destroy only takes effect at the end of the frame.
            duplicateGameObject.SetActive(false);
            foreach (var col in duplicateGameObject.GetComponents<Collider>()) col.enabled = false;
            if (root.scene.IsValid()) UnityEngine.Object.Destroy(duplicateGameObject);
            else UnityEngine.Object.DestroyImmediate(duplicateGameObject, true);
        }

        private static void EnsureCollision(GameObject prefab, FlyingTVAi ai)
        {
            // The root goes on the Enemies layer, or its fallback number, then gets a solid
            // capsule and a kinematic body.
            TrySetLayer(prefab, "Enemies");

            var rootCapsule = prefab.GetComponent<CapsuleCollider>() ?? prefab.AddComponent<CapsuleCollider>();
            rootCapsule.isTrigger = false;
            // Direction 1 is the Y axis, so the capsule stands upright: radius 0.65 and height
            // 1.35, the same as the NavMeshAgent.
            rootCapsule.direction = 1;
            rootCapsule.center = Vector3.zero;
            rootCapsule.radius = 0.65f;
            rootCapsule.height = 1.35f;

            var rootBody = prefab.GetComponent<Rigidbody>() ?? prefab.AddComponent<Rigidbody>();
            rootBody.isKinematic = true;
            rootBody.useGravity = false;
            rootBody.detectCollisions = true;
            rootBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            // A separate Collision child carries a trigger copy of the capsule and the game's
            // EnemyAICollisionDetect, whose mainScript points at this prefab's FlyingTVAi.
            var collision = FindOrCreateChild(prefab.transform, "Collision", Vector3.zero);
            TrySetTag(collision.gameObject, "Enemy");
            TrySetLayer(collision.gameObject, "Enemies");
            var capsule = collision.GetComponent<CapsuleCollider>() ?? collision.gameObject.AddComponent<CapsuleCollider>();
            capsule.enabled = true;
            capsule.isTrigger = true;
            capsule.direction = 1;
            capsule.center = Vector3.zero;
            capsule.radius = 0.65f;
            capsule.height = 1.35f;

            var body = collision.GetComponent<Rigidbody>() ?? collision.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;

            var collisionDetect = collision.GetComponent<EnemyAICollisionDetect>() ?? collision.gameObject.AddComponent<EnemyAICollisionDetect>();
            collisionDetect.mainScript = ai;
            collisionDetect.alwaysAllowHitting = true;
            collisionDetect.canCollideWithEnemies = true;
            collisionDetect.onlyCollideWhenGrounded = false;

            // Any renderer under the Collision child is hidden.
            DisableRenderers(collision);
        }

        private static void HideHelperVisuals(Transform root)
        {
            if (root == null) return;

            // Walks direct children. A helper-named child has the renderers of its whole subtree
            // disabled and is not descended further; any other child is searched recursively.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                // SmokeAnchor / ExplosionBurst are authored effect hosts; hiding them
                // by the helper-name rules would break the smoke and explosion visuals.
                if (IsAuthoredEffectName(child.name)) continue;

                // Example: VideoAudio contains 'audio' and ScanNode contains 'scan', so both
                // subtrees lose their renderers.
                if (IsHelperVisualName(child.name))
                {
                    DisableRenderers(child);
                }
                else
                {
                    HideHelperVisuals(child);
                }
            }
        }

        private static bool IsAuthoredEffectName(string name)
        {
            return string.Equals(name, "SmokeAnchor", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ExplosionBurst", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHelperVisualName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Lowercased once; only 'icosphere' must equal the whole name, while the other words
            // match anywhere in it, e.g. 'Trigger_L'.
            string lower = name.ToLowerInvariant();
            return lower == "icosphere"
                || lower.Contains("collision")
                || lower.Contains("collider")
                || lower.Contains("hitbox")
                || lower.Contains("hurtbox")
                || lower.Contains("scan")
                || lower.Contains("trigger")
                || lower.Contains("audio");
        }

        private static void DisableRenderers(Transform root)
        {
            // Renderers are disabled, not removed, across the subtree, inactive objects included.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
        }

        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            // Transform.Find with a plain name checks only direct children, so a deeper object
            // with the same name is not reused.
            Transform child = parent.Find(name);
            if (child != null) return child;

            child = new GameObject(name).transform;
            // worldPositionStays false keeps localPosition measured from the parent.
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        private static void TrySetTag(GameObject obj, string tag)
        {
            try
            {
                // Assigning a tag that the project does not define throws; the exception is
                // swallowed and the object keeps its previous tag.
                obj.tag = tag;
            }
            catch
            {
            }
        }

        private static void TrySetLayer(GameObject obj, string layerName)
        {
            if (obj == null) return;

            // NameToLayer returns -1 for an unknown name. Only ScanNode and Enemies have fallback
            // numbers, so any other unknown name is logged and the layer is left as it was.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0) layer = ResolveLayerFallback(layerName);
            if (layer < 0 || layer > 31)
            {
                Log?.LogWarning($"[FlyingTV] Layer '{layerName}' unresolved; '{obj.name}' stays on layer {obj.layer}.");
                return;
            }

            obj.layer = layer;
        }

        private static int ResolveLayerFallback(string layerName)
        {
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase)) return 22;
            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase)) return 19;
            return -1;
        }

        private static void EnsureHierarchyActive(Transform child, Transform stopAt)
        {
            // Walks up from child to stopAt, activating each object; if stopAt is not an ancestor,
            // the walk continues to the top of the hierarchy.
            Transform cursor = child;
            while (cursor != null)
            {
                cursor.gameObject.SetActive(true);
                if (cursor == stopAt) break;
                cursor = cursor.parent;
            }
        }

        internal static T LoadBundleAsset<T>(string shortName, string pathEnding) where T : UnityEngine.Object
        {
            // Tries the short name first and, on a miss, scans every asset path in the bundle.
            T asset = Bundle.LoadAsset<T>(shortName);
            if (asset != null) return asset;

            foreach (string name in Bundle.GetAllAssetNames())
            {
                string normalized = name.Replace('\\', '/');
                string fileName = Path.GetFileNameWithoutExtension(normalized);
                // A path matches if it ends with pathEnding or its file name without extension
                // equals shortName, both ignoring case; e.g. 'Greetings' with '/greetings.wav'
                // matches any path ending in greetings.wav. The first match that loads as T wins.
                if (!normalized.EndsWith(pathEnding, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(fileName, shortName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                asset = Bundle.LoadAsset<T>(name);
                if (asset != null) return asset;
            }

            return null;
        }
        internal static Transform FindChildRecursive(Transform root, string childName)
        {
            // Depth-first and pre-order: the root itself is checked, then each child subtree in
            // order, so the first match in that order wins; names compare without regard to case.
            if (root == null || string.IsNullOrWhiteSpace(childName)) return null;
            if (string.Equals(root.name, childName, StringComparison.OrdinalIgnoreCase)) return root;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), childName);
                if (found != null) return found;
            }

            return null;
        }

    }
}
