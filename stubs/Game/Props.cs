// Stand-in for the game's world props and items (ScanNodeProperties, DoorLock,
// AnimatedObjectTrigger, MineshaftElevatorController, InteractTrigger, OccludeAudio,
// WalkieTalkie, GrabbableObject, Item, EnemyVent) and the dungeon generator (DunGen).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Holds world props and items, mostly as plain fields with a little behaviour. Doors toggle an
/// open flag and copy it onto an AnimatedObjectTrigger. FallToGround gives a GrabbableObject a
/// floor target, and Update eases the item onto it. Explosions kill or damage players by distance,
/// and entrances check once a second for enemies nearby.
/// </summary>
public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 13;
    public int minRange = 1;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int scrapValue;
    public int creatureScanID = -1;
    public int nodeType;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isPickingLock;
    public bool isDoorOpened;
    public float enemyDoorMeter;
    public float maxTimeLeft = 60f;
    public InteractTrigger doorTrigger;
    public InteractTrigger doorTriggerB;
    public DoorLock twinDoor;
    /// <summary>An enemy standing in the door's trigger pushes it open after a second.</summary>
    private void OnTriggerStay(Collider other)
    {
        if (isLocked || isDoorOpened || other.GetComponent<EnemyAICollisionDetect>() == null) return;
        enemyDoorMeter += Time.deltaTime;
        if (enemyDoorMeter >= 1f) { enemyDoorMeter = 0f; OpenDoorAsEnemy(); }
    }
    /// <summary>A haunting swings an unlocked door.</summary>
    public void TryDoorHaunt() { if (!isLocked) SetDoorAsOpen(!isDoorOpened); }
    public AudioSource doorLockSFX;
    public AudioClip unlockSFX;
    /// <summary>
    /// Only the flag changes in this stub; no unlock sound plays.
    /// </summary>
    public void UnlockDoor() { isLocked = false; }
    public void UnlockDoorSyncWithServer() => UnlockDoor();
    /// <summary>
    /// In this stub timeToLockPick is ignored, while the game keeps it as the time left to pick the
    /// lock.
    /// </summary>
    public void LockDoor(float timeToLockPick = 30f) { isLocked = true; }
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) { isDoorOpened = !isDoorOpened; SyncAnimatedTrigger(isDoorOpened); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake() { }
    public void OpenDoorAsEnemy(bool setOpen = true) { isDoorOpened = setOpen; SyncAnimatedTrigger(setOpen); }
    public void OpenDoorAsEnemyServerRpc() => OpenDoorAsEnemy();
    public void CloseDoorNonPlayerServerRpc() => SetDoorAsOpen(false);
    public void SetDoorAsOpen(bool isOpen) { isDoorOpened = isOpen; SyncAnimatedTrigger(isOpen); }
    private void SyncAnimatedTrigger(bool open) { AnimatedObjectTrigger t = GetComponent<AnimatedObjectTrigger>(); if (t != null) t.boolValue = open; }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool triggerByChance;
    public Animator triggerAnimator;
    public bool boolValue;
    public bool isBool = true;
    public string animationString;
    public AudioSource thisAudioSource;
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { boolValue = !boolValue; triggerAnimator?.SetBool(animationString ?? "open", boolValue); }
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) { boolValue = setBoolFalse ? false : overrideBool || !boolValue; }
    public void SetBoolOnClientOnly(bool setTo) { boolValue = setTo; }
    public void UpdateAnimServerRpc(bool setBool) { boolValue = setBool; }
    public Animator triggerAnimatorB;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
}

/// <summary>The ship's hangar door: its power meter, the animator that opens and shuts it, and the point outside it.</summary>
public class HangarShipDoor : NetworkBehaviour
{
    public float doorPower = 1f;
    public bool overheated;
    public bool buttonsEnabled = true;
    public Animator shipDoorsAnimator;
    public Transform outsideDoorPoint;
    public Transform insideDoorPoint;
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public bool elevatorDoorOpen = true;
    public bool elevatorFinishedMoving = true;
    public bool elevatorIsAtBottom;
    public bool elevatorMovingDown;
    public Collider elevatorBounds;
    public Transform elevatorInsidePoint;
    public Transform elevatorTopPoint;
    public Transform elevatorBottomPoint;
}

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }
[Serializable] public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Interact";
    public string disabledHoverTip = string.Empty;
    public string holdTip = string.Empty;
    public bool interactable = true;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool isPlayingSpecialAnimation;
    public bool specialCharacterAnimation;
    public bool stopAnimationManually;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool isBeingHeldByPlayer;
    public bool triggerOnce;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public bool disableTriggerMesh = true;
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        onInteract.Invoke(playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null);
    }
    public void StopInteraction() { isBeingHeldByPlayer = false; }
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}

public class AudioReverbTrigger : MonoBehaviour { }

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public bool clientIsHoldingAndSpeakingIntoThis;
    /// <summary>
    /// Plays nothing in this stub, while the game repeats the clip through walkie-talkies in use.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>
    /// Fires nothing in this stub: no sound, and no damage to players or enemies as in the game.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    /// <summary>
    /// In this stub only players are hurt, judged by straight distance with no walls in the way.
    /// spawnExplosionEffect, physicsForce, overridePrefab and goThroughCar are ignored, while the
    /// game also hits enemies and can show the blast.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        if (StartOfRound.Instance == null) return;
        foreach (GameNetcodeStuff.PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead) continue;
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            if (d < killRange) p.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
    }
}

