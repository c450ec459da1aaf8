using GameNetcodeStuff;
using UnityEngine;

namespace SelroDor
{
    /// <summary>
    /// Reaches the rider's hands to a pair of grips with a two-bone IK per arm, turning
    /// each hand along with its grip. The arm bones are resolved by path on the player's
    /// body metarig.
    /// </summary>
    internal sealed class CrestfowlRiderReach
    {
        private const string ChestPath = "spine/spine.001/spine.002/spine.003/";
        private const string LeftUpperArmPath = ChestPath + "shoulder.L/arm.L_upper";
        private const string RightUpperArmPath = ChestPath + "shoulder.R/arm.R_upper";
        private const string LeftLowerArmName = "arm.L_lower";
        private const string RightLowerArmName = "arm.R_lower";
        private const string LeftHandName = "hand.L";
        private const string RightHandName = "hand.R";

        /// <summary>Below this a bone has no direction to point: leave the arm
        /// alone.</summary>
        private const float MinLength = 0.001f;

        /// <summary>Below this the bend axis is undefined and the elbow step is
        /// skipped.</summary>
        private const float MinAxisSqr = 1e-8f;

        /// <summary>Resolved at Begin by bone name; an arm that does not resolve is
        /// left as default and never driven.</summary>
        private Arm _left, _right;

        internal void Begin(PlayerControllerB player)
        {
            Transform metarig = player != null && player.playerBodyAnimator != null
                    ? player.playerBodyAnimator.transform : null;
            _left = Resolve(metarig, LeftUpperArmPath, LeftLowerArmName, LeftHandName);
            _right = Resolve(metarig, RightUpperArmPath, RightLowerArmName, RightHandName);
        }

        internal void End()
        {
            _left = default(Arm);
            _right = default(Arm);
        }

        /// <summary>Hold the grips: move both hands toward the targets by `weight`,
        /// each hand turned by its grip's rotation relative to `restFrame`. Returns the
        /// larger of the two hands' remaining distances to their grips.</summary>
        internal float Hold(Transform leftGrip, Transform rightGrip, Quaternion restFrame, float weight)
        {
            // At zero or negative weight the arms are left untouched and 0 is returned.
            if (weight <= 0f)
            {
                return 0f;
            }
            // The inverse is computed once and shared by both arms.
            Quaternion fromRest = Quaternion.Inverse(restFrame);
            return Mathf.Max(Take(_left, leftGrip, fromRest, weight)
                    , Take(_right, rightGrip, fromRest, weight));
        }

        private static Arm Resolve(Transform metarig, string upperPath, string lowerName, string handName)
        {
            Transform upper = metarig != null ? metarig.Find(upperPath) : null;
            Transform lower = upper != null ? upper.Find(lowerName) : null;
            Transform hand = lower != null ? lower.Find(handName) : null;
            return hand != null
                    ? new Arm { Upper = upper, Lower = lower, Hand = hand }
                    : default(Arm);
        }

        /// <summary>Two-bone IK plus a hand turn for one arm: returns the hand's
        /// remaining distance to the grip, or 0 when the arm or grip is missing or a
        /// length is degenerate.</summary>
        private static float Take(Arm arm, Transform grip, Quaternion fromRest, float weight)
        {
            // Resolve fills all three bones or none, so a non-null Hand means Upper and Lower are
            // set too.
            if (arm.Hand == null || grip == null)
            {
                return 0f;
            }
            Vector3 shoulder = arm.Upper.position;
            Vector3 toElbow = arm.Lower.position - shoulder;
            Vector3 toHand = arm.Hand.position - arm.Lower.position;
            Quaternion handRest = arm.Hand.rotation;
            // The reach aims between the hand and the grip. For example, weight 0.5 aims halfway.
            Vector3 reach = Vector3.Lerp(arm.Hand.position, grip.position, weight) - shoulder;
            float upper = toElbow.magnitude;
            float lower = toHand.magnitude;
            float target = reach.magnitude;
            if (upper < MinLength || lower < MinLength || target < MinLength)
            {
                return 0f;
            }

            // Elbow: bend the forearm about the arm's own plane until the shoulder-to-hand
            // distance matches the reach.
            Vector3 hinge = Vector3.Cross(toElbow, toHand);
            // A straight arm gives a near-zero cross product, so the plane of the upper arm and
            // the reach is used instead.
            if (hinge.sqrMagnitude < MinAxisSqr)
            {
                hinge = Vector3.Cross(toElbow, reach);
            }
            if (hinge.sqrMagnitude >= MinAxisSqr)
            {
                // The applied bend is ElbowBend's angle minus the current angle between the bones.
                // It is therefore a change from the current bend.
                float bend = CrestfowlRideLogic.ElbowBend(upper, lower, target, 0.98f)
                        - Vector3.Angle(toElbow, toHand);
                arm.Lower.rotation = Quaternion.AngleAxis(bend, hinge.normalized) * arm.Lower.rotation;
            }
            // The upper arm swings after the elbow bend, using the hand's new position, so the
            // hand lands on the reach line.
            arm.Upper.rotation = Quaternion.FromToRotation(arm.Hand.position - shoulder, reach)
                    * arm.Upper.rotation;

            // Turn the hand with the grip's rotation relative to the rest frame.
            Quaternion toGrip = grip.rotation * fromRest;
            // Weight 0 keeps the rest rotation and 1 applies the grip's full turn.
            Quaternion held = Quaternion.Slerp(handRest, toGrip * handRest, weight);
            arm.Hand.rotation = held;

            // This is measured to the grip itself, not to the blended reach point, so it stays
            // above 0 while weight is below 1.
            return Vector3.Distance(arm.Hand.position, grip.position);
        }

        /// <summary>The arm's own chain: upper, lower, hand.</summary>
        private struct Arm
        {
            internal Transform Upper;
            internal Transform Lower;
            internal Transform Hand;
        }
    }
}
