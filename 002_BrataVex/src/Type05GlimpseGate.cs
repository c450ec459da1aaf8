namespace BrataVex
{
    // The glimpse debounce: accepts when the robot may glimpse and three seconds have
    // passed since the last accepted glimpse.
    internal struct Type05GlimpseGate
    {
        private double _nextAt;

        public bool TryAccept(bool robotMayGlimpse, double now)
        {
            // A refused call leaves the debounce unchanged, so only accepted glimpses restart the
            // three seconds.
            if (!robotMayGlimpse || now < _nextAt)
                return false;

            _nextAt = now + 3;
            return true;
        }
    }
}
