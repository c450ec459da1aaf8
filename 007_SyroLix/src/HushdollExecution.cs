/*
 * Holds pure geometry and timing for the Hush and Catch executions, with per-kind clip constants,
 * plausibility checks for reported hits and kills, and doll placement. SelectAnchor drives
 * placement: Align gives the ideal anchor at the camera distance from the victim, and JudgeAnchor
 * runs it through the caller's probe in a fixed ladder. PlacedAlignment then re-faces the doll if
 * projection moved the anchor. GazeWeight, HoldBlend and CatchTwistWeight turn clip time into
 * blend weights, and ReleaseView settles the view when a hush ends. HushdollRendererHide remembers
 * one value between a hide and its restore.
 */
using System;

namespace SyroLix;

/// <summary>
/// Anchor is the doll's ground position, Camera holds the victim's position, and Distance is the
/// anchor-to-victim distance. The default value, with Distance 0, marks a failed Align.
/// </summary>
internal readonly struct ExecutionAlignment
{
    public readonly float AnchorX;
    public readonly float AnchorZ;
    public readonly float DollYawDegrees;
    public readonly float VictimYawDegrees;
    public readonly float CameraX;
    public readonly float CameraZ;
    public readonly float Distance;

    public ExecutionAlignment(float anchorX, float anchorZ, float dollYawDegrees, float victimYawDegrees, float cameraX, float cameraZ, float distance)
    {
        AnchorX = anchorX;
        AnchorZ = anchorZ;
        DollYawDegrees = dollYawDegrees;
        VictimYawDegrees = victimYawDegrees;
        CameraX = cameraX;
        CameraZ = cameraZ;
        Distance = distance;
    }
}

/// <summary>
/// Records the result of SelectAnchor. Plus is the +30 degree bearing and Minus the -30 degree one,
/// and any bearing not reached stays Untried.
/// </summary>
internal readonly struct ExecutionAnchorChoice
{
    public readonly ExecutionAlignment Alignment;
    public readonly float AnchorX;
    public readonly float AnchorY;
    public readonly float AnchorZ;
    public readonly float Distance;
    public readonly float BearingOffsetDegrees;
    public readonly ExecutionAnchorVerdict Gate;
    public readonly ExecutionAnchorVerdict Centre;
    public readonly ExecutionAnchorVerdict Plus;
    public readonly ExecutionAnchorVerdict Minus;

    public ExecutionAnchorChoice(in ExecutionAlignment alignment, float anchorX, float anchorY, float anchorZ, float distance, float bearingOffsetDegrees, ExecutionAnchorVerdict gate, ExecutionAnchorVerdict centre, ExecutionAnchorVerdict plus, ExecutionAnchorVerdict minus)
    {
        Alignment = alignment;
        AnchorX = anchorX;
        AnchorY = anchorY;
        AnchorZ = anchorZ;
        Distance = distance;
        BearingOffsetDegrees = bearingOffsetDegrees;
        Gate = gate;
        Centre = centre;
        Plus = plus;
        Minus = minus;
    }

    // Every byte left at zero is an anchor that was never tried.
    public int VerdictKey => (byte)Gate | ((byte)Centre << 8) | ((byte)Plus << 16) | ((byte)Minus << 24);

    /// <summary>
    /// A failed gate reports only itself. Otherwise the text lists the centre verdict and then each
    /// tried fallback, as in "0:clamped +30:ok".
    /// </summary>
    public string Describe()
    {
        if (Gate != ExecutionAnchorVerdict.Ok)
        {
            return HushdollExecution.AnchorVerdictName(Gate);
        }

        string text = DescribeCandidate(0f, Centre);
        if (Plus != ExecutionAnchorVerdict.Untried)
        {
            text = $"{text} {DescribeCandidate(HushdollExecution.AnchorFallbackBearingDegrees, Plus)}";
        }

        if (Minus != ExecutionAnchorVerdict.Untried)
        {
            text = $"{text} {DescribeCandidate(-HushdollExecution.AnchorFallbackBearingDegrees, Minus)}";
        }

        return text;
    }

    private static string DescribeCandidate(float bearingOffsetDegrees, ExecutionAnchorVerdict verdict) =>
        $"{HushdollExecution.BearingOffsetLabel(bearingOffsetDegrees)}:{HushdollExecution.AnchorVerdictName(verdict)}";
}

