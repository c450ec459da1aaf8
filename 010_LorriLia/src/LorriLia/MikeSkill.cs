using System;
using GameNetcodeStuff;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LorriLia
{
    /// <summary>
    /// The Mike Skill's server behaviour: the crawl legs with their clear
    /// timing, the wind up to the lunge, and the lunge itself as an engine
    /// dash (wall hit or the far end lands it, a touched player is caught).
    /// A flashlight switched on at her during the lunge stuns her.
    /// </summary>
    internal sealed class MikeSkill : ToyZombieSkill
    {
        // Clips that only this skill drives: the crawl run and the lunge's
        // four phases.
        private const string DashStartClip = "dash_start";
        private const string DashLoopClip = "dash_loop";
        private const string DashLandClip = "dash_land";
        private const string DashStunClip = "dash_stun";
        private const string CrawlRunClip = "run2";

        private const string ScreamSound = "tz.mikescream";
        private const string StunSound = "tz.mikestun";

        private MikeState _phase;
        private float _phaseEndsAt;

        // The move speed captured when the wind up opens; it is zero through
        // the wind up and restored on the way out.
        private float _speedBeforeWindUp;

        // The player the wind up tracks, captured when it opens; the launch
        // reads this field, never a fresh Target.
        private PlayerControllerB _lungeTarget;

        // Set by a stun; cleared on reaching a destination.
        private bool _stunFleeing;

        // Pre-bound hooks (binding a method group at every launch re-allocates
        // three delegates per lunge).
        private Action<Vector3> _onWallHit;
        private Action<PlayerControllerB> _onPlayerHit;
        private Action _onEnded;

        private float _crawlClearAt = float.PositiveInfinity;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            _onWallHit = OnDashWallHit;
            _onPlayerHit = OnDashPlayerHit;
            _onEnded = OnDashEnded;
        }

        /// <summary>
        /// Clears the per-life fields but leaves the bound delegates set in Attach alone.
        /// </summary>
        public override void Reset()
        {
            _phase = MikeState.None;
            _phaseEndsAt = 0f;
            _speedBeforeWindUp = 0f;
            _lungeTarget = null;
            _stunFleeing = false;
            _crawlClearAt = float.PositiveInfinity;
        }

        public override void Detach()
        {
            _lungeTarget = null;
        }

        public override bool HostTick(float dt)
        {
            float now = Time.time;

            // The active phases own the whole tick and always return true, so no wind up can start
            // while one of them runs.
            switch (_phase)
            {
                case MikeState.WindUp:
                    if (now >= _phaseEndsAt)
                    {
                        StartLunge();
                    }
                    return true;
                case MikeState.Lunge:
                    StunIfLitDuringLunge();
                    return true;
                case MikeState.Land:
                    if (now >= _phaseEndsAt)
                    {
                        SetPhase(MikeState.Crawl);
                        // The chase resumes at the speed it had before the
                        // wind up
                        if (IsChaseState(Toy.State))
                        {
                            Toy.HostSetMoveSpeed(_speedBeforeWindUp);
                        }
                    }
                    return true;
                case MikeState.Stun:
                    if (now >= _phaseEndsAt)
                    {
                        EndStun();
                    }
                    return true;
            }

            // The crawl ends only once its clear time passes. A crawl still under way while
            // executing keeps its crawl phase, but the clear time is spent and is set again only
            // at the next arrival.
            if (_phase == MikeState.Crawl && now >= _crawlClearAt)
            {
                _crawlClearAt = float.PositiveInfinity;
                if (Toy.State != ToyState.Executing)
                {
                    SetPhase(MikeState.None);
                }
            }

            // Reached only in the None or Crawl phase. A wind up can begin from a crawl whose
            // clear time is still pending.
            return TryStartWindUp();
        }

        /// <summary>
        /// Turning runs every frame rather than every tick, so the turn stays smooth; 250 * dt is
        /// degrees, so 0.02 s allows 5 degrees.
        /// </summary>
        public override void HostFrame(float dt)
        {
            if (_phase != MikeState.WindUp)
            {
                return;
            }

            // Aim: the heading turns toward the live tracked target at a
            // clamped rate. A vanished target freezes the heading in place.
            if (!Toy.HostMayTarget(_lungeTarget))
            {
                // Clearing the target makes StartLunge fire along the heading already reached.
                _lungeTarget = null;
                return;
            }

            Transform t = Toy.transform;
            Vector3 direction = _lungeTarget.transform.position - t.position;
            direction.y = 0f;
            // A target right above or below her gives no horizontal direction, and LookRotation
            // would have none to face.
            if (direction.sqrMagnitude < 1e-6f)
            {
                return;
            }
            t.rotation = Quaternion.RotateTowards(t.rotation,
                Quaternion.LookRotation(direction), 250f * dt);
        }

        public override void OnReachedDestination()
        {
            _stunFleeing = false;
            if (_phase == MikeState.Crawl)
            {
                // The crawl clears three to seven seconds after each arrival.
                _crawlClearAt = Time.time + Random.Range(3, 8);
            }
        }

        public override bool IgnoresPlayer(PlayerControllerB player)
        {
            return player != null
                && MikeRules.IgnoresWhileStunFleeing(
                    _stunFleeing, Vector3.Distance(Toy.transform.position, player.transform.position));
        }

        public override ToyGait ChooseGait(ToyGait proposed, PlayerControllerB target)
        {
            // She runs while fleeing after a stun
            if (_stunFleeing)
            {
                return ToyGait.Run;
            }
            return proposed;
        }

        public override bool OwnHitRange(PlayerControllerB victim, out int min, out int max)
        {
            // Her own crawl striking range overrides the brain's single
            // range
            min = Plugin.ModConfig.MikeCrawlDamageMin.Value;
            max = Plugin.ModConfig.MikeCrawlDamageMax.Value;
            // min and max are always filled in; the return value alone decides whether they are
            // used.
            return MikeRules.IsCrawling(_phase);
        }

        public override bool MayCatch(PlayerControllerB victim)
        {
            // She cannot catch through the general path while aiming, lunging or stunned. In the
            // lunge, catches come only through OnDashPlayerHit.
            return _phase != MikeState.WindUp
                && _phase != MikeState.Lunge
                && _phase != MikeState.Stun;
        }

        public override bool OwnsMovement()
        {
            return MikeRules.OwnsMovement(_phase);
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            // A wind up, lunge or landing ends when she leaves the chase
            // states
            if (Toy.IsServer && MikeRules.IsLunging(_phase) && !IsChaseState(current))
            {
                CancelLunge();
            }
        }

        public override void OnCatchLanded(PlayerControllerB victim, bool execution)
        {
            if (execution && MikeRules.IsLunging(_phase))
            {
                CancelLunge();
            }
        }

        public override void OnDied()
        {
            // A running dash stops, and the light raised for the lunge drops
            bool wasDashing = _phase == MikeState.Lunge;
            bool wasLunging = MikeRules.IsLunging(_phase);
            SetPhase(MikeState.None);
            if (wasDashing)
            {
                Toy.HostStopDash();
            }
            if (wasLunging)
            {
                Toy.HostSetLight(false);
            }
            _stunFleeing = false;
            _crawlClearAt = float.PositiveInfinity;
        }

        public override float GaitSpeed(ToyGait gait, float proposed)
        {
            // While crawling, the run gait uses the crawl's own speed
            if (gait == ToyGait.Run && MikeRules.IsCrawling(_phase))
            {
                return MikeRules.CrawlRunSpeed;
            }
            return proposed;
        }

        public override string GaitClip(ToyGait gait, string proposed)
        {
            if (gait == ToyGait.Run && MikeRules.IsCrawling(_phase))
            {
                return CrawlRunClip;
            }
            return proposed;
        }

        public override float GaitClipSpeed(ToyGait gait, float proposed)
        {
            if (gait != ToyGait.Run)
            {
                return proposed;
            }
            // The run clip's rate depends on the phase
            return MikeRules.RunClipSpeedFor(_phase);
        }

        private bool TryStartWindUp()
        {
            PlayerControllerB target = Toy.Target;
            if (Toy.State != ToyState.Chasing || !Toy.HostMayTarget(target))
            {
                return false;
            }

            // Measures from the body's centre, so the line of sight and the 1.905 m headroom check
            // start at her height and not at the floor.
            Vector3 center = ToyCentre();
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            bool seen = !Physics.Linecast(center, target.gameplayCamera.transform.position,
                mask, QueryTriggerInteraction.Ignore);
            bool headroom = !Physics.Raycast(center, Vector3.up,
                1.905f, mask, QueryTriggerInteraction.Ignore);
            float distance = Vector3.Distance(Toy.transform.position, target.transform.position);
            ToyZombieConfig config = Plugin.ModConfig;
            bool mayLunge = MikeRules.MayLunge(config.MikeSkillEnabled.Value, _phase,
                seen, headroom, distance);
            if (!mayLunge)
            {
                return false;
            }
            int difficulty = config.MikeDifficulty.Value;

            // Captured only once every check has passed, so a refused lunge leaves the earlier
            // target alone.
            _lungeTarget = target;
            // A fresh lunge drops any pending crawl clear
            _crawlClearAt = float.PositiveInfinity;

            // Without an agent the stored speed is 0, and her move speed is later restored to 0.
            _speedBeforeWindUp = Toy.agent != null ? Toy.agent.speed : 0f;
            Toy.HostSetMoveSpeed(0f);
            SetPhase(MikeState.WindUp);
            // Her light shows through the wind up and the lunge; the landing
            // drops it
            Toy.HostSetLight(true);
            // The scream rides the wind up
            Toy.HostPlaySound(ScreamSound);
            Toy.HostPlayClip(DashStartClip, MikeRules.SkillClipSpeed(difficulty), 0.1f);
            _phaseEndsAt = Time.time + MikeRules.WindUpSeconds(difficulty);
            return true;
        }

        private void StartLunge()
        {
            Vector3 origin = Toy.transform.position;
            Vector3 toward = Toy.HostMayTarget(_lungeTarget)
                ? _lungeTarget.transform.position
                : origin + Toy.transform.forward * 47.625f;
            Vector3 direction = toward - origin;
            direction.y = 0f;
            float horizontal = direction.magnitude;
            float duration = MikeRules.LungeSeconds(horizontal, MikeRules.LungeSpeed);
            // A target standing straight above or below her gives zero horizontal distance;
            // dividing the direction by it would produce NaN.
            if (duration <= 0f)
            {
                // A lunge with no floor distance goes straight to the landing
                Land();
                return;
            }

            var launch = new ToyDash
            {
                Direction = direction / horizontal,
                Speed = MikeRules.LungeSpeed,
                TurnRate = 0f,
                SteerTarget = null,
                Duration = duration,
                WallHit = _onWallHit,
                PlayerHit = _onPlayerHit,
                Ended = _onEnded
            };
            // The wind up's zero must not starve a dash the movement tick
            // then skips
            Toy.HostSetMoveSpeed(_speedBeforeWindUp);
            // A refused dash still lands, so she never stays in the WindUp phase with a speed
            // already restored.
            if (!Toy.HostStartDash(in launch))
            {
                Land();
                return;
            }
            SetPhase(MikeState.Lunge);
            Toy.HostPlayClip(DashLoopClip, 1f, 0.1f);
        }

        private void StunIfLitDuringLunge()
        {
            // A flashlight switched on at her during the lunge knocks her down
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                ToyPlayerFacts facts = Toy.FactsFor(players[i]);
                // Stops at the first player found, so only one stun is raised per tick, credited
                // to the earliest player in the array.
                if (MikeRules.StunnedByFlashlight(
                        _phase, facts.SwitchedOnThisTick, facts.LookingAtToy))
                {
                    Stun(players[i]);
                    return;
                }
            }
        }

        private void OnDashWallHit(Vector3 point)
        {
            if (_phase == MikeState.Lunge)
            {
                Land();
            }
        }

        private void OnDashEnded()
        {
            if (_phase == MikeState.Lunge)
            {
                Land();
            }
        }

        private void OnDashPlayerHit(PlayerControllerB victim)
        {
            // A touched player is caught; when the lunge is still running
            // after the catch, it lands
            if (_phase != MikeState.Lunge
                || !Toy.HostTryCatch(victim, false, ToyCatchPath.Lunge))
            {
                return;
            }

            if (_phase == MikeState.Lunge)
            {
                Land();
                // The phase becomes Land before the dash is stopped, so the Ended callback fired
                // by the stop sees Land and does not land her twice.
                Toy.HostStopDash();
            }
        }

        private void Land()
        {
            // The speed stays at zero through the landing; HostTick restores the pre-wind-up speed
            // once it is over, but only in a chase state.
            Toy.HostSetMoveSpeed(0f);
            // Her light drops on the landing
            Toy.HostSetLight(false);
            SetPhase(MikeState.Land);
            Toy.HostPlayClip(DashLandClip, 1f, 0.1f);
            // A fixed landing of one third of a second.
            _phaseEndsAt = Time.time + 0.33333334f;
        }

        private void Stun(PlayerControllerB by)
        {
            SetPhase(MikeState.Stun);
            // Cleared only by the next arrival at a destination; it keeps her running and makes
            // her ignore nearby players until then.
            _stunFleeing = true;
            Toy.HostStopDash();
            Toy.HostSetLight(false);
            Toy.HostSetTarget(null, "stunned by a flashlight during the lunge");
            Toy.HostClearMarks();
            Toy.HostPlaySound(StunSound);
            int difficulty = Plugin.ModConfig.MikeDifficulty.Value;
            Toy.HostPlayClip(DashStunClip, MikeRules.SkillClipSpeed(difficulty), 0.1f);
            // The state is set before the speed is zeroed; a speed applied by the state change
            // would otherwise outlast the stun.
            Toy.HostSetState(ToyState.Stunned);
            Toy.HostSetMoveSpeed(0f);
            _phaseEndsAt = Time.time + MikeRules.StunSeconds(difficulty);
            Toy.RaiseStunned(by);
        }

        private void EndStun()
        {
            // After the stun she crawls, fleeing to a hiding spot, or roaming
            // when none is found
            SetPhase(MikeState.Crawl);
            // Something else may already have moved her out of Stunned, and that newer state is
            // kept.
            if (Toy.State != ToyState.Stunned || Toy.HostFleeToHidingSpot())
            {
                return;
            }
            Toy.HostSetState(ToyState.Roaming);
            ToyGait gait = Toy.HostGait(ToyGait.Walk, null);
            // The walk speed is set again because the stun left it at zero.
            Toy.HostSetMoveSpeed(Toy.HostGaitSpeed(gait, GaitBaseSpeed(gait)));
        }

        private float GaitBaseSpeed(ToyGait gait)
        {
            return gait == ToyGait.Run ? Row.RunSpeed : Row.WalkSpeed;
        }

        /// <summary>
        /// Ends a wind up, lunge or landing and hands her back to the crawl.
        /// </summary>
        private void CancelLunge()
        {
            // The lunge's own flow already restored the speed before the dash, so only the wind up
            // and the landing need it restored.
            bool unBolted = _phase == MikeState.WindUp || _phase == MikeState.Land;
            bool dashing = _phase == MikeState.Lunge;
            SetPhase(MikeState.Crawl);
            if (dashing)
            {
                Toy.HostStopDash();
            }
            Toy.HostSetLight(false);
            if (unBolted && IsChaseState(Toy.State))
            {
                Toy.HostSetMoveSpeed(_speedBeforeWindUp);
            }
        }

        private void SetPhase(MikeState phase)
        {
            _phase = phase;
            // The phase is sent as a byte, so MikeState has to stay within 0 to 255.
            Toy.HostSetSkillState((byte)phase);
        }

        private Vector3 ToyCentre()
        {
            // Her body's centre, not the root at her feet, so the headroom
            // check measures from her actual height
            ToyZombieVisual visual = Toy.Visual;
            BoxCollider box = visual != null ? visual.BodyBounds : null;
            return box != null ? box.transform.TransformPoint(box.center) : Toy.transform.position;
        }

        private static bool IsChaseState(ToyState state)
        {
            return state == ToyState.Roaming || state == ToyState.Investigating
                || state == ToyState.Chasing;
        }
    }
}
