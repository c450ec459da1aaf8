/*
 * Loads the enemy's asset bundle and audio when the plugin starts, repairs the loaded prefab at
 * runtime, and registers it with DawnLib as an inside enemy with a bestiary entry, terminal
 * keyword and config-driven spawn weight. Awake drives everything in a fixed order: Netcode
 * initializers, then config, bundle, prefab, audio and effects, a fixed network hash, texture
 * rebinding, component setup, the EnemyType, registration and finally Harmony patches. Loaded
 * assets live in static fields that other code reads through Plugin. Any exception in that
 * sequence ends in Awake's catch, and an early return on a missing bundle or prefab leaves the
 * enemy unregistered.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using ObnoTec.Shared;
using DawnLib = Dawn.DawnLib;
using SimonSays.AI;

namespace SimonSays
{
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("zenririx.lethalcompany.simonsays", "ZENRIRIX Simon Says", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the EnemyType name and as the scan node header text.
        /// </summary>
        internal const string DisplayName = "Simon Says";
        /// <summary>
        /// Namespace and key are combined into the DawnLib key the enemy is defined under.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "simon_says";
        /// <summary>
        /// Registered as the terminal name keyword for the bestiary node.
        /// </summary>
        internal const string TerminalKeyword = "simon";

        /// <summary>
        /// Verbatim string: each doubled quote becomes one quote, and the line breaks are kept
        /// exactly as written in the bestiary node.
        /// </summary>
        internal const string BestiaryText =
@"Simon Says

Danger level: 100%

Sigurd's notes: It's a wheeled jester cart with a clockwork skull. It picks one crew member, puts a spotlight on them, and plays a game. Three commands. It cannot be killed, and when it is done it leaves in a cloud of smoke.

The rule is the whole trick: only obey a command it prefixes with ""Simon says"". Obey one it does not, and it kills you for it. Ignore one it does, and it kills you for that too. Listen for the words ""and"" (either order) versus ""then"" (that order).

";
        /// <summary>
        /// Assigned first in Awake so later static helpers can log; EnsureScanNode and TrySetLayer
        /// use Log?. in case they run before that.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Makes the scan-node layer diagnostic print only once per process, even though
        /// EnsureScanNode is internal and can be called again.
        /// </summary>
        private static bool _loggedScanNodeLayer = false;
        internal static SimonSaysConfig ModConfig;
        internal static AssetBundle ModAssets;
        /// <summary>
        /// Built once by CreateEnemyType and shared by the DawnLib definition and the prefab's
        /// SimonSaysAI.
        /// </summary>
        internal static EnemyType SimonSaysEnemy;
        internal static AudioClip LetsPlayClip;
        internal static AudioClip SimonSaysWordClip;
        internal static AudioClip AndClip;
        internal static AudioClip ThenClip;
        // Indexed Jump / Crouch / Dance / TurnAround; resolve with Plugin.ActionClip
        // rather than naming fields, which prevents transposed commands at every call site.
        private static readonly AudioClip[] _actionClips = new AudioClip[4];
        internal static AudioClip CongratulationsClip;
        internal static AudioClip GoodbyeClip;
        /// <summary>
        /// Filled asynchronously by LoadSpotlightStartClip from a loose file beside the assembly,
        /// not from the bundle; it stays null until that request finishes, and stays null if it
        /// fails.
        /// </summary>
        internal static AudioClip SpotlightStartClip;
        /// <summary>
        /// Null when the bundle has no smoke prefab under either name LoadEffectsFromBundle tries.
        /// </summary>
        internal static GameObject VanishSmokePrefab;
        private const string SpotlightStartSfxFileName = "simon_says_spotlight.mp3";
        private Harmony _harmony;

        /// <summary>
        /// Maps an ActionType to its clip by the enum's integer value; a value outside 0..3, for
        /// example a cast from an unknown number, gives null rather than an index exception, so
        /// callers must accept a null clip.
        /// </summary>
        internal static AudioClip ActionClip(ActionType action)
        {
            int index = (int)action;
            return (index >= 0 && index < _actionClips.Length) ? _actionClips[index] : null;
        }

        // Plugin.Awake can run before Netcode's own [RuntimeInitializeOnLoadMethod] scan,
        // so InitializeNetcodeRPCs invokes this assembly's such methods directly, once.
        private static bool _netcodeInitialized = false;
        /// <summary>
        /// Runs once when BepInEx loads the plugin. Order matters: the config must exist before
        /// EnsureNavigation reads ApproachSpeed and CreateEnemyType reads PowerLevel, and the
        /// network hash is set before DawnLib registers the prefab so the registered prefab carries
        /// it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                // Invoked first so this assembly's [RuntimeInitializeOnLoadMethod] methods have
                // already run before any Netcode setup below.
                InitializeNetcodeRPCs();
                ModConfig = new SimonSaysConfig(Config);
                string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Starts the loose-file audio load as a coroutine; it keeps running after Awake
                // returns, even when the bundle load below fails.
                StartCoroutine(LoadSpotlightStartClip(assemblyDir));
                string assemblyLocation = Path.Combine(assemblyDir, "simonsays.bundle");
                // The bundle is expected in the same folder as the plugin DLL.
                ModAssets = AssetBundle.LoadFromFile(assemblyLocation);
                if (ModAssets == null)
                {
                    Log.LogError("Failed to load asset bundle at: " + assemblyLocation);
                    return;
                }

                // Every later step needs this prefab; without it nothing is registered and Harmony
                // is never applied.
                GameObject enemyPrefab = LoadEnemyPrefab();
                if (enemyPrefab == null)
                {
                    Log.LogError("Failed to load SimonSays prefab from bundle. Available assets:");
                    // Listing the bundle's asset names shows which paths exist when the prefab
                    // cannot be found.
                    foreach (string assetName in ModAssets.GetAllAssetNames())
                    {
                        Log.LogError("  - " + assetName);
                    }
                    return;
                }

                Log.LogInfo("Loaded prefab '" + enemyPrefab.name + "' with "
                    + enemyPrefab.GetComponents<Component>().Length + " root components.");
                // LoadAudioFromBundle throws when any command clip is missing, which skips
                // everything below, registration included.
                LoadAudioFromBundle();
                LoadEffectsFromBundle();

                // Give this NetworkPrefab a deterministic NetworkObject global hash of its own.
                AssignUniqueNetworkHash(enemyPrefab);

                // These steps change the loaded prefab asset in place, so every spawned instance
                // inherits the fixes.
                RebindTexturesFromBundle(enemyPrefab);
                SetupPrefabComponents(enemyPrefab);
                SimonSaysEnemy = CreateEnemyType(enemyPrefab);
                SimonSaysAI simonSaysAI = enemyPrefab.GetComponent<SimonSaysAI>();
                if (simonSaysAI != null)
                {
                    // Points the AI at the same EnemyType instance that DawnLib registers.
                    simonSaysAI.enemyType = SimonSaysEnemy;
                }

                // The delegates read the config each time they are invoked rather than once here;
                // with Enabled false the multiplier delegate returns 0, and the third delegate
                // forwards warnings to the log.
                var spawnWeights = new SimonSaysSpawnWeights(
                    () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                    () => ModConfig.MoonWeightOverrides.Value,
                    message => Log.LogWarning(message));
                // The prefab is registered for networking even when spawning is disabled; in that
                // case only the spawn weight drops to zero.
                DawnLib.RegisterNetworkPrefab(enemyPrefab);
                // Defines the enemy as spawning inside, with the bestiary text, terminal keyword
                // and three tags.
                DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), SimonSaysEnemy, builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                    .CreateBestiaryNode(BestiaryText)
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Medium }));
                _harmony = new Harmony("zenririx.lethalcompany.simonsays");
                // Patches are applied only after registration, since every earlier failure returns
                // or throws before reaching this.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Simon Says: registered network prefab; spawning disabled by config.");
                }
                Log.LogInfo("ZENRIRIX Simon Says v2.0.0 loaded.");
            }
            catch (Exception exception)
            {
                // Catching here keeps a failed load from propagating out of Awake; the enemy
                // simply stays unregistered.
                Log.LogError($"Failed to initialize ZENRIRIX Simon Says: {exception}");
            }
        }

        // Invokes every static [RuntimeInitializeOnLoadMethod] method declared in this
        // assembly exactly once.
        private static void InitializeNetcodeRPCs()
        {
            // The flag is set before the loop, so a method that throws is not retried on a later
            // call.
            if (_netcodeInitialized) return;
            _netcodeInitialized = true;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (Type type in assembly.GetTypes())
            {
                System.Reflection.MethodInfo[] methods;
                try
                {
                    // DeclaredOnly keeps a static method that a subclass inherits from being found
                    // again on that subclass and invoked twice.
                    methods = type.GetMethods(System.Reflection.BindingFlags.Static
                                            | System.Reflection.BindingFlags.NonPublic
                                            | System.Reflection.BindingFlags.Public
                                            | System.Reflection.BindingFlags.DeclaredOnly);
                }
                catch (Exception typeReadErr)
                {
                    // A type whose methods cannot be read is skipped, and the scan goes on with
                    // the next type.
                    Log.LogWarning("[NetcodeInit] skipped type " + type.FullName + ": " + typeReadErr.GetType().Name);
                    continue;
                }

                foreach (var method in methods)
                {
                    // Inherited attributes are ignored; only methods marked directly are invoked,
                    // each with no instance and no arguments.
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                        continue;
                    try
                    {
                        method.Invoke(null, null);
                        Log.LogInfo("[NetcodeInit] invoked " + type.Name + "." + method.Name);
                    }
                    catch (Exception err)
                    {
                        // One failing initializer is logged and does not stop the others.
                        Log.LogError("[NetcodeInit] " + type.Name + "." + method.Name + " threw: " + err);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first GameObject that carries SimonSaysAI: the known paths are tried in
        /// order, then every GameObject in the bundle; null when none has the component.
        /// </summary>
        private static GameObject LoadEnemyPrefab()
        {
            // Cheap exact lookups first.
            string[] knownPaths =
            {
                "Assets/ZENRIRIX/SimonSays/SimonSays.prefab",
                "assets/zenririx/simonsays/simonsays.prefab",
                "Assets/SimonSays/SimonSays.prefab",
                "assets/simonsays/simonsays.prefab",
            };
            foreach (string path in knownPaths)
            {
                GameObject go = ModAssets.LoadAsset<GameObject>(path);
                if (go != null && go.GetComponent<SimonSaysAI>() != null)
                {
                    Log.LogInfo("Loaded SimonSays prefab by path '" + path + "'.");
                    return go;
                }
            }

            // The bundle holds other GameObjects too, so require SimonSaysAI as a marker component.
            foreach (GameObject go in ModAssets.LoadAllAssets<GameObject>())
            {
                if (go != null && go.GetComponent<SimonSaysAI>() != null)
                {
                    Log.LogWarning("SimonSays prefab not at any known path; recovered '"
                        + go.name + "' by scanning the bundle for SimonSaysAI. Update knownPaths.");
                    return go;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads each clip by asset name into the static fields and the action table. Missing
        /// intro, congratulations or goodbye clips are only logged, while a missing command-word or
        /// action clip stops startup.
        /// </summary>
        private static void LoadAudioFromBundle()
        {
            bool ok = true;
            LetsPlayClip = LoadClip("ss_lets_play");
            SimonSaysWordClip = LoadClip("ss_simon_says");
            AndClip = LoadClip("ss_and");
            ThenClip = LoadClip("ss_then");
            _actionClips[(int)ActionType.Jump] = LoadClip("ss_jump");
            _actionClips[(int)ActionType.Crouch] = LoadClip("ss_crouch");
            _actionClips[(int)ActionType.Dance] = LoadClip("ss_dance");
            _actionClips[(int)ActionType.TurnAround] = LoadClip("ss_turn_around");
            CongratulationsClip = LoadClip("ss_congratulations");
            GoodbyeClip = LoadClip("ss_goodbye");
            WarnIfMissing(LetsPlayClip, "ss_lets_play");
            WarnIfMissing(CongratulationsClip, "ss_congratulations");
            WarnIfMissing(GoodbyeClip, "ss_goodbye");
            // A partial command bank is an installation-integrity failure: never register
            // a SimonSays enemy that could not speak one of its own commands. The throw
            // propagates to Awake's catch.
            if (!(ok & RequireCommandClip(SimonSaysWordClip, "ss_simon_says")
                & RequireCommandClip(AndClip, "ss_and")
                & RequireCommandClip(ThenClip, "ss_then")
                & RequireCommandClip(_actionClips[(int)ActionType.Jump], "ss_jump")
                & RequireCommandClip(_actionClips[(int)ActionType.Crouch], "ss_crouch")
                & RequireCommandClip(_actionClips[(int)ActionType.Dance], "ss_dance")
                & RequireCommandClip(_actionClips[(int)ActionType.TurnAround], "ss_turn_around")))
            {
                // The non-short-circuit & evaluates every RequireCommandClip call, so each missing
                // clip gets its own fatal log line before this single throw.
                const string message = "[SimonSays] Command word bank is incomplete; SimonSays will not "
                    + "register because a partial spoken command must never be judged.";
                Log.LogFatal(message);
                // InvalidDataException travels to Awake's catch, so DefineEnemy never runs.
                throw new InvalidDataException(message);
            }
        }

        private static void WarnIfMissing(AudioClip clip, string name)
        {
            if (clip == null) Log.LogError("SimonSays audio '" + name + "' not found in bundle.");
        }

        // Log the missing clip by name; the caller turns the aggregate into the loud
        // backstop failure.
        private static bool RequireCommandClip(AudioClip clip, string name)
        {
            // A present clip yields true; a missing one is logged and yields false for the
            // caller's aggregate.
            if (clip != null) return true;
            Log.LogFatal("[SimonSays] Required command clip '" + name + "' not found in bundle.");
            return false;
        }

        private static void LoadEffectsFromBundle()
        {
            // Try the asset name first, then the full asset path.
            VanishSmokePrefab = ModAssets.LoadAsset<GameObject>("SimonSaysVanishSmoke")
                ?? ModAssets.LoadAsset<GameObject>("Assets/ZENRIRIX/SimonSays/Effects/SimonSaysVanishSmoke.prefab");
            // VanishSmokePrefab stays null when neither lookup finds it; the log names the
            // fallback the vanish uses.
            if (VanishSmokePrefab == null)
            {
                Log.LogWarning("SimonSaysVanishSmoke prefab not in bundle; the vanish will use the code-built smoke cloud instead.");
            }
        }

        // Binds the base color, normal, mask and emission maps on every material slot,
        // caps smoothness and enables geometric specular AA where the shader supports it.
        private static void RebindTexturesFromBundle(GameObject prefab)
        {
            try
            {
                // Textures are looked up by asset name; any that comes back null is not bound, and
                // its block below is skipped.
                Texture2D albedo = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture");
                Texture2D normal = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_normal");
                Texture2D mask = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_metallic");
                Texture2D emission = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_emission");
                if (albedo == null)
                {
                    Log.LogWarning("Albedo texture missing from bundle.");
                }
                else
                {
                    Log.LogInfo($"Albedo loaded: {albedo.width}x{albedo.height}");
                }

                int bound = 0;
                int smoothnessCapped = 0;
                int specularAaApplied = 0;
                // Passing true also reaches renderers on inactive children.
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    // sharedMaterials edits the material assets themselves, so every renderer
                    // sharing a material sees the change, and a material used in two slots is
                    // processed, and counted in bound, twice.
                    Material[] materials = renderer.sharedMaterials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        Material material = materials[m];
                        if (material == null) continue;
                        if (albedo != null)
                        {
                            // Both the _BaseColorMap/_BaseColor names and the _MainTex/_Color
                            // names are set, so whichever names the shader declares receive the
                            // texture and a white tint that leaves it unchanged.
                            material.SetTexture("_BaseColorMap", albedo);
                            material.SetTexture("_MainTex", albedo);
                            material.SetColor("_BaseColor", Color.white);
                            material.SetColor("_Color", Color.white);
                        }
                        if (normal != null)
                        {
                            material.SetTexture("_NormalMap", normal);
                            material.SetTexture("_BumpMap", normal);
                            // Keywords select the shader variant that samples the normal map.
                            material.EnableKeyword("_NORMALMAP");
                            material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
                        }
                        if (mask != null)
                        {
                            material.SetTexture("_MaskMap", mask);
                            material.SetTexture("_MetallicGlossMap", mask);
                            material.EnableKeyword("_MASKMAP");
                            // Remap min 0 with max 0.35 maps the mask's smoothness channel into
                            // 0..0.35; a mask value of 1 ends at 0.35 and 0.5 at about 0.175.
                            if (material.HasProperty("_SmoothnessRemapMin")) material.SetFloat("_SmoothnessRemapMin", 0f);
                            // Cap both the remap max and the raw _Smoothness at 0.35.
                            bool sm = false;
                            if (material.HasProperty("_SmoothnessRemapMax"))
                            {
                                material.SetFloat("_SmoothnessRemapMax", 0.35f);
                                sm = true;
                            }
                            if (material.HasProperty("_Smoothness"))
                            {
                                material.SetFloat("_Smoothness", 0.35f);
                                sm = true;
                            }
                            // A material counts once even when it has both smoothness properties.
                            if (sm) smoothnessCapped++;
                            // The specular AA settings are applied only when a mask texture was
                            // found, since they sit inside this block.
                            if (material.HasProperty("_EnableGeometricSpecularAA"))
                            {
                                material.SetFloat("_EnableGeometricSpecularAA", 1f);
                                material.EnableKeyword("_ENABLE_GEOMETRIC_SPECULAR_AA");
                                specularAaApplied++;
                            }
                            if (material.HasProperty("_SpecularAAScreenSpaceVariance")) material.SetFloat("_SpecularAAScreenSpaceVariance", 0.1f);
                            if (material.HasProperty("_SpecularAAThreshold")) material.SetFloat("_SpecularAAThreshold", 0.2f);
                        }
                        if (emission != null)
                        {
                            material.SetTexture("_EmissiveColorMap", emission);
                            material.SetTexture("_EmissionMap", emission);
                            material.EnableKeyword("_EMISSIVE_COLOR_MAP");
                        }
                        // Counts every non-null slot, whether or not any texture was bound to it.
                        bound++;
                    }
                }
                Log.LogInfo($"RebindTexturesFromBundle: applied to {bound} material slot(s); "
                    + $"smoothness capped at 0.35 on {smoothnessCapped}, specular AA on {specularAaApplied}.");
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed so a texture problem does not stop registration.
                Log.LogError($"RebindTexturesFromBundle: {err}");
            }
        }

        // Seed for Simon's own deterministic network hash.
        private const string NetworkHashSeed = "zenririx.lethalcompany.simonsays.SimonSays";

        // Sets a deterministic GlobalObjectIdHash derived from NetworkHashSeed.
        private static void AssignUniqueNetworkHash(GameObject prefab)
        {
            try
            {
                var netObj = prefab.GetComponent<NetworkObject>();
                if (netObj == null)
                {
                    Log.LogWarning("Prefab missing NetworkObject — skipping hash override");
                    return;
                }

                // The seed string is constant, so every machine computes the same digest and the
                // prefab's hash agrees across the session.
                byte[] hashBytes;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    hashBytes = md5.ComputeHash(
                        System.Text.Encoding.UTF8.GetBytes(NetworkHashSeed));
                }
                // The first four digest bytes, read in the machine's byte order, become the 32-bit
                // hash.
                uint hash = BitConverter.ToUInt32(hashBytes, 0);
                // Reflection tries a writable property first, then a field of the same name, so
                // either form of the member is covered.
                var prop = typeof(NetworkObject).GetProperty(
                    "GlobalObjectIdHash",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(netObj, hash);
                }
                else
                {
                    var field = typeof(NetworkObject).GetField(
                        "GlobalObjectIdHash",
                        System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance);
                    // If neither member is found the prefab keeps whatever hash it already had.
                    if (field != null) field.SetValue(netObj, hash);
                    else Log.LogWarning("Could not locate GlobalObjectIdHash via property or field — hash unchanged");
                }
                Log.LogInfo($"SimonSays NetworkObject GlobalObjectIdHash = {hash}");
            }
            catch (Exception err)
            {
                // A failure leaves the existing hash and does not stop Awake.
                Log.LogError($"AssignUniqueNetworkHash: {err}");
            }
        }

        /// <summary>
        /// Returns the clip for the first candidate name that loads as an AudioClip, or null when
        /// none does; every call in this file passes a single name.
        /// </summary>
        private static AudioClip LoadClip(params string[] candidates)
        {
            foreach (string name in candidates)
            {
                AudioClip clip = ModAssets.LoadAsset<AudioClip>(name);
                if (clip != null) return clip;
            }
            return null;
        }

        private IEnumerator LoadSpotlightStartClip(string assemblyDir)
        {
            // The MP3 is read from the plugin folder, not from the bundle.
            string path = Path.Combine(assemblyDir, SpotlightStartSfxFileName);
            if (!File.Exists(path))
            {
                Log.LogWarning("Spotlight start sound missing: " + path);
                yield break;
            }
            // UnityWebRequest takes a URI, so the local path is converted to a file URI.
            string uri = new Uri(path).AbsoluteUri;
            // The using block disposes the request once the clip has been taken out or a failure
            // has ended the coroutine.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
            {
                // Yields until the request completes, spreading the load over frames instead of
                // blocking Awake.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Failed loading spotlight start sound '" + path + "': " + request.error);
                    yield break;
                }
                // The clip is published only after a successful decode; every failure path leaves
                // SpotlightStartClip null and logs a warning.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Log.LogWarning("Spotlight start sound decoded null: " + path);
                    yield break;
                }
                clip.name = "SimonSays_SpotlightStart";
                SpotlightStartClip = clip;
                Log.LogInfo("Loaded spotlight start sound from '" + path + "'.");
            }
        }

        /// <summary>
        /// The scan node comes first; the AI-dependent steps run only when the prefab has
        /// SimonSaysAI, which LoadEnemyPrefab already requires.
        /// </summary>
        private static void SetupPrefabComponents(GameObject prefab)
        {
            EnsureScanNode(prefab);
            SimonSaysAI ai = prefab.GetComponent<SimonSaysAI>();
            if (ai != null)
            {
                EnsureNavigation(prefab, ai);
                // The array replaces any states the prefab had; array position gives each state
                // its index, from Roaming at 0 to Departing at 7.
                ai.enemyBehaviourStates = new EnemyBehaviourState[]
                {
                    new EnemyBehaviourState { name = "Roaming", IsAnimTrigger = false, parameterString = "isWalking", boolValue = true },
                    new EnemyBehaviourState { name = "Approaching", IsAnimTrigger = false, parameterString = "isWalking", boolValue = true },
                    new EnemyBehaviourState { name = "Intro", IsAnimTrigger = true, parameterString = "command" },
                    new EnemyBehaviourState { name = "Commanding", IsAnimTrigger = true, parameterString = "command" },
                    new EnemyBehaviourState { name = "Judging", IsAnimTrigger = false, parameterString = "isWalking", boolValue = false },
                    new EnemyBehaviourState { name = "Punishing", IsAnimTrigger = true, parameterString = "playerFailed" },
                    new EnemyBehaviourState { name = "Celebrating", IsAnimTrigger = true, parameterString = "playerPassed" },
                    new EnemyBehaviourState { name = "Departing", IsAnimTrigger = false, parameterString = "isWalking", boolValue = true },
                };
                EnsureCollision(prefab, ai);
                // Adds SimonHeadLook only when absent, so rerunning setup on the same prefab keeps
                // a single component.
                if (prefab.GetComponent<SimonHeadLook>() == null)
                {
                    prefab.AddComponent<SimonHeadLook>();
                }
            }
        }

        private static void EnsureNavigation(GameObject prefab, SimonSaysAI ai)
        {
            // An agent already on the root is reused as is; only a newly added agent gets the
            // sizes below.
            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                agent = prefab.AddComponent<NavMeshAgent>();
                agent.radius = 0.6f;
                agent.height = 1.8f;
                agent.baseOffset = 0.9f;
                agent.angularSpeed = 120f;
                agent.acceleration = 8f;
                agent.stoppingDistance = 3.5f;
                agent.autoBraking = true;
                // All bits set, so the agent may use every NavMesh area.
                agent.areaMask = unchecked((int)0xFFFFFFFF);
                Log.LogWarning("[SimonSays] Prefab was missing a root NavMeshAgent; "
                    + "added a vanilla-compatible runtime agent.");
            }
            // Speed is set on existing and new agents alike; with no config loaded it falls back
            // to 3.5.
            agent.speed = ModConfig?.ApproachSpeed?.Value ?? 3.5f;
            ai.agent = agent;
        }

        // Keeps exactly one scan node: prefers a scannable one, then one on a child named
        // "ScanNode"; every other node is retired. The kept node gets a positive unit
        // scale, the stock tag and layer, an active hierarchy and a trigger collider.
        internal static void EnsureScanNode(GameObject prefab)
        {
            // Candidates on the root object are never chosen and are retired with the rest.
            // Ranking example: a node named ScanNode with creatureScanID -1 loses to one named
            // Node with creatureScanID 3, because being scannable outranks the name; between two
            // scannable nodes the one named ScanNode wins, and otherwise the first found stays.
            ScanNodeProperties preferred = null;
            ScanNodeProperties[] allNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < allNodes.Length; i++)
            {
                ScanNodeProperties candidate = allNodes[i];
                if (candidate == null || ReferenceEquals(candidate.gameObject, prefab)) continue;
                bool candidateScanable = candidate.creatureScanID >= 0;
                bool preferredScanable = preferred != null && preferred.creatureScanID >= 0;
                bool candidateConventional = string.Equals(candidate.gameObject.name, "ScanNode", StringComparison.Ordinal);
                bool preferredConventional = preferred != null
                                             && string.Equals(preferred.gameObject.name, "ScanNode", StringComparison.Ordinal);
                if (preferred == null || (candidateScanable && !preferredScanable)
                    || (candidateScanable == preferredScanable && candidateConventional && !preferredConventional))
                {
                    preferred = candidate;
                }
            }
            // The count includes the kept node, so two nodes produce a warning that names two.
            if (allNodes.Length > 1)
            {
                Log?.LogWarning($"[SimonSays] Found {allNodes.Length} scan nodes; retiring every duplicate.");
            }
            for (int i = 0; i < allNodes.Length; i++)
            {
                // Runs for every node except the kept one, including any on the root.
                if (!ReferenceEquals(allNodes[i], preferred)) RetireExtraScanNode(allNodes[i], preferred, prefab);
            }

            // With no usable node, a ScanNode child 1.25 above the root is found or created.
            Transform scanTransform = preferred != null
                ? preferred.transform
                : FindOrCreateChild(prefab.transform, "ScanNode", new Vector3(0f, 1.25f, 0f));
            scanTransform.gameObject.name = "ScanNode";
            scanTransform.localRotation = Quaternion.identity;
            scanTransform.localScale = Vector3.one;
            TrySetTag(scanTransform.gameObject, "DoNotSet");
            TrySetLayer(scanTransform.gameObject, "ScanNode");
            // Activates the node and each parent up to the prefab root, so an inactive parent
            // cannot hide it.
            EnsureHierarchyActive(scanTransform, prefab.transform);
            scanTransform.gameObject.SetActive(true);

            if (!_loggedScanNodeLayer)
            {
                _loggedScanNodeLayer = true;
                Log?.LogInfo($"[SimonSays] Scan node layer resolved to {scanTransform.gameObject.layer} "
                    + $"(NameToLayer(\"ScanNode\")={LayerMask.NameToLayer("ScanNode")}, fallback {StockScanLayer}); "
                    + $"active={scanTransform.gameObject.activeInHierarchy}.");
            }

            // An existing box collider is reused but always reset to a centred 1.2 by 1.8 by 1.2
            // trigger.
            BoxCollider collider = scanTransform.GetComponent<BoxCollider>();
            if (collider == null) collider = scanTransform.gameObject.AddComponent<BoxCollider>();
            collider.enabled = true;
            collider.isTrigger = true;
            collider.center = Vector3.zero;
            collider.size = new Vector3(1.2f, 1.8f, 1.2f);

            // A newly created node gets its ScanNodeProperties here; either way its text, range
            // and type are overwritten.
            ScanNodeProperties props = preferred;
            if (props == null) props = scanTransform.gameObject.AddComponent<ScanNodeProperties>();
            props.headerText = DisplayName;
            props.subText = string.Empty;
            props.maxRange = 13;
            props.minRange = 1;
            props.requiresLineOfSight = true;
            // Enemy node type.
            props.nodeType = 1;
        }

        // Disables an extra scan node and destroys it: only the component when it sits on
        // the root or the preferred node's object, otherwise its whole object.
        private static void RetireExtraScanNode(
            ScanNodeProperties extra,
            ScanNodeProperties preferred,
            GameObject root)
        {
            // The branch depends on where the node sits: on the root or on the kept node's object
            // only the component is removed, since destroying that object would take the enemy or
            // the kept node with it; anywhere else the whole child object is deactivated, its
            // colliders disabled, and destroyed.
            if (extra == null) return;

            if (ReferenceEquals(extra.gameObject, root))
            {
                extra.enabled = false;
                // A prefab asset belongs to no valid scene, so DestroyImmediate with
                // allowDestroyingAssets true is used there; an object in a scene uses the deferred
                // Destroy.
                if (root.scene.IsValid())
                {
                    UnityEngine.Object.Destroy(extra);
                    return;
                }
                UnityEngine.Object.DestroyImmediate(extra, true);
                return;
            }

            if (preferred != null && ReferenceEquals(extra.gameObject, preferred.gameObject))
            {
                extra.enabled = false;
                if (root.scene.IsValid())
                {
                    UnityEngine.Object.Destroy(extra);
                    return;
                }
                UnityEngine.Object.DestroyImmediate(extra, true);
                return;
            }

            GameObject go = extra.gameObject;
            go.SetActive(false);
            // Colliders are disabled first so the object stops reacting before a deferred Destroy
            // takes effect.
            foreach (Collider collider in go.GetComponents<Collider>()) collider.enabled = false;
            if (root.scene.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            UnityEngine.Object.DestroyImmediate(go, true);
        }

        private static void EnsureCollision(GameObject prefab, SimonSaysAI ai)
        {
            // Root and Collision child both get the Enemy tag and Enemies layer. The child holds a
            // trigger box, a kinematic rigidbody and an EnemyAICollisionDetect pointed at the AI,
            // each reused if already present.
            TrySetTag(prefab, "Enemy");
            TrySetLayer(prefab, "Enemies");

            Transform hostileCollision = FindOrCreateChild(prefab.transform, "Collision", new Vector3(0f, 1f, 0f));
            TrySetTag(hostileCollision.gameObject, "Enemy");
            TrySetLayer(hostileCollision.gameObject, "Enemies");

            BoxCollider bodyCollider = hostileCollision.GetComponent<BoxCollider>()
                                       ?? hostileCollision.gameObject.AddComponent<BoxCollider>();
            bodyCollider.enabled = true;
            bodyCollider.isTrigger = true;
            bodyCollider.center = Vector3.zero;
            bodyCollider.size = new Vector3(1.25f, 1.85f, 1.25f);

            // A kinematic rigidbody so the trigger collider raises trigger events.
            Rigidbody body = hostileCollision.GetComponent<Rigidbody>()
                             ?? hostileCollision.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;

            EnemyAICollisionDetect routedHit = hostileCollision.GetComponent<EnemyAICollisionDetect>()
                                               ?? hostileCollision.gameObject.AddComponent<EnemyAICollisionDetect>();
            // Routes hits on this collider to the AI; collisions with other enemies are excluded
            // and grounding is not required.
            routedHit.mainScript = ai;
            routedHit.alwaysAllowHitting = true;
            routedHit.canCollideWithEnemies = false;
            routedHit.onlyCollideWhenGrounded = false;
        }

        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            // Builds a runtime EnemyType from config and fixed values; PowerLevel comes from
            // ModConfig, so the config must already exist.
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = DisplayName;
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = 1;
            // Simon cannot die and cannot be stunned.
            enemyType.canDie = false;
            enemyType.canBeStunned = false;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1f;
            enemyType.SizeLimit = NavSizeLimit.MediumSpaces;

            CreatureSfx.Apply(enemyType, prefab.GetComponent<SimonSaysAI>(),
                null, null,
                null);
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // Both curves run flat at 1 from time 0 to 1, so each evaluates to 1 anywhere in that
            // range.
            enemyType.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            enemyType.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            return enemyType;
        }

        /// <summary>
        /// Finds a direct child by name; only when none exists is a new one created, parented
        /// without keeping world position, at the given local position.
        /// </summary>
        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform child = parent.Find(name);
            if (child != null) return child;

            var created = new GameObject(name);
            child = created.transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        private static void TrySetTag(GameObject gameObject, string tag)
        {
            // Assigning a tag that the project does not define throws; the object then keeps its
            // old tag.
            try { gameObject.tag = tag; }
            catch { }
        }

        // The stock "ScanNode" layer as a number, used when NameToLayer cannot resolve it.
        private const int StockScanLayer = 22;

        private static void TrySetLayer(GameObject gameObject, string layerName)
        {
            // NameToLayer can come back -1; resolve a known fallback before assigning.
            if (gameObject == null) return;

            // Example: if Enemies is not defined, NameToLayer gives -1, the fallback returns 19
            // and that layer is assigned; an unknown name stays at -1 and only a warning is
            // logged.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                layer = ResolveLayerFallback(layerName);
            }

            // Unity layers are numbered 0 to 31; anything outside leaves the object's layer
            // unchanged.
            if (layer >= 0 && layer <= 31)
            {
                gameObject.layer = layer;
                return;
            }

            Log?.LogWarning($"[SimonSays] Layer '{layerName}' unresolved; '{gameObject.name}' stays on layer {gameObject.layer}.");
        }

        // Known stock layers for ScanNode and Enemies.
        private static int ResolveLayerFallback(string layerName)
        {
            // Names are compared ignoring case; only these two names have fallbacks.
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            {
                return StockScanLayer;
            }

            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase))
            {
                return 19;
            }

            return -1;
        }

        private static void EnsureHierarchyActive(Transform child, Transform stopAt)
        {
            // Walks up from the child, activating each object, and stops after stopAt; if stopAt
            // is not an ancestor the walk continues to the top of the hierarchy.
            for (Transform current = child; current != null; current = current.parent)
            {
                current.gameObject.SetActive(true);
                if (current == stopAt) break;
            }
        }
    }
}
