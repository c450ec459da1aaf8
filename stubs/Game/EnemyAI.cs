// Stand-in for the game's enemy base class (EnemyAI): the members the parts call, doing what
// their names say in the plainest way. AI runs on the one host: DoAIInterval every
// AIIntervalTime, the agent walks to the destination, sight is judged by distance and view
// angle with nothing in between.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class EnemyBehaviourState
{
    public string name;
    public bool playOneShotSFX;
    public AudioClip SFXClip;
    public bool playOneShotVoice;
    public AudioClip VoiceClip;
    public bool boolValue;
    public string parameterString;
    public bool IsAnimTrigger;
}

public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }
public enum EnemySize { Tiny, Medium, Giant }
public enum EnemyWaterType { None, Any }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public float DiversityPowerLevel;
    public bool spawnFromWeeds;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool canSeeThroughFog;
    public bool destroyOnDeath;
    public bool spawningDisabled;
    public bool requireNestObjectsToSpawn;
    public NavSizeLimit SizeLimit;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public float normalizedTimeInDayToLeave = 1f;
    public bool disableAnimatorWhenFar;
    public float stunGameDifficultyMultiplier;
    public float loudnessMultiplier = 1f;
    public bool overrideVentSFX;
    public AudioClip hitBodySFX;
    public AudioClip hitEnemyVoiceSFX;
    public AudioClip deathSFX;
    public AudioClip stunSFX;
    public AudioClip[] audioClips = Array.Empty<AudioClip>();
    public AnimationCurve probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f));
    public AnimationCurve numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f));
    public bool useNumberSpawnedFalloff;
    public float spawnInGroupsOf = 1f;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public float timeToPlayAudio;
    public float pushPlayerForce;
    public float pushPlayerDistance;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public Transform eye;
    public NavMeshAgent agent;
    public int agentMask;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public EnemyBehaviourState[] enemyBehaviourStates = Array.Empty<EnemyBehaviourState>();
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool removedPowerLevel;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public bool daytimeEnemyLeaving;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float openDoorSpeedMultiplier = 1f;
    public float exitVentAnimationTime = 1f;
    public bool ventAnimationFinished = true;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public PlayerControllerB targetPlayer;
    public PlayerControllerB stunnedByPlayer;
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public int currentOwnershipOnThisClient = -1;
    public float postStunInvincibilityTimer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 serverPosition;
    public Vector3 serverRotation;
    public float addPlayerVelocityToDestination;
    public GameObject[] allAINodes = Array.Empty<GameObject>();
    public Transform targetNode;
    public Transform favoriteSpot;
    public AISearchRoutine currentSearch = new AISearchRoutine();
    public Coroutine searchCoroutine;
    public Coroutine chooseTargetNodeCoroutine;
    public NavMeshPath path1 = new NavMeshPath();
    public NetworkObject thisNetworkObject;
    public int thisEnemyIndex;
    public float timeSinceSpawn;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = Array.Empty<SkinnedMeshRenderer>();
    public MeshRenderer[] meshRenderers = Array.Empty<MeshRenderer>();
    public bool isClientCalculatingAI;
    public bool debugEnemyAI;
    public float mostOptimalDistance;
    public float pathDistance;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public int lastHitByID;
    public float timeSinceHittingLocalPlayer;
    public bool overrideSpawnPosition;
    public bool syncedPositionInPrevFrame;
    public float timeAtLastUsingEntrance;
    private float targetYRotation;
    private Vector3 tempVelocity;
    private float previousYRotation;
    private float updateDestinationInterval;
    public float setDestinationToPlayerInterval;
    private bool hasStarted;

    public virtual void Awake() { }

    public virtual void Start()
    {
        hasStarted = true;
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (creatureAnimator == null) creatureAnimator = GetComponentInChildren<Animator>();
        thisNetworkObject = GetComponentInChildren<NetworkObject>();
        serverPosition = transform.position;
        RoundManager rm = RoundManager.Instance;
        if (rm != null)
        {
            allAINodes = isOutside ? rm.outsideAINodes : rm.insideAINodes;
            if (!rm.SpawnedEnemies.Contains(this)) rm.SpawnedEnemies.Add(this);
        }
        if (enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[Mathf.Clamp(currentBehaviourStateIndex, 0, enemyBehaviourStates.Length - 1)];
        path1 = new NavMeshPath();
    }

    public virtual void Update()
    {
        if (enemyType != null && enemyType.isDaytimeEnemy && !daytimeEnemyLeaving) CheckTimeOfDayToLeave();
        if (stunNormalizedTimer >= 0f)
        {
            stunNormalizedTimer -= Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f);
        }
        else
        {
            stunnedByPlayer = null;
            if (postStunInvincibilityTimer >= 0f) postStunInvincibilityTimer -= Time.deltaTime * 5f;
        }
        if (isEnemyDead) return;
        timeSinceSpawn += Time.deltaTime;
        if (!ventAnimationFinished && timeSinceSpawn >= exitVentAnimationTime) ventAnimationFinished = true;
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            setDestinationToPlayerInterval -= Time.deltaTime;
            if (setDestinationToPlayerInterval <= 0f)
            {
                setDestinationToPlayerInterval = 0.25f;
                destination = targetPlayer.transform.position;
            }
        }
        if (moveTowardsDestination && agent != null && agent.isActiveAndEnabled) agent.SetDestination(destination);
        SyncPositionToClients();
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.isActiveAndEnabled) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public virtual void OnDestroy()
    {
        RoundManager.Instance?.SpawnedEnemies.Remove(this);
    }

    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    public virtual void ReachedNodeInSearch() { }
    public virtual void FinishedCurrentSearchRoutine() { }
    public virtual void DaytimeEnemyLeave() { daytimeEnemyLeaving = true; }
    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        foreach (SkinnedMeshRenderer r in skinnedMeshRenderers) if (r != null) r.enabled = enable;
        foreach (MeshRenderer r in meshRenderers) if (r != null) r.enabled = enable;
    }
    public virtual void ShipTeleportEnemy() { }
    public virtual void AnimationEventA() { }
    public virtual void AnimationEventB() { }
    public virtual void ReceiveLoudNoiseBlast(Vector3 position, float angle) { }
    public virtual void OnDrawGizmos() { }
    public virtual void UseItemOnEnemy(GrabbableObject item) { }

    private void CheckTimeOfDayToLeave()
    {
        TimeOfDay tod = TimeOfDay.Instance;
        // Leaves at a fixed 0.95 of the day; the game's version compares with
        // enemyType.normalizedTimeInDayToLeave instead.
        if (tod != null && tod.normalizedTimeOfDay > 0.95f) DaytimeEnemyLeave();
    }

    /// <summary>Moves the enemy to the other side of the facility's walls: its AI nodes follow.</summary>
    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        if (RoundManager.Instance != null) allAINodes = outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
    }

    /// <summary>
    /// Only records the position once it moves past updatePositionThreshold; nothing is sent to
    /// clients, unlike the game, which sends the new position by RPC.
    /// </summary>
    public void SyncPositionToClients()
    {
        if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold) serverPosition = transform.position;
    }

    /// <summary>
    /// The Rpc-named methods in this stub are plain local calls, not Netcode RPCs as in the game,
    /// so they run at once on the calling instance only.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);
    public void SwitchToBehaviourClientRpc(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length)
        {
            currentBehaviourState = enemyBehaviourStates[stateIndex];
            PlayAnimationOfCurrentState();
        }
    }

    public void PlayAnimationOfCurrentState()
    {
        if (creatureAnimator == null || currentBehaviourState == null || string.IsNullOrEmpty(currentBehaviourState.parameterString)) return;
        if (currentBehaviourState.IsAnimTrigger) creatureAnimator.SetTrigger(currentBehaviourState.parameterString);
        else creatureAnimator.SetBool(currentBehaviourState.parameterString, currentBehaviourState.boolValue);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            if (!NavMesh.CalculatePath(transform.position, position, agent != null ? agent.areaMask : -1, path1)) return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(position, RoundManager.Instance.navHit, -1f) : position;
        return true;
    }

    /// <summary>Points the destination at the target player, at most every 0.25 s.</summary>
    public void NavigateTowardsTargetPlayer()
    {
        if (targetPlayer == null) return;
        setDestinationToPlayerInterval -= Time.deltaTime;
        if (setDestinationToPlayerInterval > 0f) return;
        setDestinationToPlayerInterval = 0.25f;
        destination = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(targetPlayer.transform.position, RoundManager.Instance.navHit, 2.7f) : targetPlayer.transform.position;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => thisNetworkObject?.ChangeOwnership(newOwnerClientId);

    public void ChangeEnemyOwnerClientRpc(int clientId) => currentOwnershipOnThisClient = clientId;

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool ignoreEnemyAnimation = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        return ignoreEnemyAnimation || playerScript.inAnimationWithEnemy == null || playerScript.inAnimationWithEnemy == this;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || (!ventAnimationFinished) || (stunNormalizedTimer >= 0f) || (inKillAnimation == false && inSpecialAnimation)) return null;
        PlayerControllerB player = other != null ? other.gameObject.GetComponent<PlayerControllerB>() : null;
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    private Vector3 EyePosition => eye != null ? eye.position : transform.position + Vector3.up;
    private Vector3 EyeForward => eye != null ? eye.forward : transform.forward;

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Vector3 from = overrideEye != null ? overrideEye.position : EyePosition;
        Vector3 forward = overrideEye != null ? overrideEye.forward : EyeForward;
        float distance = Vector3.Distance(from, objectPosition);
        if (distance >= range) return false;
        if (proximityAwareness > 0f && distance < proximityAwareness) return true;
        return Vector3.Angle(forward, objectPosition - from) < width;
    }

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !PlayerIsTargetable(p)) continue;
            if (CheckLineOfSightForPosition(p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f, width, range, proximityAwareness)) return p;
        }
        return null;
    }

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        if (StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !PlayerIsTargetable(p)) continue;
            Vector3 pos = p.transform.position + Vector3.up * 1.6f;
            if (!CheckLineOfSightForPosition(pos, width, range, proximityAwareness)) continue;
            float d = Vector3.Distance(transform.position, pos);
            if (d < bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        if (StartOfRound.Instance == null) return null;
        var list = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && PlayerIsTargetable(p) && CheckLineOfSightForPosition(p.transform.position + Vector3.up * 1.6f, width, range, proximityCheck, eyeObject)).ToArray();
        return list.Length > 0 ? list : null;
    }

    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        PlayerControllerB previous = targetPlayer;
        float best = float.MaxValue;
        PlayerControllerB found = null;
        if (StartOfRound.Instance == null) return false;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !PlayerIsTargetable(p)) continue;
            if (requireLineOfSight && !CheckLineOfSightForPosition(p.transform.position + Vector3.up * 1.6f, viewWidth, 40)) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < best) { best = d; found = p; }
        }
        if (found == null) { targetPlayer = null; return false; }
        if (previous != null && previous != found && PlayerIsTargetable(previous) && Vector3.Distance(transform.position, previous.transform.position) - bufferDistance <= best) found = previous;
        targetPlayer = found;
        mostOptimalDistance = best;
        return true;
    }

    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB found = null;
        float best = float.MaxValue;
        if (StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !PlayerIsTargetable(p, cannotBeInShip)) continue;
            if (requireLineOfSight && !CheckLineOfSightForPosition(p.transform.position + Vector3.up * 1.6f, 45f, 60)) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < best) { best = d; found = p; }
        }
        mostOptimalDistance = best;
        return found;
    }

    /// <summary>
    /// avoidLineOfSight, doAsync and maxAsyncIterations are ignored and nodes are ranked by
    /// straight distance only; the game's version checks each node for a reachable path and, when
    /// asked, skips paths that players can see.
    /// </summary>
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, int maxDistance = -1)
    {
        var ordered = allAINodes.Where(n => n != null && (maxDistance < 0 || Vector3.Distance(pos, n.transform.position) <= maxDistance)).OrderByDescending(n => Vector3.Distance(pos, n.transform.position)).ToArray();
        if (ordered.Length == 0) return null;
        Transform t = ordered[Mathf.Clamp(offset, 0, ordered.Length - 1)].transform;
        mostOptimalDistance = Vector3.Distance(pos, t.position);
        return t;
    }

    /// <summary>
    /// avoidLineOfSight is ignored here too, and no path is checked.
    /// </summary>
    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0)
    {
        var ordered = allAINodes.Where(n => n != null).OrderBy(n => Vector3.Distance(pos, n.transform.position)).ToArray();
        if (ordered.Length == 0) return null;
        Transform t = ordered[Mathf.Clamp(offset, 0, ordered.Length - 1)].transform;
        mostOptimalDistance = Vector3.Distance(pos, t.position);
        return t;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch, true);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        currentSearch.unsearchedNodes = allAINodes.Where(n => n != null).ToList();
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(CurrentSearchCoroutine());
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        if (searchCoroutine != null) StopCoroutine(searchCoroutine);
        searchCoroutine = null;
        search.inProgress = false;
        search.waitingForTargetNode = false;
        if (clear)
        {
            search.unsearchedNodes = allAINodes.Where(n => n != null).ToList();
            search.timesFinishingSearch = 0;
            search.nodesEliminatedInCurrentSearch = 0;
            search.currentTargetNode = null;
            search.currentSearchStartPosition = transform.position;
            search.loopSearch = true;
        }
    }

    private IEnumerator CurrentSearchCoroutine()
    {
        yield return null;
        while (searchCoroutine != null && IsOwner && currentSearch.inProgress)
        {
            AISearchRoutine s = currentSearch;
            if (s.unsearchedNodes.Count == 0)
            {
                FinishedCurrentSearchRoutine();
                if (!s.loopSearch) { s.inProgress = false; searchCoroutine = null; yield break; }
                s.unsearchedNodes = allAINodes.Where(n => n != null).ToList();
                s.timesFinishingSearch++;
                s.nodesEliminatedInCurrentSearch = 0;
                yield return new WaitForSeconds(1f);
                continue;
            }
            s.waitingForTargetNode = true;
            // Takes the unsearched node nearest the start by straight distance and ignores
            // searchWidth, randomized and onlySearchNodesInLOS, which the game's search uses when
            // choosing nodes.
            GameObject next = s.unsearchedNodes
                .Where(n => n != null)
                .OrderBy(n => Vector3.Distance(s.currentSearchStartPosition, n.transform.position))
                .FirstOrDefault();
            s.waitingForTargetNode = false;
            if (next == null) { s.unsearchedNodes.Clear(); continue; }
            s.unsearchedNodes.Remove(next);
            s.currentTargetNode = next;
            SetDestinationToPosition(next.transform.position);
            s.nodesEliminatedInCurrentSearch++;
            float started = Time.time;
            while (searchCoroutine != null && Vector3.Distance(transform.position, next.transform.position) > s.searchPrecision && Time.time - started < 20f) yield return null;
            ReachedNodeInSearch();
            yield return null;
        }
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (setToStunned)
        {
            if (postStunInvincibilityTimer > 0f) return;
            stunNormalizedTimer = setToStunTime;
            postStunInvincibilityTimer = 0.5f;
            stunnedByPlayer = setStunnedByPlayer;
        }
        else
        {
            stunNormalizedTimer = 0f;
        }
    }

    public virtual void HitFromExplosion(float distance) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null && creatureSFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        => HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    /// <summary>
    /// A plain local call here as well; a playerWhoHit index out of range gives a null player.
    /// </summary>
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
        => HitEnemy(force, playerWhoHit >= 0 && StartOfRound.Instance != null && playerWhoHit < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[playerWhoHit] : null, playHitSFX, hitID);

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && !destroy) return;
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
        if (creatureAnimator != null) creatureAnimator.SetBool("Stunned", false);
        if (agent != null && agent.isActiveAndEnabled) agent.ResetPath();
        if (destroy)
        {
            if (thisNetworkObject != null && thisNetworkObject.IsSpawned) thisNetworkObject.Despawn(true);
            else Destroy(gameObject);
        }
    }

    public void KillEnemyOnOwnerClient(bool destroy = false)
    {
        KillEnemy(destroy || (enemyType != null && enemyType.destroyOnDeath));
    }

    public void KillEnemyServerRpc(bool destroy) => KillEnemy(destroy);
    public void KillEnemyClientRpc(bool destroy) => KillEnemy(destroy);

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        if (inSpecialAnimationWithPlayer != null)
        {
            inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
            inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
            inSpecialAnimationWithPlayer = null;
        }
        inSpecialAnimation = false;
    }

    public void LogEnemyError(string error) => Debug.LogError($"{name}: {error}");
}

