/*
 * Per-player bookkeeping and small decisions for how the eye reacts to distant stares and
 * retreats. EyePlayerDeadlines stores per-player expiry times and backs both EyeStareIgnore, which
 * treats an ignored player's stare as looking away, and EyePersonalSpace, which picks the nearest
 * looking-away player within range. EyeFarStareRoll picks leave or attack from one random value.
 * EyeRetreatPlanner spreads candidate headings and picks the option farthest from the threat, and
 * EyeRetreatTracker times a retreat and reports whether to continue, leave or treat it as blocked.
 */
using System;

namespace EyeMonster
{
    /// <summary>
    /// Exactly one variate is drawn; a sample other than Staring consumes no
    /// roll.
    /// </summary>
    internal static class EyeFarStareRoll
    {
        public static EyeFarStareOutcome Decide(
            EyeStareSample sampleAtWarn,
            Func<float> roll01,
            float leaveChance)
        {
            if (sampleAtWarn != EyeStareSample.Staring)
                return EyeFarStareOutcome.None;

            // The roll is clamped into [0, 1), with NaN becoming 0. With leaveChance 0.25, a roll
            // of 0.2 leaves and 0.3 attacks. A chance of 1 or more always leaves, while a
            // non-positive or NaN chance always attacks.
            float value = roll01.Invoke();
            if (!(value > 0f))
                value = 0f;
            if (value >= 1f)
                value = 0.99999994f;

            float clampedChance = leaveChance > 0f ? Math.Min(1f, leaveChance) : 0f;
            return value < clampedChance
                ? EyeFarStareOutcome.Leave
                : EyeFarStareOutcome.Attack;
        }
    }

    internal sealed class EyePlayerDeadlines
    {
        private float[] _until = Array.Empty<float>();
        private bool[] _set = Array.Empty<bool>();

        public void Set(int playerId, float until)
        {
            if (playerId < 0)
                return;
            // Arrays grow to playerId + 1 on demand. Setting again overwrites the earlier
            // deadline.
            if (playerId >= _until.Length)
            {
                Array.Resize(ref _until, playerId + 1);
                Array.Resize(ref _set, playerId + 1);
            }
            _until[playerId] = until;
            _set[playerId] = true;
        }

        /// <summary>
        /// The deadline is exclusive: set until 5, it is inactive at now 5.
        /// </summary>
        public bool IsActive(int playerId, float now)
            => playerId >= 0
               && playerId < _set.Length
               && _set[playerId]
               && now < _until[playerId];

        public void Forget(int playerId)
        {
            if (playerId < 0 || playerId >= _set.Length)
                return;
            _set[playerId] = false;
            _until[playerId] = 0f;
        }

        public void Clear()
        {
            Array.Clear(_until, 0, _until.Length);
            Array.Clear(_set, 0, _set.Length);
        }
    }

    /// <summary>
    /// Per-player stare timeout.
    /// </summary>
    internal sealed class EyeStareIgnore
    {
        private readonly EyePlayerDeadlines _ignoredUntil = new EyePlayerDeadlines();

        /// <summary>
        /// Negative or NaN durations become 0, which expires at once because IsActive needs now
        /// &lt; until.
        /// </summary>
        public void Ignore(int playerId, float now, float seconds)
            => _ignoredUntil.Set(playerId, now + (seconds > 0f ? seconds : 0f));

        public bool IsIgnored(int playerId, float now)
            => _ignoredUntil.IsActive(playerId, now);

        /// <summary>
        /// Only Staring is downgraded to Away; StaringClose passes through even while the player is
        /// ignored.
        /// </summary>
        public EyeStareSample Filter(int playerId, EyeStareSample sample, float now)
            => sample == EyeStareSample.Staring && IsIgnored(playerId, now)
                ? EyeStareSample.Away
                : sample;

        public void Forget(int playerId) => _ignoredUntil.Forget(playerId);

        public void Clear() => _ignoredUntil.Clear();
    }

    internal sealed class EyePersonalSpace
    {
        private readonly EyePlayerDeadlines _cooldownUntil = new EyePlayerDeadlines();

        /// <summary>
        /// Considers only players sampled as Away, within range and off cooldown, and returns the
        /// nearest, with ties going to the lower index. It returns -1 if none qualify. NaN
        /// distances fail the range test. Picking does not start a cooldown; MarkTriggered does,
        /// for 4 s.
        /// </summary>
        public int Pick(EyeStareSample[] samples, float[] distances, float range, float now)
        {
            if (!(range > 0f) || samples == null || distances == null)
                return -1;

            int count = Math.Min(samples.Length, distances.Length);
            int candidate = -1;
            float closest = 0f;
            for (int i = 0; i < count; i++)
            {
                float distance = distances[i];
                if (samples[i] != EyeStareSample.Away
                    || !(distance <= range)
                    || OnCooldown(i, now))
                {
                    continue;
                }

                if (candidate == -1 || distance < closest)
                {
                    candidate = i;
                    closest = distance;
                }
            }
            return candidate;
        }

        public void MarkTriggered(int playerId, float now)
            => _cooldownUntil.Set(playerId, now + 4f);

        public bool OnCooldown(int playerId, float now)
            => _cooldownUntil.IsActive(playerId, now);

        public void Forget(int playerId) => _cooldownUntil.Forget(playerId);

        public void Clear() => _cooldownUntil.Clear();
    }

    internal readonly struct EyeRetreatCandidate
    {
        public EyeRetreatCandidate(
            bool reachable,
            float moveDistance,
            float distanceFromThreat)
        {
            Reachable = reachable;
            MoveDistance = moveDistance;
            DistanceFromThreat = distanceFromThreat;
        }

        public bool Reachable { get; }

        public float MoveDistance { get; }

        public float DistanceFromThreat { get; }
    }

