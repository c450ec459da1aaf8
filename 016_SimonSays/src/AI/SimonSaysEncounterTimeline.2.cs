/*
 * Stateless timing and decision helpers for an encounter: a three-step punishment sequence with a
 * start time for each step, a kill gate that reports the first reason a kill is refused, and
 * vanish-effect curves sampled by elapsed seconds. Callers own the clock. They step the punishment
 * with NextPunishBeat, compare elapsed time against PunishBeatAt, and pass elapsed vanish time
 * into the curve functions each frame.
 */
using System;
using UnityEngine;

namespace SimonSays.AI
{
    internal static class SimonSaysEncounterTimeline
    {
        internal enum PunishBeat
        {
            RedSnap,
            Blackout,
            Kill,
            Done
        }

        internal const PunishBeat FirstPunishBeat = PunishBeat.RedSnap;

        internal static float PunishKillAt => 1.8f;

        /// <summary>
        /// Steps RedSnap to Blackout to Kill; Kill and Done both map to Done, so repeated calls
        /// settle on Done and never loop back.
        /// </summary>
        internal static PunishBeat NextPunishBeat(PunishBeat beat)
        {
            switch (beat)
            {
                case PunishBeat.RedSnap:
                    return PunishBeat.Blackout;
                case PunishBeat.Blackout:
                    return PunishBeat.Kill;
                default:
                    return PunishBeat.Done;
            }
        }

        /// <summary>
        /// Start offsets in seconds from the punishment start: RedSnap at 0, Blackout at 1.5, and
        /// Kill or Done at PunishKillAt, which is 1.8.
        /// </summary>
        internal static float PunishBeatAt(PunishBeat beat)
        {
            switch (beat)
            {
                case PunishBeat.RedSnap:
                    return 0f;
                case PunishBeat.Blackout:
                    return 1.5f;
                default:
                    return PunishKillAt;
            }
        }

        /// <summary>
        /// The spotlight keeps full scale only during RedSnap and is zeroed from Blackout onward.
        /// </summary>
        internal static float PunishSpotlightScale(PunishBeat beat) => beat == PunishBeat.RedSnap ? 1f : 0f;

        internal enum KillVerdict
        {
            Kill,
            AlreadyKilled,
            EncounterStopped,
            RoundEnding,
            TargetInvalid
        }

        /// <summary>
        /// The checks run in a fixed order, so the first failing condition names the verdict; for
        /// example, a kill already sent while the encounter is also stopped reports AlreadyKilled.
        /// </summary>
        internal static KillVerdict DecideKill(bool killAlreadySent, bool encounterRunning, bool roundLive, bool targetValid)
        {
            if (killAlreadySent) return KillVerdict.AlreadyKilled;
            if (!encounterRunning) return KillVerdict.EncounterStopped;
            if (!roundLive) return KillVerdict.RoundEnding;
            if (!targetValid) return KillVerdict.TargetInvalid;
            return KillVerdict.Kill;
        }

        /// <summary>
        /// True only while the ship has landed and no ship phase, departure, new game load or full
        /// wipe is under way; any single flag ends the round.
        /// </summary>
        internal static bool RoundLive(bool shipHasLanded, bool inShipPhase, bool shipIsLeaving,
            bool newGameIsLoading, bool allPlayersDead)
            => shipHasLanded && !inShipPhase && !shipIsLeaving && !newGameIsLoading && !allPlayersDead;

        internal static float VanishFadeStart => 0.3f;
        internal static float VanishRenderersOffAt => 1.8f;
        /// <summary>
        /// Despawn comes 0.4 s after the renderers go off, so at 2.2 s.
        /// </summary>
        internal static float VanishDespawnAfter => VanishRenderersOffAt + 0.4f;
        internal static float VanishSmokeLifetime => 3.0f;

        /// <summary>
        /// Ramps from 0 to 1 between 0.3 s and 1.8 s; at 1.05 s it gives (1.05 - 0.3) / 1.5 = 0.5,
        /// and earlier or later times clamp to 0 or 1.
        /// </summary>
        internal static float VanishFadeWeight(float elapsed)
            => Clamp01((elapsed - VanishFadeStart) / 1.5f);

        internal static bool VanishRenderersVisible(float elapsed) => elapsed < VanishRenderersOffAt;

        internal static float VanishTint(float elapsed) => 1f - VanishFadeWeight(elapsed);
        /// <summary>
        /// At full weight the body shrinks to 70% of its scale and sinks 0.5 m.
        /// </summary>
        internal static float VanishScale(float elapsed) => 1f - 0.3f * VanishFadeWeight(elapsed);
        internal static float VanishSinkMetres(float elapsed) => 0.5f * VanishFadeWeight(elapsed);

        /// <summary>
        /// Linear rise to full alpha over 0.1 s, held until the renderers go off at 1.8 s, then a
        /// linear fall to zero at 3.0 s; at 2.4 s it gives 1 - 0.6 / 1.2 = 0.5.
        /// </summary>
        internal static float VanishSmokeAlpha(float elapsed)
        {
            if (elapsed <= 0f) return 0f;
            var attackAt = 0.1f;
            if (elapsed < attackAt) return elapsed / attackAt;
            var fullUntil = SimonSaysEncounterTimeline.VanishRenderersOffAt;
            var out0At = SimonSaysEncounterTimeline.VanishSmokeLifetime;
            if (elapsed <= fullUntil) return 1f;
            // The lifetime check also keeps the divisor below positive if the constants ever put
            // the smoke's end at or before the renderer cutoff.
            if (elapsed >= out0At || out0At <= fullUntil) return 0f;
            return 1f - (elapsed - fullUntil) / (out0At - fullUntil);
        }

        /// <summary>
        /// The flash starts at 1500 lumens and falls linearly to zero over 0.3 s; at 0.15 s it
        /// gives 750.
        /// </summary>
        internal static float PoofLightLumensAt(float elapsed)
        {
            var decaySeconds = 0.3f;
            if (elapsed <= 0f) return 1500f;
            if (elapsed >= decaySeconds) return 0f;
            return 1500f * (1f - elapsed / decaySeconds);
        }

        internal static bool PoofLightDone(float elapsed) => elapsed >= 0.3f;

        private static float Clamp01(float value)
            => Math.Max(0f, Math.Min(1f, value));
    }
}
