// Stand-in for the game's world props and items (ScanNodeProperties, DoorLock,
// AnimatedObjectTrigger, MineshaftElevatorController, InteractTrigger, OccludeAudio,
// WalkieTalkie, GrabbableObject, Item, EnemyVent) and the dungeon generator (DunGen).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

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
    public AudioSource doorLockSFX;
    public AudioClip unlockSFX;
    public void UnlockDoor() { isLocked = false; }
    public void UnlockDoorSyncWithServer() => UnlockDoor();
    public void LockDoor(float timeToLockPick = 30f) { isLocked = true; }
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) { isDoorOpened = !isDoorOpened; SyncAnimatedTrigger(isDoorOpened); }
    public void OpenDoorAsEnemy() { isDoorOpened = true; SyncAnimatedTrigger(true); }
    public void OpenDoorAsEnemyServerRpc() => OpenDoorAsEnemy();
    public void SetDoorAsOpen(bool isOpen) { isDoorOpened = isOpen; SyncAnimatedTrigger(isOpen); }
    private void SyncAnimatedTrigger(bool open) { AnimatedObjectTrigger t = GetComponent<AnimatedObjectTrigger>(); if (t != null) t.boolValue = open; }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public bool boolValue;
    public bool isBool = true;
    public string animationString;
    public AudioSource thisAudioSource;
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { boolValue = !boolValue; triggerAnimator?.SetBool(animationString ?? "open", boolValue); }
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) { boolValue = setBoolFalse ? false : overrideBool || !boolValue; }
    public void SetBoolOnClientOnly(bool setTo) { boolValue = setTo; }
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
    public bool triggerOnce;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        onInteract.Invoke(playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null);
    }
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
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
    public bool isBeingUsed;
}

public class FlashlightItem : GrabbableObject
{
    public bool isBeingUsed;
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
}

public class Item : ScriptableObject
{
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
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isHeldByEnemy;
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
    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void EquipItem() { }
    public virtual void DiscardItem() { playerHeldBy = null; isHeld = false; }
    public virtual void GrabItem() { }
    public virtual void GrabItemFromEnemy(EnemyAI enemy) { isHeldByEnemy = true; }
    public virtual void DiscardItemFromEnemy() { isHeldByEnemy = false; }
    public virtual void OnHitGround() { }
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    public void EnablePhysics(bool enable) { }
    public void FallToGround(bool randomizePosition = false, bool laidOut = false, Vector3 customFallPosition = default) { targetFloorPosition = transform.position; hasHitGround = true; }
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
        public IEnumerable<Tile> AllTiles => GetComponentsInChildren<Tile>();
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
