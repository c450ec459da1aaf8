namespace LorriLia
{
    // The Mouse's mask. HasMask is the flag the rules read; MaskBody is the
    // body group shown, which follows the flag a short while after a change.
    internal sealed class MouseMaskMask
    {
        // Until when another change is not taken.
        private float _lockEnd = float.NegativeInfinity;

        /// <summary>
        /// When the body is due to follow HasMask; read only while _drawPending is set.
        /// </summary>
        private float _drawDue;
        private bool _drawPending;

        internal bool HasMask { get; private set; }

        internal bool MaskBody { get; private set; }

        internal bool Searching { get; private set; }

        /// <summary>
        /// Clears the pending draw so the body cannot change after a reset, and lifts the lock.
        /// </summary>
        internal void Reset()
        {
            HasMask = false;
            MaskBody = false;
            Searching = false;
            _lockEnd = float.NegativeInfinity;
            _drawPending = false;
        }

        /// <summary>
        /// Running forces the mask on whatever is asked. Returns false for no change or while
        /// locked, and the refused request is not queued.
        /// </summary>
        internal bool Request(bool requested, bool running, float now)
        {
            bool want = requested || running;
            if (want == HasMask || now < _lockEnd)
            {
                return false;
            }

            HasMask = want;
            _lockEnd = now + MouseMaskRules.MaskLockSeconds;
            _drawDue = now + MouseMaskRules.DrawEventSeconds;
            _drawPending = true;
            return true;
        }

        /// <summary>
        /// Returns true only on the tick the body actually changes.
        /// </summary>
        internal bool Tick(float now)
        {
            if (!_drawPending || now < _drawDue)
            {
                return false;
            }

            _drawPending = false;
            // The body may already match if BeginSearch showed the mask early.
            if (MaskBody == HasMask)
            {
                return false;
            }

            MaskBody = HasMask;
            return true;
        }

        internal void BeginSearch(bool running, float now)
        {
            Searching = true;
            // Done before the body is set, so the later draw finds them equal and changes nothing.
            Request(true, running, now);

            // The search shows the mask at once.
            MaskBody = true;
        }

        /// <summary>
        /// Asks again in case the lock refused the request made when the search began.
        /// </summary>
        internal void EndSearchClip(bool running, float now)
        {
            Request(true, running, now);
        }

        /// <summary>
        /// A running Mouse keeps the mask, since Request treats running as a request.
        /// </summary>
        internal void PatrolReset(bool running, float now)
        {
            Searching = false;
            Request(false, running, now);
        }
    }
}
