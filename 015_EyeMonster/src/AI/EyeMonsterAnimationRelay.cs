using UnityEngine;

namespace EyeMonster.AI;

/// <summary>
/// Sits on the animated model and forwards its animation events to the AI in a parent.
/// </summary>
public sealed class EyeMonsterAnimationRelay : MonoBehaviour
{
    /// <summary>
    /// Can be set in the inspector; when left null the first event looks it up in the parents and
    /// keeps the result.
    /// </summary>
    public EyeMonsterAI owner;

    private EyeMonsterAI Owner
    {
        get
        {
            if (owner == null)
            {
                owner = GetComponentInParent<EyeMonsterAI>();
            }

            return owner;
        }
    }

    public void Anim_RunStep()
    {
        Owner?.Anim_RunStep();
    }

    public void Anim_AttackDamage()
    {
        Owner?.Anim_AttackDamage();
    }
}
