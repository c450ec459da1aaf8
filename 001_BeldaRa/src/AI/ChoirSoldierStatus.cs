/*
 * Holds a capture status awaiting delivery; Due is true only while pending, in an eating phase,
 * with a nonzero capture matching both the state's capture and victim.
 */
namespace BeldaRa.AI;

internal readonly struct ChoirSoldierStatus
{
    internal readonly ChoirVictim Victim;
    internal readonly uint Capture;
    internal readonly ChoirCaptureStatus Status;
    internal readonly bool Pending;
    internal ChoirSoldierStatus(ChoirVictim victim, uint capture, ChoirCaptureStatus status)
    {
        Victim = victim;
        Capture = capture;
        Status = status;
        Pending = true;
    }

    internal bool Due(ChoirState state) => Pending && ChoirStateReducer.Eating(state.Phase) && Capture != 0u && state.Capture == Capture && state.Victim == Victim;
}