    internal static class EyeRetreatPlanner
    {
        /// <summary>
        /// Alternates offsets around the away heading. Example: count 5 with spread 90 uses step
        /// 22.5 and gives offsets 0, +22.5, -22.5, +45 and -45. Count 4 uses step 30 and gives +15,
        /// -15, +45 and -45. Results are wrapped to [0, 360).
        /// </summary>
        public static void FanYaws(
            float awayYawDegrees,
            float spreadDegrees,
            float[] yawsDegrees,
            int count)
        {
            if (yawsDegrees == null)
                return;
            count = Math.Min(count, yawsDegrees.Length);
            if (count <= 0)
                return;
            if (!float.IsFinite(awayYawDegrees))
                awayYawDegrees = 0f;

            float spread = spreadDegrees > 0f ? Math.Min(360f, spreadDegrees) : 0f;
            float step = count > 1 ? spread / (count - 1) : 0f;
            bool hasCentre = (count & 1) == 1;
            for (int i = 0; i < count; i++)
            {
                int position = hasCentre ? i - 1 : i;
                float offset = 0f;
                if (position >= 0)
                {
                    float side = position / 2 + (hasCentre ? 1f : 0.5f);
                    offset = ((position % 2) == 0 ? side : -side) * step;
                }
                yawsDegrees[i] = WrapDegrees(awayYawDegrees + offset);
            }
        }

        /// <summary>
        /// Picks the reachable candidate that moves at least minMoveDistance and ends farthest from
        /// the threat, with ties going to the first. NaN distances never win. A non-positive count
        /// returns -1.
        /// </summary>
        public static int Pick(
            EyeRetreatCandidate[] candidates,
            int count,
            float minMoveDistance)
        {
            if (candidates == null)
                return -1;
            count = Math.Min(count, candidates.Length);
            if (!(minMoveDistance > 0f))
                minMoveDistance = 0f;

            int best = -1;
            float bestDistance = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                EyeRetreatCandidate candidate = candidates[i];
                if (!candidate.Reachable
                    || !(candidate.MoveDistance >= minMoveDistance)
                    || !(candidate.DistanceFromThreat > bestDistance))
                {
                    continue;
                }
                best = i;
                bestDistance = candidate.DistanceFromThreat;
            }
            return best;
        }

        /// <summary>
        /// Same rule over usable nodes: the greatest distance from the threat wins, the first on
        /// ties, and -1 when none are usable.
        /// </summary>
        public static int PickLeaveNode(
            float[] distancesFromThreat,
            bool[] usable,
            int count)
        {
            if (distancesFromThreat == null || usable == null)
                return -1;
            count = Math.Min(count, Math.Min(distancesFromThreat.Length, usable.Length));
            int best = -1;
            float bestDistance = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                if (!usable[i] || !(distancesFromThreat[i] > bestDistance))
                    continue;
                best = i;
                bestDistance = distancesFromThreat[i];
            }
            return best;
        }

        /// <summary>
        /// The remainder keeps the input's sign, so -30 becomes 330. A tiny negative remainder can
        /// round to exactly 360 after adding, which the last check maps to 0.
        /// </summary>
        private static float WrapDegrees(float degrees)
        {
            float wrapped = degrees % 360f;
            if (wrapped < 0f)
                wrapped += 360f;
            return wrapped >= 360f ? 0f : wrapped;
        }
    }

    internal sealed class EyeRetreatTracker
    {
        private float _anchorX;
        private float _anchorZ;
        private float _windowElapsed;

        public float Elapsed { get; private set; }

        public float NoSightElapsed { get; private set; }

        /// <summary>
        /// Must run before the first Tick so the progress anchor starts at the retreat's origin.
        /// </summary>
        public void Begin(float x, float z)
        {
            _anchorX = x;
            _anchorZ = z;
            _windowElapsed = 0f;
            Elapsed = 0f;
            NoSightElapsed = 0f;
        }

        public EyeRetreatOutcome Tick(
            float dt,
            float x,
            float z,
            bool targetAlive,
            float targetDistance,
            bool hasLineOfSight,
            float leaveDistance,
            float maxSeconds,
            bool navigationReady)
        {
            if (!(dt > 0f))
                dt = 0f;
            Elapsed += dt;
            NoSightElapsed = hasLineOfSight ? 0f : NoSightElapsed + dt;

            // While navigation is not ready the anchor follows the body and the progress window
            // restarts, so stalls are measured only while navigating.
            if (navigationReady)
                _windowElapsed += dt;
            else
            {
                _anchorX = x;
                _anchorZ = z;
                _windowElapsed = 0f;
            }

            // Leave checks come before the progress check, in this order: target gone or out of
            // range, 1.5 s without sight, then the time limit. A NaN maxSeconds also leaves.
            if (!targetAlive || targetDistance > leaveDistance)
                return EyeRetreatOutcome.Leave;
            if (NoSightElapsed >= 1.5f)
                return EyeRetreatOutcome.Leave;
            if (!(Elapsed < maxSeconds))
                return EyeRetreatOutcome.Leave;

            // Every 1.5 s of navigation the body must have moved at least 0.3 from the anchor; a
            // 0.2 move gives 0.04 < 0.09 and Blocked. Blocked keeps the old anchor and window, so
            // later ticks keep reporting it until the body moves far enough.
            if (navigationReady && _windowElapsed >= 1.5f)
            {
                float dx = x - _anchorX;
                float dz = z - _anchorZ;
                float minDistance = 0.3f;
                if (dx * dx + dz * dz < minDistance * minDistance)
                    return EyeRetreatOutcome.Blocked;

                _anchorX = x;
                _anchorZ = z;
                _windowElapsed = 0f;
            }
            return EyeRetreatOutcome.Continue;
        }
    }
}
