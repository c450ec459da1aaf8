/*
 * Pins the local player in front of a toy zombie for a timed execution, moves their camera onto
 * the toy, and kills them when the timer runs out. BeginLocal checks the player, takes the input
 * lock, claims the player's enemy-animation flags, moves the body to a free spot in front of the
 * toy and hides the arms. A hidden Driver component then calls Tick in each LateUpdate, which ends
 * the hold on any break condition or blends the view toward the toy's camera attachment. Release
 * undoes each change, and because all state is static only one hold exists at a time.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using ObnoTec.Shared;

namespace LorriLia;

internal static class ToyZombieVictimHold
{
    /// <summary>
    /// Key passed to both PlayerInputLock.Acquire and Release, so the release matches this class's
    /// own acquire.
    /// </summary>
    private const string InputLockHolder = "LorriLia";
    /// <summary>
    /// Requested hold times are clamped into this range: 0 becomes 0.1, 25 becomes 10, and 3 stays
    /// 3.
    /// </summary>
    private const float MinSeconds = 0.1f;
    private const float MaxSeconds = 10f;
    /// <summary>
    /// Used three ways in TryFitBody: lift for the sweep's lower sphere, start height of the floor
    /// probe, and the largest foot-to-ground gap allowed.
    /// </summary>
    private const float StepLift = 0.15f;
    private const float MaxFloorDrop = 0.6f;
    /// <summary>
    /// Shrinks the capsule radius in the final overlap test, so surfaces just touching the body do
    /// not count as blocking.
    /// </summary>
    private const float OverlapSkin = 0.02f;
    private const float MinSweepDistance = 0.01f;

    /// <summary>
    /// Cached reflection result; the resolved flag makes the lookup and its warning run once even
    /// when the field is absent.
    /// </summary>
    private static FieldInfo _cameraUpField;
    private static bool _cameraUpFieldResolved;
    /// <summary>
    /// The StartOfRound whose teleport event was subscribed, so Release unsubscribes from that same
    /// instance even if StartOfRound.Instance has changed.
    /// </summary>
    private static StartOfRound _teleportWatch;
    /// <summary>
    /// Created on first use and kept afterwards; it is enabled only while a hold is active.
    /// </summary>
    private static Driver _driver;
    private static bool _holding;
    private static ToyZombieAI _toy;
    private static PlayerControllerB _player;
    /// <summary>
    /// True once Begin has set the player's animation flags; Release clears those flags only if
    /// this is set.
    /// </summary>
    private static bool _claimed;
    /// <summary>
    /// Records whether Acquire succeeded, so Tick re-asserts and Release frees only a lock this
    /// class holds.
    /// </summary>
    private static bool _inputLocked;
    private static float _seconds;
    private static float _elapsed;
    private static bool _armsHidden;
    private static bool _armsWereEnabled;
    private static bool _attachmentWarned;
    private static Vector3 _savedContainerLocalPosition;
    private static Vector3 _startCameraPosition;
    private static float _startHeading;
    private static float _startPitch;
    private static float _cameraHeadingOffset;

    /// <summary>
    /// Shared result buffers; when a query fills a buffer, the helpers below treat the result as
    /// blocked or as no floor.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    private static readonly Collider[] Overlaps = new Collider[16];
    /// <summary>
    /// Stored once so RemoveListener receives the same delegate instance that AddListener got.
    /// </summary>
    private static readonly UnityAction<PlayerControllerB> TeleportedHandler = OnPlayerTeleported;

    internal static void BeginLocal(ToyZombieAI toy, float seconds)
    {
        PlayerControllerB player = LocalPlayer();
        if (toy == null || player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return;
        }
        // An earlier hold is ended before the new checks run, so a rejected start still leaves no
        // stale hold behind.
        if (_holding)
        {
            Release();
        }
        if (player.gameplayCamera == null || player.cameraContainerTransform == null)
        {
            return;
        }
        if (OwnedByAnotherEnemy(player, toy))
        {
            return;
        }
        if (player.inSpecialInteractAnimation || player.isClimbingLadder || player.inTerminalMenu)
        {
            return;
        }

        // If something else already holds the lock, the hold proceeds anyway, and _inputLocked
        // stays false so that lock is never released here.
        bool locked = PlayerInputLock.Acquire(player, InputLockHolder);
        if (!locked)
        {
            Plugin.Log?.LogDebug("[Toy Zombie] " + player.playerUsername + "'s input is already locked by something else: the execution holds them without the input lock.");
        }

        // State is set before Begin so that, if Begin throws, Release can undo whatever part of
        // Begin ran.
        _holding = true;
        _inputLocked = locked;
        _toy = toy;
        _player = player;
        try
        {
            Begin(toy, player, seconds);
        }
        catch (Exception ex)
        {
            ToyZombieAI.Fault("ToyZombieVictimHold.BeginLocal", ex);
            Release();
        }
    }

    internal static void EndLocal(ToyZombieAI toy)
    {
        if (_holding && ReferenceEquals(_toy, toy))
        {
            Release();
        }
    }

    private static void Begin(ToyZombieAI toy, PlayerControllerB player, float seconds)
    {
        // Marks the player as busy with this toy; OwnedByAnotherEnemy and Release read this same
        // field.
        player.inAnimationWithEnemy = toy;
        player.inSpecialInteractAnimation = true;
        _claimed = true;

        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.playerTeleportedEvent != null)
        {
            round.playerTeleportedEvent.AddListener(TeleportedHandler);
            _teleportWatch = round;
        }

        if (_driver == null)
        {
            GameObject host = new GameObject("ToyZombieVictimHold");
            host.hideFlags = HideFlags.HideInHierarchy;
            _driver = host.AddComponent<Driver>();
        }

        Transform camera = player.gameplayCamera.transform;
        _seconds = seconds > MinSeconds ? Mathf.Min(seconds, MaxSeconds) : MinSeconds;
        _elapsed = 0f;
        _attachmentWarned = false;
        // Saved once per hold; FollowAttachment resets the container to it each frame and Release
        // restores it.
        _savedContainerLocalPosition = player.cameraContainerTransform.localPosition;
        _startCameraPosition = camera.position;

        Vector3 forward = camera.forward;
        Vector3 up = camera.up;
        // Only the heading comes from the direction vectors. Pitch is read from the local x angle,
        // and DeltaAngle maps it to the range -180 to 180, so 350 becomes -10.
        ToyCatchLogic.ViewAngles(forward.x, forward.y, forward.z, up.x, up.y, up.z, out _startHeading, out _);
        _startPitch = Mathf.DeltaAngle(0f, camera.localEulerAngles.x);
        // Offset from body yaw to camera heading. FollowAttachment sets body yaw to heading minus
        // this offset, so the camera lands on the blended heading.
        _cameraHeadingOffset = Mathf.DeltaAngle(BodyOf(player).eulerAngles.y, _startHeading);

        _driver.enabled = true;
        PlaceInFrontOf(toy, player);
        HideArms(player);
    }

    private static void PlaceInFrontOf(ToyZombieAI toy, PlayerControllerB player)
    {
        Transform playerTransform = player.transform;
        Vector3 toyPosition = toy.transform.position;
        Vector3 playerPosition = playerTransform.position;
        // Horizontal direction from the toy to the player. If the two overlap, the toy's forward
        // is used, and if that is vertical, world forward is used.
        Vector3 direction = new Vector3(playerPosition.x - toyPosition.x, 0f, playerPosition.z - toyPosition.z);
        if (direction.sqrMagnitude < 0.0001f)
        {
            Vector3 toyForward = toy.transform.forward;
            direction = new Vector3(toyForward.x, 0f, toyForward.z);
        }
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = Vector3.forward;
        }
        direction.Normalize();

        // Target sits a fixed horizontal distance from the toy at the player's height: with the
        // toy at the origin and the player at (3, y, 4), the direction is (0.6, 0, 0.8) and the
        // target is about (0.728, y, 0.971).
        Vector3 target = new Vector3(toyPosition.x + direction.x * 1.213485f, playerPosition.y, toyPosition.z + direction.z * 1.213485f);
        CharacterController controller = player.thisController;
        // If TryFitBody rejects the target, the player stays where they stand.
        if (controller != null && TryFitBody(player, controller, playerPosition, ref target))
        {
            // The controller is disabled around the direct position write, because an enabled
            // CharacterController would override the move.
            bool wasEnabled = controller.enabled;
            controller.enabled = false;
            playerTransform.position = target;
            controller.enabled = wasEnabled;
        }
    }

    private static bool TryFitBody(PlayerControllerB player, CharacterController body, Vector3 from, ref Vector3 to)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return false;
        }

        int mask = round.collidersAndRoomMaskAndDefault;
        Transform self = player.transform;
        // All capsule points are kept relative to the player's position, so they can be added to
        // from, probe or landing.
        Vector3 center = body.transform.TransformPoint(body.center) - from;
        float radius = body.radius;
        float halfSegment = Mathf.Max(body.height * 0.5f - radius, 0f);
        Vector3 bottom = center - Vector3.up * halfSegment;
        Vector3 top = center + Vector3.up * halfSegment;
        // The sweep's lower sphere is raised by StepLift, but never above the top sphere, so low
        // steps do not block the horizontal move.
        Vector3 liftedBottom = bottom + Vector3.up * Mathf.Min(StepLift, 2f * halfSegment);
        float footOffset = bottom.y - radius;

        Vector3 level = new Vector3(to.x, from.y, to.z);
        Vector3 move = level - from;
        float distance = move.magnitude;
        // Sweeps the body horizontally at its current height; any hit on a collider outside the
        // player's own hierarchy rejects the move.
        if (distance > MinSweepDistance && CastHitOther(Physics.CapsuleCastNonAlloc(from + liftedBottom, from + top, radius, move / distance, Hits, distance, mask, QueryTriggerInteraction.Ignore), self))
        {
            return false;
        }

        Vector3 probe = level + Vector3.up * StepLift;
        float probeDistance = StepLift + MaxFloorDrop;
        // Drops the capsule from StepLift above the target by up to StepLift plus MaxFloorDrop. A
        // hit distance of 0 or less means the capsule started inside geometry.
        int floor = NearestOther(Physics.CapsuleCastNonAlloc(probe + bottom, probe + top, radius, Vector3.down, Hits, probeDistance, mask, QueryTriggerInteraction.Ignore), self);
        if (floor < 0 || Hits[floor].distance <= 0f)
        {
            return false;
        }

        // Landing is computed before the raycast below overwrites Hits. A hit distance of 0.15
        // keeps the original height, and 0.75 lands 0.6 lower.
        Vector3 landing = probe + Vector3.down * Hits[floor].distance;
        int ground = NearestOther(Physics.RaycastNonAlloc(probe + Vector3.up * footOffset, Vector3.down, Hits, probeDistance, mask, QueryTriggerInteraction.Ignore), self);
        // Rejects a landing whose foot is more than StepLift above the ground directly beneath it,
        // as when the capsule rests on an edge.
        if (ground < 0 || landing.y + footOffset - Hits[ground].point.y > StepLift)
        {
            return false;
        }

        if (OverlapsOther(Physics.OverlapCapsuleNonAlloc(landing + bottom, landing + top, radius - OverlapSkin, Overlaps, mask, QueryTriggerInteraction.Ignore), self))
        {
            return false;
        }

        to = landing;
        return true;
    }

    private static int NearestOther(int count, Transform self)
    {
        // A full buffer may have dropped hits, so it is reported as no floor.
        if (count >= Hits.Length)
        {
            return -1;
        }
        int nearest = -1;
        for (int i = 0; i < count; i++)
        {
            if (!IsOwn(Hits[i].collider, self))
            {
                if (nearest < 0 || Hits[i].distance < Hits[nearest].distance)
                {
                    nearest = i;
                }
            }
        }
        return nearest;
    }

    private static bool CastHitOther(int count, Transform self)
    {
        // A full buffer may hide a real obstacle, so it counts as blocked.
        if (count >= Hits.Length)
        {
            return true;
        }
        for (int i = 0; i < count; i++)
        {
            if (!IsOwn(Hits[i].collider, self))
            {
                return true;
            }
        }
        return false;
    }

    private static bool OverlapsOther(int count, Transform self)
    {
        if (count >= Overlaps.Length)
        {
            return true;
        }
        for (int i = 0; i < count; i++)
        {
            if (!IsOwn(Overlaps[i], self))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsOwn(Collider collider, Transform self)
    {
        // Colliders under the player's own transform are ignored; a null collider counts as not
        // own.
        return collider != null && collider.transform.IsChildOf(self);
    }

    private static void Tick()
    {
        if (!_holding)
        {
            return;
        }

        ToyZombieAI toy = _toy;
        PlayerControllerB player = _player;
        StartOfRound round = StartOfRound.Instance;
        // Any of these ends the hold without a kill: toy gone or dead, player no longer local or
        // alive, another enemy holding the player, distance past HoldBroken's limit, the round
        // leaving or in ship phase, or missing camera parts.
        if (toy == null || !((NetworkBehaviour)toy).IsSpawned || toy.isEnemyDead || toy.State == ToyState.Dead
            || player == null || player != LocalPlayer() || player.isPlayerDead || !player.isPlayerControlled
            || OwnedByAnotherEnemy(player, toy)
            || ToyCatchLogic.HoldBroken(Vector3.Distance(player.transform.position, toy.transform.position))
            || round == null || round.shipIsLeaving || round.inShipPhase
            || player.gameplayCamera == null || player.cameraContainerTransform == null)
        {
            Release();
            return;
        }

        _elapsed += Time.deltaTime;
        if (_elapsed >= _seconds)
        {
            // Release runs before KillPlayer, so flags, camera and input are restored first.
            Release();
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, default(Vector3), false);
            return;
        }

        if (_inputLocked)
        {
            // Re-asserted each frame so the hold keeps its lock while it lasts.
            PlayerInputLock.Acquire(player, InputLockHolder);
        }
        // Re-applied each frame in case something turns the arms back on.
        HideArms(player);
        FollowAttachment(toy, player);
    }

    private static void FollowAttachment(ToyZombieAI toy, PlayerControllerB player)
    {
        ToyZombieVisual visual = toy.Visual;
        Transform attachment = visual != null ? visual.Attachment("tag_camera_attach") : null;
        Transform root = visual != null && visual.Root != null ? visual.Root.transform : null;
        if (attachment == null || root == null)
        {
            // Warns once per hold here and, through WarningOnce, once per toy kind; the player
            // keeps their own view.
            if (!_attachmentWarned)
            {
                _attachmentWarned = true;
                Plugin.WarningOnce("camera-attach:" + toy.Kind.ToString(), string.Format("[{0}] The {1} visual has no '{2}'; an executed player keeps their own view.", "Toy Zombie", toy.Kind, "tag_camera_attach"));
            }
            return;
        }

        float blend = ToyCatchLogic.ViewBlend(_elapsed);
        KillView(root, attachment, out float killHeading, out float killPitch);
        ToyCatchLogic.BlendedView(_startHeading, _startPitch, killHeading, killPitch, blend, out float heading, out float pitch);

        Transform body = BodyOf(player);
        Vector3 bodyAngles = body.eulerAngles;
        // Yaw is applied to the body rather than the camera, using the offset captured in Begin.
        body.eulerAngles = new Vector3(bodyAngles.x, heading - _cameraHeadingOffset, bodyAngles.z);

        Transform camera = player.gameplayCamera.transform;
        Vector3 cameraAngles = camera.localEulerAngles;
        cameraAngles.x = pitch;
        camera.localEulerAngles = cameraAngles;

        Transform container = player.cameraContainerTransform;
        container.localPosition = _savedContainerLocalPosition;
        // The container is first reset, then shifted by the gap between where the camera is and
        // where it should be. With blend 0.5, start (0,1,0) and attachment (2,1,0), the camera
        // ends at (1,1,0).
        container.position = container.position + (Vector3.Lerp(_startCameraPosition, attachment.position, blend) - camera.position);
    }

    private static void KillView(Transform root, Transform attachment, out float heading, out float pitch)
    {
        // The attachment's right and up axes are taken into the root's local space, remapped by
        // KillViewAxis into forward and up, and turned back into world space.
        Vector3 localRight = root.InverseTransformDirection(attachment.right);
        Vector3 localUp = root.InverseTransformDirection(attachment.up);
        ToyCatchLogic.KillViewAxis(localRight.x, localRight.y, localRight.z, out float forwardX, out float forwardY, out float forwardZ);
        ToyCatchLogic.KillViewAxis(localUp.x, localUp.y, localUp.z, out float upX, out float upY, out float upZ);
        Vector3 forward = root.TransformDirection(new Vector3(forwardX, forwardY, forwardZ));
        Vector3 up = root.TransformDirection(new Vector3(upX, upY, upZ));
        ToyCatchLogic.ViewAngles(forward.x, forward.y, forward.z, up.x, up.y, up.z, out heading, out pitch);
    }

    private static void HideArms(PlayerControllerB player)
    {
        SkinnedMeshRenderer arms = player.thisPlayerModelArms;
        if (arms == null)
        {
            return;
        }
        // The original enabled state is recorded only at the first hide of a hold, so re-hiding in
        // Tick does not overwrite it with false.
        if (!_armsHidden)
        {
            _armsHidden = true;
            _armsWereEnabled = arms.enabled;
        }
        if (arms.enabled)
        {
            arms.enabled = false;
        }
    }

    private static bool OwnedByAnotherEnemy(PlayerControllerB player, ToyZombieAI toy)
    {
        EnemyAI enemy = player.inAnimationWithEnemy;
        return enemy != null && !ReferenceEquals(enemy, toy);
    }

    private static void Release()
    {
        if (!_holding)
        {
            return;
        }

        // Cleared before the driver is disabled, because disabling it runs OnDisable, which calls
        // Release again; the guard above turns that call into a no-op.
        _holding = false;
        ToyZombieAI toy = _toy;
        PlayerControllerB player = _player;
        bool claimed = _claimed;
        bool inputLocked = _inputLocked;
        bool armsHidden = _armsHidden;
        // Fields move to locals and are cleared first, so state is reset even if a later restore
        // step throws.
        _toy = null;
        _player = null;
        _claimed = false;
        _inputLocked = false;
        _armsHidden = false;

        if (_driver != null)
        {
            _driver.enabled = false;
        }

        StartOfRound watch = _teleportWatch;
        _teleportWatch = null;
        if ((object)watch != null && watch.playerTeleportedEvent != null)
        {
            watch.playerTeleportedEvent.RemoveListener(TeleportedHandler);
        }

        if (player == null)
        {
            // With no player to restore, every input lock is cleared.
            PlayerInputLock.ClearAll();
            return;
        }

        try
        {
            SkinnedMeshRenderer arms = player.thisPlayerModelArms;
            // Arms are restored only for a live, controlled local player.
            if (armsHidden && arms != null && !player.isPlayerDead && player.isPlayerControlled && player == LocalPlayer())
            {
                arms.enabled = _armsWereEnabled;
            }
            if (player.cameraContainerTransform != null)
            {
                player.cameraContainerTransform.localPosition = _savedContainerLocalPosition;
            }
            // Pitch comes from the player's cameraUp field when reflection finds it.
            if (player.gameplayCamera != null && TryReadCameraUp(player, out float cameraUp))
            {
                Transform camera = player.gameplayCamera.transform;
                Vector3 angles = camera.localEulerAngles;
                angles.x = cameraUp;
                camera.localEulerAngles = angles;
            }
        }
        finally
        {
            if (claimed)
            {
                // Checked before inAnimationWithEnemy is cleared. The special-interact flag is
                // left set when another enemy has taken the player.
                bool ownedByOther = OwnedByAnotherEnemy(player, toy);
                if (ReferenceEquals(player.inAnimationWithEnemy, toy))
                {
                    player.inAnimationWithEnemy = null;
                }
                if (!ownedByOther)
                {
                    player.inSpecialInteractAnimation = false;
                }
            }
            if (inputLocked)
            {
                PlayerInputLock.Release(player, InputLockHolder);
            }
        }
    }

    private static void OnPlayerTeleported(PlayerControllerB player)
    {
        // Teleports of other players, or teleports while no hold is active, are ignored.
        if (!_holding || !ReferenceEquals(player, _player))
        {
            return;
        }
        try
        {
            Release();
        }
        catch (Exception ex)
        {
            ToyZombieAI.Fault("ToyZombieVictimHold.OnPlayerTeleported", ex);
        }
    }

    private static PlayerControllerB LocalPlayer()
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        if (manager == null)
        {
            return null;
        }
        return manager.localPlayerController;
    }

    private static Transform BodyOf(PlayerControllerB player)
    {
        if (player.thisPlayerBody == null)
        {
            return player.transform;
        }
        return player.thisPlayerBody;
    }

    private static FieldInfo CameraUpField
    {
        get
        {
            if (_cameraUpFieldResolved)
            {
                return _cameraUpField;
            }
            _cameraUpFieldResolved = true;
            // Accepted only if the field is a float, since TryReadCameraUp casts its value to
            // float.
            FieldInfo field = typeof(PlayerControllerB).GetField("cameraUp", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _cameraUpField = field != null && field.FieldType == typeof(float) ? field : null;
            if (_cameraUpField == null)
            {
                Plugin.Log?.LogWarning("[Toy Zombie] PlayerControllerB.cameraUp not found: a released player's camera keeps the execution view's pitch until vanilla's look writes it.");
            }
            return _cameraUpField;
        }
    }

    private static bool TryReadCameraUp(PlayerControllerB player, out float cameraUp)
    {
        cameraUp = 0f;
        FieldInfo field = CameraUpField;
        if (field == null)
        {
            return false;
        }
        cameraUp = (float)field.GetValue(player);
        return true;
    }

    /// <summary>
    /// The high execution order runs this LateUpdate after default-order scripts, so the camera and
    /// body writes here come last in the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    private sealed class Driver : MonoBehaviour
    {
        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                ToyZombieAI.Fault("ToyZombieVictimHold.LateUpdate", ex);
                Release();
            }
        }

        private void OnDisable()
        {
            // Only the current driver may release, so a stale Driver being disabled or destroyed
            // cannot end a newer hold.
            if (ReferenceEquals(_driver, this))
            {
                Release();
            }
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(_driver, this))
            {
                Release();
            }
        }
    }
}
