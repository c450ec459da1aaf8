using System;

namespace SelroDor;

/// <summary>
/// One tick's sampled rider input. Strafe and Forward are the two horizontal
/// axes in -1..1, already sampled on the owner: strafe positive is input right,
/// forward positive is input forward.
/// </summary>
internal readonly struct RiderInput
{
    internal readonly float Strafe;
    internal readonly float Forward;
    internal readonly bool Sprint;
    internal readonly bool JumpHeld;

    internal RiderInput(float strafe, float forward, bool sprint, bool jumpHeld = false)
    {
        Strafe = strafe;
        Forward = forward;
        Sprint = sprint;
        JumpHeld = jumpHeld;
    }
}

/// <summary>
/// Tuning for the riding locomotion. A struct with fields, so a test builds
/// one with a C# initializer and no config system.
/// </summary>
internal struct RideSettings
{
    /// <summary>
    /// Trot speed in m/s.
    /// </summary>
    internal float TrotSpeed;

    /// <summary>
    /// Gallop speed in m/s.
    /// </summary>
    internal float GallopSpeed;

    /// <summary>
    /// Backward speed in m/s at full backward input, slow so riding backward
    /// reads as careful rather than fast.
    /// </summary>
    internal float ReverseSpeed;

    /// <summary>
    /// Acceleration when building speed, in m/s².
    /// </summary>
    internal float Accel;

    /// <summary>
    /// Deceleration when slowing or stopping, in m/s².
    /// </summary>
    internal float Decel;

    /// <summary>
    /// Turn rate at trot, in degrees per second per unit of lateral input.
    /// </summary>
    internal float TurnRateSlow;

    /// <summary>
    /// Turn rate at gallop, in degrees per second per unit of lateral input.
    /// Lower than TurnRateSlow.
    /// </summary>
    internal float TurnRateFast;

    /// <summary>
    /// Seconds of continuous gallop the stamina holds before depleting.
    /// </summary>
    internal float GallopSeconds;

    /// <summary>
    /// The fraction of stamina recovered per second while not galloping.
    /// </summary>
    internal float StaminaRegenRate;

    /// <summary>
    /// A scale on quirk frequency: 0 disables context quirks; it also scales
    /// a context quirk's length (clamped to 0.5-1.5) and divides its
    /// cooldown.
    /// </summary>
    internal float QuirkFrequency;

    /// <summary>
    /// A drift quirk's sideways drift, in degrees per second of yaw.
    /// </summary>
    internal float DriftYawRate;

    /// <summary>
    /// The hesitate speed scale: the forward target speed under a hesitate
    /// is multiplied by this factor.
    /// </summary>
    internal float HesitateSpeedScale;

    /// <summary>
    /// The defaults: trot 6.5, gallop 11.5, reverse 2.2; turn 95/65 at
    /// trot/gallop; drift 18 deg/s; hesitate at 0.3 of the target speed.
    /// </summary>
    internal static readonly RideSettings Default = new RideSettings
    {
        TrotSpeed = 6.5f,
        GallopSpeed = 11.5f,
        ReverseSpeed = 2.2f,
        Accel = 9f,
        Decel = 12f,
        TurnRateSlow = 95f,
        TurnRateFast = 65f,
        GallopSeconds = 8f,
        StaminaRegenRate = 0.25f,
        QuirkFrequency = 1f,
        DriftYawRate = 18f,
        HesitateSpeedScale = 0.3f,
    };
}

/// <summary>
/// One tick's locomotion result: how far to move along the yaw, which way
/// to end facing, which quirk is in force afterward, and whether the bird
/// gallops.
/// </summary>
internal readonly struct RideStepResult
{
    /// <summary>
    /// Metres moved along the current yaw this tick. The value is negative when reversing.
    /// </summary>
    internal readonly float ForwardDisplacement;
    internal readonly float NewYawDegrees;
    internal readonly BirdQuirk ActiveQuirk;
    /// <summary>
    /// True when the gallop request passed the stamina gate, whether or not the speed has reached
    /// gallop speed yet.
    /// </summary>
    internal readonly bool IsGalloping;

    internal RideStepResult(float forwardDisplacement, float newYawDegrees, BirdQuirk activeQuirk,
        bool isGalloping)
    {
        ForwardDisplacement = forwardDisplacement;
        NewYawDegrees = newYawDegrees;
        ActiveQuirk = activeQuirk;
        IsGalloping = isGalloping;
    }
}

