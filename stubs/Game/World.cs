// Stand-in for the game's round and world singletons (StartOfRound, RoundManager,
// GameNetworkManager, TimeOfDay, HUDManager, SoundManager, Terminal, SelectableLevel): a round
// has players, a level, outside and inside AI nodes, and spawns enemies from the level's lists.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public bool planetHasTime = true;
    public string riskLevel;
    public string LevelDescription;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount = 8;
    public int maxOutsideEnemyPowerCount = 8;
    public int maxDaytimeEnemyPowerCount = 8;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class StartOfRound : NetworkBehaviour
{
    public UnityEngine.Events.UnityEvent<PlayerControllerB> playerTeleportedEvent = new UnityEngine.Events.UnityEvent<PlayerControllerB>();
    public Transform propsContainer;
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public GameObject[] allPlayerObjects = Array.Empty<GameObject>();
    public PlayerControllerB localPlayerController;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public int currentLevelID;
    public bool inShipPhase;
    public bool shipHasLanded = true;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public int livingPlayers;
    public int connectedPlayersAmount;
    public float fearLevel;
    public bool hangarDoorsClosed;
    /// <summary>Shuts or opens the hangar door and its animator.</summary>
    public void SetShipDoorsClosed(bool closed)
    {
        hangarDoorsClosed = closed;
        HangarShipDoor door = FindObjectOfType<HangarShipDoor>();
        if (door != null && door.shipDoorsAnimator != null) door.shipDoorsAnimator.SetBool("Closed", closed);
    }
    /// <summary>The door's power runs out: it opens and stays open.</summary>
    public void SetShipDoorsOverheatLocalClient()
    {
        HangarShipDoor door = FindObjectOfType<HangarShipDoor>();
        if (door != null) { door.doorPower = 0f; door.overheated = true; }
        SetShipDoorsClosed(false);
    }
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
    public int collidersAndRoomMask = LayerMask.GetMask("Colliders", "Room");
    public int walkableSurfacesMask = LayerMask.GetMask("Room", "Default");
    public int playersMask = LayerMask.GetMask("Player");
    public bool newGameIsLoading;
    public AudioListener audioListener;
    public FootstepSurface[] footstepSurfaces = Array.Empty<FootstepSurface>();
    public bool gotCurrentTerrainAlphamaps;
    public float[,,] currentTerrainAlphaMaps;
    public int collidersRoomDefaultAndFoliage = LayerMask.GetMask("Colliders", "Room", "Default", "Foliage");
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool isChallengeFile;
    public int randomMapSeed;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public ShipLights shipRoomLights;
    public Collider shipBounds;
    public Transform[] insideShipPositions = Array.Empty<Transform>();
    public Transform middleOfShipNode;
    public AudioSource speakerAudioSource;
    public Camera spectateCamera;
    public Camera activeCamera;
    public ManualCameraRenderer mapScreen;

    /// <summary>Whether the players in the ship are safe: no enemy stands inside it.</summary>
    public bool shipIsSafe = true;
    public void SetPlayerSafeInShip() => shipIsSafe = !RoundManager.Instance.SpawnedEnemies.Any(e => e != null && e.isInsidePlayerShip && !e.isEnemyDead);
    public Dissonance.DissonanceComms voiceChatModule;
    public bool localPlayerUsingController;
    public AllItemsList allItemsList;

    private void Awake() { Instance = this; }

    /// <summary>The session starts: the ship's scene is loaded.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Re-applies each player's voice settings; the stand-in has no voice chat to set.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects() { }

    /// <summary>The round is over: every dead player stands again for the next one.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB p in allPlayerScripts.Where(p => p != null && p.isPlayerDead))
        {
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
        }
        ReviveOrCountDead();
    }

    /// <summary>The session ends (back to the menu): the ship's scene is unloaded.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void OnDestroy() { }

    /// <summary>The ship has landed: the round's misc landing events run.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { shipHasLanded = true; }

    /// <summary>The ship takes off and the round ends.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; shipHasLanded = false; }

    internal void ReviveOrCountDead()
    {
        livingPlayers = allPlayerScripts.Count(p => p != null && !p.isPlayerDead && p.isPlayerControlled);
        allPlayersDead = livingPlayers == 0 && allPlayerScripts.Length > 0;
    }
}

[Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips = Array.Empty<AudioClip>();
}

/// <summary>The ship's map monitor: the screen it draws on and the slot of the screen's material it uses.</summary>
public class ManualCameraRenderer : NetworkBehaviour
{
    public MeshRenderer mesh;
    public int materialIndex;
}

/// <summary>The game's settings object: it holds the player's input actions, bound to the game's default keys.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
    public UnityEngine.InputSystem.PlayerInput playerInput;
    private void Awake()
    {
        Instance = this;
        var asset = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
        var move = new UnityEngine.InputSystem.InputAction("Move");
        move.AddCompositeBinding("2DVector", ("up", "<Keyboard>/w"), ("down", "<Keyboard>/s"), ("left", "<Keyboard>/a"), ("right", "<Keyboard>/d"));
        asset.actions.Add(move);
        asset.actions.Add(new UnityEngine.InputSystem.InputAction("Jump", "<Keyboard>/space"));
        asset.actions.Add(new UnityEngine.InputSystem.InputAction("Sprint", "<Keyboard>/leftShift"));
        asset.actions.Add(new UnityEngine.InputSystem.InputAction("Interact", "<Keyboard>/e"));
        asset.actions.Add(new UnityEngine.InputSystem.InputAction("Crouch", "<Keyboard>/leftControl"));
        playerInput = gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();
        playerInput.actions = asset;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public bool isHostingGame = true;
    public int gameVersionNum = 1;
    public string username = "Player";
    private void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public bool GotNavMeshPositionResult;
    public UnityEngine.Events.UnityEvent<bool> onPowerSwitch = new UnityEngine.Events.UnityEvent<bool>();
    public bool powerOffPermanently;
    public static RoundManager Instance { get; set; }
    /// <summary>The nav areas an enemy of this size may walk: the stand-in's nav mesh has one area, open to every size.</summary>
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside, int areaMask) => areaMask;
    /// <summary>The main entrance's position (id 0), on the outside or the inside, or its teleport point; zero when the round has none.</summary>
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        EntranceTeleport main = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance);
        if (main == null) return Vector3.zero;
        return getTeleportPosition && main.entrancePoint != null ? main.entrancePoint.position : main.transform.position;
    }
    public GameObject[] insideAINodes = Array.Empty<GameObject>();
    public GameObject[] outsideAINodes = Array.Empty<GameObject>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    public int currentDungeonType;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public bool dungeonFinishedGeneratingForAllPlayers = true;
    public bool dungeonCompletedGenerating = true;
    public float currentEnemyPower;
    public float currentEnemyPowerNoDeaths;
    public int currentInsideEnemyDiversityLevel;
    public float currentOutsideEnemyPower;
    public float currentDaytimeEnemyPower;
    public float currentWeedEnemyPower;
    public System.Random LevelRandom = new System.Random(0);
    public System.Random AnomalyRandom = new System.Random(0);
    public System.Random EnemySpawnRandom = new System.Random(0);
    public NavMeshHit navHit;
    public Vector3[] storedPathCorners = new Vector3[64];
    public MineshaftElevatorController currentMineshaftElevator;
    public GameObject mapPropsContainer;
    public EnemyVent[] allEnemyVents = Array.Empty<EnemyVent>();
    public StartOfRound playersManager;
    public int hourTimeBetweenEnemySpawnBatches = 2;
    public bool isSpawningEnemies;
    public bool bakedNavMesh = true;
    public float currentMaxInsidePower = 8f;
    public bool cannotSpawnMoreInsideEnemies;
    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();

    /// <summary>Collects the lights and light animators under objects tagged PoweredLight.</summary>
    public void RefreshLightsList()
    {
        allPoweredLights.Clear();
        allPoweredLightsAnimators.Clear();
        foreach (GameObject go in GameObject.FindGameObjectsWithTag("PoweredLight"))
        {
            allPoweredLightsAnimators.AddRange(go.GetComponentsInChildren<Animator>());
            allPoweredLights.AddRange(go.GetComponentsInChildren<Light>());
        }
    }

    private void Awake() { Instance = this; }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        if (GotNavMeshPositionResult) { navHit = navMeshHit; return navMeshHit.position; }
        return pos;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        Vector3 offset = UnityEngine.Random.insideUnitSphere * radius;
        offset.y = 0f;
        return GetNavMeshPosition(pos + offset, navHit);
    }

    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default, System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1f)
    {
        System.Random r = randomSeed ?? LevelRandom;
        Vector3 offset = new Vector3((float)(r.NextDouble() * 2 - 1) * radius, 0f, (float)(r.NextDouble() * 2 - 1) * radius);
        return GetNavMeshPosition(pos + offset, navHit);
    }

    public Vector3 GetRandomNavMeshPositionInRadiusSpherical(Vector3 pos, float radius = 10f, NavMeshHit navHit = default) => GetRandomNavMeshPositionInRadius(pos, radius, navHit);


    /// <summary>Starts the level: the ship lands, and the game is ready to spawn enemies.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        LevelRandom = new System.Random(randomSeed);
        EnemySpawnRandom = new System.Random(randomSeed + 40);
        AnomalyRandom = new System.Random(randomSeed + 5);
        if (StartOfRound.Instance != null) StartOfRound.Instance.currentLevel = newLevel;
    }

    /// <summary>Spawns an enemy as the game does: the prefab is instantiated and spawned on the network; the caller counts it.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // Without a type, the number picks it from the level's inside list.
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        if (enemyType == null || enemyType.enemyPrefab == null) return default;
        GameObject go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject no = go.GetComponentInChildren<NetworkObject>();
        no?.Spawn(true);
        EnemyAI ai = go.GetComponent<EnemyAI>();
        if (ai != null)
        {
            ai.enemyType = enemyType;
            if (!SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        }
        return no;
    }

    public void DespawnEnemyOnServer(NetworkObject enemyNetworkObject)
    {
        EnemyAI ai = enemyNetworkObject != null ? enemyNetworkObject.GetComponent<EnemyAI>() : null;
        if (ai != null) SpawnedEnemies.Remove(ai);
        enemyNetworkObject?.Despawn(true);
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (Vector3.Distance(enemy.transform.position, noisePosition) > noiseRange) continue;
            enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }

    public void FinishGeneratingLevel() { dungeonCompletedGenerating = true; }

    /// <summary>The round's scene objects are unloaded early, before the ship has left.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly() { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update() { }

    /// <summary>Picks an enemy of the level's inside list by its weight and puts it in the vent, due at spawnTime.</summary>
    public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
    {
        List<SpawnableEnemyWithRarity> list = currentLevel != null ? currentLevel.Enemies.Where(e => e.enemyType != null && e.rarity > 0).ToList() : new List<SpawnableEnemyWithRarity>();
        if (vent == null || list.Count == 0) return false;
        // The pick weighs rarity alone, with no per-type count limit or power cap checked, whereas
        // the game also skips enemies that have reached their maximum count or would pass the
        // inside power limit.
        int roll = EnemySpawnRandom.Next(list.Sum(e => e.rarity));
        int index = 0;
        while (roll >= list[index].rarity) roll -= list[index++].rarity;
        vent.enemyType = list[index].enemyType;
        vent.enemyTypeIndex = currentLevel.Enemies.IndexOf(list[index]);
        vent.spawnTime = spawnTime;
        vent.occupied = true;
        currentEnemyPower += (int)vent.enemyType.PowerLevel;
        vent.SyncVentSpawnTimeClientRpc((int)spawnTime, vent.enemyTypeIndex);
        return true;
    }

    /// <summary>The enemy waiting in the vent comes out at the vent's floor node.</summary>
    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        Vector3 at = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
        SpawnEnemyGameObject(at, vent.transform.eulerAngles.y, vent.enemyTypeIndex, vent.enemyType);
        vent.occupied = false;
    }
}

