using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Random = System.Random;

namespace LorriLia
{
    // ---- the visual ------------------------------------------- //

    /// <summary>
    /// One toy's on-screen body: the prefab variant built for its kind, its Animator, and the
    /// named attachments the AI drives (the toy light and the body bounds).
    ///
    /// Bodygroups: a part object named NAME__N joins group NAME showing only at choice N; groups
    /// are taken in name order, at most MaxBodygroups of them, each choice packed into 4 bits.
    /// </summary>
    internal sealed class ToyZombieVisual
    {
        /// <summary>
        /// Bodygroup choices are packed four bits per group into a 32-bit word, so eight groups
        /// fill the uint exactly; raising this without widening the word would shift choices off
        /// the top.
        /// </summary>
        internal const int MaxBodygroups = 8;
        /// <summary>
        /// The largest value four bits hold; a part numbered above this is rejected while
        /// collecting rather than wrapped into another choice.
        /// </summary>
        internal const int MaxBodygroupChoice = 15;   // 4 bits per group

        private const string EyeName = "Eye";
        /// <summary>where the eye sits, as a fraction of the collider's height: toys are read eye level</summary>
        private const float EyeHeightFraction = 0.9f;

        /// <summary>
        /// Static and shared by every toy, so a hash resolved by any visual can be named in any
        /// other visual's error message.
        /// </summary>
        private static readonly Dictionary<int, string> StateNames = new();

        /// <summary>
        /// Resolves a state name to the hash the animator is driven by - and remembers the
        /// name, so a missing state is reported by name rather than by a magic number.
        /// </summary>
        internal static int StateHash(string state)
        {
            var hash = Animator.StringToHash(state);
            // Only the first name seen for a hash is kept; later calls with the same string just
            // return the hash.
            if (!StateNames.ContainsKey(hash)) StateNames.Add(hash, state);
            return hash;
        }

        internal readonly GameObject Root;
        internal readonly Animator Animator;
        internal readonly SkinnedMeshRenderer[] SkinnedRenderers;
        internal readonly MeshRenderer[] MeshRenderers;
        internal readonly Light Light;                  // the toy light, when the toy has one
        internal readonly BoxCollider BodyBounds;       // the visual's hull, when it has one
        internal readonly Transform Eye;                // the line of sight the hull implies

        private readonly ToyKind _kind;
        private readonly string[] _groupNames;
        private readonly GameObject[][] _groupParts;
        private readonly int[][] _groupPartChoices;
        private readonly Transform[] _allTransforms;
        private readonly Dictionary<string, Transform> _attachments = new(StringComparer.Ordinal);

        private ToyZombieVisual(ToyZombieAI toy, ToyKind kind, GameObject root)
        {
            _kind = kind;
            Root = root;
            Animator = root.GetComponent<Animator>();
            // Falls back to a child Animator, including inactive ones, so prefabs that nest the
            // rig under a wrapper object still animate.
            if (Animator == null) Animator = root.GetComponentInChildren<Animator>(true);
            if (Animator != null)
            {
                // Always in sync: no toy's clips are decorative, and "when the renderer is
                // visible"-style culling would freeze clips the AI is waiting on.
                Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Clip events arrive as SendMessage calls on the Animator's object, so a
                // one-method component there is their receiver.
                Animator.gameObject.AddComponent<ClipEventReceiver>().Toy = toy;
            }
            else Plugin.ErrorOnce("animator:" + kind, $"The {kind} visual has no Animator; it shows no clips.");

            SkinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            MeshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
            // Taken once with inactive children included, so attachments and bodygroup parts that
            // start hidden are still found later.
            _allTransforms = root.GetComponentsInChildren<Transform>(true);
            var light = Attachment("ToyLight");
            Light = light != null ? light.GetComponent<Light>() : null;
            var bounds = Attachment("BodyBounds");
            BodyBounds = bounds != null ? bounds.GetComponent<BoxCollider>() : null;
            // Must run after _allTransforms is filled, since the groups are read from that array.
            CollectBodygroups(out _groupNames, out _groupParts, out _groupPartChoices);

            // Every Rigidbody under the root counts as a ragdoll bone, including inactive ones.
            _ragdollBodies = root.GetComponentsInChildren<Rigidbody>(true);
            _ragdollColliders = new Collider[_ragdollBodies.Length];
            for (var index = 0; index < _ragdollBodies.Length; index++)
                _ragdollColliders[index] = _ragdollBodies[index].GetComponent<Collider>();

            // the eye stares ahead at the height the hull implies: toys sight eye level
            Eye = new GameObject(EyeName).transform;
            // Parented without keeping world position, then placed in world space, so the eye
            // follows the root afterwards.
            Eye.SetParent(root.transform, false);
            // BodyBounds must already be resolved here, or the eye falls back to one unit above
            // the root.
            Eye.position = EyePosition();
        }

