/*
 * Defines the inputs and outputs of a corner peek. IPeekWorld abstracts the raycast, navmesh
 * sampling and occupancy queries, all written in PeekVec3 rather than engine types.
 * PeekCornerSettings holds the search distances, body size and view yaw offset. PeekGateFacts
 * gathers the facts a start decision reads, with PeekGate naming the result, while PeekCorner and
 * PeekRefusal carry a found corner or the reason none was found.
 */
namespace LorriLia
{
    /// <summary>The world queries a corner peek needs.</summary>
    internal interface IPeekWorld
    {
        bool Raycast(PeekVec3 from, PeekVec3 to, out PeekRayHit hit);
        bool SampleNavMesh(PeekVec3 point, float maxDistance, out PeekVec3 onMesh);
        bool Occupied(PeekVec3 point, float radius);
    }

    internal struct PeekCorner
    {
        internal PeekVec3 Exit;
        internal PeekVec3 Hidden;
        internal PeekVec3 HiddenFacing;
        internal bool OnRight;
        internal int StepSign;
    }

    internal struct PeekCornerSettings
    {
        internal float ForwardRange;
        internal float SideOffset;
        internal float BodyWidth;
        internal float BodyHeight;
        internal float StepForward;
        internal float StepSide;
        internal float ViewYawOffsetDegrees;
    }

    /// <summary>Why a peek may or may not start.</summary>
    internal enum PeekGate : byte
    {
        Open,
        Disabled,
        KindCannotPeek,
        NoTarget,
        SeenByPlayer,
        TargetFacing,
        FlashlightOn,
        /// <summary>
        /// LockedOut pairs with PeekGateFacts.LockoutRemaining, the only float among the gate
        /// facts.
        /// </summary>
        LockedOut,
        SkillVeto,
    }

    internal struct PeekGateFacts
    {
        internal bool Enabled;
        internal bool KindCanPeek;
        internal bool HasTarget;
        internal bool SeenByAnyPlayer;
        internal bool TargetFacingToy;
        internal bool TargetFlashlightOn;
        internal bool SkillAllows;
        internal float LockoutRemaining;
    }

    internal struct PeekRayHit
    {
        internal PeekVec3 Point;
        internal PeekVec3 Normal;
    }

    /// <summary>Why no peek corner was found.</summary>
    internal enum PeekRefusal : byte
    {
        None,
        NoWallAhead,
        NoSideWall,
        SideInView,
        NoFloor,
        NoHeadroom,
        NoCornerWall,
        CornerNotVisible,
        TooNarrow,
        NoNavMesh,
        NotHidden,
        Occupied,
    }

    /// <summary>
    /// Generic over the point type; its bool result reports whether the spot at the given index is
    /// reachable, and the snapped point comes back through the out parameter.
    /// </summary>
    internal delegate bool ReachableSpot<TPoint>(int index, out TPoint snapped);
}
