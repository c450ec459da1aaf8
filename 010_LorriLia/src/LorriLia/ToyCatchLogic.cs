/*
 * Decides what a toy's catch does to a player and when an execution that follows must stop, and
 * works out the execution's timing and the camera turn toward the kill view. Decide picks
 * refusing, hitting or executing from the catch rule, health, damage and the hit gap; ExecutionEnd
 * is then checked with the hold distance and elapsed time until it returns something other than
 * None. Damage draws the hit and HealthAfterHit applies it, while ViewAngles, ViewBlend and
 * BlendedView move the victim's view to the kill view over ViewBlendSeconds.
 */
using System;

namespace LorriLia
{
    // Catch and execution rules free of the game. Distances are metres,
    // health actual HP, times seconds.
    internal static class ToyCatchLogic
    {
        internal const int FullHealth = 100;

        // The default execute threshold.
        internal const int DefaultExecuteAtHealthPercent = 25;

        internal const float ExecutionClipSpeed = 2f;

        // The fallback when an execute clip has no length.
        internal const float FallbackExecutionClipSeconds = 2f;

        internal const float ViewBlendSeconds = 0.2f;

        // The grace after the clip before an execution times out.
        internal const float KillGraceSeconds = 1f;

        // The hold's distances.
        internal const float MaxContactDistance = 3.5f;
        internal const float StandDistance = 1.213485f;
        /// <summary>
        /// MaxHoldDistance is StandDistance plus the 3.5-metre contact distance.
        /// </summary>
        internal const float MaxHoldDistance = 4.713485f;

        // A view within this many degrees of vertical takes its heading from
        // the up vector.
        internal const float NearVerticalDegrees = 5f;

        private const float DegreesPerRadian = 57.29578f;

        // An inclusive int draw, scaled, rounded and saturated.
        internal static int Damage(int min, int max, double roll, float multiplier)
        {
            // Negative bounds become 0 and reversed ones are swapped, so the draw always has a
            // valid inclusive range.
            min = Math.Max(0, min);
            max = Math.Max(0, max);
            if (max < min)
            {
                var swap = min; min = max; max = swap;
            }

            // The step is clamped to max - min so a roll of 1.0 still lands on max, and a negative
            // or NaN roll gives step 0. Range 10 to 20 with roll 0.5 gives floor(5.5) = 5, so 15;
            // a multiplier of 2 makes it 30.
            var steps = Math.Floor(roll * (max - min + 1));
            if (!(steps > 0)) steps = 0;
            var drawn = (int)Math.Min(steps, max - min) + min;
            if (!(multiplier > 0f)) return 0;
            // Math.Round with no mode rounds halves to even, and a product at or above
            // int.MaxValue saturates instead of wrapping.
            var product = Math.Round(drawn * (double)multiplier);
            return product >= int.MaxValue ? int.MaxValue : (int)product;
        }

        // A hit under 50 that would kill a player not critically injured
        // leaves them at five.
        internal static int HealthAfterHit(int health, int damage, bool criticallyInjured)
        {
            // Health 30 hit for 40 leaves 5; hit for 60, or while critically injured, it clamps to
            // 0. The upper clamp keeps a negative damage from lifting health past 100.
            int after = health - damage;
            if (after <= 0 && !criticallyInjured && damage < 50) return 5;
            return Math.Max(0, Math.Min(FullHealth, after));
        }

