using System;

namespace DalteBex.AI;

/// <summary>
/// Pure state-machine, mood and grab-resolution core.
/// <para>
/// Every decision the moder brain makes is a function of plain values and an
/// injected dice roll, so it runs without Unity. The MonoBehaviour is a thin
/// executor that reads live state into a <see cref="ModerSenses"/> and asks
/// these functions what to do next.
/// </para>
/// </summary>
internal static class ModerMoodLogic
{
    /// <summary>
    /// Matches the row count of Exits. Those rows follow ModerState numbering, so reordering the
    /// enum silently rewires the legal exits.
    /// </summary>
    internal const int StateCount = 8;

    /// <summary>
    /// Pin sides are bit indices in the pin mask, so left sets bit value 1 and right sets 2.
    /// </summary>
    internal const int PinLeft = 0;

    internal const int PinRight = 1;

    internal const float StalkTooCloseDistance = 12f;

    internal const float StalkMinDistance = 25f;

    internal const float StalkMaxDistance = 40f;

    internal const float StalkLookMinDistance = 10f;

    internal const float StalkLookMaxDistance = 60f;

    internal const float StalkLookSeconds = 2f;

    internal const float StareApproachDistance = 20f;

    internal const float StareLosGraceSeconds = 2.5f;

    internal const float StareMaxHoldDistance = 45f;

    internal const float ChaseLoseSeconds = 10f;

    internal const float GrabEnterDistance = 3f;

    /// <summary>
    /// Share of throws after which the moder flees instead of resuming pursuit.
    /// </summary>
    internal const double ThrowWalkAwayChance = 0.2;

    /// <summary>
    /// Seconds a remembered quarry stays besiegeable; Flee keeps the memory beyond this.
    /// </summary>
    internal const float PursuitMemorySeconds = 20f;

    internal const float StalkApproachSpeed = 0.5f;

    /// <summary>
    /// A Siege attempt with no root-distance or angle progress for this long means
    /// its door route is wrong, so the moder breaks off instead of running into the
    /// hull forever.
    /// </summary>
    internal const float SiegeStallSeconds = 12f;

    /// <summary>
    /// Root distance that counts as progress during a Siege approach.
    /// </summary>
    internal const float SiegeProgressDistanceStep = 1.5f;

    /// <summary>
    /// Yaw gain, in degrees, that counts as progress once the root is within 1 m of the door.
    /// </summary>
    internal const float SiegeProgressYawStep = 15f;

    /// <summary>
    /// Farthest root distance from the door at which a stalled approach may still
    /// recover instead of aborting.
    /// </summary>
    internal const float SiegeMaxRecoverDistance = 6f;

    internal const float AgitationMin = 0f;

    internal const float AgitationMax = 100f;

    internal const float AgitationCuriousCeiling = 30f;

    /// <summary>
    /// Below this a dynamic grab never kills and a clean break can end a Stare. It is also where
    /// the director weight ramp changes slope.
    /// </summary>
    internal const float AgitationLethalGrabThreshold = 45f;

    /// <summary>
    /// Below this, in dynamic mode, only an aggressive close target is swung at, and a Stare with
    /// no charge flees instead of chasing.
    /// </summary>
    internal const float AgitationHostileCloseThreshold = 50f;

    /// <summary>
    /// Start of the Hostile band, from which bluff charges stop.
    /// </summary>
    internal const float AgitationHostileThreshold = 60f;

    /// <summary>
    /// Normal "ignore me and I eventually kill you" siege threshold.
    /// </summary>
    internal const float AgitationFullSiegeThreshold = 65f;

    internal const float AgitationHitByPlayer = 35f;

    internal const float AgitationHitByEnemy = 10f;

    internal const float AgitationFlashlightPerSecond = 12f;

    internal const float AgitationCrowdingPerSecond = 10f;

    internal const float AgitationHypnosisLingerPerSecond = 6f;

    internal const float AgitationHypnosisLingerStartSeconds = 3f;

    internal const float AgitationDoorSlamTaunt = 18f;

    internal const float AgitationRepeatShelter = 15f;

    internal const float AgitationCleanBreakCalm = -10f;

    internal const float AgitationOfferingCalm = -45f;

    internal const float DayBaselineFloor = 10f;

    internal const float NightBaselineFloor = 35f;

    internal const float CrowdingRange = 5f;

    internal const float CrowdingSprintSpeed = 1.5f;

    internal const float FlashlightProvokeRange = 25f;

    internal const float FlashlightProvokeConeDegrees = 20f;

    internal const float BluffBrakeDistance = 7f;

    internal const float SurvivableTossSpeed = 11.5f;

    internal const float SurvivableTossElevationDegrees = 18f;

    // Locomotion speed profile. These constants are the nominal clip speeds; the
    // moder sets Animator MoveSpeed to actualSpeed / nominal.
    internal const float TrotApproachSpeed = 4.2f;

    internal const float WalkBackSpeed = 1.4f;

    internal const float WalkClipSpeed = 1.6f;

    internal const float ProwlClipSpeed = 1f;

    internal const float RunClipSpeed = 8.4f;

    internal const float ChargeClipSpeed = 9.8f;

    internal const float TrotClipSpeed = 4.2f;

    internal const float WalkBackClipSpeed = 1.4f;

    /// <summary>
    /// Bounds for Animator MoveSpeed, so clips play between 60% and 140% of nominal.
    /// </summary>
    internal const float MoveSpeedMin = 0.6f;

    internal const float MoveSpeedMax = 1.4f;

    /// <summary>
    /// An exit is legal only when declared from the current core state. Unity animation
    /// states are merely render beats; this graph is what may actually change gameplay.
    /// </summary>
    internal static bool IsExit(ModerState from, ModerState to)
    {
        // Each row of Exits is a bitmask of allowed targets. No row holds its own bit, so staying
        // put never counts as an exit. Out-of-range values of from are rejected.
        int fromIndex = (int)from;
        return fromIndex >= 0 && fromIndex < Exits.Length && (Exits[fromIndex] & Bit(to)) != 0;
    }

    /// <summary>
    /// Siege is latent metadata until this predicate turns true. It needs the config
    /// opt-in, a player who is actually inside, and no retry cooldown still ticking.
    /// </summary>
    internal static bool SiegeEligible(bool siegeEnabled, bool playerInsideClosedShip, bool coolingDown)
    {
        return siegeEnabled && playerInsideClosedShip && !coolingDown;
    }

