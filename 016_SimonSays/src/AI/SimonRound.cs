using System.Text;

namespace SimonSays.AI
{
    /// <summary>
    /// One voice line: one or two actions, optionally prefixed with
    /// "simon says", joined by "and" or "then".
    /// </summary>
    public struct SimonRound
    {
        /// <summary>True when the line starts with "simon says".</summary>
        public bool SimonSaid;
        public ActionType First;
        public ActionType Second;
        public bool HasSecond;
        /// <summary>Only meaningful when HasSecond.</summary>
        public RoundConnector Connector;

        /// <summary>
        /// A single action or an "and" pair is never ordered.
        /// </summary>
        public bool Ordered => HasSecond && Connector == RoundConnector.Then;

        /// <summary>True when the line names this action.</summary>
        public bool Names(ActionType action)
        {
            return First == action || (HasSecond && Second == action);
        }

        // Bit layout: 0 SimonSaid, 1 HasSecond, 2 Then, 3-4 First, 5-6 Second.
        public int Pack()
        {
            // ActionType values must fit in 2 bits, 0 to 3, and higher bits are dropped. For
            // example, SimonSaid, HasSecond, Then, First 2 and Second 1 pack to 1+2+4+16+32 = 55.
            // All values fall in 0 to 127.
            int packed = 0;
            if (SimonSaid) packed |= 1;
            if (HasSecond) packed |= 2;
            if (Connector == RoundConnector.Then) packed |= 4;
            packed |= ((int)First & 3) << 3;
            packed |= ((int)Second & 3) << 5;
            return packed;
        }

        /// <summary>
        /// With bit 2 clear, the connector reads back as And. Second is decoded even when HasSecond
        /// is false.
        /// </summary>
        public static SimonRound Unpack(int v)
        {
            SimonRound round = default(SimonRound);
            round.SimonSaid = (v & 1) != 0;
            round.HasSecond = (v & 2) != 0;
            round.Connector = (v & 4) != 0
                ? RoundConnector.Then
                : RoundConnector.And;
            round.First = (ActionType)((v >> 3) & 3);
            round.Second = (ActionType)((v >> 5) & 3);
            return round;
        }

        /// <summary>Readable form of the line.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (SimonSaid) sb.Append("simon says ");
            sb.Append(SimonSaysWords.Spell(First));
            if (HasSecond)
            {
                sb.Append(Connector == RoundConnector.Then
                    ? " then "
                    : " and ");
                sb.Append(SimonSaysWords.Spell(Second));
            }
            return sb.ToString();
        }
    }
}
