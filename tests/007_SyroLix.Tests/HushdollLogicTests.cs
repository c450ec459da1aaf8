/*
 * Exercises the doll's pure decision helpers with no running game. It covers the encounter state
 * machine, contact and execution kinds, speed ramps, watch and darkness debouncing, head-snap
 * settling, watched-point probing, the execution anchor search, siren song packing, walk tics and
 * footstep picks. Each helper takes plain values or a small probe interface, so the tests stub
 * probes with a struct or class that answers from fixed arrays, flags or a delegate. The expected
 * values pin the thresholds these helpers must keep, such as Search ending at 12 s and not at 11.9
 * s.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SyroLix.Tests
{
    public class HushdollLogicTests
    {
        /// <summary>
        /// Defaults describe a known, unwatched, undetected, unstunned target in light, five
        /// seconds into the current state; each case sets only the flags it tests.
        /// </summary>
        private static EncounterState Next(EncounterState from, bool known = true, bool watched = false, bool dark = false, bool detected = false, float seconds = 5f, bool stunned = false)
            => HushdollStareDown.Next(from, new StareDownInputs { TargetKnown = known, Watched = watched, Dark = dark, Detected = detected, SecondsInState = seconds, Stunned = stunned });

        [Fact]
        public void EncounterStateMachine()
        {
            // From Search, a stun takes priority over a detection in the same input. Leaving
            // Stunned with no known target goes to Roam.
            Assert.Equal(EncounterState.Stunned, Next(EncounterState.Search, detected: true, stunned: true));
            Assert.Equal(EncounterState.Roam, Next(EncounterState.Stunned, known: false));
            Assert.Equal(EncounterState.Notice, Next(EncounterState.Roam, known: false, detected: true));
            // Notice holds at 0.9 s, and a NaN elapsed time does not advance it either.
            Assert.Equal(EncounterState.Notice, Next(EncounterState.Notice, seconds: 0.9f));
            Assert.Equal(EncounterState.Notice, Next(EncounterState.Notice, seconds: float.NaN));
            // Being watched moves Notice to Stalk; watched plus darkness moves Stalk on to Rush.
            Assert.Equal(EncounterState.Stalk, Next(EncounterState.Notice, watched: true));
            Assert.Equal(EncounterState.Rush, Next(EncounterState.Stalk, watched: true, dark: true));
            // Losing the target sends both Notice and Rush to Search. A new detection during
            // Search goes back to Notice even 20 s in, and an undisturbed Search becomes Roam at
            // 12 s but not at 11.9 s.
            Assert.Equal(EncounterState.Search, Next(EncounterState.Notice, known: false));
            Assert.Equal(EncounterState.Search, Next(EncounterState.Rush, known: false));
            Assert.Equal(EncounterState.Notice, Next(EncounterState.Search, known: false, detected: true, seconds: 20f));
            Assert.Equal(EncounterState.Search, Next(EncounterState.Search, known: false, seconds: 11.9f));
            Assert.Equal(EncounterState.Roam, Next(EncounterState.Search, known: false, seconds: 12f));
        }

        [Fact]
        public void ContactClassAndItsExecution()
        {
            // Stalk classifies as Hush. In Rush the same 170 and 90 give Claw at 1 and 61, and
            // Catch at 0.9 and 90; a second argument of 90 instead of 170 gives Hush.
            Assert.Equal(ContactKind.Hush, HushdollStareDown.ClassifyContact(EncounterState.Stalk, 170f, 90f, 3f, 90f));
            Assert.Equal(ContactKind.Claw, HushdollStareDown.ClassifyContact(EncounterState.Rush, 170f, 90f, 1f, 61f));
            Assert.Equal(ContactKind.Catch, HushdollStareDown.ClassifyContact(EncounterState.Rush, 170f, 90f, 0.9f, 90f));
            Assert.Equal(ContactKind.Hush, HushdollStareDown.ClassifyContact(EncounterState.Rush, 90f, 90f, 3f, 60f));
            // A Catch contact maps to a Catch execution, while a Claw starts no execution.
            Assert.Equal(ExecutionKind.Catch, HushdollExecution.ForContact(ContactKind.Catch));
            Assert.Equal(ExecutionKind.None, HushdollExecution.ForContact(ContactKind.Claw));
            // VictimLateralDegrees of (1, -1) against (0, 1) gives 45 degrees.
            Assert.Equal(45f, HushdollStareDown.VictimLateralDegrees(1f, -1f, 0f, 1f), 3);
        }

        [Fact]
        public void SpeedRampsPerStance()
        {
            // If the first three values are read as a walk ramp from 0.6 to 3 over 10 s, Stalk at
            // 5 s gives 0.6 + 2.4 × 5/10 = 1.8.
            var ramps = new HushdollSpeedRamps(0.6f, 3f, 10f, 2.5f, 6.5f, 8f);
            // Notice never moves. Rush without the bool stays at 0.6, and so does Roam even at 50
            // s. Rush with the bool starts at 2.5 at 0.3 s and is 4.5 by 4.4 s.
            Assert.Equal(0f, HushdollStareDown.TravelSpeed(EncounterState.Notice, false, 5f, ramps));
            Assert.Equal(1.8f, HushdollStareDown.TravelSpeed(EncounterState.Stalk, false, 5f, ramps), 3);
            Assert.Equal(0.6f, HushdollStareDown.TravelSpeed(EncounterState.Rush, false, 5f, ramps));
            Assert.Equal(2.5f, HushdollStareDown.TravelSpeed(EncounterState.Rush, true, 0.3f, ramps));
            Assert.Equal(4.5f, HushdollStareDown.TravelSpeed(EncounterState.Rush, true, 4.4f, ramps), 3);
            Assert.Equal(0.6f, HushdollStareDown.TravelSpeed(EncounterState.Roam, true, 50f, ramps));
            // RampSpeed(1, 0.6, 3, 0) returns the top value 3. A NaN first argument returns the
            // bottom value 0.6 instead of passing NaN into the agent speed.
            Assert.Equal(3f, HushdollStareDown.RampSpeed(1f, 0.6f, 3f, 0f));
            Assert.Equal(0.6f, HushdollStareDown.RampSpeed(float.NaN, 0.6f, 3f, 10f));
        }

        [Fact]
        public void WatchedHoldsThroughItsGrace()
        {
            // Sample returns whether Watched changed. With the second flag false, a lost stare is
            // held for 0.5 s: at t=1 it is still watched, and at 1.5 it clears. With the flag true
            // the 3.5 s grace applies: a stare lost at 3 still holds at 6 and clears at 6.5.
            var watched = new WatchedDebounce();
            Assert.True(watched.Sample(true, true, 0f, 0.5f, 3.5f));
            Assert.False(watched.Sample(false, false, 1f, 0.5f, 3.5f));
            Assert.True(watched.Watched);
            Assert.True(watched.Sample(false, false, 1.5f, 0.5f, 3.5f));
            Assert.False(watched.Watched);
            watched.Sample(true, true, 2f, 0.5f, 3.5f);
            watched.Sample(false, true, 3f, 0.5f, 3.5f);
            Assert.False(watched.Sample(false, true, 6f, 0.5f, 3.5f));
            Assert.True(watched.Sample(false, true, 6.5f, 0.5f, 3.5f));
        }

        [Fact]
        public void HeadSnapRunsOnWhileSwingingAwayAndEndsOnTheWayIn()
        {
            // Two degrees short of the target: swinging away at 200 deg/s is not settled; closing in is.
            var away = new HushdollPerception.HeadAimState { Yaw = -2f, YawVelocity = -200f };
            // BeginSnap sets Snapping. One 0.001 s step toward a zero target must keep it while
            // the velocity points away and clear it while the velocity closes in, even at the same
            // two-degree distance.
            away.BeginSnap();
            HushdollPerception.StepHeadAim(ref away, 0f, 0f, 0.001f, 90f);
            Assert.True(away.Snapping);
            var toward = new HushdollPerception.HeadAimState { Yaw = -2f, YawVelocity = 200f };
            toward.BeginSnap();
            HushdollPerception.StepHeadAim(ref toward, 0f, 0f, 0.001f, 90f);
            Assert.False(toward.Snapping);
        }

        /// <summary>
        /// Probe stub that reports a point on screen or in clear sight only if the matching array
        /// holds it.
        /// </summary>
        private struct Seen : IWatchedPointProbe
        {
            public WatchedPoint[] OnScreenPoints, ClearPoints;
            public bool OnScreen(WatchedPoint point) => Array.IndexOf(OnScreenPoints, point) >= 0;
            public bool LineOfSightClear(WatchedPoint point) => Array.IndexOf(ClearPoints, point) >= 0;
        }

        [Fact]
        public void WatchedPointNeedsScreenAndSightHeadFirst()
        {
            // The cases show the order Head, Chest, Hips. The first point that is both on screen
            // and in clear sight wins; Head on screen with only Chest clear gives None.
            WatchedPoint First(WatchedPoint[] screen, WatchedPoint[] clear)
            {
                var probe = new Seen { OnScreenPoints = screen, ClearPoints = clear };
                return HushdollPerception.FirstWatchedPoint(ref probe);
            }
            var all = new[] { WatchedPoint.Head, WatchedPoint.Chest, WatchedPoint.Hips };
            Assert.Equal(WatchedPoint.Head, First(all, all));
            Assert.Equal(WatchedPoint.Chest, First(new[] { WatchedPoint.Chest, WatchedPoint.Hips }, all));
            Assert.Equal(WatchedPoint.Hips, First(all, new[] { WatchedPoint.Hips }));
            Assert.Equal(WatchedPoint.None, First(new[] { WatchedPoint.Head }, new[] { WatchedPoint.Chest }));
        }

        /// <summary>
        /// Builds a light 1 m up on the z axis, facing +z, with a 10 m range and a 60 degree spot
        /// angle. A negative z puts it behind the chest at the origin, so a spot there points
        /// toward her.
        /// </summary>
        private static DarknessCandidate Light(float z, bool spot = false, bool flashlight = false, float range = 10f)
            => new DarknessCandidate { Position = new PerceptionPoint(0f, 1f, z), Forward = new PerceptionPoint(0f, 0f, 1f), Spot = spot, Flashlight = flashlight, Range = range, SpotAngle = 60f };

        [Fact]
        public void DarknessNeedsADarkAmbientAndNoReachingLight()
        {
            var chest = new PerceptionPoint(0f, 1f, 0f);
            var head = new PerceptionPoint(0f, 1.8f, 0f);
            // One pair buffer sized to RayBudget is reused for every call. The lambda stands in
            // for the ray test and answers every ray with the single clear flag.
            var pairs = new DarknessPair[HushdollDarkness.RayBudget];
            DarknessVerdict Verdict(DarknessAmbient ambient, List<DarknessCandidate> lights, bool flashlights, bool clear)
                => HushdollDarkness.Evaluate(ambient, chest, head, lights, flashlights, pairs, (i, p, d) => clear).Verdict;
            var lamp = new List<DarknessCandidate> { Light(-3f) };
            // With power on, the verdict is Ambient even with a lamp present. PowerOff with a null
            // light list is Dark.
            Assert.Equal(DarknessVerdict.Ambient, Verdict(DarknessAmbient.PowerOn, lamp, true, true));
            Assert.Equal(DarknessVerdict.Dark, Verdict(DarknessAmbient.PowerOff, null, true, true));
            // At night a lamp with clear rays gives LitBy. Blocked rays, a flashlight when
            // flashlights are excluded, or a spot aimed away from her all leave her Dark.
            Assert.Equal(DarknessVerdict.LitBy, Verdict(DarknessAmbient.Night, lamp, true, true));
            Assert.Equal(DarknessVerdict.Dark, Verdict(DarknessAmbient.ShipOff, lamp, true, false));
            Assert.Equal(DarknessVerdict.Dark, Verdict(DarknessAmbient.PowerOff, new List<DarknessCandidate> { Light(-3f, flashlight: true) }, false, true));
            Assert.Equal(DarknessVerdict.Dark, Verdict(DarknessAmbient.PowerOff, new List<DarknessCandidate> { Light(3f, spot: true) }, true, true));
            Assert.Equal(DarknessVerdict.LitBy, Verdict(DarknessAmbient.PowerOff, new List<DarknessCandidate> { Light(-3f, spot: true) }, true, true));
            // Nine lamps with blocked rays report Overflow instead of Dark.
            var many = new List<DarknessCandidate>();
            for (int i = 0; i < 9; i++) many.Add(Light(-1f - i));
            Assert.Equal(DarknessVerdict.Overflow, Verdict(DarknessAmbient.PowerOff, many, true, false));

            // Step reports true and Dark is set only after two dark samples in a row. After that a
            // single light sample reports true, and the next single dark sample reports false.
            var hysteresis = new DarknessHysteresis();
            Assert.False(hysteresis.Step(true));
            Assert.True(hysteresis.Step(true));
            Assert.True(hysteresis.Dark);
            Assert.True(hysteresis.Step(false));
            Assert.False(hysteresis.Step(true));
        }

        /// <summary>
        /// Anchor probe stub in which every check passes unless a flag or the Projects delegate
        /// says otherwise. TryProjectAnchor echoes the given x and z at height 0.
        /// </summary>
        private sealed class Probe : IExecutionAnchorProbe
        {
            public bool Victim = true, Body = true;
            public Func<float, float, bool> Projects = (x, z) => true;
            public bool VictimClear() => Victim;
            public bool TryProjectAnchor(float x, float z, out float ax, out float ay, out float az) { ax = x; ay = 0f; az = z; return Projects(x, z); }
            public bool BodyClear(float x, float y, float z) => Body;
            public bool LensClear(float x, float y, float z) => true;
            public bool SightClear(float fx, float fy, float fz, float tx, float ty, float tz) => true;
        }

        [Fact]
        public void ExecutionAnchorTriesTheFacedBearingThenThirtyEitherSide()
        {
            bool Select(Probe probe, out ExecutionAnchorChoice choice)
                => HushdollExecution.SelectAnchor(ExecutionKind.Hush, 0f, 3f, 0f, 0f, 0f, 0f, probe, out choice);
            // With every check passing, the faced bearing is used as is. The offset is 0, the
            // distance is the Hush camera distance, and both Ok verdicts are packed into
            // VerdictKey as a high byte and a low byte.
            Assert.True(Select(new Probe(), out var choice));
            Assert.Equal(0f, choice.BearingOffsetDegrees);
            Assert.Equal(HushdollExecution.CameraDistance(ExecutionKind.Hush), choice.Distance, 2);
            Assert.Equal((int)ExecutionAnchorVerdict.Ok << 8 | (int)ExecutionAnchorVerdict.Ok, choice.VerdictKey);

            // The delegate fails only its first call, because the assignment flips first to false.
            // The centre bearing is therefore rejected as NavMesh, and the +30 degree bearing is
            // chosen.
            bool first = true;
            Assert.True(Select(new Probe { Projects = (x, z) => !(first && !(first = false)) }, out choice));
            Assert.Equal(30f, choice.BearingOffsetDegrees);
            Assert.Equal(ExecutionAnchorVerdict.NavMesh, choice.Centre);

            // A blocked victim fails at the gate and leaves the centre Untried. A blocked body
            // fails every bearing, with Body recorded on the minus side.
            Assert.False(Select(new Probe { Victim = false }, out choice));
            Assert.Equal(ExecutionAnchorVerdict.Victim, choice.Gate);
            Assert.Equal(ExecutionAnchorVerdict.Untried, choice.Centre);
            Assert.False(Select(new Probe { Body = false }, out choice));
            Assert.Equal(ExecutionAnchorVerdict.Body, choice.Minus);
        }

        [Fact]
        public void SirenSongRidesTheStateByteAndOnlyRoamAndSearchSing()
        {
            // Pack stores the song in the same byte as the state. The middle value 9 does not
            // survive in full and unpacks as 1.
            byte packed = HushdollSirenSong.Pack(EncounterState.Search, new SirenSongReplica(true, 9, true));
            Assert.Equal(EncounterState.Search, HushdollSirenSong.UnpackState(packed));
            Assert.Equal(new SirenSongReplica(true, 1, true), HushdollSirenSong.UnpackSong(packed));
            // The gate opens in Roam and stays shut in Search when its second flag is set. Resolve
            // stops outright when its first flag is false, fades out in Stalk and plays in Roam.
            Assert.True(HushdollSirenSong.GateOpen(EncounterState.Roam, false));
            Assert.False(HushdollSirenSong.GateOpen(EncounterState.Search, true));
            Assert.Equal(SirenSongAction.Stop, HushdollSirenSong.Resolve(false, EncounterState.Roam, false, true));
            Assert.Equal(SirenSongAction.FadeOut, HushdollSirenSong.Resolve(true, EncounterState.Stalk, false, true));
            Assert.Equal(SirenSongAction.Play, HushdollSirenSong.Resolve(true, EncounterState.Roam, false, true));
        }

        [Fact]
        public void TicsOnlyWalkingUprightAndStepsNeverRepeatBackToBack()
        {
            // Server tics need at least 0.2 horizontal speed (0.19 fails), and a low stance blocks
            // them even at speed 2.
            Assert.True(HushdollWalkTics.ServerEligible(alive: true, networkLive: true, low: false, stunned: false, executing: false, clawing: false, horizontalSpeed: 0.2f));
            Assert.False(HushdollWalkTics.ServerEligible(alive: true, networkLive: true, low: true, stunned: false, executing: false, clawing: false, horizontalSpeed: 2f));
            Assert.False(HushdollWalkTics.ServerEligible(alive: true, networkLive: true, low: false, stunned: false, executing: false, clawing: false, horizontalSpeed: 0.19f));
            // Peers present tics while Turning but not while Dropping.
            Assert.True(HushdollWalkTics.PeerPresents(true, true, false, false, false, LocomotionFamily.Turning));
            Assert.False(HushdollWalkTics.PeerPresents(true, true, false, false, false, LocomotionFamily.Dropping));
            // A dead slot is dropped, a live slot on the same source is applied, and a slot whose
            // source changed is restored and then dropped.
            Assert.Equal(TicGlitchSlotStep.Drop, HushdollTicGlitch.SlotStep(alive: false, playing: true, sameSource: true));
            Assert.Equal(TicGlitchSlotStep.Apply, HushdollTicGlitch.SlotStep(alive: true, playing: true, sameSource: true));
            Assert.Equal(TicGlitchSlotStep.RestoreAndDrop, HushdollTicGlitch.SlotStep(alive: true, playing: true, sameSource: false));

            // Upright feet with a count of 0 return -1. HandR draws from the Hands pool.
            Assert.Equal(-1, HushdollStepPicker.Pick(7, FootfallTree.Upright, FootfallPool.Feet, 0, 0));
            Assert.Equal(FootfallPool.Hands, HushdollFootfalls.PoolFor(FootfallLimb.HandR));
            // For each of 60 ordinals with 6 clips, the pick is repeatable for the same inputs and
            // differs from the previous pick, and all 6 clips get used.
            int last = -1;
            var seen = new HashSet<int>();
            for (int ordinal = 0; ordinal < 60; ordinal++)
            {
                int pick = HushdollStepPicker.Pick(7, FootfallTree.Low, FootfallPool.Feet, ordinal, 6);
                Assert.NotEqual(last, pick);
                Assert.Equal(pick, HushdollStepPicker.Pick(7, FootfallTree.Low, FootfallPool.Feet, ordinal, 6));
                seen.Add(last = pick);
            }
            Assert.Equal(6, seen.Count);
        }
    }
}
