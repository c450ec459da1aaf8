/*
 * Server side of the passenger lift: finds a reachable NavMesh entry point behind a victim, checks
 * ceiling and floor space, and drives the lift through its published phases Entering, Pending,
 * Lifting and Dropped. BeginLift claims the victim slot in LiftVictims and, after grounding if she
 * is airborne, PublishLiftEntering builds the PassengerLiftNet snapshot. TickLiftServer then
 * advances that snapshot each frame and ends the lift on death, disconnect, lost target, accept
 * timeout or a completed hold. Every snapshot is published through PublishLift. EndLift either
 * lands her at once or starts a release dissolve that FinishLiftRelease completes, returning her
 * to the NavMesh or concealing her back into a Haunting.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Random = UnityEngine.Random;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        // Looks for a NavMesh point behind the victim that she can reach and from which the
        // victim's chest is in clear line.
        internal bool TryResolveLiftEntry(
            PlayerControllerB victim,
            out Vector3 point,
            out string why)
        {
            // Outputs are defaulted first, so an early return leaves point at default and why null
            // unless a reason is set.
            point = default;
            why   = null;
            if (victim == null || agent == null || Cfg == null || StartOfRound.Instance == null)
            { why = "no victim or agent"; return false; }

            // Feet, flattened facing and chest come from one helper, so this resolve and the
            // recheck in LiftEntryStillHolds judge the same body frame.
            LiftVictimFrame(victim, out var feet, out var forward, out var chest);
            var areaMask = agent.areaMask;
            // The victim's feet must snap to the NavMesh within 1 m; that snapped point is the
            // start of the NavMesh raycast below, so a victim standing off the mesh yields no
            // entry.
            if (!NavMesh.SamplePosition(feet, out var victimHit, 1f, areaMask))
            { why = "victim off the NavMesh"; return false; }

            // Height of the chest above the feet; each candidate floor point is raised by this
            // amount, so the line test runs chest to chest on level ground.
            var chestRise = chest.y - feet.y;
            var reach     = Cfg.LiftReach.Value;
            var behind    = Cfg.LiftAttachBehind.Value;
            // Candidates are enumerated by index until EntryCandidate returns false, each giving
            // an XZ offset from the feet derived from the flat forward, behind distance and reach.
            // The first candidate that passes every test wins, so candidate order sets preference.
            for (var index = 0;
                 PassengerLiftPolicy.EntryCandidate(index, forward.x, forward.z, behind, reach,
                                                    out var x, out var z);
                 index++)
            {
                // The offset point keeps the victim's feet height and is snapped to the NavMesh
                // within LiftEntrySampleMeters; a candidate with no mesh nearby is skipped.
                if (!NavMesh.SamplePosition(
                        new Vector3(feet.x + x, feet.y, feet.z + z),
                        out var support,
                        LiftEntrySampleMeters,
                        areaMask))
                    continue;

                var at = support.position;
                // The snapped point is tested again because snapping can move it: it is rejected
                // if the policy no longer accepts it relative to the victim, if the NavMesh
                // raycast from the victim's snapped feet stops early (no straight walkable line),
                // or if geometry blocks the chest line.
                if (!PassengerLiftPolicy.EntryAccepts(
                        feet.x, feet.y, feet.z, forward.x, forward.z, at.x, at.y, at.z, reach)
                    || NavMesh.Raycast(victimHit.position, at, out _, areaMask)
                    || !LiftChestLineClear(at, chestRise, chest))
                    continue;

                point = at;
                return true;
            }

            // why is set only after every candidate failed.
            why = "no entry point behind the victim";
            return false;
        }

        /// <summary>
        /// Builds the body frame: feet at the transform, a horizontal forward from the gameplay
        /// camera when present, and the upper spine as chest, else 1.3 m above the feet.
        /// </summary>
        private static void LiftVictimFrame(
            PlayerControllerB victim, out Vector3 feet, out Vector3 forward, out Vector3 chest)
        {
            feet = victim.transform.position;
            forward = victim.gameplayCamera != null
                ? victim.gameplayCamera.transform.forward
                : victim.transform.forward;
            // Zeroing y keeps the look direction on the ground plane; looking almost straight up
            // or down leaves a squared length under 0.0001, and the body's own forward is used
            // instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = victim.transform.forward;
                forward.y = 0f;
            }
            chest = victim.upperSpine != null
                ? victim.upperSpine.position
                : feet + Vector3.up * 1.3f;
        }

        /// <summary>
        /// True when nothing in the colliders, room or default layers, triggers ignored, lies
        /// between the point chestRise above the floor point and the chest; false when StartOfRound
        /// is not available.
        /// </summary>
        private static bool LiftChestLineClear(Vector3 floor, float chestRise, Vector3 chest) =>
            StartOfRound.Instance != null
            && !Physics.Linecast(
                floor + Vector3.up * chestRise, chest,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

        // Re-checks the published entry point against the victim's current body.
        private bool LiftEntryStillHolds(
            PlayerControllerB victim, in PassengerLiftNet state, out string why)
        {
            // Uses the live frame, so a victim who turned or stepped away since the entry was
            // published is measured against the stored EntryPoint.
            LiftVictimFrame(victim, out var feet, out var forward, out var chest);
            var at = state.EntryPoint;
            if (!PassengerLiftPolicy.EntryAccepts(
                    feet.x, feet.y, feet.z, forward.x, forward.z, at.x, at.y, at.z,
                    Cfg.LiftReach.Value))
            {
                // The distance ignores height, e.g. entry at (0,0,0) and feet at (3,2,4) reports
                // 5.00 m.
                why = $"victim left the entry ({LiftFlatDistance(at, feet):F2} m)";
                return false;
            }
            // The chest rise is measured from the current pose, so a changed posture changes where
            // the line starts.
            if (!LiftChestLineClear(at, chest.y - feet.y, chest))
            {
                why = "no clear line from the entry to the victim's chest";
                return false;
            }
            why = null;
            return true;
        }

        private static float LiftFlatDistance(Vector3 a, Vector3 b)
        {
            // Only the horizontal part counts; y is dropped before the magnitude is taken.
            var flat = b - a;
            flat.y = 0f;
            return flat.magnitude;
        }

        private bool LiftVictimHeld(PlayerControllerB victim)
        {
            // The victim counts as occupied when in another enemy's animation, a special interact,
            // on a ladder, in a vehicle animation or using jetpack controls.
            if (victim.inAnimationWithEnemy != null || victim.inSpecialInteractAnimation || victim.isClimbingLadder
                || victim.inVehicleAnimation || victim.jetpackControls || victim.disablingJetpackControls)
            {
                return true;
            }
            // Also occupied when any lift holds the player or when this body's possession victim
            // is the player.
            if (LiftHoldsPlayer(victim) || victim == _possessionVictim)
            {
                return true;
            }
            // A reservation counts only while its holder exists and is alive, so a dead holder's
            // entry does not block a lift.
            if (Reservations.TryGetValue(victim.playerClientId, out var holder)
                && holder != null && !holder.isEnemyDead)
            {
                return true;
            }

            var possessed = victim.GetComponent<PoltergeistPossessionLock>();
            return possessed != null && possessed.Holds;
        }

        private static bool LiftHoldsPlayer(PlayerControllerB player)
        {
            // The slot must map to a body whose lift is active and whose victim is this very
            // player, so a table entry left by a finished lift does not count.
            return player != null
                   && LiftVictims.TryGetValue((int)player.playerClientId, out var holder)
                   && holder != null
                   && holder._liftActive
                   && holder._liftVictim == player;
        }

        // Measures the ceiling above the victim's head and the floor under the peak; the
        // fallback demands at least the eye height as clearance.
        private bool ProbeLiftSpace(
            PlayerControllerB victim,
            Vector3 feet,
            bool fallback,
            out float clearance,
            out float peak,
            out string refusal)
        {
            // The minimum clearance is the eye height on the fallback path and the configured
            // LiftMinClearance otherwise.
            var floor = fallback ? PuppetLookEyeHeight : Cfg.LiftMinClearance.Value;
            var authored = Cfg.LiftHeight.Value;
            // The ceiling ray starts at the victim's head height above the feet, from
            // LiftHeadRise.
            var head = feet + Vector3.up * LiftHeadRise(victim);
            var castDistance =
                PassengerLiftPolicy.CeilingCastDistance(floor, authored, fallback);
            var hitAt = Physics.Raycast(
                head, Vector3.up, out var hit, castDistance, CeilingMask, QueryTriggerInteraction.Ignore);
            // With no hit the reported clearance is the full cast distance, e.g. a 4 m cast that
            // hits nothing reports 4 m.
            clearance = hitAt ? hit.distance : castDistance;
            peak = 0f;
            if (!PassengerLiftPolicy.ClearanceAllows(hitAt, hit.distance, floor))
            {
                refusal = $"Lift refused: ceiling {hit.distance:F2} m < {floor:F2} m";
                return false;
            }
            peak = PassengerLiftPolicy.PeakHeight(hitAt, hit.distance, authored, fallback);
            // A peak of 0.05 m or less is treated as no lift at all.
            if (peak <= 0.05f)
            {
                refusal = $"Lift refused: peak {peak:F2} m";
                return false;
            }
            // Guarantees the released or attached body lands on a floor of its own.
            var floorUnderPeakAt = Physics.Raycast(
                feet + Vector3.up * (peak + 0.5f),
                Vector3.down,
                out var floorHit,
                peak + 1.5f,
                CeilingMask,
                QueryTriggerInteraction.Ignore);
            // The downward ray starts 0.5 m above the peak and runs peak + 1.5 m, so it ends 1 m
            // below the feet; with a 2 m peak it spans 2.5 m to -1 m relative to the feet.
            // FloorMatches then compares the hit height with feet.y.
            if (!PassengerLiftPolicy.FloorMatches(floorUnderPeakAt, floorHit.point.y, feet.y))
            {
                refusal = floorUnderPeakAt
                    ? $"Lift refused: floor under the peak {floorHit.point.y - feet.y:F2} m off the feet"
                    : "Lift refused: no floor under the peak";
                return false;
            }
            refusal = null;
            return true;
        }

        private static float LiftHeadRise(PlayerControllerB player)
        {
            // Eye height above the body root, taken from the gameplay camera; without a camera
            // PuppetLookEyeHeight is used instead.
            return player.gameplayCamera == null
                ? PuppetLookEyeHeight
                : player.gameplayCamera.transform.position.y - player.transform.position.y;
        }

        // Server-side start of a lift: claims the victim slot and stops any other movement.
        private void BeginLift(
            PlayerControllerB victim,
            Vector3 feet,
            float clearance,
            float peak,
            bool fallback,
            Vector3 entry,
            bool concealed)
        {
            // The player client id is the slot key in LiftVictims; registering this body there is
            // what LiftHoldsPlayer reads from other bodies.
            var slot = (int)victim.playerClientId;
            _liftActive = true;
            _liftFallback = fallback;
            _liftVictim = victim;
            _liftVictimSlot = slot;
            LiftVictims[slot] = this;
            _liftEntry = entry;
            _liftStartsConcealed = concealed;
            // Per-lift flags are reset so a previous lift cannot leak warped, off-mesh or
            // releasing state; the move flag is saved for LandLift and FinishLiftRelease to
            // restore, and the zeroed memory timer lets TickLiftMemory refresh on its first tick.
            _liftEntryWarped = _liftOffMesh = _liftReleasing = false;
            _liftSavedMove = moveTowardsDestination;
            _liftMemoryAt = 0f;
            // A lift owns the body: ghost planning, facility search and the current path stop.
            CancelGhostPlanning();
            StopFacilitySearch();
            StopAgentPath();
            // A visible start turns toward the target at once; a concealed one does not.
            if (!concealed)
                FaceGhostTarget();
            // Start feet, peak and clearance are kept for the Entering snapshot and the start log.
            _liftStartFeet = feet;
            _liftStartPeak = peak;
            _liftStartClearance = clearance;
            // A lift requested mid-air grounds first.
            _liftAwaitingGround = !FlightGrounded;
            // While grounding, TickLiftServer waits for FlightGrounded, resolves the entry again
            // and then calls PublishLiftEntering.
            if (_liftAwaitingGround)
                RequestFlightGround("lift");
            else
                PublishLiftEntering();
        }

        private void PublishLiftEntering()
        {
            // Clears the grounding wait, since this runs either straight from BeginLift or once
            // TickLiftServer sees the ground.
            _liftAwaitingGround = false;
            CheckFlightGate("lift");
            var victim = _liftVictim;
            var concealed = _liftStartsConcealed;
            var from = transform.position;
            // The policy picks vanish and materialize times from concealment and the distance to
            // the entry.
            var action = PassengerLiftPolicy.EntryPlanFor(
                concealed, Vector3.Distance(from, _liftEntry));

            var materialized = action.MaterializeSeconds > 0f;
            // A materializing entry appears at the entry point; otherwise it starts where she stands.
            var point = materialized ? _liftEntry : from;
            var chest = victim.upperSpine;
            // Without an upper spine, NaN is passed as the measured rise and ChestRiseFor is told
            // no chest exists.
            var chestRise = PassengerLiftPolicy.ChestRiseFor(
                chest != null,
                chest != null ? chest.position.y - victim.transform.position.y : float.NaN);
            // Configured attach offsets and measured rises pass through SanitizeHold, and the
            // sanitized values, not the raw config, go into the snapshot.
            var rigging = PassengerLiftPolicy.SanitizeHold(new PassengerLiftHold(
                Cfg.LiftAttachBehind.Value,
                Cfg.LiftAttachSide.Value,
                Cfg.LiftAttachPelvisBelowChest.Value,
                chestRise,
                PassengerLiftPolicy.PelvisRiseFor(LiftVisualOffsetY())));
            // One clock reading serves EntryStart and the first TickLiftEntry, so the entry view
            // starts at zero elapsed time.
            var now = LiftClock;

            // LiftId is one above the last published id, which lets LiftGrabClientRpc and
            // LiftRpcFromVictim ignore messages for an earlier lift; a materialized entry takes
            // the victim's yaw, otherwise she keeps her own.
            var net = new PassengerLiftNet
            {
                Phase = (byte)PassengerLiftPhase.Entering,
                LiftId = _liftNet.Value.LiftId + 1,
                VictimSlot = _liftVictimSlot,
                StandPosition = _liftStartFeet,
                Peak = _liftStartPeak,
                HoldSeconds = Cfg.LiftHoldSeconds.Value,
                EntryStart = now,
                EntryFrom = from,
                EntryPoint = point,
                EntryYaw = materialized ? victim.transform.eulerAngles.y : transform.eulerAngles.y,
                EntryHover = materialized
                    ? PassengerLiftPolicy.EntryHoverRise(rigging)
                    : 0f,
                VanishSeconds = action.VanishSeconds,
                MaterializeSeconds = action.MaterializeSeconds,
                Behind = rigging.Behind,
                Side = rigging.Side,
                PelvisBelowChest = rigging.PelvisBelowChest,
                ChestRise = rigging.ChestRise,
                PelvisRise = rigging.PelvisRise,
            };
            PublishLift(net);
            LogLift("Lift entry victim=" + victim.playerUsername
                + " start=" + (concealed ? "concealed" : "visible") + " "
                + $"move={Vector3.Distance(from, point):F2} m hover={net.EntryHover:F2} m vanish={action.VanishSeconds:F2}s "
                + $"materialize={action.MaterializeSeconds:F2}s");

            if (concealed)
            {
                // A concealed start warps to the entry and leaves concealment there.
                WarpLiftEntry(in net);
                LeaveLiftConcealment(LiftEntryRoot(in net));
            }
            // The entry view is evaluated in the same call that published the snapshot, not a
            // frame later.
            TickLiftEntry(in net, now);
        }

        // Leaves concealment at the given root.
        private void LeaveLiftConcealment(Vector3 root)
        {
            // Clears the phase flag, enters behaviour state 1 and publishes a transit of mode None
            // whose start and end are both the root, so no transit motion remains.
            _phaseActive = false;
            SwitchToBehaviourState(1);
            PublishTransit(TransitMode.None, root, root, 0f, default, default, default, default);
        }

        private void TickLiftEntry(in PassengerLiftNet state, double now)
        {
            // The view comes from the snapshot and clock alone; the warp happens once, guarded by
            // _liftEntryWarped, when the view first reports AtEntry.
            var view = LiftEntryViewAt(in state, now);
            if (view.AtEntry && !_liftEntryWarped)
                WarpLiftEntry(in state);
            if (!view.Done)
                return;
            // A materialized entry re-checks the victim before the grab is requested.
            if (state.MaterializeSeconds > 0f)
            {
                // A failed recheck ends the lift with VictimRefused instead of asking the victim's
                // owner.
                if (!LiftEntryStillHolds(_liftVictim, in state, out var refusal))
                {
                    LogLift("Lift refused: " + refusal + " at the grab request");
                    EndLift(PassengerLiftEndReason.VictimRefused);
                    return;
                }
            }
            PublishLiftPending();
        }

        // A hovering entry leaves the NavMesh; a level one warps the agent to the entry point.
        private void WarpLiftEntry(in PassengerLiftNet state)
        {
            // Set first so TickLiftEntry does not warp again.
            _liftEntryWarped = true;
            if (state.EntryHover != 0f)
            {
                // _liftOffMesh makes TickLiftServer suspend the agent again every frame while she
                // hovers.
                _liftOffMesh = true;
                if (agent != null && agent.enabled)
                    SuspendAgentForTraversal();
            }
            else if (AgentReady)
            {
                agent.Warp(state.EntryPoint);
            }
            // On both paths the transform and serverPosition are placed at the hover root and
            // turned to EntryYaw with no pitch or roll.
            transform.position = serverPosition = LiftEntryRoot(in state);
            transform.rotation = Quaternion.Euler(0f, state.EntryYaw, 0f);
        }

        // The root at the entry is the surface point plus the hover.
        private static Vector3 LiftEntryRoot(in PassengerLiftNet state) =>
            state.EntryPoint + Vector3.up * state.EntryHover;

        // Publishes Pending and asks the victim's owner to accept or refuse the grab.
        private void PublishLiftPending()
        {
            // Copies the live snapshot so every entry field stays and only the phase changes.
            var next = _liftNet.Value;
            next.Phase = (byte)PassengerLiftPhase.Pending;
            // _liftPendingSince is the start point for the accept timeout checked in
            // TickLiftServer.
            _liftPendingSince = ScrapThrowNow();
            PublishLift(next);
            PlayHowlClientRpc();
            LogLift($"Lift start victim={_liftVictim.playerUsername} clearance={_liftStartClearance:F2} peak={_liftStartPeak:F2}");
            // The grab request goes to the victim's owner only; the answer comes back through
            // LiftAcceptServerRpc or LiftRefuseServerRpc.
            LiftGrabClientRpc(next.LiftId, _liftVictimSlot, VictimRpc.TargetOwner(_liftVictim));
        }

        // While the lift does not own the body she keeps facing and remembering the victim.
        private void TickLiftAi()
        {
            // The path is stopped on every tick, whoever owns the body, so she never walks during
            // a lift.
            StopAgentPath();
            // She faces and remembers only while the target is still the lift victim.
            if (LiftOwnsBody || targetPlayer == null || targetPlayer != _liftVictim)
            {
                return;
            }
            FaceGhostTarget();
            GhostTargetKnown();
        }

        // Refreshes the memory of the target once per AI interval.
        private void TickLiftMemory()
        {
            if (Time.time < _liftMemoryAt)
                return;
            // With an AIIntervalTime of 0.2, a refresh at 10.0 s blocks the next one until 10.2 s.
            _liftMemoryAt = Time.time + AIIntervalTime;
            GhostTargetKnown();
        }

        private void TickLiftServer()
        {
            if (!_liftActive)
                return;
            // Off the NavMesh the agent stays suspended every frame.
            if (_liftOffMesh && agent != null && agent.enabled)
                SuspendAgentForTraversal();
            // A release dissolve ends only through FinishLiftRelease.
            if (_liftReleasing)
            {
                // During release only the dissolve timer runs: ConcealDue is checked against the
                // time since DropTime, and no victim or phase checks apply.
                if (PassengerLiftPolicy.ConcealDue((float)(LiftClock - _liftNet.Value.DropTime)))
                    FinishLiftRelease();
                return;
            }

            var victim = _liftVictim;
            // Exit checks run in order: death first, then disconnect or loss of control, then a
            // changed or invalid target; each ends the lift with its own reason.
            if (victim != null && victim.isPlayerDead)    { EndLift(PassengerLiftEndReason.VictimDied);         return; }
            if (victim == null || !victim.isPlayerControlled || victim.disconnectedMidGame)
            {
                EndLift(PassengerLiftEndReason.VictimDisconnected);
                return;
            }
            if (targetPlayer != victim || !TargetIsValid())
            {
                EndLift(PassengerLiftEndReason.TargetLost);
                return;
            }

            // Once grounded, the entry is resolved again from the victim's current body.
            if (_liftAwaitingGround)
            {
                if (FlightGrounded)
                {
                    // If no entry is found now, the entry from BeginLift is kept and the lift
                    // proceeds anyway.
                    if (TryResolveLiftEntry(victim, out var entry, out _))
                        _liftEntry = entry;
                    PublishLiftEntering();
                }
                return;
            }

            TickLiftMemory();

            var state = _liftNet.Value;
            var now = LiftClock;
            switch ((PassengerLiftPhase)state.Phase)
            {
                case PassengerLiftPhase.Entering:
                    TickLiftEntry(in state, now);
                    return;
                case PassengerLiftPhase.Pending:
                    // Pending only waits for the victim's answer; without one the policy's timeout
                    // ends the lift.
                    if (PassengerLiftPolicy.AcceptTimedOut((float)(now - _liftPendingSince)))
                        EndLift(PassengerLiftEndReason.AcceptTimeout);
                    return;
                case PassengerLiftPhase.Lifting:
                    // Hold time counts from the snapshot's StartTime; once DropDue reports the
                    // hold is over the lift completes, otherwise the root follows the attach pose.
                    var elapsed = (float)(now - state.StartTime);
                    if (PassengerLiftPolicy.DropDue(elapsed, state.HoldSeconds))
                    {
                        EndLift(PassengerLiftEndReason.Completed);
                        return;
                    }
                    PoseLiftRootServer(in state, elapsed);
                    return;
            }
        }

        private void PoseLiftRootServer(in PassengerLiftNet state, float elapsed)
        {
            // The server places the body with the same LiftAttachRoot pose from snapshot and
            // elapsed time; only yaw is applied.
            LiftAttachRoot(in state, elapsed, out var root, out var yaw);
            transform.position = serverPosition = root;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // --- Lift end: one reason code, cooldown always, victim release always, snapshot
        // published as Dropped so clients stop driving immediately ---
        private void EndLift(PassengerLiftEndReason reason)
        {
            // Only the server ends lifts; with neither a server lift nor a published phase that
            // can end, the call returns, so repeated calls change nothing.
            if (!IsServer) return;
            var state = _liftNet.Value;
            var phase = (PassengerLiftPhase)state.Phase;
            var publishedActive = PassengerLiftPolicy.CanEnd(phase);
            if (!_liftActive && !publishedActive)
                return;

            var disposal = PassengerLiftPolicy.ExitFor(reason);
            // During a release dissolve only a GroundNow exit may cut in, landing her at once and
            // clearing server state; other reasons are ignored and the dissolve ends through
            // FinishLiftRelease.
            if (_liftReleasing)
            {
                if (disposal != PassengerLiftExit.GroundNow)
                    return;
                state.EndReason = (byte)reason;
                LandLift(reason, ref state);
                PublishLift(state);
                ClearLiftServer();
                LogLift($"Lift release cut short: {reason}");
                return;
            }

            var victimName = _liftVictim != null ? _liftVictim.playerUsername : "none";
            // The cooldown is set on every end that gets this far, even when clients never saw the
            // lift.
            if (Cfg != null)
                _liftCooldownUntil = PassengerLiftPolicy.CooldownUntil(Time.time,
                    Cfg.LiftCooldownSeconds.Value);

            // No published state: clients never saw a lift.
            if (!publishedActive)
            {
                ClearLiftServer();
                LogLift($"Lift end {reason} victim {victimName}");
                return;
            }

            var now = LiftClock;
            // The Dropped snapshot records when the drop happened and whether the victim was
            // attached, which is true only when the phase was Lifting.
            var attached = phase == PassengerLiftPhase.Lifting;
            state.Phase = (byte)PassengerLiftPhase.Dropped;
            state.EndReason = (byte)reason;
            state.DropTime = now;
            state.Attached = attached;
            // A lift ended mid-entry dissolves from the fade it had reached.
            state.ReleaseFadeStart = phase == PassengerLiftPhase.Entering
                ? LiftEntryViewAt(in state, now).Fade
                : 0f;
            // The victim slot is freed before dissolving or landing, so the player can be held
            // again at once.
            ReleaseLiftVictim();

            // A dissolve needs an exit other than GroundNow and a spawned, living body with a
            // server lift; it keeps _liftActive and sets _liftReleasing, so TickLiftServer later
            // calls FinishLiftRelease.
            if (disposal != PassengerLiftExit.GroundNow && _liftActive && IsSpawned
                && !isEnemyDead)
            {
                // An attached body is posed at the drop moment, so ReleasePoint and ReleaseYaw
                // match the attach pose at that time.
                if (attached)
                    PoseLiftRootServer(in state, (float)(now - state.StartTime));
                state.ReleasePoint = transform.position;
                state.ReleaseYaw = transform.eulerAngles.y;
                _liftReleasing = true;
                PublishLift(state);
                LogLift($"Lift end {reason} victim {victimName}: dissolving");
                return;
            }

            // Otherwise she lands now, and the snapshot is published before the server state is
            // cleared.
            LandLift(reason, ref state);

            PublishLift(state);
            ClearLiftServer();
            LogLift($"Lift end {reason} victim {victimName}");
        }

        private void LandLift(PassengerLiftEndReason reason, ref PassengerLiftNet state)
        {
            // A Concealed end sets no Settle and no landing point, and leaves agent and move flag
            // as they are.
            if (reason == PassengerLiftEndReason.Concealed)
                return;
            // A dead body that is despawning or unspawned is left where it is.
            if ((reason == PassengerLiftEndReason.Despawned || !IsSpawned) && isEnemyDead)
                return;
            // A disabled agent is returned to the NavMesh at the ground point, with the entry
            // point passed as the second point.
            if (agent != null && !agent.enabled)
                ReturnAgentToNavMesh(LiftGroundPoint(in state), state.EntryPoint);
            if (!isEnemyDead)
                moveTowardsDestination = _liftSavedMove;

            // Settle 1 marks a plain landing; FinishLiftRelease writes 2 after a Haunting hand-off
            // and 3 after concealing.
            state.Settle = 1;
            state.LandPoint = transform.position;
            state.LandYaw = transform.eulerAngles.y;
        }

        // The release dissolve is over: during a Haunting she conceals again on the ground
        // point; otherwise she returns to the NavMesh and may start a Haunting.
        private void FinishLiftRelease()
        {
            var liftState = _liftNet.Value;
            var ground = LiftGroundPoint(in liftState);

            // During a Haunting she is not returned to the NavMesh: the agent stays suspended,
            // behaviour state 2 is entered with the phase flag set, and she conceals at the ground
            // point.
            if (_ghostActive && IsSpawned && !isEnemyDead)
            {
                if (agent != null && agent.enabled)
                    SuspendAgentForTraversal();
                ClearLiftServer();
                _moveTowardsDestinationBeforePhase = false;
                _phaseActive = true;
                SwitchToBehaviourState(2);
                transform.position = serverPosition = ground;
                ConcealHaunt(ground);
                // The snapshot is read again after ConcealHaunt, so Settle 3 is written over the
                // latest value.
                liftState = _liftNet.Value;
                liftState.Settle = 3;
                liftState.LandPoint = ground;
                liftState.LandYaw = transform.eulerAngles.y;
                PublishLift(liftState);
                LogLift($"Lift release: concealed back into the Haunting at {ground:F2}");
                return;
            }

            // The agent is returned when it is disabled or when the victim was attached.
            if (agent != null && (!agent.enabled || liftState.Attached))
                ReturnAgentToNavMesh(ground, liftState.EntryPoint);
            moveTowardsDestination = _liftSavedMove;
            ClearLiftServer();
            // Read BEFORE TryStartHaunting, which may move the body.
            var landPoint = transform.position;
            var landYaw = transform.eulerAngles.y;
            // haunting is true only if a Haunting started and the ghost flag is now set.
            var haunting = TryStartHaunting() && _ghostActive;
            // ClearLiftServer ran above, so an active lift here was started by TryStartHaunting;
            // its snapshot is left untouched.
            if (_liftActive)
            {
                LogLift($"Lift release: on the NavMesh at {landPoint:F2}, a new lift took over");
                return;
            }
            liftState = _liftNet.Value;
            liftState.Settle = haunting ? (byte)2 : (byte)1;
            liftState.LandPoint = landPoint;
            liftState.LandYaw = landYaw;
            PublishLift(liftState);
            LogLift(haunting
                ? $"Lift release: on the NavMesh at {landPoint:F2}, handed to a Haunting"
                : $"Lift release: on the NavMesh at {landPoint:F2}, no Haunting due; she stays in the open");
        }

        private Vector3 LiftGroundPoint(in PassengerLiftNet state)
        {
            // Samples the NavMesh under the current XZ, no higher than the victim's stand;
            // falls back to the entry point.
            var xz = transform.position;
            // Capping y at the stand height keeps a hovering body sampling near the victim's
            // floor, e.g. a root at y 3.0 with a stand at y 1.0 probes at y 1.0.
            var probe = new Vector3(xz.x, Mathf.Min(xz.y, state.StandPosition.y), xz.z);
            if (agent != null && NavMesh.SamplePosition(probe, out var hit, 1f, agent.areaMask))
                return hit.position;
            return state.EntryPoint;
        }

        private void ReleaseLiftVictim()
        {
            // The table entry is removed only if this body still holds the slot, so another lift's
            // claim survives; the local victim fields are cleared either way.
            if (_liftVictimSlot >= 0 && LiftVictims.TryGetValue(_liftVictimSlot, out var holder)
                && holder == this)
            {
                LiftVictims.Remove(_liftVictimSlot);
            }
            _liftVictim = null;
            _liftVictimSlot = -1;
        }

        private void ClearLiftServer()
        {
            // Releases the victim, then clears every per-lift flag; the saved move flag and start
            // values are left as they are.
            ReleaseLiftVictim();
            _liftActive = false;
            _liftFallback = false;
            _liftAwaitingGround = false;
            _liftReleasing = false;
            _liftStartsConcealed = false;
            _liftEntryWarped = false;
            _liftOffMesh = false;
        }

        private void PublishLift(PassengerLiftNet next)
        {
            if (!IsServer)
                return;
            // Sequence is always one above the live value, so each publish is distinct even when
            // other fields repeat.
            next.Sequence = _liftNet.Value.Sequence + 1;
            // Before spawn only the local copy is applied.
            if (IsSpawned)
                _liftNet.Value = next;
            // The local apply runs whether or not the network variable was written.
            ApplyLiftLocal(next);
        }

        internal static void ResetLiftRoundState()
        {
            // Every body ends its lift with RoundReset before the shared lock, the victim table
            // and the clip log are cleared.
            var bodies = FindObjectsByType<PoltergeistAI>(FindObjectsSortMode.None);
            for (var index = 0; index < bodies.Length; index++)
            {
                if (bodies[index] != null)
                    bodies[index].EndLift(PassengerLiftEndReason.RoundReset);
            }
            PassengerLiftLock.ClearAll();
            LiftVictims.Clear();
            _liftClipLog.ResetRound();
        }

        // Ends any lift on the server and clears a leftover snapshot that is still live or
        // dropped without a landing.
        private void ResetLiftOnServerSpawn()
        {
            if (!IsServer)
                return;
            // EndLift publishes and clears when a lift was live; ClearLiftServer runs again in
            // case EndLift returned early.
            EndLift(PassengerLiftEndReason.Despawned);
            ClearLiftServer();

            var leftover = _liftNet.Value;
            var phase = (PassengerLiftPhase)leftover.Phase;
            // A leftover is kept when its phase cannot end and it is not a Dropped snapshot still
            // at Settle 0; otherwise it is rewritten as a settled Despawned drop at the current
            // position.
            if (!PassengerLiftPolicy.CanEnd(phase)
                && (phase != PassengerLiftPhase.Dropped || leftover.Settle != 0))
            {
                return;
            }
            LogLift($"Lift id={leftover.LiftId} snapshot cleared at spawn: phase={phase}");
            leftover.Phase = (byte)PassengerLiftPhase.Dropped;
            leftover.EndReason = (byte)PassengerLiftEndReason.Despawned;
            leftover.DropTime = LiftClock;
            leftover.Attached = false;
            leftover.ReleaseFadeStart = 0f;
            leftover.Settle = 1;
            leftover.LandPoint = transform.position;
            leftover.LandYaw = transform.eulerAngles.y;
            PublishLift(leftover);
        }

        // A victim RPC counts only for the current lift, in the expected phase, and only when
        // the sender owns the victim.
        private bool LiftRpcFromVictim(int liftId, ulong senderClientId, bool pendingOnly)
        {
            var state = _liftNet.Value;
            var phase = (PassengerLiftPhase)state.Phase;
            // With pendingOnly only the Pending phase qualifies; otherwise any phase that can
            // still end does.
            return _liftActive
                   && _liftVictim != null
                   && state.LiftId == liftId
                   && (pendingOnly ? phase == PassengerLiftPhase.Pending : PassengerLiftPolicy.CanEnd(phase))
                   && VictimRpc.SenderOwnsSlot(senderClientId, _liftVictim);
        }

        // Runs on the victim's owner: takes the lift lock and answers the server.
        [ClientRpc]
        public void LiftGrabClientRpc(int liftId, int victimSlot, ClientRpcParams clientRpcParams = default)
        {
            // Runs on the owner and ignores a dead body, an unknown slot, or a grab whose id or
            // phase no longer matches the current snapshot.
            if (isEnemyDead)
                return;
            var victim = VictimRpc.FromSlot(victimSlot);
            if (victim == null)
                return;
            var state = _liftNet.Value;
            if (!PassengerLiftPolicy.GrabStillCurrent(liftId, state.LiftId, (PassengerLiftPhase)state.Phase))
                return;
            // The local lift lock decides: a refusal code goes back as a byte, otherwise the
            // accept carries the victim's current position.
            var refusal = PassengerLiftLock.Grab(victim, this, liftId);
            if (refusal != PassengerLiftOwnerRefusal.None)
            {
                LiftRefuseServerRpc(liftId, (byte)refusal, default);
                return;
            }
            LiftAcceptServerRpc(liftId, victim.transform.position, default);
        }
    }
}
