using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SyroLix;

public sealed partial class CreepyDollAI : EnemyAI
{
    private void ApplyProceduralPose()
    {
        HushdollLookTarget authoritativeLookTarget = CurrentLookTarget;
        // Every client follows the replicated snap epoch itself, so the snap cue
        // plays on each watcher's screen; the first frame only primes it.
        bool localSnapPending = _localSnapEpochPrimed
            && authoritativeLookTarget.SnapEpoch != _localSeenSnapEpoch;
        // The seen epoch is recorded before the early return, so a snap that lands while she is
        // dead or in test mode is swallowed rather than replayed later.
        _localSeenSnapEpoch = authoritativeLookTarget.SnapEpoch;
        _localSnapEpochPrimed = true;

        if (StaticVisualTestMode || isEnemyDead)
        {
            _headAim = default;
            _headAimRollDegrees = 0f;
            _headAimRollVelocity = 0f;
            // Clearing the initialized flag makes the next live frame re-anchor the body yaw, so a
            // turn made while posing was off is not read as one huge torso delta.
            _headAimInitialized = false;
            _headAimHasLookTarget = false;
            _gazeAuthorityWeight = 0f;
            _idleScanActive = false;
            return;
        }

        ResolveHeadTrackingReferences();
        CaptureHeadChainRestPose();

        // One weight for the whole gaze write, eased toward the head pose authority.
        float headPoseAuthority = HeadPoseAuthority;
        // Eases at 8 per second, so a full hand-over from 0 to 1 authority takes an eighth of a
        // second rather than popping.
        _gazeAuthorityWeight = Mathf.MoveTowards(
            _gazeAuthorityWeight,
            headPoseAuthority,
            8f * Time.deltaTime);
        // The execution gaze gates the same write, so a blackout cannot leave
        // her posed at someone she is not facing.
        float localExecutionGaze = LocalExecutionGazeWeight();
        if (localExecutionGaze < 1f)
        {
            // Only ever lowers the eased weight: with authority 1 and an execution gaze of 0.25
            // the write is capped at 0.25 whatever the easing had reached.
            _gazeAuthorityWeight = Mathf.Min(_gazeAuthorityWeight, headPoseAuthority * localExecutionGaze);
        }
        Vector3 focusPoint;
        // While presenting an execution the focus comes from the execution, not from the
        // replicated look target.
        bool hasFocus = _localExecutionPresenting
            ? TryGetExecutionFocus(out focusPoint)
            : TryGetActiveHeadFocus(authoritativeLookTarget, out focusPoint);
        bool allowTracking = hasFocus
            && HeadTrackingEnabled;
        float ownYaw = transform.eulerAngles.y;
        if (!_headAimInitialized)
        {
            _headAim = default;
            _headAimBodyYawDegrees = ownYaw;
            _headAimTargetYawDegrees = 0f;
            _headAimInitialized = true;
        }

        // Whatever the torso did since last frame rotates the current aim with
        // it while tracking: the aim is world-anchored, so her face stays on
        // the watcher.
        float bodyYawDelta = Mathf.DeltaAngle(_headAimBodyYawDegrees, ownYaw);
        _headAimBodyYawDegrees = ownYaw;
        if (allowTracking)
        {
            // Subtracting the torso delta keeps the world direction fixed: if the body turns 10
            // degrees right, the head-relative yaw drops by 10.
            _headAim.Yaw -= bodyYawDelta;
        }
        // The reach cap, applied every frame: a body turn alone cannot carry
        // the head past it.
        float headWorldCap = HushdollPerception.OwlYawReachDegrees;
        _headAim.Yaw = Mathf.Clamp(_headAim.Yaw, -headWorldCap, headWorldCap);

        float targetYaw = 0f;
        float targetPitch = 0f;
        float targetRoll = 0f;
        float headSpeed = HeadTrackSpeed;
        if (allowTracking)
        {
            // The gap is the remaining turn toward last frame's target, corrected for this frame's
            // body turn; with no previous target the current aim stands in for it.
            float headGapDegrees = _headAimHasLookTarget
                ? _headAimTargetYawDegrees - bodyYawDelta
                : _headAim.Yaw;
            targetYaw = HushdollPerception.ResolveOwlTargetYaw(
                CalculateHeadYawToPoint(focusPoint),
                headGapDegrees);
            targetPitch = CalculateHeadPitchToPoint(focusPoint);
            _idleScanActive = false;
        }
        else if (ReplicatedLow)
        {
            // Lowered: a level, cautious look slightly upward.
            targetPitch = -8f;
            _idleScanActive = false;
        }
        else if (TryGetIdleExamineBeat(out float scanYaw, out float scanPitch, out float scanRoll,
                                       out float scanSpeed))
        {
            targetYaw = scanYaw;
            targetPitch = scanPitch;
            targetRoll = scanRoll;
            headSpeed = scanSpeed;
        }

        targetPitch = HushdollPerception.ClampHeadPitch(
            targetPitch,
            HeadPitchUpLimitDegrees,
            HeadPitchDownLimitDegrees);
        targetRoll = Mathf.Clamp(
            targetRoll,
            -HeadRollLimitDegrees,
            HeadRollLimitDegrees);

        // A new snap epoch cues a snap; a wide enough turn also plays its sound.
        if (allowTracking && localSnapPending)
        {
            float snapAngle = HushdollPerception.AngleBetweenAims(
                _headAim.Yaw, _headAim.Pitch, targetYaw, targetPitch);
            // Quieter turns under 45 degrees still snap visually but play no sound.
            bool soundSnap = snapAngle >= 45f;
            _headAim.BeginSnap();
            if (soundSnap)
            {
                PlayHeadSnapLocal();
            }

            Plugin.Log?.LogInfo(
                $"[CreepyDollAI][head] snap: epoch={authoritativeLookTarget.SnapEpoch}, turn={snapAngle:0} deg "
                + $"(yaw {_headAim.Yaw:0} -> {targetYaw:0}), "
                + $"sound={(soundSnap ? "yes" : "no")}.");
        }
        else if (allowTracking && !_headAim.Snapping
                 && Mathf.Abs(targetYaw - _headAim.Yaw) >= 60f)
        {
            // A far new point re-acquires with a snap as well.
            _headAim.BeginSnap();
        }
        else if (!allowTracking)
        {
            // Without a focus any running snap is cancelled so the relax toward the idle or rest
            // target uses the normal step.
            _headAim.Snapping = false;
        }
        HushdollPerception.StepHeadAim(
            ref _headAim, targetYaw, targetPitch, Time.deltaTime, headSpeed);
        HushdollPerception.StepHeadAxis(
            ref _headAimRollDegrees,
            ref _headAimRollVelocity,
            targetRoll,
            Time.deltaTime,
            14f,
            1f,
            headSpeed);
        // The cap again after the step, or the step could land outside it.
        _headAim.Yaw = Mathf.Clamp(_headAim.Yaw, -headWorldCap, headWorldCap);
        // Stored after the step so next frame's gap is measured against this frame's target.
        _headAimTargetYawDegrees = targetYaw;
        _headAimHasLookTarget = allowTracking;

        float neckPitchShare = NeckPitchShare;
        float additiveHeadYaw = _headAim.Yaw;
        float additiveHeadPitch = _headAim.Pitch;
        float additiveHeadRoll = _headAimRollDegrees;
        // Without an upper spine bone the whole yaw has to be shared differently, which is why its
        // presence is passed in.
        HushdollPerception.DistributeOwlYaw(
            additiveHeadYaw, _upperSpineBone != null, out float spineYaw, out float neckYaw);
        // Only the spine share is scaled here; the neck and head weights are applied inside
        // ApplyGazeBoneRotation by the same authority.
        spineYaw *= _gazeAuthorityWeight;
        float executionLeanPitch = _peekLeanPitchDegrees * localExecutionGaze;
        float executionLeanRoll = -_peekLeanRollDegrees * localExecutionGaze;
        // The execution lean is split 40/60 between the lower and upper spine; a missing bone
        // simply drops its share rather than moving it to the other.
        float spineLeanShare = 0.4f;
        float lowerSpineLeanPitch = _lowerSpineBone != null
            ? executionLeanPitch * spineLeanShare
            : 0f;
        float lowerSpineLeanRoll = _lowerSpineBone != null
            ? executionLeanRoll * spineLeanShare
            : 0f;
        float upperSpineLeanPitch = _upperSpineBone != null
            ? executionLeanPitch * (1f - spineLeanShare)
            : 0f;
        float upperSpineLeanRoll = _upperSpineBone != null
            ? executionLeanRoll * (1f - spineLeanShare)
            : 0f;

        // A tic on her head layer plays its own head and neck keys; their
        // animated rotations are sampled before the gaze overwrites them.
        float ticWeight = SampleTicGazeWeight();
        // Identity is only a placeholder; these are read only when ticWeight is positive and the
        // bone exists.
        Quaternion ticNeckLive = Quaternion.identity;
        Quaternion ticHeadLive = Quaternion.identity;
        if (ticWeight > 0f)
        {
            // Sampled before any gaze write on this frame, because the writes below replace the
            // animated rotation these keys carry.
            if (_neckBone != null) ticNeckLive = _neckBone.localRotation;
            if (_headBone != null) ticHeadLive = _headBone.localRotation;
        }

        bool aimWrote = false;
        // The spine is written first so the neck and head, computed from the root transform, are
        // posed against it.
        aimWrote |= ApplyAdditiveBoneAim(
            _lowerSpineBone,
            0f,
            lowerSpineLeanPitch,
            lowerSpineLeanRoll);
        aimWrote |= ApplyAdditiveBoneAim(
            _upperSpineBone,
            spineYaw,
            upperSpineLeanPitch,
            upperSpineLeanRoll);
        // Crouch rig: the neck blends toward its authored pose plus the gaze.
        float neckAuthoredWeight = HushdollPerception.CrouchNeckAuthoredWeight(
            _localCrouchAmount);
        // The crouch target is built from the neck's current world rotation, which already
        // includes the spine writes above.
        Quaternion neckCrouchRotation = _neckBone != null && neckAuthoredWeight > 0f
            ? Quaternion.AngleAxis(neckYaw, transform.up)
                * Quaternion.AngleAxis(
                    additiveHeadPitch * neckPitchShare + HeadRestPitchTrimDegrees * neckPitchShare,
                    transform.right)
                * Quaternion.AngleAxis(additiveHeadRoll * 0.3f, transform.forward)
                * _neckBone.rotation
            : Quaternion.identity;
        // The neck gets the spine yaw added back so its absolute aim matches, and only
        // neckPitchShare of the head pitch and 30% of the roll.
        bool neckWrote = ApplyGazeBoneRotation(
            _neckBone,
            _neckRestToRoot,
            spineYaw + neckYaw,
            additiveHeadPitch * neckPitchShare + HeadRestPitchTrimDegrees * neckPitchShare + executionLeanPitch,
            additiveHeadRoll * 0.3f + executionLeanRoll,
            _gazeAuthorityWeight,
            neckCrouchRotation,
            neckAuthoredWeight);
        aimWrote |= neckWrote;
        // No authored blend for the head: its weight of 0 skips the slerp in
        // ApplyGazeBoneRotation.
        bool headWrote = ApplyGazeBoneRotation(
            _headBone,
            _headRestToRoot,
            additiveHeadYaw,
            additiveHeadPitch + HeadRestPitchTrimDegrees,
            additiveHeadRoll,
            _gazeAuthorityWeight,
            Quaternion.identity,
            0f);
        aimWrote |= headWrote;
        if (ticWeight > 0f)
        {
            // The tic is scaled by the gaze authority, so with no authority the tic composition
            // fades out too.
            float ticGaze = ticWeight * Mathf.Clamp01(_gazeAuthorityWeight);
            if (neckWrote && _hasNeckTicRest)
            {
                ComposeTicGaze(
                    _neckBone,
                    ticNeckLive,
                    _neckTicRestLocal,
                    ticGaze * (1f - Mathf.Clamp01(neckAuthoredWeight)));
            }
            if (headWrote && _hasHeadTicRest)
            {
                ComposeTicGaze(_headBone, ticHeadLive, _headTicRestLocal, ticGaze);
            }
        }

        if (DebugLogs && Time.time >= _nextHeadDiagnosticTime)
        {
            // Throttled to one diagnostic line per second.
            _nextHeadDiagnosticTime = Time.time + 1.0f;
            Plugin.Log?.LogInfo(
                $"[CreepyDollAI] Procedural pose: hasFocus={allowTracking}, "
                + $"look={authoritativeLookTarget.Kind}/{authoritativeLookTarget.ClientId}/"
                + $"epoch {authoritativeLookTarget.SnapEpoch}, snapping={_headAim.Snapping}, "
                + $"yaw={_headAim.Yaw:0.0}/{targetYaw:0.0} (spine {spineYaw:0.0}, neck {neckYaw:0.0}), "
                + $"pitch={_headAim.Pitch:0.0}/{targetPitch:0.0}, "
                + $"roll={_headAimRollDegrees:0.0}/{targetRoll:0.0}, "
                + $"crouch={_localCrouchAmount:0.00} (neck authored {neckAuthoredWeight:0.00}), "
                + $"peekLean={_peekLeanPitchDegrees:0.0}/{_peekLeanRollDegrees:0.0}, "
                + $"scan={_idleScanActive}, authority={_gazeAuthorityWeight:0.00}/"
                + $"{HeadPoseAuthority:0.00} (rest={_headRestPoseSource}), "
                + $"applied={aimWrote}, head={GetTransformPath(_headBone)}, "
                + $"neck={GetTransformPath(_neckBone)}, lowerSpine={GetTransformPath(_lowerSpineBone)}, "
                + $"upperSpine={GetTransformPath(_upperSpineBone)}.");
        }
    }

