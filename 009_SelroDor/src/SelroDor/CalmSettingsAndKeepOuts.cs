namespace SelroDor;

/// <summary>
/// The Crestfowl's calm tuning: how wary it is, the scrap offering, inspecting, and settling
/// after a ride.
/// </summary>
internal struct CalmSettings
{
    internal float WaryMinRange;
    /// <summary>
    /// Wariness spans 2.4 to 10 m; the minimum equals PersonalSpace.
    /// </summary>
    internal float WaryMaxRange;
    internal float StillSpeed;
    internal float DisruptRange;
    /// <summary>
    /// Held apart from AngerSettings.PersonalSpace; both default to 2.4, so changing one leaves the
    /// other as it is.
    /// </summary>
    internal float PersonalSpace;
    internal bool ScrapOfferingEnabled;
    internal float OfferingRange;
    internal float InspectSeconds;
    internal float PostRideSettleSeconds;

    internal static readonly CalmSettings Default = new CalmSettings
    {
        WaryMinRange = 2.4f,
        WaryMaxRange = 10f,
        StillSpeed = 1.2f,
        DisruptRange = 8f,
        PersonalSpace = 2.4f,
        ScrapOfferingEnabled = true,
        OfferingRange = 10f,
        InspectSeconds = 7f,
        PostRideSettleSeconds = 12f,
    };
}

/// <summary>
/// The Crestfowl's anger tuning: voices, sprinting and rushing that anger it.
/// </summary>
internal struct AngerSettings
{
    internal bool VoiceAngersIt;
    internal float VoiceAngerLoudness;
    internal float VoiceAngerRange;
    internal float SprintSpeed;
    internal float RushRange;
    internal float RushClosingMetres;
    internal float PersonalSpace;

    internal static readonly AngerSettings Default = new AngerSettings
    {
        VoiceAngersIt = true,
        VoiceAngerLoudness = 0.75f,
        VoiceAngerRange = 10f,
        SprintSpeed = 6f,
        RushRange = 7f,
        RushClosingMetres = 0.75f,
        PersonalSpace = 2.4f,
    };
}