        /// <summary>Clones the kind's prefab variant under `parent`; null when the bank has none.</summary>
        internal static ToyZombieVisual Create(ToyZombieAI toy, ToyKind kind, Transform parent)
        {
            var prefab = ToyZombieAssets.KindPrefab(kind);
            // No visual is built without a parent either, so callers must handle null for both
            // cases.
            if (prefab == null || parent == null) return null;
            var clone = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Instantiate appends "(Clone)"; restoring the prefab name keeps attachment and error
            // lookups matching authored names.
            clone.name = prefab.name;
            return new ToyZombieVisual(toy, kind, clone);
        }

        /// <summary>how many bodygroups the visual built</summary>
        internal int BodygroupCount => _groupNames.Length;

        /// <summary>the group's index, or -1</summary>
        internal int BodygroupIndex(string group) =>
            group != null ? Array.IndexOf(_groupNames, group) : -1;

        /// <summary>The chosen part of one group in a packed word (index must be below MaxBodygroups).</summary>
        internal static int BodygroupChoice(uint packed, int index) =>
            index >= 0 && index < MaxBodygroups ? (int)((packed >> (index * 4)) & 0xF) : 0;

        /// <summary>The packed word with one group's choice replaced.</summary>
        internal static uint WithBodygroup(uint packed, int index, int choice)
        {
            // No range check here: the index must be 0..7 and the choice 0..15, or the result
            // spills into a neighbouring group's bits. Example: index 2, choice 5 clears bits
            // 8..11 and writes 0x500.
            var shift = index * 4;
            return (packed & ~(0xFu << shift)) | ((uint)choice << shift);
        }

        /// <summary>Shows each group's part for its choice and hides the others.</summary>
        internal void ApplyBodygroups(uint packed)
        {
            // Groups beyond those the visual built are ignored, and a zero word shows each group's
            // choice-0 part.
            for (var index = 0; index < _groupParts.Length; index++)
            {
                var choice = BodygroupChoice(packed, index);
                var parts = _groupParts[index];
                var choices = _groupPartChoices[index];
                for (var part = 0; part < parts.Length; part++)
                    if (parts[part] != null) parts[part].SetActive(choices[part] == choice);
            }
        }

        /// <summary>
        /// The named child transform, cached; missing names are absent, never
        /// fatal - a prefab that omits one attachment still gets everything it provides.
        /// </summary>
        internal Transform Attachment(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Misses are cached as null too, so a missing name is scanned for only once.
            if (_attachments.TryGetValue(name, out var cached)) return cached;
            for (var index = 0; index < _allTransforms.Length; index++)
            {
                var transform = _allTransforms[index];
                // Takes the first match in hierarchy order; duplicate names later in the tree are
                // never returned.
                if (transform != null && string.Equals(transform.name, name, StringComparison.Ordinal))
                {
                    cached = transform;
                    break;
                }
            }
            _attachments[name] = cached;
            return cached;
        }

        /// <summary>
        /// Plays a state. The animator only takes states its controller has; a missing one is
        /// reported once by name and not played.
        /// </summary>
        internal void CrossFade(int stateHash, float fade, float speed)
        {
            if (Animator == null || !Animator.isActiveAndEnabled) return;
            // The speed is set even when the state turns out to be missing.
            Animator.speed = speed;
            if (!Animator.HasState(0, stateHash))
            {
                // States never passed through StateHash have no recorded name and are reported by
                // their number.
                StateNames.TryGetValue(stateHash, out var name);
                Plugin.ErrorOnce($"state:{_kind}:{stateHash}",
                    $"The {_kind} controller has no state '{name ?? stateHash.ToString()}'.");
                return;
            }
            // Fades in seconds on layer 0 and restarts the state from its beginning.
            Animator.CrossFadeInFixedTime(stateHash, Mathf.Max(0f, fade), 0, 0f);
        }

        internal void SetSpeed(float speed)
        {
            if (Animator != null) Animator.speed = speed;   // matches CrossFade: 0 is a freeze, not "the animating default"
        }

        internal void SetVisible(bool visible)
        {
            for (var index = 0; index < SkinnedRenderers.Length; index++)
                if (SkinnedRenderers[index] != null) SkinnedRenderers[index].forceRenderingOff = !visible;
            for (var index = 0; index < MeshRenderers.Length; index++)
                if (MeshRenderers[index] != null) MeshRenderers[index].forceRenderingOff = !visible;
        }

