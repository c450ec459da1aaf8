/*
 * Runs the server-side environmental scares during stalking. While the creature is in states 1 to
 * 4 and the target is inside the factory, two independent randomized timers fire. One sends a
 * capped number of light flickers to clients with a random seed; the other starts a door-slam
 * coroutine on a nearby closed door. On each client the flicker routine picks nearby powered
 * lights through seeded reservoir sampling and varies their intensity for a short time. Original
 * intensities are kept in the static LightBaselines map with a holder count, so overlapping
 * flickers restore a light only when the last holder releases it. Setting a timer to infinity
 * stops it.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI
    {
        private void TickStalkingEnvironmentScares()
        {
            // Scare scheduling and RPCs run only on the server.
            if (!IsServer || isEnemyDead || !IsStalkingEnvironmentScareState(currentBehaviourStateIndex))
            {
                return;
            }

            PlayerControllerB target = ResolveTargetById(_targetClientId);
            if (!IsValidTarget(target) || !target.isInsideFactory)
            {
                return;
            }

            Vector3 targetPosition = target.transform.position;
            Vector3 creaturePosition = transform.position;
            if (Time.time >= _nextStalkLightFlickerTime)
            {
                // With no flickers left, the timer is parked at infinity so this branch stops
                // firing.
                if (_remainingStalkLightFlickers <= 0)
                {
                    _nextStalkLightFlickerTime = float.PositiveInfinity;
                }
                else if ((HasNearbyPoweredLight(targetPosition, StalkLightFlickerRadius)
                    || HasNearbyPoweredLight(creaturePosition, StalkLightFlickerRadius))
                    && CanSendRpc)
                {
                    // The integer Random.Range excludes its maximum, so the seed is always from 1
                    // up to int.MaxValue − 1.
                    int seed = UnityEngine.Random.Range(1, int.MaxValue);
                    TriggerStalkLightFlickerClientRpc(
                        targetPosition,
                        creaturePosition,
                        StalkLightFlickerRadius,
                        seed,
                        StalkLightFlickerDurationSeconds);
                    // The count can't drop below zero, and ScheduleNextLightFlicker parks the
                    // timer once it hits zero.
                    _remainingStalkLightFlickers = Mathf.Max(0, _remainingStalkLightFlickers - 1);
                    ScheduleNextLightFlicker(false);
                }
                else
                {
                    // Dark halls wait for a nearby light instead of burning a flicker
                    // before the target gets near one.
                    _nextStalkLightFlickerTime = Time.time + UnityEngine.Random.Range(12f, 24f);
                }
            }

            // Door slams skip the visible-sighting state, and only one runs at a time.
            if (currentBehaviourStateIndex != StateSightingVisible
                && _stalkDoorSlamRoutine == null
                && Time.time >= _nextStalkDoorSlamTime)
            {
                if (TryFindNearbyStalkDoor(target, out DoorLock door))
                {
                    _stalkDoorSlamDoor = door;
                    _stalkDoorSlamRoutine = StartCoroutine(StalkDoorSlamRoutine(door));
                    ScheduleNextDoorSlam(false);
                }
                else
                {
                    // With no usable door nearby, another search is tried in 8–16 s.
                    _nextStalkDoorSlamTime = Time.time + UnityEngine.Random.Range(8f, 16f);
                }
            }
        }

        private static bool IsStalkingEnvironmentScareState(int state)
        {
            // Only these four raw state indices allow environmental scares.
            return state == 1
                || state == 2
                || state == 3
                || state == 4;
        }

        private void ScheduleInitialStalkingScares()
        {
            // The integer range excludes its maximum, so each stalk gets two or three flickers.
            _remainingStalkLightFlickers = UnityEngine.Random.Range(2, 4);
            ScheduleNextLightFlicker(initial: true);
            ScheduleNextDoorSlam(initial: true);
        }

        private void ScheduleNextLightFlicker(bool initial)
        {
            if (_remainingStalkLightFlickers <= 0)
            {
                _nextStalkLightFlickerTime = float.PositiveInfinity;
                return;
            }

            float delay = initial
                ? UnityEngine.Random.Range(StalkLightFlickerInitialMinSeconds, StalkLightFlickerInitialMaxSeconds)
                : UnityEngine.Random.Range(StalkLightFlickerIntervalMin, StalkLightFlickerIntervalMax);
            _nextStalkLightFlickerTime = Time.time + delay;
        }

        private void ScheduleNextDoorSlam(bool initial)
        {
            float minimum = StalkDoorSlamIntervalMin;
            float maximum = StalkDoorSlamIntervalMax;
            // The first slam's bounds are capped by the regular interval bounds; initial 30–60
            // with regular 20–40 gives 20–40.
            float delay = initial
                ? UnityEngine.Random.Range(
                    Mathf.Min(StalkDoorSlamInitialMinSeconds, minimum),
                    Mathf.Min(StalkDoorSlamInitialMaxSeconds, maximum))
                : UnityEngine.Random.Range(minimum, maximum);
            // No slam is ever scheduled sooner than 4 s out.
            _nextStalkDoorSlamTime = Time.time + Mathf.Max(4f, delay);
        }

        private void ClearStalkingScareTimers()
        {
            // Infinity disables both timers, since Time.time never reaches it, until they are
            // scheduled again.
            _nextStalkLightFlickerTime = float.PositiveInfinity;
            _nextStalkDoorSlamTime = float.PositiveInfinity;
            _remainingStalkLightFlickers = 0;
        }

        private bool HasNearbyPoweredLight(Vector3 center, float radius)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null)
            {
                return false;
            }

            EnsurePoweredLightsList(roundManager);
            if (roundManager.allPoweredLights == null)
            {
                return false;
            }

            // Distances are compared squared to avoid square roots.
            float maxSqrDistance = radius * radius;
            for (int i = 0; i < roundManager.allPoweredLights.Count; i++)
            {
                Light light = roundManager.allPoweredLights[i];
                if (light == null)
                {
                    continue;
                }

                if ((light.transform.position - center).sqrMagnitude <= maxSqrDistance)
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryFindNearbyStalkDoor(PlayerControllerB target, out DoorLock selectedDoor)
        {
            selectedDoor = null;
            if (target == null)
            {
                return false;
            }

            if (_stalkDoors == null)
            {
                // The door list is found once and cached; a destroyed entry clears the cache so
                // the next call searches again.
                _stalkDoors = FindObjectsOfType<DoorLock>();
            }

            DoorLock[] doors = _stalkDoors;
            if (doors.Length == 0)
            {
                return false;
            }

            Vector3 targetPosition = target.transform.position;
            float maxSqrDistance = StalkDoorSlamRadius * StalkDoorSlamRadius;
            float bestScore = float.PositiveInfinity;
            for (int i = 0; i < doors.Length; i++)
            {
                DoorLock candidate = doors[i];
                if (candidate == null)
                {
                    _stalkDoors = null;
                    continue;
                }

                if (!CanUseDoorForSlam(candidate, requireClosed: true))
                {
                    continue;
                }

                float sqrDistance = (candidate.transform.position - targetPosition).sqrMagnitude;
                if (sqrDistance > maxSqrDistance)
                {
                    continue;
                }

                // The score is squared distance plus 0–12 of noise, so nearby doors usually win
                // but close ones can swap; 3 m (9) against 3.5 m (12.25) can go either way.
                float score = sqrDistance + UnityEngine.Random.Range(0f, 12f);
                if (score < bestScore)
                {
                    bestScore = score;
                    selectedDoor = candidate;
                }
            }

            return selectedDoor != null;
        }

        private IEnumerator StalkDoorSlamRoutine(DoorLock door)
        {
            // Each cycle opens, waits, closes and waits; opening needs a closed door, closing
            // doesn't, and any unusable state ends the routine.
            for (int i = 0; i < DoorSlamCycles; i++)
            {
                if (!CanUseDoorForSlam(door, requireClosed: true))
                {
                    break;
                }

                TriggerDoorSlamOpen(door);
                yield return new WaitForSeconds(DoorSlamOpenSeconds);
                if (!CanUseDoorForSlam(door, requireClosed: false))
                {
                    break;
                }

                TriggerDoorSlamClosed(door);
                yield return new WaitForSeconds(DoorSlamClosedSeconds);
            }

            // Clearing both fields lets the tick schedule and start another slam.
            _stalkDoorSlamDoor = null;
            _stalkDoorSlamRoutine = null;
        }

        private static bool CanUseDoorForSlam(DoorLock door, bool requireClosed)
        {
            if (door == null || !door.isActiveAndEnabled || door.isLocked || door.isPickingLock)
            {
                return false;
            }

            // Never move a door whose trigger a player is holding.
            if (door.doorTrigger != null && door.doorTrigger.isBeingHeldByPlayer)
            {
                return false;
            }

            if (door.doorTriggerB != null && door.doorTriggerB.isBeingHeldByPlayer)
            {
                return false;
            }

            // Only doors with a boolean AnimatedObjectTrigger qualify; requireClosed also demands
            // its value be false.
            AnimatedObjectTrigger gate = door.GetComponent<AnimatedObjectTrigger>();
            if (gate == null || !gate.isBool)
            {
                return false;
            }

            return !requireClosed || !gate.boolValue;
        }

        private static void TriggerDoorSlamOpen(DoorLock door)
        {
            if (door == null)
            {
                return;
            }

            AnimatedObjectTrigger gate = door.GetComponent<AnimatedObjectTrigger>();
            // The local trigger is toggled only when its state differs, and the server RPC is sent
            // either way.
            if (gate != null && !gate.boolValue)
            {
                gate.TriggerAnimationNonPlayer(true, true, false);
            }

            door.OpenDoorAsEnemyServerRpc();
        }

        private static void TriggerDoorSlamClosed(DoorLock door)
        {
            if (door == null)
            {
                return;
            }

            AnimatedObjectTrigger gate = door.GetComponent<AnimatedObjectTrigger>();
            if (gate != null && gate.boolValue)
            {
                gate.TriggerAnimationNonPlayer(true, true, true);
            }

            door.CloseDoorNonPlayerServerRpc();
        }

        private void StartStalkLightFlicker(Vector3 targetCenter, Vector3 creatureCenter, float radius, int seed, float duration)
        {
            // Only one local flicker runs at a time, so requests that arrive during it are
            // dropped.
            if (!isActiveAndEnabled || isEnemyDead || _localLightFlickerRoutine != null)
            {
                return;
            }

            _localLightFlickerRoutine = StartCoroutine(StalkLightFlickerRoutine(targetCenter, creatureCenter, radius, seed, duration));
        }

        private IEnumerator StalkLightFlickerRoutine(Vector3 targetCenter, Vector3 creatureCenter, float radius, int seed, float duration)
        {
            // Restore any previously captured flicker set before capturing a new one.
            RestoreActiveLightFlicker();
            CaptureNearbyLightFlickerStates(targetCenter, radius, seed);
            // A second capture around the creature happens only when it is more than 2 m from the
            // target, using a differently derived seed.
            if ((creatureCenter - targetCenter).sqrMagnitude > 4f)
            {
                CaptureNearbyLightFlickerStates(
                    creatureCenter,
                    radius,
                    seed ^ 0x2D5A91);
            }

            // Baselines are taken after capturing and before any intensity changes, so the stored
            // values are the lights' pre-flicker intensities.
            AcquireActiveLightFlickerBaselines();

            TriggerNearbyPoweredLightAnimators(targetCenter, radius);
            if ((creatureCenter - targetCenter).sqrMagnitude > 4f)
            {
                TriggerNearbyPoweredLightAnimators(creatureCenter, radius);
            }

            // When no light was captured, the routine waits one frame so its handle has been
            // assigned, then clears it and ends, so a later flicker can start.
            if (_activeLightFlickerStates.Count == 0)
            {
                yield return null;
                _localLightFlickerRoutine = null;
                yield break;
            }

            System.Random random = new System.Random(seed);
            // The flicker lasts between 0.25 and 3 s whatever duration is requested.
            float endTime = Time.time + Mathf.Clamp(duration, 0.25f, 3f);
            while (Time.time < endTime)
            {
                for (int i = 0; i < _activeLightFlickerStates.Count; i++)
                {
                    FlickerLight flicker = _activeLightFlickerStates[i];
                    Light light = flicker.Light;
                    if (light == null)
                    {
                        continue;
                    }

                    // On each step a light goes dark with 38% chance, otherwise to 8%–125% of its
                    // baseline.
                    if ((float)random.NextDouble() < 0.38f)
                    {
                        light.intensity = 0f;
                    }
                    else
                    {
                        light.intensity = flicker.Intensity * Mathf.Lerp(0.08f, 1.25f, (float)random.NextDouble());
                    }
                }

                // Steps are 45–140 ms apart, drawn from the same seeded sequence.
                yield return new WaitForSeconds(Mathf.Lerp(0.045f, 0.14f, (float)random.NextDouble()));
            }

            RestoreActiveLightFlicker();
            _localLightFlickerRoutine = null;
        }

        private void CaptureNearbyLightFlickerStates(Vector3 center, float radius, int seed)
        {
            // Passes 5 as the cap on lights added per capture.
            CaptureNearbyLightFlickerStates(center, radius, seed, Mathf.Max(3, 5));
        }

        private void CaptureNearbyLightFlickerStates(Vector3 center, float radius, int seed, int maxAdditionalLights)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null)
            {
                return;
            }

            EnsurePoweredLightsList(roundManager);
            if (roundManager.allPoweredLights == null)
            {
                return;
            }

            // Reservoir sampling gives every eligible lamp an equal chance to join the capped set.
            System.Random random = new System.Random(seed ^ 0x51D34D);
            float maxSqrDistance = radius * radius;
            int baselineCount = _activeLightFlickerStates.Count;
            // Lights already captured stay and count toward the cap; with none captured and a cap
            // of at least 5, up to 5 are added.
            int desiredCount = Mathf.Min(MaxStalkFlickerLights, baselineCount + Mathf.Max(1, maxAdditionalLights));
            int eligibleCount = 0;
            for (int i = 0; i < roundManager.allPoweredLights.Count; i++)
            {
                Light light = roundManager.allPoweredLights[i];
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if ((light.transform.position - center).sqrMagnitude > maxSqrDistance || IsLightAlreadyCaptured(light))
                {
                    continue;
                }

                eligibleCount++;
                FlickerLight candidate = new FlickerLight
                {
                    Light = light
                };

                // The first slots fill in scan order; later lamps compete for them below.
                if (_activeLightFlickerStates.Count < desiredCount)
                {
                    _activeLightFlickerStates.Add(candidate);
                    continue;
                }

                // The n-th eligible lamp takes one of the newly added slots with probability
                // addedCount/n, such as 5/8 for the eighth; earlier slots are never replaced.
                int replacementIndex = random.Next(eligibleCount);
                int addedCount = Mathf.Max(0, desiredCount - baselineCount);
                if (replacementIndex < addedCount)
                {
                    _activeLightFlickerStates[baselineCount + replacementIndex] = candidate;
                }
            }
        }

        private bool IsLightAlreadyCaptured(Light light)
        {
            for (int i = 0; i < _activeLightFlickerStates.Count; i++)
            {
                if (_activeLightFlickerStates[i].Light == light)
                {
                    return true;
                }
            }

            return false;
        }

        private static void TriggerNearbyPoweredLightAnimators(Vector3 center, float radius)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null)
            {
                return;
            }

            EnsurePoweredLightsList(roundManager);
            if (roundManager.allPoweredLightsAnimators == null)
            {
                return;
            }

            float maxSqrDistance = radius * radius;
            // The animator count is limited per center, so two centers can trigger up to twice the
            // limit.
            int triggered = 0;
            for (int i = 0; i < roundManager.allPoweredLightsAnimators.Count && triggered < MaxStalkFlickerAnimators; i++)
            {
                Animator animator = roundManager.allPoweredLightsAnimators[i];
                if (animator == null || !animator.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if ((animator.transform.position - center).sqrMagnitude > maxSqrDistance)
                {
                    continue;
                }

                // Sets the animator's "Flicker" trigger on each light animator in range.
                animator.SetTrigger("Flicker");
                triggered++;
            }
        }

        private void StopLocalLightFlicker()
        {
            if (_localLightFlickerRoutine != null)
            {
                // Stopping the coroutine skips its own restore, so the restore below is what
                // returns the lights.
                StopCoroutine(_localLightFlickerRoutine);
                _localLightFlickerRoutine = null;
            }

            RestoreActiveLightFlicker();
        }

        private void AcquireActiveLightFlickerBaselines()
        {
            for (int i = 0; i < _activeLightFlickerStates.Count; i++)
            {
                FlickerLight flicker = _activeLightFlickerStates[i];
                flicker.Intensity = AcquireLightBaseline(flicker.Light);
                // The entry is written back into the list so the stored intensity sticks.
                _activeLightFlickerStates[i] = flicker;
            }
        }

        private void RestoreActiveLightFlicker()
        {
            for (int i = 0; i < _activeLightFlickerStates.Count; i++)
            {
                ReleaseLightBaseline(_activeLightFlickerStates[i].Light);
            }

            _activeLightFlickerStates.Clear();
        }

        private static float AcquireLightBaseline(Light light)
        {
            // Only the first holder records the current intensity; later holders get that stored
            // value, even if the light is mid-flicker.
            if (!LightBaselines.TryGetValue(light, out LightBaseline baseline))
            {
                baseline = new LightBaseline { Intensity = light.intensity };
                LightBaselines.Add(light, baseline);
            }

            baseline.Holders++;
            return baseline.Intensity;
        }

        private static void ReleaseLightBaseline(Light light)
        {
            // ReferenceEquals lets a destroyed light still release its entry, while the intensity
            // write below is skipped for it.
            if (object.ReferenceEquals(light, null) || !LightBaselines.TryGetValue(light, out LightBaseline baseline))
            {
                return;
            }

            // The light is restored only when its last holder releases it.
            if (--baseline.Holders > 0)
            {
                return;
            }

            LightBaselines.Remove(light);
            if (light != null)
            {
                light.intensity = baseline.Intensity;
            }
        }

        private static void ClearLightBaselinesOnSceneUnload(UnityEngine.SceneManagement.Scene scene)
        {
            // All baselines are dropped on scene unload without writing any intensity back.
            LightBaselines.Clear();
        }
    }
}
