/*
 * Tests the Crooked Choir's logic without a running game. It covers the reducer, which turns a
 * state and one input into a new state and a decision, and the kinematic, timing, effects,
 * audio-cue, gait, leg-solver and motion-sampler helpers. Reducer tests build states with At and
 * inputs with Seen, then walk a victim through stalk, strike, devour, recover and sneeze at chosen
 * times, all in seconds on one clock. Both classes join the choir collection, which keeps them
 * from running in parallel with the config tests that share its session.
 */
using System;
using System.Collections.Generic;
using BeldaRa.AI;
using BeldaRa.Motion;
using UnityEngine;
using Xunit;

namespace BeldaRa.Tests
{
    [Collection("choir")]
    public class ChoirReducerTests
    {
        /// <summary>
        /// Timing.Strike is read back from this value below as the strike's duration, rather than
        /// restated as a number.
        /// </summary>
        private static readonly ChoirTiming Timing = ChoirTiming.Authored(2f, 3f);
        private static readonly ChoirVictim Victim = ChoirVictim.Player(0);

        /// <summary>
        /// Starts from ChoirState.Initial and sets only phase, victim and duration, so every other
        /// field keeps its initial value.
        /// </summary>
        private static ChoirState At(ChoirPhase phase, float duration = 0f)
        {
            ChoirState state = ChoirState.Initial;
            state.Phase = phase;
            state.Victim = Victim;
            state.Duration = duration;
            return state;
        }

        /// <summary>
        /// Builds a tick where everything favours the stalker: the victim is present, seen this
        /// instant, in clear line, inside the capture box, with a landing 2.5 ahead. Each test
        /// changes one field to probe a single rule.
        /// </summary>
        private static ChoirInput Seen(double now, float distance = 10f) => new ChoirInput
        {
            Event = ChoirEvent.Tick, Now = now, Target = Victim, TargetPresent = true, VictimValid = true,
            TargetVisible = true, TargetSeenAt = now, TargetDistance = distance, LineClear = true,
            CaptureBox = ChoirBoxTest.Inside, Landing = new Vec3(0f, 0f, 2.5f),
        };

        private static ChoirDecision Reduce(ChoirState state, ChoirInput input) => ChoirStateReducer.Reduce(state, input, Timing);
        /// <summary>
        /// Lifecycle events carry only the time and an effect delay, and every target field stays
        /// at its default.
        /// </summary>
        private static ChoirDecision On(ChoirState state, ChoirEvent e, double now = 0, float delay = 0f) =>
            Reduce(state, new ChoirInput { Event = e, Now = now, EffectDelay = delay });

        [Fact]
        public void StalkRunsWithinTwiceTheStrikeRangeStrikesWhenReadyAndGivesUpUnseen()
        {
            // The run flag, once started at distance 6, still holds at 6.4 but drops at 6.6 from
            // the same running state.
            ChoirState stalk = Reduce(At(ChoirPhase.Stalk), Seen(1, 6f)).State;
            Assert.True(stalk.StalkRun);
            Assert.True(Reduce(stalk, Seen(1, 6.4f)).State.StalkRun);
            Assert.False(Reduce(stalk, Seen(1, 6.6f)).State.StalkRun);

            ChoirInput lost = Seen(1);
            lost.TargetVisible = false;
            // With now at 1, last seen 0.4 s ago keeps the stalk, while 0.6 s ago gives up to
            // Roam.
            lost.TargetSeenAt = 0.6;
            Assert.Equal(ChoirPhase.Stalk, Reduce(stalk, lost).State.Phase);
            lost.TargetSeenAt = 0.4;
            Assert.Equal(ChoirPhase.Roam, Reduce(stalk, lost).State.Phase);

            ChoirInput band = Seen(1, 3f);
            band.InStrikeBand = true;
            band.Yaw = 90f;
            // The strike is ready at 2. At now 1 the stalker in the band only waits; at now 2 it
            // strikes and keeps the input yaw of 90 as its strike yaw.
            stalk.StrikeReadyAt = 2;
            Assert.Equal(ChoirPhase.Stalk, Reduce(stalk, band).State.Phase);
            band.Now = 2;
            ChoirState strike = Reduce(stalk, band).State;
            Assert.Equal(ChoirPhase.Strike, strike.Phase);
            Assert.Equal(90f, strike.StrikeYaw);
            Assert.Equal(Timing.Strike, strike.Duration);
        }

