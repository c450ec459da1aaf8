/*
 * Pins the voice and SFX transforms to the mouth bone every frame. Configure searches the visual
 * hierarchy, inactive children included, for the first transform named BoneName and logs a warning
 * if none exists; LateUpdate then copies only the bone's world position, so the sources keep their
 * own rotation and do nothing when no bone was found.
 */
using UnityEngine;

namespace BeldaRa.AI;

// Runs late so the voice and SFX follow the mouth bone after the animation has updated it.
[DefaultExecutionOrder(10000)]
public sealed class ChoirMouthEmitter : MonoBehaviour
{
    internal const string BoneName = "Mouth_Rim_Top";
    public Transform Bone, Voice, Sfx;

    internal void Configure(Transform visualRoot, Transform voice, Transform sfx)
    {
        Voice = voice;
        Sfx = sfx;
        Bone = null;
        if (visualRoot != null)
        {
            var bones = visualRoot.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < bones.Length; i++)
                if (bones[i].name == BoneName)
                {
                    Bone = bones[i];
                    break;
                }
        }
        if (Bone == null)
            Plugin.Log?.LogWarning("[CrookedChoir] Mouth bone 'Mouth_Rim_Top' is missing; the voice and SFX stay at the root offset.");
    }

    private void LateUpdate()
    {
        if (Bone == null) return;
        var position = Bone.position;
        if (Voice != null) Voice.position = position;
        if (Sfx != null) Sfx.position = position;
    }
}
