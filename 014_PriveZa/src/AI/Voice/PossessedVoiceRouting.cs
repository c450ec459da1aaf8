/*
 * Picks the route for a voice: sender-processed audio only gets spatial handling; otherwise
 * receiver DSP is used only when the listener effect is enabled.
 */
namespace PriveZa.AI.Voice;

internal static class PossessedVoiceRouting
{
    internal static PossessedVoiceRoute Choose(bool listenerEffectEnabled, bool senderProcessed)
    {
        if (senderProcessed) return PossessedVoiceRoute.SpatialOnly;
        return listenerEffectEnabled ? PossessedVoiceRoute.FallbackDsp : PossessedVoiceRoute.None;
    }

    internal static bool UsesReceiverDsp(PossessedVoiceRoute route)
        => route == PossessedVoiceRoute.FallbackDsp;
}
