/*
 * Loads the Simon Says enemy from an asset bundle beside the plugin DLL, prepares its prefab for
 * networking, navigation, collision and scanning, and registers it with DawnLib as an inside enemy
 * whose spawn weight comes from config. Awake runs a fixed order: netcode RPC setup, config, an
 * asynchronous spotlight sound load, bundle and prefab load, audio and effects, network hash,
 * texture rebinding, component setup and EnemyType creation, then prefab and enemy registration
 * and Harmony patching. Loaded clips, the smoke prefab and the EnemyType stay in static fields for
 * other code to read. An early return or a caught exception in Awake skips marking the host
 * activated. SimonSaysBloodFxBridge binds by reflection, on first use, to an optional BloodFX gib
 * API.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using SimonSays.AI;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Netcode.Components;
using ObnoTec.Shared;

namespace SimonSays
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    // Optional: only the BloodFX punishment gib needs it, and the bridge resolves it by guid (see
    // SimonSaysBloodFxBridge), so no assembly reference or hard dependency is needed.
    [BepInDependency(SimonSaysBloodFxBridge.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the seed of the prefab's network hash, so changing it
        /// changes both.
        /// </summary>
        internal const string PluginGuid = "zenririx.lethalcompany.simonsays";
        internal const string PluginName = "ZENRIRIX Simon Says";
        internal const string PluginVersion = "2.0.1";
        internal const string DisplayName = "Simon Says";
        /// <summary>
        /// Together with DawnEnemyKey this forms the namespaced key the enemy is defined under in
        /// DawnLib.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "simon_says";
        internal const string TerminalKeyword = "simon";
        internal const string BestiaryText =
            "Simon Says\n\n" +
            "Danger level: 100%\n\n" +
            "Sigurd's notes: It's a wheeled jester cart with a clockwork skull. It picks one crew member, puts a spotlight on them, and plays a game. Three commands. It cannot be killed, and when it is done it leaves in a cloud of smoke.\n\n" +
            "The rule is the whole trick: only obey a command it prefixes with \"Simon says\". Obey one it does not, and it kills you for it. Ignore one it does, and it kills you for that too. Listen for the words \"and\" (either order) versus \"then\" (that order).\n\n";

        /// <summary>
        /// Set first thing in Awake; the bridge below reads it with ?. so it tolerates being called
        /// while this is still null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static SimonSaysConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static EnemyType SimonSaysEnemy;
        /// <summary>
        /// These clip fields are filled by LoadAudioFromBundle during Awake and stay null when the
        /// matching asset is missing or loading stopped early.
        /// </summary>
        internal static AudioClip LetsPlayClip;
        internal static AudioClip SimonSaysWordClip;
        internal static AudioClip AndClip;
        internal static AudioClip ThenClip;
        /// <summary>
        /// Fixed four slots, filled in LoadAudioFromBundle in the order jump, crouch, dance, turn
        /// around, so an ActionType's integer value must match that slot order.
        /// </summary>
        private static readonly AudioClip[] _actionClips = new AudioClip[4];
        internal static AudioClip CongratulationsClip;
        internal static AudioClip GoodbyeClip;
        /// <summary>
        /// Unlike the other clips this one comes from a loose mp3 file through a coroutine, so it
        /// stays null for a while after Awake returns and permanently if that load fails.
        /// </summary>
        internal static AudioClip SpotlightStartClip;
        internal static AudioClip VanishPoofClip;
        internal static AudioClip FailStingClip;
        internal static AudioClip PassChimeClip;
        /// <summary>
        /// Null when the bundle lacks the smoke prefab; LoadEffectsFromBundle logs a warning in
        /// that case.
        /// </summary>
        internal static GameObject VanishSmokePrefab;

        private const string SpotlightStartSfxFileName = "simon_says_spotlight.mp3";

        /// <summary>
        /// Casts the enum to its integer and treats it as a slot index; any value outside 0 to 3
        /// returns null instead of throwing, so callers must handle a null clip.
        /// </summary>
        internal static AudioClip ActionClip(ActionType action)
        {
            int index = (int)action;
            if (index < 0 || index >= _actionClips.Length) return null;
            return _actionClips[index];
        }

        private Harmony _harmony;
        private PluginLifetime _lifetime;

        /// <summary>
        /// All setup runs inside one try block, so an exception at any step, including the
        /// deliberate one from LoadAudioFromBundle, skips every later step and is only logged.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // The host created from this lifetime owns the coroutines started below; the lifetime
            // is told of activation only at the very end of a successful Awake.
            _lifetime = new PluginLifetime("SimonSays_Host", "Harmony patches, Simon Says and its spotlight sound load stay active", null, msg => Log.LogWarning(msg));
            PluginHost host = PluginHost.Create("SimonSays_Host", _lifetime);
            try
            {
                // RPC setup runs before anything else so the networked types in this assembly are
                // ready before the prefab is registered.
                PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);

                ModConfig = new SimonSaysConfig(Config);
                // Both the asset bundle and the loose spotlight mp3 are expected in the same
                // folder as this DLL.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Started before the bundle is opened and runs independently of it, so the
                // spotlight clip can still load when the bundle fails.
                host.StartCoroutine(LoadSpotlightStartClip(dir));

                string bundlePath = Path.Combine(dir, "simonsays.bundle");
                ModAssets = AssetBundle.LoadFromFile(bundlePath);
                if (ModAssets == null)
                {
                    Log.LogError($"Failed to load asset bundle at: {bundlePath}");
                    return;
                }

                // A null prefab here means neither the known paths nor the full scan found a
                // GameObject carrying SimonSaysAI.
                GameObject prefab = LoadEnemyPrefab();
                if (prefab == null)
                {
                    Log.LogError("Failed to load SimonSays prefab from bundle. Available assets:");
                    // Lists every asset name in the bundle so a renamed or moved prefab can be
                    // located from the log.
                    foreach (string name in ModAssets.GetAllAssetNames())
                    {
                        Log.LogError($"  - {name}");
                    }

                    return;
                }

                Log.LogInfo($"Loaded prefab '{prefab.name}' with {prefab.GetComponents<Component>().Length} root components.");

                // Throws when any command clip is missing, which lands in the catch below before
                // the prefab is registered, so the enemy never enters the game with an incomplete
                // word bank.
                LoadAudioFromBundle();
                LoadEffectsFromBundle();
                // The hash is assigned before RegisterNetworkPrefab so the prefab is registered
                // under this deterministic id.
                PrefabPrep.AssignNetworkHash(prefab, PluginGuid + ".SimonSays", Log);
                RebindTexturesFromBundle(prefab);
                SetupPrefabComponents(prefab);
                // The EnemyType references the prefab, and the AI on that same prefab is then
                // pointed back at the new type, linking the two both ways.
                SimonSaysEnemy = CreateEnemyType(prefab);
                SimonSaysAI ai = prefab.GetComponent<SimonSaysAI>();
                if (ai != null)
                {
                    ai.enemyType = SimonSaysEnemy;
                }

                // The weight delegates read config on every call rather than once, so when Enabled
                // is false the global weight evaluates to 0 while the prefab stays registered.
                SimonSaysSpawnWeights spawnWeights = new SimonSaysSpawnWeights(
                    () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                    () => ModConfig.MoonWeightOverrides.Value,
                    message => Log.LogWarning(message));

                // The network prefab is registered whether or not spawning is enabled, which keeps
                // the spawn list consistent when config differs between players.
                DawnLib.RegisterNetworkPrefab(prefab);

                // Defines an inside-only enemy with a bestiary entry, a terminal keyword and a set
                // of tags, using the spawn weights built above.
                DawnLib.DefineEnemy(
                    NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                    SimonSaysEnemy,
                    builder => builder
                        .DefineInside(location => location
                            .SetWeights(table => table.SetGlobalWeight(spawnWeights)))
                        .CreateBestiaryNode(BestiaryText)
                        .CreateNameKeyword(TerminalKeyword)
                        .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Medium, AnomalyTags.AlarmImmune }));

                _harmony = new Harmony(PluginGuid);
                // Ends any active focus effect at each round and session reset.
                RoundReset.RegisterRoundAndSession("focus effect", () => SimonSaysFocusEffect.EndActive());
                // Release the focus effect again on every return to the menu.
                RoundReset.Register(RoundPoint.SessionEnding, "focus effect",
                    () => SimonSaysFocusEffect.EndActive());
                // The reset patches are installed on the same Harmony instance before PatchAll
                // applies the attribute patches in this assembly.
                RoundResetPatches.Install(_harmony, msg => Log.LogError(msg));
                _harmony.PatchAll(typeof(Plugin).Assembly);

                // Only logs; registration already happened above and the zero weight is what keeps
                // it from spawning.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Simon Says: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo($"ZENRIRIX Simon Says v{PluginVersion} loaded.");
                // Reached only when every earlier step succeeded without an early return or
                // exception.
                _lifetime.MarkHostActivated();
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to initialize {PluginName}: {ex}");
            }
        }

        private void OnDestroy()
        {
            // _lifetime is assigned at the top of Awake; the null check covers destruction before
            // Awake has run.
            _lifetime?.OnPluginDestroyed(Time.frameCount);
        }

        /// <summary>
        /// Returns the first GameObject that has a SimonSaysAI component, trying exact asset paths
        /// first and then scanning the whole bundle; returns null when none qualifies.
        /// </summary>
        private static GameObject LoadEnemyPrefab()
        {
            string[] knownPaths =
            {
                "Assets/ZENRIRIX/SimonSays/SimonSays.prefab",
                "assets/zenririx/simonsays/simonsays.prefab",
                "Assets/SimonSays/SimonSays.prefab",
                "assets/simonsays/simonsays.prefab"
            };
            foreach (string path in knownPaths)
            {
                GameObject candidate = ModAssets.LoadAsset<GameObject>(path);
                // A path match alone is not enough; an asset without SimonSaysAI at a known path
                // is skipped and the search continues.
                if (candidate != null && candidate.GetComponent<SimonSaysAI>() != null)
                {
                    Log.LogInfo($"Loaded SimonSays prefab by path '{path}'.");
                    return candidate;
                }
            }

            // Fallback loads every GameObject in the bundle and takes the first with SimonSaysAI,
            // logging a warning so the path list can be updated.
            foreach (GameObject candidate in ModAssets.LoadAllAssets<GameObject>())
            {
                if (candidate == null) continue;
                if (candidate.GetComponent<SimonSaysAI>() != null)
                {
                    Log.LogWarning($"SimonSays prefab not at any known path; recovered '{candidate.name}' by scanning the bundle for SimonSaysAI. Update knownPaths.");
                    return candidate;
                }
            }

            return null;
        }

        internal static void EnsureScanNode(GameObject prefab)
        {
            // Delegates to the shared repair helper with this enemy's scan node settings.
            ScanNodeRepair.Ensure(prefab, ScanNode, Log);
        }

        /// <summary>
        /// Builds a new spec on each access: header is the display name, scannable from 1 to 15
        /// units, with a node 1.25 units above the root and a 1.2 by 1.8 by 1.2 collider.
        /// </summary>
        private static ObnoTec.Shared.ScanNodeSpec ScanNode => new ObnoTec.Shared.ScanNodeSpec
        {
            LogTag = "SimonSays",
            HeaderText = DisplayName,
            MaxRange = 15,
            MinRange = 1,
            LocalPosition = new Vector3(0f, 1.25f, 0f),
            ResetRotationAndScale = true,
            ColliderSize = new Vector3(1.2f, 1.8f, 1.2f)
        };

        /// <summary>
        /// Loads every spoken clip, then checks them in two tiers: intro, congratulations and
        /// goodbye only log an error when missing, while the seven command clips are mandatory. The
        /// vanish, fail and pass clips are loaded without either check.
        /// </summary>
        private static void LoadAudioFromBundle()
        {
            bool commandBankComplete = true;
            LetsPlayClip = LoadClip("ss_lets_play");
            SimonSaysWordClip = LoadClip("ss_simon_says");
            AndClip = LoadClip("ss_and");
            ThenClip = LoadClip("ss_then");
            CongratulationsClip = LoadClip("ss_congratulations");
            GoodbyeClip = LoadClip("ss_goodbye");
            VanishPoofClip = LoadClip("ss_vanish_poof");
            FailStingClip = LoadClip("ss_fail_sting");
            PassChimeClip = LoadClip("ss_pass_chime");
            _actionClips[0] = LoadClip("ss_jump");
            _actionClips[1] = LoadClip("ss_crouch");
            _actionClips[2] = LoadClip("ss_dance");
            _actionClips[3] = LoadClip("ss_turn_around");
            WarnIfMissing(LetsPlayClip, "ss_lets_play");
            WarnIfMissing(CongratulationsClip, "ss_congratulations");
            WarnIfMissing(GoodbyeClip, "ss_goodbye");
            // The &= operator evaluates its right side every time, so every missing command clip
            // is logged before the single throw; for example, missing ss_and and ss_dance produces
            // two fatal lines and then one exception.
            commandBankComplete &= RequireCommandClip(SimonSaysWordClip, "ss_simon_says");
            commandBankComplete &= RequireCommandClip(AndClip, "ss_and");
            commandBankComplete &= RequireCommandClip(ThenClip, "ss_then");
            commandBankComplete &= RequireCommandClip(_actionClips[0], "ss_jump");
            commandBankComplete &= RequireCommandClip(_actionClips[1], "ss_crouch");
            commandBankComplete &= RequireCommandClip(_actionClips[2], "ss_dance");
            commandBankComplete &= RequireCommandClip(_actionClips[3], "ss_turn_around");
            if (!commandBankComplete)
            {
                Log.LogFatal("[SimonSays] Command word bank is incomplete; SimonSays will not register because a partial spoken command must never be judged.");
                // The exception is caught in Awake, which stops setup before the prefab is
                // registered.
                throw new InvalidDataException("[SimonSays] Command word bank is incomplete; SimonSays will not register because a partial spoken command must never be judged.");
            }
        }

        private static void WarnIfMissing(AudioClip clip, string name)
        {
            if (clip == null) Log.LogError($"SimonSays audio '{name}' not found in bundle.");
        }

        /// <summary>
        /// Returns true for a present clip and logs a fatal line for a missing one, leaving the
        /// decision to throw to the caller.
        /// </summary>
        private static bool RequireCommandClip(AudioClip clip, string name)
        {
            if (clip != null) return true;
            Log.LogFatal($"[SimonSays] Required command clip '{name}' not found in bundle.");
            return false;
        }

        private static void LoadEffectsFromBundle()
        {
            // Tries the short asset name first and only on null falls back to the full asset path.
            VanishSmokePrefab = ModAssets.LoadAsset<GameObject>("SimonSaysVanishSmoke")
                               ?? ModAssets.LoadAsset<GameObject>("Assets/ZENRIRIX/SimonSays/Effects/SimonSaysVanishSmoke.prefab");
            if (VanishSmokePrefab == null)
                Log.LogWarning("SimonSaysVanishSmoke prefab not in bundle; the vanish will use the code-built smoke cloud instead.");
        }

        /// <summary>
        /// Assigns the bundle's albedo, normal, mask and emission textures to every material slot
        /// on the prefab's renderers, including inactive ones. Each texture is optional and applied
        /// only if loaded. Because sharedMaterials is used, the material assets themselves change,
        /// affecting every instance. Any exception is logged and setup continues.
        /// </summary>
        private static void RebindTexturesFromBundle(GameObject prefab)
        {
            try
            {
                Texture2D bundleAlbedo = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture");
                Texture2D bundleNormal = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_normal");
                Texture2D bundleMetallic = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_metallic");
                Texture2D bundleEmission = ModAssets.LoadAsset<Texture2D>("Meshy_AI_Clockwork_Jester_0505033555_texture_emission");

                // A missing albedo only logs a warning; the other three textures are applied or
                // skipped independently.
                if (bundleAlbedo == null)
                    Log.LogWarning("Albedo texture missing from bundle.");
                else
                    Log.LogInfo($"Albedo loaded: {bundleAlbedo.width}x{bundleAlbedo.height}");

                int counted = 0;
                int smoothnessCapped = 0;
                int aaEnabled = 0;
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material mat in r.sharedMaterials)
                    {
                        // Empty material slots are skipped and not counted.
                        if (mat == null) continue;
                        if (bundleAlbedo != null)
                        {
                            // Each texture is written under both the HDRP-style and the
                            // Standard-style property names so whichever shader the material uses
                            // receives it; colour tints are reset to white so the albedo shows
                            // unmodified.
                            mat.SetTexture("_BaseColorMap", bundleAlbedo);
                            mat.SetTexture("_MainTex", bundleAlbedo);
                            mat.SetColor("_BaseColor", Color.white);
                            mat.SetColor("_Color", Color.white);
                        }
                        if (bundleNormal != null)
                        {
                            mat.SetTexture("_NormalMap", bundleNormal);
                            mat.SetTexture("_BumpMap", bundleNormal);
                            mat.EnableKeyword("_NORMALMAP");
                            mat.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
                        }
                        if (bundleMetallic != null)
                        {
                            mat.SetTexture("_MaskMap", bundleMetallic);
                            mat.SetTexture("_MetallicGlossMap", bundleMetallic);
                            mat.EnableKeyword("_MASKMAP");
                            // Smoothness is capped at 0.35 only where the shader has those
                            // properties; a material counts once toward smoothnessCapped if either
                            // the remap max or the plain smoothness property was set.
                            if (mat.HasProperty("_SmoothnessRemapMin")) mat.SetFloat("_SmoothnessRemapMin", 0f);
                            bool capped = false;
                            if (mat.HasProperty("_SmoothnessRemapMax")) { mat.SetFloat("_SmoothnessRemapMax", 0.35f); capped = true; }
                            if (mat.HasProperty("_Smoothness")) { mat.SetFloat("_Smoothness", 0.35f); capped = true; }
                            if (capped) smoothnessCapped++;
                            // Geometric specular anti-aliasing is switched on together with its
                            // keyword and tuned only where the property exists, counted in
                            // aaEnabled.
                            if (mat.HasProperty("_EnableGeometricSpecularAA"))
                            {
                                mat.SetFloat("_EnableGeometricSpecularAA", 1f);
                                mat.EnableKeyword("_ENABLE_GEOMETRIC_SPECULAR_AA");
                                aaEnabled++;
                            }
                            if (mat.HasProperty("_SpecularAAScreenSpaceVariance"))
                                mat.SetFloat("_SpecularAAScreenSpaceVariance", 0.1f);
                            if (mat.HasProperty("_SpecularAAThreshold"))
                                mat.SetFloat("_SpecularAAThreshold", 0.2f);
                        }
                        if (bundleEmission != null)
                        {
                            mat.SetTexture("_EmissiveColorMap", bundleEmission);
                            mat.SetTexture("_EmissionMap", bundleEmission);
                            mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                        }
                        // Counts every non-null slot, whether or not any texture was actually
                        // assigned to it.
                        counted++;
                    }
                }

                Log.LogInfo($"RebindTexturesFromBundle: applied to {counted} material slot(s); " +
                            $"smoothness capped at 0.35 on {smoothnessCapped}, specular AA on {aaEnabled}.");
            }
            catch (Exception ex)
            {
                Log.LogError($"RebindTexturesFromBundle: {ex}");
            }
        }

        /// <summary>
        /// Returns the first candidate name that loads as an AudioClip, or null when none does;
        /// every current caller passes a single name.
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

        /// <summary>
        /// Coroutine that reads the spotlight mp3 from disk through UnityWebRequest and stores it
        /// in SpotlightStartClip. Each failure, whether a missing file, a failed request or a null
        /// decode, logs a warning and leaves the clip null.
        /// </summary>
        private static IEnumerator LoadSpotlightStartClip(string assemblyDir)
        {
            string path = Path.Combine(assemblyDir, SpotlightStartSfxFileName);
            if (!File.Exists(path))
            {
                Log.LogWarning($"Spotlight start sound missing: {path}");
                yield break;
            }

            using UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                new Uri(path).AbsoluteUri, AudioType.MPEG);
            // Suspends the coroutine until the request finishes; the using declaration disposes
            // the request when the coroutine ends.
            yield return request.SendWebRequest();
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                Log.LogWarning($"Failed loading spotlight start sound '{path}': {request.error}");
                yield break;
            }

            AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
            if (clip == null)
            {
                Log.LogWarning($"Spotlight start sound decoded null: {path}");
                yield break;
            }

            // The clip is renamed before being published so it is recognisable in logs and
            // inspectors.
            clip.name = "SimonSays_SpotlightStart";
            SpotlightStartClip = clip;
            Log.LogInfo($"Loaded spotlight start sound from '{path}'.");
        }

        /// <summary>
        /// Adds the scan node and radar dot unconditionally; the remaining setup runs only when the
        /// prefab carries SimonSaysAI.
        /// </summary>
        private static void SetupPrefabComponents(GameObject prefab)
        {
            EnsureScanNode(prefab);
            RadarDot.AddTo(prefab, Log);

            SimonSaysAI ai = prefab.GetComponent<SimonSaysAI>();
            if (ai != null)
            {
                // EnemyAI already replicates position and yaw; remove any NetworkTransform
                // before the prefab is cached.
                NetworkTransform[] networkTransforms = prefab.GetComponentsInChildren<NetworkTransform>(true);
                foreach (NetworkTransform networkTransform in networkTransforms)
                {
                    // The second argument allows destroying components on a prefab asset, which
                    // Unity otherwise refuses for assets.
                    UnityEngine.Object.DestroyImmediate(networkTransform, true);
                }
                if (networkTransforms.Length > 0)
                {
                    Log.LogInfo("[SimonSays] Removed ClientNetworkTransform from prefab: EnemyAI already replicates position and yaw.");
                }
                // Threshold, in units of movement, used by EnemyAI's position sync.
                ai.updatePositionThreshold = 0.3f;
                EnsureNavigation(prefab, ai);
                // Eight states in a fixed order, from 0 Roaming to 7 Departing; the walking states
                // drive the isWalking bool, while Intro, Commanding, Punishing and Celebrating
                // fire the command, playerFailed and playerPassed animator triggers.
                ai.enemyBehaviourStates = new EnemyBehaviourState[]
                {
                    new EnemyBehaviourState { name = "Roaming", IsAnimTrigger = false, parameterString = "isWalking", boolValue = true },
                    new EnemyBehaviourState { name = "Approaching", IsAnimTrigger = false, parameterString = "isWalking", boolValue = true },
                    new EnemyBehaviourState { name = "Intro", IsAnimTrigger = true, parameterString = "command" },
                    new EnemyBehaviourState { name = "Commanding", IsAnimTrigger = true, parameterString = "command" },
                    new EnemyBehaviourState { name = "Judging", IsAnimTrigger = false, parameterString = "isWalking", boolValue = false },
                    new EnemyBehaviourState { name = "Punishing", IsAnimTrigger = true, parameterString = "playerFailed" },
                    new EnemyBehaviourState { name = "Celebrating", IsAnimTrigger = true, parameterString = "playerPassed" },
                    new EnemyBehaviourState { name = "Departing", IsAnimTrigger = false, parameterString = "isWalking", boolValue = false }
                };
                // Collision is set up after the states so the collision detector it creates is
                // linked to the already configured AI.
                EnsureCollision(prefab, ai);
                Transform loopSource = prefab.transform.Find("LoopSource");
                if (loopSource != null)
                {
                    // Layer follows the prefab root.
                    PrefabPrep.TrySetLayer(loopSource.gameObject, "Enemies");
                }
                var headLook = prefab.GetComponent<SimonHeadLook>();
                // Added only when absent, so a prefab that already has SimonHeadLook keeps its
                // serialized settings.
                if (headLook == null) prefab.AddComponent<SimonHeadLook>();
            }
        }

        /// <summary>
        /// Builds a root NavMeshAgent with fixed dimensions only when the prefab has none, but
        /// always overwrites the speed from config and links the agent to the AI.
        /// </summary>
        private static void EnsureNavigation(GameObject prefab, SimonSaysAI ai)
        {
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
                agent.areaMask = NavMesh.AllAreas;
                Log.LogWarning("[SimonSays] Prefab was missing a root NavMeshAgent; added a vanilla-compatible runtime agent.");
            }

            // Falls back to 3.5 when config or the setting is null; in Awake the config is created
            // before this runs, so the configured value is normally used.
            agent.speed = ModConfig?.ApproachSpeed?.Value ?? 3.5f;
            ai.agent = agent;
        }

        /// <summary>
        /// Tags and layers the root and a child named Collision, then gives that child a trigger
        /// box, a kinematic rigidbody and an EnemyAICollisionDetect that forwards hits to the AI.
        /// </summary>
        private static void EnsureCollision(GameObject prefab, SimonSaysAI ai)
        {
            PrefabPrep.TrySetTag(prefab, "Enemy");
            PrefabPrep.TrySetLayer(prefab, "Enemies");

            // An existing Collision child is reused at its own position; a new one is placed 1
            // unit above the root.
            Transform collisionRoot = FindOrCreateChild(prefab.transform, "Collision", new Vector3(0f, 1f, 0f));
            PrefabPrep.TrySetTag(collisionRoot.gameObject, "Enemy");
            PrefabPrep.TrySetLayer(collisionRoot.gameObject, "Enemies");

            // Each component is reused if already present and created otherwise, so running this
            // twice on the same prefab adds no duplicates.
            BoxCollider collider = collisionRoot.GetComponent<BoxCollider>() ?? collisionRoot.gameObject.AddComponent<BoxCollider>();
            collider.enabled = true;
            // The box is a trigger sized 1.25 by 1.85 by 1.25, centred on the Collision child, so
            // it reports contacts without blocking players.
            collider.isTrigger = true;
            collider.center = Vector3.zero;
            collider.size = new Vector3(1.25f, 1.85f, 1.25f);

            Rigidbody rigidbody = collisionRoot.GetComponent<Rigidbody>() ?? collisionRoot.gameObject.AddComponent<Rigidbody>();
            // Kinematic with gravity off, so the rigidbody only enables trigger events and never
            // moves the enemy through physics.
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            rigidbody.detectCollisions = true;

            EnemyAICollisionDetect detect = collisionRoot.GetComponent<EnemyAICollisionDetect>() ?? collisionRoot.gameObject.AddComponent<EnemyAICollisionDetect>();
            detect.mainScript = ai;
            // Hits are always accepted, other enemies are ignored, and contact registers whether
            // or not the enemy is grounded.
            detect.alwaysAllowHitting = true;
            detect.canCollideWithEnemies = false;
            detect.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// Builds a runtime EnemyType: at most one alive, cannot die or be stunned, inside only,
        /// night-capable, with flat spawn curves.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = DisplayName;
            type.enemyPrefab = prefab;
            // Read once here, so later config changes to the power level do not reach this
            // EnemyType.
            type.PowerLevel = ModConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            type.MaxCount = 1;

            type.EnemySize = EnemySize.Giant;
            type.canDie = false;
            type.canBeStunned = false;
            type.canBeDestroyed = true;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 1f;
            type.destroyOnDeath = false;
            type.doorSpeedMultiplier = 1f;
            type.SizeLimit = NavSizeLimit.MediumSpaces;

            // Applies creature sounds from the AI component; the three trailing null arguments
            // pass no extra clips.
            CreatureSfx.Apply(type, prefab.GetComponent<SimonSaysAI>(), null, null, null);

            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.normalizedTimeInDayToLeave = 1f;
            // Both curves are constant at 1 across their 0 to 1 range, so time of day and the
            // number already spawned do not scale the chance.
            type.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            type.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));

            return type;
        }

        /// <summary>
        /// Returns the existing child with this name when present, leaving its position untouched;
        /// otherwise creates one, keeps local coordinates when parenting, and places it at the
        /// given local position.
        /// </summary>
        private static Transform FindOrCreateChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform child = parent.Find(name);
            if (child != null) return child;

            GameObject go = new GameObject(name);
            child = go.transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }
    }

    // Optional BloodFX integration: resolve the optional plugin's small public API by guid once,
    // then bind that static method to a delegate. There is no hard dependency and no crash if it is absent.
    internal static class SimonSaysBloodFxBridge
    {
        internal const string PluginGuid = "com.zenririx.bloodfx";
        /// <summary>
        /// Passed by callers as the source key of a gib request.
        /// </summary>
        internal const string SourceKey = "SimonSays";
        /// ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi.KindFull.
        internal const int GibKindFull = 1;

        /// <summary>
        /// Full name of the type looked up in the BloodFX assembly.
        /// </summary>
        private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";
        /// <summary>
        /// Set at the start of Resolve, so lookup runs at most once per session even when BloodFX
        /// is absent or incompatible.
        /// </summary>
        private static bool _resolved;
        private static Func<bool> _isAvailable;
        private static Func<PlayerControllerB, string, int, bool> _requestGib;

        /// <summary>
        /// Returns true only when the bridge is bound, BloodFX reports itself available and its
        /// RequestGib accepts the request; otherwise false, so the caller can fall back to its own
        /// death handling.
        /// </summary>
        internal static bool RequestGib(PlayerControllerB victim, string sourceKey, int kind)
        {
            try
            {
                if (!_resolved) Resolve();
                if (_requestGib == null || !_isAvailable()) return false;
                return _requestGib(victim, sourceKey, kind);
            }
            catch (Exception ex)
            {
                // Any exception clears both delegates while _resolved stays true, so after one
                // failure every later call returns false without retrying.
                _isAvailable = null;
                _requestGib = null;
                Plugin.Log?.LogWarning($"[SimonSays] Disabled optional BloodFX gib bridge: {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds the BloodFX assembly by guid and requires a public static bool IsAvailable
        /// property and a public static RequestGib taking a player, a string and an int and
        /// returning bool. If either is missing or mismatched it logs once and leaves the delegates
        /// null.
        /// </summary>
        private static void Resolve()
        {
            _resolved = true;
            // A missing BloodFX plugin returns silently, since that plugin is optional.
            if (!LoadedPlugins.TryGetAssembly(PluginGuid, out Assembly assembly)) return;
            Type api = assembly.GetType(GibApiTypeName, false);
            PropertyInfo isAvailable = api?.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static);
            MethodInfo availableGetter = isAvailable != null && isAvailable.PropertyType == typeof(bool) ? isAvailable.GetGetMethod() : null;
            MethodInfo requestGib = api?.GetMethod("RequestGib", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(PlayerControllerB), typeof(string), typeof(int) }, null);
            if (availableGetter == null || requestGib == null || requestGib.ReturnType != typeof(bool))
            {
                Plugin.Log?.LogWarning($"[SimonSays] BloodFX is installed but {GibApiTypeName} is missing or incompatible; punishment keeps the vanilla death.");
                return;
            }
            // Both members are static, so the delegates bind with no target object and invoke the
            // methods directly instead of going through reflection on each call.
            _isAvailable = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), availableGetter);
            _requestGib = (Func<PlayerControllerB, string, int, bool>)Delegate.CreateDelegate(
                typeof(Func<PlayerControllerB, string, int, bool>), requestGib);
            Plugin.Log?.LogInfo($"[SimonSays] BloodFX gib bridge bound ({GibApiTypeName}).");
        }
    }
}
