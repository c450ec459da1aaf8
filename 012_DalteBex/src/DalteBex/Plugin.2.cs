/*
 * Loads the Moder enemy from an asset bundle next to the plugin DLL, adjusts its prefab, builds a
 * matching EnemyType and registers both with DawnLib as an outside spawn. Awake runs the steps in
 * a fixed order: static netcode initializers run, the config is bound, the bundle and prefab load,
 * the prefab gets a deterministic network hash and is wired to its ModerAI, and only then is the
 * EnemyType built and written back onto that AI. Spawn weight comes from delegates that read the
 * config when called, so disabling the enemy zeroes its weight while the network prefab stays
 * registered. Any exception stops setup and is only logged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using DalteBex.AI;
using ObnoTec.Shared;

namespace DalteBex
{
    [BepInPlugin("zenririx.lethalcompany.moder", "ZENRIRIX Moder", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string BundleFilename = "daltebex.bundle";
        internal const string ModerPrefabName = "LGUModer";
        /// <summary>
        /// Asset path inside the bundle; LoadAsset returns null if it is absent, and Awake treats
        /// that as fatal.
        /// </summary>
        internal const string ModerPrefabPath = "Assets/ZENRIRIX/Moder/Prefabs/LGUModer.prefab";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "moder";

        /// <summary>
        /// Set by Awake and read across the plugin; each stays null if setup stops before it is
        /// assigned.
        /// </summary>
        internal static ManualLogSource Log;
        internal static AssetBundle ModAssets;
        internal static GameObject ModerPrefab;
        internal static EnemyType ModerEnemyType;
        internal static ModerSpawnWeights SpawnWeights;
        /// <summary>
        /// Guards InitializeNetcodeRPCs so a second call does not invoke the initializers again.
        /// </summary>
        private static bool _netcodeInitialized;

        public static Plugin Instance { get; private set; }
        public static ModerConfig ModerConfig { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = base.Logger;

            try
            {
                InitializeNetcodeRPCs();
                ModerConfig = new ModerConfig(base.Config);
                // On a false return the reason is already logged; the plugin stays loaded but
                // registers nothing.
                if (!LoadBundle()) return;

                ModerPrefab = ModAssets.LoadAsset<GameObject>(ModerPrefabPath);
                if (ModerPrefab == null)
                {
                    Log.LogError("Moder bundle did not contain the required prefab: " + ModerPrefabPath + ".");
                    return;
                }

                // The AI is prepared first because CreateEnemyType passes it to CreatureSfx.Apply.
                // The new EnemyType is assigned back afterwards because it did not exist when the
                // AI was set up.
                var prefabAi = PreparePrefab(ModerPrefab);
                ModerEnemyType = CreateEnemyType(ModerPrefab, prefabAi);
                prefabAi.enemyType = ModerEnemyType;

                RegisterWithDawn();
                // Registration has already happened whatever Enabled says, so the network prefab
                // is known even with spawning off; the zero weight comes from SpawnWeights.
                if (!ModerConfig.Enabled.Value)
                    Log.LogInfo("ZENRIRIX Moder: registered network prefab; spawning disabled by config.");
                Log.LogInfo("ZENRIRIX Moder v2.0.0 loaded. Registered as '" + DawnNamespace + ":" + DawnEnemyKey + "'.");
            }
            catch (Exception exception)
            {
                Log.LogError("[ZENRIRIX Moder] Initialization failed: " + exception);
            }
        }

        /// <summary>
        /// Registers the prefab for networking, then defines the enemy under the namespaced key
        /// with an outside spawn table, a bestiary entry, a name keyword and tags. The weight
        /// delegate returns 0 when Enabled is false and the multiplier otherwise, so Enabled true
        /// with multiplier 1.5 gives 1.5. Moon overrides pass through as the raw config value, and
        /// warnings go to the log.
        /// </summary>
        private static void RegisterWithDawn()
        {
            SpawnWeights = new ModerSpawnWeights(
                () => ModerConfig.Enabled.Value ? ModerConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModerConfig.MoonOverrides.Value,
                message => Log.LogWarning(message));

            DawnLib.RegisterNetworkPrefab(ModerPrefab);
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                ModerEnemyType,
                builder =>
                {
                    builder.DefineOutside(location =>
                    {
                        location.SetWeights(table => table.SetGlobalWeight(SpawnWeights));
                    })
                    .CreateBestiaryNode(
"Moder\n\nDanger level: high\n\nEmployees have reported a towering, antlered creature watching them from the edge of the forest. Its resemblance to a deer is superficial. Witnesses describe a second pair of arms beneath the head, and human remains caught in its antlers.\n\nThe creature follows at a distance, sometimes standing motionless and staring for several minutes. This is not evidence of a peaceful temperament. Survivors have referred to it as a 'deer-god'; the Company does not recognize this classification.\n\nKeep your distance. A closed ship door has not always prevented entry.\n\n")
                    .CreateNameKeyword(DawnEnemyKey);

                    // Killable is added only when Invulnerable is off, in step with canDie and
                    // canBeDestroyed in CreateEnemyType.
                    builder.AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Organic, Tags.Large, Tags.Quadruped });
                    if (!ModerConfig.Invulnerable.Value) builder.AddTags(new NamespacedKey[] { Tags.Killable });
                });
        }

        // ---- Netcode ------------------------------------------------------

        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized) return;
            _netcodeInitialized = true;

            // Invokes, with no arguments, every static method declared in this assembly that
            // carries Unity's RuntimeInitializeOnLoadMethod attribute. A type whose methods cannot
            // be listed is skipped, and a throwing initializer is logged as a warning without
            // stopping the rest.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch { continue; }

                foreach (MethodInfo method in methods)
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                        continue;

                    try { method.Invoke(null, null); }
                    catch (Exception exception)
                    { Log.LogWarning("[NetcodeInit] " + type.Name + "." + method.Name + " failed: " + exception.Message); }
                }
            }
        }

        // ---- Assets -------------------------------------------------------

        private static bool LoadBundle()
        {
            // The bundle must be in the same directory as the plugin DLL; each failure path logs
            // its reason and returns false.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(directory))
            {
                Log.LogError("Could not resolve plugin assembly directory.");
                return false;
            }

            string path = Path.Combine(directory, BundleFilename);
            if (!File.Exists(path))
            {
                Log.LogError("Missing asset bundle: " + path);
                return false;
            }

            ModAssets = AssetBundle.LoadFromFile(path);
            if (ModAssets == null)
            {
                Log.LogError("AssetBundle.LoadFromFile returned null for " + path + ".");
                return false;
            }

            return true;
        }

        // ---- Prefab -------------------------------------------------------

        private static ModerAI PreparePrefab(GameObject prefab)
        {
            // The hash is set before the prefab is registered with DawnLib, so its NetworkObject
            // identity is already fixed at registration.
            AssignUniqueNetworkHash(prefab);

            ModerAI ai = prefab.GetComponent<ModerAI>();
            // Components already on the prefab are reused; missing ones are added.
            if (ai == null) ai = prefab.AddComponent<ModerAI>();

            NavMeshAgent agent = prefab.GetComponent<NavMeshAgent>();
            if (agent == null) agent = prefab.AddComponent<NavMeshAgent>();
            // Fixed agent size and steering values that replace whatever the prefab had.
            agent.radius = 1.6f;
            agent.height = 5.9f;
            agent.baseOffset = 0f;
            agent.angularSpeed = 70f;
            agent.acceleration = 12f;
            ai.agent = agent;
            // Health is read from config once, here; later config changes do not reach the prefab.
            ai.enemyHP = ModerConfig.Health.Value;

            // Falls back to the first Animator in the hierarchy, inactive children included. Root
            // motion is turned off so the animator does not move the transform, and AlwaysAnimate
            // keeps it animating when off screen.
            if (ai.creatureAnimator == null) ai.creatureAnimator = prefab.GetComponentInChildren<Animator>(true);
            if (ai.creatureAnimator != null)
            {
                ai.creatureAnimator.applyRootMotion = false;
                ai.creatureAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            ai.skinnedMeshRenderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            ai.meshRenderers = prefab.GetComponentsInChildren<MeshRenderer>(true);

            // Every collision detector under the prefab reports to this AI.
            foreach (EnemyAICollisionDetect detector in prefab.GetComponentsInChildren<EnemyAICollisionDetect>(true))
                detector.mainScript = ai;

            // Every scan node shows "Moder" with an empty subtext.
            ScanNodeProperties[] scanNodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int index = 0; index < scanNodes.Length; index++)
            {
                scanNodes[index].headerText = "Moder";
                scanNodes[index].subText = string.Empty;
                scanNodes[index].nodeType = 1;
                scanNodes[index].creatureScanID = -1;
            }

            // Eight states, all driving the same animator bool StareHold; only Stare (index 2)
            // sets it true. currentBehaviourStateIndex refers to array positions, so reordering
            // shifts every index. The prefab starts in Wander.
            ai.enemyBehaviourStates = new EnemyBehaviourState[]
            {
                new EnemyBehaviourState { name = "Wander",  parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Stalk",   parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Stare",   parameterString = "StareHold", boolValue = true },
                new EnemyBehaviourState { name = "Chase",   parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Charge",  parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Grab",    parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Siege",   parameterString = "StareHold", boolValue = false },
                new EnemyBehaviourState { name = "Flee",    parameterString = "StareHold", boolValue = false }
            };
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
            return ai;
        }

        /// <summary>
        /// Builds the EnemyType at runtime rather than loading it from the bundle. probabilityCurve
        /// is a constant 1 across the day. numberSpawnedFalloff runs linearly from 1 to 0.25, so an
        /// input of 0.5 gives 0.625. Invulnerable turns off both canDie and canBeDestroyed.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab, ModerAI ai)
        {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Moder";
            type.enemyPrefab = prefab;
            type.PowerLevel = 3f;
            type.DiversityPowerLevel = 1;
            type.MaxCount = 1;
            type.canDie = !ModerConfig.Invulnerable.Value;
            type.canBeStunned = false;
            type.canBeDestroyed = !ModerConfig.Invulnerable.Value;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 0f;
            type.destroyOnDeath = false;
            type.doorSpeedMultiplier = 0f;
            type.isOutsideEnemy = true;
            type.isDaytimeEnemy = false;
            type.normalizedTimeInDayToLeave = 1f;
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            type.useNumberSpawnedFalloff = true;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.MediumSpaces;
            type.EnemySize = EnemySize.Medium;
            // Runs last, so CreatureSfx sees every field above already set.
            CreatureSfx.Apply(type, ai);
            return type;
        }

        /// <summary>
        /// Sets NetworkObject.GlobalObjectIdHash from a fixed string, so every peer computes the
        /// same id for this prefab. The value is the first four bytes of the MD5 digest of the
        /// plugin id plus the prefab name, read as a UInt32 in the machine's byte order.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab)
        {
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null) networkObject = prefab.AddComponent<NetworkObject>();

            uint hash;
            using (MD5 md5 = MD5.Create())
                hash = BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("zenririx.lethalcompany.moder." + ModerPrefabName)), 0);

            // Writes through a writable property if there is one, otherwise through a field named
            // GlobalObjectIdHash or an auto-property backing field. If none is found it throws,
            // and Awake logs the failure.
            PropertyInfo property = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.CanWrite)
            {
                property.SetValue(networkObject, hash, null);
                return;
            }

            FieldInfo field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
            field.SetValue(networkObject, hash);
        }

    }
}
