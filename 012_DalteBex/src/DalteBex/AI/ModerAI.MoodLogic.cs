/*
 * Turns a snapshot of senses, tuning and random rolls into mood and state decisions for one
 * creature, with no engine calls, so every result depends only on its arguments. Next is the
 * per-tick transition: a close attack can override the per-state rules in NextCore, and a
 * ship-room target is then rerouted to Siege or Flee. The caller keeps the quarry struct between
 * calls, passing it by ref to StepQuarry each tick and through QuarryOnEnter on each state change.
 * PickMood and ShouldRollMood choose the mood that NextCore branches on. The remaining helpers map
 * states to locomotion, playback rates and pin masks.
 */
using System;

namespace DalteBex.AI;

// Pure decisions, no Unity side effects.
internal static class ModerMoodLogic
{
    /// <summary>
    /// Matches the row count of Exits, one row per state value.
    /// </summary>
    internal const int StateCount = 8;

    internal const int PinLeft = 0;
    internal const int PinRight = 1;

    /// <summary>
    /// Below this nearest-player distance, a Stalk with a target flees if that player is
    /// approaching or looking.
    /// </summary>
    internal const float StalkTooCloseDistance = 12f;

    internal const float StalkMinDistance = 25f;
    internal const float StalkMaxDistance = 40f;

    internal const float StalkLookMinDistance = 30f;

    internal const float StalkLookSeconds = 2f;
    internal const float StareApproachDistance = 20f;
    internal const float ChaseLoseSeconds = 10f;
    internal const float GrabEnterDistance = 3f;
    /// <summary>
    /// After a thrown grab, a roll under this 20 percent sends him to Flee instead of Chase or
    /// Wander.
    /// </summary>
    internal const double ThrowWalkAwayChance = 0.2;
    /// <summary>
    /// A quarry older than this is dropped outside Flee and can no longer be besieged.
    /// </summary>
    internal const float PursuitMemorySeconds = 20f;

    internal const float StalkApproachSpeed = 0.5f;

    // What speed each clip is authored for — playback rates are scaled so the
    // ground moves at the speed the state wants.
    internal const float WalkClipSpeed = 1.6f;
    internal const float ProwlClipSpeed = 1f;
    internal const float RunClipSpeed = 8.4f;
    internal const float ChargeClipSpeed = 9.8f;
    /// <summary>
    /// Bounds for the playback multiplier, so a clip plays between 0.6 and 1.4 times its authored
    /// rate.
    /// </summary>
    internal const float MoveSpeedMin = 0.6f;
    internal const float MoveSpeedMax = 1.4f;

    private const int MoodCount = 4;

