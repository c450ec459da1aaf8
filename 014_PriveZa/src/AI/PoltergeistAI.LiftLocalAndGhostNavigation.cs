/*
 * Runs the server side of a passenger lift and its per-frame presentation on every peer, and plans
 * the creature's native NavMesh routes. The server checks the owner's accept, refuse and teleport
 * calls against the lift in progress, then publishes an updated beat through _liftNet. Every peer
 * reads that replicated beat each frame. From it they pick the animator clip, spawn dissolve
 * afterimages once, request a body fade and a face offset. Non-server peers also pose the root
 * themselves. The ghost navigation helpers share lazily built layer masks, a query budget counter
 * and a failure text that the last failing check leaves in _ghostRouteFailure.
 */
using System.Collections.Generic;
using ObnoTec.Shared;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using BepInEx.Bootstrap;
using Unity.Netcode;
namespace PriveZa.AI
{
public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// The owner accepts the lift at her stand point. The server checks that point against
    /// its own copy of her position, the creature's reach and the line to her chest.
    [ServerRpc(RequireOwnership = false)]
    void LiftAcceptServerRpc(int liftId, Vector3 standPosition, ServerRpcParams rpcParams = default)
    {
        // Nothing happens unless LiftRpcFromVictim accepts this lift id and sender; only after
        // that is _liftVictim read as the victim.
        if (!LiftRpcFromVictim(liftId, rpcParams.Receive.SenderClientId, true)) return;
        PlayerControllerB victim = _liftVictim;

        // The owner's stand point must agree with the server's copy of her position.
        Vector3 toStand = standPosition - victim.transform.position;
        // Only horizontal disagreement counts. A stand point 0.6 m east and 0.8 m north of the
        // server's copy measures exactly 1.0 m and still passes; 1.01 m refuses the lift.
        toStand.y = 0f;
        if (toStand.magnitude > 1f)
        {
            LogLift($"Lift refused: owner stand point {toStand.magnitude:F2} m from the server's");
            EndLift(PassengerLiftEndReason.VictimRefused);
            return;
        }

        // The replicated beat read here is edited below and only reaches other peers when
        // PublishLift is called with it.
        PassengerLiftNet beat = _liftNet.Value;
        Vector3 torso = transform.position;
        // Tested from the creature's own position against the configured reach.
        if (!PassengerLiftPolicy.EntryReachesStand(torso.x, torso.z, standPosition.x, standPosition.z,
                Cfg.LiftReach.Value))
        {
            LogLift($"Lift refused: owner stand point {LiftFlatDistance(torso, standPosition):F2} m " +
                    $"from her root");
            EndLift(PassengerLiftEndReason.VictimRefused);
            return;
        }
        // The line from the creature at entry height to the owner's chest must be clear.
        if (!LiftChestLineClear(new Vector3(torso.x, beat.EntryPoint.y, torso.z),
                beat.ChestRise, standPosition + Vector3.up * beat.ChestRise))
        {
            LogLift("Lift refused: no clear line from her root to the owner's chest");
            EndLift(PassengerLiftEndReason.VictimRefused);
            return;
        }

        // Probes the space around the stand point. It yields the clearance there and the peak
        // height the rise will use, or a reason string that is logged.
        if (!ProbeLiftSpace(victim, standPosition, _liftFallback, out float here, out float peak,
                out string whyNot))
        {
            LogLift($"{whyNot} at the owner's stand point");
            EndLift(PassengerLiftEndReason.VictimRefused);
            return;
        }

        // Phase, stand point, peak and start time are all set before PublishLift, so a peer never
        // sees Lifting without its matching stand point and clock.
        beat.Phase = (byte)PassengerLiftPhase.Lifting;
        beat.StandPosition = standPosition;
        beat.Peak = peak;
        beat.StartTime = ScrapThrowNow();
        // Both ends now: the peer's pose blends into the hold from wherever the creature
        // actually was.
        beat.AttachFrom = transform.position;
        // The attach start is taken from the live transform, so the eased pose in LiftAttachRoot
        // begins where the creature actually stood.
        beat.AttachFromYaw = transform.eulerAngles.y;
        PublishLift(beat);

        // From here the creature is treated as off the NavMesh; the agent is suspended only if one
        // exists and is enabled.
        _liftOffMesh = true;
        if (agent != null && agent.enabled) SuspendAgentForTraversal();
        // Posed now rather than waiting for the next frame.
        PoseLiftRootServer(in beat, 0f);

        LogLiftDebug($"Lift rise victim={victim.playerUsername} clearance={here:F2} peak={peak:F2} " +
                     $"chest={beat.ChestRise:F2} pelvis={beat.PelvisRise:F2}");
    }

