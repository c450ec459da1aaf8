/*
 * Adds a short-lived, unshadowed warm point light as a child of a smoke object. SpawnIn builds the
 * Light and its HDRP data, sets the starting lumens from SimonSaysEncounterTimeline at time zero,
 * and records the spawn time. Each Update passes the elapsed seconds to the same timeline for the
 * current lumens and destroys the light once the timeline reports it done. Any exception in either
 * path is logged and the light object destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SimonSays.AI;

internal sealed class VanishPoofLight : MonoBehaviour
{
    private HDAdditionalLightData _hdLight;

    private float _startedAt;

    internal static void SpawnIn(GameObject smoke)
    {
        GameObject gameObject = null;
        try
        {
            gameObject = new GameObject("SimonSaysVanishPoofLight");
            // Passing false keeps the zero local pose, so the light sits at the smoke's origin; a
            // null smoke throws here and the catch destroys the half-built object.
            gameObject.transform.SetParent(smoke.transform, false);
            float num = 4f;
            Color color = new Color(1f, 0.75f, 0.45f);
            Light light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = num;
            light.color = color;
            light.shadows = LightShadows.None;
            HDAdditionalLightData hDAdditionalLightData = gameObject.AddComponent<HDAdditionalLightData>();
            hDAdditionalLightData.SetRange(num);
            hDAdditionalLightData.SetColor(color);
            hDAdditionalLightData.EnableShadows(false);
            hDAdditionalLightData.SetIntensity(SimonSaysEncounterTimeline.PoofLightLumensAt(0f), LightUnit.Lumen);
            VanishPoofLight vanishPoofLight = gameObject.AddComponent<VanishPoofLight>();
            vanishPoofLight._hdLight = hDAdditionalLightData;
            // Update measures elapsed time from this value, so it must be set when the component
            // is added.
            vanishPoofLight._startedAt = Time.time;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"VanishPoofLight.SpawnIn: {ex}");
            if (gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    private void Update()
    {
        try
        {
            float num = Time.time - _startedAt;
            if (SimonSaysEncounterTimeline.PoofLightDone(num))
            {
                UnityEngine.Object.Destroy(base.gameObject);
            }
            else
            {
                _hdLight.SetIntensity(SimonSaysEncounterTimeline.PoofLightLumensAt(num), LightUnit.Lumen);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"VanishPoofLight: {ex}");
            UnityEngine.Object.Destroy(base.gameObject);
        }
    }
}