/// <summary>
/// This is a mutable struct, so it must be held in a field and called in place; a copy would lose
/// _saved.
/// </summary>
internal struct HushdollRendererHide
{
    private bool _hidden;
    private int _saved;

    // Returns whether the renderer must be switched off; only the first hide
    // remembers what it displaced.
    public bool Hide(int current, int hiddenValue)
    {
        if (!_hidden)
        {
            _hidden = true;
            _saved = current;
        }

        return current != hiddenValue;
    }

    // Returns false where the holder need not touch the renderer - never
    // hidden here, or its state owned by others. Only a genuine restore
    // hands the remembered value back.
    public bool Restore(bool othersOwnState, out int value)
    {
        value = 0;
        if (!_hidden)
        {
            return false;
        }

        // The flag is cleared before the ownership test, so the next Hide records afresh even when
        // nothing is handed back.
        _hidden = false;
        if (othersOwnState)
        {
            return false;
        }

        value = _saved;
        return true;
    }
}

/// <summary>
/// When KeepHeldView is false, BodyYawDegrees is NaN and CameraUp carries the saved value given to
/// ReleaseView.
/// </summary>
internal readonly struct HushdollReleaseView
{
    public readonly bool KeepHeldView;
    public readonly float BodyYawDegrees;
    public readonly float CameraUp;

    public HushdollReleaseView(bool keepHeldView, float bodyYawDegrees, float cameraUp)
    {
        KeepHeldView = keepHeldView;
        BodyYawDegrees = bodyYawDegrees;
        CameraUp = cameraUp;
    }
}

internal static class HushdollExecution
{
    public const float HushLengthSeconds = 2.4f;
    public const float CatchLengthSeconds = 2.2f;

    public const float HushKillSeconds = 0.95f;
    public const float CatchKillSeconds = 0.8f;

    public const float HushHandCrossSeconds = 0.73333335f;
    public const float CatchHandCrossSeconds = 0.56666666f;

    public const float HushSnapSeconds = 1.1f;

    public const float HushGazeReleaseStartSeconds = 0.11666667f;
    public const float CatchGazeReleaseStartSeconds = 0.15f;

    public const float CameraHeight = 1.6f;

    // Where each server doll clip holds the camera.
    public const float HushAuthoredCameraDistance = 1.9f;
    public const float CatchAuthoredCameraDistance = 2.1f;

    // How far each clip's hand runs into the victim.
    public const float HushHandPenetration = 0.4f;
    public const float CatchHandPenetration = 0.44f;

    public const float CameraNearPlane = 0.05f;
    public const float HandClearanceMargin = 0.02f;

    /// <summary>
    /// This equals the authored distance plus hand penetration plus near plane plus margin: 1.9 +
    /// 0.4 + 0.05 + 0.02 = 2.37, and for Catch 2.1 + 0.44 + 0.05 + 0.02 = 2.61.
    /// </summary>
    public const float HushCameraDistance = 2.37f;
    public const float CatchCameraDistance = 2.61f;

    /// <summary>
    /// Only the two twist angles at the end of the class read these mask coordinates.
    /// </summary>
    public const float CatchMaskX = 0.318f;
    public const float CatchMaskY = 1.621f;
    public const float CatchMaskZ = 1.871f;

    public const float AlignBlendSeconds = 0.2f;
    public const float GazeHandoverSeconds = 0.1f;

