using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Shared
{
    /// <summary>The game's points where per-round and per-session state is reset.</summary>
    internal enum RoundPoint
    {
        /// <summary>The round is over, before the dead players are revived.</summary>
        RoundEnded,
        /// <summary>A session starts: the ship's scene is loaded.</summary>
        SessionStarted,
        /// <summary>The session ends: back to the menu.</summary>
        SessionEnding,
    }

    /// <summary>
    /// Named reset callbacks per point, run by RoundResetPatches. A name stands once per point:
    /// registering it again replaces it.
    /// </summary>
    internal static class RoundReset
    {
        private static readonly List<(RoundPoint Point, string Name, Action Action)> Entries = new List<(RoundPoint, string, Action)>();

        internal static void Register(RoundPoint point, string name, Action action)
        {
            Entries.RemoveAll(e => e.Point == point && e.Name == name);
            Entries.Add((point, name, action));
        }

        /// <summary>Runs at the end of every round and at every session start.</summary>
        internal static void RegisterRoundAndSession(string name, Action action)
        {
            Register(RoundPoint.RoundEnded, name, action);
            Register(RoundPoint.SessionStarted, name, action);
        }

        /// <summary>
        /// Runs the point's callbacks in registration order. A failing one is reported through
        /// onError and the rest still run.
        /// </summary>
        internal static void Run(RoundPoint point, Action<string>? onError)
        {
            foreach (var entry in Entries.Where(e => e.Point == point).ToArray())
            {
                try { entry.Action(); }
                catch (Exception ex) { onError?.Invoke($"[RoundReset] '{entry.Name}' failed at {point}: {ex}"); }
            }
        }
    }
}