        internal static ToyCatchOutcome Decide(
            ToyCatchRule rule,
            int health,
            int damage,
            int executeAtHealthPercent,
            bool targetable,
            bool gapOpen,
            bool busy,
            out ToyCatchReason reason)
        {
            if (!targetable)
            {
                reason = ToyCatchReason.NotTargetable;
                return ToyCatchOutcome.Refuse;
            }
            if (gapOpen)
            {
                reason = ToyCatchReason.HitGap;
                return ToyCatchOutcome.Refuse;
            }

            // Compared in long so health times 100 cannot overflow; health 20 against 25 percent
            // is 2000 <= 2500, so ExecuteThreshold. The always rule is checked first, then the
            // threshold, then a lethal hit.
            long share = Math.Max(0, Math.Min(FullHealth, executeAtHealthPercent));
            var candidate = rule == ToyCatchRule.AlwaysExecute ? ToyCatchReason.ExecuteRule
                : health * 100L <= FullHealth * share ? ToyCatchReason.ExecuteThreshold
                : damage >= health ? ToyCatchReason.ExecuteLethal
                : ToyCatchReason.Hit;

            // A busy victim turns a wanted execution into a plain hit reported as HitBusy. An
            // execution goes ahead even at zero damage, since NoDamage is only checked after it.
            if (candidate != ToyCatchReason.Hit && !busy)
            {
                reason = candidate;
                return ToyCatchOutcome.Execute;
            }
            if (damage <= 0)
            {
                reason = ToyCatchReason.NoDamage;
                return ToyCatchOutcome.Refuse;
            }
            reason = candidate == ToyCatchReason.Hit ? ToyCatchReason.Hit : ToyCatchReason.HitBusy;
            return ToyCatchOutcome.Hit;
        }

        // The ordered ends of an execution. VictimDied is checked early and
        // so outlasts the later ends.
        internal static ToyExecutionEnd ExecutionEnd<T>(
            bool victimPresent,
            bool victimDead,
            bool victimControlled,
            bool toyDead,
            bool executing,
            bool roundEnding,
            float distance,
            T judged,
            Func<T, bool> targetable,
            float elapsedSeconds,
            float executionSeconds)
        {
            // Checked in this order and the first match wins, so a victim both gone and dead
            // reports VictimGone.
            if (!victimPresent) return ToyExecutionEnd.VictimGone;
            if (victimDead) return ToyExecutionEnd.VictimDied;
            if (!victimControlled) return ToyExecutionEnd.VictimLeft;
            if (toyDead) return ToyExecutionEnd.ToyDied;
            if (!executing) return ToyExecutionEnd.StateChanged;
            if (roundEnding) return ToyExecutionEnd.RoundEnding;
            if (HoldBroken(distance)) return ToyExecutionEnd.Escaped;
            if (!targetable(judged)) return ToyExecutionEnd.NotTargetable;
            // A 3-second clip runs 1.5 seconds at double speed and times out once 2.5 seconds have
            // elapsed.
            return elapsedSeconds >= executionSeconds + KillGraceSeconds
                ? ToyExecutionEnd.TimedOut : ToyExecutionEnd.None;
        }

        internal static bool ContactPlausible(float distance)
        {
            return distance <= MaxContactDistance;
        }

        internal static bool HoldBroken(float distance)
        {
            // Written as a negated comparison so a NaN distance counts as broken.
            return !(distance <= MaxHoldDistance);
        }

        internal static float ExecutionSeconds(float clipSeconds)
        {
            // A zero, negative or NaN clip length falls back to 2 seconds, which gives 1 second at
            // double speed.
            return (clipSeconds > 0f ? clipSeconds : FallbackExecutionClipSeconds)
                / ExecutionClipSpeed;
        }

        // A clip index from 1 through the clip count. The maximum draw stays
        // in range.
        internal static int AttackClipIndex(int clipCount, double roll)
        {
            // Four clips with roll 0.99 give floor(3.96) + 1 = 4, and a roll of 1.0 is clamped to
            // the same; a count of zero or less yields 1.
            int count = Math.Max(1, clipCount);
            var steps = Math.Floor(roll * clipCount);
            if (!(steps > 0)) steps = 0;
            return 1 + (int)Math.Min(steps, count - 1);
        }

        /// <summary>
        /// The Describe overloads map each value to readable text, and any value outside the listed
        /// members gets the default text.
        /// </summary>
        internal static string Describe(ToyCatchPath path)
        {
            return path switch
            {
                ToyCatchPath.Touch => "touch",
                ToyCatchPath.Masked => "masked touch",
                ToyCatchPath.Mannequin => "Mannequin touch",
                ToyCatchPath.Dash => "dash",
                ToyCatchPath.Lunge => "lunge",
                _ => "unknown path",
            };
        }