/// <summary>
/// Locomotion shared by both the server and the owner's prediction, so the
/// two simulations cannot drift; <see cref="RideSimState"/> carries every
/// piece of evolving state and the static driver uses nothing stateful
/// outside it.
/// </summary>
internal static class CrestfowlRideLogic
{
    /// <summary>
    /// Forward input past this counts as a gallop request.
    /// </summary>
    internal const float GallopForwardThreshold = 0.2f;

    /// <summary>
    /// Stamina must recover past this fraction of full to clear the
    /// exhausted flag — the hysteresis that stops oscillation right at the
    /// depletion boundary.
    /// </summary>
    internal const float ExhaustedRecoverFraction = 0.25f;

    /// <summary>
    /// A lateral input beyond this magnitude against the active quirk's
    /// drift side counts as held counter-steer.
    /// </summary>
    internal const float CounterSteerThreshold = 0.35f;

    /// <summary>
    /// How long counter-steer may be held before the drift is broken.
    /// </summary>
    internal const float CounterSteerSeconds = 0.45f;

    /// <summary>
    /// Hesitate ends faster under sprint.
    /// </summary>
    internal const float HesitateSprintFactor = 1.5f;

    /// <summary>
    /// Length of a forced hesitate, in seconds.
    /// </summary>
    internal const float ForcedHesitateSeconds = 1f;

    /// <summary>
    /// The hesitate length for a startled mount, in seconds.
    /// </summary>
    internal const float StartledMountHesitateSeconds = 0.75f;

    /// <summary>
    /// The base of the context quirk cooldown, in seconds, at
    /// QuirkFrequency 1.
    /// </summary>
    internal const float BaseContextQuirkCooldownSeconds = 6f;

    /// <summary>
    /// The default length of a drift quirk, in seconds.
    /// </summary>
    internal const float DriftDefaultSeconds = 1.2f;

    /// <summary>
    /// Used whenever a hash comes out zero, so a recorded seed is never zero.
    /// </summary>
    private const uint ZeroSeedReplacement = 0x9E3779B9u;
    /// <summary>
    /// Wire fixed point is hundredths of an axis unit, so -1..1 travels as -100..100.
    /// </summary>
    private const float InputScale = 100f;
    private const byte SprintFlag = 1;
    private const byte JumpHeldFlag = 2;
    /// <summary>
    /// The shortest vector treated as a usable outward direction. It also floors GallopSeconds in
    /// the stamina drain.
    /// </summary>
    private const float MinOutwardLength = 0.01f;

    /// <summary>
    /// Folds the seed's three inputs together with FNV-1a.
    /// </summary>
    internal static uint CombineSeed(int mapSeed, ulong networkObjectId, ushort mountSerial)
    {
        // The FNV-1a offset basis and prime. The 64-bit id is folded as its low and then its high
        // 32 bits, so ids that differ only in the high half still give different seeds.
        uint hash = 2166136261u;
        hash = (hash ^ (uint)mapSeed) * 16777619u;
        hash = (hash ^ (uint)networkObjectId) * 16777619u;
        hash = (hash ^ (uint)(networkObjectId >> 32)) * 16777619u;
        hash = (hash ^ mountSerial) * 16777619u;
        return hash == 0u ? ZeroSeedReplacement : hash;
    }

