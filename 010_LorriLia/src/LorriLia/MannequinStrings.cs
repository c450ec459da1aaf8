using UnityEngine;
using UnityEngine.Rendering;

namespace LorriLia
{
    /// <summary>
    /// The Mannequin's two strings: each runs from a hand point on her
    /// controller down to the matching attachment point on the puppet. The
    /// controller is lifted under the ceiling, copies the puppet's current
    /// animation state, and shows its model only while the puppet lives.
    ///
    /// The points are resolved BY NAME, and each end is looked up on its own:
    /// a point missing from a prefab loses ITS string while the other keeps
    /// hanging. Both ends are re-read every frame while the strings are shown.
    /// </summary>
    internal sealed class MannequinStrings : MonoBehaviour
    {
        /// <summary>
        /// Each end is found by exact, case-sensitive name, so renaming this bone in either model
        /// loses the left string.
        /// </summary>
        private const string LeftPoint = "tag_hand_l_attach";
        /// <summary>
        /// Looked up on both the controller and the puppet; each side is searched on its own, so a
        /// prefab missing it loses only this string.
        /// </summary>
        private const string RightPoint = "hand.R";
        private const string StringShaderName = "HDRP/Unlit";
        private const string UnlitColorProperty = "_UnlitColor";

        // One flat material for both strings, created once and shared by every
        // Mannequin's two lines.
        private static Material _stringMaterial;

        private ToyZombieAI _toy;
        private Animator _animator;
        private Animator _puppetAnimator;

        private Renderer[] _renderers;
        private int _checkedStateHash;
        private bool _checkedStateKnown;
        private int _playingStateHash;

        private LineRenderer _left;
        private LineRenderer _right;
        private Transform _leftTop;
        private Transform _leftPuppet;
        private Transform _rightTop;
        private Transform _rightPuppet;

        private bool _renderersOn = true;

        /// <summary>
        /// Runs once per Mannequin. With no shader the two strings stay null and are never drawn,
        /// but the model, ceiling height and animation copy still run.
        /// </summary>
        internal void Init(ToyZombieAI toy)
        {
            _toy = toy;
            // The lift is applied through localPosition alone, so any rotation on the controller
            // would tilt it away from the puppet.
            transform.localRotation = Quaternion.identity;
            _animator = GetComponentInChildren<Animator>(true);
            // Includes inactive children, so ShowModel also reaches renderers whose objects are
            // switched off at the moment.
            _renderers = GetComponentsInChildren<Renderer>(true);

            ToyZombieVisual visual = toy.Visual;
            _puppetAnimator = visual != null ? visual.Animator : null;

            Material material = StringMaterial();
            if (material == null)
            {
                return;
            }

            Transform[] parts = GetComponentsInChildren<Transform>(true);
            _leftTop = Find(parts, LeftPoint);
            _leftPuppet = visual != null ? visual.Attachment(LeftPoint) : null;
            _rightTop = Find(parts, RightPoint);
            _rightPuppet = visual != null ? visual.Attachment(RightPoint) : null;

            _left = CreateString("LeftString", LeftPoint, _leftTop, _leftPuppet, material);
            _right = CreateString("RightString", RightPoint, _rightTop, _rightPuppet, material);
        }

        /// <summary>
        /// LateUpdate runs after the animators have posed the bones, so the string ends read this
        /// frame's hand positions rather than the last frame's.
        /// </summary>
        private void LateUpdate()
        {
            if (_toy == null)
            {
                return;
            }

            bool alive = !_toy.IsDead;
            ShowModel(alive);
            if (alive)
            {
                // Height and animation are left alone while dead; the model is hidden then, so a
                // stale pose is not seen.
                PlaceUnderCeiling();
                CopyAnimation();
            }

            // IsVisible hides the strings without hiding the controller model, which follows only
            // life or death.
            bool show = alive && _toy.IsVisible;
            UpdateString(_left, _leftTop, _leftPuppet, show);
            UpdateString(_right, _rightTop, _rightPuppet, show);
        }

        /// <summary>
        /// The controller renders its model only while the puppet is alive.
        /// </summary>
        private void ShowModel(bool on)
        {
            // _renderersOn starts true, so the first call with a living puppet touches no
            // renderer; renderers turned off elsewhere stay off until a death and a revival.
            if (_renderersOn == on)
            {
                return;
            }
            _renderersOn = on;
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                {
                    _renderers[i].enabled = on;
                }
            }
        }

