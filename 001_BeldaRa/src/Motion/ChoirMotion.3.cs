/*
 * Layers procedural motion over an animated creature rig each frame, then undoes it before the
 * next animation pass. The frame starts in BeforeAuthoredPose, which restores the stored authored
 * local pose. TickAfterAuthoredPose then captures the freshly animated pose and feeds root
 * position and heading into an ObservedMotionSampler. It then either reseeds or steps a
 * FootPlanner, bends body bones with springs, moves the visual root toward the planner's support
 * plane, and bends each leg with two-bone IK. The planner calls back into Query for ground
 * raycasts, and the _hips/_supportHips buffers plus the authored-pose arrays are shared by these
 * steps. Configure must run before Awake, and with ManualTick set the caller makes both per-frame
 * calls in that order.
 */
using System;
using UnityEngine;

namespace BeldaRa.Motion
{
    /// <summary>
    /// The negative execution order puts this component's Update and LateUpdate ahead of scripts
    /// with the default order, and only one instance may sit on a GameObject.
    /// </summary>
    [DefaultExecutionOrder(-10000), DisallowMultipleComponent]
    public sealed class ChoirMotion : MonoBehaviour, IContactQuery
    {
        /// <summary>
        /// Required references start as null-forgiving placeholders; InitializeBindings checks them
        /// and clears _validBindings instead of throwing when they are missing.
        /// </summary>
        [SerializeField] private Transform _root = null!;
        [SerializeField] private Transform _visualRoot = null!;
        [SerializeField] private Transform[] _spine = Array.Empty<Transform>();
        [SerializeField] private Transform[] _lobes = Array.Empty<Transform>();
        [SerializeField] private Transform[] _mouthBones = Array.Empty<Transform>();
        [SerializeField] private ChoirLegBinding[] _legs = Array.Empty<ChoirLegBinding>();
        [SerializeField] private Transform[] _twigs = Array.Empty<Transform>();
        [SerializeField] private Vector3 _captureCenter;
        [SerializeField] private Vector3 _captureHalfExtents;
        [SerializeField] private Renderer[] _visibilityRenderers = Array.Empty<Renderer>();
        [SerializeField] private ChoirMotionSettings _settings = ChoirMotionSettings.Default;
        /// <summary>
        /// 0 means fully procedural and 1 means procedural motion is suspended; the tick uses 1
        /// minus this as the procedural weight.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _captureBlend;

        /// <summary>
        /// Bound bones in insertion order: visual root, spine, lobes, twigs, then mouth bones, then
        /// hip, knee and tip for each leg; the authored arrays below share this indexing.
        /// </summary>
        private Transform[] _bones = null!;
        private Vector3[] _authoredPositions = null!;
        private Quaternion[] _authoredRotations = null!;
        private Vector3[] _authoredScales = null!;
        private DampedSpring[] _spineSprings = null!, _lobeSprings = null!, _twigSprings = null!;
        /// <summary>
        /// _hips and _supportHips are two buffers swapped at the end of ApplySupport; _feet is only
        /// refreshed from the rig when the planner is reseeded.
        /// </summary>
        private Vec3[] _hips = null!, _supportHips = null!, _feet = null!;
        private float[] _maxReach = null!, _upperLengths = null!, _lowerLengths = null!;
        private Transform[] _hipParents = null!, _kneeParents = null!;
        private Transform? _visualRootParent;
        private Collider[] _ownColliders = null!;
        private RaycastHit[] _rayHits = null!;
        private bool[] _rendererEnabled = null!, _rendererVisible = null!;
        private ObservedMotionSampler _sampler = null!;
        private FootPlanner _planner = null!;
        private ChoirMotionMetrics _metrics;
        /// <summary>
        /// _bodyBoneCount is the bone count just before the mouth bones are added, so indices below
        /// it are the visual root, spine, lobe and twig bones.
        /// </summary>
        private int _boneCount, _bodyBoneCount, _lastPlannerReplants;
        /// <summary>
        /// _prepared is set by BeforeAuthoredPose and consumed by the next tick; _applied marks
        /// that bones carry procedural changes that RestoreAuthoredPose must undo.
        /// </summary>
        private bool _awake, _validBindings, _prepared, _applied;
        private bool _needsReset = true, _suspended = true;
        private ChoirMotionResetReason _resetReason;
        private bool _hasSeed, _returningFromCapture;
        /// <summary>
        /// _previousCaptureBlend lets the tick detect a falling blend; _nominalGroundOffset is the
        /// average foot height below the root plus clearance, set on reseed.
        /// </summary>
        private float _previousCaptureBlend, _idlePhase, _nominalGroundOffset;
        private float _supportHeight, _appliedSupportHeight, _forwardLeanSlope;
        private Vector3 _supportNormal = Vector3.up;
        private Vector3 _supportUp, _supportForward;
        private Quaternion _appliedSupportTilt = Quaternion.identity;

        public bool ManualTick { get; set; }
        public bool HasValidBindings => _validBindings;
        public int LegCount => _legs.Length;
        public ChoirMotionMetrics Metrics => _metrics;
        public ChoirMotionSettings Settings => _settings;
        public Vector3 CaptureCenter => _captureCenter;
        public Vector3 CaptureHalfExtents => _captureHalfExtents;
        /// <summary>
        /// Before bindings are initialized there is no planner, so the walk profile from settings
        /// is reported.
        /// </summary>
        public GaitProfile ActiveGaitProfile => _planner?.ActiveGaitProfile ?? _settings.WalkProfile;
        internal bool ContainsCaptureRoot(Vector3 rootLocal) => ChoirCaptureVolume.Contains(ToCore(rootLocal), ToCore(_captureCenter), ToCore(_captureHalfExtents));
        /// <summary>
        /// Reads and writes are clamped to [0, 1], and a NaN or infinite value becomes 1 so
        /// procedural motion is suspended; for example 1.4 gives 1 and -0.2 gives 0.
        /// </summary>
        public float CaptureBlend { get => Finite(_captureBlend) ? Mathf.Clamp01(_captureBlend) : 1f; set => _captureBlend = Finite(value) ? Mathf.Clamp01(value) : 1f; }
        /// <summary>
        /// Reading is false before initialization, but writing then throws because there is no
        /// planner to hold cadence.
        /// </summary>
        public bool CadenceHeld { get => _planner is not null && _planner.CadenceHeld; set { if (_planner is null) throw new InvalidOperationException("Initialize ChoirMotion bindings before holding cadence."); _planner.CadenceHeld = value; } }

