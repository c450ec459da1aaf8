/*
 * Byte-backed enums naming the kinds of ambient haunt, beat staging, director phase, concealment
 * surface, ghost pattern and ghost stage; each numbers its members from 0, so a zeroed field takes
 * the first member.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal enum AmbientHaunt : byte
    {
        /// <summary>
        /// None is 0, so a default AmbientHaunt field holds no haunt.
        /// </summary>
        None = 0,
        LightFlicker = 1,
        DoorClose = 2,
        LightsOut = 3,
        ItemNudge = 4,
        Pulse = 5,
        GhostHaunt = 6,
        Clutter = 7
    }

    internal enum BeatStaging : byte
    {
        Ideal = 0,
        Fallback = 1
    }

    internal enum DirectorPhase : byte
    {
        None = 0,
        Hidden = 1,
        Reveal = 2,
        Committed = 3
    }

    internal enum ConcealSurface : byte
    {
        /// <summary>
        /// Wall is 0, so an uninitialised ConcealSurface reads as Wall rather than as an absent
        /// value.
        /// </summary>
        Wall = 0,
        Floor = 1,
        Ceiling = 2
    }

    /// <summary>
    /// Values run from 0 to 15 without gaps, sixteen members in all.
    /// </summary>
    internal enum GhostPattern : byte
    {
        None = 0,
        WallPass = 1,
        AttackFeint = 2,
        Assault = 3,
        Breach = 4,
        Lurk = 5,
        Solid = 6,
        Traverse = 7,
        Floor = 8,
        HallwayCross = 9,
        FakeOut = 10,
        Haunting = 11,
        Watcher = 12,
        DoorwayFace = 13,
        WallArm = 14,
        Lunge = 15
    }

    internal enum GhostStage : byte
    {
        None = 0,
        Approach = 1,
        Windup = 2,
        Enter = 3,
        Hidden = 4,
        Emerge = 5,
        Grace = 6,
        Pass = 7,
        Contact = 8,
        Recovery = 9,
        Cross = 10,
        Stare = 11,
        Watch = 12,
        Dissolve = 13,
        Reach = 14
    }
}
