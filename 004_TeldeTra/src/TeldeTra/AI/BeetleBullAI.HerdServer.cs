using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace TeldeTra.AI;

public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat {
    // =======================================================================================
    // Herd registry (server)
    // =======================================================================================

    /// <summary>Founds this bull's first herd: its own id, this bull as leader.</summary>
    private void FoundHerdServer() {
        int id = _nextHerdId++;
        // The id wraps back to 1 before reaching int.MaxValue, so it stays positive; 0 is the
        // replicated "no herd" value written on leave.
        if (_nextHerdId == int.MaxValue) {
            _nextHerdId = 1;
        }

        Herd herd = new(id) { Leader = this };
        Herds.Add(herd);
        JoinHerdServer(herd);
        if (DebugLogsEnabled) {
            Dbg($"Herd {id}: founded by #{NetworkObjectId}.");
        }
    }

    /// <summary>Adds this bull to `herd` (already on the list): membership, replicated ids and,
    /// for a follower, a slot.</summary>
    private void JoinHerdServer(Herd herd) {
        // The herd is set before the membership and leader ids, because IsLivingMemberOf and the
        // slot search below read _herd.
        _herd = herd;
        // Guards against a duplicate entry when a bull rejoins the herd it is already listed in.
        if (!herd.Members.Contains(this)) {
            herd.Members.Add(this);
        }

        _herdId.Value = herd.Id;
        _herdLeaderId.Value = herd.Leader.NetworkObjectId;
        // The leader takes no slot; only followers book one, and RederiveSlotsServer sets the
        // leader's slot to -1.
        if (herd.Leader != this) {
            TakeSlotServer(herd);
        }

        ApplyAvoidancePriorityServer();
    }

    /// <summary>Server tick of the leader: about once a second, find another calm herd within
    /// `MeetRadius` and merge the two; the bigger herd survives, ties go to the lower herd id.</summary>
    private void TickHerdMeetServer() {
        Herd mine = _herd;
        // Only the leader runs the meet check, so each herd is tested once per tick rather than
        // once per member.
        if (mine == null || mine.Leader != this) {
            return;
        }

        float now = Time.time;
        if (now < _nextHerdMeetTime) {
            return;
        }
        // The jittered interval of 0.8-1.2 s keeps herds from all checking on the same frame.
        _nextHerdMeetTime = now + Random.Range(0.8f, 1.2f);

        // Pruning first makes the counts below exclude dead or despawned members.
        PruneHerdsServer();
        int mineCount = mine.Members.Count;
        // Cap: no merging into a herd at the caps.
        if (mineCount >= 6 || !HerdCalmForMergeServer(mine)) {
            return;
        }

        float radius = MeetRadius;
        for (int i = 0; i < Herds.Count; i++) {
            Herd other = Herds[i];
            int otherCount = other.Members.Count;
            // Pairs whose total would pass 6 are skipped, so a merged herd never exceeds 6
            // members. For example, 4 + 3 is skipped while 3 + 3 is allowed.
            if (other == mine || mineCount + otherCount > 6) {
                continue;
            }

            if (HerdsMeetServer(mine, other, radius) && HerdCalmForMergeServer(other)) {
                // The bigger herd survives; ties go to the lower herd id for a stable survivor.
                bool mineSurvives = mineCount > otherCount
                                    || (mineCount == otherCount && mine.Id < other.Id);
                MergeHerdsServer(mineSurvives ? mine : other, mineSurvives ? other : mine);
                return;
            }
        }
    }

    /// <summary>Whether a herd may merge: it has a living leader, and every living member is in
    /// the grazing state, not stunned and not about to flee.</summary>
    private bool HerdCalmForMergeServer(Herd herd) {
        // This check can elect a new leader as a side effect when the current one is gone.
        if (LivingLeaderServer(herd) == null) {
            return false;
        }

        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI member = members[i];
            if (member == null || !member.IsLivingMemberOf(herd)) {
                continue;
            }
            // State index 0 is the grazing state; any alert, charge, stun or pending flee blocks
            // the merge.
            if (member.currentBehaviourStateIndex != 0
                || EnemyStun.IsStunned(member) || member._fleePending) {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether any two members of the two herds stand within `radius` horizontally
    /// and 4 m vertically.</summary>
    private static bool HerdsMeetServer(Herd a, Herd b, float radius) {
        float r2 = radius * radius;
        List<BeetleBullAI> am = a.Members;
        List<BeetleBullAI> bm = b.Members;
        for (int i = 0; i < am.Count; i++) {
            Vector3 ap = am[i].transform.position;
            for (int j = 0; j < bm.Count; j++) {
                Vector3 dl = bm[j].transform.position - ap;
                // The distance is measured on the horizontal plane only; the separate 4 m vertical
                // limit keeps bulls on different floors from counting as met.
                if (dl.x * dl.x + dl.z * dl.z <= r2 && Mathf.Abs(dl.y) <= 4f) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Merges two herds: cancels both herds' social ambients and migrations, removes the
    /// absorbed herd from the list, moves its members into the survivor and reconciles the
    /// survivor's rest cap.</summary>
    private static void MergeHerdsServer(Herd survivor, Herd absorbed) {
        CancelHerdSocialAmbientServer(survivor);
        CancelHerdSocialAmbientServer(absorbed);
        EndMigrationServer(survivor, "merge");
        EndMigrationServer(absorbed, "merge");

        List<BeetleBullAI> absorbedMembers = absorbed.Members;
        // The count is taken before the loop, because members of the absorbed herd are added to
        // the survivor but stay in this list until it is cleared.
        int convertedCount = absorbedMembers.Count;
        // The absorbed herd is removed before its members rejoin, so a prune triggered during the
        // joins cannot reach it.
        Herds.Remove(absorbed);
        foreach (BeetleBullAI member in absorbedMembers) {
            member.JoinHerdServer(survivor);
        }
        int mergedCount = survivor.Members.Count;
        if (convertedCount == 1) {
            Plugin.Log?.LogInfo(
                "[BeetleBull] bull " + absorbedMembers[0].NetworkObjectId + " (herd " + absorbed.Id
                    + ") joined herd " + survivor.Id + ", members " + mergedCount);
        } else {
            Plugin.Log?.LogInfo(
                "[BeetleBull] herd " + absorbed.Id + " (" + convertedCount + " bulls) merged into"
                    + " herd " + survivor.Id + ", members " + mergedCount);
        }
        // The absorbed members are cleared only after logging, because the single-bull message
        // reads absorbedMembers[0].
        absorbedMembers.Clear();
        absorbed.Leader = null;

        // Runs after the members joined, so it sees the merged member count.
        ReconcileRestCapServer(survivor, "merge");
    }

    // =======================================================================================
    // Slot formation (server)
    // =======================================================================================

    private static float SlotAngle(Herd herd, int slot) {
        // Slots are spread evenly around the ring. For example, with SlotOffset 10 and 4 slots,
        // slot 2 sits at 10 + 2 * 90 = 190 degrees.
        return herd.SlotOffset + slot * (360f / herd.SlotCount);
    }

    /// <summary>World-space slot offset at `angle` degrees (around Y, from +Z) and `distance`.</summary>
    private static Vector3 SlotOffset(float angle, float distance) {
        // Degrees are measured around Y and counted from +Z, matching BearingDegrees, so the two
        // convert back and forth.
        return Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
    }

    private static float BearingDegrees(Vector3 offset) {
        // Atan2(x, z) gives a bearing from +Z in the range -180..180, the same convention
        // SlotOffset uses.
        return Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
    }

    private static float SlotDistanceFloor(int count) {
        float intrinsic = 3.5f;
        if (count <= 1) {
            return intrinsic;
        }

        // This is the ring radius at which neighbouring slots lie one intrinsic length apart along
        // the chord. For example, with count 6, sin(30 degrees) = 0.5, so the radius equals the
        // intrinsic length; with count 3 it is intrinsic / 1.732.
        float ringRadius = intrinsic / (2f * Mathf.Sin(Mathf.PI / count));
        return Mathf.Max(intrinsic, ringRadius);
    }

    private static void DaySlotBand(Herd herd, out float min, out float max) {
        min = Mathf.Max(FollowDistanceMin, SlotDistanceFloor(herd.SlotCount));
        // The maximum is kept at or above the minimum, so Random.Range and Clamp always receive an
        // ordered band even when the floor grows past FollowDistanceMax.
        max = Mathf.Max(FollowDistanceMax, min);
    }

    private static float HuddleRadius(Herd herd) {
        return Mathf.Max(NightSpacing, SlotDistanceFloor(herd.SlotCount));
    }

    private Vector3 DaySlotOffset() {
        return SlotOffset(_followAngle, _followDistance);
    }

    private Vector3 HuddleSlotOffset(Herd herd) {
        // A bull without a slot (-1) falls back to its own follow angle.
        float angle = _slotIndex >= 0 ? SlotAngle(herd, _slotIndex) : _followAngle;
        return SlotOffset(angle, HuddleRadius(herd));
    }

    private bool IsFollowerOf(Herd herd) {
        return herd.Leader != this && IsLivingMemberOf(herd);
    }

    /// <summary>Whether another living follower of `herd` holds `slot`.</summary>
    private static bool IsSlotTakenServer(Herd herd, int slot, BeetleBullAI except) {
        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI other = members[i];
            if (other != null && other != except && other._slotIndex == slot && other.IsFollowerOf(herd)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>Books this member the first free slot with a random distance in the day band;
    /// when no slot is free, or none is taken at all, the whole herd's slots are re-derived.</summary>
    private void TakeSlotServer(Herd herd) {
        // After the loop, free holds the lowest untaken slot; reuse stays true only when no slot
        // is taken at all.
        int free = -1;
        bool reuse = true;
        for (int i = 0; i < herd.SlotCount; i++) {
            if (!IsSlotTakenServer(herd, i, this)) {
                if (free < 0) {
                    free = i;
                }

                continue;
            }

            reuse = false;
        }

        // The herd is re-slotted when the ring is full or entirely empty; in both cases SlotCount
        // is recomputed from the actual followers.
        if (free < 0 || reuse) {
            RederiveSlotsServer(herd);
            return;
        }

        DaySlotBand(herd, out float min, out float max);
        _slotIndex = free;
        _followAngle = SlotAngle(herd, free);
        _followDistance = Random.Range(min, max);
        _followerSettled = false;
    }

    /// <summary>Re-slots `herd` over its current followers around its current leader: the slot
    /// ring starts at the first follower's bearing, each follower's slot is its rank by bearing
    /// (ties by network id), and its distance is its current distance clamped to the day band.</summary>
    private static void RederiveSlotsServer(Herd herd) {
        BeetleBullAI leader = herd.Leader;
        if (leader == null) {
            return;
        }

        // The leader clears its own slot so that IsSlotTakenServer and the avoidance priority
        // treat it as slotless.
        leader._slotIndex = -1;
        leader.ApplyAvoidancePriorityServer();
        Vector3 leaderPos = leader.transform.position;
        List<BeetleBullAI> members = herd.Members;
        int followerCount = 0;
        BeetleBullAI anchor = null; // the first follower in member order
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI member = members[i];
            if (member == null || !member.IsFollowerOf(herd)) {
                continue;
            }

            followerCount++;
            if (anchor == null) {
                anchor = member;
            }
        }

        // SlotCount is at least 1, so SlotAngle never divides by zero.
        herd.SlotCount = Mathf.Max(1, followerCount);
        if (anchor == null) {
            return;
        }

        herd.SlotOffset = BearingDegrees(anchor.transform.position - leaderPos);
        DaySlotBand(herd, out float min, out float max);
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI member = members[i];
            if (member == null || !member.IsFollowerOf(herd)) {
                continue;
            }

            // Bearings are taken relative to the anchor, which sits at 0, so ranking by bearing
            // orders followers around the ring starting from the anchor.
            float memberBearing = Mathf.Repeat(
                BearingDegrees(member.transform.position - leaderPos) - herd.SlotOffset, 360f);
            int rank = 0;
            for (int j = 0; j < members.Count; j++) {
                BeetleBullAI other = members[j];
                if (other == null || other == member || !other.IsFollowerOf(herd)) {
                    continue;
                }

                float otherBearing = Mathf.Repeat(
                    BearingDegrees(other.transform.position - leaderPos) - herd.SlotOffset, 360f);
                // Equal bearings are ordered by network id, so every follower gets a distinct rank
                // from 0 to followerCount - 1.
                if (otherBearing < memberBearing
                    || (otherBearing == memberBearing
                        && other.NetworkObjectId < member.NetworkObjectId)) {
                    rank++;
                }
            }

            member._slotIndex = rank;
            member._followAngle = SlotAngle(herd, rank);
            // Each follower keeps its current distance within the band, so re-slotting barely
            // moves anyone radially.
            member._followDistance = Mathf.Clamp(
                PlanarDistance(member.transform.position, leaderPos), min, max);
            member._followerSettled = false;
            member.ApplyAvoidancePriorityServer();
        }

        if (DebugLogsEnabled) {
            Dbg($"Herd {herd.Id}: {followerCount} follower slot(s) of {herd.SlotCount}"
                + $" re-derived around #{leader.NetworkObjectId}.");
        }
    }

    /// <summary>Moves this follower's day slot to the stepped-back `offset` from the leader
    /// (distance clamped to the day band), unless that spot lies within 3.5 m of another
    /// follower's day slot. The hold angle is always recorded.</summary>
    private void ReanchorSlotServer(Vector3 offset) {
        float angle = BearingDegrees(offset);
        // The hold angle is recorded even when the move is refused or there is no herd, because
        // the night huddle reads it.
        _slotHoldAngle = angle;
        Herd herd = _herd;
        if (herd == null) {
            return;
        }
        DaySlotBand(herd, out float min, out float max);
        float distance = Mathf.Clamp(offset.magnitude, min, max);
        Vector3 previewOffset = SlotOffset(angle, distance);

        // The comparison is squared to avoid a square root per member.
        const float sepSq = 12.25f; // (3.5 m)^2
        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI candidate = members[i];
            if (candidate == null || candidate == this || !candidate.IsFollowerOf(herd)) {
                continue;
            }

            // Spots are compared as day slot offsets relative to the leader, not as world
            // positions.
            if ((previewOffset - candidate.DaySlotOffset()).sqrMagnitude < sepSq) {
                if (DebugLogsEnabled) {
                    Dbg($"#{NetworkObjectId}: stepped-back slot is within {3.5f} m of"
                        + $" #{candidate.NetworkObjectId}'s; keeps slot {_slotIndex}.");
                }
                return;
            }
        }

        _followAngle = angle;
        _followDistance = distance;
    }

    /// <summary>Followers get an avoidance priority by slot (50 + slot); leaders and lone bulls 45.</summary>
    private void ApplyAvoidancePriorityServer() {
        if (agent == null) {
            return;
        }

        // A higher number means lower priority in NavMeshAgent avoidance, so leaders and lone
        // bulls at 45 push through followers, and higher slots yield more. The value is clamped to
        // the valid range of 0-99.
        int priority = _herd != null && _herd.Leader != this && _slotIndex >= 0
            ? Mathf.Clamp(50 + _slotIndex, 0, 99)
            : 45;
        // The write is skipped when the value is unchanged.
        if (agent.avoidancePriority != priority) {
            agent.avoidancePriority = priority;
        }
    }

    /// <summary>Leaves the current herd: clears the replicated herd labels, prunes the registry
    /// and, if this bull led the herd, elects a new leader.</summary>
    private void LeaveHerdServer() {
        // The replicated variables are only written while the bull is spawned.
        if (!IsSpawned) {
            return;
        }

        Herd herd = _herd;
        // _herd is cleared before pruning, so IsLivingMemberOf fails for this bull and the prune
        // drops it from the member list.
        _herd = null;
        _grazing.Value = false;
        _herdId.Value = 0;
        // ulong.MaxValue stands for "no leader".
        _herdLeaderId.Value = ulong.MaxValue;
        if (herd == null) {
            return;
        }

        PruneHerdsServer();
        if (herd.Leader == this) {
            ElectHerdLeaderServer(herd);
        }
    }

    /// <summary>Removes this bull from its herd's member list on despawn and reconciles the
    /// herd's rest cap.</summary>
    private void RemoveFromHerdRegistryServer() {
        _grudgeFollowUpCharge = false;
        if (_herd == null) {
            return;
        }

        Herd herd = _herd;
        // The bull is removed by hand here, since it may still count as a living member while
        // despawning.
        herd.Members.Remove(this);
        _herd = null;
        PruneHerdsServer();
        ReconcileRestCapServer(herd, "despawn");
    }

    /// <summary>Drops members that are gone or no longer living members, removes empty herds and
    /// reconciles the rest cap of herds that lost members.</summary>
    private static void PruneHerdsServer() {
        // Both loops run backwards, so RemoveAt does not skip entries.
        for (int h = Herds.Count - 1; h >= 0; h--) {
            Herd herd = Herds[h];
            List<BeetleBullAI> members = herd.Members;
            int before = members.Count;
            for (int i = members.Count - 1; i >= 0; i--) {
                BeetleBullAI member = members[i];
                if (member == null || !member.IsLivingMemberOf(herd)) {
                    members.RemoveAt(i);
                }
            }

            if (members.Count == 0) {
                Herds.RemoveAt(h);
            } else if (members.Count < before) {
                ReconcileRestCapServer(herd, "member loss");
            }
        }
    }

    /// <summary>Ends the herd's migration and makes the member with the lowest network id its
    /// leader; its slots are then re-derived. Null when no member is left.</summary>
    private static BeetleBullAI ElectHerdLeaderServer(Herd herd) {
        // Ending the migration here means followers never trail a migration the new leader did not
        // start.
        EndMigrationServer(herd, "leader lost");
        PruneHerdsServer();
        List<BeetleBullAI> members = herd.Members;
        BeetleBullAI leader = null;
        for (int i = 0; i < members.Count; i++) {
            // Choosing the lowest network id makes the election deterministic for the same member
            // set.
            if (leader == null || members[i].NetworkObjectId < leader.NetworkObjectId) {
                leader = members[i];
            }
        }

        herd.Leader = leader;
        if (leader == null) {
            return null;
        }

        for (int i = 0; i < members.Count; i++) {
            // The replicated id is written only when it differs, so no change is sent for members
            // that already match.
            if (members[i]._herdLeaderId.Value != leader.NetworkObjectId) {
                members[i]._herdLeaderId.Value = leader.NetworkObjectId;
            }
        }

        leader.BecomeLeaderServer();
        RederiveSlotsServer(herd);
        return leader;
    }

    /// <summary>A new leader starts with a short head-up pause before its first walk.</summary>
    private void BecomeLeaderServer() {
        _followerSettled = false;
        SetGrazing(false);
        _grazePhase = GrazePhase.HeadUp;
        // This gives a 1.5 s head-up pause before the first walk.
        _phaseEndTime = Time.time + 1.5f;
    }

    /// <summary>The herd's leader if it is still a living member, else a newly elected one.</summary>
    private static BeetleBullAI LivingLeaderServer(Herd herd) {
        BeetleBullAI leader = herd.Leader;
        if (leader == null || !leader.IsLivingMemberOf(herd)) {
            return ElectHerdLeaderServer(herd);
        }

        return leader;
    }

    private bool IsLivingMemberOf(Herd herd) {
        return IsSpawned && !isEnemyDead && _herd == herd;
    }

    /// <summary>This bull's living leader; the bull itself when it has no herd or no leader.</summary>
    private BeetleBullAI ResolveLeaderServer() {
        if (_herd == null) {
            return this;
        }

        BeetleBullAI leader = LivingLeaderServer(_herd);
        return leader != null ? leader : this;
    }

    // =======================================================================================
    // Server tick
    // =======================================================================================

    private void TickServer() {
        // A stunned bull skips alert, charge and turning, holding its agent each tick.
        if (EnemyStun.IsStunned(this)) {
            EnemyStun.HoldAgent(this);
            return;
        }

        switch (currentBehaviourStateIndex) {
            case 1:
                TickAlertServer();
                break;
            case 2:
                TickChargeServer();
                break;
        }

        TickTurnInPlaceServer();
    }

    /// <summary>A starting stun ends an alert or charge and holds the agent; when the stun ends,
    /// a bull that was moving gets its agent back.</summary>
    private void OnStunEdgeServer(StunEdge edge) {
        if (edge == StunEdge.Started) {
            // States 1 and 2 are alert and charge; a stun cancels either through recovery.
            if (currentBehaviourStateIndex == 1 || currentBehaviourStateIndex == 2) {
                BeginRecoverServer(0f);
            }

            _grudgeFollowUpCharge = false;
            EnemyStun.HoldAgent(this);
            _turningInPlace = false;
            return;
        }

        // Only a bull that was walking gets its agent released; a standing one stays held.
        if (_moving) {
            EnemyStun.ReleaseAgent(this);
        }
    }

    /// <summary>Alert: face the target until the alert time runs out, then charge.</summary>
    private void TickAlertServer() {
        PlayerControllerB player = targetPlayer;
        if (!IsValidRamTarget(player)) {
            BeginRecoverServer(0f);
            return;
        }

        FaceTowards(player.transform.position, 360f * Time.deltaTime);
        if (Time.time >= _alertEndTime) {
            BeginChargeServer();
        }
    }

    private void TickChargeServer() {
        if (Time.time >= _chargeEndTime) {
            BeginRecoverServer(0f);
            return;
        }

        DetectRamContactServer();
    }

    /// <summary>Server herd tick: graze noise, separation from crowding bulls, then the leader or
    /// follower tick.</summary>
    private void TickHerdServer() {
        if (_grazing.Value) {
            EmitGrazeNoiseServer();
        }

        // The leader is resolved before separation, so a lost leader is replaced even while this
        // bull is stepping away.
        BeetleBullAI leader = ResolveLeaderServer();
        if (_separating) {
            if (!SeparationOverServer(leader)) {
                return; // still stepping away
            }

            EndSeparationServer(leader);
            // Fall through to the normal herd tick.
        } else if (TryBeginSeparationServer()) {
            return;
        }

        if (leader == this) {
            TickLeaderServer(IsNight());
            return;
        }

        TickFollowerServer(leader, IsNight());
    }

    /// <summary>Whether this bull may open its separation step right now.</summary>
    private bool CanSeparateServer(float now) {
        return currentBehaviourStateIndex == 0
            && !_moving
            && !_separating
            && now >= _nextSeparationTime
            && !EnemyStun.IsStunned(this)
            && !AmbientHoldsHerdServer()
            && !ListenOwnsMovementServer()
            && !LivelinessBusyServer
            && agent != null && agent.enabled && agent.isOnNavMesh;
    }

    /// <summary>Decides which of two crowded bulls steps away: a follower yields to a leader or a
    /// lone bull; between equals the bull with the higher network id yields.</summary>
    private bool YieldsTo(BeetleBullAI other) {
        bool leads = _herd == null || _herd.Leader == this;
        bool otherLeads = other._herd == null || other._herd.Leader == other;
        return leads != otherLeads ? otherLeads
                                   : NetworkObjectId > other.NetworkObjectId;
    }

    /// <summary>Nearest living herd member within `range` metres (planar).</summary>
    private BeetleBullAI NearestLivingBullServer(float range, out float distance) {
        BeetleBullAI nearest = null;
        distance = range;
        Vector3 pos = transform.position;
        for (int h = 0; h < Herds.Count; h++) {
            List<BeetleBullAI> members = Herds[h].Members;
            for (int i = 0; i < members.Count; i++) {
                BeetleBullAI other = members[i];
                if (other == null || other == this || !other.IsSpawned || other.isEnemyDead) {
                    continue;
                }

                float d = PlanarDistance(pos, other.transform.position);
                if (d < distance) {
                    distance = d;
                    nearest = other;
                }
            }
        }

        return nearest;
    }

    /// <summary>When another bull stands within 3 m, walks 1.5-2.5 m away from it (at most every
    /// 4 s, up to 5 s); false when no clear spot farther from the partner can be reached.</summary>
    private bool TryBeginSeparationServer() {
        float now = Time.time;
        if (!CanSeparateServer(now)) {
            return false;
        }

        BeetleBullAI partner = NearestLivingBullServer(3f, out float d);
        // When both bulls could step apart, only the one that yields moves. A partner that cannot
        // separate leaves this bull to move, so the two never step away from each other together.
        if (partner == null || partner._separating
            || partner.CanSeparateServer(now) && !YieldsTo(partner)) {
            return false;
        }

        _nextSeparationTime = now + 4f;
        Vector3 mine = transform.position;
        Vector3 theirs = partner.transform.position;
        Vector3 away = mine - theirs;
        away.y = 0f;
        // When the bulls overlap almost exactly, the bull steps backwards instead of normalising a
        // near-zero vector.
        Vector3 direction = away.sqrMagnitude > 0.01f ? away.normalized : -FlatForward();
        float gap = Random.Range(1.5f, 2.5f);
        Vector3 want = mine + direction * (gap + 0.8f);
        if (ShipExclusionEverywhere) {
            // Clip the raw point before the clearance check.
            want = ClampOutsideGrazeExclusions(mine, want);
        }

        string reason;
        if (!TryClearTripServer(want, 1.5f, false, out Vector3 spot, out reason)) {
            if (DebugLogsEnabled) {
                Dbg($"#{NetworkObjectId}: {d:0.0} m from #{partner.NetworkObjectId}; no clear"
                    + $" room to step away ({reason}), stays.");
            }

            return false;
        }

        // The step is refused unless the reachable spot ends up at least 0.5 m farther from the
        // partner than now.
        if (PlanarDistance(spot, theirs) <= d + 0.5f) {
            if (DebugLogsEnabled) {
                Dbg($"#{NetworkObjectId}: {d:0.0} m from #{partner.NetworkObjectId};"
                    + " no room to step away, stays.");
            }

            return false;
        }

        // _moving is cleared first, so a refused MoveTo is detectable right after the call.
        _moving = false; // MoveTo raises it when the walk is accepted
        MoveTo(spot, 0f, MotionTier.Walk);
        if (!_moving) {
            if (DebugLogsEnabled) {
                Dbg($"#{NetworkObjectId}: {d:0.0} m from #{partner.NetworkObjectId};"
                    + $" step-away spot {spot} refused, stays.");
            }

            return false;
        }

        _separating = true;
        _separationStartTime = now;
        _separationEndTime = now + 5f;
        if (DebugLogsEnabled) {
            Dbg($"#{NetworkObjectId}: {d:0.0} m from #{partner.NetworkObjectId};"
                + $" stepping {gap:0.0} m away.");
        }

        return true;
    }

    /// <summary>Whether the separation walk has ended: stopped, herd fleeing, timed out or
    /// arrived.</summary>
    private bool SeparationOverServer(BeetleBullAI leader) {
        float now = Time.time;
        return !_moving
               || HerdFleeingServer()
               || now >= _separationEndTime
               // The agent seldom reports a reached destination, so being close counts as arrival
               // once it has been moving briefly.
               || (now - _separationStartTime > 0.3f
                   && PlanarDistance(transform.position, _moveTarget) <= 1.05f);
    }

    /// <summary>Ends the separation: stands still; a grazing leader resumes grazing by day, a
    /// follower counts as settled.</summary>
    private void EndSeparationServer(BeetleBullAI leader) {
        StandStill();
        if (leader == this) {
            if (_grazePhase == GrazePhase.Graze) {
                SetGrazing(!IsNight());
            }
        } else {
            _followerSettled = true;
        }
    }

    /// <summary>Leader graze cycle: walk to a graze spot, graze, lift the head, walk on. At night
    /// the leader stands still.</summary>
    private void TickLeaderServer(bool night) {
        if (night) {
            SetGrazing(false);
            StandStill();
            _grazePhase = GrazePhase.Stand;
            return;
        }

        switch (_grazePhase) {
            case GrazePhase.Stand:
                BeginWalkToGrazeSpot(true);
                return;
            case GrazePhase.Walk:
                if (_herd != null && _herd.Migrating) {
                    if (!_moving) {
                        BeginWalkToGrazeSpot(true);
                        return;
                    }

                    if (ReachedMoveTarget()) {
                        EndMigrationServer(_herd, "arrived");
                        BeginGrazing();
                        return;
                    }
                } else if (ReachedMoveTarget() || Time.time - _moveStartTime > 30f) {
                    BeginGrazing();
                    return;
                }
                break;
            case GrazePhase.Graze:
                StandStill();
                if (Time.time >= _phaseEndTime) {
                    SetGrazing(false);
                    _grazePhase = GrazePhase.HeadUp;
                    _phaseEndTime = Time.time + 1.5f;
                }
                break;
            case GrazePhase.HeadUp:
                StandStill();
                if (Time.time >= _phaseEndTime) {
                    BeginWalkToGrazeSpot(true);
                }
                break;
        }
    }

    /// <summary>Follower tick: stands while the leader is out of the grazing state or curious,
    /// follows a migration, otherwise walks (or trots) to its day slot - the huddle slot at
    /// night - and grazes once settled there.</summary>
    private void TickFollowerServer(BeetleBullAI leader, bool night) {
        // Followers freeze while the leader is alerting or charging.
        if (leader.currentBehaviourStateIndex != 0) {
            SetGrazing(false);
            StandStill();
            _followerSettled = false;
            _followerGrazePhase = GrazePhase.Stand;
            return;
        }

        if (leader._reaction == Reaction.Curious) {
            StandStill();
            TickFollowerGrazingServer(leader, night);
            _followerSettled = true;
            return;
        }

        if (TickMigrationFollowerServer(leader)) {
            return;
        }

        Vector3 offset = DaySlotOffset();
        if (night) {
            offset = HuddleSlotOffset(_herd);
            // At night, a follower holding a stepped-back slot uses the recorded hold angle and
            // distance instead of the huddle slot.
            if (HoldsSteppedBackSlotServer(leader.transform.position + offset)) {
                offset = SlotOffset(_slotHoldAngle, _slotHoldDistance);
            }
        }

        Vector3 want = leader.transform.position + offset;
        if (ShipExclusionEverywhere) {
            want = ClampOutsideGrazeExclusions(transform.position, want);
        }

        if (!TryResolveSlotPointServer(leader.transform.position, want, out Vector3 slot)) {
            StandStill();
            TickFollowerGrazingServer(leader, night);
            _followerSettled = true;
            return;
        }

        float distance = PlanarDistance(transform.position, slot);
        // The tolerance is larger once settled (3 m against 1.5 m), so a settled follower does not
        // start walking over small drifts of the leader.
        float tolerance = _followerSettled ? 3f : 1.5f;
        if (distance > tolerance && (!_moving || !ReachedPathEnd())) {
            _followerSettled = false;
            _followerGrazePhase = GrazePhase.Stand;
            // Hysteresis: an ongoing trot continues down to 6 m, while a new trot needs more than
            // 10 m.
            bool trot = distance > 10f
                        || (_moving && _agentTier == MotionTier.Trot && distance > 6f)
                        || FollowsTrottingLeaderServer(leader, distance);
            MoveTo(slot, 1f, trot ? MotionTier.Trot : MotionTier.Walk);
            return;
        }

        StandStill();
        TickFollowerGrazingServer(leader, night);
        _followerSettled = true;
    }

    /// <summary>Settled follower's own graze rhythm: head up for a while, graze, head up again.
    /// Stops grazing at night, while the leader moves or while the herd flees.</summary>
    private void TickFollowerGrazingServer(BeetleBullAI leader, bool night) {
        if (night || leader._moving || HerdFleeingServer()) {
            _followerGrazePhase = GrazePhase.Stand;
            SetGrazing(false);
            return;
        }

        float now = Time.time;
        if (!_followerSettled || _followerGrazePhase == GrazePhase.Stand) {
            _followerGrazePhase = GrazePhase.HeadUp;
            // The first head-up lasts a random 0-3 s, so followers do not start grazing in step.
            _followerGrazePhaseEndTime = now + BullRandom(0f, 3f);
        }

        if (now >= _followerGrazePhaseEndTime) {
            if (_followerGrazePhase == GrazePhase.Graze) {
                _followerGrazePhase = GrazePhase.HeadUp;
                _followerGrazePhaseEndTime = now + BullRandom(1.5f, 4f);
            } else {
                _followerGrazePhase = GrazePhase.Graze;
                _followerGrazePhaseEndTime = now + RollGrazeSeconds();
            }
        }

        SetGrazing(_followerGrazePhase == GrazePhase.Graze);
    }

    /// <summary>Leader-side migration upkeep: accumulates calm time toward the next migration
    /// while not migrating; while migrating, ends the migration on nightfall, flee, state change
    /// or timeout, and otherwise records the trail for the followers.</summary>
    private void TickMigrationServer(float now, bool night) {
        Herd herd = _herd;
        if (herd == null || herd.Leader != this) {
            return;
        }

        if (!herd.Migrating) {
            if (night || currentBehaviourStateIndex != 0 || HerdFleeingServer()) {
                return;
            }

            if (herd.MigrationDueSeconds <= 0f) {
                // The due time is rolled once and kept until it is reset.
                herd.MigrationDueSeconds = BullRandom(MigrationMinutesMin, MigrationMinutesMax) * 60f;
            }

            herd.CalmSeconds += Time.deltaTime;
            return;
        }

        string reason = null;
        if (night) {
            reason = "nightfall";
        } else if (HerdFleeingServer()) {
            reason = "flee";
        } else if (currentBehaviourStateIndex != 0) {
            reason = "leader left Graze";
        } else if (now >= herd.MigrationEndTime) {
            reason = "timed out";
        }

        if (reason != null) {
            EndMigrationServer(herd, reason);
            if (!night && currentBehaviourStateIndex == 0 && _grazePhase == GrazePhase.Walk
                && _reaction == Reaction.None && !_listenActive) {
                BeginGrazing();
            }

            return;
        }

        // A trail point is pushed only after the leader moves 1 m or more, which keeps the trail
        // spacing.
        if (PlanarDistance(transform.position, herd.NewestTrailPoint) >= 1f) {
            herd.PushTrail(transform.position);
        }
    }

    /// <summary>Whether the herd may migrate: daytime, not fleeing, and at least two living
    /// members, all grazing, standing, not sparring, not curious and not listening.</summary>
    private bool CanMigrateServer(Herd herd, out int living) {
        living = 0;
        if (IsNight() || HerdFleeingServer()) {
            return false;
        }

        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++) {
            BeetleBullAI member = members[i];
            if (member == null || !member.IsLivingMemberOf(herd)) {
                continue;
            }

            if (member.currentBehaviourStateIndex != 0 || member.IsLyingServer
                || member._sparPartner != null || member._sparring.Value
                || member._reaction == Reaction.Curious || member._listenActive) {
                return false;
            }

            living++;
        }

        // A lone bull never migrates.
        return living >= 2;
    }

    /// <summary>Starts a single-file migration to a picked spot once the herd has been calm long
    /// enough.</summary>
    private bool TryBeginMigrationServer() {
        Herd herd = _herd;
        if (herd == null || herd.Leader != this || herd.Migrating || _morningTrot
            || herd.MigrationDueSeconds <= 0f || herd.CalmSeconds < herd.MigrationDueSeconds
            || !CanMigrateServer(herd, out int living)) {
            return false;
        }

        if (!TryPickMigrationSpotServer(out Vector3 spot)) {
            if (DebugLogsEnabled) {
                Dbg($"Herd {herd.Id}: no outside node 35-80 m away with a clear spot and path;"
                    + " it grazes on and tries again at its next pick.");
            }

            return false;
        }

        _grazePhase = GrazePhase.Walk;
        // _moving is cleared before the call so the result of MoveTo can be detected.
        _moving = false;
        MoveTo(spot, 0f, MotionTier.Walk);
        if (!_moving) {
            return false;
        }

        herd.Migrating = true;
        herd.MigrationTarget = spot;
        herd.MigrationEndTime = Time.time + 120f;
        // The trail is reset before ranks are assigned, starting at the leader's position.
        herd.ClearTrail(transform.position);
        AssignMigrationRanksServer(herd, this);
        Plugin.Log?.LogInfo(
            $"[BeetleBull] herd {herd.Id} migrates single file"
                + $" {PlanarDistance(transform.position, spot):F0} m ({living} bulls)");
        return true;
    }
}