        internal void SetLight(bool on)
        {
            if (Light != null) Light.enabled = on;
        }

        private readonly Rigidbody[] _ragdollBodies;
        private readonly Collider[] _ragdollColliders;   // each body's own collider, when it has one

        /// <summary>
        /// Death: switches to the bones so the body topples, and off again for the respawn
        /// snap.
        /// </summary>
        internal void SetRagdoll(bool on)
        {
            // The Animator is disabled while ragdolled so it stops writing bone poses over the
            // physics.
            if (Animator != null) Animator.enabled = !on;
            for (var index = 0; index < _ragdollBodies.Length; index++)
            {
                var body = _ragdollBodies[index];
                // Kinematic bodies follow the animation; the bone colliders are enabled only while
                // ragdolled.
                if (body != null) body.isKinematic = !on;
                if (_ragdollColliders[index] != null) _ragdollColliders[index].enabled = on;
            }
        }

        /// <summary>
        /// Where the eye is, read from the bounds attachment: authors place the box
        /// and the eye follows, so the hull and the sight can never disagree.
        /// </summary>
        private Vector3 EyePosition()
        {
            if (BodyBounds != null)
            {
                var hull = BodyBounds.transform;
                // center is the box's middle, so eye height is center plus size.y times (0.9 -
                // 0.5); a box 2 units tall puts the eye 0.8 above its center, in the hull's local
                // space.
                var local = BodyBounds.center + Vector3.up * (BodyBounds.size.y * (EyeHeightFraction - 0.5f));
                return hull.TransformPoint(local);
            }
            // With no hull, the eye sits one world unit above the root.
            return Root.transform.position + Vector3.up;
        }

        /// <summary>
        /// Finds the groups: children named NAME__N grouped by NAME, each group's parts kept
        /// in scene order so choice N's part is stable from build to build. A part whose choice
        /// is out of range is reported and left out rather than torn across the group.
        /// </summary>
        private void CollectBodygroups(out string[] names, out GameObject[][] parts, out int[][] choices)
        {
            // An ordinal sorted map, so group order, and therefore each group's bit slot, does not
            // depend on culture.
            var byName = new SortedDictionary<string, List<(GameObject part, int choice)>>(StringComparer.Ordinal);
            const string Suffix = "__";
            for (var index = 0; index < _allTransforms.Length; index++)
            {
                var name = _allTransforms[index].name;
                // The last "__" splits the name, so "Hat__Big__2" becomes group "Hat__Big" at
                // choice 2.
                var split = name.LastIndexOf(Suffix, StringComparison.Ordinal);
                // split <= 0 also skips names that begin with "__", which have no group name.
                if (split <= 0 || !int.TryParse(name.Substring(split + Suffix.Length), out var choice))
                    continue;
                if (choice < 0 || choice > MaxBodygroupChoice)
                {
                    Plugin.ErrorOnce($"bodygroup:{_kind}:{name}",
                        $"The {_kind} bodygroup part '{name}' has a choice outside 0..{MaxBodygroupChoice}; it is ignored.");
                    continue;
                }
                var group = name.Substring(0, split);
                if (!byName.TryGetValue(group, out var list)) byName.Add(group, list = new List<(GameObject, int)>());
                list.Add((_allTransforms[index].gameObject, choice));
            }

            // Groups past the eighth in ordinal name order are dropped, not merged.
            var count = Math.Min(byName.Count, MaxBodygroups);
            if (byName.Count > MaxBodygroups)
                Plugin.ErrorOnce("bodygroups:" + _kind,
                    $"The {_kind} visual has {byName.Count} bodygroups; only the first {MaxBodygroups} in name order are used.");
            names = new string[count];
            parts = new GameObject[count][];
            choices = new int[count][];
            var filled = 0;
            foreach (var group in byName)
            {
                // Stops after count groups; the sorted order makes these the first ones by name.
                if (filled == count) break;
                names[filled] = group.Key;
                parts[filled] = new GameObject[group.Value.Count];
                choices[filled] = new int[group.Value.Count];
                for (var part = 0; part < group.Value.Count; part++)
                {
                    parts[filled][part] = group.Value[part].part;
                    choices[filled][part] = group.Value[part].choice;
                }
                filled++;
            }
        }

        /// <summary>Relays clip events back to the toy's ClipEvent code by method name.</summary>
        internal sealed class ClipEventReceiver : MonoBehaviour
        {
            internal ToyZombieAI Toy;
            /// <summary>
            /// Public because animation events reach it through SendMessage by method name.
            /// </summary>
            public void ToyEvent(string name)
            {
                if (Toy != null) Toy.RaiseClipEvent(name);
            }
        }
    }
}
