namespace TalroLio
{
    /// <summary>What one tick of the compliance gate decided; None is "nothing happened".</summary>
    internal enum WardenComplianceEvent
    {
        None,
        Warn,
        RepeatWarn,
        Cancel,
        Reoffend,
        Attack
    }

    /// <summary>Where the hostile hunt stands: seeing the target, going to its last seen point, or searching around it.</summary>
    internal enum WardenHuntPhase
    {
        Chasing,
        Tracking,
        Searching
    }

    /// <summary>What one tick of the hunt memory decided.</summary>
    internal enum WardenHuntEvent
    {
        None,
        LoseContact,
        Search,
        Reacquire,
        GiveUp
    }

    /// <summary>Which look-away angle applies: the stop check before the video, or the video itself.</summary>
    internal enum WardenGazePhase
    {
        StopCheck,
        Video
    }
}
