/*
 * Checks the pure rule code behind the toys without a game running. BoxWorld answers
 * PeekCornerFinder's casts, navmesh samples and occupancy checks from a list of axis-aligned
 * boxes. Room builds a floor plus one wall, and Find runs the corner search with fixed settings,
 * looking along +Z from Eye. The remaining tests call the catch, kind roll, notice, target choice
 * and revive functions directly and pin down their precedence and boundary values.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace LorriLia.Tests
{
    /// <summary>Axis-aligned boxes answering the corner search's casts, as a level's walls would.</summary>
    internal struct BoxWorld : IPeekWorld
    {
        /// <summary>
        /// Boxes must be set before Add is used, because the default struct leaves the list null.
        /// Copies of a BoxWorld share the same list object.
        /// </summary>
        public List<(PeekVec3 Min, PeekVec3 Max)> Boxes;
        /// <summary>
        /// When set, the corner search treats anything within the occupancy radius of this point as
        /// taken.
        /// </summary>
        public PeekVec3? Taken;

        public void Add(float x0, float y0, float z0, float x1, float y1, float z1) =>
            Boxes.Add((new PeekVec3(x0, y0, z0), new PeekVec3(x1, y1, z1)));

        private static float Axis(PeekVec3 v, int a) => a == 0 ? v.X : a == 1 ? v.Y : v.Z;

        /// <summary>
        /// Uses the slab method with the ray parametrised from 0 at from to 1 at to. best starts at
        /// 2 to mean no hit. For example, a cast from (0,1.6,0) to (0,1.6,10) meets the wall at z
        /// 5.8 to 6.2 with near 0.58 and far 0.62, so it hits (0,1.6,5.8) with normal (0,0,-1).
        /// </summary>
        public bool Raycast(PeekVec3 from, PeekVec3 to, out PeekRayHit hit)
        {
            hit = default;
            float best = 2f;
            PeekVec3 d = to - from;
            foreach (var (min, max) in Boxes)
            {
                float enter = 0f, exit = 1f, sign = 0f;
                int face = -1;
                for (int a = 0; a < 3 && enter <= exit; a++)
                {
                    float o = Axis(from, a), v = Axis(d, a), lo = Axis(min, a), hi = Axis(max, a);
                    // A ray parallel to this axis whose origin lies outside the slab can never
                    // enter the box. Setting exit below zero forces a miss.
                    if (Math.Abs(v) < 1e-7f) { if (o < lo || o > hi) exit = -1f; continue; }
                    float near = ((v > 0f ? lo : hi) - o) / v, far = ((v > 0f ? hi : lo) - o) / v;
                    // The axis whose slab is entered last decides the hit face. The face normal
                    // points against the ray's travel along that axis.
                    if (near > enter) { enter = near; face = a; sign = v > 0f ? -1f : 1f; }
                    exit = Math.Min(exit, far);
                }
                // A cast that starts inside a box does not hit it.
                if (enter > exit || face < 0 || enter >= best) continue;
                best = enter;
                hit = new PeekRayHit { Point = from + d * enter, Normal = new PeekVec3(face == 0 ? sign : 0f, face == 1 ? sign : 0f, face == 2 ? sign : 0f) };
            }
            // Only hits within the segment count.
            return best <= 1f;
        }

        /// <summary>
        /// Every point counts as on the navmesh, unchanged.
        /// </summary>
        public bool SampleNavMesh(PeekVec3 point, float maxDistance, out PeekVec3 onMesh) { onMesh = point; return true; }

        /// <summary>
        /// Only the flattened distance is compared, so height differences are ignored.
        /// </summary>
        public bool Occupied(PeekVec3 point, float radius) =>
            Taken is PeekVec3 t && (t - point).Flat.Length <= radius;
    }

    public class ToyRuleTests
    {
        private static readonly PeekVec3 Eye = new PeekVec3(0f, 1.6f, 0f);

        /// <summary>A floor, and a wall 6 m ahead of the view whose right end is 2 m to the side.</summary>
        private static BoxWorld Room(float edge = 2f, float wallHeight = 3.5f, bool floor = true)
        {
            // The floor's top is at y = 0. The wall spans z 5.8 to 6.2 and x from -30 up to edge.
            var world = new BoxWorld { Boxes = new List<(PeekVec3, PeekVec3)>() };
            if (floor) world.Add(-40f, -1f, -40f, 40f, 0f, 40f);
            world.Add(-30f, 0f, 5.8f, edge, wallHeight, 6.2f);
            return world;
        }

        private static PeekRefusal Find(BoxWorld world, out PeekCorner corner, float yawOffset = 0f)
        {
            var settings = new PeekCornerSettings { ForwardRange = 95f, SideOffset = 19f, BodyWidth = 0.69f, BodyHeight = 2.5f, StepForward = 1.04f, StepSide = 1.04f, ViewYawOffsetDegrees = yawOffset };
            // The world is passed by reference, so the search sees the Taken field set on the
            // caller's copy.
            return PeekCornerFinder.TryFind(ref world, Eye, new PeekVec3(0f, 0f, 1f), in settings, out corner);
        }

        [Fact]
        public void CornerSearchStandsTheToyBehindTheWallEndOutOfSight()
        {
            // In the default room the exit lies just past the wall's right end (x 2.2 to 3),
            // behind it and 0.05 above the floor. The hidden spot is farther back and faces -Z,
            // toward the viewer. Turning the view 180 degrees makes it face +Z.
            Assert.Equal(PeekRefusal.None, Find(Room(), out PeekCorner corner));
            Assert.InRange(corner.Exit.X, 2.2f, 3f);
            Assert.True(corner.Exit.Z > 6.2f && corner.Hidden.Z > corner.Exit.Z);
            Assert.Equal(0.05f, corner.Exit.Y, 3);
            Assert.Equal(-1f, corner.HiddenFacing.Z, 3);
            Assert.Equal((true, 1), (corner.OnRight, corner.StepSign));
            Assert.Equal(PeekRefusal.None, Find(Room(), out corner, yawOffset: 180f));
            Assert.Equal(1f, corner.HiddenFacing.Z, 3);
        }

        [Fact]
        public void CornerSearchNamesTheStepThatFailed()
        {
            // Each broken room fails at one named step: no wall, no floor, a wall too low to hide
            // behind (2 against a body 2.5 tall), or an end only 0.5 to the side. A post at x 3 to
            // 3.2 makes the gap too narrow, and a taken exit gives Occupied with a default corner.
            var empty = new BoxWorld { Boxes = new List<(PeekVec3, PeekVec3)>() };
            Assert.Equal(PeekRefusal.NoWallAhead, Find(empty, out _));
            Assert.Equal(PeekRefusal.NoFloor, Find(Room(floor: false), out _));
            Assert.Equal(PeekRefusal.NoCornerWall, Find(Room(wallHeight: 2f), out _));
            Assert.Equal(PeekRefusal.SideInView, Find(Room(edge: 0.5f), out _));
            BoxWorld narrow = Room();
            narrow.Add(3f, 0f, 6.2f, 3.2f, 3.5f, 12f);
            Assert.Equal(PeekRefusal.TooNarrow, Find(narrow, out _));
            BoxWorld taken = Room();
            Find(taken, out PeekCorner corner);
            taken.Taken = corner.Exit;
            Assert.Equal(PeekRefusal.Occupied, Find(taken, out corner));
            Assert.Equal(default(PeekCorner), corner);
        }

        [Fact]
        public void CatchRefusesThenExecutesByRuleThresholdOrLethalityUnlessBusy()
        {
            ToyCatchReason reason;
            // NotTargetable comes before everything else, and HitGap refuses even under
            // AlwaysExecute. AlwaysExecute executes with zero damage, while HitsThenExecute
            // refuses on zero damage.
            Assert.Equal(ToyCatchOutcome.Refuse, ToyCatchLogic.Decide(ToyCatchRule.AlwaysExecute, 100, 10, 25, false, false, false, out reason));
            Assert.Equal(ToyCatchReason.NotTargetable, reason);
            Assert.Equal(ToyCatchOutcome.Refuse, ToyCatchLogic.Decide(ToyCatchRule.AlwaysExecute, 100, 10, 25, true, true, false, out reason));
            Assert.Equal(ToyCatchReason.HitGap, reason);
            Assert.Equal(ToyCatchOutcome.Execute, ToyCatchLogic.Decide(ToyCatchRule.AlwaysExecute, 100, 0, 25, true, false, false, out reason));
            Assert.Equal(ToyCatchReason.ExecuteRule, reason);
            // The threshold case: a first value of 25 against a threshold of 25 executes, and 26
            // only hits. Damage equal to the first value executes as lethal unless the busy flag
            // turns it into a hit.
            Assert.Equal(ToyCatchOutcome.Execute, ToyCatchLogic.Decide(ToyCatchRule.HitsThenExecute, 25, 10, 25, true, false, false, out reason));
            Assert.Equal(ToyCatchReason.ExecuteThreshold, reason);
            Assert.Equal(ToyCatchOutcome.Hit, ToyCatchLogic.Decide(ToyCatchRule.HitsThenExecute, 26, 10, 25, true, false, false, out reason));
            Assert.Equal(ToyCatchOutcome.Execute, ToyCatchLogic.Decide(ToyCatchRule.HitsThenExecute, 40, 40, 25, true, false, false, out reason));
            Assert.Equal(ToyCatchReason.ExecuteLethal, reason);
            Assert.Equal(ToyCatchOutcome.Hit, ToyCatchLogic.Decide(ToyCatchRule.HitsThenExecute, 40, 40, 25, true, false, true, out reason));
            Assert.Equal(ToyCatchReason.HitBusy, reason);
            Assert.Equal(ToyCatchOutcome.Refuse, ToyCatchLogic.Decide(ToyCatchRule.HitsThenExecute, 90, 0, 25, true, false, false, out reason));
            Assert.Equal(ToyCatchReason.NoDamage, reason);
        }

        [Fact]
        public void KindRollPrefersKindsNotAliveAndSharesEvenlyWithoutWeights()
        {
            var weights = new float[12];
            var alive = new bool[12];
            weights[(int)ToyKind.Bear] = 1f;
            weights[(int)ToyKind.Pulp] = 3f;
            // With weights 1 and 3, a roll of 0.2 lands in Bear's share and 0.3 past it in Pulp's.
            Assert.Equal(ToyKind.Bear, ToyKindRoll.Roll(weights, alive, null, 0.2));
            Assert.Equal(ToyKind.Pulp, ToyKindRoll.Roll(weights, alive, null, 0.3));
            // Kinds already alive are skipped while others have weight. When every weighted kind
            // is alive, the roll falls back to all weights, and a forced kind overrides the roll.
            alive[(int)ToyKind.Pulp] = true;
            Assert.Equal(ToyKind.Bear, ToyKindRoll.Roll(weights, alive, null, 0.9));
            alive[(int)ToyKind.Bear] = true;
            Assert.Equal(ToyKind.Pulp, ToyKindRoll.Roll(weights, alive, null, 0.9));
            Assert.Equal(ToyKind.Mike, ToyKindRoll.Roll(weights, alive, ToyKind.Mike, 0.9));
            // With all weights zero, the twelve kinds share evenly, so 8.5/12 falls in the ninth
            // share. Arrays of the wrong length throw.
            Assert.Equal(ToyKind.Lionmion, ToyKindRoll.Roll(new float[12], new bool[12], null, 8.5 / 12));
            Assert.Throws<ArgumentException>(() => ToyKindRoll.Roll(new float[3], alive, null, 0.5));
        }

        [Fact]
        public void NoticeFollowsItsPrecedenceAndTheSpeedBands()
        {
            var limits = new ToyNoticeLimits(40f, 3f, 1f, 5f, 3f, 10f, 6f, 20f);
            ToyNotice Notice(bool forced = false, bool alerted = false, float distance = 8f, bool sight = true, bool stunned = false, bool lit = false, bool marked = false, float speed = 0f)
                => ToySensesLogic.Notice(false, forced, alerted, distance, sight, stunned, false, lit, marked, speed, in limits);
            // Precedence runs Forced, Close, Stunned, Alerted. Lit and Marked need sight, and
            // speed is judged last against a distance-dependent band.
            Assert.Equal(ToyNotice.Forced, Notice(forced: true, lit: true));
            Assert.Equal(ToyNotice.Close, Notice(distance: 2f, stunned: true));
            Assert.Equal(ToyNotice.Stunned, Notice(stunned: true, alerted: true));
            Assert.Equal(ToyNotice.Alerted, Notice(alerted: true, sight: false));
            Assert.Equal(ToyNotice.None, Notice(lit: true, sight: false));
            Assert.Equal(ToyNotice.Lit, Notice(lit: true, marked: true));
            Assert.Equal(ToyNotice.Marked, Notice(marked: true));
            // At distance 8 a speed of 0.5 is ignored and 2 is noticed. At 25, 5 is ignored and 7
            // is noticed.
            Assert.Equal(ToyNotice.None, Notice(speed: 0.5f));
            Assert.Equal(ToyNotice.SpeedBand, Notice(speed: 2f));
            Assert.Equal(ToyNotice.None, Notice(speed: 5f, distance: 25f));
            Assert.Equal(ToyNotice.SpeedBand, Notice(speed: 7f, distance: 25f));
            // The veto flag wins over every other input.
            Assert.Equal(ToyNotice.Vetoed, ToySensesLogic.Notice(true, true, true, 1f, true, true, true, true, true, 9f, in limits));
            bool[] noticed = { true, true, false };
            // The lowest value wins, but the current target is kept unless another beats it by
            // more than 3. 8 against 10 keeps target 0, while 6 against 10 switches to 1. With
            // current target 2 not noticed, the best noticed target, 1, is taken.
            Assert.Equal(0, ToySensesLogic.ChooseTarget(3, noticed, new[] { 10f, 8f, 1f }, 0, 3f));
            Assert.Equal(1, ToySensesLogic.ChooseTarget(3, noticed, new[] { 10f, 6f, 1f }, 0, 3f));
            Assert.Equal(1, ToySensesLogic.ChooseTarget(3, noticed, new[] { 10f, 8f, 1f }, 2, 3f));
        }

        [Fact]
        public void ReviveRollIsFixedAtDeathAndDueAfterTheDelay()
        {
            // A chance of 25 revives below a roll of 0.25 and not at it. 0 never revives, and 100
            // revives even on a roll of 1.
            Assert.False(ToyReviveLogic.Revives(0, 0d));
            Assert.True(ToyReviveLogic.Revives(100, 1d));
            Assert.True(ToyReviveLogic.Revives(25, 0.249));
            Assert.False(ToyReviveLogic.Revives(25, 0.25));
            var clock = new ToyReviveClock();
            // A death at time 10 with a 15 s delay is due from 25 onward. Cancel stops it from
            // ever coming due, and after Clear a roll of 0.9 against 25 gives no revive.
            clock.Die(10d, 25, 15f, () => 0.1);
            Assert.True(clock.Dead && clock.WillRevive);
            Assert.False(clock.IsDue(24.9d));
            Assert.True(clock.IsDue(25d));
            clock.Cancel();
            Assert.False(clock.IsDue(30d));
            clock.Clear();
            clock.Die(0d, 25, 15f, () => 0.9);
            Assert.False(clock.WillRevive);
        }
    }
}
