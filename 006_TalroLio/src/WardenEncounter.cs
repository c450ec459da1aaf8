/*
 * Holds the Warden's encounter rules and the host-side spawn path. FlyingTVDamageVisual scales the
 * smoke emitters on the model to a damage stage and detaches the smoke and explosion effects when
 * the TV blows up. WardenGreetingGate, WardenComplianceGate and WardenHuntMemory are small
 * per-tick state machines: the caller feeds each one elapsed time and observations and reacts to
 * the flag or event it returns. WardenEncounterMath supplies the pure numbers behind them and the
 * visuals. FlyingTVManager is a persistent object that turns a debug key into host spawns and
 * places each spawned TV behind its target player.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Video;
using System.Collections.Concurrent;

namespace TalroLio
{
    /// <summary>
    /// Per-instance smoke and explosion driver; SetStage does nothing until Initialize has run, and
    /// after Explode it does nothing again.
    /// </summary>
    public sealed class FlyingTVDamageVisual : MonoBehaviour
    {
        internal const string SmokeAnchorName = "SmokeAnchor";
        internal const string ExplosionBurstName = "ExplosionBurst";
        /// <summary>
        /// Per-stage override tables must hold exactly this many entries, one for each stage 0
        /// through 5; any other length falls back to WardenEncounterMath.
        /// </summary>
        private const int StageTableLength = WardenEncounterMath.MaxDamageStage + 1;
        /// <summary>
        /// Extra wait after the longest smoke particle lifetime before the detached anchor is
        /// destroyed.
        /// </summary>
        private const float DetachedSmokeExtraSeconds = 0.5f;

        public Transform smokeAnchor;
        public ParticleSystem explosionBurst;
        /// <summary>
        /// Optional per-stage tables set in the inspector; see StageValue for when they are used.
        /// </summary>
        public float[] stageEmission;
        public float[] stageSize;

        private ParticleSystem[] _smokeSystems;
        /// <summary>
        /// Multipliers captured in Initialize; SetStage scales from these values so repeated calls
        /// do not compound.
        /// </summary>
        private float[] _authoredRateMultipliers;
        private float[] _authoredSizeMultipliers;

        public void Initialize(Transform visualRoot)
        {
            // The anchor and the burst are looked up by name under visualRoot only when they are
            // not already assigned.
            if (smokeAnchor == null)
            {
                smokeAnchor = Plugin.FindChildRecursive(visualRoot, SmokeAnchorName);
            }

            if (explosionBurst == null)
            {
                Transform burst = Plugin.FindChildRecursive(visualRoot, ExplosionBurstName);
                if (burst != null)
                {
                    explosionBurst = burst.GetComponent<ParticleSystem>();
                }
            }

            // All particle systems under the anchor, inactive ones included; with no anchor the
            // array is empty, so SetStage runs but changes nothing.
            _smokeSystems = smokeAnchor != null
                ? smokeAnchor.GetComponentsInChildren<ParticleSystem>(true)
                : Array.Empty<ParticleSystem>();
            _authoredRateMultipliers = new float[_smokeSystems.Length];
            _authoredSizeMultipliers = new float[_smokeSystems.Length];
            for (int i = 0; i < _smokeSystems.Length; i++)
            {
                ParticleSystem.EmissionModule emission = _smokeSystems[i].emission;
                ParticleSystem.MainModule main = _smokeSystems[i].main;
                _authoredRateMultipliers[i] = emission.rateOverTimeMultiplier;
                _authoredSizeMultipliers[i] = main.startSizeMultiplier;
            }

            // Starts at stage 0, which stops smoke emission.
            SetStage(0);
        }

        public void SetStage(int stage)
        {
            // Before Initialize or after Explode the array is null and the call is ignored.
            if (_smokeSystems == null)
            {
                return;
            }

            // The stage is clamped to 0..5; stage 0 stops emitting but lets existing particles
            // fade out.
            stage = WardenEncounterMath.DamageStage(stage);
            if (stage == 0)
            {
                for (int i = 0; i < _smokeSystems.Length; i++)
                {
                    if (_smokeSystems[i] != null)
                    {
                        _smokeSystems[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    }
                }

                return;
            }

            // Example without override tables: stage 3 gives rate 0.60 and size 0.80, so an
            // emitter made at 10 per second with size 2 becomes 6 per second with size 1.6.
            float rateMultiplier = StageValue(stageEmission, stage, WardenEncounterMath.SmokeEmissionMultiplier(stage));
            float sizeMultiplier = StageValue(stageSize, stage, WardenEncounterMath.SmokeSizeMultiplier(stage));
            for (int i = 0; i < _smokeSystems.Length; i++)
            {
                ParticleSystem particle = _smokeSystems[i];
                if (particle == null)
                {
                    continue;
                }

                ParticleSystem.EmissionModule emission = particle.emission;
                ParticleSystem.MainModule main = particle.main;
                emission.rateOverTimeMultiplier = _authoredRateMultipliers[i] * rateMultiplier;
                main.startSizeMultiplier = _authoredSizeMultipliers[i] * sizeMultiplier;
                if (!particle.isEmitting)
                {
                    // Play(false) starts only this system; nested systems are entries of their own
                    // in _smokeSystems.
                    particle.Play(false);
                }
            }
        }

        public void Explode()
        {
            if (smokeAnchor != null)
            {
                // Detach the smoke emitter from the moving TV, let already-born
                // particles finish their life on their own, and remove the anchor
                // once the longest one is gone.
                smokeAnchor.SetParent(null, true);
                // Example: emitters with start lifetimes of 2 and 3.5 seconds keep the detached
                // anchor alive for 4 seconds.
                float remaining = 0f;
                if (_smokeSystems != null)
                {
                    for (int i = 0; i < _smokeSystems.Length; i++)
                    {
                        ParticleSystem particle = _smokeSystems[i];
                        if (particle == null)
                        {
                            continue;
                        }

                        particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                        remaining = Mathf.Max(remaining, MaxValue(particle.main.startLifetime));
                    }
                }

                UnityEngine.Object.Destroy(smokeAnchor.gameObject, remaining + DetachedSmokeExtraSeconds);
                // Clearing these makes later SetStage and Explode calls skip the smoke.
                smokeAnchor = null;
                _smokeSystems = null;
            }

            if (explosionBurst != null)
            {
                Transform burst = explosionBurst.transform;
                // The burst is detached too, so it plays where the TV was; it is destroyed after
                // the longest duration plus start lifetime among its systems, e.g. duration 1 and
                // lifetime 2 give 3 seconds.
                burst.SetParent(null, true);
                float remaining = 0f;
                foreach (ParticleSystem particle in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particle.main;
                    remaining = Mathf.Max(remaining, main.duration + MaxValue(main.startLifetime));
                }

                // Play(true) starts the burst together with every child system.
                explosionBurst.Play(true);
                UnityEngine.Object.Destroy(burst.gameObject, remaining);
                explosionBurst = null;
            }
        }

        private static float StageValue(float[] table, int stage, float fallback)
        {
            // Uses the override only when the table has one entry per stage, otherwise the
            // computed fallback.
            return table != null && table.Length == StageTableLength ? table[stage] : fallback;
        }

        private static float MaxValue(ParticleSystem.MinMaxCurve curve)
        {
            // Upper bound of a MinMaxCurve: the constant, the larger of two constants, or the
            // curve multiplier for curve modes.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return curve.constantMax;
                default:
                    return curve.curveMultiplier;
            }
        }
    }

    // Host-side dwell tracker for the close-up greeting. Kept free of Unity types
    // so the accumulation and reset rules are unit-testable.
    internal sealed class WardenGreetingGate
    {
        /// <summary>
        /// True when the previous Tick saw the TV; the first visible tick after a gap starts the
        /// dwell at zero.
        /// </summary>
        private bool _wasVisible;

        internal float VisibleSeconds { get; private set; }

        /// <summary>
        /// Latches true on the tick the greeting fires; nothing in this class clears it.
        /// </summary>
        internal bool Greeted { get; private set; }

        // Called when the Warden starts a fresh close approach. Intentionally does
        // not clear Greeted: the once-per-session latch holds for the whole session.
        internal void RestartApproach()
        {
            VisibleSeconds = 0f;
            _wasVisible = false;
        }

        // True on the single tick the dwell and distance conditions are both met.
        // A lost TV view resets the dwell to zero.
        internal bool Tick(
            float deltaSeconds,
            float horizontalDistance,
            bool hasLineOfSight,
            float greetDistance,
            float requiredVisibleSeconds)
        {
            if (Greeted)
            {
                return false;
            }

            if (!hasLineOfSight)
            {
                VisibleSeconds = 0f;
                _wasVisible = false;
                return false;
            }

            // Example with 0.25 s ticks and 0.5 s required: the dwell reads 0, 0.25, 0.5, so the
            // third visible tick in a row qualifies. If the player is still beyond greetDistance,
            // the dwell keeps growing and the greeting fires on the first tick they are close
            // enough.
            VisibleSeconds = _wasVisible
                ? VisibleSeconds + Math.Max(0f, deltaSeconds)
                : 0f;
            _wasVisible = true;

            if (VisibleSeconds >= requiredVisibleSeconds
                && horizontalDistance <= greetDistance)
            {
                Greeted = true;
                return true;
            }

            return false;
        }
    }

    internal sealed class WardenComplianceGate
    {
        /// <summary>
        /// True when the previous tick was violating; the sustain timer only starts counting on the
        /// second violating tick in a row.
        /// </summary>
        private bool _wasViolating;

        internal bool WarningActive { get; private set; }

        /// <summary>
        /// Set once the half-grace repeat has been returned during the current warning.
        /// </summary>
        internal bool RepeatPlayed { get; private set; }

        /// <summary>
        /// Set by the first Warn and kept by RestartPhase; every later sustained violation returns
        /// Reoffend instead of another Warn.
        /// </summary>
        internal bool WarningSpent { get; private set; }

        internal float ViolationSeconds { get; private set; }

        /// <summary>
        /// Time spent violating while a warning is active; Attack fires when it reaches
        /// graceSeconds.
        /// </summary>
        internal float GraceElapsed { get; private set; }

        // True while the player owes a correction. Covers both a sustained violation
        // that has not yet produced a warning and a warning that has not expired.
        internal bool InfractionPending => WarningActive || _wasViolating;

        /// <summary>
        /// Clears everything, including the spent warning, unlike RestartPhase.
        /// </summary>
        internal void Reset()
        {
            WarningActive = false;
            RepeatPlayed = false;
            WarningSpent = false;
            ViolationSeconds = 0f;
            GraceElapsed = 0f;
            _wasViolating = false;
        }

        // Starts a new warning pass while preserving the session-wide warning spend.
        internal void RestartPhase()
        {
            bool warningSpent = WarningSpent;
            Reset();
            WarningSpent = warningSpent;
        }

        internal WardenComplianceEvent Tick(
            float deltaSeconds,
            bool violating,
            float sustainSeconds,
            float graceSeconds)
        {
            // A negative delta counts as zero.
            deltaSeconds = Math.Max(0f, deltaSeconds);

            if (!WarningActive)
            {
                if (!violating)
                {
                    ViolationSeconds = 0f;
                    _wasViolating = false;
                    return WardenComplianceEvent.None;
                }

                // Example with 0.5 s ticks and sustainSeconds 1: violating ticks read 0, 0.5, 1.0,
                // so the third in a row produces an event. A sustain of 0 fires on the first
                // violating tick.
                ViolationSeconds = _wasViolating
                    ? ViolationSeconds + deltaSeconds
                    : 0f;
                _wasViolating = true;

                if (ViolationSeconds < sustainSeconds)
                {
                    return WardenComplianceEvent.None;
                }

                // The sustain timer restarts in both outcomes, so a player who reoffends needs
                // another full sustain before the next Reoffend.
                ViolationSeconds = 0f;
                if (WarningSpent)
                {
                    return WardenComplianceEvent.Reoffend;
                }

                WarningSpent = true;
                WarningActive = true;
                GraceElapsed = 0f;
                RepeatPlayed = false;
                return WardenComplianceEvent.Warn;
            }

            // Complying during the grace window cancels the warning, but WarningSpent stays set.
            if (!violating)
            {
                WarningActive = false;
                GraceElapsed = 0f;
                _wasViolating = false;
                return WardenComplianceEvent.Cancel;
            }

            // Example with graceSeconds 4 and 1 s ticks: 1 gives None, 2 gives RepeatWarn, 3 None,
            // 4 Attack. Attack is tested first, so a tick that crosses both thresholds at once
            // skips the repeat.
            GraceElapsed += deltaSeconds;
            if (GraceElapsed >= graceSeconds)
            {
                // _wasViolating stays true after Attack, so InfractionPending holds and the next
                // violating tick adds straight to ViolationSeconds.
                WarningActive = false;
                GraceElapsed = 0f;
                return WardenComplianceEvent.Attack;
            }

            if (!RepeatPlayed && GraceElapsed >= graceSeconds * 0.5f)
            {
                RepeatPlayed = true;
                return WardenComplianceEvent.RepeatWarn;
            }

            return WardenComplianceEvent.None;
        }
    }

    /// <summary>
    /// Chase memory: whether the target is in contact, how long contact has been lost, and which
    /// pursuit phase applies; Begin starts a chase in contact.
    /// </summary>
    internal sealed class WardenHuntMemory
    {
        internal WardenHuntPhase Phase { get; private set; }

        internal float SecondsWithoutContact { get; private set; }

        internal bool InContact { get; private set; }

        internal void Begin()
        {
            Phase = WardenHuntPhase.Chasing;
            SecondsWithoutContact = 0f;
            InContact = true;
        }

        internal WardenHuntEvent Tick(
            float deltaSeconds,
            bool lineOfSight,
            bool insideReacquireCone,
            bool reachedLastSeen,
            float persistSeconds)
        {
            // While chasing, any line of sight keeps contact; in any other phase the target must
            // also be inside the reacquire cone.
            bool contact = lineOfSight && (Phase == WardenHuntPhase.Chasing
                || insideReacquireCone);
            InContact = contact;

            // Contact resets the timer; regaining it from any phase other than Chasing returns
            // Reacquire.
            if (contact)
            {
                SecondsWithoutContact = 0f;
                if (Phase == WardenHuntPhase.Chasing)
                {
                    return WardenHuntEvent.None;
                }

                Phase = WardenHuntPhase.Chasing;
                return WardenHuntEvent.Reacquire;
            }

            SecondsWithoutContact += Math.Max(0f, deltaSeconds);
            // GiveUp is checked before any phase change and does not change Phase, so it is
            // returned on every tick without contact until Begin or contact. With persistSeconds 0
            // the first lost tick returns GiveUp and LoseContact never fires.
            if (SecondsWithoutContact >= Math.Max(0f, persistSeconds))
            {
                return WardenHuntEvent.GiveUp;
            }

            // The first lost tick while chasing moves to Tracking; Tracking becomes Searching once
            // the caller reports reaching the last seen spot, and Searching then waits for contact
            // or GiveUp.
            if (Phase == WardenHuntPhase.Chasing)
            {
                Phase = WardenHuntPhase.Tracking;
                return WardenHuntEvent.LoseContact;
            }

            if (Phase == WardenHuntPhase.Tracking && reachedLastSeen)
            {
                Phase = WardenHuntPhase.Searching;
                return WardenHuntEvent.Search;
            }

            return WardenHuntEvent.None;
        }
    }

    // Pure encounter rules, kept free of Unity types so the smoke-stage table,
    // tilt cap and close-up timing are unit-testable.
    internal static class WardenEncounterMath
    {
        internal const int MaxDamageStage = 5;
        internal const float MaxTiltDegrees = 25f;

        // Display stage from the hit count. Stage 5 means destroyed; anything
        // beyond is clamped.
        internal static int DamageStage(int survivingHits)
        {
            // Example: -2 gives 0, 3 gives 3, 9 gives 5.
            return Math.Max(0, Math.Min(survivingHits, MaxDamageStage));
        }

        // Tilt per hit, capped at 25 degrees.
        internal static float TiltDegrees(int stage, float tiltPerHitDegrees)
        {
            // Example with 7 degrees per hit: stage 3 tilts 21, stage 4 would be 28 and is capped
            // at 25; a negative per-hit value gives 0.
            return Math.Min(
                MaxTiltDegrees,
                DamageStage(stage) * Math.Max(0f, tiltPerHitDegrees));
        }

        // Pure helpers used to drive continuous smoke from the damage stage
        // without a particle system.
        internal static float SmokeEmissionMultiplier(int stage)
        {
            // Emission grows by 0.2 per stage and reaches 1 at stage 5.
            switch (DamageStage(stage))
            {
                case 1: return 0.20f;
                case 2: return 0.40f;
                case 3: return 0.60f;
                case 4: return 0.80f;
                case 5: return 1.00f;
                default: return 0f; // 0 = no smoke
            }
        }

        internal static float SmokeSizeMultiplier(int stage)
        {
            // Size is 0.5 plus 0.1 per stage for stages 1 to 5.
            switch (DamageStage(stage))
            {
                case 1: return 0.60f;
                case 2: return 0.70f;
                case 3: return 0.80f;
                case 4: return 0.90f;
                case 5: return 1.00f;
                default: return 0f; // 0 = no smoke
            }
        }

        // Continuous flame loop: silent at 0, then 30% + 10% per stage
        // (stage5=70%).
        internal static float SmokeLoopVolume(int stage)
        {
            int clamped = DamageStage(stage);
            // Example: stage 3 gives 0.30 + 0.10 * 2 = 0.50.
            return clamped <= 0f ? 0f : 0.30f + 0.10f * (clamped - 1);
        }

        // One tick of the exit-rise ascent, clamped so the floating body never
        // pokes through a low facility ceiling. Rise is reclaimed as hover height
        // reaches the ceiling: body top stays ceilingMargin below it.
        // ceilingHeightAboveFloor is null when nothing overhead was detected.
        internal static float ExitRiseStep(
            float currentOffset,
            float deltaSeconds,
            float riseSpeed,
            float maxRise,
            float hoverHeight,
            float bodyHalfHeight,
            float? ceilingHeightAboveFloor,
            float ceilingMargin)
        {
            // Clearance is the largest offset that keeps the body top ceilingMargin below the
            // ceiling; with no ceiling it is unlimited.
            float clearance = ceilingHeightAboveFloor.HasValue
                ? ceilingHeightAboveFloor.Value - ceilingMargin - bodyHalfHeight - hoverHeight
                : float.PositiveInfinity;
            float next = currentOffset + Math.Max(0f, deltaSeconds) * Math.Max(0f, riseSpeed);
            // Example: ceiling 4, margin 0.2, half-height 0.675 and hover 2 give clearance 1.125;
            // from offset 1, 0.5 s at speed 1 gives 1.5, which is under maxRise 3 but cut to
            // 1.125. An offset already above clearance drops to it, and a negative clearance
            // yields 0.
            return Math.Max(0f, Math.Min(Math.Min(next, Math.Max(0f, maxRise)), clearance));
        }

        // Close-up screen-takeover weight over an encounter clock:
        //   0 -> 1 smoothstep over inSeconds
        //   hold at 1 for holdSeconds
        //   1 -> 0 smoothstep over outSeconds
        // Negative elapsed means the takeover has not started and returns 0.
        internal static float CloseUpWeight(
            float elapsed,
            float inSeconds,
            float holdSeconds,
            float outSeconds)
        {
            if (elapsed < 0f)
            {
                return 0f;
            }

            inSeconds = Math.Max(0f, inSeconds);
            holdSeconds = Math.Max(0f, holdSeconds);
            outSeconds = Math.Max(0f, outSeconds);

            // The division runs only when 0 <= elapsed < inSeconds, so inSeconds is positive
            // there; a zero-length phase is simply skipped.
            if (elapsed < inSeconds)
            {
                float t = elapsed / inSeconds;
                // Smoothstep 3t² - 2t³. Example with in 1, hold 2 and out 1: elapsed 0.5 gives
                // 0.5, 2 gives 1, 3.5 gives 0.5, and 4 or more gives 0.
                return t * t * (3f - 2f * t);
            }

            elapsed -= inSeconds;
            if (elapsed < holdSeconds)
            {
                return 1f;
            }

            elapsed -= holdSeconds;
            if (elapsed < outSeconds)
            {
                float t = elapsed / outSeconds;
                return 1f - t * t * (3f - 2f * t);
            }

            return 0f;
        }

        // Strike contact reach: the vertical offset must be within tolerance and
        // the horizontal distance within reach.
        internal static bool IsWithinStrikeReach(
            float horizontalDistance,
            float heightAboveFloor,
            float reach,
            float verticalTolerance)
        {
            // The absolute value lets the target be above or below by up to the tolerance.
            return Math.Abs(heightAboveFloor) <= verticalTolerance
                && horizontalDistance <= reach;
        }
        // Yaw-only change toward target, at most maxDegreesPerSecond over
        // deltaSeconds, taking the short arc.
        internal static float SlewYaw(
            float currentDegrees,
            float targetDegrees,
            float maxDegreesPerSecond,
            float deltaSeconds)
        {
            float limit = Math.Max(0f, maxDegreesPerSecond) * Math.Max(0f, deltaSeconds);
            // Example: current 170, target -170, 90 degrees per second over 0.1 s. The raw
            // difference -340 wraps to +20, the step is capped at 9, and the result is 179, moving
            // across the 180 seam rather than back through 0.
            float delta = WrapDegrees(targetDegrees - currentDegrees);
            return WrapDegrees(currentDegrees + Math.Max(-limit, Math.Min(limit, delta)));
        }

        // Bounded hold for a video that finished while the Warden is still grading
        // the player. One observation interval covers the largest possible
        // transport skew.
        internal static bool HoldsVideoCompletion(
            bool infractionPending,
            float secondsPastEnd,
            float sustainSeconds,
            float graceSeconds,
            float observationIntervalSeconds)
        {
            // Example: sustain 1, grace 3 and interval 0.5 give a 4.5 s limit; with an infraction
            // pending, 4 s past the end still holds and 4.5 s does not. With no infraction pending
            // it never holds.
            float limit = Math.Max(0f, sustainSeconds)
                + Math.Max(0f, graceSeconds)
                + Math.Max(0f, observationIntervalSeconds);
            return infractionPending && secondsPastEnd < limit;
        }

        // A hit in the attack state reseeds the hunt, unless the attacker is the
        // target the Warden is already chasing.
        internal static bool ShouldReseedHuntOnHit(
            bool isAttackState,
            bool attackerIsTarget,
            WardenHuntPhase phase)
        {
            // Outside the attack state this is always false. A hit from anyone other than the
            // target always reseeds, and a hit from the target reseeds only in a phase other than
            // Chasing.
            return isAttackState && (!attackerIsTarget || phase != WardenHuntPhase.Chasing);
        }

        // Broad approach-cone gate. A zero-length vector cannot express a
        // direction, so it accepts.
        internal static bool IsWithinCone(
            float forwardX,
            float forwardY,
            float forwardZ,
            float directionX,
            float directionY,
            float directionZ,
            float halfAngleDegrees)
        {
            float forwardLen = forwardX * forwardX + forwardY * forwardY + forwardZ * forwardZ;
            float directionLen = directionX * directionX + directionY * directionY + directionZ * directionZ;
            // Squared lengths under 0.001 count as having no direction.
            if (forwardLen < 0.001f || directionLen < 0.001f)
            {
                return true;
            }

            float dot = forwardX * directionX + forwardY * directionY + forwardZ * directionZ;
            float cos = (float)Math.Cos(halfAngleDegrees * Math.PI / 180.0);
            // Compares the cosine of the angle between the vectors with the cosine of the
            // half-angle. Example: a half-angle of 60 gives 0.5, so perpendicular vectors (cosine
            // 0) fall outside.
            return dot / (float)Math.Sqrt(forwardLen * directionLen) >= cos;
        }

        // Phase-specific look-away gate. Until the video begins, the smaller
        // stop-and-watch cone applies; once the video begins, the larger video
        // cone applies.
        internal static bool IsLookingAway(
            WardenGazePhase phase,
            float viewX,
            float viewY,
            float viewZ,
            float toScreenX,
            float toScreenY,
            float toScreenZ,
            float stopCheckAngleDegrees,
            float videoAngleDegrees)
        {
            // Any phase other than Video uses the stop-check angle; a zero-length view or
            // to-screen vector counts as looking at the screen, because the cone accepts it.
            float angle = phase == WardenGazePhase.Video
                ? videoAngleDegrees
                : stopCheckAngleDegrees;
            return !IsWithinCone(
                viewX,
                viewY,
                viewZ,
                toScreenX,
                toScreenY,
                toScreenZ,
                angle);
        }

        private static float WrapDegrees(float degrees)
        {
            // C# % keeps the sign of the dividend, so results land in (-180, 180]. Example: 540
            // becomes 180, 190 becomes -170, -180 becomes 180.
            degrees %= 360f;
            if (degrees > 180f)
            {
                return degrees - 360f;
            }

            if (degrees <= -180f)
            {
                return degrees + 360f;
            }

            return degrees;
        }
    }

    /// <summary>
    /// Persistent MonoBehaviour that polls the debug spawn key; the static spawn methods work
    /// without an instance, and they only spawn on the server.
    /// </summary>
    internal sealed class FlyingTVManager : MonoBehaviour
    {
        private static FlyingTVManager _instance;
        /// <summary>
        /// Unscaled time before which another debug key press is ignored.
        /// </summary>
        private float _debugCooldownUntil;
        internal static void EnsureInstance()
        {
            // Reuses the cached instance or one already in the scene before creating a new object
            // that survives scene loads.
            if (_instance != null)
            {
                return;
            }

            FlyingTVManager existing = FindObjectOfType<FlyingTVManager>();
            if (existing != null)
            {
                _instance = existing;
                return;
            }

            GameObject go = new GameObject("TalroLioManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FlyingTVManager>();
        }

        private void Update()
        {
            // Enabled is null until the config is bound; a null key entry is treated as not
            // pressed.
            if (FlyingTVConfig.Enabled == null || !FlyingTVConfig.Enabled.Value)
            {
                return;
            }

            if (FlyingTVConfig.DebugSpawnKey == null || !FlyingTVConfig.DebugSpawnKey.Value.IsDown())
            {
                return;
            }

            if (Time.unscaledTime < _debugCooldownUntil)
            {
                return;
            }

            // A 0.75 s cooldown on unscaled time, so it is unaffected by time scale; it starts
            // even when the press is refused below.
            _debugCooldownUntil = Time.unscaledTime + 0.75f;
            if (!IsServer())
            {
                // Clients only get a tip; spawning is host-only.
                HUDManager.Instance?.DisplayTip(
                    "FLYING TV",
                    "Only the host can debug-spawn the flying TV.",
                    true,
                    false,
                    "LC_Tip1");
                return;
            }

            int spawned = SpawnForAllLivingPlayers();
            // The tip is shown as a warning when nothing spawned.
            HUDManager.Instance?.DisplayTip(
                "FLYING TV",
                spawned > 0 ? $"Spawned {spawned} flying TV event(s)." : "No living players available.",
                spawned <= 0,
                false,
                "LC_Tip1");
        }

        internal static int SpawnForAllLivingPlayers(string videoName = null, float durationSeconds = -1f)
        {
            // Returns 0 unless this is the server, the enemy type exists, the Warden is enabled
            // and a round is under way. Each per-player call repeats these checks and can still
            // refuse, e.g. for a player outside the facility or one already engaged.
            if (!IsServer() || Plugin.FlyingTVEnemyType == null || StartOfRound.Instance == null)
            {
                return 0;
            }

            if (!FlyingTVConfig.Enabled.Value)
            {
                Plugin.Log.LogWarning("[FlyingTV] Spawn refused: Warden is disabled by config on the host.");
                return 0;
            }

            if (!IsRoundInProgress())
            {
                Plugin.Log.LogWarning("[FlyingTV] Spawn refused: no round is in progress (in orbit, landing or leaving).");
                return 0;
            }

            int spawned = 0;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (players == null)
            {
                return 0;
            }

            for (int i = 0; i < players.Length; i++)
            {
                if (!IsValidLivingPlayer(players[i]))
                {
                    continue;
                }

                if (SpawnForPlayerIndex(i, videoName, durationSeconds))
                {
                    spawned++;
                }
            }

            return spawned;
        }

        internal static bool SpawnForPlayer(PlayerControllerB player, string videoName = null, float durationSeconds = -1f)
        {
            if (player == null || StartOfRound.Instance == null)
            {
                return false;
            }

            // Finds the player's index by reference in allPlayerScripts; a player who is not in
            // the array returns false.
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] == player)
                {
                    return SpawnForPlayerIndex(i, videoName, durationSeconds);
                }
            }

            return false;
        }

        internal static bool SpawnForPlayerIndex(int targetPlayerIndex, string videoName = null, float durationSeconds = -1f)
        {
            if (!IsServer() || Plugin.FlyingTVEnemyType == null || StartOfRound.Instance == null)
            {
                return false;
            }

            if (!FlyingTVConfig.Enabled.Value)
            {
                Plugin.Log.LogWarning("[FlyingTV] Spawn refused: Warden is disabled by config on the host.");
                return false;
            }

            if (!IsRoundInProgress())
            {
                Plugin.Log.LogWarning("[FlyingTV] Spawn refused: no round is in progress (in orbit, landing or leaving).");
                return false;
            }

            // An out-of-range index yields null and fails the living-player check.
            PlayerControllerB target = GetPlayer(targetPlayerIndex);
            if (!IsValidLivingPlayer(target))
            {
                return false;
            }

            // The encounter only runs for players inside the facility.
            if (!target.isInsideFactory || target.isInHangarShipRoom)
            {
                Plugin.Log.LogWarning($"[FlyingTV] Spawn refused for player index {targetPlayerIndex}: they are not inside the facility.");
                return false;
            }

            // One TV per target: any spawned FlyingTVAi already engaged with this index blocks a
            // second one.
            if (HasActiveTVForTarget(targetPlayerIndex))
            {
                return false;
            }

            Vector3 spawnPosition = BuildSpawnPosition(target);
            Quaternion lookRotation = BuildLookRotation(spawnPosition, target);
            RoundManager roundManager = RoundManager.Instance;
            EnemyType enemyType = Plugin.FlyingTVEnemyType;

            // Only the yaw of the look rotation is passed to the spawn.
            NetworkObjectReference spawnRef = roundManager.SpawnEnemyGameObject(
                spawnPosition,
                lookRotation.eulerAngles.y,
                -1,
                enemyType);

            NetworkObject networkObject;
            FlyingTVAi ai;
            // The spawn reference must resolve to a NetworkObject that carries FlyingTVAi before
            // the TV can be counted and initialized.
            if (!spawnRef.TryGet(out networkObject) || !networkObject.TryGetComponent(out ai))
            {
                Plugin.Log.LogError("[FlyingTV] Cannot spawn: the spawned prefab has no NetworkObject or FlyingTVAi.");
                return false;
            }

            // Count the new enemy toward both the inside power and the total
            // spawned power.
            roundManager.currentEnemyPower += enemyType.PowerLevel;
            roundManager.currentEnemyPowerNoDeaths += enemyType.PowerLevel;

            networkObject.gameObject.name = $"FlyingTV_Target{targetPlayerIndex}";
            // Server-side setup gets the target index, the resolved video name and a duration
            // where a non-positive request falls back to config.
            ai.InitializeServer(
                targetPlayerIndex,
                ResolveVideoName(videoName),
                ResolveDuration(durationSeconds));

            Plugin.Log.LogInfo(
                $"[FlyingTV] Spawned for player index {targetPlayerIndex} at {spawnPosition}; " +
                $"inside enemy power now {roundManager.currentEnemyPower}.");
            return true;
        }

        private static bool IsRoundInProgress()
        {
            StartOfRound round = StartOfRound.Instance;
            // A round counts as in progress only with both managers present, outside the ship
            // phase, after landing and before the ship starts leaving.
            return RoundManager.Instance != null
                && round != null
                && !round.inShipPhase
                && round.shipHasLanded
                && !round.shipIsLeaving;
        }

        internal static PlayerControllerB GetPlayer(int playerIndex)
        {
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // Null for a missing StartOfRound or an index outside the array.
            if (players == null || playerIndex < 0 || playerIndex >= players.Length)
            {
                return null;
            }

            return players[playerIndex];
        }

        internal static bool IsServer()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        }

        internal static bool IsValidLivingPlayer(PlayerControllerB player)
        {
            // Null, uncontrolled and dead players are all rejected.
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        private static bool HasActiveTVForTarget(int targetPlayerIndex)
        {
            var allEnemies = RoundManager.Instance.SpawnedEnemies;
            // SpawnedEnemies is populated with EnemyAI instances; our type extends
            // EnemyAI directly, so cast and probe IsEngagedWith.
            for (int i = 0; i < allEnemies.Count; i++)
            {
                var enemy = allEnemies[i] as FlyingTVAi;
                // The object cast keeps a plain reference check, while the second test uses
                // Unity's overloaded equality, which also treats a destroyed enemy as null.
                if ((object)enemy != null && enemy != null && enemy.IsEngagedWith(targetPlayerIndex))
                {
                    return true;
                }
            }

            return false;
        }

        private static Vector3 BuildSpawnPosition(PlayerControllerB target)
        {
            // Example: a player at the origin facing +Z yields (±6, 7, -24): 24 m behind, 6 m to a
            // random side and 7 m up.
            Vector3 behind = FlatDirection(target.transform.forward, Vector3.forward);
            Vector3 side = FlatDirection(target.transform.right, Vector3.right);
            float sideSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            return target.transform.position - behind * 24f + side * 6f * sideSign + Vector3.up * 7f;
        }

        internal static Quaternion BuildLookRotation(Vector3 fromPosition, PlayerControllerB target)
        {
            // Aims at a point 1.4 above the target's transform; with no target the expression
            // reduces to Vector3.forward.
            Vector3 screenDirection = target != null
                ? target.transform.position + Vector3.up * 1.4f - fromPosition
                : fromPosition + Vector3.forward - fromPosition;
            if (screenDirection.sqrMagnitude < 0.001f)
            {
                screenDirection = Vector3.forward;
            }

            return BuildScreenFacingRotation(screenDirection.normalized);
        }

        internal static Vector3 FlatDirection(Vector3 direction, Vector3 fallback)
        {
            // Drops the vertical part; a nearly vertical input, such as a view straight down, uses
            // the fallback instead.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = fallback;
            }

            direction.y = 0f;
            return direction.normalized;
        }

        internal static Quaternion BuildScreenFacingRotation(Vector3 screenDirection)
        {
            screenDirection.y = 0f;
            if (screenDirection.sqrMagnitude < 0.001f)
            {
                screenDirection = Vector3.forward;
            }

            // Yaw-only look rotation combined with the inverse of the screen's local facing, so
            // the screen's facing axis points along the direction; that local facing is the
            // identity, so this equals the plain look rotation.
            return Quaternion.LookRotation(screenDirection.normalized, Vector3.up)
                * Quaternion.Inverse(GetScreenLocalFacingRotation());
        }

        internal static Vector3 GetScreenFacingDirection(Transform tvTransform)
        {
            if (tvTransform == null)
            {
                return Vector3.forward;
            }

            // Horizontal world direction of the screen; falls back to the transform's forward,
            // then to world forward, when no horizontal length is left.
            Vector3 direction = tvTransform.rotation * GetScreenLocalFacingDirection();
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = tvTransform.forward;
            }

            direction.y = 0f;
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        }

        internal static Vector3 GetScreenLocalFacingDirection()
        {
            return GetScreenLocalFacingRotation() * Vector3.forward;
        }

        private static Quaternion GetScreenLocalFacingRotation()
        {
            // Identity rotation: the screen faces the model's local +Z.
            return Quaternion.Euler(0f, 0f, 0f);
        }

        private static string ResolveVideoName(string requested)
        {
            // The choice of video, including for a null request, is left to
            // FlyingTVConfig.ResolveVideoSource.
            return FlyingTVConfig.ResolveVideoSource(requested);
        }

        private static float ResolveDuration(float requested)
        {
            // Example: 12 returns 12, while -1 or 0 returns the configured duration clamped to at
            // least 0, or 0 if that entry is not bound.
            if (requested > 0f)
            {
                return requested;
            }

            return FlyingTVConfig.PlaybackDurationSeconds == null
                ? 0f
                : Mathf.Max(0f, FlyingTVConfig.PlaybackDurationSeconds.Value);
        }
    }
}