    /// <summary>
    /// One bitmask per state value, read by IsExit: bit n is set when state n is a permitted
    /// destination from that row's state.
    /// </summary>
    private static readonly int[] Exits =
    [
        Bit(ModerState.Chase) | Bit(ModerState.Stalk) | Bit(ModerState.Stare) | Bit(ModerState.Siege) | Bit(ModerState.Flee),
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Stare) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Charge) | Bit(ModerState.Grab) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        Bit(ModerState.Wander) | Bit(ModerState.Charge) | Bit(ModerState.Grab) | Bit(ModerState.Siege) | Bit(ModerState.Flee),
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Siege) | Bit(ModerState.Flee),
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        Bit(ModerState.Stare) | Bit(ModerState.Flee),
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Siege)
    ];

    /// <summary>
    /// Maps a state to its single bit, so a state with value 3 gives 8.
    /// </summary>
    private static int Bit(ModerState state) => 1 << (int)state;

    internal static bool IsExit(ModerState from, ModerState to)
    {
        int index = (int)from;
        // A source state outside the table is never a valid exit rather than an index error.
        return index >= 0 && index < Exits.Length && (Exits[index] & Bit(to)) != 0;
    }

    internal static bool SiegeEligible(bool siegeEnabled, bool playerInsideClosedShip, bool coolingDown)
    {
        return siegeEnabled && playerInsideClosedShip && !coolingDown;
    }

    /// <summary>
    /// Door approach step: Ready needs him outside the ship, within 1 unit and within 15 degrees of
    /// facing; a close but misaligned body turns, and anything else walks.
    /// </summary>
    internal static ModerDoorApproach ApproachDoor(float rootDistance, float yawErrorDegrees, bool insideShip, float elapsedSeconds, bool recoveryUsed)
    {
        // Tested before the time limit, so arriving aligned still succeeds after time has run out.
        if (!insideShip && rootDistance <= 1f && Math.Abs(yawErrorDegrees) <= 15f)
        {
            return ModerDoorApproach.Ready;
        }

        if (elapsedSeconds >= StalkTooCloseDistance)
        {
            // The first overrun asks for one recovery attempt; once that has been used, the
            // approach aborts.
            return recoveryUsed ? ModerDoorApproach.Abort : ModerDoorApproach.Recover;
        }

        if (!insideShip && rootDistance <= 1f)
        {
            return ModerDoorApproach.Turn;
        }

        return ModerDoorApproach.Walk;
    }

    /// <summary>
    /// A ship-room target is reachable while he may enter, and for a grace period after he may
    /// not - he must not freeze at the threshold the instant a door stops being open.
    /// </summary>
    internal static bool CanTargetShipRoom(bool aliveAndControlled, bool inShipRoom, bool doorsOpen,
        float now, float entryUntil)
    {
        // Example: inside the ship room with doors closed, now 5 and entryUntil 7 still allows
        // targeting; at now 7 it does not.
        return aliveAndControlled && (!inShipRoom || doorsOpen || now < entryUntil);
    }

    /// <summary>
    /// Whether a detected player may be held as the target.
    /// </summary>
    internal static bool CanTargetPlayer(bool aliveAndControlled, bool inShipRoom, bool doorsOpen,
        float now, float entryUntil, bool held, bool inEnemyAnimation, bool sameArea, float sinkingValue)
    {
        // A held player, one in an enemy animation, one in another area, or one whose sinking
        // value is 0.73 or more is never a target, whatever the ship-room rules say.
        return !held && !inEnemyAnimation && sameArea && sinkingValue < 0.73f
            && CanTargetShipRoom(aliveAndControlled, inShipRoom, doorsOpen, now, entryUntil);
    }

    /// <summary>
    /// The quarry rules, ticked from the state machine: drop the quarry when its player is gone
    /// or the pursuit window has passed, and lock the chase target. Returns true when the
    /// quarry is besieged.
    /// </summary>
    internal static bool StepQuarry(ref ModerQuarry quarry, ModerState state, ModerPlayer chaseTarget,
        ModerPlayer quarryOccupant, float now, bool[] sheltered, in ModerSiegeGate gate)
    {
        // A quarry is dropped when its slot now holds someone else, or when the pursuit window has
        // lapsed, except during Flee, where an old quarry is kept.
        if (quarry.Slot >= 0 && (!quarry.Player.IsSame(quarryOccupant)
            || (state != ModerState.Flee && !InPursuitWindow(quarry, now))))
        {
            quarry = ModerQuarry.None;
        }
        // Checked after the drop, so only a live quarry can trigger a siege, and before the
        // re-lock, so a besieging tick does not restamp the quarry.
        if (BesiegesQuarry(state, quarry, now, sheltered, in gate))
        {
            return true;
        }
        if (state == ModerState.Chase && chaseTarget.Slot >= 0)
        {
            // Restamping every Chase tick keeps Since current, so the pursuit window only starts
            // running down once the chase ends.
            quarry = new ModerQuarry(chaseTarget, now);
        }
        return false;
    }

    /// <summary>
    /// Quarry to hold on entering a state: Chase locks the current target, Stare and Siege clear
    /// it, Flee keeps only a player just thrown outside a siege, and the rest carry the quarry
    /// over.
    /// </summary>
    internal static ModerQuarry QuarryOnEnter(ModerQuarry quarry, ModerState previous, ModerState next,
        ModerMood mood, ModerPlayer target, ModerPlayer thrown, float now)
    {
        switch (next)
        {
            case ModerState.Chase:
                return target.Slot >= 0 ? new ModerQuarry(target, now) : quarry;
            case ModerState.Stare:
            case ModerState.Siege:
                return ModerQuarry.None;
            case ModerState.Flee:
                return previous == ModerState.Grab && mood != ModerMood.Siege && thrown.Slot >= 0
                    ? new ModerQuarry(thrown, now) : ModerQuarry.None;
            case ModerState.Wander:
                // Leaving Flee for Wander restamps the same player, so a fresh 20-second pursuit
                // window starts from there.
                return previous == ModerState.Flee && quarry.Slot >= 0
                    ? new ModerQuarry(quarry.Player, now) : quarry;
            default:
                return quarry;
        }
    }

    private static bool InPursuitWindow(ModerQuarry quarry, float now)
    {
        // Inclusive: with Since at 10, now 30 is still inside, now 30.1 is not.
        return now - quarry.Since <= PursuitMemorySeconds;
    }

    /// <summary>
    /// The one besieging condition.
    /// </summary>
    internal static bool BesiegesQuarry(ModerState state, ModerQuarry quarry, float now,
        bool[] sheltered, in ModerSiegeGate gate)
    {
        // Only the roaming and pursuing states can turn a sheltered quarry into a siege.
        if (state != ModerState.Chase && state != ModerState.Wander && state != ModerState.Stalk)
        {
            return false;
        }
        int slot = quarry.Slot;
        // The sheltered array is indexed by player slot; a null array, a slot past its end or an
        // unsheltered slot all mean no siege.
        if (slot < 0 || sheltered == null || slot >= sheltered.Length || !sheltered[slot]
            || !InPursuitWindow(quarry, now))
        {
            return false;
        }
        return CanRipDoor(in gate);
    }

    /// <summary>
    /// The siege weight and toggle, the ship landed with its door point known, the ship not
    /// leaving and no cooldown running.
    /// </summary>
    internal static bool CanStartShipEncounter(in ModerSiegeGate gate)
    {
        return gate.SiegeEnabled && gate.SiegeWeight > 0 && gate.DoorPointKnown
            && gate.ShipLanded && !gate.ShipLeaving && !gate.CoolingDown;
    }

    internal static bool CanRipDoor(in ModerSiegeGate gate)
    {
        // Ripping the door additionally needs the doors closed; every other encounter condition is
        // shared.
        return gate.DoorsClosed && CanStartShipEncounter(in gate);
    }

    internal static int RollWeight(ModerMoodWeights weights, ModerMood mood, bool siegeEligible)
    {
        // The Siege weight is meaningless without the player inside.
        if (mood == ModerMood.Siege && !siegeEligible)
        {
            return 0;
        }
        // Negative configured weights count as zero so they cannot shrink the total.
        return Math.Max(0, weights.Of(mood));
    }

    /// <summary>
    /// Weighted draw over the four moods by index. Example: weights 2, 0, 3, 5 give total 10;
    /// roll01 0.45 becomes 4.5, passes index 0 at 2, skips index 1 and stops at index 2 when the
    /// running sum reaches 5.
    /// </summary>
    internal static ModerMood PickMood(ModerMoodWeights weights, bool siegeEligible, double roll01)
    {
        int total = 0;
        for (int index = 0; index < MoodCount; index++)
        {
            total += RollWeight(weights, (ModerMood)index, siegeEligible);
        }
        if (total <= 0)
        {
            // With no usable weight at all, Hunt is the fallback.
            return ModerMood.Hunt;
        }
        double roll = Clamp01(roll01) * total;
        int accumulated = 0;
        ModerMood last = ModerMood.Hunt;
        for (int index = 0; index < MoodCount; index++)
        {
            int weight = RollWeight(weights, (ModerMood)index, siegeEligible);
            if (weight <= 0)
            {
                continue;
            }
            last = (ModerMood)index;
            accumulated += weight;
            if (roll < accumulated)
            {
                return last;
            }
        }
        // Reached only when the roll equals the total, that is roll01 of 1 or more, and yields the
        // last mood with positive weight.
        return last;
    }

    internal static bool ShouldRollMood(ModerState state, float secondsSinceLastRoll, float secondsWithoutTarget,
        bool rollPending, float cooldown)
    {
        // Moods are rerolled only while wandering or stalking, never mid-pursuit.
        if (state != ModerState.Wander && state != ModerState.Stalk)
        {
            return false;
        }
        if (secondsSinceLastRoll < cooldown)
        {
            return false;
        }
        // After the cooldown, a reroll needs either a pending request or as long without a target
        // as the cooldown itself.
        return rollPending || secondsWithoutTarget >= cooldown;
    }

    internal static bool SiegeLeavesAfterGrab(ModerMood mood)
    {
        return mood == ModerMood.Siege;
    }

    /// <summary>
    /// The outcome of a released grab: a siege leaves (Flee), any other mood goes on (Chase).
    /// </summary>
    internal static ModerState ReleasedGrabOutcome(ModerMood mood)
    {
        return SiegeLeavesAfterGrab(mood) ? ModerState.Flee : ModerState.Chase;
    }

    internal static bool IsCloseAttackCandidate(bool targetable, bool lineOfSight, bool inShipRoom,
        bool shipDoorsClosed, float distance, float range)
    {
        // A target inside the closed ship room is excluded, and a range of zero or less disables
        // the attack.
        return targetable && lineOfSight && !(inShipRoom && shipDoorsClosed) && range > 0f && distance <= range;
    }

    internal static bool IsApproaching(float previousDistance, float distance, float elapsedSeconds)
    {
        // Closing speed of at least 0.5 units per second counts: 10 to 9 over 1 second passes;
        // zero elapsed time is rejected before the division.
        return elapsedSeconds > 0f && (previousDistance - distance) / elapsedSeconds >= 0.5f;
    }

    /// <summary>
    /// A close target within reach during Wander, Chase or Flee, or during a Stare outside a
    /// siege, triggers the close attack.
    /// </summary>
    internal static bool ShouldCloseAttack(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        if (!s.CloseTargetPresent || tuning.CloseAttackRange <= 0f
            || s.CloseTargetDistance > tuning.CloseAttackRange)
        {
            return false;
        }
        return current switch
        {
            ModerState.Wander or ModerState.Chase or ModerState.Flee => true,
            ModerState.Stare => s.Mood != ModerMood.Siege,
            _ => false
        };
    }

    internal static bool StareHoldInterruptNeeded(ModerStareStage stage)
    {
        // Rising and Holding are the stages whose hold must be interrupted; Lowering is added only
        // when the clip itself must be cancelled.
        return stage == ModerStareStage.Rising || stage == ModerStareStage.Holding;
    }

    internal static bool StareClipCancelNeeded(ModerStareStage stage)
    {
        return stage == ModerStareStage.Rising || stage == ModerStareStage.Holding
            || stage == ModerStareStage.Lowering;
    }

    /// <summary>
    /// Every state's next state — the rule table of the mood system.
    /// </summary>
    internal static ModerState Next(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        // A close attack overrides the per-state rules and forces Chase.
        ModerState cage = ShouldCloseAttack(current, in s, in tuning)
            ? ModerState.Chase
            : NextCore(current, in s, in tuning);
        // A grab still running is not routed towards the ship.
        if (current == ModerState.Grab && !s.ActionDone)
        {
            return cage;
        }
        // Applied after the override, so a forced Chase on a ship-room target can still become
        // Siege or Flee.
        return RouteShipTarget(cage, s.TargetInShipRoom, s.ShipEncounterActive, s.ShipDoorwayBlocked);
    }

    internal static ModerState RouteShipTarget(ModerState next, bool targetInShipRoom,
        bool shipEncounterActive, bool shipDoorwayBlocked)
    {
        // Left alone when the target is outside the ship room, an encounter is already running, or
        // the next state is not one that closes on the target.
        if (!targetInShipRoom || shipEncounterActive
            || next != ModerState.Stare && next != ModerState.Chase
            && next != ModerState.Charge && next != ModerState.Grab)
        {
            return next;
        }
        // A blocked doorway makes him leave; otherwise he besieges the ship.
        return shipDoorwayBlocked ? ModerState.Flee : ModerState.Siege;
    }

    private static ModerState NextCore(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        switch (current)
        {
            case ModerState.Wander:
                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }
                // While a mood reroll is pending he keeps wandering instead of acting on the old
                // mood.
                if (s.RollPending)
                {
                    return ModerState.Wander;
                }
                return s.Mood switch
                {
                    ModerMood.Stalk => ModerState.Stalk,
                    ModerMood.Siege => ModerState.Siege,
                    ModerMood.Stare => s.TargetVisible ? ModerState.Stare : ModerState.Wander,
                    _ => s.TargetVisible ? ModerState.Chase : ModerState.Wander
                };

            case ModerState.Stalk:
                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }
                // Any other mood ends the stalk through Wander, where the new mood is acted on.
                if (s.Mood != ModerMood.Stalk)
                {
                    return ModerState.Wander;
                }
                if (!s.HasTarget)
                {
                    return ModerState.Stalk;
                }
                // Too close while the player approaches or looks at him: he flees.
                if (s.NearestPlayerDistance < StalkTooCloseDistance
                    && (s.NearestApproaching || s.NearestLooking))
                {
                    return ModerState.Flee;
                }
                if (s.LookedAtSeconds < StalkLookSeconds)
                {
                    return ModerState.Stalk;
                }
                // Eyes on him long enough: he stops stalking and stares back.
                return ModerState.Stare;

            case ModerState.Stare:
                // Stare checks run in priority order: an ended ship entry, then a siege grab in
                // reach, then the rearing, hold and outcome stages.
                if (s.ShipEntryEnded)
                {
                    return ModerState.Flee;
                }
                if (s.Mood == ModerMood.Siege && s.PlayerInReach)
                {
                    return ModerState.Grab;
                }
                // Before he has reared, a failed approach makes him flee, and losing the target
                // sends him back to Wander.
                if (!s.StareReared)
                {
                    if (s.StareApproachFailed)
                    {
                        return ModerState.Flee;
                    }
                    return s.HasTarget ? ModerState.Stare : ModerState.Wander;
                }
                if (!s.StareHoldDone)
                {
                    return ModerState.Stare;
                }
                // In a siege, a reachable ship quarry after the hold is chased instead of taking
                // the stare fork.
                if (s.Mood == ModerMood.Siege && s.ShipQuarryReachable)
                {
                    return ModerState.Chase;
                }
                return StareOutcome(s.Mood, s.HasTarget, s.TargetDistance, s.StareRoll, in tuning);

            case ModerState.Chase:
                if (s.ShipEntryEnded)
                {
                    return ModerState.Flee;
                }
                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }
                // The player left sight long enough: stop the chase and look around.
                if (!s.HasTarget || s.SecondsSinceTargetSeen >= ChaseLoseSeconds)
                {
                    return ModerState.Wander;
                }
                if (s.PlayerInReach)
                {
                    return ModerState.Grab;
                }
                // In the charge window and the line clear: fast approach.
                if (s.ChargeReady && s.ChargeLineClear && InChargeRange(s.TargetDistance, tuning.ChargeMinRange, tuning.ChargeMaxRange))
                {
                    return ModerState.Charge;
                }
                return ModerState.Chase;

            case ModerState.Charge:
                return !s.ChargeEnded ? ModerState.Charge
                    : s.HasTarget ? ModerState.Chase : ModerState.Wander;

            case ModerState.Grab:
                // A finished grab in a siege always flees; otherwise a throw can flee on the
                // walk-away roll, and the rest continue by whether a target remains.
                return !s.ActionDone ? ModerState.Grab
                    : SiegeLeavesAfterGrab(s.Mood) ? ModerState.Flee
                    : s.Threw && Rolls(s.ThrowRoll, ThrowWalkAwayChance) ? ModerState.Flee
                    : s.HasTarget ? ModerState.Chase : ModerState.Wander;

            case ModerState.Siege:
                // A failed siege flees; reaching the open door turns into a Stare at the doorway.
                return s.SiegeFailed ? ModerState.Flee
                    : !s.AtOpenDoor ? ModerState.Siege
                    : ModerState.Stare; // the doorway stand

            case ModerState.Flee:
                return s.FleeArrived ? ModerState.Wander : ModerState.Flee;

            default:
                return ModerState.Wander;
        }
    }

    /// <summary>
    /// The stand's fork: inside the stare charge range outside a siege, Charge or Chase by
    /// the charge range; else a Stare mood with a target charges unless the flee roll wins,
    /// and everything else flees.
    /// </summary>
    internal static ModerState StareOutcome(ModerMood mood, bool hasTarget, float targetDistance, double roll01, in ModerTuning tuning)
    {
        // Example: StareChargeRange 15 with charge range 8 to 20 outside a siege gives Charge at
        // distance 10 and Chase at distance 5.
        if (mood != ModerMood.Siege && hasTarget && tuning.StareChargeRange > 0f
            && targetDistance <= tuning.StareChargeRange)
        {
            return InChargeRange(targetDistance, tuning.ChargeMinRange, tuning.ChargeMaxRange)
                ? ModerState.Charge : ModerState.Chase;
        }
        // Outside the close band, only a Stare mood with a target can charge, and only when the
        // flee roll misses.
        return mood == ModerMood.Stare && hasTarget && !Rolls(roll01, tuning.StareFleeChance)
            ? ModerState.Charge
            : ModerState.Flee;
    }

    internal static bool InChargeRange(float distance, float minRange, float maxRange)
    {
        return distance >= minRange && distance <= maxRange;
    }

    internal static bool ChooseCrush(double roll01, float crushChance)
    {
        return Rolls(roll01, crushChance);
    }

    internal static bool Rolls(double roll01, double chance)
    {
        // Chances of 1 or more and of 0 or less ignore the roll, so the edge cases do not depend
        // on clamping.
        if (chance >= 1.0) return true;
        if (chance <= 0.0) return false;
        // A NaN or negative roll clamps to 0 and so succeeds for any positive chance.
        return Clamp01(roll01) < chance;
    }

    internal static float StareHoldSeconds(double roll01, float min, float max)
    {
        // Bounds are swapped if given in reverse and floored at zero: min 5, max 2 and roll 0.5
        // give 3.5 seconds.
        float low = Math.Max(0f, Math.Min(min, max));
        float high = Math.Max(low, Math.Max(min, max));
        return low + (high - low) * (float)Clamp01(roll01);
    }

    internal static ModerLocomotion LocomotionFor(ModerState state, bool moving)
    {
        if (!moving)
        {
            // A stationary body is Idle in every state.
            return ModerLocomotion.Idle;
        }
        return state switch
        {
            ModerState.Stalk => ModerLocomotion.Prowl,
            ModerState.Chase or ModerState.Flee => ModerLocomotion.Run,
            ModerState.Charge => ModerLocomotion.Charge,
            ModerState.Grab => ModerLocomotion.Idle,
            _ => ModerLocomotion.Walk
        };
    }

    internal static float NominalClipSpeed(ModerLocomotion locomotion)
    {
        return locomotion switch
        {
            ModerLocomotion.Walk => WalkClipSpeed,
            ModerLocomotion.Prowl => ProwlClipSpeed,
            ModerLocomotion.Run => RunClipSpeed,
            ModerLocomotion.Charge => ChargeClipSpeed,
            _ => 0f
        };
    }

    internal static float MoveSpeedParameter(ModerLocomotion locomotion, float speed)
    {
        float nominal = NominalClipSpeed(locomotion);
        if (nominal <= 0f)
        {
            // Without an authored speed the clip plays at its normal rate.
            return 1f;
        }
        // Example: Run at speed 10 gives 10 / 8.4, about 1.19; speed 16 would give about 1.9 and
        // is clamped to 1.4.
        return Math.Max(MoveSpeedMin, Math.Min(MoveSpeedMax, speed / nominal));
    }

    internal static bool IsPinned(int mask, int side)
    {
        // Bit 0 of the mask is the left pin and bit 1 the right; any other side reads as unpinned.
        return side >= PinLeft && side <= PinRight && (mask & (1 << side)) != 0;
    }

    /// <summary>
    /// Prefers the touched side, falls back to the opposite one, and returns -1 when both are
    /// pinned or the side is out of range.
    /// </summary>
    internal static int ChoosePinSide(int mask, int touchedSide)
    {
        if (touchedSide < PinLeft || touchedSide > PinRight)
        {
            return -1;
        }
        if (!IsPinned(mask, touchedSide))
        {
            return touchedSide;
        }
        // With sides 0 and 1, this flips 0 to 1 and 1 to 0.
        int other = PinLeft + PinRight - touchedSide;
        return !IsPinned(mask, other) ? other : -1;
    }

    /// <summary>
    /// Does not check the side, unlike IsPinned and ChoosePinSide.
    /// </summary>
    internal static int WithPin(int mask, int side) => mask | (1 << side);

    internal static int WithoutPin(int mask, int side) => mask & ~(1 << side);

    private static double Clamp01(double value)
    {
        // NaN maps to 0, so a missing roll behaves like the lowest roll everywhere it is used.
        if (double.IsNaN(value) || value < 0.0) return 0.0;
        return value > 1.0 ? 1.0 : value;
    }
}
