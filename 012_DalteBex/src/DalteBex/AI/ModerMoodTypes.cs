/*
 * Declares the four moods with fixed numeric values, a read-only set of five range and chance
 * settings, and a per-mood weight table. ModerMoodWeights.Of maps a mood to its weight.
 */
namespace DalteBex.AI;

public enum ModerMood
{
    /// <summary>
    /// The explicit values keep each mood's number fixed even if members are reordered.
    /// </summary>
    Hunt = 0,
    Stalk = 1,
    Stare = 2,
    Siege = 3
}

internal readonly struct ModerTuning
{
    internal readonly float ChargeMinRange;
    internal readonly float ChargeMaxRange;
    internal readonly float StareFleeChance;
    internal readonly float CloseAttackRange;
    internal readonly float StareChargeRange;

    internal ModerTuning(float chargeMinRange, float chargeMaxRange, float stareFleeChance, float closeAttackRange, float stareChargeRange)
    {
        ChargeMinRange = chargeMinRange;
        ChargeMaxRange = chargeMaxRange;
        StareFleeChance = stareFleeChance;
        CloseAttackRange = closeAttackRange;
        StareChargeRange = stareChargeRange;
    }
}

// Each mood's own chance weight.
internal readonly struct ModerMoodWeights
{
    internal readonly int Hunt;
    internal readonly int Stalk;
    internal readonly int Stare;
    internal readonly int Siege;

    internal ModerMoodWeights(int hunt, int stalk, int stare, int siege)
    {
        Hunt = hunt;
        Stalk = stalk;
        Stare = stare;
        Siege = siege;
    }

    internal int Of(ModerMood mood)
    {
        switch (mood)
        {
            case ModerMood.Hunt: return Hunt;
            case ModerMood.Stalk: return Stalk;
            case ModerMood.Stare: return Stare;
            case ModerMood.Siege: return Siege;
        }

        // Any value outside the four named moods, such as (ModerMood)7, gets a weight of 0.
        return 0;
    }
}
