using UnityEngine;

namespace SelroDor;

/// <summary>
/// Animation-event receiver on the animator's GameObject. Clip events call
/// CrestfowlEvent; the event's string and its clip's blend weight are passed
/// on to the owning AI.
/// </summary>
public sealed class CrestfowlAnimationRelay : MonoBehaviour
{
    public CrestfowlAI owner;

    public void CrestfowlEvent(AnimationEvent evt)
    {
        // Events with no string, or that fire before owner is assigned, are dropped rather than
        // forwarded.
        if (owner != null && evt != null && !string.IsNullOrEmpty(evt.stringParameter))
        {
            owner.OnClipEvent(evt.stringParameter, evt.animatorClipInfo.weight);
        }
    }
}
