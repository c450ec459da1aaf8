using System;
using System.Runtime.CompilerServices;

namespace SyroLix
{
    /// <summary>
    /// Immutable point snapshot for Hushdoll's look model.
    /// </summary>
    internal readonly struct PerceptionPoint
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;

        internal PerceptionPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Rest-pose snapshot of the Hushdoll spine, neck, head and crown points. The Has flags tell
    /// whether the lower and upper spine points are present.
    /// </summary>
    internal readonly struct BodyRestPose
    {
        internal readonly PerceptionPoint LowerSpine;
        internal readonly PerceptionPoint UpperSpine;
        internal readonly PerceptionPoint Neck;
        internal readonly PerceptionPoint Head;
        internal readonly PerceptionPoint Crown;
        /// <summary>
        /// A point's zero default cannot mean "absent", so these flags carry that instead. When a
        /// flag is false, read nothing from the matching point.
        /// </summary>
        internal readonly bool HasLowerSpine;
        internal readonly bool HasUpperSpine;

        internal BodyRestPose(
            PerceptionPoint lowerSpine,
            PerceptionPoint upperSpine,
            PerceptionPoint neck,
            PerceptionPoint head,
            PerceptionPoint crown,
            bool hasLowerSpine,
            bool hasUpperSpine)
        {
            LowerSpine = lowerSpine;
            UpperSpine = upperSpine;
            Neck = neck;
            Head = head;
            Crown = crown;
            HasLowerSpine = hasLowerSpine;
            HasUpperSpine = hasUpperSpine;
        }
    }

    /// <summary>
    /// Pitch and roll for each spine, neck and head joint of the Hushdoll body bend.
    /// </summary>
    internal readonly struct BodyBend
    {
        internal readonly float LowerSpinePitch;
        internal readonly float LowerSpineRoll;
        internal readonly float UpperSpinePitch;
        internal readonly float UpperSpineRoll;
        internal readonly float NeckPitch;
        internal readonly float NeckRoll;
        internal readonly float HeadPitch;
        internal readonly float HeadRoll;

        internal BodyBend(
            float lowerSpinePitch,
            float lowerSpineRoll,
            float upperSpinePitch,
            float upperSpineRoll,
            float neckPitch,
            float neckRoll,
            float headPitch,
            float headRoll)
        {
            LowerSpinePitch = lowerSpinePitch;
            LowerSpineRoll = lowerSpineRoll;
            UpperSpinePitch = upperSpinePitch;
            UpperSpineRoll = upperSpineRoll;
            NeckPitch = neckPitch;
            NeckRoll = neckRoll;
            HeadPitch = headPitch;
            HeadRoll = headRoll;
        }
    }

    /// <summary>
    /// Immutable vertical and horizontal camera frustum, given as half-angle tangents.
    /// </summary>
    internal readonly struct ViewFrustum
    {
        internal readonly float TanHalfVertical;
        internal readonly float TanHalfHorizontal;

        internal ViewFrustum(float tanHalfVertical, float tanHalfHorizontal)
        {
            TanHalfVertical = tanHalfVertical;
            TanHalfHorizontal = tanHalfHorizontal;
        }

        /// <summary>
        /// Builds the frustum for a vertical FOV and aspect. Invalid values fall back to 66° vertical
        /// and an aspect of 1.6538461; valid ones are clamped to 20..120° and 1..2.5.
        /// </summary>
        internal static ViewFrustum FromCamera(float verticalFieldOfViewDegrees, float aspect)
        {
            // The clamp keeps the tangent finite and positive. A 120° maximum becomes a 60° half
            // angle, with tan ≈ 1.732.
            float vertical = Sanitize(
                verticalFieldOfViewDegrees,
                66f,
                20f,
                120f);
            float safeAspect = Sanitize(
                aspect,
                1.6538461f,
                1f,
                2.5f);
            // This halves the angle and converts degrees to radians. The 66° fallback gives
            // tan(33°) ≈ 0.649.
            double tanHalfVertical = Math.Tan(vertical * 0.5 * 0.017453292519943295);
            // Horizontal extent is the vertical tangent scaled by aspect. With the fallback
            // values, 0.649 × 1.654 ≈ 1.074.
            double tanHalfHorizontal = tanHalfVertical * safeAspect;
            return new ViewFrustum((float)tanHalfVertical, (float)tanHalfHorizontal);
        }

        internal bool Contains(float x, float y, float z)
        {
            // The point is in camera space with z forward. Points at or behind the camera fail,
            // and the edges count as inside. At z = 10 with the fallback values, |y| may reach
            // about 6.49.
            return z > 0f
                && Math.Abs(y) <= z * TanHalfVertical
                && Math.Abs(x) <= z * TanHalfHorizontal;
        }

        private static float Sanitize(float value, float fallback, float minimum, float maximum)
        {
            // NaN, infinity, zero and negative values take the fallback rather than being clamped
            // to the minimum.
            if (!HushdollPerception.IsFinite(value) || value <= 0f) return fallback;
            return value < minimum ? minimum : (value > maximum ? maximum : value);
        }
    }
}
