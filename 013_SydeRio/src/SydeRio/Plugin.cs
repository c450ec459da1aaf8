/*
 * BepInEx entry point that loads the asset bundle stored next to the plugin DLL. It completes the
 * Locust prefab with AI, navigation, audio, behaviour states and a fixed network id, then builds
 * an EnemyType from config. It registers both with DawnLib for inside spawning, a bestiary entry
 * and a terminal keyword. Awake runs these steps in order and returns at the first failed step,
 * which leaves the later static handles null. Any exception is caught and logged rather than
 * thrown out of Awake. The TV broadcast assets and all Harmony patches are loaded last, so they
 * are applied only when every earlier step succeeded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using SydeRio.Broadcast;
using SydeRio.ShipDoor;

namespace SydeRio
{
    /// <summary>
    /// DawnLib is a hard dependency. The second dependency sets a minimum version and uses the
    /// attribute's default flags.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.core", "1.0.14")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID is also the Harmony id and part of the text hashed into the network id. Every
        /// player needs the same value, or the prefab ids will not match.
        /// </summary>
        internal const string PluginGuid = "zenririx.lethalcompany.locust";
        internal const string PluginName = "ZENRIRIX Locust";
        internal const string PluginVersion = "2.0.0";
        internal const string BundleFilename = "syderio.bundle";
        internal const string PrefabName = "Locust";
        /// <summary>
        /// Must match the asset path inside syderio.bundle exactly. If it does not, LoadAsset
        /// returns null and Awake stops.
        /// </summary>
        internal const string PrefabPath = "Assets/ZENRIRIX/Locust/Prefabs/Locust.prefab";
        internal const string EnemyName = "TV Locust";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "locust";
        internal const string TerminalKeyword = "tvlocust";

        /// <summary>
        /// These handles are filled in during Awake and read by other code afterwards. Each one
        /// stays null if Awake returns before reaching it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static LocustConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static GameObject LocustPrefab;
        internal static EnemyType LocustEnemyType;
        internal static LocustSpawnWeights SpawnWeights;

        internal const string TvPrefabPath = "Assets/ZENRIRIX/Locust/Prefabs/LocustTV.prefab";
        private const string TvAudioFolder = "Assets/ZENRIRIX/Locust/Audio/";
        private const int TvSpeechCount = 7;
        internal static GameObject LocustTvPrefab;
        internal static AudioClip TvIdleLoop;
        /// <summary>
        /// The array always has TvSpeechCount slots once LoadBroadcast runs. Any slot can be null
        /// if the bundle lacks that clip.
        /// </summary>
        internal static AudioClip[] TvSpeech;

        /// <summary>
        /// Missing TV assets only produce a warning, unlike the creature's required parts. If
        /// LocustTvView.Prepare rejects the prefab, it is dropped to null.
        /// </summary>
        private static void LoadBroadcast()
        {
            LocustTvPrefab = LoadBroadcastAsset<GameObject>(TvPrefabPath);
            if (LocustTvPrefab != null && !LocustTvView.Prepare(LocustTvPrefab))
            {
                LocustTvPrefab = null;
            }
            TvIdleLoop = LoadBroadcastAsset<AudioClip>("Assets/ZENRIRIX/Locust/Audio/locust_idleloop.wav");
            TvSpeech = new AudioClip[TvSpeechCount];
            for (int index = 0; index < TvSpeech.Length; index++)
            {
                // The file name is 1-based while the index is 0-based. Index 0 loads
                // "locust_speech1.wav" and index 6 loads "locust_speech7.wav".
                TvSpeech[index] = LoadBroadcastAsset<AudioClip>(string.Format("{0}locust_speech{1}.wav", TvAudioFolder, index + 1));
            }
            // Applies every Harmony patch in this assembly. Because it sits here, no patch is
            // applied when Awake stopped at an earlier step or threw.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Returns null instead of throwing when the asset is absent, so callers must check the
        /// result.
        /// </summary>
        private static T LoadBroadcastAsset<T>(string path) where T : UnityEngine.Object
        {
            T asset = ModAssets.LoadAsset<T>(path);
            if (asset == null)
            {
                Log.LogWarning("Locust bundle has no " + path + "; the TV goes without it.");
            }
            return asset;
        }

        private void Awake()
        {
            // Assigned first because every later step, including the failure paths, logs through
            // Log.
            Log = Logger;

            try
            {
                // Invokes each static method in this assembly that is marked
                // RuntimeInitializeOnLoadMethod. This runs before the prefab is built.
                InitializeNetcodeRPCs();

                // Config is bound before the bundle check, so the settings file is written even
                // when the bundle is missing.
                ModConfig = new LocustConfig(Config);

                // On failure nothing is registered. LoadBundle has already logged the reason.
                if (!LoadBundle())
                {
                    return;
                }

                LocustPrefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
                if (LocustPrefab == null)
                {
                    Log.LogError($"Locust bundle did not contain the required prefab: {PrefabPath}.");
                    return;
                }

                // Null means a required part of the prefab is missing. PreparePrefab has already
                // named it in the log.
                LocustAI enemyAI = PreparePrefab(LocustPrefab);
                if (enemyAI == null)
                {
                    return;
                }

                HuntAudio.Load(ModAssets);
                // The EnemyType points at the prefab, and the prefab's AI is pointed back at that
                // EnemyType. Both links must be set before registration.
                LocustEnemyType = CreateEnemyType(LocustPrefab, enemyAI);
                enemyAI.enemyType = LocustEnemyType;

                RegisterWithDawn();

                LoadBroadcast();

                // Even when disabled, the prefab and enemy are registered above. Only the spawn
                // weight falls to zero.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Locust: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Registered as '{DawnNamespace}:{DawnEnemyKey}'.");
            }
            catch (Exception ex)
            {
                // Logs the full exception. Statics assigned before the throw keep their values,
                // and later steps never run.
                Log.LogError($"[{PluginName}] Initialization failed: {ex}");
            }
        }

        /// <summary>
        /// DeclaredOnly combined with Static limits the search to static methods declared on each
        /// type itself. An exception from GetTypes or from an invoked method ends up in Awake's
        /// catch.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            Assembly executingAssembly = typeof(Plugin).Assembly;
            Type[] assemblyTypes = executingAssembly.GetTypes();
            foreach (Type type in assemblyTypes)
            {
                const BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Static;
                MethodInfo[] methods = type.GetMethods(bindingFlags);
                foreach (MethodInfo methodInfo in methods)
                {
                    if (methodInfo.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), inherit: false).Length != 0)
                    {
                        methodInfo.Invoke(null, null);
                    }
                }
            }
        }

        private static void RegisterWithDawn()
        {
            // The weight delegate returns 0 whenever Enabled is false, whatever the multiplier.
            // All three delegates read the config live on each call.
            SpawnWeights = new LocustSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));
            DawnLib.RegisterNetworkPrefab(LocustPrefab);
            // The enemy is defined for interiors only, with its global weight taken from
            // SpawnWeights. It also gets a bestiary node, a terminal name keyword and three tags.
            DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), LocustEnemyType, enemy => enemy
                .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                .CreateBestiaryNode(
                    "TV Locust\n\n"
                    + "Danger level: high\n\n"
                    + "A tall black figure has been seen on television sets left running inside the facility, "
                    + "speaking in a child's voice to anyone who stops to watch. Staff who watched for too long "
                    + "report that the screen did not hold it. Turn the set off and leave the room.\n\n")
                .CreateNameKeyword(TerminalKeyword)
                .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Biped, Tags.Large }));
        }

        /// <summary>
        /// The bundle must sit in the same directory as this plugin's DLL. Each of the three
        /// failure paths logs and returns false.
        /// </summary>
        private static bool LoadBundle()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(assemblyDirectory))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string bundlePath = Path.Combine(assemblyDirectory, BundleFilename);
            if (!File.Exists(bundlePath))
            {
                Log.LogError("Missing asset bundle: " + bundlePath);
                return false;
            }

            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                Log.LogError("AssetBundle.LoadFromFile returned null for " + bundlePath + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the required parts in a fixed order and reports only the first one missing. If
        /// VisualRoot is absent, only "VisualRoot" is logged, even if the Animator and Head are
        /// also absent. Only once every part exists does it assign the network id and add or reuse
        /// the AI, the NavMeshAgent and the audio sources.
        /// </summary>
        private static LocustAI PreparePrefab(GameObject prefab)
        {
            Transform visualRoot = prefab.transform.Find("VisualRoot");
            Animator creatureAnimator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
            CapsuleCollider bodyCollider = prefab.GetComponent<CapsuleCollider>();
            Transform collisionRoot = prefab.transform.Find("Collision");
            EnemyAICollisionDetect collisionDetect = collisionRoot != null
                ? collisionRoot.GetComponent<EnemyAICollisionDetect>()
                : null;
            Transform head = visualRoot != null ? FindChildRecursive(visualRoot, "Head") : null;
            string missing = visualRoot == null
                ? "VisualRoot"
                : creatureAnimator == null
                    ? "Animator under VisualRoot"
                    : bodyCollider == null
                        ? "CapsuleCollider on the root"
                        : collisionDetect == null
                            ? "Collision child with EnemyAICollisionDetect"
                            : head == null
                                ? "Head bone under VisualRoot"
                                : null;
            if (missing != null)
            {
                Log.LogError("[" + PluginName + "] " + BundleFilename + ": required part missing: " + missing + ".");
                return null;
            }

            AssignUniqueNetworkHash(prefab, PrefabName);

            LocustAI locustAI = GetOrAddComponent<LocustAI>(prefab);
            // Sets the position-sync threshold on the prefab's LocustAI to 0.3.
            locustAI.updatePositionThreshold = 0.3f;
            locustAI.creatureAnimator = creatureAnimator;

            NavMeshAgent agent = GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.512f;
            // The agent height is taken from the CapsuleCollider, so navigation height matches the
            // body collider.
            agent.height = bodyCollider.height;
            agent.baseOffset = 0f;
            // A speed of 0 means the agent does not move using the prefab's own values.
            agent.speed = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            locustAI.agent = agent;

            // The effects source sits at the capsule's centre. The voice source is parented to the
            // Head bone, so it follows the head.
            locustAI.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", bodyCollider.center);
            locustAI.creatureVoice = GetOrCreateAudioSource(head, "CreatureVoice", Vector3.zero);
            Transform eye = FindChildRecursive(visualRoot, "camera");
            // Falls back to the Head bone when VisualRoot has no child named "camera".
            locustAI.eye = eye != null ? eye : head;
            collisionDetect.mainScript = locustAI;
            EnsureBehaviourStates(locustAI);

            return locustAI;
        }

        /// <summary>
        /// Builds one state per LocustState name. Each state drives the "Crouched" bool, which is
        /// true only in the Crouched state. Enum.GetNames orders names by value, so a slot index
        /// matches its (int)LocustState cast as long as the enum values run 0, 1, 2 and so on
        /// without gaps.
        /// </summary>
        private static void EnsureBehaviourStates(LocustAI ai)
        {
            string[] names = Enum.GetNames(typeof(LocustState));
            ai.enemyBehaviourStates = new EnemyBehaviourState[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                ai.enemyBehaviourStates[index] = new EnemyBehaviourState
                {
                    name = names[index],
                    IsAnimTrigger = false,
                    parameterString = "Crouched",
                    boolValue = index == (int)LocustState.Crouched
                };
            }
            // Starts in Idle for both current and previous index, so the first state change is
            // never compared against an unset state; the hunt begins in Roam once it is out.
            ai.currentBehaviourStateIndex = (int)LocustState.Idle;
            ai.previousBehaviourStateIndex = (int)LocustState.Idle;
            ai.currentBehaviourState = ai.enemyBehaviourStates[(int)LocustState.Idle];
        }

        private static EnemyType CreateEnemyType(GameObject prefab, LocustAI ai)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = EnemyName;
            enemyType.enemyPrefab = prefab;
            // Both values are read once here. MaxCount is clamped to at least 1 even if config
            // returns less.
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            enemyType.spawnInGroupsOf = 1;
            enemyType.canDie = false;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = false;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1.15f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // The probability curve is a constant 1.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // The falloff curve runs linearly from 1 down to 0.25 over the range 0 to 1. At an
            // input of 0.5 it evaluates to 0.625.
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;
            CreatureSfx.Apply(enemyType, ai, null, null, null);

            return enemyType;
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so a destroyed component counts as absent and a new
        /// one is added.
        /// </summary>
        private static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            T component = target.GetComponent<T>();
            return component != null ? component : target.AddComponent<T>();
        }

        /// <summary>
        /// Reuses a child that already has this name. Only a newly created child gets
        /// localPosition, but the source settings are overwritten either way. The sound is fully
        /// 3D, with full volume up to 2 m and attenuation ending at 35 m.
        /// </summary>
        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            Transform child = parent.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName).transform;
                child.SetParent(parent, false);
                child.localPosition = localPosition;
            }
            AudioSource source = GetOrAddComponent<AudioSource>(child.gameObject);
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            return source;
        }

        /// <summary>
        /// Depth-first search that tests the parent itself first. Names are compared ordinally and
        /// case-sensitively, and the first match in child order wins.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (string.Equals(parent.name, name, StringComparison.Ordinal))
            {
                return parent;
            }
            for (int index = 0; index < parent.childCount; index++)
            {
                Transform found = FindChildRecursive(parent.GetChild(index), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Derives the id from an MD5 hash of "PluginGuid.key" in UTF-8. The first four hash bytes
        /// are read as a uint in the machine's byte order, so identical installs produce the same
        /// id. Any failure is logged as a warning and does not stop Awake.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab, string key)
        {
            try
            {
                NetworkObject networkObject = GetOrAddComponent<NetworkObject>(prefab);
                byte[] bytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(PluginGuid + "." + key));
                uint hash = BitConverter.ToUInt32(bytes, 0);
                const BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

                // Writes the id through the property when it is writable. Otherwise it tries a
                // field with the same name, then the compiler-named backing field. If none of
                // these exists, no id is written.
                PropertyInfo property = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", bindingFlags);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                    return;
                }

                FieldInfo field = typeof(NetworkObject).GetField("GlobalObjectIdHash", bindingFlags)
                    ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    field.SetValue(networkObject, hash);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Locust] Could not assign NetworkObject hash: " + ex.Message);
            }
        }
    }
}
