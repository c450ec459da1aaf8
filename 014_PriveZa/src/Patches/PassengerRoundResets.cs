/*
 * Hands each of the Passenger's reset callbacks to the shared RoundReset under a readable label.
 * Each one is registered through RegisterRoundAndSession, covering cooldowns, per-effect round
 * state, voice, scene and muffle level.
 */
using ObnoTec.Shared;
using PriveZa.AI;
using PriveZa.AI.Voice;

namespace PriveZa.Patches;

/// <summary>
///     Registers this plugin's per-round and per-session state with the shared
///     round-boundary reset.
/// </summary>
internal static class PassengerRoundResets
{
    /// <summary>
    /// Registers thirteen labelled entries and runs none of the callbacks itself.
    /// </summary>
    internal static void Register()
    {
        RoundReset.RegisterRoundAndSession("input lock", PlayerInputLock.ClearAll);
        RoundReset.RegisterRoundAndSession("possession cooldowns", PoltergeistAI.ResetRoundState);
        RoundReset.RegisterRoundAndSession("scream cooldowns", PoltergeistAI.ResetScreamCooldowns);
        RoundReset.RegisterRoundAndSession("hallway drive-by cooldowns",
            PoltergeistAI.ResetHallwayCrossCooldowns);
        RoundReset.RegisterRoundAndSession("scrap throw", PoltergeistAI.ResetScrapThrowRoundState);
        RoundReset.RegisterRoundAndSession("lift", PoltergeistAI.ResetLiftRoundState);
        RoundReset.RegisterRoundAndSession("flight", PoltergeistAI.ResetFlightRoundState);
        RoundReset.RegisterRoundAndSession("lunge", PoltergeistAI.ResetLungeRoundState);
        RoundReset.RegisterRoundAndSession("roam memory", PoltergeistAI.ResetRoamRoundState);
        RoundReset.RegisterRoundAndSession("hidden director", PoltergeistAI.ResetDirectorRoundState);
        RoundReset.RegisterRoundAndSession("possessed voice", PossessedVoiceSender.EndAll);
        RoundReset.RegisterRoundAndSession("possession scene", PassengerPossessionScene.Clear);
        // Setting Level to zero makes PossessionMufflePatch's postfix return before it touches the
        // low-pass filter; the filter's current cutoff and enabled state are left as they are.
        RoundReset.RegisterRoundAndSession("possession muffle", () => PossessionMufflePatch.Level = 0f);
    }
}