        [Fact]
        public void AStrikeHitDevoursAShortMissHitsTheWallAndOtherMissesStumble()
        {
            ChoirState strike = At(ChoirPhase.Strike, Timing.Strike);
            ChoirDecision hit = Reduce(strike, Seen(1));
            Assert.Equal(ChoirPhase.Devour, hit.State.Phase);
            // A hit ties the capture to the current revision and marks the victim as the corpse.
            Assert.True(hit.KillVictim && hit.State.KillRequested);
            Assert.Equal(hit.State.Revision, hit.State.Capture);
            Assert.Equal(Victim, hit.State.Corpse);

            ChoirInput lateral = Seen(1);
            lateral.CaptureBox = ChoirBoxTest.Lateral;
            ChoirDecision stumble = Reduce(strike, lateral);
            Assert.Equal((ChoirPhase.Stumble, ChoirMissReason.Lateral), (stumble.State.Phase, stumble.Miss));
            Assert.False(stumble.KillVictim);

            // A landing 1.9 ahead counts as a short miss into the wall (RunWall), while a landing
            // 2.1 ahead stumbles instead.
            lateral.Landing = new Vec3(0f, 0f, 1.9f);
            Assert.Equal(ChoirPhase.RunWall, Reduce(strike, lateral).State.Phase);
            lateral.Landing = new Vec3(0f, 0f, 2.1f);
            Assert.Equal(ChoirPhase.Stumble, Reduce(strike, lateral).State.Phase);

            // A stun during a strike leaves the phase alone and marks the strike refused; the next
            // tick ends it as a Stunned miss.
            ChoirState refused = On(strike, ChoirEvent.Stun).State;
            Assert.True(refused.StrikeRefused);
            Assert.Equal(ChoirMissReason.Stunned, Reduce(refused, Seen(1)).Miss);
            // At 0.2 the strike is still under way, unlike the tick at 1 above, which resolves it.
            Assert.Equal(ChoirPhase.Strike, Reduce(strike, Seen(0.2)).State.Phase);
        }

        [Fact]
        public void TheDevourSnapsFourTimesReportsOneConsumeAndPreparesOneSneeze()
        {
            ChoirState devour = Reduce(At(ChoirPhase.Strike, Timing.Strike), Seen(1)).State;
            // At 0.6 s into the devour two snaps have closed, matching SnapsAt(0.6) below.
            ChoirState snapped = Reduce(devour, Seen(1.6)).State;
            Assert.Equal(2, snapped.SnapIndex);
            // The acknowledgement records the completed capture but is not itself the
            // after-consume decision.
            ChoirDecision acked = On(snapped, ChoirEvent.Consumed);
            Assert.False(acked.AfterConsume);
            Assert.Equal(devour.Capture, acked.State.CompletedCapture);

            // At 2.2 the fourth snap has closed, so the devour gives way to Recover and reports
            // AfterConsume once. Further Consumed or Released events leave the revision untouched.
            ChoirDecision recover = Reduce(acked.State, Seen(2.2));
            Assert.Equal((ChoirPhase.Recover, (byte)4), (recover.State.Phase, recover.State.SnapIndex));
            Assert.True(recover.AfterConsume);
            Assert.Equal(recover.State.Revision, On(recover.State, ChoirEvent.Consumed).State.Revision);
            Assert.Equal(recover.State.Revision, On(recover.State, ChoirEvent.Released).State.Revision);

            // The first prepared delay wins, so a second request of 9 keeps 1.5.
            ChoirState primed = On(recover.State, ChoirEvent.PrepareSneeze, 2.3, 1.5f).State;
            Assert.Equal(1.5f, On(primed, ChoirEvent.PrepareSneeze, 2.3, 9f).State.SneezeDelay);
            // The wait starts at 3 and lasts 1.5 s, so the sneeze is under way at 4.5. The masked
            // spawn fires at 5.8 but not at 5.6, only once, and by 7.5 the state is back in Roam.
            ChoirState wait = Reduce(primed, Seen(3)).State;
            Assert.Equal((ChoirPhase.SneezeWait, 1.5f), (wait.Phase, wait.Duration));
            ChoirState sneeze = Reduce(wait, Seen(4.5)).State;
            Assert.Equal(ChoirPhase.Sneeze, sneeze.Phase);
            ChoirDecision spawn = Reduce(sneeze, Seen(5.8));
            Assert.True(spawn.SpawnMasked);
            Assert.False(Reduce(spawn.State, Seen(5.9)).SpawnMasked);
            Assert.False(Reduce(sneeze, Seen(5.6)).SpawnMasked);
            Assert.Equal(ChoirPhase.Roam, Reduce(spawn.State, Seen(7.5)).State.Phase);

            // Without a Consumed acknowledgement there is no after-consume, a sneeze request
            // during Devour is ignored, and the devour ends in Stalk.
            ChoirDecision unacked = Reduce(devour, Seen(2.2));
            Assert.False(unacked.AfterConsume);
            Assert.Equal(ChoirPhase.Devour, On(devour, ChoirEvent.PrepareSneeze, 1.1, 1f).State.Phase);
            Assert.Equal(ChoirState.NoSneeze, On(devour, ChoirEvent.PrepareSneeze, 1.1, 1f).State.SneezeDelay);
            Assert.Equal(ChoirPhase.Stalk, Reduce(unacked.State, Seen(3)).State.Phase);
            // Released during the devour drops the corpse and withdraws the kill request.
            ChoirState refused = On(devour, ChoirEvent.Released).State;
            Assert.True(refused.Corpse.IsNone && !refused.KillRequested);
        }