    /// The vertical offset between the authored and the captured visual root rest positions,
    /// or NaN when the visual root cannot be resolved.
    float LiftVisualOffsetY()
    {
        // Callers must test the result with float.IsNaN, because NaN compares false against every
        // number.
        return TryResolveVisualRoot() ? (VisualRootRestLocalPosition - _visualRootRestLocalPosition).y : float.NaN;
    }

    /// The owner's refusal of the lift she was offered.
    [ServerRpc(RequireOwnership = false)]
    void LiftRefuseServerRpc(int liftId, byte refusal, ServerRpcParams rpcParams = default)
    {
        if (!LiftRpcFromVictim(liftId, rpcParams.Receive.SenderClientId, true)) return;
        // The byte is cast to the refusal enum only for the log; it does not change how the lift
        // ends.
        LogLift($"Lift refused by owner: {(PassengerLiftOwnerRefusal)refusal}");
        EndLift(PassengerLiftEndReason.VictimRefused);
    }

    /// Reports the victim's teleport to the server, which ends the lift.
    internal void ReportLiftTeleportedLocal(int liftId)
    {
        // The RPC is only sent while this object is spawned; otherwise the report is dropped.
        if (IsSpawned) LiftVictimTeleportedServerRpc(liftId);
    }

    [ServerRpc(RequireOwnership = false)]
    void LiftVictimTeleportedServerRpc(int liftId, ServerRpcParams rpcParams = default)
    {
        // Uses the same sender gate as accept and refuse, but passes false as its last argument.
        if (!LiftRpcFromVictim(liftId, rpcParams.Receive.SenderClientId, false)) return;
        EndLift(PassengerLiftEndReason.VictimTeleported);
    }

    /// Subscribes once per spawn and applies the current value at once, so a peer that
    /// joins mid-beat finds its state applied.
    void SubscribeLift()
    {
        // Clears the per-lift ids, so no lift id other than 0 counts as already presented,
        // settled, afterimaged or concealed from an earlier spawn.
        _liftPresentedId = _liftSettledId = _liftAfterimageId = _liftConcealSeenId = 0;
        // A peer whose root the lift does not pose keeps the position it already holds.
        if (!IsServer && !LiftPosesRoot)
        {
            SnapReplicatedPose(transform.position, transform.eulerAngles.y);
        }
        // The handler is added before the current value is applied, so a change that arrives after
        // this point is still seen. TeardownLiftLocal removes the same handler.
        _liftNet.OnValueChanged += OnLiftChanged;
        PassengerLiftNet beat = _liftNet.Value;
        ApplyLiftLocal(beat);
    }

    void OnLiftChanged(PassengerLiftNet previous, PassengerLiftNet current)
    {
        // The server writes the value itself, so only clients react to changes here.
        if (IsServer) return;
        ApplyLiftLocal(current);
    }

    /// On a peer other than the victim, presents the victim as lifted while the replicated
    /// beat holds her.
    void ApplyLiftLocal(PassengerLiftNet state)
    {
        // Only a Lifting beat is presented, and never on the victim's own machine.
        if (state.Phase != (byte)PassengerLiftPhase.Lifting) return;
        PlayerControllerB victim = VictimRpc.FromSlot(state.VictimSlot);
        if (victim == null || VictimRpc.IsVictimLocal(victim)) return;
        float elapsed = (float)(LiftClock - state.StartTime);
        // The elapsed time decides whether the beat still reads Lifted. A peer that joins after
        // the hold has ended therefore presents nothing.
        if (PassengerLiftPolicy.ViewFor(PassengerLiftPhase.Lifting, elapsed, state.HoldSeconds) !=
            PassengerLiftLocalView.Lifted) return;
        PassengerLiftLock.Present(victim, this, state.LiftId);
    }

