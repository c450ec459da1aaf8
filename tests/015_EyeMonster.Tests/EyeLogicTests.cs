/*
 * Pure-logic tests for the eye monster's decision pieces, run without the game engine. A stare
 * brain is ticked in quarter-second steps with one player's stare sample and an optional beam
 * holder. The events of each tick are collected to check when warnings, attacks, blinding and
 * recoil fire. Separate tests feed fixed numbers into the far-stare roll, the stare ignore list,
 * personal-space picking, retreat tracking, corner clearance, sound gating, splat pooling, gait
 * blending, ground tilt, the light flinch and run playback speed, and compare the exact results.
 */
using System;
using System.Linq;
using Xunit;

namespace EyeMonster.Tests
{
    public class EyeLogicTests
    {
        /// <summary>
        /// Shared by every brain tick. The traces below show a warning after 2.5 s of staring and a
        /// close-stare attack once the meter reaches 5.
        /// </summary>
        private static readonly EyeReactionThresholds Thresholds = new EyeReactionThresholds(2.5f, 5f, 0.75f);

        /// <summary>
        /// Ticks the brain seconds / 0.25 times, so 2.25 s is nine ticks, each carrying player 0's
        /// sample. The 0.001 slack keeps float drift from adding an extra tick, and -1 is passed
        /// when no beam is held. Events are read after every tick. A run right after an event
        /// returns nothing, which shows that each read holds only that tick's events.
        /// </summary>
        private static EyeReactionEventKind[] Run(EyeReactionBrain brain, float seconds, EyeStareSample sample, int beam = -1)
        {
            var kinds = new System.Collections.Generic.List<EyeReactionEventKind>();
            for (float t = 0f; t < seconds - 0.001f; t += 0.25f)
            {
                brain.Tick(0.25f, true, new[] { sample }, beam, Thresholds);
                kinds.AddRange(brain.Events.Select(e => e.Kind));
            }
            return kinds.ToArray();
        }

        [Fact]
        public void StareMeterWarnsDrainsAtHalfSpeedAndOnlyCloseStaresAttack()
        {
            var brain = new EyeReactionBrain();
            // Nine ticks of staring stay quiet, and the tenth, at 2.5 s, starts the warning.
            Assert.Empty(Run(brain, 2.25f, EyeStareSample.Staring));
            Assert.Equal(new[] { EyeReactionEventKind.WarnStarted }, Run(brain, 0.25f, EyeStareSample.Staring));
            Assert.Equal(EyeReaction.Frustrated, brain.Reaction);
            // Ten more seconds of far staring raise no event, and the meter stays capped at 5.
            Assert.Empty(Run(brain, 10f, EyeStareSample.Staring));
            Assert.Equal(5f, brain.StareMeter(0));
            // Looking away drains those 5 points over 10 s, half the fill rate. The warning ends
            // only on the fortieth tick.
            Assert.Empty(Run(brain, 9.75f, EyeStareSample.Away));
            Assert.Equal(new[] { EyeReactionEventKind.WarnEnded }, Run(brain, 0.25f, EyeStareSample.Away));
            Assert.Equal(EyeReaction.None, brain.Reaction);

            // Close staring fills the same meter. The attack fires on the twentieth tick, at 5,
            // and resets the meter to 0.
            Assert.DoesNotContain(EyeReactionEventKind.StareAttack, Run(brain, 4.75f, EyeStareSample.StaringClose));
            Assert.Equal(new[] { EyeReactionEventKind.StareAttack }, Run(brain, 0.25f, EyeStareSample.StaringClose));
            Assert.Equal(0f, brain.StareMeter(0));
            // After one second of far staring, a single Gone sample clears the meter at once
            // instead of draining it.
            Run(brain, 1f, EyeStareSample.Staring);
            Assert.Empty(Run(brain, 0.25f, EyeStareSample.Gone));
            Assert.Equal(0f, brain.StareMeter(0));
        }

