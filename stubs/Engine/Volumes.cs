// Stand-in for the render pipeline's post-processing volumes and their overrides: they keep what is set and render nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides flag is ignored and a second component of the same type is simply added;
        /// Unity sets every parameter's overrideState to overrides and throws if that type is
        /// already in the profile.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = ScriptableObject.CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value) : base(value) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value) : base(value) { } }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class ColorAdjustments : VolumeComponent { public FloatParameter postExposure = new FloatParameter(0f), contrast = new FloatParameter(0f), saturation = new FloatParameter(0f); }

    public class ChannelMixer : VolumeComponent
    {
        public FloatParameter redOutRedIn = new FloatParameter(100f), redOutGreenIn = new FloatParameter(0f), redOutBlueIn = new FloatParameter(0f);
        public FloatParameter greenOutRedIn = new FloatParameter(0f), greenOutGreenIn = new FloatParameter(100f), greenOutBlueIn = new FloatParameter(0f);
        public FloatParameter blueOutRedIn = new FloatParameter(0f), blueOutGreenIn = new FloatParameter(0f), blueOutBlueIn = new FloatParameter(100f);
    }

    public enum VignetteMode { Procedural, Masked }

    public class Vignette : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f), smoothness = new FloatParameter(0.2f);
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.black);
        public VolumeParameter<bool> rounded = new VolumeParameter<bool>(false);
        public VolumeParameter<VignetteMode> mode = new VolumeParameter<VignetteMode>(VignetteMode.Procedural);
    }

    public class LiftGammaGain : VolumeComponent { public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f)); }
}
