using System;

namespace BrataVex;

// The rules the damage-and-shutdown feature stands on, as plain functions and
// shapes with no game reference. The controller asks these and performs what
// they decide.
internal static class Type05DamageRules
{
    // A vital hit while plate remains only spends that plate: the hurt runs but
    // the core keeps its health. A hit that breaks the plate spends what is left
    // of it, and only the rest of the shot reaches the core.
    public static void ApplyHit(float plate, float reactor, float force, bool chest, float armour, out float plateAfter, out float reactorAfter)
    {
        // Negative force counts as no damage, so a hit never heals.
        var damage = Math.Max(0f, force);
        plateAfter = plate;
        float into;
        if (!chest)
        {
            // Off the chest, armour is the share that reaches the reactor; the plate is untouched.
            into = damage * armour;
        }
        else if (plate > 0f)
        {
            plateAfter = Math.Max(0f, plate - damage);
            // With plate 6 and force 10, the plate drops to 0 and 4 reaches the reactor; with
            // force 5 the plate keeps 1 and the reactor takes none.
            into = Math.Max(0f, damage - plate);
        }
        else
        {
            into = damage;
        }

        reactorAfter = Math.Max(0f, reactor - into);
    }

    // The ceiling the bar shows, so a fraction above zero is never hidden and
    // the bar only empties when the body has died.
    public static int ShownHealth(float reactor) => (int)Math.Ceiling(reactor);

    // The point on the ray nearest to the given point, never behind the origin.
    public static Type05Point ClosestOnRay(Type05Point origin, Type05Point direction, Type05Point point)
    {
        // Clamped at zero, so a point behind the origin maps to the origin itself. This assumes a
        // unit direction.
        var along = Math.Max(0f, (point.X - origin.X) * direction.X
            + (point.Y - origin.Y) * direction.Y + (point.Z - origin.Z) * direction.Z);
        return new Type05Point(origin.X + direction.X * along, origin.Y + direction.Y * along, origin.Z + direction.Z * along);
    }

    public static float RayMiss(Type05Point origin, Type05Point direction, Type05Point point)
        => Type05Point.Distance(ClosestOnRay(origin, direction, point), point);

    // A shot within the core's radius of the core is a chest hit.
    public static bool IsChest(float coreMiss) => coreMiss < Type05DamageTuning.CoreRadius;

    // Chooses the clip for a shot. An exposed core plays none. Armour plates
    // answer with a stumble by their standing or walking state; otherwise a
    // remote shot hits the body centre, and a near one the head, a leg, the
    // centre or a shoulder by where it landed.
    public static bool SelectHurt(
        bool armourImpact,
        bool exposedCore,
        float planarSpeed,
        bool movementVariants,
        ref int movingCycle,
        Random random,
        float distanceToCenter,
        float distanceToHead,
        float localUp,
        float height,
        float localRight,
        out Type05Clip clip)
    {
        clip = Type05Clip.HitBodyCenter;
        // An exposed core returns false with the body-centre clip left in place.
        if (exposedCore)
        {
            return false;
        }

        if (armourImpact)
        {
            // Written as a negation so a NaN speed also counts as standing.
            if (!(planarSpeed > Type05DamageTuning.MovingSpeed))
            {
                clip = Type05Clip.HitStumbleIdle;
            }
            else if (movementVariants)
            {
                // Cycles 1, 2, 3, 1 from any start, so a zero counter begins with the front
                // stumble.
                movingCycle = movingCycle % 3 + 1;
                clip = movingCycle == 1 ? Type05Clip.HitStumbleWalk
                    : movingCycle == 2 ? Type05Clip.HitStumbleWalk1
                    : Type05Clip.HitStumbleWalk2;
            }
            else
            {
                clip = random.Next(2) == 0 ? Type05Clip.HitStumbleWalk1 : Type05Clip.HitStumbleWalk2;
            }

            return true;
        }

        // The checks run in order, so a far shot is centre even if it lands near the head, and the
        // head wins over the leg test.
        if (distanceToCenter > Type05DamageTuning.RemoteDistance) clip = Type05Clip.HitBodyCenter;
        else if (distanceToHead < Type05DamageTuning.HeadRadius) clip = Type05Clip.HitHead;
        else if (localUp < Type05DamageTuning.LegHeightShare * height) clip = Type05Clip.HitLeg;
        else if (Math.Abs(localRight) < Type05DamageTuning.CenterHalfWidth) clip = Type05Clip.HitBodyCenter;
        else clip = localRight < 0f ? Type05Clip.HitBodyLeft : Type05Clip.HitBodyRight;

        return true;
    }

    // Reports why a hit on the shell does not start an animation, null when
    // it does.
    public static string HurtBlocked(bool hurtAnimations, Type05Phase phase, bool stunned, double now, double nextHurt)
    {
        // Disabling wins over every phase.
        if (!hurtAnimations) return "disabled";
        switch (phase)
        {
            case Type05Phase.Dormant:
                return "dormant";
            case Type05Phase.Waking:
                return "wake";
            case Type05Phase.Hurt:
                return "active";
            case Type05Phase.Attacking:
                return "attacking";
            case Type05Phase.Shutdown:
                return "offline";
            case Type05Phase.Idle:
            case Type05Phase.Walking:
            case Type05Phase.Turning:
            case Type05Phase.Working:
            case Type05Phase.Inspecting:
            case Type05Phase.Welding:
                // Stun is checked before the cooldown, so a stunned body reports stun even during
                // a cooldown.
                if (stunned) return "stun";
                if (now < nextHurt) return "cooldown";
                return null;
            // Any phase not listed, dying included, reports dead.
            default:
                return "dead";
        }
    }