        internal static string Describe(ToyCatchReason reason)
        {
            return reason switch
            {
                ToyCatchReason.Hit => "no execution wanted",
                ToyCatchReason.HitBusy => "execution wanted but the victim is busy",
                ToyCatchReason.ExecuteRule => "the catch rule always executes",
                ToyCatchReason.ExecuteThreshold => "health at or under the execute share",
                ToyCatchReason.ExecuteLethal => "the hit would kill",
                ToyCatchReason.NotTargetable => "not targetable",
                ToyCatchReason.HitGap => "hit gap",
                ToyCatchReason.NoDamage => "no damage",
                _ => "unknown reason",
            };
        }

        internal static string Describe(ToyExecutionEnd end)
        {
            return end switch
            {
                ToyExecutionEnd.VictimGone => "aborted: the victim is gone",
                ToyExecutionEnd.VictimDied => "finished: the victim died",
                ToyExecutionEnd.VictimLeft => "aborted: the victim is no longer controlled",
                ToyExecutionEnd.ToyDied => "aborted: the toy died",
                ToyExecutionEnd.StateChanged => "aborted: the state left Executing",
                ToyExecutionEnd.RoundEnding => "aborted: the round is ending",
                ToyExecutionEnd.Escaped => "aborted: the victim got past the hold distance",
                ToyExecutionEnd.NotTargetable => "aborted: the victim is not targetable",
                ToyExecutionEnd.TimedOut => "aborted: the clip and the kill grace ran out",
                ToyExecutionEnd.Teleported => "aborted: the victim was teleported",
                ToyExecutionEnd.Despawned => "aborted: the toy despawned",
                _ => "still running",
            };
        }

        // Linear, clamped so a late frame cannot overshoot the kill angles.
        internal static float ViewBlend(float elapsedSeconds)
        {
            float linear = elapsedSeconds / ViewBlendSeconds;
            // A negative or NaN time gives 0; 0.1 seconds gives 0.5.
            return !(linear > 0f) ? 0f : Math.Min(linear, 1f);
        }

        // Forward x lands on view z, up y stays on view y, and z turns into
        // view x negated.
        internal static void KillViewAxis(
            float x, float y, float z,
            out float viewX, out float viewY, out float viewZ)
        {
            viewX = -z;
            viewY = y;
            viewZ = x;
        }

        // Heading and pitch in degrees. Near vertical, the heading comes from
        // the up vector instead of the forward one.
        internal static void ViewAngles(
            float forwardX, float forwardY, float forwardZ,
            float upX, float upY, float upZ,
            out float heading, out float pitch)
        {
            // Forward y is negated, so pitch is positive when forward points down; against the
            // horizontal length it stays within plus or minus 90.
            pitch = (float)Math.Atan2(-forwardY,
                Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ)) * DegreesPerRadian;
            // Within 5 degrees of straight up or down, or for a NaN pitch, the heading comes from
            // the up vector, negated when pitch is not positive.
            if (!(90f - Math.Abs(pitch) >= NearVerticalDegrees))
            {
                heading = pitch > 0f ? Heading(upX, upZ) : Heading(-upX, -upZ);
                return;
            }
            heading = Heading(forwardX, forwardZ);
        }

        // Wrapped headings interpolated on the shorter way round.
        internal static void BlendedView(
            float startHeading, float startPitch,
            float killHeading, float killPitch, float blend,
            out float heading, out float pitch)
        {
            // C# % keeps the dividend's sign, so the two corrections bring delta into -180 to 180.
            // Start 350 and kill 10 give -340, then 20, so the heading runs 350 to 370 rather than
            // back through 180.
            float delta = (killHeading - startHeading) % 360f;
            if (delta > 180f) delta -= 360f;
            else if (delta < -180f) delta += 360f;
            heading = startHeading + delta * blend;
            pitch = startPitch * (1f - blend) + killPitch * blend;
        }

        private static float Heading(float x, float z)
        {
            // Atan2(x, z): straight along z gives 0, straight along positive x gives 90.
            return (float)Math.Atan2(x, z) * DegreesPerRadian;
        }
    }
}