    /// <summary>
    /// Drives the door-approach commitment: <see cref="ModerDoorApproach.Ready"/>
    /// once the root is inside rip range and roughly aligned, <see cref="ModerDoorApproach.Turn"/>
    /// when the door is close but the nose is not pointed at it, otherwise
    /// <see cref="ModerDoorApproach.Walk"/>.
    /// A 12 second deadline gives the body one recovery; after that the approach aborts.
    /// </summary>
    internal static ModerDoorApproach ApproachDoor(
        float rootDistance, float yawErrorDegrees, bool insideShip, float elapsedSeconds, bool recoveryUsed)
    {
        if (!insideShip && rootDistance <= 1f && Math.Abs(yawErrorDegrees) <= 15f)
        {
            return ModerDoorApproach.Ready;
        }

        // Here elapsedSeconds is total time since the approach began, and no progress is tracked.
        // Any attempt longer than 12 seconds therefore spends its one recovery, at any distance.
        if (elapsedSeconds >= SiegeStallSeconds)
        {
            return recoveryUsed ? ModerDoorApproach.Abort : ModerDoorApproach.Recover;
        }

        // Within 1 m but more than 15 degrees off gives Turn. The negated comparison also sends a
        // NaN distance here rather than to Walk.
        if (!insideShip && !(rootDistance > 1f))
        {
            return ModerDoorApproach.Turn;
        }

        return ModerDoorApproach.Walk;
    }

    /// <summary>
    /// The stall clock restarts whenever the approach makes real progress, which is what
    /// lets a battering ram survive a long detour around an obstruction. A 12-second
    /// clock with no root travel or angular alignment is a wrong-route failure; one
    /// failure may recover only from inside or close to the door, otherwise it aborts.
    /// </summary>
    internal static ModerDoorApproach ApproachDoorWithProgress(
        ref ModerSiegeProgress progress,
        float rootDistance,
        float yawErrorDegrees,
        bool insideShip,
        float now,
        bool recoveryUsed)
    {
        float absoluteYawError = Math.Abs(yawErrorDegrees);
        if (!insideShip && rootDistance <= 1f && absoluteYawError <= 15f)
        {
            return ModerDoorApproach.Ready;
        }

        // The first call records the starting distance and yaw and starts the stall clock. Each
        // attempt must begin with uninitialized progress, or the clock keeps the previous
        // attempt's StallSince.
        if (!progress.Initialized)
        {
            progress.Initialized = true;
            progress.BestDistance = rootDistance;
            progress.BestYawError = absoluteYawError;
            progress.StallSince = now;
        }
        else if (!insideShip && rootDistance > 1f)
        {
            // Progress must beat the best distance by a full 1.5 m. With a best of 10, a reading
            // of 8.6 leaves the clock running and 8.4 restarts it, so small jitter never keeps a
            // stuck approach alive.
            if (rootDistance <= progress.BestDistance - SiegeProgressDistanceStep)
            {
                progress.BestDistance = rootDistance;
                progress.StallSince = now;
            }
        }
        else if (!insideShip)
        {
            // The first arrival within 1 m of the door resets both bests and the clock, so the
            // turning phase gets its own full 12 seconds. After that, only a yaw gain of 15
            // degrees restarts the clock.
            if (progress.BestDistance > 1f)
            {
                progress.BestDistance = rootDistance;
                progress.BestYawError = absoluteYawError;
                progress.StallSince = now;
            }
            else if (absoluteYawError <= progress.BestYawError - SiegeProgressYawStep)
            {
                progress.BestYawError = absoluteYawError;
                progress.StallSince = now;
            }
        }

        // Inside the ship no branch above updates the bests, so the clock only runs down there. A
        // stall inside may still recover once, whatever the distance.
        if (now - progress.StallSince >= SiegeStallSeconds)
        {
            if (!recoveryUsed && (insideShip || rootDistance <= SiegeMaxRecoverDistance))
            {
                return ModerDoorApproach.Recover;
            }

            return ModerDoorApproach.Abort;
        }

        if (!insideShip && !(rootDistance > 1f))
        {
            return ModerDoorApproach.Turn;
        }

        return ModerDoorApproach.Walk;
    }

    /// <summary>
    /// Named agitation bands: Curious `0-29`, Mischievous `30-59`, Hostile `60-100`.
    /// </summary>
    internal static ModerDisposition DispositionOf(float agitation)
    {
        // NaN agitation fails both comparisons and reads as Hostile.
        if (agitation < AgitationCuriousCeiling)
        {
            return ModerDisposition.Curious;
        }

        return agitation < AgitationHostileThreshold ? ModerDisposition.Mischievous : ModerDisposition.Hostile;
    }

    /// <summary>
    /// Day/night baseline floor. During the day the floor is the day value; after
    /// night starts it rises linearly towards the night value by the end of the day.
    /// </summary>
    internal static float BaselineAgitationFloor(float normalizedTimeOfDay, float nightStart)
    {
        // NaN time, a time at or before night, or a night start at or past 1 all keep the day
        // floor.
        if (float.IsNaN(normalizedTimeOfDay) || normalizedTimeOfDay <= nightStart || nightStart >= 1f)
        {
            return DayBaselineFloor;
        }

        // Example: nightStart 0.6 at time 0.8 gives phase 0.5 and a floor of 22.5. The 0.01 guard
        // only matters for a nightStart just under 1, where the divisor would approach zero.
        float phase = (float)Clamp01((normalizedTimeOfDay - nightStart) / Math.Max(0.01f, 1f - nightStart));
        return DayBaselineFloor + (NightBaselineFloor - DayBaselineFloor) * phase;
    }

    internal static float ApplyAgitationDelta(float current, float delta)
    {
        // A NaN current restarts from the day floor rather than 0. A NaN delta leaves the value
        // unchanged apart from clamping.
        if (float.IsNaN(current))
        {
            current = DayBaselineFloor;
        }

        if (float.IsNaN(delta))
        {
            return ClampAgitation(current);
        }

        return ClampAgitation(current + delta);
    }

