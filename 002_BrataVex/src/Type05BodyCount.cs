using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// How many dead bodies to place, chosen by the risk band of the selected
/// label.
/// </summary>
internal static class Type05BodyCount
{
    /// <summary>
    /// The risk band read off the label, ignoring surrounding whitespace and
    /// trailing '+' or '-': C or D is low, A or B medium, a run of S high;
    /// anything else, including an empty label, is medium.
    /// </summary>
    public static Type05RiskBand Band(string riskLabel)
    {
        // A null label is treated as empty and so as Medium.
        int first = 0, last = riskLabel == null ? 0 : riskLabel.Length;
        while (first < last && char.IsWhiteSpace(riskLabel[first])) first++;
        while (last > first && char.IsWhiteSpace(riskLabel[last - 1])) last--;
        while (last > first && (riskLabel[last - 1] == '+' || riskLabel[last - 1] == '-')) last--;
        while (last > first && char.IsWhiteSpace(riskLabel[last - 1])) last--;
        int length = last - first;

        if (length == 0) return Type05RiskBand.Medium;

        // A single letter other than C, D, A or B falls through to the S test below.
        if (length == 1)
            switch (char.ToUpperInvariant(riskLabel[first]))
            {
                case 'C': case 'D': return Type05RiskBand.Low;
                case 'A': case 'B': return Type05RiskBand.Medium;
            }

        for (int i = first; i < last; i++)
            if (char.ToUpperInvariant(riskLabel[i]) != 'S') return Type05RiskBand.Medium;
        return Type05RiskBand.High;
    }

    /// <summary>
    /// Bodies to place, 0 when disabled or without spawn weight; never negative.
    /// </summary>
    public static int For(string riskLabel, bool enabled, int spawnWeight, int lowCount, int mediumCount, int highCount)
    {
        if (!enabled || spawnWeight <= 0) return 0;
        int count = Band(riskLabel) switch
        {
            Type05RiskBand.Low => lowCount,
            Type05RiskBand.High => highCount,
            _ => mediumCount,
        };
        // Negative configured counts become 0.
        return Math.Max(0, count);
    }
}

/// <summary>
/// A position and facing for one body.
/// </summary>
internal readonly struct Type05Spot
{
    public readonly float X, Y, Z;

    public readonly float Yaw;

    /// <summary>The room the spot lies in.</summary>
    public readonly int Room;

    public Type05Spot(float x, float y, float z, float yaw, int room)
    {
        X = x;
        Y = y;
        Z = z;
        Yaw = yaw;
        Room = room;
    }
}

/// <summary>
/// One planned body: its spot and the placement rule that found it.
/// </summary>
internal readonly struct Type05PlannedBody
{
    public readonly Type05Spot Spot;
    public readonly Type05PlacementRule Rule;

    public Type05PlannedBody(Type05Spot spot, Type05PlacementRule rule)
    {
        Spot = spot;
        Rule = rule;
    }
}

internal static class Type05BodyPlanner
{
    /// <summary>
    /// Plans up to <paramref name="count"/> bodies. Each tries a random rule
    /// first and then the other; planning stops at the first body for which
    /// neither rule finds a spot. Rooms already used are passed to the source.
    /// </summary>
    public static void Plan(int count, System.Random random, IType05SpotSource spots, List<Type05PlannedBody> result)
    {
        result.Clear();
        if (count <= 0) return;

        var rooms = new List<int>();

        for (int i = 0; i < count; i++)
        {
            // The same random stream gives the same rule sequence, since one draw is taken per
            // body.
            Type05PlacementRule preferred = random.Next(2) == 0
                ? Type05PlacementRule.BackToWall
                : Type05PlacementRule.FreeStanding;
            Type05PlacementRule rule = preferred;
            if (!spots.TryFindSpot(rule, rooms, out var spot))
            {
                rule = preferred == Type05PlacementRule.BackToWall
                    ? Type05PlacementRule.FreeStanding
                    : Type05PlacementRule.BackToWall;
                // One body with no spot under either rule ends planning, so result may hold fewer
                // than count.
                if (!spots.TryFindSpot(rule, rooms, out spot)) return;
            }
            result.Add(new Type05PlannedBody(spot, rule));
            rooms.Add(spot.Room);
        }
    }
}