        /// <summary>
        /// The lean limit is clamped to [0, MaxSupportTiltDegrees] and a non-finite lean falls back
        /// to that maximum. The sampler envelope and lean slope come from the planner's returned
        /// profile, not the argument. With a 20 degree maximum, a 35 degree request becomes 20 and
        /// the slope is tan(20°) ≈ 0.364.
        /// </summary>
        public void ApplyGaitProfile(GaitProfile profile)
        {
            if (_planner is null) throw new InvalidOperationException("Initialize ChoirMotion bindings before selecting a gait profile.");
            profile.MaxBodyForwardLeanDegrees = Finite(profile.MaxBodyForwardLeanDegrees)
                ? Mathf.Clamp(profile.MaxBodyForwardLeanDegrees, 0f, _settings.MaxSupportTiltDegrees)
                : _settings.MaxSupportTiltDegrees;
            GaitProfile applied = _planner.ApplyGait(profile);
            _sampler.EnsureEnvelope(applied.Envelope);
            // LimitForwardLean compares the forward part of the support normal with its up part
            // times this slope.
            _forwardLeanSlope = Mathf.Tan(applied.MaxBodyForwardLeanDegrees * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Arrays are stored as given here; InitializeBindings later clones them. A null array
        /// becomes empty and the settings are validated. After Awake this throws, because the bone
        /// tables are already built.
        /// </summary>
        public void Configure(Transform root, Transform visualRoot, Transform[] spine, Transform[] lobes,
            Transform[] mouthBones, ChoirLegBinding[] legs, Transform[] twigs, Renderer[] visibilityRenderers,
            ChoirMotionSettings settings, Vector3 captureCenter, Vector3 captureHalfExtents)
        {
            if (_awake) throw new InvalidOperationException("Configure ChoirMotion before Awake on an inactive GameObject.");
            _root = root; _visualRoot = visualRoot;
            _spine = spine ?? Array.Empty<Transform>(); _lobes = lobes ?? Array.Empty<Transform>();
            _mouthBones = mouthBones ?? Array.Empty<Transform>(); _legs = legs ?? Array.Empty<ChoirLegBinding>();
            _twigs = twigs ?? Array.Empty<Transform>(); _captureCenter = captureCenter; _captureHalfExtents = captureHalfExtents;
            _visibilityRenderers = visibilityRenderers ?? Array.Empty<Renderer>(); _settings = settings.Validated();
        }

        private void Awake() => InitializeBindings();

        /// <summary>
        /// Builds the bone tables, leg definitions, sampler and planner once; later calls return at
        /// once. Bindings are valid only if visual root and root both exist, the visual root is a
        /// strict descendant of root, root's lossy scale is about one, and there is at least one
        /// leg. Every bone must be unique, lie under the visual root and not be the root, and each
        /// knee must be under its hip and each tip under its knee. On failure _validBindings stays
        /// false and no sampler or planner is created.
        /// </summary>
        public void InitializeBindings()
        {
            if (_awake) return;
            _awake = true; _settings = _settings.Validated();
            _spine = Copy(_spine); _lobes = Copy(_lobes); _mouthBones = Copy(_mouthBones); _legs = Copy(_legs);
            _twigs = Copy(_twigs); _visibilityRenderers = Copy(_visibilityRenderers);
            // One slot for the visual root plus one per listed bone and three per leg; for example
            // 3 spine, 2 lobes, 0 mouth, 4 twigs and 6 legs give 1+3+2+0+4+18 = 28.
            int c = 1 + _spine.Length + _lobes.Length + _mouthBones.Length + _twigs.Length + _legs.Length * 3;
            _bones = new Transform[c]; _authoredPositions = new Vector3[c]; _authoredRotations = new Quaternion[c]; _authoredScales = new Vector3[c];
            _spineSprings = new DampedSpring[_spine.Length]; _lobeSprings = new DampedSpring[_lobes.Length]; _twigSprings = new DampedSpring[_twigs.Length];
            _hips = new Vec3[_legs.Length]; _supportHips = new Vec3[_legs.Length]; _feet = new Vec3[_legs.Length];
            _maxReach = new float[_legs.Length]; _upperLengths = new float[_legs.Length]; _lowerLengths = new float[_legs.Length];
            _hipParents = new Transform[_legs.Length]; _kneeParents = new Transform[_legs.Length];
            _rayHits = new RaycastHit[_settings.RaycastBufferSize];
            _rendererEnabled = new bool[_visibilityRenderers.Length]; _rendererVisible = new bool[_visibilityRenderers.Length];
            // Includes inactive children so that Query can skip hits on the creature's own
            // colliders.
            _ownColliders = _root == null ? Array.Empty<Collider>() : _root.GetComponentsInChildren<Collider>(true);
            _validBindings = _root != null && _visualRoot != null && _visualRoot != _root && _visualRoot.IsChildOf(_root)
                && UnitScale(_root.lossyScale) && _legs.Length > 0;
            if (!_validBindings) return;
            _visualRootParent = _visualRoot.parent;
            // Body bones are added before mouth bones so that _bodyBoneCount marks the end of the
            // body range used by MeasurePoseOffsets.
            _validBindings = AddBone(_visualRoot) && AddBones(_spine) && AddBones(_lobes) && AddBones(_twigs);
            _bodyBoneCount = _boneCount; _validBindings = _validBindings && AddBones(_mouthBones);
            var defs = new LegDefinition[_legs.Length]; float heading = Heading();
            for (int t = 0; t < _legs.Length && _validBindings; t++)
            {
                var leg = _legs[t]; _validBindings = AddBone(leg.Hip) && AddBone(leg.Knee) && AddBone(leg.Tip)
                    && leg.Knee.IsChildOf(leg.Hip) && leg.Tip.IsChildOf(leg.Knee);
                if (!_validBindings) break;
                _hipParents[t] = leg.Hip.parent; _kneeParents[t] = leg.Knee.parent;
                // Segment lengths are taken from the world positions of the pose the rig is in at
                // initialization.
                float upper = Vector3.Distance(leg.Hip.position, leg.Knee.position), lower = Vector3.Distance(leg.Knee.position, leg.Tip.position);
                _maxReach[t] = upper + lower;
                // Tip and hip are expressed relative to the root and rotated by minus the current
                // heading, so the leg definition does not depend on which way the root faced.
                var tip = Vec3.RotateYaw(ToCore(leg.Tip.position - _root.position), -heading);
                var hip = Vec3.RotateYaw(ToCore(leg.Hip.position - _root.position), -heading);
                // The last argument is the difference of segment lengths; for upper 0.6 and lower
                // 0.4 the reach is 1.0 and the difference 0.2.
                defs[t] = new LegDefinition(tip, hip, _maxReach[t], Mathf.Abs(upper - lower));
            }
            // Stores the initial authored local pose; a null bone or any non-finite transform
            // value invalidates the bindings.
            if (!_validBindings || !CaptureAuthoredPose()) { _validBindings = false; return; }
            _sampler = new ObservedMotionSampler(_settings.MotionFilterSeconds, _settings.ResetGap, _settings.TeleportDistance, _settings.MaxObservedSpeed, _settings.MaxAcceleration, _settings.MaxObservedYawRate);
            _planner = new FootPlanner(defs, _settings.Gait);
            // Must follow planner creation, because ApplyGaitProfile throws while _planner is
            // null.
            ApplyGaitProfile(_settings.WalkProfile);
        }

        /// <summary>
        /// After initialization settings are left as they are, while the blend setter always
        /// re-clamps the serialized blend.
        /// </summary>
        private void OnValidate()
        {
            if (!_awake) _settings = _settings.Validated();
            CaptureBlend = _captureBlend;
        }

        /// <summary>
        /// Enabling starts suspended with a pending reset. The current blend becomes the baseline
        /// so the first tick does not read a lower blend as a handback.
        /// </summary>
        private void OnEnable()
        {
            RestoreAuthoredPose();
            RequestReset(ChoirMotionResetReason.Suspension);
            _suspended = true;
            _prepared = false;
            _returningFromCapture = false;
            _previousCaptureBlend = CaptureBlend;
        }

        /// <summary>
        /// Disabling puts the authored pose back if procedural changes are applied, so the rig is
        /// not left bent while no ticks run.
        /// </summary>
        private void OnDisable()
        {
            RestoreAuthoredPose();
            RequestReset(ChoirMotionResetReason.Suspension);
            _suspended = true;
            _prepared = false;
        }

        /// <summary>
        /// With ManualTick set, Unity's callbacks do nothing and the caller must call
        /// BeforeAuthoredPose and TickAfterAuthoredPose itself, supplying visibility.
        /// </summary>
        private void Update() { if (!ManualTick) BeforeAuthoredPose(); }
        private void LateUpdate() { if (!ManualTick) TickAfterAuthoredPose(Time.deltaTime, PollVisibility()); }

        /// <summary>
        /// Clears procedural changes before animation writes the frame, so CaptureAuthoredPose in
        /// the tick sees only animated values.
        /// </summary>
        public void BeforeAuthoredPose() { RestoreAuthoredPose(); _prepared = true; }

        /// <summary>
        /// Only requests the reset; the sampler and planner are reseeded on the next valid tick.
        /// </summary>
        public void Teleported() => RequestReset(ChoirMotionResetReason.Teleport);

        /// <summary>
        /// A later request overwrites the reason of an earlier one that has not been handled yet.
        /// </summary>
        private void RequestReset(ChoirMotionResetReason reason) { _needsReset = true; _resetReason = reason; }

        /// <summary>
        /// One procedural frame, run after animation. Any failed precondition suspends the creature
        /// and requests a reset instead of moving bones. Otherwise it captures the animated pose
        /// and samples root motion. It then either reseeds the planner or runs springs, support and
        /// a planner step, and finally bends the legs and records metrics.
        /// </summary>
        public void TickAfterAuthoredPose(float deltaTime, bool visible)
        {
            // Per-tick counters are zeroed here; ClearTickMetrics keeps the cumulative ones.
            ClearTickMetrics();
            // The tick needs a BeforeAuthoredPose call in the same frame; without one the captured
            // pose could still contain last frame's procedural changes.
            if (!_awake || !_validBindings || !_prepared) { RequestReset(ChoirMotionResetReason.Suspension); _suspended = true; return; }
            _prepared = false;
            // The animated pose captured here becomes the pose BeforeAuthoredPose restores next
            // frame; a bad root or non-unit root scale suspends with reason InvalidPose.
            if (_root == null || !CaptureAuthoredPose() || !Finite(_root.position) || !Finite(_root.rotation) || !UnitScale(_root.lossyScale))
            { RequestReset(ChoirMotionResetReason.InvalidPose); _suspended = true; return; }
            float weight = CaptureBlend;
            // A falling blend requests one Handback reset, and _returningFromCapture stops repeats
            // while it keeps falling; a rise re-arms it. Blends of 1, 0.8, 0.5 reset only at 0.8.
            if (weight < _previousCaptureBlend && !_returningFromCapture) { RequestReset(ChoirMotionResetReason.Handback); _returningFromCapture = true; }
            else if (weight > _previousCaptureBlend) _returningFromCapture = false;
            _previousCaptureBlend = weight;
            // A hidden creature suspends with reason Visibility; a visible one at full blend
            // suspends with reason Handback.
            if (!visible || weight >= 1f) { RequestReset(visible ? ChoirMotionResetReason.Handback : ChoirMotionResetReason.Visibility); _suspended = true; return; }

            Vec3 root = ToCore(_root.position);
            // A delta counts as a normal step only if it is finite and in (0, ResetGap]; a delta
            // longer than ResetGap is the only case where displacement over the gap is measured.
            bool validTransition = Finite(deltaTime) && deltaTime > 0f && deltaTime <= _settings.ResetGap;
            bool trustedTransition = Finite(deltaTime) && deltaTime > _settings.ResetGap;
            Vec3 displacement = trustedTransition ? root - _sampler.Current.Position : Vec3.Zero;
            // The heading before the gap prefers the sampler's observed heading when it has
            // observed rates.
            float previousHeading = _sampler.Current.HasObservedRates ? _sampler.Current.ObservedHeadingRadians : _sampler.Current.HeadingRadians;
            float requiredDistance = displacement.Length;
            Vec3 observedVelocity = trustedTransition ? displacement / deltaTime : Vec3.Zero;
            // A long gap can keep stance only if the creature was seeded, no reset is pending, it
            // is not suspended, and the gap-averaged velocity and yaw rate fit the active gait
            // envelope.
            bool sampledStanceBreak = _hasSeed && !_needsReset && !_suspended && trustedTransition
                && _planner.ActiveGaitProfile.Envelope.Contains(
                    observedVelocity,
                    Heading(),
                    MotionMath.WrapAngle(Heading() - previousHeading) / deltaTime);
            // Zero, negative, NaN and over-gap deltas all restart sampling, as do pending resets
            // and coming out of suspension.
            bool resetSampling = _needsReset || _suspended || !validTransition;
            // Reason precedence is First when never seeded, then the pending reason, then Gap; a
            // reset asked for by the sampler itself is reported as Teleport.
            ChoirMotionResetReason reason = !_hasSeed ? ChoirMotionResetReason.First : _needsReset ? _resetReason : ChoirMotionResetReason.Gap;
            _suspended = false;
            MotionSample motion;
            if (resetSampling) { _sampler.Reset(root, Heading()); motion = _sampler.Current; }
            else { motion = _sampler.Sample(root, Heading(), deltaTime); resetSampling = motion.RequiresReset; reason = ChoirMotionResetReason.Teleport; }

            // Blend 0.25 gives a procedural weight of 0.75 for springs, support and leg IK.
            float proceduralWeight = 1f - weight;
            if (resetSampling)
            {
                // On reseed the feet start from the animated tip positions.
                SampleLegGeometry(sampleFeet: true);
                // A stance break moving farther than the planner's hitch anchor limit is treated
                // as a crossing instead of a held stance.
                bool sampledRecoveryCrossing = sampledStanceBreak
                    && requiredDistance > _planner.HitchAnchorDisplacementLimit;
                if (sampledRecoveryCrossing)
                {
                    // The reset sample's rates are overwritten with the ones averaged over the
                    // gap, so the reseeded planner starts with that motion.
                    motion.Velocity = motion.ObservedVelocity = observedVelocity;
                    motion.YawRate = motion.ObservedYawRate = (float)(
                        MotionMath.WrapAngle(Heading() - previousHeading) / deltaTime);
                    motion.ObservedHeadingRadians = motion.HeadingRadians;
                    motion.HasObservedRates = true;
                }
                // A short stance break keeps the stance: the planner is prepared with current hips
                // and support settles over ResetGap seconds with no swing advance.
                if (sampledStanceBreak && !sampledRecoveryCrossing)
                {
                    _planner.PrepareStanceReseed(_hips);
                    ApplySupport(_settings.ResetGap, proceduralWeight, 0f);
                }
                // Reseed's preserveStance receives the stance-break flag, and its second flag
                // receives the recovery-crossing flag.
                Reseed(motion, sampledStanceBreak, sampledRecoveryCrossing, reason);
            }
            else
            {
                // Order matters: springs move body bones, so hips are resampled afterwards.
                // Support then moves the visual root and swaps in the fitted hips before the
                // planner steps from them. The planner may raycast through Query.
                ApplyBody(motion, deltaTime, proceduralWeight);
                SampleLegGeometry(false);
                ApplySupport(deltaTime, proceduralWeight, deltaTime);
                _planner.Step(motion, _hips, deltaTime, this);
            }
            // Leg IK runs after both paths, so reseeded frames also place feet.
            ApplyLegs(proceduralWeight);
            _metrics.ProceduralWeight = proceduralWeight;
            UpdatePlannerMetrics();
            // Marks the rig as modified so the next BeforeAuthoredPose or OnDisable restores the
            // authored pose.
            _applied = true;
            MeasurePoseOffsets();
        }

        /// <summary>
        /// Returns -1 until the planner exists.
        /// </summary>
        public int GetLegGroup(int index) => _planner is null ? -1 : _planner.GetLegGroup(index);

        /// <summary>
        /// Returns false before initialization or for an out-of-range index. While unseeded or
        /// suspended the state reports no stance, no contact, a needed replant, Recovery phase and
        /// AirborneReset, whatever the planner holds.
        /// </summary>
        public bool TryGetFootState(int index, out ChoirFootState state)
        {
            state = default;
            if (_planner is null || index < 0 || index >= _legs.Length) return false;
            var foot = _planner.GetFoot(index);
            bool seeded = _hasSeed && !_suspended;
            state = new ChoirFootState
            {
                IsStance = seeded && foot.Phase == FootPhase.Stance,
                HasContact = seeded && foot.HasContact,
                NeedsReplant = !seeded || foot.Phase == FootPhase.Recovery,
                ContactPosition = ToUnity(foot.ContactPosition), TargetPosition = ToUnity(foot.Position),
                ContactRevision = (uint)foot.ContactRevision, ResetGeneration = _metrics.ResetGeneration,
                MaxReach = _maxReach[index], ProceduralWeight = _metrics.ProceduralWeight,
                Phase = seeded ? (FootPhase)foot.Phase : FootPhase.Recovery,
                Recovery = seeded ? (FootRecovery)foot.Recovery : FootRecovery.AirborneReset
            };
            return true;
        }

        /// <summary>
        /// Linear search over bound bones, returning the pose captured at the last successful
        /// capture; an unbound bone gets zero position, identity rotation and unit scale with
        /// false.
        /// </summary>
        public bool TryGetAuthoredPose(Transform bone, out Vector3 localPosition, out Quaternion localRotation, out Vector3 localScale)
        {
            for (int index = 0; index < _boneCount; index++) if (_bones[index] == bone)
                { localPosition = _authoredPositions[index]; localRotation = _authoredRotations[index]; localScale = _authoredScales[index]; return true; }
            localPosition = default; localRotation = Quaternion.identity; localScale = Vector3.one; return false;
        }

        /// <summary>
        /// Serves the planner's ground probes within a per-tick raycast budget; over budget the
        /// query is Deferred and counted as deferred, not as a raycast.
        /// </summary>
        ContactQueryResult IContactQuery.Query(ContactRequest request, out GroundContact contact)
        {
            contact = default;
            if (_metrics.RaycastsThisTick >= _settings.MaxRaycastsPerFrame) { _metrics.DeferredQueriesThisTick++; return ContactQueryResult.Deferred; }
            if (!request.DesiredPosition.IsFinite) { _metrics.MissesThisTick++; return ContactQueryResult.Miss; }
            Vector3 desired = ToUnity(request.DesiredPosition); _metrics.RaycastsThisTick++;
            // Hit the exact query volume, then require a ground-like normal.
            int hits = Physics.RaycastNonAlloc(desired + Vector3.up * _settings.RaycastStartHeight, Vector3.down,
                _rayHits, _settings.RaycastStartHeight + _settings.RaycastDepth, (int)_settings.GroundMask,
                QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc does not sort hits and drops extras once the buffer is full, so a
            // full buffer cannot show which hit is nearest and counts as a saturated miss.
            if (hits == _rayHits.Length) { _metrics.SaturatedQueriesThisTick++; _metrics.MissesThisTick++; return ContactQueryResult.Miss; }
            float best = float.PositiveInfinity; int bestIndex = -1;
            // A hit is ground only if its normal's y is at least cos(max slope); a 45 degree slope
            // gives about 0.707.
            float minimumGroundNormal = Mathf.Cos(_settings.Gait.MaxGroundSlopeRadians);
            for (int i = 0; i < hits; i++)
            {
                var hit = _rayHits[i];
                // Keeps the nearest hit that is not the creature's own collider, has finite data
                // and passes the slope test.
                if (hit.collider == null || IsOwnCollider(hit.collider) || !Finite(hit.point) || !Finite(hit.normal)
                    || !Finite(hit.distance) || hit.normal.y < minimumGroundNormal || hit.distance >= best) continue;
                best = hit.distance; bestIndex = i;
            }
            if (bestIndex < 0) { _metrics.MissesThisTick++; return ContactQueryResult.Miss; }
            var result = _rayHits[bestIndex];
            // The contact point is raised by GroundClearance so feet rest above the surface.
            contact = new GroundContact(ToCore(result.point + Vector3.up * _settings.GroundClearance), ToCore(result.normal));
            return ContactQueryResult.Hit;
        }

        /// <summary>
        /// Restarts the sampler at the current root and heading and rebuilds the planner's feet.
        /// Support state is cleared unless stance is kept. The nominal ground offset and springs
        /// are then recomputed from scratch.
        /// </summary>
        private void Reseed(MotionSample motion, bool preserveStance, bool sampledStanceBreak, ChoirMotionResetReason reason)
        {
            _sampler.Reset(ToCore(_root.position), Heading());
            _planner.Reseed(motion, _hips, _feet, this, preserveStance, sampledStanceBreak);
            _lastPlannerReplants = 0; _metrics.ResetGeneration++; _metrics.LastResetReason = reason; _hasSeed = true; _needsReset = false; _idlePhase = 0f;
            if (!preserveStance) { _supportHeight = 0f; _supportNormal = Vector3.up; _appliedSupportHeight = 0f; _appliedSupportTilt = Quaternion.identity; }
            _nominalGroundOffset = 0f;
            // With feet at y 0.1, 0.1, 0, 0, root y 1.0 and clearance 0.02, the offset is -0.95 +
            // 0.02 = -0.93; the division relies on the at-least-one-leg check.
            for (int index = 0; index < _feet.Length; index++) _nominalGroundOffset += (float)_feet[index].Y - _root.position.y;
            _nominalGroundOffset = _nominalGroundOffset / _feet.Length + _settings.GroundClearance;
            ResetSprings(_spineSprings); ResetSprings(_lobeSprings); ResetSprings(_twigSprings);
        }

        /// <summary>
        /// Lifts and tilts the visual root toward the planner's support plane, backing off until
        /// the planner confirms planned foot reach is kept. The visual root's parent must have a
        /// uniform basis; if not, nothing moves and the hip buffers are not swapped.
        /// </summary>
        private void ApplySupport(float deltaTime, float weight, float swingAdvanceSeconds)
        {
            if (!UniformBasis(_visualRootParent)) return;
            _supportUp = _root.up;
            _supportForward = _root.forward;
            var plane = _planner.GetSupportPlane(ToCore(_root.position), _nominalGroundOffset, _settings.MaxSupportHeight, _settings.MaxSupportTiltDegrees * Mathf.Deg2Rad);
            // Exponential smoothing: dt 0.02 and a 0.1 second response give 1 - e^-0.2 ≈ 0.18 of
            // the remaining gap per tick.
            float response = 1f - Mathf.Exp(-deltaTime / _settings.SupportResponseSeconds);
            _supportHeight = Mathf.Lerp(_supportHeight, plane.HeightOffset, response);
            float supportHeight = _planner.NeutralSupportHeightTarget(_hips, _supportHeight);
            _supportNormal = Vector3.Slerp(_supportNormal, ToUnity(plane.Normal), response).normalized;
            // Every candidate is placed from this same baseline, so trying several poses does not
            // stack offsets.
            var baselinePosition = _visualRoot.position;
            var baselineRotation = _visualRoot.rotation;
            float appliedHeight = 0f;
            var appliedTilt = LimitForwardLean(Quaternion.FromToRotation(Vector3.up, _supportNormal));
            var committedTilt = Quaternion.identity;
            bool accepted = false;
            // Pass 0 checks reach against the support plan and pass 1 against the physical plan;
            // the metric records which pass was accepted.
            for (int pass = 0; pass < 2 && !accepted; pass++)
            {
                bool followSupport = pass == 0;
                appliedHeight = supportHeight;
                committedTilt = ApplySupportCandidate(baselinePosition, baselineRotation, appliedHeight, appliedTilt, weight);
                if (_planner.PreservesPlannedReach(_hips, _supportHips, followSupport, swingAdvanceSeconds))
                    accepted = true;
                else
                {
                    // Fall back to the previously committed pose, then to the neutral pose.
                    float holdHeight = _appliedSupportHeight;
                    var holdTilt = ApplySupportCandidate(baselinePosition, baselineRotation, holdHeight, _appliedSupportTilt, weight);
                    bool held = _planner.PreservesPlannedReach(_hips, _supportHips, followSupport, swingAdvanceSeconds);
                    if (!held)
                    {
                        holdHeight = 0f;
                        holdTilt = Quaternion.identity;
                        // The neutral check compares the hips sampled before any candidate against
                        // themselves, without placing a neutral candidate.
                        held = _planner.PreservesPlannedReach(_hips, _hips, followSupport, swingAdvanceSeconds);
                    }
                    // Only lower a ready foot enough for its IK solution. Do
                    // not let that pelvis-only correction discharge any
                    // advance still owed to a committed swing.
                    float neededHeight = held ? 0f : _planner.PhysicalSupportHeightTarget(_hips, swingAdvanceSeconds);
                    if (!held)
                    {
                        if (_settings.MaxSupportHeight > 0f || supportHeight != 0f || neededHeight < 0f)
                        {
                            // With target -0.05, needed -0.12 and MaxSupportHeight 0.1, this gives
                            // min(-0.1, -0.12) = -0.12, tried at heights 0, -0.06 and -0.12.
                            float oppositeHeight = supportHeight > 0f && neededHeight >= 0f
                                ? supportHeight
                                : Mathf.Min(-_settings.MaxSupportHeight, Mathf.Min(supportHeight, neededHeight));
                            for (int step = 0; step < 3 && !held; step++)
                            {
                                float candidateHeight = oppositeHeight * (step * 0.5f);
                                for (int candidate = 0; candidate < 2; candidate++)
                                {
                                    // Height 0 at step 0 is skipped for a candidate whose source
                                    // height is already zero.
                                    if (step == 0 && (candidate == 0 ? supportHeight : _appliedSupportHeight) == 0f) continue;
                                    holdHeight = candidateHeight;
                                    holdTilt = ApplySupportCandidate(baselinePosition, baselineRotation, holdHeight, candidate == 0 ? appliedTilt : _appliedSupportTilt, weight);
                                    if (!_planner.PreservesPlannedReach(_hips, _supportHips, followSupport, swingAdvanceSeconds)) continue;
                                    held = true;
                                    break;
                                }
                            }
                        }

                        // Last resort before giving up this pass: scale target height and tilt
                        // together from 7/8 down to 1/8.
                        for (int step = 7; step > 0 && !held; step--)
                        {
                            float alpha = step / 8f;
                            holdHeight = supportHeight * alpha;
                            holdTilt = ApplySupportCandidate(baselinePosition, baselineRotation,
                                holdHeight, Quaternion.SlerpUnclamped(Quaternion.identity, appliedTilt, alpha), weight);
                            if (!_planner.PreservesPlannedReach(_hips, _supportHips, followSupport, swingAdvanceSeconds)) continue;
                            held = true;
                            break;
                        }
                    }
                    // If nothing held, the loop moves on to the physical pass, or to the neutral
                    // pose after it.
                    if (!held) continue;

                    // Bisects from the holding pose (alpha 0) toward the target (alpha 1); low
                    // only ever moves to an alpha that passed, and eight halvings give a
                    // resolution of 1/256.
                    float low = 0f, high = 1f;
                    for (int step = 0; step < 8; step++)
                    {
                        float alpha = (low + high) * 0.5f;
                        float candidateHeight = Mathf.LerpUnclamped(holdHeight, supportHeight, alpha);
                        var candidateTilt = Quaternion.SlerpUnclamped(holdTilt, appliedTilt, alpha);
                        ApplySupportCandidate(baselinePosition, baselineRotation, candidateHeight, candidateTilt, weight);
                        if (_planner.PreservesPlannedReach(_hips, _supportHips, followSupport, swingAdvanceSeconds))
                            low = alpha; else high = alpha;
                    }
                    appliedHeight = Mathf.LerpUnclamped(holdHeight, supportHeight, low);
                    committedTilt = ApplySupportCandidate(baselinePosition, baselineRotation, appliedHeight,
                        Quaternion.SlerpUnclamped(holdTilt, appliedTilt, low), weight);
                    accepted = true;
                }
                if (accepted) _metrics.SupportUsesPhysicalFallback = !followSupport;
            }
            // Neither pass produced an acceptable pose, so the neutral pose is applied and the
            // fallback counter increases.
            if (!accepted)
            {
                _metrics.SupportFallbackCount++;
                appliedHeight = 0f;
                committedTilt = ApplySupportCandidate(baselinePosition, baselineRotation, 0f, Quaternion.identity, weight);
            }
            // Stored so the next tick can try holding this pose when its target fails.
            _appliedSupportHeight = appliedHeight;
            _appliedSupportTilt = committedTilt;
            // Planned foot positions describe one already-selected pelvis pose.
            // Start the next sample from the accepted body result.
            var fittedHips = _hips;
            _hips = _supportHips;
            _supportHips = fittedHips;
        }

        /// <summary>
        /// Places the visual root for one candidate and records the resulting hip positions in
        /// _supportHips. The returned full, lean-limited tilt is what gets committed, while the
        /// placed pose scales height and tilt by weight. Height 0.1 at weight 0.5 raises the root
        /// by 0.05.
        /// </summary>
        private Quaternion ApplySupportCandidate(Vector3 baselinePosition, Quaternion baselineRotation, float height, Quaternion tilt, float weight)
        {
            tilt = LimitForwardLean(tilt);
            _metrics.SupportPoseCandidates++;
            Quaternion proceduralTilt = weight < 1f ? LimitForwardLean(Quaternion.SlerpUnclamped(Quaternion.identity, tilt, weight)) : tilt;
            _visualRoot.SetPositionAndRotation(
                baselinePosition + Vector3.up * (height * weight),
                proceduralTilt * baselineRotation);
            for (int index = 0; index < _legs.Length; index++) _supportHips[index] = ToCore(_legs[index].Hip.position);
            return tilt;
        }

        /// <summary>
        /// Relies on _supportUp, _supportForward and _forwardLeanSlope already being set. With
        /// slope 0.364 and a normal leaning 30° forward, forward is 0.5 and the limit 0.866 × 0.364
        /// ≈ 0.315. Removing the 0.185 excess leaves a lean of about 20°.
        /// </summary>
        private Quaternion LimitForwardLean(Quaternion tilt)
        {
            Vector3 normal = tilt * _supportUp;
            float forward = Vector3.Dot(normal, _supportForward);
            float limit = Vector3.Dot(normal, _supportUp) * _forwardLeanSlope;
            // Rotation away from +forward is not restricted by this one-sided
            // visual-only lean limit, even when the cosine is negative.
            if (forward <= limit) return tilt;
            normal -= _supportForward * (forward - limit);
            return Quaternion.FromToRotation(_supportUp, normal);
        }

        /// <summary>
        /// Idle phase advances by 2π times IdleFrequency per second, wrapped to [0, 2π). Forward
        /// acceleration in the root frame bends about X, yaw rate about Y and sideways acceleration
        /// about Z.
        /// </summary>
        private void ApplyBody(MotionSample motion, float deltaTime, float weight)
        {
            _idlePhase = Mathf.Repeat(_idlePhase + deltaTime * _settings.IdleFrequency * Mathf.PI * 2f, (float)(Math.PI * 2.0));
            Vector3 localAccel = _root.InverseTransformDirection(ToUnity(motion.Acceleration));
            var bend = new Vector3(-localAccel.z * _settings.AccelerationBendDegrees, -motion.YawRate * _settings.TurnBendDegrees, localAccel.x * _settings.AccelerationBendDegrees);
            ApplySprings(_spine, _spineSprings, _settings.SpineSpring, bend, 1f, deltaTime, weight);
            ApplySprings(_lobes, _lobeSprings, _settings.LobeSpring, bend, _settings.LobeGain, deltaTime, weight);
            ApplySprings(_twigs, _twigSprings, _settings.TwigSpring, bend, _settings.TwigGain, deltaTime, weight);
        }

        /// <summary>
        /// Each bone's idle sway is offset by IdlePhaseStride, so a chain waves instead of moving
        /// in unison. Springs keep stepping at any weight, and only the applied offset is scaled.
        /// </summary>
        private void ApplySprings(Transform[] bones, DampedSpring[] springs, SpringSettings settings, Vector3 bend, float gain, float deltaTime, float weight)
        {
            Quaternion rootRotation = _root.rotation, inverseRoot = Quaternion.Inverse(rootRotation);
            for (int index = 0; index < bones.Length; index++)
            {
                float idle = Mathf.Sin(_idlePhase + index * _settings.IdlePhaseStride) * _settings.IdleBendDegrees;
                Vector3 target = (bend + new Vector3(idle, 0f, idle * _settings.IdleRollRatio)) * gain;
                springs[index].Step(ToCore(target), deltaTime, settings);
                // Delta from authored pose, rebased onto the emitter world rotation.
                bones[index].rotation = rootRotation * Quaternion.Euler(ToUnity(springs[index].Offset) * weight) * inverseRoot * bones[index].rotation;
            }
        }

        /// <summary>
        /// Weight 0 aims each leg at its animated tip and weight 1 at the planned foot. A leg with
        /// invalid lengths or a non-finite solution keeps its animated pose.
        /// </summary>
        private void ApplyLegs(float weight)
        {
            for (int index = 0; index < _legs.Length; index++)
            {
                var leg = _legs[index]; var foot = _planner.GetFoot(index);
                Vector3 hipPosition = leg.Hip.position, kneeReference = leg.Knee.position, tipPosition = leg.Tip.position;
                float upper = _upperLengths[index], lower = _lowerLengths[index];
                Vector3 target = Vector3.Lerp(tipPosition, ToUnity(foot.Position), weight);
                IkSolution solution = ThreeJointIk.Solve(
                    ToCore(hipPosition), ToCore(target), ToCore(kneeReference), upper, lower);
                if (!Finite(upper) || !Finite(lower) || upper <= 0f || lower <= 0f || !solution.Joint.IsFinite || !solution.Tip.IsFinite) continue;
                var solvedJoint = ToUnity(solution.Joint);
                // Swings the hip so the current knee lands on the solved knee; the knee is read
                // again afterwards because this rotation moved it.
                leg.Hip.rotation = Quaternion.FromToRotation(kneeReference - hipPosition, solvedJoint - hipPosition) * leg.Hip.rotation;
                Vector3 solvedKneePosition = leg.Knee.position;
                leg.Knee.rotation = Quaternion.FromToRotation(leg.Tip.position - solvedKneePosition,
                    ToUnity(solution.Tip) - solvedKneePosition) * leg.Knee.rotation;
            }
        }

        /// <summary>
        /// With no renderers listed the creature is treated as visible; otherwise any one visible
        /// renderer is enough.
        /// </summary>
        private bool PollVisibility()
        {
            if (_visibilityRenderers.Length == 0) return true;
            bool visible = false;
            for (int index = 0; index < _visibilityRenderers.Length; index++)
            {
                var candidate = _visibilityRenderers[index];
                bool enabled = candidate != null && candidate.enabled && candidate.gameObject.activeInHierarchy, isVisible = enabled && candidate != null && candidate.isVisible;
                // Only transitions request a reset: a renderer becoming enabled or becoming
                // visible since the last poll.
                if (enabled && !_rendererEnabled[index] || isVisible && !_rendererVisible[index]) RequestReset(ChoirMotionResetReason.Visibility);
                _rendererEnabled[index] = enabled; _rendererVisible[index] = isVisible; visible |= isVisible;
            }
            return visible;
        }

        /// <summary>
        /// Checks every bone before writing any, so a failure leaves the previously stored pose
        /// whole.
        /// </summary>
        private bool CaptureAuthoredPose()
        {
            for (int index = 0; index < _boneCount; index++)
            {
                var bone = _bones[index];
                if (bone == null || !Finite(bone.localPosition) || !Finite(bone.localRotation) || !Finite(bone.localScale) || !Finite(bone.position)) return false;
            }
            for (int index = 0; index < _boneCount; index++)
            {
                var bone = _bones[index];
                _authoredPositions[index] = bone.localPosition; _authoredRotations[index] = bone.localRotation; _authoredScales[index] = bone.localScale;
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless procedural changes were applied; destroyed bones are skipped and the
        /// rest get their stored local pose back.
        /// </summary>
        private void RestoreAuthoredPose()
        {
            if (!_applied) return;
            for (int index = 0; index < _boneCount; index++)
            {
                var bone = _bones[index]; if (bone == null) continue;
                bone.localPosition = _authoredPositions[index]; bone.localRotation = _authoredRotations[index]; bone.localScale = _authoredScales[index];
            }
            _applied = false;
        }

        /// <summary>
        /// Rereads segment lengths every tick, since animation can change them. A non-finite sum
        /// gives zero reach. Zero lengths go to the planner when a hip or knee parent is scaled
        /// unevenly, sheared or mirrored.
        /// </summary>
        private void SampleLegGeometry(bool sampleFeet)
        {
            for (int index = 0; index < _legs.Length; index++)
            {
                var leg = _legs[index];
                Vector3 hipPosition = leg.Hip.position, kneePosition = leg.Knee.position;
                Vector3 tipPosition = leg.Tip.position;
                float upper = Vector3.Distance(hipPosition, kneePosition);
                float lower = Vector3.Distance(kneePosition, tipPosition);
                _hips[index] = ToCore(hipPosition);
                if (sampleFeet) _feet[index] = ToCore(tipPosition);
                _upperLengths[index] = upper; _lowerLengths[index] = lower;
                _maxReach[index] = Finite(upper + lower) ? upper + lower : 0f;
                bool hasUniformBasis = UniformBasis(_hipParents[index]) && UniformBasis(_kneeParents[index]);
                _planner.UpdateReach(index, hasUniformBasis ? upper : 0f, hasUniformBasis ? lower : 0f);
            }
        }

        /// <summary>
        /// Cumulative counters and the last reset reason survive the per-tick wipe; planner totals
        /// are copied, or zero before initialization.
        /// </summary>
        private void ClearTickMetrics()
        {
            uint generation = _metrics.ResetGeneration, replants = _metrics.TotalReplants, exceeded = _metrics.EnvelopeExceededTicks;
            var reason = _metrics.LastResetReason;
            int supportFallbacks = _metrics.SupportFallbackCount;
            _metrics = default; _metrics.ResetGeneration = generation; _metrics.TotalReplants = replants; _metrics.EnvelopeExceededTicks = exceeded; _metrics.LastResetReason = reason;
            _metrics.SupportFallbackCount = supportFallbacks;
            _metrics.PlannerGlobalResetCount = _planner?.GlobalResetCount ?? 0;
            _metrics.CurrentCadenceCyclesPerSecond = _planner?.CurrentCadenceCyclesPerSecond ?? 0f;
            _metrics.UrgentLiftCount = _planner?.UrgentLiftCount ?? 0;
            _metrics.ExplicitStanceBreakCount = _planner?.ExplicitStanceBreakCount ?? 0;
            _metrics.HitchAnchorDisplacementLimit = _planner?.HitchAnchorDisplacementLimit ?? 0f;
        }

        private void UpdatePlannerMetrics()
        {
            _metrics.SupportCount = _planner.SupportCount; _metrics.AirborneCount = _planner.AirborneCount;
            _metrics.RecoveryCount = _planner.RecoveryCount; _metrics.ReplantCount = _planner.ReplantCount;
            _metrics.PlannerGlobalResetCount = _planner.GlobalResetCount;
            _metrics.CurrentCadenceCyclesPerSecond = _planner.CurrentCadenceCyclesPerSecond;
            _metrics.UrgentLiftCount = _planner.UrgentLiftCount;
            _metrics.ExplicitStanceBreakCount = _planner.ExplicitStanceBreakCount;
            _metrics.HitchAnchorDisplacementLimit = _planner.HitchAnchorDisplacementLimit;
            _metrics.EnvelopeExceeded = _planner.EnvelopeExceeded;
            // Only increases in the planner's count are added to the total; from 3 to 5 adds 2,
            // while a drop adds nothing and just moves the baseline.
            if (_planner.ReplantCount > _lastPlannerReplants) _metrics.TotalReplants += (uint)(_planner.ReplantCount - _lastPlannerReplants);
            _lastPlannerReplants = _planner.ReplantCount;
            if (_planner.EnvelopeExceeded) _metrics.EnvelopeExceededTicks++;
        }

        /// <summary>
        /// Position offsets are converted to world length through the parent, which exists because
        /// every bone is the visual root or below it. Body maxima cover only indices below
        /// _bodyBoneCount.
        /// </summary>
        private void MeasurePoseOffsets()
        {
            for (int index = 0; index < _boneCount; index++)
            {
                var offset = _bones[index].localPosition - _authoredPositions[index];
                float position = _bones[index].parent.TransformVector(offset).magnitude;
                float rotation = Quaternion.Angle(_bones[index].localRotation, _authoredRotations[index]);
                _metrics.MaxProceduralPositionOffset = Mathf.Max(_metrics.MaxProceduralPositionOffset, position);
                _metrics.MaxProceduralRotationDegrees = Mathf.Max(_metrics.MaxProceduralRotationDegrees, rotation);
                if (index < _bodyBoneCount)
                { _metrics.MaxBodyPositionOffset = Mathf.Max(_metrics.MaxBodyPositionOffset, position); _metrics.MaxBodyRotationDegrees = Mathf.Max(_metrics.MaxBodyRotationDegrees, rotation); }
            }
        }
        private bool AddBones(Transform[] bones) { for (int i = 0; i < bones.Length; i++) if (!AddBone(bones[i])) return false; return true; }
        /// <summary>
        /// Rejects null, the root, anything outside the visual root, and duplicates; a duplicate
        /// invalidates the bindings rather than being ignored.
        /// </summary>
        private bool AddBone(Transform? bone) { if (bone == null || bone == _root || bone != _visualRoot && !bone.IsChildOf(_visualRoot)) return false; for (int i = 0; i < _boneCount; i++) if (_bones[i] == bone) return false; _bones[_boneCount++] = bone; return true; }
        private bool IsOwnCollider(Collider collider) { for (int i = 0; i < _ownColliders.Length; i++) if (_ownColliders[i] == collider) return true; return false; }
        /// <summary>
        /// Yaw from the root's forward vector: facing +Z gives 0 and facing +X gives π/2.
        /// </summary>
        private float Heading() { Vector3 f = _root.forward; return Mathf.Atan2(f.x, f.z); }
        private static void ResetSprings(DampedSpring[] springs) { for (int i = 0; i < springs.Length; i++) springs[i].Reset(Vec3.Zero); }
        /// <summary>
        /// A shallow clone, so later changes to the caller's array do not change the bindings; null
        /// or empty gives the shared empty array.
        /// </summary>
        private static T[] Copy<T>(T[] values) => values == null || values.Length == 0 ? Array.Empty<T>() : (T[])values.Clone();
        private static Vec3 ToCore(Vector3 value) => new(value.x, value.y, value.z);
        private static Vector3 ToUnity(Vec3 value) => new((float)value.X, (float)value.Y, (float)value.Z);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// Checks only that the squared magnitude is finite and above 1e-8, not that it is
        /// normalized, so a zero quaternion fails.
        /// </summary>
        private static bool Finite(Quaternion value) { float magn = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w; return Finite(magn) && magn > 0.00000001f; }
        /// <summary>
        /// Requires axes of equal squared length within 0.01% and mutually orthogonal within that
        /// tolerance, with a positive triple product. A lossy scale of (2,2,2) passes, (1,1,2)
        /// fails, and a mirrored (2,2,-2) fails.
        /// </summary>
        private static bool UniformBasis(Transform? parent)
        {
            if (parent == null) return false;
            var basis = parent.localToWorldMatrix;
            Vector3 xv = basis.MultiplyVector(Vector3.right), yv = basis.MultiplyVector(Vector3.up), zv = basis.MultiplyVector(Vector3.forward);
            float side = xv.sqrMagnitude;
            if (!Finite(side) || side <= 1e-10f || !Finite(yv) || !Finite(zv)) return false;
            float tolerance = side * 0.0001f;
            return Mathf.Abs(yv.sqrMagnitude - side) <= tolerance && Mathf.Abs(zv.sqrMagnitude - side) <= tolerance
                && Mathf.Abs(Vector3.Dot(xv, yv)) <= tolerance && Mathf.Abs(Vector3.Dot(xv, zv)) <= tolerance
                && Mathf.Abs(Vector3.Dot(yv, zv)) <= tolerance && Vector3.Dot(Vector3.Cross(xv, yv), zv) > 0f;
        }
        /// <summary>
        /// The squared distance from (1,1,1) must be under 1e-6; (1.0005, 1, 1) gives 2.5e-7 and
        /// passes.
        /// </summary>
        private static bool UnitScale(Vector3 scale) => Finite(scale) && (scale - Vector3.one).sqrMagnitude < 1e-6f;
    }
}
