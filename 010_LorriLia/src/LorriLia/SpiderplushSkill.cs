/*
 * On the host, each tick casts a ray up from the toy to find a ceiling and switches the toy's
 * light to match. While chasing, it may start a steered dash; every 0.05 s the dash tries to catch
 * nearby players, each at most once. It publishes Floor, Ceiling or Dashing as the skill state. On
 * each peer, LocalFrame runs the same probe to lift the body toward the ceiling and hang the light
 * below it. Attach must run first, because it caches the visual transforms and the dash callbacks
 * the other members use.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LorriLia
{
    internal sealed class SpiderplushSkill : ToyZombieSkill
    {
        /// <summary>
        /// Skill-state bytes sent through HostSetSkillState; HostTick picks Dashing over Ceiling
        /// over Floor.
        /// </summary>
        internal const byte Floor = 0;
        internal const byte Ceiling = 1;
        internal const byte Dashing = 2;

        private const string ClimbClip = "climb_loop";
        private const string DashClip = "dash_loop";
        private const string DashSound = "tz.spiderdash";

        /// <summary>
        /// Compared with the animator's shortNameHash values in ShowsCeilingClip.
        /// </summary>
        private static readonly int ClimbHash = Animator.StringToHash(ClimbClip);
        private static readonly int DashHash = Animator.StringToHash(DashClip);
        /// <summary>
        /// The ray starts RayStartMetres above the toy's feet and reaches RayLengthMetres from
        /// there; all four distances are converted once by SkillsCRules.BodyMetres.
        /// </summary>
        private static readonly float RayStartMetres = SkillsCRules.BodyMetres(15f);
        private static readonly float RayLengthMetres = SkillsCRules.BodyMetres(200f);
        private static readonly float PoseMetres = SkillsCRules.BodyMetres(143f);
        private static readonly float LightDropMetres = SkillsCRules.BodyMetres(35f);

        private Transform _root;
        private Transform _eye;
        private Transform _light;
        private Animator _animator;
        private Vector3 _rootBase;
        private Vector3 _eyeBase;
        private Vector3 _lightBase;
        private float _offset;
        private bool _onCeiling;
        private bool _dashing;
        /// <summary>
        /// Time.time before which MayDash is told a dash is locked; it is set to the cooldown end
        /// when a dash starts, and 0 clears it.
        /// </summary>
        private float _lockedUntil;
        private float _nextPulse;
        /// <summary>
        /// Catch flags indexed like StartOfRound.allPlayerScripts; cleared at each dash start and
        /// reallocated whenever the player count changes.
        /// </summary>
        private bool[] _hit = Array.Empty<bool>();
        private Action _dashEnded;
        private Action<Vector3> _dashWallHit;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            // Bound once, so every dash is handed the same delegate instances.
            _dashEnded = OnDashEnded;
            _dashWallHit = OnDashWallHit;
            ToyZombieVisual visual = toy.Visual;
            // Without a visual, _root stays null, and SetOffset and LocalFrame then do nothing.
            if (visual == null)
            {
                return;
            }
            _root = visual.Root.transform;
            _rootBase = _root.localPosition;
            _eye = visual.Eye;
            if (_eye != null)
            {
                _eyeBase = _eye.localPosition;
            }
            if (visual.Light != null)
            {
                _light = visual.Light.transform;
                _lightBase = _light.localPosition;
            }
            _animator = visual.Animator;
        }

        /// <summary>
        /// Body offset and light position are restored on every peer; dash, lock, ceiling and
        /// light-on state are reset only by the host.
        /// </summary>
        public override void Reset()
        {
            SetOffset(0f);
            RestoreLight();
            if (!Toy.IsServer)
            {
                return;
            }
            EndDash();
            _lockedUntil = 0f;
            _onCeiling = false;
            Toy.HostSetLight(false);
        }

        public override void Detach()
        {
            SetOffset(0f);
            RestoreLight();
            if (Toy.IsServer)
            {
                EndDash();
            }
        }

        public override bool HostTick(float dt)
        {
            float now = Time.time;
            float height;
            // Probed on every tick; the light is sent only when its state differs from the probe.
            _onCeiling = ProbeCeiling(out height);
            if (Toy.IsLightOn != _onCeiling)
            {
                Toy.HostSetLight(_onCeiling);
            }
            if (!_onCeiling)
            {
                // Dropping off the ceiling ends any dash and clears an unexpired cooldown. For
                // example, a dash at t=10 with a 4 s lock, then a drop at t=12, leaves
                // _lockedUntil at 0.
                if (_dashing || now < _lockedUntil)
                {
                    EndDash();
                    _lockedUntil = 0f;
                }
            }

            PlayerControllerB target = Toy.Target;
            if (Toy.State == ToyState.Chasing && Toy.HostMayTarget(target))
            {
                int difficulty = Plugin.ModConfig.SpiderplushDifficulty.Value;
                // Toy-to-target distance is converted to units with SkillsCRules.Units before
                // MayDash compares it.
                float gap = SkillsCRules.Units(Vector3.Distance(Toy.transform.position, target.transform.position));
                if (SpiderplushRules.MayDash(_onCeiling, _dashing, now, _lockedUntil, gap, difficulty))
                {
                    StartDash(target, difficulty, now);
                }
            }

            byte skill = _dashing ? Dashing : _onCeiling ? Ceiling : Floor;
            if (Toy.SkillState != skill)
            {
                Toy.HostSetSkillState(skill);
            }
            // Always returns false.
            return false;
        }

        public override void HostFrame(float dt)
        {
            if (!_dashing)
            {
                return;
            }
            // At 60 fps this checks about every third frame, and at most 20 times per second
            // whatever the frame rate.
            const float hitInterval = 0.05f;
            float now = Time.time;
            if (now < _nextPulse)
            {
                return;
            }
            _nextPulse = now + hitInterval;
            HitPlayersInReach();
        }

        public override string GaitClip(ToyGait gait, string proposed)
        {
            return CeilingClip(proposed);
        }

        public override float GaitClipSpeed(ToyGait gait, float proposed)
        {
            // On the ceiling the climb clip runs at 1x for Run and 0.5x for other gaits; off it,
            // the proposed speed is used.
            float ceilingSpeed = gait == ToyGait.Run ? 1f : 0.5f;
            return CeilingClipSpeed(ceilingSpeed, proposed);
        }

        public override string IdleClip(string proposed)
        {
            return CeilingClip(proposed);
        }

        public override float IdleClipSpeed(float proposed)
        {
            // When idle on the ceiling, the climb clip is held almost frozen at 0.001x.
            return CeilingClipSpeed(0.001f, proposed);
        }

        public override float DamageMultiplier(PlayerControllerB victim)
        {
            if (!_dashing)
            {
                return 1f;
            }
            // The configured multiplier applies only while a dash is active; otherwise damage is
            // unchanged at 1x.
            return Plugin.ModConfig.SpiderplushDashDamageMultiplier.Value;
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            if (!Toy.IsServer)
            {
                return;
            }
            // Executing, Stunned and Dead stop a dash; only Dead also clears the lock, ceiling
            // flag, light and skill state.
            if (current == ToyState.Executing || current == ToyState.Stunned || current == ToyState.Dead)
            {
                EndDash();
            }
            if (current != ToyState.Dead)
            {
                return;
            }
            _lockedUntil = 0f;
            _onCeiling = false;
            Toy.HostSetLight(false);
            if (Toy.SkillState != Floor)
            {
                Toy.HostSetSkillState(Floor);
            }
        }

        /// <summary>
        /// Uses its own probe rather than _onCeiling, which only the host-side paths set.
        /// </summary>
        public override void LocalFrame(float dt)
        {
            if (_root == null || Toy.IsDead)
            {
                return;
            }
            float height;
            bool ceiling = ProbeCeiling(out height);
            // Clinging needs an active animator showing, or moving into, the climb or dash clip;
            // CeilingLift receives both flags with the ceiling height.
            bool clinging = ceiling && _animator != null && _animator.isActiveAndEnabled && ShowsCeilingClip(_animator);
            SetOffset(SpiderplushRules.CeilingLift(ceiling, clinging, height, PoseMetres));
            if (ceiling)
            {
                HangLight(height);
            }
            else
            {
                RestoreLight();
            }
        }

        private string CeilingClip(string proposed)
        {
            return _onCeiling ? ClimbClip : proposed;
        }

        private float CeilingClipSpeed(float ceilingSpeed, float proposed)
        {
            return _onCeiling ? ceilingSpeed : proposed;
        }

        private void StartDash(PlayerControllerB target, int difficulty, float now)
        {
            Vector3 heading = Toy.transform.forward;
            // The heading is flattened to the horizontal plane before normalising, so the dash
            // starts level.
            heading.y = 0f;
            ToyDash dash = new ToyDash
            {
                Direction = heading.normalized,
                Speed = ToyUnits.DashSpeed(Row.ModRunSpeed * 2f),
                TurnRate = SpiderplushRules.DashTurnRate(difficulty),
                SteerTarget = target,
                Duration = SpiderplushRules.DashSeconds(difficulty),
                WallHit = _dashWallHit,
                Ended = _dashEnded,
            };
            // Set before the call and rolled back if HostStartDash refuses; a refused dash
            // therefore sets no cooldown, pulse, hit reset, clip or sound.
            _dashing = true;
            if (!Toy.HostStartDash(in dash))
            {
                _dashing = false;
                return;
            }
            // The cooldown counts from the start of the dash. Setting _nextPulse to now makes the
            // next HostFrame check for hits at once.
            _lockedUntil = now + SpiderplushRules.DashCooldownSeconds(difficulty);
            _nextPulse = now;
            Array.Clear(_hit, 0, _hit.Length);
            Toy.HostPlayClip(DashClip, 1f, 0.1f);
            Toy.HostPlaySound(DashSound);
        }

        /// <summary>
        /// Repeated calls do nothing; HostStopDash is called only when a dash is flagged active.
        /// </summary>
        private void EndDash()
        {
            if (!_dashing)
            {
                return;
            }
            _dashing = false;
            Toy.HostStopDash();
        }

        /// <summary>
        /// Both callbacks only clear the flag and do not call HostStopDash.
        /// </summary>
        private void OnDashEnded()
        {
            _dashing = false;
        }

        private void OnDashWallHit(Vector3 point)
        {
            _dashing = false;
        }

        private void HitPlayersInReach()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            PlayerControllerB[] players = round.allPlayerScripts;
            if (_hit.Length != players.Length)
            {
                _hit = new bool[players.Length];
            }
            Vector3 origin = Toy.transform.position;
            Vector3 heading = Toy.transform.forward;
            heading.y = 0f;
            // _dashing is checked again for each player, so a dash cleared during HostTryCatch
            // stops further catches in the same pulse.
            for (int i = 0; i < players.Length && _dashing; i++)
            {
                PlayerControllerB player = players[i];
                if (_hit[i] || !Toy.HostMayTarget(player))
                {
                    continue;
                }
                Vector3 to = player.transform.position - origin;
                // The distance is taken in 3D before y is zeroed, while the angle to the flattened
                // heading is measured in the horizontal plane.
                float dist = SkillsCRules.BodyUnits(to.magnitude);
                to.y = 0f;
                if (SpiderplushRules.DashHits(dist, Vector3.Angle(heading, to)))
                {
                    // The player is marked before the catch attempt, so a failed catch is not
                    // retried during this dash.
                    _hit[i] = true;
                    Toy.HostTryCatch(player, false, ToyCatchPath.Dash);
                }
            }
        }

        /// <summary>
        /// Returns false with height 0 when there is no round or no hit; height runs from the feet,
        /// not from the ray start, so feet at y=0 and a hit at y=3 give 3.
        /// </summary>
        private bool ProbeCeiling(out float height)
        {
            height = 0f;
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return false;
            }
            Vector3 feet = Toy.transform.position;
            RaycastHit hit;
            if (!Physics.Raycast(feet + Vector3.up * RayStartMetres, Vector3.up, out hit, RayLengthMetres, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            height = hit.point.y - feet.y;
            return true;
        }

        /// <summary>
        /// True if the base layer is in the climb or dash state, or is moving into one of them.
        /// </summary>
        private static bool ShowsCeilingClip(Animator animator)
        {
            int state = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (state == ClimbHash || state == DashHash)
            {
                return true;
            }
            if (!animator.IsInTransition(0))
            {
                return false;
            }
            int next = animator.GetNextAnimatorStateInfo(0).shortNameHash;
            return next == ClimbHash || next == DashHash;
        }

        /// <summary>
        /// Skips unchanged values. The root is raised in its parent's space, and the same lift,
        /// converted into root space, is subtracted from the eye to hold it near its world
        /// position.
        /// </summary>
        private void SetOffset(float offset)
        {
            if (offset == _offset || _root == null)
            {
                return;
            }
            _offset = offset;
            _root.localPosition = _rootBase + Vector3.up * offset;
            if (_eye != null)
            {
                _eye.localPosition = _eyeBase - _root.InverseTransformVector(Vector3.up * offset);
            }
        }

        /// <summary>
        /// Places the light in world space at the toy position plus CeilingLightHeight of the
        /// ceiling height and drop; it writes only when the position differs.
        /// </summary>
        private void HangLight(float ceilingHeight)
        {
            if (_light == null)
            {
                return;
            }
            Vector3 target = Toy.transform.position + Vector3.up * SpiderplushRules.CeilingLightHeight(ceilingHeight, LightDropMetres);
            if (_light.position != target)
            {
                _light.position = target;
            }
        }

        /// <summary>
        /// Puts the light back at the local position cached in Attach, writing only when it has
        /// moved.
        /// </summary>
        private void RestoreLight()
        {
            if (_light != null && _light.localPosition != _lightBase)
            {
                _light.localPosition = _lightBase;
            }
        }
    }
}
