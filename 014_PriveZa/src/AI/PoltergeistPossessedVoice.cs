using System.Collections.Generic;
using PriveZa.AI.Voice;
using GameNetcodeStuff;
using UnityEngine;

namespace PriveZa.AI;

/// <summary>
/// Makes a possessed survivor sound like the thing using them.
/// </summary>
/// <remarks>
/// <para>
/// Adds a sample-level voice effect to the audio source the victim's own voice
/// already comes out of, and looks after the victim's slot in the vanilla
/// voice-pitch target array while the possession lasts.
/// </para>
/// <para>
/// Everything that was added is removed again, and everything that already
/// existed is put back, when the possession ends or the victim dies.
/// </para>
/// </remarks>
public sealed class PoltergeistPossessedVoice : MonoBehaviour
{
    /// <summary>
    /// The victim this component sits on; every static lookup matches instances by this reference,
    /// never by client id.
    /// </summary>
    private GameNetcodeStuff.PlayerControllerB _victim;
    private AudioSource _source;
    private AudioDistortionFilter _distortion;
    private AudioEchoFilter _echo;
    /// <summary>
    /// Our own sample-level voice-effects component on the victim's
    /// AudioSource.
    /// </summary>
    private PossessedVoiceDsp _dsp;
    // Tracked separately from `_distortion != null`, because the two cases
    // are cleaned up differently:
    //
    //   * An effect that already existed is not ours. It gets its saved
    //     settings back and stays on the source.
    //   * An effect we added is ours to remove.
    private bool _addedDistortion;
    /// <summary>
    /// Same rule as the distortion flag: only an echo we created is destroyed, an existing one gets
    /// its saved settings back.
    /// </summary>
    private bool _addedEcho;
    /// <summary>
    /// Set whenever ReattachDsp runs, including when it reuses a DSP already on the source, so a
    /// reused DSP is released on restore too.
    /// </summary>
    private bool _addedDsp;

    /// <summary>
    /// Settings read back by RestoreFilters for effects that were already on the source; they only
    /// matter while the matching "added" flag is false.
    /// </summary>
    private bool _savedDistortionEnabled;
    private float _savedDistortionLevel;
    private bool _savedEchoEnabled;
    private float _savedEchoDelay;
    private float _savedEchoDecay;
    private float _savedEchoWetMix;
    private float _savedEchoDryMix;

    /// <summary>
    /// True only while the pitch slot holds our value, so RestorePitch writes 1 back at most once
    /// per application.
    /// </summary>
    private bool _pitchApplied;
    private float _pitchWritten = 1f;
    // Resolved on every ApplyFilters call.
    private PossessedVoiceRoute _route = PossessedVoiceRoute.FallbackDsp;

    /// <summary>
    /// Starts at zero, so the first LateUpdate runs a full reassert straight away.
    /// </summary>
    private float _selfCheckTimer;
    private const float SelfCheckInterval = 0.25f;

    /// <summary>
    /// Counts only while the route wants receiver DSP and no source exists; any other frame resets
    /// it and re-arms the warning.
    /// </summary>
    private float _sourcelessSeconds;
    private bool _sourcelessWarned;
    private const float MissingSourceWarnSeconds = 2f;

    private bool _engagedLogged;
    private bool _restoreLogged;

    // One-shot probe, armed when the effect engages: after a delay it logs
    // how many frames the DSP processed and whether the pitch target we wrote
    // is still in place or was overwritten by someone else.
    private bool _pitchProbePending;
    private float _pitchProbeTimer;
    private const float PitchProbeDelay = 1.0f;

    /// <summary>
    /// Every live instance, used by the static reassert helpers; entries leave through both
    /// TearDown and OnDestroy.
    /// </summary>
    private static readonly List<PoltergeistPossessedVoice> Active = new List<PoltergeistPossessedVoice>();

    private static PoltergeistConfig Cfg => Plugin.ModConfig;

    internal static bool AnyActive => Active.Count > 0;

    internal static void Attach(PlayerControllerB victim)
    {
        if (victim == null) return;
        if (Cfg == null)
        {
            Plugin.Log.LogError("[PossessedVoice] Attach called before the config existed; the possessed voice will not engage.");
            return;
        }
        if (!Cfg.PossessedVoiceFilterEnabled.Value)
        {
            Plugin.Log.LogWarning("[PossessedVoice] PossessedVoiceFilterEnabled is false - the possessed voice is OFF by configuration, not by failure. Set it true to hear the possession.");
            return;
        }
        // At most one instance per victim, so repeated Attach calls during one possession are
        // no-ops.
        if (victim.GetComponent<PoltergeistPossessedVoice>() != null) return;
        victim.gameObject.AddComponent<PoltergeistPossessedVoice>().Configure(victim);
    }