    /// <summary>
    /// The initial sim state: speed 0, stamina full, the mixed seed recorded
    /// in RngState (CombineSeed's only job is the inputs; this avalanches the
    /// result so its zero remap cannot freeze the stream).
    /// </summary>
    internal static RideSimState CreateInitial(float startYawDegrees, uint seed, in RideSettings settings)
    {
        // The start yaw is wrapped, so -90 becomes 270. The cooldown starts at 0, so the first
        // context quirk may fire at once.
        return new RideSimState
        {
            Speed = 0f,
            YawDegrees = Wrap360(startYawDegrees),
            Stamina = 1f,
            Exhausted = false,
            RngState = MixSeed(seed),
            ContextQuirkCooldown = 0f,
            ActiveQuirk = BirdQuirk.None,
            QuirkRemaining = 0f,
            CounterSteerHeld = 0f,
        };
    }

    /// <summary>
    /// One fixed-dt tick: quirk upkeep, then stamina, then the signed speed
    /// target — forward positive trots or gallops, scaled down under a
    /// hesitate; negative forward uses the reverse speed — and turning that
    /// eases from the trot rate to the gallop rate with speed, plus any
    /// drift quirk's yaw.
    /// </summary>
    internal static RideStepResult Step(ref RideSimState state, in RiderInput input, in RideSettings settings,
        float dt, bool edgeBlockedLeft, bool edgeBlockedRight)
    {
        // Zero, negative and NaN steps move nothing and leave the state untouched.
        if (!(dt > 0f))
            return new RideStepResult(0f, state.YawDegrees, state.ActiveQuirk, false);

        // Clamping keeps over-range input from exceeding the configured speeds and turn rates.
        float forward = Clamp(input.Forward, -1f, 1f);
        float lateral = Clamp(input.Strafe, -1f, 1f);

        // Quirk upkeep runs before the speed target, so a hesitate that ends this tick no longer
        // slows it, while one still running does.
        TickActiveQuirk(ref state, lateral, input.Sprint, dt, edgeBlockedLeft, edgeBlockedRight);

        // Exhaustion blocks the gallop, so the bird trots and stamina regenerates even with sprint
        // held.
        bool gallopWanted = input.Sprint && forward > GallopForwardThreshold && !state.Exhausted;
        if (gallopWanted)
        {
            // With GallopSeconds 8, each second of gallop drains 1/8, so a full bar lasts 8 s.
            state.Stamina -= dt / Math.Max(settings.GallopSeconds, 0.01f);
            if (state.Stamina <= 0f)
            {
                state.Stamina = 0f;
                // Exhausted is set only here, at empty, and cleared only at 0.25 stamina. At the
                // default regen of 0.25 per second that takes 1 s of not galloping.
                state.Exhausted = true;
            }
        }
        else
        {
            // Regeneration stops at full stamina.
            state.Stamina = Math.Min(1f, state.Stamina + settings.StaminaRegenRate * dt);
            if (state.Exhausted && state.Stamina >= ExhaustedRecoverFraction)
                state.Exhausted = false;
        }

        // Negative forward targets the reverse speed.
        float target = forward > 0f
            ? (gallopWanted ? settings.GallopSpeed : settings.TrotSpeed) * forward
            : settings.ReverseSpeed * forward;

        // Only a forward target is scaled, and reversing under a hesitate keeps full reverse
        // speed. For example a full-forward trot of 6.5 m/s becomes 1.95 m/s.
        if (state.ActiveQuirk == BirdQuirk.Hesitate && target > 0f)
            target *= settings.HesitateSpeedScale;

        // Accel applies only when moving further the same way or starting from rest. Easing off or
        // reversing direction uses Decel until the speed crosses zero.
        bool building = Math.Abs(target) > Math.Abs(state.Speed)
            && (state.Speed == 0f || Math.Sign(target) == Math.Sign(state.Speed));
        state.Speed = MoveTowards(state.Speed, target, (building ? settings.Accel : settings.Decel) * dt);

        // Turning eases with speed. For example 9 m/s under the defaults gives (9 - 6.5) / 5 =
        // 0.5, so the turn rate is 95 - 30 × 0.5 = 80 deg/s. The 0.01 floor guards gallop speed
        // equal to trot speed.
        float gallopFraction = Clamp(
            (Math.Abs(state.Speed) - settings.TrotSpeed) / Math.Max(settings.GallopSpeed - settings.TrotSpeed, 0.01f),
            0f, 1f);
        float turnRate = settings.TurnRateSlow
            + ((settings.TurnRateFast - settings.TurnRateSlow) * gallopFraction);

        // Drift yaw is added whatever the input. For example a right drift at 18 deg/s with dt
        // 0.02 adds 0.36 degrees per tick. Positive (right) strafe raises the yaw.
        state.YawDegrees = Wrap360(state.YawDegrees
            + ((lateral * turnRate) + (DriftSign(state.ActiveQuirk) * settings.DriftYawRate)) * dt);

        // Displacement uses the speed after this tick's change.
        return new RideStepResult(state.Speed * dt, state.YawDegrees, state.ActiveQuirk, gallopWanted);
    }

