// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): health, death with a
// body left behind, position; DamagePlayer lowers health and kills at 0.
using System;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Keeps one player's health, death and position. DamagePlayer lowers health and passes to
/// KillPlayer at zero. KillPlayer marks the player dead, builds a body object with six rigidbody
/// limbs, and asks the round to count the dead. Each frame, Update lets a free player fall onto the
/// floor and turns look input into body and camera rotation.
/// </summary>
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool disableInteract;
        public bool disableSyncInAnimation;
        public bool freeRotationInInteractAnimation;
        public bool snapToServerPosition;
        public bool isGrabbingObjectAnimation;
        public bool inVehicleAnimation;
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool speakingToWalkieTalkie;
        public bool isTestingPlayer;
        public StartOfRound playersManager;
        public Collider playerCollider;
        public AudioSource currentVoiceChatAudioSource;
        public GrabbableObject ItemOnlySlot;
        public Transform thisPlayerBody;
        private float cameraUp, updatePlayerLookInterval, oldCameraUp, previousYRot, targetYRot, targetLookRot;
        private Vector3 walkForce;
        public void Crouch(bool crouch) => isCrouching = crouch;
        public void DropAllHeldItemsAndSyncNonexact() => DropAllHeldItems();
        /// <summary>A hit from another player: the owner takes the damage.</summary>
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount) => DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
        private void UpdatePlayerRotationServerRpc(short newRot, short newYRot) { }
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isHostPlayerObject;
        public bool performingEmote;
        public Vector3 externalForceAutoFade;
        public bool isInsideFactory = true;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isCrouching;
        public bool isJumping;
        public bool isSprinting;
        public bool isWalking;
        public bool isExhausted;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool inTerminalMenu;
        public bool disableLookInput;
        public bool disableMoveInput;
        public int isMovementHindered;
        public bool criticallyInjured;
        public bool hasBegunSpectating;
        public float sprintMeter = 1f;
        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public float drunkness;
        public float movementSpeed = 4.6f;
        public float fallValue;
        public Vector3 externalForces;
        public float sinkingValue;
        public bool isFreeCamera;
        public bool inSpecialMenu;
        public QuickMenuManager quickMenuManager;
        public float timeSincePlayerMoving;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI redirectToEnemy;
        public int currentSuitID;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public Camera gameplayCamera;
        public Transform playerEye;
        public Transform playerGlobalHead;
        public Transform lowerSpine;
        public Transform upperSpine;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Vector3 serverPlayerPosition;
        public Vector3 oldPlayerPosition;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public AudioSource itemAudio;
        public AudioSource statusEffectAudio;
        public AudioSource waterBubblesAudio;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public bool isHoldingObject;
        public bool twoHanded;
        public Light helmetLight;
        public Light[] allHelmetLights = Array.Empty<Light>();
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public Transform smoothLookTurnCompass;
        public float smoothLookMultiplier = 25f;
        public PlayerActions playerActions;
        public GrabbableObject pocketedFlashlight;
        /// <summary>
        /// In this stub lightNumber is ignored and only the single helmetLight is switched, while
        /// the game picks the light from allHelmetLights by that number.
        /// </summary>
        public void ChangeHelmetLight(int lightNumber, bool enable = true) { if (helmetLight != null) helmetLight.enabled = enable; }
        public Light nightVision;
        public GameObject[] bodyBloodDecals = Array.Empty<GameObject>();
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public Transform cameraContainerTransform;
        public bool isFallingFromJump;
        private bool throwingObject;
        public bool isHoldingInteract;
        public bool disconnectedMidGame;
        public float timeSinceStartingEmote;
        public InteractTrigger hoveringOverTrigger;
        public InteractTrigger previousHoveringOverTrigger;
        public void StopPerformingEmoteServerRpc() => performingEmote = false;
        /// <summary>Look limits while clampLooking: the yaw offset (ladderCameraHorizontal) within ±horizontalClamp, the pitch between maxVerticalClamp (up) and minVerticalClamp (down).</summary>
        public bool clampLooking;
        public float horizontalClamp;
        public float minVerticalClamp;
        public float maxVerticalClamp;
        public float ladderCameraHorizontal;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        /// <summary>Whether the player may use the held item now.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool CanUseItem() => isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null;
        /// <summary>Whether the game lets this player die now (always, here).</summary>
        public bool AllowPlayerDeath() => true;

        /// <summary>Lowers health; at 0 or below the player dies with the given cause.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // hasDamageSFX, callRPC and fallDamage are ignored in this stub, and there is no owner
            // check, so damage from any caller applies at once with no sound or network message.
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 20) criticallyInjured = true;
        }

        /// <summary>Marks the player dead and leaves a body where they stood.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool overrideDropItems = false)
        {
            // In this stub held items stay in their slots whatever overrideDropItems says, while
            // the game drops them on death. The body here is a bare object with empty limbs, not
            // the game's ragdoll.
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            inSpecialInteractAnimation = false;
            inAnimationWithEnemy = null;
            if (spawnBody)
            {
                GameObject body = new GameObject($"{playerUsername} body");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.playerObjectId = (int)playerClientId;
                deadBody.causeOfDeath = causeOfDeath;
                // The ragdoll's limbs, each a rigidbody under the body.
                deadBody.bodyParts = new Rigidbody[6];
                for (int i = 0; i < deadBody.bodyParts.Length; i++)
                {
                    GameObject limb = new GameObject($"Limb{i}");
                    limb.transform.SetParent(body.transform, false);
                    deadBody.bodyParts[i] = limb.AddComponent<Rigidbody>();
                }
            }
            StartOfRound.Instance?.ReviveOrCountDead();
        }

        /// <summary>Ends the interact animation the player is in.</summary>
        public void CancelSpecialTriggerAnimations() => inSpecialInteractAnimation = false;
        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        /// <summary>
        /// This stub only clears the slots. The items are not told they were dropped and do not
        /// fall, while the game discards each one.
        /// </summary>
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++) ItemSlots[i] = null;
            currentlyHeldObject = null; currentlyHeldObjectServer = null; isHoldingObject = false; twoHanded = false;
        }
        public void DropAllHeldItemsAndSync() => DropAllHeldItems();
        /// <summary>
        /// In this stub every held item is dropped, not just the one in hand, and the place and
        /// parent arguments are ignored.
        /// </summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true) => DropAllHeldItems();
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // A teleport breaks off an animation with an enemy.
            if (inAnimationWithEnemy != null) inAnimationWithEnemy.CancelSpecialAnimationWithPlayer();
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }
        public void JumpToFearLevel(float targetFearLevel, bool allowMusic = true) { if (targetFearLevel > StartOfRound.Instance.fearLevel) StartOfRound.Instance.fearLevel = targetFearLevel; }
        public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f) { if (StartOfRound.Instance.fearLevel < cap) StartOfRound.Instance.fearLevel += Time.deltaTime * amountMultiplier; }
        /// <summary>
        /// In this stub layerMask is ignored and nothing between the eye and the point blocks
        /// sight, while the game also casts a line against level colliders.
        /// </summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            Vector3 from = gameplayCamera != null ? eye.position : transform.position + Vector3.up * 1.6f;
            float d = Vector3.Distance(from, pos);
            if (d >= range) return false;
            if (proximityAwareness > 0f && d < proximityAwareness) return true;
            return Vector3.Angle(eye.forward, pos - from) < width;
        }
        // Frame and input hooks that plug-ins patch; the stand-in player has no own frame work or input.
        /// <summary>Mouse look for the next frame, as the host or a test moves the mouse.</summary>
        public Vector2 lookInput;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Update()
        {
            FallToFloor();
            if (lookInput == Vector2.zero || disableLookInput) return;
            CalculateNormalLookingInput(lookInput);
            lookInput = Vector2.zero;
        }
        /// <summary>Airborne movement at its plainest: a free player above the level's floor falls back onto it.</summary>
        private void FallToFloor()
        {
            if (isPlayerDead || isClimbingLadder || inSpecialInteractAnimation || thisController == null || !thisController.enabled || StartOfRound.Instance == null) return;
            if (!Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit floor, 100f, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) return;
            float rest = floor.point.y;
            if (transform.position.y <= rest + 0.01f) { fallValue = 0f; return; }
            fallValue += Physics.gravity.y * Time.deltaTime;
            transform.position = new Vector3(transform.position.x, Mathf.Max(rest, transform.position.y + fallValue * Time.deltaTime), transform.position.z);
        }
        /// <summary>Turns the body by the input's x and tilts the camera by its y.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CalculateNormalLookingInput(Vector2 inputVector)
        {
            if (clampLooking)
            {
                ladderCameraHorizontal = Mathf.Clamp(ladderCameraHorizontal + inputVector.x, -horizontalClamp, horizontalClamp);
                cameraUp = Mathf.Clamp(cameraUp - inputVector.y, maxVerticalClamp, minVerticalClamp);
                if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, ladderCameraHorizontal, 0f);
                return;
            }
            (thisPlayerBody != null ? thisPlayerBody : transform).Rotate(0f, inputVector.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - inputVector.y, -80f, 60f);
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LateUpdate() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Jump_performed() { isJumping = true; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Crouch_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ClickHoldInteraction() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Interact_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PerformEmote() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Discard_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ActivateItem_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ScrollMouse_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UseUtilitySlot_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ActivateItem_canceled() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ItemSecondaryUse_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ItemTertiaryUse_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InspectItem_performed() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void QEItemInteract_performed() { }
        /// <summary>
        /// Makes no body in this stub; KillPlayer builds its own instead.
        /// </summary>
        public void SpawnDeadBody(int deathAnimation = 0) { }
        public void ResetFallGravity() { fallValue = 0f; }
        public void BreakLegsSFXClientRpc() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PlayFootstepSound() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PlayHitGroundAudio(bool hitHard) { }
        /// <summary>The player lets go of the item: it falls to its floor position.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetObjectAsNoLongerHeld(GrabbableObject dropObject) { if (dropObject != null) { dropObject.isHeld = false; dropObject.playerHeldBy = null; } }
    }
}

public class PlayerVoiceIngameSettings : MonoBehaviour { public AudioSource voiceAudio; }

public class PlayerActions
{
    public MovementActions Movement = new MovementActions();
    public class MovementActions { public UnityEngine.InputSystem.InputAction Look = new UnityEngine.InputSystem.InputAction(); }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public bool deactivated;
    public bool isInShip;
    public Rigidbody[] bodyParts = Array.Empty<Rigidbody>();
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool canBeGrabbedBackByPlayers = true;
    public GrabbableObject grabBodyObject;
    public void DeactivateBody(bool setActive) { deactivated = !setActive; gameObject.SetActive(setActive); }
    /// <summary>A body held by one limb follows what the limb is attached to.</summary>
    private void LateUpdate()
    {
        if (attachedTo != null && attachedLimb != null) transform.position += attachedTo.position - attachedLimb.transform.position;
    }
    public void MakeCorpseBloody() { }
    /// <summary>
    /// In this stub the limbs' rigidbodies are left as they are; the game sets them kinematic.
    /// </summary>
    public void SetBodyPartsKinematic(bool kinematic = true) { }
}
