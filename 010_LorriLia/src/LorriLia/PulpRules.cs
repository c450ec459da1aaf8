/*
 * Pure rules for the six-slot Pulp swarm: a bitmask records which slots have a mini away,
 * difficulty scales spawn cooldowns, hit counts and bite rate, and a mini's state or a hit report
 * is packed into one int with a byte per field. Callers build the away mask with WithAway, pick a
 * slot with FirstFreeSlot and test it with IsAway. A value from PackMiniState or PackHitReport is
 * read back with the matching TryUnpack, which rejects any value whose slot is out of range.
 */
using System;

namespace LorriLia
{
    // Pulp's rules, kept free of the game. Pulp is a swarm: six slots, each
    // owning one mini.
    internal static class PulpRules
    {
        /// <summary>
        /// Each slot is bit number slot of the away mask, so only the low six bits are ever set or
        /// read.
        /// </summary>
        internal const int Slots = 6;
        internal const int MinDifficulty = 1;
        internal const int MaxDifficulty = 5;
        internal const int BiteDamage = 5;
        internal const int MaxHitForce = 255;

        // How often a running and an attached mini sync, in seconds.
        internal const float RunnerSyncSeconds = 0.2f;
        internal const float AttachedSyncSeconds = 2f;

        internal const float AttachSurfaceMetres = 0.35f;
        internal const float SpawnNavMeshSampleMetres = 1f;
        internal const float HitReportReachMetres = 6f;
        internal const float RunClipAboveMetresPerSecond = 0.5f;

        private const int ByteMask = 255;
        /// <summary>
        /// A player slot is stored plus one so it still fits one byte, with 0 in that byte meaning
        /// no player.
        /// </summary>
        private const int MaxPackedPlayerSlot = 254;

        // The first slot whose bit is clear in the mask, or -1.
        internal static int FirstFreeSlot(int awayMask)
        {
            // Scans from slot 0 up, so the lowest free slot wins: mask 0b000111 gives 3, and 63,
            // all six set, gives -1.
            for (int slot = 0; slot < Slots; slot++)
            {
                if ((awayMask & (1 << slot)) == 0)
                {
                    return slot;
                }
            }

            return -1;
        }

        internal static bool IsSlot(int slot)
        {
            return slot >= 0 && slot < Slots;
        }

        internal static bool IsAway(int awayMask, int slot)
        {
            return IsSlot(slot) && (awayMask & (1 << slot)) != 0;
        }

        /// <summary>
        /// Returns a new mask and changes no state; an out-of-range slot leaves the mask as it was.
        /// Setting slot 2 away on 0 gives 4.
        /// </summary>
        internal static int WithAway(int awayMask, int slot, bool away)
        {
            if (!IsSlot(slot))
            {
                return awayMask;
            }

            int bit = 1 << slot;
            return away ? awayMask | bit : awayMask & ~bit;
        }

        // Whole seconds from 2/difficulty up to 6/difficulty, one draw.
        internal static float SpawnCooldownSeconds(int difficulty, double unit)
        {
            int clamped = ClampDifficulty(difficulty);
            double min = 2d / clamped;
            // At difficulty 5 this is 1.8, so Ceiling leaves two choices, 0.4 or 1.4 seconds.
            double choices = 6d / clamped - min + 1d;
            // Ceiling minus one is the last step index, and the clamp keeps a draw of 1.0 or more
            // on it and a negative draw on 0. At difficulty 1: min 2, choices 5, steps 0 to 4, so
            // 2 to 6 seconds.
            int last = (int)Math.Ceiling(choices) - 1;
            int step = Math.Max(0, Math.Min(last, (int)Math.Floor(unit * choices)));
            return (float)(min + step);
        }

        internal static int AttachedHits(int difficulty)
        {
            return ToyUnits.Hits(25 * ClampDifficulty(difficulty));
        }

        internal static float BiteIntervalSeconds(int difficulty)
        {
            return 1.5f / ClampDifficulty(difficulty);
        }

        // A clinger lets go of a victim it may no longer target, or once its
        // lifetime is up. A lifetime of zero or less never runs out.
        internal static bool ClingerLetsGo(
            bool victimTargetable, float secondsAttached, float lifetimeSeconds)
        {
            return !victimTargetable
                || (lifetimeSeconds > 0f && secondsAttached >= lifetimeSeconds);
        }

        /// <summary>
        /// The comparison is strict: 2 attached and 3 running against a cap of 5 refuses.
        /// </summary>
        internal static bool MayThrowAt(int attached, int running, int cap)
        {
            return attached + running < cap;
        }

        internal static int HitDamage(int force)
        {
            // Clamps to 1 through 255, so a force always fits one byte of a hit report and never
            // deals zero.
            return Math.Max(1, Math.Min(MaxHitForce, force));
        }

        internal static bool InAttachReach(float distance)
        {
            return distance <= AttachReachMetres;
        }

        internal static bool InReportReach(float distance)
        {
            return distance <= HitReportReachMetres;
        }

        internal static bool UsesRunClip(float metresPerSecond)
        {
            return metresPerSecond > RunClipAboveMetresPerSecond;
        }

        internal static void UnityHeadAngles(
            float pitch, float yaw, float roll,
            out float x, out float y, out float z)
        {
            x = pitch;
            // Pitch passes through unchanged; yaw and roll flip sign.
            y = -yaw;
            z = -roll;
        }

        // Slot, phase and player slot in one int, a byte each. A player slot
        // outside the packable range packs as none.
        internal static int PackMiniState(int slot, MiniPulpPhase phase, int playerSlot)
        {
            // Player 3 packs as 4; a negative slot or one above 254 packs as 0.
            int player = playerSlot < 0 || playerSlot > MaxPackedPlayerSlot
                ? 0
                : playerSlot + 1;
            return (slot & ByteMask) | ((int)phase << 8) | (player << 16);
        }

        internal static bool TryUnpackMiniState(
            int value, out int slot, out MiniPulpPhase phase, out int playerSlot)
        {
            slot = value & ByteMask;
            int phaseByte = (value >> 8) & ByteMask;
            phase = (MiniPulpPhase)phaseByte;
            playerSlot = ((value >> 16) & ByteMask) - 1;
            // Only the two live phases pass, and a player byte of 0 comes back as -1.
            return IsSlot(slot)
                && (phase == MiniPulpPhase.Running || phase == MiniPulpPhase.Attached);
        }

        internal static int PackHitReport(int slot, int force)
        {
            return (slot & ByteMask) | (HitDamage(force) << 8);
        }

        internal static bool TryUnpackHitReport(int value, out int slot, out int force)
        {
            slot = value & ByteMask;
            // The force byte goes back through HitDamage, so a zero byte reads as 1.
            force = HitDamage((value >> 8) & ByteMask);
            return IsSlot(slot);
        }

        private static int ClampDifficulty(int difficulty)
        {
            return Math.Max(MinDifficulty, Math.Min(MaxDifficulty, difficulty));
        }

        internal static readonly int RunnerHits = ToyUnits.Hits(20);

        internal static readonly float RunnerRunSpeed = ToyUnits.MoveSpeed(600f);

        /// <summary>
        /// These three are ToyUnits.Metres of a unit count, scaled again by 1.82.
        /// </summary>
        internal static readonly float AttachReachMetres =
            ToyUnits.Metres(30f) * 1.82f;
        internal static readonly float SpawnUpMetres =
            ToyUnits.Metres(5f) * 1.82f;
        internal static readonly float SpawnForwardMetres =
            ToyUnits.Metres(30f) * 1.82f;
    }
}
