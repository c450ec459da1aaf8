using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace PriveZa.AI;

/// <summary>
/// Rules of the passenger-lift ability as pure data-in/data-out, kept apart from any scene or
/// object so they can be exercised on their own.
/// </summary>
internal static class PassengerLiftPolicy
{
    /// <summary>Seconds over which the lift rises to its peak, then settles into the hold.</summary>
    internal const float RiseSeconds = 1.4f;

    /// <summary>Gap kept between the victim's head and a ceiling when computing the lift height.</summary>
    internal const float HeadMargin = 0.5f;

    /// <summary>Minimum ceiling clearance required on the fallback path.</summary>
    internal const float FallbackMinClearance = 2.2f;

    /// <summary>Gap kept below a ceiling on the fallback path.</summary>
    internal const float FallbackHeightMargin = 0.4f;

    /// <summary>How far the measured floor may sit from the victim's feet to count as the same floor.</summary>
    internal const float FloorTolerance = 0.35f;

    /// <summary>Seconds the owner waits for the host to accept or refuse, before assuming loss.</summary>
    internal const float AcceptTimeoutSeconds = 1.5f;

    /// <summary>Seconds past scheduled release before an owner stops on its own clock. Only for loss.</summary>
    internal const float OwnerReleaseGraceSeconds = 1f;

    /// <summary>How far from the grabbed spot the victim may have drifted by the time of the grab.</summary>
    internal const float AcceptMaxDrift = 1f;

    /// <summary>Metres of sinusoidal buzz during the hold.</summary>
    internal const float ShakeAmplitude = 0.03f;

    /// <summary>Hertz of the buzz; three out-of-phase axis sines keep it from being a circle.</summary>
    internal const float ShakeHz = 9f;

    /// <summary>Scales <c>PossessionShake</c> for the victim's camera.</summary>
    internal const float CameraScale = 0.5f;

    /// <summary>Scales <c>PossessionBlur</c> for the fear level and the vignette.</summary>
    internal const float BlurScale = 0.65f;

    /// <summary>First seen later than this and there is no camera kick.</summary>
    internal const float KickWindowSeconds = 0.75f;

    /// <summary>Inventory slot index that always counts as a valid current slot.</summary>
    internal const int UtilitySlot = 50;

    /// <summary>Seconds over which the Ghost fades in at the entry point.</summary>
    internal const float MaterializeSeconds = 0.35f;

    /// <summary>Seconds over which the Ghost dissolves before materialising.</summary>
    internal const float VanishSeconds = 0.5f;

    /// <summary>Release fade applied before the Ghost is concealed again.</summary>
    internal const float ReleaseDissolveSeconds = 0.5f;

    /// <summary>
    /// Seconds after release during which the Ghost may stay hidden before it is shown again.
    /// </summary>
    internal const float ReleaseHiddenGraceSeconds = 1f;

    /// <summary>How long the grab clip plays at the start of the lift.</summary>
    internal const float GrabClipSeconds = 0.5f;

    /// <summary>
    /// How long the release clip plays once the victim is dropped.
    /// </summary>
    internal const float ReleaseClipSeconds = 0.4f;

    /// <summary>Rest height of the Ghost's pelvis under its root.</summary>
    internal const float PelvisRestHeight = 1.62f;

    /// <summary>Visual offset used when none was measured.</summary>
    internal const float DefaultVisualOffset = -0.986f;

    /// <summary>Chest rise used when none was measured or the measurement is out of range.</summary>
    internal const float VictimChestFallback = 1.3f;

    /// <summary>
    /// Smallest measured chest rise accepted; anything lower falls back to VictimChestFallback.
    /// </summary>
    internal const float VictimChestMin = 0.8f;

    /// <summary>
    /// Largest measured chest rise accepted; anything higher falls back to VictimChestFallback.
    /// </summary>
    internal const float VictimChestMax = 2.4f;

    /// <summary>Distance within which the Ghost counts as already at the entry point.</summary>
    internal const float EntryAtPointTolerance = 0.3f;

    /// <summary>Shortest distance behind the victim an entry candidate may sit.</summary>
    internal const float EntryMinDistance = 0.3f;

    /// <summary>Distance added per ring of three entry candidates.</summary>
    internal const float EntryStep = 0.5f;

    /// <summary>The splay of the two side candidates off the back.</summary>
    internal const float EntrySideAngleDegrees = 30f;

    /// <summary>Cone around the back within which an entry point is accepted.</summary>
    internal const float EntryBehindConeDegrees = 50f;

    /// <summary>Largest height difference between the victim and an accepted entry point.</summary>
    internal const float EntryMaxHeightDelta = 0.6f;

    /// <summary>
    /// Metres the Ghost sits behind the victim when no hold offset is supplied.
    /// </summary>
    internal const float DefaultAttachBehind = 0.45f;

    /// <summary>
    /// Sideways offset used when none is supplied; zero keeps the Ghost centred on the back.
    /// </summary>
    internal const float DefaultAttachSide = 0f;

    /// <summary>
    /// Metres the Ghost's pelvis sits below the victim's chest when none is supplied.
    /// </summary>
    internal const float DefaultAttachPelvisBelowChest = 0.2f;

    /// <summary>Seconds over which the attach pose eases in from where the Ghost stood.</summary>
    internal const float AttachEaseSeconds = 0.25f;

