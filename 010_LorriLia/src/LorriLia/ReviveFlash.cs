/*
 * Spawns a flash tracked by the toy: a shadowless white point light whose intensity is set in
 * lumens through the HDRP light data. Update sets the intensity each frame from
 * ToyReviveLogic.FlashLumensAt at the elapsed time, and the object destroys itself after half a
 * second.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LorriLia
{
    /// A short point light that fades out and then removes itself.
    internal sealed class ReviveFlash : MonoBehaviour
    {
        private HDAdditionalLightData _hdLight;
        private float _startedAt;

        internal static void Spawn(ToyZombieAI toy, Vector3 position)
        {
            var host = new GameObject("ToyZombieReviveFlash");
            host.transform.position = position;
            toy.TrackChild(host);

            const float Range = 19.050001f;

            var light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = Range;
            light.color = Color.white;
            light.shadows = LightShadows.None;

            var hdLight = host.AddComponent<HDAdditionalLightData>();
            hdLight.SetRange(Range);
            hdLight.SetColor(Color.white, -1f);
            hdLight.EnableShadows(false);
            hdLight.SetIntensity(ToyReviveLogic.FlashLumensAt(0f), LightUnit.Lumen);

            var flash = host.AddComponent<ReviveFlash>();
            flash._hdLight = hdLight;
            flash._startedAt = Time.time;
        }

        private void Update()
        {
            float elapsed = Time.time - _startedAt;
            // After 0.5 s the whole host object is destroyed, taking the light with it.
            if (elapsed >= 0.5f)
            {
                Object.Destroy(this.gameObject);
                return;
            }
            _hdLight.SetIntensity(ToyReviveLogic.FlashLumensAt(elapsed), LightUnit.Lumen);
        }
    }
}