        [Fact]
        public void StunsCancelsAndLifecycleEventsActByPhase()
        {
            // A stun sends a stalker back to Roam, while Devour ignores stuns.
            Assert.Equal(ChoirPhase.Roam, On(At(ChoirPhase.Stalk), ChoirEvent.Stun).State.Phase);
            Assert.True(ChoirStateReducer.IgnoresStun(ChoirPhase.Devour) && !ChoirStateReducer.IgnoresStun(ChoirPhase.Stalk));
            ChoirState devour = Reduce(At(ChoirPhase.Strike, Timing.Strike), Seen(1)).State;
            // Cancelling a devour moves to Recover and keeps both victim and capture.
            ChoirState cancelled = On(devour, ChoirEvent.Cancel, 1.5).State;
            Assert.Equal((ChoirPhase.Recover, Victim, devour.Capture), (cancelled.Phase, cancelled.Victim, cancelled.Capture));
            // Cancelling a strike at 0.5 pushes the next strike to 2.5.
            Assert.Equal(2.5, On(At(ChoirPhase.Strike), ChoirEvent.Cancel, 0.5).State.StrikeReadyAt);

            // Death clears the capture to 0, and a later Stop leaves the dead state's revision
            // unchanged.
            ChoirState dead = On(devour, ChoirEvent.Death).State;
            Assert.Equal((ChoirPhase.Dead, 0u), (dead.Phase, dead.Capture));
            Assert.Equal(dead.Revision, On(dead, ChoirEvent.Stop).State.Revision);
            // Stop puts a live stalker in Dormant, where sightings are ignored until a Spawn event
            // wakes it.
            ChoirState dormant = On(At(ChoirPhase.Stalk), ChoirEvent.Stop).State;
            Assert.Equal(ChoirPhase.Dormant, dormant.Phase);
            ChoirInput seen = Seen(1);
            seen.Event = ChoirEvent.TargetSeen;
            Assert.Equal(ChoirPhase.Dormant, Reduce(dormant, seen).State.Phase);
            Assert.Equal(ChoirPhase.Stalk, Reduce(On(dormant, ChoirEvent.Spawn).State, seen).State.Phase);
        }

