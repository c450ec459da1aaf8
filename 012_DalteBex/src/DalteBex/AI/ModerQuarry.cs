namespace DalteBex.AI;

// A hunt target, by the player's slot and client id.
internal readonly struct ModerPlayer
{
    /// <summary>
    /// Slot -1 makes IsSame false for None, even when compared with itself.
    /// </summary>
    internal static readonly ModerPlayer None = new ModerPlayer(-1, 0);

    internal readonly int Slot;
    internal readonly ulong Client;

    internal ModerPlayer(int slot, ulong client)
    {
        Slot = slot;
        Client = client;
    }

    // Slot and client both have to match: a stale slot can name a later joiner.
    internal bool IsSame(ModerPlayer other)
    {
        // A negative slot never matches anything.
        return Slot >= 0 && Slot == other.Slot && Client == other.Client;
    }
}

// One hunt target together with the time it was picked.
internal readonly struct ModerQuarry
{
    /// <summary>
    /// The time for None is 0, so check Slot, not Since, to tell whether a target is set.
    /// </summary>
    internal static readonly ModerQuarry None = new ModerQuarry(ModerPlayer.None, 0f);

    internal readonly ModerPlayer Player;
    /// <summary>
    /// Uses the same clock as the caller that picked the target.
    /// </summary>
    internal readonly float Since;

    internal ModerQuarry(ModerPlayer player, float since)
    {
        Player = player;
        Since = since;
    }

    internal int Slot => Player.Slot;
}