    /// <summary>
    /// Records the rest head/neck-to-root rotations once: from the mesh
    /// bindposes when a skin binds the bones, else from the live pose. The
    /// head rest is then leveled (its heading kept, its pitch dropped).
    /// </summary>
    private void CaptureHeadChainRestPose()
    {
        if (_hasHeadChainRestPose || _headBone == null)
        {
            return;
        }

        // Rest rotations are kept relative to the root so they stay valid as she turns.
        Quaternion liveHeadChain = Quaternion.Inverse(transform.rotation) * _headBone.rotation;
        Quaternion liveNeckChain = _neckBone != null
            ? Quaternion.Inverse(transform.rotation) * _neckBone.rotation
            : Quaternion.identity;
        bool bindFound = TryGetBindposeRestRotations(
            _headBone, _neckBone,
            out Quaternion bindHead, out Quaternion bindNeck, out bool bindNeckFound);

        // Prefer the bindpose rest; fall back to the live pose.
        _neckRestToRoot = (bindFound && _neckBone != null && bindNeckFound)
            ? bindNeck
            : liveNeckChain;
        _headRestToRoot = bindFound
            ? bindHead
            : liveHeadChain;
        float authoredRestPitch = MeasureRestPitchDegrees(_headRestToRoot);
        // Level the head rest: keep its heading, drop its pitch.
        Vector3 forward = _headRestToRoot * Vector3.forward;
        Vector3 planar = Vector3.ProjectOnPlane(forward, Vector3.up);
        // Skips leveling when the rest forward is degenerate or points straight up or down, where
        // no heading exists to keep.
        if (forward.sqrMagnitude > 0.0001f && planar.sqrMagnitude > 0.0001f)
        {
            _headRestToRoot = Quaternion.FromToRotation(
                    forward.normalized, planar.normalized)
                * _headRestToRoot;
        }
        _headRestPoseSource = bindFound ? "bindpose" : "live";
        // Set once here, so the rest is never re-captured even if the bones are later re-resolved.
        _hasHeadChainRestPose = true;
        float correctedRestPitch = MeasureRestPitchDegrees(_headRestToRoot);
        float livePitch = MeasureRestPitchDegrees(liveHeadChain);
        Plugin.Log?.LogInfo(
            $"[CreepyDollAI][head] rest captured: source={_headRestPoseSource}, "
            + $"authoredRestPitch={authoredRestPitch:0.0} deg, "
            + $"leveledRestPitch={correctedRestPitch:0.0} deg, "
            + $"livePitch={livePitch:0.0} deg (positive = face down), "
            + $"head={GetTransformPath(_headBone)}, neck={GetTransformPath(_neckBone)}.");
        // The check compares the pre-leveling bindpose pitch with the live pitch; it only warns,
        // the bindpose stays in use.
        if (bindFound && MathF.Abs(Mathf.DeltaAngle(authoredRestPitch, livePitch)) > 5f)
        {
            Plugin.Log?.LogWarning(
                $"[CreepyDollAI][head] rest sources disagree by "
                + $"{MathF.Abs(Mathf.DeltaAngle(authoredRestPitch, livePitch)):0.0} deg "
                + "(bindpose vs the pose on screen). "
                + "The bindpose is used; a large gap means the retargeted clips "
                + "bake a head rotation, which is what HeadPoseAuthority exists to override.");
        }
    }

