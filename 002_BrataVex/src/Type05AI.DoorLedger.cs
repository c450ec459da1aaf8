/*
 * Keeps a host-authored ledger of welded doors for this robot enemy and turns that ledger into
 * door state on every peer. Players break welds by pressing: a press arrives through a server RPC,
 * the host gathers facts about it, and a rules check either refuses it or lowers the record's
 * integrity. At zero integrity the record is removed and both leaves open. ReconcileDoors walks
 * the ledger, resolves its references into weld holders, applies up to three rule steps per
 * record, and then releases every holder that pass did not touch. The rest drives the robot's own
 * door operation: throttled checks, cancellation through DoorEvent effects, and one shared exit
 * through EndDoorState.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        // The host rejects new rounds, non-living senders, and captives.
        [ServerRpc(RequireOwnership = false)]
        void RequestWeldPressServerRpc(
            NetworkBehaviourReference door, int weldId, int roundSeed,
            ServerRpcParams rpcParams = default)
        {
            // The sender id comes from Netcode's receive params, not from the RPC arguments.
            AcceptWeldPress(rpcParams.Receive.SenderClientId, door, weldId,
                roundSeed);
        }

        /// <summary>
        /// Every failed lookup falls back to a neutral value: index -1, default record, null
        /// holder, id 0, slot -1. An unknown door or sender still reaches PressRefusal, so it gets
        /// a reason and a log line. Only a missing round or ledger exits silently.
        /// </summary>
        void AcceptWeldPress(ulong sender,
            NetworkBehaviourReference doorRef, int weldId, int roundSeed)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || _doorLedger == null) return;

            // TryGet fails for an object that is not spawned here. IndexOfDoor matches either leaf
            // of a pair, so pressing the twin finds the same record.
            int index = doorRef.TryGet(out DoorLock live, NetworkManager)
                ? IndexOfDoor(live) : -1;
            Type05DoorRecord record = index >= 0 ? _doorLedger[index] : default;
            Type05WeldHold hold = index >= 0 ? Type05WeldHold.Of(live) : null;
            ulong id = index >= 0 ? DoorId(record) : 0ul;

            PlayerControllerB[] all = round.allPlayerScripts;
            // ClientPlayerList maps client id to slot. An unknown sender gives -1, and the bounds
            // check keeps a stale slot from indexing past allPlayerScripts.
            int raw = round.ClientPlayerList.TryGetValue(sender, out int slot)
                ? slot : -1;
            PlayerControllerB player =
                raw >= 0 && raw < all.Length ? all[raw] : null;

            Type05PressFacts facts = default;
            facts.WeldPresent = index >= 0
                && record.Status == (byte)Type05DoorStatus.Welded;
            // With no record this compares against the default record's WeldId. WeldPresent is the
            // fact that carries the missing-record case.
            facts.WeldIdMatches = record.WeldId == weldId;
            // The seed ties the press to the current map, and the ship must also have landed.
            facts.RoundMatches = roundSeed == round.randomMapSeed && round.shipHasLanded;
            facts.SenderOwnsPlayer = player != null
                && VictimRpc.SenderOwnsSlot(sender, player);
            facts.PlayerAlive = player != null && player.isPlayerControlled
                && !player.isPlayerDead;
            // A player counts as captive while on a ladder, in a special interact animation, or
            // held in this robot's live catch.
            facts.Captive = player != null
                && (player.isClimbingLadder || player.inSpecialInteractAnimation
                    || (_catchLive && _catchSlot == raw));
            // Infinity remains when there is no player, no holder or no weld point. LineClear then
            // keeps its default of false.
            facts.ReachDistance = float.PositiveInfinity;
            Vector3 winner = Vector3.zero;
            if (player != null && hold != null
                && hold.NearestWeldPoint(
                    player.gameplayCamera.transform.position, out winner))
            {
                // Both reach and line of sight are measured from the gameplay camera to the weld
                // point the holder reports as nearest to that eye.
                Vector3 eye = player.gameplayCamera.transform.position;
                facts.ReachDistance = Vector3.Distance(eye, winner);
                facts.LineClear = PressLineClear(eye, winner, hold, record);
            }

            double now = RuleNow;
            // A null result means the press is accepted. Any other value is the refusal reason,
            // chosen from the facts, the press clock, the slot and the time.
            string refusal = Type05DoorRules.PressRefusal(facts, _pressClock,
                raw, now);
            // The sequence counts refused presses too, so gaps between accepted sequences in the
            // log show refusals in between.
            int sequence = ++_pressSequence;
            if (refusal != null)
            {
                // Slots 0 to 31 get their own log bucket. Casting to uint turns -1 into
                // 4294967295, so unknown senders and slots of 32 or more all share bucket 32.
                int bucket = (uint)raw < 32u ? raw : 32;
                // A spamming client of a weldless door looks exactly like a
                // player holding E; it must not drown everyone else's log.
                if (now >= _pressRefusalLogAt[bucket] + 1d)
                {
                    // At most one refusal line per bucket per second of RuleNow. For example,
                    // presses at 10.0, 10.4 and 11.1 log the first and the third.
                    _pressRefusalLogAt[bucket] = now;
                    LogPress(sender, raw, id, record, sequence, false,
                        refusal, record.Integrity);
                }
                return;
            }

            // The remaining integrity after this press comes from the rules. Zero or below means
            // the weld breaks instead of being rewritten.
            int remaining = Type05DoorRules.PressedIntegrity(record.Integrity);
            float volume = Plugin.ModConfig.DoorStrikeVolume.Value;
            // The strike cue plays only for accepted presses, and not at all when the configured
            // volume is zero.
            if (volume > 0f)
                PlayCueHost(DoorStrikeCue, volume, 1f, Type05CueGroup.None,
                    Type05FootSide.None);
            LogPress(sender, raw, id, record, sequence, true, "accepted",
                remaining);
            if (remaining > 0)
            {
                // The record is a struct copy, so the lowered integrity reaches the ledger only
                // through WriteDoorRecord, which replaces by primary door id.
                record.Integrity = (ushort)remaining;
                WriteDoorRecord(id, record, "press");
                return;
            }
            // The index found at the start is still the record's position, because nothing in
            // between changes the ledger.
            BreakWeld(index, id, record);
        }

        /// <summary>
        /// Returns true when nothing solid lies between the eye and the weld point, apart from the
        /// door's own colliders or its twin's.
        /// </summary>
        bool PressLineClear(Vector3 eye, Vector3 point, Type05WeldHold hold,
            in Type05DoorRecord record)
        {
            Vector3 span = point - eye;
            float distance = span.magnitude;
            // A point within 1 cm counts as clear. This also keeps span / distance from dividing
            // by a near-zero length.
            if (distance <= 0.01f) return true;
            // Cast against walls and exact door colliders, never leaf
            // triggers. Identity separates the two leaves of the pair without
            // exempting the whole pair object.
            record.Twin.TryGet(out DoorLock twinDoor, NetworkManager);
            Type05WeldHold twin = twinDoor != null
                ? Type05WeldHold.Of(twinDoor) : null;
            // The ray stops 1 cm short so the surface carrying the weld point does not block
            // itself. Triggers are ignored, and hits fill the shared PressHits buffer.
            int hits = Physics.RaycastNonAlloc(eye, span / distance, PressHits,
                distance - 0.01f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider impact = PressHits[i].collider;
                // RaycastNonAlloc hits come unordered, so every hit is checked. Colliders owned by
                // this leaf or the twin are skipped, and any other hit blocks the press.
                if (hold.OwnsCollider(impact)
                    || (twin != null && twin.OwnsCollider(impact)))
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both leaves are resolved from the record before it is removed. The break is recorded in
        /// the seal grace, integrity is zeroed only for the log, both leaves open over the network,
        /// and the vanish handler runs last.
        /// </summary>
        void BreakWeld(int index, ulong door, Type05DoorRecord record)
        {
            // Break removes the record.
            record.Door.TryGet(out DoorLock primary, NetworkManager);
            record.Twin.TryGet(out DoorLock partner, NetworkManager);
            _doorLedger.RemoveAt(index);
            _sealGrace.RecordBreak(DoorId(record), RuleNow);
            record.Integrity = 0;
            LogLedger(door, record, "removed", "break");
            // The null-conditional skips a leaf that has no holder.
            Type05WeldHold.Of(primary)?.OpenNetworked();
            Type05WeldHold.Of(partner)?.OpenNetworked();
            OnHostWeldVanished(door, record.WeldId, "break");
        }

        /// <summary>
        /// Host-only. A reference can only be built for a spawned object, so an unspawned door or
        /// robot sends nothing.
        /// </summary>
        internal void HostSendDoorPicture(DoorLock door, bool open)
        {
            if (!IsServer || !IsSpawned || door == null || !door.IsSpawned)
                return;
            DoorPictureClientRpc(
                new NetworkBehaviourReference(door), open);
        }

        [ClientRpc]
        void DoorPictureClientRpc(NetworkBehaviourReference door,
            bool open)
        {
            // The host skips this because it already has the state. Each client resolves the door
            // against its own NetworkManager.
            if (!IsServer && door.TryGet(out DoorLock lobby, NetworkManager))
                Type05WeldHold.Of(lobby).ShowPicture(open);
        }

        /// <summary>
        /// A single door gets a default Twin reference, which ReconcileDoors reads as having no
        /// twin. Status is not set here.
        /// </summary>
        Type05DoorRecord NewRecord(Type05DoorGroup group, Vector3 seamLocal)
        {
            return new Type05DoorRecord
            {
                Door = new NetworkBehaviourReference(group.Primary),
                Twin = group.Twin == null
                    ? new NetworkBehaviourReference()
                    : new NetworkBehaviourReference(group.Twin),
                // Host-lifetime ids: respawning the same authored group starts
                // a new physical weld.
                WeldId = _lastWeldId = _lastWeldId + 1,
                Seam = seamLocal
            };
        }

        // A record is a claim on a physical leaf; every other robot drops
        // the door.
        void DropFromOtherRobots(ulong door, string reason)
        {
            // Skips null entries and this robot itself.
            for (int i = 0; i < Live.Count; i++)
            {
                if (Live[i] == null || Live[i] == this) continue;
                Live[i].HostDropDoor(door, reason);
            }
        }

        // Host-authored; the ledger list carries it to the peers.
        void WriteDoorRecord(ulong door, Type05DoorRecord record, string reason)
        {
            // Replaces the record in place when the door id is already present, otherwise appends
            // it. The log shows the record's status by name.
            int index = IndexOfDoor(door);
            if (index >= 0) _doorLedger[index] = record;
            else _doorLedger.Add(record);
            LogLedger(door, record,
                ((Type05DoorStatus)record.Status).ToString(), reason);
        }

        /// <summary>
        /// Linear search by primary id. Returns -1 when there is no ledger or no match.
        /// </summary>
        int IndexOfDoor(ulong door)
        {
            if (_doorLedger == null) return -1;
            for (int i = 0; i < _doorLedger.Count; i++)
                if (DoorId(_doorLedger[i]) == door) return i;
            return -1;
        }

        /// <summary>
        /// Matches either leaf of a record. Unlike the id overload this one does not check the
        /// ledger for null; AcceptWeldPress does that before calling it.
        /// </summary>
        int IndexOfDoor(DoorLock door)
        {
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                Type05DoorRecord record = _doorLedger[i];
                if ((record.Door.TryGet(out DoorLock a, NetworkManager)
                        && a == door)
                    || (record.Twin.TryGet(out DoorLock b, NetworkManager)
                        && b == door))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The id is the primary leaf's NetworkObjectId, or 0 when the primary does not resolve on
        /// this peer.
        /// </summary>
        ulong DoorId(in Type05DoorRecord record)
        {
            return record.Door.TryGet(out DoorLock door, NetworkManager)
                ? door.NetworkObjectId : 0ul;
        }

        // Always loop the whole ledger and always prove every holder.
        void ReconcileDoors()
        {
            // The flag is cleared first and set again by any record that cannot resolve, so
            // another reconcile is requested.
            _doorReconcile = false;
            if (_doorLedger == null) return;
            // This pass number stamps every holder reached in the first loop, and the second loop
            // releases those without it.
            int pass = ++_doorReconcilePass;
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                Type05DoorRecord record = _doorLedger[i];
                DoorLock primary = null;
                DoorLock partner = null;
                // A record is unresolved when its primary is missing, or when it names a twin that
                // cannot be found. A default twin means a single door.
                if (!record.Door.TryGet(out primary, NetworkManager)
                    || (!record.Twin.Equals(default(NetworkBehaviourReference))
                        && !record.Twin.TryGet(out partner, NetworkManager)))
                {
                    _doorReconcile = true;
                    // Logs an unresolved weld once per weld id, until a later pass resolves it and
                    // removes it from the set.
                    if (!_unresolvedWelds.Contains(record.WeldId))
                    {
                        _unresolvedWelds.Add(record.WeldId);
                        LogApply(record, null, Type05DoorApply.None, false);
                    }
                    continue;
                }
                _unresolvedWelds.Remove(record.WeldId);
                Type05WeldHold hold = Type05WeldHold.Of(primary);
                Type05WeldHold twin = Type05WeldHold.Of(partner);
                hold.ReconcilePass = pass;
                ApplyDoorRecord(record, hold, twin);
            }
            // A descending pass releases every holder the ledger no longer has.
            for (int i = _weldHolds.Count - 1; i >= 0; i--)
            {
                Type05WeldHold hold = _weldHolds[i];
                if (hold != null && hold.ReconcilePass == pass) continue;
                _weldHolds.RemoveAt(i);
                // A destroyed holder has nothing left to release.
                if (hold == null) continue;
                // Only the applied weld id is known for a dropped holder, so the log gets a
                // minimal record.
                Type05DoorRecord gone = new Type05DoorRecord
                {
                    WeldId = hold.AppliedWeldId
                };
                hold.ReleaseWeld("removed");
                LogApply(gone, hold, Type05DoorApply.ReleaseWeld, true);
            }
        }

        // Bounded to three steps per record.
        void ApplyDoorRecord(in Type05DoorRecord record,
            Type05WeldHold hold, Type05WeldHold twin)
        {
            // Each step re-reads the holder's applied state, which the previous action changed.
            // The loop ends early on None and stops after three steps whatever the rule returns.
            Type05DoorStatus status = (Type05DoorStatus)record.Status;
            for (int pass = 0; pass < 3; pass++)
            {
                // Counts as welded only when every leaf of the group is present.
                bool welded = hold.LeafPresent
                    && (twin == null || twin.LeafPresent);
                Type05DoorApply apply = Type05DoorRules.Reconcile(status,
                    record.WeldId, record.Integrity, hold.AppliedStatus,
                    hold.AppliedWeldId, hold.AppliedIntegrity,
                    _cutsApplied.Contains(record.WeldId), welded);
                switch (apply)
                {
                    case Type05DoorApply.None:
                        return;
                    case Type05DoorApply.ApplyWeld:
                        hold.ApplyWeld(this, twin, record.WeldId,
                            record.Integrity, record.Seam);
                        if (!_weldHolds.Contains(hold)) _weldHolds.Add(hold);
                        break;
                    case Type05DoorApply.UpdateIntegrity:
                        hold.SetIntegrity(record.Integrity);
                        break;
                    case Type05DoorApply.ReleaseWeld:
                        // The reason is "replaced" when the leaves are still there, otherwise
                        // "leaf-removed".
                        hold.ReleaseWeld(welded ? "replaced" : "leaf-removed");
                        _weldHolds.Remove(hold);
                        break;
                    case Type05DoorApply.ApplyCut:
                        ApplyDoorCut(record.WeldId, hold, twin);
                        break;
                    // The old weld is released and the holder dropped from tracking before the cut
                    // is applied.
                    case Type05DoorApply.ReleaseAndApplyCut:
                        hold.ReleaseWeld("cut");
                        _weldHolds.Remove(hold);
                        ApplyDoorCut(record.WeldId, hold, twin);
                        break;
                }
                LogApply(record, hold, apply, true);
            }
        }

        /// <summary>
        /// Records the cut before acting, so later Reconcile calls see it through _cutsApplied. The
        /// host unlocks and opens both leaves over the network; clients apply the cut locally.
        /// </summary>
        void ApplyDoorCut(int weldId, Type05WeldHold hold,
            Type05WeldHold twin)
        {
            _cutsApplied.Add(weldId);
            if (IsServer)
            {
                hold.UnlockNetworked();
                twin?.UnlockNetworked();
                hold.OpenNetworked();
                twin?.OpenNetworked();
            }
            else
            {
                hold.ApplyCutLocal();
                twin?.ApplyCutLocal();
            }
        }

        /// <summary>
        /// Keeps seal guards on the door this robot is sealing. It returns early only when the
        /// target is unchanged and not pending.
        /// </summary>
        void ApplySealGuard(in Type05State state)
        {
            ulong wanted = state.DoorOpMode == Type05DoorMode.Seal
                ? state.DoorOpDoor : 0ul;
            if (wanted == _sealGuardDoor && !_sealGuardPending) return;
            ClearSealGuards();
            _sealGuardDoor = wanted;
            _sealGuardPending = false;
            if (wanted == 0ul) return;
            // If the object is not spawned here yet, pending is set. The next call with the same
            // door then passes the early return and tries again.
            if (NetworkManager == null || !NetworkManager.SpawnManager
                .SpawnedObjects.TryGetValue(wanted, out NetworkObject spawned))
            {
                _sealGuardPending = true;
                return;
            }
            // Both leaves of a mutual pair are guarded.
            DoorLock[] found = spawned.GetComponentsInChildren<DoorLock>();
            for (int i = 0; i < found.Length; i++)
            {
                GuardSeal(found[i]);
                DoorLock partner = found[i].twinDoor;
                if (partner != null && partner.twinDoor == found[i])
                    GuardSeal(partner);
            }
        }

        void GuardSeal(DoorLock door)
        {
            Type05WeldHold hold = Type05WeldHold.Of(door);
            // Null holders and holders already guarded are skipped.
            if (hold == null || _sealGuards.Contains(hold)) return;
            hold.SetSealOwner(this);
            _sealGuards.Add(hold);
        }

        /// <summary>
        /// Returns the count before clearing, null entries included, so callers know whether
        /// anything was held.
        /// </summary>
        int ClearSealGuards()
        {
            int count = _sealGuards.Count;
            for (int i = 0; i < count; i++)
                if (_sealGuards[i] != null) _sealGuards[i].ClearSealOwner(this);
            _sealGuards.Clear();
            return count;
        }

        void ReleaseDoorsHere(string reason)
        {
            // The host's ledger survives; this frees only this object's parts.
            int holds = 0;
            int seams = 0;
            // Counts seams before releasing so the reset log can report them.
            for (int i = _weldHolds.Count - 1; i >= 0; i--)
            {
                Type05WeldHold hold = _weldHolds[i];
                if (hold == null) continue;
                seams += hold.SeamCount;
                hold.ReleaseWeld(reason);
                holds++;
            }
            _weldHolds.Clear();
            int guards = ClearSealGuards();
            int records = _doorLedger != null ? _doorLedger.Count : 0;
            // The reset is logged only when this robot held or tracked something.
            bool logDoors = holds > 0 || guards > 0 || _cutsApplied.Count > 0
                || _unresolvedWelds.Count > 0 || _sealGuardDoor != 0;
            _cutsApplied.Clear();
            _unresolvedWelds.Clear();
            _sealGuardDoor = 0;
            _sealGuardPending = false;
            _doorReconcile = false;
            _sealGrace.Clear();
            if (logDoors) Plugin.Log.LogInfo(
                $"[Type05] door-reset robot={NetworkObjectId} reason={reason} "
                + $"records={records} holds={holds} seams={seams} "
                + $"guards={guards}");
        }

        void LogLedger(ulong door, in Type05DoorRecord record,
            string status, string reason)
        {
            // The revision rises with every ledger log line. Press logs print the same counter, so
            // a press can be matched to the ledger state it saw.
            _doorRevision++;
            Plugin.Log.LogInfo($"[Type05] door-ledger robot={NetworkObjectId} "
                + $"round={RoundSeed()} revision={_doorRevision} "
                + $"group={door} weld={record.WeldId} status={status} "
                + $"integrity={record.Integrity}/{record.MaxIntegrity} "
                + $"reason={reason}");
        }

        void LogApply(in Type05DoorRecord record,
            Type05WeldHold hold, Type05DoorApply apply, bool resolved)
        {
            // Group and lock are reported only when the holder has a door, otherwise 0 and false.
            ulong door = hold != null && hold.Door != null
                ? hold.Door.NetworkObjectId : 0ul;
            ulong peer = NetworkManager != null
                ? NetworkManager.LocalClientId : 0ul;
            bool locked = hold != null && hold.Door != null
                && hold.Door.isLocked;
            Plugin.Log.LogInfo($"[Type05] door-apply robot={NetworkObjectId} "
                + $"peer={peer} round={RoundSeed()} group={door} "
                + $"weld={record.WeldId} status={(Type05DoorStatus)record.Status} "
                + $"action={apply} resolved={resolved} "
                + $"seam={hold != null && hold.SeamCount > 0} "
                + $"blocker={hold != null && hold.WeldShown} "
                + $"obstacle={hold != null && hold.WeldShown} "
                + $"locked={locked} "
                + $"open={hold != null && hold.DoorOpened}");
        }

        void LogPress(ulong sender, int slot, ulong door,
            in Type05DoorRecord record, int sequence, bool accepted,
            string reason, int remaining)
        {
            Plugin.Log.LogInfo($"[Type05] door-press robot={NetworkObjectId} "
                + $"sender={sender} slot={slot} group={door} "
                + $"weld={record.WeldId} revision={_doorRevision} "
                + $"sequence={sequence} accepted={accepted} "
                + $"reason={reason} remaining={remaining}/{record.MaxIntegrity}");
        }

        /// <summary>
        /// Returns 0 when no round exists.
        /// </summary>
        static int RoundSeed()
        {
            return StartOfRound.Instance != null
                ? StartOfRound.Instance.randomMapSeed : 0;
        }

        internal bool DoorBusy
        {
            get { return _doorOp.Active; }
        }

        bool DoorOperational
        {
            get
            {
                // Without senses or a loop the robot never counts as door-operational.
                if (_senses == null || _loop == null) return false;
                Type05Phase phase = State.Phase;
                // Door work starts only from idle, walking, turning, working or inspecting.
                if (phase is not (Type05Phase.Idle or Type05Phase.Walking or Type05Phase.Turning
                    or Type05Phase.Working or Type05Phase.Inspecting))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Investigating leads to FreshStop, Hunting to Hunt, and any other sense phase to Stand.
        /// </summary>
        SenseNext DoorNext()
        {
            Type05SensePhase sense = State.SensePhase;
            if (sense == Type05SensePhase.Investigating) return SenseNext.FreshStop;
            return sense == Type05SensePhase.Hunting
                ? SenseNext.Hunt : SenseNext.Stand;
        }

        /// <summary>
        /// A cut along the route needs no active operation, doors enabled, a door-ready phase and
        /// no catch in progress.
        /// </summary>
        bool RouteCutAllowed
        {
            get
            {
                return !_doorOp.Active && Plugin.ModConfig.DoorInteraction.Value
                    && DoorOperational && !CatchBusy;
            }
        }

        /// <summary>
        /// The door wait steps on every call, and an active operation is checked on every call.
        /// With doors off, a live trap is cleared through DoorEvent. New work is considered only
        /// every 0.3 s of RuleNow.
        /// </summary>
        void UpdateDoors(double clipNow)
        {
            if (_senses == null) return;
            double now = RuleNow;
            if (_waitGroup != null) StepDoorWait(now);
            if (_doorOp.Active)
            {
                CheckDoorWork(now, clipNow);
                return;
            }
            if (!Plugin.ModConfig.DoorInteraction.Value)
            {
                if (_trap.Active) DoorEvent(Type05DoorEvent.DoorsOff, "doors-off");
                return;
            }
            if (now < _doorCheckAt) return;
            _doorCheckAt = now + 0.3;
            bool operational = DoorOperational;
            if (operational && !CatchBusy) ServeTrap(now, clipNow);
            // ServeTrap may have started an operation, and then the seal check is skipped.
            if (_doorOp.Active) return;
            CheckSeal(now, operational, clipNow);
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. Any match ends the door state and
        /// stops for the sense phase. If none matches, the operation continues.
        /// </summary>
        void CheckDoorWork(double ruleNow, double clipNow)
        {
            Type05Config config = Plugin.ModConfig;
            Type05DoorGroup group = Type05DoorMap.Find(_doorOp.Door);
            bool sealing = _doorOp.Mode == Type05DoorMode.Seal;
            if (!config.DoorInteraction.Value)
                DoorEvent(Type05DoorEvent.DoorsOff, "doors-off");
            else if (sealing && !config.DoorSealing.Value)
                DoorEvent(Type05DoorEvent.SealingOff, "sealing-off");
            else if (CatchBusy)
                DoorEvent(Type05DoorEvent.CatchBusy, "catch");
            else if (group == null || !group.Spawned
                || _leafWatch.Gone(_doorOp.Mode, group.LeafPresent, ruleNow))
                DoorEvent(Type05DoorEvent.LeafRemoved, "leaf-removed");
            else if (sealing ? group.Locked || group.Welded
                : !group.Locked && !group.Welded)
                CancelDoorOperation("door-changed");
            else if (sealing && (_doorOp.Stage == Type05DoorStage.Position
                || _doorOp.Stage == Type05DoorStage.Work) && !group.Shut)
                CancelDoorOperation("door-opened");
            else if (_doorOp.Expired(ruleNow))
                CancelDoorOperation("deadline");
            else return;
            // Reached only after one of the branches above fired.
            EndDoorState(false, clipNow);
            StopForSense(DoorNext(), "door", clipNow);
        }

        /// <summary>
        /// The rules turn the event and current mode into a flag set, with mode None when idle. The
        /// flags are applied in a fixed order: cancel, release welds, clear trap, clear grace, end
        /// wait.
        /// </summary>
        void DoorEvent(Type05DoorEvent doorEvent, string reason)
        {
            Type05DoorEffect effect = Type05DoorRules.Effect(doorEvent,
                _doorOp.Active ? _doorOp.Mode : Type05DoorMode.None);
            if ((effect & Type05DoorEffect.CancelOperation) != 0)
                CancelDoorOperation(reason);
            if ((effect & Type05DoorEffect.ReleaseWelds) != 0)
                HostReleaseWelds(reason);
            if ((effect & Type05DoorEffect.ClearTrap) != 0) ClearTrap(reason);
            if ((effect & Type05DoorEffect.ClearGrace) != 0) _sealGrace.Clear();
            if ((effect & Type05DoorEffect.EndWait) != 0 && _waitGroup != null)
                EndDoorWait(reason);
        }

        void CancelDoorOperation(string reason)
        {
            // Does nothing when idle, so calling it twice is harmless.
            if (!_doorOp.Active) return;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] door-op cancel robot={NetworkObjectId} " +
                $"group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} " +
                $"stage={_doorOp.Stage} reason={reason} committed=false"));
            // A cancelled seal counts as a retry only for reasons the rules accept.
            if (_doorOp.Mode == Type05DoorMode.Seal
                && Type05DoorRules.CountsAsSealRetry(reason))
                NoteSealRetry(_doorOp.Door);
            // The weld cue is stopped only if it was sent and the operation was in the Work stage.
            if (_doorOp.CueSent && _doorOp.Stage == Type05DoorStage.Work)
                StopCueGroupHost(Type05CueGroup.Weld);
            _doorOp.Cancel();
            ResumeSearchClock();
            SearchCutEnded(false);
        }

        void NoteSealRetry(ulong door)
        {
            double now = RuleNow;
            // Fail reports whether the failure was observed. Only then is a refusal stored at the
            // memory's observation point.
            bool observed = _sealRetry.Fail(door, now);
            if (observed && _memory != null)
                _sealRefusals.Refuse((int)door, _memory.ObservationPoint,
                    ToPoint(transform.position), now);
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] door-retry robot={NetworkObjectId} group={door} " +
                $"attempt={_sealRetry.Attempts} next={_sealRetry.Next:F3} " +
                $"outcome={(observed ? "refused" : "wait")}"));
        }

        void ResumeSearchClock()
        {
            // The paused time is added back to the search only if the robot is still Searching.
            double paused = _searchPause.Release(_hunt.Until, RuleNow);
            if (paused > 0d && State.SensePhase == Type05SensePhase.Searching)
                _hunt.ExtendSearch(paused);
        }

        // One exit for every door state. Leaving Welding, or any non-idle
        // phase when an idle exit is asked, goes through the idle pose;
        // otherwise only the door fields are cleared.
        void EndDoorState(bool idle, double clipNow)
        {
            Type05State state = State;
            // Idle begins from the pose currently shown, so the clip continues from where it is.
            // The door fields are then cleared on that state.
            if (state.Phase == Type05Phase.Welding
                || (idle && state.Phase != Type05Phase.Idle))
            {
                Type05Clip origin;
                float time;
                ShownPose(state, clipNow, out origin, out time);
                WritePhase(Type05ClipPlan.EndDoorOp(
                    Type05ClipPlan.BeginIdle(state, clipNow, origin, time)));
                return;
            }
            // Otherwise the state is written only when door fields are set.
            if (state.DoorOpMode != Type05DoorMode.None
                || state.DoorOpDoor != 0ul)
                WriteSense(Type05ClipPlan.EndDoorOp(state));
        }

        /// <summary>
        /// Cancels, ends the door state without forcing idle, then stands at the door.
        /// </summary>
        void AbandonDoorWork(string reason, double clipNow)
        {
            CancelDoorOperation(reason);
            EndDoorState(false, clipNow);
            StandAtDoor(clipNow);
        }

        /// <summary>
        /// Applies the stun's rule effects, aborts the current step, forces the idle exit, and then
        /// marks the motion step as Door.
        /// </summary>
        void StunDoorWork(double clipNow)
        {
            DoorEvent(Type05DoorEvent.Stun, "stun");
            AbortStep(clipNow);
            EndDoorState(true, clipNow);
            _step = MotionStep.Door;
        }

        /// <summary>
        /// Host-only. It cancels directly rather than through CancelDoorOperation, so no retry is
        /// noted, no cue is stopped and the search clock is not resumed.
        /// </summary>
        void OnNetworkDespawnDoors()
        {
            if (!IsServer) return;
            if (_doorOp.Active)
            {
                Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[Type05] door-op cancel robot={NetworkObjectId} " +
                    $"group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} " +
                    $"stage={_doorOp.Stage} reason=despawn committed=false"));
                _doorOp.Cancel();
            }
            if (_trap.Active)
            {
                LogTrap("released", "despawn");
                _trap.Clear();
            }
            _waitGroup = null;
            _sealRefusals.Clear();
            _sealRetry.Clear();
            _sealLoggedCount = 0;
        }

        /// <summary>
        /// The epoch rises with every operation, so logs can tell repeated attempts on the same
        /// door apart. The deadline comes from DoorWorkSeconds.
        /// </summary>
        void BeginDoorWork(Type05DoorMode mode, Type05DoorCause cause,
            Type05DoorGroup group, Vector3 stand, float side, double clipNow)
        {
            double now = RuleNow;
            _doorEpoch++;
            _doorOp.Begin(mode, cause, group.Id, _doorEpoch,
                Plugin.ModConfig.DoorWorkSeconds.Value, now);
            _doorStand = stand;
            _doorSide = side;
            _leafWatch.Clear();
            _sealRetry.Begin(group.Id);
            Type05SensePhase sense = State.SensePhase;
            // A running search has its clock paused and its action cancelled. ResumeSearchClock
            // later gives the paused time back.
            if (sense == Type05SensePhase.Searching)
            {
                _searchPause.Capture(_hunt.Until, now);
                CancelSearchAction("door", clipNow, true);
            }
            // While investigating, the existing look target is kept. Otherwise the robot looks at
            // the door's centre.
            if (sense != Type05SensePhase.Investigating)
            {
                _senseLook = group.Centre;
                _senseHasLook = true;
            }
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] door-op start robot={NetworkObjectId} " +
                $"group={group.Id} epoch={_doorEpoch} mode={mode} " +
                $"cause={cause} duration={_doorOp.Duration:F2} " +
                $"side={side:F0} " +
                $"stand=({stand.x:F2},{stand.y:F2},{stand.z:F2}) " +
                $"sense={sense}"));
        }

        void EnterDoorStage(Type05DoorStage stage)
        {
            // The stage change is timed with RuleNow, but the log prints ServerNow.
            _doorOp.Enter(stage, RuleNow);
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] door-op phase robot={NetworkObjectId} " +
                $"group={_doorOp.Door} epoch={_doorOp.Epoch} phase={stage} " +
                $"at={ServerNow:F3}"));
        }
    }
}
