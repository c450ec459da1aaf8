/*
 * Supplies the possession-side helpers. These choose a reachable crewmate near the possessed
 * victim, check and release per-player reservations and cooldowns, attach possession visuals,
 * flicker nearby powered lights, and pick and slam a nearby door. Crewmate selection caches its
 * pick, rechecks every half second and skips players backed off as unreachable. Door slamming
 * scans DoorLock objects into parallel arrays at most every 5 s, and a coroutine alternates shut
 * and reopen swings until a stop condition or the third slam. PassThroughMask lazily builds the
 * layer mask that the flight pass-through capsule uses.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ObnoTec.Shared;

namespace PriveZa.AI;

public partial class PoltergeistAI
{
    private bool TeammateReachable(GameNetcodeStuff.PlayerControllerB victim,
                                   GameNetcodeStuff.PlayerControllerB candidate)
    {
        // Rejects null, the victim, dead or uncontrolled players, players on the other side of the
        // factory boundary, and players already in an animation with an enemy; a null candidate
        // therefore returns false.
        if (candidate == null || candidate == victim || candidate.isPlayerDead || !candidate.isPlayerControlled
            || candidate.isInsideFactory != victim.isInsideFactory || candidate.inAnimationWithEnemy)
        {
            return false;
        }
        if (candidate.GetComponent<PoltergeistPossessionLock>()?.Holds ?? false)
        {
            return false;
        }
        // Both players must sample onto the navmesh within 1 m, and the candidate's sample must
        // lie within 0.8 m vertically of them.
        if (!NavMesh.SamplePosition(victim.transform.position, out NavMeshHit victimHit, 1f, NavMesh.AllAreas)
            || !NavMesh.SamplePosition(candidate.transform.position, out NavMeshHit candidateHit, 1f, NavMesh.AllAreas)
            || Mathf.Abs(candidateHit.position.y - candidate.transform.position.y) > 0.8f)
        {
            return false;
        }
        // Requires a complete path; EncounterPath is a shared buffer that is overwritten on every
        // call.
        return NavMesh.CalculatePath(victimHit.position, candidateHit.position, NavMesh.AllAreas, EncounterPath)
               && EncounterPath.status == NavMeshPathStatus.PathComplete;
    }

    private PlayerControllerB SelectPuppetTeammate(PlayerControllerB victim, out float distance)
    {
        // Recomputed when the interval has elapsed or the cached pick is no longer valid;
        // otherwise the cached pick is reused.
        if (Time.time >= _puppetTargetCheckAt || _puppetTarget == null || _puppetTarget.isPlayerDead
            || !_puppetTarget.isPlayerControlled || _puppetTarget.isInsideFactory != victim.isInsideFactory)
        {
            _puppetTargetCheckAt = Time.time + 0.5f;
            // A still-reachable current pick is the baseline that candidates must beat.
            bool reachable = TeammateReachable(victim, _puppetTarget);
            PlayerControllerB best = reachable ? _puppetTarget : null;
            float bestDistance = best != null ? Vector3.Distance(victim.transform.position, best.transform.position) : float.MaxValue;
            foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            {
                // Players backed off as unreachable are skipped until their retry time.
                if (candidate != null && _unreachablePuppetTargets.TryGetValue(candidate.playerClientId, out float retryAt)
                    && Time.time < retryAt)
                {
                    continue;
                }
                float candidateDistance = candidate != null
                    ? Vector3.Distance(victim.transform.position, candidate.transform.position) : float.MaxValue;
                // Only nearer, reachable candidates go on to the hold check.
                if (candidateDistance >= bestDistance || !TeammateReachable(victim, candidate))
                {
                    continue;
                }
                // A held lead only yields, once its hold is over, to a crewmate more than two metres nearer.
                if (!reachable || (Time.time >= _puppetTargetUntil && candidateDistance + 2f < bestDistance))
                {
                    best = candidate;
                    bestDistance = candidateDistance;
                }
            }
            // The hold timer restarts only when the pick changes, including a change to null.
            if (best != _puppetTarget)
            {
                _puppetTargetUntil = Time.time + 2f;
            }
            _puppetTarget = best;
        }
        // The distance is recomputed on every call, even when the cached pick is reused.
        distance = _puppetTarget != null
            ? Vector3.Distance(victim.transform.position, _puppetTarget.transform.position)
            : float.MaxValue;
        return _puppetTarget;
    }

    private void BackOffPuppetTarget()
    {
        if (_puppetTarget != null)
        {
            // Stores a retry time for that player, and clearing the pick forces the next selection
            // to rescan without them.
            _unreachablePuppetTargets[_puppetTarget.playerClientId] = Time.time + PuppetUnreachableBackoffSeconds;
        }
        _puppetTarget = null;
    }

    private bool FacingPuppetTarget(PlayerControllerB victim, PlayerControllerB target)
    {
        if (victim == null || target == null)
        {
            return false;
        }
        Vector3 toTarget = target.transform.position - victim.transform.position;
        toTarget.y = 0f;
        Transform facing = victim.thisPlayerBody != null ? victim.thisPlayerBody : victim.transform;
        // Uses horizontal direction only. A dot product of at least 0.5 means within 60 degrees of
        // facing; near-zero separations return false.
        return toTarget.sqrMagnitude > FlightOffsetWriteEpsilon && Vector3.Dot(facing.forward, toTarget.normalized) >= 0.5f;
    }

    private string ReservationRefusal(PlayerControllerB target)
    {
        // Another living instance's reservation refuses; this instance's own reservation or a dead
        // holder does not.
        if (Reservations.TryGetValue(target.playerClientId, out PoltergeistAI holder) && holder != null && !holder.isEnemyDead && holder != this)
        {
            return "already possessed by another Passenger";
        }
        if (PlayerCooldowns.TryGetValue(target.playerClientId, out float readyAt) && Time.time < readyAt)
        {
            return "shared player possession cooldown";
        }
        return null;
    }

    private void ReleaseReservation()
    {
        // Releases only if this instance holds the reservation for the possessed id, then starts
        // that player's cooldown, falling back to 90 s without config.
        ulong clientId = _possessedClientId.Value;
        if (Reservations.TryGetValue(clientId, out PoltergeistAI holder) && holder == this)
        {
            Reservations.Remove(clientId);
            PlayerCooldowns[clientId] = Time.time + (Cfg != null ? Cfg.PossessionCooldownPerPlayerSeconds.Value : 90f);
        }
    }

    internal static void ResetRoundState()
    {
        // Clears only the cooldowns; reservations are left as they are.
        PlayerCooldowns.Clear();
    }

    private void EnsurePossessionPresentation(PlayerControllerB victim)
    {
        // The voice part is optional by config, the arms are bound to this instance, and the glow
        // is skipped while the merge VFX is active.
        if (Cfg.PossessedVoiceFilterEnabled.Value)
        {
            TryAttachPossessionPart(victim, "voice", PoltergeistPossessedVoice.Attach);
        }
        TryAttachPossessionPart(victim, "arms", p => PoltergeistSpectralArms.Attach(p, this));
        TryAttachPossessionPart(victim, "pose", PoltergeistPossessedPose.Attach);
        if (!_mergeVfxActive)
        {
            TryAttachPossessionPart(victim, "glow", PoltergeistPossessionGlow.Attach);
        }
    }

    private bool FlickerPoweredLightsNear(Vector3 point, out Vector3 at)
    {
        // Stays equal to point when no light flickers.
        at = point;
        var animators = PoweredHauntLights();
        if (animators == null)
        {
            return false;
        }
        bool flickered = false;
        float nearest = float.PositiveInfinity;
        // Every lit animator in range gets the flicker trigger, and at reports the nearest of
        // them.
        for (int i = 0; i < animators.Count; i++)
        {
            Animator animator = animators[i];
            if (animator == null || !animator.isActiveAndEnabled)
            {
                continue;
            }
            Vector3 position = animator.transform.position;
            float sqr = (position - point).sqrMagnitude;
            if (!ExtrasPolicy.FlickerLightInRange(sqr) || !animator.GetBool(LightOnBool))
            {
                continue;
            }
            animator.SetTrigger(LightFlickerTrigger);
            flickered = true;
            if (sqr < nearest)
            {
                nearest = sqr;
                at = position;
            }
        }
        return flickered;
    }

    private List<Animator> PoweredHauntLights()
    {
        RoundManager round = RoundManager.Instance;
        // Returns null when there is no round or power is off permanently.
        if (round == null || round.powerOffPermanently)
        {
            return null;
        }
        var animators = round.allPoweredLightsAnimators;
        if (animators == null || animators.Count == 0)
        {
            // An empty list is refreshed at most every 5 s, so the method can still return an
            // empty list.
            if (Time.time >= _lightsRefreshAt)
            {
                _lightsRefreshAt = Time.time + 5f;
                round.RefreshLightsList();
                animators = round.allPoweredLightsAnimators;
            }
        }
        return animators;
    }

    private bool TryPickSlamDoor(Vector3 subject, out int pick)
    {
        pick = -1;
        EnsureSlamDoors();
        if (_slamDoors == null)
        {
            return false;
        }
        float best = float.PositiveInfinity;
        // The two arrays are parallel, so index i pairs a door with its trigger.
        for (int i = 0; i < _slamDoors.Length; i++)
        {
            DoorLock door = _slamDoors[i];
            AnimatedObjectTrigger trigger = _slamDoorTriggers[i];
            if (door == null)
            {
                // A destroyed door marks the cache stale so the next scan rebuilds it.
                _slamDoorsStale = true;
                continue;
            }
            if (!door.isActiveAndEnabled || trigger == null || !trigger.isBool || trigger.triggerAnimator == null)
            {
                continue;
            }
            Vector3 at = door.transform.position;
            float toSubject = Vector3.Distance(at, subject);
            // Doors farther than the current best, or beyond 15 m, are skipped before the policy
            // check.
            if (toSubject >= best || toSubject > 15f)
            {
                continue;
            }
            if (!ExtrasPolicy.DoorCandidate(trigger.boolValue, door.isLocked || door.isPickingLock,
                    DoorInUse(door), toSubject, NearestLivingPlayerDistance(at), trigger.triggerByChance))
            {
                continue;
            }
            pick = i;
            best = toSubject;
        }
        return pick >= 0;
    }

    private void EnsureSlamDoors()
    {
        // A rescan needs an empty or stale cache and 5 s since the last scan, so a stale cache
        // found sooner waits.
        if (_slamDoors != null && _slamDoors.Length > 0 && !_slamDoorsStale)
        {
            return;
        }
        if (Time.time < _slamDoorsScanAt)
        {
            return;
        }
        _slamDoorsScanAt = Time.time + 5f;
        _slamDoorsStale = false;
        _slamDoors = UnityEngine.Object.FindObjectsByType<DoorLock>(FindObjectsSortMode.None);
        _slamDoorTriggers = new AnimatedObjectTrigger[_slamDoors.Length];
        for (int i = 0; i < _slamDoors.Length; i++)
        {
            _slamDoorTriggers[i] = _slamDoors[i].GetComponent<AnimatedObjectTrigger>();
        }
    }

    private static bool DoorInUse(DoorLock door)
    {
        return (door.doorTrigger != null && door.doorTrigger.isBeingHeldByPlayer)
            || (door.doorTriggerB != null && door.doorTriggerB.isBeingHeldByPlayer);
    }

    private System.Collections.IEnumerator DoorSlamRoutine(DoorLock door, AnimatedObjectTrigger trigger)
    {
        try
        {
            // The shut swing comes before the count check, so the loop makes at most three shut
            // swings and two reopenings.
            for (int slam = 1; ; slam++)
            {
                if (!MayContinueDoorSlam(door, trigger))
                {
                    break;
                }
                HauntDoor(door, trigger, shut: true);
                if (slam >= 3)
                {
                    break;
                }
                yield return new WaitForSeconds(0.16f);
                // If the trigger still matches the shut request, the reopen swing below would not
                // fire, so the routine stops.
                if (!MayContinueDoorSlam(door, trigger) || trigger.boolValue)
                {
                    break;
                }
                HauntDoor(door, trigger, shut: false);
                yield return new WaitForSeconds(DirectorSampleSeconds);
            }
        }
        finally
        {
            // Clears the handle when the routine ends; StopDoorSlam also clears it itself.
            _doorSlamCoroutine = null;
        }
    }

    private void StopDoorSlam()
    {
        if (_doorSlamCoroutine != null)
        {
            StopCoroutine(_doorSlamCoroutine);
        }
        _doorSlamCoroutine = null;
    }

    private bool MayContinueDoorSlam(DoorLock door, AnimatedObjectTrigger trigger)
    {
        string refuse;
        // Checks run in order, and only the first refusal is logged.
        if (door == null || trigger == null)
        {
            refuse = "door unavailable";
        }
        else if (door.isLocked || door.isPickingLock)
        {
            refuse = "locked";
        }
        else if (trigger.triggerByChance)
        {
            refuse = "chance-gated";
        }
        else
        {
            ExtrasPolicy.MayContinueSlam(!isEnemyDead, _transit.Value.Mode == TransitMode.Hidden,
                DoorInUse(door), NearestLivingPlayerDistance(door.transform.position), IsSpawned && IsServer,
                out refuse);
        }
        if (refuse == null)
        {
            return true;
        }
        LogPhase("door slam stopped: " + refuse);
        return false;
    }

    // Fires the trigger only when its current state matches the requested swing, then syncs the door.
    private static void HauntDoor(DoorLock door, AnimatedObjectTrigger trigger, bool shut)
    {
        if (door == null || trigger == null || trigger.boolValue != shut)
        {
            return;
        }
        trigger.TriggerAnimationNonPlayer(false, shut, shut);
        // The trigger state after the swing picks which server RPC syncs the door.
        if (trigger.boolValue)
        {
            door.OpenDoorAsEnemyServerRpc();
        }
        else
        {
            door.CloseDoorNonPlayerServerRpc();
        }
    }

    private static float NearestLivingPlayerDistance(Vector3 point)
    {
        // Returns infinity when there is no round or no living, controlled player.
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
        {
            return float.PositiveInfinity;
        }
        float best = float.PositiveInfinity;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
            }
        }
        return best;
    }

    private static int PassThroughMask
    {
        get
        {
            // A zero result is not cached, so the lookup repeats on each access until it yields a
            // nonzero mask.
            if (_passThroughMask == 0)
            {
                return _passThroughMask = LayerMask.GetMask("Default", "Room", "Colliders", "Props",
                    "InteractableObject", "PhysicsObject", "MapHazards", "MiscLevelGeometry",
                    "PlaceableShipObjects", "Railing", "Vehicle", "PlayerRagdoll");
            }
            return _passThroughMask;
        }
    }

}
