using System;

using GameNetcodeStuff;

using UnityEngine;

using BrataVex.Patches;

using static System.FormattableString;



namespace BrataVex.World;



// Owns one round's wake rules and the calls the game's spawn paths make into them.

//

// The patches route the spawn checkpoints here, and Type05Bodies supplies the poses. This

// class decides what happens at a checkpoint: which rule applies and which body wakes.

internal static class Type05Wake

{

    // Mixed into the round's map seed for the wake rules' random source.

    private const int RoundSeedSalt = 1412444213;



    private static System.Random _random;



    /// <summary>
    /// The rules are built once and reused across rounds; BeginRound and EndRound reset them, so
    /// this instance is never replaced.
    /// </summary>
    internal static readonly Type05WakeRules Rules = new(Type05NoBodyRoll.KeepOutOfRoll);



    // True from the start of a round until it is forgotten; the spawn gate applies only then.

    internal static bool RoundActive { get; private set; }



    // True while the mod's own wake runs SpawnEnemyGameObject.

    internal static bool OwnSpawn { get; private set; }



    // The round's robot, the one the wake timer and the body handovers act on.

    internal static Type05AI Mind { get; private set; }



    internal static double RulesNow => Time.timeAsDouble;



    /// <summary>
    /// True only between Put and the next TryTake or a forgetting Reset; a second Put before a take
    /// overwrites the first decision.
    /// </summary>
    internal static bool HasPending => _hasPending;



    private static Type05SpawnDecision _pending;



    private static bool _hasPending;



    internal static void ApplyGate()

    {

        EnemyType enemy = Plugin.Type05EnemyType;

        if (enemy != null)

        {

            // The game's own vent roll may pick this enemy only during a round and only while the
            // rules can take a roll; outside a round the gate stays open.
            enemy.spawningDisabled = RoundActive && !Rules.CanTakeRoll;

        }

    }



    // The System.Random Rules draws from, built on first use because

    // StartOfRound.randomMapSeed is unassigned until the ship lands.