    /// <summary>
    /// Tries to take a context quirk, subject to the frequency cooldown
    /// clock unless <paramref name="ignoreCooldown"/> is set.
    /// </summary>
    internal static bool TriggerContextQuirk(ref RideSimState state, BirdQuirk desired, float durationSeconds,
        in RideSettings settings, bool edgeBlockedLeft, bool edgeBlockedRight, bool ignoreCooldown = false)
    {
        // The !(x > 0f) form refuses NaN frequency or duration as well.
        if (desired == BirdQuirk.None || !(settings.QuirkFrequency > 0f) || !(durationSeconds > 0f))
            return false;

        // Without ignoreCooldown a running quirk is never replaced. With it, the new quirk
        // overwrites whatever is running and restarts the cooldown.
        if (!ignoreCooldown && (state.ActiveQuirk != BirdQuirk.None || state.ContextQuirkCooldown > 0f))
            return false;

        BirdQuirk chosen = ResolveSafeQuirk(desired, edgeBlockedLeft, edgeBlockedRight);
        // For example frequency 2 scales the length by 1.5 and sets a 6 / 2 = 3 s cooldown.
        // Frequency 0.25 scales the length by 0.5 and sets a 24 s cooldown.
        float scale = Clamp(settings.QuirkFrequency, 0.5f, 1.5f);
        state.ActiveQuirk = chosen;
        state.QuirkRemaining = durationSeconds * scale;
        state.CounterSteerHeld = 0f;
        // The frequency is positive here, so the division is finite.
        state.ContextQuirkCooldown = BaseContextQuirkCooldownSeconds / settings.QuirkFrequency;
        return true;
    }

    /// <summary>
    /// Forces a one-second hesitate outside the frequency cooldown clock,
    /// unless quirks are switched off.
    /// </summary>
    internal static bool ForceHesitate(ref RideSimState state, in RideSettings settings)
    {
        if (!(settings.QuirkFrequency > 0f))
            return false;

        // This overwrites any running quirk, drifts included, and leaves the context cooldown as
        // it was.
        state.ActiveQuirk = BirdQuirk.Hesitate;
        state.QuirkRemaining = 1f;
        state.CounterSteerHeld = 0f;
        return true;
    }

    /// <summary>
    /// Forces a one-second hesitate outside the frequency cooldown clock,
    /// with no settings — for callers that already applied their own
    /// frequency scaling.
    /// </summary>
    internal static void ForceHesitate(ref RideSimState state)
    {
        // This overload has no frequency check, so it fires even with quirks switched off.
        state.ActiveQuirk = BirdQuirk.Hesitate;
        state.QuirkRemaining = 1f;
        state.CounterSteerHeld = 0f;
    }

    /// <summary>
    /// Reroutes a drift onto the open side, or to hesitate when both sides
    /// block — the edge redirect.
    /// </summary>
    internal static BirdQuirk ResolveSafeQuirk(BirdQuirk desired, bool edgeBlockedLeft, bool edgeBlockedRight)
    {
        // A drift blocked on both sides becomes a hesitate. Non-drift quirks pass through
        // unchanged.
        if (desired == BirdQuirk.DriftLeft)
        {
            if (!edgeBlockedLeft)
                return BirdQuirk.DriftLeft;
            return edgeBlockedRight ? BirdQuirk.Hesitate : BirdQuirk.DriftRight;
        }
        if (desired == BirdQuirk.DriftRight)
        {
            if (!edgeBlockedRight)
                return BirdQuirk.DriftRight;
            return edgeBlockedLeft ? BirdQuirk.Hesitate : BirdQuirk.DriftLeft;
        }
        return desired;
    }

