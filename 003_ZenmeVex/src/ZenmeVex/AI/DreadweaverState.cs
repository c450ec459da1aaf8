namespace ZenmeVex.AI;

/// <summary>
/// The behaviour states in the order of the enemy's behaviour-state array and the State*
/// constants of DreadweaverAI.
/// </summary>
internal enum DreadweaverState
{
    HiddenAcquireTarget,
    HiddenFindWatch,
    SightingVisible,
    HiddenBetweenSightings,
    HiddenPreAttackDelay,
    AttackSetup,
    CrawlAdvance,
    Pursuit,
    AttackVanishReposition,
    Hit,
    Dead,
}
