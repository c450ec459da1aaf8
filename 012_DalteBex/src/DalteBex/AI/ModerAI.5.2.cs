/*
 * Runs the enemy's ship-siege behaviour along with some eye, flinch and animator helpers. On the
 * server, StepQuarry can switch the mood when the quarry shelters in the ship. BeginSiege then
 * picks a standing pose whose reach point lands on the door's outside point. MaintainSiege walks
 * the agent there, backing out of the ship first when needed, and starts DoorRipRoutine once the
 * doors are closed and the pose is Ready. The routine disables the nav agent, writes networked
 * snapshot values and calls DoorRipClientRpc; each client aligns and animates the door in
 * UpdateDoorRipLocal, and FinishDoorRipLocal opens it at most once per rip id. A timed ship-entry
 * window, a remembered quarry slot and client id, and the pursuit and exit helpers bound how long
 * the enemy may chase inside.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    private void ApplyEyeEmission()
    {
        if (Config == null)
        {
            return;
        }
        // Negative config values clamp to zero, which also turns the eye light off.
        var intensity = Mathf.Max(0f, Config.EyeEmission.Value);
        if (eyeLight != null)
        {
            eyeLight.enabled = intensity > 0f;
        }
        if (skinnedMeshRenderers == null)
        {
            return;
        }
        for (int i = 0; i < skinnedMeshRenderers.Length; i++)
        {
            SkinnedMeshRenderer renderer = skinnedMeshRenderers[i];
            // The shared-material check comes first because reading renderer.materials makes
            // per-renderer material instances, so renderers without the eye material are left
            // sharing theirs.
            if (renderer == null || !UsesEyeMaterial(renderer.sharedMaterials))
            {
                continue;
            }
            Material[] materials = renderer.materials;
            foreach (Material material in materials)
            {
                // StartsWith rather than equality, since Unity names instanced copies with a
                // suffix after the original material name.
                if (material != null && material.name.StartsWith(EyeMaterialName, StringComparison.Ordinal))
                {
                    material.SetFloat("_EmissiveIntensity", intensity);
                    material.SetColor("_EmissiveColor", Color.white * intensity);
                }
            }
        }
    }

    private static bool UsesEyeMaterial(Material[] materials)
    {
        for (int i = 0; i < materials.Length; i++)
        {
            if (materials[i] != null && materials[i].name.StartsWith(EyeMaterialName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private void ClearLocalPresentation()
    {
        // Undoes held players, pins and any running door rip locally; restoreAgent is false, so
        // the nav agent's enabled state is left as it is.
        ReleaseHeldLocal(HeldPlayerIndex.Value);
        DetachAllPins();
        EndDoorRipLocal(opened: false, restoreAgent: false);
        _lookPlayer = null;
        _stareLowerStart = float.NegativeInfinity;
        _stareDroneLocal = false;
        _audioAction = -1;
        _audioActionUntil = float.NegativeInfinity;
        _lastWalkStep = null;
        _lastRunStep = null;
        // Cached "last seen" values return to their out-of-range sentinels so they no longer hold
        // an earlier value.
        _seenState = -1;
        _seenAudioMood = int.MinValue;
        _alertPlayed = false;
        StopAllAudio();
        ResetTurnLocal();
    }

    private HangarShipDoor ShipDoor
    {
        get
        {
            // A missing door is searched for again at most every 5 seconds: a failed lookup at
            // time 10 means the next FindObjectOfType runs at time 15 or later. A found door is
            // cached for good.
            if (_shipDoor == null && Time.time >= _shipDoorSearchedAt + 5f)
            {
                _shipDoorSearchedAt = Time.time;
                _shipDoor = FindObjectOfType<HangarShipDoor>();
            }
            return _shipDoor;
        }
    }

    private void BeginSiege(float now)
    {
        // Fixes the siege deadline and approach clock once per siege. SenseSiege fails the siege
        // after the deadline, and DoorApproachDecision measures elapsed approach time from the
        // clock.
        _siegeDeadline = now + SiegeTimeoutSeconds;
        _siegeApproachStarted = now;
        _siegeRecoveryUsed = false;
        _siegeFailed = false;
        _siegeOpenedDoor = false;
        _siegeMoving = false;
        // If the enemy begins inside the ship, by either its standing point or its shoulder, it
        // must first walk out to a back-out point before approaching the door.
        _siegeBackingOut = InsideShip(transform.position, transform.eulerAngles.y);
        HangarShipDoor door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null || agent == null || !agent.enabled)
        {
            _siegeFailed = true;
            return;
        }
        DoorRipPose(door, out _siegeRoot, out _siegeYaw);
        // The rip pose itself must lie outside the ship bounds, or the siege is abandoned at once.
        if (InsideShip(_siegeRoot, _siegeYaw))
        {
            _siegeFailed = true;
            return;
        }
        if (_siegeBackingOut)
        {
            // The back-out point sits behind the rip root, opposite the door's facing, by the
            // shoulder reach plus the agent radius. With reach 1.5 and radius 0.5 it is 2 units
            // behind.
            Vector3 exit = _siegeRoot
                - (Quaternion.Euler(0f, _siegeYaw, 0f) * Vector3.forward * (DoorReachOffset().magnitude + agent.radius));
            if (!SampleDoorPose(exit, _siegeYaw, out _siegeBackoutRoot))
            {
                _siegeFailed = true;
                return;
            }
        }
        targetPlayer = ShipQuarry();
        // The first MaintainSiege runs straight away, so movement starts on the same tick the
        // siege begins.
        MaintainSiege();
    }

    private bool StepQuarry(ModerState state, float now)
    {
        // Quarry stepping pauses while any siege or ship-entry phase is active, so a running siege
        // is not restarted.
        if (state == ModerState.Siege || _siegeDoorway || _shipPursuing)
        {
            return false;
        }
        // chasedNow is only filled while chasing; in every other state the shared logic sees no
        // chased player.
        ModerPlayer chasedNow = state == ModerState.Chase ? PlayerRef(_senseTarget) : ModerPlayer.None;
        bool stepped = ModerMoodLogic.StepQuarry(ref _quarry, state, chasedNow,
            QuarryOccupant(), now, FillSheltered(), SiegeGate(now));
        if (!stepped)
        {
            return false;
        }
        // Sets the networked mood to 3, marks this as the latest mood roll and cancels any roll
        // still pending.
        Mood.Value = 3;
        _lastRollTime = now;
        _rollPending = false;
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Siege (target {PlayerName(VictimRpc.FromSlot(_quarry.Slot))} sheltered in the ship).");
        return true;
    }

    private ModerSiegeGate SiegeGate(float now)
    {
        StartOfRound round = StartOfRound.Instance;
        HangarShipDoor door = ShipDoor;
        // Packs the config switches, the door and round flags and the siege cooldown into one
        // value, so ModerMoodLogic can decide without touching scene objects.
        return new ModerSiegeGate
        {
            SiegeEnabled = Config.SiegeEnabled.Value,
            SiegeWeight = Config.SiegeWeight.Value,
            DoorPointKnown = door != null && door.outsideDoorPoint != null,
            DoorsClosed = round.hangarDoorsClosed,
            ShipLanded = round.shipHasLanded,
            ShipLeaving = round.shipIsLeaving,
            CoolingDown = now < _nextSiegeTime
        };
    }

    private bool[] FillSheltered()
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        // The buffer is reused between calls and rebuilt only when the player count changes; index
        // i always matches allPlayerScripts[i].
        if (_sheltered == null || _sheltered.Length != players.Length)
        {
            _sheltered = new bool[players.Length];
        }
        for (int i = 0; i < players.Length; i++)
        {
            _sheltered[i] = IsSheltered(players[i]);
        }
        return _sheltered;
    }

    private void SenseSiege(ref ModerSenses s, float now)
    {
        StartOfRound round = StartOfRound.Instance;
        HangarShipDoor door = ShipDoor;
        // Every condition must hold for the siege to continue. A remembered quarry slot must still
        // resolve to a living player with the same client, and closed doors must still pass the
        // rip gate.
        bool canRip = !_siegeFailed && door != null && door.outsideDoorPoint != null
            && agent != null && agent.enabled && !round.shipIsLeaving && round.shipHasLanded
            && now < _siegeDeadline
            && (_shipQuarry.Slot < 0 || ShipQuarry() != null)
            && (!round.hangarDoorsClosed || ModerMoodLogic.CanRipDoor(SiegeGate(now)));
        if (!canRip)
        {
            // On failure AtOpenDoor is left unset, because the siege is reported as over.
            s.SiegeFailed = true;
            return;
        }
        // The doors count as reached only when they are already open, the back-out is done and the
        // approach decision is Ready.
        s.AtOpenDoor = !round.hangarDoorsClosed && !_siegeBackingOut
                       && DoorApproachDecision(now) == ModerDoorApproach.Ready;
    }

    private void MaintainSiege()
    {
        // While the rip coroutine runs, the agent is disabled, so movement is not touched.
        if (_siegeFailed || _actionRoutine != null)
        {
            return;
        }
        float now = Time.time;
        ModerDoorApproach approach = DoorApproachDecision(now);
        if (approach == ModerDoorApproach.Recover)
        {
            // Recovery is single-use: the flag goes to DoorApproachDecision and is never cleared
            // again in this siege. The agent is warped straight onto the sampled rip root and
            // turned to the door yaw, and the approach is decided again from there.
            _siegeRecoveryUsed = true;
            if (!SampleDoorPose(_siegeRoot, _siegeYaw, out Vector3 sampled) || !agent.Warp(sampled))
            {
                _siegeFailed = true;
                Halt();
                return;
            }
            transform.rotation = Quaternion.Euler(0f, _siegeYaw, 0f);
            _siegeBackingOut = false;
            approach = DoorApproachDecision(now);
        }
        if (approach == ModerDoorApproach.Abort)
        {
            _siegeFailed = true;
            Halt();
            return;
        }
        if (_siegeBackingOut)
        {
            // The back-out leg ends only when the enemy is within 1 unit of the back-out point and
            // fully outside the ship. Clearing _siegeMoving lets the next WalkSiegeTo send a new
            // destination.
            if (Vector3.Distance(transform.position, _siegeBackoutRoot) <= 1f
                && !InsideShip(transform.position, transform.eulerAngles.y))
            {
                _siegeBackingOut = false;
                _siegeMoving = false;
            }
            else
            {
                WalkSiegeTo(_siegeBackoutRoot);
                return;
            }
        }
        if (approach == ModerDoorApproach.Approach)
        {
            WalkSiegeTo(_siegeRoot);
            return;
        }
        Halt();
        _siegeMoving = false;
        // Ready with open doors simply holds position; SenseSiege reports that as AtOpenDoor. Only
        // closed doors lead to a rip, after the pose and gate are checked once more.
        if (approach == ModerDoorApproach.Ready && StartOfRound.Instance.hangarDoorsClosed)
        {
            if (InsideShip(_siegeRoot, _siegeYaw) || !ModerMoodLogic.CanRipDoor(SiegeGate(now)))
            {
                _siegeFailed = true;
                return;
            }
            _actionRoutine = StartCoroutine(DoorRipRoutine());
        }
    }

    private void WalkSiegeTo(Vector3 root)
    {
        // Destinations are sent once per leg. Without the flag, each MaintainSiege tick would
        // issue GoTo again.
        if (!_siegeMoving)
        {
            Move(Config.WalkSpeed.Value, 12f);
            GoTo(root);
            _siegeMoving = true;
        }
    }

    private ModerDoorApproach DoorApproachDecision(float now)
    {
        // Mathf.DeltaAngle gives the signed yaw error in degrees, in -180 to 180, so a heading of
        // 350 against a door yaw of 10 counts as 20 degrees and not 340.
        return ModerMoodLogic.ApproachDoor(
            Vector3.Distance(transform.position, _siegeRoot),
            Mathf.DeltaAngle(transform.eulerAngles.y, _siegeYaw),
            InsideShip(transform.position, transform.eulerAngles.y),
            now - _siegeApproachStarted,
            _siegeRecoveryUsed);
    }

    private Vector3 DoorReachOffset()
    {
        // Where the shoulder pressed against the door sits relative to the standing point,
        // in the standing point's own frame.
        Vector3 offset = doorReach != null
            ? transform.InverseTransformPoint(doorReach.position)
            : new Vector3(0f, 0f, DoorReachFallbackDistance);
        // Height is dropped so the offset only moves the point across the ground when it is
        // rotated by a yaw.
        offset.y = 0f;
        return offset;
    }

    /// <summary>
    /// With no round or no inner-room bounds, nothing counts as inside the ship.
    /// </summary>
    private bool InsideShip(Vector3 root, float yaw)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipInnerRoomBounds != null)
        {
            // Either the standing point or the shoulder that reaches the seam.
            return round.shipInnerRoomBounds.bounds.Contains(root)
                   || round.shipInnerRoomBounds.bounds.Contains(
                       root + (Quaternion.Euler(0f, yaw, 0f) * DoorReachOffset()));
        }
        return false;
    }

    private bool SampleDoorPose(Vector3 root, float yaw, out Vector3 sampled)
    {
        sampled = default;
        if (agent == null || !agent.enabled)
        {
            return false;
        }
        NavMeshQueryFilter filter = new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };
        // Finds the nearest navmesh point within 1 unit for this agent's type and areas, and
        // rejects it if it lands inside the ship.
        if (!NavMesh.SamplePosition(root, out NavMeshHit hit, 1f, filter)
            || Vector3.Distance(root, hit.position) > 1f
            || InsideShip(hit.position, yaw))
        {
            return false;
        }
        sampled = hit.position;
        return true;
    }

    private bool DoorAlignmentCrossesShip(Vector3 root, float yaw)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.shipInnerRoomBounds == null)
        {
            return false;
        }
        Vector3 reach = DoorReachOffset();
        Bounds swept = round.shipInnerRoomBounds.bounds;
        // Both pose segments sweep a circular arc between their yaws; expand by the largest
        // arc any limb traces on the way, so an arm that passes over the threshold between
        // the two samples vetoes the same frame it would intersect.
        float arc = reach.magnitude * Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, yaw)) * Mathf.Deg2Rad;
        swept.Expand(arc);
        Vector3 to = root;
        Vector3 yawed = root + (Quaternion.Euler(0f, yaw, 0f) * reach);
        // The first segment tests the standing point's path to the root. The second tests the
        // shoulder's path from where it is now to where it will be at the target yaw.
        return SegmentTouchesBounds(swept, transform.position, to)
               || SegmentTouchesBounds(swept, transform.position + (transform.rotation * reach), yawed);
    }

    private static bool SegmentTouchesBounds(Bounds bounds, Vector3 from, Vector3 to)
    {
        // A segment with an endpoint inside counts at once, so IntersectRay is only needed for
        // segments crossing from outside to outside.
        if (bounds.Contains(from) || bounds.Contains(to))
        {
            return true;
        }
        Vector3 delta = to - from;
        float length = delta.magnitude;
        // A zero-length segment with both ends outside never touches; a ray hit further away than
        // the segment's length does not count.
        return length > 0f && bounds.IntersectRay(new Ray(from, delta / length), out float entered)
               && entered <= length;
    }

    private void DoorRipPose(HangarShipDoor door, out Vector3 root, out float yaw)
    {
        Transform point = door.outsideDoorPoint;
        yaw = point.eulerAngles.y;
        Vector3 reach = DoorReachOffset();
        // The root is placed so that adding the yaw-rotated reach offset lands exactly on the
        // door's outside point.
        root = point.position - (Quaternion.Euler(0f, yaw, 0f) * reach);
    }

    private IEnumerator DoorRipRoutine()
    {
        Halt();
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Ripping the ship doors open from {_siegeRoot}.");
        // Pre-incrementing means each rip in this instance gets a new non-zero id;
        // FinishDoorRipLocal treats 0 as no rip.
        int ripId = ++_doorRipLastId;
        // The agent is disabled so the animation drives the transform; EndDoorRipLocal turns it
        // back on once DoorRipEndClientRpc arrives.
        agent.enabled = false;
        inSpecialAnimation = true;
        _doorRipSnapshotRoot.Value = _siegeRoot;
        _doorRipSnapshotYaw.Value = _siegeYaw;
        _doorRipSnapshotId.Value = ripId;
        RecordActionServer(ModerAction.DoorRip);
        DoorRipClientRpc(_siegeRoot, _siegeYaw, ripId);
        float end = Time.time + Seconds(DoorRipFrames);
        // The wait lasts DoorRipFrames converted to seconds and ends early if the enemy dies.
        while (!isEnemyDead && Time.time < end)
        {
            yield return null;
        }
        if (!isEnemyDead)
        {
            ClearActionServer();
            _doorRipSnapshotId.Value = 0;
            // opened is true only if this instance's local door animation already finished this
            // same rip id. If the enemy died, no end message is sent, but the routine slot is
            // still freed.
            DoorRipEndClientRpc(_doorRipFinishedId == ripId, ripId);
        }
        _actionRoutine = null;
    }

    private void RememberShipQuarry(PlayerControllerB target)
    {
        // An explicit target wins. Otherwise the current quarry is kept only if it is the ship
        // occupant, and if not, the current targetPlayer is used.
        _shipQuarry = target != null
            ? PlayerRef(target)
            : (_quarry.Player.IsSame(QuarryOccupant()) ? _quarry.Player : PlayerRef(targetPlayer));
        if (ShipQuarry() != null)
        {
            return;
        }
        _shipQuarry = ModerPlayer.None;
        // If that choice does not resolve to a live player, the first sheltered player in
        // allPlayerScripts order is taken; if there is none, the quarry stays None.
        var players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            if (IsSheltered(players[i]))
            {
                _shipQuarry = PlayerRef(players[i]);
                break;
            }
        }
    }

    private PlayerControllerB ShipQuarry()
    {
        PlayerControllerB player = _shipQuarry.Slot >= 0 ? VictimRpc.FromSlot(_shipQuarry.Slot) : null;
        // The client id check stops a different client who later occupies the same slot from being
        // taken as the quarry.
        return player != null && player.isPlayerControlled && !player.isPlayerDead
               && player.actualClientId == _shipQuarry.Client
            ? player
            : null;
    }

    private bool ShipEntryEnded(float now)
    {
        StartOfRound round = StartOfRound.Instance;
        // Entry ends when the ship is unavailable or leaving, the timer has run out, or a
        // remembered quarry can no longer be resolved.
        return round == null || !round.shipHasLanded || round.shipIsLeaving || now >= _shipEntryUntil
               || (_shipQuarry.Slot >= 0 && ShipQuarry() == null);
    }

    private void BeginShipPursuit(PlayerControllerB target, float now)
    {
        // Pursuit starts only for a target inside the ship room, unless the enemy is already in
        // the siege doorway.
        if (target == null || (!_siegeDoorway && !target.isInHangarShipRoom))
        {
            return;
        }
        // A new entry window opens only on a fresh pursuit after the last window expired. Repeated
        // calls, or a window already set when the door opened, are not extended.
        if (!_shipPursuing && !_siegeDoorway && now >= _shipEntryUntil)
        {
            _shipEntryUntil = now + Config.ShipEntrySeconds.Value;
        }
        _shipPursuing = true;
        _shipQuarry = PlayerRef(target);
        _siegeDoorway = false;
    }

    private bool CanEnterShipTo(PlayerControllerB player)
    {
        if (!IsTargetable(player) || agent == null || !agent.enabled || !agent.isOnNavMesh
            || path1 == null)
        {
            return false;
        }

        NavMeshQueryFilter filter = new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };
        if (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit arrival, 1f, filter)
            || !agent.CalculatePath(arrival.position, path1) || path1.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }
        // The shared corner buffer is reused; a count equal to its length may mean the path was
        // cut short, so it is rejected like an empty one.
        Vector3[] corners = RoundManager.Instance.storedPathCorners;
        int count = path1.GetCornersNonAlloc(corners);
        if (count == 0 || count == corners.Length)
        {
            return false;
        }
        // The path must end within 1 unit of the player, not just at some reachable point nearby.
        if (Vector3.Distance(corners[count - 1], player.transform.position) > 1f)
        {
            return false;
        }
        float radius = agent.radius;
        float height = Mathf.Max(agent.height, radius * 2f);
        // The capsule spans the agent's body, lifted by the skin above the ground. With baseOffset
        // 0, radius 0.5 and height 2, the sphere centres sit at 0.5 and 1.5 plus the skin.
        Vector3 low = Vector3.up * (agent.baseOffset + radius + PathClearanceSkin);
        Vector3 high = Vector3.up * (agent.baseOffset + height - radius + PathClearanceSkin);
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 from = transform.position;
        // Each corner must be free of overlaps, and the sweep from the previous point to it must
        // hit nothing. Near-zero legs, such as a first corner at the agent's own position, skip
        // the cast.
        for (int i = 0; i < count; i++)
        {
            Vector3 delta = corners[i] - from;
            float distance = delta.magnitude;
            if (Physics.CheckCapsule(corners[i] + low, corners[i] + high, radius, mask, QueryTriggerInteraction.Ignore)
                || (distance > 0.001f && Physics.CapsuleCast(
                    from + low,
                    from + high,
                    radius,
                    delta / distance,
                    distance,
                    mask,
                    QueryTriggerInteraction.Ignore)))
            {
                return false;
            }
            from = corners[i];
        }
        return true;
    }

    private bool BeginShipExit(float now)
    {
        HangarShipDoor door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null || !InsideShip(transform.position, transform.eulerAngles.y))
        {
            return false;
        }
        DoorRipPose(door, out Vector3 root, out float yaw);
        // Unlike the siege back-out point, this exit point is only the reach distance behind the
        // rip root, with no agent radius added.
        Vector3 exit = root
            - (Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * DoorReachOffset().magnitude);
        _shipExiting = true;
        // If no navmesh point is found near the exit, the raw point is used anyway. The flee
        // deadline gives the run 40 seconds.
        _fleeDestination = SampleDoorPose(exit, yaw, out Vector3 sampled) ? sampled : exit;
        _fleeDeadline = now + 40f;
        Move(Config.RunSpeed.Value, 12f);
        GoTo(_fleeDestination);
        return true;
    }

    private void ResetSiegeState()
    {
        _shipEntryUntil = 0f;
        _shipPursuing = false;
        _shipExiting = false;
        _shipQuarry = ModerPlayer.None;
        _siegeDoorway = false;
        _siegeApproachStarted = 0f;
        _siegeRecoveryUsed = false;
        _siegeBackingOut = false;
        _siegeMoving = false;
        _siegeFailed = false;
        _siegeOpenedDoor = false;
        _siegeDeadline = 0f;
        // The snapshot id is a network variable, so it is only written by the server and only once
        // the object is spawned.
        if (IsServer && IsSpawned)
        {
            _doorRipSnapshotId.Value = 0;
        }
    }

    private PlayerControllerB FindPlayerAtDoor(float range)
    {
        HangarShipDoor door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null)
        {
            return null;
        }
        Vector3 point = door.outsideDoorPoint.position;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        PlayerControllerB near = null;
        // best starts at range, so only players within range qualify. The <= lets a later player
        // at exactly the same distance replace an earlier one.
        float best = range;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsTargetable(player))
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= best)
            {
                near = player;
                best = distance;
            }
        }
        return near;
    }

    [ClientRpc]
    private void DoorRipClientRpc(Vector3 root, float yaw, int ripId)
    {
        if (isEnemyDead)
        {
            return;
        }
        // A fresh rip starts with zero elapsed time, so alignment may blend in over 0.2 seconds.
        BeginDoorRipLocal(root, yaw, ripId, 0f);
        SetActionTrigger(ModerAction.DoorRip);
    }

    private void BeginDoorRipLocal(Vector3 root, float yaw, int ripId, float elapsed)
    {
        _doorRipLocal = true;
        _doorRipLocalId = ripId;
        _doorRipStartLocal = Time.time - elapsed;
        _doorRipRoot = root;
        _doorRipYaw = yaw;
        _doorRipAlignFrom = transform.position;
        _doorRipRotationFrom = transform.rotation;
        // The enemy snaps into place at once when the rip is already 0.2 seconds in, when it
        // stands more than 1 unit away, or when blending would sweep a limb through the ship.
        // Otherwise UpdateDoorRipLocal blends it in.
        _doorRipAligned = elapsed >= 0.2f || Vector3.Distance(transform.position, root) > 1f
            || DoorAlignmentCrossesShip(root, yaw);
        inSpecialAnimation = true;
        ventAnimationFinished = true;
        serverPosition = root;
        if (_doorRipAligned)
        {
            transform.SetPositionAndRotation(root, Quaternion.Euler(0f, yaw, 0f));
        }
        HangarShipDoor door = ShipDoor;
        if (door != null && door.shipDoorsAnimator != null)
        {
            // The door animator enters its pry state with progress reset to zero;
            // UpdateDoorRipLocal then drives the progress value.
            door.shipDoorsAnimator.SetBool(ShipDoorPryBool, true);
            door.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, 0f);
        }
    }

    [ClientRpc]
    private void DoorRipEndClientRpc(bool opened, int ripId)
    {
        // FinishDoorRipLocal ignores repeat calls for an id, so a client that already opened the
        // door locally is not affected twice.
        if (opened)
        {
            FinishDoorRipLocal(ripId);
        }
        EndDoorRipLocal(opened, restoreAgent: true);
    }

    private void UpdateDoorRipLocal()
    {
        if (!_doorRipLocal)
        {
            return;
        }
        float elapsed = Time.time - _doorRipStartLocal;
        if (!_doorRipAligned)
        {
            // Position and rotation blend linearly over 0.2 seconds: at 0.1 seconds the enemy is
            // halfway between its start pose and the rip pose.
            float blend = Mathf.Clamp01(elapsed / 0.2f);
            transform.SetPositionAndRotation(
                Vector3.Lerp(_doorRipAlignFrom, _doorRipRoot, blend),
                Quaternion.Lerp(_doorRipRotationFrom, Quaternion.Euler(0f, _doorRipYaw, 0f), blend));
            _doorRipAligned = blend >= 1f;
        }
        // Once this rip has finished locally, only alignment keeps running and the door animator
        // is left alone.
        if (_doorRipFinishedId == _doorRipLocalId)
        {
            return;
        }
        HangarShipDoor door = ShipDoor;
        if (door != null && door.shipDoorsAnimator != null)
        {
            // Pry progress goes from 0 to 1 over the door-open frame time, and the rip finishes
            // half a second after that.
            door.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, Mathf.Clamp01(elapsed / Seconds(DoorOpenFrame)));
        }
        if (elapsed >= Seconds(DoorOpenFrame) + 0.5f)
        {
            FinishDoorRipLocal(_doorRipLocalId);
        }
    }

    private void FinishDoorRipLocal(int ripId)
    {
        // Id 0 or an id already finished does nothing, so the door opens at most once per rip on
        // each instance.
        if (ripId == 0 || _doorRipFinishedId == ripId)
        {
            return;
        }
        _doorRipFinishedId = ripId;
        HangarShipDoor door = ShipDoor;
        if (door != null)
        {
            if (door.shipDoorsAnimator != null)
            {
                door.shipDoorsAnimator.SetBool(ShipDoorClosedBool, false);
                door.shipDoorsAnimator.SetBool(ShipDoorPryBool, false);
            }
            door.doorPower = 0f;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round != null)
        {
            round.SetShipDoorsClosed(false);
            round.SetShipDoorsOverheatLocalClient();
        }
        // Only the server records that the siege opened the door and starts a fresh entry window
        // from this moment.
        if (IsServer)
        {
            _siegeOpenedDoor = true;
            _shipEntryUntil = Time.time + Config.ShipEntrySeconds.Value;
        }
    }

    private void EndDoorRipLocal(bool opened, bool restoreAgent = true)
    {
        if (!_doorRipLocal)
        {
            return;
        }
        // An aborted rip that never finished resets the pry animation. The cached field is read so
        // that no new door search starts here.
        if (!opened && _doorRipFinishedId != _doorRipLocalId)
        {
            HangarShipDoor aborted = _shipDoor;
            if (aborted != null && aborted.shipDoorsAnimator != null)
            {
                aborted.shipDoorsAnimator.SetBool(ShipDoorPryBool, false);
                aborted.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, 0f);
            }
        }
        serverPosition = transform.position;
        _doorRipLocal = false;
        inSpecialAnimation = false;
        // Only the server restores a living enemy's agent. If it is off the navmesh, it is warped
        // to the sampled rip root, if one is found.
        if (restoreAgent && IsServer && agent != null && !agent.enabled && !isEnemyDead)
        {
            agent.enabled = true;
            if (!agent.isOnNavMesh && SampleDoorPose(_doorRipRoot, _doorRipYaw, out Vector3 sampled))
            {
                agent.Warp(sampled);
            }
        }
    }

    ThreatType IVisibleThreat.type => ThreatType.ForestGiant;

    /// <summary>
    /// Without a config, a threat setting of 18 is passed to the threat logic.
    /// </summary>
    private int CurrentThreatLevel => ModerThreatLogic.ThreatLevel(Config != null ? Config.ThreatLevel.Value : 18);

    /// <summary>
    /// Retaliation waits while any action, door rip, siege or ship-entry phase, or stare clip is
    /// running, including a stare clip the animator is still playing or moving into.
    /// </summary>
    private bool RetaliationBlocked => _actionRoutine != null || _activeAction.Value != (sbyte)ModerAction.None
        || _doorRipLocal || State == ModerState.Siege || _siegeDoorway || _shipPursuing
        || (State == ModerState.Stare && ModerMoodLogic.StareClipCancelNeeded(_stareStage))
        || AnimatorInStareClip();

    private bool FacingRetaliationTarget => Time.time <= _retaliationFaceUntil
        && (_retaliationFaceEnemy != null || _retaliationFacePlayer != null);

    private bool AnimatorInLocomotion()
    {
        Animator animator = Anim;
        if (animator != null && animator.isActiveAndEnabled
            && animator.GetCurrentAnimatorStateInfo(0).IsTag("Locomotion"))
        {
            if (animator.IsInTransition(0))
            {
                return animator.GetNextAnimatorStateInfo(0).IsTag("Locomotion");
            }
            return true;
        }
        return false;
    }

    private void TryFlinch(PlayerControllerB player)
    {
        float now = Time.time;
        // Flinching is also blocked during a turn, in Stare, or outside locomotion; ShouldFlinch
        // combines this with the hit source and recent hit and flinch times.
        bool blocked = RetaliationBlocked || _turn.Active || State == ModerState.Stare || !AnimatorInLocomotion();
        if (!ModerThreatLogic.ShouldFlinch(player != null, _lastEnemyHitTime, now, _lastFlinchTime, blocked))
        {
            return;
        }
        _lastFlinchTime = now;
        // A hit while stalking drops the enemy back to Wander and rolls a new mood.
        if (State == ModerState.Stalk)
        {
            EnterState(ModerState.Wander);
            RollMood("hit while stalking");
        }
        // Only a player hit sets a facing target, for 1 second. A hit from an enemy leaves the
        // current facing target as it was.
        if (player != null)
        {
            _retaliationFacePlayer = player;
            _retaliationFaceEnemy = null;
            _retaliationFaceUntil = now + 1f;
        }
        PlayActionClientRpc((sbyte)ModerAction.Flinch);
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Flinch: hit by {(player != null ? player.playerUsername : "enemy")}.");
    }

    private bool AnimatorInStareClip()
    {
        Animator animator = Anim;
        if (animator == null || !animator.isActiveAndEnabled)
        {
            return false;
        }
        int current = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // Matches by full path hash against the three stare states, and also checks the next state
        // during a transition.
        if (current == StareUpStateHash || current == StareHoldStateHash || current == StareDownStateHash)
        {
            return true;
        }
        if (!animator.IsInTransition(0))
        {
            return false;
        }
        int next = animator.GetNextAnimatorStateInfo(0).fullPathHash;
        return next == StareUpStateHash || next == StareHoldStateHash || next == StareDownStateHash;
    }
}
