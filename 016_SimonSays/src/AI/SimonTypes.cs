namespace SimonSays.AI
{
    /// <summary>
    /// The four commands. Values 0 to 3 are fixed: SimonRound packs them in two bits and
    /// Plugin.ActionClip indexes the clip slots by them.
    /// </summary>
    public enum ActionType
    {
        Jump = 0,
        Crouch = 1,
        Dance = 2,
        TurnAround = 3,
    }

    /// <summary>How two actions join: "and" in either order, "then" in that order.</summary>
    public enum RoundConnector
    {
        And = 0,
        Then = 1,
    }

    /// <summary>
    /// The behaviour states, as indices into the enemyBehaviourStates that Plugin builds
    /// (Roaming to Departing); DEPARTING is the last.
    /// </summary>
    public enum SimonState
    {
        ROAMING = 0,
        APPROACHING = 1,
        ZONING_IN = 2,
        WAITING_FOR_RESPONSE_BEFORE_SPEAKING = 3,
        JUDGING_RESPONSE = 4,
        FAILURE = 5,
        SUCCESS = 6,
        DEPARTING = 7,
    }
}