        [Fact]
        public void TheRoundStaysLiveOnlyForADevourOnceEveryoneIsDead()
        {
            // By argument position, all flags false is live, while the fourth flag alone in Stalk
            // is not. The third and fourth together in Devour are live, the third without the
            // fourth in Recover is not, and the first flag set ends the round even in Devour.
            Assert.True(ChoirStateReducer.RoundLive(false, false, false, false, ChoirPhase.Stalk));
            Assert.False(ChoirStateReducer.RoundLive(false, false, false, true, ChoirPhase.Stalk));
            Assert.True(ChoirStateReducer.RoundLive(false, false, true, true, ChoirPhase.Devour));
            Assert.False(ChoirStateReducer.RoundLive(false, false, true, false, ChoirPhase.Recover));
            Assert.False(ChoirStateReducer.RoundLive(true, false, false, false, ChoirPhase.Devour));
        }
    }

    [Collection("choir")]
    public class ChoirRulesTests
    {
        [Fact]
        public void KinematicsTurnBandBoxAndRetreat()
        {
            // Turning forward toward +X is capped at 30 degrees, giving (sin 30, 0, cos 30) =
            // (0.5, 0, 0.866).
            Vec3 turned = ChoirKinematics.TurnDirection(Vec3.Forward, new Vec3(1f, 0f, 0f), 30f);
            Assert.Equal(0.5f, turned.X, 4);
            Assert.Equal(0.866f, turned.Z, 3);
            Vec3 center = new Vec3(0f, 1f, 2.5f), half = new Vec3(1f, 1f, 1.5f);
            Assert.True(ChoirKinematics.InStrikeBand(new Vec3(0.85f, 0f, 3.7f), center, half, 3f));
            Assert.False(ChoirKinematics.InStrikeBand(new Vec3(0.95f, 0f, 1f), center, half, 3f));
            Assert.False(ChoirKinematics.InStrikeBand(new Vec3(0f, 0f, 3.8f), center, half, 3f));
            // The box spans x from -1 to 1 and z from 1 to 4. The point (0.5, 3) lies inside, (2,
            // 3) is within the z span but off to the side and counts as Lateral, and (2, 5) is
            // outside on both axes.
            Assert.Equal(ChoirBoxTest.Inside, ChoirKinematics.TestCaptureBox(new Vec3(0.5f, 0f, 3f), center, half));
            Assert.Equal(ChoirBoxTest.Lateral, ChoirKinematics.TestCaptureBox(new Vec3(2f, 0f, 3f), center, half));
            Assert.Equal(ChoirBoxTest.Outside, ChoirKinematics.TestCaptureBox(new Vec3(2f, 0f, 5f), center, half));
            // A yaw of 90 degrees carries a world +X offset onto the root's local +Z.
            Vec3 local = ChoirKinematics.ToRootLocal(new Vec3(1f, 0f, 0f), 90f);
            Assert.Equal(1f, local.Z, 4);

            // applied is threaded through the calls, so they must come in order. RunWall gives
            // nothing at frame 18 and 0.5 at frame 21, then RunRecover gives 0.5 at 0 and nothing
            // at 1.
            float applied = 0f;
            Assert.Equal(0f, ChoirKinematics.RetreatStep(ChoirPhase.RunWall, ChoirTiming.FrameSeconds(18), ref applied));
            Assert.Equal(0.5f, ChoirKinematics.RetreatStep(ChoirPhase.RunWall, ChoirTiming.FrameSeconds(21), ref applied), 4);
            Assert.Equal(0.5f, ChoirKinematics.RetreatStep(ChoirPhase.RunRecover, 0, ref applied), 4);
            Assert.Equal(0f, ChoirKinematics.RetreatStep(ChoirPhase.RunRecover, 1, ref applied));
        }

        [Fact]
        public void TimingCountsClosuresAndRefusesWrongClipLengths()
        {
            // Snap counting: none at 0.26 s, two at 0.6 s, and all four just before 35/30 s.
            Assert.Equal(0, ChoirTiming.SnapsAt(0.26));
            Assert.Equal(2, ChoirTiming.SnapsAt(0.6));
            Assert.Equal(4, ChoirTiming.SnapsAt(35.0 / 30 - 1e-7));
            // For 14 frames, a length other than 13/30 s is refused, yet the out value still gives
            // 13/30; NaN is refused as well.
            Assert.True(ChoirTiming.TryClipSeconds(14, 13f / 30, true, out _));
            Assert.False(ChoirTiming.TryClipSeconds(14, 0.5f, true, out float seconds));
            Assert.Equal(13f / 30, seconds);
            Assert.False(ChoirTiming.TryClipSeconds(14, float.NaN, true, out _));
        }

