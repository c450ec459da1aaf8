/*
 * Drives the Lionmion through the phases Awake, Asleep and Waking on the host. While Awake,
 * HostTrySleep tries a sleep spot either once after a patrol wait or on throttled idle checks. A
 * spot must be a far, sampled, occluded and fully reachable navmesh point, and finding one
 * teleports the toy there and puts it to sleep. While Asleep, a check every 0.3 s lets nearby
 * players wake it, and gaining a target, damage or an alert wake it too. Waking lasts the wake
 * clip's difficulty-based length and then restores walking speed. The phase is synced through the
 * skill state, which IsShown reads.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia
{
    /// The Lionmion's skill: while it has nothing to do it moves to a far spot out of sight
    /// and sleeps there, unable to move or catch anyone; players nearby can wake it, as can
    /// gaining a target, taking damage or being alerted.
    internal sealed class LionmionSkill : ToyZombieSkill
    {
        private const string SleepClip = "sleep";
        private const string WakeClip = "sleep_end";

        private const string SleepSound = "tz.lionmionsleep";
        private const string WakeSound = "tz.lionmionwakeup";

        /// <summary>
        /// Reused for every reachability check; it is created in Attach.
        /// </summary>
        private NavMeshPath _path;
        private Phase _phase;
        /// <summary>
        /// PositiveInfinity means no patrol-triggered sleep attempt is scheduled.
        /// </summary>
        private float _patrolAttemptAt = float.PositiveInfinity;
        /// <summary>
        /// Shared throttle, set to 0.3 s after each check, for both the wake checks and the idle
        /// sleep checks.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Time at which the Waking phase ends.
        /// </summary>
        private float _wakeEnd;

        private enum Phase : byte { Awake, Asleep, Waking }

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            _path = new NavMeshPath();
        }

        public override void Reset()
        {
            _phase = Phase.Awake;
            ClearTimers();
        }

        /// <summary>
        /// Resets only the local fields and sends no skill state.
        /// </summary>
        public override void Detach()
        {
            _phase = Phase.Awake;
            ClearTimers();
        }

        public override bool HostTick(float dt)
        {
            float now = Time.time;
            switch (_phase)
            {
                // Asleep and Waking both return true on every tick until Waking's timer runs out.
                case Phase.Asleep:
                    if (now >= _nextCheck)
                    {
                        _nextCheck = now + 0.3f;
                        if (AnyPlayerWakes()) HostWake();
                    }
                    return true;
                case Phase.Waking:
                    if (now < _wakeEnd) return true;
                    // Becoming Awake restores speed, and this tick returns false.
                    HostSetPhase(Phase.Awake);
                    RestoreMovement();
                    return false;
            }
            return HostTrySleep(now);
        }

        /// <summary>
        /// Speed is zero in both Asleep and Waking.
        /// </summary>
        public override float GaitSpeed(ToyGait gait, float proposed) => _phase == Phase.Awake ? proposed : 0f;
        public override bool MayCatch(PlayerControllerB victim) => _phase == Phase.Awake;
        public override bool OwnsMovement() => LionmionRules.OwnsMovement((byte)_phase);
        /// <summary>
        /// Reads the synced skill byte rather than _phase, which only the host's methods update.
        /// </summary>
        public override bool IsShown() => LionmionRules.IsShown(Toy.SkillState);
        public override bool MayWhisper() => IsShown();

        /// <summary>
        /// All three events route to HostWake, which ignores them unless the Lionmion is Asleep.
        /// </summary>
        public override void OnTargetGained(PlayerControllerB player) => HostWake();
        public override void OnDamaged(int force, PlayerControllerB by) => HostWake();
        public override void OnAlerted(PlayerControllerB player, float seconds) => HostWake();

        public override void OnReachedDestination()
        {
            // Schedules at most one attempt at a time, and only while Awake, roaming and without a
            // target; the wait comes from a random value passed to PatrolWaitSeconds.
            if (_phase != Phase.Awake || !float.IsPositiveInfinity(_patrolAttemptAt))
                return;
            if (Toy.State == ToyState.Roaming && Toy.Target == null)
                _patrolAttemptAt = Time.time + SkillsCRules.PatrolWaitSeconds(Random.value);
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            // On the server's death transition, any sleep loop sound is stopped and the phase is
            // forced back to Awake.
            if (current != ToyState.Dead || !Toy.IsServer) return;
            if (_phase != Phase.Awake) Toy.HostSetLoopSound(null);
            HostSetPhase(Phase.Awake);
            ClearTimers();
        }

        private bool HostTrySleep(float now)
        {
            ToyState state = Toy.State;
            if (now >= _patrolAttemptAt)
            {
                // The scheduled attempt is consumed whether or not a spot is found.
                _patrolAttemptAt = float.PositiveInfinity;
                if (state == ToyState.Roaming
                    && Toy.Target == null
                    && HostTrySleepSpot())
                    return true;
            }
            // The idle path asks MaySleepIdle at most every 0.3 s, using movement, target and
            // nearest-player distance.
            if (now < _nextCheck) return false;
            _nextCheck = now + 0.3f;
            return state == ToyState.Roaming
                && LionmionRules.MaySleepIdle(IsMoving(), Toy.Target != null, state == ToyState.Executing, NearestPlayerUnits())
                && HostTrySleepSpot();
        }

        private bool HostTrySleepSpot()
        {
            RoundManager round = RoundManager.Instance;
            StartOfRound start = StartOfRound.Instance;
            NavMeshAgent agent = Toy.agent;
            // CalculatePath needs an active agent that stands on the navmesh, so the attempt bails
            // out before any query otherwise.
            if (round == null || start == null || agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
                return false;

            Vector3 here = Toy.transform.position;
            // Only one random candidate is tried per attempt; a failure just waits for the next
            // check.
            Vector3 candidate = round.GetRandomNavMeshPositionInRadius(here, ToyUnits.Metres(2500f));
            if (!LionmionRules.SpotFarEnough((candidate - here).sqrMagnitude)) return false;
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 0.5f, NavMesh.AllAreas))
                return false;
            // The spot must be blocked from view between here and there.
            Vector3 eye = here + Vector3.up * SkillsCRules.BodyMetres(36f);
            Vector3 floor = candidate + Vector3.up * SkillsCRules.BodyMetres(45f);
            // Linecast returns true when a collider lies between the two points, which is the
            // required occluded case.
            if (!Physics.Linecast(eye, floor, start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return false;
            // A partial or invalid path rejects the spot, so the Lionmion never sleeps somewhere
            // it could not walk to.
            if (!agent.CalculatePath(candidate, _path) || _path.status != NavMeshPathStatus.PathComplete)
                return false;

            Toy.HostTeleport(candidate, Toy.transform.eulerAngles.y);
            HostSleep();
            return true;
        }

        private void HostSleep()
        {
            HostSetPhase(Phase.Asleep);
            // The first wake check is delayed by 0.3 s, and any pending patrol attempt is
            // cancelled.
            _nextCheck = Time.time + 0.3f;
            _patrolAttemptAt = float.PositiveInfinity;
            Toy.HostPlayClip(SleepClip, 1f, 0.1f);
            Toy.HostSetBodygroup(Row.EyesBodygroup, 1);
            Toy.HostSetLoopSound(SleepSound);
            Toy.HostSetMoveSpeed(0f);
        }

        private void HostWake()
        {
            // Only an Asleep, living Lionmion wakes, so repeated triggers during Waking do
            // nothing.
            if (_phase != Phase.Asleep || Toy.IsDead) return;
            int difficulty = Difficulty;
            HostSetPhase(Phase.Waking);
            // Both the wake duration and the clip's playback rate come from the difficulty
            // setting.
            _wakeEnd = Time.time + LionmionRules.WakeClipSeconds(difficulty);
            Toy.HostSetBodygroup(Row.EyesBodygroup, 0);
            Toy.HostRestartBreath();
            Toy.HostPlaySound(WakeSound);
            Toy.HostPlayClip(WakeClip, SkillsCRules.SlowRate(difficulty), 0.1f);
        }

        private void HostSetPhase(Phase phase)
        {
            // Skips the network update when the phase is unchanged.
            if (_phase == phase) return;
            _phase = phase;
            Toy.HostSetSkillState((byte)phase);
        }

        private void RestoreMovement()
        {
            ToyState state = Toy.State;
            // Walking speed is restored only in the states where the toy moves.
            if (state == ToyState.Roaming
                || state == ToyState.Investigating
                || state == ToyState.Chasing
                || state == ToyState.Fleeing)
                Toy.HostSetMoveSpeed(Toy.HostGaitSpeed(ToyGait.Walk, Row.WalkSpeed));
        }

        private void ClearTimers()
        {
            _nextCheck = 0;
            _wakeEnd = 0;
            _patrolAttemptAt = float.PositiveInfinity;
        }

        /// <summary>
        /// Returns true at the first targetable player whose distance, speed and flashlight satisfy
        /// LionmionRules.Wakes, with values converted to the rules' units.
        /// </summary>
        private bool AnyPlayerWakes()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null) return false;
            int difficulty = Difficulty;
            Vector3 position = Toy.transform.position;
            PlayerControllerB[] players = start.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!Toy.HostMayTarget(player)) continue;
                ToyPlayerFacts facts = Toy.FactsFor(player);
                float distance = SkillsCRules.Units(Vector3.Distance(position, player.transform.position));
                float speed = SkillsCRules.UnitsPerSecond(facts.Speed);
                if (LionmionRules.Wakes(distance, speed, difficulty, facts.FlashlightOn)) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the minimum squared distance and one square root at the end; gives infinity when
        /// no player is targetable.
        /// </summary>
        private float NearestPlayerUnits()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null) return float.PositiveInfinity;
            Vector3 position = Toy.transform.position;
            float nearest = float.PositiveInfinity;
            PlayerControllerB[] players = start.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                if (!Toy.HostMayTarget(players[i])) continue;
                nearest = Mathf.Min(nearest, (players[i].transform.position - position).sqrMagnitude);
            }
            return SkillsCRules.Units(Mathf.Sqrt(nearest));
        }

        private bool IsMoving()
        {
            NavMeshAgent agent = Toy.agent;
            return agent != null && SkillsCRules.IsMoving(agent.velocity.sqrMagnitude);
        }

        private static int Difficulty => Plugin.ModConfig.LionmionDifficulty.Value;
    }
}