    /// <summary>
    /// Precomputed once because every candidate and acceptance test reuses the same two angles.
    /// </summary>
    private static readonly double EntrySideSin = Math.Sin(EntrySideAngleDegrees * Math.PI / 180.0);
    private static readonly double EntrySideCos = Math.Cos(EntrySideAngleDegrees * Math.PI / 180.0);
    /// <summary>
    /// Acceptance compares a cosine, so a point passes when its angle off the back is at most 50
    /// degrees.
    /// </summary>
    private static readonly double EntryBehindCos = Math.Cos(EntryBehindConeDegrees * Math.PI / 180.0);

    /// <summary>Returns the first gate that refuses a lift, or <see cref="PassengerLiftGate.Ok"/>.</summary>
    internal static PassengerLiftGate EvaluateGates(in PassengerLiftGateInput g)
    {
        // Gates run in a fixed order and the first refusal wins, so the reported reason is stable
        // for a given input.
        if (!g.Enabled)
        {
            return PassengerLiftGate.Disabled;
        }
        if (!g.CreatureAlive)
        {
            return PassengerLiftGate.CreatureDead;
        }
        if (!g.CreatureSettled)
        {
            return PassengerLiftGate.CreatureInTransit;
        }
        if (g.CreatureBusy)
        {
            return PassengerLiftGate.CreatureBusy;
        }
        if (g.CreatureStunned)
        {
            return PassengerLiftGate.CreatureStunned;
        }
        // Written as a negated comparison so a NaN Now or CooldownUntil reads as still cooling
        // down.
        if (!(g.Now >= g.CooldownUntil))
        {
            return PassengerLiftGate.Cooldown;
        }
        if (!g.VictimValid)
        {
            return PassengerLiftGate.VictimInvalid;
        }
        if (!g.VictimInside)
        {
            return PassengerLiftGate.VictimOutside;
        }
        if (g.VictimHeld)
        {
            return PassengerLiftGate.VictimHeld;
        }
        if (g.RequireBackTurned && !g.BackTurned)
        {
            return PassengerLiftGate.NotBackTurned;
        }
        if (!g.LineOfSight)
        {
            return PassengerLiftGate.NoLineOfSight;
        }
        // The negated comparisons make a NaN or negative distance count as out of reach rather
        // than passing.
        if (!IsFinite(g.Distance) || !(g.Distance >= 0f) || !(g.Distance <= g.Reach))
        {
            return PassengerLiftGate.OutOfReach;
        }
        return PassengerLiftGate.Ok;
    }

    /// <summary>
    /// Offset of the entry candidate with the given index: three per ring (straight back, then the
    /// two sides), each ring one step further out, never past reach.
    /// </summary>
    internal static bool EntryCandidate(int index, float forwardX, float forwardZ, float attachBehind, float reach, out float offsetX, out float offsetZ)
    {
        offsetX = 0f;
        offsetZ = 0f;
        if (index < 0 || !IsFinite(reach) || reach <= 0f || !NormalizeForward(forwardX, forwardZ, out double fx, out double fz))
        {
            return false;
        }

        float behind = IsFinite(attachBehind) ? attachBehind : DefaultAttachBehind;
        // Integer division groups indices into rings of three. With behind 0.45 and reach 2, index
        // 4 is ring 1, so the distance is 0.45 + 0.5 = 0.95.
        double distance = Math.Min(reach, Math.Max(EntryMinDistance, behind)) + (double)EntryStep * (index / 3);
        // The small epsilon keeps a ring that lands exactly on reach from being rejected by float
        // rounding.
        if (distance > reach + 0.0001)
        {
            return false;
        }

        int slot = index % 3;
        // Slot 0 is straight back, slot 1 is turned one way by 30 degrees and slot 2 the other
        // way.
        double sin = slot == 0 ? 0d : slot == 1 ? EntrySideSin : -EntrySideSin;
        double cos = slot == 0 ? 1d : EntrySideCos;
        // This rotates the reversed forward vector by the slot angle. With a forward of (0,1) and
        // slot 0, the offset is (0, -distance), directly behind.
        offsetX = (float)((-fx * cos - fz * sin) * distance);
        offsetZ = (float)((fx * sin - fz * cos) * distance);
        return true;
    }

    /// <summary>Whether a landed point sits behind the victim, within reach and on her floor.</summary>
    internal static bool EntryAccepts(float victimX, float victimY, float victimZ, float forwardX, float forwardZ, float pointX, float pointY, float pointZ, float reach)
    {
        if (!IsFinite(victimX) || !IsFinite(victimY) || !IsFinite(victimZ)
            || !IsFinite(pointX) || !IsFinite(pointY) || !IsFinite(pointZ)
            || !IsFinite(reach) || reach <= 0f
            || !NormalizeForward(forwardX, forwardZ, out double fx, out double fz))
        {
            return false;
        }

        double dx = (double)pointX - victimX;
        double dz = (double)pointZ - victimZ;
        double distance = Math.Sqrt(dx * dx + dz * dz);
        // A zero distance is refused because the cosine test divides by it. The dot of the offset
        // with the reversed forward gives the cosine of the angle off the back.
        return distance > 0d
            && distance <= reach + 0.0001
            && (-dx * fx - dz * fz) / distance >= EntryBehindCos
            && Math.Abs((double)pointY - victimY) <= EntryMaxHeightDelta;
    }