        [Fact]
        public void MaskedRollBudgetAndDelays()
        {
            // A roll below the chance passes and an equal roll fails, except that a chance of 1
            // passes a roll of 1; a roll of 1.5 fails.
            Assert.True(ChoirEffectsTiming.RollMasked(0.3f, 0.29f));
            Assert.False(ChoirEffectsTiming.RollMasked(0.3f, 0.3f));
            Assert.True(ChoirEffectsTiming.RollMasked(1f, 1f));
            Assert.False(ChoirEffectsTiming.RollMasked(1f, 1.5f));
            // These cases fit only with the first count below the second, 6 rather than 6.5 in the
            // third slot, and the last flag false.
            Assert.True(ChoirEffectsTiming.MaskedFits(0, 1, 6f, 8f, 2f, false));
            Assert.False(ChoirEffectsTiming.MaskedFits(0, 1, 6.5f, 8f, 2f, false));
            Assert.False(ChoirEffectsTiming.MaskedFits(1, 1, 0f, 8f, 2f, false));
            Assert.False(ChoirEffectsTiming.MaskedFits(0, 1, 0f, 8f, 2f, true));
            // Delay picks between its bounds: 2 + 0.25 × (6 − 2) = 3. With the bounds inverted as
            // (4, 2), it returns 4.
            Assert.Equal(3f, ChoirEffectsTiming.Delay(2f, 6f, 0.25f));
            Assert.Equal(4f, ChoirEffectsTiming.Delay(4f, 2f, 0.9f));
            Assert.True(ChoirEffectsTiming.ChatterEligible(ChoirPhase.Roam, false));
            Assert.False(ChoirEffectsTiming.ChatterEligible(ChoirPhase.Stalk, true));
        }

        [Fact]
        public void EachClosurePlaysItsSnapAndChuteOnce()
        {
            ChoirCue[] table = ChoirAudioCues.Table;
            // The search starts at the given index, so passing snap + 1 finds the chute after the
            // snap. table.Length means no further cue, and Dead has no cues at all.
            int snap = ChoirAudioCues.NextClosureCue(2, 0);
            int chute = ChoirAudioCues.NextClosureCue(2, snap + 1);
            Assert.Equal((ChoirCueClip.Snap2, ChoirCueClip.Chute2), (table[snap].Clip, table[chute].Clip));
            Assert.Equal(table.Length, ChoirAudioCues.NextClosureCue(2, chute + 1));
            Assert.Equal(table.Length, ChoirAudioCues.First(ChoirPhase.Dead));
            Assert.Equal(ChoirCueClip.StrikeWindup, table[ChoirAudioCues.First(ChoirPhase.Strike)].Clip);
            ChoirCue sneeze = table[ChoirAudioCues.First(ChoirPhase.Sneeze) + 1];
            // The sneeze phase's second cue becomes due between 1.1 and 1.2 s after the phase
            // start at 10.
            Assert.False(ChoirAudioCues.Due(sneeze, 10, 11.1));
            Assert.True(ChoirAudioCues.Due(sneeze, 10, 11.2));
        }

        [Fact]
        public void TheGaitLatchHoldsBetweenItsStartAndStopSpeeds()
        {
            var gait = new ObservedGaitLatch();
            float z = 0f;
            // Each step moves z by speed times 0.02 s and samples one frame.
            void Step(int frame, float speed) { z += speed * 0.02f; gait.Sample(frame, new Vec3(0f, 0f, z), 0.02f); }
            Step(1, 0f);
            Step(2, 0.1f);
            Assert.False(gait.Moving);
            // Movement starts at 0.2 but not at 0.1. Once started, it holds at 0.1 and stops at
            // 0.04.
            Step(3, 0.2f);
            Assert.True(gait.Moving);
            Step(4, 0.1f);
            Assert.True(gait.Moving);
            // A second sample in frame 4 is ignored, since the 1-unit jump leaves the speed at
            // 0.1.
            gait.Sample(4, new Vec3(0f, 0f, z + 1f), 0.02f);
            Assert.Equal(0.1f, gait.Speed, 3);
            Step(5, 0.04f);
            Assert.False(gait.Moving);
        }

