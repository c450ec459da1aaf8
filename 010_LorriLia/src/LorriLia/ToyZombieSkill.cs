/*
 * Provides the base for per-kind toy skills, with a no-op or pass-through default for every
 * IToyZombieSkill member so a subclass overrides only the hooks it needs. Attach stores the
 * ToyZombieAI the skill works for. Row and the default MayBeStunned read through Toy, so they fail
 * with a null reference before Attach. Query methods receive the AI's proposed value and by
 * default return it unchanged, while the On... hooks receive events and by default ignore them.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    internal abstract class ToyZombieSkill : IToyZombieSkill
    {
        /// <summary>
        /// Only Attach sets this, so an override of Attach must call the base method or Toy stays
        /// null.
        /// </summary>
        protected ToyZombieAI Toy { get; private set; }
        protected ToyKindRow Row { get { return Toy.Row; } }

        public virtual void Attach(ToyZombieAI toy) { Toy = toy; }
        public virtual void Reset() { }
        public virtual void Detach() { }
        public virtual bool HostTick(float dt) { return false; }
        public virtual void HostFrame(float dt) { }

        public virtual bool IgnoresPlayer(PlayerControllerB player) { return false; }
        public virtual bool ForcesNotice(PlayerControllerB player) { return false; }
        public virtual ToyGait ChooseGait(ToyGait proposed, PlayerControllerB target) { return proposed; }
        public virtual float GaitSpeed(ToyGait gait, float proposed) { return proposed; }
        public virtual string GaitClip(ToyGait gait, string proposed) { return proposed; }
        public virtual float GaitClipSpeed(ToyGait gait, float proposed) { return proposed; }
        public virtual string IdleClip(string proposed) { return proposed; }
        public virtual float IdleClipSpeed(float proposed) { return proposed; }
        /// <summary>
        /// 1 leaves the damage dealt to the victim unchanged.
        /// </summary>
        public virtual float DamageMultiplier(PlayerControllerB victim) { return 1f; }
        /// <summary>
        /// False with min and max of 0 means the skill sets no hit range of its own.
        /// </summary>
        public virtual bool OwnHitRange(PlayerControllerB victim, out int min, out int max) { min = 0; max = 0; return false; }
        /// <summary>
        /// By default the kind's row decides whether a flashlight can stun it.
        /// </summary>
        public virtual bool MayBeStunned(PlayerControllerB by) { return Row.FlashlightStun; }
        public virtual bool MayPeek() { return true; }
        public virtual bool MayWhisper() { return true; }
        public virtual bool IsShown() { return true; }
        public virtual bool MayCatch(PlayerControllerB victim) { return true; }
        /// <summary>
        /// False by default, so movement is not claimed by the skill.
        /// </summary>
        public virtual bool OwnsMovement() { return false; }

        public virtual void OnSpawned() { }
        public virtual void OnTargetGained(PlayerControllerB player) { }
        public virtual void OnTargetLost(PlayerControllerB player) { }
        public virtual void OnNoiseHeard(Vector3 position, float loudness, int noiseID) { }
        public virtual void OnDamaged(int force, PlayerControllerB by) { }
        public virtual void OnFlashlightSwitchedOn(PlayerControllerB player) { }
        public virtual void OnStunned(PlayerControllerB by) { }
        public virtual void OnCatchLanded(PlayerControllerB victim, bool execution) { }
        public virtual void OnDied() { }
        public virtual void OnRevived() { }
        public virtual void OnReachedDestination() { }
        public virtual void OnAlerted(PlayerControllerB player, float seconds) { }
        public virtual void OnClientReport(PlayerControllerB reporter, byte id, int value) { }
        public virtual void OnClipEvent(string name) { }
        public virtual void OnStateChanged(ToyState previous, ToyState current) { }
        public virtual void OnSkillStateChanged(byte previous, byte current) { }
        public virtual void OnSkillEvent(byte id, int value, Vector3 vector) { }
        public virtual void LocalFrame(float dt) { }
    }
}