    /// <summary>
    /// Whether the entry point lies within reach of the Ghost's root, measured on the horizontal
    /// plane only.
    /// </summary>
    internal static bool EntryReachesStand(float rootX, float rootZ, float standX, float standZ, float reach)
    {
        if (!IsFinite(rootX) || !IsFinite(rootZ) || !IsFinite(standX) || !IsFinite(standZ) || !IsFinite(reach) || reach <= 0f)
        {
            return false;
        }

        double dx = (double)standX - rootX;
        double dz = (double)standZ - rootZ;
        return Math.Sqrt(dx * dx + dz * dz) <= reach + 0.0001;
    }

    /// <summary>
    /// A concealed Ghost only fades in. A visible Ghost already within tolerance of the entry point
    /// skips both fades. Otherwise it vanishes first and then materialises.
    /// </summary>
    internal static PassengerLiftEntryPlan EntryPlanFor(bool startsConcealed, float distanceToEntry)
    {
        if (startsConcealed)
        {
            return new PassengerLiftEntryPlan(0f, MaterializeSeconds);
        }
        // A NaN distance is treated as far away, so the Ghost takes the full
        // vanish-then-materialise path.
        if (!IsFinite(distanceToEntry) || !(distanceToEntry <= EntryAtPointTolerance))
        {
            return new PassengerLiftEntryPlan(VanishSeconds, MaterializeSeconds);
        }
        return new PassengerLiftEntryPlan(0f, 0f);
    }

    /// <summary>
    /// Maps elapsed time onto the entry fade: a dissolve phase first, then a materialise phase. The
    /// second boolean selects the phase.
    /// </summary>
    internal static PassengerLiftEntryView EntryView(float elapsed, float vanishSeconds, float materializeSeconds)
    {
        if (!IsFinite(elapsed) || !IsFinite(vanishSeconds) || !IsFinite(materializeSeconds))
        {
            // Bad input jumps straight to fully shown and finished, so an entry never stalls.
            return new PassengerLiftEntryView(true, 0f, true);
        }

        float vanish = Math.Max(0f, vanishSeconds);
        float materialize = Math.Max(0f, materializeSeconds);
        bool finished = elapsed >= vanish + materialize;
        if (elapsed < vanish)
        {
            // The branch is only reached when vanish is greater than elapsed, so the divisor is
            // never zero here.
            return new PassengerLiftEntryView(false, elapsed < 0f ? 0f : Clamp01(elapsed / vanish), finished);
        }

        // The fade runs from 1 down to 0 while materialising. With a zero materialise time it
        // shows at once.
        float fade = materialize > 0f ? 1f - Clamp01((elapsed - vanish) / materialize) : 0f;
        return new PassengerLiftEntryView(true, fade, finished);
    }

    internal static float ChestRiseFor(bool measured, float rise)
    {
        if (!measured || !IsFinite(rise) || !(rise >= VictimChestMin) || !(rise <= VictimChestMax))
        {
            return VictimChestFallback;
        }
        return rise;
    }

    /// <summary>
    /// With the default offset, the pelvis rise is 1.62 - 0.986 = 0.634.
    /// </summary>
    internal static float PelvisRiseFor(float visualOffsetY)
    {
        return PelvisRestHeight + (IsFinite(visualOffsetY) ? visualOffsetY : DefaultVisualOffset);
    }

    /// <summary>
    /// Replaces each non-finite field with its default, so pose math never spreads NaN.
    /// </summary>
    internal static PassengerLiftHold SanitizeHold(in PassengerLiftHold hold)
    {
        return new PassengerLiftHold(
            IsFinite(hold.Behind) ? hold.Behind : DefaultAttachBehind,
            IsFinite(hold.Side) ? hold.Side : DefaultAttachSide,
            IsFinite(hold.PelvisBelowChest) ? hold.PelvisBelowChest : DefaultAttachPelvisBelowChest,
            ChestRiseFor(true, hold.ChestRise),
            IsFinite(hold.PelvisRise) ? hold.PelvisRise : PelvisRiseFor(float.NaN));
    }

    /// <summary>Where the Ghost sits on the victim's back at this moment of the lift, and its heading.</summary>
    internal static void AttachPose(float standX, float standY, float standZ, float elapsed, float peak, float holdSeconds, int liftId, float victimYawDegrees, in PassengerLiftHold hold, out float x, out float y, out float z, out float yawDegrees)
    {
        PassengerLiftHold safe = SanitizeHold(in hold);
        // The shake is zero outside the hold, so it is safe to add at every moment of the lift.
        ShakeAt(elapsed, holdSeconds, liftId, out float shakeX, out float shakeY, out float shakeZ);
        yawDegrees = IsFinite(victimYawDegrees) ? NormalizeYaw(victimYawDegrees) : 0f;

        double radians = yawDegrees * Math.PI / 180.0;
        float sin = (float)Math.Sin(radians);
        float cos = (float)Math.Cos(radians);
        // Behind is subtracted along the victim's facing. At yaw 0 this puts the Ghost at z =
        // standZ - Behind.
        x = standX + shakeX - sin * safe.Behind + cos * safe.Side;
        // The hover rise lifts the pelvis so the Ghost's chest height lines up with the victim's
        // chest.
        y = standY + HeightAt(elapsed, peak) + shakeY + EntryHoverRise(in safe);
        z = standZ + shakeZ - cos * safe.Behind - sin * safe.Side;
    }

