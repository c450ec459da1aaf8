namespace RalraTec;

/// <summary>Owner-neutral hold bookkeeping.</summary>
internal sealed class BoiledOneDoorHoldState
{
    private int _holders;

    internal bool Held => _holders > 0;

    internal bool ShownOpenAtRelease { get; private set; }

    /// <returns>True only when the first holder starts the exclusive presentation override.</returns>
    internal bool Acquire(bool shownOpen)
    {
        // Post-increment compares the old count, so only the 0 to 1 transition returns true.
        if (_holders++ > 0) return false;
        ShownOpenAtRelease = shownOpen;
        return true;
    }

    /// <returns>True only when the last holder releases the exclusive presentation override.</returns>
    internal bool Release()
    {
        // Extra releases at zero are ignored instead of driving the count negative.
        if (_holders == 0) return false;
        return --_holders == 0;
    }

    /// <returns>True when an owner write was deferred rather than presented directly.</returns>
    internal bool Intercept(bool setTo)
    {
        if (!Held) return false;
        // The latest deferred value wins, so release restores only the final requested state.
        ShownOpenAtRelease = setTo;
        return true;
    }

    /// <returns>The permanent usable state to restore for a regular lock-driven door.</returns>
    internal static bool RegularDoorUsable(bool locked) => !locked;
}