        /// <summary>
        /// The controller sits under the ceiling found by a raycast up from the
        /// body's position, or at the default height when none is found. The
        /// height is refreshed each frame.
        /// </summary>
        private void PlaceUnderCeiling()
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 body = _toy.transform.position;
            float height = MannequinRules.ControllerHeight(false, 0f);
            // Without a round instance there is no collision mask, so the default height is used.
            if (round != null
                && Physics.Raycast(body + Vector3.up * MannequinRules.CeilingOffsetMetres, Vector3.up,
                    out RaycastHit hit, MannequinRules.CeilingTraceMetres,
                    round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                // The argument is the ceiling's height above the body's root. For example, a hit
                // at y 12.5 over a body at y 10 passes 2.5.
                height = MannequinRules.ControllerHeight(true, hit.point.y - body.y);
            }
            transform.localPosition = new Vector3(0f, height, 0f);
        }

        /// <summary>
        /// The controller plays the puppet's current state when it has one of
        /// the same name; otherwise it keeps its pose. Its speed follows the
        /// puppet's.
        /// </summary>
        private void CopyAnimation()
        {
            if (_animator == null || _puppetAnimator == null
                || !_animator.isActiveAndEnabled || !_puppetAnimator.isActiveAndEnabled)
            {
                return;
            }

            AnimatorStateInfo info = _puppetAnimator.GetCurrentAnimatorStateInfo(0);
            int hash = info.shortNameHash;
            // HasState is queried only when the puppet's state changes, not on every frame.
            if (hash != _checkedStateHash)
            {
                _checkedStateHash = hash;
                _checkedStateKnown = _animator.HasState(0, hash);
            }
            // A state the controller lacks leaves its current clip running, and _playingStateHash
            // is kept, so a later return to the old state is not replayed.
            if (_checkedStateKnown && hash != _playingStateHash)
            {
                _playingStateHash = hash;
                // Only the fraction of the cycle is kept. For example, a puppet at normalizedTime
                // 3.4 starts the controller at 0.4.
                _animator.Play(hash, 0, info.normalizedTime - Mathf.Floor(info.normalizedTime));
            }
            _animator.speed = _puppetAnimator.speed;
        }

        /// <summary>
        /// Points are re-read only while the line is shown.
        /// </summary>
        private static void UpdateString(LineRenderer line, Transform top, Transform puppet, bool show)
        {
            if (line == null)
            {
                return;
            }
            // Writing enabled only on change keeps the component from being dirtied on every
            // frame.
            if (line.enabled != show)
            {
                line.enabled = show;
            }
            if (!show)
            {
                return;
            }
            // The line lives in world space, so both ends are set in world coordinates each frame.
            line.SetPosition(0, top.position);
            line.SetPosition(1, puppet.position);
        }

        /// <summary>
        /// Null (with a warning naming the missing end) when either end is absent.
        /// </summary>
        private LineRenderer CreateString(string name, string point, Transform top, Transform puppet,
            Material material)
        {
            if (top == null || puppet == null)
            {
                string side = top == null ? "controller" : "puppet";
                Plugin.WarningOnce("mannequin-string:" + side + ":" + point,
                    "[Toy Zombie] The Mannequin " + side + " has no '" + point + "'; that string is not shown.");
                return null;
            }

            var host = new GameObject(name)
            {
                layer = gameObject.layer
            };
            host.transform.SetParent(transform, false);
            var line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = MannequinRules.StringWidthMetres;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = material;
            // Starts hidden; LateUpdate turns it on only once the puppet is alive and visible.
            line.enabled = false;
            return line;
        }

        private static Transform Find(Transform[] parts, string name)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && string.Equals(parts[i].name, name, System.StringComparison.Ordinal))
                {
                    return parts[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The material is cached in a static, so a missing shader makes Shader.Find run again on
        /// every Init, while the error is logged only once.
        /// </summary>
        private static Material StringMaterial()
        {
            if (_stringMaterial != null)
            {
                return _stringMaterial;
            }

            Shader shader = Shader.Find(StringShaderName);
            if (shader == null)
            {
                Plugin.ErrorOnce("mannequin-string-shader",
                    "[Toy Zombie] Shader 'HDRP/Unlit' was not found; the Mannequin shows no strings.");
                return null;
            }

            var material = new Material(shader);
            material.name = "MannequinString";
            // Cached before the colour is set; a shader without _UnlitColor still gets a material,
            // in the shader's own default colour.
            _stringMaterial = material;
            if (_stringMaterial.HasProperty(UnlitColorProperty))
            {
                _stringMaterial.SetColor(UnlitColorProperty, StringColour);
            }
            return _stringMaterial;
        }

        // Dark grey rather than pure black.
        private static readonly Color StringColour = new Color(0.08f, 0.08f, 0.08f, 1f);
    }
}
