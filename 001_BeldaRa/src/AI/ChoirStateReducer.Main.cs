/*
 * Drives the creature's round as a pure state machine. Reduce takes a state, one input event and
 * the timing, and returns a ChoirDecision holding the next state and flags for the caller to act
 * on: KillVictim, SpawnMasked, AfterConsume and Miss. ChoirState is a struct passed by value, so
 * each helper edits its own copy and hands it back; nothing is shared between calls. Events are
 * handled in tiers. Death, Stop and Spawn come first. Then Dead and Dormant swallow everything
 * else, then the acknowledgement events, then the current phase's timer and inputs. Move is the
 * single path between phases, and every visible change bumps Revision.
 */
namespace BeldaRa.AI;

using System;

internal static partial class ChoirStateReducer
{
    /// <summary>
    /// The decision starts as the unchanged state and is returned whenever no rule applies, so an
    /// ignored event leaves Revision alone.
    /// </summary>
    internal static ChoirDecision Reduce(ChoirState state, ChoirInput input, ChoirTiming timing)
    {
        var decision = new ChoirDecision { State = state };

        switch (input.Event)
        {
            case ChoirEvent.Death:
                // A repeated Death returns the state untouched instead of re-entering Dead and
                // bumping Revision again.
                return state.Phase == ChoirPhase.Dead
                    ? decision
                    : Move(state, ChoirPhase.Dead, ChoirVictim.None, input.Now, 0);
            case ChoirEvent.Stop:
                // Stop cannot lift a creature out of Dead, and stopping twice changes nothing.
                return state.Phase != ChoirPhase.Dead && state.Phase != ChoirPhase.Dormant
                    ? Move(state, ChoirPhase.Dormant, ChoirVictim.None, input.Now, 0)
                    : decision;
            case ChoirEvent.Spawn:
                // Spawn works from any phase, including Dead and Dormant. Clearing StrikeReadyAt
                // to 0 lets the first stalk strike without waiting out a cooldown.
                state.StrikeReadyAt = 0;
                return Move(state, ChoirPhase.Roam, ChoirVictim.None, input.Now, 0);
        }

        // Past this point a dead or dormant creature ignores every event.
        if (state.Phase == ChoirPhase.Dead || state.Phase == ChoirPhase.Dormant) return decision;

        switch (input.Event)
        {
            case ChoirEvent.Consumed:
                return Consume(state);
            case ChoirEvent.Released:
                return Refuse(state);
            case ChoirEvent.PrepareSneeze:
                return PrepareSneeze(state, input.EffectDelay);
            case ChoirEvent.Cancel:
                return Cancel(state, input.Now, timing);
            case ChoirEvent.Stun:
                return Stun(state, input.Now);
        }

        // Any event not handled above falls through to the phase timers. Elapsed is clamped, so a
        // clock reading of 9.9 against StartedAt 10 counts as 0 rather than negative.
        var elapsed = Math.Max(0, input.Now - state.StartedAt);
        switch (state.Phase)
        {
            case ChoirPhase.Roam:
                // Roam only leaves on a TargetSeen event. Stalk is entered with duration 0 because
                // it is untimed.
                if (input.Event == ChoirEvent.TargetSeen && input.VictimValid
                    && input.TargetVisible && !input.Stunned)
                {
                    return Move(state, ChoirPhase.Stalk, input.Target, input.Now, 0);
                }
                break;
            case ChoirPhase.Stalk:
                return Stalk(state, input, timing);
            case ChoirPhase.Strike:
                // The strike resolves only once its whole clip has elapsed, using whatever input
                // arrives on that tick.
                if (elapsed >= state.Duration) return ResolveStrike(state, input, timing);
                break;
            case ChoirPhase.Devour:
                return Devour(state, input, timing, elapsed);
            case ChoirPhase.Recover:
                if (elapsed >= state.Duration)
                {
                    // A completed eat with a sneeze prepared waits for it; anything else resumes
                    // the hunt.
                    return state.SneezeDelay >= 0 && Completed(state)
                        ? Move(state, ChoirPhase.SneezeWait, ChoirVictim.None, input.Now,
                            state.SneezeDelay)
                        : Hunt(state, input, timing);
                }
                break;
            case ChoirPhase.Stumble:
                // Shift records the landing point again here, bumping ShiftRevision before Hunt
                // moves on.
                if (elapsed >= state.Duration) return Hunt(Shift(state, input.Landing), input, timing);
                break;
            case ChoirPhase.RunWall:
                if (elapsed >= state.Duration)
                {
                    // RunWall chains into RunRecover; both count as WallMiss phases.
                    return Move(state, ChoirPhase.RunRecover, ChoirVictim.None, input.Now,
                        timing.RunRecover);
                }
                break;
            case ChoirPhase.RunRecover:
                if (elapsed >= state.Duration) return Hunt(state, input, timing);
                break;
            case ChoirPhase.SneezeWait:
                if (elapsed >= state.Duration)
                {
                    // SneezeWait lasted for the SneezeDelay chosen when Recover ended.
                    return Move(state, ChoirPhase.Sneeze, ChoirVictim.None, input.Now,
                        timing.Sneeze);
                }
                break;
            case ChoirPhase.Sneeze:
                // One masked spawn per sneeze, then the pose holds for its measured length.
                if (!state.SneezeSpawned && elapsed >= ChoirTiming.SneezeJerkSeconds)
                {
                    state.SneezeSpawned = true;
                    state.Revision++;
                    decision.State = state;
                    decision.SpawnMasked = true;
                    return decision;
                }
                if (elapsed >= state.Duration)
                {
                    // Move never touches StrikeReadyAt, so the cooldown is set before moving.
                    state.StrikeReadyAt = input.Now + timing.Cooldown;
                    return Move(state, ChoirPhase.Roam, ChoirVictim.None, input.Now, 0);
                }
                break;
        }
        return decision;
    }

