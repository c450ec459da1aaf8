/*
 * Gives the Type05 robot three jobs. It paints footprints as it walks: each step casts a ray down
 * from the foot, keeps the nearest solid floor hit, tests for water, and asks Type05BloodRules
 * whether to place a print from a limited budget. Its spawn and despawn hooks register it in the
 * shared Live list; the server seats it on a body from the pending wake decision, while clients
 * read the pose from the transfer fields in State. For a catch, AdmitCatch checks the victim and
 * commits a heading, stored config values and an action, then writes the Attacking phase. After
 * that, UpdateCatch and GuardCatch advance the catch timeline each frame and re-check the stun and
 * the victim until the catch finishes or aborts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObnoTec.Shared;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BrataVex.World;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Paints a fresh footprint where this foot lands. A foot too close to its last print, off a floor,
    /// or in water leaves no print.
    /// </summary>
    private void OnBloodStep(byte side)
    {
        // A budget at zero or below, or print assets that are not ready, stop painting before any
        // raycast.
        if (_bloodBudget <= 0 || !Type05BloodAssets.PrintsReady)
        {
            return;
        }
        // Side 1 forces the left foot and side 2 the right; any other value alternates from the
        // last step, so side 0 after a left step gives the right foot.
        bool left = side == 1 || (side != 2 && !_bloodStepLeft);
        _bloodStepLeft = left;
        // Foot 0 is left and 1 is right; this index selects the ankle and that foot's own print
        // history in _bloodHasPrint, _bloodPrintAt and _bloodPrintTime.
        int foot = left ? 0 : 1;
        Transform? ankle = _bloodFeet[foot];
        if (ankle == null)
        {
            return;
        }
        Vector3 robot = transform.position;
        // The print centre moves a little forward of the ankle and sideways by a mirrored offset,
        // negative along the robot's right for the left foot and positive for the right.
        Vector3 center = ankle.position + transform.forward * 0.0938276f +
                         transform.right * (left ? -0.009652f : 0.009652f);
        // The ray starts at whichever is higher, just above the ankle or a fixed height above the
        // robot's root, so a raised foot still casts from above the floor.
        Vector3 fromAbove = new Vector3(center.x, Mathf.Max(center.y + 0.254f, robot.y + 0.508f), center.z);
        // The ray reaches to a fixed depth below the robot's root and includes triggers, so water
        // volumes arrive in the same hit buffer as the floor.
        int hitCount = Physics.RaycastNonAlloc(fromAbove, Vector3.down, BloodHits, fromAbove.y - (robot.y - 0.6096f),
            -1, QueryTriggerInteraction.Collide);
        // The solid-layer mask comes from the running round; without one a fixed fallback mask is
        // used.
        int solids = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        int nearest = -1;
        // RaycastNonAlloc does not sort its hits, so the nearest solid is searched for; triggers
        // and layers outside the mask are skipped. When the buffer comes back full the loop body
        // never runs, nearest stays -1, and the step logs as a miss.
        for (int i = 0; i < hitCount && hitCount < BloodHits.Length; i++)
        {
            Collider col = BloodHits[i].collider;
            if (col.isTrigger || (solids & (1 << col.gameObject.layer)) == 0)
            {
                continue;
            }
            if (nearest < 0 || BloodHits[i].distance < BloodHits[nearest].distance)
            {
                nearest = i;
            }
        }
        bool water = false;
        // Water counts when its trigger lies within a short slack of the nearest floor; anything else is
        // left to WaterAround.
        float nearestDistance = nearest >= 0 ? BloodHits[nearest].distance + 0.1f : 0f;
        // With no floor hit this loop does not run and water stays false; a water trigger farther
        // than the nearest floor plus 0.1 is not counted here.
        for (int i = 0; i < hitCount && nearest >= 0 && !water; i++)
        {
            water = BloodHits[i].distance <= nearestDistance && IsWater(BloodHits[i].collider);
        }
        if (nearest >= 0 && !water)
        {
            // The overlap test runs only when the ray hits showed no water near the floor.
            water = WaterAround(BloodHits[nearest].point);
        }
        char which = left ? 'L' : 'R';
        // Without a floor the normal defaults to straight up, but FloorAccepts is told there is no
        // floor in that case.
        Vector3 normal = nearest >= 0 ? BloodHits[nearest].normal : Vector3.up;
        if (!Type05BloodRules.FloorAccepts(nearest >= 0, normal.y, water))
        {
            // The log reason is chosen in order: no floor, then a floor normal with y under 0.65,
            // and otherwise water.
            string why = nearest < 0 ? "miss" : normal.y < 0.65f ? "steep" : "water";
            Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={which} remaining={_bloodBudget} reason={why}");
            return;
        }
        Vector3 point = BloodHits[nearest].point;
        float now = Time.time;
        // Spacing compares the new point only with this same foot's last print and its age; the
        // other foot's history plays no part.
        if (Type05BloodRules.TooClose(_bloodHasPrint[foot], ToPoint(_bloodPrintAt[foot]), now - _bloodPrintTime[foot],
                ToPoint(point)))
        {
            Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={which} remaining={_bloodBudget} reason=spacing");
            return;
        }
        // Range(0, 3) on ints yields 0, 1 or 2, which NextFrame combines with the previous frame.
        int itemFrame = Type05BloodRules.NextFrame(_bloodFrame, UnityEngine.Random.Range(0, 3));
        // Each print gets a random scale between 0.75 and 1.
        float itemScale = UnityEngine.Random.Range(0.75f, 1f);
        // The pool is created on the first accepted print; ReleaseBlood sets it back to null.
        _bloodPrints ??= new Type05FootprintPool();
        // The budget passed to Place is the count before this print is spent.
        _bloodPrints.Place(point, normal, transform.forward, itemFrame, _bloodBudget, itemScale, now);
        // The budget, frame and this foot's history change only after a print is placed, so
        // refused steps cost nothing.
        _bloodBudget--;
        _bloodFrame = itemFrame;
        _bloodHasPrint[foot] = true;
        _bloodPrintAt[foot] = point;
        _bloodPrintTime[foot] = now;
        Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={which} remaining={_bloodBudget} frame={itemFrame}");
    }

    /// <summary>Looks for liquid around the chosen floor point; a full overlap buffer counts as water.</summary>
    private static bool WaterAround(Vector3 point)
    {
        // A small sphere around the floor point, with triggers included, catches water volumes the
        // ray missed.
        int count = Physics.OverlapSphereNonAlloc(point, 0.05f, BloodWaterOverlaps, -1, QueryTriggerInteraction.Collide);
        // A full buffer may hide more colliders, so it counts as water without checking the
        // entries.
        bool overflowed = count == BloodWaterOverlaps.Length;
        // The scan stops at the first water collider.
        for (int i = 0; i < count && !overflowed; i++)
        {
            overflowed = IsWater(BloodWaterOverlaps[i]);
        }
        return overflowed;
    }

    /// <summary>
    /// Only a trigger with a QuicksandTrigger whose isWater is set counts; a quicksand trigger
    /// without that flag is not water.
    /// </summary>
    private static bool IsWater(Collider collider) =>
        collider.isTrigger && collider.TryGetComponent(out QuicksandTrigger water) && water.isWater;

    /// <summary>Releases the coat. Idempotent, so every end path of the thing may call it.</summary>
    private void ReleaseBlood(string reason)
    {
        // Loose plate coats are released on every call, even when the early return below is taken.
        for (int side = 0; side < _loosePlateCoats.Length; side++)
        {
            ReleaseLoosePlateCoat(side);
        }
        // A second call finds all three already null and returns here, which is what makes
        // repeated calls harmless.
        if (_bloodCoat is null && _bloodPrints is null && _bloodDrip is null)
        {
            return;
        }
        // Counts are read before Release so the log reports what was still live.
        int prints = _bloodPrints?.Active ?? 0;
        int drops = _bloodDrip?.ActiveDrops ?? 0;
        _bloodCoat?.Release();
        _bloodPrints?.Release();
        _bloodDrip?.Release();
        _bloodCoat = null;
        _bloodPrints = null;
        _bloodDrip = null;
        // A zero budget makes any later OnBloodStep return at once.
        _bloodBudget = 0;
        Plugin.Log.LogInfo($"[Type05] blood-release robot={NetworkObjectId} reason={reason} prints={prints}" +
                           $" drops={drops} composites={Type05BloodAssets.CompositeCount}");
    }

    /// <summary>True when some robot on this server runs the given body.</summary>
    internal static bool AnyNamesBody(int body)
    {
        // Live is shared by every instance; null entries are skipped.
        for (int i = 0; i < Live.Count; i++)
        {
            if (Live[i] != null && Live[i].State.BodyIndex == body)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Removes every robot this server owns, for a sandbox rebake; returns how many it despawned.</summary>
    internal static int DespawnAll()
    {
        int removed = 0;
        // Walking backward keeps earlier indices valid if an entry leaves Live during the loop;
        // robots that are not server-owned or not spawned are skipped here but still dropped by
        // Clear.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            Type05AI robot = Live[i];
            if (robot != null && robot.IsServer && robot.IsSpawned)
            {
                // Setting removedPowerLevel before Despawn matches the declined and forced-spawn
                // paths, so a despawned robot stops counting toward the level's power.
                robot.removedPowerLevel = true;
                robot.NetworkObject.Despawn(true);
                removed++;
            }
        }
        Live.Clear();
        return removed;
    }

    /// <summary>
    /// Moves a held robot into Waking in place, for a body's break or clock-out handover.
    /// </summary>
    internal void BeginWaking()
    {
        // BeginWaking receives the current body index, so the robot wakes on the body it already
        // holds.
        Type05State state = State;
        WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, state.BodyIndex));
    }

    /// <summary>
    /// Spawn setup for bodies: the server decides the spawn, a client places a parked robot at its transfer pose.
    /// </summary>
    private void OnNetworkSpawnBodies()
    {
        // The agent no longer drives the transform; poses are set directly on spawn and transfer,
        // and PinCatchRoot warps the agent.
        if (agent != null)
        {
            agent.updatePosition = false;
            agent.updateRotation = false;
        }
        // Both server and clients register the robot, so AnyNamesBody and DespawnAll see it
        // everywhere.
        Live.Add(this);
        if (IsServer)
        {
            DecideSpawn();
        }
        else if (State.BodyIndex != -1 &&
                 (State.Phase == Type05Phase.Dormant || State.Phase == Type05Phase.Waking))
        {
            // A client that joins after the robot parked takes its pose from the transfer fields.
            Type05State s = State;
            transform.SetPositionAndRotation(new Vector3(s.TransferX, s.TransferY, s.TransferZ),
                Quaternion.Euler(0f, s.TransferYaw, 0f));
        }
        // Vanilla smooths its net target/previous yaw between syncs; align both so a robot entering at any
        // phase snaps instead of sweeping from its prefab yaw.
        float yaw = transform.eulerAngles.y;
        VanillaTargetYaw(this) = yaw;
        VanillaPreviousYaw(this) = yaw;
    }

    /// <summary>
    /// Takes the pending wake, or treats a spawn with nothing pending as an unannounced one, and seats the
    /// robot accordingly. A robot the rules decline removes itself.
    /// </summary>
    private void DecideSpawn()
    {
        // When no wake is pending, the rules supply the decision for an unannounced spawn.
        if (!World.Type05Wake.TryTake(out Type05SpawnDecision decision))
        {
            decision = World.Type05Wake.OnUnannouncedSpawn();
        }
        // Every branch starts from the initial state, so no earlier values carry over.
        Type05State state = Type05State.Initial;
        switch (decision.Outcome)
        {
            case Type05SpawnOutcome.WakeNow:
                // WakeNow and Hold both seat the robot on the body's pose and claim it; WakeNow
                // starts waking, while Hold parks it dormant.
                state = BecomeMindAt(decision.Body, state);
                WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, decision.Body));
                break;
            case Type05SpawnOutcome.Hold:
                state = BecomeMindAt(decision.Body, state);
                WriteState(Type05ClipPlan.Dormant(state, ServerNow, decision.Body));
                break;
            case Type05SpawnOutcome.RiseInPlace:
                // RiseInPlace takes the mind role without moving or claiming a body, and wakes
                // with body -1 and the transfer fields left at their initial values.
                BecomeMind();
                WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, -1));
                break;
            default:
                // Any other outcome only marks the robot declined; StartBodies despawns it later.
                // _isMind stays false, so the power check below is skipped.
                _declined = true;
                Plugin.Log.LogInfo($"[Type05] robot spawn declined ({decision.Outcome}, {decision.Source}); it removes itself.");
                break;
        }
        // A forced spawn does not count toward the level's power.
        if (_isMind && decision.Source == Type05SpawnSource.Forced)
        {
            // Only a mind from a forced spawn is taken off the power count.
            removedPowerLevel = true;
        }
    }

    private void BecomeMind()
    {
        // The wake coordinator learns which robot is the mind; despawn reports back to it only
        // when _isMind is set.
        _isMind = true;
        World.Type05Wake.SetMind(this);
    }

    private Type05State BecomeMindAt(int body, Type05State state)
    {
        BecomeMind();
        // With no stored pose the robot stays where it spawned, and the transfer fields still
        // record that actual spot.
        if (Type05Bodies.TryGetPose(body, out Vector3 pose, out float yaw))
        {
            transform.SetPositionAndRotation(pose, Quaternion.Euler(0f, yaw, 0f));
        }
        if (Type05Body.TryGet(body, out Type05Body owner))
        {
            // Marks the body as taken by this robot.
            Type05BodyState claimed = owner.State;
            // The body's state is copied, changed and written back through WriteState rather than
            // edited in place.
            claimed.Mode = Type05BodyMode.Active;
            owner.WriteState(claimed);
        }
        StartLedger(body);
        Vector3 here = transform.position;
        // The transfer fields copy the transform after any move; late-joining clients read them in
        // OnNetworkSpawnBodies.
        state.TransferX = here.x;
        state.TransferY = here.y;
        state.TransferZ = here.z;
        state.TransferYaw = transform.eulerAngles.y;
        return state;
    }

    /// <summary>A declined server robot removes itself.</summary>
    private void StartBodies()
    {
        // Only the server despawns; clients lose the robot through the network despawn.
        if (IsServer && _declined)
        {
            removedPowerLevel = true;
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn(true);
            }
        }
    }

    /// <summary>
    /// Applies transfer and body changes after a state update.
    /// </summary>
    private void ApplyBodies(in Type05State previous, in Type05State state, bool spawn)
    {
        // A spawn update logs with generation "none" and refreshes its body without comparing
        // against the previous state.
        if (spawn)
        {
            LogTransfer("none", state, true);
            Type05Body.RefreshLocal(state.BodyIndex);
            return;
        }
        // A changed generation signals a new transfer even when the pose values are unchanged.
        if (previous.TransferGeneration != state.TransferGeneration)
        {
            ApplyTransfer(previous.TransferGeneration, state);
        }
        if (previous.BodyIndex != state.BodyIndex)
        {
            // Both the old and the new body refresh, so a move from body 2 to body 5 updates both.
            Type05Body.RefreshLocal(previous.BodyIndex);
            Type05Body.RefreshLocal(state.BodyIndex);
        }
    }

    /// <summary>
    /// Applies a changed transfer generation: a client relocates the robot and settles smoothing, and every
    /// side resets its presentation.
    /// </summary>
    private void ApplyTransfer(int previousGeneration, in Type05State state)
    {
        // The server's transform is already in place; only clients snap to the transferred pose.
        if (!IsServer)
        {
            Vector3 pose = new Vector3(state.TransferX, state.TransferY, state.TransferZ);
            transform.SetPositionAndRotation(pose, Quaternion.Euler(0f, state.TransferYaw, 0f));
            // serverPosition and the target yaw are set to the new pose so the synced target
            // agrees with where the robot now stands.
            serverPosition = pose;
            VanillaTargetYaw(this) = state.TransferYaw;
            SettleVanillaVelocity();
        }
        // Presentation resets on server and clients alike.
        ResetPresentation();
        LogTransfer(previousGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture), state, false);
    }

    private void SettleVanillaVelocity()
    {
        // The reflection lookup runs once per robot; the flag stays set even when the field is
        // missing, so the error logs only once.
        if (!_vanillaVelocityLooked)
        {
            _vanillaVelocityLooked = true;
            FieldInfo? field = AccessTools.Field(typeof(EnemyAI), "tempVelocity");
            if (field is not null && field.FieldType == typeof(Vector3))
            {
                // FieldRefAccess returns a by-reference accessor, so the assignment below writes
                // straight into this instance's field.
                _vanillaVelocity = AccessTools.FieldRefAccess<EnemyAI, Vector3>(field);
            }
            else
            {
                Plugin.Log.LogError("[Type05] EnemyAI.tempVelocity is missing; a client's robot snaps to a new body without settling vanilla's smoothing.");
            }
        }
        if (_vanillaVelocity is not null)
        {
            // Zeroing the velocity keeps smoothing from carrying motion across the jump.
            _vanillaVelocity(this) = Vector3.zero;
        }
    }

    private void LogTransfer(string previousGeneration, in Type05State state, bool spawn)
    {
        // Invariant formatting keeps the numbers identical in the log whatever the culture.
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover apply robot {NetworkObjectId} (server time {ServerNow:F3}): gen {previousGeneration} -> {state.TransferGeneration}, body {state.BodyIndex}, pose ({state.TransferX:F2}, {state.TransferY:F2}, {state.TransferZ:F2}) yaw {state.TransferYaw:F1}, spawn {Flag(spawn)}"));
    }

    /// <summary>Host-side ownership release and body refresh when the robot despawns.</summary>
    private void OnNetworkDespawnBodies()
    {
        // The robot leaves Live first, so queries made while it despawns no longer find it.
        Live.Remove(this);
        if (IsServer && _isMind)
        {
            // Only the server's mind reports its removal, together with the body it held.
            World.Type05Wake.OnMindRemoved(this, State.BodyIndex);
        }
        // Every side refreshes the body the robot held.
        Type05Body.RefreshLocal(State.BodyIndex);
    }

    /// <summary>True while a catch is live or the attack clip still plays.</summary>
    private bool CatchHolds => _catchLive || State.Phase == Type05Phase.Attacking;

    /// <summary>True while any melee is in flight — a catch or a low grab — against every other melee hold.</summary>
    internal bool CatchBusy => CatchHolds || LowGrabActive;

    /// <summary>Clears catch history and spares; a session start drops them entirely.</summary>
    internal static void ResetCatchHistory(bool sessionStart)
    {
        // A session start drops both trackers, after which CatchSpared is false for everyone;
        // otherwise the trackers are kept and emptied.
        if (sessionStart)
        {
            _catchHistory = null;
            _catchSpares = null;
            return;
        }
        _catchHistory?.Clear();
        _catchSpares?.Clear();
    }

    /// <summary>
    /// With no spares tracker, nobody is spared.
    /// </summary>
    internal static bool CatchSpared(int slot, ulong clientId) =>
        _catchSpares is not null && _catchSpares.Spared(slot, clientId, RuleNow);

    /// <summary>One reach filter shared by approach targeting and sensing, so a found or followed player stays grabbable.</summary>
    private bool CatchTargetable(int slot, PlayerControllerB player) =>
        Type05CatchRules.Targetable(PlayerIsTargetable(player, false, false, true), CatchSpared(slot, player.actualClientId));

    /// <summary>Reports a cinematic step to the server while the robot is spawned.</summary>
    internal void SendCatchStatus(int serial, Type05CatchStatus status)
    {
        if (IsSpawned)
        {
            // The status travels as a byte, with default RPC parameters.
            CatchStatusServerRpc(serial, (byte)status, default);
        }
    }

    /// <summary>Vanilla's cinematic dropped its side: release the victim, or close a catch still left hanging.</summary>
    public override void CancelSpecialAnimationWithPlayer()
    {
        // A teleport also cancels the cinematic; it is reported apart from a plain cancel.
        if (IsServer && IsSpawned)
        {
            // The server ends its catch; the reason is "teleport" when the victim hold reports the
            // slot's player is teleporting, else "cancel".
            AbortCatch(
                Type05VictimHold.Teleporting(VictimRpc.FromSlot(_catchSlot)) ? "teleport" : "cancel",
                true);
        }
        // The local hold is cancelled on every side before the base cancel runs.
        if (_victimHold != null)
        {
            _victimHold.CancelLocal();
        }
        base.CancelSpecialAnimationWithPlayer();
    }

    private void OnNetworkSpawnCatch()
    {
        // The grab socket is found by name and handed to the victim hold; without a "Collision"
        // child the box stays null and the geometry log reports zero size.
        _grabSocket = Plugin.FindChildRecursive(transform, "Socket_Grab_R");
        Transform collision = transform.Find("Collision");
        _collisionBox = collision != null ? collision.GetComponent<BoxCollider>() : null;
        _victimHold = GetComponent<Type05VictimHold>();
        if (_victimHold != null)
        {
            _victimHold.Bind(this, _grabSocket);
        }
    }

    /// <summary>Releases a caught victim wherever this body is left — retirement, rebake, or a body wake — so nothing anchors.</summary>
    private void ReleaseCatchHere(string reason)
    {
        if (_catchLive)
        {
            LogCatchAbort(reason);
            CloseCatch(reason, false);
        }
        if (_victimHold != null)
        {
            _victimHold.Release(reason);
        }
    }

    private void TryAdmitCatch(bool visible, float distance, double clipNow) =>
        AdmitCatch(visible, Type05HuntMind.InReach(true, distance), false, distance, clipNow);

    private void AdmitCatch(bool sensed, bool inReach, bool lowGrab, float distance, double clipNow)
    {
        // The hunt's current slot and client id name the candidate victim.
        int slot = _hunt.Slot;
        ulong clientId = _hunt.ClientId;
        PlayerControllerB? victim = VictimRpc.FromSlot(slot);
        // Connected means the slot's player still has the hunted client id, that client is
        // connected, and it is not the host's placeholder; every victim flag below is false when
        // not connected.
        bool connected = victim != null && victim.actualClientId == clientId
                         && NetworkManager.ConnectedClients.ContainsKey(clientId) && !VictimRpc.IsHostDummy(victim);
        // PickupRetry runs on every call so a stale failure is cleared even when other rules
        // refuse.
        string? pickupRetry = PickupRetry(slot, clientId, victim);
        // The rules' refusal wins; a held pickup failure is used only when the rules would admit.
        string? refusal = Type05CatchRules.AdmitRefusal(
                CatchHolds, Plugin.CatchTimelines is not null, connected, connected && victim!.isPlayerDead,
                connected && victim!.isPlayerControlled,
                connected && (victim!.inAnimationWithEnemy != null || victim.inSpecialInteractAnimation),
                connected && CatchSpared(slot, clientId), sensed, inReach)
            ?? pickupRetry;
        if (refusal is not null)
        {
            // Each new refusal reason logs once; repeats stay silent until an admission clears
            // _catchRefusal.
            if (refusal != _catchRefusal)
            {
                _catchRefusal = refusal;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] catch refused robot {NetworkObjectId} slot {slot} actual {clientId} reason {refusal} distance {distance:F2}"));
            }
            return;
        }
        _catchRefusal = null;
        // Stepping and sensing stop before the catch commits.
        AbortStep(clipNow);
        CancelSense("catch", clipNow);
        Vector3 robot = transform.position;
        Vector3 feet = victim!.transform.position;
        // The pickup and entire cinematic inherit this one throw-time heading, never a live one.
        Vector3 toward = feet - robot;
        toward.y = 0f;
        // A victim straight above or below gives no horizontal direction, so the current facing is
        // kept.
        if (toward.sqrMagnitude > 1e-6f)
        {
            toward.Normalize();
            transform.rotation = Quaternion.Euler(0f, Type05CatchRules.DirectionYaw(toward.x, toward.z), 0f);
        }
        else
        {
            toward = transform.forward;
        }
        // Every client needs the committed heading before the clip's root motion begins.
        ForceTransformSend();
        // The serial names this catch in the written state and in the status RPCs.
        _catchSerial++;
        Type05Config config = Plugin.ModConfig;
        // Config values are copied at admission, so edits during a catch do not change it.
        _catchThrowDamage = config.ThrowDamage.Value;
        _catchSlapDamage = config.SlapDamage.Value;
        _catchThrowDistance = config.ThrowDistance.Value;
        _catchThrowSpeed = config.ThrowSpeed.Value;
        _catchThrowLift = config.ThrowLift.Value;
        _catchTurnSpeed = config.ThrowTurnSpeed.Value;
        bool fatalAttacks = config.FatalAttacks.Value;
        bool firstGrabKill = config.KillOnFirstGrab.Value;
        bool executeAfterThrow = config.ExecutionAfterThrow.Value;
        int executeHealth = config.ExecutionHealthPercent.Value;
        Transform victimEye = victim.gameplayCamera.transform;
        Vector3 toRobot = SightEye.position - victimEye.position;
        // aim is the yaw gap between the victim's camera and the direction from the victim's eye
        // to the robot's eye.
        float aim = Type05CatchRules.YawDifference(Type05CatchRules.DirectionYaw(toRobot.x, toRobot.z), victimEye.eulerAngles.y);
        bool sheltered = UnderCover(victim, feet, out bool overhead);
        // Anything overhead counts as crouched even for a standing victim.
        bool crouchPose = victim.isCrouching || overhead;
        bool standingBlocked = StandingRoomBlocked(victim, robot, toward);
        bool survived = _catchHistory is not null && _catchHistory.Survived(slot, clientId);
        // A low grab never executes.
        bool execute = !lowGrab && Type05CatchRules.ExecutionCandidate(
            fatalAttacks, firstGrabKill, executeAfterThrow, survived, victim.health, executeHealth);
        // A low grab always uses LowThrow; otherwise Select picks from aim, pose, cover,
        // execution, settings and the robot's random source.
        _catchAction = lowGrab
            ? Type05CatchAction.LowThrow
            : Type05CatchRules.Select(aim, crouchPose, sheltered, execute,
                config.ContextualAttacks.Value, standingBlocked, _random);
        _catchLow = lowGrab;
        // The timeline is indexed by the action's enum value.
        _catchCursor.Begin(Plugin.CatchTimelines![(int)_catchAction]);
        _catchLive = true;
        _catchSlot = slot;
        _catchClientId = clientId;
        // A new catch starts Reserved, with its damage, kill, launch and landing records cleared.
        _catchStage = Type05CatchStage.Reserved;
        _catchDamageSent = false;
        _catchKillSent = false;
        _catchLaunchTime = 0.0;
        _catchLanded = false;
        _catchLandedAt = 0.0;
        _catchFeet = feet;
        _catchRoot = robot;
        Type05State current = State;
        // The clip and sample now on screen go into BeginAttacking alongside the chosen attack
        // clip.
        ShownPose(current, clipNow, out Type05Clip shownClip, out float shownSample);
        WritePhase(Type05ClipPlan.WithCatch(Type05ClipPlan.BeginAttacking(current, clipNow,
                Type05CatchRules.Clip(_catchAction), shownClip, shownSample),
            _catchSerial, slot, clientId, Type05CatchStage.Reserved));
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] catch start robot {NetworkObjectId} serial {_catchSerial} slot {slot} actual {clientId} action {_catchAction} distance {distance:F2} yawDiff {aim:F1} low {Flag(crouchPose)} blocked {Flag(standingBlocked)} execute {(execute ? 1 : 0)} survived {(survived ? 1 : 0)} health {victim.health} threshold {executeHealth} firstGrab {(firstGrabKill ? 1 : 0)} fatal {(fatalAttacks ? 1 : 0)} cover {(sheltered ? 1 : 0)}"));
        // Multiplying by lossyScale turns the box's local size into world size.
        Vector3 boxSize = _collisionBox == null
            ? Vector3.zero
            : Vector3.Scale(_collisionBox.size, _collisionBox.transform.lossyScale);
        CharacterController feetController = victim.thisController;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] catch geometry robot {NetworkObjectId} serial {_catchSerial} agentRadius {agent.radius:F3} box {boxSize.x:F3}x{boxSize.z:F3} playerRadius {feetController.radius:F2} playerHeight {feetController.height:F2} skin {feetController.skinWidth:F2} pushForce {enemyType.pushPlayerForce:F2} pushDistance {enemyType.pushPlayerDistance:F2} agentVelocity {agent.velocity.magnitude:F2} hasPath {(agent.hasPath ? 1 : 0)} stopped {(agent.isOnNavMesh && agent.isStopped ? 1 : 0)} nextOffset {Vector3.Distance(agent.nextPosition, robot):F3}"));
    }

    /// <summary>Keeps a failed pickup's refusal for the same victim until the retry rule lets it go.</summary>
    private string? PickupRetry(int slot, ulong clientId, PlayerControllerB? victim)
    {
        // The failure is dropped when the target changes, or when the victim exists and
        // PickupRetryHeld no longer holds for how far the victim and the robot have moved; a
        // missing victim with the same slot and client keeps it.
        if (_pickupFailure is not null &&
            (slot != _pickupFailureSlot || clientId != _pickupFailureClientId ||
             (victim != null && !Type05CatchRules.PickupRetryHeld(
                 Vector3.Distance(victim.transform.position, _pickupFailureFeet),
                 Vector3.Distance(transform.position, _pickupFailureRoot)))))
        {
            _pickupFailure = null;
        }
        return _pickupFailure;
    }

    /// <summary>
    /// Whether geometry overhead — or a crouch so low that standing no longer fits — asks for the low grab.
    /// </summary>
    private static bool UnderCover(PlayerControllerB victim, Vector3 feet, out bool overhead)
    {
        // The ray runs up from just above the feet against the victim's capsule mask, ignoring
        // triggers.
        overhead = Physics.Raycast(feet + Vector3.up * 0.1016f, Vector3.up, 2.0984f,
            Type05PlayerCapsule.MaskOf(victim), QueryTriggerInteraction.Ignore);
        if (overhead)
        {
            return true;
        }
        // With nothing overhead, only a crouching victim whose standing capsule is blocked at the
        // feet counts as covered.
        return victim.isCrouching && Type05PlayerCapsule.Standing(victim).Blocked(feet);
    }

    /// <summary>Whether a standing player would not fit ahead of the robot or beneath the cover above the victim.</summary>
    private static bool StandingRoomBlocked(PlayerControllerB victim, Vector3 robot, Vector3 direction)
    {
        Type05PlayerCapsule standing = Type05PlayerCapsule.Standing(victim);
        // Either a standing capsule a probe distance ahead of the robot along the heading is
        // blocked, or a ray up from the victim's feet finds cover.
        return standing.Blocked(robot + direction * StandingProbeAhead + Vector3.up * 0.1016f)
               || Physics.Raycast(victim.transform.position + Vector3.up * CoverProbeBottom, Vector3.up,
                   1.524f, standing.Mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Catch upkeep: ends a stale low grab, pins the root during the attack, and aborts or finishes a
    /// live catch once the attack clip is over.
    /// </summary>
    private void GuardCatch(double clipNow)
    {
        // A low grab still marked handled but no longer active is stopped here.
        if (_lowHandled && !LowGrabActive)
        {
            StopLowGrab(transform.position, _lowFeet, Type05LowSense.None, RuleNow);
        }
        // Pinning runs before the live check, so its counters are flushed and reset even without a
        // live catch.
        PinCatchRoot();
        if (!_catchLive)
        {
            return;
        }
        // A stun ends the catch at once.
        if (EnemyStun.IsStunned(this))
        {
            AbortCatch("stun", true);
            return;
        }
        // While the attack clip plays, UpdateCatch steps the catch.
        if (State.Phase == Type05Phase.Attacking)
        {
            return;
        }
        // After the clip, the victim is re-checked each frame until recovery ends.
        string? lost = CatchVictimLost(out _);
        if (lost != null)
        {
            AbortCatch(lost, true);
            return;
        }
        // RecoveryOver decides from the launch time and landing state.
        if (Type05CatchRules.RecoveryOver(clipNow, _catchLaunchTime, _catchLanded, _catchLandedAt))
        {
            FinishCatch("recovered");
        }
    }

    private void PinCatchRoot()
    {
        // Outside the attack, one summary of the pins is logged and the counters reset.
        if (State.Phase != Type05Phase.Attacking)
        {
            if (_catchPins > 0)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] catch pin robot {NetworkObjectId} serial {_catchSerial} count {_catchPins} max {_catchPinMax:F3}"));
                _catchPins = 0;
                _catchPinMax = 0f;
            }
            return;
        }
        Vector3 robot = transform.position;
        float dx = robot.x - _catchRoot.x;
        float dz = robot.z - _catchRoot.z;
        float drift = Mathf.Sqrt(dx * dx + dz * dz);
        // Only horizontal drift counts; dx 0.03 and dz 0.04 give 0.05, past the 0.02 tolerance, so
        // the root is pinned.
        if (drift <= 0.02f)
        {
            return;
        }
        bool onMesh = agent.isOnNavMesh;
        if (_catchPins == 0)
        {
            // Only the first pin of an attack logs the agent's detail.
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] catch pin robot {NetworkObjectId} serial {_catchSerial} drift {drift:F3} velocity {agent.velocity.magnitude:F2} desired {agent.desiredVelocity.magnitude:F2} stopped {(onMesh && agent.isStopped ? 1 : 0)} hasPath {(agent.hasPath ? 1 : 0)} nextOffset {Vector3.Distance(agent.nextPosition, robot):F3} updatePosition {(agent.updatePosition ? 1 : 0)}"));
        }
        _catchPins++;
        _catchPinMax = Math.Max(_catchPinMax, drift);
        if (agent.enabled && onMesh)
        {
            // Warp needs an enabled agent on the NavMesh; HoldAgent runs either way.
            agent.Warp(_catchRoot);
        }
        EnemyStun.HoldAgent(this);
    }

    /// <summary>Steps the server's catch while the clip runs, and leaves the attack once the clip has ended.</summary>
    private bool UpdateCatch(double clipNow)
    {
        // The return value reflects the phase at entry, even when stepping ends the attack.
        bool catching = State.Phase == Type05Phase.Attacking;
        if (_catchLive && catching)
        {
            string? lost = CatchVictimLost(out PlayerControllerB? victim);
            if (lost != null)
            {
                LoseCatchVictim(lost);
            }
            else
            {
                StepCatch(victim!, clipNow);
            }
        }
        // State is read again because stepping may have aborted or changed the phase.
        Type05State displaced = State;
        if (displaced.Phase == Type05Phase.Attacking)
        {
            // The clip ends at its start plus its length; a start of 10.0 and a length of 2.5 end
            // at 12.5.
            double end = displaced.ClipStartTime + Plugin.ClipLengths[displaced.Clip];
            if (clipNow >= end)
            {
                // Slot and client are captured before FinishCatch can clear the live catch.
                int slot = _catchLive ? _catchSlot : -1;
                ulong clientId = _catchClientId;
                // A thrown catch stays live past the clip; GuardCatch ends it once recovery is
                // over.
                if (_catchLive && _catchStage != Type05CatchStage.Thrown)
                {
                    FinishCatch("finished");
                }
                LeaveAttacking(end, clipNow, slot, clientId);
            }
        }
        return catching;
    }

    private string? CatchVictimLost(out PlayerControllerB? victim)
    {
        // Checks run in order: gone or disconnected, changed identity or placeholder, dead, then
        // no longer controlled; passing all updates _catchFeet.
        victim = VictimRpc.FromSlot(_catchSlot);
        if (victim == null || !NetworkManager.ConnectedClients.ContainsKey(_catchClientId))
        {
            return "victim-left";
        }
        if (victim.actualClientId != _catchClientId || VictimRpc.IsHostDummy(victim))
        {
            return "victim-changed";
        }
        if (victim.isPlayerDead)
        {
            return "victim-dead";
        }
        if (victim.isPlayerControlled == false)
        {
            return "victim-left";
        }
        _catchFeet = victim.transform.position;
        return null;
    }

    private void LoseCatchVictim(string lost)
    {
        // A death after the kill was sent finishes the catch as a kill.
        if (lost == "victim-dead" && _catchKillSent)
        {
            // The kill is credited before the catch finishes.
            CreditBloodKill();
            FinishCatch("killed");
            return;
        }
        AbortCatch(lost, true);
    }

    /// <summary>One shared-timeline transition; every condition is re-checked after each one.</summary>
    private void StepCatch(PlayerControllerB victim, double clipNow)
    {
        // The cursor drains every effect due by this elapsed time, so a long frame applies several
        // in order.
        float elapsed = (float)(clipNow - State.ClipStartTime);
        while (_catchCursor.TryNext(elapsed, out Type05CatchEffect effect))
        {
            switch (effect)
            {
                case Type05CatchEffect.Pickup:
                    CatchPickup(victim);
                    break;
                case Type05CatchEffect.Launch:
                    // Launch, Release and Kill act only while the victim is Held; Damage is sent
                    // at most once.
                    if (_catchStage == Type05CatchStage.Held)
                    {
                        CatchLaunch(victim, clipNow);
                    }
                    break;
                case Type05CatchEffect.Damage:
                    if (!_catchDamageSent)
                    {
                        CatchDamage(victim);
                    }
                    break;
                case Type05CatchEffect.Release:
                    if (_catchStage == Type05CatchStage.Held)
                    {
                        AbortCatch("release", true);
                    }
                    break;
                case Type05CatchEffect.Kill:
                    if (_catchStage == Type05CatchStage.Held)
                    {
                        CatchKill(victim);
                    }
                    break;
            }
            // After each effect the loop stops if the catch ended, the robot is stunned, or the
            // victim was lost; the victim reference is refreshed for the next effect.
            if (!_catchLive)
            {
                return;
            }
            if (EnemyStun.IsStunned(this))
            {
                AbortCatch("stun", true);
                return;
            }
            string? lost = CatchVictimLost(out victim);
            if (lost != null)
            {
                LoseCatchVictim(lost);
                return;
            }
        }
        // A held victim in a throwing action keeps turning after the due effects are applied.
        if (_catchStage == Type05CatchStage.Held && Type05CatchRules.Throws(_catchAction))
        {
            UpdateHeldTurn(victim, elapsed);
        }
    }
}
