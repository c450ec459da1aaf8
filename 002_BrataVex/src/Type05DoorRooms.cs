/*
 * Links doorway pairs to door groups by position, then labels each route tile by its connected
 * doorways. MapGroups must run first: it fills doorwayGroup and groupDoorway, and Classify reads
 * doorwayGroup to turn a tile's single exit into a group id or a reason. Doorways pair through
 * doorwayPeer, where a negative peer means unconnected; each pair is examined once, from its lower
 * index, and the result goes to both ends. All output arrays are overwritten in place.
 */
using System;

namespace BrataVex;

/// <summary>
/// Door rooms: each generated route tile is classified by its connected
/// doorways. A tile whose single exit maps to exactly one door group is a
/// one-exit room; more exits, an unconnected doorway, or an unmapped,
/// ambiguous or doorless gate each get their own reason.
/// </summary>
internal static class Type05DoorRooms
{
    /// <summary>
    /// Negative markers cannot collide with a real doorway or group index. NoDoorway shares -1 with
    /// Doorless, so in Classify the reason string, not exitGroup, tells the two apart.
    /// </summary>
    public const int Doorless = -1;
    public const int Ambiguous = -2;
    public const int Unmapped = -3;
    public const int NoDoorway = -1;

    public const string OneExit = "one-exit";
    public const string NoExit = "no-exit";
    public const string Exits = "exits";
    public const string DoorlessExit = "doorless-exit";
    public const string UnmappedExit = "unmapped-exit";
    public const string AmbiguousExit = "ambiguous-exit";
    public const string DisconnectedExit = "disconnected-exit";

    public static void MapGroups(Type05Point[] groupPos, int groupCount,
        Type05Point[] doorwayPos, int[] doorwayPeer, int doorwayCount,
        int[] doorwayGroup, int[] groupDoorway)
    {
        for (int doorway = 0; doorway < doorwayCount; doorway++)
            doorwayGroup[doorway] = Doorless;

        for (int group = 0; group < groupCount; group++)
        {
            // Counts the head doorways with either end near the group. One owner gives its index,
            // none gives Doorless, and several make the group Ambiguous.
            int owners = 0, owner = -1;
            for (int doorway = 0; doorway < doorwayCount; doorway++)
            {
                if (IsHead(doorway, doorwayPeer) &&
                    Matches(groupPos[group], doorwayPos, doorway, doorwayPeer[doorway]))
                { owners++; owner = doorway; }
            }
            groupDoorway[group] = owners == 1 ? owner :
                owners == 0 ? Doorless : Ambiguous;
        }

        for (int doorway = 0; doorway < doorwayCount; doorway++)
        {
            // A doorway is examined only as a head, meaning its peer index is above its own.
            // Unconnected doorways have a negative peer, so they are never heads and stay
            // Doorless.
            if (!IsHead(doorway, doorwayPeer)) continue;
            int owners = 0, owner = -1;
            for (int group = 0; group < groupCount; group++)
            {
                if (Matches(groupPos[group], doorwayPos, doorway, doorwayPeer[doorway]))
                { owners++; owner = group; }
            }

            // With one matching group, the gate is that group only if the group also chose this
            // doorway alone in the first pass; otherwise it is Ambiguous.
            int gate;
            // When no group is near in height as well, the gate is Unmapped if some doorless group
            // lies within 1.25 m of either end by planar distance alone.
            if (owners == 0)
            {
                gate = Doorless;
                for (int group = 0; group < groupCount; group++)
                {
                    if (groupDoorway[group] == Doorless &&
                        FootprintMatches(groupPos[group], doorwayPos, doorway,
                            doorwayPeer[doorway]))
                        gate = Unmapped;
                }
            }
            else if (owners == 1)
                gate = groupDoorway[owner] == doorway ? owner : Ambiguous;
            else
            {
                // Every matching group is marked Ambiguous here, which can change the one-owner
                // outcome for doorways examined later.
                gate = Ambiguous;
                for (int group = 0; group < groupCount; group++)
                {
                    if (Matches(groupPos[group], doorwayPos, doorway, doorwayPeer[doorway]))
                        groupDoorway[group] = Ambiguous;
                }
            }

            doorwayGroup[doorway] = gate;
            doorwayGroup[doorwayPeer[doorway]] = gate;
        }
    }

    public static void Classify(int tileCount, int[] doorwayTile, int[] doorwayPeer,
        int[] doorwayGroup, int doorwayCount, int[] exitCount, int[] exitGroup,
        string[] reason)
    {
        for (int tile = 0; tile < tileCount; tile++)
        {
            exitCount[tile] = 0;
            exitGroup[tile] = NoDoorway;
            reason[tile] = NoExit;
        }

        for (int doorway = 0; doorway < doorwayCount; doorway++)
        {
            int tile = doorwayTile[doorway];
            // The unsigned compare skips negative and too-large tile indices in one test.
            if ((uint)tile >= (uint)tileCount) continue;
            // An unconnected doorway sets the tile's reason without being counted. In the final
            // pass that reason overrides any exit count.
            if (doorwayPeer[doorway] < 0)
            {
                reason[tile] = DisconnectedExit;
                continue;
            }
            exitCount[tile]++;
            // Only the first connected exit's group is kept, since a tile with a second exit is
            // not a one-exit room.
            if (exitCount[tile] == 1) exitGroup[tile] = doorwayGroup[doorway];
        }

        for (int tile = 0; tile < tileCount; tile++)
        {
            if (reason[tile] == DisconnectedExit)
            {
                exitGroup[tile] = NoDoorway;
                continue;
            }
            if (exitCount[tile] == 0) continue;

            // For example, connected doorways 3 and 7 on one tile give exitCount 2 and the reason
            // "exits".
            if (exitCount[tile] > 1)
            {
                reason[tile] = Exits;
                exitGroup[tile] = NoDoorway;
                continue;
            }

            int gate = exitGroup[tile];
            if (gate >= 0)
            {
                reason[tile] = OneExit;
                continue;
            }

            exitGroup[tile] = NoDoorway;
            // A negative gate becomes a reason; -1 (Doorless) falls through to doorless-exit.
            reason[tile] = gate == Ambiguous ? AmbiguousExit :
                gate == Unmapped ? UnmappedExit : DoorlessExit;
        }
    }

    private static bool IsHead(int doorway, int[] peer) => peer[doorway] > doorway;

    private static bool Matches(Type05Point group, Type05Point[] doorwayPos, int doorway, int peer) =>
        Near(group, doorwayPos[doorway]) || Near(group, doorwayPos[peer]);

    /// <summary>
    /// Needs both a planar distance of at most 1.25 m and a height difference of at most 2 m.
    /// FootprintMatches below drops the height test.
    /// </summary>
    private static bool Near(Type05Point group, Type05Point doorway) =>
        Type05Point.PlanarDistance(group, doorway) <= 1.25f &&
            MathF.Abs(group.Y - doorway.Y) <= 2f;

    private static bool FootprintMatches(Type05Point group, Type05Point[] doorwayPos,
        int doorway, int peer) =>
        Type05Point.PlanarDistance(group, doorwayPos[doorway]) <= 1.25f ||
            Type05Point.PlanarDistance(group, doorwayPos[peer]) <= 1.25f;
}
