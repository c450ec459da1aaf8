/*
 * Unit tests that pin the Snipjack's pure logic (rush timing, state switching, roam node choice,
 * visit memory, turn gating and walk playback) with fixed inputs, so no game session is loaded.
 */
using System.Collections.Generic;
using Xunit;

namespace LorleRo.Tests
{
    public class SnipjackLogicTests
    {
        [Fact]
        public void RushLastsAtLeastOneSecondAndFallingApartIsFinal()
        {
            // A 0.4 s rush from t=10 is stretched to the one-second minimum (11), while an 8 s
            // rush keeps its length (18).
            Assert.Equal(11f, SnipjackLifecycle.RushDeadline(10f, 0.4f));
            Assert.Equal(18f, SnipjackLifecycle.RushDeadline(10f, 8f));
            Assert.False(SnipjackLifecycle.RushExpired(17.9f, 18f));
            // Expiry is inclusive: at exactly the deadline the rush counts as over.
            Assert.True(SnipjackLifecycle.RushExpired(18f, 18f));
            Assert.False(SnipjackLifecycle.CanSwitchState(SnipjackLifecycle.FallingApartState, SnipjackLifecycle.FallingApartState));
            Assert.True(SnipjackLifecycle.CanSwitchState(1, 2));
        }

        [Fact]
        public void RoamChoosesFarUnseenNodesBeforeNearOrRecentOnes()
        {
            var memory = new SnipjackRoamVisitMemory();
            memory.Record(1, 100f);
            memory.Record(2, 50f);
            var probes = new List<(int, float, bool)> { (1, 20f, true), (2, 20f, true), (3, 10f, true), (4, 30f, false), (5, 25f, true), (6, 3f, true) };
            // Node 5 is the farthest unvisited node with a true flag, so it wins first; node 4 is
            // farther but its flag is false.
            Assert.Equal((5, 1), SnipjackRoamPlanner.Choose(probes, memory, 120f));
            probes.RemoveAt(4);
            // With 5 gone, unvisited node 3 still comes before visited nodes 1 and 2, and node 2
            // (visited at 50) ranks after it.
            Assert.Equal((3, 2), SnipjackRoamPlanner.Choose(probes, memory, 120f));
            probes.RemoveAt(2);
            Assert.Equal((2, 3), SnipjackRoamPlanner.Choose(probes, memory, 120f));
            // A lone node only 3 m away yields (-1, 0), meaning no choice.
            Assert.Equal((-1, 0), SnipjackRoamPlanner.Choose(new List<(int, float, bool)> { (6, 3f, true) }, memory, 120f));
        }

        [Fact]
        public void RoamShortlistTakesEachUnseenNodeOnceBeforeTheRecentOnes()
        {
            var memory = new SnipjackRoamVisitMemory();
            memory.Record(3, 100f);
            var nodes = new List<(int, float)> { (1, 20f), (2, 5f), (3, 8f) };
            var shortlist = new List<SnipjackRoamCandidate>();
            SnipjackRoamPlanner.BuildShortlist(nodes, memory, 120f, new System.Random(1), 8, shortlist);
            Assert.Equal(new[] { 1, 2, 3 }, shortlist.ConvertAll(c => c.Node));
        }

        [Fact]
        public void VisitMemoryKeepsTheLastTwelve()
        {
            var memory = new SnipjackRoamVisitMemory();
            // Thirteen records into a twelve-slot memory push out node 0, so its last visit reads
            // as NaN.
            for (int i = 0; i < 13; i++) memory.Record(i, i);
            Assert.True(float.IsNaN(memory.LastVisit(0)));
            Assert.Equal(12f, memory.LastVisit(12));
            Assert.True(memory.IsRecent(12, 100f, 300f));
            Assert.False(memory.IsRecent(0, 100f, 300f));
        }

        [Fact]
        public void TurnGateHasHysteresisAndPlaybackIsClamped()
        {
            // Hysteresis: the gate opens only above 40 and, once open, stays open until the angle
            // drops below 10.
            Assert.True(SnipjackLocomotion.NextTurnGate(false, 50f, 40f, 10f));
            Assert.True(SnipjackLocomotion.NextTurnGate(true, 20f, 40f, 10f));
            Assert.False(SnipjackLocomotion.NextTurnGate(true, 5f, 40f, 10f));
            Assert.False(SnipjackLocomotion.NextTurnGate(false, 20f, 40f, 10f));
            // Playback speed is expected to stay between 0.5 and 1.5, even for extreme speeds.
            Assert.Equal(1.5f, SnipjackLocomotion.WalkPlaybackSpeed(10f, 1f, 1f));
            Assert.Equal(0.5f, SnipjackLocomotion.WalkPlaybackSpeed(0.01f, 1f, 1f));
        }
    }
}