        [Fact]
        public void TheLegSolverAndSamplerKeepToTheirLimits()
        {
            // Segment lengths 0.8 and 0.6 are kept exactly, and the knee bends toward +Z, the side
            // of the hint point.
            IkSolution leg = ThreeJointIk.Solve(Vec3.Zero, new Vec3(0f, -1f, 0f), new Vec3(0f, -0.5f, 1f), 0.8f, 0.6f);
            Assert.Equal(0.8f, leg.Joint.Length, 3);
            Assert.Equal(0.6f, (leg.Tip - leg.Joint).Length, 3);
            Assert.True(leg.Joint.Z > 0f);
            // An out-of-reach target yields a fully stretched leg of 0.8 + 0.6 = 1.4.
            Assert.Equal(1.4f, ThreeJointIk.Solve(Vec3.Zero, new Vec3(0f, -5f, 0f), Vec3.Forward, 0.8f, 0.6f).Tip.Length, 3);
            // A zero-length first segment gives a non-finite joint.
            Assert.False(ThreeJointIk.Solve(Vec3.Zero, Vec3.Up, Vec3.Forward, 0f, 0.6f).Joint.IsFinite);

            var sampler = new ObservedMotionSampler(0.08f, 0.3f, 2f, 3f, 30f, 8f);
            // A 0.04 step in 0.02 s passes. The 3-unit jump flags a reset, and so does the next
            // step, until EnsureEnvelope(Run) lets a further step through.
            sampler.Reset(Vec3.Zero, 0f);
            Assert.False(sampler.Sample(new Vec3(0f, 0f, 0.04f), 0f, 0.02f).RequiresReset);
            Assert.True(sampler.Sample(new Vec3(0f, 0f, 3f), 0f, 0.02f).RequiresReset);
            Assert.True(sampler.Sample(new Vec3(0f, 0f, 3.1f), 0f, 0.02f).RequiresReset);
            sampler.EnsureEnvelope(MovementEnvelope.Run);
            Assert.False(sampler.Sample(new Vec3(0f, 0f, 3.2f), 0f, 0.02f).RequiresReset);
            // WrapAngle lands in (-π, π]: 3π − 0.5 wraps to π − 0.5, and −π maps to π.
            Assert.Equal(MathF.PI - 0.5f, MotionMath.WrapAngle(MathF.PI * 3f - 0.5f), 4);
            Assert.Equal(MathF.PI, MotionMath.WrapAngle(-MathF.PI), 4);
            Assert.True(ChoirMotionPolicy.IsBetterGroundHit(0.1f, 1f, 0f, 0.7f, true, 0.1f, 0f));
            Assert.False(ChoirMotionPolicy.IsBetterGroundHit(0f, 0.5f, 0f, 0.7f, false, 0f, 0f));
        }

        [Fact]
        public void AudioLoadingFallsBackForMissingClips()
        {
            var warnings = new List<string>();
            var charge = new AudioClip();
            // The loader returns a clip only for the charge file and the first snap file; every
            // other name gives null.
            var clips = ChoirAudioClips.Load(name => name == "choir_charge.wav" ? charge : name == "choir_snap_01.wav" ? new AudioClip() : null, warnings.Add);
            // The charge file becomes the StrikeWindup cue.
            Assert.Same(charge, clips.Cues[(int)ChoirCueClip.StrikeWindup]);
            Assert.NotNull(clips.Cues[(int)ChoirCueClip.Snap1]);
            Assert.Empty(clips.Chatter);
            Assert.False(clips.FootstepsAuthored);
            // All the missing clips together produce a single warning, not one warning per file.
            Assert.Contains("(26)", Assert.Single(warnings));
            var spider = new[] { new AudioClip() };
            // With no authored footsteps, the fallback array itself is returned, the same instance
            // rather than a copy.
            Assert.Same(spider, ChoirAudioClips.SelectFootsteps(clips.Footsteps, clips.FootstepsAuthored, spider));
        }
    }
}
