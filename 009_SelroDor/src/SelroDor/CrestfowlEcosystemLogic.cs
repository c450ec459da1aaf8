namespace SelroDor;

/// <summary>
/// How the Crestfowl reads another creature when out on its own, decided
/// from type identity and measurements only, so the native types never
/// change and one answer holds for every local watcher.
/// </summary>
internal static class CrestfowlEcosystemLogic
{
    /// <summary>
    /// An apex creature in sight is fled from this planar distance.
    /// </summary>
    internal const float ApexSightRange = 22f;

    /// <summary>
    /// An apex creature this close is fled whether seen or not.
    /// </summary>
    internal const float ApexProximityRange = 10f;

    /// <summary>
    /// A ridden Crestfowl turns skittish at an apex creature in sight within
    /// this planar distance.
    /// </summary>
    internal const float RiddenApexSightRange = 20f;

    /// <summary>
    /// The near arming of a ridden Crestfowl's skittish stance: within this
    /// planar distance of an apex creature it tenses.
    /// </summary>
    internal const float RiddenApexProximityRange = 10f;

    /// <summary>
    /// A mid-tier creature in sight within this range earns a display.
    /// </summary>
    internal const float MidTierDisplayRange = 10f;

    /// <summary>
    /// Another Crestfowl in sight within this range earns a display.
    /// </summary>
    internal const float RivalCrowdRange = 6f;

    /// <summary>
    /// A creature within this range earns a glance when it calls for nothing
    /// stronger.
    /// </summary>
    internal const float BenignGlanceRange = 14f;

    /// <summary>
    /// The creature's tier for this mod's purposes alone. For a MouthDog and
    /// a SandWorm <paramref name="behaviourStateIndex"/> is its native
    /// behaviour state index.
    /// </summary>
    internal static CreatureTier Classify(string typeName, bool isDaytimeEnemy, int behaviourStateIndex,
        bool isSameSpecies, bool isDead)
    {
        // Death and a missing name are checked first, so a dead Crestfowl is ignored rather than
        // treated as a rival.
        if (isDead || string.IsNullOrEmpty(typeName))
            return CreatureTier.Ignore;

        // Same species wins over the name table, so another Crestfowl is mid-tier whatever its
        // type name.
        if (isSameSpecies)
            return CreatureTier.MidTier;

        // The names must match exactly, case included. Any other name falls to the day/night
        // default below.
        switch (typeName)
        {
            case "ForestGiantAI":
            case "RadMechAI":
                return CreatureTier.ApexPredator;
            case "MouthDogAI":
                // States below 2 read as mid-tier; 2 and above are hunting.
                return behaviourStateIndex >= 2 ? CreatureTier.ApexPredator : CreatureTier.MidTier;
            case "SandWormAI":
                // State 0 is ignored; emerging and above is an apex.
                return behaviourStateIndex >= 1 ? CreatureTier.ApexPredator : CreatureTier.Ignore;
            case "BaboonBirdAI":
            case "BushWolfEnemy":
            case "GiantKiwiAI":
            case "MaskedPlayerEnemy":
            case "PumaAI":
                return CreatureTier.MidTier;
            case "BeetleBullAI":
            case "DoublewingAI":
            case "DocileLocustBeesAI":
            case "FlowerSnakeEnemy":
            case "RedLocustBees":
                return CreatureTier.Benign;
        }

        // Unknown creatures: a daytime enemy is benign to the Crestfowl; a
        // night creature is a question mark.
        return isDaytimeEnemy ? CreatureTier.Benign : CreatureTier.MidTier;
    }

    /// <summary>
    /// The reaction one creature earns from a wild Crestfowl.
    /// </summary>
    internal static EcosystemReaction EvaluateWild(CreatureTier tier, bool isSameSpecies, float distance,
        bool hasLineOfSight, CrestfowlState state)
    {
        // A negative distance yields no reaction at all.
        if (distance < 0f || tier == CreatureTier.Ignore)
            return EcosystemReaction.None;

        // Only the calm states and the display read other creatures.
        switch (state)
        {
            case CrestfowlState.WildRoam:
            case CrestfowlState.InspectOffering:
            case CrestfowlState.PostRideSettle:
            case CrestfowlState.ThreatDisplay:
                break;
            default:
                return EcosystemReaction.None;
        }

        switch (tier)
        {
            case CreatureTier.ApexPredator:
                // Proximity needs no line of sight. For example an apex at 15 m is fled only when
                // seen, but at 8 m it is always fled.
                if (distance <= ApexProximityRange
                    || (hasLineOfSight && distance <= ApexSightRange))
                    return EcosystemReaction.Flee;
                return EcosystemReaction.None;

            case CreatureTier.MidTier:
                // A rival Crestfowl has to come closer (6 m) than other mid-tier creatures (10 m)
                // before it earns a display.
                float display = isSameSpecies ? RivalCrowdRange : MidTierDisplayRange;
                if (hasLineOfSight && distance <= display)
                    return EcosystemReaction.Display;
                // A mid-tier creature that is unseen, or seen beyond display range, still earns a
                // glance within 14 m.
                if (distance <= BenignGlanceRange)
                    return EcosystemReaction.Glance;
                return EcosystemReaction.None;

            case CreatureTier.Benign:
                return distance <= BenignGlanceRange
                    ? EcosystemReaction.Glance : EcosystemReaction.None;
        }

        // This covers any tier value not handled above.
        return EcosystemReaction.None;
    }

    /// <summary>
    /// The ridden case: an apex creature sighted or close while the player
    /// is aboard flips the bird's skittish stance on.
    /// </summary>
    internal static bool IsRiddenSkittish(CreatureTier tier, float distance, bool hasLineOfSight)
    {
        // Only apex creatures make a ridden bird skittish. Mid-tier and benign creatures never do.
        if (tier != CreatureTier.ApexPredator || distance < 0f)
            return false;
        // The seen range here is 20 m, tighter than the wild 22 m. The near test needs no line of
        // sight.
        return distance <= ApexProximityRange
            || (hasLineOfSight && distance <= RiddenApexSightRange);
    }
}
