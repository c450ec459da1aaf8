using System;
using HarmonyLib;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Runs what RoundReset holds at the game's points: StartOfRound.Start (a session starts),
    /// StartOfRound.ReviveDeadPlayers (the round is over, before the dead are revived) and
    /// StartOfRound.OnDestroy (back to the menu, before the round's objects go).
    /// </summary>
    internal static class RoundResetPatches
    {
        private static Action<string>? _onError;

        internal static void Install(Harmony harmony, Action<string> onError)
        {
            _onError = onError;
            Patch(harmony, "Start", nameof(SessionStarted), false);
            Patch(harmony, "ReviveDeadPlayers", nameof(RoundEnded), true);
            Patch(harmony, "OnDestroy", nameof(SessionEnding), true);
        }

        private static void Patch(Harmony harmony, string target, string patch, bool prefix)
        {
            var method = new HarmonyMethod(typeof(RoundResetPatches), patch);
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), target), prefix ? method : null, prefix ? null : method);
        }

        private static void SessionStarted() => RoundReset.Run(RoundPoint.SessionStarted, _onError);
        private static void RoundEnded() => RoundReset.Run(RoundPoint.RoundEnded, _onError);
        private static void SessionEnding() => RoundReset.Run(RoundPoint.SessionEnding, _onError);
    }
}
