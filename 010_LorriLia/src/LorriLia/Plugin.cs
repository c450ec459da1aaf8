/*
 * Sets up and registers the Toy Zombie enemy once at load. Awake runs the netcode initialisers,
 * binds config, loads the asset bundle from the DLL's folder, checks and fits out the root prefab,
 * builds its EnemyType and hands both to Dawn. Each step that fails logs and returns, so no later
 * step runs on a half-prepared prefab, and any exception ends the whole setup with one error. The
 * prefab, enemy type, config and spawn weights stay in static fields for the rest of the mod, and
 * ErrorOnce and WarningOnce share one set of keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia
{
    // Dawn is a hard dependency, so BepInEx does not load this plugin without it.
    [BepInPlugin("zenririx.lethalcompany.toyzombies", "ZENRIRIX Toy Zombies", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Appended to a fixed prefix and hashed to give the prefab's network id, so changing it
        /// changes the id every peer must agree on.
        /// </summary>
        internal const string NetworkHashKey = "ToyZombie";
        internal const string EnemyName = "Toy Zombie";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "toy_zombie";
        internal const string TerminalKeyword = "toy zombies";

        /// <summary>
        /// One set for both ErrorOnce and WarningOnce, compared case-sensitively: a key used for an
        /// error also silences a later warning with that key.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new(StringComparer.Ordinal);

        private static bool _netcodeInitialized;

        internal static ManualLogSource Log;
        internal static ToyZombieConfig ModConfig;
        internal static GameObject ToyZombiePrefab;
        internal static EnemyType ToyZombieEnemyType;
        internal static ToyZombieSpawnWeights SpawnWeights;

        private void Awake()
        {
            // Set before the try so the catch below can always log.
            Log = Logger;
            try
            {
                InitializeNetcodeRPCs();

                // Must come before CreateEnemyType and RegisterWithDawn, which both read
                // ModConfig.
                BindConfig();

                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(pluginDir))
                {
                    Log.LogError("Could not resolve plugin assembly directory.");
                    return;
                }

                // An early return here or below skips Dawn registration entirely; ToyZombiePrefab
                // is already set when PreparePrefab is the step that fails.
                if (!ToyZombieAssets.LoadBundle(pluginDir)) return;
                ToyZombiePrefab = ToyZombieAssets.RootPrefab();
                if (ToyZombiePrefab == null) return;

                var ai = PreparePrefab(ToyZombiePrefab);
                if (ai == null) return;

                ToyZombieEnemyType = CreateEnemyType(ToyZombiePrefab);
                // The AI gets its enemy type only after PreparePrefab has found or added it.
                ai.enemyType = ToyZombieEnemyType;
                ObnoTec.Shared.CreatureSfx.Apply(ToyZombieEnemyType, ai, null, null, null);

                // Registration comes last so Dawn receives a prefab and enemy type that are
                // already complete.
                RegisterWithDawn();

                // A disabled mod still registers; its spawn weight callback returns zero instead.
                if (!ModConfig.Enabled.Value)
                    Log.LogInfo("ZENRIRIX Toy Zombies: registered network prefab; spawning disabled by config.");

                Log.LogInfo("ZENRIRIX Toy Zombies v2.0.0"
                    + " loaded. Registered as '" + DawnNamespace + ":" + DawnEnemyKey + "'.");
            }
            catch (Exception ex)
            {
                Log.LogError("[ZENRIRIX Toy Zombies] Initialization failed: " + ex);
            }
        }

        internal void BindConfig() => ModConfig = new ToyZombieConfig(Config);

        /// <summary>
        /// Logs only the first call for a given key in the process; a call made while Log is still
        /// null uses up the key without logging.
        /// </summary>
        internal static void ErrorOnce(string key, string message)
        {
            if (LoggedOnce.Add(key)) Log?.LogError(message);
        }

        internal static void WarningOnce(string key, string message)
        {
            if (LoggedOnce.Add(key)) Log?.LogWarning(message);
        }

        private static void RegisterWithDawn()
        {
            // The callbacks read the config entries each time they are called, so the weight
            // follows the current values; Enabled off makes the multiplier zero.
            SpawnWeights = new ToyZombieSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            DawnLib.RegisterNetworkPrefab(ToyZombiePrefab);
            // Inside spawning only, with its global weight taken from SpawnWeights, plus a
            // bestiary entry, the terminal keyword and three tags.
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                ToyZombieEnemyType,
                builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode(
                        "Toy Zombies\n\n"
                            + "Danger level: high\n\n"
                            + "Plush toys that have learned to hunt the facility, in a dozen shapes and no two alike. "
                            + "They cannot see a worker who stands still in the dark; a lit flashlight and any noise "
                            + "draw them in. Some lean out from behind corners to look before they strike, and a toy "
                            + "put down for good may get up again. Stand still, keep the light off and do not let one "
                            + "close the distance.\n\n")
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new[] { Tags.Hostile, Tags.Biped, Tags.Killable }));
        }

        // Runs the static initialisers that the netcode patcher leaves on this assembly's types.
        private static void InitializeNetcodeRPCs()
        {
            if (_netcodeInitialized) return;
            // Set before the loop, so a second call does nothing even if this one logged failures.
            _netcodeInitialized = true;
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                MethodInfo[] methods;
                // A type whose methods cannot be read is skipped; DeclaredOnly keeps a base type's
                // static methods from being invoked again for each derived type.
                try { methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch { continue; }
                for (var i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    // Only static methods marked RuntimeInitializeOnLoadMethod are invoked, with
                    // no arguments; a failing one is logged and the rest still run.
                    if (m.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                    try { m.Invoke(null, null); }
                    catch (Exception ex) { Log?.LogWarning("[NetcodeInit] " + type.Name + "." + m.Name + " failed: " + ex.Message); }
                }
            }
        }

        // Returns the prepared agent, or null when a required part is missing or renamed.
        private static ToyZombieAI PreparePrefab(GameObject prefab)
        {
            // Transform.Find with a plain name looks at direct children only, so these parts must
            // sit right under the root.
            var visuals = prefab.transform.Find("VisualRoot");
            var scanNode = prefab.transform.Find("ScanNode");
            var collision = prefab.transform.Find("Collision");
            var detect = collision != null ? collision.GetComponent<EnemyAICollisionDetect>() : null;
            var trigger = collision != null ? collision.GetComponent<BoxCollider>() : null;

            // Checked in this order, and only the first missing part is named: with both
            // VisualRoot and ScanNode absent, the error names VisualRoot.
            var missing = visuals == null ? "VisualRoot child"
                : scanNode == null || scanNode.GetComponent<ScanNodeProperties>() == null ? "ScanNode child with ScanNodeProperties"
                : detect == null ? "Collision child with EnemyAICollisionDetect"
                : trigger == null || !trigger.isTrigger ? "trigger BoxCollider on Collision"
                : null;
            if (missing != null)
            {
                Log.LogError("[ZENRIRIX Toy Zombies] " + ToyZombieAssets.BundleName
                    + ": required part missing: " + missing + ". The Toy Zombie is not registered.");
                return null;
            }

            // Done before the AI and agent are added; a failure here is only a warning and setup
            // goes on.
            AssignUniqueNetworkHash(prefab, NetworkHashKey);

            var ai = GetOrAddComponent<ToyZombieAI>(prefab);

            ai.updatePositionThreshold = 0.3f;

            // Height of the trigger's top in the prefab's own space.
            var triggerSize = trigger.size;
            var triggerOffset = trigger.center;
            // The trigger's centre plus half its height, taken through the trigger's transform and
            // back into the root's space: a centre at y 0.9 with size y 1.8 under unmoved,
            // unscaled transforms gives 1.8.
            var triggerHeight = prefab.transform.InverseTransformPoint(trigger.transform
                .TransformPoint(triggerOffset + 0.5f * triggerSize.y * Vector3.up)).y;

            // The agent follows the trigger in its full height.
            var agent = GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.5f;
            agent.height = triggerHeight;
            // With a zero base offset the agent's cylinder runs from the prefab's origin up to the
            // trigger's top.
            agent.baseOffset = 0f;

            // The speed the agent moves at is set by the AI.
            agent.speed = 0f;

            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

            ai.agent = agent;

            // Both speakers sit halfway up the body.
            var earSource = new Vector3(0f, 0.5f * triggerHeight, 0f);
            ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", earSource);
            ai.creatureVoice = GetOrCreateAudioSource(prefab.transform, "CreatureVoice", earSource);

            // Points the collision child's detector at this AI.
            detect.mainScript = ai;
            collision.gameObject.tag = "Enemy";

            return ai;
        }

        // Template information supplied to Dawn.
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();

            enemyType.enemyName = EnemyName;
            enemyType.enemyPrefab = prefab;
            // Power level comes from config as given, while MaxCount is clamped to at least one,
            // so a setting of 0 becomes 1.
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);

            enemyType.spawnInGroupsOf = 1;
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1.15f;

            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.pushPlayerDistance = 0f;
            enemyType.pushPlayerForce = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;

            // A constant 1 over the whole range from 0 to 1.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);

            // Falls linearly from 1 at the start of the curve to 0.25 at its end.
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            enemyType.useNumberSpawnedFalloff = true;

            enemyType.EnemySize = EnemySize.Giant;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;

            return enemyType;
        }

        private static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            // The != here is Unity's object comparison, so a destroyed component counts as
            // missing.
            var existing = target.GetComponent<T>();
            return existing != null ? existing : target.AddComponent<T>();
        }

        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            var existing = parent.Find(childName);
            // SetParent with false keeps the new object's local values, and the position is then
            // set in the parent's space.
            if (existing == null)
            {
                existing = new GameObject(childName).transform;
                existing.SetParent(parent, false);
                existing.localPosition = localPosition;
            }

            var source = GetOrAddComponent<AudioSource>(existing.gameObject);
            source.playOnAwake = false;
            // Fully 3D; the rest of the range is set by ApplyLevelRange for the default level.
            source.spatialBlend = 1f;
            ToyZombieSounds.ApplyLevelRange(source, ToySoundScripts.DefaultLevel);
            return source;
        }

        private static void AssignUniqueNetworkHash(GameObject prefab, string key)
        {
            try
            {
                var networkObject = GetOrAddComponent<NetworkObject>(prefab);
                // The id is the first four bytes of an MD5 digest of a fixed string, so every peer
                // computes the same value for the same key.
                var input = Encoding.UTF8.GetBytes("zenririx.lethalcompany.toyzombies." + key);
                var hash = BitConverter.ToUInt32(System.Security.Cryptography.MD5.Create().ComputeHash(input), 0);

                var property = typeof(NetworkObject).GetProperty("GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Tries a writable property, then a field of that name, then the auto-property
                // backing field; if none is found nothing is set and nothing is logged.
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                    return;
                }

                var field = typeof(NetworkObject).GetField("GlobalObjectIdHash",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) field.SetValue(networkObject, hash);
            }
            catch (Exception ex)
            {
                // Any failure here is only a warning; PreparePrefab carries on with whatever hash
                // the NetworkObject already had.
                Log.LogWarning("[Toy Zombie] Could not assign NetworkObject hash: " + ex.Message);
            }
        }
    }
}