        [Fact]
        public void AnUnbrokenBeamBlindsAndAHitDuringTheRecoilRetargetsIt()
        {
            var brain = new EyeReactionBrain();
            // Two beam ticks are followed by a tick without the beam, so the next three beam ticks
            // are not enough. The beam must hold unbroken for four ticks, one second, to blind.
            Run(brain, 0.5f, EyeStareSample.Away, beam: 0);
            Run(brain, 0.25f, EyeStareSample.Away);
            Assert.Empty(Run(brain, 0.75f, EyeStareSample.Away, beam: 0));
            Assert.Equal(new[] { EyeReactionEventKind.Blinded }, Run(brain, 0.25f, EyeStareSample.Away, beam: 0));
            Assert.Equal(EyeReaction.Blinded, brain.Reaction);
            // Hit returns true while blinded and moves the recoil onto player 3.
            Assert.True(brain.Hit(3));
            // During the recoil, neither a close stare nor the beam raises anything.
            Assert.Empty(Run(brain, 1f, EyeStareSample.StaringClose, beam: 0));
            // A null sample array is accepted. This fifth tick after the hit ends the recoil and
            // reports the player who hit it.
            brain.Tick(0.25f, true, null, -1, Thresholds);
            Assert.Equal(EyeReactionEventKind.RecoilFinished, Assert.Single(brain.Events).Kind);
            Assert.Equal(3, brain.Events[0].PlayerId);
            // Three seconds of staring after the recoil still bring no warning. Hit on a brain
            // that is not blinded returns false, and no player is marked as warned.
            Run(brain, 3f, EyeStareSample.Staring);
            Assert.False(brain.Hit(0));
            Assert.Equal(EyeReaction.None, brain.Reaction);
            Assert.Equal(-1, brain.WarnedPlayerId);
        }

        [Fact]
        public void FarStaresRollOnceAndIgnoredPlayersOnlyLoseTheirFarStares()
        {
            int rolls = 0;
            // Each roll function counts its calls, so the test can check which decisions draw a
            // number.
            Func<float> roll(float v) => () => { rolls++; return v; };
            // A close stare never rolls. The three far stares below draw once each.
            Assert.Equal(EyeFarStareOutcome.None, EyeFarStareRoll.Decide(EyeStareSample.StaringClose, roll(0f), 1f));
            Assert.Equal(0, rolls);
            // At chance 1, a roll of 1 still leaves. A NaN roll at chance 0 attacks, and 0.6
            // against 0.5 attacks.
            Assert.Equal(EyeFarStareOutcome.Leave, EyeFarStareRoll.Decide(EyeStareSample.Staring, roll(1f), 1f));
            Assert.Equal(EyeFarStareOutcome.Attack, EyeFarStareRoll.Decide(EyeStareSample.Staring, roll(float.NaN), 0f));
            Assert.Equal(EyeFarStareOutcome.Attack, EyeFarStareRoll.Decide(EyeStareSample.Staring, roll(0.6f), 0.5f));
            Assert.Equal(3, rolls);

            var ignore = new EyeStareIgnore();
            // Player 1 is ignored from 10 s for 20 s. At 29 s its far stare reads as Away. A close
            // stare, another player, and the moment the window ends at 30 s all pass unchanged.
            ignore.Ignore(1, 10f, 20f);
            Assert.Equal(EyeStareSample.Away, ignore.Filter(1, EyeStareSample.Staring, 29f));
            Assert.Equal(EyeStareSample.StaringClose, ignore.Filter(1, EyeStareSample.StaringClose, 29f));
            Assert.Equal(EyeStareSample.Staring, ignore.Filter(0, EyeStareSample.Staring, 29f));
            Assert.Equal(EyeStareSample.Staring, ignore.Filter(1, EyeStareSample.Staring, 30f));
        }

        [Fact]
        public void PersonalSpacePicksTheNearestPlayerLookingAwayWithACooldown()
        {
            var space = new EyePersonalSpace();
            // Only players looking away and within radius 3 count. Player 1 is nearer but staring,
            // and player 3 at 4 is too far, so player 2 at 1.5 wins.
            var samples = new[] { EyeStareSample.Away, EyeStareSample.Staring, EyeStareSample.Away, EyeStareSample.Away };
            var distances = new[] { 2.5f, 1f, 1.5f, 4f };
            Assert.Equal(2, space.Pick(samples, distances, 3f, 0f));
            // Triggering player 2 at time 0 blocks it for 4 s. At 3.9 the next nearest, player 0
            // at 2.5, is picked, and at 4 player 2 is back.
            space.MarkTriggered(2, 0f);
            Assert.Equal(0, space.Pick(samples, distances, 3f, 3.9f));
            Assert.Equal(2, space.Pick(samples, distances, 3f, 4f));
            // A zero radius picks no one and returns -1.
            Assert.Equal(-1, space.Pick(samples, distances, 0f, 4f));
        }

