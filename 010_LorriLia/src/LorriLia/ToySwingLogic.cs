using System;

namespace LorriLia
{
    // Judgements only, with no game types in them.
    //
    // Reach and the swinging cone need more than an aim ray: the gap to the body is level with the
    // reach, and a worker at the foot of the toy reads dead ahead of a ray cast from chest height.
    // Line of sight is the game's. The catching itself is ToyCatchLogic's.
    internal static class ToySwingLogic
    {
        internal const float DefaultReachMetres = 1.5f;
        internal const float DefaultAngleDegrees = 75f;
        internal const float TurnDegreesPerSecond = 250f;
        internal const float FallbackMeleeSeconds = 0.25f;

        // The worker's body.
        internal const float BodyRadius = 0.4f;
        internal const float BodyHalfHeight = 1.25f;
        internal const float BodyCentreHeight = 1.28f;

        /// <summary>
        /// A horizontal length below 0.1 mm is treated as no direction, which keeps the division in
        /// FlatYaw away from a near-zero length.
        /// </summary>
        private const double NoDirectionMetres = 0.0001;

        internal static bool ActsIn(ToyState state)
            => state == ToyState.Roaming || state == ToyState.Investigating || state == ToyState.Chasing;

        internal static bool Swings(ToyCatchPath path, bool dashing)
            => !dashing && (path == ToyCatchPath.Touch || path == ToyCatchPath.Masked
                || path == ToyCatchPath.Mannequin);

        /// <summary>
        /// A flinch outranks a swing in progress.
        /// </summary>
        internal static ToyCatchGate Gate(bool flinching, bool swinging)
        {
            if (flinching) return ToyCatchGate.Flinching;
            return swinging ? ToyCatchGate.Swinging : ToyCatchGate.Open;
        }

        // Where the clip puts its touch.
        internal static float HitSeconds(float meleeSeconds, float speed)
        {
            // A negative melee time means none was given and falls back to 0.25 s, but zero is
            // kept. For example, 0.5 s at speed 2 hits at 0.25 s. A zero or negative speed leaves
            // the time unscaled.
            var clip = meleeSeconds >= 0f ? meleeSeconds : FallbackMeleeSeconds;
            return speed > 0f ? clip / speed : clip;
        }

        // Held for whichever is later: the clip, or the touch.
        internal static float SwingSeconds(float clipSeconds, float hitSeconds, float speed)
            => Math.Max(clipSeconds > 0f
                ? (speed > 0f ? clipSeconds / speed : clipSeconds)
                : 0f, hitSeconds);

        /// <summary>
        /// The toy turns toward its victim only while neither a skill nor a dash is moving it.
        /// </summary>
        internal static bool Turns(bool skillOwnsMovement, bool dashing) => !skillOwnsMovement && !dashing;

        // A worker lost while held is lost in either direction.
        internal static bool VictimLeft(bool present, ulong clientIdAtStart, ulong clientId,
            bool controlled, bool dead)
            => !present || clientId != clientIdAtStart || (!controlled && !dead);

        // What interrupts a swing is named and checked in order, so a swing cannot run through a
        // flinch that happened to beat the end of it. Why it stopped is read from what the toy is now.
        internal static ToySwingEnd End(bool despawned, ToyState state, bool enemyDead, bool vanillaStunned,
            bool flinching, bool executing, bool dashing, bool skillAllows, bool victimLeft, bool roundEnding)
        {
            // Nothing else about a despawned toy is worth reading, so this check comes first.
            if (despawned) return ToySwingEnd.Despawned;

            if (state == ToyState.Dead || enemyDead) return ToySwingEnd.Died;
            if (state == ToyState.Stunned || vanillaStunned) return ToySwingEnd.Stunned;
            if (state == ToyState.Fleeing) return ToySwingEnd.Fled;
            if (flinching) return ToySwingEnd.Flinched;
            if (executing || state == ToyState.Executing) return ToySwingEnd.Executing;

            // The checks above name their own reason first, so a dead, stunned, fleeing or
            // executing toy never reports StateLeft.
            if (!ActsIn(state)) return ToySwingEnd.StateLeft;
            if (dashing) return ToySwingEnd.Dashing;
            if (!skillAllows) return ToySwingEnd.SkillRefuses;
            if (victimLeft) return ToySwingEnd.VictimLeft;

            // A round ending is checked last, so any other reason is reported ahead of it.
            return roundEnding ? ToySwingEnd.RoundEnding : ToySwingEnd.None;
        }

        // Nearest gap between a point and the target's box.
        internal static float Gap(float dx, float dy, float dz,
            float boxHalfX, float boxHalfY, float boxHalfZ, float bodyRadius, float bodyHalfHeight)
        {
            // On each axis the box grows by the body: by its radius across and by its half height
            // upright. Each axis counts zero when inside. For example, dx = 2 with a box half of
            // 0.5 leaves 2 − 0.5 − 0.4 = 1.1 m, inside the default 1.5 m reach.
            double px = Math.Max(Math.Abs(dx) - boxHalfX - bodyRadius, 0f);
            double py = Math.Max(Math.Abs(dy) - boxHalfY - bodyHalfHeight, 0f);
            double pz = Math.Max(Math.Abs(dz) - boxHalfZ - bodyRadius, 0f);
            return (float)Math.Sqrt(px * px + py * py + pz * pz);
        }

        /// <summary>
        /// The body's centre sits 1.28 m above the feet.
        /// </summary>
        internal static float BodyCentreY(float feetY) => feetY + BodyCentreHeight;

