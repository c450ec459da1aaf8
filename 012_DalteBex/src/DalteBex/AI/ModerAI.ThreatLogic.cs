using GameNetcodeStuff;
using UnityEngine;

namespace DalteBex.AI;

/// <summary>
/// Forwards the threat queries made against this object to the bound Moder.
/// </summary>
internal sealed class ModerThreatCollider : MonoBehaviour, IVisibleThreat
{
    private IVisibleThreat _moder;

    internal void Bind(ModerAI moder)
    {
        _moder = moder;
    }

    /// <summary>
    /// Without a bound Moder the collider still reports a threat type; all its other queries return
    /// zero, null or dead.
    /// </summary>
    ThreatType IVisibleThreat.type => _moder?.type ?? ThreatType.BushWolf;

    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition)
    {
        return _moder?.GetThreatLevel(seenByPosition) ?? 0;
    }

    int IVisibleThreat.GetInterestLevel()
    {
        return _moder?.GetInterestLevel() ?? 0;
    }

    Transform IVisibleThreat.GetThreatLookTransform()
    {
        // An unbound collider gives its own transform, so callers never receive null.
        return _moder == null ? transform : _moder.GetThreatLookTransform();
    }

    Transform IVisibleThreat.GetThreatTransform()
    {
        return _moder == null ? transform : _moder.GetThreatTransform();
    }

    Vector3 IVisibleThreat.GetThreatVelocity()
    {
        return _moder?.GetThreatVelocity() ?? Vector3.zero;
    }

    float IVisibleThreat.GetVisibility()
    {
        return _moder?.GetVisibility() ?? 0f;
    }

    int IVisibleThreat.SendSpecialBehaviour(int id)
    {
        return _moder?.SendSpecialBehaviour(id) ?? 0;
    }

    GrabbableObject IVisibleThreat.GetHeldObject()
    {
        return _moder?.GetHeldObject();
    }

    bool IVisibleThreat.IsThreatDead()
    {
        // An unbound collider counts as dead, which keeps it from being treated as a live threat.
        return _moder == null || _moder.IsThreatDead();
    }
}

internal static class ModerThreatLogic
{
    internal const int DefaultThreatLevel = 18;
    internal const int MaxThreatLevel = 30;

    internal const float MovingVisibility = 1f;
    internal const float StillVisibility = 0.75f;

    // Enemy-hit retaliation window: 2 s after a hit, 1 s cooldown between swings.
    internal const float RetaliationWindowSeconds = 2f;
    internal const float RetaliationCooldownSeconds = 1f;
    internal const int RetaliationForce = 2;

    internal const float FaceAttackerSeconds = 1f;

    // Hurt sound throttle: repeated hits inside this window voice once.
    internal const float EnemyHurtAudioIntervalSeconds = 2f;

    internal static int ThreatLevel(int configured)
    {
        if (configured <= 0)
        {
            return 0;
        }
        // The configured level is clamped to 0 to 30; zero or less makes him invisible to threat
        // checks.
        return configured < MaxThreatLevel ? configured : MaxThreatLevel;
    }

    internal static float Visibility(bool dead, int threatLevel, bool moving)
    {
        if (dead || threatLevel <= 0)
        {
            return 0f;
        }
        return moving ? MovingVisibility : StillVisibility;
    }

    // Re-hits inside the cooldown don't stack into stutter.
    internal const float FlinchCooldownSeconds = 2f;

    internal static bool ShouldFlinch(bool playerHit, float lastEnemyHitTime, float now,
        float lastFlinchTime, bool busy)
    {
        // The exact-equality test on the hit time means an enemy hit causes a flinch only on the
        // same tick it landed.
        return !busy && (playerHit || lastEnemyHitTime == now)
            && now - lastFlinchTime >= FlinchCooldownSeconds;
    }

    /// <summary>
    /// Whether the enemy hit at <paramref name="lastEnemyHitTime"/> may retaliate now:
    /// only for a hit inside the last two seconds whose retaliation would be a NEW swing
    /// (the previous one came from an older hit and the cooldown has passed).
    /// </summary>
    internal static bool ShouldRetaliate(float lastEnemyHitTime, float now, float lastRetaliationTime, bool busy)
    {
        if (busy)
        {
            return false;
        }
        float age = now - lastEnemyHitTime;
        if (age < 0f || age > RetaliationWindowSeconds)
        {
            return false;
        }
        // Every hit gets at most one swing. A hit no later than the last retaliation is treated as
        // already answered.
        if (lastEnemyHitTime <= lastRetaliationTime)
        {
            return false;
        }
        // Even a new hit waits out the one-second cooldown; if the cooldown ends more than two
        // seconds after the hit, the hit gets no swing.
        return now - lastRetaliationTime >= RetaliationCooldownSeconds;
    }

    internal static bool ShouldVoiceEnemyHit(float lastVoicedTime, float now)
    {
        return now - lastVoicedTime >= EnemyHurtAudioIntervalSeconds;
    }
}