    // All of these are timing slack or anti-spoof sanity checks, not a mod
    // multiplier.
    public const float VictimCheckDistanceSlackMeters = 1.5f;
    public const float VictimCheckVerticalMeters = 2.5f;
    public const float ClawHitWindowSlackSeconds = 1f;

    // Lifetime is intentionally not checked here; distance and elapsed
    // server time are.
    public const float ExecutionKillDistanceMeters = 2.5f;
    public const float ExecutionKillWindowSlackSeconds = 0.5f;

    // An anchor projected more than this short of the camera distance is clamped.
    public const float AnchorShortenTolerance = 0.07f;
    public const float AnchorMaxVerticalOffset = 0.6f;
    // The bearings tried either side of the faced one.
    public const float AnchorFallbackBearingDegrees = 30f;
    public const float AnchorBodyRadius = 0.3f;
    public const float AnchorBodyBottom = 0.45f;
    public const float AnchorBodyTop = CameraHeight + 1f;
    public const float AnchorLensRadius = 0.07f;

    public const string KillBlockedReason = "blocked";

    // How far projection may move an anchor before it is re-faced.
    private const double AnchorProjectionShiftMeters = 1e-3;

    /// <summary>
    /// ReleaseView clamps the negated held pitch to this range.
    /// </summary>
    public const float ReleaseCameraUpMin = -80f;
    public const float ReleaseCameraUpMax = 60f;

    public const float StaleSentLookMargin = 90f;
    public static float CatchTwistYawDegrees()
    {
        return CatchTwistYaw;
    }

    public static float CatchTwistPitchDegrees()
    {
        return CatchTwistPitch;
    }

    public static ExecutionKind ForContact(ContactKind contact)
    {
        return contact switch
        {
            ContactKind.Hush => ExecutionKind.Hush,
            ContactKind.Catch => ExecutionKind.Catch,
            _ => ExecutionKind.None,
        };
    }

    /// <summary>
    /// The checks run in a fixed order, so the first failing condition names the reason; null means
    /// none failed.
    /// </summary>
    public static string? KillRefusalReason(bool isOwner, bool alreadyDead, bool deathAllowed)
    {
        if (!isOwner)
        {
            return "not-owner";
        }

        if (alreadyDead)
        {
            return "already-dead";
        }

        if (!deathAllowed)
        {
            return "death-disabled";
        }

        return null;
    }

    /// <summary>
    /// Non-finite inputs and windup ages outside 0 to 1.65 s fail. Reach allows contact range +
    /// 0.35 + 1.5, so a range of 1.0 accepts up to 2.85 m horizontally, with a vertical offset of
    /// up to 2.5 m either way.
    /// </summary>
    public static bool ClawHitPlausible(float horizontalDistance, float verticalOffset, float contactRange, float secondsSinceWindupSeen)
    {
        if (!IsFinite(horizontalDistance) || !IsFinite(verticalOffset) || !IsFinite(contactRange) || !IsFinite(secondsSinceWindupSeen))
        {
            return false;
        }

        if (secondsSinceWindupSeen < 0f ||
            secondsSinceWindupSeen > 1.65f)
        {
            return false;
        }

        return horizontalDistance <= contactRange + 0.35f + VictimCheckDistanceSlackMeters &&
            Math.Abs(verticalOffset) <= VictimCheckVerticalMeters;
    }

    /// <summary>
    /// The time window runs from 0.5 s before the server start to 0.5 s past the clip length, which
    /// is -0.5 to 2.9 s for Hush.
    /// </summary>
    public static bool ExecutionKillPlausible(ExecutionKind kind, float victimToServerPointHorizontal, float secondsSinceServerStart)
    {
        if (kind == ExecutionKind.None ||
            !IsFinite(victimToServerPointHorizontal) ||
            !IsFinite(secondsSinceServerStart))
        {
            return false;
        }

        return victimToServerPointHorizontal <= ExecutionKillDistanceMeters &&
            secondsSinceServerStart >= -ExecutionKillWindowSlackSeconds &&
            secondsSinceServerStart <= LengthSeconds(kind) + ExecutionKillWindowSlackSeconds;
    }

