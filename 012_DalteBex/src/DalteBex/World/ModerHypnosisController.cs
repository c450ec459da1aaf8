/*
 * Drives a per-player hypnosis effect on the local client for the enemy this component sits on.
 * Update records the local camera's local position, and LateUpdate builds a ModerHypnosisSample
 * from offer, eligibility, distance, gaze angle and line of sight. That sample is fed to the pure
 * ModerHypnosisLogic state machine, and each transition it returns is reported to the ModerAI.
 * While engaged, the controller raises fear and insanity, turns the player's body and camera
 * toward the eyes, and fades in a looping resonance sound. Static fields hold the single owning
 * controller and its player, which all instances and the input hook ScaleLocalLookInput read.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using DalteBex.AI;
using ObnoTec.Shared;

namespace DalteBex.World;

/// <summary>
/// Its Update and LateUpdate run after those of components with a lower execution order in the same
/// frame.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(10_000)]
public sealed class ModerHypnosisController : MonoBehaviour
{
    /// <summary>
    /// Peak resonance volume; at the fade speed below, fading fully in or out takes 0.24 / 2.5 =
    /// 0.096 seconds.
    /// </summary>
    private const float ResonancePeakVolume = 0.24f;
    private const float ResonanceFadeSpeed = 2.5f;

    /// <summary>
    /// Every controller since Awake, removed in OnDestroy; ClearAll walks it to reset each one.
    /// </summary>
    private static readonly List<ModerHypnosisController> Live = new();
    /// <summary>
    /// At most one controller owns hypnosis at a time. Only that owner sets or clears these fields,
    /// through the Acquired transition and ReleaseOwnership.
    /// </summary>
    private static ModerHypnosisController _activeOwner;
    private static PlayerControllerB _activePlayer;

    private ModerAI _ai;
    private ModerHypnosisState _state;
    /// <summary>
    /// The camera's local position from Update and the frame it was taken in. LateUpdate uses it
    /// only when the frame matches; -1 means no sample yet.
    /// </summary>
    private Vector3 _cameraSample;
    private int _cameraSampleFrame = -1;
    /// <summary>
    /// The StartOfRound whose teleport event currently has OnPlayerTeleported attached, so that
    /// exact instance can be detached later.
    /// </summary>
    private StartOfRound _teleportWatch;
    private AudioSource _resonanceSource;
    private float _resonanceVolume;
    private bool _wasEngaged;
    /// <summary>
    /// Set every LateUpdate; while true, ScaleLocalLookInput leaves mouse input untouched.
    /// </summary>
    private bool _externalCameraOwnerActive;

    internal bool IsLocalEngaged => _state.Engaged && _activeOwner == this;

    /// <summary>
    /// Walks backwards so RemoveAt on destroyed entries does not skip the next item. Resets each
    /// controller without a server report, then clears the shared owner slot even if no controller
    /// held it.
    /// </summary>
    internal static void ClearAll()
    {
        for (int index = Live.Count - 1; index >= 0; index--)
        {
            ModerHypnosisController controller = Live[index];
            if (controller == null)
            {
                Live.RemoveAt(index);
                continue;
            }

            controller.ResetLocalState(notifyServer: false);
        }

        _activeOwner = null;
        _activePlayer = null;
    }

    /// <summary>
    /// Input hook that scales the local player's look input in place. It returns with the input
    /// unchanged unless an engaged owner exists, the camera is not externally driven, the player is
    /// the owned player and still base-eligible, and hypnosis is enabled.
    /// </summary>
    internal static void ScaleLocalLookInput(PlayerControllerB player, ref Vector2 inputVector)
    {
        ModerHypnosisController owner = _activeOwner;
        if (owner == null || !owner._state.Engaged || owner._externalCameraOwnerActive ||
            player == null || player != _activePlayer)
        {
            return;
        }

        ModerAI ai = owner._ai;
        if (ai == null || ai.isEnemyDead || !ai.IsSpawned ||
            !IsPlayerEligibleBase(player))
        {
            return;
        }

        ModerConfig config = Plugin.ModerConfig;
        if (config == null || !config.HypnosisEnabled.Value)
        {
            return;
        }

        Transform camera = player.gameplayCamera != null ? player.gameplayCamera.transform : null;
        if (camera == null)
        {
            return;
        }

        // Target angles are recomputed from the live camera position, not taken from the
        // LateUpdate sample, so they match this frame's input.
        Vector3 delta = ai.HypnosisEyePosition - camera.position;
        if (!ModerHypnosisLogic.TargetAnglesFromVector(delta.x, delta.y, delta.z,
                out float targetYaw, out float targetCameraUp))
        {
            return;
        }

        float currentYaw = PlayerLook.BodyOf(player).eulerAngles.y;
        float currentCameraUp = ReadCameraUp(player, camera);
        float yawError = ModerHypnosisLogic.DeltaAngle(currentYaw, targetYaw);
        // Pitch error needs no wrapping, because camera-up values stay within about -80 to 60
        // degrees.
        float pitchError = targetCameraUp - currentCameraUp;
        float resistance = config.HypnosisMouseResistance.Value;
        // An axis whose input sign matches its error uses the larger of the two scales, and every
        // other axis uses the configured scale. With 0.22 and 0.55, and yawError +30: inputX 10
        // becomes 5.5, and -10 becomes -2.2.
        ModerHypnosisLogic.ScaleLookInput(inputVector.x, inputVector.y, yawError, pitchError,
            resistAway: resistance,
            resistToward: ModerHypnosisLogic.DefaultTuning.MouseResistanceToward,
            out float outX,
            out float outY);

        inputVector.x = outX;
        inputVector.y = outY;
    }

    private void Awake()
    {
        _ai = GetComponent<ModerAI>();
        // The Contains check keeps a controller from being registered twice.
        if (!Live.Contains(this))
        {
            Live.Add(this);
        }
    }

    private void OnEnable()
    {
        BindTeleportWatch();
    }

    private void OnDisable()
    {
        UnbindTeleportWatch();
        // Resetting on disable releases the shared slot, so a disabled controller cannot keep
        // holding the player.
        ResetLocalState(notifyServer: false);
    }

    private void OnDestroy()
    {
        UnbindTeleportWatch();
        ResetLocalState(notifyServer: false);
        Live.Remove(this);
    }

    /// <summary>
    /// Records the camera's local position before LateUpdate runs.
    /// PlayerLook.CameraMovedByAnotherOwner later compares it against the camera to see whether
    /// something else moved it.
    /// </summary>
    private void Update()
    {
        if (_ai == null || !_ai.IsSpawned || _ai.isEnemyDead)
        {
            return;
        }

        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network != null ? network.localPlayerController : null;
        if (player == null || player.gameplayCamera == null)
        {
            return;
        }

        _cameraSampleFrame = Time.frameCount;
        _cameraSample = player.gameplayCamera.transform.localPosition;
    }

    /// <summary>
    /// An exception is logged and local state reset without a server report, so the next frame
    /// starts from default state instead of a half-applied one.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            StepLocalHypnosis();
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogError($"[ModerHypnosis] LateUpdate failed: {exception}");
            ResetLocalState(notifyServer: false);
        }
    }

    private void StepLocalHypnosis()
    {
        if (_ai == null)
        {
            // Without an AI, the sound can still fade out.
            UpdateResonanceAudio(active: false, Time.deltaTime);
            return;
        }

        // Runs every frame so the listener moves over when StartOfRound.Instance changes.
        BindTeleportWatch();
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network != null ? network.localPlayerController : null;
        StartOfRound round = StartOfRound.Instance;
        ModerConfig config = Plugin.ModerConfig;
        float dt = Time.deltaTime;

        bool allowShip = false;
        // The && chain stops early, so allowShip stays false whenever an earlier condition fails.
        bool offeredRaw = _ai.IsSpawned &&
            !_ai.isEnemyDead &&
            config != null &&
            config.HypnosisEnabled.Value &&
            round != null &&
            !round.inShipPhase &&
            !round.shipIsLeaving &&
            !round.newGameIsLoading &&
            !round.allPlayersDead &&
            _ai.IsOfferingHypnosisTo(player, out allowShip);
        // When another controller owns the slot, this one reports no offer. If it was engaged,
        // StepState then returns BrokenByInvalid.
        bool offered = _activeOwner != null && _activeOwner != this ? false : offeredRaw;

        bool playerValid = offered && IsPlayerEligible(player, allowShip);
        ModerHypnosisSample sample = default;
        sample.Offered = offered;
        sample.PlayerValid = playerValid;
        sample.Now = Time.time;

        Transform camera = playerValid && player.gameplayCamera != null
            ? player.gameplayCamera.transform
            : null;
        // External camera control counts only when this frame's Update sample exists to compare
        // against.
        bool externalCameraOwner = camera != null && _cameraSampleFrame == Time.frameCount &&
            PlayerLook.CameraMovedByAnotherOwner(camera, _cameraSample);
        _externalCameraOwnerActive = externalCameraOwner;

        Vector3 eyePosition = _ai.HypnosisEyePosition;
        // Without a usable camera, the sample becomes invalid with infinite distance and a
        // 180-degree angle. StepState then breaks or stays idle, and line of sight stays false by
        // default.
        if (camera != null && !externalCameraOwner)
        {
            Vector3 toEyes = eyePosition - camera.position;
            sample.Distance = toEyes.magnitude;
            sample.AngleToEyesDegrees = sample.Distance > 0.001f
                ? Vector3.Angle(camera.forward, toEyes)
                : 0f;
            sample.HasLineOfSight = HasClearHypnosisLos(camera.position, eyePosition);
        }
        else
        {
            sample.PlayerValid = false;
            sample.Distance = float.PositiveInfinity;
            sample.AngleToEyesDegrees = 180f;
        }

        ModerHypnosisTuning tuning = BuildTuning(config);
        ModerHypnosisTransition transition = ModerHypnosisLogic.StepState(ref _state, in sample, in tuning, dt);
        // Fight and line-of-sight breaks are reported as clean breaks. An invalid break is
        // reported only if this controller had acquired, so a controller that never engaged sends
        // nothing.
        switch (transition)
        {
            case ModerHypnosisTransition.Acquired:
                _activeOwner = this;
                _activePlayer = player;
                _wasEngaged = true;
                _ai.ReportHypnosisStatusLocal(engaged: true, brokenCleanly: false);
                break;
            case ModerHypnosisTransition.BrokenByFight:
            case ModerHypnosisTransition.BrokenByLos:
                ReleaseOwnership();
                _wasEngaged = false;
                _ai.ReportHypnosisStatusLocal(engaged: false, brokenCleanly: true);
                break;
            case ModerHypnosisTransition.BrokenByInvalid:
                ReleaseOwnership();
                if (_wasEngaged)
                {
                    _wasEngaged = false;
                    _ai.ReportHypnosisStatusLocal(engaged: false, brokenCleanly: false);
                }
                break;
        }

        // Effects need a camera; an invalid sample would already have ended engagement in
        // StepState.
        if (_state.Engaged && camera != null && player != null)
        {
            ApplyFearAndInsanity(player, in tuning, dt);
            ApplyRefocusPull(player, camera, eyePosition, sample.AngleToEyesDegrees, in tuning, dt);
        }

        UpdateResonanceAudio(_state.Engaged, dt);
    }

    /// <summary>
    /// Fear uses the game's fear method with the tuning rate and cap. Insanity rises linearly up to
    /// its maximum: at 4 per second and dt 0.02 it gains 0.08 a frame.
    /// </summary>
    private void ApplyFearAndInsanity(PlayerControllerB local, in ModerHypnosisTuning tuning, float dt)
    {
        local.IncreaseFearLevelOverTime(tuning.FearRate, tuning.FearCap);
        if (local.insanityLevel < local.maxInsanityLevel)
        {
            local.insanityLevel = Mathf.Min(local.maxInsanityLevel,
                local.insanityLevel + tuning.InsanityPerSecond * dt);
        }
    }

    /// <summary>
    /// Turns body yaw and camera-up one bounded step toward the eyes. It writes the result to the
    /// body transform, to PlayerLook and to the camera, then invalidates the sent look. Example:
    /// pull 26°/s, dt 0.02 and angle 0 give a 0.52° budget, so errors of 30° yaw and 40° pitch
    /// (distance 50) move by 0.312° and 0.416°.
    /// </summary>
    private void ApplyRefocusPull(PlayerControllerB local, Transform cam, Vector3 eyePos,
        float angleToEyesDeg, in ModerHypnosisTuning tuning, float dt)
    {
        // Re-checked here, so a camera moved by another owner this frame is never overwritten.
        if (_cameraSampleFrame == Time.frameCount &&
            PlayerLook.CameraMovedByAnotherOwner(cam, _cameraSample))
        {
            return;
        }

        Vector3 delta = eyePos - cam.position;
        if (!ModerHypnosisLogic.TargetAnglesFromVector(delta.x, delta.y, delta.z,
                out float targetYaw, out float targetCameraUp))
        {
            return;
        }

        Transform body = PlayerLook.BodyOf(local);
        float beforeYaw = body.eulerAngles.y;
        float beforeCameraUp = ReadCameraUp(local, cam);
        ModerHypnosisLogic.ComputeRefocusStep(beforeYaw, beforeCameraUp, targetYaw, targetCameraUp,
            angleToEyesDeg, tuning.BreakAngleDegrees, tuning.PullDegreesPerSecond, dt,
            out float nextYaw, out float nextCameraUp);
        // The wrapped yaw actually applied, so the compass can be turned by the same amount.
        float appliedYaw = ModerHypnosisLogic.DeltaAngle(beforeYaw, nextYaw);
        body.eulerAngles = new Vector3(body.eulerAngles.x, nextYaw, body.eulerAngles.z);
        PlayerLook.WriteCameraUp(local, Plugin.Log, nextCameraUp);
        Vector3 local3 = cam.localEulerAngles;
        cam.localEulerAngles = new Vector3(nextCameraUp, local3.y, local3.z);
        Transform compass = local.smoothLookTurnCompass;
        // A parented compass follows its parent's rotation. An unparented one is set here: pitch
        // to the new camera-up, yaw by the same delta.
        if (compass != null && compass.parent == null)
        {
            Vector3 compassEuler = compass.eulerAngles;
            compass.eulerAngles = new Vector3(nextCameraUp,
                compassEuler.y + appliedYaw, compassEuler.z);
        }

        PlayerLook.InvalidateSentLook(local, Plugin.Log);
    }

    /// <summary>
    /// True when the linecast hits nothing or hits a collider belonging to this same ModerAI, so
    /// the enemy's own body never blocks sight. Triggers are ignored, and without a StartOfRound
    /// there is no line of sight.
    /// </summary>
    private bool HasClearHypnosisLos(Vector3 cameraPosition, Vector3 eyePosition)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return false;
        }

        int mask = round.collidersAndRoomMaskAndDefault;
        if (!Physics.Linecast(cameraPosition, eyePosition, out RaycastHit hit,
                mask, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        if (hit.collider == null)
        {
            return true;
        }

        return hit.collider.GetComponentInParent<ModerAI>() == _ai;
    }

    private bool IsPlayerEligible(PlayerControllerB player, bool allowShip)
    {
        if (!IsPlayerEligibleBase(player))
        {
            return false;
        }

        // Rejects the player when they are on the other side from the enemy: inside the building
        // while it is outside, or the reverse.
        if (player.isInsideFactory == _ai.isOutside)
        {
            return false;
        }

        if (_ai.IsHolding(player))
        {
            return false;
        }

        // The ship room blocks hypnosis unless the AI's offer allowed it.
        if (!allowShip && player.isInHangarShipRoom)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shared checks for the hook and the per-frame sample. The player must be owned, controlled
    /// and alive, and not a non-host object on the server. They must not be in an enemy animation,
    /// a menu, a ladder, free camera or jetpack control.
    /// </summary>
    private static bool IsPlayerEligibleBase(PlayerControllerB player)
    {
        if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead)
        {
            return false;
        }

        if (player.IsServer && !player.isHostPlayerObject)
        {
            return false;
        }

        if (player.gameplayCamera == null || player.inAnimationWithEnemy != null)
        {
            return false;
        }

        if (player.inTerminalMenu || player.isClimbingLadder || player.inSpecialMenu ||
            player.inSpecialInteractAnimation)
        {
            return false;
        }

        if (player.isFreeCamera || player.jetpackControls || player.disablingJetpackControls)
        {
            return false;
        }

        if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers PlayerLook's stored camera-up. Otherwise it wraps the camera's local X angle into
    /// (-180, 180], so 350 reads as -10.
    /// </summary>
    private static float ReadCameraUp(PlayerControllerB player, Transform cam)
    {
        if (PlayerLook.TryReadCameraUp(player, Plugin.Log, out float cameraUp))
        {
            return cameraUp;
        }

        return Mathf.DeltaAngle(0f, cam.localEulerAngles.x);
    }

    /// <summary>
    /// Without a config, the defaults are used. With one, range, break angle, immunity, pull speed
    /// and away resistance come from settings, while the rest are fixed constants.
    /// </summary>
    private static ModerHypnosisTuning BuildTuning(ModerConfig config)
    {
        if (config == null)
        {
            return ModerHypnosisLogic.DefaultTuning;
        }

        float away = config.HypnosisMouseResistance.Value;
        return new ModerHypnosisTuning(
            config.HypnosisEnabled.Value,
            maxRange: config.HypnosisRange.Value,
            acquireConeDegrees: ModerHypnosisLogic.DefaultAcquireConeDegrees,
            onsetGraceSeconds: ModerHypnosisLogic.DefaultOnsetGraceSeconds,
            breakAngleDegrees: config.HypnosisBreakAngle.Value,
            occlusionBreakSeconds: ModerHypnosisLogic.DefaultOcclusionBreakSeconds,
            immunitySeconds: config.HypnosisImmunitySeconds.Value,
            pullDegreesPerSecond: config.HypnosisPullDegreesPerSecond.Value,
            mouseResistanceAway: away,
            mouseResistanceToward: 0.55f,
            fearRate: ModerHypnosisLogic.DefaultFearRate,
            fearCap: ModerHypnosisLogic.DefaultFearCap,
            insanityPerSecond: ModerHypnosisLogic.DefaultInsanityPerSecond);
    }

    /// <summary>
    /// Moves volume toward the peak or zero at 2.5 per second, treating negative dt as zero. At or
    /// below 0.001 the source stops. Without a clip, volume still ramps but nothing plays.
    /// </summary>
    private void UpdateResonanceAudio(bool active, float dt)
    {
        float target = active ? ResonancePeakVolume : 0f;
        _resonanceVolume = Mathf.MoveTowards(_resonanceVolume, target,
            ResonanceFadeSpeed * Mathf.Max(0f, dt));
        if (_resonanceVolume <= 0.001f)
        {
            if (_resonanceSource != null && _resonanceSource.isPlaying)
            {
                _resonanceSource.Stop();
            }

            return;
        }

        AudioClip clip = _ai != null ? _ai.HypnosisResonanceClip : null;
        if (clip == null)
        {
            return;
        }

        // Created once, on first need, as a looping 2D source at pitch 0.88 that uses the
        // creature's mixer group when one exists.
        if (_resonanceSource == null)
        {
            _resonanceSource = gameObject.AddComponent<AudioSource>();
            _resonanceSource.playOnAwake = false;
            _resonanceSource.loop = true;
            _resonanceSource.spatialBlend = 0f;
            _resonanceSource.pitch = 0.88f;
            if (_ai != null && _ai.creatureSFX != null)
            {
                _resonanceSource.outputAudioMixerGroup = _ai.creatureSFX.outputAudioMixerGroup;
            }
        }

        if (_resonanceSource.clip != clip)
        {
            _resonanceSource.clip = clip;
        }

        _resonanceSource.volume = _resonanceVolume;
        if (!_resonanceSource.isPlaying)
        {
            _resonanceSource.Play();
        }
    }

    private void ResetLocalState(bool notifyServer)
    {
        // Read before the state is cleared, so a report can still be sent afterward.
        bool wasEngaged = _state.Engaged || _wasEngaged;
        // Clearing to default also drops ImmuneUntil, so any immunity timer ends here.
        _state = default;
        _wasEngaged = false;
        _externalCameraOwnerActive = false;
        ReleaseOwnership();
        _resonanceVolume = 0f;
        if (_resonanceSource != null && _resonanceSource.isPlaying)
        {
            _resonanceSource.Stop();
        }

        // Reports an unclean break only when asked to, when this controller was engaged, and when
        // the AI is still spawned and alive.
        if (notifyServer && wasEngaged && _ai != null && _ai.IsSpawned && !_ai.isEnemyDead)
        {
            _ai.ReportHypnosisStatusLocal(engaged: false, brokenCleanly: false);
        }
    }

    /// <summary>
    /// Only the owner clears the slot, so a non-owner's reset never removes another controller's
    /// claim.
    /// </summary>
    private void ReleaseOwnership()
    {
        if (_activeOwner == this)
        {
            _activeOwner = null;
            _activePlayer = null;
        }
    }

    /// <summary>
    /// Does nothing if already bound to the current instance. When the event is missing,
    /// _teleportWatch stays null, so the next frame tries again.
    /// </summary>
    private void BindTeleportWatch()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == _teleportWatch)
        {
            return;
        }

        UnbindTeleportWatch();
        if (round != null && round.playerTeleportedEvent != null)
        {
            round.playerTeleportedEvent.AddListener(OnPlayerTeleported);
            _teleportWatch = round;
        }
    }

    private void UnbindTeleportWatch()
    {
        if (_teleportWatch != null && _teleportWatch.playerTeleportedEvent != null)
        {
            _teleportWatch.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
        }

        _teleportWatch = null;
    }

    /// <summary>
    /// Only the owning controller, teleported with its own player, resets and reports the break.
    /// </summary>
    private void OnPlayerTeleported(PlayerControllerB player)
    {
        if (player != null && player == _activePlayer && _activeOwner == this)
        {
            ResetLocalState(notifyServer: true);
        }
    }
}
