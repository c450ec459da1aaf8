/*
 * Flickers a player's lights and drives the creature's reveal, vanish and spotlight presentation.
 * A server-side reveal bumps the visibility sequence and writes the reveal and spotlight state to
 * network variables and client RPCs, or applies it locally when RPCs can't be sent.
 * ApplyVisibility then cross-fades the body renderers against "camo shell" copies whose cloned
 * materials are driven through dissolve and emission properties. The shells are built once, from
 * the renderers CaptureVisuals collects, using a bundled dissolve material or the first shader
 * found in a fallback list. _visSeq and _appliedVisSeq let a newer visibility change cancel an
 * older fade, and _flashlightHarassLights pairs each AcquireLightBaseline call with a
 * ReleaseLightBaseline call.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace ZenmeVex.AI;

public sealed partial class DreadweaverAI
{
    /// <summary>
    /// Each pass sets every captured light either fully off or to a random 10–100% of its captured
    /// baseline, then waits 0.04–0.11 s. Passes repeat until the clamped duration ends, and then
    /// the baselines are restored. The seeded System.Random gives the same seed the same sequence
    /// of off/dim choices and waits, though how many passes fit depends on frame timing.
    /// </summary>
    private IEnumerator FlashlightHarassRoutine(PlayerControllerB player, int seed, float duration)
    {
        // Capturing first restores any earlier capture, so starting a new routine never stacks
        // baselines from a previous one.
        CaptureFlashlightHarassLights(player);
        // The player has no enabled lights to flicker, so the routine waits one frame so its
        // handle has been assigned, then clears it and ends.
        if (_flashlightHarassLights.Count == 0)
        {
            yield return null;
            _flashlightHarassRoutine = null;
            yield break;
        }

        var random = new System.Random(seed);
        // The duration is clamped to 0.15–1.2 s, e.g. 5 s becomes 1.2 s and 0.05 s becomes 0.15 s.
        var endTime = Time.time + Mathf.Clamp(duration, 0.15f, 1.2f);
        while (Time.time < endTime)
        {
            for (var i = 0; i < _flashlightHarassLights.Count; i++)
            {
                var harassed = _flashlightHarassLights[i];
                // A Light destroyed mid-routine compares equal to null under Unity's object check
                // and is skipped instead of throwing.
                if (harassed.Light == null) continue;
                // When a torch is rolled, the outage starts hard instead of swelling
                // from a dim glow back to a "flicker".
                harassed.Light.intensity = random.NextDouble() < 0.5
                    ? 0f
                    : harassed.Intensity * Mathf.Lerp(0.1f, 1f, (float)random.NextDouble());
            }

            // A fresh random wait after every pass makes the flicker rate irregular, e.g. a roll
            // of 0.5 waits 0.075 s.
            yield return new WaitForSeconds(Mathf.Lerp(0.04f, 0.11f, (float)random.NextDouble()));
        }

        // This end path restores only when the routine runs to completion. StopFlashlightHarass
        // covers the case where it is stopped early.
        RestoreFlashlightHarass();
        _flashlightHarassRoutine = null;
    }

    /// <summary>
    /// Rebuilds _flashlightHarassLights from the helmet light plus the bulb and glow lights of a
    /// held and a pocketed FlashlightItem.
    /// </summary>
    private void CaptureFlashlightHarassLights(PlayerControllerB player)
    {
        RestoreFlashlightHarass();
        if (player == null) return;

        AddFlashlightHarassLight(player.helmetLight);
        // The `as` cast yields null for any held item that is not a FlashlightItem, so only real
        // flashlights add bulbs.
        var heldLight = player.currentlyHeldObjectServer as FlashlightItem;
        if (heldLight != null)
        {
            AddFlashlightHarassLight(heldLight.flashlightBulb);
            AddFlashlightHarassLight(heldLight.flashlightBulbGlow);
        }

        // Capture the pocketed flashlight too, but avoid duplicates
        // when the flashlight is actually held.
        var pocketedLight = player.pocketedFlashlight as FlashlightItem;
        if (pocketedLight != null && pocketedLight != heldLight)
        {
            AddFlashlightHarassLight(pocketedLight.flashlightBulb);
            AddFlashlightHarassLight(pocketedLight.flashlightBulbGlow);
        }
    }

    private void AddFlashlightHarassLight(Light light)
    {
        // Null and disabled lights are skipped, so a flashlight that is switched off stays dark
        // and never lights up during the flicker.
        if (light == null || !light.enabled) return;
        // The baseline from AcquireLightBaseline is the intensity the flicker scales. Each add
        // here must be matched by the release in RestoreFlashlightHarass.
        _flashlightHarassLights.Add(new FlickerLight { Light = light, Intensity = AcquireLightBaseline(light) });
    }

    private void RestoreFlashlightHarass()
    {
        // Releases every captured entry's baseline and then clears the list, so a second call
        // finds nothing and releases nothing twice.
        for (var i = 0; i < _flashlightHarassLights.Count; i++) ReleaseLightBaseline(_flashlightHarassLights[i].Light);
        _flashlightHarassLights.Clear();
    }

    /// <summary>
    /// StopCoroutine prevents the routine's own restore at its end from running, so the restore has
    /// to happen here.
    /// </summary>
    private void StopFlashlightHarass()
    {
        if (_flashlightHarassRoutine != null)
        {
            StopCoroutine(_flashlightHarassRoutine);
            _flashlightHarassRoutine = null;
        }
        RestoreFlashlightHarass();
    }

    // ---------------------------------------------------------------------
    // Reveal and active camo
    // ---------------------------------------------------------------------

    private void RevealServer(float flickerSeconds)
    {
        // A negative flicker time is treated as zero.
        var duration = Mathf.Max(0f, flickerSeconds);
        // Logical visibility and the new sequence are set before anything is sent, so any fade
        // still running with the old sequence sees the mismatch and aborts.
        _logicalVisible = true;
        _visSeq++;

        // Materialization is presentation-only until the shell dissolve has had time
        // to get close to fully opaque. Logical visibility/walls/targeting are already
        // enabled above, but idle/death must wait until this gate.
        _presentationReadyAt = Time.time + duration * 0.72f;

        // The network variables carry the same reveal state as the RPC. _networkRevealSequence is
        // incremented on every reveal, so a repeat reveal with otherwise identical values still
        // changes it.
        if (IsServer && CanSendRpc)
        {
            _networkVisible.Value = true;
            _networkVisibilitySequence.Value = _visSeq;
            _networkStage.Value = (int)_stage;
            _networkPresentation.Value = (int)_pendingPresentation;
            _networkFacingYaw.Value = transform.eulerAngles.y;
            _networkFacingLockDuration.Value = RevealFacingLockSeconds;
            // The 0.72 factor matches the point at which ActiveCamoVisibilityRoutine turns the
            // body renderers and colliders back on (t >= 0.72). E.g. a 1 s reveal becomes
            // presentation-ready after 0.72 s.
            _networkPresentationReadyDelay.Value = duration * 0.72f;
            _networkRevealSequence.Value = _networkRevealSequence.Value + 1;
        }

        // When RPCs are available the flicker duration travels to clients. Otherwise
        // ApplyVisibility gets 0, which takes its instant branch with no fade.
        if (CanSendRpc) SetVisibilityClientRpc(true, _visSeq, duration);
        else ApplyVisibility(true, _visSeq, 0f);

        EnableCreatureSpotlightServer();
    }

    private void EnableCreatureSpotlightServer()
    {
        // The spotlight is gated by config. When it is disabled, _spotlightActive stays false and
        // RefreshCreatureSpotlightServer does nothing.
        if (!CreatureSpotlightEnabled) return;
        _spotlightActive = true;
        RefreshCreatureSpotlightServer();
    }

    private void RefreshCreatureSpotlightServer()
    {
        // The spotlight only runs on the server while the spotlight is active and enabled in
        // config. Clients only apply what they receive.
        if (!IsServer || !_spotlightActive || !CreatureSpotlightEnabled) return;

        ResolveCreatureSpotlightProfile(out var intensity, out var angle, out var range, out var height, out var color);
        // Floats are compared exactly against the last published profile. On the first call
        // _spotlightProfilePublished is false, so the profile is always sent once.
        if (_spotlightProfilePublished &&
            intensity == _spotlightIntensity && angle == _spotlightAngle && range == _spotlightRange &&
            height == _spotlightHeight && color == _spotlightColor)
        {
            return; // No allocation or RPC while the profile is unchanged.
        }

        _spotlightIntensity = intensity;
        _spotlightAngle = angle;
        _spotlightRange = range;
        _spotlightHeight = height;
        _spotlightColor = color;
        // Without RPCs _spotlightProfilePublished is never set, so every refresh re-applies the
        // profile locally rather than short-circuiting.
        if (CanSendRpc)
        {
            _spotlightProfilePublished = true;
            _networkSpotlightActive.Value = true;
            _networkSpotlightIntensity.Value = _spotlightIntensity;
            _networkSpotlightAngle.Value = _spotlightAngle;
            _networkSpotlightRange.Value = _spotlightRange;
            _networkSpotlightHeight.Value = _spotlightHeight;
            _networkSpotlightColor.Value = _spotlightColor;
            SetCreatureSpotlightClientRpc(true, _spotlightIntensity, _spotlightAngle, _spotlightRange, _spotlightHeight, _spotlightColor);
        }
        else
        {
            ApplyCreatureSpotlight(true, _spotlightIntensity, _spotlightAngle, _spotlightRange, _spotlightHeight, _spotlightColor);
        }
    }

    /// <summary>
    /// Picks scale factors from the behaviour state and sighting stage, then multiplies them into
    /// fixed maxima. E.g. the Long stage gives intensity 18×0.38 = 6.84, angle 42×0.78 = 32.76 and
    /// range 14×0.9 = 12.6.
    /// </summary>
    private void ResolveCreatureSpotlightProfile(out float intensity, out float angle, out float range, out float height, out Vector3 color)
    {
        float strength;
        float angleScale;
        float rangeScale;
        // This branch must come before the next one. Pursuit also appears there, so pursuit before
        // _attackMovementReadyAt gets the bright close-pressure profile and pursuit after it gets
        // this dimmer one.
        if (currentBehaviourStateIndex == StatePursuit && Time.time >= _attackMovementReadyAt)
        {
            strength = 0.42f;
            angleScale = 0.82f;
            rangeScale = 0.86f;
            color = new Vector3(0.38f, 0.52f, 0.58f);
        }
        else if (currentBehaviourStateIndex == StateAttackSetup ||
                 currentBehaviourStateIndex == StateAttackVanishReposition ||
                 currentBehaviourStateIndex == StateCrawlAdvance ||
                 currentBehaviourStateIndex == StatePursuit)
        {
            strength = 1.1f; // close visible pressure
            angleScale = 1.08f;
            rangeScale = 1.05f;
            color = new Vector3(0.56f, 0.90f, 1f);
        }
        else
        {
            switch (_stage)
            {
                case SightingStage.Long:
                    strength = 0.38f; // watcher, not turret/stage spotlight
                    angleScale = 0.78f;
                    rangeScale = 0.90f;
                    color = new Vector3(0.52f, 0.68f, 0.78f);
                    break;
                case SightingStage.Medium:
                    strength = 0.62f;
                    angleScale = 0.90f;
                    rangeScale = 0.96f;
                    color = new Vector3(0.45f, 0.78f, 0.90f);
                    break;
                default:
                    strength = 0.95f;
                    angleScale = 1.04f;
                    rangeScale = 1.0f;
                    color = new Vector3(0.35f, 0.90f, 1f);
                    break;
            }
        }

        const float maxIntensity = 18f;
        const float maxAngle = 42f;
        const float maxRange = 14f;
        intensity = maxIntensity * strength;
        // With the scales listed here the angle stays between 32.76 and 45.36, so the 5–120 clamp
        // only matters if those scales change.
        angle = Mathf.Clamp(maxAngle * angleScale, 5f, 120f);
        range = maxRange * rangeScale;
        height = 5f;
    }

    private void DisableCreatureSpotlightServer()
    {
        // Returning early when already inactive keeps repeated disables from resending RPCs or
        // network writes.
        if (!_spotlightActive) return;
        _spotlightActive = false;
        // Clearing the published flag makes the next enable republish even if the profile is
        // unchanged, since clients have already been told the light is off.
        _spotlightProfilePublished = false;
        if (IsServer && CanSendRpc) _networkSpotlightActive.Value = false;
        if (CanSendRpc) SetCreatureSpotlightClientRpc(false, 0f, 0f, 0f, 0f, Vector3.zero);
        else ApplyCreatureSpotlight(false, 0f, 0f, 0f, 0f, Vector3.zero);
    }

    private void ApplyCreatureSpotlight(bool active, float intensity, float angle, float range, float height, Vector3 colorVector)
    {
        // A dead creature despawns its spotlight even when asked to activate it, and a later
        // active call spawns a new one.
        if (!active || isEnemyDead)
        {
            if (_spotlight != null)
            {
                _spotlight.Despawn();
                _spotlight = null;
            }
            return;
        }

        var color = new Color(colorVector.x, colorVector.y, colorVector.z);
        if (_spotlight == null)
        {
            // The first activation spawns the light with every value. Later calls reconfigure the
            // existing instance instead of spawning another.
            _spotlight = DreadweaverSpotlight.SpawnAbove(transform, height, intensity, angle, range, color);
            return;
        }
        _spotlight.Configure(intensity, angle, range, height, color);
    }

    private void ApplyVisibility(bool visible, int sequence, float flickerSeconds)
    {
        // Visuals and shells are built lazily here, so the first visibility change pays the setup
        // cost.
        CaptureVisuals();
        EnsureCamoShells();
        _logicalVisible = visible;
        // Storing the sequence is what lets a running fade detect that a newer change has
        // superseded it.
        _appliedVisSeq = sequence;
        if (!visible) ResetFootstepTracking();
        // Any running fade or camo preview is stopped so two routines never fight over the shell
        // renderers and materials.
        if (_flickerRoutine != null) { StopCoroutine(_flickerRoutine); _flickerRoutine = null; }
        if (_camoPreviewRoutine != null) { StopCoroutine(_camoPreviewRoutine); _camoPreviewRoutine = null; }

        // Fades of 0.02 s or less, an inactive component, or a dead creature all switch straight
        // to the final state with the shells hidden.
        if (flickerSeconds <= 0.02f || !isActiveAndEnabled || isEnemyDead)
        {
            SetCamoShellsShown(false);
            SetRenderersShown(visible);
            SetCollidersEnabled(visible);
            return;
        }

        // During a fade the colliders start in the opposite state. An appearing body stays
        // non-solid until t reaches 0.72, and a vanishing one stays solid until
        // VanishColliderDisableFraction.
        SetCollidersEnabled(!visible);
        _flickerRoutine = StartCoroutine(ActiveCamoVisibilityRoutine(visible, sequence, flickerSeconds));
    }

    private IEnumerator ActiveCamoVisibilityRoutine(bool finalVisible, int sequence, float duration)
    {
        var elapsed = 0f;
        // Durations below 0.12 s are raised to 0.12 s, which also keeps the division by
        // safeDuration away from zero.
        var safeDuration = Mathf.Max(0.12f, duration);
        if (finalVisible)
        {
            SetRenderersShown(false);
            SetCamoShellsShown(true);
        }
        else
        {
            SetRenderersShown(true);
            SetCamoShellsShown(true);
        }

        while (elapsed < safeDuration)
        {
            // A stale routine hides the shells and matches the colliders to the current logical
            // visibility. It leaves the body renderers to the newer change.
            if (sequence != _appliedVisSeq)
            {
                SetCamoShellsShown(false);
                SetCollidersEnabled(_logicalVisible);
                yield break;
            }

            var t = Mathf.Clamp01(elapsed / safeDuration);
            if (finalVisible)
            {
                // On appear, dissolve runs from 1 to 0 and intensity from 1.15 to 0.25. E.g. at t
                // = 0.5 the dissolve is 0.5 and the intensity is 0.7.
                ApplyCamoShellProperties(1f - t, Mathf.Lerp(1.15f, 0.25f, t));
                // This is the same 0.72 fraction RevealServer uses for _presentationReadyAt.
                if (t >= 0.72f)
                {
                    SetRenderersShown(true);
                    SetCollidersEnabled(true);
                }
            }
            else
            {
                // On vanish, dissolve rises from 0 to 1 and the glow brightens from 0.65 to 1.35,
                // while the body renderers disappear at 45% of the time.
                ApplyCamoShellProperties(t, Mathf.Lerp(0.65f, 1.35f, t));
                if (t >= 0.45f) SetRenderersShown(false);
                if (t >= VanishColliderDisableFraction) SetCollidersEnabled(false);
            }

            // Elapsed time advances after the properties are applied, so the first frame uses t =
            // 0 and the last frame may never reach t = 1. The block after the loop sets the exact
            // end state.
            elapsed += Time.deltaTime;
            yield return null;
        }

        // The end state is only applied if no newer visibility change has arrived in the final
        // frame.
        if (sequence == _appliedVisSeq)
        {
            SetRenderersShown(finalVisible);
            SetCamoShellsShown(false);
            SetCollidersEnabled(finalVisible);
        }

        _flickerRoutine = null;
    }

    private void StartCamoPreviewServer(float duration)
    {
        // The preview length is clamped to 0.15–1.5 s before being sent, so clients and local play
        // use the same bound.
        var safeDuration = Mathf.Clamp(duration, 0.15f, 1.50f);
        if (CanSendRpc) StartCamoPreviewClientRpc(safeDuration);
        else StartCamoPreview(safeDuration);
    }

    private void StartCamoPreview(float duration)
    {
        if (!isActiveAndEnabled || isEnemyDead) return;
        EnsureCamoShells();
        // With no shells, for example when no camo material or shader was found, the preview does
        // nothing.
        if (_camoShells.Count == 0) return;
        if (_camoPreviewRoutine != null) { StopCoroutine(_camoPreviewRoutine); _camoPreviewRoutine = null; }
        _camoPreviewRoutine = StartCoroutine(CamoPreviewRoutine(duration));
    }

    /// <summary>
    /// Shows the shells over the still-visible body, ramping dissolve from 0.15 to 0.85, then hides
    /// them. The body renderers and colliders are never touched.
    /// </summary>
    private IEnumerator CamoPreviewRoutine(float duration)
    {
        SetCamoShellsShown(true);
        var elapsed = 0f;
        var safeDuration = Mathf.Max(0.12f, duration);
        while (elapsed < safeDuration)
        {
            var t = Mathf.Clamp01(elapsed / safeDuration);
            ApplyCamoShellProperties(Mathf.Lerp(0.15f, 0.85f, t), Mathf.Lerp(0.8f, 1.25f, t));
            elapsed += Time.deltaTime;
            yield return null;
        }
        SetCamoShellsShown(false);
        _camoPreviewRoutine = null;
    }

    /// <summary>
    /// The glow is clamped to 0–1, and the edge color blends by intensity − 0.4. E.g. intensity
    /// 1.15 gives glow 1 (edge width 0.14, emission 5.0) and blend 0.75, while intensity 0.25 gives
    /// blend 0, the pure first color.
    /// </summary>
    private void ApplyCamoShellProperties(float dissolve, float intensity)
    {
        var glow = Mathf.Clamp01(intensity);
        var edge = Color.Lerp(new Color(0.35f, 0.95f, 1f, 0.55f), new Color(0.75f, 1f, 1f, 0.85f), Mathf.Clamp01(intensity - 0.4f));
        for (var i = 0; i < _camoShells.Count; i++)
        {
            var shell = _camoShells[i];
            // Shells whose material array is missing are skipped rather than stopping the loop.
            if (shell?.Materials == null) continue;
            for (var m = 0; m < shell.Materials.Length; m++)
            {
                var material = shell.Materials[m];
                if (material == null) continue;
                SetMaterialFloatIfPresent(material, DissolveId, dissolve);
                SetMaterialFloatIfPresent(material, DissolveAmountId, dissolve);
                // Cutoff runs at 85% of the dissolve value, e.g. dissolve 0.6 gives 0.51, while
                // AlphaCutoff follows the dissolve directly.
                SetMaterialFloatIfPresent(material, CutoffId, Mathf.Clamp01(dissolve * 0.85f));
                SetMaterialFloatIfPresent(material, AlphaCutoffId, Mathf.Clamp01(dissolve));
                SetMaterialFloatIfPresent(material, EdgeWidthId, Mathf.Lerp(0.035f, 0.14f, glow));
                SetMaterialFloatIfPresent(material, EmissionIntensityId, Mathf.Lerp(1.5f, 5.0f, glow));
                SetMaterialFloatIfPresent(material, EmissiveIntensityId, Mathf.Lerp(1.5f, 5.0f, glow));
                SetMaterialColorIfPresent(material, EdgeColorId, edge);
                SetMaterialColorIfPresent(material, EmissionColorId, edge * Mathf.Lerp(1.4f, 3.5f, glow));
                SetMaterialColorIfPresent(material, EmissiveColorId, edge * Mathf.Lerp(1.4f, 3.5f, glow));
            }
        }
    }

    private void SetCamoShellsShown(bool shown)
    {
        // Ensuring the shells here means hiding or showing them works even if no visibility change
        // has built them yet.
        EnsureCamoShells();
        for (var i = 0; i < _camoShells.Count; i++)
        {
            var renderer = _camoShells[i]?.Renderer;
            if (renderer != null) renderer.enabled = shown;
        }
    }

    /// <summary>
    /// Each setter checks HasProperty first, so a shader lacking a property is silently skipped.
    /// This lets one set of calls drive both the bundled and the fallback shaders.
    /// </summary>
    private static void SetMaterialFloatIfPresent(Material material, string propertyName, float value)
    {
        if (material != null && material.HasProperty(propertyName)) material.SetFloat(propertyName, value);
    }

    private static void SetMaterialColorIfPresent(Material material, string propertyName, Color value)
    {
        if (material != null && material.HasProperty(propertyName)) material.SetColor(propertyName, value);
    }

    private static void SetMaterialFloatIfPresent(Material material, int propertyId, float value)
    {
        if (material != null && material.HasProperty(propertyId)) material.SetFloat(propertyId, value);
    }

    private static void SetMaterialColorIfPresent(Material material, int propertyId, Color value)
    {
        if (material != null && material.HasProperty(propertyId)) material.SetColor(propertyId, value);
    }

    /// <summary>
    /// Runs once per instance. Renderers include inactive children, and those under transforms
    /// flagged by IsRuntimeHelperTransform are left out. The enabled state of every renderer and
    /// collider is recorded at capture time.
    /// </summary>
    private void CaptureVisuals()
    {
        if (_visualsCaptured) return;
        _visualsCaptured = true;
        var renderers = GetComponentsInChildren<Renderer>(true);
        var filtered = new System.Collections.Generic.List<Renderer>(renderers.Length);
        for (var i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (renderer != null && !IsRuntimeHelperTransform(renderer.transform)) filtered.Add(renderer);
        }
        _bodyRenderers = filtered.ToArray();
        _bodyRendererDefaults = new bool[_bodyRenderers.Length];
        for (var i = 0; i < _bodyRenderers.Length; i++) _bodyRendererDefaults[i] = _bodyRenderers[i].enabled;

        _bodyColliders = GetComponentsInChildren<Collider>(true);
        _bodyColliderDefaults = new bool[_bodyColliders.Length];
        // A null collider records false instead of throwing.
        for (var i = 0; i < _bodyColliders.Length; i++) _bodyColliderDefaults[i] = _bodyColliders[i] != null && _bodyColliders[i].enabled;
    }

    private void EnsureCamoShells()
    {
        if (_camoShellsCreated) return;
        // The flag is set before the template check, so if no material or shader is found, shell
        // creation is not retried on later calls.
        _camoShellsCreated = true;
        // CaptureVisuals must run before any shell exists, or the shell renderers created below
        // would be captured as body renderers.
        CaptureVisuals();
        var template = CreateCamoShellMaterial();
        if (template == null) return;

        for (var i = 0; i < _bodyRenderers.Length; i++)
        {
            var renderer = _bodyRenderers[i];
            if (renderer == null) continue;
            // Only skinned and plain mesh renderers get shells. Any other renderer type is left
            // without one.
            if (renderer is SkinnedMeshRenderer skinned) CreateSkinnedCamoShell(skinned, template);
            else if (renderer is MeshRenderer meshRenderer) CreateMeshCamoShell(meshRenderer, template);
        }

        // Shell renderers hold their own cloned Material instances. Only the shared
        // source/template is destroyed.
        Object.Destroy(template);
        if (DebugLogs)
        {
            var materialSource = _usingBundledCamoMaterial ? "bundled dissolve material" : "runtime fallback material";
            Plugin.Log?.LogInfo($"[DreadweaverAI] Created {_camoShells.Count} active-camo shell renderer(s) using {materialSource}.");
        }
    }

    /// <summary>
    /// The shell is parented to the source with an identity local transform and shares its mesh,
    /// bones and root bone, so it follows and deforms with the animated body. It starts disabled,
    /// and shadows are off.
    /// </summary>
    private void CreateSkinnedCamoShell(SkinnedMeshRenderer source, Material template)
    {
        if (source.sharedMesh == null) return;
        var go = new GameObject("_DreadweaverCamoShell_" + source.name);
        go.hideFlags = HideFlags.DontSave;
        go.layer = source.gameObject.layer;
        go.transform.SetParent(source.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        var shell = go.AddComponent<SkinnedMeshRenderer>();
        shell.sharedMesh = source.sharedMesh;
        shell.bones = source.bones;
        shell.rootBone = source.rootBone;
        shell.localBounds = source.localBounds;
        // The shell updates even when offscreen, so it keeps deforming with the bones it shares.
        shell.updateWhenOffscreen = true;
        shell.forceRenderingOff = false;
        shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        shell.receiveShadows = false;
        shell.sharedMaterials = CreateCamoMaterialArray(source.sharedMaterials, template);
        shell.enabled = false;
        // Materials holds the array read back from sharedMaterials, which ApplyCamoShellProperties
        // later writes into.
        _camoShells.Add(new CamoShellRenderer { Renderer = shell, Materials = shell.sharedMaterials });
    }

    private void CreateMeshCamoShell(MeshRenderer source, Material template)
    {
        var filter = source.GetComponent<MeshFilter>();
        // Renderers without a MeshFilter or mesh get no shell.
        if (filter == null || filter.sharedMesh == null) return;
        var go = new GameObject("_DreadweaverCamoShell_" + source.name);
        go.hideFlags = HideFlags.DontSave;
        go.layer = source.gameObject.layer;
        go.transform.SetParent(source.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        var meshFilter = go.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = filter.sharedMesh;
        var shell = go.AddComponent<MeshRenderer>();
        shell.forceRenderingOff = false;
        shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        shell.receiveShadows = false;
        shell.sharedMaterials = CreateCamoMaterialArray(source.sharedMaterials, template);
        shell.enabled = false;
        _camoShells.Add(new CamoShellRenderer { Renderer = shell, Materials = shell.sharedMaterials });
    }

    private Material[] CreateCamoMaterialArray(Material[] sourceMaterials, Material template)
    {
        // At least one clone is made even for a source with no materials. E.g. 3 source materials
        // give 3 clones, and null gives 1.
        var count = Mathf.Max(1, sourceMaterials?.Length ?? 0);
        var materials = new Material[count];
        for (var i = 0; i < count; i++)
        {
            var source = sourceMaterials != null && i < sourceMaterials.Length ? sourceMaterials[i] : null;
            var material = new Material(template)
            {
                // Never mutate a source material and never preserve source opaque render
                // state. Fade applies only to these shell clones.
                name = "M_DreadweaverActiveCamoRuntime"
            };
            var sourceTexture = source != null ? source.mainTexture : null;
            // The source's main texture is copied into whichever of these texture slots the camo
            // shader declares.
            SetMaterialTextureIfPresent(material, "_BaseColorMap", sourceTexture);
            SetMaterialTextureIfPresent(material, "_MainTex", sourceTexture);
            SetMaterialTextureIfPresent(material, "_BaseMap", sourceTexture);
            ConfigureCamoMaterial(material);
            ApplySourceTintToCamoMaterial(material, source);
            materials[i] = material;
        }
        return materials;
    }

    /// <summary>
    /// Prefers a clone of the bundled dissolve material when its shader passes IsUsableCamoShader.
    /// Otherwise it builds a material from the first shader found in the fallback list, and returns
    /// null only if none is found.
    /// </summary>
    private Material CreateCamoShellMaterial()
    {
        var bundled = LoadBundledDissolveMaterial();
        if (bundled != null && IsUsableCamoShader(bundled.shader))
        {
            _usingBundledCamoMaterial = true;
            var material = new Material(bundled) { name = "M_DreadweaverBundledDissolveRuntime" };
            ConfigureCamoMaterial(material);
            return material;
        }

        // The warning is logged only while _loggedCamoFallback is still clear.
        if (bundled != null && !_loggedCamoFallback)
        {
            _loggedCamoFallback = true;
            var shaderName = bundled.shader != null ? bundled.shader.name : "<null>";
            Plugin.Log?.LogWarning("[DreadweaverAI] Bundled Dreadweaver camo material shader '" + shaderName + "' was not usable; using runtime fallback.");
        }

        var shader = Shader.Find("HDRP/Lit") ??
                     Shader.Find("HDRP/Unlit") ??
                     Shader.Find("Universal Render Pipeline/Lit") ??
                     Shader.Find("Universal Render Pipeline/Unlit") ??
                     Shader.Find("Standard") ??
                     Shader.Find("Unlit/Transparent") ??
                     Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                     Shader.Find("Sprites/Default") ??
                     Shader.Find("Unlit/Color") ??
                     Shader.Find("Diffuse");
        if (shader == null) return null;
        _usingBundledCamoMaterial = false;
        var fallback = new Material(shader) { name = "M_DreadweaverActiveCamoFallback" };
        ConfigureCamoMaterial(fallback);
        return fallback;
    }

    /// <summary>
    /// Tries four fixed asset keys in order, then scans every asset name for a ".mat" containing
    /// "dissolve". Backslashes are normalized only for that match, and the original name is used to
    /// load. Returns null if there is no asset bundle or nothing matches.
    /// </summary>
    private static Material LoadBundledDissolveMaterial()
    {
        if (Plugin.ModAssets == null) return null;
        var preferred = new[]
        {
            "M_DreadweaverDissolveCamo",
            "assets/dreadweaver/materials/m_dreadweaverdissolvecamo.mat",
            "Shader Graphs_Dissolve_Dissolve_Metallic",
            "assets/shadergraph_dissolve/hdrp/materials/shader graphs_dissolve_dissolve_metallic.mat"
        };
        for (var i = 0; i < preferred.Length; i++)
        {
            var material = Plugin.ModAssets.LoadAsset<Material>(preferred[i]);
            if (material != null) return material;
        }

        var names = Plugin.ModAssets.GetAllAssetNames();
        for (var i = 0; i < names.Length; i++)
        {
            var name = names[i].Replace('\\', '/');
            var isDissolve = name.IndexOf("dissolve", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isDissolve || !name.EndsWith(".mat", System.StringComparison.OrdinalIgnoreCase)) continue;
            var material = Plugin.ModAssets.LoadAsset<Material>(names[i]);
            if (material != null) return material;
        }

        return null;
    }

    private static bool IsUsableCamoShader(Shader shader)
    {
        // Unsupported shaders are refused before the name checks, so even a prefixed name fails if
        // the shader cannot run.
        if (shader == null || !shader.isSupported) return false;
        var name = shader.name ?? string.Empty;
        // A ZENRIRIX/ prefix always passes. Any other name is refused if it contains InternalError,
        // Shader Graph, or Dissolve.
        if (name.StartsWith("ZENRIRIX/", System.StringComparison.OrdinalIgnoreCase)) return true;
        return name.IndexOf("InternalError", System.StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Hidden/InternalErrorShader", System.StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Shader Graph", System.StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Dissolve", System.StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Pushes the material toward transparent, double-sided, non-depth-writing rendering with a
    /// faint tint and a bright edge. Each property setter skips names the shader lacks, while the
    /// render queue, RenderType tag and keywords are applied unconditionally.
    /// </summary>
    private static void ConfigureCamoMaterial(Material material)
    {
        if (material == null) return;
        var faintTint = new Color(0.08f, 0.48f, 0.55f, 0.38f);
        var edge = new Color(0.12f, 0.95f, 1f, 1f);
        SetMaterialColorIfPresent(material, "_BaseColor", faintTint);
        SetMaterialColorIfPresent(material, "_Color", faintTint);
        SetMaterialColorIfPresent(material, "_UnlitColor", faintTint);
        SetMaterialColorIfPresent(material, "_TintColor", faintTint);
        SetMaterialColorIfPresent(material, "_EdgeColor", edge);
        SetMaterialColorIfPresent(material, "_EmissionColor", edge * 2.5f); // HDRP Lit/Graph
        SetMaterialColorIfPresent(material, "_EmissiveColor", edge * 2.5f); // Unlit graph
        SetMaterialFloatIfPresent(material, "_SurfaceType", 1f);     // HDRP transparent
        SetMaterialFloatIfPresent(material, "_BlendMode", 0f);       // Alpha
        SetMaterialFloatIfPresent(material, "_ZWrite", 0f);
        SetMaterialFloatIfPresent(material, "_SrcBlend", 5f);
        SetMaterialFloatIfPresent(material, "_DstBlend", 10f);
        SetMaterialFloatIfPresent(material, "_AlphaSrcBlend", 1f);
        SetMaterialFloatIfPresent(material, "_AlphaDstBlend", 10f);
        SetMaterialFloatIfPresent(material, "_Mode", 3f);            // Fallback transparent
        SetMaterialFloatIfPresent(material, "_CullMode", 0f);
        SetMaterialFloatIfPresent(material, "_Cull", 0f);
        SetMaterialFloatIfPresent(material, "_DoubleSidedEnable", 1f);
        SetMaterialFloatIfPresent(material, "_Dissolve", 0f);
        SetMaterialFloatIfPresent(material, "_DissolveAmount", 0f);
        SetMaterialFloatIfPresent(material, "_EdgeWidth", 0.08f);
        SetMaterialFloatIfPresent(material, "_EdgeColorIntensity", 4.25f);
        SetMaterialFloatIfPresent(material, "_NoiseScale", 26f);
        SetMaterialFloatIfPresent(material, "_Alpha", 0.38f);
        // The tag, the 3000 queue and the keywords are set regardless of shader, so even a
        // fallback shader with none of the properties above is queued with transparent geometry.
        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = 3000;
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHATESTENABLE_ON");
    }
}
