/*
 * Drives what each client sees and hears of the creature: animator parameters, voice, sound-effect
 * and loop audio, the eye-emission flare, and the antler damage triggers. It also runs the
 * owner-side ship siege, which walks the creature to the hangar door and starts a door-rip or
 * harassment routine. UpdatePresentation runs the per-frame chain, and TrackStateLocal turns
 * behaviour-state changes into voice cues. Audio arbitration hinges on AudioAction, which merges
 * local flags, a locally timed action claim and the networked active action with its server-time
 * start. ApplySpawnSnapshot rebuilds a mid-action pose from those networked values, while
 * BeginSiege, MaintainSiege and SenseSiege share the _siege* fields that hold the door pose, the
 * back-out point and the failure flag.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Records when lowering began and drops the local stare claims, so AudioAction falls back to
    /// the networked action; stopping the loop silences the drone, and clearing the bool lets the
    /// animator leave the hold.
    /// </summary>
    [ClientRpc]
    void EndStareHoldClientRpc()
    {
        _stareLowerStart = Time.time;
        _stareDroneLocal = false;
        _audioAction = -1;
        _audioActionUntil = float.NegativeInfinity;
        StopLoopAudio();
        Animator animator = Anim;
        if (animator != null) animator.SetBool(StareHoldHash, false);
    }

    [ClientRpc]
    void CallDistantClientRpc()
    {
        // Skipped while any action claims audio, so the distant call never talks over an action
        // sound.
        if (!isEnemyDead && AudioAction == -1)
            PlayVoice(audio != null ? Pick(audio.CallDistant, audio.CallDistant2) : null);
    }

    /// <summary>
    /// Returns second when first is null, otherwise a coin flip when second exists; with both set
    /// each is picked about half the time, and with both null the result is null.
    /// </summary>
    static AudioClip Pick(AudioClip first, AudioClip second)
        => first == null || (second != null && Random.value < 0.5f) ? second : first;

    void SetActionTrigger(ModerAction action)
    {
        // A hit only fires from locomotion and neither resets other triggers nor claims action
        // audio, so it cannot cut into a running action.
        if (action == ModerAction.Hit)
        {
            if (AnimatorInLocomotion()) Anim.SetTrigger(ActionTriggers[(int)action]);
            return;
        }

        BeginActionAudioLocal(action);
        Animator animator = Anim;
        if (animator == null) return;
        // Clearing every action trigger first keeps a stale queued trigger from firing after this
        // one.
        for (int i = 0; i < ActionTriggers.Length; i++) animator.ResetTrigger(ActionTriggers[i]);
        animator.SetTrigger(ActionTriggers[(int)action]);
    }

    /// <summary>
    /// Lets a client that spawns mid-action catch up: it restores the behaviour state, then replays
    /// the active action from its elapsed point.
    /// </summary>
    void ApplySpawnSnapshot()
    {
        int mood = _behaviourIndex.Value;
        // Only indices 0 to 7 are applied; any other value leaves the local state as is.
        if (mood >= 0 && mood < 8) SwitchToBehaviourStateOnLocalClient(mood);
        int action = _activeAction.Value;
        Animator animator = Anim;
        if (action < 0 || action >= ActionStateHashes.Length || animator == null || isEnemyDead) return;
        // Elapsed time comes from server time minus the networked start, clamped at zero so clock
        // skew cannot make it negative.
        float elapsed = Mathf.Max(0f,
            (float)(NetworkManager.ServerTime.Time - _activeActionStart.Value));
        // Stare has no fixed length; while still raising it resumes the raise clip at the same
        // fraction (1 s raise, 0.25 s elapsed gives 0.25), otherwise it jumps straight into the
        // hold.
        if (action == (int)ModerAction.Stare)
        {
            BeginActionAudioLocal(ModerAction.Stare);
            _stareDroneLocal = true;
            _stareLowerStart = float.NegativeInfinity;
            _lookPlayer = VictimRpc.FromSlot(ModerLookLogic.JoinLookSlot(true, _stareLookSlot.Value));
            animator.SetBool(StareHoldHash, true);
            float raiseSeconds = Seconds(StareUpFrames);
            if (elapsed < raiseSeconds)
                animator.Play(ActionStateHashes[action], 0, elapsed / raiseSeconds);
            else animator.Play(StareHoldStateHash, 0, 0f);
            return;
        }
        float length = Seconds(ActionFrames[action]);
        // An action that has already run its full length is not replayed, leaving plain
        // locomotion.
        if (elapsed >= length) return;
        // Passing elapsed makes the local audio claim end at the same moment the action does.
        BeginActionAudioLocal((ModerAction)action, elapsed);
        if (action == (int)ModerAction.DoorRip) ResumeDoorBedLocal(elapsed);
        // A snapshot id of 0 means no door rip was recorded, so the door is left alone.
        if (action == (int)ModerAction.DoorRip && _doorRipSnapshotId.Value != 0)
        {
            BeginDoorRipLocal(_doorRipSnapshotRoot.Value, _doorRipSnapshotYaw.Value,
                _doorRipSnapshotId.Value, elapsed);
            // Past the open frame the door is already open on the server, so the rip is finished
            // at once.
            if (elapsed >= Seconds(DoorOpenFrame))
                FinishDoorRipLocal(_doorRipSnapshotId.Value);
        }
        animator.Play(ActionStateHashes[action], 0, elapsed / length);
        // Past the pickup frame with a held player, the victim is already in the hand.
        if (action == (int)ModerAction.Throw && elapsed >= Seconds(ThrowPickupFrame) &&
            HeldPlayerIndex.Value >= 0) _victimOnHand = true;
    }

    void UpdatePresentation()
    {
        // Retried every frame until all four sources report success.
        if (!_audioRouted) _audioRouted = RouteAudio();
        TrackStateLocal();
        UpdateAnimatorLocomotion();
        UpdateEyeFlareLocal();
        // Antler triggers deal damage only in a real charge; a bluff charge leaves them off.
        bool damaging = !isEnemyDead && State == ModerState.Charge && !_bluffCharging.Value;
        SetColliderEnabled(antlerTriggerL, damaging);
        SetColliderEnabled(antlerTriggerR, damaging);
        UpdateDoorRipLocal();
        UpdateLoopAudio();
        ReconcilePins();
    }

    /// <summary>
    /// Compares the networked mood and behaviour state against the last values seen here and plays
    /// the matching transition voice once per change.
    /// </summary>
    void TrackStateLocal()
    {
        int mood = Mood.Value;
        // A mood change re-arms the one-time alert.
        if (mood != _seenAudioMood)
        {
            _seenAudioMood = mood;
            _alertPlayed = false;
        }
        int actual = currentBehaviourStateIndex;
        if (actual == _seenState) return;
        // A negative seen state marks the first observation after spawn or a reset; it suppresses
        // the transition voice below.
        bool initial = _seenState < 0;
        int was = _seenState;
        _seenState = actual;
        ModerState now = (ModerState)actual;
        // Leaving Stare clears the look target and stare lowering, except in Siege while a Stare
        // action is still running.
        if (now != ModerState.Stare && (now != ModerState.Siege || _activeAction.Value != (int)ModerAction.Stare))
        {
            _lookPlayer = null;
            _stareLowerStart = float.NegativeInfinity;
            // The drone and the Stare audio claim are only cleared when coming out of Stare or
            // Siege, and only if the claim is the Stare one.
            if (was == (int)ModerState.Stare || was == (int)ModerState.Siege)
            {
                _stareDroneLocal = false;
                if (_audioAction == (int)ModerAction.Stare)
                {
                    _audioAction = -1;
                    _audioActionUntil = float.NegativeInfinity;
                }
            }
        }
        bool calm = mood == (int)ModerMood.Hunt || mood == (int)ModerMood.Stalk;
        bool intense = now == ModerState.Chase || now == ModerState.Charge;
        // The alert stays used through Grab, so Hunt Chase to Grab to Chase does not alert twice;
        // a non-calm mood or any other state re-arms it.
        if (!calm || (!intense && now != ModerState.Grab)) _alertPlayed = false;
        // Example: Hunt mood, Wander to Chase gives alert true; a later Chase to Charge finds
        // _alertPlayed set and falls through to a close roar.
        bool alert = calm && intense && !_alertPlayed;
        // Spawning straight into Grab under a calm mood counts the alert as used.
        if (calm && (intense || (initial && now == ModerState.Grab)))
            _alertPlayed = true;
        // No voice on the first observation, after death, or while an action owns the audio.
        if (initial || isEnemyDead || AudioAction != -1) return;
        switch (now)
        {
            case ModerState.Wander:
            case ModerState.Stalk:
            case ModerState.Stare:
            case ModerState.Grab: break;
            case ModerState.Charge:
            case ModerState.Chase:
                // Falls back to a random close roar when the alert is not due or its clip is
                // missing.
                PlayVoice(audio == null ? null : alert && audio.Alert != null
                    ? audio.Alert : Pick(audio.RoarClose, audio.RoarClose2));
                return;
            case ModerState.Flee:
                PlayVoice(audio != null ? audio.FleeSnort : null); return;
            default: return;
        }
    }

    void UpdateAnimatorLocomotion()
    {
        Animator animator = Anim;
        if (animator == null) return;
        EnsureAnimatorParametersCached();
        float speed = ObservedSpeed();
        _lastObservedSpeed = speed;
        float yawRate = ObservedYawRate();
        // A door rip freezes locomotion even if the body is still drifting.
        bool moving = speed > MovingSpeedThreshold && !isEnemyDead && !_doorRipLocal;
        bool walkingBack = _walkingBack.Value;
        ModerLocomotion run = ModerMoodLogic.LocomotionForSpeed(State, speed, moving,
            walkingBack, _hasTrotParam, _hasWalkBackParam);
        float parameterSpeed;
        // Idle while turning faster than 15 degrees per second plays a pivot shuffle as a walk at
        // PivotMoveSpeed.
        if (run == ModerLocomotion.Idle && Mathf.Abs(yawRate) > 15f && CanPivotShuffle())
        {
            run = ModerLocomotion.Walk;
            parameterSpeed = PivotMoveSpeed;
        }
        else parameterSpeed = ModerMoodLogic.MoveSpeedParameter(run, speed);
        // Trot and WalkBack share the Walk integer; the separate bools below tell them apart when
        // the animator has those parameters.
        int locomotion = run == ModerLocomotion.Trot || run == ModerLocomotion.WalkBack
            ? (int)ModerLocomotion.Walk : (int)run;
        animator.SetInteger(LocomotionHash, locomotion);
        animator.SetFloat(MoveSpeedHash, parameterSpeed);
        if (_hasForwardSpeedParam)
            animator.SetFloat(ForwardSpeedHash, moving ? walkingBack ? -speed : speed : 0f);
        if (_hasTurnRateParam)
        {
            // Normalised to -1..1 against TurnDegreesPerSecond.
            animator.SetFloat(TurnRateHash, Mathf.Clamp(yawRate / TurnDegreesPerSecond, -1f, 1f));
        }
        if (_hasWalkBackParam)
            animator.SetBool(WalkBackHash, moving && walkingBack);
        if (_hasTrotParam)
            animator.SetBool(TrotHash, run == ModerLocomotion.Trot);
    }

    /// <summary>
    /// Allowed only with no active action, no door rip and not dead, in one of the listed states,
    /// and while the turn logic does not suppress shuffling.
    /// </summary>
    bool CanPivotShuffle()
        => !isEnemyDead && !_doorRipLocal && _activeAction.Value == -1 &&
            State is ModerState.Wander or ModerState.Stalk or ModerState.Chase or
            ModerState.Siege or ModerState.Flee && !_turn.SuppressShuffle;

    /// <summary>
    /// Derives turn speed from the transform's yaw, so owner and remote clients use the same
    /// measure.
    /// </summary>
    float ObservedYawRate()
    {
        float yaw = transform.eulerAngles.y;
        float delta = Time.deltaTime;
        float target = 0f;
        if (_hasLastYaw && delta > 0f)
        {
            // DeltaAngle wraps across 360, so 359 to 1 degrees counts as +2, not -358.
            target = Mathf.DeltaAngle(_lastYaw, yaw) / delta;
            // A jump above MaxObservedYawRate, such as a snap or warp, is read as no turn.
            if (Mathf.Abs(target) > MaxObservedYawRate) target = 0f;
        }
        _lastYaw = yaw;
        _hasLastYaw = true;
        // Frame-rate independent smoothing; at 60 fps the blend factor is 1 - e^-0.2, about 0.18.
        _yawRate = Mathf.Lerp(_yawRate, target, 1f - Mathf.Exp(-12f * delta));
        return _yawRate;
    }

    float ObservedSpeed()
    {
        Vector3 position = transform.position;
        // The last position is tracked even on the owner, so a client without ownership starts
        // from a valid sample.
        Vector3 delta = _hasLocomotionPosition ? position - _lastLocomotionPosition : Vector3.zero;
        delta.y = 0f;
        _lastLocomotionPosition = position;
        _hasLocomotionPosition = true;
        if (IsOwner)
        {
            if (agent == null || !agent.enabled) return 0f;
            // The owner reads the navmesh agent's velocity directly.
            return agent.velocity.magnitude;
        }
        // Remote clients estimate horizontal speed from frame-to-frame displacement.
        float instantaneous = Time.deltaTime > 0f
            ? delta.magnitude / Time.deltaTime : 0f;
        // Over 30 m/s is treated as a teleport and read as standing still.
        if (instantaneous > 30f) instantaneous = 0f;
        // At 60 fps the smoothing factor is 1 - e^-0.133, about 0.125.
        _remoteSpeed = Mathf.Lerp(_remoteSpeed, instantaneous,
            1f - Mathf.Exp(-8f * Time.deltaTime));
        return _remoteSpeed;
    }

    /// <summary>
    /// Returns which action owns the audio, or -1: local door rip first, then the local stare
    /// drone, then a live local claim, then the networked action.
    /// </summary>
    int AudioAction
    {
        get
        {
            if (_doorRipLocal) return (int)ModerAction.DoorRip;
            if (_stareDroneLocal) return (int)ModerAction.Stare;
            if (Time.time < _audioActionUntil) return _audioAction;
            int action = _activeAction.Value;
            if (action < 0 || action >= ActionFrames.Length || NetworkManager == null) return -1;
            // A networked Stare holds the claim until it is ended, with no timeout.
            if (action == (int)ModerAction.Stare) return action;
            // Any other networked action releases the claim once server time passes its frame
            // length.
            if (NetworkManager.ServerTime.Time - _activeActionStart.Value >= Seconds(ActionFrames[action])) return -1;
            return action;
        }
    }

    void BeginActionAudioLocal(ModerAction action, float elapsed = 0f)
    {
        // Everything is stopped so the action sound starts clean.
        StopAllAudio();
        _audioAction = (int)action;
        // The claim lasts only the remaining length, e.g. a 2 s action resumed 0.5 s in ends 1.5 s
        // from now; Stare lasts until cleared.
        _audioActionUntil = action == ModerAction.Stare ? float.PositiveInfinity
            : Time.time + Mathf.Max(0f, Seconds(ActionFrames[(int)action]) - elapsed);
    }

    void ResumeDoorBedLocal(float elapsed)
    {
        AudioClip clip = audio != null ? audio.DoorRip : null;
        // Skipped when the resume point lies past the end of the clip.
        if (creatureSFX == null || clip == null || elapsed >= clip.length) return;
        creatureSFX.clip = clip;
        creatureSFX.loop = false;
        creatureSFX.time = elapsed;
        creatureSFX.Play();
    }

    /// <summary>
    /// Picks the loop for creatureSFX: the drone while the stare claims audio, breathing in Wander
    /// with no action, otherwise silence.
    /// </summary>
    void UpdateLoopAudio()
    {
        if (creatureSFX == null) return;
        AudioClip desired = null;
        float volume = 1f;
        if (audio != null && !isEnemyDead)
        {
            if (_stareDroneLocal && AudioAction == (int)ModerAction.Stare)
                desired = audio.StareDrone;
            else if (State == ModerState.Wander && AudioAction == -1)
            {
                desired = audio.BreathLoop;
                volume = BreathLoopVolume;
            }
        }
        if (creatureSFX.clip == desired) return;
        // A non-looping clip on the source is never cut short: it is left alone when silence is
        // wanted and waited out when a loop is wanted.
        if (!creatureSFX.loop && (desired == null || creatureSFX.isPlaying)) return;
        StopLoopAudio();
        creatureSFX.clip = desired;
        creatureSFX.loop = desired != null;
        // Volume returns to 1 on clearing so later one-shots are not quietened by the breath
        // level.
        creatureSFX.volume = desired != null ? volume : 1f;
        if (desired != null) creatureSFX.Play();
    }

    /// <summary>
    /// The non-short-circuit &amp; configures all four sources on every attempt and is true only if
    /// each succeeded.
    /// </summary>
    bool RouteAudio() => CreatureAudioSetup.ConfigureSpatial(creatureSFX, true)
        & CreatureAudioSetup.ConfigureSpatial(creatureVoice, true)
        & CreatureAudioSetup.ConfigureSpatial(footsteps, true)
        & CreatureAudioSetup.ConfigureSpatial(footstepBass, true);

    void PlaySfx(AudioClip clip)
    {
        // Ignored during a door rip so the door bed is not interrupted.
        if (isEnemyDead || AudioAction == (int)ModerAction.DoorRip || creatureSFX == null ||
            clip == null) return;
        // One-shots share creatureSFX with the loops, so any loop is stopped first.
        StopLoopAudio();
        CreatureAudioSetup.TransmitOneShot(creatureSFX, clip, 1f);
    }

    /// <summary>
    /// Unlike PlaySfx it has no door-rip check, so the rip sequence can play its own sounds.
    /// </summary>
    void PlayDoorSfx(AudioClip clip)
    {
        if (isEnemyDead || creatureSFX == null || clip == null) return;
        StopLoopAudio();
        CreatureAudioSetup.TransmitOneShot(creatureSFX, clip, 1f);
    }

    /// <summary>
    /// Voice lines are muted during a door rip.
    /// </summary>
    void PlayVoice(AudioClip clip)
    {
        if (!isEnemyDead && AudioAction != (int)ModerAction.DoorRip)
            CreatureAudioSetup.TransmitOneShot(creatureVoice, clip, 1f);
    }

    void PlayHurtAudioLocal() => PlayVoice(audio != null ? audio.Hurt : null);

    void PlayDeathAudioLocal()
    {
        // Death stops every source, footsteps included, and ignores any action claim.
        StopAllAudio();
        CreatureAudioSetup.TransmitOneShot(creatureVoice, audio != null ? audio.Death : null, 1f);
    }

    void StopLoopAudio()
    {
        // Only a looping clip is stopped; a one-shot in flight keeps playing.
        if (creatureSFX == null || !creatureSFX.loop) return;
        creatureSFX.Stop();
        creatureSFX.clip = null;
        creatureSFX.loop = false;
        creatureSFX.volume = 1f;
    }

    void StopAllAudio()
    {
        if (creatureSFX != null)
        {
            creatureSFX.Stop();
            creatureSFX.clip = null;
            creatureSFX.loop = false;
            creatureSFX.volume = 1f;
        }
        if (creatureVoice != null) creatureVoice.Stop();
        if (footsteps != null) footsteps.Stop();
        if (footstepBass != null) footstepBass.Stop();
    }

    const float EyeFlareRate = 3f;

    /// <summary>
    /// Applies the configured eye emission and caches the eye materials for the flare, counting
    /// matches in one pass and filling the cache in a second.
    /// </summary>
    void ApplyEyeEmission()
    {
        ModerConfig cfg = Config;
        if (cfg == null) return;
        float emission = Mathf.Max(0f, cfg.EyeEmission.Value);
        if (eyeLight != null)
        {
            // A negative value means the base light intensity has not been captured yet; it is
            // taken once.
            if (_baseEyeLightIntensity < 0f) _baseEyeLightIntensity = eyeLight.intensity;
            eyeLight.enabled = emission > 0f;
        }
        if (skinnedMeshRenderers == null) return;
        int count = 0;
        for (int r = 0; r < skinnedMeshRenderers.Length; r++)
        {
            SkinnedMeshRenderer skin = skinnedMeshRenderers[r];
            // sharedMaterials is checked first so renderers without an eye material are not given
            // instanced copies by skin.materials.
            if (skin == null || !UsesEyeMaterial(skin.sharedMaterials)) continue;
            Material[] materials = skin.materials;
            for (int m = 0; m < materials.Length; m++)
                if (materials[m] != null && materials[m].name.StartsWith(EyeMaterialName, System.StringComparison.Ordinal))
                {
                    materials[m].SetFloat("_EmissiveIntensity", emission);
                    materials[m].SetColor("_EmissiveColor", Color.white * emission);
                    count++;
                }
        }
        // With no eye material the cache is empty and the flare loop does nothing.
        if (count == 0) { _eyeMaterials = System.Array.Empty<Material>(); return; }
        _eyeMaterials = new Material[count];
        int cached = 0;
        for (int r = 0; r < skinnedMeshRenderers.Length; r++)
        {
            SkinnedMeshRenderer skin = skinnedMeshRenderers[r];
            if (skin == null || !UsesEyeMaterial(skin.sharedMaterials)) continue;
            Material[] materials = skin.materials;
            for (int m = 0; m < materials.Length; m++)
                if (materials[m] != null && materials[m].name.StartsWith(EyeMaterialName,
                    System.StringComparison.Ordinal) && cached < count)
                    _eyeMaterials[cached++] = materials[m];
        }
    }

    /// <summary>
    /// Moves the flare blend toward 1 while hypnosis flares and back to 0 otherwise, at 3 per
    /// second, so a full swing takes about a third of a second.
    /// </summary>
    void UpdateEyeFlareLocal()
    {
        ModerConfig cfg = Config;
        if (cfg == null) return;
        float baseEmission = Mathf.Max(0f, cfg.EyeEmission.Value);
        // With emission off in config there is no flare.
        if (!(baseEmission > 0f)) return;
        float target = IsHypnosisFlareActive ? 1f : 0f;
        // Once the target is reached no material is touched.
        if (Mathf.Approximately(_eyeFlareBlend, target)) return;
        _eyeFlareBlend = Mathf.MoveTowards(_eyeFlareBlend, target,
            EyeFlareRate * Time.deltaTime);
        // Example: blend 0.5 gives base times (1 + 0.5 × EyeFlareEmissionBoost); a light with base
        // 2 goes to 2 × 1.325 = 2.65.
        float emission = baseEmission * (1f + EyeFlareEmissionBoost * _eyeFlareBlend);
        for (int i = 0; i < _eyeMaterials.Length; i++)
        {
            Material material = _eyeMaterials[i];
            if (material == null) continue;
            material.SetFloat("_EmissiveIntensity", emission);
            material.SetColor("_EmissiveColor", Color.white * emission);
        }
        if (eyeLight != null && _baseEyeLightIntensity >= 0f)
            eyeLight.intensity = _baseEyeLightIntensity * (1f + 0.65f * _eyeFlareBlend);
    }

    static bool UsesEyeMaterial(Material[] materials)
    {
        for (int i = 0; i < materials.Length; i++)
            if (materials[i] != null && materials[i].name.StartsWith(EyeMaterialName,
                System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Resets all local presentation state to spawn defaults and releases any held player and pins.
    /// </summary>
    void ClearLocalPresentation()
    {
        ReleaseHeldLocal(HeldPlayerIndex.Value);
        DetachAllPins();
        EndDoorRipLocal(false, false);
        _lookPlayer = null;
        _stareLowerStart = float.NegativeInfinity;
        _stareDroneLocal = false;
        _audioAction = -1;
        _audioActionUntil = float.NegativeInfinity;
        _lastWalkStep = null;
        _lastRunStep = null;
        // -1 and int.MinValue make TrackStateLocal treat its next call as a first observation with
        // a new mood.
        _seenState = -1;
        _seenAudioMood = int.MinValue;
        _alertPlayed = false;
        _eyeFlareBlend = 0f;
        if (eyeLight != null && _baseEyeLightIntensity >= 0f)
            eyeLight.intensity = _baseEyeLightIntensity;
        StopAllAudio();
        ResetTurnLocal();
    }

    void DestroyEyeMaterials()
    {
        // Destroys the per-renderer material copies cached by ApplyEyeEmission.
        if (_eyeMaterials == null || _eyeMaterials.Length == 0) return;
        for (int i = 0; i < _eyeMaterials.Length; i++)
            if (_eyeMaterials[i] != null) Destroy(_eyeMaterials[i]);
        _eyeMaterials = System.Array.Empty<Material>();
    }

    // Discovered on first use; while no door is found the search is retried
    // at most every five seconds.
    HangarShipDoor ShipDoor
    {
        get
        {
            if (_shipDoor == null && Time.time >= _shipDoorSearchedAt + ShipDoorSearchInterval)
            {
                _shipDoorSearchedAt = Time.time;
                _shipDoor = Object.FindObjectOfType<HangarShipDoor>();
            }
            return _shipDoor;
        }
    }

    /// <summary>
    /// Starts a siege: it sets the deadline, clears progress, decides on harassment and computes
    /// the door pose before the first step.
    /// </summary>
    void BeginSiege(float now)
    {
        _siegeDeadline = now + SiegeTimeoutSeconds;
        _siegeProgress = default;
        _siegeRecoveryUsed = false;
        _siegeFailed = false;
        _siegeOpenedDoor = false;
        _siegeMoving = false;
        // Starting inside the ship means it must first back out through the door.
        _siegeBackingOut = InsideShip(base.transform.position, base.transform.eulerAngles.y);
        _siegeHarassment = ModerMoodLogic.ShouldHarassShipBeforeSiege(_agitation,
            _shipHarassmentCount, _siegeFromQuarryHandover,
            Config != null && Config.PreSiegeHarassmentEnabled.Value,
            DynamicDirectorActive);
        // The handover flag only counts for the siege it starts.
        _siegeFromQuarryHandover = false;
        HangarShipDoor door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null || agent == null || !agent.enabled)
        {
            _siegeFailed = true;
            return;
        }
        DoorRipPose(door, out _siegeRoot, out _siegeYaw);
        // A door pose that lands inside the ship cannot be used.
        if (InsideShip(_siegeRoot, _siegeYaw)) { _siegeFailed = true; return; }
        if (_siegeBackingOut)
        {
            // The back-out point lies behind the door root along the door yaw, by the reach offset
            // plus the agent radius, and must sample onto the navmesh.
            Vector3 outside = _siegeRoot - Quaternion.Euler(0f, _siegeYaw, 0f) * Vector3.forward *
                (DoorReachOffset().magnitude + agent.radius);
            if (!SampleDoorPose(outside, _siegeYaw, out _siegeBackoutRoot))
            { _siegeFailed = true; return; }
        }
        targetPlayer = ShipQuarry();
        MaintainSiege();
    }

    /// <summary>
    /// Returns true when quarry tracking switches the mood to Siege; never while a siege, doorway
    /// run or ship pursuit is already active.
    /// </summary>
    bool StepQuarry(ModerState state, float now)
    {
        if (state == ModerState.Siege || _siegeDoorway || _shipPursuing) return false;
        // Only a chase names an intended target; other states pass None.
        ModerPlayer intended = state == ModerState.Chase
            ? PlayerRef(_senseTarget) : ModerPlayer.None;
        if (!ModerMoodLogic.StepQuarry(ref _quarry, state, intended, QuarryOccupant(), now,
                FillSheltered(), SiegeGate(now))) return false;
        Mood.Value = (int)ModerMood.Siege;
        _lastRollTime = now;
        _rollPending = false;
        if (Verbose) Plugin.Log?.LogInfo(
            "[ModerAI] Siege (target " + PlayerName(VictimRpc.FromSlot(_quarry.Slot)) +
            " sheltered in the ship).");
        return true;
    }

    // One snapshot of every precondition the gate models.
    ModerSiegeGate SiegeGate(float now)
    {
        StartOfRound round = StartOfRound.Instance;
        HangarShipDoor door = ShipDoor;
        return new ModerSiegeGate
        {
            SiegeEnabled = Config.SiegeEnabled.Value,
            SiegeWeight = Config.SiegeWeight.Value,
            DoorPointKnown = door != null && door.outsideDoorPoint != null,
            DoorsClosed = round.hangarDoorsClosed,
            ShipLanded = round.shipHasLanded,
            ShipLeaving = round.shipIsLeaving,
            CoolingDown = now < _nextSiegeTime,
        };
    }

    /// <summary>
    /// Reuses the array and reallocates it only when the player count changes.
    /// </summary>
    bool[] FillSheltered()
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        if (_sheltered == null || _sheltered.Length != players.Length)
            _sheltered = new bool[players.Length];
        for (int i = 0; i < players.Length; i++)
            _sheltered[i] = IsSheltered(players[i]);
        return _sheltered;
    }

    /// <summary>
    /// Flags failure when the door is unreachable, the ship is leaving or not landed, the deadline
    /// has passed, a set quarry slot has no player, or the doors are closed and may not be ripped.
    /// </summary>
    void SenseSiege(ref ModerSenses s, float now)
    {
        StartOfRound round = StartOfRound.Instance;
        HangarShipDoor door = ShipDoor;
        bool attainable = !_siegeFailed && door != null && door.outsideDoorPoint != null &&
            agent != null && agent.enabled && !round.shipIsLeaving && round.shipHasLanded &&
            now < _siegeDeadline;
        if (!attainable || (_shipQuarry.Slot >= 0 && ShipQuarry() == null) ||
            (round.hangarDoorsClosed && !ModerMoodLogic.CanRipDoor(SiegeGate(now))))
        { s.SiegeFailed = true; return; }
        // An open door only counts once back-out is done and the approach is Ready.
        s.AtOpenDoor = !round.hangarDoorsClosed && !_siegeBackingOut &&
            DoorApproachDecision(now) == ModerDoorApproach.Ready;
    }

    void MaintainSiege()
    {
        // Nothing changes while a door-rip or harassment routine is running.
        if (_siegeFailed || _actionRoutine != null) return;
        float now = Time.time;
        ModerDoorApproach approach = DoorApproachDecision(now);
        // Recover is a one-time warp onto the sampled door pose facing the door; if sampling or
        // the warp fails the siege ends.
        if (approach == ModerDoorApproach.Recover)
        {
            _siegeRecoveryUsed = true;
            if (!SampleDoorPose(_siegeRoot, _siegeYaw, out Vector3 recovered) ||
                !agent.Warp(recovered))
            { _siegeFailed = true; Halt(); return; }
            transform.rotation = Quaternion.Euler(0f, _siegeYaw, 0f);
            _siegeBackingOut = false;
            approach = DoorApproachDecision(now);
        }
        if (approach == ModerDoorApproach.Abort)
        { _siegeFailed = true; Halt(); return; }
        if (_siegeBackingOut)
        {
            // Back-out ends within 1 m of its point and only once outside the ship.
            if (Vector3.Distance(transform.position, _siegeBackoutRoot) <= 1f &&
                !InsideShip(transform.position, transform.eulerAngles.y))
                _siegeBackingOut = false;
            else
            {
                WalkSiegeTo(_siegeBackoutRoot);
                return;
            }
            _siegeMoving = false;
        }
        if (approach == ModerDoorApproach.Walk) { WalkSiegeTo(_siegeRoot); return; }
        Halt();
        _siegeMoving = false;
        // Only closed doors start a routine here; an open door is reported through SenseSiege's
        // AtOpenDoor instead.
        if (approach == ModerDoorApproach.Ready && StartOfRound.Instance.hangarDoorsClosed)
        {
            // The door pose and the gate are checked again at the moment of starting, since either
            // may have changed since BeginSiege.
            if (InsideShip(_siegeRoot, _siegeYaw)) { _siegeFailed = true; return; }
            ModerSiegeGate gate = SiegeGate(now);
            if (!ModerMoodLogic.CanRipDoor(gate)) { _siegeFailed = true; return; }
            _actionRoutine = StartCoroutine(_siegeHarassment
                ? ShipHarassmentRoutine() : DoorRipRoutine());
        }
    }
}