    /// <summary>
    /// Like the other per-kind lookups, an unlisted kind gives 0. Align treats that as failure, and
    /// GazeWeight treats it as a constant 1.
    /// </summary>
    public static float LengthSeconds(ExecutionKind kind)
    {
        return kind switch
        {
            ExecutionKind.Hush => HushLengthSeconds,
            ExecutionKind.Catch => CatchLengthSeconds,
            _ => 0f,
        };
    }

    public static float KillSeconds(ExecutionKind kind)
    {
        return kind switch
        {
            ExecutionKind.Hush => HushKillSeconds,
            ExecutionKind.Catch => CatchKillSeconds,
            _ => 0f,
        };
    }

    public static float CameraDistance(ExecutionKind kind)
    {
        return kind switch
        {
            ExecutionKind.Hush => HushCameraDistance,
            ExecutionKind.Catch => CatchCameraDistance,
            _ => 0f,
        };
    }

    public static float GazeReleaseStartSeconds(ExecutionKind kind)
    {
        return kind switch
        {
            ExecutionKind.Hush => HushGazeReleaseStartSeconds,
            ExecutionKind.Catch => CatchGazeReleaseStartSeconds,
            _ => 0f,
        };
    }

    public static float GazeReleaseEndSeconds(ExecutionKind kind)
    {
        return LengthSeconds(kind);
    }

    /// <summary>
    /// The interval is half-open, [start, length), so t equal to the clip length counts as no
    /// longer released.
    /// </summary>
    public static bool IsGazeReleased(ExecutionKind kind, float t)
    {
        return t >= GazeReleaseStartSeconds(kind) && t < GazeReleaseEndSeconds(kind);
    }

    // Eases 1 -> 0 over the GazeHandoverSeconds before the release starts,
    // and reads 1 again from the release end on.
    public static float GazeWeight(ExecutionKind kind, float t)
    {
        float releaseEnd = GazeReleaseEndSeconds(kind);
        // NaN t, t at or past the clip end, or a zero-length kind all read 1.
        if (releaseEnd <= 0f || !IsFinite(t) || t >= releaseEnd)
        {
            return 1f;
        }

        float releaseStart = GazeReleaseStartSeconds(kind);
        // For Hush, whose release starts at about 0.1167 s, the weight eases from 1 at about
        // 0.0167 s to 0 at 0.1167 s and stays at 0 until 2.4 s.
        return 1f - SmoothStep(releaseStart - GazeHandoverSeconds, releaseStart, t);
    }

    public static ExecutionAlignment Align(ExecutionKind kind, float dollX, float dollZ, float victimX, float victimZ, float victimYawDegrees)
    {
        return Align(kind, dollX, dollZ, victimX, victimZ, victimYawDegrees, 0f);
    }

