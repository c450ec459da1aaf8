/*
 * Checks the Locust's pure rule classes with chosen numbers, with no game session. They cover the
 * TV placement ladder and spot verdicts, the 90 s search bound, the broadcast charge and
 * switch-off schedule, the hunt brain and catch rules, the ship door timers, emergence refusals
 * and vent pick accounting. Each method takes plain values and returns a verdict or a new state,
 * so every assertion traces one input to one result.
 */
using System.Linq;
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using Xunit;

namespace SydeRio.Tests
{
    public class LocustRulesTests
    {
        /// <summary>
        /// Ladder step used by the judging cases: entrance distance 40, player distance 15, ring
        /// 1.5.
        /// </summary>
        private static readonly TvLadderStep Top = new TvLadderStep(40f, 15f, 1.5f);

        [Fact]
        public void TheLadderRelaxesTowardItsFloorsAndCollapsesRepeats()
        {
            // Worked ladder from 40, 20, 1.5: entrance falls by 8 a step to 24, player distance by
            // 6 to 8, and ring by 0.25 to 1.
            var ladder = TvPlacementRules.Ladder(40f, 20f, 1.5f);
            Assert.Equal(new[] { 40f, 32f, 24f }, ladder.Select(s => s.MinEntranceDistance));
            Assert.Equal(new[] { 20f, 14f, 8f }, ladder.Select(s => s.MinPlayerDistance));
            Assert.Equal(new[] { 1.5f, 1.25f, 1f }, ladder.Select(s => s.Ring));
            // A player distance of 3 stays 3 on every step.
            Assert.Equal(new[] { 3f, 3f, 3f }, TvPlacementRules.Ladder(40f, 3f, 1.5f).Select(s => s.MinPlayerDistance));
            // Inputs already at or below the floors give identical steps, which collapse into one.
            Assert.Single(TvPlacementRules.Ladder(10f, 8f, 0.5f));
            // A NaN entrance distance gives 24 on the first step.
            Assert.Equal(24f, TvPlacementRules.Ladder(float.NaN, 8f, 1f)[0].MinEntranceDistance);
        }

        [Fact]
        public void ASpotIsJudgedByTheFirstFailingCheck()
        {
            // The defaults describe a spot that passes every check; headroom 4 is above the 3.7
            // required.
            TvSpotVerdict Judge(bool objective = false, bool view = true, bool ring = true, float headroom = 4f, bool seen = false, float entrance = 50f, float nearest = 20f)
                => TvPlacementRules.Judge(objective, view, ring, headroom, 3.7f, seen, entrance, nearest, Top);
            Assert.Equal(TvSpotVerdict.Accepted, Judge());
            // Each case fails two checks and expects the earlier one, which fixes the order:
            // objective room, then doorway view, then clutter, then seen, then entrance.
            Assert.Equal(TvSpotVerdict.ObjectiveRoom, Judge(objective: true, view: false));
            Assert.Equal(TvSpotVerdict.DoorwayView, Judge(view: false, ring: false));
            Assert.Equal(TvSpotVerdict.Cluttered, Judge(ring: false, seen: true));
            // NaN headroom, infinite entrance distance and NaN nearest-player distance each fail
            // their check.
            Assert.Equal(TvSpotVerdict.CeilingTooLow, Judge(headroom: float.NaN));
            Assert.Equal(TvSpotVerdict.SeenByPlayer, Judge(seen: true, entrance: 1f));
            Assert.Equal(TvSpotVerdict.TooNearEntrance, Judge(entrance: float.PositiveInfinity));
            Assert.Equal(TvSpotVerdict.PlayerTooClose, Judge(nearest: float.NaN));
            // The next step lowers the player distance from 15 to 11.5 and keeps the ring.
            var next = new TvLadderStep(32f, 11.5f, 1.5f);
            // PlayerTooClose is relaxed by that step; Cluttered and SeenByPlayer are not.
            Assert.True(TvPlacementRules.Relaxes(TvSpotVerdict.PlayerTooClose, Top, next));
            Assert.False(TvPlacementRules.Relaxes(TvSpotVerdict.Cluttered, Top, next));
            Assert.False(TvPlacementRules.Relaxes(TvSpotVerdict.SeenByPlayer, Top, next));
            // SeenByPlayer depends on players; ShouldRetry is false for 0, 0 and true for 2, 1.
            Assert.True(TvPlacementRules.IsPlayerDependent(TvSpotVerdict.SeenByPlayer) && !TvPlacementRules.ShouldRetry(0, 0) && TvPlacementRules.ShouldRetry(2, 1));
            // A tile name containing ObjectiveRoom counts as objective, and null never does.
            Assert.True(TvPlacementRules.IsObjectiveTileName("Level2ObjectiveRoom") && !TvPlacementRules.IsObjectiveTileName(null));
            // Neither 46 with 0 nor 10 with 1 sees the screen.
            Assert.False(TvPlacementRules.SeesScreen(46f, 0) || TvPlacementRules.SeesScreen(10f, 1));
        }