    internal static float EntryHoverRise(in PassengerLiftHold hold)
    {
        PassengerLiftHold safe = SanitizeHold(in hold);
        // With the defaults this is 1.3 - 0.2 - 0.634 = 0.466.
        return safe.ChestRise - safe.PelvisBelowChest - safe.PelvisRise;
    }

    internal static float AttachEaseWeight(float elapsed)
    {
        // NaN and any time past the ease both give full weight, so the pose snaps to the target.
        if (float.IsNaN(elapsed) || elapsed >= AttachEaseSeconds)
        {
            return 1f;
        }
        if (elapsed <= 0f)
        {
            return 0f;
        }

        float t = elapsed / AttachEaseSeconds;
        // Smoothstep: it starts and ends with zero slope. Halfway through (t = 0.5) the weight is
        // 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>The attach pose blended in from where the Ghost stood when the lift began.</summary>
    internal static void EasedAttachPose(float fromX, float fromY, float fromZ, float fromYawDegrees, float standX, float standY, float standZ, float elapsed, float peak, float holdSeconds, int liftId, float victimYawDegrees, in PassengerLiftHold hold, out float x, out float y, out float z, out float yawDegrees)
    {
        AttachPose(standX, standY, standZ, elapsed, peak, holdSeconds, liftId, victimYawDegrees, in hold, out x, out y, out z, out yawDegrees);
        float weight = AttachEaseWeight(elapsed);
        // A non-finite start pose skips the blend and keeps the unblended attach pose.
        if (weight >= 1f || !IsFinite(fromX) || !IsFinite(fromY) || !IsFinite(fromZ) || !IsFinite(fromYawDegrees))
        {
            return;
        }

        x = fromX + (x - fromX) * weight;
        y = fromY + (y - fromY) * weight;
        z = fromZ + (z - fromZ) * weight;
        float fromYaw = NormalizeYaw(fromYawDegrees);
        // Wraps the difference into the range (-180, 180] so yaw eases the short way round. For
        // example, 350 to 10 turns by +20 degrees.
        float delta = yawDegrees - fromYaw;
        if (delta > 180f)
        {
            delta -= 360f;
        }
        else if (delta <= -180f)
        {
            delta += 360f;
        }
        yawDegrees = NormalizeYaw(fromYaw + delta * weight);
    }

    /// <summary>
    /// Dissolve progress after a drop. It starts from any fade already applied and reaches 1 after
    /// ReleaseDissolveSeconds.
    /// </summary>
    internal static float ReleaseFade(float sinceDrop, float startFade)
    {
        float start = IsFinite(startFade) ? Clamp01(startFade) : 0f;
        if (!IsFinite(sinceDrop))
        {
            // A non-finite time counts as fully dissolved.
            return 1f;
        }
        if (sinceDrop <= 0f)
        {
            return start;
        }
        return start + (1f - start) * Clamp01(sinceDrop / ReleaseDissolveSeconds);
    }

    internal static bool ConcealDue(float sinceDrop)
    {
        return !IsFinite(sinceDrop) || sinceDrop >= ReleaseDissolveSeconds;
    }

    /// <summary>
    /// Keeps the release fade for the accept timeout after a drop.
    /// </summary>
    internal static bool ReleaseFadeHeld(float sinceDrop)
    {
        return IsFinite(sinceDrop) && sinceDrop >= 0f && sinceDrop < AcceptTimeoutSeconds;
    }

    internal static float CooldownUntil(float endTime, float cooldownSeconds)
    {
        // A negative or non-finite cooldown adds nothing, so the cooldown never ends before
        // endTime.
        return endTime + (IsFinite(cooldownSeconds) ? Math.Max(0f, cooldownSeconds) : 0f);
    }

    /// <summary>Which animation clip the Ghost plays for this phase and moment, given the clips it has.</summary>
    internal static PassengerLiftClip ClipFor(PassengerLiftPhase phase, bool attached, float elapsed, PassengerLiftClips available)
    {
        // NaN elapsed leaves the current pose untouched rather than choosing a clip.
        if (float.IsNaN(elapsed))
        {
            return PassengerLiftClip.KeepPose;
        }

        elapsed = Math.Max(0f, elapsed);
        if (phase == PassengerLiftPhase.Lifting)
        {
            if (elapsed < GrabClipSeconds && (available & PassengerLiftClips.Grab) != 0)
            {
                return PassengerLiftClip.Grab;
            }
            // Without a hold clip the pose is frozen, even after the grab clip has finished.
            if ((available & PassengerLiftClips.Hold) == 0)
            {
                return PassengerLiftClip.KeepPose;
            }
            return PassengerLiftClip.Hold;
        }
        // The release clip plays only if the Ghost was attached, and only during the dissolve.
        if (phase == PassengerLiftPhase.Dropped && attached && elapsed < ReleaseDissolveSeconds && (available & PassengerLiftClips.Release) != 0)
        {
            return PassengerLiftClip.Release;
        }
        return PassengerLiftClip.KeepPose;
    }

    internal static PassengerLiftClips MissingClips(PassengerLiftClips available)
    {
        return (PassengerLiftClips.Grab | PassengerLiftClips.Hold | PassengerLiftClips.Release) & ~available;
    }

    internal static bool ClearanceAllows(bool ceilingHit, float ceilingDistance, float minClearance)
    {
        // A negative or non-finite requirement always refuses the lift.
        if (!IsFinite(minClearance) || minClearance < 0f)
        {
            return false;
        }
        // No ceiling hit means open space above, so clearance passes.
        if (!ceilingHit)
        {
            return true;
        }
        return IsFinite(ceilingDistance) && ceilingDistance >= minClearance;
    }

    internal static bool FloorMatches(bool floorHit, float floorY, float standY)
    {
        return floorHit && IsFinite(floorY) && IsFinite(standY) && Math.Abs(floorY - standY) <= FloorTolerance;
    }

    internal static float PeakHeight(bool ceilingHit, float ceilingDistance, float liftHeight, bool fallback)
    {
        // A non-positive or NaN lift height gives no lift at all.
        if (!IsFinite(liftHeight) || liftHeight <= 0f)
        {
            return 0f;
        }
        if (!ceilingHit)
        {
            return liftHeight;
        }
        // A ceiling hit without a usable distance is refused by lifting zero.
        if (!IsFinite(ceilingDistance))
        {
            return 0f;
        }

        float margin = fallback ? FallbackHeightMargin : HeadMargin;
        // Stays below the ceiling by the margin and never goes negative. For example, a ceiling
        // 1.8 above with margin 0.5 and lift 2 gives a peak of 1.3.
        return Math.Max(0f, Math.Min(ceilingDistance - margin, liftHeight));
    }

    internal static float CeilingCastDistance(float minClearance, float liftHeight, bool fallback)
    {
        if (!IsFinite(minClearance) || !IsFinite(liftHeight) || minClearance < 0f || liftHeight < 0f)
        {
            return 0f;
        }
        // The cast reaches at least the clearance check, and far enough to see a ceiling within
        // the margin above the full lift.
        return Math.Max(minClearance, liftHeight + (fallback ? FallbackHeightMargin : HeadMargin));
    }

    internal static float HeightAt(float elapsed, float peak)
    {
        if (!IsFinite(peak) || !(peak > 0f))
        {
            return 0f;
        }
        return RiseWeight(elapsed) * peak;
    }

    private static float RiseWeight(float elapsed)
    {
        // Also catches NaN, which gives no rise.
        if (!(elapsed > 0f))
        {
            return 0f;
        }
        if (elapsed >= RiseSeconds)
        {
            return 1f;
        }

        float t = elapsed / RiseSeconds;
        return t * t * (3f - 2f * t);
    }

    /// <summary>The buzz offset during the hold; zero during the rise and after the hold.</summary>
    internal static void ShakeAt(float elapsed, float holdSeconds, int liftId, out float x, out float y, out float z)
    {
        x = 0f;
        y = 0f;
        z = 0f;
        if (!IsFinite(elapsed) || !IsFinite(holdSeconds) || holdSeconds <= 0f)
        {
            return;
        }
        // The shake runs only after the rise, for exactly holdSeconds.
        if (elapsed < RiseSeconds || elapsed >= RiseSeconds + holdSeconds)
        {
            return;
        }

        double phase = 2.0 * Math.PI * ShakeHz * (elapsed - RiseSeconds);
        // The lift id offsets the phase so different lifts shake differently. The frequency
        // multipliers on y and z keep the path from repeating as a simple loop.
        double seed = liftId * 2.399963;
        x = (float)(ShakeAmplitude * Math.Sin(phase + seed));
        y = (float)(ShakeAmplitude * Math.Sin(phase * 1.31 + seed * 2.0));
        z = (float)(ShakeAmplitude * Math.Sin(phase * 0.87 + seed * 3.0));
    }

    internal static bool DropDue(float elapsed, float holdSeconds)
    {
        // A non-finite time forces a drop, so a broken clock cannot hold the victim forever.
        return !IsFinite(elapsed) || !IsFinite(holdSeconds) || elapsed >= RiseSeconds + Math.Max(0f, holdSeconds);
    }

    internal static bool AcceptTimedOut(float pendingElapsed)
    {
        return !IsFinite(pendingElapsed) || pendingElapsed > AcceptTimeoutSeconds;
    }

    /// <summary>
    /// The owner drops on its own clock only one grace second after the scheduled drop. This leaves
    /// room for the network drop to arrive first.
    /// </summary>
    internal static bool OwnerShouldSelfRelease(float elapsed, float holdSeconds)
    {
        return !IsFinite(elapsed) || !IsFinite(holdSeconds)
            || elapsed >= RiseSeconds + Math.Max(0f, holdSeconds) + OwnerReleaseGraceSeconds;
    }

    /// <summary>
    /// Effect weight follows the rise and cuts to zero at the drop.
    /// </summary>
    internal static float SceneWeight(float elapsed, float holdSeconds)
    {
        return DropDue(elapsed, holdSeconds) ? 0f : RiseWeight(elapsed);
    }

    internal static float BlurLevel(float elapsed, float holdSeconds, float possessionBlur)
    {
        return SceneWeight(elapsed, holdSeconds) * BlurScale * PassengerPossessionScenePolicy.BlurFearLevel(possessionBlur);
    }

    internal static float VignetteIntensity(float elapsed, float holdSeconds, float possessionBlur)
    {
        // The vignette peaks at 0.4 of the blur level.
        return BlurLevel(elapsed, holdSeconds, possessionBlur) * 0.4f;
    }

    internal static bool KickStarts(float firstSeenElapsed)
    {
        return IsFinite(firstSeenElapsed) && firstSeenElapsed <= KickWindowSeconds;
    }

    internal static bool CameraDone(float elapsed, float holdSeconds)
    {
        // The camera kick is capped at 2.5 s into the lift, even if the hold lasts longer.
        return !IsFinite(elapsed) || elapsed > 2.5f || DropDue(elapsed, holdSeconds);
    }

    /// <summary>The camera rotation delta for this moment of the lift.</summary>
    internal static void CameraAt(float elapsed, float holdSeconds, float possessionShake, out float pitch, out float yaw, out float roll)
    {
        pitch = 0f;
        yaw = 0f;
        roll = 0f;
        // Written as a negated comparison so NaN or negative elapsed gives no offset.
        if (!(elapsed >= 0f) || CameraDone(elapsed, holdSeconds))
        {
            return;
        }

        float strength = CameraScale * PassengerPossessionScenePolicy.Sanitize01(possessionShake);
        PassengerPossessionScenePolicy.SampleCamera(elapsed, strength, 1f, 0f, out pitch, out yaw, out roll, 8f);
    }

    /// <summary>The first reason, in precedence order, the local owner will not take a grab.</summary>
    internal static PassengerLiftOwnerRefusal OwnerAccepts(in PassengerLiftOwnerFacts f)
    {
        // Checks run in a fixed order and the first failing fact is reported.
        if (!f.IsLocalOwner)
        {
            return PassengerLiftOwnerRefusal.NotLocalOwner;
        }
        if (!f.Alive)
        {
            return PassengerLiftOwnerRefusal.Dead;
        }
        if (!f.Controlled)
        {
            return PassengerLiftOwnerRefusal.NotControlled;
        }
        if (f.InSpecialInteract)
        {
            return PassengerLiftOwnerRefusal.SpecialInteract;
        }
        if (f.InAnimationWithEnemy)
        {
            return PassengerLiftOwnerRefusal.WithEnemy;
        }
        if (f.ClimbingLadder)
        {
            return PassengerLiftOwnerRefusal.Ladder;
        }
        if (f.InVehicle)
        {
            return PassengerLiftOwnerRefusal.Vehicle;
        }
        if (f.JetpackActive)
        {
            return PassengerLiftOwnerRefusal.Jetpack;
        }
        if (f.GrabbingObject)
        {
            return PassengerLiftOwnerRefusal.GrabbingObject;
        }
        if (f.InTerminal)
        {
            return PassengerLiftOwnerRefusal.Terminal;
        }
        if (f.HeldByOurLock)
        {
            return PassengerLiftOwnerRefusal.AlreadyHeld;
        }
        if (!f.InputLockAvailable)
        {
            return PassengerLiftOwnerRefusal.InputLocked;
        }
        return PassengerLiftOwnerRefusal.None;
    }

    internal static bool ShouldDiscardCurrentSlot(in PassengerLiftSlotFacts s)
    {
        // The utility slot counts as valid whatever the slot count is.
        bool slotValid = s.CurrentSlot == UtilitySlot || (s.CurrentSlot >= 0 && s.CurrentSlot < s.SlotCount);
        return slotValid
            && s.HoldingObject
            && s.HeldObjectPresent
            && s.SlotHoldsHeldObject
            && s.HeldObjectSpawned
            && !s.Grabbing;
    }

    internal static PassengerLiftLocalView ViewFor(PassengerLiftPhase phase, float elapsed, float holdSeconds)
    {
        if (phase != PassengerLiftPhase.Lifting || !IsFinite(elapsed) || !IsFinite(holdSeconds))
        {
            return PassengerLiftLocalView.Nothing;
        }
        // The lifted view lasts as long as the owner's self-release window, so it ends at the same
        // moment.
        if (!(elapsed < RiseSeconds + Math.Max(0f, holdSeconds) + OwnerReleaseGraceSeconds))
        {
            return PassengerLiftLocalView.Nothing;
        }
        return PassengerLiftLocalView.Lifted;
    }

    /// <summary>
    /// How a lift ends: a stun, death, despawn, round reset, possession dive or a transit that
    /// hides the body grounds it at once; every other reason dissolves and conceals it.
    /// </summary>
    internal static PassengerLiftExit ExitFor(PassengerLiftEndReason reason)
    {
        switch (reason)
        {
            case PassengerLiftEndReason.Stunned:
            case PassengerLiftEndReason.Died:
            case PassengerLiftEndReason.Concealed:
            case PassengerLiftEndReason.Possession:
            case PassengerLiftEndReason.Despawned:
            case PassengerLiftEndReason.RoundReset:
                return PassengerLiftExit.GroundNow;
            default:
                return PassengerLiftExit.DissolveAndConceal;
        }
    }

    internal static bool CanEnd(PassengerLiftPhase phase)
    {
        return phase == PassengerLiftPhase.Pending
            || phase == PassengerLiftPhase.Lifting
            || phase == PassengerLiftPhase.Entering;
    }

    /// <summary>
    /// The network still refers to this grab if it is on an older lift, or on this lift before it
    /// has begun lifting.
    /// </summary>
    internal static bool GrabStillCurrent(int liftId, int netLiftId, PassengerLiftPhase netPhase)
    {
        return netLiftId < liftId
            || (netLiftId == liftId && (netPhase == PassengerLiftPhase.Pending || netPhase == PassengerLiftPhase.Entering));
    }

    /// <summary>
    /// A newer lift on the network, or this lift already dropped or cleared, means the owner must
    /// let go.
    /// </summary>
    internal static bool OwnerMustRelease(int liftId, int netLiftId, PassengerLiftPhase netPhase)
    {
        return netLiftId > liftId
            || (netLiftId == liftId && (netPhase == PassengerLiftPhase.Dropped || netPhase == PassengerLiftPhase.None));
    }

    private static bool NormalizeForward(float x, float z, out double forwardX, out double forwardZ)
    {
        forwardX = 0d;
        forwardZ = 0d;
        if (!IsFinite(x) || !IsFinite(z))
        {
            return false;
        }

        double length = Math.Sqrt((double)x * x + (double)z * z);
        // A near-zero heading has no usable direction, so callers treat it as unusable input.
        if (length < 0.001)
        {
            return false;
        }
        forwardX = x / length;
        forwardZ = z / length;
        return true;
    }

    private static float Clamp01(float value)
    {
        return Math.Max(0f, Math.Min(1f, value));
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float NormalizeYaw(float degrees)
    {
        // The modulo keeps the sign, so negative values are shifted up. The final check handles
        // -0.00001 % 360 + 360 rounding to exactly 360.
        float yaw = degrees % 360f;
        if (yaw < 0f)
        {
            yaw += 360f;
        }
        return yaw >= 360f ? 0f : yaw;
    }
}

/// <summary>
/// The victim-side effects of a lift: a capped fear assertion, a camera kick and a vignette,
/// released when the phase ends.
/// </summary>
internal sealed class PassengerLiftScene
{
    /// <summary>
    /// Name given to the GameObject that hosts the lift vignette.
    /// </summary>
    private const string VignetteName = "PoltergeistLiftVignette";

    private GameNetcodeStuff.PlayerControllerB _player;
    private bool _begun;
    private float _shake;
    private float _blur;
    private float _elapsed;
    private float _holdSeconds;
    private float _capturedFear;
    private float _capturedFearTime;
    private bool _fearAsserted;
    private bool _renderHooked;
    private UnityAction _onBeforeRender;
    private Action<ScriptableRenderContext, List<Camera>> _onEndContextRendering;
    private bool _camOffsetActive;
    private Quaternion _camBase;
    private Quaternion _camApplied;
    private GameObject _vignetteHost;
    private Volume _vignetteVolume;
    private VolumeProfile _vignetteProfile;
    private Vignette _vignette;

    /// <summary>Starts the capped assertion, the camera kick and the vignette for this grab.</summary>
    internal void Begin(GameNetcodeStuff.PlayerControllerB player, float elapsed, float holdSeconds)
    {
        PoltergeistConfig config = Plugin.ModConfig;
        // Begin runs only once per grab. A lift already past its drop time starts nothing.
        if (_begun || player == null || config == null || PassengerLiftPolicy.DropDue(elapsed, holdSeconds))
        {
            return;
        }

        _player = player;
        _shake = config.PossessionShake.Value;
        _blur = config.PossessionBlur.Value;
        _elapsed = elapsed;
        _holdSeconds = holdSeconds;
        StartOfRound round = StartOfRound.Instance;
        // Fear is captured at the start so Release can restore it based on how much time has
        // passed.
        _capturedFear = round != null ? round.fearLevel : 0f;
        _capturedFearTime = Time.time;
        _fearAsserted = false;
        _begun = true;
        // The kick runs only when the victim first sees the lift within the kick window; a late
        // join gets none.
        bool kick = _shake > 0f && PassengerLiftPolicy.KickStarts(elapsed);
        if (kick)
        {
            HookRender();
        }
        if (_blur > 0f)
        {
            CreateVignette();
        }
        if (config.DebugLogs.Value)
        {
            Plugin.Log?.LogInfo(
                $"[Passenger] Lift scene on {player.playerUsername}: first Lifting frame {elapsed:F2} s in, kick {(kick ? "on" : "off")}");
        }
    }

    /// <summary>Sustains the scene for one visible Lifting frame and releases it once the phase has ended.</summary>
    internal void Tick(float elapsed, float holdSeconds)
    {
        if (!_begun)
        {
            return;
        }
        if (PassengerLiftPolicy.DropDue(elapsed, holdSeconds))
        {
            Release();
            return;
        }

        _elapsed = elapsed;
        _holdSeconds = holdSeconds;
        // The render hook is removed once the kick ends. The vignette and fear continue until the
        // drop.
        if (_renderHooked && PassengerLiftPolicy.CameraDone(elapsed, holdSeconds))
        {
            UnhookRender();
            RemoveCameraOffset();
        }

        float intensity = PassengerLiftPolicy.VignetteIntensity(elapsed, holdSeconds, _blur);
        if (_vignette != null && _vignetteVolume != null)
        {
            _vignette.intensity.value = intensity;
            // Volume weight is switched off at zero intensity so the vignette has no effect then.
            _vignetteVolume.weight = intensity > 0f ? 1f : 0f;
        }
        SustainFear(PassengerLiftPolicy.BlurLevel(elapsed, holdSeconds, _blur));
    }

    /// <summary>Releases the scene: camera and vignette are removed, and the captured level is restored fear-aware through the pure formula.</summary>
    internal void Release()
    {
        // Cleanup runs even when Begin never ran, so partly created hooks or volumes are still
        // removed.
        UnhookRender();
        RemoveCameraOffset();
        DestroyVignette();
        if (!_begun)
        {
            return;
        }

        _begun = false;
        if (_fearAsserted)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                // Restores fear only when this scene raised it.
                round.fearLevel = PassengerPossessionScenePolicy.RestoredFearLevel(
                    round.fearLevel, _capturedFear, Time.time - _capturedFearTime);
            }
            _fearAsserted = false;
        }
        _player = null;
    }

