/*
 * Holds the AudioClip references for one creature as a plain Serializable data class with no
 * logic, so Unity can store it as a nested field and show it in the inspector; every single clip
 * is nullable, so any slot may stay unassigned.
 */
using System;
using UnityEngine;

namespace DalteBex;

/// <summary>
/// Every Moder voice, loop and effect, typed by event. Tooltips name the audio
/// source and the animation event that plays each one.
/// </summary>
[Serializable]
public sealed class ModerAudio
{
    /// <summary>
    /// A slot left empty in the inspector stays null, so a null here means no clip is set for that
    /// event.
    /// </summary>
    [Tooltip("creatureVoice: entering Stalk or Hunt with no target, then every 25-40 s.")]
    public AudioClip? CallDistant;

    /// <summary>
    /// The second-variant slots are separate fields rather than arrays, so a single clip for an
    /// event needs only the first field filled.
    /// </summary>
    [Tooltip("Optional second variant, picked at random.")]
    public AudioClip? CallDistant2;

    [Tooltip("creatureVoice: Chase start, Charge start.")]
    public AudioClip? RoarClose;

    [Tooltip("Optional second variant, picked at random.")]
    public AudioClip? RoarClose2;

    [Tooltip("creatureSFX loop at low volume while wandering.")]
    public AudioClip? BreathLoop;

    [Tooltip("creatureSFX loop while the stare holds.")]
    public AudioClip? StareDrone;

    [Tooltip("footstepBass: run plants at or above nominal clip pace (MoveSpeed >= 1).")]
    public AudioClip? StepRunBass;

    [Tooltip("creatureSFX: OnGrabContact.")]
    public AudioClip? Grab;

    [Tooltip("creatureSFX: OnCrush.")]
    public AudioClip? Crush;

    [Tooltip("creatureVoice: OnThrowRelease.")]
    public AudioClip? Throw;

    [Tooltip("creatureSFX: OnAntlerPin.")]
    public AudioClip? AntlerHit;

    [Tooltip("creatureSFX: OnDoorStart bed; only DoorStrain and DoorOpen may layer over it.")]
    public AudioClip? DoorRip;

    [Tooltip("creatureSFX: each OnDoorStrain contact.")]
    public AudioClip? DoorStrain;

    [Tooltip("creatureSFX: OnDoorOpen.")]
    public AudioClip? DoorOpen;

    [Tooltip("creatureVoice: first Chase/Charge entry in a Hunt/Stalk encounter, replacing the entry roar.")]
    public AudioClip? Alert;

    [Tooltip("creatureVoice: a hit accepted while vulnerable.")]
    public AudioClip? Hurt;

    [Tooltip("creatureVoice: after all other audio stops on death.")]
    public AudioClip? Death;

    [Tooltip("creatureVoice: entering Flee.")]
    public AudioClip? FleeSnort;

    /// <summary>
    /// Starts as a zero-length array rather than null, so an instance built in code holds an empty
    /// list of variants; the tooltip's limit of four is not checked here.
    /// </summary>
    [Tooltip("footsteps: up to four OnStep variants in Walk/Prowl, without immediate repeats.")]
    public AudioClip[] StepWalk = Array.Empty<AudioClip>();

    [Tooltip("footsteps: up to four OnStep variants in Run/Charge, without immediate repeats.")]
    public AudioClip[] StepRun = Array.Empty<AudioClip>();
}