    internal static void Detach(PlayerControllerB victim)
    {
        if (victim == null) return;
        var component = victim.GetComponent<PoltergeistPossessedVoice>();
        if (component != null) component.TearDown();
    }

    // Re-writes the pitch target slot for the given player, if that player
    // is currently possessed.
    internal static void ReassertPitchFor(PlayerControllerB player)
    {
        // Stops at the first match, which relies on Attach keeping one instance per victim.
        for (int i = 0; i < Active.Count; i++)
        {
            var active = Active[i];
            if (active != null && active._victim == player)
            {
                active.ApplyPitch();
                return;
            }
        }
    }

    /// <summary>
    /// Re-applies the filter and DSP parameters for the given player right
    /// away rather than on the next self-check interval.
    /// </summary>
    internal static void Refresh(PlayerControllerB victim)
    {
        if (victim == null) return;
        var component = victim.GetComponent<PoltergeistPossessedVoice>();
        if (component != null) component.ApplyFilters();
    }

    internal static void ReassertAll()
    {
        // Iterates backwards because ApplyFilters can tear down an instance, which removes it from
        // Active mid-loop.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            var active = Active[i];
            if (active == null) continue;
            active.ApplyFilters();
            active.ApplyPitch();
        }
    }

    private void Configure(PlayerControllerB victim)
    {
        _victim = victim;
        // Registered before the first apply, so a failure inside ApplyFilters still finds this
        // entry for TearDown to remove.
        Active.Add(this);
        ApplyFilters();
        ApplyPitch();
    }

    private void ApplyFilters()
    {
        if (_victim == null || Cfg == null) return;

        try
        {
            _route = PossessedVoiceRouting.Choose(
                Cfg.PossessedVoiceFilterEnabled.Value,
                SenderProcessed(_victim));
            // A route without receiver DSP removes everything we added, so the voice is never
            // processed twice.
            if (!PossessedVoiceRouting.UsesReceiverDsp(_route))
            {
                RestoreFilters();
                return;
            }

            var current = _victim.currentVoiceChatAudioSource;
            if (current != _source)
            {
                // The source changed, so whatever is on the old one is no
                // longer ours to manage.
                RestoreFilters();
                _source = current;
                if (_source != null)
                {
                    CaptureAndAddFilters();
                }
            }
            else if (_source != null)
            {
                EnsureMissingFilters();
            }

            // No source yet is normal before the victim's first transmission; LateUpdate keeps
            // retrying and warns after two seconds.
            if (_source == null) return;

            // Dead or walkie-talkie speech only bypasses the effect; the components stay so the
            // next self-check can re-enable them.
            bool bypass = _victim.isPlayerDead
                || _victim.speakingToWalkieTalkie
                || !Cfg.PossessedVoiceFilterEnabled.Value;

            if (_distortion != null)
            {
                _distortion.enabled = false;
                // Clamped settings that leave distortion disabled and fully dry; the DSP is the
                // only active effect.
                _distortion.distortionLevel = Mathf.Clamp01(0f);
            }

            if (_echo != null)
            {
                _echo.enabled = false;
                _echo.delay = Mathf.Clamp(110f, 10f, 5000f);
                _echo.decayRatio = Mathf.Clamp(0.45f, 0f, 1f);
                _echo.wetMix = Mathf.Clamp01(0f);
                _echo.dryMix = 1f;
            }

            if (_dsp != null)
            {
                // Parameters, not toggles: the DSP keeps running and just
                // passes the voice through while suppressed.
                _dsp.DemonLayerMix = Mathf.Clamp(0.5f, 0f, 2f);
                _dsp.RingFrequency = Mathf.Clamp(48f, 10f, 400f);
                _dsp.RingMix = Mathf.Clamp01(0.15f);
                _dsp.NoiseGateMix = Mathf.Clamp01(0.018f);
                _dsp.BitcrushMix = Mathf.Clamp01(0.05f);
                _dsp.Drive = Mathf.Clamp(1.3f, 1f, 8f);
                _dsp.EffectEnabled = !bypass;
            }

            LogEngagedOnce();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[PossessedVoice] Failed to apply; will retry through possession reconciliation: {ex}");
            // Tearing down on failure restores whatever was changed; reattaching is left to the
            // next Attach.
            TearDown();
        }
    }

    /// <summary>
    /// Whether the possessing poltergeist reports that the victim's voice is
    /// already processed on the sending side.
    /// </summary>
    private static bool SenderProcessed(PlayerControllerB victim)
    {
        var possessionLock = victim.GetComponent<PoltergeistPossessionLock>();
        var poltergeist = possessionLock != null ? possessionLock.Poltergeist : null;
        return poltergeist != null && poltergeist.PossessedVoiceSenderProcessed;
    }

    /// <summary>
    /// Adds our effects to a newly resolved source. Only components we created
    /// are removed again on teardown.
    /// </summary>
    private void CaptureAndAddFilters()
    {
        EnsureMissingFilters();
    }

    private void EnsureMissingFilters()
    {
        if (_dsp == null) ReattachDsp();
    }

    private void ReattachDsp()
    {
        if (_source == null) return;
        _dsp = _source.gameObject.GetComponent<PossessedVoiceDsp>();
        // A DSP that is releasing is about to be destroyed, so a fresh one is added beside it
        // instead of reusing it.
        if (_dsp == null || _dsp.IsReleasing)
        {
            _dsp = _source.gameObject.AddComponent<PossessedVoiceDsp>();
        }
        _addedDsp = true;
    }

    private void RestoreFilters()
    {
        if (_distortion != null)
        {
            if (_addedDistortion)
            {
                Object.Destroy(_distortion);
            }
            else
            {
                _distortion.distortionLevel = _savedDistortionLevel;
                _distortion.enabled = _savedDistortionEnabled;
            }
        }
        if (_echo != null)
        {
            if (_addedEcho)
            {
                Object.Destroy(_echo);
            }
            else
            {
                _echo.delay = _savedEchoDelay;
                _echo.decayRatio = _savedEchoDecay;
                _echo.wetMix = _savedEchoWetMix;
                _echo.dryMix = _savedEchoDryMix;
                _echo.enabled = _savedEchoEnabled;
            }
        }
        if (_dsp != null && _addedDsp)
        {
            // Release silences the effect right away; the component itself is
            // removed shortly after.
            _dsp.BeginRelease();
            Object.Destroy(_dsp, 0.1f);
        }

        _distortion = null;
        _echo = null;
        _dsp = null;
        _addedDistortion = false;
        _addedEcho = false;
        _addedDsp = false;
        // Clearing the source makes the next ApplyFilters treat the same source as new and capture
        // it again.
        _source = null; // log this source again if it comes back
        _engagedLogged = false;
    }

    private void ApplyPitch()
    {
        var soundManager = SoundManager.Instance;
        if (_victim == null || soundManager == null || Cfg == null) return;

        if (_victim.isPlayerDead || _victim.speakingToWalkieTalkie
            || Mathf.Approximately(1f, 1f))
        {
            RestorePitch();
            return;
        }

        var targets = soundManager.playerVoicePitchTargets;
        // playerClientId is ulong; the cast compare rejects ids past the array end before
        // indexing.
        if (targets == null || _victim.playerClientId >= (ulong)targets.Length) return;

        _pitchWritten = Mathf.Clamp(1f, 0.25f, 3.0f);
        // Other code may overwrite this slot; ReassertPitchFor and the self-check write it again.
        targets[_victim.playerClientId] = _pitchWritten;
        _pitchApplied = true;
    }

    private void RestorePitch()
    {
        if (!_pitchApplied) return;
        _pitchApplied = false;

        var soundManager = SoundManager.Instance;
        if (_victim == null || soundManager == null) return;
        var targets = soundManager.playerVoicePitchTargets;
        if (targets == null || _victim.playerClientId >= (ulong)targets.Length) return;

        // Writes 1, not the value seen before possession, so an earlier custom pitch in this slot
        // is not kept.
        targets[_victim.playerClientId] = 1f;
    }

    private void LogEngagedOnce()
    {
        if (_engagedLogged || _source == null) return;
        if (_dsp == null) return;
        _engagedLogged = true;

        // The probe is armed only when engaging is logged, so it runs once per captured source.
        _pitchProbePending = true;
        _pitchProbeTimer = PitchProbeDelay;

        // "Engaged" means the effect is present on this client.
        bool isLocal = _victim != null
            && StartOfRound.Instance != null
            && StartOfRound.Instance.localPlayerController == _victim;
        string active = (_distortion == null ? "distortion(off) " : (_addedDistortion ? "distortion " : "distortion(existing) "))
            + (_echo == null ? "echo(off) " : (_addedEcho ? "echo " : "echo(existing) "))
            + (_addedDsp ? "dsp" : "dsp(none)");
        PoltergeistAI.LogDebug($"[PossessedVoice] Engaged on {SafeName()} (isLocalPlayer={isLocal}"
            + (isLocal ? ", local player - inaudible to self by design" : string.Empty)
            + $"), source resolved=yes (" + _source.gameObject.name + "), added: " + active + ", "
            + $"pitch target={_pitchWritten:0.###}.");
    }

    private void ProbePitchOnce()
    {
        _pitchProbePending = false;

        // Frames the callback has processed. Zero does not prove audible output;
        // positive frames only prove this client's callback consumed input.
        long dspFrames = _dsp != null ? _dsp.ProcessedFrames : 0L;
        PoltergeistAI.LogDebug($"[PossessedVoice] Audio callback probe: {dspFrames} frames processed on {SafeName()}; "
            + "zero can mean the speaker has not transmitted. This measures DSP activity, not final mixer output.");

        if (!_pitchApplied) return;
        var soundManager = SoundManager.Instance;
        if (_victim == null || soundManager == null) return;
        var targets = soundManager.playerVoicePitchTargets;
        if (targets == null || _victim.playerClientId >= (ulong)targets.Length)
        {
            Plugin.Log.LogWarning("[PossessedVoice] Pitch readback for " + SafeName()
                + " found no usable playerVoicePitchTargets slot - relying on the DSP demon layer for the deep voice.");
            return;
        }

        float read = targets[_victim.playerClientId];
        // 0.02 tolerance allows float noise; a larger gap means something else wrote the slot
        // after us.
        if (Mathf.Abs(read - _pitchWritten) <= 0.02f)
        {
            PoltergeistAI.LogDebug($"[PossessedVoice] Pitch readback for {SafeName()}: wrote {_pitchWritten:0.###}, "
                + $"read {read:0.###} after {PitchProbeDelay:0.#}s - the requested pitch target remains set (actual mixer output is not measured).");
        }
        else
        {
            Plugin.Log.LogWarning("[PossessedVoice] Pitch readback for " + SafeName()
                + $": wrote {_pitchWritten:0.###} but read "
                + $"{read:0.###} after {PitchProbeDelay:0.#}s - mixer pitch appears overridden by another "
                + "mod (MoreCompany/Mirage), relying on DSP demon layer.");
        }
    }

    private string SafeName()
    {
        if (_victim == null) return "<null victim>";
        var name = _victim.playerUsername;
        if (string.IsNullOrEmpty(name)) name = _victim.gameObject.name;
        return $"{name}#{_victim.playerClientId}";
    }

    private void LateUpdate()
    {
        var possessionLock = _victim != null ? _victim.GetComponent<PoltergeistPossessionLock>() : null;
        // Any lost precondition, including the lock releasing or the config turning off, ends the
        // effect on the next frame.
        if (possessionLock == null || !possessionLock.Holds || _victim == null || _victim.isPlayerDead || Cfg == null || !Cfg.PossessedVoiceFilterEnabled.Value)
        {
            TearDown();
            return;
        }

        // Self-checks run every 0.25 s; at 60 fps that is about every 15 frames.
        _selfCheckTimer -= Time.deltaTime;
        if (_selfCheckTimer <= 0f)
        {
            _selfCheckTimer = SelfCheckInterval;

            // The voice source can change over time (walkie talkie, first
            // transmission), so it is re-checked periodically.
            ApplyFilters();
            ApplyPitch();
        }

        if (_pitchProbePending)
        {
            _pitchProbeTimer -= Time.deltaTime;
            if (_pitchProbeTimer <= 0f) ProbePitchOnce();
        }

        if (_source == null && PossessedVoiceRouting.UsesReceiverDsp(_route))
        {
            // Expected only while a speaker has not transmitted.
            _sourcelessSeconds += Time.deltaTime;
            if (!_sourcelessWarned && _sourcelessSeconds >= MissingSourceWarnSeconds)
            {
                _sourcelessWarned = true;
                Plugin.Log.LogWarning("[PossessedVoice] Attached to " + SafeName()
                    + " but currentVoiceChatAudioSource has been null for "
                    + $"{MissingSourceWarnSeconds:0.#}s - the DSP layer is not in the chain. Pitch "
                    + "modulation is unaffected. This is normal only if the player has "
                    + "never transmitted.");
            }
        }
        else
        {
            _sourcelessSeconds = 0f;
            _sourcelessWarned = false;
        }
    }

    private void TearDown()
    {
        // Restore runs before Destroy so filters and pitch are put back even though OnDestroy
        // repeats it harmlessly.
        Restore();
        Active.Remove(this);
        Destroy(this);
    }

    private void OnDestroy()
    {
        // Covers destruction not started by TearDown, such as the player object being unloaded;
        // Restore does nothing the second time because its flags and references are already
        // cleared.
        Restore();
        Active.Remove(this);
    }

    private void Restore()
    {
        // Captured before restoring, since both restore calls clear what it reads.
        bool wasApplied = _pitchApplied || _source != null;
        RestorePitch();
        RestoreFilters();

        if (wasApplied && !_restoreLogged)
        {
            _restoreLogged = true;
            Plugin.Log.LogInfo($"[PossessedVoice] Restored {SafeName()}: filters removed, pitch target returned to 1.");
        }
    }
}
