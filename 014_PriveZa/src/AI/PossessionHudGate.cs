namespace PriveZa.AI;

/// <summary>
/// One-shot hide/restore protocol for the HUD during possession scenes.
/// The protocol owns no Unity state: callers feed the HUD's live
/// availability in and act on the booleans.
/// Begin reports whether this caller just hid a HUD it knows was visible;
/// Release reports whether it must restore it (only from its own hide, and
/// not onto a dead player or a leaving ship).
/// </summary>
internal struct PossessionHudGate
{
    public bool OwnsHiddenHud { get; private set; }

    public bool Begin(bool hudAvailable, bool hudAlreadyHidden)
    {
        // A HUD already hidden by someone else is never claimed, so this caller never restores it.
        if (!hudAvailable || hudAlreadyHidden || OwnsHiddenHud)
        {
            return false;
        }

        OwnsHiddenHud = true;
        return true;
    }

    public bool Release(bool hudAvailable, bool playerDead, bool shipLeaving)
    {
        if (!OwnsHiddenHud)
        {
            return false;
        }

        // Ownership is dropped even when restoring is refused, so one hide leads to at most one
        // restore.
        OwnsHiddenHud = false;
        return hudAvailable && !playerDead && !shipLeaving;
    }
}