    /// Whether the replicated lift state poses the root at this moment.
    bool LiftNetPosesRoot(in PassengerLiftNet state, double now)
    {
        // Entering poses until the entry time plus 1 s; Pending adds a further 1.5 s. For example,
        // vanish 0.4 s and materialize 0.6 s pose Entering for 2.0 s after EntryStart and Pending
        // for 3.5 s.
        switch ((PassengerLiftPhase)state.Phase)
        {
            case PassengerLiftPhase.Entering:
                return now - state.EntryStart < LiftEntrySeconds(in state) + 1f;
            case PassengerLiftPhase.Pending:
                return now - state.EntryStart <
                       LiftEntrySeconds(in state) + 1.5f + 1f;
            case PassengerLiftPhase.Lifting:
                return PassengerLiftPolicy.ViewFor(PassengerLiftPhase.Lifting,
                    (float)(now - state.StartTime), state.HoldSeconds) == PassengerLiftLocalView.Lifted;
            case PassengerLiftPhase.Dropped:
                // Posed through the shown release while no transit runs and the fade holds.
                return LiftReleaseShown(in state) && _transit.Value.Mode == TransitMode.None &&
                       PassengerLiftPolicy.ReleaseFadeHeld(LiftSinceDrop(in state, now));
            default:
                return false;
        }
    }

    static float LiftEntrySeconds(in PassengerLiftNet state)
    {
        // Negative durations are clamped to zero: vanish -1 with materialize 0.8 gives 0.8.
        return Mathf.Max(0f, state.VanishSeconds) + Mathf.Max(0f, state.MaterializeSeconds);
    }

    static float LiftSinceDrop(in PassengerLiftNet state, double now)
    {
        // Clamped so that a drop time ahead of the local clock reads 0 rather than a negative
        // time.
        return Mathf.Max(0f, (float)(now - state.DropTime));
    }

    static bool LiftReleaseShown(in PassengerLiftNet state)
    {
        // A release counts as shown only when no settle was recorded and the end reason's exit is
        // the dissolve-and-conceal one.
        return state.Settle == 0 &&
               PassengerLiftPolicy.ExitFor((PassengerLiftEndReason)state.EndReason) == PassengerLiftExit.DissolveAndConceal;
    }

    static PassengerLiftHold LiftHoldOf(in PassengerLiftNet state)
    {
        // The replicated hold fields pass through SanitizeHold before any pose or offset uses
        // them.
        return PassengerLiftPolicy.SanitizeHold(new PassengerLiftHold(
            state.Behind, state.Side, state.PelvisBelowChest, state.ChestRise, state.PelvisRise));
    }

    /// The root while attached to the victim, eased from the replicated attach start toward
    /// her stand point.
    void LiftAttachRoot(in PassengerLiftNet state, float elapsed, out Vector3 position, out float yaw)
    {
        PlayerControllerB victim = VictimRpc.FromSlot(state.VictimSlot);
        // Falls back to the yaw stored at entry when the victim slot no longer resolves to a
        // player.
        float victimYaw = victim != null ? victim.transform.eulerAngles.y : state.EntryYaw;
        PassengerLiftHold hold = LiftHoldOf(in state);
        Vector3 from = state.AttachFrom;
        PassengerLiftPolicy.EasedAttachPose(from.x, from.y, from.z, state.AttachFromYaw,
            state.StandPosition.x, state.StandPosition.y, state.StandPosition.z,
            elapsed, state.Peak, state.HoldSeconds, state.LiftId, victimYaw, in hold,
            out float x, out float y, out float z, out yaw);
        position = new Vector3(x, y, z);
    }

    /// Everything the peer's root shows, by the phase alone.
    void LiftPeerPose(in PassengerLiftNet state, double now,
        out Vector3 position, out float yaw, out bool hasYaw)
    {
        // Lifting eases toward the stand point, Dropped holds the release point and Pending holds
        // the entry root; Entering and any other phase go through LiftEntryPose.
        switch ((PassengerLiftPhase)state.Phase)
        {
            case PassengerLiftPhase.Lifting:
                LiftAttachRoot(in state, (float)(now - state.StartTime), out position, out yaw);
                hasYaw = true;
                break;
            case PassengerLiftPhase.Dropped:
                position = state.ReleasePoint;
                yaw = state.ReleaseYaw;
                hasYaw = true;
                break;
            // Held at the entry root while the owner decides.
            case PassengerLiftPhase.Pending:
                position = LiftEntryRoot(in state);
                yaw = state.EntryYaw;
                hasYaw = true;
                break;
            default:
                LiftEntryPose(in state, now, out position, out yaw, out hasYaw);
                break;
        }
    }