    /// <summary>
    /// Example: target last seen at 10.0 and unseen at 10.6 exceeds the 0.5 s grace, so the stalk
    /// drops back to Roam.
    /// </summary>
    private static ChoirDecision Stalk(ChoirState state, ChoirInput input, ChoirTiming timing)
    {
        var expired = !input.TargetVisible
            && input.Now - input.TargetSeenAt > ChoirTiming.StalkLostSightGrace;
        if (!input.VictimValid || expired) return Move(state, ChoirPhase.Roam, ChoirVictim.None, input.Now, 0);

        if (input.TargetVisible && input.InStrikeBand && !input.Stunned
            && input.Now >= state.StrikeReadyAt)
        {
            // Origin and yaw are written onto the Strike state after Move, so StrikeShortfall can
            // later measure the travel from them.
            var strike = Move(state, ChoirPhase.Strike, state.Victim, input.Now, timing.Strike);
            strike.State.StrikeOriginX = input.Position.X;
            strike.State.StrikeOriginY = input.Position.Y;
            strike.State.StrikeOriginZ = input.Position.Z;
            strike.State.StrikeYaw = input.Yaw;
            return strike;
        }

        // Hysteresis: with StrikeRange 1.5, running starts at 3.0 or closer, and once running it
        // only stops beyond 3.5. Revision bumps only when the flag flips.
        var closeRange = 2 * timing.StrikeRange
            + (state.StalkRun ? ChoirTiming.StalkRunHysteresis : 0);
        var run = input.TargetDistance <= closeRange;
        if (run != state.StalkRun)
        {
            state.StalkRun = run;
            state.Revision++;
        }
        return new ChoirDecision { State = state };
    }

