/*
 * Layers procedural motion on an animated creature: it snapshots the animator's local pose, bends
 * spine, lobe and twig bones with springs, lifts and tilts the visual root toward a planned
 * support plane, and bends each leg by IK toward a FootPlanner target. Root motion flows through
 * an ObservedMotionSampler into the planner, which raycasts ground back through IContactQuery.
 * Each tick needs a preceding BeforeAuthoredPose, which restores the snapshot so offsets don't
 * pile up; Update and LateUpdate pair them unless ManualTick hands that to a fixed-rate owner.
 * CaptureBlend fades the procedural weight out, and discontinuities reseed the planner instead of
 * stepping it.
 */
using System;
using UnityEngine;

namespace BeldaRa.Motion
{
    /// <summary>
    /// The very low execution order makes this component's Update and LateUpdate run before those
    /// of default-order scripts on the same frame.
    /// </summary>
    [DefaultExecutionOrder(-10_000), DisallowMultipleComponent]
    public sealed class ChoirMotion : MonoBehaviour, IContactQuery
    {
        [SerializeField] Transform _root;
        [SerializeField] Transform _visualRoot;
        [SerializeField] Transform[] _spine = Array.Empty<Transform>();
        [SerializeField] Transform[] _lobes = Array.Empty<Transform>();
        [SerializeField] Transform[] _mouthBones = Array.Empty<Transform>();
        [SerializeField] ChoirLegBinding[] _legs = Array.Empty<ChoirLegBinding>();
        [SerializeField] Transform[] _twigs = Array.Empty<Transform>();
        /// <summary>
        /// Capture box centre and half-extents are in root-local space and are only read through
        /// ContainsCaptureRoot.
        /// </summary>
        [SerializeField] Vector3 _captureCenter;
        [SerializeField] Vector3 _captureHalfExtents;
        [SerializeField] Renderer[] _visibilityRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// Serialized settings are passed through Validated in Configure, OnValidate and
        /// InitializeBindings before use.
        /// </summary>
        [SerializeField] ChoirMotionSettings _settings = ChoirMotionSettings.Default;
        /// <summary>
        /// 0 leaves the body fully procedural and 1 hands it fully to an external capture; read it
        /// through CaptureBlend, which sanitizes it.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float _captureBlend;

        /// <summary>
        /// Flat list of every bound bone in this order: visual root, spine, lobes, twigs, mouth
        /// bones, then hip, knee and tip per leg; only the first _boneCount slots are filled.
        /// </summary>
        Transform[] _bones;
        /// <summary>
        /// Parallel to _bones: the local pose taken from the animator this tick, restored before
        /// the next one.
        /// </summary>
        Vector3[] _authoredPositions;
        Quaternion[] _authoredRotations;
        Vector3[] _authoredScales;
        /// <summary>
        /// One spring per spine, lobe and twig bone, indexed like the matching bone array.
        /// </summary>
        DampedSpring[] _spineSprings;
        DampedSpring[] _lobeSprings;
        DampedSpring[] _twigSprings;
        /// <summary>
        /// Two hip buffers swapped at the end of ApplySupport, so _hips always holds the hips of
        /// the finally applied support pose while _supportHips is scratch space for candidates.
        /// </summary>
        Vec3[] _hips;
        Vec3[] _supportHips;
        /// <summary>
        /// World-space leg tips, refreshed only on reseed ticks and handed to the planner's Reseed.
        /// </summary>
        Vec3[] _feet;
        /// <summary>
        /// Per-leg segment lengths and their sum, measured fresh from the bones on each sampling
        /// pass.
        /// </summary>
        float[] _maxReach;
        float[] _upperLengths;
        float[] _lowerLengths;
        /// <summary>
        /// Indices into _basisParents; -1 means no parent and counts as a non-uniform basis.
        /// </summary>
        int _visualRootParentBasisIndex = -1;
        /// <summary>
        /// Each distinct parent transform of the visual root, hips and knees, with _basisUniform
        /// holding this tick's uniform-scale check for each.
        /// </summary>
        Transform[] _basisParents;
        bool[] _basisUniform;
        int[] _hipParentBasisIndex;
        int[] _kneeParentBasisIndex;
        /// <summary>
        /// All colliders under the root, inactive ones included, so ground raycasts can skip the
        /// creature's own body.
        /// </summary>
        Collider[] _ownColliders;
        /// <summary>
        /// Fixed-size hit buffer for RaycastNonAlloc, sized by RaycastBufferSize at initialization.
        /// </summary>
        RaycastHit[] _rayHits;
        bool _wasVisible;
        /// <summary>
        /// Starts true, with _suspended, so the first valid tick reseeds instead of stepping.
        /// </summary>
        bool _needsReset = true;
        bool _suspended = true;
        ObservedMotionSampler _sampler;
        FootPlanner _planner;
        ChoirMotionMetrics _metrics;
        int _boneCount;
        int _bodyBoneCount;
        /// <summary>
        /// Planner replant count seen at the previous tick, used to add only the increase to
        /// TotalReplants.
        /// </summary>
        int _lastPlannerReplants;
        /// <summary>
        /// _prepared is set by BeforeAuthoredPose and consumed by the tick; _applied marks that
        /// bones carry procedural offsets which RestoreAuthoredPose must undo.
        /// </summary>
        bool _awake, _validBindings, _prepared, _applied;
        ChoirMotionResetReason _resetReason;
        /// <summary>
        /// _hasSeed turns true after the first reseed; _returningFromCapture stops a falling blend
        /// from requesting a handback reset on every tick.
        /// </summary>
        bool _hasSeed, _returningFromCapture;
        float _previousCaptureBlend;
        /// <summary>
        /// _supportHeight and _supportNormal are the smoothed targets; the _applied pair and
        /// _appliedSupportTilt hold what the last support pass actually wrote.
        /// </summary>
        float _idlePhase, _nominalGroundOffset, _supportHeight, _appliedSupportHeight;
        Vector3 _supportUp, _supportForward, _supportNormal = Vector3.up;
        /// <summary>
        /// Tangent of the active profile's maximum forward lean, so a value of 0.176 permits about
        /// 10 degrees.
        /// </summary>
        float _forwardLeanSlope;
        Quaternion _appliedSupportTilt = Quaternion.identity;

        /// <summary>
        /// When true, Update and LateUpdate do nothing and the owner must call BeforeAuthoredPose
        /// and TickAfterAuthoredPose itself.
        /// </summary>
        public bool ManualTick { get; set; }
        public bool HasValidBindings => _validBindings;
        public int LegCount => _legs.Length;
        public ChoirMotionMetrics Metrics => _metrics;
        public ChoirMotionSettings Settings => _settings;
        public Vector3 CaptureCenter => _captureCenter;
        public Vector3 CaptureHalfExtents => _captureHalfExtents;
        /// <summary>
        /// Before bindings are initialized there is no planner, so the configured walk profile is
        /// reported.
        /// </summary>
        public GaitProfile ActiveGaitProfile => _planner == null ? _settings.WalkProfile : _planner.ActiveGaitProfile;
        internal bool ContainsCaptureRoot(Vector3 rootLocal) =>
            ChoirCaptureVolume.Contains(ToCore(rootLocal), ToCore(_captureCenter), ToCore(_captureHalfExtents));

