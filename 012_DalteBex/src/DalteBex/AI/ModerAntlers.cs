/*
 * Connects Unity callbacks to ModerAI. Animation events and antler trigger contacts are forwarded
 * to the AI, and a state behaviour keeps the animator's Hit trigger from staying queued during
 * protected states.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace DalteBex.AI
{
    /// <summary>
    /// Its public methods are named targets for animation events on the clips. When ai is
    /// unassigned, each event is ignored.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ModerAnimEvents : MonoBehaviour
    {
        [SerializeField] private ModerAI ai;

        public void OnStep(string kind) { if (ai != null) ai.OnAnimStep(kind); }
        public void OnGrabContact() { if (ai != null) ai.OnAnimGrabContact(); }
        public void OnPinReach() { if (ai != null) ai.OnAnimPinReach(); }
        public void OnCrush() { if (ai != null) ai.OnAnimCrush(); }
        public void OnDrop() { if (ai != null) ai.OnAnimDrop(); }
        public void OnThrowPickup() { if (ai != null) ai.OnAnimThrowPickup(); }
        public void OnThrowRelease() { if (ai != null) ai.OnAnimThrowRelease(); }
        public void OnAntlerPin() { if (ai != null) ai.OnAnimAntlerPin(); }
        public void OnDoorStart() { if (ai != null) ai.OnAnimDoorStart(); }
        public void OnDoorStrain() { if (ai != null) ai.OnAnimDoorStrain(); }
        public void OnDoorOpen() { if (ai != null) ai.OnAnimDoorOpen(); }
        public void OnStareUp() { if (ai != null) ai.OnAnimStareUp(); }
    }

    [DisallowMultipleComponent]
    public sealed class ModerAntlerTrigger : MonoBehaviour
    {
        [SerializeField] private ModerAI ai;
        [SerializeField] private int side;

        /// <summary>
        /// Reports only colliders that carry a PlayerControllerB, and passes along this trigger's
        /// side value so the AI can tell the antlers apart.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (ai == null || other == null)
            {
                return;
            }
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                ai.OnAntlerTouch(player, side);
            }
        }
    }

    // animator hit shouldnt cancel nb grab/throw/crush/door - vanilla would
    public sealed class ModerHitGate : StateMachineBehaviour
    {
        private static readonly int HitHash = Animator.StringToHash("Hit");

        /// <summary>
        /// Resetting every frame clears a Hit that was set at any point while this state plays. The
        /// reset on exit also clears one set on the final frame, so it does not fire in the
        /// following state.
        /// </summary>
        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            animator.ResetTrigger(HitHash);
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            animator.ResetTrigger(HitHash);
        }
    }
}
