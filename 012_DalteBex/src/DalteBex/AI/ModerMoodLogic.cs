/*
 * Small immutable value types for the Moder AI: range and chance tuning, integer weights per mood,
 * a player identity made of slot and client id, and a tracked quarry with the time it was chosen.
 */
using ObnoTec.Shared;

namespace DalteBex.AI
{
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

    /// <summary>
    /// Maps each ModerMood to an integer weight. Of returns 0 for any mood other than the four
    /// listed, so such a mood gets no weight.
    /// </summary>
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
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Pairs a player slot with its client id, so a slot that later holds a different client is not
    /// treated as the same player.
    /// </summary>
    internal readonly struct ModerPlayer
    {
        internal readonly int Slot;
        internal readonly ulong Client;

        internal ModerPlayer(int slot, ulong client)
        {
            Slot = slot;
            Client = client;
        }

        internal bool IsSame(ModerPlayer other)
        {
            // A negative slot never matches anything, so None does not even match itself.
            return Slot >= 0 && Slot == other.Slot && Client == other.Client;
        }

        internal static readonly ModerPlayer None = new ModerPlayer(-1, 0UL);
    }

    /// <summary>
    /// A target player together with the time it was chosen. None uses the empty player and a time
    /// of 0.
    /// </summary>
    internal readonly struct ModerQuarry
    {
        internal readonly ModerPlayer Player;
        internal readonly float Since;

        internal ModerQuarry(ModerPlayer player, float since)
        {
            Player = player;
            Since = since;
        }

        internal int Slot
        {
            get
            {
                return Player.Slot;
            }
        }

        internal static readonly ModerQuarry None = new ModerQuarry(ModerPlayer.None, 0f);
    }
}
