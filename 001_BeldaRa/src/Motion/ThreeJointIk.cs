using System;

namespace BeldaRa.Motion;

public readonly struct IkSolution
{
    public readonly Vec3 Joint;
    public readonly Vec3 Tip;
    public IkSolution(Vec3 joint, Vec3 tip) { Joint = joint; Tip = tip; }
}

/// <summary>
/// Hip, knee and tip as a two-segment chain: the tip goes as near the target as the segments
/// reach, and the knee bends toward the side of the hint.
/// </summary>
public static class ThreeJointIk
{
    private static readonly Vec3 Unsolved = new Vec3(float.NaN, float.NaN, float.NaN);

    public static IkSolution Solve(Vec3 hip, Vec3 target, Vec3 jointHint, float upperLength, float lowerLength)
    {
        if (!hip.IsFinite || !target.IsFinite || !jointHint.IsFinite || !MotionMath.IsFinite(upperLength) ||
            !MotionMath.IsFinite(lowerLength) || upperLength <= 0f || lowerLength <= 0f)
            return new IkSolution(Unsolved, Unsolved);
        Vec3 toTarget = target - hip;
        Vec3 hint = jointHint - hip;
        // A target on the hip points the chain along the hint, else straight down.
        Vec3 direction = toTarget.NormalizedOr(hint.NormalizedOr(Vec3.Zero - Vec3.Up));
        // Slightly inside the reach band, so the knee angle stays defined.
        float reach = MotionMath.Clamp(toTarget.Length, Math.Abs(upperLength - lowerLength) + 1e-4f,
            upperLength + lowerLength - 1e-4f);
        Vec3 pole = PoleOf(hint, direction);
        float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
        float height = MathF.Sqrt(Math.Max(0f, upperLength * upperLength - along * along));
        return new IkSolution(hip + direction * along + pole * height, hip + direction * reach);
    }

    // The part of the hint across the chain, or any direction across it when the hint lies along it.
    private static Vec3 PoleOf(Vec3 hint, Vec3 direction)
    {
        Vec3 across = hint - direction * Vec3.Dot(hint, direction);
        if (across.LengthSquared > 1e-10f) return across.NormalizedOr(Vec3.Up);
        Vec3 up = Vec3.Up - direction * Vec3.Dot(Vec3.Up, direction);
        return up.LengthSquared > 1e-10f ? up.NormalizedOr(Vec3.Up) : (Vec3.Forward - direction * Vec3.Dot(Vec3.Forward, direction)).NormalizedOr(Vec3.Forward);
    }
}