    /// <summary>
    /// The method takes the unit XZ direction from the doll to the victim, optionally rotated by
    /// the bearing offset. The anchor sits cameraDistance behind the victim along that direction,
    /// with the doll facing along it. The Hush victim yaw is opposite the doll's, while the Catch
    /// victim yaw equals it.
    /// </summary>
    public static ExecutionAlignment Align(ExecutionKind kind, float dollX, float dollZ, float victimX, float victimZ, float victimYawDegrees, float bearingOffsetDegrees)
    {
        float cameraDistance = CameraDistance(kind);
        // Returning default leaves Distance at 0, which SelectAnchor reports as the Alignment
        // gate.
        if (cameraDistance <= 0f || !IsFinite(dollX) || !IsFinite(dollZ) || !IsFinite(victimX) || !IsFinite(victimZ) || !IsFinite(victimYawDegrees) || !IsFinite(bearingOffsetDegrees))
        {
            return default;
        }

        double dx = victimX - dollX;
        double dz = victimZ - dollZ;
        double distanceSquared = (dx * dx) + (dz * dz);
        // When the doll and victim are under 1 mm apart, the direction comes from the victim yaw
        // instead. With the sign flip, Hush puts the anchor in front of the victim and Catch puts
        // it behind.
        if (distanceSquared < 1e-6)
        {
            double yawRadians = NormalizeYaw(victimYawDegrees) * (Math.PI / 180.0);
            double sign = kind == ExecutionKind.Hush ? -1.0 : 1.0;
            dx = sign * Math.Sin(yawRadians);
            dz = sign * Math.Cos(yawRadians);
        }
        else
        {
            double inverseDistance = 1.0 / Math.Sqrt(distanceSquared);
            dx *= inverseDistance;
            dz *= inverseDistance;
        }

        // Rotating the direction this way adds the offset to the resulting doll yaw: a direction
        // at yaw 90 with +30 ends at yaw 120.
        if (bearingOffsetDegrees != 0f)
        {
            double offsetRadians = bearingOffsetDegrees * (Math.PI / 180.0);
            double offsetCos = Math.Cos(offsetRadians);
            double offsetSin = Math.Sin(offsetRadians);
            double rotatedX = (dx * offsetCos) + (dz * offsetSin);
            dz = (dz * offsetCos) - (dx * offsetSin);
            dx = rotatedX;
        }

        // Atan2(dx, dz) gives yaw 0 along +Z and 90 along +X, which matches the sin/cos pair in
        // OffsetAlongYaw.
        float dollYaw = NormalizeYaw((float)(Math.Atan2(dx, dz) * (180.0 / Math.PI)));
        float victimYaw = NormalizeYaw(dollYaw + (kind == ExecutionKind.Hush ? 180f : 0f));
        return new ExecutionAlignment(
            (float)(victimX - (dx * cameraDistance)),
            (float)(victimZ - (dz * cameraDistance)),
            dollYaw,
            victimYaw,
            victimX,
            victimZ,
            cameraDistance);
    }

    // Tries the faced bearing first, then the faced one plus and minus thirty
    // degrees, only while the gate has passed.
    public static bool SelectAnchor(ExecutionKind kind, float dollX, float dollZ, float victimX, float victimY, float victimZ, float victimYawDegrees, IExecutionAnchorProbe probe, out ExecutionAnchorChoice choice)
    {
        // raw is also the candidate for the centre bearing, so Align runs only once for bearing 0.
        ExecutionAlignment raw = Align(kind, dollX, dollZ, victimX, victimZ, victimYawDegrees);
        ExecutionAnchorVerdict gate = ExecutionAnchorVerdict.Ok;
        // A non-finite victimY is caught here because Align ignores height.
        if (raw.Distance <= 0f || !IsFinite(victimY) || probe == null)
        {
            gate = ExecutionAnchorVerdict.Alignment;
        }
        else if (!probe.VictimClear())
        {
            gate = ExecutionAnchorVerdict.Victim;
        }

        if (gate != ExecutionAnchorVerdict.Ok)
        {
            choice = new ExecutionAnchorChoice(raw, 0f, 0f, 0f, 0f, 0f, gate, ExecutionAnchorVerdict.Untried, ExecutionAnchorVerdict.Untried, ExecutionAnchorVerdict.Untried);
            return false;
        }

        ExecutionAnchorVerdict centre = ExecutionAnchorVerdict.Untried;
        ExecutionAnchorVerdict adjacent = ExecutionAnchorVerdict.Untried;
        ExecutionAnchorVerdict other = ExecutionAnchorVerdict.Untried;
        // The order is fixed at 0, +30, -30, and the loop returns at the first Ok, so later
        // bearings stay Untried.
        ReadOnlySpan<float> bearings = [0f, AnchorFallbackBearingDegrees, -AnchorFallbackBearingDegrees];
        for (int i = 0; gate == ExecutionAnchorVerdict.Ok && i < bearings.Length; i++)
        {
            float bearing = bearings[i];
            ExecutionAlignment candidate = i == 0 ? raw : Align(kind, dollX, dollZ, victimX, victimZ, victimYawDegrees, bearing);
            ExecutionAnchorVerdict verdict = JudgeAnchor(kind, in candidate, victimX, victimY, victimZ, probe, out float anchorX, out float anchorY, out float anchorZ, out float distance);

            if (i == 0)
            {
                centre = verdict;
            }
            else if (i == 1)
            {
                adjacent = verdict;
            }
            else
            {
                other = verdict;
            }

            // A failed bearing keeps its verdict in the choice and the loop moves on to the next
            // one.
            if (verdict != ExecutionAnchorVerdict.Ok)
            {
                continue;
            }

            // The returned alignment uses the projected anchor and its measured distance, not the
            // ideal ones.
            ExecutionAlignment placed = PlacedAlignment(kind, in candidate, anchorX, anchorZ, victimX, victimZ, distance);
            choice = new ExecutionAnchorChoice(in placed, anchorX, anchorY, anchorZ, distance, bearing, gate, centre, adjacent, other);
            return true;
        }

        // All three bearings failed, so the raw alignment is returned with zero anchor fields.
        choice = new ExecutionAnchorChoice(in raw, 0f, 0f, 0f, 0f, 0f, gate, centre, adjacent, other);
        return false;
    }

