/*
 * Two components serve the Dreadweaver enemy. DreadweaverDoorTrigger runs only on the server:
 * while its collider stays in contact with an unlocked door, it builds progress scaled by the
 * owner's openDoorSpeedMultiplier. Once that progress passes 1, it plays the door animation and
 * asks the door to open. DreadweaverSpotlight is a separate object that keeps a downward spot
 * light a fixed height above a target. It fades the light toward a goal intensity and destroys
 * itself once a despawn fade nears zero.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ZenmeVex.AI {
    public sealed class DreadweaverDoorTrigger : MonoBehaviour {
        public DreadweaverAI owner;
        private DoorLock _door;
        private float _progress;
        private float _lastContactAt;
        private int _lastContactFrame = -1;
        private readonly Dictionary<Collider, DoorContact> _contacts = new Dictionary<Collider, DoorContact>();

        private void OnTriggerStay(Collider other) {
            if (owner == null || !owner.IsServer || owner.isEnemyDead) return;

            // Lookups are cached per collider, misses included, so GetComponent runs once for each
            // distinct collider.
            if (!_contacts.TryGetValue(other, out DoorContact contact)) {
                contact.Door = other.GetComponent<DoorLock>() ?? other.GetComponentInParent<DoorLock>();
                contact.Trigger = contact.Door != null ? contact.Door.GetComponent<AnimatedObjectTrigger>() : null;
                _contacts[other] = contact;
            }
            DoorLock door = contact.Door;
            AnimatedObjectTrigger trigger = contact.Trigger;
            // Skips non-door colliders, locked doors and triggers whose boolValue is already set.
            if (door == null || trigger == null || door.isLocked || trigger.boolValue) return;

            // Progress restarts on a different door or after more than 0.25 s without contact, so
            // opening a door needs continuous contact.
            if (_door != door || Time.time - _lastContactAt > 0.25f) {
                _door = door;
                _progress = 0f;
            }
            _lastContactAt = Time.time;

            // OnTriggerStay can run several times per frame, once per collider and per physics
            // step, so progress grows at most once per rendered frame by Time.deltaTime. With
            // openDoorSpeedMultiplier 2, a door opens after just over 0.5 s of contact.
            if (_lastContactFrame == Time.frameCount) return;
            _lastContactFrame = Time.frameCount;
            _progress += Time.deltaTime * owner.openDoorSpeedMultiplier;
            if (_progress <= 1f) return;

            _progress = 0f;
            trigger.TriggerAnimationNonPlayer(
                owner.useSecondaryAudiosOnAnimatedObjects,
                true,
                false);
            door.OpenDoorAsEnemyServerRpc();
        }

        private struct DoorContact {
            public DoorLock Door;
            public AnimatedObjectTrigger Trigger;
        }
    }

    public sealed class DreadweaverSpotlight : MonoBehaviour {
        private Transform _followTarget;
        private float _height;
        private Light _light;
        private float _targetIntensity;
        private bool _despawning;
        private float _fadeRate = 40f;

        public static DreadweaverSpotlight SpawnAbove(
            Transform followTarget,
            float height,
            float intensity,
            float spotAngle,
            float range,
            Color color) {
            // Any failure is logged and yields null, so callers must handle a missing spotlight.
            try {
                if (followTarget == null) return null;

                GameObject go = new GameObject("Dreadweaver_Spotlight");
                go.hideFlags = HideFlags.DontSave;

                DreadweaverSpotlight owner = go.AddComponent<DreadweaverSpotlight>();
                owner._followTarget = followTarget;
                owner._height = height;

                Light light = go.AddComponent<Light>();
                light.type = LightType.Spot;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                // The light starts dark; Configure sets the target intensity, and LateUpdate fades
                // it in.
                light.intensity = 0f;
                owner._light = light;

                owner.Configure(intensity, spotAngle, range, height, color);
                owner.UpdatePose();
                return owner;
            }
            catch (Exception ex) {
                Plugin.Log?.LogError($"[DreadweaverSpotlight] Spawn failed: {ex}");
                return null;
            }
        }

        public void Configure(
            float intensity,
            float spotAngle,
            float range,
            float height,
            Color color) {
            _height = height;
            if (_light == null) return;

            _targetIntensity = Mathf.Max(0f, intensity);
            // The rate makes a full fade-in take about 0.22 s, with a floor of 8 per second.
            // Intensity 40 gives about 182 per second, while intensity 1 uses the floor of 8 and
            // arrives in 0.125 s.
            _fadeRate = Mathf.Max(
                8f,
                _targetIntensity / 0.22f);
            _light.spotAngle = Mathf.Clamp(spotAngle, 5f, 160f);
            // The inner cone is 55% of the outer angle and at least 1 degree, so a 60-degree spot
            // gets 33.
            _light.innerSpotAngle = Mathf.Max(
                1f,
                _light.spotAngle * 0.55f);
            _light.range = Mathf.Max(1f, range);
            _light.color = color;
            UpdatePose();
        }

        public void Despawn() {
            if (_despawning) return;
            _despawning = true;
            _targetIntensity = 0f;
            float currentIntensity = _light != null ? _light.intensity : 0f;
            // The fade-out from the current intensity takes about 0.18 s, again at no less than 8
            // per second; repeated calls return at the flag.
            _fadeRate = Mathf.Max(
                8f,
                currentIntensity / 0.18f);
        }

        /// <summary>
        /// LateUpdate runs after the target's Update has moved it, so the pose tracks the target's
        /// latest position. A destroyed target starts the despawn fade by itself.
        /// </summary>
        private void LateUpdate() {
            if (_followTarget == null && !_despawning) Despawn();

            if (_light != null) {
                _light.intensity = Mathf.MoveTowards(
                    _light.intensity,
                    _targetIntensity,
                    _fadeRate * Time.deltaTime);
            }

            // The object is destroyed once the fade-out reaches 0.01 or below, or at once if the
            // light component is gone.
            if (_despawning &&
                (_light == null || _light.intensity <=
                    0.01f)) {
                Destroy(gameObject);
                return;
            }

            if (_followTarget != null) UpdatePose();
        }

        private void UpdatePose() {
            if (_followTarget == null) return;

            Vector3 position = _followTarget.position + Vector3.up * _height;
            transform.position = position;

            // Point the spot straight down, turning only about vertical to follow the target's heading.
            Vector3 away = _followTarget.forward;
            away.y = 0f;
            // A heading with almost no horizontal part, such as a target facing straight up, falls
            // back to world forward so that LookRotation gets a usable up vector.
            if (away.sqrMagnitude < 0.001f) away = Vector3.forward;
            transform.rotation = Quaternion.LookRotation(Vector3.down, away.normalized);
        }
    }
}
