/*
 * Sits beside the bull's Animator and forwards its state changes and Animation Events to the
 * owning BeetleBullAI. Each LateUpdate reads the base layer's current state and passes it to
 * TickPresentationAudio. When the state hash differs from the last frame's, it plays the one-shot
 * sound tied to the entered state. The public parameterless methods are Animation Event receivers,
 * and each calls the matching owner method. The owner is found lazily through the parent hierarchy
 * if it was not assigned.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace TeldeTra.AI;

/// <summary>
/// One-way animation bridge for the bull. The Animator lives on the child skeleton and sends
/// Animation Events here.
/// </summary>
public sealed class BeetleBullAnimationRelay : MonoBehaviour
{
    /// <summary>
    /// Short-name hashes compared with layer 0's shortNameHash, so they must equal the controller's
    /// state names, not full paths.
    /// </summary>
    private static readonly int SniffState = Animator.StringToHash("Sniff");
    private static readonly int ScratchState = Animator.StringToHash("Scratch");
    private static readonly int FlutterState = Animator.StringToHash("Flutter");
    private static readonly int HeadShakeState = Animator.StringToHash("HeadShake");
    private static readonly int LieDownState = Animator.StringToHash("LieDown");
    private static readonly int StandUpState = Animator.StringToHash("StandUp");
    private static readonly int ChargeState = Animator.StringToHash("Charge");
    private static readonly int RamHitState = Animator.StringToHash("RamHit");
    private static readonly int HitState = Animator.StringToHash("Hit");
    private const float SniffVolume = 0.8f;
    private const float ScratchVolume = 0.8f;
    private const float FlutterVolume = 0.8f;
    private const float HeadShakeVolume = 0.9f;
    private const float LieDownVolume = 1.0f;
    private const float StandUpVolume = 1.0f;
    private const float ChargeBellowVolume = 1.0f;

    /// <summary>
    /// When left null, Owner searches the parents on first use and caches the result here.
    /// </summary>
    public BeetleBullAI owner;

    private Animator _animator;
    private int _lastState;
    private bool _seeded;

    private BeetleBullAI Owner
    {
        get
        {
            if (owner == null)
            {
                owner = GetComponentInParent<BeetleBullAI>();
            }

            return owner;
        }
    }

    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    /// <summary>Detects animator state transitions.</summary>
    private void LateUpdate()
    {
        BeetleBullAI mod = Owner;
        if (mod == null || _animator == null || !_animator.isActiveAndEnabled ||
            _animator.runtimeAnimatorController == null)
        {
            return;
        }

        // TickPresentationAudio runs every frame, including the first and while dead; only the
        // entry sounds below wait for a state change.
        int state = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        mod.TickPresentationAudio(Time.deltaTime, state);
        // The first frame only records the state, so a bull that starts already in LieDown, for
        // example, plays no entry sound.
        if (!_seeded)
        {
            _seeded = true;
            _lastState = state;
            return;
        }

        if (state == _lastState)
        {
            return;
        }

        int previous = _lastState;
        _lastState = state;
        // State tracking continues while dead, but no entry sounds play.
        if (!mod.isEnemyDead)
        {
            PlayStateEntry(mod, state, previous);
        }
    }

    public void Footstep()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnFootstepEvent();
        }
    }

    public void KickDust()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnKickDustEvent();
        }
    }

    public void MooVoice()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnMooVoiceEvent();
        }
    }

    public void SparClack()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnSparClackEvent();
        }
    }

    public void DustShake()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnDustShakeEvent();
        }
    }

    public void DustBurst()
    {
        BeetleBullAI mod = Owner;
        if (mod != null)
        {
            mod.OnDustBurstEvent();
        }
    }

    /// <summary>
    /// Unlike the other receivers, this one checks isEnemyDead itself before playing.
    /// </summary>
    public void SniffVoice()
    {
        BeetleBullAI mod = Owner;
        if (mod != null && !mod.isEnemyDead)
        {
            mod.PlayVoice(BeetleBullSounds.Sniff, SniffVolume);
        }
    }

    /// <summary>
    /// Plays at most one sound per state entry; unlisted states such as Hit or RamHit make none
    /// here.
    /// </summary>
    private static void PlayStateEntry(BeetleBullAI ai, int state, int previous)
    {
        if (state == SniffState)
        {
            ai.PlayVoice(BeetleBullSounds.Sniff, SniffVolume);
        }
        else if (state == ScratchState)
        {
            // Scratch, Flutter, LieDown and StandUp go through CreatureAudioSetup.TransmitOneShot
            // on creatureSFX, while Sniff and HeadShake go through the AI's PlayVoice.
            CreatureAudioSetup.TransmitOneShot(
                ai.creatureSFX, BeetleBullSounds.Scratch, ScratchVolume);
        }
        else if (state == FlutterState)
        {
            CreatureAudioSetup.TransmitOneShot(
                ai.creatureSFX, BeetleBullSounds.Flutter, FlutterVolume);
        }
        else if (state == HeadShakeState)
        {
            ai.PlayVoice(BeetleBullSounds.HeadShake, HeadShakeVolume);
        }
        else if (state == LieDownState)
        {
            CreatureAudioSetup.TransmitOneShot(
                ai.creatureSFX, BeetleBullSounds.LieDown, LieDownVolume);
        }
        else if (state == StandUpState)
        {
            CreatureAudioSetup.TransmitOneShot(
                ai.creatureSFX, BeetleBullSounds.StandUp, StandUpVolume);
        }
        else if (state == ChargeState && previous != HitState && previous != RamHitState)
        {
            // Entering Charge from Hit or RamHit gives no bellow. From any other state,
            // ChargeBellow plays with the Call jaw cue.
            ai.PlayVoiceWithJaw(BeetleBullSounds.ChargeBellow, ChargeBellowVolume, JawCue.Call);
        }
    }
}
