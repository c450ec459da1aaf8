/*
 * Builds a sight sample in stages. TryView fills the distance and both angles, SetLines the two
 * line flags, and TryFinish the light, crouch and speed. Each Try step returns false on any
 * non-finite input, and TryPlanarSpeed measures speed between two readings for
 * Type05SenseMind.TrySpeed.
 */
using System;

namespace BrataVex
{
    // Shapes what the body reads of one player into a sight sample, refusing any reading
    // that is not finite.
    internal static class Type05SightObservation
    {
        public static bool TryView(
            Type05Point eye,
            float gazeX,
            float gazeY,
            float gazeZ,
            float forwardX,
            float forwardY,
            float forwardZ,
            Type05Point centre,
            bool chasedTarget,
            out Type05SightSample sample)
        {
            // The sample is reset first, so TryView must precede the other steps, and on a false
            // return the caller holds zeros with both line flags false.
            sample = default;
            if (!Finite(eye) || !Finite(centre) ||
                !Finite(gazeX, gazeY, gazeZ) || !Finite(forwardX, forwardY, forwardZ))
                return false;

            // The vector from eye to centre is the reference for both angles.
            var toX = centre.X - eye.X;
            var toY = centre.Y - eye.Y;
            var toZ = centre.Z - eye.Z;
            var distance = Type05Point.Distance(eye, centre);
            if (!float.IsFinite(distance))
                return false;

            sample.Distance = distance;
            // Neither direction needs normalizing, since Angle works from cross and dot products.
            sample.GazeAngle = Angle(gazeX, gazeY, gazeZ, toX, toY, toZ);
            sample.BodyAngle = Angle(forwardX, forwardY, forwardZ, toX, toY, toZ);
            sample.ChasedTarget = chasedTarget;
            return true;
        }

        // A player hidden by the game's own check has neither line clear.
        public static void SetLines(ref Type05SightSample sample, bool hiddenByVanilla, bool eyeLineClear, bool centreLineClear)
        {
            // A player hidden by the game's check gets both flags false, which makes
            // Type05Sight.Rate return 0.
            sample.EyeLineClear = !hiddenByVanilla && eyeLineClear;
            sample.CentreLineClear = !hiddenByVanilla && centreLineClear;
        }

        public static bool TryFinish(ref Type05SightSample sample, float lit, bool crouching, float horizontalSpeed)
        {
            if (!float.IsFinite(lit) || !float.IsFinite(horizontalSpeed))
                return false;

            sample.Lit = lit;
            sample.Crouching = crouching;
            sample.HorizontalSpeed = horizontalSpeed;
            return true;
        }

        public static bool TryPlanarSpeed(
            Type05Point previous,
            double previousTime,
            Type05Point current,
            double now,
            out float speed)
        {
            speed = 0f;
            // A zero or negative elapsed, such as two readings at the same time, yields no speed
            // instead of a division by zero or a negative speed.
            var elapsed = now - previousTime;
            if (!Finite(previous) || !Finite(current) || !double.IsFinite(elapsed) || elapsed <= 0)
                return false;

            // Distance over elapsed seconds: for example, 5 units in 0.5 seconds gives 10.
            speed = (float)(Type05Point.PlanarDistance(previous, current) / elapsed);
            // A very small elapsed can still overflow the division to infinity, so the result is
            // checked again.
            return float.IsFinite(speed);
        }

        public static bool Finite(Type05Point point) => Finite(point.X, point.Y, point.Z);

        private static bool Finite(float x, float y, float z) =>
            float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);

        // The unsigned angle between two vectors, in degrees, from their cross and dot products.
        private static float Angle(float ax, float ay, float az, float bx, float by, float bz)
        {
            // Products are taken in double to keep precision for large or nearly parallel vectors.
            var crossX = (double)ay * bz - (double)az * by;
            var crossY = (double)az * bx - (double)ax * bz;
            var crossZ = (double)ax * by - (double)ay * bx;
            var dot = (double)ax * bx + (double)ay * by + (double)az * bz;
            var cross = Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ);
            // Atan2 of cross length and dot stays accurate near 0 and 180 degrees. Perpendicular
            // vectors give a dot of 0 and hence 90.
            return (float)(Math.Atan2(cross, dot) * (180 / Math.PI));
        }
    }
}
