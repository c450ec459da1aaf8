/*
 * Unity component on the enemy that runs the kill on the server and starts the victim hold on the
 * target's own client. Each Update, the server ticks BoiledOneKillHost with squared distance and
 * target state. Every client watches for the haunt entering Killing with the local player as
 * target and begins BoiledOneVictimHold once on that edge. BoiledOneKillHost times an ongoing kill
 * and ends it, or starts a proximity kill when close, waiting after a refusal.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace RalraTec;

[DisallowMultipleComponent]
internal sealed class BoiledOneKill : MonoBehaviour
{
    private readonly BoiledOneKillHost _host = new();
    private IBoiledOneHaunt _haunt;
    private EnemyAI _enemy;
    private bool _wasLocalKill;
    private BoiledOneVictimHold _hold;

    private void Start()
    {
        _haunt = GetComponent<IBoiledOneHaunt>();
        _enemy = GetComponent<EnemyAI>();
        // Disabling stops Update from running with a null haunt or enemy.
        if (_haunt == null || _enemy == null) enabled = false;
    }

    private void Update()
    {
        if (_enemy.IsServer && _enemy.IsSpawned) TickHost();
        bool local = _haunt.Phase == BoiledOnePhase.Killing && _haunt.IsLocalTarget;
        if (local && !_wasLocalKill) BeginLocalHold(_haunt.Target);
        // Rising-edge tracking, so Begin runs once per kill rather than every frame.
        _wasLocalKill = local;
    }

    private void TickHost()
    {
        PlayerControllerB target = _haunt.Target;
        bool targetLost = target == null || target.isPlayerDead || !target.isPlayerControlled
            || target.disconnectedMidGame;
        // Infinity when absent or targetless, so the proximity check can never pass.
        float distance = target != null && _haunt.IsPresent
            ? (transform.position - target.transform.position).sqrMagnitude
            : float.PositiveInfinity;
        bool targetInShip = _haunt.TargetInShip || (target != null && target.isInHangarShipRoom);
        _host.Tick(_haunt, distance, targetLost, targetInShip, Time.deltaTime);
    }

    private void BeginLocalHold(PlayerControllerB target)
    {
        var manager = GameNetworkManager.Instance;
        // Only the owning client of the local, living, controlled target starts the hold.
        if (target == null || manager == null || target != manager.localPlayerController
            || !target.IsOwner || target.isPlayerDead || !target.isPlayerControlled)
            return;
        // The hold component is looked up or added once and reused for later kills.
        if (_hold == null)
        {
            _hold = GetComponent<BoiledOneVictimHold>();
            if (_hold == null) _hold = gameObject.AddComponent<BoiledOneVictimHold>();
        }
        _hold.Begin(target, _haunt, _enemy.creatureAnimator);
    }
}

internal sealed class BoiledOneKillHost
{
    private PlayerControllerB _victim;
    private float _killSeconds;
    /// <summary>
    /// Starts at the retry value, so the first proximity check is not delayed.
    /// </summary>
    private float _secondsSinceRefusal = BoiledOneKillTimeline.ProximityRetrySeconds;

    internal void Tick(IBoiledOneHaunt haunt, float sqrDistanceMetres, bool targetLost,
        bool targetInShip, float deltaTime)
    {
        if (haunt.Phase == BoiledOnePhase.Killing)
        {
            PlayerControllerB current = haunt.Target;
            // A new victim restarts the clock at 0, so a kill's first tick adds no time.
            if (!ReferenceEquals(current, _victim)) { _victim = current; _killSeconds = 0f; }
            else _killSeconds += deltaTime;
            if (BoiledOneKillTimeline.HostEndsKill(_killSeconds, targetLost, targetInShip))
            {
                _victim = null;
                haunt.EndKill();
            }
            return;
        }
        // Clearing the victim outside Killing makes the next kill restart its clock.
        _victim = null;
        _secondsSinceRefusal += deltaTime;
        if (BoiledOneKillTimeline.ProximityKillDue(haunt.Phase, haunt.IsPresent,
            targetInShip, sqrDistanceMetres, _secondsSinceRefusal))
        {
            bool began = haunt.TryBeginKill(BoiledOneKillTrigger.Proximity);
            // A refusal restarts the 0.5 s wait before the next proximity attempt.
            if (!began) _secondsSinceRefusal = 0f;
        }
    }
}
