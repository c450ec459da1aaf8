/*
 * Creates a GameObject carrying an HDRP spot light that hovers at an offset from one transform and
 * aims at another, re-posing in every LateUpdate. SpawnAbove attaches both the Light and its
 * HDAdditionalLightData and stores the configured lumens and volumetric dimmer. It then sends
 * colour and intensity through SetColor and SetIntensityScale, which write to both components.
 * Brightness is always the configured lumens times a scale, so later calls dim or restore relative
 * to the spawn value. If setup throws, it logs the error, destroys the partial object and returns
 * null.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SimonSays.AI;

public class SpotlightController : MonoBehaviour
{
    private Transform _followTarget;

    private Transform _lookTarget;

    private Vector3 _followOffset;

    private Vector3 _lookOffset;

    private Light _light;

    private HDAdditionalLightData _hdLight;

    private float _configuredLumens;

    private float _configuredVolumetricDimmer;

    internal static readonly Color WarmColor = new Color(1f, 0.95f, 0.82f);

    public static SpotlightController SpawnForTarget(Transform target, float lumens, float volumetricDimmer)
    {
        // The light sits 10 units straight above the target, aims 0.5 units above its pivot, and
        // uses a 20 degree cone reaching 25 units.
        return SpawnAbove(target, lookTarget: target, height: 10f, followOffset: Vector3.zero, lookOffset: Vector3.up * 0.5f, lumens: lumens, volumetricDimmer: volumetricDimmer, name: "SimonSays_TargetSpotlight", spotAngle: 20f, range: 25f);
    }

    public static SpotlightController SpawnAbove(Transform followTarget, Transform lookTarget, float height, Vector3 followOffset, Vector3 lookOffset, float lumens, float volumetricDimmer, string name, float spotAngle, float range)
    {
        GameObject gameObject = null;
        try
        {
            // These checks return null before any object exists, so nothing needs cleanup; a
            // lumens value of zero or less is refused here.
            if (followTarget == null || lookTarget == null || lumens <= 0f)
            {
                return null;
            }

            gameObject = new GameObject(string.IsNullOrEmpty(name) ? "SimonSays_Spotlight" : name);
            SpotlightController spotlightController = gameObject.AddComponent<SpotlightController>();
            spotlightController._followTarget = followTarget;
            spotlightController._lookTarget = lookTarget;
            // Height is folded into the follow offset, so followOffset (1,0,0) with height 10
            // stores (1,10,0).
            spotlightController._followOffset = followOffset + Vector3.up * height;
            spotlightController._lookOffset = lookOffset;
            spotlightController._configuredLumens = lumens;
            spotlightController._configuredVolumetricDimmer = volumetricDimmer;
            Light light = gameObject.AddComponent<Light>();
            light.type = LightType.Spot;
            light.range = range;
            light.spotAngle = spotAngle;
            // The inner cone is 70 percent of the outer one, so 20 degrees gives 14.
            light.innerSpotAngle = spotAngle * 0.7f;
            light.color = WarmColor;
            light.shadows = LightShadows.Soft;
            spotlightController._light = light;
            HDAdditionalLightData hDAdditionalLightData = gameObject.AddComponent<HDAdditionalLightData>();
            spotlightController._hdLight = hDAdditionalLightData;
            hDAdditionalLightData.enableSpotReflector = true;
            hDAdditionalLightData.SetRange(range);
            hDAdditionalLightData.SetSpotAngle(spotAngle, 70f);
            spotlightController.SetColor(WarmColor);
            spotlightController.SetIntensityScale(1f);
            // Posing once here places the light correctly before its first LateUpdate.
            spotlightController.UpdatePose();
            return spotlightController;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"SpotlightController.SpawnAbove: {ex}");
            if (gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }

            return null;
        }
    }

    internal void SetColor(Color color)
    {
        if (_light != null)
        {
            _light.color = color;
        }

        if (_hdLight != null)
        {
            _hdLight.SetColor(color);
        }
    }

    // A zero scale turns the light off and drops its shadows and volumetrics.
    internal void SetIntensityScale(float scale)
    {
        // A negative scale clamps to zero, so with 800 lumens a scale of 0.5 gives 400 and a scale
        // of -1 gives 0, which disables the light.
        float num = _configuredLumens * Mathf.Max(0f, scale);
        bool flag = num > 0f;
        if (_light != null)
        {
            _light.enabled = flag;
            _light.shadows = (flag ? LightShadows.Soft : LightShadows.None);
        }

        if (_hdLight != null)
        {
            _hdLight.SetIntensity(num, LightUnit.Lumen);
            _hdLight.EnableShadows(flag);
            // Turning the light back on restores the volumetric dimmer captured at spawn.
            _hdLight.volumetricDimmer = (flag ? _configuredVolumetricDimmer : 0f);
        }
    }

    public void Despawn()
    {
        try
        {
            // Unity's overloaded null check makes this a no-op on an already destroyed component;
            // any exception is swallowed.
            if (this != null && base.gameObject != null)
            {
                UnityEngine.Object.Destroy(base.gameObject);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Running in LateUpdate poses the light after targets have moved during Update.
    /// </summary>
    private void LateUpdate()
    {
        if (_followTarget != null && _lookTarget != null)
        {
            UpdatePose();
        }
    }

    private void UpdatePose()
    {
        if (_followTarget == null || _lookTarget == null)
        {
            return;
        }

        Vector3 vector = _followTarget.position + _followOffset;
        Vector3 vector2 = _lookTarget.position + _lookOffset - vector;
        // When the aim point lies within about 0.03 units of the light, the near-zero direction is
        // replaced by straight down.
        if (vector2.sqrMagnitude < 0.001f)
        {
            vector2 = Vector3.down;
        }

        // The up hint switches to forward when the beam is within roughly 20 degrees of vertical
        // (|dot| above 0.94), because LookRotation degenerates when the direction is parallel to
        // up; a light 10 units straight above its target always takes this branch.
        Vector3 vector3 = ((Mathf.Abs(Vector3.Dot(vector2.normalized, Vector3.up)) > 0.94f) ? Vector3.forward : Vector3.up);
        base.transform.position = vector;
        base.transform.rotation = Quaternion.LookRotation(vector2.normalized, vector3);
    }
}
