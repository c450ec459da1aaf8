/*
 * Sets up the enemy when the plugin starts. Awake runs the RPC initializers, binds config, loads
 * the asset bundle from beside the DLL, checks and completes the prefab, builds an EnemyType,
 * registers both with DawnLib and then applies every Harmony patch in the assembly. A failing step
 * logs and returns, so the later steps, including patching, do not run; any exception is logged,
 * not thrown. When the mod is disabled the prefab is still registered for networking, but its
 * spawn weight callback returns zero.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Object = UnityEngine.Object;

namespace RalraTec
{
    [BepInPlugin("zenririx.lethalcompany.boiledone", "ZENRIRIX Boiled One", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string BundleFilename = "ralratec.bundle";
        internal const string EnemyName = "The Boiled One";
        internal const string PrefabName = "BoiledOne";
        internal const string PrefabPath = "Assets/ZENRIRIX/BoiledOne/Prefabs/BoiledOne.prefab";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "boiled_one";
        internal const string TerminalKeyword = "boiled";

        /// <summary>
        /// Set first in Awake. The other static fields are filled step by step and stay null if
        /// Awake stops early.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BoiledOneConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static GameObject BoiledOnePrefab;
        internal static EnemyType BoiledOneEnemyType;
        internal static BoiledOneSpawnWeights SpawnWeights;

        private void Awake()
        {
            Log = base.Logger;

            try
            {
                InitializeNetcodeRPCs();
                ModConfig = new BoiledOneConfig(Config);

                if (!LoadBundle())
                {
                    return;
                }

                BoiledOnePrefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
                if (BoiledOnePrefab == null)
                {
                    Log.LogError($"Boiled One bundle did not contain the required prefab: {PrefabPath}.");
                    return;
                }

                BoiledOneAI ai = PreparePrefab(BoiledOnePrefab);
                if (ai == null)
                {
                    return;
                }

                BoiledOneEnemyType = CreateEnemyType(BoiledOnePrefab);
                // Links the prefab's AI and the EnemyType that was built from the same prefab, so
                // each refers to the other.
                ai.enemyType = BoiledOneEnemyType;

                RegisterWithDawn();

                // Patching comes last, so a failed bundle or prefab check leaves the game
                // unpatched.
                Harmony harmony = new("zenririx.lethalcompany.boiledone");
                harmony.PatchAll(typeof(Plugin).Assembly);

                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Boiled One: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo($"ZENRIRIX Boiled One v2.0.0 loaded. Registered as '{DawnNamespace}:{DawnEnemyKey}'.");
            }
            catch (Exception exception)
            {
                Log.LogError($"[ZENRIRIX Boiled One] Initialization failed: {exception}");
            }
        }

        /// <summary>
        /// Calls, with no arguments, each static method declared in the assembly's types that
        /// carries RuntimeInitializeOnLoadMethod. A method that needs parameters would throw, and
        /// Awake's catch would log it.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        private static void RegisterWithDawn()
        {
            // The lambdas read config when they are called, not now; with Enabled off the global
            // weight they give is 0.
            SpawnWeights = new BoiledOneSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                Log.LogWarning);
            DawnLib.RegisterNetworkPrefab(BoiledOnePrefab);
            DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey), BoiledOneEnemyType, builder =>
            {
                builder
                    .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode(
                        "The Boiled One\n\n" +
                        "Danger level: high\n\n" +
                        "A tall, scalded figure that fixes on one worker and is never seen by anyone else on the crew. " +
                        "It does not walk; it is simply standing somewhere new each time its chosen worker looks away. " +
                        "Workers it follows report whispering, sudden exhaustion and images at the edge of their vision. " +
                        "Do not let it close the distance.\n\n")
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Biped });
            });
        }

        private static bool LoadBundle()
        {
            // The bundle is looked for in the folder that holds this plugin's DLL; every failure
            // is logged and returns false.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(directory))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string path = Path.Combine(directory, BundleFilename);
            if (!File.Exists(path))
            {
                Log.LogError($"Missing asset bundle: {path}");
                return false;
            }

            ModAssets = AssetBundle.LoadFromFile(path);
            if (ModAssets == null)
            {
                Log.LogError($"AssetBundle.LoadFromFile returned null for {path}.");
                return false;
            }

            return true;
        }

        private static BoiledOneAI PreparePrefab(GameObject prefab)
        {
            Transform visual = prefab.transform.Find("VisualRoot");
            Animator animator = visual != null ? visual.GetComponentInChildren<Animator>(true) : null;
            Transform eye = visual != null ? FindChildRecursive(visual, "Head") : null;
            Transform scanNode = prefab.transform.Find("ScanNode");
            Transform collision = prefab.transform.Find("Collision");
            EnemyAICollisionDetect collisionDetect = collision != null ? collision.GetComponent<EnemyAICollisionDetect>() : null;
            BoxCollider triggerCollider = collision != null ? collision.GetComponent<BoxCollider>() : null;
            // Takes the first non-trigger collider anywhere in the hierarchy, inactive ones
            // included; finding one fails the check below.
            Collider solidCollider = prefab.GetComponentsInChildren<Collider>(true).FirstOrDefault(collider => !collider.isTrigger);

            // The checks run in this order and only the first missing part is reported, e.g. a
            // prefab with no VisualRoot reports only that, even if ScanNode is missing too.
            string missing =
                visual == null ? "VisualRoot" :
                animator == null ? "Animator under VisualRoot" :
                eye == null ? "Head bone under VisualRoot" :
                FindChildRecursive(visual, "camera") == null ? "camera bone under VisualRoot" :
                FindChildRecursive(visual, "facelight") == null ? "facelight bone under VisualRoot" :
                scanNode == null || scanNode.GetComponent<ScanNodeProperties>() == null ? "ScanNode child with ScanNodeProperties" :
                collisionDetect == null ? "Collision child with EnemyAICollisionDetect" :
                triggerCollider == null || !triggerCollider.isTrigger ? "trigger BoxCollider on Collision" :
                null;

            // Checked only when nothing is missing. A MapDot anywhere under the prefab is reported
            // before any solid collider.
            string defect = missing != null
                ? "required part missing: " + missing
                : FindChildRecursive(prefab.transform, "MapDot") != null
                    ? "a MapDot child is not allowed: a radar dot shows it to the whole crew"
                    : solidCollider != null
                        ? "non-trigger collider on " + solidCollider.name + " is not allowed: it is not solid and never blocks a player"
                        : null;

            if (defect != null)
            {
                Log.LogError("[ZENRIRIX Boiled One] " + BundleFilename + ": " + defect + ".");
                return null;
            }

            // Turns off every renderer on the prefab itself, inactive children included, so
            // spawned copies start hidden.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            // scanNode cannot be null here, because the missing-part check returned early
            // otherwise.
            Collider scanCollider = scanNode.GetComponent<Collider>();
            if (scanCollider != null)
            {
                scanCollider.enabled = false;
            }

            AssignUniqueNetworkHash(prefab, PrefabName);

            // Components already on the prefab are reused, so their bundle settings are kept
            // except for the fields assigned below.
            BoiledOneAI ai = GetOrAddComponent<BoiledOneAI>(prefab);
            GetOrAddComponent<BoiledOneDoors>(prefab);
            GetOrAddComponent<BoiledOneScreen>(prefab);
            GetOrAddComponent<BoiledOneExhaustion>(prefab);
            GetOrAddComponent<BoiledOneKill>(prefab);
            ai.updatePositionThreshold = 0.3f;
            ai.creatureAnimator = animator;
            ai.eye = eye;

            // The agent height is the top of the trigger box in the prefab root's local space.
            // E.g. a box with center y 1 and size y 2, on an unscaled Collision child at the
            // root's origin, has its top at y 2, giving a height of 2.
            float agentHeight = prefab.transform.InverseTransformPoint(triggerCollider.transform.TransformPoint(triggerCollider.center + 0.5f * triggerCollider.size.y * Vector3.up)).y;
            NavMeshAgent agent = GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.5f;
            agent.height = agentHeight;
            agent.baseOffset = 0f;
            // With zero speed and angular speed the agent never moves or turns the object by
            // itself.
            agent.speed = 0f;
            agent.angularSpeed = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            ai.agent = agent;
            // The effects source sits at half the agent height and the voice source at the head
            // bone.
            ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", new Vector3(0f, 0.5f * agentHeight, 0f));
            ai.creatureVoice = GetOrCreateAudioSource(eye, "CreatureVoice", Vector3.zero);
            collisionDetect.mainScript = ai;

            return ai;
        }

        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = EnemyName;
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            // A configured count below 1 is raised to 1, e.g. 0 becomes 1.
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            enemyType.spawnInGroupsOf = 1;
            enemyType.canDie = false;
            enemyType.canBeStunned = false;
            enemyType.canBeDestroyed = false;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1.15f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.pushPlayerDistance = 0f;
            enemyType.pushPlayerForce = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // Spawn probability is 1 at every point of the day; the falloff curve drops linearly
            // from 1 to 0.25 as its input goes from 0 to 1.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.EnemySize = EnemySize.Medium;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;
            return enemyType;
        }

        private static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            T component = target.GetComponent<T>();
            // Returns the existing component when there is one, so repeated setup never adds a
            // second one.
            return component != null ? component : target.AddComponent<T>();
        }

        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            // Transform.Find checks direct children only. An existing child keeps its own
            // position, because localPosition is applied only to a new child, while the audio
            // settings below are applied in both cases.
            Transform child = parent.Find(childName);
            if (child == null)
            {
                GameObject childObject = new(childName);
                child = childObject.transform;
                // Passing false parents the new child without keeping its world position, so its
                // transform is taken relative to the parent.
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
        /// Depth-first search that tests the node itself before its children and returns the first
        /// exact, case-sensitive name match, or null.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (string.Equals(parent.name, name, StringComparison.Ordinal))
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

        private static void AssignUniqueNetworkHash(GameObject prefab, string key)
        {
            try
            {
                Unity.Netcode.NetworkObject networkObject = GetOrAddComponent<Unity.Netcode.NetworkObject>(prefab);
                // An MD5 of a fixed string gives the same hash on every machine, so all clients
                // agree on the prefab's id. Only the first four bytes are used, read in the
                // machine's byte order.
                byte[] bytes = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("zenririx.lethalcompany.boiledone." + key));
                uint hash = BitConverter.ToUInt32(bytes, 0);
                PropertyInfo property = typeof(Unity.Netcode.NetworkObject).GetProperty("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Writes through a settable property if there is one; otherwise it writes a field
                // named GlobalObjectIdHash or the auto-property's backing field, and if neither
                // exists nothing is written.
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                    return;
                }

                FieldInfo field = typeof(Unity.Netcode.NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                               ?? typeof(Unity.Netcode.NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(networkObject, hash);
            }
            catch (Exception exception)
            {
                // A failure only logs a warning, and the prefab keeps whatever hash it already
                // had.
                Log.LogWarning("[BoiledOne] Could not assign NetworkObject hash: " + exception.Message);
            }
        }
    }
}
