namespace SyroLix
{
    // The small shared types the Hushdoll's logic and AI pass between them.

    /// <summary>Encounter states; HushdollSirenSong.Pack keeps them in three bits.</summary>
    internal enum EncounterState : byte { Roam, Notice, Stalk, Rush, Search, Stunned }

    internal struct StareDownInputs
    {
        internal bool Stunned;
        internal bool TargetKnown;
        internal bool Watched;
        internal bool Dark;
        internal bool Detected;
        internal float SecondsInState;
    }

    internal enum ContactKind { Hush, Catch, Claw }

    internal enum ClawGeometry { InReach, Facing, Range, Vertical, LineOfSight, Untargetable, Dead }

    internal enum ClawCrouchAction { Allow, Refuse, StandFirst }

    /// <summary>Stored as a byte in HushdollExecutionState.Kind; None (0) means no execution.</summary>
    internal enum ExecutionKind : byte { None = 0, Hush, Catch }

    /// <summary>Untried is 0, so an anchor never tried leaves its byte of the verdict key at zero.</summary>
    internal enum ExecutionAnchorVerdict : byte { Untried = 0, Ok, Alignment, Victim, NavMesh, Vertical, Clamped, Body, Lens, Sight }

    /// <summary>The world queries HushdollExecution.SelectAnchor asks while it places the camera anchor.</summary>
    internal interface IExecutionAnchorProbe
    {
        bool VictimClear();
        bool TryProjectAnchor(float x, float z, out float anchorX, out float anchorY, out float anchorZ);
        bool BodyClear(float x, float y, float z);
        bool LensClear(float x, float y, float z);
        bool SightClear(float fromX, float fromY, float fromZ, float toX, float toY, float toZ);
    }

    /// <summary>In priority order: FirstWatchedPoint walks Head to Hips.</summary>
    internal enum WatchedPoint { None, Head, Chest, Hips }

    internal interface IWatchedPointProbe
    {
        bool OnScreen(WatchedPoint point);
        bool LineOfSightClear(WatchedPoint point);
    }

    /// <summary>Bottom to top: the bend code compares segments by order.</summary>
    internal enum BodySegment { LowerSpine, UpperSpine, Neck, Head }

    internal enum DarknessAmbient { NoRule, Day, Night, PowerOn, PowerOff, ShipOn, ShipOff }

    internal enum DarknessPoint { Chest, Head }

    internal enum DarknessRay { Untested, Clear, Blocked }

    internal enum DarknessVerdict { Ambient, Dark, LitBy, Overflow }

    internal struct DarknessCandidate
    {
        internal PerceptionPoint Position;
        internal PerceptionPoint Forward;
        internal bool Spot;
        internal bool Flashlight;
        internal float Range;
        internal float SpotAngle;
    }

    internal struct DarknessPair
    {
        internal int CandidateIndex;
        internal DarknessPoint Point;
        internal float Distance;
        internal DarknessRay Ray;
    }

    /// <summary>True when nothing blocks the line from the candidate light to the point.</summary>
    internal delegate bool DarknessRayTest(int candidateIndex, DarknessPoint point, float distance);

    /// <summary>Replicated as a byte in HushdollPeekState.Phase; ServerPeekLeaning reads Lean as 2.</summary>
    internal enum PeekPhase : byte { None = 0, Approach = 1, Lean = 2, Launch = 3 }

    internal enum PeekRefusal { None, EncounterState, Cooldown, TargetInvalid, Claw, NoOpening, SameOpening, NoView, ViewWithoutLean, LeanTooShort, LowOpening, StopUnreachable, ClosedDoorOnRoute, SearchSaturated }

    internal enum PeekAbort { None, Disabled, Despawned, Killed, Stunned, Execution, Claw, RoundEnding, EncounterChanged, TargetInvalid, TargetOffLine, SightLost, ApproachTimeout, DoorClosed, LeanBlocked }

    internal enum DuckHoldStep { Keep, Release, ResizeToFootprint }

    internal enum LocomotionFamily { Upright, Low, Rising, Dropping, Turning, Other }

    internal enum PursuitPathStatus { Complete, Partial, Invalid }

    /// <summary>1-based for HushdollFootfalls.TableIndex; None never reaches it.</summary>
    internal enum FootfallTree : byte { None = 0, Upright = 1, Low = 2 }

    /// <summary>Left/right pairs sit on adjacent values (BuildPoolRanks pairs them with XOR 1).</summary>
    internal enum FootfallLimb { FootL = 0, FootR = 1, HandL = 2, HandR = 3 }

    internal enum FootfallPool : byte { Feet, Hands }

    /// <summary>In the order of HushdollLooseAudio's cue stems.</summary>
    internal enum HushdollCue : byte { DropImpact, RiseCreak, StunHit, NoticeStinger, ClawWhoosh, ClawImpact, HushContact, CatchContact, ServoWhineLoop, TicSpark }

    internal enum TicGlitchSlotStep { Apply, Drop, RestoreAndDrop }

    internal enum SirenSongAction { Play, Stop, FadeOut }

    internal enum SirenSongRequest { None, Pause, Roll }

    internal enum SirenSongVoiceCommand { Idle, Start, Sound, Release }
}
