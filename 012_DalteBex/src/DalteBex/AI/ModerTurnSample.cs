/*
 * Immutable snapshot of an animator's turn status: whether the current or the next state is a turn
 * state, whether a transition is running, and the turn and transition times.
 */
namespace DalteBex.AI;

internal readonly struct ModerTurnSample
{
    internal readonly bool InTurnState;
    internal readonly bool NextIsTurnState;
    internal readonly bool InTransition;
    internal readonly float TurnTime;
    internal readonly float TransitionTime;

    internal ModerTurnSample(bool inTurnState, bool nextIsTurnState, bool inTransition, float turnTime,
        float transitionTime)
    {
        InTurnState = inTurnState;
        NextIsTurnState = nextIsTurnState;
        InTransition = inTransition;
        TurnTime = turnTime;
        TransitionTime = transitionTime;
    }
}