    /// <summary>
    /// Quantizes the sampled axes to the wire's fixed point: strafe
    /// round(input x 100); forward round(input x 100); flags bit0 sprint,
    /// bit1 jump-held.
    /// </summary>
    internal static void QuantizeInput(float strafe, float forward, bool sprint,
        out sbyte qStrafe, out sbyte qForward, out byte flags, bool jumpHeld = false)
    {
        // For example 0.456 becomes 45.6, which rounds to 46. The clamped range -100..100 always
        // fits an sbyte.
        qStrafe = (sbyte)Math.Round(Clamp(strafe, -1f, 1f) * InputScale);
        qForward = (sbyte)Math.Round(Clamp(forward, -1f, 1f) * InputScale);
        byte f = 0;
        if (sprint)
            f |= SprintFlag;
        if (jumpHeld)
            f |= JumpHeldFlag;
        flags = f;
    }

    /// <summary>
    /// The server half's dequantize: axes /100, flag bits unpacked.
    /// </summary>
    internal static RiderInput DequantizeInput(sbyte qStrafe, sbyte qForward, byte flags)
    {
        // Wire values up to ±127 decode past 1 and are clamped back. Flag bits other than the two
        // defined ones are ignored.
        return new RiderInput(Clamp(qStrafe / InputScale, -1f, 1f), Clamp(qForward / InputScale, -1f, 1f),
            (flags & SprintFlag) != 0, (flags & JumpHeldFlag) != 0);
    }

    /// <summary>
    /// +1 drift right, -1 drift left, 0 otherwise — the sign the yaw drift
    /// and the counter-steer check both read.
    /// </summary>
    internal static int DriftSign(BirdQuirk quirk)
    {
        // Hesitate and None return 0, so they add no yaw and never build counter-steer.
        if (quirk == BirdQuirk.DriftLeft)
            return -1;
        return quirk == BirdQuirk.DriftRight ? 1 : 0;
    }