    /// What an entry root should read at one instant, and whether it is an assignment.
    static void LiftEntryPose(in PassengerLiftNet state, double at,
        out Vector3 position, out float yaw, out bool hasYaw)
    {
        // Outside the entry window the root reads EntryFrom with hasYaw false, so the caller moves
        // it but leaves its rotation alone.
        bool posing = LiftEntryViewAt(in state, at).AtEntry;
        position = posing ? LiftEntryRoot(in state) : state.EntryFrom;
        yaw = state.EntryYaw;
        hasYaw = posing;
    }

    static PassengerLiftEntryView LiftEntryViewAt(in PassengerLiftNet state, double at)
    {
        // Time before EntryStart is clamped to zero, so the view never reads a negative time.
        return PassengerLiftPolicy.EntryView(Mathf.Max(0f, (float)(at - state.EntryStart)),
            state.VanishSeconds, state.MaterializeSeconds);
    }

    /// Once per frame: the lift's clip, afterimages and, on a peer, the posed root.
    void TickLiftPresentation()
    {
        // An unspawned creature only stops any lift clip and does nothing else this frame.
        if (!IsSpawned)
        {
            StopLiftClip();
            return;
        }
        PassengerLiftNet state = _liftNet.Value;
        double now = LiftClock;
        PassengerLiftPhase phase = (PassengerLiftPhase)state.Phase;

        // Remembers that concealment was seen for this lift, which stops LiftBodyFade from fading
        // it again.
        if (phase == PassengerLiftPhase.Dropped && _transitHidden)
        {
            _liftConcealSeenId = state.LiftId;
        }

        // A dead creature is never posed, and this also turns its clip decision to KeepPose.
        bool posed = !isEnemyDead && LiftNetPosesRoot(in state, now);

        TickLiftClip(in state, now, posed);

        // The clip and afterimages run on every peer, the server included; only clients go on to
        // pose the root.
        TickLiftAfterimages(in state, now);

        if (IsServer) return;

        // A settled drop ends posing for this frame. The root snaps to the landing point only once
        // per lift, only on a peer that presented that lift, and only while no transit runs.
        if (phase == PassengerLiftPhase.Dropped && state.Settle != (byte)LiftSettle.None)
        {
            // Snapped to its landing point once, at the transition
            if (state.LiftId == _liftPresentedId && state.LiftId != _liftSettledId)
            {
                _liftSettledId = state.LiftId;
                if (_transit.Value.Mode == TransitMode.None)
                {
                    SnapReplicatedPose(state.LandPoint, state.LandYaw);
                }
            }
            return;
        }

        if (!posed)
        {
            return;
        }

        LiftPeerPose(in state, now, out Vector3 peerPosition, out float peerYaw, out bool hasYaw);
        // serverPosition is written together with the transform so both hold the same posed point.
        transform.position = serverPosition = peerPosition;
        if (hasYaw) transform.rotation = Quaternion.Euler(0f, peerYaw, 0f);
        // Marks this lift as presented, which the settle snap above requires.
        _liftPresentedId = state.LiftId;
    }

    /// Once per lift record: the dissolve afterimages, when the release is shown and they
    /// are due.
    void TickLiftAfterimages(in PassengerLiftNet state, double now)
    {
        if (state.Phase != (byte)PassengerLiftPhase.Dropped) return;
        // The id check makes the afterimages spawn at most once per lift record.
        if (state.LiftId == _liftAfterimageId) return;
        if (!LiftReleaseShown(in state) || isEnemyDead || BodyConcealed) return;
        double since = now - state.DropTime;
        if (!RevealHauntPolicy.AfterimagesDue(since)) return;
        // The id is recorded before spawning, so the next frame cannot spawn them again.
        _liftAfterimageId = state.LiftId;
        SpawnDissolveAfterimages(since);
    }