    // A hurt clip's length plus this gap is the earliest the next reaction plays.
    public static double NextHurt(double start, float clipLength) => start + clipLength + Type05DamageTuning.HurtCooldownSeconds;

    // True for the three moving stumble variants.
    public static bool IsStumbleWalk(Type05Clip clip) => clip >= Type05Clip.HitStumbleWalk && clip <= Type05Clip.HitStumbleWalk2;

    // The speed a moving stumble keeps, none for other clips or a standing body.
    public static float StumbleSpeed(Type05Clip clip, float planarSpeed)
        => IsStumbleWalk(clip) && planarSpeed > Type05DamageTuning.MovingSpeed
        ? planarSpeed * Type05DamageTuning.StumbleSpeedShare
        : 0f;

    public static double RecoverAt(double depletion, float recovery) => depletion + recovery;

    // The spark times of a shutdown or a fall clip, null for any other.
    public static float[] SparkTimes(Type05Phase phase, Type05Clip clip)
    {
        // Shutdown sparks need both the shutdown phase and the shutdown clip.
        if (phase == Type05Phase.Shutdown && clip == Type05Clip.Shutdown) return Type05DamageTuning.ShutdownSparks;
        if (phase != Type05Phase.Dying) return null;
        if (clip == Type05Clip.FallStart) return Type05DamageTuning.FallStartSparks;
        if (clip == Type05Clip.FallEnd) return Type05DamageTuning.FallEndSparks;
        return null;
    }

    // The first spark not yet passed at the elapsed time.
    public static int FirstSpark(float[] times, float elapsed)
    {
        // A spark at exactly the elapsed time still counts as not yet passed; a time past the last
        // spark returns the array length.
        var index = 0;
        while (index < times.Length && times[index] < elapsed) index++;
        return index;
    }

    // A lifetime of zero or less keeps the corpse.
    public static double CorpseRemoveAt(double kill, float lifetime)
        => lifetime > 0f ? kill + lifetime : double.PositiveInfinity;

    /// <summary>
    /// Only a drop from above zero to zero on the same body, outside spawn, counts, so a plate
    /// spawned empty or a body swap never reports a break.
    /// </summary>
    public static bool PlateBreaks(float previousPlate, float currentPlate, int previousBody, int currentBody, bool spawn)
        => !spawn && previousBody == currentBody && previousPlate > 0f && currentPlate <= 0f;

    public static bool Hears(Type05Phase phase)
        => (byte)phase >= 1 && (byte)phase <= 5 || phase == Type05Phase.Inspecting;
}

internal static class Type05DamageTuning
{
    public const float DefaultReactorHealth = 16f;
    public const float MinReactorHealth = 0.1f;
    public const float MaxReactorHealth = 1000f;
    public const float DefaultPlateHealth = 6f;
    public const float MinPlateHealth = 0f;
    public const float MaxPlateHealth = 1000f;
    // A body hit costs this share of its force to the reactor.
    public const float DefaultArmour = 0.08f;
    public const float MinArmour = 0f;
    public const float MaxArmour = 1f;
    public const bool DefaultPlateDebris = true;
    public const bool DefaultHurtAnimations = true;
    public const bool DefaultElectricalFault = true;
    public const float DefaultRecoverySeconds = 8f;
    public const float MinRecoverySeconds = 2f;
    public const float MaxRecoverySeconds = 60f;
    public const bool DefaultDestructible = false;
    // The default wait between killing a body and removing it.
    public const float DefaultCorpseLifetimeSeconds = 120f;
    public const float MinCorpseLifetimeSeconds = 0f;
    public const float MaxCorpseLifetimeSeconds = 600f;
    public const bool DefaultMovementVariants = true;
    /// <summary>
    /// A shot passing within this distance of the core counts as a chest hit.
    /// </summary>
    public const float CoreRadius = 0.3302f;
    public const float HeadRadius = 0.3556f;
    public const float RemoteDistance = 4.064f;
    public const float LegHeightShare = 0.42f;
    public const float CenterHalfWidth = 0.0762f;
    /// <summary>
    /// Planar speeds above this count as moving for stumble choice and speed.
    /// </summary>
    public const float MovingSpeed = 0.127f;
    public const float StumbleSpeedShare = 0.5f;
    // Clip plus this cooldown before the reactions resume.
    public const float HurtCooldownSeconds = 3f;
    public const float PlateLaunchForward = 0.635f;
    public const float PlateLaunchDown = 0.381f;
    public const float PlateSpin = 0.7853982f;
    public const int LoosePlateLayer = 12;
    public const int LoosePlateIncludeMask = 0x33000000;
    public const int LoosePlateExcludeMask = 0x40100200;
    // Their cadence: a shutdown sparks now, at 1.5 and 3.0, then 1.5 apart.
    public static readonly float[] ShutdownSparks = { 0f, 1.5f, 3f, 4.5f, 6f };
    // A fall-start burst at sampled times, then a fall-end burst.
    public static readonly float[] FallStartSparks = { 0.03f, 1.2f, 2.4f };
    public static readonly float[] FallEndSparks = { 0f, 0.6f };
}

// A zone around an anchor, and whether noise put it there.
internal readonly struct Type05DirectorZone(Type05Point anchor, float radius, bool fromNoise)
{
    public readonly Type05Point Anchor = anchor;
    public readonly float Radius = radius;
    public readonly bool FromNoise = fromNoise;
}
