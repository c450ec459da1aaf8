using ObnoTec.Shared;

namespace BeldaRa.AI;

// Clears the per-round state when the round starts, revives dead players or is destroyed, through
// the shared round-reset points that RoundResetPatches runs on StartOfRound.
internal static class ChoirRoundReset
{
    internal static void Register()
    {
        RoundReset.Register(RoundPoint.RoundEnded, "choir round state", ReviveDeadPlayersPrefix);
        RoundReset.Register(RoundPoint.SessionStarted, "choir round state", StartPrefix);
        RoundReset.Register(RoundPoint.SessionEnding, "choir round state", DestroyPrefix);
    }

    /// <summary>
    /// Runs before dead players are revived, so the mimic and devour state clears first. Only this
    /// path passes true.
    /// </summary>
    private static void ReviveDeadPlayersPrefix() => CrookedChoirAI.ResetRoundState(true);
    private static void StartPrefix() => CrookedChoirAI.ResetRoundState(false);
    private static void DestroyPrefix() => CrookedChoirAI.ResetRoundState(false);
}
