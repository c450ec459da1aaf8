/*
 * Unit tests for the pure rule classes behind the haunting enemy. They cover target choice and
 * kill timeouts, placement checks, the exhaustion meter, door picking, holding and reconciling,
 * the kill timeline and host, and the screen curves. No round is started; each test calls the
 * logic directly with hand-built inputs and absolute times in seconds. FakeHaunt stands in for the
 * live enemy and records each kill request and end, so the exhaustion model and kill host can be
 * checked on their own. AlwaysRoll forces every bounded random roll to its lowest value.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace RalraTec.Tests
{
    /// <summary>
    /// Phase starts as Haunting and the target counts as local and present, so a fresh fake is
    /// ready to receive kill requests.
    /// </summary>
    internal sealed class FakeHaunt : IBoiledOneHaunt
    {
        public BoiledOnePhase Phase { get; set; } = BoiledOnePhase.Haunting;
        public PlayerControllerB Target { get; set; }
        public bool TargetInShip { get; set; }
        public bool IsLocalTarget { get; set; } = true;
        public bool IsPresent { get; set; } = true;
        public bool Accept;
        public List<BoiledOneKillTrigger> Kills = new List<BoiledOneKillTrigger>();
        public int Ends;
        /// <summary>
        /// Every request is recorded in Kills, whether or not it is accepted; Accept alone decides
        /// the reply.
        /// </summary>
        public bool TryBeginKill(BoiledOneKillTrigger trigger) { Kills.Add(trigger); return Accept; }
        public void EndKill() => Ends++;
    }

    /// <summary>Rolls every random event and takes the shortest cooldown.</summary>
    internal sealed class AlwaysRoll : System.Random
    {
        /// <summary>
        /// Every bounded roll returns its lower bound: Next(100) gives 0 and Next(28, 38) gives 28.
        /// </summary>
        public override int Next(int maxValue) => 0;
        public override int Next(int minValue, int maxValue) => minValue;
    }

    public class BoiledOneRulesTests
    {
        /// <summary>
        /// Shared settings: a 100 s countdown, a 50 s rest, and moves every 28 to 38 s. Tests vary
        /// one field with a with-expression.
        /// </summary>
        private static readonly BoiledOneHauntSettings Haunt = new BoiledOneHauntSettings
        {
            KillEnabled = true, CountdownEnabled = true, CountdownSeconds = 100f, RestSeconds = 50f,
            TeleportIntervalMinSeconds = 28f, TeleportIntervalMaxSeconds = 38f
        };

        [Fact]
        public void HauntPicksOnlyEligiblePlayersAndKillsOnlyWhenPresent()
        {
            // Starts at time 0. Later Tick times are absolute seconds, not deltas, which is why
            // they only ever increase.
            var logic = new BoiledOneHauntLogic(0d);
            // Slot 0 is in the ship, slot 1 is dead and slot 2 is haunted by another, so at first
            // no player is eligible.
            var players = new[]
            {
                new BoiledOneHauntPlayer { Alive = true, InShip = true },
                new BoiledOneHauntPlayer { Alive = false },
                new BoiledOneHauntPlayer { Alive = true, HauntedByOther = true },
            };
            var random = new System.Random(1);
            // Even at 2 s, with every player ineligible, the phase stays Dormant.
            logic.Tick(1.9d, players, 3, Haunt, random);
            logic.Tick(2d, players, 3, Haunt, random);
            Assert.Equal(BoiledOnePhase.Dormant, logic.State.Phase);
            // Once slot 0 leaves the ship it is eligible and becomes the target on the next tick.
            players[0].InShip = false;
            logic.Tick(3d, players, 3, Haunt, random);
            Assert.Equal((BoiledOnePhase.Haunting, 0), (logic.State.Phase, logic.State.TargetSlot));

            // The kill is refused until NotePlaced has been called, while WantsPlacement reports
            // that a spot is still needed.
            Assert.False(logic.TryBeginKill(3d, players, 3, Haunt));
            Assert.True(logic.WantsPlacement(3d));
            // Even the shortest interval of 28 s puts the next move at 31 s or later, so nothing
            // is wanted at 30 s.
            logic.NotePlaced(3d, Haunt, random);
            Assert.False(logic.WantsPlacement(30d));
            // Turning KillEnabled off refuses the kill even after placement; the unchanged
            // settings then accept it at 3 s.
            Assert.False(logic.TryBeginKill(3d, players, 3, Haunt with { KillEnabled = false }));
            Assert.True(logic.TryBeginKill(3d, players, 3, Haunt));

            // A kill that never ends is dropped after 8 s; its victim is not picked again for 2 s.
            logic.Tick(10.9d, players, 3, Haunt, random);
            // The kill began at 3 s, so 10.9 s is still inside the 8 s window and 11 s reaches it.
            // 13 s is exactly 2 s after the drop.
            Assert.Equal(BoiledOnePhase.Killing, logic.State.Phase);
            logic.Tick(11d, players, 3, Haunt, random);
            Assert.Equal(BoiledOnePhase.Dormant, logic.State.Phase);
            logic.Tick(13d, players, 3, Haunt, random);
            Assert.Equal((BoiledOnePhase.Haunting, 0), (logic.State.Phase, logic.State.TargetSlot));
        }

        [Fact]
        public void PlacementReportsTheFirstFailedCheck()
        {
            // ok passes every check, and each case below breaks one or more of its fields.
            var ok = new BoiledOnePlacementCandidate { OffsetX = 5f, OffsetZ = -5f, ViewZ = 1f, OnNavMesh = true, LineClear = true, BodyRoom = true };
            // A point 5 m out at exactly 50 degrees from +Z is expected to be InView, so that
            // boundary angle counts as seen.
            float edge = 50f * Mathf.Deg2Rad;
            Assert.Equal(BoiledOnePlacementVerdict.Accepted, BoiledOneHauntPlacement.Check(ok));
            // Off the nav mesh and outside the square at once reports OffNavMesh, so that check
            // comes first.
            Assert.Equal(BoiledOnePlacementVerdict.OffNavMesh, BoiledOneHauntPlacement.Check(ok with { OnNavMesh = false, OffsetX = 20f }));
            // 11.5 m on X falls outside the square, which the run tests bound at 11.43 m.
            Assert.Equal(BoiledOnePlacementVerdict.OutsideSquare, BoiledOneHauntPlacement.Check(ok with { OffsetX = 11.5f }));
            Assert.Equal(BoiledOnePlacementVerdict.InView, BoiledOneHauntPlacement.Check(ok with { OffsetX = 5f * Mathf.Sin(edge), OffsetZ = 5f * Mathf.Cos(edge) }));
            // (1, -1) is about 1.41 m away and too close, and TooClose wins over InShip. Adding 3
            // m of height gives about 3.32 m and passes, so height counts toward distance.
            Assert.Equal(BoiledOnePlacementVerdict.TooClose, BoiledOneHauntPlacement.Check(ok with { OffsetX = 1f, OffsetZ = -1f, InShip = true }));
            Assert.Equal(BoiledOnePlacementVerdict.Accepted, BoiledOneHauntPlacement.Check(ok with { OffsetX = 1f, OffsetY = 3f, OffsetZ = -1f }));
            // InShip is reported before LineBlocked, which is reported before NoBodyRoom.
            Assert.Equal(BoiledOnePlacementVerdict.InShip, BoiledOneHauntPlacement.Check(ok with { InShip = true, LineClear = false }));
            Assert.Equal(BoiledOnePlacementVerdict.LineBlocked, BoiledOneHauntPlacement.Check(ok with { LineClear = false, BodyRoom = false }));
            Assert.Equal(BoiledOnePlacementVerdict.NoBodyRoom, BoiledOneHauntPlacement.Check(ok with { BodyRoom = false }));
            // CandidateOffset(0.75, 0) is expected to give z on the square's edge at -11.43, with
            // x at half of 11.43.
            BoiledOneHauntPlacement.CandidateOffset(0.75d, 0d, out float x, out float z);
            Assert.Equal((5.715f, -11.43f), (x, z));
        }

        /// <summary>
        /// MovingGain is 4. A flashGain of 0 also switches scare flashes off, which is how Meter(0)
        /// leaves the meter to other gains alone.
        /// </summary>
        private static BoiledOneExhaustionSettings Meter(int flashGain = 20) => new BoiledOneExhaustionSettings
        {
            Exhaustion = true, HornAndDim = true, MovingGain = 4, ScareFlash = flashGain > 0, ScareFlashGain = flashGain,
        };

        [Fact]
        public void ExhaustionGrowsFromMovementLessNearATeammateAndNotInTheShip()
        {
            // A fresh model is advanced 200 times by 0.075 s (15 s in all) with the given
            // multiplier. events ORs together every flag raised.
            float After(float multiplier, bool inShip, out BoiledOneExhaustionEvents events)
            {
                var model = new BoiledOneExhaustionModel(new System.Random(1));
                var haunt = new FakeHaunt { Target = new GameObject().AddComponent<PlayerControllerB>(), TargetInShip = inShip };
                events = BoiledOneExhaustionEvents.None;
                // The model has a fixed seed, so repeated runs of After give the same result.
                for (int step = 0; step < 200; step++) events |= model.Advance(0.075f, haunt, true, Meter(0), multiplier);
                return model.Exhaustion;
            }
            // A multiplier of 1 ends at 4, 0.5 halves that to 2, and a target in the ship gains
            // nothing.
            Assert.Equal(4f, After(1f, false, out var fired));
            // With flashes off, HornAndDim is the only event raised over those 15 s.
            Assert.Equal(BoiledOneExhaustionEvents.HornAndDim, fired);
            Assert.Equal(2f, After(0.5f, false, out _));
            Assert.Equal(0f, After(1f, true, out _));

            // A distance of 288 counts and 289 does not. A true first or third argument rules the
            // teammate out even at 0.
            Assert.True(BoiledOneExhaustionRules.CountsAsTeammate(false, true, false, 288f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(false, true, false, 289f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(true, true, false, 0f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(false, true, true, 0f));
            // Combined event flags map to a single fear level: flash plus whisper gives 0.9.
            Assert.Equal(0.9f, BoiledOneExhaustionRules.FearLevel(BoiledOneExhaustionEvents.ScareFlash | BoiledOneExhaustionEvents.Whisper));
        }

        [Fact]
        public void FullExhaustionBeginsTheKillAndKeepsTheMeterUntilItIsAccepted()
        {
            // With AlwaysRoll every step fires a scare flash worth 20 under Meter(), so five steps
            // take the meter from 0 to 100.
            var model = new BoiledOneExhaustionModel(new AlwaysRoll());
            var haunt = new FakeHaunt { Target = new GameObject().AddComponent<PlayerControllerB>() };
            for (int step = 0; step < 5; step++) Assert.True(model.Advance(0.075f, haunt, false, Meter()).HasFlag(BoiledOneExhaustionEvents.ScareFlash));
            // Reaching 100 asks the haunt for one Exhaustion kill. The fake refuses it, and the
            // meter stays full.
            Assert.Equal(new[] { BoiledOneKillTrigger.Exhaustion }, haunt.Kills);
            Assert.Equal(100f, model.Exhaustion);
            // Once the haunt accepts, even a zero-length Advance raises no events and resets the
            // meter to 0.
            haunt.Accept = true;
            Assert.Equal(BoiledOneExhaustionEvents.None, model.Advance(0f, haunt, false, Meter()));
            Assert.Equal(0f, model.Exhaustion);
        }

        [Fact]
        public void DoorPicksHonourRadiusLocksTwinsAndCap()
        {
            // Besides free (networked, unlocked, 5 m), the list holds a door at 20 m, a locked
            // one, and a twinned pair at indexes 3 (15 m) and 4 (10 m). The last door's twin is
            // index 0.
            var free = new BoiledOneDoorCandidate { Networked = true, DistanceMeters = 5f };
            var doors = new List<BoiledOneDoorCandidate>
            {
                free, free with { DistanceMeters = 20f }, free with { Locked = true },
                free with { DistanceMeters = 15f, HasTwin = true, Twin = 4 }, free with { DistanceMeters = 10f, HasTwin = true, Twin = 3 },
                free with { HasTwin = true, Twin = 0 },
            };
            var picked = new List<int>();
            // With a radius of 11.43, a cap of 8 and a chooser that always takes 0, the pick is 0,
            // 3, 5, 4. Door 3 comes in through its twin despite lying 15 m out, while the 20 m
            // door and the locked door never appear.
            BoiledOneDoorRules.Pick(doors, 11.43f, 8, n => 0, picked);
            Assert.Equal(new[] { 0, 3, 5, 4 }, picked);
            // picked is cleared on each call. With a cap of 1 and a chooser that takes the last
            // index, only door 5 is picked.
            BoiledOneDoorRules.Pick(doors, 11.43f, 1, n => n - 1, picked);
            Assert.Equal(new[] { 5 }, picked);
            // From a current time of 10 s, these arguments put the next pick 15 s later.
            Assert.Equal(25d, BoiledOneDoorRules.NextPickTime(10d, 20f, 10f, 0.5f));
        }

        [Fact]
        public void DoorHoldsCountHoldersDeferOpensAndReconcile()
        {
            // Intercept does not block the first request, made while no one holds the door.
            var state = new BoiledOneDoorHoldState();
            Assert.False(state.Intercept(true));
            // Only the first Acquire reports that a hold began; later ones just add to the count.
            Assert.True(state.Acquire(true));
            Assert.False(state.Acquire(false));
            // With a holder present, the request is intercepted.
            Assert.True(state.Intercept(false));
            // Release reports true only when the last of the two holders lets go; an extra Release
            // returns false.
            Assert.False(state.Release());
            Assert.True(state.Release());
            Assert.False(state.Release());
            Assert.False(state.ShownOpenAtRelease);

            string a = "a", b = "b", c = "c", gone = "gone";
            var applied = new List<string> { a, b, gone };
            var log = new List<string>();
            // Wanted is b, c, c. a is no longer wanted, so it is removed. gone fails the validity
            // check and is dropped without a removal callback. c is added once despite appearing
            // twice, and applied ends as b, c.
            BoiledOneDoorRules.Reconcile(applied, new List<string> { b, c, c }, d => d != gone, d => log.Add("+" + d), d => log.Add("-" + d));
            Assert.Equal(new[] { "-a", "+c" }, log);
            Assert.Equal(new[] { b, c }, applied);
        }

        [Fact]
        public void KillTimelineCuesFadeAndVictimSteps()
        {
            // CuesDue reports the cues falling between two times: Down between -1 and 0, Speak
            // with Heartbeat between 0 and 1, and nothing between 1 and 3.
            Assert.Equal(BoiledOneKillCues.Down, BoiledOneKillTimeline.CuesDue(-1f, 0f));
            Assert.Equal(BoiledOneKillCues.Speak | BoiledOneKillCues.Heartbeat, BoiledOneKillTimeline.CuesDue(0f, 1f));
            Assert.Equal(BoiledOneKillCues.None, BoiledOneKillTimeline.CuesDue(1f, 3f));
            // FadeAlpha is full at 0.5 s and half at 1.1 s, and NaN gives 0 rather than spreading.
            Assert.Equal(1f, BoiledOneKillTimeline.FadeAlpha(0.5f));
            Assert.Equal(0.5f, BoiledOneKillTimeline.FadeAlpha(1.1f), 4);
            Assert.Equal(0f, BoiledOneKillTimeline.FadeAlpha(float.NaN));
            // With one flag set, the victim is held at 4 s and killed at 4.4 s; the same set with
            // a true last flag aborts at 1 s.
            Assert.Equal(BoiledOneVictimStep.Hold, BoiledOneKillTimeline.VictimStep(4f, false, true, false, true, false));
            Assert.Equal(BoiledOneVictimStep.Kill, BoiledOneKillTimeline.VictimStep(4.4f, false, true, false, true, false));
            Assert.Equal(BoiledOneVictimStep.Abort, BoiledOneKillTimeline.VictimStep(1f, false, true, false, true, true));
            // With the other flag set, the victim still holds at 4.5 s and finishes at 4.7 s.
            Assert.Equal(BoiledOneVictimStep.Hold, BoiledOneKillTimeline.VictimStep(4.5f, true, false, true, false, true));
            Assert.Equal(BoiledOneVictimStep.Finish, BoiledOneKillTimeline.VictimStep(4.7f, true, false, true, false, true));
            // The held item is stopped at the start unless the third argument is true.
            Assert.True(BoiledOneKillTimeline.StopsHeldItemAtStart(true, true, false));
            Assert.False(BoiledOneKillTimeline.StopsHeldItemAtStart(true, true, true));
        }

        [Fact]
        public void KillHostRetriesARefusedProximityKillAfterHalfASecondAndEndsTheClip()
        {
            // Accept stays false, so every kill request is refused and only counted.
            var haunt = new FakeHaunt();
            var host = new BoiledOneKillHost();
            host.Tick(haunt, 4f, false, false, 0.1f);
            Assert.Empty(haunt.Kills);
            // Distance 1 brings the first request. During the 0.4 s that follows, none comes.
            host.Tick(haunt, 1f, false, false, 0.1f);
            host.Tick(haunt, 1f, false, false, 0.4f);
            Assert.Single(haunt.Kills);
            // By 0.7 s after the refusal a second request has been made.
            host.Tick(haunt, 1f, false, true, 0.2f);
            host.Tick(haunt, 1f, false, false, 0.1f);
            Assert.Equal(2, haunt.Kills.Count);

            // The kill clock starts when the victim is first seen in Killing.
            haunt.Phase = BoiledOnePhase.Killing;
            haunt.Target = new GameObject().AddComponent<PlayerControllerB>();
            // This first tick seen in Killing starts the clock. 4.9 s later the clip has not
            // ended, and 0.1 s more ends it with one EndKill.
            host.Tick(haunt, 1f, false, false, 0.1f);
            host.Tick(haunt, 1f, false, false, 4.9f);
            Assert.Equal(0, haunt.Ends);
            host.Tick(haunt, 1f, false, false, 0.1f);
            Assert.Equal(1, haunt.Ends);
        }

        [Fact]
        public void ColourLossAndScareFramesFollowTheirCurves()
        {
            // Colour loss is full at 5 m and none at 11.43 m. 8.5725 m, the midpoint of 5.715 and
            // 11.43, gives half. NaN gives 0.
            Assert.Equal(1f, BoiledOneScreenCurves.ColourLossStrength(5f));
            Assert.Equal(0.5f, BoiledOneScreenCurves.ColourLossStrength(8.5725f), 3);
            Assert.Equal(0f, BoiledOneScreenCurves.ColourLossStrength(11.43f));
            Assert.Equal(0f, BoiledOneScreenCurves.ColourLossStrength(float.NaN));
            // 0.42 s into a scare shows frame 8, and -1 at 1 s means no frame is shown.
            Assert.Equal(8, BoiledOneScreenCurves.ScareFrameAt(0.42f));
            Assert.Equal(-1, BoiledOneScreenCurves.ScareFrameAt(1f));
        }
    }
}
