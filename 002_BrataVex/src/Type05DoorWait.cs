namespace BrataVex;

/// <summary>
/// Waiting for a door to report open, with a six-second deadline and a retry
/// once the door has been quiet for seven-tenths of a second, at most every
/// eight-tenths.
/// </summary>
internal struct Type05DoorWait
{
    private double _start;
    private double _quietSince;
    private double _lastRetry;
    private bool _done;

    /// <summary>Starts waiting; the first retry waits a full quiet spell too.</summary>
    public void Begin(double now)
    {
        _start = now;
        // The quiet timer starts at Begin, so the first retry comes no earlier than 0.7 s in.
        _quietSince = now;
        _lastRetry = double.NegativeInfinity;
        _done = false;
    }

    /// <summary>
    /// One tick. <paramref name="moved"/> means the door reported something new
    /// since the previous tick, which resets the quiet-spell timer. </summary>
    public Type05DoorWaitStep Step(double now, bool open, bool moved)
    {
        // After opening or timing out the wait only returns Wait until Begin is called again.
        if (_done) return Type05DoorWaitStep.Wait;
        // Open is checked before the deadline, so a door opening on the 6-second tick counts as
        // Opened.
        if (open) { _done = true; return Type05DoorWaitStep.Opened; }
        if (now - _start >= 6d) { _done = true; return Type05DoorWaitStep.Timeout; }
        if (moved) _quietSince = now;
        if (now - _quietSince > 0.7d && now >= _lastRetry + 0.8d)
        {
            _lastRetry = now;
            return Type05DoorWaitStep.Retry;
        }
        return Type05DoorWaitStep.Wait;
    }
}
