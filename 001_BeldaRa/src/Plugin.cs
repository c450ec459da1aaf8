/*
 * Sets up the Crooked Choir enemy as a BepInEx plugin: Awake creates a persistent host, registers
 * netcode RPCs, config, optional bridges and round reset, applies Harmony patches, then loads the
 * asset bundle and turns its prefab into a networked, navigating, audible enemy with collision,
 * scan node and radar dot. The prepared AI and a new EnemyType reference each other, and the
 * prefab is registered with DawnLib using a spawn weight read from config. Failures in patching,
 * material repair and the optional blood effect are logged without stopping load; any other
 * exception ends initialization and leaves the host unactivated.
 */
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using BeldaRa.AI;
using BeldaRa.Motion;
using ObnoTec.Shared;
using OBJECT_AVOIDANCE = UnityEngine.AI.ObstacleAvoidanceType;
using GAME_ANIMATOR_CULLING = UnityEngine.AnimatorCullingMode;
using GAME_AUDIO_ROLLOFF = UnityEngine.AudioRolloffMode;

namespace BeldaRa {
	/// <summary>
	/// Loading waits for DawnLib; the two soft dependencies only order loading when they are
	/// installed.
	/// </summary>
	[BepInDependency("com.github.teamxiaolan.dawnlib")]
	[BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.zenririx.company", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInPlugin("zenririx.lethalcompany.crookedchoir", "ZENRIRIX Crooked Choir", "2.0.1")]
	public sealed class Plugin : BaseUnityPlugin {
		internal const string BundleFilename = "beldara.bundle";
		/// <summary>
		/// Awake cannot finish without this prefab; LoadVisualPrefab throws when it is absent.
		/// </summary>
		internal const string PrefabAssetPath = "assets/crookedchoir/beldara.prefab";
		/// <summary>
		/// Namespace and key together form the DawnLib enemy key, and the key alone becomes the
		/// name keyword.
		/// </summary>
		internal const string DawnNamespace = "zenririx_monsters";
		internal const string DawnEnemyKey = "crooked_choir";
		/// <summary>
		/// Text given to the DawnLib bestiary node.
		/// </summary>
		internal const string BestiaryText =
			"Crooked Choir\n\n" +
			"Danger level: high\n\n" +
			"A many-legged organism found inside abandoned facilities. It stalks workers at a walk, breaks into a run once it is close, then throws its whole body forward and slams its mouth shut. A worker caught between it and the closing lips is devoured.\n\n" +
			"Step sideways out of its line before the jaws close. A missed strike leaves it stumbling for a moment. A stun spoils a strike in progress, but nothing frees a worker once the mouth has closed.\n\n";

		/// <summary>
		/// Static so the AI and other classes can read the log, config, bundle and enemy type once
		/// Awake has set them.
		/// </summary>
		internal static ManualLogSource Log;
		internal static CrookedChoirConfig ModConfig;
		internal static AssetBundle ModAssets;
		internal static EnemyType EnemyType;
		PluginLifetime _lifetime;

		void Awake() {
			Log = Logger;
			// The lifetime object receives the warning callback and later hears about activation
			// and destruction.
			_lifetime = new PluginLifetime("BeldaRa_Host",
				"Harmony patches, the Crooked Choir and its masked-identity upkeep stay active", null,
				Log.LogWarning);
			// The host and its upkeep component are created before the try, so they exist even
			// when later setup fails.
			var host = PluginHost.Create("BeldaRa_Host", _lifetime).gameObject;
			host.AddComponent<ChoirMaskedIdentityUpkeep>();
			try {
				// Config is built before prefab preparation, which reads walk speed, hit points,
				// power level and count from it.
				PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);
				ModConfig = new CrookedChoirConfig(Config);
				ChoirBloodFxBridge.Initialize();
				ChoirPreyBridge.Initialize();
				ChoirRoundReset.Register();
				CrookedChoirAI ai;
				// Patching has its own catch, so a failed patch is logged and loading continues.
				try {
					var harmony = new Harmony("zenririx.lethalcompany.crookedchoir");
					// Round-reset patches go in before PatchAll scans the assembly.
					RoundResetPatches.Install(harmony, Log.LogError);
					harmony.PatchAll(typeof(Plugin).Assembly);
				} catch (Exception exception) {
					Log.LogError($"[CrookedChoir] Harmony patching failed: {exception}");
				}

				ModAssets = PluginBoot.LoadBundle(typeof(Plugin).Assembly, BundleFilename, Log);
				// A missing bundle ends Awake quietly: nothing is registered and the host is never
				// marked activated.
				if (ModAssets == null) return;

				var visualPrefab = LoadVisualPrefab();
				// The AI must exist first because CreateEnemyType takes its sound effects from the
				// AI's cue clips.
				ai = PreparePrefab(visualPrefab);
				EnemyType = CreateEnemyType(visualPrefab, ai);
				// The link back to the enemy type can only be set once both objects exist.
				ai.enemyType = EnemyType;
				// Registration happens even when disabled, so the network prefab stays known;
				// disabling only zeroes the spawn weight.
				RegisterWithDawn(visualPrefab);
				if (!ModConfig.Enabled.Value) {
					Log.LogInfo("ZENRIRIX Crooked Choir: registered network prefab; natural spawning disabled by config.");
				}
				Log.LogInfo("ZENRIRIX Crooked Choir v2.0.1 loaded. Registered as 'Crooked Choir'.");
				// Reached only after every step above succeeded.
				_lifetime.MarkHostActivated();
			} catch (Exception e) {
				Log.LogError($"[CrookedChoir] Initialization failed: {e}");
			}
		}

		void OnDestroy() {
			_lifetime?.OnPluginDestroyed(Time.frameCount);
		}

		static void RegisterWithDawn(GameObject prefab) {
			// The lambdas read the config each time they are invoked rather than once at
			// registration, and a disabled config gives weight 0.
			var spawnWeights = new CrookedChoirSpawnWeights(
				() => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
				() => ModConfig.MoonWeightOverrides.Value,
				message => Log.LogWarning(message));

			// The network prefab is registered before the enemy definition that refers to it.
			DawnLib.RegisterNetworkPrefab(prefab);
			// The enemy spawns inside only, with a bestiary entry, a name keyword and three tags.
			DawnLib.DefineEnemy(
				NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
				EnemyType,
				builder => builder
					.DefineInside(inside => inside
						.SetWeights(table => table.SetGlobalWeight(spawnWeights)))
					.CreateBestiaryNode(BestiaryText)
					.CreateNameKeyword(DawnEnemyKey)
					.AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Organic, Tags.Medium }));
		}

		internal static GameObject LoadVisualPrefab() {
			var visualPrefab = ModAssets.LoadAsset<GameObject>(PrefabAssetPath);
			// Thrown here, this is caught and logged by Awake, which then registers nothing.
			if (visualPrefab == null)
				throw new InvalidOperationException("Required prefab '" + PrefabAssetPath + "' is missing from " + BundleFilename + ".");
			try {
				// A failed material repair keeps the prefab with its materials as loaded.
				CrookedChoirVisualMaterials.Repair(visualPrefab, ModAssets);
			} catch (Exception e) {
				Log.LogError("[CrookedChoir] Visual repair failed: " + e.GetType().Name + ": " + e.Message + "; registering the prefab with its current materials.");
			}
			return visualPrefab;
		}

		/// <summary>
		/// Every failure, including a missing asset, returns null so the AI simply has no pipe
		/// blood prefab.
		/// </summary>
		internal static GameObject LoadPipeBloodPrefab() {
			try {
				var name = "assets/crookedchoir/effects/choir_pipe_blood.prefab";
				var authored = ModAssets.LoadAsset<GameObject>(name);
				if (authored == null) {
					Log.LogWarning("[CrookedChoir] Optional effect '" + name + "' is missing.");
					return null;
				}
				return CrookedChoirEffectMaterials.Repair(authored, Log);
			} catch (Exception e) {
				Log.LogWarning("[CrookedChoir] Optional pipe blood disabled: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		static CrookedChoirAI PreparePrefab(GameObject prefab) {
			// ChoirMotion needs a root of unit world scale, so scaling must live under the visual
			// hierarchy.
			if (prefab.transform.localScale != Vector3.one)
				throw new InvalidOperationException("Crooked Choir requires an unscaled navigation root; scale the authored visual hierarchy instead.");
			var visualRoot = prefab.transform.Find("VisualRoot");
			var motion = prefab.GetComponentInChildren<ChoirMotion>(true);
			var animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
			// All four parts are required; any missing one aborts setup through the exception.
			if (visualRoot == null || motion == null || animator == null || animator.runtimeAnimatorController == null)
				throw new InvalidOperationException("Crooked Choir requires a VisualRoot child, serialized ChoirMotion bindings, and an authored Animator controller beneath VisualRoot.");
			// Runs before the renderer loop, so renderers copy the resolved enemy layer.
			SetEnemyObject(prefab);
			// Ground rays start at most 1 unit above a foot target; a lower configured height is
			// kept.
			motion.CapRaycastStartHeight(1.0f);

			// Skinned renderers set to update offscreen have their bounds grown to cover a fixed 4
			// by 4 by 4.5 box centred 1.5 up, then offscreen updates are turned off, so culling
			// uses these enlarged bounds.
			var culledBounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(4f, 4f, 4.5f));
			var renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
			for (int i = 0; i < renderers.Length; i++) {
				renderers[i].gameObject.layer = prefab.layer;
				if (renderers[i] is SkinnedMeshRenderer skinned && skinned.updateWhenOffscreen) {
					var bounds = skinned.localBounds;
					bounds.Encapsulate(culledBounds);
					skinned.localBounds = bounds;
					skinned.updateWhenOffscreen = false;
				}
			}

			// The prefab needs a network hash; failure throws naming the NetworkObject member that
			// could not be set.
			if (!PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.crookedchoir.BeldaRa", Log))
				throw new MissingMemberException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
			var agent = prefab.GetComponent<NavMeshAgent>();
			if (agent == null) agent = prefab.AddComponent<NavMeshAgent>();
			// Navigation speed never exceeds the gait envelope's forward speed: a configured 5
			// with an envelope of 3.2 gives 3.2.
			agent.speed = Mathf.Min(ModConfig.WalkSpeed.Value, motion.Settings.WalkEnvelope.ForwardSpeed);
			agent.acceleration = 8.0f;
			agent.angularSpeed = 90.0f;
			agent.radius = 0.575f;
			agent.height = 2.3f;
			agent.baseOffset = 0.0f;
			agent.stoppingDistance = 0.23f;
			agent.autoBraking = true;
			agent.autoRepath = true;
			agent.obstacleAvoidanceType = OBJECT_AVOIDANCE.HighQualityObstacleAvoidance;
			agent.avoidancePriority = 50;
			var ai = prefab.GetComponent<CrookedChoirAI>();
			if (ai == null) ai = prefab.AddComponent<CrookedChoirAI>();
			ai.agent = agent;
			ai.enemyHP = ModConfig.HitPoints.Value;
			ai.VisualRoot = visualRoot;
			ai.Motion = motion;
			ai.VisualAnimator = animator;
			ai.creatureAnimator = animator;
			// An existing Eye child keeps its own position; the offset only applies to a newly
			// created one.
			ai.eye = GetOrCreateChild(prefab.transform, "Eye", new Vector3(0f, 1.75f, 0.35f) * 1.15f);
			ai.updatePositionThreshold = 0.1f;
			animator.applyRootMotion = false;
			// Root motion is off so the animator doesn't move the transform, and AlwaysAnimate
			// keeps it evaluating when no renderer is visible.
			animator.cullingMode = GAME_ANIMATOR_CULLING.AlwaysAnimate;
			// Voice and effects share range settings; footsteps differ only in their wider spread.
			ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", 2.0f, 35.0f, 15.0f);
			ai.creatureVoice = GetOrCreateAudioSource(prefab.transform, "CreatureVoice", 2.0f, 35.0f, 15.0f);
			ai.FootstepSource = GetOrCreateAudioSource(prefab.transform, "CreatureFootsteps", 2.0f, 35.0f, 42.0f);
			var mouthEmitter = prefab.GetComponent<ChoirMouthEmitter>();
			if (mouthEmitter == null) mouthEmitter = prefab.AddComponent<ChoirMouthEmitter>();
			// The mouth emitter is given the visual root and the voice and effect source
			// transforms.
			mouthEmitter.Configure(
				visualRoot,
				ai.creatureVoice.transform,
				ai.creatureSFX.transform);
			ai.MouthEmitter = mouthEmitter;
			// Clips load by name from the bundle's audio folder, and problems are logged as
			// warnings.
			var audioClips = ChoirAudioClips.Load(
				name => ModAssets.LoadAsset<AudioClip>("assets/crookedchoir/audio/" + name),
				Log.LogWarning);
			ai.CueClips = audioClips.Cues;
			ai.ChatterClips = audioClips.Chatter;
			ai.StalkBreathClips = audioClips.StalkBreath;
			ai.FootstepClips = audioClips.Footsteps;
			ai.BundleFootstepsAuthored = audioClips.FootstepsAuthored;
			// May be null when the optional effect is missing or fails to load.
			ai.PipeBloodPrefab = LoadPipeBloodPrefab();
			EnsureCollision(prefab, ai);
			// Existing scan nodes are moved and reset to this spec rather than left as authored.
			ScanNodeRepair.Ensure(prefab, new ScanNodeSpec {
				LogTag = "CrookedChoir",
				HeaderText = "Crooked Choir",
				MaxRange = 15,
				MinRange = 1,
				LocalPosition = new Vector3(0f, 1.4f, 0f) * 1.15f,
				RepositionExisting = true,
				ResetRotationAndScale = true,
				ColliderSize = new Vector3(0.75f, 1.35f, 0.75f) * 1.15f,
				KinematicBody = true,
			}, Log);
			RadarDot.AddTo(prefab, Log);
			return ai;
		}

		/// <summary>
		/// Builds a new EnemyType at runtime from config values and fixed settings, pointing at the
		/// prepared prefab.
		/// </summary>
		static EnemyType CreateEnemyType(GameObject prefab, CrookedChoirAI ai) {
			var enemyType = ScriptableObject.CreateInstance<EnemyType>();
			enemyType.name = "CrookedChoirEnemy";
			enemyType.enemyName = "Crooked Choir";
			enemyType.enemyPrefab = prefab;
			enemyType.PowerLevel = ModConfig.PowerLevel.Value;
			enemyType.DiversityPowerLevel = 1;
			enemyType.MaxCount = ModConfig.MaxCount.Value;
			enemyType.EnemySize = EnemySize.Giant;
			enemyType.canDie = true;
			enemyType.canBeStunned = true;
			enemyType.canBeDestroyed = true;
			enemyType.destroyOnDeath = false;
			enemyType.stunTimeMultiplier = 1f;
			enemyType.stunGameDifficultyMultiplier = 1f;
			enemyType.doorSpeedMultiplier = 1f;
			enemyType.isOutsideEnemy = false;
			enemyType.isDaytimeEnemy = false;
			enemyType.pushPlayerDistance = 0f;
			enemyType.pushPlayerForce = 0f;
			enemyType.normalizedTimeInDayToLeave = 1f;
			// Spawn probability stays 1 over the whole curve, while the spawned-count falloff
			// drops linearly from 1 to 0.
			enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
			enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
			enemyType.useNumberSpawnedFalloff = true;
			enemyType.disableAnimatorWhenFar = false;
			enemyType.SizeLimit = NavSizeLimit.MediumSpaces;
			// CueClips must hold at least 16 entries; a shorter list throws here and Awake's catch
			// ends loading.
			enemyType.stunSFX = ai.CueClips[14];
			enemyType.hitBodySFX = ai.CueClips[13];
			enemyType.hitEnemyVoiceSFX = enemyType.hitBodySFX;
			enemyType.deathSFX = ai.CueClips[15];
			ai.dieSFX = enemyType.deathSFX;
			return enemyType;
		}

		/// <summary>
		/// Settings are applied to both new and existing sources; only the child's position is kept
		/// when it already exists.
		/// </summary>
		static AudioSource GetOrCreateAudioSource(Transform root, string name, float minDistance, float maxDistance, float spread) {
			var transform = GetOrCreateChild(root, name, new Vector3(0f, 1.25f, 0f) * 1.15f);
			var source = transform.GetComponent<AudioSource>();
			if (source == null) source = transform.gameObject.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.loop = false;
			source.spatialBlend = 1f;
			source.dopplerLevel = 0f;
			source.rolloffMode = GAME_AUDIO_ROLLOFF.Logarithmic;
			source.minDistance = minDistance;
			source.maxDistance = maxDistance;
			source.spread = spread;
			return source;
		}

		/// <summary>
		/// A solid capsule on the root plus a trigger capsule on a CollisionDetect child wired to
		/// the AI, both on kinematic bodies.
		/// </summary>
		static void EnsureCollision(GameObject prefab, CrookedChoirAI ai) {
			var bodyCollider = prefab.GetComponent<CapsuleCollider>();
			if (bodyCollider == null) bodyCollider = prefab.AddComponent<CapsuleCollider>();
			ConfigureCapsule(bodyCollider, 0.55f, false);
			EnsureKinematicBody(prefab);

			var detectObject = GetOrCreateChild(prefab.transform, "CollisionDetect", Vector3.zero);
			SetEnemyObject(detectObject.gameObject);
			var detectCollider = detectObject.GetComponent<CapsuleCollider>();
			if (detectCollider == null) detectCollider = detectObject.gameObject.AddComponent<CapsuleCollider>();
			ConfigureCapsule(detectCollider, 0.65f, true);
			EnsureKinematicBody(detectObject.gameObject);

			var detect = detectObject.GetComponent<EnemyAICollisionDetect>();
			if (detect == null) detect = detectObject.gameObject.AddComponent<EnemyAICollisionDetect>();
			detect.mainScript = ai;
			detect.alwaysAllowHitting = true;
			detect.canCollideWithEnemies = true;
			detect.onlyCollideWhenGrounded = false;
		}

		/// <summary>
		/// Direction 1 is the Y axis; a centre of 1.25·1.15 = 1.4375 and height 2.875 make the
		/// capsule run from the root up to 2.875.
		/// </summary>
		static void ConfigureCapsule(CapsuleCollider collider, float radius, bool trigger) {
			collider.enabled = true;
			collider.isTrigger = trigger;
			collider.direction = 1;
			collider.center = new Vector3(0f, 1.25f, 0f) * 1.15f;
			collider.height = 2.875f;
			collider.radius = radius * 1.15f;
		}

		/// <summary>
		/// Kinematic without gravity, so physics never moves the body while collisions still
		/// register.
		/// </summary>
		static void EnsureKinematicBody(GameObject target) {
			var body = target.GetComponent<Rigidbody>();
			if (body == null) body = target.AddComponent<Rigidbody>();
			body.isKinematic = true;
			body.useGravity = false;
			body.detectCollisions = true;
		}

		/// <summary>
		/// An existing child is returned untouched; localPosition only applies to a newly created
		/// one.
		/// </summary>
		static Transform GetOrCreateChild(Transform parent, string name, Vector3 localPosition) {
			var existing = parent.Find(name);
			if (existing != null) return existing;
			var child = new GameObject(name).transform;
			child.SetParent(parent, false);
			child.localPosition = localPosition;
			return child;
		}

		static void SetEnemyObject(GameObject target) {
			target.tag = "Enemy";
			// Uses the Enemies layer when it exists and layer 19 otherwise.
			target.layer = ResolveLayer("Enemies", 19);
		}

		static int ResolveLayer(string name, int vanillaFallback) {
			// NameToLayer returns -1 for an unknown name, which selects the fallback.
			var layer = LayerMask.NameToLayer(name);
			return layer >= 0 ? layer : vanillaFallback;
		}
	}
}
