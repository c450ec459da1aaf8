/*
 * Tracks a hold on one captured victim and decides on each state whether to keep, release or
 * consume it. A default instance is inactive and always keeps. The hold lasts through Devour of
 * the same capture and corpse, and is consumed only in Recover once SnapIndex reaches 4 with the
 * completed capture matching; anything else releases.
 */
namespace BeldaRa.AI;

internal readonly struct ChoirSoldierHold
{
    internal readonly ChoirVictim Victim;
    internal readonly uint Capture;
    internal readonly bool Active;
    internal ChoirSoldierHold(ChoirVictim victim, uint capture)
    {
        Victim = victim;
        Capture = capture;
        Active = true;
    }

    internal ChoirHoldAction Reconcile(ChoirState state)
    {
        if (!Active) return ChoirHoldAction.Keep;
        if (state.Capture != Capture || state.Corpse != Victim) return ChoirHoldAction.Release;
        if (state.Phase == ChoirPhase.Devour) return ChoirHoldAction.Keep;
        if (state.Phase != ChoirPhase.Recover || state.SnapIndex < 4 || state.CompletedCapture != Capture) return ChoirHoldAction.Release;
        return ChoirHoldAction.Consume;
    }
}
