/*
 * Holds the designer-assigned AudioClip references for the Moder's voice, effects and footsteps.
 * Each tooltip names the audio source a clip plays on and the event or state that triggers it.
 * Fields marked as second variants are optional alternatives to the clip above them. The step
 * arrays start as empty arrays rather than null.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace DalteBex
{
    // Designer-supplied clips for the Moder's voice, effects and footsteps.
    [Serializable]
    public sealed class ModerAudio
    {
        /// <summary>
        /// Tooltips are the inspector-facing contract. If the code that plays a clip changes, its
        /// tooltip here should change with it.
        /// </summary>
        [Tooltip("creatureVoice: entering Stalk or Hunt with no target, then every 25-40 s.")]
        public AudioClip CallDistant;
        [Tooltip("Optional second variant, picked at random.")]
        public AudioClip CallDistant2;
        [Tooltip("creatureVoice: Chase start, Charge start.")]
        public AudioClip RoarClose;
        [Tooltip("Optional second variant, picked at random.")]
        public AudioClip RoarClose2;
        [Tooltip("creatureSFX loop at low volume while wandering.")]
        public AudioClip BreathLoop;
        [Tooltip("creatureSFX loop while the stare holds.")]
        public AudioClip StareDrone;
        [Tooltip("footsteps: up to four OnStep variants in Walk/Prowl, without immediate repeats.")]
        public AudioClip[] StepWalk = Array.Empty<AudioClip>();
        /// <summary>
        /// Plays on footstepBass, separately from the StepRun variants, and only at or above
        /// nominal pace.
        /// </summary>
        [Tooltip("footstepBass: run plants at or above nominal clip pace (MoveSpeed >= 1).")]
        public AudioClip StepRunBass;
        [Tooltip("footsteps: up to four OnStep variants in Run/Charge, without immediate repeats.")]
        public AudioClip[] StepRun = Array.Empty<AudioClip>();
        [Tooltip("creatureSFX: OnGrabContact.")]
        public AudioClip Grab;
        [Tooltip("creatureSFX: OnCrush.")]
        public AudioClip Crush;
        [Tooltip("creatureVoice: OnThrowRelease.")]
        public AudioClip Throw;
        [Tooltip("creatureSFX: OnAntlerPin.")]
        public AudioClip AntlerHit;
        /// <summary>
        /// DoorStrain and DoorOpen are the only clips meant to layer over this bed.
        /// </summary>
        [Tooltip("creatureSFX: OnDoorStart bed; only DoorStrain and DoorOpen may layer over it.")]
        public AudioClip DoorRip;
        [Tooltip("creatureSFX: each OnDoorStrain contact.")]
        public AudioClip DoorStrain;
        [Tooltip("creatureSFX: OnDoorOpen.")]
        public AudioClip DoorOpen;
        [Tooltip("creatureVoice: first Chase/Charge entry in a Hunt/Stalk encounter, replacing the entry roar.")]
        public AudioClip Alert;
        [Tooltip("creatureVoice: a hit accepted while vulnerable.")]
        public AudioClip Hurt;
        [Tooltip("creatureVoice: after all other audio stops on death.")]
        public AudioClip Death;
        [Tooltip("creatureVoice: entering Flee.")]
        public AudioClip FleeSnort;
    }
}
