/*
 * Creates and drives an HDRP spot light that hangs above a followed transform and aims at a look
 * transform. SpawnAbove builds the GameObject with a Light, HDAdditionalLightData and this
 * controller; the two presets only choose its offsets, angle and brightness. In each LateUpdate,
 * UpdatePose casts a ray upward to find a ceiling, resolves a lower height and a matching cone,
 * switches shadows, and re-aims the light, then UpdatePulse fades any colour pulse back to the
 * base colour. Brightness is the configured lumens times an intensity scale, and a scale of zero
 * turns off the light, its shadows and its volumetrics together.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace SimonSays.AI
{
    public class SpotlightController : MonoBehaviour
    {
        internal static readonly Color WarmColor = new Color(1f, 0.95f, 0.82f);
        internal static readonly Color SimonStageColor = new Color(1f, 0.91f, 0.72f);
        internal static readonly Color PassPulseColor = new Color(0.68f, 1f, 0.76f);

        /// <summary>
        /// Assigned in SpawnAbove right after AddComponent; LateUpdate checks them for null because
        /// the targets may be destroyed later.
        /// </summary>
        Transform _followTarget = null!;
        Transform _lookTarget = null!;
        Vector3 _followOffset;
        Vector3 _lookOffset;
        Light _light = null!;
        HDAdditionalLightData _hdLight = null!;

        /// <summary>
        /// Height above the follow point when there is no ceiling, and the reference height for
        /// widening the cone.
        /// </summary>
        float _desiredHeight;
        float _nominalConeDegrees;
        float _configuredLumens;
        float _configuredVolumetricDimmer;
        float _intensityScale = 1f;
        /// <summary>
        /// -1 never matches a real cone, so the first UpdatePose always pushes its angle to both
        /// light components.
        /// </summary>
        float _lastCone = -1f;
        /// <summary>
        /// Set from the ceiling check in UpdatePose; shadows are cast only when this is true and
        /// the light is on.
        /// </summary>
        bool _shadowsEnabled = true;

        Color _baseColor = WarmColor;
        Color _pulseColor = WarmColor;
        /// <summary>
        /// Total pulse length, used with _pulseRemaining to compute the fade fraction.
        /// </summary>
        float _pulseDuration;
        float _pulseRemaining;

        /// <summary>
        /// Bright, tight, warm beam above the player, aimed down at them.
        /// </summary>
        public static SpotlightController? SpawnForTarget(Transform target, float lumens, float volumetricDimmer)
            => SpawnAbove(target, target, height: 7.5f,
                followOffset: Vector3.zero, lookOffset: Vector3.up * 0.5f,
                lumens, volumetricDimmer,
                name: "SimonSays_TargetSpotlight", spotAngle: 20f, range: 22f);

        /// <summary>
        /// The enlarged, brighter version above Simon. Follows a point below his
        /// transform and aims at a point above it so it reads as light falling onto him.
        /// </summary>
        public static SpotlightController? SpawnForSimon(Transform simon, float lumens, float volumetricDimmer)
            => SpawnAbove(simon, simon, height: 7.5f,
                followOffset: Vector3.down * 0.9f, lookOffset: Vector3.up * 0.45f,
                lumens: lumens * 1.25f, volumetricDimmer,
                name: "SimonSays_SimonSpotlight", spotAngle: 22f, range: 22f);

        /// <summary>
        /// Returns null without creating anything for null targets or non-positive lumens. On any
        /// exception it logs, destroys the partly built object and returns null.
        /// </summary>
        public static SpotlightController? SpawnAbove(
            Transform followTarget, Transform lookTarget, float height,
            Vector3 followOffset, Vector3 lookOffset,
            float lumens, float volumetricDimmer,
            string name, float spotAngle, float range)
        {
            GameObject? go = null;
            try
            {
                if (followTarget == null || lookTarget == null || lumens <= 0f)
                    return null;

                go = new GameObject(string.IsNullOrEmpty(name) ? "SimonSays_Spotlight" : name);
                var controller = go.AddComponent<SpotlightController>();
                controller._followTarget = followTarget;
                controller._lookTarget = lookTarget;
                controller._desiredHeight = height;
                controller._nominalConeDegrees = spotAngle;
                controller._followOffset = followOffset;
                controller._lookOffset = lookOffset;
                controller._configuredLumens = lumens;
                controller._configuredVolumetricDimmer = volumetricDimmer;

                var spot = go.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.range = range;
                spot.spotAngle = spotAngle;
                // Inner angle is 70% of the outer angle, the same ratio UpdatePose keeps when it
                // changes the cone.
                spot.innerSpotAngle = spotAngle * 0.7f;
                spot.color = WarmColor;
                spot.shadows = LightShadows.Soft;
                controller._light = spot;

                var hdLight = go.AddComponent<HDAdditionalLightData>();
                controller._hdLight = hdLight;
                hdLight.enableSpotReflector = true;
                hdLight.SetRange(range);
                hdLight.SetSpotAngle(spotAngle, 70f);
                controller.SetColor(WarmColor);
                controller.SetIntensityScale(1f); // intensity set BEFORE enabling the spot
                // Places and aims the light right away, so it does not show at the origin until
                // the first LateUpdate.
                controller.UpdatePose();
                return controller;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"SpotlightController.SpawnAbove: {ex}");
                if (go != null) Object.Destroy(go);
                return null;
            }
        }

        /// <summary>
        /// Sets the lights' base colour directly and cancels any running pulse.
        /// </summary>
        internal void SetColor(Color color)
        {
            _baseColor = color;
            // Zeroing the remaining time stops UpdatePulse from overwriting the new colour on the
            // next frame.
            _pulseRemaining = 0f;
            ApplyColor(color);
        }

        /// <summary>
        /// Briefly flashes a colour that fades back to the base colour.
        /// </summary>
        internal void PulseColor(Color color, float durationSeconds)
        {
            // A non-positive duration is ignored, which also avoids dividing by zero in
            // UpdatePulse.
            if (durationSeconds <= 0f)
                return;
            _pulseColor = color;
            _pulseDuration = durationSeconds;
            _pulseRemaining = durationSeconds;
            ApplyColor(color);
        }

        internal void SetIntensityScale(float scale)
        {
            // Negative scales clamp to 0, which ApplyIntensityAndShadows treats as off.
            _intensityScale = Mathf.Max(0f, scale);
            ApplyIntensityAndShadows();
        }

        public void Despawn()
        {
            try
            {
                // Unity's overloaded null check makes this a no-op if the component was already
                // destroyed, and any exception is swallowed.
                if (this != null && gameObject != null)
                    Object.Destroy(gameObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If either target is gone, the light stops moving and stays at its last pose until
        /// despawned.
        /// </summary>
        private void LateUpdate()
        {
            if (_followTarget == null || _lookTarget == null)
                return;

            UpdatePose();
            UpdatePulse();
        }

        void UpdatePulse()
        {
            if (_pulseRemaining <= 0f)
                return;
            _pulseRemaining = Mathf.Max(0f, _pulseRemaining - Time.deltaTime);
            // t runs from 1 down to 0. Example: a 0.5 s pulse with 0.2 s left gives t = 0.4, which
            // is 40% of the way from the base colour to the pulse colour.
            var t = _pulseDuration > 0f ? _pulseRemaining / _pulseDuration : 0f;
            ApplyColor(Color.Lerp(_baseColor, _pulseColor, t));
        }

        void ApplyColor(Color color)
        {
            if (_light != null)
                _light.color = color;
            if (_hdLight != null)
                _hdLight.SetColor(color, -1f);
        }

        /// <summary>
        /// Applies the fade/power level: intensity, shadow casting, and the
        /// volumetric dimmer are all tied to the same scale so the light
        /// dims together before it switches off.
        /// </summary>
        private void ApplyIntensityAndShadows()
        {
            // Example: 2000 lumens at scale 0.5 gives 1000; at scale 0 the light, its shadows and
            // its volumetric contribution all switch off.
            var lumens = _configuredLumens * _intensityScale;
            var on = lumens > 0f;
            var shadowsOn = on && _shadowsEnabled;
            if (_light != null)
            {
                _light.enabled = on;
                _light.shadows = shadowsOn ? LightShadows.Soft : LightShadows.None;
            }
            if (_hdLight != null)
            {
                _hdLight.SetIntensity(lumens, LightUnit.Lumen);
                _hdLight.EnableShadows(shadowsOn);
                _hdLight.volumetricDimmer = on ? _configuredVolumetricDimmer : 0f;
            }
        }

        private void UpdatePose()
        {
            if (_followTarget == null || _lookTarget == null)
                return;

            var targetPosition = _followTarget.position + _followOffset;
            var height = _desiredHeight;

            // cast a ray up from the target to find the ceiling
            var collided = false;
            var hitDist = _desiredHeight;
            var mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            // The ray starts 0.8 above the follow point. Its reach is the desired height less that
            // offset plus 0.25, so with 7.5 it tests 6.95 units, and never less than 0.5.
            var rayOrigin = targetPosition + Vector3.up * 0.8f;
            var maxRayDist = Mathf.Max(0.5f, _desiredHeight - 0.8f + 0.25f);
            if (Physics.Raycast(rayOrigin, Vector3.up, out var hit, maxRayDist, mask, QueryTriggerInteraction.Ignore))
            {
                collided = true;
                hitDist = hit.distance;
            }

            // The upward hit distance, 0.25 clearance and 2.1 minimum go to the shared math
            // helper, which decides the height actually used.
            height = SimonEncounterMath.ResolveSpotlightHeight(
                _desiredHeight,
                collided,
                hitDist,
                clearance: 0.25f,
                minHeight: 2.1f);

            // The cone is resolved from the desired and actual heights, bounded by the nominal
            // angle and 52 degrees.
            var cone = SimonEncounterMath.ResolveSpotlightAngle(
                _nominalConeDegrees,
                _desiredHeight,
                height,
                _nominalConeDegrees,
                52f);
            // Changes of 0.05 degrees or less are skipped, so tiny jitter does not reset both
            // light components every frame.
            if (Mathf.Abs(cone - _lastCone) > 0.05f)
            {
                _lastCone = cone;
                if (_light != null)
                {
                    _light.spotAngle = cone;
                    _light.innerSpotAngle = cone * 0.7f;
                }
                if (_hdLight != null) _hdLight.SetSpotAngle(cone, 70f);
            }

            var shadowsOn = SimonEncounterMath.ShouldCastSpotlightShadows(
                collided,
                height,
                hitDist);
            // ApplyIntensityAndShadows runs only when the shadow decision flips, not every frame.
            if (shadowsOn != _shadowsEnabled)
            {
                _shadowsEnabled = shadowsOn;
                ApplyIntensityAndShadows();
            }

            var spotPosition = targetPosition + Vector3.up * height;
            var toTarget = _lookTarget.position + _lookOffset - spotPosition;
            // A near-zero direction cannot be normalised, so it falls back to aiming straight
            // down.
            if (toTarget.sqrMagnitude < 1e-3f)
                toTarget = Vector3.down;

            // LookRotation fails when the up hint is parallel to the view direction. When the beam
            // is within about 20 degrees of vertical (absolute dot above 0.94), forward is used as
            // the hint instead.
            var up = Mathf.Abs(Vector3.Dot(toTarget.normalized, Vector3.up)) > 0.94f
                ? Vector3.forward
                : Vector3.up;
            transform.position = spotPosition;
            transform.rotation = Quaternion.LookRotation(toTarget.normalized, up);
        }
    }
}
