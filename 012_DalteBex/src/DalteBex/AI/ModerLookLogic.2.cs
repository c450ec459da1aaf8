using System;

namespace DalteBex.AI;

/// <summary>
/// Pure head-look math with no Unity types, so the weight and lowering rules can be changed without
/// a scene.
/// </summary>
internal static class ModerLookLogic
{
	// Ease the head toward the mark at full strength, ramping in over ~0.8 s.
	internal const float WeightPerSecond = 1.25f;
	// Past this fraction of the hold, ease off rather than hold the mark.
	internal const float LowerHoldFraction = 0.2f;
	// Per-bone turn shares.
	internal const float Spine1Share = 0.25f;
	/// <summary>
	/// The three spine shares sum to 1.0, so the full turn is spread across the bones with none
	/// left over.
	/// </summary>
	internal const float Spine2Share = 0.35f;
	internal const float Spine3Share = 0.4f;
	// Turn budgets (deg).
	internal const float MaxYaw = 112.5f;
	/// <summary>
	/// Pitch is allowed further down than up.
	/// </summary>
	internal const float MaxPitchDown = 80f;
	internal const float MaxPitchUp = 20f;
	// New bearing budget (deg/s).
	internal const float DegreesPerSecond = 90f;

	// Per-frame weight step.
	internal static float StepWeight(float weight, bool hasTarget, float lowerFraction, float deltaTime)
	{
		// With no target the weight falls at the same rate it rises, so a full look takes 0.8 s to
		// fade out.
		if (!hasTarget)
			return MoveTowards(weight, 0f, WeightPerSecond * deltaTime);
		// A negative fraction means no lowering has started, so the weight keeps ramping toward 1.
		if (lowerFraction < 0f)
			return MoveTowards(weight, 1f, WeightPerSecond * deltaTime);

		// Once lowering has begun the weight never rises again; it is only clamped under the
		// falling ceiling.
		return Math.Min(weight, LowerCap(lowerFraction));
	}

	// The applied-weight ceiling, eased from 1 to 0 past the hold point.
	internal static float LowerCap(float lowerFraction)
	{
		// At or past the end of the lowering the head is fully released.
		if (lowerFraction >= 1f)
			return 0f;
		// The negated test also sends NaN here, so a bad fraction holds the look rather than
		// dropping it.
		if (!(lowerFraction > LowerHoldFraction))
			return 1f;

		// The remaining span is rescaled to 0..1. At 0.6, (0.6 - 0.2) / 0.8 = 0.5, which smooths
		// to 0.5, so the cap is 0.5.
		return 1f - SmoothStep01((lowerFraction - LowerHoldFraction) / (1f - LowerHoldFraction));
	}

	// The weight the IK is applied at this frame.
	internal static float AppliedWeight(float weight)
	{
		// Smoothing the stored weight keeps the start and end of a turn from snapping.
		return SmoothStep01(weight);
	}

	// How far the lowering has run, -1 while no lowering has started.
	internal static float LowerFraction(float now, float lowerStart, float lowerSeconds)
	{
		// An infinite or NaN start marks "not lowering" and maps to the -1 that StepWeight checks
		// for.
		if (float.IsInfinity(lowerStart) || float.IsNaN(lowerStart))
			return -1f;
		// A zero, negative or NaN duration counts as already finished, which also avoids dividing
		// by zero.
		if (!(lowerSeconds > 0f))
			return 1f;

		// A start time in the future clamps to 0 rather than going negative and reading as "not
		// lowering".
		return Math.Max(0f, (now - lowerStart) / lowerSeconds);
	}

	/// <summary>
	/// Gives -1 unless a stare was recorded with a valid slot.
	/// </summary>
	internal static int JoinLookSlot(bool stareRecorded, int recordedSlot)
	{
		if (!stareRecorded || recordedSlot < 0)
			return -1;

		return recordedSlot;
	}

	private static float MoveTowards(float current, float target, float maxDelta)
	{
		// Landing exactly on the target stops the step from overshooting and oscillating around
		// it.
		if (Math.Abs(target - current) <= maxDelta)
			return target;
		return current + Math.Sign(target - current) * maxDelta;
	}

	private static float SmoothStep01(float x)
	{
		if (x <= 0f)
			return 0f;
		if (x >= 1f)
			return 1f;
		// Standard smoothstep; its slope is zero at both ends.
		return x * x * (3f - 2f * x);
	}
}