public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public GameObject nextTargetNode;
    public bool waitingForTargetNode;
    public bool calculatingNodeInSearch;
    public bool choseTargetNode;
    public Vector3 currentSearchStartPosition;
    public bool loopSearch = true;
    public int timesFinishingSearch;
    public int nodesEliminatedInCurrentSearch;
    public bool inProgress;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
    public bool randomized;
    public bool onlySearchNodesInLOS;
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
    public bool onlyCollideWhenGrounded;
    public bool alwaysAllowHitting;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
        else if (canCollideWithEnemies && other.GetComponent<EnemyAICollisionDetect>() is EnemyAICollisionDetect e && e.mainScript != mainScript) mainScript.OnCollideWithEnemy(other, e.mainScript);
    }

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript == null || mainScript.isEnemyDead) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public interface INoiseListener
{
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0);
}

public enum ThreatType { Unknown, Player, ForestGiant, SpecialAnimalTechnically }

/// <summary>Something the game's own AIs can see as a threat.</summary>
public class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
}
/// <summary>
/// These enemies carry none of the game's behaviour here; each only inherits EnemyAI (SandSpiderAI
/// adds just its footstep clips).
/// </summary>
public class MouthDogAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { public AudioClip[] footstepSFX = Array.Empty<AudioClip>(); }

/// <summary>The game's Masked: it can take a dead player's look (suit, inside or outside) and stand in for them.</summary>
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer = true;
    public bool removedPowerLevel;
    public int currentSuit;
    /// <summary>
    /// Only stores the id; the game's SetSuit also swaps the suit material on the body.
    /// </summary>
    public void SetSuit(int suitID) => currentSuit = suitID;
    /// <summary>Shown while it may go without a player or mimics a dead one; hidden otherwise.</summary>
    public void SetVisibilityOfMaskedEnemy() => EnableEnemyMesh(allowSpawningWithoutPlayer || (mimickingPlayer != null && mimickingPlayer.isPlayerDead));
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}

public interface IVisibleThreat
{
    ThreatType type { get; }
    int GetThreatLevel(Vector3 seenByPosition);
    int GetInterestLevel();
    Transform GetThreatLookTransform();
    Transform GetThreatTransform();
    Vector3 GetThreatVelocity();
    float GetVisibility();
    int SendSpecialBehaviour(int id);
    GrabbableObject GetHeldObject();
    bool IsThreatDead();
}