/// <summary>
/// Footprint facts for the two placement rules.
/// </summary>
internal readonly struct Type05PlacementSpec
{
    /// <summary>Headroom margin added above the standing height.</summary>
    public const float HeadroomMarginMeters = 0.1f;

    /// <summary>Ground-probe origin above the floor.</summary>
    public const float BackToWallProbeBaseMeters = 0.05f;

    /// <summary>Share of the footprint height used as the probe's half-height.</summary>
    public const float BackToWallProbeHeightShare = 0.46f;

    /// <summary>Lowest probe half-height.</summary>
    public const float BackToWallProbeMinHalfHeight = 0.45f;

    /// <summary>Highest probe half-height.</summary>
    public const float BackToWallProbeMaxHalfHeight = 1.8f;

    public const float BackToWallFrontClearanceMeters = 1f;
    public const float BackToWallInteractionHeightMeters = 1f;

    public readonly Type05CoreRole Role;
    public readonly float Width;
    public readonly float Height;
    public readonly float Depth;
    public readonly float BackOffset;
    public readonly float FrontClearance;
    public readonly float InteractionHeight;
    public readonly bool RequireDoorwayApproachPath;

    private Type05PlacementSpec(Type05CoreRole role, float width, float height, float depth,
        float backOffset, float frontClearance, float interactionHeight)
    {
        Role = role;
        Width = width;
        Height = height;
        Depth = depth;
        BackOffset = backOffset;
        FrontClearance = frontClearance;
        InteractionHeight = interactionHeight;
        RequireDoorwayApproachPath = true;
    }

    /// <summary>
    /// The footprint for a rule: back-to-wall needs front clearance and an
    /// interaction height, free-standing needs neither.
    /// </summary>
    public static Type05PlacementSpec For(Type05PlacementRule rule, float standHeight, float bodyDiameter)
    {
        if (rule == Type05PlacementRule.BackToWall)
        {
            // Divided by 0.92, twice the 0.46 height share, so the probe top reaches headroom when
            // unclamped; example: stand 1.8 gives 1.85/0.92 ≈ 2.01.
            float footprintHeight = (standHeight + HeadroomMarginMeters - BackToWallProbeBaseMeters) / 0.92f;
            return new Type05PlacementSpec(
                Type05CoreRole.LargeFloorFixtureBackToWall,
                width: bodyDiameter, height: footprintHeight, depth: bodyDiameter,
                backOffset: bodyDiameter / 2f, frontClearance: 1f,
                interactionHeight: 1f);
        }
        return new Type05PlacementSpec(
            Type05CoreRole.FreeStandingFloorProp,
            width: bodyDiameter, height: standHeight, depth: bodyDiameter,
            backOffset: 0f, frontClearance: 0f, interactionHeight: 0f);
    }

    /// <summary>Top of the back-to-wall ground probe.</summary>
    public static float BackToWallProbeTop(float footprintHeight) =>
        BackToWallProbeBaseMeters +
        2f * System.Math.Clamp(footprintHeight * BackToWallProbeHeightShare,
            BackToWallProbeMinHalfHeight, BackToWallProbeMaxHalfHeight);

    /// <summary>
    /// Ceiling for a free-standing prop: 0.5 m over the footprint height,
    /// floored at two metres.
    /// </summary>
    public static float FreeStandingCeiling(float footprintHeight) =>
        System.Math.Max(2f, footprintHeight + 0.5f);
}

/// <summary>
/// Enemy power given back when a spawn is declined, never below zero.
/// </summary>
internal static class Type05RollRefund
{
    /// <summary>
    /// Negative results are floored at 0.
    /// </summary>
    public static float PowerAfterDecline(float currentEnemyPower, float powerLevel) =>
        System.Math.Max(currentEnemyPower - powerLevel, 0f);
}