    /// The body alpha the lift asks for, or -1 for none.
    float LiftBodyFade()
    {
        // A return of -1 means the lift asks for no alpha. The Throw settle is tested before the
        // conceal case, so a thrown release never fades.
        if (!IsSpawned || isEnemyDead) return -1f;
        PassengerLiftNet state = _liftNet.Value;
        double now = LiftClock;
        switch ((PassengerLiftPhase)state.Phase)
        {
            case PassengerLiftPhase.Entering:
                if (!LiftNetPosesRoot(in state, now)) return -1f;
                PassengerLiftEntryView view = LiftEntryViewAt(in state, now);
                return view.Done ? -1f : view.Fade;
            case PassengerLiftPhase.Dropped when state.Settle == (byte)LiftSettle.Throw:
                return -1f;
            // The release fades until concealment has been seen.
            case PassengerLiftPhase.Dropped
                when PassengerLiftPolicy.ExitFor((PassengerLiftEndReason)state.EndReason) ==
                     PassengerLiftExit.DissolveAndConceal && _liftConcealSeenId != state.LiftId &&
                     !_mergedRenderersHidden:
                float since = LiftSinceDrop(in state, now);
                // Before concealment is due the alpha follows ReleaseFade from ReleaseFadeStart.
                // After that it holds at 1 while the fade is held, and otherwise returns -1.
                return PassengerLiftPolicy.ConcealDue(since)
                    ? PassengerLiftPolicy.ReleaseFadeHeld(since) ? 1f : -1f
                    : PassengerLiftPolicy.ReleaseFade(since, state.ReleaseFadeStart);
            default:
                return -1f;
        }
    }

    /// The face offset while held, by the pelvis's rise, whenever the lift poses the root.
    bool LiftHoldsFaceOffset(out float offset)
    {
        offset = 0f;
        if (!IsSpawned || isEnemyDead) return false;
        PassengerLiftNet state = _liftNet.Value;
        if (LiftNetPosesRoot(in state, LiftClock))
        {
            // For example, PelvisRise 1.0 with a flight offset of 0.2 gives 1.0 - 1.62 - 0.2 =
            // -0.82.
            offset = LiftHoldOf(in state).PelvisRise - 1.62f - _flightOffsetLocal.y;
            return true;
        }
        return false;
    }

    /// Once per frame: which clip the creature is seen playing for the lift.
    void TickLiftClip(in PassengerLiftNet state, double now, bool posed)
    {
        // Nothing is decided until the animator exists and is initialized, so _liftClipPlaying
        // stays unchanged until then.
        if (creatureAnimator == null || !creatureAnimator.isInitialized) return;
        // Each clip's availability, resolved once.
        if (!_liftClipsResolved) ResolveLiftClips();

        PassengerLiftPhase phase = (PassengerLiftPhase)state.Phase;
        // Time is measured from the drop or from the lift's start, depending on phase; every other
        // phase uses 0.
        float elapsed = phase == PassengerLiftPhase.Dropped ? (float)(now - state.DropTime) :
            phase == PassengerLiftPhase.Lifting ? (float)(now - state.StartTime) : 0f;
        // While a posed lift lacks clips, the names of the missing states are logged whenever
        // _liftClipLog.ShouldLog allows it.
        if (posed && phase == PassengerLiftPhase.Lifting &&
            _liftClipLog.ShouldLog(_liftClipsAvailable))
        {
            LogLift("Animator has no " + MissingLiftStates(PassengerLiftPolicy.MissingClips(_liftClipsAvailable)) +
                    " state; the lift keeps the present pose.");
        }

        // An unposed root always keeps its present pose.
        PassengerLiftClip clip = posed
            ? PassengerLiftPolicy.ClipFor(phase, state.Attached, elapsed, _liftClipsAvailable)
            : PassengerLiftClip.KeepPose;
        // Only a decision's change ever touches the animator.
        if (clip == _liftClipPlaying) return;
        if (clip == PassengerLiftClip.KeepPose)
        {
            StopLiftClip();
            return;
        }
        // The hold skips the grab's 0.5 s lead-in when a grab clip exists.
        float shown = clip == PassengerLiftClip.Hold && (_liftClipsAvailable & PassengerLiftClips.Grab) != 0
            ? elapsed - 0.5f : elapsed;
        // Crossfades over 0.15 s into the clip, offset into it. A Hold at 0.8 s with a grab clip
        // present starts 0.3 s in; at 0.3 s the offset clamps to 0.
        creatureAnimator.CrossFadeInFixedTime(LiftStateHash(clip), 0.15f, 0, Mathf.Max(0f, shown));
        _liftClipPlaying = clip;
    }

    void StopLiftClip()
    {
        if (_liftClipPlaying == PassengerLiftClip.KeepPose) return;
        // The field is reset before the animator check, so later calls return at once. The
        // animator returns to idle only if a lift state is still playing.
        _liftClipPlaying = PassengerLiftClip.KeepPose;
        if (creatureAnimator != null && creatureAnimator.isInitialized && !isEnemyDead &&
            (AnimatorPlaying(LiftGrabStateHash) || AnimatorPlaying(LiftHoldStateHash) ||
             AnimatorPlaying(LiftReleaseStateHash)))
        {
            creatureAnimator.CrossFadeInFixedTime(IdleStateHash, 0.15f, 0);
        }
    }

