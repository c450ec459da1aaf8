/*
 * Drives a timed possession scene for a possessed character. A fixed timeline runs from a hit
 * reaction (0–2.3 s) through a contortion (2.3–4.0 s) into puppet locomotion and queued swings,
 * while camera, vignette, fear and muffle effects follow time-based envelopes. The static policy
 * class holds the timings, clip names and pure math. PossessedStateMachine consumes it: each Tick
 * or swing request moves a clock forward and produces per-state blend weights and entry callbacks.
 * PassengerOwnerSceneState turns an impact record into camera pitch, yaw and roll plus effect
 * levels, and needs Begin before TryBeginKick or Sample do anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PriveZa.AI;

/// <summary>
/// Stateless: every member is a constant or a function of its arguments, apart from the
/// caller-supplied isPresent callbacks.
/// </summary>
internal static class PassengerPossessionScenePolicy
{
    /// <summary>
    /// Clip names are the keys handed to isPresent callbacks; PossessedClipName maps each of the
    /// seven PossessedState values to one of them.
    /// </summary>
    public const string HitClipName = "victim_hit";
    public const string ContortClipName = "victim_contort";
    public const string IdleClipName = "possessed_idle";
    public const string WalkClipName = "possessed_walk";
    public const string RunClipName = "possessed_run";
    public const string SwingLeftClipName = "possessed_swing_L";
    public const string SwingRightClipName = "possessed_swing_R";
    /// <summary>
    /// Must equal the number of PossessedState members: the state machine sizes its weight arrays
    /// with it and MissingClips casts 0..6 to states.
    /// </summary>
    public const int PossessedStateCount = 7;
    public const float HitClipSeconds = 0.5f;
    public const float HitWindowSeconds = 0.7f;
    public const float ContortStartSeconds = 2.3f;
    public const float ContortClipSeconds = 1.0f;
    public const float PossessedStartSeconds = 4.0f;
    public const int BoneSnapCount = 3;
    /// <summary>
    /// At 30 fps, frames 6 and 14 fall at 0.2 s and about 0.467 s of the contort clip;
    /// ContortClipRate and ContortClipOffset are derived from these.
    /// </summary>
    public const int ContortClipFramesPerSecond = 30;
    public const int ContortFirstSnapFrame = 6;
    public const int ContortSecondSnapFrame = 14;
    public const float LayerFadeInSeconds = 0.1f;
    public const float HitToContortFadeSeconds = 0.1f;
    public const float ContortToIdleFadeSeconds = 0.2f;
    public const float LocomotionFadeSeconds = 0.2f;
    public const float SwingInFadeSeconds = 0.1f;
    public const float SwingOutFadeSeconds = 0.15f;
    public const float SwingClipSeconds = 0.6f;
    public const int SwingQueueCapacity = 2;
    public const string ContortFirstPersonClipName = "victim_contort_fp";
    public const string IdleFirstPersonClipName = "possessed_idle_fp";
    public const string SwingLeftFirstPersonClipName = "possessed_swing_L_fp";
    public const string SwingRightFirstPersonClipName = "possessed_swing_R_fp";
    public const int FirstPersonClipCount = 4;
    public const string FirstPersonBreakClipName = "victim_break_fp";
    public const float BreakClipSeconds = 1.7f;
    public const float BreakFirstHitSeconds = 0.3f;
    public const float BreakSecondHitSeconds = 0.65f;
    public const float BreakThirdHitSeconds = 1.0f;
    /// <summary>
    /// Reference speeds for LegAnimationSpeed; the sprint reference is 4.6 × 2.25 = 10.35.
    /// </summary>
    public const float VanillaWalkSpeed = 4.6f;
    public const float VanillaSprintMultiplier = 2.25f;
    public const float LegAnimationSpeedMin = 0.7f;
    public const float LegAnimationSpeedMax = 1.4f;
    public const float LegCrossFadeSeconds = 0.1f;
    /// <summary>
    /// Kept as a double literal, since widening the float 2.3f gives a slightly smaller value
    /// (about 2.29999995) and would shift the Hit/Contort boundary.
    /// </summary>
    internal const double ContortStart = 2.3d;
    internal const double PossessedStart = PossessedStartSeconds;
    /// <summary>
    /// Snaps in scene time are 0.3, 0.65 and 1.0 s after ContortStart, the same offsets as the
    /// Break*HitSeconds constants.
    /// </summary>
    private const double FirstBoneSnap = 2.6d;
    private const double SecondBoneSnap = 2.95d;
    private const double ThirdBoneSnap = 3.3d;
    /// <summary>
    /// 0.5 / 0.7: stretches the 0.5 s hit clip across the 0.7 s hit window, so 0.7 s into Hit the
    /// clip reaches 0.5 s.
    /// </summary>
    private const double HitClipRate = 0.7142857142857143d;
    /// <summary>
    /// Rate and offset solve clip = offset + stateSeconds × rate so the first two snaps (0.3 and
    /// 0.65 s into Contort) land on frames 6 and 14 (0.2 and 0.4667 s): 0.2667 / 0.35 ≈ 0.7619, and
    /// 0.2 − 0.3 × 0.7619 ≈ −0.0286.
    /// </summary>
    private const double ContortClipRate = 0.7619047619047618d;
    private const double ContortClipOffset = -0.02857142857142872d;
    /// <summary>
    /// Impact records older than this, measured from their local time, are not consumed.
    /// </summary>
    internal const float OwnerKickMaxAgeSeconds = 0.75f;
    internal const float KnockSeconds = 0.35f;
    internal const float KickPeakDegrees = 8f;
    internal const float PossessionKickPeakDegrees = 12f;
    internal const float KickRiseSeconds = 0.06f;
    internal const float KickSettleSeconds = 0.45f;
    internal const float ShakeHoldSeconds = 0.5f;
    internal const float ShakeDecaySeconds = 2f;
    internal const float ShakePitchDegrees = 1.5f;
    internal const float ShakeYawDegrees = 1.1f;
    internal const float ShakeRollDegrees = 1.3f;
    /// <summary>
    /// 2.5 s; the camera sample and the shake envelope are zero past it.
    /// </summary>
    internal const float CameraSeconds = ShakeHoldSeconds + ShakeDecaySeconds;
    internal const float VanillaFearDecayPerSecond = 0.055f;
    internal const float VignetteSustainIntensity = 0.4f;
    internal const float VignetteImpactBoost = 0.2f;
    internal const float VignetteRampSeconds = 0.25f;
    internal const float MuffleOpenCutoffHz = 20000f;
    internal const float MuffleClosedCutoffHz = 800f;
    private const float EarlyAgeToleranceSeconds = 0.05f;
    private const float MinDirectionMagnitude = 0.1f;
    private const float TwoPi = MathF.PI * 2f;
    /// <summary>
    /// Order matters: LegStateName indexes this array with the numeric LegState value, and
    /// BaseLayerStatePath prefixes "Base Layer." to an entry.
    /// </summary>
    private static readonly string[] BaseLayerStates =
    {
        "Idle1", "Walk", "Sprint", "WalkSideways", "CrouchIdle",
        "CrouchWalk", "CrouchDown", "LimpWalk", "WalkHindered", "Jump",
        "JumpLand", "FallNoJump", "ClimbLadder", "PushLever",
    };

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any value outside the seven defined states;
    /// TryResolveClipSlot uses it for every lookup, so an undefined state throws there too.
    /// </summary>
    public static string PossessedClipName(PossessedState state) => state switch
    {
        PossessedState.Hit => HitClipName,
        PossessedState.Contort => ContortClipName,
        PossessedState.Idle => IdleClipName,
        PossessedState.Walk => WalkClipName,
        PossessedState.Run => RunClipName,
        PossessedState.SwingLeft => SwingLeftClipName,
        PossessedState.SwingRight => SwingRightClipName,
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };

    // Only the contorted, idle, and swing poses exist for the first-person arms.
    public static string? FirstPersonClipName(PossessedState state) => state switch
    {
        PossessedState.Contort => ContortFirstPersonClipName,
        PossessedState.Idle => IdleFirstPersonClipName,
        PossessedState.SwingLeft => SwingLeftFirstPersonClipName,
        PossessedState.SwingRight => SwingRightFirstPersonClipName,
        _ => null,
    };

    // The break clip's presence selects between the two clips filling the
    // contort slot.
    public static string? FirstPersonSlotClipName(PossessedState state, Func<string, bool> isPresent)
    {
        // Break clip only for Contort and only when the callback finds it; otherwise the ordinary
        // first-person name, which is null for Hit, Walk and Run.
        return state == PossessedState.Contort && isPresent(FirstPersonBreakClipName)
            ? FirstPersonBreakClipName
            : FirstPersonClipName(state);
    }

    /// <summary>
    /// Picks how state time maps to clip time: the hit clip and both contort clips get their own
    /// rescaling, any other name plays in scene time.
    /// </summary>
    public static PossessedClipTiming ClipTiming(string clipName)
    {
        if (clipName == HitClipName)
        {
            return PossessedClipTiming.HitWindow;
        }

        return clipName is ContortClipName or ContortFirstPersonClipName
            ? PossessedClipTiming.ContortSnaps
            : PossessedClipTiming.Scene;
    }

    /// <summary>
    /// Example: 1.0 s into Contort gives −0.0286 + 0.7619 ≈ 0.733 s of clip; during roughly the
    /// first 0.0375 s the offset would go negative, hence the clamp at zero.
    /// </summary>
    public static double ClipSeconds(PossessedClipTiming timing, double stateSeconds)
    {
        return timing switch
        {
            PossessedClipTiming.HitWindow => stateSeconds * HitClipRate,
            PossessedClipTiming.ContortSnaps => Math.Max(0d, ContortClipOffset + stateSeconds * ContortClipRate),
            _ => stateSeconds,
        };
    }

    /// <summary>
    /// False when no start was recorded (zero, negative or NaN start, since the test is written as
    /// !(start &gt; 0)); a server clock behind the start yields 0, never a negative elapsed.
    /// </summary>
    public static bool TryPossessionElapsed(double serverNow, double startServerTime, out double elapsed)
    {
        elapsed = 0d;
        if (!(startServerTime > 0d))
        {
            return false;
        }

        var raw = serverNow - startServerTime;
        elapsed = raw > 0d ? raw : 0d;
        return true;
    }

    /// <summary>
    /// Pure timeline: below 2.3 s Hit, below 4.0 s Contort, after that Idle; e.g. 3.1 gives
    /// Contort. PossessedStateMachine layers locomotion and swings on top.
    /// </summary>
    public static PossessedState TimelineState(double elapsed)
    {
        if (elapsed < ContortStart)
        {
            return PossessedState.Hit;
        }

        return elapsed < PossessedStart ? PossessedState.Contort : PossessedState.Idle;
    }

    /// <summary>
    /// Swings start and locomotion follows input only from 4.0 s on.
    /// </summary>
    public static bool PuppetUnlocked(double elapsed) => elapsed >= PossessedStart;

    /// <summary>
    /// Sprinting without walking still yields Idle.
    /// </summary>
    public static PossessedState LocomotionState(bool walking, bool sprinting)
    {
        if (!walking)
        {
            return PossessedState.Idle;
        }

        return sprinting ? PossessedState.Run : PossessedState.Walk;
    }

    /// <summary>
    /// NaN and ±Infinity become 0, finite values are clamped to [0, 1]; e.g. 1.7 gives 1, −0.2
    /// gives 0.
    /// </summary>
    internal static float Sanitize01(float value)
    {
        if (!IsFinite(value))
        {
            return 0f;
        }

        return Math.Clamp(value, 0f, 1f);
    }

    internal static bool RoutesToVictimClip(ulong victimClientId, ulong noPlayer) => victimClientId != noPlayer;

    /// <summary>
    /// Accepts only a positive, unseen sequence whose age lies in [−0.05, maxAge]; e.g. with max
    /// 0.75, age 0.8 is rejected and age −0.03 accepted.
    /// </summary>
    internal static bool ShouldConsumeImpact(int recordSequence, int seenSequence, float ageSeconds, float maxAgeSeconds)
    {
        return recordSequence > 0
            && recordSequence != seenSequence
            && IsFinite(ageSeconds)
            && ageSeconds >= -EarlyAgeToleranceSeconds
            && ageSeconds <= maxAgeSeconds;
    }

    // Quadratic ease-out over the 0.35 s knock window.
    internal static float KnockProgress(float elapsed)
    {
        if (!IsFinite(elapsed))
        {
            return 0f;
        }

        // Example: 0.175 s gives remaining 0.5 and progress 0.75; beyond 0.35 s it stays at 1,
        // negative elapsed gives 0.
        var remaining = 1f - Math.Clamp(elapsed, 0f, KnockSeconds) / KnockSeconds;
        return 1f - remaining * remaining;
    }

    /// <summary>
    /// Offset travelled so far: the distance, clamped to [0, 1.5], times the knock progress; a NaN
    /// or infinite distance gives 0.
    /// </summary>
    internal static float KnockOffsetMeters(float elapsed, float meters)
    {
        if (!IsFinite(meters))
        {
            return 0f;
        }

        return Math.Clamp(meters, 0f, ShakePitchDegrees) * KnockProgress(elapsed);
    }

    // 0.06 s rise, then smooth fall through 0.35 s knock plus 0.1 s settle.
    internal static float KickEnvelope(float elapsed)
    {
        // Zero outside [0, 0.45] s and for NaN; rises by smoothstep to 1 at 0.06 s, then falls
        // over the remaining 0.39 s.
        if (!IsFinite(elapsed) || elapsed < 0f || elapsed > KickSettleSeconds)
        {
            return 0f;
        }

        if (elapsed <= KickRiseSeconds)
        {
            return SmoothStep(elapsed / KickRiseSeconds);
        }

        // Example: 0.255 s gives fall 0.5, smoothstep 0.5, envelope 0.5.
        var fall = (elapsed - KickRiseSeconds) / (KickSettleSeconds - KickRiseSeconds);
        return 1f - SmoothStep(fall);
    }

    // Full amplitude for the 0.5 s hold, then a quadratic 2 s decay.
    internal static float ShakeEnvelope(float elapsed)
    {
        if (!IsFinite(elapsed) || elapsed < 0f)
        {
            return 0f;
        }

        if (elapsed <= ShakeHoldSeconds)
        {
            return 1f;
        }

        if (elapsed > CameraSeconds)
        {
            return 0f;
        }

        // Example: 1.5 s gives remaining 0.5 and envelope 0.25; at 2.5 s it reaches 0.
        var remaining = (elapsed - ShakeHoldSeconds) / ShakeDecaySeconds;
        return (1f - remaining) * (1f - remaining);
    }

    // A near-vertical shot has no usable plane direction, so the kick falls
    // back to straight forward.
    internal static void KickDirection(float forward, float right, out float f, out float r)
    {
        // E.g. (3, 4) has planar length 5 and gives (0.6, 0.8); a length below 0.1 or non-finite
        // uses (1, 0).
        var planar = MathF.Sqrt((forward * forward) + (right * right));
        if (!IsFinite(planar) || planar < MinDirectionMagnitude)
        {
            f = 1f;
            r = 0f;
            return;
        }

        f = forward / planar;
        r = right / planar;
    }

    /// <summary>
    /// Sums a one-shot directional kick and a decaying multi-sine shake, both scaled by shake
    /// strength, into degrees; all three outputs stay zero for zero or invalid strength or elapsed
    /// outside [0, 2.5] s.
    /// </summary>
    internal static void SampleCamera(
        float elapsed,
        float shake,
        float forward,
        float right,
        out float pitch,
        out float yaw,
        out float roll,
        float kickPeakDegrees = KickPeakDegrees)
    {
        pitch = 0f;
        yaw = 0f;
        roll = 0f;
        var strength = Sanitize01(shake);
        if (strength == 0f || !IsFinite(elapsed) || elapsed < 0f || elapsed > CameraSeconds)
        {
            return;
        }

        KickDirection(forward, right, out var f, out var r);
        var kick = KickEnvelope(elapsed) * kickPeakDegrees * strength;
        // Kick pitch is negative and sized 0.6 + 0.4 × |f| of the kick, so a hit straight from the
        // side still pitches 0.6 × kick; yaw and roll follow the right component's sign.
        pitch = -kick * (SwingClipSeconds + VignetteSustainIntensity * MathF.Abs(f));
        yaw = kick * 0.7f * r;
        roll = -kick * VignetteSustainIntensity * r;

        // Each axis adds two sines (13 and 7.3 Hz for pitch, 11 and 5.9 for yaw, 9 and 4.7 for
        // roll) weighted 0.6 and 0.4 with their own phase offsets, so the axes move out of step.
        var shakeAmount = ShakeEnvelope(elapsed) * strength;
        pitch += shakeAmount * ShakePitchDegrees
            * (SwingClipSeconds * MathF.Sin(TwoPi * 13f * elapsed) + VignetteSustainIntensity * MathF.Sin((TwoPi * 7.3f * elapsed) + ShakeRollDegrees));
        yaw += shakeAmount * ShakeYawDegrees
            * (SwingClipSeconds * MathF.Sin((TwoPi * 11f * elapsed) + 0.7f) + VignetteSustainIntensity * MathF.Sin((TwoPi * 5.9f * elapsed) + 2.1f));
        roll += shakeAmount * ShakeRollDegrees
            * (SwingClipSeconds * MathF.Sin((TwoPi * 9f * elapsed) + 1.9f) + VignetteSustainIntensity * MathF.Sin((TwoPi * 4.7f * elapsed) + VignetteSustainIntensity));
    }

    internal static float BlurFearLevel(float blur) => Sanitize01(blur);

    // The captured level decays linearly at 0.055 per second; the lower of it
    // and the current level wins.
    internal static float RestoredFearLevel(float current, float captured, float elapsedSeconds)
    {
        // Example: captured 0.5 after 4 s decays to 0.28; with a current level of 0.3 the result
        // is 0.28. A NaN current returns the decayed value; a NaN capture gives 0 unless the
        // current level is lower.
        var elapsed = IsFinite(elapsedSeconds) ? Math.Max(0f, elapsedSeconds) : 0f;
        var decayed = IsFinite(captured)
            ? Math.Max(0f, captured - VanillaFearDecayPerSecond * elapsed)
            : 0f;
        return IsFinite(current) ? Math.Min(current, decayed) : decayed;
    }

    // The sustained term ramps to 0.4 over 0.25 s; an impact adds up to 0.2
    // following the shake envelope; both are scaled by blur.
    internal static float VignetteIntensity(float sustainedSeconds, float kickElapsed, bool kickActive, float blur)
    {
        // Example: blur 1, 0.125 s sustained and a kick at elapsed 0 give 0.4 × 0.5 + 0.2 = 0.4;
        // with finite inputs the result never exceeds 0.6.
        var strength = Sanitize01(blur);
        var sustained = Sanitize01(sustainedSeconds / VignetteRampSeconds);
        var kick = kickActive ? ShakeEnvelope(kickElapsed) * VignetteImpactBoost : 0f;
        return Sanitize01(strength * ((VignetteSustainIntensity * sustained) + kick));
    }

    // When muffled, cutoff moves only toward the target and is never reset
    // upward; not muffled leaves it alone.
    internal static float MuffleTargetCutoff(float muffle)
    {
        // Linear from 20000 Hz at muffle 0 to 800 Hz at muffle 1; e.g. 0.5 gives 10400 Hz.
        return MuffleOpenCutoffHz + ((MuffleClosedCutoffHz - MuffleOpenCutoffHz) * Sanitize01(muffle));
    }

    /// <summary>
    /// Zero or invalid muffle returns false with the cutoff passed through; a non-finite current
    /// cutoff counts as fully open (20000 Hz) before the minimum is taken.
    /// </summary>
    internal static bool TryMuffleCutoff(float currentCutoff, float muffle, out float cutoff)
    {
        var strength = Sanitize01(muffle);
        if (strength <= 0f)
        {
            cutoff = currentCutoff;
            return false;
        }

        var current = IsFinite(currentCutoff) ? currentCutoff : MuffleOpenCutoffHz;
        cutoff = Math.Min(current, MuffleTargetCutoff(strength));
        return true;
    }

    private static float SmoothStep(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // Cubic 3x² − 2x³ with zero slope at both ends; 0.5 maps to 0.5.
        return x * x * (3f - 2f * x);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static int BaseLayerStateCount => BaseLayerStates.Length;

    /// <summary>
    /// No bounds check; an index outside 0..13 throws IndexOutOfRangeException.
    /// </summary>
    public static string BaseLayerStateName(int index) => BaseLayerStates[index];

    public static string BaseLayerStatePath(int index) => "Base Layer." + BaseLayerStates[index];

    /// <summary>
    /// Relies on LegState's numeric values matching the order of BaseLayerStates.
    /// </summary>
    public static string LegStateName(LegState state) => BaseLayerStates[(int)state];

    // While walking: sprinting, then crouching, then sideways, else Walk;
    // standing: CrouchIdle when crouching, else Idle1.
    public static LegState SelectLegState(bool walking, bool sprinting, bool sideways, bool crouching)
    {
        if (walking)
        {
            if (sprinting)
            {
                return LegState.Sprint;
            }

            if (crouching)
            {
                return LegState.CrouchWalk;
            }

            return sideways ? LegState.WalkSideways : LegState.Walk;
        }

        return crouching ? LegState.CrouchIdle : LegState.Idle1;
    }

    // The puppet's speed over the vanilla speed for the same gait, clamped to
    // [0.7, 1.4] and negated when moving backwards or sideways to the left.
    public static float LegAnimationSpeed(float puppetWalkSpeed, float puppetSprintMultiplier, bool sprinting, bool backwards, bool sideways, bool towardsLeft)
    {
        // Example: walk 6.9 gives 6.9 / 4.6 = 1.5, clamped to 1.4; sprinting at walk 4.6 with
        // multiplier 2 gives 9.2 / 10.35 ≈ 0.89.
        var targetSpeed = puppetWalkSpeed * (sprinting ? puppetSprintMultiplier : 1f);
        var vanillaSpeed = VanillaWalkSpeed * (sprinting ? VanillaSprintMultiplier : 1f);
        var ratio = Math.Clamp(targetSpeed / vanillaSpeed, LegAnimationSpeedMin, LegAnimationSpeedMax);
        return backwards || (sideways && towardsLeft) ? -ratio : ratio;
    }

    public static string FormatStateLine(PossessedState state, double instant, string layer0, bool walking, bool sprinting)
    {
        // Invariant culture keeps a dot as the decimal separator in t= whatever the machine
        // locale; F2 rounds to hundredths.
        return string.Format(
            CultureInfo.InvariantCulture,
            "[Passenger] possession state {0} t={1:F2} layer0={2} walking={3} sprinting={4}",
            state,
            instant,
            layer0,
            walking,
            sprinting);
    }

    /// <summary>
    /// Null when every required clip is present, otherwise a comma-separated list of the missing
    /// names.
    /// </summary>
    public static string? MissingPossessedClips(Func<string, bool> isPresent)
    {
        return MissingClips(isPresent, false);
    }

    public static string? MissingFirstPersonClips(Func<string, bool> isPresent)
    {
        return MissingClips(isPresent, true);
    }

    /// <summary>
    /// Walks state values 0..6 in enum order; states with no first-person clip give null and are
    /// skipped, and the builder is created only once something is missing.
    /// </summary>
    private static string? MissingClips(Func<string, bool> isPresent, bool firstPerson)
    {
        StringBuilder? missing = null;
        for (var index = 0; index < PossessedStateCount; index++)
        {
            var clipName = firstPerson ? FirstPersonClipName((PossessedState)index) : PossessedClipName((PossessedState)index);
            if (clipName is null || isPresent(clipName))
            {
                continue;
            }

            missing ??= new StringBuilder();
            if (missing.Length > 0)
            {
                missing.Append(", ");
            }

            missing.Append(clipName);
        }

        return missing?.ToString();
    }

    // Falls back along the state chain until a present clip is found; a
    // fallback onto Hit or Contort holds that clip's last frame.
    public static bool TryResolveClipSlot(PossessedState state, Func<string, bool> isPresent, out string clipName, out bool holdLastFrame)
    {
        // Chain is Run → Walk → Idle → Contort → Hit → fail, and a swing first tries the other
        // swing, then Idle; every path ends at Hit, so the loop terminates.
        var candidate = state;
        var touchedSwing = false;
        holdLastFrame = false;
        while (true)
        {
            clipName = PossessedClipName(candidate);
            if (isPresent(clipName))
            {
                // Example: Idle missing but Contort present gives Contort with holdLastFrame true;
                // finding Contort directly for state Contort holds nothing.
                holdLastFrame = candidate != state && (candidate is PossessedState.Hit or PossessedState.Contort);
                return true;
            }

            switch (candidate)
            {
                case PossessedState.Hit:
                    // The out value is null on failure despite its non-nullable type, so callers
                    // must check the return value.
                    clipName = null!;
                    return false;
                case PossessedState.Contort:
                    candidate = PossessedState.Hit;
                    break;
                case PossessedState.Idle:
                    candidate = PossessedState.Contort;
                    break;
                case PossessedState.Walk:
                    candidate = PossessedState.Idle;
                    break;
                case PossessedState.Run:
                    candidate = PossessedState.Walk;
                    break;
                default:
                    // touchedSwing limits the swing hop to one: SwingLeft tries SwingRight, and if
                    // that is missing too, Idle.
                    candidate = touchedSwing ? PossessedState.Idle : candidate == PossessedState.SwingLeft ? PossessedState.SwingRight : PossessedState.SwingLeft;
                    touchedSwing = true;
                    break;
            }
        }
    }

    private static double BoneSnapTime(int index)
    {
        return index switch
        {
            0 => FirstBoneSnap,
            1 => SecondBoneSnap,
            2 => ThirdBoneSnap,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    public static float BoneSnapSeconds(int index) => (float)BoneSnapTime(index);

    /// <summary>
    /// Edge-triggered: true only for the call whose interval (previous, elapsed] contains the snap
    /// time; e.g. 2.55 then 2.62 fires snap 0 once, and a jump from 2.5 to 3.4 fires all three.
    /// </summary>
    public static bool BoneSnapDue(int index, double previousElapsed, double elapsed)
    {
        var snapTime = BoneSnapTime(index);
        return previousElapsed < snapTime && snapTime <= elapsed;
    }
}

/// <summary>
/// Chooses the mapping applied by ClipSeconds.
/// </summary>
public enum PossessedClipTiming
{
    Scene,
    HitWindow,
    ContortSnaps,
}

/// <summary>
/// Numeric order is load-bearing: values index the weight arrays, MissingClips casts 0..6, and
/// SampleWeights assigns leftover weight by index.
/// </summary>
public enum PossessedState { Hit, Contort, Idle, Walk, Run, SwingLeft, SwingRight }

/// <summary>
/// RequestSwing outcome: played at once, held in the two-slot queue, or discarded because the queue
/// is full.
/// </summary>
public enum SwingRequestResult { Started, Queued, Dropped }

/// <summary>
/// Advances the possession timeline on a non-decreasing clock with one cross-fade at a time,
/// blending from a snapshot of the previous weights into the current state. Swings last 0.6 s and
/// chain from a two-slot queue; transitions land on their scheduled instants even when one call
/// jumps past several.
/// </summary>
public sealed class PossessedStateMachine
{
    private const double ContortStart = PassengerPossessionScenePolicy.ContortStart;
    private const double PossessedStart = PassengerPossessionScenePolicy.PossessedStart;
    /// <summary>
    /// Fade durations repeat the public float constants as doubles for the double clock.
    /// </summary>
    private const double HitToContortFade = 0.1d;
    private const double ContortToIdleFade = 0.2d;
    private const double LocomotionFade = 0.2d;
    private const double SwingInFade = 0.1d;
    private const double SwingOutFade = 0.15d;
    private const double SwingSeconds = 0.6d;
    /// <summary>
    /// _weights is the live blend; _snapshot freezes the blend at the start of the current fade and
    /// is that fade's source.
    /// </summary>
    private readonly float[] _weights = new float[PassengerPossessionScenePolicy.PossessedStateCount];
    private readonly float[] _snapshot = new float[PassengerPossessionScenePolicy.PossessedStateCount];
    /// <summary>
    /// Ring buffer of swing sides (true = left), read from _queueHead with QueuedSwings entries.
    /// </summary>
    private readonly bool[] _swingQueue = new bool[PassengerPossessionScenePolicy.SwingQueueCapacity];
    /// <summary>
    /// Entry notifications raised inside RequestSwing, which has no callback; the next Tick
    /// delivers them first.
    /// </summary>
    private readonly Queue<(PossessedState State, double Instant)> _pendingEntries = new(8);
    private int _queueHead;
    private double _elapsed;
    /// <summary>
    /// _idleSeconds advances in real time, _locomotionSeconds at _locomotionRate; both start at the
    /// Begin time and are not reset on state entry.
    /// </summary>
    private double _idleSeconds;
    private double _locomotionSeconds;
    private double _fadeStart;
    private double _fadeSeconds;
    private double _swingStart;
    /// <summary>
    /// NaN means that side has not swung since Begin, and StateSeconds then reports 0.
    /// </summary>
    private double _leftStart = double.NaN;
    private double _rightStart = double.NaN;
    private float _locomotionRate = 1f;
    private PossessedState _locomotion;

    public PossessedStateMachine()
    {
        // Starts at time zero, so Current is Hit with full weight.
        Begin(0d, false, false);
    }

    public PossessedState Current { get; private set; }

    public int QueuedSwings { get; private set; }

    public bool SwingActive => Current is PossessedState.SwingLeft or PossessedState.SwingRight;

    public void Begin(double elapsed, bool walking, bool sprinting)
    {
        // Negative elapsed becomes 0; past 4.0 s the machine starts directly in the locomotion
        // state with no fade.
        _elapsed = elapsed > 0d ? elapsed : 0d;
        _idleSeconds = _elapsed;
        _locomotionSeconds = _elapsed;
        _locomotionRate = 1f;
        _locomotion = PassengerPossessionScenePolicy.LocomotionState(walking, sprinting);
        Current = PassengerPossessionScenePolicy.TimelineState(_elapsed);
        if (Current == PossessedState.Idle)
        {
            Current = _locomotion;
        }

        // Begin discards queued swings and undelivered entry notifications.
        _queueHead = 0;
        QueuedSwings = 0;
        _pendingEntries.Clear();
        _leftStart = double.NaN;
        _rightStart = double.NaN;
        _swingStart = 0d;
        _fadeStart = _elapsed;
        _fadeSeconds = 0d;
        Array.Clear(_weights, 0, _weights.Length);
        Array.Clear(_snapshot, 0, _snapshot.Length);
        _weights[(int)Current] = 1f;
        _snapshot[(int)Current] = 1f;
    }

    public SwingRequestResult RequestSwing(bool left, double elapsed)
    {
        // The clock never moves backwards: an older request time is raised to the current elapsed.
        var request = elapsed > _elapsed ? elapsed : _elapsed;
        // Transitions crossed while catching up are deferred to the next Tick.
        Advance(request, _locomotion, _locomotionRate, null, true);
        // Starts only after 4.0 s with no swing running and nothing queued, so queued swings keep
        // their order; a request before 4.0 s is queued and plays at the 4.0 s transition.
        if (PassengerPossessionScenePolicy.PuppetUnlocked(_elapsed) && !SwingActive && QueuedSwings == 0)
        {
            EnterSwing(left, _elapsed, null, true);
            return SwingRequestResult.Started;
        }

        // With capacity 2, a third request while two wait is dropped.
        if (QueuedSwings == _swingQueue.Length)
        {
            return SwingRequestResult.Dropped;
        }

        _swingQueue[(_queueHead + QueuedSwings) % _swingQueue.Length] = left;
        QueuedSwings++;
        return SwingRequestResult.Queued;
    }

    public void Tick(double elapsed, bool walking, bool sprinting, float locomotionRate, Action<PossessedState, double>? onEnter = null)
    {
        // Deferred entries are reported before any new ones, even when the elapsed time below is
        // rejected.
        while (_pendingEntries.Count > 0)
        {
            var entry = _pendingEntries.Dequeue();
            onEnter?.Invoke(entry.State, entry.Instant);
        }

        // Rejects a backwards or NaN elapsed; the negated form makes NaN fail.
        if (!(elapsed >= _elapsed))
        {
            return;
        }

        Advance(elapsed, PassengerPossessionScenePolicy.LocomotionState(walking, sprinting), locomotionRate, onEnter, false);
    }

    public float Weight(PossessedState state) => _weights[(int)state];

    /// <summary>
    /// Example: at elapsed 3.0, Contort reports 0.7 and Hit 3.0; Walk and Run share one rate-scaled
    /// timer.
    /// </summary>
    public double StateSeconds(PossessedState state)
    {
        return state switch
        {
            PossessedState.Hit => _elapsed,
            PossessedState.Contort => Math.Max(0d, _elapsed - ContortStart),
            PossessedState.Idle => _idleSeconds,
            PossessedState.Walk or PossessedState.Run => _locomotionSeconds,
            PossessedState.SwingLeft => double.IsNaN(_leftStart) ? 0d : Math.Max(0d, _elapsed - _leftStart),
            PossessedState.SwingRight => double.IsNaN(_rightStart) ? 0d : Math.Max(0d, _elapsed - _rightStart),
            _ => throw new ArgumentOutOfRangeException(nameof(state)),
        };
    }

    /// <summary>
    /// Order matters: Hit→Contort at 2.3, Contort→locomotion at 4.0 plus any queued swing at that
    /// instant, then every swing ending before the target, and finally the clock reaches the
    /// target. Example: a step from 2.0 to 4.5 with a left swing queued enters Contort at 2.3,
    /// locomotion then SwingLeft at 4.0, and leaves the swing running until 4.6.
    /// </summary>
    private void Advance(double elapsed, PossessedState locomotion, float locomotionRate, Action<PossessedState, double>? onEnter, bool deferEntries)
    {
        _locomotion = locomotion;
        _locomotionRate = locomotionRate;
        if (Current == PossessedState.Hit && elapsed >= ContortStart)
        {
            AdvanceClock(ContortStart);
            Enter(PossessedState.Contort, ContortStart, HitToContortFade, onEnter, deferEntries);
        }

        if (Current == PossessedState.Contort && elapsed >= PossessedStart)
        {
            AdvanceClock(PossessedStart);
            Enter(_locomotion, PossessedStart, ContortToIdleFade, onEnter, deferEntries);
            if (QueuedSwings > 0)
            {
                EnterSwing(DequeueSwing(), PossessedStart, onEnter, deferEntries);
            }
        }

        // Loops so a large step completes several chained swings, each ending 0.6 s after its own
        // start.
        while (SwingActive && elapsed >= _swingStart + SwingSeconds)
        {
            var returnInstant = _swingStart + SwingSeconds;
            AdvanceClock(returnInstant);
            if (QueuedSwings > 0)
            {
                EnterSwing(DequeueSwing(), returnInstant, onEnter, deferEntries);
            }
            else
            {
                Enter(_locomotion, returnInstant, SwingOutFade, onEnter, deferEntries);
            }
        }

        AdvanceClock(elapsed);
        // Switches to a changed locomotion state at the target time with a 0.2 s fade, but never
        // interrupts a swing.
        if (!SwingActive && PassengerPossessionScenePolicy.PuppetUnlocked(elapsed) && Current != _locomotion)
        {
            Enter(_locomotion, elapsed, LocomotionFade, onEnter, deferEntries);
        }

        SampleWeights(elapsed);
    }

    private void AdvanceClock(double elapsed)
    {
        // The rate set at the start of Advance applies to the whole step; e.g. rate 1.5 over 0.2 s
        // adds 0.2 to the idle timer and 0.3 to the locomotion timer.
        var delta = elapsed - _elapsed;
        _idleSeconds += delta;
        _locomotionSeconds += delta * _locomotionRate;
        _elapsed = elapsed;
    }

    /// <summary>
    /// Callers check QueuedSwings &gt; 0 first; the head advances modulo 2.
    /// </summary>
    private bool DequeueSwing()
    {
        var left = _swingQueue[_queueHead];
        _queueHead = (_queueHead + 1) % _swingQueue.Length;
        QueuedSwings--;
        return left;
    }

    private void EnterSwing(bool left, double instant, Action<PossessedState, double>? onEnter, bool deferEntries)
    {
        // Only the entered side's start moves, so the other side's StateSeconds keeps counting
        // from its last swing.
        _swingStart = instant;
        if (left)
        {
            _leftStart = instant;
        }
        else
        {
            _rightStart = instant;
        }

        Enter(left ? PossessedState.SwingLeft : PossessedState.SwingRight, instant, SwingInFade, onEnter, deferEntries);
    }

    private void Enter(PossessedState state, double instant, double fadeSeconds, Action<PossessedState, double>? onEnter, bool deferEntries)
    {
        // Sampling at the transition instant before copying makes the new fade start from the
        // blend actually shown, so an interrupted fade does not jump.
        SampleWeights(instant);
        Array.Copy(_weights, _snapshot, _weights.Length);
        Current = state;
        _fadeStart = instant;
        _fadeSeconds = fadeSeconds;
        if (deferEntries)
        {
            _pendingEntries.Enqueue((state, instant));
            return;
        }

        onEnter?.Invoke(state, instant);
    }

    private void SampleWeights(double elapsed)
    {
        // A zero-length fade means alpha 1; otherwise fade progress clamped to [0, 1].
        var alpha = _fadeSeconds == 0d ? 1d : Math.Clamp((elapsed - _fadeStart) / _fadeSeconds, 0d, 1d);
        var active = (int)Current;
        // Mid-fade, the remainder slot moves to the highest state still holding snapshot weight,
        // so fading from a higher-numbered state (e.g. a swing back to Walk) keeps that state's
        // share instead of zeroing it.
        if (alpha < 1d)
        {
            for (var index = active + 1; index < _snapshot.Length; index++)
            {
                if (_snapshot[index] > 0f)
                {
                    active = index;
                }
            }
        }

        // Weights below the remainder slot are capped so their running sum never exceeds 1, and
        // the slot takes 1 − sum, keeping the total 1. Example: Walk fading into SwingLeft at
        // alpha 0.25 gives Walk 0.75 and SwingLeft 0.25.
        var sum = 0f;
        for (var index = 0; index < active; index++)
        {
            var raw = (float)((_snapshot[index] * (1d - alpha)) + (index == (int)Current ? alpha : 0d));
            _weights[index] = Math.Min(raw, 1f - sum);
            sum += _weights[index];
        }

        _weights[active] = 1f - sum;
        for (var index = active + 1; index < _weights.Length; index++)
        {
            _weights[index] = 0f;
        }
    }
}

/// <summary>
/// One session of possession camera effects: Begin fixes strengths, TryBeginKick starts the kick
/// from an impact record, Sample evaluates every effect at a given time, and Release ends the
/// session.
/// </summary>
internal sealed class PassengerOwnerSceneState
{
    private float _beginTime;
    private float _kickStart;
    private float _shake;
    private float _blur;
    private float _muffle;
    private float _forward;
    private float _right;

    internal bool Active { get; private set; }

    internal bool KickStarted { get; private set; }

    internal int SeenImpactSequence { get; private set; }

    internal void Begin(float now, float shake, float blur, float muffle)
    {
        // A second Begin while active is ignored, keeping the first start time and strengths.
        if (Active)
        {
            return;
        }

        Active = true;
        _shake = PassengerPossessionScenePolicy.Sanitize01(shake);
        _blur = PassengerPossessionScenePolicy.Sanitize01(blur);
        _muffle = PassengerPossessionScenePolicy.Sanitize01(muffle);
        _beginTime = now;
    }

    internal bool TryBeginKick(int recordSequence, float recordLocalTime, float now, float forward, float right)
    {
        // Inactive sessions and non-positive or already-seen sequences return false without
        // changing state.
        if (!Active || recordSequence <= 0 || recordSequence == SeenImpactSequence)
        {
            return false;
        }

        var consume = PassengerPossessionScenePolicy.ShouldConsumeImpact(
            recordSequence, SeenImpactSequence, ageSeconds: now - recordLocalTime, maxAgeSeconds: PassengerPossessionScenePolicy.OwnerKickMaxAgeSeconds);
        // Marked seen even when too old, so a stale record is never retried; SeenImpactSequence
        // also survives Release.
        SeenImpactSequence = recordSequence;
        if (!consume)
        {
            return false;
        }

        // Timed from the record's local time, not now, so a record consumed late starts partway
        // through its envelope.
        _kickStart = recordLocalTime;
        _forward = forward;
        _right = right;
        KickStarted = true;
        return true;
    }

    internal PassengerOwnerSceneSample Sample(float now)
    {
        var output = default(PassengerOwnerSceneSample);
        if (!Active)
        {
            return output;
        }

        // Without a kick, _kickStart is 0 and this value is ignored by the camera and vignette.
        var elapsed = now - _kickStart;
        if (KickStarted)
        {
            PassengerPossessionScenePolicy.SampleCamera(
                elapsed, _shake, _forward, _right, out output.Pitch, out output.Yaw, out output.Roll, PassengerPossessionScenePolicy.PossessionKickPeakDegrees);
            // True while 0 ≤ elapsed ≤ 2.5 s, even after the envelopes have fallen to zero.
            output.CameraActive = elapsed >= 0f && elapsed <= PassengerPossessionScenePolicy.CameraSeconds;
        }

        output.FearLevel = PassengerPossessionScenePolicy.BlurFearLevel(_blur);
        output.Vignette = PassengerPossessionScenePolicy.VignetteIntensity(
            now - _beginTime, elapsed, KickStarted, _blur);
        output.Muffle = PassengerPossessionScenePolicy.Sanitize01(_muffle);
        return output;
    }

    internal void Release()
    {
        Active = false;
        KickStarted = false;
        _beginTime = 0f;
        _kickStart = 0f;
        _shake = 0f;
        _blur = 0f;
        _muffle = 0f;
        _forward = 0f;
        _right = 0f;
    }
}