public class Anomaly : NetworkBehaviour { }

public class ShipLights : NetworkBehaviour { public bool areLightsOn = true; }

public enum DayMode { Dawn, Noon, Sundown, Midnight }

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public float normalizedTimeOfDay;
    public DayMode dayMode;
    public float currentDayTime;
    public float totalTime = 900f;
    public int hour;
    public int numberOfHours = 18;
    public bool currentDayTimeStarted = true;
    public float globalTimeSpeedMultiplier = 1f;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public SelectableLevel currentLevel;
    public int daysUntilDeadline = 3;
    public bool insideLighting;
    private void Awake() { Instance = this; }
    /// <summary>The quarter of the day a normalised time falls in, as Update sets dayMode.</summary>
    public DayMode GetDayPhase(float time) => (DayMode)Mathf.Clamp((int)(time * 4f), 0, 3);
    private void Update()
    {
        if (!currentDayTimeStarted) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        normalizedTimeOfDay = currentDayTime / totalTime;
        hour = (int)(normalizedTimeOfDay * numberOfHours);
        dayMode = (DayMode)Mathf.Min(3, (int)(normalizedTimeOfDay * 4f));
    }
}

public class HUDManager : NetworkBehaviour
{
    public AudioLowPassFilter audioListenerLowPass;
    private bool hudHidden;
    /// <summary>
    /// Only a private flag is stored here and nothing on screen is hidden, unlike the game, which
    /// fades its HUD out.
    /// </summary>
    public void HideHUD(bool hide) => hudHidden = hide;
    /// <summary>The listener's filter is open while the player is not under water (the stand-in has no water).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UnderwaterScreenFilters() { if (audioListenerLowPass != null) audioListenerLowPass.cutoffFrequency = 20000f; }
    /// <summary>Each frame the HUD applies its screen and listener filters.</summary>
    private void Update() => UnderwaterScreenFilters();
    public static HUDManager Instance { get; set; }
    public List<string> displayedTips = new List<string>();
    public AudioSource UIAudio;
    public UnityEngine.UI.RawImage playerScreenTexture;
    public float holdFillAmount;
    public UnityEngine.Rendering.Volume playerGraphicsVolume, drunknessFilter, poisonFilter, insanityScreenFilter, flashbangScreenFilter, CadaverBloomFilter, underwaterScreenFilter;
    private void Awake() { Instance = this; }
    /// <summary>
    /// Only the header and body, joined by a colon, are added to displayedTips, and isWarning,
    /// useSave and prefsKey are ignored; the game's HUD shows the tip on screen instead.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => displayedTips.Add($"{headerText}: {bodyText}");
    /// <summary>
    /// Empty in this stub, so no shake happens, unlike the game's HUD, which shakes the player's
    /// camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }
    /// <summary>
    /// Empty in this stub, so the health display never changes, unlike the game, which updates it
    /// to the given health.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    /// <summary>
    /// The message goes only into the local displayedTips list and playerId is ignored, while the
    /// game sends the chat line to every client.
    /// </summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => displayedTips.Add(chatMessage);
    /// <summary>The control tips shown at the screen's edge.</summary>
    public string[] controlTips = Array.Empty<string>();
    public void ClearControlTips() => controlTips = Array.Empty<string>();
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => controlTips = allLines ?? Array.Empty<string>();
}

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class SoundManager : NetworkBehaviour
{
    public float[] playerVoicePitchTargets = new float[4] { 1f, 1f, 1f, 1f };
    public static SoundManager Instance { get; set; }
    public AudioSource highAction1;
    public AudioSource highAction2;
    public AudioSource tempAudio1;
    public UnityEngine.Audio.AudioMixerGroup[] playerVoiceMixers = Array.Empty<UnityEngine.Audio.AudioMixerGroup>();
    public UnityEngine.Audio.AudioMixer diageticMixer;
    private void Awake() { Instance = this; }
    /// <summary>
    /// Empty here, so no clip plays on any client, unlike the game, which plays the indexed clip at
    /// that position for everyone.
    /// </summary>
    public void PlayAudio1AtPositionForAllClients(Vector3 audioPosition, int clipIndex) { }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public string terminalEvent;
    public bool clearPreviousText;
    public bool acceptAnything;
    public int creatureFileID = -1;
    public string creatureName;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public CompatibleNoun[] terminalOptions = Array.Empty<CompatibleNoun>();
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = Array.Empty<CompatibleNoun>();
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

[Serializable]
public class TerminalNodesList
{
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public TerminalKeyword[] allKeywords = Array.Empty<TerminalKeyword>();
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes = new TerminalNodesList();
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public List<int> scannedEnemyIDs = new List<int>();
    public List<int> newlyScannedEnemyIDs = new List<int>();
    public bool terminalInUse;
}