        [Fact]
        public void TheSearchWaitsBetweenSweepsAndEndsAt90Seconds()
        {
            // Search when the sweep flag is set and Wait when it is not; 90 s after the start it
            // gives up whatever the flag.
            Assert.Equal(TvTickStep.Search, TvPlacementRules.TickStep(0d, 3d, true, 10d));
            Assert.Equal(TvTickStep.Wait, TvPlacementRules.TickStep(0d, 3d, false, 10d));
            Assert.Equal(TvTickStep.GiveUp, TvPlacementRules.TickStep(0d, 90d, true, 0d));
            // An accepted spot at 89 s places the TV, and a rejected one stays pending; at 90 s
            // even an accepted spot counts as given up.
            Assert.Equal(TvPlacementStatus.Placed, TvPlacementRules.Outcome(TvSpotVerdict.Accepted, 0d, 89d));
            Assert.Equal(TvPlacementStatus.Pending, TvPlacementRules.Outcome(TvSpotVerdict.Cluttered, 0d, 89d));
            Assert.Equal(TvPlacementStatus.GaveUp, TvPlacementRules.Outcome(TvSpotVerdict.Accepted, 0d, 90d));
        }

        [Fact]
        public void TheBroadcastChargesSwitchesOffOnScheduleAndShowsItsScreen()
        {
            // The schedule drops the non-number and the negative entry, leaving 5 and 2.
            var cfg = BroadcastSettings.Create(10f, 3f, "5, x, -1, 2");
            Assert.Equal(new[] { 5f, 2f }, cfg.SwitchOffSeconds);
            // Twenty entries are cut down to 16.
            Assert.Equal(16, BroadcastSettings.ParseSchedule(string.Join(",", Enumerable.Repeat("1", 20))).Count);
            // A NaN emergence time falls back to 120 s.
            Assert.Equal(120f, BroadcastSettings.Create(float.NaN, 0f, "").EmergeSeconds);
            var s = BroadcastRules.Begin(0d, cfg);
            s = BroadcastRules.Advance(s, 1d, 1f, true, cfg);
            // One watched second from the start leaves charge 0.3, equal to 1 s times 3 over 10 s.
            Assert.Equal(0.3f, s.Charge, 3);
            // The first switch-off uses the 5 s entry: at 5.9 the TV is still Off with the charge
            // frozen at 0.3.
            s = BroadcastRules.SwitchOff(s, 1d, cfg);
            Assert.Equal(BroadcastPhase.Off, s.Phase);
            s = BroadcastRules.Advance(s, 5.9d, 1f, false, cfg);
            Assert.Equal((BroadcastPhase.Off, 0.3f), (s.Phase, s.Charge));
            s = BroadcastRules.Advance(s, 6d, 1f, false, cfg);
            // By 6 it is back on; switch-offs at 6 and 7 bring the count to 2 and leave it Off.
            s = BroadcastRules.SwitchOff(BroadcastRules.SwitchOff(s, 6d, cfg), 7d, cfg);
            Assert.Equal((BroadcastPhase.Off, 2), (s.Phase, (int)s.SwitchOffs));
            s = BroadcastRules.Advance(s, 8d, 0f, false, cfg);
            // With both schedule entries used, no further switch-off is allowed.
            Assert.False(BroadcastRules.CanSwitchOff(s));
            // Ten more one-second unwatched steps fill the charge, which stops at 1 and turns
            // Ready.
            for (int i = 0; i < 10; i++) s = BroadcastRules.Advance(s, 9d + i, 1f, false, cfg);
            Assert.Equal((BroadcastPhase.Ready, 1f), (s.Phase, s.Charge));
            // After switching on at 10, the screen shows static until 14, 4 s later, and then the
            // picture; Gone is dark.
            Assert.Equal(ScreenState.Static, BroadcastRules.Screen(BroadcastPhase.On, 10d, 13.9d));
            Assert.Equal(ScreenState.Picture, BroadcastRules.Screen(BroadcastPhase.On, 10d, 14d));
            Assert.Equal(ScreenState.Dark, BroadcastRules.Screen(BroadcastPhase.Gone, 10d, 14d));
            // A slot from a negative time still maps to clip 6 of 7, and 32 s gives a 2 s offset
            // into its slot.
            Assert.Equal(6, BroadcastRules.SpeechClip(BroadcastRules.SpeechSlot(-1d), 7));
            Assert.Equal(2d, BroadcastRules.SpeechOffset(32d), 6);
        }

