/*
 * Runs the Mannequin's disguise on the host through three synced skill states: Fake (hidden,
 * unsolid, unscannable), Real (shown) and SwitchingOff (playing the vanish clip). Each tick, in
 * order, it updates the lockout, watches every player's flashlight for an on-to-off switch, runs
 * any pending patrol hide and handles the chase. In the chase it forces the target's flashlight on
 * at most once a second and shows the body when the rules say so. Switching a flashlight off close
 * by with a clear line of sight starts a vanish and a lockout during which every player is
 * ignored. HostFrame finishes the vanish by hiding the toy.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LorriLia
{
    /// The Mannequin's skill: it hides as a lifeless puppet and shows itself during a chase,
    /// forcing its target's flashlight on when needed; a player who switches their flashlight
    /// off near it in its line of sight makes it vanish and ignore players for a while.
    internal sealed class MannequinSkill : ToyZombieSkill
    {
        private const string PuppetSound = "tz.mannequinpuppet";
        private const string AppearClip = "spawn";
        private const string VanishClip = "despawn";

        /// <summary>
        /// Byte values sent through HostSetSkillState and read back through Toy.SkillState.
        /// </summary>
        private const byte StateFake = 0;
        private const byte StateReal = 1;
        private const byte StateSwitchingOff = 2;

        private readonly MannequinLockout _lockout = new MannequinLockout();
        /// <summary>
        /// Last flashlight state for each player slot; only the first 32 slots are watched.
        /// </summary>
        private readonly bool[] _wasLit = new bool[32];
        private bool _patrolHidePending;
        private float _patrolHideAt;
        private float _vanishEndsAt;
        private float _nextForceFlashlightAt;
        /// <summary>
        /// Negative means the despawn clip's length has not been measured yet.
        /// </summary>
        private float _despawnClipSeconds = -1f;
        /// <summary>
        /// Set only on the server in Reset, so elsewhere it stays false.
        /// </summary>
        private bool _enabled;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            var prefab = ToyZombieAssets.MannequinControllerPrefab;
            // Without the prefab the skill attaches with no controller child.
            if (prefab == null)
            {
                return;
            }
            var instance = Object.Instantiate(prefab, toy.transform, false);
            instance.name = prefab.name;
            toy.TrackChild(instance);
            instance.AddComponent<MannequinStrings>().Init(toy);
        }

        public override void Reset()
        {
            ClearHostTimers();
            if (!Toy.IsServer) return;
            _enabled = Plugin.ModConfig.MannequinSkillEnabled.Value;
            // A disabled skill shows the body at once, without the appear sound or clip.
            if (_enabled) HostHide();
            else HostShow(false);
        }

        public override void OnRevived()
        {
            // Reviving re-hides only a body that is still in the Fake state.
            if (Toy.IsServer && _enabled && Toy.SkillState == StateFake)
                HostHide();
        }

        public override bool HostTick(float dt)
        {
            // Always returns false, even while enabled.
            if (!_enabled) return false;
            float now = Time.time;
            _lockout.Update(now);
            WatchFlashlights(now);
            RunPatrolHide(now);
            RunChase(now);
            return false;
        }

        public override void HostFrame(float dt)
        {
            // Checked every frame so the body hides as soon as the vanish time passes, unless the
            // toy is dead.
            if (Toy.SkillState == StateSwitchingOff && !Toy.IsDead && Time.time >= _vanishEndsAt)
                HostHide();
        }

        /// <summary>
        /// During a lockout every player is ignored alike.
        /// </summary>
        public override bool IgnoresPlayer(PlayerControllerB player) => _lockout.Active;

        /// <summary>
        /// With the skill disabled the Mannequin can always catch.
        /// </summary>
        public override bool MayCatch(PlayerControllerB victim) => !_enabled || IsShown();
        public override bool IsShown() => MannequinRules.IsShown(Toy.SkillState);

        public override void OnReachedDestination()
        {
            // Marks are cleared even when the skill is disabled; the hide is then scheduled after
            // a random wait.
            Toy.HostClearMarks();
            if (!_enabled) return;
            _patrolHidePending = true;
            _patrolHideAt = Time.time + MannequinRules.PatrolWaitSeconds(Random.value);
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            if (current == ToyState.Dead && Toy.IsServer) ClearHostTimers();
        }

        private void ClearHostTimers()
        {
            _lockout.Reset();
            _patrolHidePending = false;
            _patrolHideAt = 0f;
            _vanishEndsAt = 0f;
            _nextForceFlashlightAt = 0f;
            System.Array.Clear(_wasLit, 0, _wasLit.Length);
        }

        private void WatchFlashlights(float now)
        {
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB[] players = start != null ? start.allPlayerScripts : null;
            if (players == null) return;
            // Bounds the loop by both arrays so a larger player list cannot index past _wasLit.
            int count = System.Math.Min(players.Length, _wasLit.Length);
            for (int i = 0; i < count; i++)
            {
                PlayerControllerB player = players[i];
                bool targetable = Toy.HostMayTarget(player);
                bool lit = targetable && Toy.FactsFor(player).FlashlightOn;
                // LightSwitchedOff updates _wasLit[i] through the ref, and an untargetable player
                // counts as unlit.
                if (!MannequinRules.LightSwitchedOff(targetable, lit, ref _wasLit[i])) continue;
                OnFlashlightSwitchedOff(player, now, start);
            }
        }

        private void OnFlashlightSwitchedOff(PlayerControllerB player, float now, StartOfRound round)
        {
            float distance = Vector3.Distance(Toy.transform.position, player.transform.position);
            if (!MannequinRules.DismissesOnLightOff(distance, LineOfSightClear(player, round)))
                return;
            HostBeginVanish(now);
            // The lockout starts together with the vanish, and its length depends on the
            // difficulty setting.
            _lockout.Start(now, MannequinRules.LockoutSeconds(Plugin.ModConfig.MannequinDifficulty.Value));
        }

        private void RunPatrolHide(float now)
        {
            // A one-shot check: the pending flag is cleared before PatrolHides is asked, and the
            // lockout flag is cleared afterwards either way.
            if (!_patrolHidePending || now < _patrolHideAt) return;
            _patrolHidePending = false;
            if (MannequinRules.PatrolHides(IsShown(), Toy.State == ToyState.Executing, _lockout.Active))
                HostBeginVanish(now);
            _lockout.ClearFlag();
        }

        private void RunChase(float now)
        {
            PlayerControllerB target = Toy.Target;
            // Chasing is skipped while the body is vanishing or when the target fails
            // HostMayTarget.
            if (Toy.State != ToyState.Chasing || Toy.SkillState == StateSwitchingOff || !Toy.HostMayTarget(target))
                return;
            float distance = Vector3.Distance(Toy.transform.position, target.transform.position);
            bool real = IsShown();
            bool lit = Toy.FactsFor(target).FlashlightOn;
            bool locked = _lockout.Active;
            // The one-second timestamp throttles forcing the flashlight even while the rule keeps
            // asking for it.
            if (MannequinRules.ShouldForceFlashlight(real, lit, distance, locked) && now >= _nextForceFlashlightAt)
            {
                _nextForceFlashlightAt = now + 1f;
                Toy.HostForceFlashlightOn(target);
            }
            if (MannequinRules.ShouldAppear(real, lit, distance, locked))
                HostShow(true);
        }

        private void HostBeginVanish(float now)
        {
            // Only a shown body outside Executing can vanish; the clip plays at rate 3 and the
            // timer comes from the measured clip length.
            if (!IsShown() || Toy.State == ToyState.Executing) return;
            _vanishEndsAt = now + MannequinRules.VanishSeconds(DespawnClipSeconds());
            Toy.HostSetSkillState(StateSwitchingOff);
            Toy.HostPlayClip(VanishClip, 3f, 0.1f);
        }

        private void HostShow(bool announce)
        {
            SetPresence(true);
            Toy.HostSetSkillState(StateReal);
            if (!announce) return;
            Toy.HostPlaySound(PuppetSound);
            Toy.HostPlayClip(AppearClip, 2f, 0.1f);
        }

        private void HostHide()
        {
            SetPresence(false);
            Toy.HostSetSkillState(StateFake);
        }

        /// <summary>
        /// Visibility, collision and scanning are always toggled together.
        /// </summary>
        private void SetPresence(bool present)
        {
            Toy.HostSetVisible(present);
            Toy.HostSetSolid(present);
            Toy.HostSetScannable(present);
        }

        private bool LineOfSightClear(PlayerControllerB player, StartOfRound round)
        {
            CharacterController controller = player.thisController;
            // Aims at the player's controller bounds centre, or one unit above the root when there
            // is no controller.
            Vector3 body = controller != null ? controller.bounds.center : player.transform.position + Vector3.up;
            // The line of sight is clear only when nothing on the room and default mask lies
            // between the two points.
            return !Physics.Linecast(ToyCentre(), body, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        private Vector3 ToyCentre()
        {
            var visual = Toy.Visual;
            var body = visual != null ? visual.BodyBounds : null;
            return body != null ? body.transform.TransformPoint(body.center) : Toy.transform.position + Vector3.up;
        }

        /// The despawn clip is measured rather than hard-coded, so retiming it takes no code change.
        private float DespawnClipSeconds()
        {
            // Setting 0 before the search means a missing clip is looked for and warned about only
            // once, and every later call returns the cached value.
            if (_despawnClipSeconds >= 0f) return _despawnClipSeconds;
            _despawnClipSeconds = 0f;
            var visual = Toy.Visual;
            var animator = visual != null ? visual.Animator : null;
            var controller = animator != null ? animator.runtimeAnimatorController : null;
            var clips = controller != null ? controller.animationClips : null;
            if (clips != null)
                for (int i = 0; i < clips.Length; i++)
                    if (clips[i] != null && string.Equals(clips[i].name, VanishClip, System.StringComparison.Ordinal))
                    {
                        _despawnClipSeconds = clips[i].length;
                        return _despawnClipSeconds;
                    }
            Plugin.WarningOnce("mannequin-despawn-clip", "[Toy Zombie] The Mannequin has no 'despawn' clip; its puppet hides as soon as it starts to vanish.");
            return _despawnClipSeconds;
        }
    }
}
