using UnityEngine;

namespace PriveZa.AI {
    /// <summary>
    /// A copy of the spectral-arms template placed against a wall, fingertips
    /// first, that can reach out of it and swipe.
    /// </summary>
    internal sealed class PassengerWallArm {
        const string ForearmBone = "arm_bot.L";
        const string HandBone = "hand.L";

        // The template's second arm, which is hidden.
        const string HiddenForearmBone = "arm_bot.R";
        const string HiddenHandBone = "hand.R";

        // How far behind the wall the fingertips sit at no reach.
        const float BehindWallMeters = 0.05f;

        // Added beyond the outermost joint of the hand.
        const float FingertipMarginMeters = 0.02f;

        static bool _failureLogged;
        static bool _lengthLogged;

        GameObject _root;
        Renderer[] _renderers;
        bool _shown = true;
        Vector3 _wall, _normal, _tipLocal;
        Quaternion _aligned;
        float _scale;

        internal static PassengerWallArm Create (Vector3 wall, Vector3 normal,
                                                 float scale) {
            // A near-zero normal cannot orient the arm, and the negated comparison also rejects a
            // NaN scale.
            if (normal.sqrMagnitude < 0.5f || !(scale > 0f)) return null;

            var template = PassengerRigClone.ResolveArmTemplate();
            if (template == null) {
                LogFailure("the spectral-arms template is unavailable");
                return null;
            }

            var root = Object.Instantiate(template);
            root.name = "PassengerWallArm";
            // Measure the bones in an untransformed space.
            root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            root.transform.localScale = Vector3.one;

            var hand = PassengerRigClone.FindDeep(root.transform, HandBone);
            var forearm = PassengerRigClone.FindDeep(root.transform, ForearmBone);
            var hiddenForearm = PassengerRigClone.FindDeep(root.transform,
                                                            HiddenForearmBone);
            var hiddenHand = PassengerRigClone.FindDeep(root.transform, HiddenHandBone);
            var fingers = hand != null && forearm != null
                ? hand.position - forearm.position : Vector3.zero;

            // Both arms must be present; the second one is then hidden.
            if (hiddenForearm == null || hiddenHand == null || fingers.sqrMagnitude < 1e-6f) {
                Object.Destroy(root);
                LogFailure("the template has no arm_bot.L/hand.L/arm_bot.R/hand.R");
                return null;
            }
            // Scaling to zero hides the second arm without disabling it, so the shared renderers
            // keep drawing the first.
            hiddenForearm.localScale = Vector3.zero;
            hiddenHand.localScale = Vector3.zero;

            // The direction from the elbow to the fingertips.
            float dist = fingers.magnitude;
            // Unit length is required: the dot products below then give metres along the fingers,
            // and LookRotation receives a clean direction.
            fingers /= dist;

            // Where the fingertips are: the joint of the hand rig furthest along
            // the fingers, plus a small margin.
            float tip = 0f;
            // Inactive joints are included so a hidden finger bone still counts toward the tip.
            var joints = hand.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < joints.Length; i++)
                tip = Mathf.Max(tip, Vector3.Dot(joints[i].position - hand.position, fingers));

            // For example an elbow-to-hand distance of 0.3, a tip of 0.1 and the 0.02 margin at
            // scale 1.5 give 0.63 m.
            var armLength = (dist + tip + FingertipMarginMeters) * scale;
            // Logged only once per session, for the first arm created.
            if (!_lengthLogged) {
                _lengthLogged = true;
                PoltergeistAI.LogPhase($"Wall arm: elbow to fingertip {armLength:F2} m, "
                                     + $"reach {0.75f:F2} m.");
            }

            var arm = new PassengerWallArm {
                _root = root,
                _renderers = root.GetComponentsInChildren<Renderer>(true),
                _wall = wall,
                _normal = normal.normalized,
                _tipLocal = hand.position + fingers * (tip + FingertipMarginMeters),
                // Turns the finger direction onto forward, with a fallback up
                // vector when the fingers point nearly straight up or down.
                _aligned = Quaternion.Inverse(Quaternion.LookRotation(fingers,
                                              Mathf.Abs(fingers.y) > 0.95f
                                                 ? Vector3.forward : Vector3.up)),
                _scale = scale
            };

            // Use the clone's arm materials when they are available.
            var whites = PassengerRigClone.ArmMaterials;
            if (whites != null && whites.Length > 0) {
                for (int i = 0; i < arm._renderers.Length; i++)
                    arm._renderers[i].sharedMaterials = whites;
            }
            // The scale is applied only after every bone position has been measured at scale one.
            root.transform.localScale = Vector3.one * scale;
            // A default pose is invisible, so the arm is placed and hidden before the root is
            // activated.
            arm.Pose(default(ArmPose));
            root.SetActive(true);
            return arm;
        }

        /// <summary>Visibility, swipe and how far it has come.</summary>
        internal void Pose (ArmPose pose) {
            if (_root == null) return;

            // Renderers are toggled only when visibility changes, not on every call.
            if (_shown != pose.Visible) {
                _shown = pose.Visible;
                for (int i = 0; i < _renderers.Length; i++) {
                    if (_renderers[i] != null) _renderers[i].enabled = pose.Visible;
                }
            }
            // While hidden the transform is left where it was.
            if (!pose.Visible) return;

            var swipe = Quaternion.AngleAxis(pose.SwipeDegrees, Vector3.up);

            // A fallback up vector for floors and ceilings.
            var up = Mathf.Abs(_normal.y) > 0.95f ? Vector3.forward : Vector3.up;
            // The swipe is applied last, about world up, so it turns the whole arm around the
            // pivot.
            var rotation = swipe
                         * Quaternion.LookRotation(_normal, up) * _aligned;

            // Out from the wall by the reach, turned by the swipe.
            float depth = Mathf.Lerp(-BehindWallMeters, 0.75f,
                                     pose.Reach01);
            var pivot = _wall + swipe * _normal * depth;

            _root.transform.SetPositionAndRotation(
                pivot - rotation * (_tipLocal * _scale), rotation);
        }

        internal void Destroy () {
            if (_root != null) Object.Destroy(_root);
            // Cleared so that later Pose calls return early.
            _root = null;
            _renderers = null;
        }

        static void LogFailure (string why) {
            // Only the first failure is reported, whatever its cause.
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log?.LogWarning("[Passenger] The arm through the wall cannot be shown: "
                                 + $"{why}.");
        }
    }
}
