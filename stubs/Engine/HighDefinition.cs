// Stand-in for the engine's render pipeline hooks (UnityEngine.Rendering) and the high-definition
// pipeline's light data (UnityEngine.Rendering.HighDefinition): they keep what is set on them and
// draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum HDLightType { Spot, Directional, Point, Area }
    public enum SpotLightShape { Cone, Pyramid, Box }

    public static class HDMaterial
    {
        /// <summary>Rebuilds the render queue from the material's surface type: 1 (transparent) gives the transparent queue.</summary>
        public static bool ValidateMaterial(Material material)
        {
            if (material == null || material.shader == null) return false;
            // Only the render queue is set here; HDRP's ValidateMaterial also sets up the
            // material's keywords and passes.
            material.renderQueue = material.GetFloat("_SurfaceType") == 1f ? 3000 : 2000;
            return true;
        }
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public SpotLightShape spotLightShape { get; set; }
        public float aspectRatio { get; set; } = 1f;
        public bool enableSpotReflector { get; set; }
        public float shadowNearPlane { get; set; } = 0.1f;
        public float volumetricDimmer { get; set; } = 1f;
        public HDLightType type { get; set; } = HDLightType.Point;
        public bool affectSpecular { get; set; } = true;
        public bool affectsVolumetric { get; set; } = true;
        public float range { get; set; }
        public float intensity { get; set; }
        public LightUnit lightUnit { get; set; }
        public Color color { get; private set; } = Color.white;
        public bool shadowsEnabled { get; private set; }
        public Texture cookie { get; private set; }
        /// <summary>
        /// The colour temperature argument is ignored here, while HDRP applies it to the light.
        /// </summary>
        public void SetColor(Color value, float colorTemperature = -1f) => color = value;
        public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
        public void SetRange(float value) => range = value;
        /// <summary>
        /// The innerSpotPercent argument is ignored here, while HDRP stores it as the inner cone.
        /// </summary>
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f) { Light light = GetComponent<Light>(); if (light != null) light.spotAngle = angle; }
        public void SetIntensity(float value, LightUnit unit) { intensity = value; lightUnit = unit; }
        public void SetCookie(Texture value) => cookie = value;
    }
}
