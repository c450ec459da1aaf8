/*
 * Loads the mod's asset bundle, checks and wires up the robot prefab and its dormant body prefab,
 * builds the EnemyType and registers both prefabs and the enemy with DawnLib, then applies the
 * Harmony patches. Awake runs these steps in a fixed order, and most failures log an error and
 * return early, leaving the later static fields unset. The robot prefab is prepared before the
 * body prefab because the body copies the robot's Animator controller and avatar. Other code reads
 * the shared results from the static fields: prefabs, clip lengths, walk strides, agent radius and
 * body blocker geometry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using BrataVex.World;

namespace BrataVex
{
    /// <summary>
    /// The GUID string also names the Harmony instance and, with a trailing dot and a key, is the
    /// input to the network hash built in AssignUniqueNetworkHash.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.type05", "ZENRIRIX Type-05", "2.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// LoadBundle looks for this file in the same directory as the plugin assembly.
        /// </summary>
        internal const string BundleFilename = "bratavex.bundle";
        /// <summary>
        /// Used only as the key for the network hash; the prefab itself is loaded by PrefabPath.
        /// </summary>
        internal const string PrefabName = "Type05";
        internal const string PrefabPath = "Assets/ZENRIRIX/Type05/Prefabs/Type05.prefab";
        /// <summary>
        /// Serves as the network hash key and appears in the body prefab's error messages.
        /// </summary>
        internal const string BodyPrefabName = "Type05DormantBody";
        internal const string BodyPrefabPath = "Assets/ZENRIRIX/Type05/Prefabs/Type05DormantBody.prefab";
        internal const string EnemyName = "Type-05";
        /// <summary>
        /// DawnNamespace and DawnEnemyKey together form the registration key, logged as
        /// "zenririx_monsters:type05".
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "type05";
        internal const string TerminalKeyword = "type05";
        /// <summary>
        /// Must exist under VisualRoot, apart from the "Head" transform, which becomes the AI's
        /// eye.
        /// </summary>
        internal const string HeadBoneName = "bone_head";
        internal const string CoreName = "core";
        /// <summary>
        /// Must be found under VisualRoot and carry a Renderer, or PreparePrefab fails.
        /// </summary>
        internal const string PlateName = "Type05Plate";

        // The right wrist's carry socket.
        internal const string GrabSocketName = "Socket_Grab_R";

        internal const string TorchBoneName = "bone_arm_palm_r";
        /// <summary>
        /// LoadDoorProps loads these three paths; if any is missing it only logs, and the matching
        /// static stays null.
        /// </summary>
        internal const string PlasmaTorchPath = "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_PlasmaTorch.prefab";
        internal const string WeldSeamPath = "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_WeldSeam.prefab";
        internal const string WeldJointPath = "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_WeldJoint.prefab";

        /// <summary>
        /// Added to the blocker capsule's radius for the trigger hit box; for example, a 0.4
        /// blocker radius gives a 0.45 hit box.
        /// </summary>
        private const float HitBoxRadiusMargin = 0.05f;

        // Foot bones for the walk-stride measurement. Each walk clip is sampled
        // across its length and must stride farther than MinWalkStride.
        private const string LeftHeelBone = "bone_leg_foot_heel_l";
        private const string LeftToeBone = "bone_leg_toe_l_3";
        private const string RightHeelBone = "bone_leg_foot_heel_r";
        private const string RightToeBone = "bone_leg_toe_r_3";

        /// <summary>
        /// The sampling loop runs from step 0 through step 60 inclusive, so each walk clip gets 61
        /// poses, taken from time 0 to the clip's full length.
        /// </summary>
        private const int StrideSamples = 60;
        /// <summary>
        /// A measured stride equal to this value also fails, because the check is "&lt;=".
        /// </summary>
        private const float MinWalkStride = 0.05f;
        /// <summary>
        /// Indexed by the Type05Clip value; FillClipLengths writes each entry and stores 0 for a
        /// clip the controller lacks.
        /// </summary>
        internal static readonly float[] ClipLengths = new float[Type05ClipPlan.ClipCount];
        /// <summary>
        /// Only walk clips get a measured value; entries for every other clip stay 0.
        /// </summary>
        internal static readonly float[] WalkStrides = new float[Type05ClipPlan.ClipCount];

        /// <summary>
        /// Assigned first in Awake so that every later step can log its failure.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Type05Config ModConfig;
        internal static AssetBundle ModAssets;
        internal static GameObject Type05Prefab;
        internal static GameObject DormantBodyPrefab;
        internal static GameObject PlasmaTorchPrefab;
        internal static GameObject WeldSeamPrefab;
        internal static GameObject WeldJointPrefab;
        internal static EnemyType Type05EnemyType;
        internal static Type05SpawnWeights SpawnWeights;
        internal static Type05CatchTimeline[] CatchTimelines;
        /// <summary>
        /// In world units: the agent's local radius multiplied by the root's horizontal scale.
        /// </summary>
        internal static float RobotAgentRadius;
        internal static int RobotAgentTypeId;

        /// <summary>
        /// These five fields describe the dormant body's blocker and obstacle and are set only when
        /// PrepareBodyPrefab succeeds; the heights are taken in the root's space and then
        /// multiplied by the root's Y scale.
        /// </summary>
        internal static float BodyBlockerRadius;
        internal static float BodyObstacleRadius;
        internal static float BodyBlockerBottom;
        internal static float BodyBlockerTop;
        internal static int BodyBlockerLayer;

        /// <summary>
        /// Kept so that OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            try
            {
                // Runs before any other step so that the assembly's static initializers are done
                // before prefabs are prepared or registered.
                InitializeNetcodeRPCs();
                ModConfig = new Type05Config(Config);

                // A missing or unreadable bundle stops the rest of Awake; no prefab is prepared or
                // registered.
                if (!LoadBundle())
                {
                    return;
                }

                Type05Prefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
                DormantBodyPrefab = ModAssets.LoadAsset<GameObject>(BodyPrefabPath);
                // Both prefabs are required; the message shows which of the two paths loaded
                // (true) and which did not (false).
                if (Type05Prefab == null || DormantBodyPrefab == null)
                {
                    Log.LogError($"Type-05 bundle did not contain the required prefabs: {PrefabPath}={Type05Prefab != null}, {BodyPrefabPath}={DormantBodyPrefab != null}.");
                    return;
                }

                Type05AudioAssets.Load(ModAssets);
                Type05BloodAssets.Load(ModAssets);
                Type05VictimClips.Load(ModAssets);
                // Unlike the prefabs, missing door props do not stop loading.
                LoadDoorProps();

                // collisionTop is the robot's trigger top in root-scaled units; it stays 0 if
                // preparation fails.
                Type05AI type05AI = PreparePrefab(Type05Prefab, out float collisionTop);
                // The short-circuit means the body prefab is prepared only after the robot
                // succeeds, since it needs the robot's animator.
                if (type05AI == null || !PrepareBodyPrefab(DormantBodyPrefab, type05AI.creatureAnimator, out float bodyTop, out float bodyDiameter))
                {
                    return;
                }

                // The taller of the body blocker top and the robot collider top is passed on,
                // together with the body's obstacle diameter.
                Type05Bodies.Configure(Mathf.Max(bodyTop, collisionTop), bodyDiameter);

                Type05EnemyType = CreateEnemyType(Type05Prefab);
                // The AI component on the prefab is linked to the EnemyType only after the type
                // exists, because CreateEnemyType takes the prefab first.
                type05AI.enemyType = Type05EnemyType;

                // Registration runs even when spawning is disabled; in that case the weight lambda
                // returns 0 instead of skipping registration.
                RegisterWithDawn();

                _harmony = new Harmony("zenririx.lethalcompany.type05");
                // Patches every Harmony-annotated class in this assembly, not just this one.
                _harmony.PatchAll(typeof(Plugin).Assembly);

                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Type-05: registered network prefabs; spawning disabled by config.");
                }

                Log.LogInfo($"ZENRIRIX Type-05 v2.0.0 loaded. Registered as '{DawnNamespace}:{DawnEnemyKey}'.");
            }
            catch (Exception e)
            {
                // Any exception stops the remaining steps; statics assigned before it keep their
                // values.
                Log.LogError($"[ZENRIRIX Type-05] Initialization failed: {e}");
            }
        }

        /// <summary>
        /// The three props are loaded independently; a single error line shows which paths loaded
        /// (true) and which did not (false).
        /// </summary>
        private static void LoadDoorProps()
        {
            PlasmaTorchPrefab = ModAssets.LoadAsset<GameObject>(PlasmaTorchPath);
            WeldSeamPrefab = ModAssets.LoadAsset<GameObject>(WeldSeamPath);
            WeldJointPrefab = ModAssets.LoadAsset<GameObject>(WeldJointPath);
            if (PlasmaTorchPrefab == null || WeldSeamPrefab == null || WeldJointPrefab == null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: door props missing, not shown: {PlasmaTorchPath}={PlasmaTorchPrefab != null}, {WeldSeamPath}={WeldSeamPrefab != null}, {WeldJointPath}={WeldJointPrefab != null}.");
            }
        }

        private void OnDestroy()
        {
            try
            {
                // The null check covers an Awake that returned before creating the Harmony
                // instance; any exception from unpatching is swallowed.
                _harmony?.UnpatchSelf();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks every type in the plugin assembly and calls each static method declared on it that
        /// carries RuntimeInitializeOnLoadMethodAttribute.
        /// </summary>
        private static void InitializeNetcodeRPCs()
        {
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                MethodInfo[] methods = type.GetMethods(
                    BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                {
                    MethodInfo method = methods[methodIndex];
                    // Inherited attributes are ignored; the call passes no target and no
                    // arguments, so only parameterless static methods can run here.
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length != 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        private static void RegisterWithDawn()
        {
            // The lambdas read the config each time they are invoked rather than once here; while
            // Enabled is false the global weight multiplier is 0.
            SpawnWeights = new Type05SpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // Both the robot and its dormant body are spawned over the network, so both are
            // registered.
            DawnLib.RegisterNetworkPrefab(Type05Prefab);
            DawnLib.RegisterNetworkPrefab(DormantBodyPrefab);

            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                Type05EnemyType,
                builder =>
                {
                    // Spawns inside only, with a global weight that comes from SpawnWeights, and
                    // adds a bestiary entry, a terminal keyword and three tags.
                    builder
                        .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                        .CreateBestiaryNode(
                            "Type-05\n\n" +
                            "Danger level: high\n\n" +
                            "Tall machines that stand perfectly still in the facility, like statues. " +
                            "Sooner or later one of them wakes. It walks slowly, but it never stops, " +
                            "and light and noise draw it in. It welds doors shut behind the workers it follows. " +
                            "Its chest plate can be shot off, but that only buys time.\n\n")
                        .CreateNameKeyword(TerminalKeyword)
                        .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Biped });
                });
        }

        /// <summary>
        /// Returns false after logging in each of three cases: no assembly directory, no bundle
        /// file, or a null result from Unity's loader.
        /// </summary>
        private static bool LoadBundle()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Location can be empty, for example for an assembly loaded from bytes, which leaves
            // no directory to look in.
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
        /// Gathers the required parts, checks them in a fixed order, measures the walk strides, and
        /// only then changes the prefab. It returns null on the first problem, leaving collisionTop
        /// at 0.
        /// </summary>
        private static Type05AI PreparePrefab(GameObject prefab, out float collisionTop)
        {
            collisionTop = 0f;

            Transform visualRoot = prefab.transform.Find("VisualRoot");
            Animator animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
            // If the Animator exists but has no controller, the clip array is empty, so
            // FillClipLengths reports clip 0 as the missing part.
            AnimationClip[] clips = animator != null && animator.runtimeAnimatorController != null
                ? animator.runtimeAnimatorController.animationClips
                : Array.Empty<AnimationClip>();
            Transform head = visualRoot != null ? FindChildRecursive(visualRoot, "Head") : null;
            Transform hitBone = visualRoot != null ? FindChildRecursive(visualRoot, HeadBoneName) : null;
            Transform core = visualRoot != null ? FindChildRecursive(visualRoot, CoreName) : null;
            Transform plate = visualRoot != null ? FindChildRecursive(visualRoot, PlateName) : null;
            Transform grabSocket = visualRoot != null ? FindChildRecursive(visualRoot, GrabSocketName) : null;
            Transform scanNode = prefab.transform.Find("ScanNode");
            Transform collision = prefab.transform.Find("Collision");
            EnemyAICollisionDetect detect = collision != null ? collision.GetComponent<EnemyAICollisionDetect>() : null;
            BoxCollider trigger = collision != null ? collision.GetComponent<BoxCollider>() : null;

            // Runs before the part checks, so ClipLengths is filled even when a later check fails.
            int missingClip = FillClipLengths(clips);

            // The else-if chain names only the first missing part, in this order, so a prefab with
            // several faults reports them one run at a time.
            string missing = null;
            if (visualRoot == null) missing = "VisualRoot";
            else if (animator == null) missing = "Animator under VisualRoot";
            else if (missingClip >= 0) missing = "clip '" + Type05ClipPlan.StateName((Type05Clip)missingClip) + "' in the Animator controller";
            else if (head == null) missing = "Head bone under VisualRoot";
            else if (hitBone == null) missing = "bone_head under VisualRoot";
            else if (core == null) missing = "core under VisualRoot";
            else if (grabSocket == null) missing = "Socket_Grab_R under VisualRoot";
            else if (plate == null || plate.GetComponent<Renderer>() == null) missing = "Type05Plate with a Renderer under VisualRoot";
            else if (scanNode == null || scanNode.GetComponent<ScanNodeProperties>() == null) missing = "ScanNode child with ScanNodeProperties";
            else if (detect == null) missing = "Collision child with EnemyAICollisionDetect";
            else if (trigger == null || !trigger.isTrigger) missing = "trigger BoxCollider on Collision";

            if (missing == null)
            {
                // Stride measurement runs only after every part is confirmed, because it needs the
                // animator, every clip and the rig.
                missing = MeasureStrides(prefab.transform, visualRoot, clips);
            }
            if (missing != null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: required part missing: {missing}.");
                return null;
            }
            // Logged at VisualRoot's world Y scale, which includes the root's scale.
            LogStrides(visualRoot.lossyScale.y);

            // Gives the robot prefab a fixed network id derived from its key, so the id is the
            // same on every machine.
            AssignUniqueNetworkHash(prefab, PrefabName);

            Type05AI ai = GetOrAddComponent<Type05AI>(prefab);
            ai.updatePositionThreshold = 0.3f;
            ai.creatureAnimator = animator;
            ai.eye = head;
            GetOrAddComponent<Type05VictimHold>(prefab);

            // Takes the box's top centre (center plus half of size.y, upward), moves it to world
            // space and back into the root's local space, giving the top's height above the root
            // origin; for example, center.y 1 and size.y 2 put the top at 2 in the trigger's own
            // space.
            float colliderTop = prefab.transform.InverseTransformPoint(trigger.transform.TransformPoint(trigger.center + 0.5f * trigger.size.y * Vector3.up)).y;
            // The box size in the root's space. The agent radius is half the larger horizontal
            // extent; a size of 1.2 by 0.8 gives a radius of 0.6.
            Vector3 colliderSize = prefab.transform.InverseTransformVector(trigger.transform.TransformVector(trigger.size));
            NavMeshAgent agentComponent = GetOrAddComponent<NavMeshAgent>(prefab);
            agentComponent.radius = 0.5f * Mathf.Max(Mathf.Abs(colliderSize.x), Mathf.Abs(colliderSize.z));
            // The agent spans from the root origin up to the collider top, since baseOffset is 0.
            agentComponent.height = colliderTop;
            agentComponent.baseOffset = 0f;
            agentComponent.speed = 0f;
            agentComponent.acceleration = Type05BodyTuning.Metres(700f);
            agentComponent.angularSpeed = 220f;
            agentComponent.autoBraking = false;
            agentComponent.stoppingDistance = 0f;
            ai.agent = agentComponent;
            // For example, a 0.6 agent radius on a root scaled (2, 2, 2) gives 1.2 in world units.
            RobotAgentRadius = agentComponent.radius * HorizontalScale(prefab.transform.localScale);
            RobotAgentTypeId = agentComponent.agentTypeID;
            // The SFX source sits on the root at half the collider height; the voice source sits
            // on the head transform itself.
            ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", new Vector3(0f, 0.5f * colliderTop, 0f));
            ai.creatureVoice = GetOrCreateAudioSource(head, "CreatureVoice", Vector3.zero);
            // Converts the collider top from root-local units by the root's Y scale, matching the
            // units of the body's blockerTop.
            collisionTop = colliderTop * prefab.transform.localScale.y;

            // Includes inactive children, so that every collision detector in the prefab reports
            // to this AI.
            foreach (EnemyAICollisionDetect child in prefab.GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                child.mainScript = ai;
            }

            // The door watcher goes on the same Collision object that holds the trigger box.
            GetOrAddComponent<Type05DoorWatch>(collision.gameObject);
            return ai;
        }

        /// <summary>
        /// Checks the body prefab's parts in a fixed order, gives it a network hash and its body
        /// component, adds a trigger hit box and a disabled animator, and records the blocker
        /// geometry in the static fields. It returns false on the first missing part.
        /// </summary>
        private static bool PrepareBodyPrefab(GameObject prefab, Animator robotAnimator, out float blockerTop, out float bodyDiameter)
        {
            blockerTop = 0f;
            bodyDiameter = 0f;

            Transform prefabRoot = prefab.transform;
            NavMeshObstacle obstacle = prefab.GetComponent<NavMeshObstacle>();
            Transform blocker = prefabRoot.Find("Blocker");
            CapsuleCollider blockerCapsule = blocker != null ? blocker.GetComponent<CapsuleCollider>() : null;
            Transform scanNode = prefabRoot.Find("ScanNode");

            string missing = null;
            if (prefab.GetComponent<NetworkObject>() == null) missing = "NetworkObject on the root";
            else if (obstacle == null) missing = "NavMeshObstacle on the root";
            else if (prefabRoot.Find("VisualRoot") == null) missing = "VisualRoot";
            else if (blockerCapsule == null || blockerCapsule.isTrigger || blockerCapsule.direction != 1) missing = "Blocker child with a solid Y-axis CapsuleCollider";
            else if (scanNode == null || scanNode.GetComponent<ScanNodeProperties>() == null) missing = "ScanNode child with ScanNodeProperties";
            if (missing != null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: {BodyPrefabName} required part missing: {missing}.");
                return false;
            }

            AssignUniqueNetworkHash(prefab, BodyPrefabName);
            Type05Body body = GetOrAddComponent<Type05Body>(prefab);

            // A trigger copy of the blocker, slightly wider, that takes the hits.
            var hit = new GameObject("HitBox") { layer = prefab.layer };
            // Find on the root only returns a direct child, so copying the blocker's local
            // transform under the same parent puts the hit box exactly over it.
            hit.transform.SetParent(prefabRoot, false);
            hit.transform.localPosition = blocker.localPosition;
            hit.transform.localRotation = blocker.localRotation;
            hit.transform.localScale = blocker.localScale;
            var capsule = hit.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            capsule.center = blockerCapsule.center;
            capsule.direction = blockerCapsule.direction;
            capsule.height = blockerCapsule.height;
            // Only the radius differs from the blocker; center, direction and height are copied
            // unchanged.
            capsule.radius = blockerCapsule.radius + HitBoxRadiusMargin;
            body.HitBox = capsule;
            hit.AddComponent<Type05BodyHit>().Body = body;

            // Looked up again by name; the earlier check guarantees VisualRoot exists.
            AddBodyAnimator(prefabRoot.Find("VisualRoot"), robotAnimator);

            // Capsule height includes its end caps, so center plus half the height is the top; for
            // example, center.y 1 and height 2 on a root with Y scale 1.5 gives 3.
            blockerTop = prefabRoot.InverseTransformPoint(blocker.TransformPoint(blockerCapsule.center + 0.5f * blockerCapsule.height * Vector3.up)).y * prefabRoot.localScale.y;
            // For example, an obstacle radius of 0.5 on a root with horizontal scale 2 gives a
            // diameter of 2.
            bodyDiameter = 2f * obstacle.radius * HorizontalScale(prefabRoot.localScale);
            // Uses the blocker's lossyScale, so this radius is in world units, unlike the
            // root-scaled heights.
            BodyBlockerRadius = blockerCapsule.radius * HorizontalScale(blocker.lossyScale);
            BodyObstacleRadius = 0.5f * bodyDiameter;
            BodyBlockerBottom = prefabRoot.InverseTransformPoint(blocker.TransformPoint(blockerCapsule.center - 0.5f * blockerCapsule.height * Vector3.up)).y * prefabRoot.localScale.y;
            BodyBlockerTop = blockerTop;
            BodyBlockerLayer = blocker.gameObject.layer;
            return true;
        }

        private static void AddBodyAnimator(Transform visualRoot, Animator robotAnimator)
        {
            // Finds where the robot's Animator sits relative to VisualRoot and looks for the same
            // path in the body's VisualRoot.
            string wayDown = PathUnder(robotAnimator.transform, "VisualRoot");
            // A null path means the robot's Animator has no VisualRoot ancestor; an empty path
            // means the Animator is on VisualRoot itself.
            Transform match = wayDown == null ? null : wayDown.Length == 0 ? visualRoot : visualRoot.Find(wayDown);
            if (match == null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: {BodyPrefabName} has no VisualRoot/{wayDown} for the robot's animator; a retired body keeps its sleep pose.");
                return;
            }

            Animator animator = GetOrAddComponent<Animator>(match.gameObject);
            animator.runtimeAnimatorController = robotAnimator.runtimeAnimatorController;
            animator.avatar = robotAnimator.avatar;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Keeps the current bone pose when the animator is disabled, instead of writing the
            // default values back.
            animator.writeDefaultValuesOnDisable = false;
            // The body starts with its animator off; it shares the robot's controller and avatar,
            // with root motion disabled.
            animator.enabled = false;
            Log.LogInfo($"[Type05] dormant body animator on VisualRoot/{wayDown}");
        }

        // Path from the nearest ancestor named rootName down to child; null when
        // there is no such ancestor, "" when child is that ancestor itself.
        private static string PathUnder(Transform child, string rootName)
        {
            string fromRoot = string.Empty;
            for (Transform current = child; current != null; current = current.parent)
            {
                if (current.name == rootName)
                {
                    return fromRoot;
                }

                // The path is built by adding each name to the front: for an Animator on
                // VisualRoot/Rig/Armature, "Armature" becomes "Rig/Armature", and the loop returns
                // when it reaches VisualRoot.
                fromRoot = fromRoot.Length == 0 ? current.name : current.name + "/" + fromRoot;
            }

            return null;
        }

        private static AnimationClip FindClip(AnimationClip[] clips, Type05Clip clip)
        {
            string state = Type05ClipPlan.StateName(clip);
            for (int index = 0; index < clips.Length; index++)
            {
                // Requires an exact ordinal match with the state name, skips null entries, and
                // returns the first match.
                if (clips[index] != null && string.Equals(clips[index].name, state, StringComparison.Ordinal))
                {
                    return clips[index];
                }
            }

            return null;
        }

        // Fills the clip lengths from the controller's clips. A missing clip
        // gets zero; the first missing index is returned so the caller can name it.
        private static int FillClipLengths(AnimationClip[] clips)
        {
            int missing = -1;
            for (int clip = 0; clip < Type05ClipPlan.ClipCount; clip++)
            {
                AnimationClip found = FindClip(clips, (Type05Clip)clip);
                ClipLengths[clip] = found != null ? found.length : 0f;
                if (found == null && missing < 0)
                {
                    missing = clip;
                }
            }

            return missing;
        }

        // Samples each walk clip on a copy of the rig under the root's scale and
        // records its stride; returns an error text when a part or stride is missing.
        private static string MeasureStrides(Transform root, Transform visualRoot, AnimationClip[] clips)
        {
            // The probe carries the prefab root's scale, so the copy's bones are measured at the
            // size the robot will have in the world.
            var probe = new GameObject("Type05StrideProbe");
            probe.transform.localScale = root.localScale;
            try
            {
                // worldPositionStays is false, so the copy keeps its local layout under the scaled
                // probe.
                Transform copy = UnityEngine.Object.Instantiate(visualRoot.gameObject, probe.transform, false).transform;
                Animator animator = copy.GetComponentInChildren<Animator>(true);
                Transform leftHeel = FindChildRecursive(copy, LeftHeelBone);
                Transform leftToe = FindChildRecursive(copy, LeftToeBone);
                Transform rightHeel = FindChildRecursive(copy, RightHeelBone);
                Transform rightToe = FindChildRecursive(copy, RightToeBone);
                string boneError = leftHeel == null ? LeftHeelBone
                    : leftToe == null ? LeftToeBone
                    : rightHeel == null ? RightHeelBone
                    : rightToe == null ? RightToeBone
                    : null;
                if (boneError != null)
                {
                    return "foot bone '" + boneError + "' under VisualRoot";
                }

                var samples = new System.Collections.Generic.List<Type05FootSample>(StrideSamples + 1);
                for (int clip = 0; clip < Type05ClipPlan.ClipCount; clip++)
                {
                    if (!Type05ClipPlan.IsWalk((Type05Clip)clip))
                    {
                        continue;
                    }

                    // FillClipLengths has already passed with no missing clip, so found is never
                    // null here.
                    AnimationClip found = FindClip(clips, (Type05Clip)clip);
                    int state = Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)clip));
                    samples.Clear();
                    for (int step = 0; step <= StrideSamples; step++)
                    {
                        // Poses the clip at a fraction of its length; for a 1.2 s clip, step 30 of
                        // 60 is 0.6 s, and Update(0) applies that pose without advancing time.
                        animator.PlayInFixedTime(state, 0, found.length * step / (float)StrideSamples);
                        animator.Update(0f);
                        samples.Add(new Type05FootSample(Foot(leftHeel, leftToe), Foot(rightHeel, rightToe)));
                    }

                    WalkStrides[clip] = Type05WalkPhase.MeasureStride(samples);
                    if (WalkStrides[clip] <= MinWalkStride)
                    {
                        // Formatted with the invariant culture so the decimal point does not
                        // depend on the system locale.
                        return FormattableString.Invariant($"walk clip '{found.name}' with a stride over {MinWalkStride} m (measured {WalkStrides[clip]:F3} m)");
                    }
                }

                return null;
            }
            finally
            {
                // The finally block destroys the probe and its copied rig on every path, including
                // the early error returns.
                UnityEngine.Object.DestroyImmediate(probe);
            }
        }

        /// <summary>
        /// Takes the horizontal midpoint of heel and toe and the lower of their two heights; a heel
        /// at (0, 0.1, 0) and a toe at (0, 0.02, 0.2) give (0, 0.02, 0.1).
        /// </summary>
        private static Type05Point Foot(Transform heel, Transform toe)
        {
            Vector3 h = heel.position;
            Vector3 t = toe.position;
            return new Type05Point(0.5f * (h.x + t.x), Mathf.Min(h.y, t.y), 0.5f * (h.z + t.z));
        }

        private static void LogStrides(float modelScale)
        {
            var report = new StringBuilder(FormattableString.Invariant($"[Type05] walk strides at scale {modelScale:F2}:"));
            // The first entry follows a single space; each later entry follows ", ".
            string separator = " ";
            for (int clip = 0; clip < Type05ClipPlan.ClipCount; clip++)
            {
                if (Type05ClipPlan.IsWalk((Type05Clip)clip))
                {
                    report.Append(separator).Append(FormattableString.Invariant($"{Type05ClipPlan.StateName((Type05Clip)clip)} {WalkStrides[clip]:F3} m"));
                    separator = ", ";
                }
            }

            Log.LogInfo(report.ToString());
        }

        /// <summary>
        /// Builds the enemy as a single instance that cannot die or be destroyed but can be
        /// stunned, with its power level taken from the config and a constant spawn probability
        /// curve of 1.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = EnemyName;
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = 1;
            enemyType.spawnInGroupsOf = 1;
            enemyType.timeToPlayAudio = -100000f;
            enemyType.pushPlayerForce = 0f;
            enemyType.canDie = false;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = false;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 5f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // The falloff starts at 1 and falls linearly to 0.25 across the 0..1 range.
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
            // Reuses an existing component, so a prefab that already has the type gets no
            // duplicate; the check uses Unity's overloaded null test.
            return component != null ? component : target.AddComponent<T>();
        }

        private static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            // Reuses a child with this name if one exists; localPosition is applied only to a
            // child created here, while the audio settings are applied in both cases.
            Transform existing = parent.Find(childName);
            if (existing == null)
            {
                var child = new GameObject(childName);
                existing = child.transform;
                existing.SetParent(parent, false);
                existing.localPosition = localPosition;
            }

            AudioSource source = GetOrAddComponent<AudioSource>(existing.gameObject);
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            return source;
        }

        internal static Transform FindChildRecursive(Transform parent, string name)
        {
            // A depth-first, pre-order search that checks the node itself before its children and
            // returns the first ordinal name match.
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
        /// The larger of the absolute X and Z components of <paramref name="scale"/>.
        /// </summary>
        internal static float HorizontalScale(Vector3 scale)
        {
            return Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        /// <summary>
        /// Derives a fixed id from an MD5 hash of the GUID prefix plus the key, so every machine
        /// computes the same id and each key gets its own. It writes the id through a writable
        /// property if there is one, otherwise through a field or the property's backing field. Any
        /// exception is only logged as a warning.
        /// </summary>
        private static void AssignUniqueNetworkHash(GameObject prefab, string key)
        {
            try
            {
                NetworkObject networkObject = GetOrAddComponent<NetworkObject>(prefab);
                byte[] data = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("zenririx.lethalcompany.type05." + key));
                // Reads the digest's first four bytes as an unsigned int in the platform's byte
                // order.
                uint uuidHash = BitConverter.ToUInt32(data, 0);

                PropertyInfo property = typeof(NetworkObject).GetProperty(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, uuidHash);
                    return;
                }

                FieldInfo field = typeof(NetworkObject).GetField(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? typeof(NetworkObject).GetField(
                        "<GlobalObjectIdHash>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                // If neither field is found, nothing is written and no warning is logged.
                field?.SetValue(networkObject, uuidHash);
            }
            catch (Exception e)
            {
                Log.LogWarning("[Type05] Could not assign NetworkObject hash: " + e.Message);
            }
        }
    }
}