    /// <summary>
    /// Provocation applies before decay and suppresses it for the rest of this interval.
    /// Decay never takes the value below <paramref name="floor"/>.
    /// </summary>
    internal static float StepAgitation(
        float current,
        float deltaTime,
        float decayPerSecond,
        float floor,
        bool provokedThisInterval,
        float provocationDelta)
    {
        float value = ClampAgitation(current);
        float seconds = deltaTime > 0f && !float.IsNaN(deltaTime) ? deltaTime : 0f;
        // Provocation lands before decay, so a large negative offering can take the value below
        // the floor, and decay never lifts it back up. Only the flag suppresses decay, not a
        // non-zero delta.
        if (provocationDelta != 0f && !float.IsNaN(provocationDelta))
        {
            value = ClampAgitation(value + provocationDelta);
        }

        if (!provokedThisInterval && decayPerSecond > 0f && value > floor)
        {
            // Example: 50 with decay 4 per second over 0.5 s and floor 35 gives 48. From 36, one
            // second would give 32, which is held at 35. A negative or NaN deltaTime counts as no
            // time passed.
            float decayed = value - decayPerSecond * seconds;
            value = decayed < floor ? floor : decayed;
        }

        return ClampAgitation(value);
    }

    /// <summary>
    /// Agitation changes all four weights simultaneously. Low agitation favours
    /// Stalk/Stare; high agitation ramps Hunt and far more Siege.
    /// </summary>
    internal static ModerMoodWeights EffectiveWeightsForAgitation(
        ModerMoodWeights configured,
        float agitation,
        bool dynamicDirector)
    {
        if (!dynamicDirector)
        {
            return configured;
        }

        float clamped = ClampAgitation(agitation);
        float hunt = PieceScale(clamped, 0.15f, 0.85f, 2.5f);
        float stalk = PieceScale(clamped, 1.35f, 1f, 0.4f);
        float stare = PieceScale(clamped, 1.35f, 1f, 0.4f);
        float siege = PieceScale(clamped, 0.5f, 0.9f, 2.2f);

        return new ModerMoodWeights(
            ScalePositiveWeight(configured.Hunt, hunt),
            ScalePositiveWeight(configured.Stalk, stalk),
            ScalePositiveWeight(configured.Stare, stare),
            ScalePositiveWeight(configured.Siege, siege));
    }

    internal static ModerMood PickMoodForAgitation(
        ModerMoodWeights configured,
        float agitation,
        bool siegeEligible,
        bool dynamicDirector,
        double roll01)
    {
        return PickMood(
            EffectiveWeightsForAgitation(configured, agitation, dynamicDirector),
            siegeEligible,
            roll01);
    }

    /// <summary>
    /// Intent gate. Curious bluffs most of the time, Mischievous half the time,
    /// Hostile commits.
    /// </summary>
    internal static bool ShouldBluffCharge(float agitation, bool bluffEnabled, double roll01)
    {
        if (!bluffEnabled)
        {
            return false;
        }

        if (agitation < AgitationCuriousCeiling)
        {
            return Rolls(roll01, 0.85);
        }

        return agitation < AgitationHostileThreshold && Rolls(roll01, 0.5);
    }

    /// <summary>
    /// One ordered no-new-random-draw resolution for the already-consumed grab roll.
    /// Static keeps the crush/throw mix; dynamic drops or tosses the player below the
    /// lethal threshold and scales the crush chance with agitation above it.
    /// </summary>
    internal static ModerGrabOutcome ChooseGrabOutcome(
        float agitation,
        double roll01,
        float crushChance,
        bool dynamicDirector)
    {
        if (!dynamicDirector)
        {
            return ChooseCrush(roll01, crushChance) ? ModerGrabOutcome.Crush : ModerGrabOutcome.LethalThrow;
        }

        if (agitation < AgitationLethalGrabThreshold)
        {
            // Below 45 a dynamic grab is never lethal. Rolls under 0.55 stare and drop, and the
            // rest toss.
            return Rolls(roll01, 0.55) ? ModerGrabOutcome.StareAndDrop : ModerGrabOutcome.SurvivableToss;
        }

        // The configured crush chance is scaled by a flourish that rises from 0.35 at agitation 45
        // to 1 at 85. Example: agitation 65 with crushChance 0.6 gives flourish 0.675 and a crush
        // chance of 0.405. A crushChance of 1 or more stays certain at any agitation.
        float flourish = 0.35f + 0.65f * (float)Clamp01((agitation - 45f) / 40f);
        float crushScale = crushChance >= 1f ? 1f : crushChance <= 0f ? 0f : crushChance * flourish;
        return Rolls(roll01, crushScale) ? ModerGrabOutcome.Crush : ModerGrabOutcome.LethalThrow;
    }

    /// <summary>
    /// Harassment before siege: with the quarry not sheltered and agitation below the
    /// full-siege threshold, allow one ship harassment visit.
    /// </summary>
    internal static bool ShouldHarassShipBeforeSiege(
        float agitation,
        int harassmentVisitsDone,
        bool quarrySheltered,
        bool harassmentEnabled,
        bool dynamicDirector)
    {
        // Only the first visit qualifies, and none once agitation reaches 65.
        return dynamicDirector &&
               harassmentEnabled &&
               !quarrySheltered &&
               agitation < AgitationFullSiegeThreshold &&
               harassmentVisitsDone < 1;
    }

    /// <summary>
    /// Choose whether a Stare's hold ends by walking back out. A confirmed clean break
    /// is enough below the lethal threshold; otherwise only the Curious range walks back.
    /// </summary>
    internal static bool ShouldWalkBackAfterStare(float agitation, bool cleanBreak, bool dynamicDirector)
    {
        return dynamicDirector && agitation < AgitationLethalGrabThreshold && (cleanBreak || agitation < AgitationCuriousCeiling);
    }

