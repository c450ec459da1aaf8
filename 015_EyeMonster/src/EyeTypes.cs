namespace EyeMonster
{
    /// <summary>What one player's gaze did this tick. Gone (0) is also the value of a fresh array.</summary>
    internal enum EyeStareSample : byte
    {
        Gone = 0,
        Away,
        Staring,
        StaringClose,
    }

    /// <summary>Sent as an int over the network; 0 is None.</summary>
    internal enum EyeReaction
    {
        None = 0,
        Frustrated,
        Blinded,
    }

    internal enum EyeReactionEventKind
    {
        WarnStarted,
        WarnEnded,
        StareAttack,
        Blinded,
        RecoilFinished,
    }

    /// <summary>Loose sound families, 0..5 with no gaps: arrays of EyeSoundFamilies.Count are indexed by them.</summary>
    internal enum EyeSoundFamily
    {
        Mad = 0,
        LightScare = 1,
        Attack = 2,
        Move = 3,
        Aggro = 4,
        Death = 5,
    }

    internal enum EyeFarStareOutcome
    {
        None,
        Leave,
        Attack,
    }

    internal enum EyeRetreatOutcome
    {
        Continue,
        Leave,
        Blocked,
    }

    /// <summary>Smoothed gait; default is unseeded.</summary>
    internal struct EyeGaitState
    {
        public bool Seeded;
        public bool Resting;
        public float Direction;
        public float RunShare;
    }

    /// <summary>One step's wall-clearance correction; default is none.</summary>
    internal struct EyeCornerCorrection
    {
        public bool Active;
        public bool OverrideVelocity;
        public float VelocityX;
        public float VelocityZ;
        public float MoveX;
        public float MoveZ;
    }
}