        [Fact]
        public void ARetreatLeavesWhenItCanAndIsBlockedWhenItDoesNotMove()
        {
            // Fixes each tick at 0.5 s, z at 0 and the two limits at 14 and 8. Only x, liveness,
            // distance, sight and readiness vary between calls.
            EyeRetreatOutcome Tick(EyeRetreatTracker t, float x, bool alive = true, float distance = 5f, bool sight = true, bool ready = true)
                => t.Tick(0.5f, x, 0f, alive, distance, sight, 14f, 8f, ready);
            var tracker = new EyeRetreatTracker();
            tracker.Begin(0f, 0f);
            // Each Begin restarts the tracker at the origin. A dead target ends the retreat with
            // Leave at once.
            Assert.Equal(EyeRetreatOutcome.Leave, Tick(tracker, 0f, alive: false));
            tracker.Begin(0f, 0f);
            // A target 15 away, beyond the 14 limit, also leaves at once.
            Assert.Equal(EyeRetreatOutcome.Leave, Tick(tracker, 0f, distance: 15f));
            tracker.Begin(0f, 0f);
            // Losing sight for three ticks, with the last two also not ready, leaves on the third.
            Tick(tracker, 0f, sight: false);
            Tick(tracker, 0f, sight: false, ready: false);
            Assert.Equal(EyeRetreatOutcome.Leave, Tick(tracker, 0f, sight: false, ready: false));
            tracker.Begin(0f, 0f);
            // Steps of 0.1 keep the retreat going. Once x stays at 0.7 over the following ticks,
            // the tracker reports Blocked.
            Assert.Equal(EyeRetreatOutcome.Continue, Tick(tracker, 0.4f));
            Tick(tracker, 0.5f);
            Assert.Equal(EyeRetreatOutcome.Continue, Tick(tracker, 0.6f));
            Tick(tracker, 0.7f);
            Tick(tracker, 0.7f);
            Assert.Equal(EyeRetreatOutcome.Blocked, Tick(tracker, 0.7f));
            tracker.Begin(0f, 0f);
            // Fifteen ticks moving 1 each continue. The sixteenth is both at 8 s and at x 16, past
            // 14, and returns Leave.
            for (int i = 0; i < 15; i++) Assert.Equal(EyeRetreatOutcome.Continue, Tick(tracker, i));
            Assert.Equal(EyeRetreatOutcome.Leave, Tick(tracker, 16f));
        }

        [Fact]
        public void CornerClearanceSlidesAlongAndPushesOffTheNearWall()
        {
            var settings = EyeCornerSettings.Eye;
            var memory = new EyeCornerMemory();
            // An observation with zero in its last two arguments is not recorded. The next one,
            // with 1, is what the following steps use.
            Assert.False(memory.Observe(0f, 0f, 0f, 0f, in settings));
            memory.Observe(0f, 0f, 1f, 0f, in settings);
            // Near the remembered wall, the x part of the velocity is cleared and z stays 2, while
            // MoveX pushes away by more than 0.05.
            EyeCornerCorrection along = EyeCornerClearance.Step(in memory, in settings, 0.5f, 0f, -0.5f, 2f, 0f, 2f, 10f, 0.1f);
            Assert.True(along.Active && along.OverrideVelocity);
            Assert.Equal(0f, along.VelocityX);
            Assert.Equal(2f, along.VelocityZ, 3);
            Assert.True(along.MoveX > 0.05f);
            // Other velocity arguments, 1.5 as the ninth argument, or an x position of 2 each
            // leave the correction inactive.
            Assert.False(EyeCornerClearance.Step(in memory, in settings, 0.5f, 0f, -2f, 0.1f, -2f, 0.1f, 10f, 0.1f).Active);
            Assert.False(EyeCornerClearance.Step(in memory, in settings, 0.5f, 0f, 0f, 2f, 0f, 2f, 1.5f, 0.1f).Active);
            Assert.False(EyeCornerClearance.Step(in memory, in settings, 2f, 0f, 0f, 2f, 0f, 2f, 10f, 0.1f).Active);

            // A second observation fills the Far slot, and WantedShift gives 0.45 for these
            // inputs.
            memory.Observe(1f, 0f, -1f, 0f, in settings);
            Assert.True(memory.Far.Valid);
            Assert.Equal(0.45f, EyeCornerClearance.WantedShift(0.5f, 1.4f, 10f, in settings), 3);
        }