        /// <summary>
        /// Only lowers the start height; non-finite limits and limits below 0.01 are ignored.
        /// </summary>
        internal void CapRaycastStartHeight(float maxStartHeight)
        {
            if (!Finite(maxStartHeight) || maxStartHeight < .01f)
                return;
            if (_settings.RaycastStartHeight > maxStartHeight)
                _settings.RaycastStartHeight = maxStartHeight;
        }

        public float CaptureBlend
        {
            // A NaN or infinite blend reads as 1, fully captured, and other values are clamped to
            // 0..1.
            get => Finite(_captureBlend) ? Mathf.Clamp01(_captureBlend) : 1f;
            set => _captureBlend = Finite(value) ? Mathf.Clamp01(value) : 1f;
        }

        public bool CadenceHeld
        {
            get => _planner != null && _planner.CadenceHeld;
            // Throws until InitializeBindings has built a planner, which only happens for valid
            // bindings.
            set
            {
                if (_planner == null)
                    throw new InvalidOperationException("Initialize ChoirMotion bindings before holding cadence.");
                _planner.CadenceHeld = value;
            }
        }

        /// <summary>
        /// Clamps the profile's forward lean to 0..MaxSupportTiltDegrees, or uses that maximum when
        /// it isn't finite, then lets the planner return the profile it applied; the sampler's
        /// envelope and the lean slope follow that returned profile, not the requested one.
        /// </summary>
        public void ApplyGaitProfile(GaitProfile profile)
        {
            if (_planner == null)
                throw new InvalidOperationException("Initialize ChoirMotion bindings before selecting a gait profile.");
            profile.MaxBodyForwardLeanDegrees = Finite(profile.MaxBodyForwardLeanDegrees)
                ? Mathf.Clamp(profile.MaxBodyForwardLeanDegrees, 0f, _settings.MaxSupportTiltDegrees)
                : _settings.MaxSupportTiltDegrees;
            GaitProfile applied = _planner.ApplyGait(profile);
            _sampler.EnsureEnvelope(applied.Envelope);
            _forwardLeanSlope = Mathf.Tan(applied.MaxBodyForwardLeanDegrees * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Null arrays become empty ones; this throws once Awake has run, so it must be called
        /// while the GameObject is inactive.
        /// </summary>
        public void Configure(Transform root, Transform visualRoot, Transform[] spine, Transform[] lobes, Transform[] mouthBones,
            ChoirLegBinding[] legs, Transform[] twigs, Renderer[] visibilityRenderers, ChoirMotionSettings settings,
            Vector3 captureCenter, Vector3 captureHalfExtents)
        {
            if (_awake)
                throw new InvalidOperationException("Configure ChoirMotion before Awake on an inactive GameObject.");
            _root = root;
            _visualRoot = visualRoot;
            _spine = spine ?? Array.Empty<Transform>();
            _lobes = lobes ?? Array.Empty<Transform>();
            _mouthBones = mouthBones ?? Array.Empty<Transform>();
            _legs = legs ?? Array.Empty<ChoirLegBinding>();
            _twigs = twigs ?? Array.Empty<Transform>();
            _captureCenter = captureCenter;
            _captureHalfExtents = captureHalfExtents;
            _visibilityRenderers = visibilityRenderers ?? Array.Empty<Renderer>();
            _settings = settings.Validated();
        }

        /// <summary>
        /// Awake initializes bindings, but an owner may call InitializeBindings earlier; the _awake
        /// flag makes the second call a no-op.
        /// </summary>
        void Awake() => InitializeBindings();

        /// <summary>
        /// Validates the rig once and builds every buffer; when validation fails no sampler or
        /// planner is created, and _validBindings stays false so every tick just suspends.
        /// </summary>
        public void InitializeBindings()
        {
            if (_awake) return;
            _awake = true;
            _settings = _settings.Validated();
            // Arrays are cloned so later edits to the caller's arrays don't change the bound rig.
            _spine = Copy(_spine); _lobes = Copy(_lobes); _mouthBones = Copy(_mouthBones);
            _legs = Copy(_legs); _twigs = Copy(_twigs);
            _visibilityRenderers = Copy(_visibilityRenderers);

            // Upper bound for the bone list: one visual root, every listed body and mouth bone,
            // and three bones per leg.
            int maximumBones = 1 + _spine.Length + _lobes.Length + _mouthBones.Length +
                _twigs.Length + _legs.Length * 3;
            _bones = new Transform[maximumBones];
            _authoredPositions = new Vector3[maximumBones];
            _authoredRotations = new Quaternion[maximumBones];
            _authoredScales = new Vector3[maximumBones];
            _spineSprings = new DampedSpring[_spine.Length];
            _lobeSprings = new DampedSpring[_lobes.Length];
            _twigSprings = new DampedSpring[_twigs.Length];
            _hips = new Vec3[_legs.Length];
            _supportHips = new Vec3[_legs.Length];
            _feet = new Vec3[_legs.Length];
            _maxReach = new float[_legs.Length];
            _upperLengths = new float[_legs.Length];
            _lowerLengths = new float[_legs.Length];
            _hipParentBasisIndex = new int[_legs.Length];
            _kneeParentBasisIndex = new int[_legs.Length];
            _rayHits = new RaycastHit[_settings.RaycastBufferSize];
            // true includes colliders on inactive children.
            _ownColliders = _root != null ? _root.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>();

            // The visual root must be a strict descendant of the root, the root must have unit
            // world scale, and there must be at least one leg.
            _validBindings = _root != null && _visualRoot != null && _visualRoot != _root && _visualRoot.IsChildOf(_root) &&
                UnitScale(_root.lossyScale) && _legs.Length > 0;
            if (!_validBindings)
                return;

            // Basis parents are collected while bones are added, and shared parents get one slot.
            var basisList = new System.Collections.Generic.List<Transform>(1 + _legs.Length * 2);
            _visualRootParentBasisIndex = RegisterBasisParent(_visualRoot.parent, basisList);
            // AddBone rejects duplicates across all lists, so a transform listed twice anywhere
            // invalidates the rig.
            _validBindings = AddBone(_visualRoot) && AddBones(_spine) && AddBones(_lobes) && AddBones(_twigs);
            // Everything added so far is the body; mouth and leg bones come after this count and
            // are excluded from body metrics.
            _bodyBoneCount = _boneCount;
            _validBindings = _validBindings && AddBones(_mouthBones);
            var definitions = new LegDefinition[_legs.Length];
            // Heading is read once so every leg definition uses the same yaw frame.
            float heading = Heading();
            for (int i = 0; i < _legs.Length && _validBindings; i++)
            {
                ChoirLegBinding leg = _legs[i];
                _validBindings = AddBone(leg.Hip) && AddBone(leg.Knee) && AddBone(leg.Tip) &&
                    leg.Knee.IsChildOf(leg.Hip) && leg.Tip.IsChildOf(leg.Knee);
                if (!_validBindings)
                    break;
                _hipParentBasisIndex[i] = RegisterBasisParent(leg.Hip.parent, basisList);
                _kneeParentBasisIndex[i] = RegisterBasisParent(leg.Knee.parent, basisList);
                // Lengths are taken from the bind pose here and measured again on each sampling
                // pass.
                float upperLength = Vector3.Distance(leg.Hip.position, leg.Knee.position);
                float lowerLength = Vector3.Distance(leg.Knee.position, leg.Tip.position);
                _maxReach[i] = upperLength + lowerLength;
                // Offsets from the root are rotated by minus the heading, giving leg positions
                // relative to the creature's facing rather than the world.
                Vec3 tip = Vec3.RotateYaw(ToCore(leg.Tip.position - _root.position), -heading);
                Vec3 hip = Vec3.RotateYaw(ToCore(leg.Hip.position - _root.position), -heading);
                // For segments 0.6 and 0.4 the definition gets a reach of 1.0 and a length
                // difference of 0.2.
                definitions[i] = new LegDefinition(tip, hip, _maxReach[i], Mathf.Abs(upperLength - lowerLength));
            }
            _basisParents = basisList.ToArray();
            _basisUniform = new bool[_basisParents.Length];
            // The initial pose must also be finite, or the whole rig is marked invalid.
            if (!_validBindings || !CaptureAuthoredPose())
            {
                _validBindings = false;
                return;
            }

            _sampler = new ObservedMotionSampler(_settings.MotionFilterSeconds, _settings.ResetGap,
                _settings.TeleportDistance, _settings.MaxObservedSpeed, _settings.MaxAcceleration,
                _settings.MaxObservedYawRate);
            _planner = new FootPlanner(definitions, _settings.Gait);
            // Applies the walk profile so the lean slope and sampler envelope are set before the
            // first tick.
            ApplyGaitProfile(_settings.WalkProfile);
        }

        /// <summary>
        /// Editor changes are validated only before Awake; the blend is always re-sanitized through
        /// its setter.
        /// </summary>
        void OnValidate()
        {
            if (!_awake)
                _settings = _settings.Validated();
            CaptureBlend = _captureBlend;
        }

        /// <summary>
        /// Restores any leftover procedural pose and forces a reseed on the next valid tick; the
        /// previous blend starts at the current one so enabling doesn't look like a handback.
        /// </summary>
        void OnEnable()
        {
            RestoreAuthoredPose(); RequestReset(ChoirMotionResetReason.Suspension);
            _suspended = true; _prepared = false; _returningFromCapture = false; _previousCaptureBlend = CaptureBlend;
        }

        /// <summary>
        /// Disabling puts the authored pose back, so a disabled component leaves no procedural
        /// offsets on the bones.
        /// </summary>
        void OnDisable() { RestoreAuthoredPose(); RequestReset(ChoirMotionResetReason.Suspension); _suspended = true; _prepared = false; }

        /// <summary>
        /// Unity evaluates Animators between Update and LateUpdate, so restoring here lets the
        /// animator write over a clean pose that LateUpdate then reads.
        /// </summary>
        void Update()
        {
            // A fixed-rate owner prepares and ticks from authored local poses instead of this callback.
            if (!ManualTick) BeforeAuthoredPose();
        }

        /// <summary>
        /// LateUpdate runs after animation, so the tick snapshots the animated pose before adding
        /// offsets.
        /// </summary>
        void LateUpdate()
        {
            if (!ManualTick) TickAfterAuthoredPose(Time.deltaTime, PollVisibility());
        }

        // BeforeAuthoredPose and TickAfterAuthoredPose are the fixed-rate owner's local-pose boundary.
        public void BeforeAuthoredPose()
        {
            // Undoes the last tick's offsets so a bone the animator didn't write isn't offset
            // twice, and arms the next tick.
            RestoreAuthoredPose();
            _prepared = true;
        }

        /// <summary>
        /// Only queues the reset; it takes effect on the next tick as a discontinuous reseed.
        /// </summary>
        public void Teleported() => RequestReset(ChoirMotionResetReason.Teleport);

        /// <summary>
        /// A later request overwrites the reason of an earlier pending one.
        /// </summary>
        void RequestReset(ChoirMotionResetReason reason)
        {
            _needsReset = true;
            _resetReason = reason;
        }

        /// <summary>
        /// Runs one procedural frame: guards and visibility checks may suspend it, a discontinuity
        /// reseeds the planner, otherwise the body, support and planner advance by deltaTime; legs
        /// are solved afterwards in both cases.
        /// </summary>
        public void TickAfterAuthoredPose(float deltaTime, bool visible)
        {
            // Per-tick counters are cleared first so an early return still reports a clean tick.
            ClearTickMetrics();
            // Without BeforeAuthoredPose since the last tick the snapshot would include this
            // component's own offsets, so the tick is refused.
            if (!_awake || !_validBindings || !_prepared)
            {
                RequestReset(ChoirMotionResetReason.Suspension);
                _suspended = true;
                return;
            }
            // Consumed here, so two ticks without a new BeforeAuthoredPose suspend on the second.
            _prepared = false;

            // The animator's current local pose becomes the authored pose for this tick; a
            // non-finite bone or a scaled root suspends instead.
            if (_root == null || !CaptureAuthoredPose() || !Finite(_root.position) || !Finite(_root.rotation) || !UnitScale(_root.lossyScale))
            {
                RequestReset(ChoirMotionResetReason.InvalidPose);
                _suspended = true;
                return;
            }

            // A falling blend requests one handback reset until the blend rises again; for example
            // 1 to 0.8 requests it, 0.8 to 0.6 does not, and 0.6 to 0.9 re-arms it.
            float blend = CaptureBlend;
            // A captured hold can keep the body visible, so visibility alone cannot detect handback.
            if (blend < _previousCaptureBlend && !_returningFromCapture)
            {
                RequestReset(ChoirMotionResetReason.Handback);
                _returningFromCapture = true;
            }
            else if (blend > _previousCaptureBlend)
                _returningFromCapture = false;
            _previousCaptureBlend = blend;

            // At blend 1 the capture owns the body, and when invisible nothing is animated; either
            // way the next visible, partly procedural tick reseeds.
            if (!visible || blend >= 1f)
            {
                RequestReset(visible ? ChoirMotionResetReason.Handback : ChoirMotionResetReason.Visibility);
                _suspended = true;
                return;
            }

            // A tick continues only for a finite step in (0, ResetGap]; zero, negative, NaN or
            // longer steps force a reseed.
            bool tickContinues = Finite(deltaTime) && deltaTime > 0f && deltaTime <= _settings.ResetGap;
            // Only a step longer than ResetGap measures displacement and rates across the gap from
            // the sampler's last position, for example 0.3 units over 0.5 seconds giving 0.6 units
            // per second.
            bool continuousSample = Finite(deltaTime) && deltaTime > _settings.ResetGap;
            Vec3 rawRootDisplacement = continuousSample
                ? ToCore(_root.position) - _sampler.Current.Position : Vec3.Zero;
            float previousHeadingRaw = _sampler.Current.HasObservedRates
                ? _sampler.Current.ObservedHeadingRadians : _sampler.Current.HeadingRadians;
            float rawOdometryDistance = rawRootDisplacement.Length;
            Vec3 estimatedVelocity = continuousSample ? rawRootDisplacement / deltaTime : Vec3.Zero;
            float estimatedYawRate = continuousSample
                ? MotionMath.WrapAngle(Heading() - previousHeadingRaw) / deltaTime : 0f;
            MovementEnvelope activeEnvelope = _planner.ActiveGaitProfile.Envelope;
            // Stance can survive a gap only for a seeded, running rig with no pending reset whose
            // measured gap motion fits the active gait envelope.
            bool stanceWasPreserved = _hasSeed && !_needsReset && !_suspended && continuousSample &&
                activeEnvelope.Contains(estimatedVelocity, Heading(), estimatedYawRate, default, 0f);
            bool requiresDiscontinuousReset = _needsReset || _suspended || !tickContinues;
            // First wins over a pending reason, which wins over a plain gap; this reason is only
            // used if the tick ends up reseeding.
            var reason = !_hasSeed ? ChoirMotionResetReason.First :
                _needsReset ? _resetReason : ChoirMotionResetReason.Gap;
            // Cleared before sampling so the reseed path below leaves the rig running.
            _suspended = false;

            MotionSample motion;
            if (requiresDiscontinuousReset)
            {
                // The motion used for the reseed is read from the sampler right after its reset,
                // not from a new sample.
                _sampler.Reset(ToCore(_root.position), Heading());
                // A target that preceded a pause is obsolete even when its hips are still stable.
                motion = _sampler.Current;
            }
            else
            {
                // The normal path filters the new root pose over deltaTime.
                motion = _sampler.Sample(ToCore(_root.position), Heading(), deltaTime);
                // A rare jump inside the nominal gap is explicitly treated as a discontinuity.
                requiresDiscontinuousReset = motion.RequiresReset;
                // Only read when the sampler flagged a reset; otherwise the continuous branch
                // below runs and the reason is ignored.
                reason = ChoirMotionResetReason.Teleport;
            }
            // Procedural weight is the share not held by the capture, so blend 0.25 gives weight
            // 0.75.
            float weight = 1f - blend;
            if (requiresDiscontinuousReset)
            {
                // Reseeding takes both hips and foot tips from the freshly animated pose.
                SampleLegGeometry(sampleFeet: true);
                // A preserved stance still breaks when the gap displacement exceeds the planner's
                // hitch-anchor limit.
                bool sampledStanceBreak = stanceWasPreserved &&
                    rawOdometryDistance > _planner.HitchAnchorDisplacementLimit;
                if (sampledStanceBreak)
                {
                    // A broken stance reseeds with the measured gap velocity and yaw rate instead
                    // of the sampler's reset values.
                    motion.ObservedVelocity = motion.Velocity = estimatedVelocity;
                    motion.YawRate = motion.ObservedYawRate = estimatedYawRate;
                    motion.ObservedHeadingRadians = motion.HeadingRadians;
                    motion.HasObservedRates = true;
                }
                // Stance contacts are reused only after measured, bounded motion.  Larger
                // displacements claim the feet as one new swing.
                if (stanceWasPreserved && !sampledStanceBreak)
                {
                    // Support is applied with ResetGap as its time step and no swing advance
                    // before the reseed, so the planner starts from supported hips.
                    _planner.PrepareStanceReseed(_hips);
                    ApplySupport(_settings.ResetGap, weight, 0f);
                }
                Reseed(motion, stanceWasPreserved, sampledStanceBreak, reason);
            }
            else
            {
                // Body springs move first so the hips sampled next reflect the body pose just
                // written.
                ApplyBody(motion, deltaTime, weight);
                SampleLegGeometry(sampleFeet: false);
                // Support swaps the hip buffers, so the planner steps with the hips of the applied
                // support pose, and swing advance uses this tick's deltaTime.
                ApplySupport(deltaTime, weight, deltaTime);
                // Passing this lets the planner issue ground queries through IContactQuery.Query
                // during the step.
                _planner.Step(motion, _hips, deltaTime, this);
            }

            // Legs are solved on both paths, after support has moved the hips.
            ApplyLegs(weight);
            _metrics.ProceduralWeight = weight;
            UpdatePlannerMetrics();
            _applied = true;
            // Offset maxima are measured only under ManualTick.
            if (ManualTick)
                MeasurePoseOffsets();
        }

        /// <summary>
        /// Returns -1 until a planner exists.
        /// </summary>
        public int GetLegGroup(int index) => _planner == null ? -1 : _planner.GetLegGroup(index);

        /// <summary>
        /// Returns false only for a missing planner or an index outside the legs; otherwise state
        /// is filled even while suspended.
        /// </summary>
        public bool TryGetFootState(int index, out ChoirFootState state)
        {
            state = default;
            if (_planner == null || index < 0 || index >= _legs.Length)
                return false;
            FootState foot = _planner.GetFoot(index);
            // Before the first seed or while suspended, a foot reports no stance and no contact,
            // needs a replant, and reads as airborne and unreachable.
            bool usable = _hasSeed && !_suspended;
            // unchecked makes the ContactRevision cast wrap instead of throwing in a checked
            // context.
            state = new ChoirFootState
            {
                IsStance = usable && foot.Phase == FootPhase.Stance,
                HasContact = usable && foot.HasContact,
                NeedsReplant = !usable || foot.Phase == FootPhase.Recovery,
                ContactPosition = ToUnity(foot.ContactPosition),
                TargetPosition = ToUnity(foot.Position),
                ContactRevision = unchecked((uint)foot.ContactRevision),
                ResetGeneration = _metrics.ResetGeneration,
                MaxReach = _maxReach[index],
                ProceduralWeight = _metrics.ProceduralWeight,
                Phase = usable ? foot.Phase : FootPhase.Air,
                Recovery = usable ? foot.Recovery : FootRecovery.Unreachable
            };
            return true;
        }

        /// <summary>
        /// Raycasts ground for the planner, picks one hit by ChoirMotionPolicy and returns it
        /// lifted by GroundClearance.
        /// </summary>
        ContactQueryResult IContactQuery.Query(ContactRequest request, out GroundContact contact)
        {
            contact = default;
            // Past MaxRaycastsPerFrame the query is deferred without casting; the budget resets in
            // ClearTickMetrics each tick.
            if (_metrics.RaycastsThisTick >= _settings.MaxRaycastsPerFrame)
            {
                _metrics.DeferredQueriesThisTick++;
                return ContactQueryResult.Deferred;
            }
            // A non-finite target counts as a miss and uses no raycast budget.
            if (!request.DesiredPosition.IsFinite)
            {
                _metrics.MissesThisTick++;
                return ContactQueryResult.Miss;
            }

            Vector3 desired = ToUnity(request.DesiredPosition);
            _metrics.RaycastsThisTick++;
            // The ray starts RaycastStartHeight above the target and runs down past it by
            // RaycastDepth, so start 1.0 and depth 0.5 cover from 1.0 above to 0.5 below; triggers
            // are ignored.
            int count = Physics.RaycastNonAlloc(desired + Vector3.up * _settings.RaycastStartHeight,
                Vector3.down, _rayHits, _settings.RaycastStartHeight + _settings.RaycastDepth,
                _settings.GroundMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits beyond its size, so the chosen hit might not be
            // the best and the query counts as a saturated miss.
            if (count == _rayHits.Length)
            {
                _metrics.SaturatedQueriesThisTick++;
                _metrics.MissesThisTick++;
                return ContactQueryResult.Miss;
            }

            int selectedIndex = -1;
            float selectedHorizontal = float.PositiveInfinity;
            float selectedHeight = float.PositiveInfinity;
            // A slope limit of 45 degrees gives a minimum normal Y of about 0.707.
            float minimumNormal = Mathf.Cos(_settings.Gait.MaxGroundSlopeRadians);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _rayHits[i];
                // Own-body colliders, destroyed colliders and non-finite hits are skipped.
                if (hit.collider == null || IsOwnCollider(hit.collider) || !Finite(hit.point) || !Finite(hit.normal) || !Finite(hit.distance))
                    continue;
                // The policy compares this hit's height and normal Y with the desired height, the
                // slope limit and the current pick.
                if (!ChoirMotionPolicy.IsBetterGroundHit(hit.point.y, hit.normal.y, desired.y, minimumNormal,
                    selectedIndex >= 0, selectedHorizontal, selectedHeight))
                    continue;
                selectedIndex = i;
                // The pick is tracked by its vertical gap to the desired height and its height.
                selectedHorizontal = Mathf.Abs(hit.point.y - desired.y);
                selectedHeight = hit.point.y;
            }
            if (selectedIndex < 0)
            {
                _metrics.MissesThisTick++;
                return ContactQueryResult.Miss;
            }

            RaycastHit selected = _rayHits[selectedIndex];
            Vector3 point = selected.point + Vector3.up * _settings.GroundClearance;
            contact = new GroundContact(ToCore(point), ToCore(selected.normal));
            return ContactQueryResult.Hit;
        }

        /// <summary>
        /// Restarts sampler and planner from the current pose, bumps ResetGeneration and records
        /// the reason; support state is cleared unless stance is preserved.
        /// </summary>
        void Reseed(MotionSample motion, bool preserveStance, bool sampledStanceBreak, ChoirMotionResetReason reason)
        {
            // The sampler is reset again here, so reseeds coming from the continuous path also
            // start from the current root.
            _sampler.Reset(ToCore(_root.position), Heading());
            _planner.Reseed(motion, _hips, _feet, this, preserveStance, sampledStanceBreak);
            // The reseeded planner counts replants from zero, so the baseline restarts with it.
            _lastPlannerReplants = 0;
            _metrics.ResetGeneration++;
            _metrics.LastResetReason = reason;
            _hasSeed = true;
            _needsReset = false;
            _idlePhase = 0f;
            if (!preserveStance)
            {
                // Without a preserved stance, never reuse the old visual tilt; start again from the authored baseline.
                _supportHeight = 0f;
                _supportNormal = Vector3.up;
                _appliedSupportHeight = 0f;
                _appliedSupportTilt = Quaternion.identity;
            }
            // Average foot height relative to the root plus clearance; for feet 0.95 and 0.97
            // below the root it is -0.96 plus GroundClearance.
            _nominalGroundOffset = 0f;
            for (int i = 0; i < _feet.Length; i++)
                _nominalGroundOffset += _feet[i].Y - _root.position.y;
            // Valid bindings need at least one leg, so the division has a non-zero count.
            _nominalGroundOffset = _nominalGroundOffset / _feet.Length + _settings.GroundClearance;
            // Springs start from zero offset so the body doesn't snap through a stale bend.
            ResetSprings(_spineSprings); ResetSprings(_lobeSprings); ResetSprings(_twigSprings);
        }

        /// <summary>
        /// Chooses a lift and tilt that keep every planned foot in reach by writing candidate poses
        /// to the visual root and asking the planner to check the hips each produces. The first
        /// attempt counts swing advance and the second does not; each tries the full target, then
        /// an acceptable pose (last applied or bare baseline), a height ladder and a retreat toward
        /// neutral, and bisects from the acceptable pose toward the target. If nothing passes, the
        /// baseline is applied and SupportFallbackCount grows.
        /// </summary>
        void ApplySupport(float deltaTime, float weight, float swingAdvanceSeconds)
        {
            // Support is a visual-root operation. Defer it under a non-uniform parent instead of
            // composing a body tilt from unrelated ancestor scale.
            if (!IsBasisUniform(_visualRootParentBasisIndex))
                return;
            // Root up and forward are cached here because LimitForwardLean measures lean against
            // them for every candidate.
            _supportUp = _root.up;
            _supportForward = _root.forward;
            SupportPlane target = _planner.GetSupportPlane(ToCore(_root.position), _nominalGroundOffset,
                _settings.MaxSupportHeight, _settings.MaxSupportTiltDegrees * Mathf.Deg2Rad);
            // Exponential smoothing: SupportResponseSeconds 0.1 and a 0.02 step give blend 1 -
            // e^-0.2, about 0.18; a zero step gives 0 and leaves the targets unchanged.
            float blend = 1f - Mathf.Exp(-deltaTime / _settings.SupportResponseSeconds);
            _supportHeight = Mathf.Lerp(_supportHeight, target.HeightOffset, blend);
            // The target height is not applied directly; the planner turns the smoothed height
            // into the neutral height the candidates use.
            float neutralHeight = _planner.NeutralSupportHeightTarget(_hips, _supportHeight);
            _supportNormal = Vector3.Slerp(_supportNormal, ToUnity(target.Normal), blend).normalized;
            Vector3 baselinePosition = _visualRoot.position;
            Quaternion baselineRotation = _visualRoot.rotation;
            float appliedHeight = 0f;
            // The desired tilt rotates up onto the smoothed support normal and is clamped to the
            // forward-lean limit.
            Quaternion appliedTilt = LimitForwardLean(Quaternion.FromToRotation(Vector3.up, _supportNormal));
            Quaternion appliedRotation = Quaternion.identity;
            bool accepted = false;
            for (int attempt = 0; attempt < 2 && !accepted; attempt++)
            {
                bool includeSwingAdvance = attempt == 0;
                appliedHeight = neutralHeight;
                appliedRotation = ApplySupportCandidate(baselinePosition, baselineRotation, appliedHeight,
                    appliedTilt, weight);
                // The first check tries the full neutral height and tilt.
                if (_planner.PreservesPlannedReach(_hips, _supportHips, includeSwingAdvance, swingAdvanceSeconds))
                {
                    accepted = true;
                }
                else
                {
                    // The last applied pose is tried as a known-good start for the search.
                    float previousHeight = _appliedSupportHeight;
                    Quaternion pitchCandidate = ApplySupportCandidate(baselinePosition, baselineRotation,
                        previousHeight, _appliedSupportTilt, weight);
                    bool pitchOnlyAccepted = _planner.PreservesPlannedReach(_hips, _supportHips,
                        includeSwingAdvance, swingAdvanceSeconds);
                    if (!pitchOnlyAccepted)
                    {
                        // Fall back to the unsupported baseline hips sampled before this pass.
                        previousHeight = 0f;
                        // Testing _hips against _hips checks the baseline hips sampled before this
                        // pass.
                        pitchCandidate = Quaternion.identity;
                        pitchOnlyAccepted = _planner.PreservesPlannedReach(_hips, _hips,
                            includeSwingAdvance, swingAdvanceSeconds);
                    }
                    // Blocked legs form an analytic physical surface; test heights against it directly.
                    float physicalHeight = pitchOnlyAccepted ? 0f
                        : _planner.PhysicalSupportHeightTarget(_hips, swingAdvanceSeconds);
                    // Only when even the baseline fails does a height search against the physical
                    // surface height run.
                    if (!pitchOnlyAccepted)
                    {
                        // The ladder is skipped when no height is allowed, the neutral height is
                        // zero and the physical height isn't negative.
                        if (_settings.MaxSupportHeight > 0f || neutralHeight != 0f || physicalHeight < 0f)
                        {
                            // With neutral 0.1, physical -0.05 and MaxSupportHeight 0.3 the floor
                            // is min(-0.3, 0.1, -0.05) = -0.3; only a positive neutral with a
                            // non-negative physical height uses the neutral height.
                            float floor = neutralHeight > 0f && physicalHeight >= 0f ? neutralHeight
                                : Mathf.Min(-_settings.MaxSupportHeight, Mathf.Min(neutralHeight, physicalHeight));
                            for (int attempt2 = 0; attempt2 < 3 && !pitchOnlyAccepted; attempt2++)
                            {
                                // Candidates are 0, half the floor and the full floor; each is
                                // tried with the desired tilt and with the last applied tilt.
                                float candidate = floor * (attempt2 * .5f);
                                for (int pass = 0; pass < 2; pass++)
                                {
                                    // A zero candidate is skipped when it repeats an already
                                    // tested pose: zero neutral for the desired tilt, zero applied
                                    // height for the applied tilt.
                                    if (attempt2 == 0 && (pass == 0 ? neutralHeight : _appliedSupportHeight) == 0f)
                                        continue;
                                    previousHeight = candidate;
                                    pitchCandidate = ApplySupportCandidate(baselinePosition, baselineRotation,
                                        previousHeight, pass == 0 ? appliedTilt : _appliedSupportTilt, weight);
                                    if (_planner.PreservesPlannedReach(_hips, _supportHips,
                                        includeSwingAdvance, swingAdvanceSeconds))
                                    {
                                        pitchOnlyAccepted = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!pitchOnlyAccepted)
                    {
                        // Walk the height-to-pitch coupling back to neutral.
                        for (int numerator = 7; numerator > 0; numerator--)
                        {
                            // Steps height and tilt back together in eighths: 7/8, 6/8 and so on
                            // down to 1/8 of the neutral values.
                            float step = numerator / 8f;
                            previousHeight = neutralHeight * step;
                            pitchCandidate = ApplySupportCandidate(baselinePosition, baselineRotation, previousHeight,
                                Quaternion.SlerpUnclamped(Quaternion.identity, appliedTilt, step), weight);
                            if (_planner.PreservesPlannedReach(_hips, _supportHips, includeSwingAdvance,
                                swingAdvanceSeconds))
                            {
                                pitchOnlyAccepted = true;
                                break;
                            }
                        }
                    }
                    // No acceptable pose in this attempt, so the next attempt drops swing advance.
                    if (!pitchOnlyAccepted)
                        continue;

                    // Eight bisection steps move from the accepted pose toward the target to 1/256
                    // of the span; low stays at the last passing fraction.
                    float low = 0f;
                    float high = 1f;
                    for (int iteration = 0; iteration < 8; iteration++)
                    {
                        float fraction = (low + high) * .5f;
                        float candidateHeight = Mathf.LerpUnclamped(previousHeight, neutralHeight, fraction);
                        Quaternion candidateTilt = Quaternion.SlerpUnclamped(pitchCandidate, appliedTilt, fraction);
                        ApplySupportCandidate(baselinePosition, baselineRotation, candidateHeight, candidateTilt, weight);
                        if (_planner.PreservesPlannedReach(_hips, _supportHips, includeSwingAdvance,
                            swingAdvanceSeconds))
                        {
                            low = fraction;
                        }
                        else
                        {
                            high = fraction;
                        }
                    }
                    // The final pose is reapplied at low, which may be 0, the accepted starting
                    // pose itself.
                    appliedHeight = Mathf.LerpUnclamped(previousHeight, neutralHeight, low);
                    appliedRotation = ApplySupportCandidate(baselinePosition, baselineRotation, appliedHeight,
                        Quaternion.SlerpUnclamped(pitchCandidate, appliedTilt, low), weight);
                    accepted = true;
                }
                // SupportUsesPhysicalFallback is true only when the pose was accepted in the
                // second attempt, without swing advance.
                if (accepted)
                    _metrics.SupportUsesPhysicalFallback = !includeSwingAdvance;
            }

            if (!accepted)
            {
                _metrics.SupportFallbackCount++;
                appliedHeight = 0f;
                appliedRotation = ApplySupportCandidate(baselinePosition, baselineRotation, 0f,
                    Quaternion.identity, weight);
            }
            // The applied height and clamped tilt are kept for the next tick's fallback to the
            // previous pose; the hip buffers are then swapped.
            _appliedSupportHeight = appliedHeight;
            _appliedSupportTilt = appliedRotation;
            // Reach and height used the candidate hips above. Only the final accepted apply may own the caller-visible buffer.
            (_hips, _supportHips) = (_supportHips, _hips);
        }

        /// <summary>
        /// Writes one candidate pose to the visual root and records the resulting hips in
        /// _supportHips; the full-weight clamped tilt is returned for storing.
        /// </summary>
        Quaternion ApplySupportCandidate(Vector3 baselinePosition, Quaternion baselineRotation, float height,
            Quaternion tilt, float weight)
        {
            // Clamp the tilt first; no downstream term may add body lean beyond the limit.
            tilt = LimitForwardLean(tilt);
            _metrics.SupportPoseCandidates++;
            // The combined pose reaches neutral exactly as weight becomes zero; both terms are applied together.
            Quaternion appliedTilt = weight < 1f ? LimitForwardLean(Quaternion.SlerpUnclamped(Quaternion.identity, tilt, weight))
                : tilt;
            // Height and tilt are both scaled by weight, so at weight 0 the visual root keeps its
            // baseline pose.
            _visualRoot.SetPositionAndRotation(baselinePosition + Vector3.up * (height * weight),
                appliedTilt * baselineRotation);
            // Hips are read after the move, giving the planner the world positions this candidate
            // produces.
            for (int i = 0; i < _legs.Length; i++)
                _supportHips[i] = ToCore(_legs[i].Hip.position);
            return tilt;
        }

        /// <summary>
        /// Caps only forward lean: the forward share of the tilted up vector may not exceed its up
        /// share times the slope. With slope 0.176 and a tilted up of 0.94 up and 0.34 forward, the
        /// cap is 0.165, so forward is cut by 0.175 and the rotation rebuilt from the support up to
        /// that vector. Backward lean gives a negative forward share and passes.
        /// </summary>
        Quaternion LimitForwardLean(Quaternion tilt)
        {
            Vector3 rotatedUp = tilt * _supportUp;
            float forward = Vector3.Dot(rotatedUp, _supportForward);
            float maximum = Vector3.Dot(rotatedUp, _supportUp) * _forwardLeanSlope;
            if (forward <= maximum)
                return tilt;
            rotatedUp -= _supportForward * (forward - maximum);
            return Quaternion.FromToRotation(_supportUp, rotatedUp);
        }

        void ApplyBody(MotionSample motion, float deltaTime, float weight)
        {
            // Idle phase advances 2π·IdleFrequency per second and wraps to [0, 2π); 0.5 Hz over
            // 0.02 s adds about 0.063 radians.
            _idlePhase = Mathf.Repeat(_idlePhase + deltaTime * _settings.IdleFrequency * Mathf.PI * 2f, Mathf.PI * 2f);
            // Acceleration is taken into root-local axes so bends follow the creature's facing.
            Vec3 local = ToCore(_root.InverseTransformDirection(ToUnity(motion.Acceleration)));
            // Local forward acceleration bends about X with opposite sign, yaw rate bends about Y,
            // and sideways acceleration bends about Z.
            var targetBend = new Vector3(-local.Z * _settings.AccelerationBendDegrees, -motion.YawRate * _settings.TurnBendDegrees, local.X * _settings.AccelerationBendDegrees);
            ApplySprings(_spine, _spineSprings, _settings.SpineSpring, targetBend, 1f, deltaTime, weight);
            ApplySprings(_lobes, _lobeSprings, _settings.LobeSpring, targetBend, _settings.LobeGain, deltaTime, weight);
            ApplySprings(_twigs, _twigSprings, _settings.TwigSpring, targetBend, _settings.TwigGain, deltaTime, weight);
        }

        /// <summary>
        /// Each bone's spring chases the shared bend plus a per-bone idle sway; gain scales both.
        /// </summary>
        void ApplySprings(Transform[] bones, DampedSpring[] springs, SpringSettings settings, Vector3 bend, float gain, float deltaTime, float weight)
        {
            Quaternion authoredRoot = _root.rotation;
            Quaternion inverseRoot = Quaternion.Inverse(authoredRoot);
            for (int i = 0; i < bones.Length; i++)
            {
                // IdlePhaseStride shifts each successive bone's sway so the chain ripples instead
                // of moving in unison.
                float idle = Mathf.Sin(_idlePhase + i * _settings.IdlePhaseStride) * _settings.IdleBendDegrees;
                Vector3 target = (bend + new Vector3(idle, 0f, idle * _settings.IdleRollRatio)) * gain;
                springs[i].Step(ToCore(target), deltaTime, settings);
                // Conjugating by the root rotation applies the weighted Euler offset about the
                // root's axes, then it is put on top of the animated world rotation; at weight 0
                // the bone keeps the animator's rotation.
                bones[i].rotation = authoredRoot * Quaternion.Euler(ToUnity(springs[i].Offset) * weight) * inverseRoot * bones[i].rotation;
            }
        }

        /// <summary>
        /// Per leg, blends the animated tip toward the planned foot by weight, solves hip-knee-tip
        /// IK with this tick's measured lengths and rotates hip then knee onto the solution;
        /// invalid lengths or solutions leave that leg animated.
        /// </summary>
        void ApplyLegs(float weight)
        {
            for (int i = 0; i < _legs.Length; i++)
            {
                ChoirLegBinding leg = _legs[i];
                FootState state = _planner.GetFoot(i);
                Vector3 hip = leg.Hip.position, knee = leg.Knee.position, authoredTip = leg.Tip.position;
                float upperLength = _upperLengths[i], lowerLength = _lowerLengths[i];
                Vector3 desired = Vector3.Lerp(authoredTip, ToUnity(state.Position), weight);
                IkSolution solved = ThreeJointIk.Solve(ToCore(hip), ToCore(desired), ToCore(knee), upperLength, lowerLength);
                if (!Finite(upperLength) || !Finite(lowerLength) || upperLength <= 0f || lowerLength <= 0f ||
                    !solved.Joint.IsFinite || !solved.Tip.IsFinite)
                    continue;
                Vector3 solvedKnee = ToUnity(solved.Joint);
                // The hip turns so the old knee direction points at the solved knee.
                leg.Hip.rotation = Quaternion.FromToRotation(knee - hip, solvedKnee - hip) * leg.Hip.rotation;

                // The knee is read again because turning the hip moved it and the tip.
                Vector3 currentKnee = leg.Knee.position;
                leg.Knee.rotation = Quaternion.FromToRotation(leg.Tip.position - currentKnee, ToUnity(solved.Tip) - currentKnee) * leg.Knee.rotation;
            }
        }

        /// <summary>
        /// True if any renderer is enabled, active and visible to a camera; with no renderers the
        /// creature always counts as visible.
        /// </summary>
        bool PollVisibility()
        {
            if (_visibilityRenderers.Length == 0)
                return true;
            bool visible = false;
            for (int i = 0; i < _visibilityRenderers.Length; i++)
            {
                Renderer renderer = _visibilityRenderers[i];
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.isVisible)
                {
                    visible = true;
                    break;
                }
            }
            // The policy compares with the last result kept in _wasVisible and may request a
            // visibility reset.
            if (ChoirMotionPolicy.ShouldResetVisibility(visible, ref _wasVisible))
                RequestReset(ChoirMotionResetReason.Visibility);
            return visible;
        }

        /// <summary>
        /// Checks every bone before copying any, so one missing or non-finite bone returns false
        /// and leaves the previous snapshot whole.
        /// </summary>
        bool CaptureAuthoredPose()
        {
            for (int i = 0; i < _boneCount; i++)
            {
                Transform bone = _bones[i];
                if (bone == null || !Finite(bone.localPosition) || !Finite(bone.localRotation) || !Finite(bone.localScale) || !Finite(bone.position))
                    return false;
            }
            for (int i = 0; i < _boneCount; i++)
            {
                Transform bone = _bones[i];
                _authoredPositions[i] = bone.localPosition;
                _authoredRotations[i] = bone.localRotation;
                _authoredScales[i] = bone.localScale;
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless a tick applied offsets; bones destroyed since are skipped.
        /// </summary>
        void RestoreAuthoredPose()
        {
            if (!_applied)
                return;
            for (int i = 0; i < _boneCount; i++)
            {
                Transform bone = _bones[i];
                if (bone == null)
                    continue;
                bone.localPosition = _authoredPositions[i];
                bone.localRotation = _authoredRotations[i];
                bone.localScale = _authoredScales[i];
            }
            _applied = false;
        }

        /// <summary>
        /// Measures hips, segment lengths and reach from the current bones; tips are only refreshed
        /// for a reseed.
        /// </summary>
        void SampleLegGeometry(bool sampleFeet)
        {
            RefreshUniformBases();
            for (int i = 0; i < _legs.Length; i++)
            {
                ChoirLegBinding leg = _legs[i];
                Vector3 hip = leg.Hip.position, knee = leg.Knee.position, tip = leg.Tip.position;
                float upperLength = Vector3.Distance(hip, knee), lowerLength = Vector3.Distance(knee, tip);
                _hips[i] = ToCore(hip);
                if (sampleFeet)
                    _feet[i] = ToCore(tip);
                _upperLengths[i] = upperLength;
                _lowerLengths[i] = lowerLength;
                // A NaN or infinite sum of lengths gives zero reach.
                _maxReach[i] = Finite(upperLength + lowerLength) ? upperLength + lowerLength : 0f;
                // Reach and the tip/knee/hip parameterization are all defined in a hip parent basis.
                // Under non-uniform scale neither length nor projection is physical in world space.
                bool measurementBasisUsable = IsBasisUniform(_hipParentBasisIndex[i]) && IsBasisUniform(_kneeParentBasisIndex[i]);
                // Under a non-uniform hip or knee parent the planner is given zero lengths, since
                // world distances don't match the hierarchy's proportions there.
                _planner.UpdateReach(i, measurementBasisUsable ? upperLength : 0f, measurementBasisUsable ? lowerLength : 0f);
            }
        }

        void RefreshUniformBases()
        {
            for (int i = 0; i < _basisParents.Length; i++)
                _basisUniform[i] = UniformBasis(_basisParents[i]);
        }

        /// <summary>
        /// Out-of-range indices, including -1 for a missing parent, count as non-uniform.
        /// </summary>
        bool IsBasisUniform(int index) => index >= 0 && index < _basisUniform.Length && _basisUniform[index];

        /// <summary>
        /// Returns the existing slot for a parent already seen, so two hips under one parent share
        /// an index.
        /// </summary>
        static int RegisterBasisParent(Transform parent, System.Collections.Generic.List<Transform> unique)
        {
            if (parent == null)
                return -1;
            for (int i = 0; i < unique.Count; i++)
            {
                if (unique[i] == parent)
                    return i;
            }
            unique.Add(parent);
            return unique.Count - 1;
        }

        /// <summary>
        /// Clears per-tick counters while keeping cumulative ones, and copies planner totals so
        /// early returns still report them.
        /// </summary>
        void ClearTickMetrics()
        {
            uint generation = _metrics.ResetGeneration, replants = _metrics.TotalReplants, exceeded = _metrics.EnvelopeExceededTicks;
            var reason = _metrics.LastResetReason;
            int support = _metrics.SupportFallbackCount;
            _metrics = default;
            _metrics.ResetGeneration = generation; _metrics.TotalReplants = replants;
            _metrics.EnvelopeExceededTicks = exceeded; _metrics.LastResetReason = reason;
            _metrics.SupportFallbackCount = support;
            _metrics.PlannerGlobalResetCount = _planner != null ? _planner.GlobalResetCount : 0;
            _metrics.CurrentCadenceCyclesPerSecond = _planner != null ? _planner.CurrentCadenceCyclesPerSecond : 0f;
            _metrics.UrgentLiftCount = _planner != null ? _planner.UrgentLiftCount : 0;
            _metrics.ExplicitStanceBreakCount = _planner != null ? _planner.ExplicitStanceBreakCount : 0;
            _metrics.HitchAnchorDisplacementLimit = _planner != null ? _planner.HitchAnchorDisplacementLimit : 0f;
        }

        void UpdatePlannerMetrics()
        {
            _metrics.SupportCount = _planner.SupportCount;
            _metrics.AirborneCount = _planner.AirborneCount;
            _metrics.RecoveryCount = _planner.RecoveryCount;
            _metrics.ReplantCount = _planner.ReplantCount;
            _metrics.PlannerGlobalResetCount = _planner.GlobalResetCount;
            _metrics.CurrentCadenceCyclesPerSecond = _planner.CurrentCadenceCyclesPerSecond;
            _metrics.UrgentLiftCount = _planner.UrgentLiftCount;
            _metrics.ExplicitStanceBreakCount = _planner.ExplicitStanceBreakCount;
            _metrics.HitchAnchorDisplacementLimit = _planner.HitchAnchorDisplacementLimit;
            _metrics.EnvelopeExceeded = _planner.EnvelopeExceeded;
            // Only increases are added, so TotalReplants never goes down when the planner's count
            // restarts on reseed.
            if (_planner.ReplantCount > _lastPlannerReplants)
                _metrics.TotalReplants += (uint)(_planner.ReplantCount - _lastPlannerReplants);
            _lastPlannerReplants = _planner.ReplantCount;
            if (_planner.EnvelopeExceeded)
                _metrics.EnvelopeExceededTicks++;
        }

        /// <summary>
        /// Records the largest position and angle each bone moved from its snapshot this tick.
        /// </summary>
        void MeasurePoseOffsets()
        {
            for (int i = 0; i < _boneCount; i++)
            {
                Vector3 local = _bones[i].localPosition - _authoredPositions[i];
                // TransformVector turns the local delta into a world-space length, parent scale
                // included.
                float position = _bones[i].parent.TransformVector(local).magnitude;
                float rotation = Quaternion.Angle(_bones[i].localRotation, _authoredRotations[i]);
                _metrics.MaxProceduralPositionOffset = Mathf.Max(_metrics.MaxProceduralPositionOffset, position);
                _metrics.MaxProceduralRotationDegrees = Mathf.Max(_metrics.MaxProceduralRotationDegrees, rotation);
                // The first _bodyBoneCount bones are the visual root, spine, lobes and twigs;
                // mouth and leg bones only count toward the overall maxima.
                if (i < _bodyBoneCount)
                {
                    _metrics.MaxBodyPositionOffset = Mathf.Max(_metrics.MaxBodyPositionOffset, position);
                    _metrics.MaxBodyRotationDegrees = Mathf.Max(_metrics.MaxBodyRotationDegrees, rotation);
                }
            }
        }

        bool AddBones(Transform[] bones)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (!AddBone(bones[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects null, the root itself, anything outside the visual root and any bone already
        /// listed.
        /// </summary>
        bool AddBone(Transform bone)
        {
            if (bone == null || bone == _root || (bone != _visualRoot && !bone.IsChildOf(_visualRoot)))
                return false;
            for (int i = 0; i < _boneCount; i++)
            {
                if (_bones[i] == bone)
                    return false;
            }
            _bones[_boneCount++] = bone;
            return true;
        }

        bool IsOwnCollider(Collider collider)
        {
            for (int i = 0; i < _ownColliders.Length; i++)
            {
                if (_ownColliders[i] == collider)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Yaw in radians about world up from the root's forward: +Z gives 0 and +X gives π/2.
        /// </summary>
        float Heading()
        {
            Vector3 forward = _root.forward;
            return Mathf.Atan2(forward.x, forward.z);
        }

        static void ResetSprings(DampedSpring[] springs)
        {
            for (int i = 0; i < springs.Length; i++)
                springs[i].Reset(Vec3.Zero);
        }

        /// <summary>
        /// Null or empty inputs share one empty array; others get a shallow clone.
        /// </summary>
        static T[] Copy<T>(T[] values) => values == null || values.Length == 0 ? Array.Empty<T>() : (T[])values.Clone();
        static Vec3 ToCore(Vector3 value) => new Vec3(value.x, value.y, value.z);
        static Vector3 ToUnity(Vec3 value) => new Vector3(value.X, value.Y, value.Z);
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// A quaternion passes when its squared length is finite and above 1e-8, so NaN components
        /// and the zero quaternion fail.
        /// </summary>
        static bool Finite(Quaternion value)
        {
            float magnitudeSquared = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return Finite(magnitudeSquared) && magnitudeSquared > 1e-8f;
        }
        /// <summary>
        /// True when the parent's world axes have equal lengths, are mutually perpendicular and
        /// right-handed, all within a tolerance of 1e-4 of the squared scale. For scale (2,2,2) the
        /// tolerance is 0.0004; (2,2,2.01) gives a Z difference of 0.0401 and fails.
        /// </summary>
        static bool UniformBasis(Transform parent)
        {
            if (parent == null)
                return false;
            Matrix4x4 matrix = parent.localToWorldMatrix;
            Vector3 x = matrix.MultiplyVector(Vector3.right), y = matrix.MultiplyVector(Vector3.up), z = matrix.MultiplyVector(Vector3.forward);
            float scaleSquared = x.sqrMagnitude;
            const float relativeTolerance = 0.0001f;
            if (!Finite(scaleSquared) || scaleSquared <= 1e-10f || !Finite(y) || !Finite(z))
                return false;
            float squaredTolerance = scaleSquared * relativeTolerance;
            return Mathf.Abs(y.sqrMagnitude - scaleSquared) <= squaredTolerance &&
                Mathf.Abs(z.sqrMagnitude - scaleSquared) <= squaredTolerance &&
                Mathf.Abs(Vector3.Dot(x, y)) <= squaredTolerance &&
                Mathf.Abs(Vector3.Dot(x, z)) <= squaredTolerance &&
                Mathf.Abs(Vector3.Dot(y, z)) <= squaredTolerance &&
                Vector3.Dot(Vector3.Cross(x, y), z) > 0f;
        }

        /// <summary>
        /// Within about 0.001 of (1,1,1): (1.0005,1,1) gives 2.5e-7 and passes, (1.002,1,1) gives
        /// 4e-6 and fails.
        /// </summary>
        static bool UnitScale(Vector3 scale) => Finite(scale) && (scale - Vector3.one).sqrMagnitude < 1e-6f;
    }
}