    /// <summary>
    /// The head and neck local-to-root rotations from the mesh bindposes:
    /// the rotation each bone carries at its bind rest. False when no
    /// renderer binds the head bone, and the caller falls back to the live pose.
    /// </summary>
    private bool TryGetBindposeRestRotations(
        Transform headBone, Transform neckBone,
        out Quaternion headRestToRoot, out Quaternion neckRestToRoot, out bool foundNeck)
    {
        headRestToRoot = Quaternion.identity;
        neckRestToRoot = Quaternion.identity;
        bool foundHead = false;
        foundNeck = false;
        if (headBone == null)
        {
            return false;
        }

        SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            // Keep looping past the head hit while the neck is still wanted.
            if (foundHead && (neckBone == null || foundNeck))
            {
                break;
            }

            SkinnedMeshRenderer renderer = renderers[i];
            if (renderer == null || renderer.sharedMesh == null || renderer.bones == null)
            {
                continue;
            }

            Transform[] bones = renderer.bones;
            Matrix4x4[] bindposes = renderer.sharedMesh.bindposes;
            if (bindposes == null)
            {
                continue;
            }

            Matrix4x4 rendererToRoot = transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int j = 0; j < bones.Length && j < bindposes.Length; j++)
            {
                Transform bone = bones[j];
                bool isHead = !foundHead && bone == headBone;
                bool isNeck = !foundNeck && neckBone != null && bone == neckBone;
                if (!isHead && !isNeck)
                {
                    continue;
                }

                // The inverse bindpose gives the bone's bind transform in renderer space;
                // premultiplying carries it into the root's space.
                Matrix4x4 boneToRoot = rendererToRoot * bindposes[j].inverse;
                // The matrix columns are the bone's local axes in root space.
                Vector3 bindForward = boneToRoot.GetColumn(2);
                Vector3 bindUp = boneToRoot.GetColumn(1);
                // A zero axis would make LookRotation ill-defined, so that binding is skipped and
                // a later renderer may supply it.
                if (bindForward.sqrMagnitude < 0.0001f || bindUp.sqrMagnitude < 0.0001f)
                {
                    continue;
                }

                Quaternion law = Quaternion.LookRotation(bindForward.normalized, bindUp.normalized);
                if (isHead)
                {
                    headRestToRoot = law;
                    foundHead = true;
                }
                if (isNeck)
                {
                    neckRestToRoot = law;
                    foundNeck = true;
                }
            }
        }

        // The result reflects only the head; the neck outcome travels separately in foundNeck.
        return foundHead;
    }

    /// <summary>
    /// The rest's pitch off the horizontal, in degrees: positive when the
    /// head points down.
    /// </summary>
    private static float MeasureRestPitchDegrees(Quaternion restToRoot)
    {
        Vector3 forward = restToRoot * Vector3.forward;
        float horizontal = new Vector2(forward.x, forward.z).magnitude;
        // Straight up or down has no horizontal part, so it returns the limit, -90 for up and 90
        // for down.
        return horizontal > 0.0001f
            ? -MathF.Atan2(forward.y, horizontal) * Mathf.Rad2Deg
            : forward.y > 0f ? -90f : 90f;
    }

    /// <summary>
    /// Bone-space gaze: yaw/pitch/roll about the body's axes applied over the
    /// bone's captured rest, optionally blended toward an authored rotation,
    /// then slerped onto the bone by the gaze authority.
    /// </summary>
    private bool ApplyGazeBoneRotation(
        Transform bone,
        Quaternion restToRoot,
        float yawDegrees,
        float pitchDegrees,
        float rollDegrees,
        float authority,
        Quaternion authored,
        float authoredWeight)
    {
        if (bone == null
            || authority <= 0.001f
            || !_hasHeadChainRestPose)
        {
            return false;
        }

        Quaternion restBoneRotation = transform.rotation * restToRoot;
        // Yaw, then pitch, then roll in world axes over the rest: the rest is rotated by roll
        // first and yaw last.
        Quaternion target = Quaternion.AngleAxis(yawDegrees, transform.up)
            * Quaternion.AngleAxis(pitchDegrees, transform.right)
            * Quaternion.AngleAxis(rollDegrees, transform.forward)
            * restBoneRotation;
        if (authoredWeight > 0f)
        {
            target = Quaternion.Slerp(
                target, authored, Mathf.Clamp01(authoredWeight));
        }

        // Authority 1 replaces the animated rotation outright; 0.5 sits halfway between the
        // animation and the gaze.
        bone.rotation = Quaternion.Slerp(
            bone.rotation,
            target,
            Mathf.Clamp01(authority));
        return true;
    }

    /// <summary>
    /// The weight of the Tic layer's head and neck keys this frame: zero
    /// without an initialized animator or a Tic layer.
    /// </summary>
    private float SampleTicGazeWeight()
    {
        Animator animator = creatureAnimator;
        if (animator == null || !animator.isActiveAndEnabled)
        {
            return 0f;
        }

        // The layer index is looked up once per animator instance; an uninitialized animator
        // returns 0 and is retried next frame.
        if (!ReferenceEquals(animator, _ticGazeAnimator))
        {
            if (animator.runtimeAnimatorController == null || !animator.isInitialized)
            {
                return 0f;
            }

            _ticGazeAnimator = animator;
            _ticGazeLayerIndex = animator.GetLayerIndex("Tic");
            Plugin.Log?.LogInfo(
                $"[CreepyDollAI][tic] controller '{animator.runtimeAnimatorController.name}' "
                + (_ticGazeLayerIndex >= 0
                    ? $"has the Tic layer (index {_ticGazeLayerIndex}): a tic's head and neck keys compose over the gaze."
                    : "has no Tic layer: the gaze alone poses her head and neck."));
        }

        int layer = _ticGazeLayerIndex;
        if (layer < 0)
        {
            return 0f;
        }

        bool inTransition = animator.IsInTransition(layer);
        return HushdollTicGaze.Weight(
            animator.GetLayerWeight(layer),
            animator.GetCurrentAnimatorStateInfo(layer).shortNameHash == AnimStateTic,
            inTransition,
            inTransition && animator.GetNextAnimatorStateInfo(layer).shortNameHash == AnimStateTic,
            inTransition ? animator.GetAnimatorTransitionInfo(layer).normalizedTime : 0f);
    }

    /// <summary>
    /// Composes the tic's animated rotation, relative to the bone's tic rest,
    /// onto the gazed rotation, by the given weight.
    /// </summary>
    private static void ComposeTicGaze(
        Transform bone, Quaternion liveLocal, Quaternion restLocal, float weight)
    {
        // Written as a negated comparison so a NaN weight also returns without touching the bone.
        if (!(weight > 0f))
        {
            return;
        }

        TicGazeRotation composed = HushdollTicGaze.Compose(
            ToTicGazeRotation(bone.localRotation),
            ToTicGazeRotation(liveLocal),
            ToTicGazeRotation(restLocal),
            weight);
        bone.localRotation = new Quaternion(
            composed.X, composed.Y, composed.Z, composed.W);
    }

    private static TicGazeRotation ToTicGazeRotation(Quaternion rotation)
        => new(rotation.x, rotation.y, rotation.z, rotation.w);

    private bool ApplyAdditiveBoneAim(Transform bone, float yawDegrees, float pitchDegrees, float rollDegrees)
    {
        if (bone == null)
        {
            return false;
        }
        // All three axes under the dead zone leave the bone to the animation and report no write.
        if (Mathf.Abs(yawDegrees) <= HeadTrackingAimDeadZoneDegrees
            && Mathf.Abs(pitchDegrees) <= HeadTrackingAimDeadZoneDegrees
            && Mathf.Abs(rollDegrees) <= HeadTrackingAimDeadZoneDegrees)
        {
            return false;
        }

        // World-space composition: yaw about the body's up, pitch about its
        // right, roll about its forward.
        Quaternion carried = Quaternion.AngleAxis(yawDegrees, transform.up)
            * Quaternion.AngleAxis(pitchDegrees, transform.right)
            * Quaternion.AngleAxis(rollDegrees, transform.forward);
        // Premultiplied, so the offset is applied in world space on top of whatever the animator
        // or earlier writes set.
        bone.rotation = carried * bone.rotation;
        return true;
    }

    /// <summary>
    /// Body-local yaw toward a point, measured from the tracking origin moved
    /// back over the neck once the body rest is known.
    /// </summary>
    private float CalculateHeadYawToPoint(Vector3 focusPoint)
    {
        Vector3 origin = GetHeadTrackingOrigin();
        if (_hasBodyRest)
        {
            // Moves the origin back by the head's forward and sideways offset from the neck, so
            // yaw is measured from over the neck.
            origin -= transform.forward * (_bodyRest.Head.Z - _bodyRest.Neck.Z)
                + transform.right * (_bodyRest.Head.X - _bodyRest.Neck.X);
        }
        Vector3 target = focusPoint - origin;
        if (target.sqrMagnitude < 0.001f)
        {
            return 0f;
        }

        Vector3 localTarget = transform.InverseTransformDirection(target.normalized);
        // Height is dropped so a point above or below does not shrink or flip the yaw.
        localTarget.y = 0f;
        if (localTarget.sqrMagnitude < 0.001f)
        {
            return 0f;
        }

        localTarget.Normalize();
        // 0 is straight ahead and positive is to her right: a point ahead and right at equal
        // distances gives 45.
        return Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg;
    }

    private float CalculateHeadPitchToPoint(Vector3 focusPoint)
    {
        // Pitch keeps the unshifted origin, unlike yaw.
        Vector3 target = focusPoint - GetHeadTrackingOrigin();
        if (target.sqrMagnitude < 0.001f)
        {
            return 0f;
        }

        Vector3 localTarget = transform.InverseTransformDirection(target.normalized);
        float horizontal = new Vector2(localTarget.x, localTarget.z).magnitude;
        // Sign matches the rest pitch: positive when the point is below.
        return horizontal > 0.001f
            ? -Mathf.Atan2(localTarget.y, horizontal) * Mathf.Rad2Deg
            : localTarget.y > 0f ? -90f : 90f;
    }

    /// <summary>
    /// Tracks her standing head height from the head bone while she stands
    /// idle: the first real sample replaces a bounds seed, later samples
    /// raise it at once and it decays slowly toward lower readings.
    /// </summary>
    private void TrackStandingHeadHeight()
    {
        // Only sample while she stands: not clawing, not presenting an
        // execution, not crouched and not leaning.
        if (_headBone == null
            || _isClawing || _localExecutionPresenting
            || _localCrouchAmount > 0.005f
            || Mathf.Abs(_peekLeanPitchDegrees) > 0.5f
            || Mathf.Abs(_peekLeanRollDegrees) > 0.5f)
        {
            return;
        }

        // Head height above her transform origin; implausible readings are
        // refused and the old standing value keeps driving.
        float measured = _headBone.position.y - transform.position.y;
        // At or below 0.2 m, or above 6 m, the bone reading is taken as a bad
        // pose and ignored.
        if (measured <= 0.2f
            || measured > 6f)
        {
            return;
        }

        // Body rest is accumulated on the same filtered standing frames.
        CaptureBodyRest();

        if (!_hasStandingHeadHeight || _standingHeadHeightIsBoundsSeed)
        {
            // First real measurement replaces the bounds-only seed outright.
            _standingHeadHeight = measured;
            _hasStandingHeadHeight = true;
            _standingHeadHeightIsBoundsSeed = false;
            return;
        }

        // Raises instantly, but falls only at the decay rate: a 0.2 m lower reading with a 0.05
        // per second rate takes 4 seconds to follow.
        _standingHeadHeight = Mathf.Max(
            measured,
            _standingHeadHeight - StandingHeadHeightDecayPerSecond * Time.deltaTime);
    }

    /// <summary>
    /// Rest body proportions, averaged over 30 standing frames in which the
    /// chain is ordered lower spine, upper spine, neck, head from the ground up.
    /// </summary>
    private void CaptureBodyRest()
    {
        if (_hasBodyRest)
        {
            LogBodyRestOnce();
            return;
        }
        if (_neckBone == null)
        {
            return;
        }

        // Bone positions in her own frame, relative to the root.
        Vector3 headLocal = transform.InverseTransformDirection(_headBone.position - transform.position);
        Vector3 neckLocal = transform.InverseTransformDirection(_neckBone.position - transform.position);
        Vector3 upperSpineLocal = _upperSpineBone != null
            ? transform.InverseTransformDirection(_upperSpineBone.position - transform.position)
            : neckLocal;
        Vector3 lowerSpineLocal = _lowerSpineBone != null
            ? transform.InverseTransformDirection(_lowerSpineBone.position - transform.position)
            : upperSpineLocal;
        // Frames where the chain is out of order from the ground up do not count toward the 30.
        if (!(
            lowerSpineLocal.y <= upperSpineLocal.y
            && upperSpineLocal.y <= neckLocal.y
            && neckLocal.y < headLocal.y))
        {
            return;
        }
        _bodyRestAccumulatedLower += lowerSpineLocal;
        _bodyRestAccumulatedUpper += upperSpineLocal;
        _bodyRestAccumulatedNeck += neckLocal;
        _bodyRestAccumulatedHead += headLocal;
        // The has-bone flags reflect the latest accepted frame, not every frame.
        _bodyRestAccumulatedHasLowerSpine = _lowerSpineBone != null;
        _bodyRestAccumulatedHasUpperSpine = _upperSpineBone != null;
        _bodyRestAccumulatedFrames++;
        if (_bodyRestAccumulatedFrames < 30)
        {
            return;
        }

        float inverseFrames = 1f / _bodyRestAccumulatedFrames;
        // Height uses the tracked standing peak when there is one, rather than the mean, so a
        // crouch-free peak defines the rest head.
        float headHeight = _hasStandingHeadHeight ? _standingHeadHeight : headLocal.y;
        float headMeanX = _bodyRestAccumulatedHead.x * inverseFrames;
        float headMeanZ = _bodyRestAccumulatedHead.z * inverseFrames;
        // The crown sits above the head bone by DoorwayDuckCrownAboveHeadBone.
        _bodyRest = new BodyRestPose(
            new PerceptionPoint(
                _bodyRestAccumulatedLower.x * inverseFrames,
                _bodyRestAccumulatedLower.y * inverseFrames,
                _bodyRestAccumulatedLower.z * inverseFrames),
            new PerceptionPoint(
                _bodyRestAccumulatedUpper.x * inverseFrames,
                _bodyRestAccumulatedUpper.y * inverseFrames,
                _bodyRestAccumulatedUpper.z * inverseFrames),
            new PerceptionPoint(
                _bodyRestAccumulatedNeck.x * inverseFrames,
                _bodyRestAccumulatedNeck.y * inverseFrames,
                _bodyRestAccumulatedNeck.z * inverseFrames),
            new PerceptionPoint(
                headMeanX,
                headHeight,
                headMeanZ),
            new PerceptionPoint(
                headMeanX,
                headHeight + DoorwayDuckCrownAboveHeadBone,
                headMeanZ),
            _bodyRestAccumulatedHasLowerSpine,
            _bodyRestAccumulatedHasUpperSpine);
        _hasBodyRest = true;
        LogBodyRestOnce();
    }

    private void LogBodyRestOnce()
    {
        // Only the server logs this, and only once.
        if (_bodyRestLogged || !IsServer)
        {
            return;
        }
        _bodyRestLogged = true;
        LogHeadStateEvent(
            "body rest measured (m above the root, forward of it): "
            + $"lower spine {_bodyRest.LowerSpine.Y:0.00}/{_bodyRest.LowerSpine.Z:0.00}"
            + (_bodyRest.HasLowerSpine ? "" : " (absent)") + ", "
            + $"upper spine {_bodyRest.UpperSpine.Y:0.00}/{_bodyRest.UpperSpine.Z:0.00}"
            + (_bodyRest.HasUpperSpine ? "" : " (absent)") + ", "
            + $"neck {_bodyRest.Neck.Y:0.00}/{_bodyRest.Neck.Z:0.00}, "
            + $"head {_bodyRest.Head.Y:0.00}/{_bodyRest.Head.Z:0.00}, crown {_bodyRest.Crown.Y:0.00}; "
            + "at the stoop cap the table drops the crown "
            + $"{HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableCrownDropMetres, 1f):0.00} m, "
            + $"the head bone {HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadDropMetres, 1f):0.00} m "
            + $"and throws it {HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, 1f):0.00} m forward; "
            + $"the aim/eye origin now sits on the rest head, {_bodyRest.Head.Z:0.00} m ahead of "
            + $"and {_bodyRest.Head.X:0.00} m right of the root.");
    }

    /// <summary>
    /// Logs once, on the server, how far the head bone sits below and ahead
    /// of its rest when she is fully crouched at the cap, against the crouch
    /// table's values.
    /// </summary>
    private void LogCrouchCapHeadOnce()
    {
        if (_crouchCapHeadLogged || !IsServer || _headBone == null
            || !_hasStandingHeadHeight || !_hasBodyRest || !AnimatorContractReady()
            || _localCrouchAmount < 1f
            || !_localCrouchWasAtCap)
        {
            return;
        }
        _crouchCapHeadLogged = true;
        // Reads the head in her own frame so forward throw is comparable with the rest head's Z.
        Vector3 headLocal = transform.InverseTransformDirection(_headBone.position - transform.position);
        LogHeadStateEvent(
            $"crouch cap check: head bone {_standingHeadHeight - headLocal.y:0.00} m below the standing peak "
            + $"(table min {HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadDropMetres, 1f):0.00}), "
            + $"{headLocal.z - _bodyRest.Head.Z:0.00} m ahead of the rest head "
            + $"(table max {HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, 1f):0.00}), "
            + $"speed={ReplicatedLocomotionSpeed:0.00} m/s, low={ReplicatedLow}, aim pitch {_headAim.Pitch:0.0} deg, "
            + $"lean {_peekLeanPitchDegrees:0.0}/{_peekLeanRollDegrees:0.0} deg.");
    }

    /// <summary>
    /// The measured body rest, or the fallback built from the standing head
    /// height.
    /// </summary>
    private BodyRestPose CurrentBodyRest()
    {
        if (_hasBodyRest)
        {
            return _bodyRest;
        }
        return HushdollPerception.FallbackBodyRest(
            _hasStandingHeadHeight ? _standingHeadHeight : 3.79f,
            DoorwayDuckCrownAboveHeadBone,
            _lowerSpineBone != null,
            _upperSpineBone != null);
    }

    /// <summary>
    /// Provisional standing head height from the highest renderer bounds
    /// above the root; the first head-bone measurement replaces it. An
    /// implausible reading leaves the seed pending.
    /// </summary>
    private void SeedStandingHeadHeightFromBounds()
    {
        if (_hasStandingHeadHeight)
        {
            return;
        }
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        float highest = float.MinValue;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer candidate = renderers[i];
            // Particle renderers are skipped along with missing entries.
            if (candidate == null || candidate is ParticleSystemRenderer)
            {
                // A particle renderer's bounds can include simulation-space
                // particles and drift far above or below her.
                continue;
            }
            if (!candidate.enabled
                || !candidate.gameObject.activeInHierarchy
                || candidate.GetComponentInParent<ScanNodeProperties>() != null)
            {
                continue;
            }
            highest = Mathf.Max(highest, candidate.bounds.max.y);
        }
        // Still at the starting value means no renderer qualified, so no seed is set.
        if (highest <= float.MinValue)
        {
            return;
        }
        // The 0.382 m is taken off the top of the bounds before the plausibility range of 0.5 to 6
        // m is applied.
        float measured = highest - transform.position.y - 0.382f;
        if (measured <= 0.5f || measured > 6f)
        {
            return;
        }
        _standingHeadHeight = measured;
        _hasStandingHeadHeight = true;
        // Marked as a seed so TrackStandingHeadHeight replaces it outright instead of only letting
        // it rise.
        _standingHeadHeightIsBoundsSeed = true;
        Plugin.Log?.LogInfo(
            $"[CreepyDollAI][head] standing height seeded from bounds: {measured:0.00} m "
            + "(provisional: replaced by the first measured head-bone sample).");
    }

    /// <summary>
    /// Glance-and-sweep while unobserved. The seeded beat sequence makes the
    /// host's aim replicate: every client computes the same timepoints and
    /// the same yaw/pitch/roll.
    /// </summary>
    private bool TryGetIdleExamineBeat(
        out float yawDegrees,
        out float pitchDegrees,
        out float rollDegrees,
        out float speedDegreesPerSecond)
    {
        yawDegrees = 0f;
        pitchDegrees = 0f;
        rollDegrees = 0f;
        speedDegreesPerSecond = IdleScanSpeedDegreesPerSecond;
        if (!IdleExamineEnabled || !HeadTrackingEnabled || isEnemyDead || StaticVisualTestMode
            || _isClawing || _localExecutionPresenting
            || ReplicatedCrouchAmount > HushdollTuning.IdleScanCrouchSuppressionAmount
            || CurrentPeekState.Phase != default)
        {
            _idleScanActive = false;
            return false;
        }

        // Server time keeps the beat timeline the same on every client; local time is used only
        // without a network manager.
        double now = NetworkManager != null
            ? NetworkManager.ServerTime.Time
            : Time.timeAsDouble;
        bool searching = ReplicatedEncounterState == EncounterState.Search;
        // Searching halves the beat pacing factor passed in.
        ResolveIdleExamineBeat(now, searching ? 0.5f : 1f);
        // Each stream index draws a separate deterministic value for the same beat, so yaw, pitch,
        // roll and glance vary independently.
        bool glance = DeterministicUnit(_idleScanBeatIndex, 4) < IdleScanGlanceChance;
        yawDegrees = Mathf.Lerp(
            -IdleScanYawRangeDegrees, IdleScanYawRangeDegrees, DeterministicUnit(_idleScanBeatIndex, 1));
        pitchDegrees = Mathf.Lerp(
            -IdleScanPitchRangeDegrees, 4f, DeterministicUnit(_idleScanBeatIndex, 2));
        rollDegrees = Mathf.Lerp(
            -IdleScanRollDegrees, IdleScanRollDegrees, DeterministicUnit(_idleScanBeatIndex, 3));
        speedDegreesPerSecond = glance ? 520f : IdleScanSpeedDegreesPerSecond;
        if (searching)
        {
            // Search doubles the speed, a glance to 1040 degrees per second.
            speedDegreesPerSecond *= 2f;
        }

        if (!_idleScanActive)
        {
            _idleScanActive = true;
            LogHeadStateEvent(
                $"scan begin: index={_idleScanBeatIndex}, yaw={yawDegrees:0} deg, pitch={pitchDegrees:0} deg, "
                + $"roll={rollDegrees:0} deg, {(glance ? "glance" : "sweep")}.");
        }
        return true;
    }
}
