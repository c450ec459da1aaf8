/*
 * Declares the contract a per-kind skill implements so ToyZombieAI can delegate to it: lifecycle
 * calls, host and local updates that take a time step, bool permission queries, value filters and
 * void On* notifications for spawn, targeting, noise, damage, stun, catches, death, revival,
 * client reports, clip events and state changes. The gait, clip, idle-clip and speed filters take
 * the toy's proposed value and return the one to use, so a skill can pass it through or replace
 * it.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    /// <summary>The per-kind behaviour a toy delegates to.</summary>
    internal interface IToyZombieSkill
    {
        /// <summary>
        /// Only Attach receives the toy; Reset and Detach take no argument, so a skill that needs
        /// the toy later has to keep it from this call.
        /// </summary>
        void Attach(ToyZombieAI toy);
        void Reset();
        void Detach();
        bool HostTick(float dt);
        void HostFrame(float dt);
        bool IgnoresPlayer(PlayerControllerB player);
        bool ForcesNotice(PlayerControllerB player);
        /// <summary>
        /// The target is passed as well, so a skill can choose walk or run per player rather than
        /// only per state.
        /// </summary>
        ToyGait ChooseGait(ToyGait proposed, PlayerControllerB target);
        float GaitSpeed(ToyGait gait, float proposed);
        string GaitClip(ToyGait gait, string proposed);
        float GaitClipSpeed(ToyGait gait, float proposed);
        string IdleClip(string proposed);
        float IdleClipSpeed(float proposed);
        float DamageMultiplier(PlayerControllerB victim);
        bool OwnHitRange(PlayerControllerB victim, out int min, out int max);
        bool MayBeStunned(PlayerControllerB by);
        bool MayPeek();
        bool MayWhisper();
        bool IsShown();
        bool MayCatch(PlayerControllerB victim);
        bool OwnsMovement();
        void OnSpawned();
        void OnTargetGained(PlayerControllerB player);
        void OnTargetLost(PlayerControllerB player);
        void OnNoiseHeard(Vector3 position, float loudness, int noiseID);
        void OnDamaged(int force, PlayerControllerB by);
        void OnFlashlightSwitchedOn(PlayerControllerB player);
        void OnStunned(PlayerControllerB by);
        void OnCatchLanded(PlayerControllerB victim, bool execution);
        void OnDied();
        void OnRevived();
        void OnReachedDestination();
        void OnAlerted(PlayerControllerB player, float seconds);
        void OnClientReport(PlayerControllerB reporter, byte id, int value);
        void OnClipEvent(string name);
        void OnStateChanged(ToyState previous, ToyState current);
        /// <summary>
        /// Skill states travel as bytes, matching the byte-backed skill state enums such as
        /// BearState and MikeState.
        /// </summary>
        void OnSkillStateChanged(byte previous, byte current);
        void OnSkillEvent(byte id, int value, Vector3 vector);
        void LocalFrame(float dt);
    }
}
