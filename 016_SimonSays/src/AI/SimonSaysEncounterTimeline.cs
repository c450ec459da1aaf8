/*
 * Holds the timing and decision rules for the punish and vanish sequences as constants and
 * stateless functions of elapsed seconds, so each caller supplies its own clock. The punish
 * sequence starts at FirstPunishBeat, is stepped with NextPunishBeat, and PunishBeatAt gives each
 * beat its time. Every vanish curve for tint, scale and sinking derives from one fade weight, so
 * they move together and finish when the renderers switch off.
 */
using System;

namespace SimonSays.AI
{
    /// <summary>
    /// Pure timing and decision rules used by the SimonSays punish and vanish
    /// sequences.
    /// </summary>
    internal static class SimonSaysEncounterTimeline
    {
        internal const PunishBeat FirstPunishBeat = PunishBeat.RedSnap;

        internal static float PunishKillAt => 1.8f;

        /// <summary>
        /// Advances RedSnap to Blackout to Kill; Kill, Done and any other value yield Done, so
        /// repeated calls settle there.
        /// </summary>
        internal static PunishBeat NextPunishBeat(PunishBeat beat)
        {
            switch (beat)
            {
                case PunishBeat.RedSnap: return PunishBeat.Blackout;
                case PunishBeat.Blackout: return PunishBeat.Kill;
                default: return PunishBeat.Done;
            }
        }

        /// <summary>
        /// Offsets from the start of the sequence: RedSnap at 0 s, Blackout at 1.5 s, and Kill,
        /// Done or anything else at PunishKillAt, 1.8 s.
        /// </summary>
        internal static float PunishBeatAt(PunishBeat beat)
        {
            switch (beat)
            {
                case PunishBeat.RedSnap: return 0f;
                case PunishBeat.Blackout: return 1.5f;
                default: return PunishKillAt;
            }
        }

        /// <summary>
        /// Full scale only during RedSnap; every later beat gets 0.
        /// </summary>
        internal static float PunishSpotlightScale(PunishBeat beat)
        {
            return beat == PunishBeat.RedSnap ? 1f : 0f;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one is reported, so a kill already
        /// sent is reported even when the round has also ended.
        /// </summary>
        internal static KillVerdict DecideKill(
            bool killAlreadySent, bool encounterRunning, bool roundLive, bool targetValid)
        {
            if (killAlreadySent) return KillVerdict.AlreadyKilled;
            if (!encounterRunning) return KillVerdict.EncounterStopped;
            if (!roundLive) return KillVerdict.RoundEnding;
            if (!targetValid) return KillVerdict.TargetInvalid;
            return KillVerdict.Kill;
        }

        /// <summary>
        /// Live only once the ship has landed; any one of the other four flags being set makes it
        /// false.
        /// </summary>
        internal static bool RoundLive(
            bool shipHasLanded, bool inShipPhase, bool shipIsLeaving,
            bool newGameIsLoading, bool allPlayersDead)
        {
            return shipHasLanded
                && !inShipPhase
                && !shipIsLeaving
                && !newGameIsLoading
                && !allPlayersDead;
        }

        internal static float VanishFadeStart => 0.3f;
        internal static float VanishRenderersOffAt => 1.8f;
        /// <summary>
        /// Despawn comes 0.4 s after the renderers turn off, at 2.2 s.
        /// </summary>
        internal static float VanishDespawnAfter => VanishRenderersOffAt + 0.4f;
        internal static float VanishSmokeLifetime => 3f;

        internal static float VanishFadeWeight(float elapsed)
        {
            // Weight is 0 until 0.3 s, then rises linearly over 1.5 s to reach 1 at 1.8 s, the
            // same moment the renderers turn off; e.g. elapsed 1.05 gives 0.75 / 1.5 = 0.5.
            return Clamp01((elapsed - VanishFadeStart) / 1.5f);
        }

        internal static bool VanishRenderersVisible(float elapsed)
        {
            return elapsed < VanishRenderersOffAt;
        }

        internal static float VanishTint(float elapsed)
        {
            return 1f - VanishFadeWeight(elapsed);
        }

        /// <summary>
        /// Shrinks to 70 % at full weight; a weight of 0.5 gives 0.85.
        /// </summary>
        internal static float VanishScale(float elapsed)
        {
            return 1f - 0.3f * VanishFadeWeight(elapsed);
        }

        /// <summary>
        /// Sinks up to 0.5 m; a weight of 0.5 gives 0.25 m.
        /// </summary>
        internal static float VanishSinkMetres(float elapsed)
        {
            return 0.5f * VanishFadeWeight(elapsed);
        }

        /// <summary>
        /// Smoke fades in over the first 0.1 s, holds at full until 1.8 s, then falls linearly to 0
        /// at 3 s; e.g. 2.4 s gives 1 - 0.6 / 1.2 = 0.5.
        /// </summary>
        internal static float VanishSmokeAlpha(float elapsed)
        {
            if (elapsed <= 0f) return 0f;
            const float fadeIn = 0.1f;
            if (elapsed < fadeIn) return elapsed / fadeIn;
            float holdUntil = VanishRenderersOffAt;
            float fadeOutEnd = VanishSmokeLifetime;
            if (elapsed <= holdUntil) return 1f;
            // The second test stops the division below from running when the lifetime does not
            // extend past the hold time.
            if (elapsed >= fadeOutEnd || fadeOutEnd <= holdUntil) return 0f;
            return 1f - (elapsed - holdUntil) / (fadeOutEnd - holdUntil);
        }

        /// <summary>
        /// Peak of 1500 lumens at or before 0, falling linearly to 0 at 0.3 s; e.g. 0.15 s gives
        /// 750.
        /// </summary>
        internal static float PoofLightLumensAt(float elapsed)
        {
            const float fadeStart = 0f;
            float lifetime = 0.3f;
            const float peakLumens = 1500f;
            if (elapsed <= fadeStart) return peakLumens;
            if (elapsed >= lifetime) return 0f;
            return peakLumens * (1f - elapsed / lifetime);
        }

        /// <summary>
        /// Uses the same 0.3 s lifetime as PoofLightLumensAt, so the light reports done exactly
        /// when its lumens reach 0.
        /// </summary>
        internal static bool PoofLightDone(float elapsed)
        {
            float lifetime = 0.3f;
            return elapsed >= lifetime;
        }

        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        internal enum KillVerdict
        {
            Kill = 0,
            AlreadyKilled = 1,
            EncounterStopped = 2,
            RoundEnding = 3,
            TargetInvalid = 4
        }

        internal enum PunishBeat
        {
            RedSnap = 0,
            Blackout = 1,
            Kill = 2,
            Done = 3
        }
    }
}