    // The strike resolves against the input cached when it ends. A miss that fell short of its
    // travel hit a wall; any other miss stumbles. A hit begins the eat under a fresh capture.
    private static ChoirDecision ResolveStrike(ChoirState state, ChoirInput input, ChoirTiming timing)
    {
        // Shortfall reads only the strike origin, which Shift leaves alone. Example: origin x 0,
        // landing x 1.5 gives 2.5 − 1.5 = 1.0 > 0.5, so a miss goes to RunWall; a landing at 2.2
        // gives 0.3, so it stumbles.
        var miss = StrikeMiss(state, input);
        var blocked = StrikeShortfall(state, input.Landing) > ChoirTiming.StrikeBlockedThreshold;
        state = Shift(state, input.Landing);
        if (miss != ChoirMissReason.None)
        {
            var missed = blocked
                ? Move(state, ChoirPhase.RunWall, ChoirVictim.None, input.Now, timing.RunWall)
                : Move(state, ChoirPhase.Stumble, ChoirVictim.None, input.Now, timing.Stumble);
            missed.Miss = miss;
            return missed;
        }

        // Move does not clear eating fields when entering Devour, so they are set here. The
        // capture id is the freshly bumped Revision, skipping 0 if it wrapped, because 0 means no
        // capture.
        var devour = Move(state, ChoirPhase.Devour, state.Victim, input.Now, timing.Devour);
        if (devour.State.Revision == 0) devour.State.Revision++;
        devour.State.Capture = devour.State.Revision;
        devour.State.KillRequested = true;
        devour.State.Corpse = devour.State.Victim;
        devour.State.SnapIndex = 0;
        devour.State.SneezeDelay = ChoirState.NoSneeze;
        devour.KillVictim = true;
        return devour;
    }

    /// <summary>
    /// The first matching check wins. A stunned strike that also landed outside the box reports
    /// Stunned.
    /// </summary>
    private static ChoirMissReason StrikeMiss(ChoirState state, ChoirInput input)
    {
        if (input.Stunned || state.StrikeRefused) return ChoirMissReason.Stunned;
        if (!input.TargetPresent || state.Victim.IsNone) return ChoirMissReason.Lost;
        if (!input.VictimValid) return ChoirMissReason.Invalid;
        if (input.CaptureBox == ChoirBoxTest.Outside) return ChoirMissReason.OutsideBox;
        if (input.CaptureBox == ChoirBoxTest.Lateral) return ChoirMissReason.Lateral;
        if (!input.LineClear) return ChoirMissReason.Linecast;
        return ChoirMissReason.None;
    }

    private static ChoirDecision Devour(ChoirState state, ChoirInput input, ChoirTiming timing, double elapsed)
    {
        // Forcing SnapIndex to DevourSnaps shows every snap to late observers. AfterConsume is
        // raised here only if the Consumed ack came in during Devour.
        if (elapsed >= state.Duration)
        {
            state.SnapIndex = ChoirTiming.DevourSnaps;
            var recover = Move(state, ChoirPhase.Recover, state.Victim, input.Now, timing.Recover);
            recover.AfterConsume = Completed(state);
            return recover;
        }
        // Snaps never go backwards. Example: elapsed 0.6 s passes the closures at 0.267 and 0.567,
        // so 2 are owed.
        var owed = Math.Max((int)state.SnapIndex, ChoirTiming.SnapsAt(elapsed));
        if (owed != state.SnapIndex)
        {
            state.SnapIndex = (byte)owed;
            state.Revision++;
        }
        return new ChoirDecision { State = state };
    }

    /// <summary>
    /// Requiring a nonzero capture keeps a fresh state, where both ids are 0, from counting as
    /// completed.
    /// </summary>
    private static bool Completed(ChoirState state) => state.Capture != 0
        && state.CompletedCapture == state.Capture;

    // The ack names a capture, so one that has left this authority's state is a straggler and
    // changes nothing. A capture already recorded changes nothing either, since the report may be
    // delivered again.
    private static ChoirDecision Consume(ChoirState state)
    {
        // If the eat already ran out with every snap shown, the late ack raises AfterConsume here
        // instead of in Devour. An ack during Devour leaves it false until Devour ends.
        if (!Eating(state.Phase) || state.Capture == 0 || Completed(state)) return new ChoirDecision { State = state };
        state.CompletedCapture = state.Capture;
        state.CompletedVictim = state.Victim;
        state.Revision++;
        return new ChoirDecision { State = state, AfterConsume = state.Phase == ChoirPhase.Recover && state.SnapIndex >= ChoirTiming.DevourSnaps };
    }

    // A refusal withdraws the corpse and the pending kill, unless the capture already completed.
    private static ChoirDecision Refuse(ChoirState state)
    {
        // With nothing left to withdraw, a repeated release returns unchanged.
        if (!Eating(state.Phase) || Completed(state)) return new ChoirDecision { State = state };
        if (state.Corpse.IsNone && !state.KillRequested) return new ChoirDecision { State = state };
        state.Corpse = ChoirVictim.None;
        state.KillRequested = false;
        state.Revision++;
        return new ChoirDecision { State = state };
    }