    /// <summary>
    /// The rider's lean amount, 0..1: 0 at or below
    /// <paramref name="uprightSpeed"/>, 1 at or above
    /// <paramref name="fullLeanSpeed"/>, smoothstepped in between.
    /// </summary>
    internal static float RiderLean(float speed, float uprightSpeed, float fullLeanSpeed)
    {
        // With upright 6.5 and full 11.5, a speed of 9 gives t = 0.5 and a lean of 0.5. A speed of
        // 7.5 gives t = 0.2 and a lean of 0.104.
        float t = Clamp((Math.Abs(speed) - uprightSpeed) / Math.Max(fullLeanSpeed - uprightSpeed, 0.01f), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The law-of-cosines elbow bend in degrees for a two-link chain: 0
    /// straight, 180 folded. <paramref name="reach"/> is the target distance
    /// from shoulder to wrist, clamped between the folded reach and the full
    /// reach scaled by <paramref name="maxExtension"/>.
    /// </summary>
    internal static float ElbowBend(float upper, float lower, float reach, float maxExtension)
    {
        // A zero or negative link length gives a straight arm.
        float denominator = 2f * upper * lower;
        if (denominator <= 0f)
            return 0f;

        float minReach = Math.Abs(upper - lower);
        // The upper bound never drops below the folded reach, so the clamp range stays ordered.
        float maxReach = Math.Max((upper + lower) * Clamp(maxExtension, 0f, 1f), minReach);
        float clamped = Clamp(reach, minReach, maxReach);
        // The law of cosines gives the interior angle, and the bend is 180 minus it. For example
        // with both links 1 and reach 1, cos is 0.5, the interior angle is 60 and the bend is 120.
        float cosInterior = Clamp((upper * upper + lower * lower - (clamped * clamped)) / denominator, -1f, 1f);
        return 180f - (float)(Math.Acos(cosInterior) * (180.0 / Math.PI));
    }

    /// <summary>
    /// Clips a planned step so it does not enter a circle: when the step
    /// heading inward would cross the circle, the inward component is
    /// removed and the tangential part kept. Returns whether the step was
    /// clipped.
    /// </summary>
    internal static bool KeepOutOfCircle(float fromX, float fromZ, ref float stepX, ref float stepZ,
        float centreX, float centreZ, float radius)
    {
        float outX = fromX - centreX;
        float outZ = fromZ - centreZ;
        // A step not heading toward the centre is never clipped, even when it starts inside the
        // circle.
        float approach = (stepX * outX) + (stepZ * outZ);
        if (approach >= 0f)
            return false;

        // t is the closest approach along the step, capped at the step's end. The divisor is
        // nonzero because a negative approach needs a nonzero step.
        float t = Math.Min(1f, -approach / ((stepX * stepX) + (stepZ * stepZ)));
        // If the closest point stays at or beyond the radius, the step misses the circle.
        if (Length(outX + (stepX * t), outZ + (stepZ * t)) >= radius)
            return false;

        // The normal runs from the centre through the start point, not through the contact point.
        return RemoveInward(ref stepX, ref stepZ, outX, outZ);
    }

    /// <summary>
    /// Clips a planned step so it does not enter an axis-aligned box: when
    /// the step passes through the box, the component toward the nearest
    /// point of the box (or away from its centre when starting inside) is
    /// removed and the rest kept. Returns whether the step was clipped.
    /// </summary>
    internal static bool KeepOutOfBox(float fromX, float fromZ, ref float stepX, ref float stepZ,
        float minX, float minZ, float maxX, float maxZ)
    {
        if (!StepCrossesBox(fromX, fromZ, stepX, stepZ, minX, minZ, maxX, maxZ))
            return false;

        // The outward vector is from the nearest box point. A start inside the box gives zero,
        // which triggers the centre fallback.
        float outX = fromX - Clamp(fromX, minX, maxX);
        float outZ = fromZ - Clamp(fromZ, minZ, maxZ);
        if (Length(outX, outZ) < MinOutwardLength)
        {
            // If the start also sits on the centre, RemoveInward zeroes the whole step.
            outX = fromX - ((minX + maxX) * 0.5f);
            outZ = fromZ - ((minZ + maxZ) * 0.5f);
        }

        return RemoveInward(ref stepX, ref stepZ, outX, outZ);
    }

    /// <summary>
    /// Whether the segment from fromX/fromZ along stepX/stepZ touches the
    /// rectangle: the overlap of the four slab crossing intervals.
    /// </summary>
    private static bool StepCrossesBox(float fromX, float fromZ, float stepX, float stepZ,
        float minX, float minZ, float maxX, float maxZ)
    {
        float enter = 0f;
        float leave = 1f;
        // This is a slab test over t in 0..1. The comparisons are inclusive, so a step that only
        // touches an edge counts as crossing.
        return ClipToSide(-stepX, fromX - minX, ref enter, ref leave)
            && ClipToSide(stepX, maxX - fromX, ref enter, ref leave)
            && ClipToSide(-stepZ, fromZ - minZ, ref enter, ref leave)
            && ClipToSide(stepZ, maxZ - fromZ, ref enter, ref leave);
    }

    /// <summary>
    /// Narrows the crossing interval by one side's inequality; false once
    /// the interval is empty.
    /// </summary>
    private static bool ClipToSide(float toward, float room, ref float enter, ref float leave)
    {
        // A step parallel to a side stays within that side only if it starts within it.
        if (toward == 0f)
            return room >= 0f;

        float t = room / toward;
        // A negative toward means the step enters this side's half-plane, which raises enter. A
        // positive one leaves it, which lowers leave.
        if (toward < 0f)
        {
            if (t > leave)
                return false;
            if (t > enter)
                enter = t;
        }
        else
        {
            if (t < enter)
                return false;
            if (t < leave)
                leave = t;
        }
        return true;
    }

    /// <summary>
    /// Slides a step along the boundary through outX/outZ: the inward
    /// normal component is removed, the tangential part kept. With no clean
    /// outward side the step is zeroed. False when nothing changed.
    /// </summary>
    private static bool RemoveInward(ref float stepX, ref float stepZ, float outX, float outZ)
    {
        float outLength = Length(outX, outZ);
        if (outLength < MinOutwardLength)
        {
            // A change is reported only when the step was nonzero.
            bool moved = stepX != 0f || stepZ != 0f;
            stepX = 0f;
            stepZ = 0f;
            return moved;
        }

        outX /= outLength;
        outZ /= outLength;
        // A positive intoWall means the step pushes against the outward normal.
        float intoWall = -((stepX * outX) + (stepZ * outZ));
        if (intoWall <= 0f)
            return false;

        // For example outward (1, 0) and step (-2, 3) give intoWall 2, leaving the step (0, 3).
        stepX += outX * intoWall;
        stepZ += outZ * intoWall;
        return true;
    }

    private static float Length(float x, float z)
    {
        return (float)Math.Sqrt((x * x) + (z * z));
    }

    private static void TickActiveQuirk(ref RideSimState state, float strafe, bool sprint,
        float dt, bool edgeBlockedLeft, bool edgeBlockedRight)
    {
        // The cooldown keeps counting down while a quirk runs.
        if (state.ContextQuirkCooldown > 0f)
            state.ContextQuirkCooldown = Math.Max(0f, state.ContextQuirkCooldown - dt);

        if (state.ActiveQuirk == BirdQuirk.None)
            return;

        int driftSign = DriftSign(state.ActiveQuirk);
        // A drift toward a side that is now blocked ends at once, without the reroute a fresh
        // trigger gets.
        if ((driftSign < 0 && edgeBlockedLeft) || (driftSign > 0 && edgeBlockedRight))
        {
            EndQuirk(ref state);
            return;
        }

        // For example a 1 s hesitate under sprint ends after about 0.67 s.
        state.QuirkRemaining -= state.ActiveQuirk == BirdQuirk.Hesitate && sprint
            ? dt * HesitateSprintFactor
            : dt;

        // Counter-steer is strafe against the drift beyond 0.35, such as -0.5 during a right
        // drift. It is not reset when the rider lets go, only when the quirk ends.
        if (driftSign != 0 && (strafe * driftSign) < -CounterSteerThreshold)
            state.CounterSteerHeld += dt;

        // For example 0.45 s of counter-steer breaks a drift that still has time remaining.
        if (state.QuirkRemaining <= 0f || state.CounterSteerHeld >= CounterSteerSeconds)
            EndQuirk(ref state);
    }

    private static void EndQuirk(ref RideSimState state)
    {
        state.ActiveQuirk = BirdQuirk.None;
        state.QuirkRemaining = 0f;
        state.CounterSteerHeld = 0f;
    }

    // The MurmurHash3 finalizer: a tiny input delta spreads over every bit.
    // A zero result is remapped so the stream keeps running.
    private static uint MixSeed(uint seed)
    {
        uint hash = seed;
        hash ^= hash >> 16;
        hash *= 0x85EBCA6Bu;
        hash ^= hash >> 13;
        hash *= 0xC2B2AE35u;
        hash ^= hash >> 16;
        return hash == 0u ? ZeroSeedReplacement : hash;
    }

    private static float MoveTowards(float current, float target, float maxDelta)
    {
        // The step never overshoots and lands exactly on the target once within reach.
        return Math.Abs(target - current) <= maxDelta
            ? target
            : current + (Math.Sign(target - current) * maxDelta);
    }

    private static float Wrap360(float degrees)
    {
        // C# % keeps the dividend's sign, so -30 becomes 330. The final check catches a tiny
        // negative remainder whose +360 rounds to 360 in float.
        float wrapped = degrees % 360f;
        if (wrapped < 0f)
            wrapped += 360f;
        return wrapped >= 360f ? 0f : wrapped;
    }

    private static float Clamp(float value, float min, float max)
    {
        if (value < min)
            return min;
        return value > max ? max : value;
    }
}