    // The ladder, judged cheapest first so the verdict names the rung that
    // failed rather than everything tested along the way.
    private static ExecutionAnchorVerdict JudgeAnchor(ExecutionKind kind, in ExecutionAlignment alignment, float victimX, float victimY, float victimZ, IExecutionAnchorProbe probe, out float anchorX, out float anchorY, out float anchorZ, out float distance)
    {
        distance = 0f;
        // A failed or non-finite projection leaves distance at 0.
        if (!probe.TryProjectAnchor(alignment.AnchorX, alignment.AnchorZ, out anchorX, out anchorY, out anchorZ) ||
            !IsFinite(anchorX) || !IsFinite(anchorY) || !IsFinite(anchorZ))
        {
            return ExecutionAnchorVerdict.NavMesh;
        }

        double dx = victimX - anchorX;
        double dz = victimZ - anchorZ;
        distance = (float)Math.Sqrt((dx * dx) + (dz * dz));
        // The anchor is rejected only when pulled closer: Hush needs at least 2.37 - 0.07 = 2.30
        // m. A farther anchor passes this rung.
        if (distance < CameraDistance(kind) - AnchorShortenTolerance)
        {
            return ExecutionAnchorVerdict.Clamped;
        }

        if (Math.Abs(victimY - anchorY) > AnchorMaxVerticalOffset)
        {
            return ExecutionAnchorVerdict.Vertical;
        }

        if (!probe.BodyClear(anchorX, anchorY, anchorZ))
        {
            return ExecutionAnchorVerdict.Body;
        }

        // The lens point sits at camera height above the projected anchor's ground height.
        float lensY = anchorY + CameraHeight;

        if (!probe.LensClear(victimX, lensY, victimZ))
        {
            return ExecutionAnchorVerdict.Lens;
        }

        // The sight test runs from the victim to the anchor, with both ends at the same lens
        // height.
        if (!probe.SightClear(victimX, lensY, victimZ, anchorX, lensY, anchorZ))
        {
            return ExecutionAnchorVerdict.Sight;
        }

        return ExecutionAnchorVerdict.Ok;
    }