    private static ChoirDecision PrepareSneeze(ChoirState state, float delay)
    {
        // Only the first prepare for a completed capture counts. A delay of −2 is stored as 0,
        // which also keeps it from reading as NoSneeze (−1).
        if (!Eating(state.Phase) || !Completed(state) || state.SneezeDelay >= 0)
            return new ChoirDecision { State = state };
        state.SneezeDelay = delay > 0 ? delay : 0;
        state.Revision++;
        return new ChoirDecision { State = state };
    }

    private static ChoirDecision Stun(ChoirState state, double now)
    {
        // A stalk is broken off; a strike already in flight is only marked refused.
        if (state.Phase == ChoirPhase.Stalk) return Move(state, ChoirPhase.Roam, ChoirVictim.None, now, 0);
        // The refusal makes StrikeMiss report Stunned when the strike resolves. Any other phase
        // ignores the stun here.
        if (state.Phase == ChoirPhase.Strike && !state.StrikeRefused)
        {
            state.StrikeRefused = true;
            state.Revision++;
        }
        return new ChoirDecision { State = state };
    }

    /// <summary>
    /// Devour cuts to Recover with the victim and capture kept, since Recover is still an eating
    /// phase. Phases not listed are unchanged.
    /// </summary>
    private static ChoirDecision Cancel(ChoirState state, double now, ChoirTiming timing)
    {
        switch (state.Phase)
        {
            case ChoirPhase.Stalk:
                return Move(state, ChoirPhase.Roam, ChoirVictim.None, now, 0);
            case ChoirPhase.Strike:
            case ChoirPhase.SneezeWait:
            case ChoirPhase.Sneeze:
                state.StrikeReadyAt = now + timing.Cooldown;
                return Move(state, ChoirPhase.Roam, ChoirVictim.None, now, 0);
            case ChoirPhase.Devour:
                return Move(state, ChoirPhase.Recover, state.Victim, now, timing.Recover);
        }
        return new ChoirDecision { State = state };
    }

    // Re-acquiring a still-visible target resumes the stalk at once; otherwise it roams. Either
    // way the strike cooldown starts again.
    private static ChoirDecision Hunt(ChoirState state, ChoirInput input, ChoirTiming timing)
    {
        // Every return to the hunt restarts the strike cooldown, whether or not it resumes the
        // stalk.
        state.StrikeReadyAt = input.Now + timing.Cooldown;
        var resume = input.VictimValid && input.TargetVisible && !input.Stunned;
        return Move(state, resume ? ChoirPhase.Stalk : ChoirPhase.Roam,
            resume ? input.Target : ChoirVictim.None, input.Now, 0);
    }

    // The shift records where the swing came to rest.
    private static ChoirState Shift(ChoirState state, Motion.Vec3 landing)
    {
        // Shift bumps only ShiftRevision. Each caller goes on to Move, which bumps Revision.
        state.ShiftX = landing.X;
        state.ShiftY = landing.Y;
        state.ShiftZ = landing.Z;
        state.ShiftRevision++;
        return state;
    }

    /// <summary>
    /// Every phase change passes through here. StalkRun and StrikeRefused reset on every move, even
    /// back into the same phase.
    /// </summary>
    private static ChoirDecision Move(ChoirState state, ChoirPhase phase, ChoirVictim victim, double now, float duration)
    {
        state.Phase = phase;
        state.Victim = victim;
        state.StartedAt = now;
        state.Duration = duration;
        state.StalkRun = false;
        state.StrikeRefused = false;
        // Only the sneeze keeps its spawn flag, so a sneeze spawns once.
        if (phase != ChoirPhase.Sneeze) state.SneezeSpawned = false;
        if (!Eating(phase))
        {
            // A capture is eating-scoped, so it goes together with its kill, corpse, snaps and
            // sneeze.
            state.Capture = 0;
            state.KillRequested = false;
            state.Corpse = ChoirVictim.None;
            state.SnapIndex = 0;
            state.SneezeDelay = ChoirState.NoSneeze;
        }
        state.Revision++;
        return new ChoirDecision { State = state };
    }
}