    /// <summary>
    /// Whichever player has been watching the moder the longest earns the
    /// Stalk/Stare payoff.
    /// </summary>
    internal static float StepStalkWatchers(float[] lookSeconds, bool[] watching, float elapsed, out int bestWatcherSlot)
    {
        // Null arrays, or nobody with positive time, give 0 with slot -1.
        bestWatcherSlot = -1;
        float best = 0f;
        if (lookSeconds == null || watching == null)
        {
            return 0f;
        }

        // Each call changes lookSeconds in place. Watchers accumulate time and anyone not watching
        // resets to 0, so looking must be continuous to pay off. Ties keep the lower slot because
        // the comparison is strict. Example: slots at 1.2 s and 0.9 s, both watching, with 0.5 s
        // elapsed: slot 0 wins at 1.7.
        float seconds = elapsed > 0f && !float.IsNaN(elapsed) ? elapsed : 0f;
        // Arrays of different lengths are walked only to the shorter length, and extra entries
        // keep their values.
        int count = Math.Min(lookSeconds.Length, watching.Length);
        for (int i = 0; i < count; i++)
        {
            if (watching[i])
            {
                lookSeconds[i] += seconds;
            }
            else
            {
                lookSeconds[i] = 0f;
            }

            if (lookSeconds[i] > best)
            {
                best = lookSeconds[i];
                bestWatcherSlot = i;
            }
        }

        return best;
    }

    /// <summary>
    /// Scale the stare approach timeout from the initial distance with the moder's
    /// approach speed plus explicit slack, but keep an absolute 65-second ceiling.
    /// </summary>
    internal static float StareApproachTimeoutSeconds(float initialDistance, float approachSpeed, float stareHoldMax)
    {
        // Approach speeds below 1 count as 1. Example: 30 m at 2 m/s is 15 s, or 38.25 s with
        // slack, which beats the floor of 18 s for an 8 s hold.
        float travel = Math.Max(0f, initialDistance) / Math.Max(1f, approachSpeed);
        float calculated = travel * 1.75f + 12f;
        float minimumUseful = 10f + Math.Max(0f, stareHoldMax);
        // The ceiling reuses AgitationFullSiegeThreshold as its 65-second value, so retuning that
        // agitation threshold also moves this cap.
        return Math.Min(AgitationFullSiegeThreshold, Math.Max(minimumUseful, calculated));
    }

