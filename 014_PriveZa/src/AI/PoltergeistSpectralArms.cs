/*
 * Attaches a per-victim component that clones the shared claw template under the victim and tints
 * it with a runtime copy of the phase material. Each LateUpdate it snaps four claw bones onto the
 * victim's matching forearm and hand bones. The component checks the victim's
 * PoltergeistPossessionLock every frame and removes itself as soon as the lock stops holding or
 * the victim dies. A render-pipeline camera callback switches the renderer off when the local
 * player is the victim and their body model renders as shadows only.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace PriveZa.AI
{
    // While a victim is possessed, shows spectral claw arms cloned from the
    // creature's kit and posed each frame on the victim's own arm and hand bones.
    // The arms are hidden from the victim's own camera while their body model
    // renders shadows only.
    [DefaultExecutionOrder(100)]
    public sealed class PoltergeistSpectralArms : MonoBehaviour
    {
        private static PoltergeistConfig Cfg
        {
            get { return Plugin.ModConfig; }
        }

        // Victim arm/hand bone -> kit claw bone, matched by name.
        private static readonly ValueTuple<string, string>[] BonePairs = new ValueTuple<string, string>[]
        {
            new ValueTuple<string, string>("arm.L_lower", "arm_bot.L"),
            new ValueTuple<string, string>("arm.R_lower", "arm_bot.R"),
            new ValueTuple<string, string>("hand.L", "hand.L"),
            new ValueTuple<string, string>("hand.R", "hand.R")
        };

        private PlayerControllerB _victim;
        private GameObject _rig;
        private SkinnedMeshRenderer _renderer;
        private Material _material;
        private Transform[] _victimBones;
        private Transform[] _clawBones;
        /// <summary>
        /// Each entry is the claw bone's rotation relative to its victim bone, captured once at
        /// build time.
        /// </summary>
        private Quaternion[] _rotationOffsets;

        /// <summary>
        /// The poltergeist argument is only null-checked. A victim that already has the component
        /// is left as it is, so a victim gets at most one instance.
        /// </summary>
        internal static void Attach(PlayerControllerB victim, PoltergeistAI poltergeist)
        {
            if (victim == null || poltergeist == null || Cfg == null)
            {
                return;
            }

            if (victim.GetComponent<PoltergeistSpectralArms>() != null)
            {
                return;
            }

            victim.gameObject.AddComponent<PoltergeistSpectralArms>().Configure(victim);
        }

        internal static void Detach(PlayerControllerB victim)
        {
            if (victim == null)
            {
                return;
            }

            PoltergeistSpectralArms arms = victim.GetComponent<PoltergeistSpectralArms>();
            if (arms != null)
            {
                arms.TearDown();
            }
        }

        // Initial setup. On failure the component destroys itself.
        private void Configure(PlayerControllerB victim)
        {
            _victim = victim;
            try
            {
                if (!TryBuildRig())
                {
                    TearDown();
                    return;
                }

                // The subscription happens only after a successful build. A failed build never
                // receives camera callbacks, and TearDown's unsubscribe is harmless either way.
                RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            }
            catch (Exception exc)
            {
                PoltergeistAI.LogPossession("Spectral arms failed to attach: " + exc);
                TearDown();
            }
        }

        private void LateUpdate()
        {
            // The lock is looked up again every frame, so removing or releasing it from elsewhere
            // is enough to take the arms down.
            PoltergeistPossessionLock possessionLock = _victim != null ? _victim.GetComponent<PoltergeistPossessionLock>() : null;
            if (possessionLock == null || !possessionLock.Holds || _victim.isPlayerDead)
            {
                TearDown();
                return;
            }

            if (_victimBones == null)
            {
                return;
            }

            float lift = 0.08f;
            for (int i = 0; i < _victimBones.Length; i++)
            {
                Transform victimBone = _victimBones[i];
                Transform clawBone = _clawBones[i];
                if (victimBone == null || clawBone == null)
                {
                    continue;
                }

                // Each claw bone is snapped to world position with a fixed 0.08 world-up lift. The
                // rig's 0.8 scale does not change this placement.
                clawBone.position = victimBone.position + Vector3.up * lift;
                // Reapplying the offset from TryBuildRig reproduces the claw's build-time rotation
                // exactly. If the victim bone later turns 30 degrees, the claw turns the same 30
                // degrees.
                clawBone.rotation = victimBone.rotation * _rotationOffsets[i];
            }
        }

        private bool TryBuildRig()
        {
            GameObject template = PassengerRigClone.ResolveArmTemplate();
            if (template == null)
            {
                return false;
            }

            Transform metarig = _victim.transform.Find("ScavengerModel/metarig");
            if (metarig == null)
            {
                PoltergeistAI.LogPossession("Spectral arms: victim has no ScavengerModel/metarig; skipping.");
                return false;
            }

            // Parenting to the victim makes the rig follow them; it is instantiated inactive
            // because the template is inactive.
            _rig = UnityEngine.Object.Instantiate(template, _victim.transform);
            _rig.name = "PoltergeistSpectralArms";
            float scale = 0.8f;
            _rig.transform.localScale = Vector3.one * scale;
            _rig.SetActive(true);
            _renderer = _rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (_renderer == null)
            {
                return false;
            }

            Material phase = Plugin.PhaseMaterial;
            // Without a phase material, the renderer keeps the kit material copied with the
            // template.
            if (phase != null)
            {
                // The material is copied per instance so that tinting does not change the shared
                // phase material. TearDown destroys the copy.
                _material = new Material(phase) { name = "Poltergeist_SpectralArms_Runtime" };
                Color color = Plugin.ResolvePhaseLightColor();
                if (_material.HasProperty("_BaseColor"))
                {
                    // Only the RGB values come from the phase light colour; the material's own
                    // _BaseColor alpha is kept.
                    color.a = _material.GetColor("_BaseColor").a;
                    _material.SetColor("_BaseColor", color);
                }

                _renderer.sharedMaterial = _material;
            }

            int count = BonePairs.Length;
            _victimBones = new Transform[count];
            _clawBones = new Transform[count];
            _rotationOffsets = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                _victimBones[i] = PassengerRigClone.FindDeep(metarig, BonePairs[i].Item1);
                _clawBones[i] = PassengerRigClone.FindDeep(_rig.transform, BonePairs[i].Item2);
                // One unresolved pair fails the whole build. Configure then tears down, which
                // destroys the partly built rig.
                if (_victimBones[i] == null || _clawBones[i] == null)
                {
                    PoltergeistAI.LogPossession("Spectral arms: bone pair " + BonePairs[i].Item1 + " -> " + BonePairs[i].Item2 + " did not resolve; skipping.");
                    return false;
                }

                _rotationOffsets[i] = Quaternion.Inverse(_victimBones[i].rotation) * _clawBones[i].rotation;
            }

            return true;
        }

        /// <summary>
        /// The camera argument is not consulted, so the result applies to every camera that renders
        /// after this point.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_renderer == null || _victim == null)
            {
                return;
            }

            bool localVictim = GameNetworkManager.Instance != null && _victim == GameNetworkManager.Instance.localPlayerController;
            bool shadowsOnly = _victim.thisPlayerModel != null && _victim.thisPlayerModel.shadowCastingMode == ShadowCastingMode.ShadowsOnly;
            // Rendering is switched off only when both conditions hold; other clients, and a
            // victim whose model is not shadows-only, still see the arms.
            _renderer.forceRenderingOff = localVictim & shadowsOnly;
        }

        private void TearDown()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            if (_rig != null)
            {
                UnityEngine.Object.Destroy(_rig);
                _rig = null;
            }

            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }

            _victimBones = null;
            _clawBones = null;
            // Destroying the component triggers OnDestroy. _rig and _material are already null by
            // then, so they are not destroyed twice.
            UnityEngine.Object.Destroy(this);
        }

        /// <summary>
        /// Covers destruction that does not go through TearDown, such as the victim object itself
        /// being destroyed.
        /// </summary>
        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            if (_rig != null)
            {
                UnityEngine.Object.Destroy(_rig);
            }

            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }
    }
}
