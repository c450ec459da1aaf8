using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// A hidden object kept across scene loads that carries a plug-in's coroutines and upkeep
    /// components, so they outlive the plug-in's own object.
    /// </summary>
    internal sealed class PluginHost : MonoBehaviour
    {
        private PluginLifetime? _lifetime;

        internal static PluginHost Create(string name, PluginLifetime lifetime)
        {
            GameObject go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            PluginHost host = go.AddComponent<PluginHost>();
            host._lifetime = lifetime;
            return host;
        }

        private void OnDestroy() => _lifetime?.OnHostDestroyed(Time.frameCount);
    }
}