    /// Resolved once per creature: which lift states the animator has.
    void ResolveLiftClips()
    {
        // The flag is set first, so the states are checked once per creature even if none is
        // found.
        _liftClipsResolved = true;
        PassengerLiftClips found = PassengerLiftClips.None;
        if (creatureAnimator.HasState(0, LiftGrabStateHash)) found |= PassengerLiftClips.Grab;
        if (creatureAnimator.HasState(0, LiftHoldStateHash)) found |= PassengerLiftClips.Hold;
        if (creatureAnimator.HasState(0, LiftReleaseStateHash)) found |= PassengerLiftClips.Release;
        _liftClipsAvailable = found;
    }

    static int LiftStateHash(PassengerLiftClip clip)
    {
        // Any clip other than Hold or Grab maps to the release state.
        return clip == PassengerLiftClip.Hold ? LiftHoldStateHash :
            clip == PassengerLiftClip.Grab    ? LiftGrabStateHash : LiftReleaseStateHash;
    }

    /// The absent clips in their fixed order, for the diagnostic that names what gates the arm.
    static string MissingLiftStates(PassengerLiftClips missing)
    {
        // With no bits set the names list stays empty and the join returns an empty text.
        var names = new System.Collections.Generic.List<string>(3);
        if ((missing & PassengerLiftClips.Grab) != 0) names.Add("lift_grab");
        if ((missing & PassengerLiftClips.Hold) != 0) names.Add("lift_hold");
        if ((missing & PassengerLiftClips.Release) != 0) names.Add("lift_release");
        return string.Join(", ", names);
    }

    /// Local half of an ended lift: unsubscribes, releases the lock and stops the clip.
    void TeardownLiftLocal(string why)
    {
        // Local teardown comes first; DestroyLift clears the server state afterwards.
        _liftNet.OnValueChanged -= OnLiftChanged;
        PassengerLiftLock.ReleaseFor(this, why);
        StopLiftClip();
    }

    void DestroyLift()
    {
        TeardownLiftLocal("destroyed");
        ClearLiftServer();
    }

    // ---- Ghost navigation ----

    static int GhostPhysicalMask
    {
        get
        {
            // Zero marks the mask as not yet built. If none of the named layers exist, GetMask
            // returns 0 and the mask is rebuilt on every read.
            if (_ghostPhysicalMask == 0)
            {
                _ghostPhysicalMask = LayerMask.GetMask("Default", "Room", "Colliders", "Props",
                    "InteractableObject", "PhysicsObject", "Player", "Enemies", "EnemiesNotRendered",
                    "PlayerRagdoll", "MapHazards", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects",
                    "Railing", "Vehicle");
            }
            return _ghostPhysicalMask;
        }
    }

    static int GhostFloorMask
    {
        get
        {
            if (_ghostFloorMask == 0)
            {
                // Narrower than the physical mask: players, enemies, hazards and vehicles never
                // count as floor.
                _ghostFloorMask = LayerMask.GetMask("Default", "Room", "Colliders", "Props", "Railing",
                    "Terrain", "MiscLevelGeometry", "PlaceableShipObjects");
            }
            return _ghostFloorMask;
        }
    }