        internal static float BodyGap(float dx, float dy, float dz,
            float boxHalfX, float boxHalfY, float boxHalfZ)
            => Gap(dx, dy, dz, boxHalfX, boxHalfY, boxHalfZ, BodyRadius, BodyHalfHeight);

        // Horizontal angle between the toy's facing and the direction to the worker, or zero when
        // either has no horizontal length: straight up, or standing on the worker's feet.
        internal static float FlatYaw(float forwardX, float forwardZ, float toX, float toZ)
        {
            var forward = Math.Sqrt((double)forwardX * forwardX + (double)forwardZ * forwardZ);
            var toward = Math.Sqrt((double)toX * toX + (double)toZ * toZ);
            if (forward < NoDirectionMetres || toward < NoDirectionMetres)
                return 0f;

            var cosine = ((double)forwardX * toX + (double)forwardZ * toZ) / (forward * toward);
            // Rounding can push the cosine just past ±1, which would make Acos return NaN. The
            // result lies from 0 to 180 degrees.
            return (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine))) * 180.0 / Math.PI);
        }

        /// <summary>
        /// This is a horizontal test only, with the box grown by the body's radius. Height is
        /// ignored.
        /// </summary>
        internal static bool Overlaps(float dx, float dz, float boxHalfX, float boxHalfZ)
            => Math.Abs(dx) <= boxHalfX + BodyRadius && Math.Abs(dz) <= boxHalfZ + BodyRadius;

        // An overlapping worker is inside the cone whatever the direction says.
        internal static float ConeYaw(bool overlapping, float forwardX, float forwardZ, float toX, float toZ)
            => overlapping ? 0f : FlatYaw(forwardX, forwardZ, toX, toZ);

        // A direction shorter than 0.4 metres gives no heading, so turning on it does not spin the toy
        // for no reason.
        internal static bool TurnHeading(float toX, float toZ, out float headingDegrees)
        {
            var x = (double)toX;
            var z = (double)toZ;
            // Squared lengths are compared, so no square root is needed.
            if (x * x + z * z < (double)0.4f * 0.4f)
            {
                headingDegrees = 0f;
                return false;
            }

            // The heading is measured from +Z toward +X, from −180 to 180. For example, (1, 0)
            // gives 90.
            headingDegrees = (float)(Math.Atan2(x, z) * 180.0 / Math.PI);
            return true;
        }

        internal static ToySwingMiss Test<T>(bool targetable, bool gapOpen, float gap, float reach,
            float flatYaw, float angle, T judged, Func<T, bool> lineOfSight)
        {
            // The order of these checks decides which miss is reported.
            if (!targetable) return ToySwingMiss.NotTargetable;
            if (gapOpen) return ToySwingMiss.HitGap;
            // Written as a negation, so a NaN gap also counts as out of reach.
            if (!(gap <= reach)) return ToySwingMiss.OutOfReach;
            // The angle is the cone's full width, split to either side. The default 75 allows 37.5
            // degrees each way.
            if (flatYaw > angle * 0.5f) return ToySwingMiss.OutsideCone;
            // Line of sight is asked last, so the delegate is called only for a worker who passes
            // every other test.
            if (!lineOfSight(judged)) return ToySwingMiss.NoLineOfSight;
            return ToySwingMiss.None;
        }

        // A landed swing is decided by the same judgement the hugging path uses. Busy when the
        // victim's own dying animation is in the way, so nothing arrives twice.
        internal static ToyCatchOutcome Land(ToyCatchRule rule, int health, int damage, int executeAtHealthPercent,
            bool busy, out ToyCatchReason reason)
            => ToyCatchLogic.Decide(rule, health, damage, executeAtHealthPercent, true, false, busy, out reason);

        // The one refusal of the swing path: an execute without plausible contact.
        internal static ToySwingMiss Strike(ToyCatchOutcome outcome, bool contactPlausible)
            => outcome == ToyCatchOutcome.Execute && !contactPlausible ? ToySwingMiss.TooFarToExecute : ToySwingMiss.None;

        internal static string Describe(ToyCatchGate gate) => gate switch
        {
            ToyCatchGate.Flinching => "the toy flinches",
            ToyCatchGate.Swinging => "a swing is under way",
            _ => "open",
        };

        internal static string Describe(ToySwingMiss miss) => miss switch
        {
            ToySwingMiss.NotTargetable => "not targetable",
            ToySwingMiss.HitGap => "hit gap",
            ToySwingMiss.OutOfReach => "out of reach",
            ToySwingMiss.OutsideCone => "outside the cone",
            ToySwingMiss.NoLineOfSight => "no line of sight",
            ToySwingMiss.TooFarToExecute => "too far to execute",
            _ => "hit",
        };

        internal static string Describe(ToySwingEnd end) => end switch
        {
            ToySwingEnd.Despawned => "the toy despawned",
            ToySwingEnd.Died => "the toy died",
            ToySwingEnd.Stunned => "the toy is stunned",
            ToySwingEnd.Fled => "the toy flees",
            ToySwingEnd.Flinched => "the toy flinches",
            ToySwingEnd.Executing => "the toy executes",
            ToySwingEnd.StateLeft => "the state takes no touch",
            ToySwingEnd.Dashing => "a dash or lunge runs",
            ToySwingEnd.SkillRefuses => "the skill refuses",
            ToySwingEnd.VictimLeft => "the victim left",
            ToySwingEnd.RoundEnding => "the round is ending",
            _ => "the clip played out",
        };
    }
}