        [Fact]
        public void SoundsSplatsGaitGroundAndFlinchKeepTheirLimits()
        {
            // Mad is spaced 0.5 s apart, so it is refused at 0.4. Death is counted separately and
            // allowed, and Move plays again 0.3 s later.
            var gate = new EyeCueGate(0.5f, 0.3f);
            Assert.True(gate.TryAcquire(EyeSoundFamily.Mad, 0f));
            Assert.False(gate.TryAcquire(EyeSoundFamily.Mad, 0.4f));
            Assert.True(gate.TryAcquire(EyeSoundFamily.Death, 0.4f));
            Assert.True(gate.TryAcquire(EyeSoundFamily.Move, 0f));
            Assert.True(gate.TryAcquire(EyeSoundFamily.Move, 0.3f));
            // File names use a two-digit index.
            Assert.Equal("eye_lightscare_03.wav", EyeSoundFamilies.FileName(EyeSoundFamily.LightScare, 3));
            // With three cues and a last pick of 1, a draw of 0 gives 0 and a draw of 1 gives 2,
            // skipping the previous cue. With no cues the pick is -1.
            Assert.Equal(new[] { 0, 2, 2, -1 }, new[] { EyeCuePick.Pick(3, 1, 0f), EyeCuePick.Pick(3, 1, 1f), EyeCuePick.Pick(3, -1, 0.99f), EyeCuePick.Pick(0, -1, 0f) });

            // A pool of two reuses the oldest slot, so the third acquire, at 2 s, takes slot 0
            // again.
            var pool = new EyeSplatPool(2, 6f);
            Assert.Equal(new[] { 0, 1, 0 }, new[] { pool.Acquire(0f), pool.Acquire(1f), pool.Acquire(2f) });
            // Slot 0, taken at 2, is halfway through its 6 s life at 5, giving alpha 0.5. Slot 1,
            // taken at 1, is fully faded at 7.
            Assert.Equal(0.5f, pool.Alpha(0, 5f), 3);
            Assert.Equal(0f, pool.Alpha(1, 7f));
            // A pool needs at least one slot.
            Assert.Throws<ArgumentOutOfRangeException>(() => new EyeSplatPool(0, 6f));

            var gait = default(EyeGaitState);
            // One step with 2.9 in the first speed argument blends to pure strafe with reference
            // 1.35. After steps that move the 2.9 into the second argument, the blend is pure
            // forward with reference 2.9.
            EyeGait.Step(ref gait, 2.9f, 0f, 0.02f);
            EyeGait.Blend(in gait, out float forward, out float strafe, out float reference);
            Assert.Equal((0f, 1f, 1.35f), (MathF.Round(forward, 3), MathF.Round(strafe, 3), reference));
            EyeGait.Step(ref gait, 0f, 0.01f, 0.02f);
            EyeGait.Step(ref gait, 0f, 2.9f, 0.02f);
            EyeGait.Blend(in gait, out forward, out strafe, out reference);
            Assert.Equal((1f, 0f, 2.9f), (MathF.Round(forward, 3), MathF.Round(strafe, 3), reference));

            // These probe inputs give no pitch, a roll of about 9.46 and a lift of 0.3.
            EyeGroundConform.Solve(true, 0.5f, true, 0f, true, 0.2f, true, 0f, true, 1f, 0f, out float pitch, out float roll, out float lift);
            Assert.Equal((0f, 9.46f, 0.3f), (pitch, MathF.Round(roll, 2), lift));
            // Here the combined pitch and roll come out at 12 degrees in magnitude.
            EyeGroundConform.Solve(true, 0.4f, true, 0f, true, 0.4f, true, 0f, false, 0f, 0f, out pitch, out roll, out lift);
            Assert.Equal(12f, MathF.Sqrt(pitch * pitch + roll * roll), 3);

            // The lid is fully shut at 0.1 and open again at 0.52. The pupil scales to about 1.15
            // at 0.15.
            Assert.Equal((1f, 0f, 1.15f), (EyeLightScareFlinch.LidClosure(0.1f), EyeLightScareFlinch.LidClosure(0.52f), MathF.Round(EyeLightScareFlinch.PupilScale(0.15f), 2)));
            // Playback speed is 1 for the first inputs, and 1.8 and 0.5 for the two extremes given
            // here.
            Assert.Equal((1f, 1.8f, 0.5f), (EyeLocomotion.RunPlaybackSpeed(3f, 0f, 1f), EyeLocomotion.RunPlaybackSpeed(9f, 2.9f, 1f), EyeLocomotion.RunPlaybackSpeed(0f, 2.9f, 1f)));
        }
    }
}
