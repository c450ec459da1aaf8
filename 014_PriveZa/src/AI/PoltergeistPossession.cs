/*
 * Pure decision logic for ending a possession, kept apart from Unity objects. Callers snapshot
 * server state into PossessionServerFacts or per-frame lock state into PossessionLockFacts. They
 * pass the snapshot by readonly reference to TryServerEnd or LockBreak and get back an enum
 * reason. Both methods test conditions in a fixed order, so when several conditions hold at once,
 * the earliest one decides the reported reason.
 */
namespace PriveZa.AI
{
    // Facts the server holds about a possessed victim, evaluated by
    // PoltergeistPossessionRelease.TryServerEnd without touching Unity objects.
    internal readonly struct PossessionServerFacts
    {
        public readonly bool VictimPresent;
        public readonly bool VictimDead;
        public readonly bool VictimControlled;
        public readonly int VictimHealth;
        /// <summary>
        /// The victim's health must be strictly below this value to end the possession; health
        /// equal to the floor keeps it going.
        /// </summary>
        public readonly int HealthFloor;
        public readonly float SecondsRemaining;
        public readonly bool VictimHeldByEnemy;
        public readonly bool VictimInsideFactory;
        public readonly bool CreatureOutside;
        public readonly bool VictimInShipSafety;
        // Squared distance the victim moved during the sampling period.
        public readonly float MovedSqrDistance;
        /// <summary>
        /// A plain distance; TryServerEnd squares it before comparing it with MovedSqrDistance.
        /// </summary>
        public readonly float TeleportDistance;

        public PossessionServerFacts(
            bool victimPresent,
            bool victimDead,
            bool victimControlled,
            int victimHealth,
            int healthFloor,
            float secondsRemaining,
            bool victimHeldByEnemy,
            bool victimInsideFactory,
            bool creatureOutside,
            bool victimInShipSafety,
            float movedSqrDistance,
            float teleportDistance)
        {
            VictimPresent = victimPresent;
            VictimDead = victimDead;
            VictimControlled = victimControlled;
            VictimHealth = victimHealth;
            HealthFloor = healthFloor;
            SecondsRemaining = secondsRemaining;
            VictimHeldByEnemy = victimHeldByEnemy;
            VictimInsideFactory = victimInsideFactory;
            CreatureOutside = creatureOutside;
            VictimInShipSafety = victimInShipSafety;
            MovedSqrDistance = movedSqrDistance;
            TeleportDistance = teleportDistance;
        }
    }

    // Facts the possession lock checks every frame, evaluated by
    // PoltergeistPossessionRelease.LockBreak.
    internal readonly struct PossessionLockFacts
    {
        public readonly bool Configured;
        public readonly bool PlayerPresent;
        public readonly bool PlayerDead;
        public readonly bool PlayerControlled;
        public readonly bool CreaturePresent;
        public readonly bool CreatureDead;
        /// <summary>
        /// Compared with PlayerClientId; any mismatch breaks the lock as VictimChanged.
        /// </summary>
        public readonly ulong PossessedClientId;
        public readonly ulong PlayerClientId;
        public readonly float SecondsRemaining;

        public PossessionLockFacts(
            bool configured,
            bool playerPresent,
            bool playerDead,
            bool playerControlled,
            bool creaturePresent,
            bool creatureDead,
            ulong possessedClientId,
            ulong playerClientId,
            float secondsRemaining)
        {
            Configured = configured;
            PlayerPresent = playerPresent;
            PlayerDead = playerDead;
            PlayerControlled = playerControlled;
            CreaturePresent = creaturePresent;
            CreatureDead = creatureDead;
            PossessedClientId = possessedClientId;
            PlayerClientId = playerClientId;
            SecondsRemaining = secondsRemaining;
        }
    }

    internal static class PoltergeistPossessionRelease
    {
        // A remaining time at or below this value means the lock outlived its timer.
        internal const float LockFailsafeSecondsRemaining = -2f;

        // Checks the natural end reasons in order: victim lost, health floor,
        // timeout, held by another enemy, facility mismatch, ship safety and
        // teleport. Returns false while the possession should continue.
        internal static bool TryServerEnd(in PossessionServerFacts f, out PossessionEndReason reason)
        {
            // Order matters. With health 10, floor 15 and the timer already at 0, the result is
            // VictimHealthFloor, not Expired, because the health check comes first.
            if (!f.VictimPresent || f.VictimDead || !f.VictimControlled)
            {
                reason = PossessionEndReason.VictimLost;
            }
            else if (f.VictimHealth < f.HealthFloor)
            {
                reason = PossessionEndReason.VictimHealthFloor;
            }
            else if (f.SecondsRemaining <= 0f)
            {
                reason = PossessionEndReason.Expired;
            }
            else if (f.VictimHeldByEnemy)
            {
                reason = PossessionEndReason.VictimHeldByEnemy;
            }
            else if (f.VictimInsideFactory == f.CreatureOutside)
            {
                reason = PossessionEndReason.VictimLeftFacility;
            }
            else if (f.VictimInShipSafety)
            {
                reason = PossessionEndReason.VictimInShipSafety;
            }
            else if (f.MovedSqrDistance > f.TeleportDistance * f.TeleportDistance)
            {
                reason = PossessionEndReason.VictimTeleported;
            }
            else
            {
                // The out parameter must be assigned on every path; this value means nothing when
                // the method returns false.
                reason = PossessionEndReason.Expired;
                return false;
            }
            return true;
        }

        // The possession lock's per-frame breakage check; reads only
        // PossessionLockFacts fields.
        internal static PossessionLockBreak LockBreak(in PossessionLockFacts f)
        {
            if (!f.Configured)
            {
                return PossessionLockBreak.NotConfigured;
            }

            if (!f.PlayerPresent)
            {
                return PossessionLockBreak.PlayerMissing;
            }

            if (f.PlayerDead)
            {
                return PossessionLockBreak.VictimDead;
            }

            if (!f.PlayerControlled)
            {
                return PossessionLockBreak.VictimNotControlled;
            }

            if (!f.CreaturePresent)
            {
                return PossessionLockBreak.CreatureGone;
            }

            if (f.CreatureDead)
            {
                return PossessionLockBreak.CreatureDead;
            }

            if (f.PossessedClientId != f.PlayerClientId)
            {
                return PossessionLockBreak.VictimChanged;
            }

            // The negated comparison is also true when SecondsRemaining is NaN. A value of exactly
            // -2 trips the failsafe, while -1.9 still holds.
            if (!(f.SecondsRemaining > LockFailsafeSecondsRemaining))
            {
                return PossessionLockBreak.TimerFailsafe;
            }

            return PossessionLockBreak.Holds;
        }
    }
}
