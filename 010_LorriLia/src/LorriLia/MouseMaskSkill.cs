/*
 * Gives the toy a mask search. On the server, chasing a player the skill does not ignore, or
 * taking a hit while unmasked, starts a timed search clip. The clip freezes the toy, turns its
 * light on and shows the mask bodygroup, and a skill event makes every peer play the search voice.
 * The mask state lives in a MouseMaskMask: HostTick feeds it running requests and HostFrame ticks
 * it. HostFrame also ends the clip, runs delayed patrol resets and copies the result into the
 * bodygroup and the skill state byte. Gait choices are only recorded, for later running checks and
 * speed restores.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LorriLia
{
    internal sealed class MouseMaskSkill : ToyZombieSkill
    {
        /// <summary>
        /// Runs on every peer. Without creatureSFX there is no parent for the voice source, so
        /// _voice stays null and the search sound calls do nothing.
        /// </summary>
        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            AudioSource parent = toy.creatureSFX;
            if (parent == null)
            {
                Plugin.WarningOnce("mousemask-voice", "[Toy Zombie] The MouseMask has no creatureSFX; its search sound stays silent.");
                return;
            }
            _voice = toy.CreateChildSource("MouseMaskSearchVoice", parent, ToySoundScripts.LevelOf(SearchSound), ToySourceKind.SkillVoice);
        }

        /// <summary>
        /// Every peer stops the voice, but only the server clears the mask and search state and
        /// sets the bodygroup and light back to their plain values.
        /// </summary>
        public override void Reset()
        {
            StopVoice();
            if (!Toy.IsServer)
                return;
            _mask.Reset();
            _lastGait = ToyGait.Walk;
            _searchClipPlaying = false;
            _patrolResetDue = false;
            Toy.HostSetBodygroup(MaskBodygroup, 0);
            Toy.HostSetLight(false);
        }

        /// <summary>
        /// Unlike Reset, this clears the state on every peer and drops the voice source, and it
        /// leaves the bodygroup and light as they are.
        /// </summary>
        public override void Detach()
        {
            StopVoice();
            _voice = null;
            _mask.Reset();
            _searchClipPlaying = false;
            _patrolResetDue = false;
        }

        /// <summary>
        /// Returns true while the search clip plays or when this tick starts one, and false
        /// otherwise. The running request reaches the mask before the chase test, so the mask gets
        /// it even when no search starts.
        /// </summary>
        public override bool HostTick(float dt)
        {
            if (_searchClipPlaying)
                return true;
            float now = Time.time;
            bool running = IsRunning();
            if (running)
                _mask.Request(true, true, now);
            PlayerControllerB target = Toy.Target;
            // A search starts only mid-chase, on a target the toy may target, while the mask is
            // not already searching, and only for a player this skill does not ignore by speed.
            if (Toy.State != ToyState.Chasing || !Toy.HostMayTarget(target) || _mask.Searching || IgnoresPlayer(target))
                return false;
            HostBeginSearch(running, now);
            return true;
        }

        public override void HostFrame(float dt)
        {
            if (Toy.IsDead)
                return;
            float now = Time.time;
            // The bodygroup is rewritten only on frames where _mask.Tick returns true.
            if (_mask.Tick(now))
                Toy.HostSetBodygroup(MaskBodygroup, _mask.MaskBody ? 1 : 0);
            // The flag is cleared before HostShowDraw, which plays nothing while a search clip
            // runs. hadMask is read before EndSearchClip, so a mask change made there shows as the
            // draw clip.
            if (_searchClipPlaying && now >= _searchClipEnd)
            {
                _searchClipPlaying = false;
                bool hadMask = _mask.HasMask;
                _mask.EndSearchClip(IsRunning(), now);
                HostShowDraw(hadMask);
                Toy.HostSetLight(false);
                HostRestoreMoveSpeed();
            }
            // A patrol reset waits out the delay set in OnReachedDestination. If the toy is
            // executing when it falls due, the reset is dropped, not retried.
            if (_patrolResetDue && now >= _patrolResetAt)
            {
                _patrolResetDue = false;
                if (Toy.State != ToyState.Executing)
                {
                    bool hadMask = _mask.HasMask;
                    _mask.PatrolReset(IsRunning(), now);
                    HostShowDraw(hadMask);
                }
            }
            HostWriteSkillState();
        }

        /// <summary>
        /// Whether a player is ignored depends on the mask and on the player's speed compared with
        /// the configured sneak speed; MouseMaskRules does the comparison.
        /// </summary>
        public override bool IgnoresPlayer(PlayerControllerB player)
        {
            return MouseMaskRules.IgnoresBySpeed(_mask.HasMask, Toy.FactsFor(player).Speed, Plugin.ModConfig.MouseMaskSneakSpeed.Value);
        }

        public override bool ForcesNotice(PlayerControllerB player)
        {
            return true;
        }

        /// <summary>
        /// The gait is never changed here; it is kept for IsRunning and HostRestoreMoveSpeed.
        /// </summary>
        public override ToyGait ChooseGait(ToyGait proposed, PlayerControllerB target)
        {
            _lastGait = proposed;
            return proposed;
        }

        /// <summary>
        /// Zero while the search clip plays, so the toy stands still in any gait.
        /// </summary>
        public override float GaitSpeed(ToyGait gait, float proposed)
        {
            return _searchClipPlaying ? 0f : proposed;
        }

        public override float DamageMultiplier(PlayerControllerB victim)
        {
            return MouseMaskRules.DamageMultiplier(_mask.MaskBody, Plugin.ModConfig.MouseMaskDamageMultiplier.Value);
        }

        public override bool MayCatch(PlayerControllerB victim)
        {
            return !_searchClipPlaying && !IgnoresPlayer(victim);
        }

        public override bool OwnsMovement()
        {
            return MouseMaskRules.OwnsMovement(_searchClipPlaying);
        }

        /// <summary>
        /// Being hurt while unmasked starts a search, unless one is already playing or the toy is
        /// dead or in the Executing state.
        /// </summary>
        public override void OnDamaged(int force, PlayerControllerB by)
        {
            if (_mask.HasMask || _searchClipPlaying || Toy.IsDead || Toy.State == ToyState.Executing)
                return;
            HostBeginSearch(IsRunning(), Time.time);
        }

        /// <summary>
        /// Only an execution catch stops the voice, and it goes through a skill event so every peer
        /// stops it.
        /// </summary>
        public override void OnCatchLanded(PlayerControllerB victim, bool execution)
        {
            if (execution)
                Toy.HostSendSkillEvent(EventStopSound, 0, Vector3.zero);
        }

        /// <summary>
        /// Reaching a point while roaming with no target schedules a mask reset after a random wait
        /// from SkillsCRules. A later arrival replaces the pending time.
        /// </summary>
        public override void OnReachedDestination()
        {
            if (Toy.State != ToyState.Roaming || Toy.Target != null)
                return;
            _patrolResetDue = true;
            _patrolResetAt = Time.time + SkillsCRules.PatrolWaitSeconds(UnityEngine.Random.value);
        }

        /// <summary>
        /// On death every peer silences the voice. The server also ends any search, turns the light
        /// off and rewrites the skill state at once.
        /// </summary>
        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            if (current != ToyState.Dead)
                return;
            StopVoice();
            if (!Toy.IsServer)
                return;
            _searchClipPlaying = false;
            _patrolResetDue = false;
            Toy.HostSetLight(false);
            HostWriteSkillState();
        }

        public override void OnSkillEvent(byte id, int value, Vector3 vector)
        {
            if (id == EventSearchSound && !Toy.IsDead)
                PlaySearchSound();
            else if (id == EventStopSound)
                StopVoice();
        }

        /// <summary>
        /// The search flag and end time are set before HostWriteSkillState so the searching state
        /// goes out. Any pending patrol reset is cancelled so it cannot fire mid-search. The
        /// configured difficulty sets both the clip length and the animation rate.
        /// </summary>
        private void HostBeginSearch(bool running, float now)
        {
            int difficulty = Plugin.ModConfig.MouseMaskDifficulty.Value;
            _mask.BeginSearch(running, now);
            _searchClipPlaying = true;
            _searchClipEnd = now + MouseMaskRules.SearchSeconds(difficulty);
            _patrolResetDue = false;
            Toy.HostSetLight(true);
            Toy.HostSetBodygroup(MaskBodygroup, 1);
            Toy.HostPlayClip(SearchClip, SkillsCRules.SlowRate(difficulty), 0.1f);
            Toy.HostSetMoveSpeed(0f);
            HostWriteSkillState();
            Toy.HostSendSkillEvent(EventSearchSound, 0, Vector3.zero);
        }

        /// <summary>
        /// The draw clip plays only when the mask's presence changed, no search clip is running and
        /// the agent is not moving.
        /// </summary>
        private void HostShowDraw(bool hadMask)
        {
            if (_mask.HasMask != hadMask && !_searchClipPlaying && !IsMoving())
                Toy.HostPlayClip(DrawClip, 1f, 0.1f);
        }

        /// <summary>
        /// Only the four movement states get a speed back. In any other state this method leaves
        /// the zero speed set by the search.
        /// </summary>
        private void HostRestoreMoveSpeed()
        {
            if (Toy.State != ToyState.Roaming && Toy.State != ToyState.Investigating
                && Toy.State != ToyState.Chasing && Toy.State != ToyState.Fleeing)
                return;
            Toy.HostSetMoveSpeed(Toy.HostGaitSpeed(_lastGait, _lastGait == ToyGait.Run ? Row.RunSpeed : Row.WalkSpeed));
        }

        private void HostWriteSkillState()
        {
            // Searching wins over the mask, so a masked toy in a search still reports
            // StateSearching. The state is sent only when it differs from the current one.
            byte state = _searchClipPlaying ? StateSearching : (_mask.MaskBody ? StateMasked : StatePlain);
            if (Toy.SkillState != state)
                Toy.HostSetSkillState(state);
        }

        /// <summary>
        /// A Run gait with the agent standing still counts as not running.
        /// </summary>
        private bool IsRunning()
        {
            return _lastGait == ToyGait.Run && IsMoving();
        }

        private bool IsMoving()
        {
            // False when the toy has no agent; otherwise SkillsCRules tests the squared velocity.
            return Toy.agent != null && SkillsCRules.IsMoving(Toy.agent.velocity.sqrMagnitude);
        }

        private void PlaySearchSound()
        {
            if (_voice == null)
                return;
            // Volume and pitch come with the picked clip. The source is stopped first, so a
            // repeated event restarts the sound from the beginning.
            AudioClip clip = ToyZombieSounds.Pick(SearchSound, out float volume, out float pitch);
            if (clip == null)
            {
                Plugin.WarningOnce("mousemask-search-sound", "[Toy Zombie] The MouseMask's search sound '" + SearchSound + "' has no clip in the bundle; the search stays silent.");
                return;
            }
            _voice.Stop();
            _voice.clip = clip;
            _voice.volume = volume;
            _voice.pitch = pitch;
            _voice.Play();
        }

        private void StopVoice()
        {
            if (_voice != null)
                _voice.Stop();
        }

        /// <summary>
        /// Reset in place rather than replaced.
        /// </summary>
        private readonly MouseMaskMask _mask = new MouseMaskMask();
        private AudioSource _voice;
        /// <summary>
        /// The last gait from ChooseGait; Walk after Reset.
        /// </summary>
        private ToyGait _lastGait;
        private bool _searchClipPlaying;
        /// <summary>
        /// The Time.time at which the current search clip ends; read only while _searchClipPlaying
        /// is set.
        /// </summary>
        private float _searchClipEnd;
        private bool _patrolResetDue;
        /// <summary>
        /// The Time.time at which a due patrol reset fires.
        /// </summary>
        private float _patrolResetAt;
        // Skill states.
        private const byte StatePlain = 0;
        private const byte StateSearching = 1;
        private const byte StateMasked = 2;
        /// <summary>
        /// Skill event ids sent through HostSendSkillEvent and handled in OnSkillEvent.
        /// </summary>
        private const byte EventSearchSound = 1;
        private const byte EventStopSound = 2;
        // Animator clips.
        private const string SearchClip = "search";
        private const string DrawClip = "draw";
        /// <summary>
        /// Sound key used both for the voice source's level and for picking the clip.
        /// </summary>
        private const string SearchSound = "tz.mousemasksearch";
        private const string MaskBodygroup = "03";
    }
}