    // Keeps the candidate unless projection moved the anchor by more than
    // AnchorProjectionShiftMeters; then the doll faces the victim from the
    // projected anchor.
    private static ExecutionAlignment PlacedAlignment(ExecutionKind kind, in ExecutionAlignment candidate, float anchorX, float anchorZ, float victimX, float victimZ, float distance)
    {
        double dx = anchorX - candidate.AnchorX;
        double dz = anchorZ - candidate.AnchorZ;
        // Comparing squared values avoids a square root; the tolerance is 1 mm.
        if ((dx * dx) + (dz * dz) <= AnchorProjectionShiftMeters * AnchorProjectionShiftMeters)
        {
            return candidate;
        }

        // The passed-in distance is the projected one, so Distance here can exceed the camera
        // distance.
        float dollYaw = NormalizeYaw((float)(Math.Atan2(victimX - anchorX, victimZ - anchorZ) * (180.0 / Math.PI)));
        float victimYaw = NormalizeYaw(dollYaw + (kind == ExecutionKind.Hush ? 180f : 0f));
        return new ExecutionAlignment(anchorX, anchorZ, dollYaw, victimYaw, victimX, victimZ, distance);
    }

    /// <summary>
    /// Untried and any unlisted value both read "untried".
    /// </summary>
    public static string AnchorVerdictName(ExecutionAnchorVerdict verdict) => verdict switch
    {
        ExecutionAnchorVerdict.Ok => "ok",
        ExecutionAnchorVerdict.Alignment => "alignment",
        ExecutionAnchorVerdict.Victim => "victim",
        ExecutionAnchorVerdict.NavMesh => "navmesh",
        ExecutionAnchorVerdict.Clamped => "clamped",
        ExecutionAnchorVerdict.Vertical => "vertical",
        ExecutionAnchorVerdict.Body => "body",
        ExecutionAnchorVerdict.Lens => "lens",
        ExecutionAnchorVerdict.Sight => "sight",
        _ => "untried",
    };

    /// <summary>
    /// The format gives "+30" for positive values, "-30" for negative ones and "0" for zero.
    /// </summary>
    public static string BearingOffsetLabel(float bearingOffsetDegrees) =>
        FormattableString.Invariant($"{bearingOffsetDegrees:+0;-0;0}");

    /// <summary>
    /// This steps back from the victim against the doll yaw, the inverse of
    /// ServerObservedVictimPosition. At yaw 0 and 2.37 m, a victim at (0,0) gives the doll
    /// (0,-2.37).
    /// </summary>
    public static void VictimPeerDollPosition(float victimX, float victimZ, float dollYawDegrees, float distance, out float x, out float z)
    {
        OffsetAlongYaw(victimX, victimZ, dollYawDegrees, -distance, out x, out z);
    }

    public static void ServerObservedVictimPosition(float anchorX, float anchorZ, float dollYawDegrees, float distance, out float x, out float z)
    {
        OffsetAlongYaw(anchorX, anchorZ, dollYawDegrees, distance, out x, out z);
    }

    /// <summary>
    /// Any non-finite input returns the start position unchanged.
    /// </summary>
    private static void OffsetAlongYaw(float fromX, float fromZ, float yawDegrees, float distance, out float x, out float z)
    {
        x = fromX;
        z = fromZ;
        if (!IsFinite(fromX) || !IsFinite(fromZ) || !IsFinite(yawDegrees) || !IsFinite(distance))
        {
            return;
        }

        double yawRadians = yawDegrees * (Math.PI / 180.0);
        x = (float)(fromX + (Math.Sin(yawRadians) * distance));
        z = (float)(fromZ + (Math.Cos(yawRadians) * distance));
    }

    /// <summary>
    /// The weight rises smoothly from 0 to 1 over the first 0.2 s.
    /// </summary>
    public static float HoldBlend(float t)
    {
        return SmoothStep(0f, AlignBlendSeconds, t);
    }

    /// <summary>
    /// The weight rises between the Catch hand cross at about 0.567 s and the kill at 0.8 s.
    /// </summary>
    public static float CatchTwistWeight(float t)
    {
        return SmoothStep(CatchHandCrossSeconds, CatchKillSeconds, t);
    }