        [Fact]
        public void TheHuntNoticesChasesRetargetsOnlyWhenClearlyCloserAndLosesItsTarget()
        {
            // The brain keeps state between ticks: with players in sight the first tick still
            // returns Roam and the identical second one starts Chase.
            var brain = new HuntBrain();
            var seen = new[] { new HuntSighting(1, 10f), new HuntSighting(0, 9f) };
            Assert.Equal(LocustState.Roam, brain.Tick(LocustState.Roam, false, seen, 1, false, 0.2f, 6f));
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Roam, false, seen, 1, false, 0.2f, 6f));
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Chase, false, seen, 2, true, 0.2f, 6f));
            // While chasing, it keeps slot 1 at 10 even though slot 0 is at 9, but moves to slot 0
            // once it is at 8.
            Assert.Equal(1, brain.TargetSlot);
            seen[1] = new HuntSighting(0, 8f);
            brain.Tick(LocustState.Chase, false, seen, 2, true, 0.2f, 6f);
            Assert.Equal(0, brain.TargetSlot);
            // With no sighting count it keeps chasing for the values 9 and 5, then at 1 falls back
            // to Roam and clears TargetSlot to -1.
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Chase, true, seen, 0, true, 9f, 6f));
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Chase, false, seen, 0, true, 5f, 6f));
            Assert.Equal(LocustState.Roam, brain.Tick(LocustState.Chase, false, seen, 0, true, 1f, 6f));
            Assert.Equal(-1, brain.TargetSlot);
        }

        [Fact]
        public void ACatchNeedsReachAndAFreeVictimAndARecatchWaitsTwoSeconds()
        {
            // A body of size 1; Can changes one condition at a time from a default that can be
            // caught.
            var body = new HuntBody(1f);
            bool Can(LocustState state = LocustState.Chase, bool stunned = false, bool jailed = false, float reach = 2f, float gap = 0f)
                => HuntCatchRules.CanBegin(state, stunned, false, true, jailed, true, reach, gap, in body);
            Assert.True(Can());
            // The wrong state, a stun, a jailed victim, a reach of 3 or a gap of 3 each block the
            // catch.
            Assert.False(Can(state: LocustState.Idle) || Can(stunned: true) || Can(jailed: true) || Can(reach: 3f) || Can(gap: 3f));
            // A guard for two slots: releasing slot 1 at 10 s with id 7 blocks only that slot and
            // id, until 12 s.
            var guard = new HuntRecatchGuard(2);
            guard.Release(1, 10f, 7ul);
            Assert.True(guard.Blocks(1, 11.9f, 7ul));
            // Another id, another slot, or slot 5 beyond the guard's size is not blocked.
            Assert.False(guard.Blocks(1, 11f, 8ul) || guard.Blocks(0, 11f, 7ul) || guard.Blocks(5, 11f, 7ul));
            guard.Release(1, 10f, 7ul);
            // At 12 s, 2 s after the release, the block has ended.
            Assert.False(guard.Blocks(1, 12f, 7ul));
        }

        [Fact]
        public void TheShipDoorFiresOnlyOnceNobodyIsInsideOrNearLongEnoughWhileLanded()
        {
            // A NaN nobody-inside time becomes 0.
            var settings = ShipDoorSettings.Create(true, 90f, float.NaN);
            Assert.Equal(0f, settings.NobodyInsideSeconds);
            settings = ShipDoorSettings.Create(true, 90f, 60f);
            var clock = new ShipDoorClock();
            ShipDoorRule Tick(double now, bool near = false, int inside = 0, bool landed = true, BroadcastPhase phase = BroadcastPhase.On)
                => ShipDoorRules.Tick(ref clock, new ShipDoorInputs { Phase = phase, Landed = landed, Available = true, Near = near, Living = 1, LivingInside = inside, Now = now }, settings);
            // Worked trace with a 60 s nobody-inside bound: nothing at 0 or 59, nothing at 61
            // while not landed, and NobodyInside at 61 once landed.
            Assert.Equal(ShipDoorRule.None, Tick(0d));
            Assert.Equal(ShipDoorRule.None, Tick(59d));
            Assert.Equal(ShipDoorRule.None, Tick(61d, landed: false));
            Assert.Equal(ShipDoorRule.NobodyInside, Tick(61d));
            // At 62 a player near the TV and one inside give nothing; at 152, 90 s later and with
            // nobody near, NobodyNearTv fires.
            Assert.Equal(ShipDoorRule.None, Tick(62d, near: true, inside: 1));
            Assert.Equal(ShipDoorRule.NobodyNearTv, Tick(152d, inside: 1));
            // With the broadcast Ready, the door rule gives nothing.
            Assert.Equal(ShipDoorRule.None, Tick(300d, phase: BroadcastPhase.Ready));
            // Without the ship map screen, the way out is refused with that reason; with all three
            // present it returns null.
            Assert.Equal("no ship map screen", ShipDoorRules.WayOutRefusal(false, true, true));
            Assert.Null(ShipDoorRules.WayOutRefusal(true, true, true));
        }

        [Fact]
        public void TheEmergenceStartsOnceAndHuntsOnlyOnTheNavMesh()
        {
            // Begin is refused once hunting or while a stage is running, with a reason that names
            // it.
            Assert.Null(EmergenceRules.BeginRefusal(EmergenceStage.None, true, false, false));
            Assert.Equal("already hunting", EmergenceRules.BeginRefusal(EmergenceStage.None, true, false, true));
            Assert.Equal("already Climbing", EmergenceRules.BeginRefusal(EmergenceStage.Climbing, true, false, false));
            // No NavMesh distance gives NoNavMesh and a 0.3 gap snaps; neither NoNavMesh with the
            // flag nor Snapped without it hunts at the end.
            Assert.Equal(StandResult.NoNavMesh, EmergenceRules.Stand(true, float.NaN));
            Assert.Equal(StandResult.Snapped, EmergenceRules.Stand(true, 0.3f));
            Assert.False(EmergenceRules.HuntsAtEnd(StandResult.NoNavMesh, true) || EmergenceRules.HuntsAtEnd(StandResult.Snapped, false));
            Assert.False(EmergenceRules.CutShort(EmergenceStage.Out));
        }

        [Fact]
        public void AnInterceptedVentPickKeepsTheAccountingButFreesTheVent()
        {
            // Two vanilla assignments add power 3 each to reach 6, keep diversity 1 and count 2
            // spawned.
            var assigned = PickAccounting.VanillaAssign(new PickLedger(), 3f, 1, false);
            var again = PickAccounting.VanillaAssign(assigned, 3f, 1, false);
            Assert.Equal((6f, 1, 2), (again.Power, again.Diversity, again.NumberSpawned));
            // Intercepting after one assignment keeps power 3 and one spawned, but leaves the vent
            // neither occupied nor synced.
            var intercepted = PickAccounting.Intercept(assigned);
            Assert.Equal((3f, 1, false, false), (intercepted.Power, intercepted.NumberSpawned, intercepted.VentOccupied, intercepted.VentSynced));
            // Interception happens only with the first flag false and the other two true.
            Assert.True(PickAccounting.ShouldIntercept(false, true, true));
            Assert.False(PickAccounting.ShouldIntercept(true, true, true) || PickAccounting.ShouldIntercept(false, true, false));
            Assert.False(PickAccounting.ShouldSuppressVentSync(false, true));
            // With 2 spawned, a cap of 2 refuses another assignment.
            Assert.False(PickAccounting.CanAssign(again, 2));
        }
    }
}