    /// <summary>
    /// End a Stare hold when the target is gone, when line of sight or hold distance has
    /// been lost for the grace period, or, in dynamic mode, after a clean break below the
    /// lethal threshold once the hold has lasted the grace period. Siege doorway and
    /// harassment stares never end here.
    /// </summary>
    internal static bool ShouldEndStareHold(
        bool siegeDoorway,
        bool harassmentStare,
        bool targetValid,
        bool hasLineOfSight,
        float targetDistance,
        float lostLosSeconds,
        bool brokenCleanly,
        float heldSeconds,
        float agitation,
        bool dynamicDirector)
    {
        if (siegeDoorway || harassmentStare)
        {
            return false;
        }

        // && binds tighter than ||. An invalid target ends the hold at once, while lost sight or a
        // distance past 45 m ends it only after 2.5 s of loss as counted by the caller.
        if (!targetValid || (!hasLineOfSight || targetDistance > StareMaxHoldDistance) && lostLosSeconds >= StareLosGraceSeconds)
        {
            return true;
        }

        if (dynamicDirector && brokenCleanly && agitation < AgitationLethalGrabThreshold && heldSeconds >= StareLosGraceSeconds)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Turn speed in degrees per second for the current state.
    /// </summary>
    internal static float AngularSpeedFor(ModerState state, bool bluffCharging, bool walkingBack)
    {
        if (walkingBack)
        {
            // Walking back overrides every state's turn rate.
            return 115f;
        }

        switch (state)
        {
            case ModerState.Wander:
            case ModerState.Stalk:
                return 110f;
            case ModerState.Stare:
            case ModerState.Siege:
                return 120f;
            case ModerState.Chase:
            case ModerState.Flee:
                return 165f;
            case ModerState.Charge:
                return bluffCharging ? 160f : 140f;
            case ModerState.Grab:
                return 90f;
            default:
                return 110f;
        }
    }

    /// <summary>
    /// A player may only remain a target while alive and controlled. A player in the
    /// ship room is targetable only while the doors are open or the entry grace lasts.
    /// </summary>
    internal static bool CanTargetShipRoom(bool aliveAndControlled, bool inShipRoom, bool doorsOpen, float now, float entryUntil)
    {
        // Example: with doors closed and entryUntil 42, a player in the ship room stays targetable
        // until time 42.
        return aliveAndControlled && (!inShipRoom || doorsOpen || now < entryUntil);
    }

    /// <summary>
    /// Target admissibility. A player already held, caught in another enemy's
    /// animation, sharing no area with the moder, or sunk too deep is not a target.
    /// </summary>
    internal static bool CanTargetPlayer(
        bool aliveAndControlled,
        bool inShipRoom,
        bool doorsOpen,
        float now,
        float entryUntil,
        bool held,
        bool inEnemyAnimation,
        bool sameArea,
        float sinkingValue)
    {
        return !held && !inEnemyAnimation && sameArea &&
            sinkingValue < 0.73f &&
            CanTargetShipRoom(aliveAndControlled, inShipRoom, doorsOpen, now, entryUntil);
    }

    /// <summary>
    /// Remember who the moder is after. The memory is dropped when the remembered
    /// player is no longer the occupant or, outside Flee, the pursuit window has passed.
    /// Returns true when the remembered quarry should be besieged; otherwise Chase
    /// refreshes the memory with its current target.
    /// </summary>
    internal static bool StepQuarry(
        ref ModerQuarry quarry,
        ModerState state,
        ModerPlayer chaseTarget,
        ModerPlayer quarryOccupant,
        float now,
        bool[] sheltered,
        in ModerSiegeGate gate)
    {
        // Stale memory is dropped first, so the siege check below never acts on a departed or
        // expired quarry. Flee keeps the memory past the 20-second window. Example: a quarry
        // remembered at 100 is gone at 121 unless the moder is fleeing.
        if (quarry.Slot >= 0 &&
            (!quarry.Player.IsSame(quarryOccupant) ||
                state != ModerState.Flee && !InPursuitWindow(quarry, now)))
        {
            quarry = ModerQuarry.None;
        }

        // The siege check runs before the Chase refresh, so a sheltered quarry triggers a siege
        // instead of being replaced by whoever is currently chased.
        if (BesiegesQuarry(state, quarry, now, sheltered, in gate))
        {
            return true;
        }

        if (state == ModerState.Chase && chaseTarget.Slot >= 0)
        {
            quarry = new ModerQuarry(chaseTarget, now);
        }

        return false;
    }

    /// <summary>
    /// Apply a state's memory effect on entry. Chase remembers its visible victim;
    /// fleeing after a non-siege grab remembers the victim who was just dropped.
    /// </summary>
    internal static ModerQuarry QuarryOnEnter(
        ModerQuarry quarry,
        ModerState previous,
        ModerState next,
        ModerMood mood,
        ModerPlayer target,
        ModerPlayer thrown,
        float now)
    {
        switch (next)
        {
            case ModerState.Chase:
                return target.Slot < 0 ? quarry : new ModerQuarry(target, now);
            case ModerState.Stare:
            case ModerState.Siege:
                return ModerQuarry.None;
            case ModerState.Flee:
                return previous == ModerState.Grab && mood != ModerMood.Siege && thrown.Slot >= 0
                    ? new ModerQuarry(thrown, now)
                    : ModerQuarry.None;
            case ModerState.Wander:
                // Leaving Flee restamps the remembered player's time, which gives a fresh
                // 20-second window to besiege or re-engage them.
                return previous == ModerState.Flee && quarry.Slot >= 0 ? new ModerQuarry(quarry.Player, now) : quarry;
            default:
                return quarry;
        }
    }

    /// <summary>
    /// A remembered player is only a besiegeable ship quarry while this exact
    /// player is sheltered, still within the pursuit window, and the door may be ripped.
    /// </summary>
    internal static bool BesiegesQuarry(ModerState state, ModerQuarry quarry, float now, bool[] sheltered, in ModerSiegeGate gate)
    {
        if (state != ModerState.Chase && state != ModerState.Wander && state != ModerState.Stalk)
        {
            return false;
        }

        int quarrySlot = quarry.Slot;
        if (quarrySlot < 0 || sheltered == null || quarrySlot >= sheltered.Length ||
            !sheltered[quarrySlot] || !InPursuitWindow(quarry, now))
        {
            return false;
        }

        return CanRipDoor(in gate);
    }

    /// <summary>
    /// Whether a ship encounter may start: siege enabled with weight, a known door
    /// point, a landed ship that is not leaving, and no cooldown.
    /// </summary>
    internal static bool CanStartShipEncounter(in ModerSiegeGate gate)
    {
        return gate.SiegeEnabled &&
            gate.SiegeWeight > 0 &&
            gate.DoorPointKnown &&
            gate.ShipLanded &&
            !gate.ShipLeaving &&
            !gate.CoolingDown;
    }

    /// <summary>
    /// Doors may only be ripped while they are closed and a ship encounter may start.
    /// </summary>
    internal static bool CanRipDoor(in ModerSiegeGate gate)
    {
        return gate.DoorsClosed && CanStartShipEncounter(in gate);
    }

    private static bool InPursuitWindow(ModerQuarry quarry, float now)
    {
        return now - quarry.Since <= PursuitMemorySeconds;
    }

    /// <summary>
    /// Weight for one mood. Siege contributes nothing unless a siege is eligible.
    /// </summary>
    internal static int RollWeight(ModerMoodWeights weights, ModerMood mood, bool siegeEligible)
    {
        if (mood == ModerMood.Siege && !siegeEligible)
        {
            return 0;
        }

        return Math.Max(0, weights.Of(mood));
    }

    /// <summary>
    /// Seeded mood selection. <paramref name="roll01"/> is injected, so the
    /// host-seeded stream is the single source and repeated baseline scenarios
    /// choose identically.
    /// </summary>
    internal static ModerMood PickMood(ModerMoodWeights weights, bool siegeEligible, double roll01)
    {
        // Both passes walk moods 0 through Siege in enum order, so the enum must be contiguous
        // with Siege last. With weights 3, 1, 0, 2 in that order the total is 6. A roll of 0.5
        // gives point 3, which is not below the first weight of 3, so it lands on the second mood.
        int total = 0;
        for (int i = 0; i <= (int)ModerMood.Siege; i++)
        {
            total += RollWeight(weights, (ModerMood)i, siegeEligible);
        }

        // When every weight is zero, counting an ineligible Siege as zero, the pick falls back to
        // Hunt.
        if (total <= 0)
        {
            return ModerMood.Hunt;
        }

        // Clamped so a roll of exactly 1.0 can never walk past the last mood.
        double point = Clamp01(roll01) * total;
        int accumulated = 0;
        ModerMood last = ModerMood.Hunt;
        for (int i = 0; i <= (int)ModerMood.Siege; i++)
        {
            int weight = RollWeight(weights, (ModerMood)i, siegeEligible);
            if (weight <= 0)
            {
                continue;
            }

            last = (ModerMood)i;
            accumulated += weight;
            if (point < accumulated)
            {
                return last;
            }
        }

        return last;
    }

    /// <summary>
    /// Whether the mood is re-rolled. Rerolls happen only in Wander and Stalk, never
    /// before the cooldown has passed, and then only when a roll is pending or no
    /// target has been seen for the cooldown.
    /// </summary>
    internal static bool ShouldRollMood(
        ModerState state,
        float secondsSinceLastRoll,
        float secondsWithoutTarget,
        bool rollPending,
        float cooldown)
    {
        if (state != ModerState.Wander && state != ModerState.Stalk)
        {
            return false;
        }

        if (secondsSinceLastRoll < cooldown)
        {
            return false;
        }

        return rollPending || secondsWithoutTarget >= cooldown;
    }

    /// <summary>
    /// A siege-mood grab is terminal: the moder leaves afterwards.
    /// </summary>
    internal static bool SiegeLeavesAfterGrab(ModerMood mood)
    {
        return mood == ModerMood.Siege;
    }

    /// <summary>
    /// Grab resolution once the released beat has played: siege flees, every other
    /// mood resumes its pursuit.
    /// </summary>
    internal static ModerState ReleasedGrabOutcome(ModerMood mood)
    {
        return SiegeLeavesAfterGrab(mood) ? ModerState.Flee : ModerState.Chase;
    }

    /// <summary>
    /// Whether a target is close enough that swinging beats walking. A player in the
    /// ship room behind closed doors is never a close-attack candidate.
    /// </summary>
    internal static bool IsCloseAttackCandidate(
        bool targetable,
        bool lineOfSight,
        bool inShipRoom,
        bool shipDoorsClosed,
        float distance,
        float range)
    {
        return targetable && lineOfSight && !(inShipRoom && shipDoorsClosed) && range > 0f && distance <= range;
    }

    /// <summary>
    /// Whether the close target is closing, used to interrupt Flee. The threshold
    /// (0.5 m/s) sits below a walking player's speed and above jitter.
    /// </summary>
    internal static bool IsApproaching(float previousDistance, float distance, float elapsedSeconds)
    {
        // Example: going from 10 m to 9.4 m over 1 s is 0.6 m/s and counts. A zero or negative
        // interval never does.
        return elapsedSeconds > 0f && (previousDistance - distance) / elapsedSeconds >= 0.5f;
    }

    /// <summary>
    /// Route to a close swing. In dynamic mode an appeased target is spared, and below
    /// the hostile-close threshold only an aggressive target is attacked.
    /// </summary>
    internal static bool ShouldCloseAttack(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        // The negated comparisons reject a NaN range or distance. Chase, Charge, Grab and Siege
        // never divert to a close swing, and a siege-mood Stare keeps its course.
        if (!s.CloseTargetPresent || !(tuning.CloseAttackRange > 0f) || !(s.CloseTargetDistance <= tuning.CloseAttackRange))
        {
            return false;
        }

        if (s.DynamicDirector)
        {
            if (s.CloseTargetAppeased)
            {
                return false;
            }

            if (s.Agitation < AgitationHostileCloseThreshold && !s.CloseTargetAggressive)
            {
                return false;
            }
        }

        switch (current)
        {
            case ModerState.Wander:
            case ModerState.Stalk:
            case ModerState.Flee:
                return true;
            case ModerState.Stare:
                return s.Mood != ModerMood.Siege;
            default:
                return false;
        }
    }

    internal static bool StareHoldInterruptNeeded(ModerStareStage stage)
    {
        return stage == ModerStareStage.Rising || stage == ModerStareStage.Holding;
    }

    /// <summary>
    /// During a Stare, a close player cancels the stare clip at any visible stage.
    /// </summary>
    internal static bool StareClipCancelNeeded(ModerStareStage stage)
    {
        return stage == ModerStareStage.Rising || stage == ModerStareStage.Holding || stage == ModerStareStage.Lowering;
    }

    /// <summary>
    /// One router tick. A close attack overrides the core transition, an unfinished
    /// grab is never interrupted, and every other result is routed through the ship
    /// target gate.
    /// </summary>
    internal static ModerState Next(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        ModerState desired = ShouldCloseAttack(current, in s, in tuning) ? ModerState.Chase : NextCore(current, in s, in tuning);
        // An unfinished grab holds even against a close attack and skips the ship gate. Every
        // other result, including the Chase forced by a close attack, passes through
        // RouteShipTarget.
        return current == ModerState.Grab && !s.ActionDone
            ? ModerState.Grab
            : RouteShipTarget(desired, s.TargetInShipRoom, s.ShipEncounterActive, s.ShipDoorwayBlocked);
    }

    /// <summary>
    /// A Stare, Chase, Charge or Grab aimed at a player inside the ship room becomes
    /// Siege, or Flee when the doorway is blocked, unless a ship encounter is already
    /// active.
    /// </summary>
    internal static ModerState RouteShipTarget(
        ModerState next,
        bool targetInShipRoom,
        bool shipEncounterActive,
        bool shipDoorwayBlocked)
    {
        // With an encounter already active the state passes through unchanged, so the doorway
        // Stare and Grab of a running encounter are not turned back into Siege.
        if (!targetInShipRoom || shipEncounterActive ||
            (next != ModerState.Stare && next != ModerState.Chase && next != ModerState.Charge &&
                next != ModerState.Grab))
        {
            return next;
        }

        return shipDoorwayBlocked ? ModerState.Flee : ModerState.Siege;
    }

    private static ModerState NextCore(ModerState current, in ModerSenses s, in ModerTuning tuning)
    {
        switch (current)
        {
            case ModerState.Wander:
                // A sheltered quarry outranks both a pending roll and the current mood.
                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }

                // While a roll is pending Wander holds, so no behaviour starts on a mood that is
                // about to change.
                if (s.RollPending)
                {
                    return ModerState.Wander;
                }

                switch (s.Mood)
                {
                    case ModerMood.Stalk:
                        return ModerState.Stalk;
                    case ModerMood.Siege:
                        return ModerState.Siege;
                    case ModerMood.Stare:
                        return s.TargetVisible ? ModerState.Stare : ModerState.Wander;
                    default:
                        return s.TargetVisible ? ModerState.Chase : ModerState.Wander;
                }

            case ModerState.Stalk:
                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }

                if (s.Mood != ModerMood.Stalk)
                {
                    return ModerState.Wander;
                }

                if (!s.HasTarget)
                {
                    return ModerState.Stalk;
                }

                // Too-close flee beats the look payoff.
                if (s.NearestPlayerDistance < StalkTooCloseDistance && (s.NearestApproaching || s.NearestLooking))
                {
                    return ModerState.Flee;
                }

                if (s.LookedAtSeconds >= StalkLookSeconds)
                {
                    return ModerState.Stare;
                }

                return ModerState.Stalk;

            case ModerState.Stare:
                if (s.ShipEntryEnded)
                {
                    return ModerState.Flee;
                }

                if (s.Mood == ModerMood.Siege && s.PlayerInReach)
                {
                    return ModerState.Grab;
                }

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

                if (s.Mood == ModerMood.Siege && s.ShipQuarryReachable)
                {
                    return ModerState.Chase;
                }

                return StareOutcome(s.Mood, s.HasTarget, s.TargetDistance, s.StareRoll, in tuning, s.ChargeLineClear, s.Agitation, s.StareBrokenCleanly, s.DynamicDirector);

            case ModerState.Chase:
                // Order matters: ship-entry end, shelter, lost target, reach, then charge. A
                // player in reach is grabbed even when a charge is also ready.
                if (s.ShipEntryEnded)
                {
                    return ModerState.Flee;
                }

                if (s.QuarrySheltered)
                {
                    return ModerState.Siege;
                }

                // Lost-target timeout: 10 seconds unseen drops back to wandering.
                if (!s.HasTarget || s.SecondsSinceTargetSeen >= ChaseLoseSeconds)
                {
                    return ModerState.Wander;
                }

                if (s.PlayerInReach)
                {
                    return ModerState.Grab;
                }

                if (s.ChargeReady && s.ChargeLineClear && InChargeRange(s.TargetDistance, tuning.ChargeMinRange, tuning.ChargeMaxRange))
                {
                    return ModerState.Charge;
                }

                return ModerState.Chase;

            case ModerState.Charge:
                if (!s.ChargeEnded)
                {
                    return ModerState.Charge;
                }

                // A bluff charge braked short: a stalking moder resumes its stalk.
                if (s.BluffCharge)
                {
                    if (s.Mood != ModerMood.Stalk || !s.HasTarget)
                    {
                        return ModerState.Flee;
                    }
                    return ModerState.Stalk;
                }

                return s.HasTarget ? ModerState.Chase : ModerState.Wander;

            case ModerState.Grab:
                if (!s.ActionDone)
                {
                    return ModerState.Grab;
                }

                // A siege grab or a non-lethal grab always flees. After a throw, ThrowRoll sends
                // another 20% away.
                if (SiegeLeavesAfterGrab(s.Mood) || s.NonLethalGrab)
                {
                    return ModerState.Flee;
                }

                if (s.Threw && Rolls(s.ThrowRoll, ThrowWalkAwayChance))
                {
                    return ModerState.Flee;
                }

                return s.HasTarget ? ModerState.Chase : ModerState.Wander;

            case ModerState.Siege:
                if (s.SiegeFailed)
                {
                    return ModerState.Flee;
                }

                if (!s.AtOpenDoor)
                {
                    return ModerState.Siege;
                }

                return ModerState.Stare;

            case ModerState.Flee:
                return s.FleeArrived ? ModerState.Wander : ModerState.Flee;

            default:
                return ModerState.Wander;
        }
    }

    /// <summary>
    /// Short overload that assumes a clear charge line and runs non-dynamic, so agitation and clean
    /// break have no effect on the result.
    /// </summary>
    internal static ModerState StareOutcome(ModerMood mood, bool hasTarget, float targetDistance, double roll01, in ModerTuning tuning)
    {
        return StareOutcome(mood, hasTarget, targetDistance, roll01, in tuning, true, AgitationHostileThreshold, false, false);
    }

    /// <summary>
    /// What follows a finished Stare hold: flee, charge or chase, depending on mood,
    /// distance, charge line, agitation and the stare roll.
    /// </summary>
    internal static ModerState StareOutcome(
        ModerMood mood,
        bool hasTarget,
        float targetDistance,
        double roll01,
        in ModerTuning tuning,
        bool chargeLineClear,
        float agitation,
        bool cleanBreak,
        bool dynamicDirector)
    {
        if (mood == ModerMood.Siege || !hasTarget)
        {
            return ModerState.Flee;
        }

        if (dynamicDirector && cleanBreak && agitation < AgitationLethalGrabThreshold)
        {
            return ModerState.Flee;
        }

        bool canCharge = chargeLineClear && InChargeRange(targetDistance, tuning.ChargeMinRange, tuning.ChargeMaxRange);
        // Inside the stare charge range, a non-dynamic director or agitation of 45 or more always
        // commits: it charges when line and range allow, and chases otherwise.
        if (tuning.StareChargeRange > 0f && targetDistance <= tuning.StareChargeRange)
        {
            if (!dynamicDirector || agitation >= AgitationLethalGrabThreshold)
            {
                return canCharge ? ModerState.Charge : ModerState.Chase;
            }

            // The same roll drives both checks below, so they are correlated rather than
            // independent. With StareFleeChance 0.3, a roll of 0.6 charges when possible, or
            // otherwise chases within 6 m. A roll of 0.2 fails both and flees.
            if (canCharge && !Rolls(roll01, tuning.StareFleeChance))
            {
                return ModerState.Charge;
            }

            if (targetDistance <= 6f && !Rolls(roll01, 0.5))
            {
                return ModerState.Chase;
            }

            return ModerState.Flee;
        }

        if (mood != ModerMood.Stare)
        {
            return ModerState.Flee;
        }

        if (Rolls(roll01, tuning.StareFleeChance))
        {
            return ModerState.Flee;
        }

        if (canCharge)
        {
            return ModerState.Charge;
        }

        // Reached only after the flee roll missed and no charge was possible. In dynamic mode
        // below 50 the moder flees instead of chasing, and the negated comparison makes NaN
        // agitation flee too.
        if (dynamicDirector && !(agitation >= AgitationHostileCloseThreshold))
        {
            return ModerState.Flee;
        }

        return ModerState.Chase;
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
        if (chance >= 1d)
        {
            return true;
        }

        if (!(chance > 0d))
        {
            return false;
        }

        // A NaN roll clamps to 0 and so succeeds for any positive chance. A chance of 1 or more
        // wins before the roll is read, and a NaN or non-positive chance never wins.
        return Clamp01(roll01) < chance;
    }

    internal static float StareHoldSeconds(double roll01, float min, float max)
    {
        // Swapped bounds are reordered and negatives raised to 0. Example: min 3, max 7 and roll
        // 0.25 give 4 s.
        float low = Math.Max(0f, Math.Min(min, max));
        float high = Math.Max(low, Math.Max(min, max));
        return low + (high - low) * (float)Clamp01(roll01);
    }

    internal static ModerLocomotion LocomotionFor(ModerState state, bool moving)
    {
        if (!moving)
        {
            return ModerLocomotion.Idle;
        }

        switch (state)
        {
            case ModerState.Stalk:
                return ModerLocomotion.Prowl;
            case ModerState.Chase:
            case ModerState.Flee:
                return ModerLocomotion.Run;
            case ModerState.Charge:
                return ModerLocomotion.Charge;
            case ModerState.Grab:
                return ModerLocomotion.Idle;
            default:
                return ModerLocomotion.Walk;
        }
    }

    /// <summary>
    /// Picks the locomotion clip from the observed speed, honoring which optional
    /// clips the body supports.
    /// </summary>
    internal static ModerLocomotion LocomotionForSpeed(
        ModerState state,
        float observedSpeed,
        bool moving,
        bool walkingBack,
        bool supportsTrot,
        bool supportsWalkBack)
    {
        if (!moving || state == ModerState.Grab)
        {
            return ModerLocomotion.Idle;
        }

        if (walkingBack)
        {
            return supportsWalkBack ? ModerLocomotion.WalkBack : ModerLocomotion.Walk;
        }

        switch (state)
        {
            case ModerState.Stalk:
                // While stalking, speeds below 1.35 m/s prowl, speeds of 2.8 or more trot when the
                // body supports it, and the rest walk.
                if (observedSpeed < 1.35f)
                {
                    return ModerLocomotion.Prowl;
                }

                if (supportsTrot && observedSpeed >= 2.8f)
                {
                    return ModerLocomotion.Trot;
                }

                return ModerLocomotion.Walk;

            case ModerState.Chase:
            case ModerState.Flee:
                // With trot, 2.6 to 5.8 m/s trots and faster runs. Without it, everything under
                // 3.8 walks.
                if (supportsTrot)
                {
                    if (observedSpeed < 2.6f)
                    {
                        return ModerLocomotion.Walk;
                    }

                    return observedSpeed < 5.8f ? ModerLocomotion.Trot : ModerLocomotion.Run;
                }

                return observedSpeed < 3.8f ? ModerLocomotion.Walk : ModerLocomotion.Run;

            case ModerState.Charge:
                if (observedSpeed < 3f)
                {
                    return ModerLocomotion.Walk;
                }

                return observedSpeed < 6.5f ? ModerLocomotion.Run : ModerLocomotion.Charge;

            default:
                if (supportsTrot && observedSpeed >= 2.8f)
                {
                    return ModerLocomotion.Trot;
                }

                return ModerLocomotion.Walk;
        }
    }

    internal static float NominalClipSpeed(ModerLocomotion locomotion)
    {
        switch (locomotion)
        {
            case ModerLocomotion.Walk:
                return WalkClipSpeed;
            case ModerLocomotion.Prowl:
                return ProwlClipSpeed;
            case ModerLocomotion.Run:
                return RunClipSpeed;
            case ModerLocomotion.Charge:
                return ChargeClipSpeed;
            case ModerLocomotion.Trot:
                return TrotClipSpeed;
            case ModerLocomotion.WalkBack:
                return WalkBackClipSpeed;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Animator MoveSpeed: actual speed over the clip's nominal speed, clamped.
    /// </summary>
    internal static float MoveSpeedParameter(ModerLocomotion locomotion, float speed)
    {
        float nominal = NominalClipSpeed(locomotion);
        if (nominal <= 0f)
        {
            // Idle, and any clip without a nominal speed, plays at rate 1, which also avoids
            // dividing by zero.
            return 1f;
        }

        // Example: Run at 6 m/s gives 6 / 8.4 = 0.71, and Walk at 3 m/s gives 1.875, which is held
        // at 1.4.
        return Math.Max(MoveSpeedMin, Math.Min(MoveSpeedMax, speed / nominal));
    }

    internal static bool IsPinned(int mask, int side)
    {
        // A side outside PinLeft..PinRight reads as not pinned.
        return side >= PinLeft && side <= PinRight && (mask & (1 << side)) != 0;
    }

    /// <summary>
    /// Prefer the touched side, fall back to the other one, or -1 when both are taken.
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

        // 1 - side swaps 0 and 1, which relies on PinLeft and PinRight being exactly those values.
        int otherSide = 1 - touchedSide;
        if (!IsPinned(mask, otherSide))
        {
            return otherSide;
        }

        return -1;
    }

    internal static int WithPin(int mask, int side)
    {
        return mask | (1 << side);
    }

    internal static int WithoutPin(int mask, int side)
    {
        return mask & ~(1 << side);
    }

    private static int Bit(ModerState state)
    {
        return 1 << (int)state;
    }

    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || value < 0d)
        {
            return 0d;
        }

        return value > 1d ? 1d : value;
    }

    private static float ClampAgitation(float value)
    {
        if (float.IsNaN(value) || value <= AgitationMin)
        {
            return AgitationMin;
        }

        return value >= AgitationMax ? AgitationMax : value;
    }

    /// <summary>
    /// Piecewise-linear multiplier over agitation. It stays at low up to 25, rises linearly to mid
    /// at 45, rises linearly to high at 80, then stays flat. Both ramps meet at 45, so there is no
    /// jump. For hunt (0.15, 0.85, 2.5) at agitation 62.5 it gives 0.85 + 1.65 × 17.5 / 35 = 1.675.
    /// </summary>
    private static float PieceScale(float agitation, float low, float mid, float high)
    {
        if (agitation <= 25f)
        {
            return low;
        }

        if (agitation <= AgitationLethalGrabThreshold)
        {
            return low + (mid - low) * ((agitation - 25f) / 20f);
        }

        if (agitation >= 80f)
        {
            return high;
        }

        return mid + (high - mid) * ((agitation - AgitationLethalGrabThreshold) / 35f);
    }

    private static int ScalePositiveWeight(int weight, float scale)
    {
        if (weight <= 0)
        {
            return 0;
        }

        // A configured positive weight never scales below 1, so the director can shrink a mood but
        // never erase it. Zero or negative weights stay 0. Math.Round uses banker's rounding, so
        // 2.5 becomes 2. Example: Hunt 10 at scale 1.675 gives 16.75, which rounds to 17.
        return Math.Max(1, (int)Math.Round((double)(weight * scale)));
    }

    /// <summary>
    /// Legal exits per state, indexed by <see cref="ModerState"/>.
    /// </summary>
    private static readonly int[] Exits =
    {
        // Wander
        Bit(ModerState.Chase) | Bit(ModerState.Stalk) | Bit(ModerState.Stare) | Bit(ModerState.Siege) | Bit(ModerState.Flee),
        // Stalk
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Stare) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        // Stare
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Charge) | Bit(ModerState.Grab) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        // Chase
        Bit(ModerState.Wander) | Bit(ModerState.Charge) | Bit(ModerState.Grab) | Bit(ModerState.Siege) | Bit(ModerState.Flee),
        // Charge
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Siege) | Bit(ModerState.Flee) | Bit(ModerState.Stalk),
        // Grab
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Flee) | Bit(ModerState.Siege),
        // Siege
        Bit(ModerState.Stare) | Bit(ModerState.Flee),
        // Flee
        Bit(ModerState.Wander) | Bit(ModerState.Chase) | Bit(ModerState.Siege),
    };
}