public class FlashlightItem : GrabbableObject
{
    public int flashlightInterferenceLevel;
    public static int globalFlashlightInterferenceLevel;
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public int flashlightTypeID;
    public bool usingPlayerHelmetLight;
    public void PocketFlashlightServerRpc(bool stillUsingFlashlight = false) { }
    /// <summary>The flashlight is switched: its bulb follows.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
        if (flashlightBulb != null) flashlightBulb.enabled = used;
    }
}

public class Shovel : GrabbableObject
{
    /// <summary>The hit goes to the server: sent, then executed in the same process.</summary>
    public void HitShovelServerRpc(int hitSurfaceID)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { HitShovelServerRpc(hitSurfaceID); } finally { __rpc_exec_stage = __RpcExecStage.None; }
        }
    }
}

public class StunGrenadeItem : GrabbableObject { }

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    public GameObject sparkParticle;
}

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

public class Item : ScriptableObject
{
    public AudioClip dropSFX;
    public float verticalOffset;
    public string itemName;
    public int itemId;
    public bool twoHanded;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public GameObject spawnPrefab;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public bool holdButtonUse;
}

public class GrabbableObject : NetworkBehaviour
{
    public int floorYRot = -1;
    public bool heldByPlayerOnServer;
    public bool itemUsedUp;
    public Vector3 originalScale;
    public Collider[] propColliders = Array.Empty<Collider>();
    public bool reachedFloorTarget = true;
    public Item itemProperties;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isBeingUsed;
    public bool isPocketed;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool hasHitGround;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public int scrapValue;
    public bool scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public float fallTime;
    public Battery insertedBattery = new Battery(false, 1f);
    /// <summary>The item records its own scale, as it is before any holder changes it.</summary>
    public virtual void Start() { originalScale = transform.localScale; }
    /// <summary>A dropped item falls from its start onto its floor target (parent space when parented), then rests there.</summary>
    public virtual void Update()
    {
        if (reachedFloorTarget || isHeld || isHeldByEnemy || parentObject != null) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime < 1f) return;
        reachedFloorTarget = true;
        hasHitGround = true;
        OnHitGround();
    }
    public virtual void LateUpdate() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public void UseItemOnClient(bool buttonDown = true) { isBeingUsed = buttonDown; ItemActivate(buttonDown, buttonDown); }
    public virtual void EquipItem() { }
    public virtual void DiscardItem() { playerHeldBy = null; isHeld = false; }
    public virtual void GrabItem() { }
    public virtual void GrabItemFromEnemy(EnemyAI enemy) { isHeldByEnemy = true; }
    public virtual void DiscardItemFromEnemy() { isHeldByEnemy = false; }
    public virtual void OnHitGround() { }
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    /// <summary>
    /// In this stub the item's colliders are left untouched, while the game switches them on or
    /// off.
    /// </summary>
    public void EnablePhysics(bool enable) { }
    /// <summary>The item drops from where it is onto the level's floor below it, if there is one.</summary>
    public void FallToGround(bool randomizePosition = false, bool laidOut = false, Vector3 customFallPosition = default)
    {
        Vector3 floor = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 80f, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? hit.point : transform.position;
        startFallingPosition = transform.localPosition;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
        fallTime = 0f;
        reachedFloorTarget = false;
    }
    /// <summary>Shows or hides the item's renderers.</summary>
    public void EnableItemMeshes(bool enable) { foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = enable; }
    /// <summary>Shows the item's own control tips; the stand-in item has none.</summary>
    public void SetControlTipsForItem() { }
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public Transform floorNode;
    public EnemyType enemyType;
    public float spawnTime;
    public int enemyTypeIndex;
    public bool isPlayingAudio;
    public AudioSource ventAudio;

    /// <summary>Every machine learns the vent's spawn time and enemy; the vent starts its crawling sound.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SyncVentSpawnTimeClientRpc(int time, int enemyIndex)
    {
        // In this stub the vent's audio source is not played; only isPlayingAudio is set.
        spawnTime = time;
        enemyTypeIndex = enemyIndex;
        isPlayingAudio = true;
    }
}

/// <summary>A door of the facility: every second it notes whether a living enemy is near its entrance point.</summary>
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public bool enemyNearLastCheck;
    private float checkForEnemiesInterval;

    private void Update()
    {
        checkForEnemiesInterval -= Time.deltaTime;
        if (checkForEnemiesInterval > 0f || RoundManager.Instance == null) return;
        checkForEnemiesInterval = 1f;
        Vector3 at = entrancePoint != null ? entrancePoint.position : transform.position;
        bool near = false;
        foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, at) < 7.7f) near = true;
        }
        enemyNearLastCheck = near;
    }
}

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public Transform Root;
    }

    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
        public Dungeon CurrentDungeon;
        public Transform Root;
        public int Seed;
        public bool ShouldRandomizeSeed;
        public GenerationStatus Status = GenerationStatus.Complete;
    }

    public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, BranchPruning, InstantiatingTiles, PostProcessing, Complete, Failed }

    public class Dungeon : MonoBehaviour
    {
        /// <summary>
        /// In this stub the active child Tile components are gathered afresh on every read, while
        /// DunGen returns the tiles its generator placed.
        /// </summary>
        public IReadOnlyList<Tile> AllTiles => GetComponentsInChildren<Tile>();
        public Bounds Bounds;
    }

    public class Tile : MonoBehaviour
    {
        public Bounds Bounds;
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> AllDoorways = new List<Doorway>();
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile;
        public Doorway ConnectedDoorway;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