    /// <summary>Raises the fear level to the given level unless it is already higher.</summary>
    private void SustainFear(float level)
    {
        // Errors are swallowed so a fear failure cannot break the lift tick.
        try
        {
            StartOfRound round = StartOfRound.Instance;
            // Never lowers fear that something else has already raised higher.
            if (level <= 0f || round == null || round.fearLevel > level
                || _player == null)
            {
                return;
            }

            _player.JumpToFearLevel(level, false);
            _fearAsserted = true;
        }
        catch
        {
        }
    }

    private void CreateVignette()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        try
        {
            Volume template = hud.insanityScreenFilter;
            _vignetteHost = new GameObject(VignetteName);
            _vignetteHost.layer = template != null ? template.gameObject.layer : 0;
            _vignetteVolume = _vignetteHost.AddComponent<Volume>();
            _vignetteVolume.isGlobal = true;
            // One above the game's insanity filter, so this vignette wins where both apply.
            _vignetteVolume.priority = template != null ? template.priority + 1f : 100f;
            _vignetteVolume.weight = 0f;
            // A fresh profile per lift, destroyed in DestroyVignette, so shared profiles are never
            // modified.
            _vignetteProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _vignetteVolume.sharedProfile = _vignetteProfile;
            _vignette = _vignetteProfile.Add<Vignette>(true);
            _vignette.intensity.Override(0f);
            _vignette.smoothness.Override(0.45f);
            _vignette.color.Override(Color.black);
            _vignette.rounded.Override(true);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning(
                $"[Passenger] Lift vignette could not be created; no vignette this lift: {ex.Message}");
            DestroyVignette();
        }
    }

    private void DestroyVignette()
    {
        if (_vignetteHost != null)
        {
            UnityEngine.Object.Destroy(_vignetteHost);
        }
        if (_vignette != null)
        {
            UnityEngine.Object.Destroy(_vignette);
        }
        if (_vignetteProfile != null)
        {
            UnityEngine.Object.Destroy(_vignetteProfile);
        }
        _vignetteHost = null;
        _vignetteVolume = null;
        _vignetteProfile = null;
        _vignette = null;
    }

    /// <summary>
    /// Applies the camera delta before rendering and removes it again at the end of context
    /// rendering, so the offset never accumulates in the victim's camera.
    /// </summary>
    private void HookRender()
    {
        if (_renderHooked)
        {
            return;
        }
        // The delegates are made once and reused, so removing the handlers matches the instances
        // that were added.
        if (_onBeforeRender == null)
        {
            _onBeforeRender = ApplyCameraOffset;
            _onEndContextRendering = OnEndContextRendering;
        }
        Application.onBeforeRender += _onBeforeRender;
        RenderPipelineManager.endContextRendering += _onEndContextRendering;
        _renderHooked = true;
    }

    private void UnhookRender()
    {
        if (!_renderHooked)
        {
            return;
        }
        Application.onBeforeRender -= _onBeforeRender;
        RenderPipelineManager.endContextRendering -= _onEndContextRendering;
        _renderHooked = false;
    }

    private void OnEndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
    {
        RemoveCameraOffset();
    }

    /// <summary>
    /// Restores the camera rotation to the base quaternion, unless something has since written
    /// the transform — then only yaw and roll are reset to the base, keeping the fresh pitch.
    /// </summary>
    private void RemoveCameraOffset()
    {
        if (!_camOffsetActive)
        {
            return;
        }
        _camOffsetActive = false;

        Camera camera = _player != null ? _player.gameplayCamera : null;
        if (camera == null)
        {
            return;
        }
        Transform t = camera.transform;
        // If the transform still holds exactly the applied rotation, the saved base is put back
        // whole. Otherwise another write happened, so its pitch is kept.
        if (Quaternion.Angle(t.localRotation, _camApplied) <= 0.01f)
        {
            t.localRotation = _camBase;
            return;
        }

        Vector3 euler = t.localEulerAngles;
        Vector3 baseEuler = _camBase.eulerAngles;
        t.localEulerAngles = new Vector3(euler.x, baseEuler.y, baseEuler.z);
    }

    /// <summary>
    /// Writes the rotation delta from <see cref="PassengerLiftPolicy.CameraAt"/> over the victim's
    /// own camera rotation.
    /// </summary>
    private void ApplyCameraOffset()
    {
        if (!_begun)
        {
            return;
        }

        // Any offset from the last frame is removed before a new one is sampled, so deltas never
        // stack.
        RemoveCameraOffset();
        GameNetcodeStuff.PlayerControllerB player = _player;
        if (player == null || player.isPlayerDead || player.inAnimationWithEnemy != null)
        {
            return;
        }
        Camera camera = player.gameplayCamera;
        if (camera == null)
        {
            return;
        }

        PassengerLiftPolicy.CameraAt(
            _elapsed, _holdSeconds, _shake, out float pitch, out float yaw, out float roll);
        if (pitch == 0f && yaw == 0f && roll == 0f)
        {
            return;
        }

        Transform t = camera.transform;
        // The base is saved each frame so that the victim's own look input between frames is kept.
        _camBase = t.localRotation;
        _camApplied = _camBase * Quaternion.Euler(pitch, yaw, roll);
        t.localRotation = _camApplied;
        _camOffsetActive = true;
    }
}
