namespace BrataVex
{
    // Everything the robot can read of one player from its body, already shaped into the
    // plain numbers the pure layer takes.
    internal struct Type05SightSample
    {
        /// <summary>
        /// Measured from the eye to the player's centre; Rate and Visible compare it against the
        /// sight range.
        /// </summary>
        public float Distance { get; set; }

        // Angles off the eye direction and off the body's facing, in degrees, 0 to 180.
        public float GazeAngle { get; set; }
        public float BodyAngle { get; set; }

        public bool EyeLineClear { get; set; }
        public bool CentreLineClear { get; set; }

        /// <summary>
        /// Used as a 0 to 1 blend in the range and the rate; 1 means fully lit.
        /// </summary>
        public float Lit { get; set; }
        public bool Crouching { get; set; }
        public float HorizontalSpeed { get; set; }
        public bool ChasedTarget { get; set; }
    }
}
