using System;

namespace LorriLia
{
    // Speeds are given in the mod's own units and become metres a second only here, scaled and capped.
    internal static class ToyUnits
    {
        internal const float MetresPerUnit = 0.01905f;
        internal const float SpeedScale = 1.36f;
        internal const float MoveSpeedCap = 16f;
        internal const float DashSpeedCap = 25f;

        // The mod's health counted in hits of 50, at least one.
        internal const int HealthPerHit = 50;

        internal const float FamilyScale = 1.82f;

        internal static float Metres(float units) => units * MetresPerUnit;
        /// <summary>
        /// Example: 100 units a second gives 100 × 0.01905 × 1.36 = 2.59 m/s, below the 16 m/s cap.
        /// </summary>
        internal static float MoveSpeed(float unitsPerSecond)
            => Math.Min(unitsPerSecond * MetresPerUnit * SpeedScale, MoveSpeedCap);
        internal static float DashSpeed(float unitsPerSecond)
            => Math.Min(unitsPerSecond * MetresPerUnit * SpeedScale, DashSpeedCap);
        /// <summary>
        /// This rounds up. 120 gives (120 + 49) / 50 = 3, and zero or negative health gives 1.
        /// </summary>
        internal static int Hits(int modHealth) => Math.Max(1, (modHealth + HealthPerHit - 1) / HealthPerHit);
    }
}
