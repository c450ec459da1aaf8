/*
 * Bridges a separate collider object to the agent's threat interface, so anything detecting that
 * collider sees the agent's threat data. While unbound, every call returns a neutral answer: level
 * 0, no velocity, the collider's own transform, and dead. ModerThreatLogic holds the agent's
 * hit-reaction timing rules and maps the configured threat level and movement to visibility.
 */
using UnityEngine;

namespace DalteBex.AI;

internal sealed class ModerThreatCollider : MonoBehaviour, IVisibleThreat
{
    /// <summary>
    /// Stays null until Bind is called, and every forwarding member checks it.
    /// </summary>
    private IVisibleThreat _moder;

    internal void Bind(ModerAI moder)
    {
        _moder = moder;
    }

    ThreatType IVisibleThreat.type =>
        _moder == null ? ThreatType.Unknown : _moder.type;

    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) =>
        _moder == null ? 0 : _moder.GetThreatLevel(seenByPosition);

    int IVisibleThreat.GetInterestLevel() =>
        _moder == null ? 0 : _moder.GetInterestLevel();

    Transform IVisibleThreat.GetThreatLookTransform() =>
        _moder == null ? transform : _moder.GetThreatLookTransform();

    Transform IVisibleThreat.GetThreatTransform() =>
        _moder == null ? transform : _moder.GetThreatTransform();

    Vector3 IVisibleThreat.GetThreatVelocity() =>
        _moder == null ? Vector3.zero : _moder.GetThreatVelocity();

    float IVisibleThreat.GetVisibility() =>
        _moder == null ? 0f : _moder.GetVisibility();

    int IVisibleThreat.SendSpecialBehaviour(int id) =>
        _moder == null ? 0 : _moder.SendSpecialBehaviour(id);

    GrabbableObject IVisibleThreat.GetHeldObject() =>
        _moder == null ? null : _moder.GetHeldObject();

    /// <summary>
    /// An unbound collider reports itself as dead, so it is not treated as a live threat.
    /// </summary>
    bool IVisibleThreat.IsThreatDead() =>
        _moder == null || _moder.IsThreatDead();
}

internal static class ModerThreatLogic
{
    internal const int DefaultThreatLevel = 18;
    internal const int MaxThreatLevel = 30;
    internal const float MovingVisibility = 1f;
    internal const float StillVisibility = 0.75f;
    internal const float RetaliationWindowSeconds = 2f;
    internal const float RetaliationCooldownSeconds = 1f;
    internal const int RetaliationForce = 2;
    internal const float FaceAttackerSeconds = 1f;
    internal const float EnemyHurtAudioIntervalSeconds = 2f;
    internal const float FlinchCooldownSeconds = 2f;

    internal static bool ShouldFlinch(bool playerHit, float lastEnemyHitTime, float now, float lastFlinchTime, bool busy)
    {
        // An enemy hit counts only if it was recorded at exactly the current time, meaning the
        // same frame. Flinches are also spaced at least 2 seconds apart.
        return !busy && (playerHit || lastEnemyHitTime == now) && now - lastFlinchTime >= FlinchCooldownSeconds;
    }

    internal static bool ShouldRetaliate(float lastEnemyHitTime, float now, float lastRetaliationTime, bool busy)
    {
        if (busy)
        {
            return false;
        }

        float since = now - lastEnemyHitTime;
        // The negated comparisons also reject NaN, and a hit time in the future is rejected as
        // well.
        if (!(since >= 0f) || !(since <= RetaliationWindowSeconds))
        {
            return false;
        }

        // Requiring the hit to be newer than the last retaliation means one hit triggers at most
        // one retaliation.
        if (!(lastEnemyHitTime > lastRetaliationTime))
        {
            return false;
        }

        return now - lastRetaliationTime >= RetaliationCooldownSeconds;
    }

    internal static bool ShouldVoiceEnemyHit(float lastVoicedTime, float now)
    {
        return now - lastVoicedTime >= EnemyHurtAudioIntervalSeconds;
    }

    internal static bool KillTakesEffect(bool destroy, bool canBeDestroyed, bool canDie)
    {
        // Parsed as (destroy && canBeDestroyed) || canDie, so canDie alone is enough.
        return destroy && canBeDestroyed || canDie;
    }

    /// <summary>
    /// Clamps the configured level to [0, 30]; for example, 45 becomes 30.
    /// </summary>
    internal static int ThreatLevel(int configured)
    {
        if (configured <= 0)
        {
            return 0;
        }

        return configured < MaxThreatLevel ? configured : MaxThreatLevel;
    }

    internal static float Visibility(bool dead, int threatLevel, bool moving)
    {
        if (dead || threatLevel <= 0)
        {
            return 0;
        }

        return !moving ? StillVisibility : MovingVisibility;
    }
}