    static int GhostEmergenceFloorMask
    {
        get
        {
            if (_ghostEmergenceFloorMask == 0)
            {
                // Narrower still: only level structure and terrain, without props or placed
                // objects.
                _ghostEmergenceFloorMask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain",
                    "MiscLevelGeometry");
            }
            return _ghostEmergenceFloorMask;
        }
    }

    static int GhostNativeSweepMask
    {
        get
        {
            // Asks NativeSweepPolicy about the name of each of the 32 layers; a mask that no layer
            // joins stays 0 and is recomputed on every read.
            if (_ghostNativeSweepMask != 0) return _ghostNativeSweepMask;
            for (int layer = 0; layer < 32; layer++)
            {
                if (NativeSweepPolicy.BlocksLayer(LayerMask.LayerToName(layer)))
                    _ghostNativeSweepMask |= 1 << layer;
            }
            return _ghostNativeSweepMask;
        }
    }

    static int GhostVisibleTravelSweepMask
    {
        get
        {
            if (_ghostVisibleTravelSweepMask != 0) return _ghostVisibleTravelSweepMask;
            for (int layer = 0; layer < 32; layer++)
            {
                // Same construction as the native sweep mask, but using the policy's rule for
                // visible travel.
                if (NativeSweepPolicy.BlocksLayerWhileTravellingVisibly(LayerMask.LayerToName(layer)))
                    _ghostVisibleTravelSweepMask |= 1 << layer;
            }
            return _ghostVisibleTravelSweepMask;
        }
    }

    /// The NavMesh point near a goal, provided a physical floor lies under it.
    bool TryGhostFloor(Vector3 point, out Vector3 floor)
    {
        // On failure the out value is just the input point, and the reason is left in
        // _ghostRouteFailure.
        floor = point;
        if (!NavMesh.SamplePosition(point, out NavMeshHit navHit, 1.5f, agent.areaMask))
        {
            _ghostRouteFailure = "no supported NavMesh near goal";
            return false;
        }
        // Casts from 0.6 m above the sampled point for 1.2 m, so the floor must lie within 0.6 m
        // above or below it. The surface normal's y must be at least 0.45, roughly a 63° slope,
        // and the hit may differ in height by at most 0.45 m.
        if (!Physics.Raycast(navHit.position + Vector3.up * 0.6f, Vector3.down, out RaycastHit floorHit, 1.2f,
                GhostFloorMask, QueryTriggerInteraction.Ignore) ||
            floorHit.normal.y < 0.45f || Mathf.Abs(floorHit.point.y - navHit.position.y) > 0.45f)
        {
            _ghostRouteFailure = "NavMesh has no matching physical floor";
            return false;
        }
        floor = navHit.position;
        return true;
    }

    /// A complete native route of at most 60 m, within the planning budget.
    bool TryGhostNativePath(Vector3 from, Vector3 to, out NavMeshPath path)
    {
        path = new NavMeshPath();
        // The counter is increased before the test, so the 25th and each later call fails while it
        // stays above 24.
        if (++_ghostRouteQueries > 24)
        {
            _ghostRouteFailure = "planning budget pending";
            return false;
        }
        if (!NavMesh.SamplePosition(from, out NavMeshHit start, 1.5f, agent.areaMask) ||
            !NavMesh.SamplePosition(to, out NavMeshHit end, 1.5f, agent.areaMask))
        {
            _ghostRouteFailure = "no nearby native navigation";
            return false;
        }
        if (!NavMesh.CalculatePath(start.position, end.position, agent.areaMask, path) ||
            path.status != NavMeshPathStatus.PathComplete)
        {
            _ghostRouteFailure = "incomplete manifest route";
            return false;
        }
        // The route length is the sum of its corner segments. Corners (0,0,0), (30,0,0) and
        // (30,0,40) give 30 + 40 = 70 m, which exceeds 60 and fails.
        float length = 0f;
        Vector3[] corners = path.corners;
        for (int i = 1; i < corners.Length; i++)
        {
            length += Vector3.Distance(corners[i - 1], corners[i]);
        }
        if (length > 60f)
        {
            _ghostRouteFailure = "manifest route beyond local encounter";
            return false;
        }
        return true;
    }

    bool GhostExitHasContinuation(Vector3 landing, Vector3 goal)
    {
        // The checks short-circuit in order, so the first failing check decides the reason text.
        // That reason then gets the exit prefix.
        if (!GhostLandingRecentlyBlocked(landing) && TryGhostFloor(landing, out _) &&
            TryGhostNativePath(landing, goal, out NavMeshPath route) && GhostDepartureRouteClear(landing, route, goal))
        {
            return true;
        }
        _ghostRouteFailure = "exit has no onward route: " + _ghostRouteFailure;
        return false;
    }

    /// A reachable point at stand-off distance around the target, trying angles to either
    /// side, and the target's own point as a last resort.
    bool TryGhostApproach(Vector3 from, out Vector3 approach)
    {
        approach = from;
        // Fails without setting a reason when the target has no NavMesh within 1.5 m.
        if (!NavMesh.SamplePosition(GhostTargetPosition, out NavMeshHit targetHit, 1.5f, agent.areaMask))
        {
            return false;
        }
        Vector3 target = targetHit.position;
        Vector3 away = from - target;
        away.y = 0f;
        // When the creature stands within 0.1 m of the target horizontally, it measures from
        // behind itself instead.
        if (away.sqrMagnitude < 0.01f)
        {
            away = -transform.forward;
        }
        GetPhaseBodyDimensions(out float bodyRadius, out _);
        // Body radius 0.4 with StandOff 2 gives max(0.9, min(1.45, 1.3)) = 1.3 m; StandOff 3 caps
        // the distance at 1.45 m.
        float standOff = Mathf.Max(bodyRadius + 0.5f, Mathf.Min(1.45f, Cfg.StandOff.Value * 0.65f));
        // Candidates are tried straight out first, then 55° and 110° to each side, and the first
        // that passes every check wins.
        foreach (float angle in new[] { 0f, 55f, -55f, 110f, -110f })
        {
            if (!NavMesh.SamplePosition(target + Quaternion.Euler(0f, angle, 0f) * away.normalized * standOff,
                    out NavMeshHit hit, 0.75f, agent.areaMask)) continue;
            // A candidate more than 1 m above or below the target, or one ArrivalIsSafe rejects,
            // is skipped.
            if (Mathf.Abs(hit.position.y - target.y) > 1f || !ArrivalIsSafe(hit.position, 0f, false)) continue;
            // A point within 0.35 m of the start is skipped unless the creature is already at
            // stand-off.
            if (Vector3.Distance(from, hit.position) < 0.35f && !GhostAtStandOff()) continue;
            if (TryGhostNativePath(from, hit.position, out NavMeshPath path) &&
                GhostPathStartsClearFrom(from, path, Cfg.ChaseSpeed.Value, false))
            {
                approach = hit.position;
                return true;
            }
        }
        // As a last resort it heads for the target itself, but only when the target is more than
        // 0.35 m away.
        if (Vector3.Distance(from, target) > 0.35f && TryGhostNativePath(from, target, out NavMeshPath direct) &&
            GhostPathStartsClearFrom(from, direct, Cfg.ChaseSpeed.Value, false))
        {
            approach = target;
            return true;
        }
        return false;
    }

    bool GhostAtStandOff()
    {
        // Stand-off allows 0.1 m beyond the configured distance and also needs line of sight.
        return TargetIsValid() &&
               Vector3.Distance(transform.position, targetPlayer.transform.position) <= Cfg.StandOff.Value + 0.1f &&
               HasLineOfSightTo(targetPlayer);
    }

    bool GhostInCloseRange()
    {
        // The same test as stand-off, but with a fixed 3 m range.
        return TargetIsValid() &&
               Vector3.Distance(transform.position, targetPlayer.transform.position) <= 3f &&
               HasLineOfSightTo(targetPlayer);
    }

    bool BeginGhostNavigation(Vector3 goal, float speed)
    {
        if (!AgentReady)
        {
            _ghostRouteFailure = "agent unavailable";
            return false;
        }
        // The path is planned and its start is swept before any navigation state changes.
        if (!TryGhostNativePath(transform.position, goal, out NavMeshPath path)) return false;
        if (!GhostPathStartsClear(path, speed, false)) return false;

        // Read before the flag is set, so re-pathing during navigation keeps the existing progress
        // tracking.
        bool starting = !_ghostNavigating;
        _nativeDestination = goal;
        _ghostNavigating = true;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        agent.isStopped = false;
        ApplyAgentSpeed(speed);
        if (!agent.SetPath(path))
        {
            // A refused path clears the navigating flag. The destination and speed set above
            // remain as they were.
            _ghostNavigating = false;
            _ghostRouteFailure = "agent refused path";
            return false;
        }
        if (starting)
        {
            _nativeProgressPosition = transform.position;
            _nativeProgressAt = Time.time;
            _nativeFailures = 0;
        }
        return true;
    }

    bool GhostPathStartsClear(NavMeshPath path, float speed, bool hiddenRoute = false)
    {
        return GhostPathStartsClearFrom(transform.position, path, speed, hiddenRoute);
    }

    /// Sweeps toward the first corner that lies meaningfully away from the start.
    bool GhostPathStartsClearFrom(Vector3 from, NavMeshPath path, float speed, bool hiddenRoute = false)
    {
        // Only the first corner farther than 0.15 m from the start is swept; a path without such a
        // corner counts as clear.
        foreach (Vector3 corner in path.corners)
        {
            if (Vector3.Distance(from, corner) > 0.15f)
            {
                return GhostNativeSweepClear(from, corner, speed, hiddenRoute);
            }
        }
        return true;
    }
}
}