    /// <summary>
    /// Only Catch adds the twist, which is fully applied once t reaches the kill time.
    /// </summary>
    public static float VictimCameraYawDegrees(ExecutionKind kind, in ExecutionAlignment alignment, float t)
    {
        float extra = kind == ExecutionKind.Catch
            ? CatchTwistYawDegrees() * CatchTwistWeight(t)
            : 0f;
        return NormalizeYaw(alignment.VictimYawDegrees + extra);
    }

    public static float VictimCameraPitchDegrees(ExecutionKind kind, float t)
    {
        if (kind != ExecutionKind.Catch)
        {
            return 0f;
        }

        return CatchTwistPitchDegrees() * CatchTwistWeight(t);
    }

    /// <summary>
    /// The held view is kept only when a Hush ends with the local owner still alive and a finite
    /// held pose.
    /// </summary>
    public static HushdollReleaseView ReleaseView(ExecutionKind kind, bool playerDead, bool stillLocalOwner, bool hasHeldPose, float heldYawDegrees, float heldPitchUpDegrees, float savedCameraUp)
    {
        if (kind != ExecutionKind.Hush ||
            playerDead ||
            !stillLocalOwner ||
            !hasHeldPose ||
            !IsFinite(heldYawDegrees) ||
            !IsFinite(heldPitchUpDegrees))
        {
            return new HushdollReleaseView(keepHeldView: false, bodyYawDegrees: float.NaN, cameraUp: savedCameraUp);
        }

        // The camera-up value is the negated held pitch, clamped to its range.
        float cameraUp = Math.Clamp(-heldPitchUpDegrees, ReleaseCameraUpMin, ReleaseCameraUpMax);
        return new HushdollReleaseView(keepHeldView: true, bodyYawDegrees: heldYawDegrees, cameraUp: cameraUp);
    }

    /// <summary>
    /// The stale value is the camera-up plus the yaw difference plus the 90 margin. For example,
    /// cameraUp 10, bodyWorldYaw 45 and previousYRot 40 give 105. A non-finite sum falls back to
    /// the margin alone.
    /// </summary>
    public static float StaleSentCameraUp(float previousYRot, float cameraUp, float bodyWorldYaw)
    {
        float staleUp = cameraUp + bodyWorldYaw - previousYRot + StaleSentLookMargin;
        return IsFinite(staleUp) ? staleUp : StaleSentLookMargin;
    }

    /// <summary>
    /// This is the cubic 3x² - 2x³ on the normalised time, so the midpoint reads 0.5. NaN t reads
    /// 0, and start equal to end never divides.
    /// </summary>
    private static float SmoothStep(float start, float end, float t)
    {
        if (!IsFinite(t) || t <= start)
        {
            return 0f;
        }

        if (t >= end)
        {
            return 1f;
        }

        float x = (t - start) / (end - start);
        return x * x * (3f - (2f * x));
    }

    /// <summary>
    /// In C#, % keeps the sign, so -30 becomes 330. The final check catches a float sum that rounds
    /// up to 360, such as -1e-6 + 360.
    /// </summary>
    private static float NormalizeYaw(float degrees)
    {
        if (!IsFinite(degrees))
        {
            return 0f;
        }

        float normalized = degrees % 360f;
        if (normalized < 0f)
        {
            normalized += 360f;
        }
        return normalized >= 360f ? 0f : normalized;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The twist angles are computed once from the constants. Yaw is atan2(0.318, 1.871 - 2.61),
    /// about 156.7 degrees; pitch is atan2(0.021, about 0.805), about 1.5 degrees.
    /// </summary>
    private static readonly float CatchTwistYaw = (float)(Math.Atan2(
        CatchMaskX,
        CatchMaskZ - CatchCameraDistance) * 180.0 / Math.PI);

    private static readonly float CatchTwistPitch = (float)(Math.Atan2(
        CatchMaskY - CameraHeight,
        Math.Sqrt(((double)CatchMaskX * CatchMaskX) + ((double)(CatchMaskZ - CatchCameraDistance) * (CatchMaskZ - CatchCameraDistance)))) * 180.0 / Math.PI);
}
