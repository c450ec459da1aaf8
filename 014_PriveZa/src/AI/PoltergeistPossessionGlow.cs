/*
 * Hangs a point light just ahead of a possessed player's camera, or their body when there is no
 * camera, while their possession lock holds. Attach adds at most one component per player, and
 * that component builds a separate light object under the anchor. Each frame it checks the lock
 * and the victim's death, and tears itself and the light down when either ends.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace PriveZa.AI;

/// <summary>
/// A constant lamp attached to the possessed player, so that while one survivor
/// is possessed you can see where the presence is coming from.
/// </summary>
public sealed class PoltergeistPossessionGlow : MonoBehaviour
{
    private GameNetcodeStuff.PlayerControllerB _victim;
    private GameObject _host;
    private Light _light;

    private static PoltergeistConfig Cfg => Plugin.ModConfig;

    internal static void Attach(PlayerControllerB victim)
    {
        if (victim == null || Cfg == null) return;
        // Returning early when a glow already exists keeps one light per player across repeated
        // attaches.
        if (victim.GetComponent<PoltergeistPossessionGlow>() != null) return;
        victim.gameObject.AddComponent<PoltergeistPossessionGlow>().Configure(victim);
    }

    internal static void Detach(PlayerControllerB victim)
    {
        if (victim == null) return;
        var component = victim.GetComponent<PoltergeistPossessionGlow>();
        if (component != null) component.TearDown();
    }

    private void Configure(PlayerControllerB victim)
    {
        _victim = victim;

        try
        {
            // Parented to the camera rather than the body, so the head bobbing
            // and the turning are the player's own and the light never swims.
            var anchor = victim.gameplayCamera != null
                ? victim.gameplayCamera.transform
                : victim.transform;

            _host = new GameObject("PoltergeistPossessionGlow");
            // Passing false keeps local coordinates, so the 0.28 offset puts the light just in
            // front of the anchor along its forward axis.
            _host.transform.SetParent(anchor, false);
            _host.transform.localPosition = new Vector3(0f, 0f, 0.28f);

            float intensity = Mathf.Max(0f, 10f);
            if (intensity > 0f)
            {
                _light = _host.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Plugin.ResolvePhaseLightColor();
                _light.intensity = intensity;
                _light.range = Mathf.Max(0.5f, 3f);
                _light.shadows = LightShadows.None;
                _light.renderMode = LightRenderMode.ForcePixel;
            }
        }
        catch (System.Exception ex)
        {
            PoltergeistAI.LogPossession($"Possession glow failed to attach: {ex}");
            // Tearing down here removes a half-built host object as well as this component.
            TearDown();
        }
    }

    private void LateUpdate()
    {
        var possessionLock = _victim != null ? _victim.GetComponent<PoltergeistPossessionLock>() : null;
        // When _victim is null the lock is null too, so the check stops before it reads
        // isPlayerDead.
        if (possessionLock == null || !possessionLock.Holds || _victim.isPlayerDead)
            TearDown();
    }

    private void TearDown()
    {
        if (_host != null)
            Object.Destroy(_host);
        _host = null;
        _light = null;
        Destroy(this);
    }

    private void OnDestroy()
    {
        // This covers destruction that skips TearDown. The host is parented to the camera, not to
        // this object, so it would otherwise outlive the component.
        if (_host != null)
            Object.Destroy(_host);
    }
}
