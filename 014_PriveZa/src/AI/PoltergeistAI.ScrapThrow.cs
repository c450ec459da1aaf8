/*
 * Runs the server side of a scrap throw, and also holds two ghost-planning helpers that choose a
 * movement pattern and reserve a return wall. TryBeginScrapThrow checks a policy gate, a search
 * schedule and a nearest-reachable-item search, then BeginScrapThrowApproach walks her to the
 * item. TickScrapThrowAi and TickScrapThrowServer move the throw through the Approach, Holding and
 * Flight stages. Each stage change is published through the networked _scrapThrow value: phase 1
 * at pickup, phase 2 at launch, then phase 3 at landing, or phase 0 or 3 on abort.
 * ClearScrapThrowServer resets the shared fields and releases the item reservation in the static
 * ScrapThrowReservedItems set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Picks one ghost pattern from the bitmask of available patterns and returns its plan from
        /// _ghostOptions. A forced pattern bypasses the weighted roll. Otherwise the mask is
        /// narrowed by preferences, one random value is rolled, and the full mask is retried with
        /// that same value if the narrowed mask yields nothing. Returns true only when a real
        /// pattern was chosen.
        /// </summary>
        bool SelectGhostChoice(int available, out GhostPlan plan)
        {
            // With tactics off, every bit except Breach and Traverse is cleared, so only those two
            // patterns can survive into the roll.
            if (!Cfg.TacticsEnabled.Value) available &= GhostCombatPolicy.Bit(GhostPattern.Breach) | GhostCombatPolicy.Bit(GhostPattern.Traverse);
            var offered = available; GhostPattern selected;
            // A forced pattern is taken only if its bit is still available; otherwise the result
            // is None and no weighted fallback is tried.
            if (_ghostForcedPattern != GhostPattern.None) { selected = (available & GhostCombatPolicy.Bit(_ghostForcedPattern)) != 0 ? _ghostForcedPattern : GhostPattern.None; }
            else
            {
                offered = PreferGhostRevealChoices(offered);
                // Within the 2-second window after the last recorded obstacle, the offer is
                // narrowed further to obstacle routes.
                if (GhostCombatPolicy.ObstacleRecent(Time.time, _ghostObstacleAt, 2f)) offered = GhostCombatPolicy.PreferObstacleRoutes(offered);
                // The roll is drawn once, so the retry on the full mask below uses the same random
                // value as the narrowed attempt.
                var roll = UnityEngine.Random.value;
                GhostPattern Roll(int mask) => GhostCombatPolicy.Choose(mask, _ghostLastPattern, roll, Cfg.WallPassWeight.Value, Cfg.PursuitBreachWeight.Value, Cfg.WallLurkWeight.Value, Cfg.GhostTraversalWeight.Value, Cfg.GhostFloorWeight.Value);
                // The retry happens only when narrowing actually removed bits; if offered already
                // equals available, a second roll would give the same None.
                selected = Roll(offered); if (selected == GhostPattern.None && offered != available) { offered = available; selected = Roll(offered); }
            }
            // The plan is read even when the result is None, so _ghostOptions must have a slot at
            // None's index.
            plan = _ghostOptions[(byte)selected];
            // Diagnostic text recording the surface and entry counts, both masks and the
            // per-choice reasons; it does not affect the result.
            _ghostPlanReason = $"surfaces={_ghostSurfaces.Count}, entries={_ghostEntryOptions.Count}, available={available}, offered={offered}; choices=" + string.Join("|", _ghostChoiceReasons);
            return selected != GhostPattern.None;
        }

        void CancelGhostPlanning() => EndGhostNavigation();

        /// <summary>
        /// Searches _ghostSurfaces in order for a wall to return through after a pass. It skips the
        /// departure wall itself and any wall closer than 3 m to the departure point. The first
        /// candidate whose exit is safe and continues toward the target is stored in pass, and only
        /// then is pass changed.
        /// </summary>
        bool TryReservePassReturn(ref GhostPlan pass)
        {
            foreach (var wall in _ghostSurfaces)
            {
                if (SameGhostWall(wall.Point, wall.Normal, pass.Departure.Point, pass.Departure.Normal) || Vector3.Distance(wall.Point, pass.Departure.Point) < 3f)
                    continue;
                // The candidate is built from the wall, then its entry is overwritten with the
                // pass's departure point, normal and landing, so the return starts where the pass
                // leaves.
                var option = GhostWallPlan(wall); option.Entry = pass.Departure.Point; option.EntryNormal = pass.Departure.Normal; option.Approach = pass.Departure.Landing;
                if (WallExitSafe(option) && GhostExitHasContinuation(option.Landing, GhostTargetPosition))
                {
                    pass.ReturnWall = option;
                    pass.HasReturn = true;
                    return true;
                }
            }
            return false;
        }

        // --- Scrap throw ---

        NavMeshPath ScrapThrowPath => _scrapThrowPath ?? (_scrapThrowPath = new NavMeshPath());

        /// <summary>
        /// Server network time in seconds, which every throw deadline and cooldown is measured
        /// against; it falls back to 0 when no NetworkManager exists.
        /// </summary>
        double ScrapThrowNow()
        {
            return NetworkManager != null ? NetworkManager.ServerTime.Time : 0.0;
        }

        /// <summary>
        /// Converts a Unity vector to the ThrowVec type used by PassengerThrowPolicy; ToUnity below
        /// converts back.
        /// </summary>
        static ThrowVec ToThrow(Vector3 v) => new ThrowVec(v.x, v.y, v.z);

        static Vector3 ToUnity(ThrowVec v) => new Vector3(v.X, v.Y, v.Z);

        static void LogThrow(string message)
        {
            Plugin.Log?.LogInfo("[PassengerThrow] " + message);
        }

        /// <summary>
        /// Written only when the mod config is loaded and DebugLogs is on, unlike LogThrow, which
        /// always writes.
        /// </summary>
        static void LogThrowDebug(string message)
        {
            if (Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value)
                Plugin.Log?.LogInfo("[PassengerThrow] " + message);
        }

        /// <summary>
        /// Server-only start of a throw. The checks run in a fixed order: the policy gate first,
        /// then the search schedule, then the item search. Each refusal records a ScrapThrowMiss
        /// value so that ScrapThrowRefusal can explain it. Fallback staging is passed on to change
        /// the search radius and the approach timeout.
        /// </summary>
        bool TryBeginScrapThrow(BeatStaging staging)
        {
            if (!IsServer || Cfg == null) return false;
            var now = ScrapThrowNow();
            var fallback = staging == BeatStaging.Fallback;
            _scrapThrowMissFallback = fallback;
            var target = targetPlayer;
            // A target counts as live only if it is player-controlled and not dead; otherwise
            // distance stays 0 and every target-dependent gate input is false.
            var targetLive = target != null && target.isPlayerControlled && !target.isPlayerDead;
            var distance = targetLive ? Vector3.Distance(transform.position, target.transform.position) : 0f;
            var gate = PassengerThrowPolicy.Evaluate(new ScrapThrowGateInput
            {
                Enabled = Cfg.ScrapThrowEnabled.Value,
                Alive = !isEnemyDead,
                Revealed = _transit.Value.Mode == TransitMode.None && !_phaseActive && !_phaseApproaching,
                Possessing = currentBehaviourStateIndex == (int)State.Possessing || _possessedClientId.Value != NoPossessedPlayer,
                Stunned = _wasStunned || ObnoTec.Shared.EnemyStun.IsStunned(this),
                Busy = _ghostActive || _phaseApproaching || _phaseRoutine != null || _scrapThrowActive || _lungeActive,
                Now = now, ReadyAt = _scrapThrowReadyAt,
                HasTarget = targetLive, TargetInside = targetLive && ScrapThrowTargetEligible(target),
                TargetDistance = distance, MaxRange = Cfg.ScrapThrowRange.Value,
                HasLineOfSight = targetLive && HasLineOfSightTo(target)
            });
            // The specific gate result is kept in _scrapThrowMissGate for the refusal text.
            if (gate != ScrapThrowGate.Permitted) { _scrapThrowMiss = ScrapThrowMiss.Gate; _scrapThrowMissGate = gate; LogThrowDebug($"skip gate={gate} dist={distance:F1}"); return false; }
            if (!PassengerThrowPolicy.SearchAllowed(fallback, now, _scrapThrowSearchAt)) { _scrapThrowMiss = ScrapThrowMiss.SearchNotDue; return false; }
            // The next search time is pushed forward before searching, so a search that finds
            // nothing still waits for the next slot.
            _scrapThrowSearchAt = PassengerThrowPolicy.NextSearchAt(now);
            // On failure only the miss reason is set; no movement or reservation has happened yet.
            if (!FindScrapThrowItem(fallback, out var item, out var navPoint, out var path)) { _scrapThrowMiss = ScrapThrowMiss.NoItem; LogThrowDebug($"skip no-item dist={distance:F1}"); return false; }
            _scrapThrowMiss = ScrapThrowMiss.None; _scrapThrowPathMeters = path;
            BeginScrapThrowApproach(item, navPoint, target, now, fallback);
            LogThrow($"start item={item.name}#{item.NetworkObjectId} path={path:F1} target={target.playerClientId} dist={distance:F1}");
            return true;
        }

        /// <summary>
        /// Turns the last recorded miss into a readable reason; a miss of None or any other value
        /// reads as "not tried".
        /// </summary>
        string ScrapThrowRefusal()
        {
            if (_scrapThrowMiss == ScrapThrowMiss.Gate) return "throw gate " + _scrapThrowMissGate;
            if (_scrapThrowMiss == ScrapThrowMiss.SearchNotDue) return "item search not due";
            return _scrapThrowMiss == ScrapThrowMiss.NoItem ? $"no reachable scrap within {PassengerThrowPolicy.ItemSearchRadius(_scrapThrowMissFallback):0} m" : "not tried";
        }

        string ScrapThrowItemName => _scrapThrowItem != null ? _scrapThrowItem.name : "none";

        /// <summary>
        /// A player is eligible only when they are controlled, alive and inside the factory, are
        /// not in an enemy animation, are not in ship safety, and are not held by a possession lock
        /// component.
        /// </summary>
        bool ScrapThrowTargetEligible(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory
                || player.inAnimationWithEnemy != null || TargetInShipSafety(player))
                return false;
            var possessionLock = player.GetComponent<PoltergeistPossessionLock>();
            return possessionLock == null || !possessionLock.Holds;
        }

        /// <summary>
        /// Valid only while the stored throw target is still her current targetPlayer, still
        /// eligible and at most 55 m away.
        /// </summary>
        bool ScrapThrowTargetStillValid()
        {
            var target = _scrapThrowTarget;
            return target != null && target == targetPlayer && ScrapThrowTargetEligible(target)
                   && Vector3.Distance(transform.position, target.transform.position) <= 55f;
        }

        /// <summary>
        /// Snapshot of the item state that PassengerThrowPolicy filters on. Path fields are left at
        /// their defaults here and filled in by FindScrapThrowItem.
        /// </summary>
        ScrapItemFacts ScrapThrowItemFacts(GrabbableObject item)
        {
            var id = item.NetworkObjectId;
            // The item this instance reserved itself does not count as Reserved, so her own
            // approach target keeps passing the filters.
            var ownReservation = _scrapThrowReserved && id == _scrapThrowItemId;
            var facts = default(ScrapItemFacts);
            facts.Active = item.gameObject.activeInHierarchy && item.IsSpawned;
            facts.IsScrap = item.itemProperties != null && item.itemProperties.isScrap;
            facts.GrabbableToEnemies = item.grabbableToEnemies;
            facts.Deactivated = item.deactivated;
            facts.ItemUsedUp = item.itemUsedUp;
            // Held counts as true if either the held flag or a holding player is set.
            facts.IsHeld = item.isHeld || item.playerHeldBy != null;
            facts.HeldByPlayerOnServer = item.heldByPlayerOnServer;
            facts.IsHeldByEnemy = item.isHeldByEnemy;
            facts.IsPocketed = item.isPocketed;
            facts.HasParentObject = item.parentObject != null;
            facts.InFactory = item.isInFactory;
            facts.InShipRoom = item.isInShipRoom;
            facts.InElevator = item.isInElevator;
            facts.Reserved = !ownReservation && ScrapThrowReservedItems.Contains(id);
            var apparatus = item as LungProp;
            // Only a LungProp can be a docked apparatus; any other item leaves the flag false.
            facts.DockedApparatus = apparatus is object && apparatus.isLungDocked;
            return facts;
        }

        /// <summary>
        /// Scans every GrabbableObject within the policy radius and keeps the one with the shortest
        /// complete-enough navmesh path. The out values are only meaningful when it returns true.
        /// </summary>
        bool FindScrapThrowItem(bool fallback, out GrabbableObject best, out Vector3 bestNavPoint, out float bestPath)
        {
            best = null; bestNavPoint = default; bestPath = float.MaxValue;
            // Only the agent's area mask is read, so the search also runs while she is concealed
            // with the agent suspended (the director's contact beat checks for an item there).
            if (agent == null) return false;
            var radius = PassengerThrowPolicy.ItemSearchRadius(fallback);
            var radiusSqr = radius * radius;
            var maxVertical = PuppetStopDistance;
            var ghost = transform.position;
            var hits = FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            for (var i = 0; i < hits.Length; i++)
            {
                var item = hits[i];
                if (item == null || !item.IsSpawned) continue;
                var p = item.transform.position;
                // Squared distances avoid a square root; for example, a radius of 20 gives a limit
                // of 400.
                if ((p - ghost).sqrMagnitude > radiusSqr) continue;
                var facts = ScrapThrowItemFacts(item);
                if (!PassengerThrowPolicy.ItemFiltersPass(in facts)) continue;
                // The item must have a navmesh point within 1.5 m in her area mask.
                if (!NavMesh.SamplePosition(p, out var hit, 1.5f, agent.areaMask)) continue;
                var delta = hit.position - p;
                // The navmesh point may differ from the item by at most 2 m in height; for
                // example, an item on a shelf 2.5 m above the floor mesh is skipped.
                if (Mathf.Abs(delta.y) > 2f) continue;
                delta.y = 0f;
                // The horizontal offset from item to navmesh point must be within
                // PuppetStopDistance, so that reaching the point also puts her within pickup
                // distance.
                if (delta.sqrMagnitude > maxVertical * maxVertical) continue;
                // The path is written into the one shared ScrapThrowPath buffer and read at once,
                // before the next item overwrites it.
                if (!NavMesh.CalculatePath(ghost, hit.position, agent.areaMask, ScrapThrowPath)) continue;
                facts.PathComplete = ScrapThrowPath.status == NavMeshPathStatus.PathComplete;
                facts.PathLength = ScrapThrowPathLength(ScrapThrowPath);
                if (!PassengerThrowPolicy.ItemEligible(in facts, fallback)) continue;
                // Strictly shorter paths win, so on a tie the item found first is kept.
                if (facts.PathLength >= bestPath) continue;
                best = item; bestNavPoint = hit.position; bestPath = facts.PathLength;
            }
            return best != null;
        }

        /// <summary>
        /// Sums the straight-line corner-to-corner distances; for example, corners at (0,0,0),
        /// (3,0,0) and (3,0,4) give 3 + 4 = 7 m.
        /// </summary>
        float ScrapThrowPathLength(NavMeshPath path)
        {
            var count = path.GetCornersNonAlloc(_scrapThrowCorners);
            // A full corner buffer may mean a truncated path, so it reports float.MaxValue, which
            // can never beat the initial best in FindScrapThrowItem.
            if (count >= _scrapThrowCorners.Length) return float.MaxValue;
            float length = 0f;
            for (var i = 1; i < count; i++) length += Vector3.Distance(_scrapThrowCorners[i - 1], _scrapThrowCorners[i]);
            return length;
        }

        /// <summary>
        /// Switches to the Approach stage and records the item, the target and the deadline.
        /// </summary>
        void BeginScrapThrowApproach(GrabbableObject item, Vector3 navPoint, PlayerControllerB target, double now, bool fallback)
        {
            _scrapThrowActive = true;
            _scrapThrowStage = ScrapThrowStage.Approach;
            _scrapThrowItem = item;
            _scrapThrowItemId = item.NetworkObjectId;
            // Add returns false if another instance already holds the id, so _scrapThrowReserved
            // stays false and ClearScrapThrowServer will not remove that other instance's
            // reservation.
            _scrapThrowReserved = ScrapThrowReservedItems.Add(_scrapThrowItemId);
            _scrapThrowNavPoint = navPoint;
            _scrapThrowApproachDeadline = now + PassengerThrowPolicy.ApproachTimeout(fallback);
            _scrapThrowTarget = target;
            _scrapThrowStepsDone = 0; _scrapThrowHitDone = false;
            // Ghost navigation and the facility search are stopped so that they do not fight the
            // MoveTo below for the agent.
            CancelGhostPlanning();
            StopFacilitySearch();
            ApplyAgentSpeed(Cfg.StalkSpeed.Value);
            MoveTo(navPoint);
        }

        /// <summary>
        /// Per-stage AI step. Approach moves toward the item, Holding keeps her still and samples
        /// the target's velocity, and Flight only keeps her still, because the flight itself is
        /// stepped in TickScrapThrowServer.
        /// </summary>
        void TickScrapThrowAi()
        {
            var now = ScrapThrowNow();
            switch (_scrapThrowStage)
            {
                case ScrapThrowStage.Approach: TickScrapThrowApproach(now); break;
                case ScrapThrowStage.Holding:
                    StopAgentPath();
                    if (!ScrapThrowTargetStillValid()) { AbortScrapThrow(ScrapThrowAbortReason.TargetLost); return; }
                    SampleScrapThrowTarget(now);
                    RefreshScrapThrowTargetMemory();
                    break;
                case ScrapThrowStage.Flight: StopAgentPath(); break;
            }
        }

        /// <summary>
        /// Each tick rechecks the item, the filters, the target and the deadline, in that order;
        /// any failure cancels with a reason. Otherwise it either starts the pickup or keeps
        /// re-issuing the move.
        /// </summary>
        void TickScrapThrowApproach(double now)
        {
            var item = _scrapThrowItem;
            if (item == null || !item.IsSpawned) { CancelScrapThrowApproach("item", now); return; }
            var selected = ScrapThrowItemFacts(item);
            if (!PassengerThrowPolicy.ItemFiltersPass(in selected)) { CancelScrapThrowApproach("item", now); return; }
            if (!ScrapThrowTargetStillValid()) { CancelScrapThrowApproach("target", now); return; }
            if (now > _scrapThrowApproachDeadline) { CancelScrapThrowApproach("timeout", now); return; }
            RefreshScrapThrowTargetMemory();
            var toItem = item.transform.position - transform.position;
            toItem.y = 0f;
            float stop = PuppetStopDistance;
            // Arrival is accepted either by horizontal distance to the item itself or by reaching
            // the sampled navmesh point.
            if (toItem.sqrMagnitude <= stop * stop || ArrivedAt(_scrapThrowNavPoint, LiftEntrySampleMeters))
            {
                // While HoldForFlightGround says to wait, she stands still and the pickup is
                // retried on a later tick.
                if (HoldForFlightGround(ref _scrapPickupAwaitingGround, "scrap pickup")) { StopAgentPath(); return; }
                BeginScrapThrowPickup(item, now);
                return;
            }
            ApplyAgentSpeed(Cfg.StalkSpeed.Value);
            MoveTo(_scrapThrowNavPoint);
        }

        void RefreshScrapThrowTargetMemory()
        {
            if (targetPlayer != null && targetPlayer == _scrapThrowTarget) GhostTargetKnown();
        }

        void CancelScrapThrowApproach(string reason, double now)
        {
            // The id is captured before ClearScrapThrowServer zeroes it, so the log can still name
            // it.
            var item = _scrapThrowItemId;
            ClearScrapThrowServer();
            // A failed approach uses its own policy delay instead of the normal throw cooldown.
            _scrapThrowReadyAt = PassengerThrowPolicy.ReadyAfterFailedApproach(now);
            StopAgentPath();
            LogThrow($"cancel reason={reason} item={item}");
        }

        /// <summary>
        /// Moves to Holding and publishes phase 1 with the pickup start time and position. The
        /// target sample is seeded here so that the first velocity measurement starts from pickup.
        /// </summary>
        void BeginScrapThrowPickup(GrabbableObject item, double now)
        {
            StopAgentPath();
            FaceGhostTarget();
            _scrapThrowStage = ScrapThrowStage.Holding;
            _scrapThrowTargetSample = _scrapThrowTarget.transform.position;
            _scrapThrowTargetSampleAt = now;
            _scrapThrowTargetVelocity = Vector3.zero;
            var from = item.transform.position;
            // Checked before publishing, so the flight gate state is current when clients receive
            // phase 1.
            CheckFlightGate("scrap pickup");
            PublishScrapThrow(new ScrapThrowNet
            {
                Phase = 1, Item = new NetworkObjectReference(item.NetworkObject),
                PickupFrom = from, PickupStarted = now, WhooshVariant = -1
            });
            LogThrow($"pickup item={item.name}#{_scrapThrowItemId} from={from:F2} target={_scrapThrowTarget.playerClientId}");
        }

        /// <summary>
        /// Estimates the target's horizontal velocity from position deltas. Samples closer together
        /// than 0.05 s are skipped to avoid noisy division. For example, 1 m over 0.1 s gives 10
        /// m/s, while 2 m over 0.1 s gives 20 m/s, which is clamped to 10.
        /// </summary>
        void SampleScrapThrowTarget(double now)
        {
            if (_scrapThrowTarget == null) return;
            var elapsed = now - _scrapThrowTargetSampleAt;
            if (elapsed < 0.05) return;
            var position = _scrapThrowTarget.transform.position;
            var velocity = (position - _scrapThrowTargetSample) / (float)elapsed;
            velocity.y = 0f;
            _scrapThrowTargetVelocity = Vector3.ClampMagnitude(velocity, 10f);
            _scrapThrowTargetSample = position;
            _scrapThrowTargetSampleAt = now;
        }

        /// <summary>Server: hold, release and the flight steps.</summary>
        void TickScrapThrowServer()
        {
            // The Approach stage is driven by TickScrapThrowAi; this server tick handles only the
            // hold and flight stages.
            if (!_scrapThrowActive || _scrapThrowStage == ScrapThrowStage.Approach) return;
            if (ScrapThrowItemLost()) { AbortScrapThrow(ScrapThrowAbortReason.ItemLost); return; }
            var now = ScrapThrowNow();
            if (_scrapThrowStage == ScrapThrowStage.Holding)
            {
                // Release comes 0.65 s after the pickup started, for example at 10.65 if the
                // pickup began at 10.0.
                var releaseTime = _scrapThrow.Value.PickupStarted + 0.4f + 0.25;
                if (now >= releaseTime) LaunchScrapThrow(now);
                return;
            }
            TickScrapThrowFlightServer(now);
        }

        /// <summary>
        /// The item counts as lost when it is despawned, held by a player, or no longer parented to
        /// _scrapCarrier.
        /// </summary>
        bool ScrapThrowItemLost()
        {
            var item = _scrapThrowItem;
            return item == null || !item.IsSpawned || item.isHeld || item.heldByPlayerOnServer
                   || _scrapCarrier == null || item.parentObject != _scrapCarrier.transform;
        }

        /// <summary>
        /// Server only. Builds the parabola from the release point to a
        /// led aim point and publishes phase 2.
        /// </summary>
        void LaunchScrapThrow(double now)
        {
            if (!ScrapThrowTargetStillValid()) { AbortScrapThrow(ScrapThrowAbortReason.TargetLost); return; }
            FaceGhostTarget();
            SampleScrapThrowTarget(now);
            var target = _scrapThrowTarget;
            // The aim point is raised by ScrapThrowAimHeight above the target's feet.
            var computedAimPoint = target.transform.position + Vector3.up * ScrapThrowAimHeight;
            // A point straight above her origin at release height; the raycast from here to the
            // true release offset checks whether the hand position has gone through a wall.
            var releasePoint = transform.TransformPoint(new Vector3(0f, ScrapThrowReleaseLocal.y, 0f));
            var release = transform.TransformPoint(ScrapThrowReleaseLocal);
            // Never release on the far side of a wall.
            if (ScrapThrowSegmentHit(releasePoint, release, null, out var blocked))
                release = Vector3.MoveTowards(blocked.point, releasePoint, 0.15f);
            // Flight time is found in two passes: first from the unled distance, then again for
            // the led point. The lead horizon adds 0.3 s, matching the launch delay set in
            // LaunchTime below.
            var time = PassengerThrowPolicy.FlightSeconds(HorizontalDistance(release, computedAimPoint));
            var aimPoint = ToUnity(PassengerThrowPolicy.LeadPoint(ToThrow(computedAimPoint), ToThrow(_scrapThrowTargetVelocity), 0.3f + time));
            time = PassengerThrowPolicy.FlightSeconds(HorizontalDistance(release, aimPoint));
            var velocity = ToUnity(PassengerThrowPolicy.LaunchVelocity(ToThrow(release), ToThrow(aimPoint), Physics.gravity.y, time));
            var net = _scrapThrow.Value;
            net.Phase = 2;
            net.Origin = release;
            net.Velocity = velocity;
            net.LaunchTime = now + 0.3f;
            net.EndPoint = default;
            net.ShimmerUntil = 0;
            // Picks a whoosh sound slot; a negative slot leaves _lastWhooshSlot unchanged and is
            // still sent as the variant.
            var slot = PassengerThrowPolicy.NextWhooshSlot(ThrowWhooshPresentMask(), _lastWhooshSlot, UnityEngine.Random.value);
            if (slot >= 0) _lastWhooshSlot = slot;
            net.WhooshVariant = (sbyte)slot;
            _scrapThrowStage = ScrapThrowStage.Flight;
            // The step and hit counters restart so that flight stepping begins at step 0.
            _scrapThrowStepsDone = 0; _scrapThrowHitDone = false;
            PublishScrapThrow(net);
            PlayAttackAnimationClientRpc(0);
            LogThrow($"launch origin={release:F2} velocity={velocity:F2} flight={time:F2}s aim={aimPoint:F2} target={target.playerClientId}");
        }

        static float HorizontalDistance(Vector3 a, Vector3 b) { var d = b - a; d.y = 0f; return d.magnitude; }

        /// <summary>
        /// Fixed steps from the launch time — capped per frame. Hits win.
        /// </summary>
        void TickScrapThrowFlightServer(double now)
        {
            // Replays the arc in fixed steps measured from LaunchTime. No steps run before the
            // launch delay, and each frame runs at most ScrapThrowMaxStepsPerFrame steps, so a
            // lagging server catches up over several frames.
            var net = _scrapThrow.Value;
            if (now < net.LaunchTime || StartOfRound.Instance == null) return;
            var due = Math.Min(PassengerThrowPolicy.StepsDue(now - net.LaunchTime, _scrapThrowStepsDone), ScrapThrowMaxStepsPerFrame);
            var gravity = Physics.gravity.y;
            var origin = ToThrow(net.Origin);
            var velocity = ToThrow(net.Velocity);
            for (var n = 0; n < due; n++)
            {
                // Each step tests the segment between the arc positions at StepTime(index) and
                // StepTime(index + 1).
                var index = _scrapThrowStepsDone++;
                var a = ToUnity(PassengerThrowPolicy.ArcPoint(origin, velocity, gravity, PassengerThrowPolicy.StepTime(index)));
                var b = ToUnity(PassengerThrowPolicy.ArcPoint(origin, velocity, gravity, PassengerThrowPolicy.StepTime(index + 1)));
                // The thrown item's own colliders are ignored so that the item cannot block its
                // own path.
                var wall = ScrapThrowSegmentHit(a, b, _scrapThrowItem != null ? _scrapThrowItem.transform : null, out var wallHit);
                // When a wall is hit, the victim sweep is cut at the wall, so a player behind the
                // wall is not hit in the same step.
                var end = wall ? wallHit.point : b;
                // Wall-first: a victim past a wall protects its whole segment.
                var victim = ScrapThrowVictim(a, end);
                if (victim != null && PassengerThrowPolicy.TryRegisterHit(ref _scrapThrowHitDone))
                {
                    var damage = Cfg.ScrapThrowDamage.Value;
                    if (damage > 0)
                        ApplyScrapThrowDamageClientRpc(victim.playerClientId, damage, ObnoTec.Shared.VictimRpc.TargetOwner(victim));
                    LogThrow($"hit victim={victim.playerClientId} damage={damage}");
                    // The landing point is the spot on the swept segment nearest the victim's aim
                    // height.
                    EndScrapThrowFlight(ClosestOnSegment(a, end, victim.transform.position + Vector3.up * ScrapThrowAimHeight), "hit");
                    return;
                }
                // A wall landing is pushed 0.15 m off the surface along its normal.
                if (wall) { EndScrapThrowFlight(wallHit.point + wallHit.normal * 0.15f, "wall"); return; }
                // Once PassengerThrowPolicy.MaxSteps is reached, the throw ends at the last step
                // point.
                if (_scrapThrowStepsDone >= PassengerThrowPolicy.MaxSteps) { EndScrapThrowFlight(b, "timeout"); return; }
            }
        }

        /// <summary>
        /// Sweeps a 0.3 m capsule along the segment on the players mask, including triggers. It
        /// returns the first controlled player in overlap order that the policy accepts as a
        /// victim.
        /// </summary>
        PlayerControllerB ScrapThrowVictim(Vector3 from, Vector3 to)
        {
            var count = Physics.OverlapCapsuleNonAlloc(from, to, 0.3f, _scrapThrowPlayerHits,
                StartOfRound.Instance.playersMask, QueryTriggerInteraction.Collide);
            for (var i = 0; i < count; i++)
            {
                var hit = _scrapThrowPlayerHits[i];
                if (hit == null) continue;
                var candidate = hit.GetComponentInParent<PlayerControllerB>();
                if (candidate == null || !candidate.isPlayerControlled) continue;
                // Without a throw target, the target id passed is 0 and the presence flag is
                // false.
                if (PassengerThrowPolicy.IsThrowVictim(_scrapThrowTarget != null, _scrapThrowTarget != null ? _scrapThrowTarget.playerClientId : 0UL, candidate.playerClientId, !candidate.isPlayerDead))
                    return candidate;
            }
            return null;
        }

        /// <summary>Closest point on the swept segment — effect anchor, not knockback.</summary>
        static Vector3 ClosestOnSegment(Vector3 from, Vector3 to, Vector3 point)
        {
            // Projects the point onto the segment and clamps it to the ends. For example, from
            // (0,0,0) to (4,0,0) with point (1,3,0) gives t = 0.25, so the result is (1,0,0); a
            // point past the end clamps to the end.
            var span = to - from;
            var lengthSqr = span.sqrMagnitude;
            // A near-zero segment has no direction to project onto, so the start point is
            // returned.
            if (lengthSqr <= 1e-6f) return from;
            return from + span * Mathf.Clamp01(Vector3.Dot(point - from, span) / lengthSqr);
        }

        /// <summary>
        /// Returns the nearest blocking hit along the segment. Her own colliders, colliders under
        /// the ignored transform, and player colliders are skipped. Hits are compared by distance
        /// because the raycast results are not taken as sorted.
        /// </summary>
        bool ScrapThrowSegmentHit(Vector3 from, Vector3 to, Transform ignored, out RaycastHit nearest)
        {
            nearest = default;
            var span = to - from;
            var span_len = span.magnitude;
            if (span_len <= 0.0001f || StartOfRound.Instance == null) return false;
            var count = Physics.RaycastNonAlloc(new Ray(from, span / span_len), _scrapThrowRayHits, span_len,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (var i = 0; i < count; i++)
            {
                var collider = _scrapThrowRayHits[i].collider;
                if (collider == null || collider.transform.IsChildOf(transform)) continue;
                if (ignored != null && collider.transform.IsChildOf(ignored)) continue;
                if (collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (!any || _scrapThrowRayHits[i].distance < nearest.distance) { nearest = _scrapThrowRayHits[i]; any = true; }
            }
            return any;
        }

        /// <summary>
        /// Publishes phase 3 at the landing point with a shimmer time 0.3 s after launch, starts
        /// the normal cooldown, and then clears the server state.
        /// </summary>
        void EndScrapThrowFlight(Vector3 at, string reason)
        {
            var net = _scrapThrow.Value;
            net.Phase = 3;
            net.EndPoint = at;
            net.ShimmerUntil = net.LaunchTime + 0.3f;
            PublishScrapThrow(net);
            LogThrow($"land reason={reason} at={at:F2}");
            _scrapThrowReadyAt = PassengerThrowPolicy.ReadyAfterThrow(ScrapThrowNow(), Cfg.ScrapThrowCooldownSeconds.Value);
            ClearScrapThrowServer();
        }

        /// <summary>
        /// Stops an active throw on the server. In Holding or Flight, the policy decides whether
        /// the item is dropped where it is (phase 3 with no shimmer) or the state is reset (phase
        /// 0). An abort during Approach publishes nothing.
        /// </summary>
        void AbortScrapThrow(ScrapThrowAbortReason reason)
        {
            if (!IsServer || !_scrapThrowActive) return;
            var phase = _scrapThrowStage == ScrapThrowStage.Holding ? ScrapThrowPhase.Holding : _scrapThrowStage == ScrapThrowStage.Flight ? ScrapThrowPhase.Flight : ScrapThrowPhase.None;
            var item = _scrapThrowItemId;
            if (phase != ScrapThrowPhase.None)
            {
                if (PassengerThrowPolicy.AbortReleasesItem(phase, reason))
                {
                    var net = _scrapThrow.Value;
                    net.Phase = 3;
                    // The drop point falls back from the item to the carrier and then to her own
                    // position.
                    net.EndPoint = _scrapThrowItem != null
                        ? _scrapThrowItem.transform.position
                        : _scrapCarrier != null ? _scrapCarrier.transform.position : transform.position;
                    net.ShimmerUntil = 0;
                    PublishScrapThrow(net);
                }
                else
                {
                    PublishScrapThrow(new ScrapThrowNet { Phase = 0, WhooshVariant = -1 });
                }
            }
            // Every abort applies the throw cooldown, using 20 s when no config is loaded.
            _scrapThrowReadyAt = PassengerThrowPolicy.ReadyAfterThrow(ScrapThrowNow(), Cfg != null ? Cfg.ScrapThrowCooldownSeconds.Value : 20f);
            ClearScrapThrowServer();
            LogThrow($"abort reason={reason} phase={phase} item={item}");
        }

        /// <summary>
        /// Returns every throw field to idle. The reservation is removed only if this instance
        /// added it.
        /// </summary>
        void ClearScrapThrowServer()
        {
            if (_scrapThrowReserved) ScrapThrowReservedItems.Remove(_scrapThrowItemId);
            _scrapThrowReserved = false;
            _scrapThrowActive = false;
            _scrapThrowStage = ScrapThrowStage.None;
            _scrapThrowItem = null;
            _scrapThrowItemId = 0;
            _scrapThrowTarget = null;
            _scrapThrowStepsDone = 0; _scrapThrowHitDone = false;
        }

        /// <summary>Server only. Value first, then applied locally.</summary>
        void PublishScrapThrow(ScrapThrowNet next)
        {
            if (!IsServer) return;
            // Each publish bumps Sequence from the current value; the ushort wraps from 65535 to
            // 0.
            next.Sequence = (ushort)(_scrapThrow.Value.Sequence + 1);
            // The network value is written only while spawned, but the local apply below always
            // runs, so the server itself sees every stage change.
            if (IsSpawned) _scrapThrow.Value = next;
            ApplyScrapThrowLocal(next, true);
        }

        /// <summary>Round reset / teardown: aborts every throw and drops all reservations.</summary>
        internal static void ResetScrapThrowRoundState()
        {
            // Aborts the throw of every PoltergeistAI instance, then clears the shared set so that
            // reservations whose owners have gone are dropped too.
            foreach (var poltergeist in FindObjectsByType<PoltergeistAI>(FindObjectsSortMode.None))
                if (poltergeist != null) poltergeist.AbortScrapThrow(ScrapThrowAbortReason.RoundReset);
            ScrapThrowReservedItems.Clear();
        }
    }
}
