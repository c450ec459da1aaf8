/*
 * Adds a short point-light flash to a vanish smoke object, with its brightness driven by the
 * encounter timeline. SpawnIn creates a child light at the smoke's origin starting at the
 * timeline's time-zero intensity. Update then sets the intensity from the elapsed time and
 * destroys the light when the timeline says it is done, or on any error.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace SimonSays.AI
{
    /// <summary>
    /// Short omnidirectional flash in the teleport smoke burst. The intensity curve is
    /// SimonSaysEncounterTimeline.PoofLightLumensAt and
    /// SimonSaysEncounterTimeline.PoofLightDone.
    /// </summary>
    internal sealed class VanishPoofLight : MonoBehaviour
    {
        HDAdditionalLightData _hdLight = null!;
        float _startedAt;

        internal static void SpawnIn(GameObject smoke)
        {
            GameObject? go = null;
            try
            {
                go = new GameObject("SimonSaysVanishPoofLight");
                // worldPositionStays false puts the light at the smoke's local origin, so it moves
                // and is destroyed along with the smoke.
                go.transform.SetParent(smoke.transform, false);

                var range = 4f;
                var color = new Color(1f, 0.75f, 0.45f);

                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = range;
                light.color = color;
                light.shadows = LightShadows.None;

                var hd = go.AddComponent<HDAdditionalLightData>();
                hd.SetRange(range);
                hd.SetColor(color);
                hd.EnableShadows(false);
                hd.SetIntensity(SimonSaysEncounterTimeline.PoofLightLumensAt(0f), LightUnit.Lumen);

                var poof = go.AddComponent<VanishPoofLight>();
                poof._hdLight = hd;
                // Elapsed time in Update is measured from this spawn moment, matching the
                // time-zero intensity set above.
                poof._startedAt = Time.time;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VanishPoofLight.SpawnIn: {ex}");
                if (go != null) Object.Destroy(go);
            }
        }

        void Update()
        {
            try
            {
                var t = Time.time - _startedAt;
                if (SimonSaysEncounterTimeline.PoofLightDone(t))
                {
                    Object.Destroy(gameObject);
                    return;
                }
                // While the flash runs, each frame's brightness comes straight from the timeline
                // curve at the elapsed time.
                _hdLight.SetIntensity(SimonSaysEncounterTimeline.PoofLightLumensAt(t), LightUnit.Lumen);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VanishPoofLight: {ex}");
                // Any failure destroys the light rather than logging the same error every frame.
                Object.Destroy(gameObject);
            }
        }
    }
}
