using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    /// Mosci's dash and stun cycle. Host-driven on the host's clock; clients only see the
    /// skill state byte and the sounds the host plays.
    internal sealed class MosciSkill : ToyZombieSkill
    {
        private const string DashClip = "dash";
        private const string StunClip = "stun";
        private const string DashSound = "tz.moscidash";
        private const string StunSound = "tz.moscistun";
        private const float StunSeconds = 1.3333334f;

        private MosciState _phase;
        private float _phaseEndsAt;
        private float _speedBeforeStun;
        private bool _breathOwed;

        // Cached delegates: a method group conversion per dash would allocate each time.
        private System.Action<UnityEngine.Vector3> _onWallHit;
        private System.Action<PlayerControllerB> _onPlayerHit;
        private System.Action _onEnded;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            _onWallHit = OnDashWallHit;
            _onPlayerHit = OnDashPlayerHit;
            _onEnded = OnDashEnded;
        }

        public override void Reset()
        {
            _phase = MosciState.None;
            _phaseEndsAt = 0f;
            _speedBeforeStun = 0f;
            _breathOwed = false;
        }

        // Host: dash start and stun expiry. Returns true while the skill owns the toy.
        public override bool HostTick(float dt)
        {
            switch (_phase)
            {
                case MosciState.Dash:
                    // While a dash runs, the dash drive moves the toy and nothing else gets a
                    // turn.
                    return true;
                case MosciState.Stun:
                    if (Time.time >= _phaseEndsAt)
                    {
                        SetPhase(MosciState.None);
                        // Breath is handed back in HostFrame once the phase is None, not here
                        // inside the tick.
                        _breathOwed = true;
                        // The speed from before the stun comes back only in a chase state.
                        if (IsChaseState(Toy.State))
                        {
                            // Outside a chase state the speed saved before the stun is not
                            // restored.
                            Toy.HostSetMoveSpeed(_speedBeforeStun);
                        }
                        return false;
                    }
                    return true;
                default:
                    // Returns true only when a dash actually started, so the toy's own tick is
                    // skipped that turn.
                    return TryStartDash();
            }
        }

        // Host: hand the toy's own breath back once control returns after stun or dash end.
        public override void HostFrame(float dt)
        {
            if (_breathOwed && _phase == MosciState.None)
            {
                _breathOwed = false;
                Toy.HostHandBackBreath(DashSound);
            }
        }

        public override float DamageMultiplier(PlayerControllerB victim)
        {
            return MosciRules.DamageMultiplier(_phase);
        }

        // Catches only outside a dash or a stun.
        public override bool MayCatch(PlayerControllerB victim)
        {
            return _phase == MosciState.None;
        }

        public override bool OwnsMovement()
        {
            return MosciRules.OwnsMovement(_phase);
        }

        // Host: leaving the chase states ends a running dash or stun.
        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            // Chase states here are idle, investigating and chasing; a dash or stun survives
            // moving between them.
            if (!Toy.IsServer || IsChaseState(current))
            {
                return;
            }
            if (_phase == MosciState.Dash)
            {
                EndDash();
            }
            else if (_phase == MosciState.Stun)
            {
                SetPhase(MosciState.None);
                _breathOwed = true;
            }
        }

        public override void OnDied()
        {
            if (_phase == MosciState.Dash)
            {
                EndDash();
            }
            // Runs even when no dash was running, so a stun also ends on death; no breath is owed
            // on death.
            SetPhase(MosciState.None);
        }

        // Host: start a dash at the chased target when the rules allow it.
        private bool TryStartDash()
        {
            PlayerControllerB target = Toy.Target;
            if (Toy.State != ToyState.Chasing || !Toy.HostMayTarget(target))
            {
                return false;
            }
            ToyZombieConfig config = Plugin.ModConfig;
            int difficulty = config.MosciDifficulty.Value;
            float distance = Vector3.Distance(Toy.transform.position, target.transform.position);
            if (!MosciRules.MayDash(config.MosciSkillEnabled.Value, _phase, distance, difficulty))
            {
                return false;
            }
            Vector3 heading = Toy.transform.forward;
            // The dash goes along the toy's flat facing; steering toward the target is left to the
            // turn rate.
            heading.y = 0f;
            var drive = new ToyDash
            {
                Direction = heading.normalized,
                Speed = MosciRules.DashSpeed,
                TurnRate = MosciRules.DashTurnDegreesPerSecond(difficulty),
                SteerTarget = target,
                Duration = MosciRules.DashSeconds(difficulty),
                WallHit = _onWallHit,
                PlayerHit = _onPlayerHit,
                Ended = _onEnded,
            };
            // If the drive refuses to start, the phase, light and sounds stay unchanged.
            if (!Toy.HostStartDash(in drive))
            {
                return false;
            }
            SetPhase(MosciState.Dash);
            Toy.HostSetLight(true);
            Toy.HostSetLoopSound(DashSound);
            Toy.HostPlayClip(DashClip, 1f, 0.1f);
            return true;
        }

        // Host: a wall hit always stuns.
        private void OnDashWallHit(Vector3 point)
        {
            // A callback arriving after the dash has already ended is ignored.
            if (_phase != MosciState.Dash)
            {
                return;
            }
            SetPhase(MosciState.Stun);
            // The agent speed is read before it is zeroed; without an agent it comes back as zero.
            _speedBeforeStun = Toy.agent != null ? Toy.agent.speed : 0f;
            Toy.HostSetMoveSpeed(0f);
            Toy.HostSetLight(false);
            Toy.HostPlaySound(StunSound);
            Toy.HostPlayClip(StunClip, 1f, 0.1f);
            _phaseEndsAt = Time.time + StunSeconds;
        }

        // Host: the dash ran out with no wall hit and no contact.
        private void OnDashEnded()
        {
            if (_phase != MosciState.Dash)
            {
                return;
            }
            SetPhase(MosciState.None);
            Toy.HostSetLight(false);
            _breathOwed = true;
        }

        // Host: dash contact with a player is an ordinary catch.
        private void OnDashPlayerHit(PlayerControllerB victim)
        {
            if (_phase != MosciState.Dash)
            {
                return;
            }
            // A refused catch leaves the dash running.
            if (Toy.HostTryCatch(victim, Plugin.ModConfig.MosciDashAlwaysExecutes.Value, ToyCatchPath.Dash)
                    && _phase == MosciState.Dash)
            {
                EndDash();
            }
        }

        // Host end of the dash's side effects: light, dash drive and breath.
        private void EndDash()
        {
            SetPhase(MosciState.None);
            Toy.HostSetLight(false);
            Toy.HostStopDash();
            _breathOwed = true;
        }

        private void SetPhase(MosciState phase)
        {
            _phase = phase;
            // Every phase change is sent as the skill state byte, which is all clients see of this
            // skill.
            Toy.HostSetSkillState((byte)phase);
        }

        private static bool IsChaseState(ToyState state)
        {
            return state == ToyState.Roaming || state == ToyState.Investigating || state == ToyState.Chasing;
        }
    }
}
