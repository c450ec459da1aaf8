namespace BrataVex;

/// <summary>
/// The outcome of one spawn decision: the planned body it used, when its
/// anchor wakes, and where the decision came from.
/// </summary>
internal readonly struct Type05SpawnDecision
{
    public readonly Type05SpawnOutcome Outcome;

    /// <summary>Plan index of the planned body, -1 when none was produced.</summary>
    public readonly int Body;

    /// <summary>The anchor's wake offset, 0 when none.</summary>
    public readonly double WakeAt;
    public readonly Type05SpawnSource Source;

    public Type05SpawnDecision(Type05SpawnOutcome outcome, int body, double wakeAt, Type05SpawnSource source)
    {
        Outcome = outcome;
        Body = body;
        WakeAt = wakeAt;
        Source = source;
    }

    public static readonly Type05SpawnDecision None =
        new(Type05SpawnOutcome.None, -1, 0, Type05SpawnSource.Roll);
}