    internal static System.Random Random => _random ??= new System.Random(

        (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ RoundSeedSalt);



    internal static void BeginRound(int bodies)

    {

        Rules.BeginRound(bodies);

        RoundActive = true;

        ApplyGate();

    }



    /// <summary>
    /// Parks a decision for the next robot to take; this covers both the mod's own spawn and a
    /// forced spawn the game then carries out.
    /// </summary>
    internal static void Put(Type05SpawnDecision decision)

    {

        _pending = decision;

        _hasPending = true;

    }



    /// <summary>
    /// Takes the decision at most once: the slot is emptied either way, so a second call returns
    /// false until something is put again.
    /// </summary>
    internal static bool TryTake(out Type05SpawnDecision decision)

    {

        decision = _pending;

        bool took = _hasPending;

        _pending = Type05SpawnDecision.None;

        _hasPending = false;

        return took;

    }



    internal static void SetMind(Type05AI ai)

    {

        Mind = ai;

    }



    /// <summary>
    /// Fixes the landing time and the earliest wake, drawn from the configured window with the
    /// round's random source.
    /// </summary>
    internal static void OnLanded()

    {

        double now = RulesNow;

        Type05WakeWindow window = Plugin.ModConfig.WakeWindow;

        Rules.NoteLanded(now, window, Random);

        Plugin.Log.LogInfo(Invariant($"[Type05] landed t={Rules.LandedAt:F2} day={DayTime():F1} ") +

            Invariant($"earliestWake={Rules.EarliestWakeAt:F2} delay={Rules.EarliestWakeAt - Rules.LandedAt:F1}s ") +

            Invariant($"window={window.MinSeconds:F1}-{window.MaxSeconds:F1}s"));

    }



    // Logs the game's vent roll for this enemy when it is picked.

    internal static void OnRollPicked(RoundManager round, EnemyVent vent, float spawnTime)

    {

        Plugin.Log.LogInfo(Invariant($"[Type05] roll picked t={RulesNow:F2} day={DayTime():F1} ") +

            Invariant($"emerges={spawnTime:F1} vent='{vent.name}' power={round.currentEnemyPower:F1}/") +

            Invariant($"{round.currentMaxInsidePower:F1} spawned={Plugin.Type05EnemyType.numberSpawned}"));

    }



    // The vent roll's emergence: the rules decide whether a body wakes, holds or declines.

    internal static void OnRollEmerged(RoundManager round, EnemyVent vent)

    {

        // The vent is freed before the rules decide, so a declined or held roll leaves no vent
        // blocked.
        vent.occupied = false;

        double now = RulesNow;

        DropGoneBodies();

        Type05SpawnDecision decision = Rules.OnSpawn(now, Type05SpawnSource.Roll, Random);

        Plugin.Log.LogInfo(Invariant($"[Type05] roll emerged t={now:F2} day={DayTime():F1} outcome={decision.Outcome} ") +

            Invariant($"body={decision.Body} earliestWake={Rules.EarliestWakeAt:F2} power={round.currentEnemyPower:F1}/") +

            Invariant($"{round.currentMaxInsidePower:F1}"));

        // Only a robot waking now still needs the vent's warning; every other outcome leaves
        // nothing to come out of it.
        if (decision.Outcome != Type05SpawnOutcome.WakeNow)

        {

            // No robot leaves this vent now, so its cached warning is cleared.

            LethalLevelLoaderVentCache.Clear(vent);

        }

        switch (decision.Outcome)

        {

            case Type05SpawnOutcome.WakeNow:

                SpawnMindAt(round, decision, vent);

                break;



            case Type05SpawnOutcome.RiseInPlace:

                // The rules are not meant to give this to a roll; decline and refund it.

                Plugin.Log.LogWarning("[Type05] a roll rose in place, which the rules never give a roll; declining it.");

                // The mind was taken for this roll, so it is released as spawned, and the roll's
                // power is handed back as for any decline.
                Rules.ReleaseMind(bodyRemains: true);

                RefundRoll(round);

                break;



            // A held roll keeps its power spent; Tick spawns it at the body once the earliest wake
            // passes.
            case Type05SpawnOutcome.Hold:

                break;



            // Decline and any other outcome spawn nothing, so the power the game charged for the
            // roll goes back.
            default:

                RefundRoll(round);

                break;

        }

        ApplyGate();

    }



    // A forced spawn. Returns false to skip the original spawn.

    internal static bool OnForcedSpawn(ref Vector3 position, ref float yaw)

    {

        double now = RulesNow;

        DropGoneBodies();

        Type05SpawnDecision decision = Rules.OnSpawn(now, Type05SpawnSource.Forced, Random);

        bool proceed = true;

        switch (decision.Outcome)

        {

            case Type05SpawnOutcome.WakeNow:

            case Type05SpawnOutcome.Hold:

                // Without a pose the forced spawn keeps the position and yaw it was given, yet
                // still proceeds with the decision parked.
                if (Type05Bodies.TryGetPose(decision.Body, out Vector3 wakePos, out float wakeYaw))

                {

                    position = wakePos;

                    yaw = wakeYaw;

                }

                Put(decision);

                break;



            case Type05SpawnOutcome.RiseInPlace:

                Put(decision);

                break;



            // Returning false skips the game's spawn entirely, so a declined forced spawn leaves
            // no robot.
            default:

                proceed = false;

                break;

        }

        Plugin.Log.LogInfo(Invariant($"[Type05] forced spawn t={now:F2} outcome={decision.Outcome} body={decision.Body} ") +

            Invariant($"wakeAt={decision.WakeAt:F2} pos=({position.x:F2},{position.y:F2},{position.z:F2})"));

        ApplyGate();

        return proceed;

    }



    // Resolves a forced spawn that was not announced beforehand and returns the decision.

    internal static Type05SpawnDecision OnUnannouncedSpawn()

    {

        double now = RulesNow;

        DropGoneBodies();

        Type05SpawnDecision decision = Rules.OnSpawn(now, Type05SpawnSource.Forced, Random);

        Plugin.Log.LogInfo(Invariant($"[Type05] forced spawn (unannounced) t={now:F2} outcome={decision.Outcome} ") +

            Invariant($"body={decision.Body} wakeAt={decision.WakeAt:F2}"));

        ApplyGate();

        return decision;

    }



    // A pending decision no robot took: the mind is released and a roll's power refunded.

    internal static void OnTakeOrphan(RoundManager round)

    {

        // Nothing was pending, so there is nothing to release or refund.
        if (!TryTake(out Type05SpawnDecision orphan))

        {

            return;

        }

        Plugin.Log.LogWarning(Invariant($"[Type05] no robot took the spawn decision outcome={orphan.Outcome} ") +

            Invariant($"body={orphan.Body} source={orphan.Source}; the body stays dormant."));

        Rules.ReleaseMind(bodyRemains: true);

        // Only a roll spent inside power; a forced spawn had nothing to give back.
        if (orphan.Source == Type05SpawnSource.Roll)

        {

            RefundRoll(round);

        }

        ApplyGate();

    }



    // The held mind's wake clock.

    internal static void Tick(RoundManager round)

    {

        if (!Rules.IsHeld)

        {

            return;

        }

        double now = RulesNow;

        // Checked before DropGoneBodies so an idle hold does not scan the bodies every tick.
        if (now < Rules.EarliestWakeAt)

        {

            return;

        }

        DropGoneBodies();

        Type05SpawnDecision decision = Rules.Tick(now);

        if (decision.Outcome != Type05SpawnOutcome.WakeNow)

        {

            return;

        }

        // A held forced spawn already has its robot, which wakes in place; a held roll never made
        // one.
        if (decision.Source == Type05SpawnSource.Roll)

        {

            // A held roll has no robot yet, so it is spawned at the body.

            SpawnMindAt(round, decision, null);

        }

        else if (Mind != null)

        {

            Plugin.Log.LogInfo(Invariant($"[Type05] wake t={decision.WakeAt:F2} source={decision.Source} ") +

                Invariant($"body={decision.Body} (held robot)"));

            Mind.BeginWaking();

        }

        else

        {

            // A held forced mind whose robot is gone is released as not spawned, so the rules can
            // take a new roll.
            Plugin.Log.LogWarning(Invariant($"[Type05] the held mind of body {decision.Body} has no robot; releasing it."));

            Rules.ReleaseMind(bodyRemains: false);

        }

        ApplyGate();

    }



    // Only the round's own mind releases the rules when it is removed.

    internal static void OnMindRemoved(Type05AI ai, int body)

    {

        // A robot that is not this round's mind leaves the rules alone, so a stray despawn cannot
        // free the real mind.
        if (Mind != ai)

        {

            Plugin.Log.LogInfo("[Type05] a robot that is not this round's mind despawned; the rules are unchanged.");

            return;

        }

        // The rules are released before Mind is cleared and the body despawned, so the gate below
        // sees the freed state.
        bool rules = Rules.ReleaseMind(bodyRemains: false);

        Mind = null;

        bool bodyDespawned = Type05Bodies.DespawnBody(body);

        ApplyGate();

        Plugin.Log.LogInfo(Invariant($"[Type05] mind released t={RulesNow:F2} rules={rules} body={body} ") +

            Invariant($"bodyDespawned={bodyDespawned} canTakeRoll={Rules.CanTakeRoll}"));

    }



    // The mind moved from one body to another; a destroyed source body leaves the rules.

    internal static void OnMindMoved(int from, int to, bool fromDestroyed)

    {

        if (!Rules.SetMindBody(to))

        {

            Plugin.Log.LogWarning(Invariant($"[Type05] the wake rules refused the mind's move from body {from} to body {to} ") +

                Invariant($"t={RulesNow:F2}; mindBody={Rules.MindBody} awake={Rules.IsAwake}"));

        }

        if (fromDestroyed)

        {

            // The destroyed source body leaves the rules after the move; the decision it may
            // return is not acted on here.
            Rules.RemoveBody(from, Random, out Type05SpawnDecision _);

        }

        ApplyGate();

    }



    // A body left the round.

    internal static void OnBodyRemoved(int body)

    {

        // The robot hands over first, before the rules drop the body it may stand on.
        Mind?.OnBodyRemovedHandover(body);

        if (!Rules.RemoveBody(body, Random, out Type05SpawnDecision decision))

        {

            return;

        }

        Plugin.Log.LogWarning(Invariant($"[Type05] body {body} is gone without a wake or a reset t={RulesNow:F2}; ") +

            Invariant($"dormant={Rules.DormantCount} heldRoll={decision.Outcome} heldBody={decision.Body}"));

        // When losing the body turns the held roll into a decline or a rise in place, no robot
        // will come, so the mind is released and the roll refunded.
        if (decision.Outcome == Type05SpawnOutcome.Decline || decision.Outcome == Type05SpawnOutcome.RiseInPlace)

        {

            Rules.ReleaseMind(bodyRemains: true);

            RoundManager round = RoundManager.Instance;

            if (round != null)

            {

                RefundRoll(round);

            }

        }

        ApplyGate();

    }



    // The ship leaves: the rules close and every spawn declines until the next reset.

    internal static void OnShipLeave()

    {

        Rules.CloseRound();

        // The rules close before the robot hands over, so any spawn its handover causes is already
        // declined.
        Mind?.OnShipLeaveHandover();

        ApplyGate();

        Plugin.Log.LogInfo(Invariant($"[Type05] ship leaving t={RulesNow:F2} day={DayTime():F1}; rules closed, every spawn ") +

            Invariant($"declined until reset, held={Rules.IsHeld} awake={Rules.IsAwake} mindBody={Rules.MindBody}"));

    }



    // Resets the round state when forgetRound is set, and always lifts the spawn gate.

    internal static void Reset(bool forgetRound)

    {

        if (forgetRound)

        {

            Rules.EndRound();

            RoundActive = false;

            // Cleared so the next round's random source is built from that round's map seed.
            _random = null;

            _pending = Type05SpawnDecision.None;

            _hasPending = false;

            OwnSpawn = false;

            Mind = null;

        }

        // Runs even without forgetting the round, so the enemy is never left unable to spawn after
        // a reset.
        if (Plugin.Type05EnemyType != null)

        {

            Plugin.Type05EnemyType.spawningDisabled = false;

        }

    }



    // Spawns the robot at the body's pose through the game's own SpawnEnemyGameObject, with

    // the decision parked for the new robot to take.

    private static void SpawnMindAt(RoundManager round, Type05SpawnDecision decision, EnemyVent vent)

    {

        if (!Type05Bodies.TryGetPose(decision.Body, out Vector3 position, out float yaw))

        {

            Plugin.Log.LogWarning(Invariant($"[Type05] cannot wake body {decision.Body}: no pose; it stays dormant."));

            Rules.ReleaseMind(bodyRemains: true);

            LethalLevelLoaderVentCache.Clear(vent);

            RefundRoll(round);

            return;

        }

        Put(decision);

        // Set only around SpawnEnemyGameObject and cleared in finally, so a throwing spawn never
        // leaves OwnSpawn stuck true.
        OwnSpawn = true;

        try

        {

            round.SpawnEnemyGameObject(position, yaw, -1, Plugin.Type05EnemyType);

        }

        finally

        {

            OwnSpawn = false;

        }

        Plugin.Log.LogInfo(Invariant($"[Type05] wake t={decision.WakeAt:F2} source={decision.Source} body={decision.Body} ") +

            Invariant($"pos=({position.x:F2},{position.y:F2},{position.z:F2}) power={round.currentEnemyPower:F1}/") +

            Invariant($"{round.currentMaxInsidePower:F1}"));

    }



    // Removes bodies that no longer exist from the rules.

    private static void DropGoneBodies()

    {

        // Reads BodyCount each pass, since OnBodyRemoved changes the rules while this loop runs.
        for (int body = 0; body < Rules.BodyCount; body++)

        {

            if (!Type05Body.TryGet(body, out _))

            {

                OnBodyRemoved(body);

            }

        }

    }



    // Hands the declined roll's power back and lets inside spawns continue.

    private static void RefundRoll(RoundManager round)

    {

        float before = round.currentEnemyPower;

        round.currentEnemyPower = Type05RollRefund.PowerAfterDecline(before, Plugin.Type05EnemyType.PowerLevel);

        // The game may have marked inside spawns full after charging this roll; the refund reopens
        // them.
        round.cannotSpawnMoreInsideEnemies = false;

        Plugin.Log.LogInfo(Invariant($"[Type05] roll left no robot; power refunded {before:F1} -> {round.currentEnemyPower:F1}"));

    }



    // The current day time for the log, or -1 when TimeOfDay is absent.

    private static float DayTime()

    {

        return TimeOfDay.Instance != null ? TimeOfDay.Instance.currentDayTime : -1f;

    }

}
