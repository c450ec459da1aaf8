using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;

namespace RalraTec;

/// Client-side half of the Boiled One's kill on its target's own machine: the victim's first-person
/// camera is held at the creature's camera bone so the creature is what they see, while their input,
/// held item and hold interaction are taken away. Once the view has come back, the kill itself is
/// the vanilla `PlayerControllerB.KillPlayer`.
[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
internal sealed class BoiledOneVictimHold : MonoBehaviour
{
    private const string InputLockHolder = "RalraTec";
    private const string CameraBoneName = "camera";
    private const string FaceLightBoneName = "facelight";
    private const string AttackState = "Attack";
    private const string IdleState = "Idle";

    /// How far the camera may move between Update and LateUpdate before another owner is taken to
    /// be steering it.
    private const float ExternalCameraMoveMetres = 0.5f;
    /// The camera light: 1000 lumens as a 4.572 m point light on the camera bone.
    private const float CameraLightRangeMetres = 4.572f;
    /// The mouth light: 500 lumens as a 3.048 m point light on the face light bone.
    private const float FaceLightRangeMetres = 3.048f;
    private const float CameraLightLumens = 1000f;
    private const float FaceLightLumens = 500f;

    /// <summary>
    /// Frames to wait between handing the view back and calling KillPlayer, so the restored camera
    /// is in place before death handling runs.
    /// </summary>
    private const int KillDelayFrames = 2;

    // PlayerControllerB's private throwingObject flag, held true so vanilla throws stay closed
    // during the kill.
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> VanillaThrowingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");

    private static BoiledOneVictimHold _active;

    private readonly List<Renderer> _bodyRenderers = new();
    private bool _bonesResolved;
    private Transform _cameraBone;
    private Transform _faceLightBone;
    /// <summary>
    /// int.MinValue never equals a real frame count, so no movement check runs before the first
    /// Update sample.
    /// </summary>
    private int _sampleFrame = int.MinValue;
    private Vector3 _savedContainerLocalPosition;
    private Quaternion _savedCameraLocalRotation;
    // The gameplay camera's local position sampled in this frame's Update.
    private Vector3 _sampleCameraLocalPosition;

    internal bool Running => _running;

    /// Whether `player` is being driven by a live kill on this client.
    internal static bool HoldsLocalPlayer(PlayerControllerB player)
    {
        BoiledOneVictimHold hold = _active;
        return hold != null && hold._running && hold._player == player;
    }

    private PlayerControllerB _player;
    private IBoiledOneHaunt _haunt;
    private Animator _animator;
    private GameObject _cameraLight;
    private GameObject _faceLight;
    private bool _bodyHidden;
    private bool _running;
    private bool _killed;
    private int _framesSinceViewReturned;
    private bool _clockStarted;
    private bool _vanillaThrowPending;
    private float _seconds;
    private float _previousSeconds;

    private bool ViewReturned => _framesSinceViewReturned >= 0;

    internal void Begin(PlayerControllerB player, IBoiledOneHaunt haunt, Animator animator)
    {
        // Only one hold may be active per client; a running one is aborted before this one takes
        // over.
        BoiledOneVictimHold previous = _active;
        if (previous != null && previous._running)
        {
            // The boiled one only ever holds one victim; a stale hold releases cleanly first.
            previous.End(aborted: true);
        }

        GameNetworkManager network = GameNetworkManager.Instance;
        // Runs only on the victim's own client, where the local player owns the camera and input
        // this hold takes over.
        if (player == null || haunt == null || network == null || player != network.localPlayerController ||
            !player.IsOwner || player.gameplayCamera == null || player.cameraContainerTransform == null)
        {
            return;
        }

        ResolveBones();
        if (_cameraBone == null || _faceLightBone == null)
        {
            return;
        }

        if (PlayerInputLock.IsHeldExternally(player))
        {
            // Another holder already owns this victim's input; a second one would fight it.
            Plugin.Log.LogInfo("[ZENRIRIX Boiled One] Another holder has the victim's input; " +
                "the kill sequence does not start.");
            return;
        }

        _player = player;
        _haunt = haunt;
        _animator = animator;
        // Saved before anything moves, so RestoreView can put the container and camera back
        // exactly.
        _savedContainerLocalPosition = player.cameraContainerTransform.localPosition;
        _savedCameraLocalRotation = player.gameplayCamera.transform.localRotation;
        CollectBodyRenderers(player);
        _bodyHidden = false;
        _cameraLight = CreateLight("BoiledOneCameraLight", _cameraBone,
            CameraLightRangeMetres, CameraLightLumens);
        _faceLight = CreateLight("BoiledOneFaceLight", _faceLightBone,
            FaceLightRangeMetres, FaceLightLumens);
        if (_animator != null)
        {
            _animator.Play(AttackState, 0, 0f);
        }

        _seconds = 0f;
        // -1 lets CuesDue treat cues at time zero as newly passed on the first LateUpdate.
        _previousSeconds = -1f;
        _clockStarted = false;
        _killed = false;
        // -1 means the view is still held; 0 and up count the frames since it was given back.
        _framesSinceViewReturned = -1;
        _sampleFrame = int.MinValue;
        _running = true;
        _active = this;
        enabled = true;

        // Remember an already-true value so the flag is left as it was found at the end.
        _vanillaThrowPending = VanillaThrowingObject(player);
        VanillaThrowingObject(player) = true;
        // If the lock cannot be taken, End runs at once and releases everything set up above.
        if (!PlayerInputLock.Acquire(player, InputLockHolder))
        {
            End(aborted: true);
            return;
        }

        // Stop any emote, held item use and hold interaction before the kill.
        if (player.performingEmote)
        {
            player.performingEmote = false;
            player.StopPerformingEmoteServerRpc();
            player.timeSinceStartingEmote = 0f;
        }

        StopHeldItem(player);
        StopHoldInteraction(player);
    }

    /// A held item in use is switched off at the start when the timeline says so.
    private static void StopHeldItem(PlayerControllerB player)
    {
        GrabbableObject held = player.currentlyHeldObjectServer;
        if (!player.isHoldingObject || held == null || player.isPlayerDead)
        {
            return;
        }

        if (BoiledOneKillTimeline.StopsHeldItemAtStart(held.itemProperties.holdButtonUse,
                held.isBeingUsed, held is Shovel || held is StunGrenadeItem))
        {
            held.UseItemOnClient(false);
        }
    }

    /// Cancels a hold interaction in progress and empties the HUD's hold meter.
    private static void StopHoldInteraction(PlayerControllerB player)
    {
        if (!player.isHoldingInteract)
        {
            return;
        }

        player.isHoldingInteract = false;
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.holdFillAmount = 0f;
        }

        if (player.previousHoveringOverTrigger != null)
        {
            player.previousHoveringOverTrigger.StopInteraction();
        }

        if (player.hoveringOverTrigger != null)
        {
            player.hoveringOverTrigger.StopInteraction();
        }
    }

    /// Exits the kill sequence from outside the hold (session rebuild, cleanup).
    internal static void ReleaseActive()
    {
        BoiledOneVictimHold hold = _active;
        _active = null;
        if (hold != null)
        {
            hold.End(aborted: true);
        }
    }

    // Samples the camera's local position in this frame's Update, so LateUpdate can tell when
    // another owner moved it in between.
    private void Update()
    {
        if (!_running || _player == null || _player.gameplayCamera == null)
        {
            return;
        }

        _sampleFrame = Time.frameCount;
        _sampleCameraLocalPosition = _player.gameplayCamera.transform.localPosition;
    }

    // LateUpdate runs after the player update, so every value this writes wins over the vanilla
    // camera steering and CameraContainer offset.
    private void LateUpdate()
    {
        if (!_running)
        {
            return;
        }

        PlayerControllerB player = _player;
        if (player == null || player.gameplayCamera == null || player.cameraContainerTransform == null)
        {
            End(aborted: true);
            return;
        }

        // Acquired again every frame so the lock stays held for this holder throughout the kill.
        PlayerInputLock.Acquire(player, InputLockHolder);
        // Once the flag was cleared elsewhere, the end of the kill clears it too.
        if (!VanillaThrowingObject(player))
        {
            _vanillaThrowPending = false;
        }
        VanillaThrowingObject(player) = true;
        // The first LateUpdate keeps the clock at 0 so the timeline starts at exactly zero
        // seconds.
        if (_clockStarted)
        {
            _seconds += Time.deltaTime;
        }
        _clockStarted = true;

        var network = GameNetworkManager.Instance;
        bool hauntKilling = _haunt.Phase == BoiledOnePhase.Killing && _haunt.IsLocalTarget
            && ReferenceEquals(_haunt.Target, player);
        bool controlledOwnerClient = player.isPlayerControlled && player.IsOwner && network != null
            && player == network.localPlayerController;
        BoiledOneVictimStep step = BoiledOneKillTimeline.VictimStep(_seconds, _killed, hauntKilling,
            player.isPlayerDead, controlledOwnerClient, player.isInHangarShipRoom);
        if (step == BoiledOneVictimStep.Abort)
        {
            End(aborted: true);
            return;
        }

        if (step == BoiledOneVictimStep.Finish)
        {
            End(aborted: false);
            return;
        }

        // Cues are played from the interval since the last frame, so each cue fires once even over
        // a long frame.
        PlayCues(BoiledOneKillTimeline.CuesDue(_previousSeconds, _seconds));
        _previousSeconds = _seconds;

        // Kill returns without HoldView, so during the kill steps the camera stays where
        // RestoreView put it.
        if (step == BoiledOneVictimStep.Kill)
        {
            Kill(player);
            return;
        }

        if (!_killed && !ViewReturned)
        {
            HoldView(player);
        }
    }

    private static void PlayCues(BoiledOneKillCues cues)
    {
        if ((cues & BoiledOneKillCues.Down) != 0)
        {
            BoiledOneVictimEffects.FadeFromBlack();
            BoiledOneVictimEffects.Play("down");
        }

        if ((cues & BoiledOneKillCues.Speak) != 0)
        {
            BoiledOneVictimEffects.Play("attack speak");
        }

        if ((cues & BoiledOneKillCues.Heartbeat) != 0)
        {
            BoiledOneVictimEffects.Play("heartbeat");
        }

        if ((cues & BoiledOneKillCues.HorrorFx) != 0)
        {
            BoiledOneVictimEffects.Play("finalattack");
            BoiledOneVictimEffects.Play("scaryattacksound");
        }
    }

    /// Moves the victim's camera onto the body's camera bone and aims it along the bone.
    /// The offset is expressed through CameraContainer so container-local animations keep their
    /// parent.
    private void HoldView(PlayerControllerB player)
    {
        Transform camera = player.gameplayCamera.transform;
        if (CameraMovedByAnotherOwner(camera))
        {
            // Another owner moved the camera this frame; leave the view to it.
            SetBodyHidden(false);
            return;
        }

        SetBodyHidden(true);
        Transform holder = player.cameraContainerTransform;
        // The view looks along the bone's negative right axis with the bone's forward as up,
        // following the rig's bone axes.
        camera.rotation = Quaternion.LookRotation(-_cameraBone.right, _cameraBone.forward);
        // Resetting to the saved position first keeps the offset from building up frame after
        // frame.
        holder.localPosition = _savedContainerLocalPosition;
        // Moves the container by the gap between camera and bone so the camera itself lands on the
        // bone.
        holder.position += _cameraBone.position - camera.position;
    }

    private bool CameraMovedByAnotherOwner(Transform camera)
    {
        // With no sample from this frame's Update there is nothing to compare, so the camera is
        // taken as ours.
        if (_sampleFrame != Time.frameCount)
        {
            return false;
        }

        // Squared lengths are compared: a local move over 0.5 m (0.25 when squared) counts as
        // another owner's.
        return (camera.localPosition - _sampleCameraLocalPosition).sqrMagnitude >
            ExternalCameraMoveMetres * ExternalCameraMoveMetres;
    }

    /// The kill: first the view is given back, then after KillDelayFrames frames the vanilla method
    /// runs on the victim's own machine. A KillPlayer that leaves the victim alive ends the hold
    /// rather than leaving it parked.
    private void Kill(PlayerControllerB player)
    {
        // The first Kill step only returns the view; the kill itself waits KillDelayFrames later
        // steps.
        if (!ViewReturned)
        {
            RestoreView(player);
            SetBodyHidden(false);
            BoiledOneVictimEffects.FadeFromBlack();
            _framesSinceViewReturned = 0;
            return;
        }

        _framesSinceViewReturned++;
        if (_framesSinceViewReturned < KillDelayFrames)
        {
            return;
        }

        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default, false);
        if (player.isPlayerDead)
        {
            _killed = true;
            BoiledOneVictimEffects.Play("dead");
            return;
        }

        Plugin.Log.LogWarning("[ZENRIRIX Boiled One] KillPlayer left the victim alive (AllowPlayerDeath=" +
            player.AllowPlayerDeath() + "); the kill sequence ends.");
        End(aborted: true);
    }

    private void End(bool aborted)
    {
        if (!_running)
        {
            return;
        }

        _running = false;
        if (_active == this)
        {
            _active = null;
        }

        PlayerControllerB player = _player;
        // Leaves the throw flag true only when it was true at the start and not cleared during the
        // kill.
        if (player != null && !_vanillaThrowPending)
        {
            VanillaThrowingObject(player) = false;
        }
        _vanillaThrowPending = false;
        SetBodyHidden(false);
        if (!ViewReturned && player != null)
        {
            RestoreView(player);
        }

        DestroyLights();
        PlayerInputLock.Release(player, InputLockHolder);
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            _animator.Play(IdleState, 0, 0f);
        }

        // A finished kill leaves its sounds and fade to play out; an aborted one stops them at
        // once.
        if (aborted)
        {
            BoiledOneVictimEffects.Clear();
        }

        _player = null;
        _haunt = null;
        _animator = null;
        _bodyRenderers.Clear();
        enabled = false;
    }

    private void RestoreView(PlayerControllerB player)
    {
        if (player.cameraContainerTransform != null)
        {
            player.cameraContainerTransform.localPosition = _savedContainerLocalPosition;
        }

        if (player.gameplayCamera != null)
        {
            player.gameplayCamera.transform.localRotation = _savedCameraLocalRotation;
        }
    }

    private void CollectBodyRenderers(PlayerControllerB player)
    {
        GrabbableObject held = player.currentlyHeldObjectServer;
        if (held != null)
        {
            // This overload clears the list before filling it, so old renderers never carry over.
            held.GetComponentsInChildren(true, _bodyRenderers);
        }
        else
        {
            _bodyRenderers.Clear();
        }

        AddBodyRenderer(player.thisPlayerModel);
        AddBodyRenderer(player.thisPlayerModelLOD1);
        AddBodyRenderer(player.thisPlayerModelLOD2);
        AddBodyRenderer(player.thisPlayerModelArms);
    }

    private void AddBodyRenderer(Renderer renderer)
    {
        if (renderer != null)
        {
            _bodyRenderers.Add(renderer);
        }
    }

    private void SetBodyHidden(bool hidden)
    {
        if (_bodyHidden == hidden)
        {
            return;
        }

        _bodyHidden = hidden;
        for (int index = 0; index < _bodyRenderers.Count; index++)
        {
            Renderer renderer = _bodyRenderers[index];
            if (renderer != null)
            {
                renderer.forceRenderingOff = hidden;
            }
        }
    }

    private void ResolveBones()
    {
        if (_bonesResolved)
        {
            return;
        }

        // Marked resolved even when a bone is missing, so the search and warning run once per
        // object.
        _bonesResolved = true;
        foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
        {
            string boneName = candidate.name;
            if (boneName == CameraBoneName)
            {
                _cameraBone = candidate;
            }
            else if (boneName == FaceLightBoneName)
            {
                _faceLightBone = candidate;
            }
        }

        if (_cameraBone == null || _faceLightBone == null)
        {
            Plugin.Log.LogWarning("[ZENRIRIX Boiled One] The camera or facelight bone is missing; " +
                "the kill sequence will not show.");
        }
    }

    private static GameObject CreateLight(string name, Transform bone, float range, float lumens)
    {
        var root = new GameObject(name);
        root.transform.SetParent(bone, false);
        var light = root.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = range;
        light.color = Color.white;
        light.shadows = LightShadows.None;

        // The lights are HDRP point lights with their intensity in lumens.
        var hdLight = root.AddComponent<HDAdditionalLightData>();
        hdLight.SetRange(range);
        // -1 keeps HDRP's colour temperature out of the colour.
        hdLight.SetColor(Color.white, -1f);
        hdLight.EnableShadows(false);
        hdLight.SetIntensity(lumens, LightUnit.Lumen);
        return root;
    }

    private void DestroyLights()
    {
        if (_cameraLight != null)
        {
            Destroy(_cameraLight);
        }

        if (_faceLight != null)
        {
            Destroy(_faceLight);
        }

        _cameraLight = null;
        _faceLight = null;
    }

    /// <summary>
    /// Disabling or destroying the component always ends the hold, so the input lock and lights are
    /// never left behind.
    /// </summary>
    private void OnDisable()
    {
        End(aborted: true);
    }

    private void OnDestroy()
    {
        End(aborted: true);
    }
}
