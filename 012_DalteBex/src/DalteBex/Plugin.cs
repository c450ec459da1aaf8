/*
 * Builds and registers the Moder enemy when the plugin loads. Awake runs the steps in order:
 * netcode RPC setup, config, round-reset hooks, Harmony patches, asset bundle, prefab preparation,
 * enemy type creation and Dawn registration. The static fields hold the results for the rest of
 * the mod. A missing bundle or prefab stops the sequence early with nothing registered, and any
 * exception is logged rather than rethrown.
 */
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using UnityEngine;
using ObnoTec.Shared;

namespace DalteBex;

/// <summary>
/// ZENRIRIX Moder — quadruped outside enemy registered as <c>zenririx_monsters:moder</c> via Dawn.
/// </summary>
[BepInPlugin("zenririx.lethalcompany.moder", "ZENRIRIX Moder", "2.0.1")]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string BundleFilename = "daltebex.bundle";
    internal const string ModerPrefabName = "LGUModer";
    internal const string ModerPrefabPath = "Assets/ZENRIRIX/Moder/Prefabs/LGUModer.prefab";
    internal const string DawnNamespace = "zenririx_monsters";
    internal const string DawnEnemyKey = "moder";

    /// <summary>
    /// Awake assigns this before anything else, because the later steps log through it.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static AssetBundle? ModAssets;
    internal static GameObject? ModerPrefab;
    internal static EnemyType? ModerEnemyType;
    internal static ModerSpawnWeights? SpawnWeights;

    public static ModerConfig? ModerConfig { get; private set; }

    private void Awake()
    {
        // The whole load is wrapped so that one failure is logged once and does not propagate out
        // of Awake.
        Log = Logger;
        try
        {
            PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);
            ModerConfig = new ModerConfig(Config);

            // Hypnosis state is cleared at round and session points and again as a session ends,
            // while input locks are cleared only when a session starts.
            RoundReset.Register(RoundPoint.SessionStarted, "input lock", PlayerInputLock.ClearAll);
            RoundReset.RegisterRoundAndSession("hypnosis", World.ModerHypnosisController.ClearAll);
            RoundReset.Register(RoundPoint.SessionEnding, "hypnosis", World.ModerHypnosisController.ClearAll);

            var harmony = new Harmony("zenririx.lethalcompany.moder");
            RoundResetPatches.Install(harmony, Log.LogError);
            harmony.PatchAll(typeof(Plugin).Assembly);

            ModAssets = PluginBoot.LoadBundle(typeof(Plugin).Assembly, BundleFilename, Log);
            // LoadBundle returning null ends loading here, so the prefab, enemy type and Dawn
            // registration all stay unset.
            if (ModAssets == null)
            {
                return;
            }
            ModerPrefab = ModAssets.LoadAsset<GameObject>(ModerPrefabPath);
            if (ModerPrefab == null)
            {
                Log.LogError($"Moder bundle did not contain the required prefab: {ModerPrefabPath}.");
                return;
            }

            // The prefab is prepared first because CreateEnemyType passes its AI component to
            // CreatureSfx. The finished type is then assigned back to the AI, which links the two
            // both ways.
            var ai = PreparePrefab(ModerPrefab);
            ModerEnemyType = CreateEnemyType(ModerPrefab, ai);
            ai.enemyType = ModerEnemyType;

            RegisterWithDawn();

            // Registration has already run at this point, so the network prefab exists even when
            // spawning is switched off. In that case the weight lambda hands a multiplier of 0 to
            // the spawn weights.
            if (!ModerConfig.Enabled.Value)
            {
                Log.LogInfo("ZENRIRIX Moder: registered network prefab; spawning disabled by config.");
            }

            Log.LogInfo($"ZENRIRIX Moder v2.0.1 loaded. Registered as '{DawnNamespace}:{DawnEnemyKey}'.");
        }
        catch (System.Exception e)
        {
            Log.LogError($"[ZENRIRIX Moder] Initialization failed: {e}");
        }
    }

    private static void RegisterWithDawn()
    {
        // The lambdas read the config on every call, so changes to Enabled, the multiplier or the
        // moon overrides take effect on the next weight lookup. Invulnerable, by contrast, is read
        // only once.
        SpawnWeights = new ModerSpawnWeights(
            () => ModerConfig!.Enabled.Value ? ModerConfig.SpawnWeightMultiplier.Value : 0f,
            () => ModerConfig!.MoonOverrides.Value,
            message => Log.LogWarning(message));
        DawnLib.RegisterNetworkPrefab(ModerPrefab!);
        DawnLib.DefineEnemy(
            NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
            ModerEnemyType!,
            builder =>
            {
                builder.DefineOutside(location => location.SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode(
@"Moder

Danger level: high

Employees have reported a towering, antlered creature watching them from the edge of the forest. Its resemblance to a deer is superficial. Witnesses describe a second pair of arms beneath the head, and human remains caught in its antlers.

The creature follows at a distance, sometimes standing motionless and staring for several minutes. This is not evidence of a peaceful temperament. Survivors have referred to it as a 'deer-god'; the Company does not recognize this classification.

Keep your distance. A closed ship door has not always prevented entry.

")
                    .CreateNameKeyword(DawnEnemyKey);
                builder.AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Organic, Tags.Large, Tags.Quadruped });
                // The Killable tag is added only when Invulnerable is off, matching canDie and
                // canBeDestroyed in CreateEnemyType.
                if (!ModerConfig!.Invulnerable.Value)
                {
                    builder.AddTags(new NamespacedKey[] { Tags.Killable });
                }
            });
    }

    /// <summary>Static prefab prep: network hash, AI and nav agent, renderers, scan nodes and behaviour states.</summary>
    private static AI.ModerAI PreparePrefab(GameObject prefab)
    {
        // The exception thrown here is caught by Awake's handler, which logs it and leaves the
        // enemy unregistered.
        if (!PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.moder." + ModerPrefabName, Log))
        {
            throw new System.MissingFieldException(typeof(Unity.Netcode.NetworkObject).FullName, "GlobalObjectIdHash");
        }

        // Missing AI or NavMeshAgent components are added, and the agent's size and steering are
        // then set in code, overriding whatever the prefab carried.
        var ai = prefab.GetComponent<AI.ModerAI>();
        if (ai == null)
        {
            ai = prefab.AddComponent<AI.ModerAI>();
        }
        var agent = prefab.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent == null)
        {
            agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        }
        agent.radius = 1.6f;
        agent.height = 5.9f;
        agent.baseOffset = 0f;
        agent.angularSpeed = 70f;
        agent.acceleration = 12f;
        ai.agent = agent;

        // Health is read from the config once at load, so changing it later has no effect until
        // the next start.
        ai.enemyHP = ModerConfig!.Health.Value;
        if (ai.creatureAnimator == null)
        {
            ai.creatureAnimator = prefab.GetComponentInChildren<Animator>(true);
        }
        if (ai.creatureAnimator != null)
        {
            ai.creatureAnimator.applyRootMotion = false;
            // AlwaysAnimate keeps the animator running even when the creature is off-screen.
            ai.creatureAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        ai.skinnedMeshRenderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        ai.meshRenderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        // Every collision detector is pointed at this AI so that hits are reported to it.
        foreach (EnemyAICollisionDetect detector in prefab.GetComponentsInChildren<EnemyAICollisionDetect>(true))
        {
            detector.mainScript = ai;
        }
        // Every scan node under the prefab, including inactive ones, is given the same header and
        // range.
        foreach (var node in prefab.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            node.headerText = "Moder";
            node.subText = string.Empty;
            node.nodeType = 1;
            node.maxRange = 27;
            node.creatureScanID = -1;
        }
        RadarDot.LowerAuthored(prefab);
        // All eight states drive the same StareHold animator bool, and only Stare sets it true.
        ai.enemyBehaviourStates = new EnemyBehaviourState[]
        {
            new() { name = "Wander", parameterString = "StareHold", boolValue = false },
            new() { name = "Stalk", parameterString = "StareHold", boolValue = false },
            new() { name = "Stare", parameterString = "StareHold", boolValue = true },
            new() { name = "Chase", parameterString = "StareHold", boolValue = false },
            new() { name = "Charge", parameterString = "StareHold", boolValue = false },
            new() { name = "Grab", parameterString = "StareHold", boolValue = false },
            new() { name = "Siege", parameterString = "StareHold", boolValue = false },
            new() { name = "Flee", parameterString = "StareHold", boolValue = false },
        };
        // The AI starts in Wander, at index 0, with its previous state equal to the current one.
        ai.currentBehaviourStateIndex = 0;
        ai.previousBehaviourStateIndex = 0;
        ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        return ai;
    }

    /// <summary>LGU Moder enemy type settings.</summary>
    private static EnemyType CreateEnemyType(GameObject prefab, AI.ModerAI ai)
    {
        var enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = "Moder";
        enemyType.enemyPrefab = prefab;
        enemyType.PowerLevel = 3f;
        enemyType.DiversityPowerLevel = 1;
        enemyType.MaxCount = 1;
        // canDie and canBeDestroyed both follow the Invulnerable setting, and stunning is disabled
        // regardless of it.
        enemyType.canDie = !ModerConfig!.Invulnerable.Value;
        enemyType.canBeStunned = false;
        enemyType.canBeDestroyed = !ModerConfig.Invulnerable.Value;
        enemyType.stunTimeMultiplier = 1f;
        enemyType.stunGameDifficultyMultiplier = 0f;
        enemyType.destroyOnDeath = false;
        enemyType.doorSpeedMultiplier = 0f;
        enemyType.isOutsideEnemy = true;
        enemyType.isDaytimeEnemy = false;
        enemyType.normalizedTimeInDayToLeave = 1f;
        // The constant curve keeps the spawn probability at 1 at every point of the day.
        enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        // The falloff falls linearly from 1 to 0.25 across the curve. For example, at 0.5 it
        // evaluates to 1 + 0.5 × (0.25 − 1) = 0.625.
        enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
        enemyType.useNumberSpawnedFalloff = true;
        enemyType.disableAnimatorWhenFar = false;
        enemyType.SizeLimit = NavSizeLimit.MediumSpaces;
        enemyType.EnemySize = EnemySize.Medium;
        // Only the enemy type and AI are supplied here. The three trailing arguments are passed as
        // null.
        CreatureSfx.Apply(enemyType, ai, null, null, null);
        return enemyType;
    }

}
