/*
 * Tests the rules layer of an enemy's audio, catch, handover, sight and search logic against small
 * in-memory data, with no running round. Inline JSON strings for cue graphs and clip events are
 * parsed by Type05CueTables.Read into raw tables. A catalogue built from those tables serves
 * decoding, host draws, the audio player and the catch timelines. The body ledger, sight gauges
 * and search plan get points placed by hand, mostly along the X axis, so each expected pick
 * follows from plain distances.
 */
using System;
using System.Collections.Generic;
using BrataVex;
using Xunit;

namespace BrataVex.Tests
{
    public class Type05RulesTests
    {
        /// <summary>
        /// The Step cue is a random node weighted 0 and 2, so only child 2 can be drawn: a 0.5 s
        /// delay, then wave b. Its gain steps are 1, 0.5 and 0 at 0, 1000 and 2000, and its
        /// max_distance of 3000 reads as 30 m. Pair is a mixer that plays both waves.
        /// </summary>
        private const string Cues = @"{""distance_stops"": [0, 1000, 2000], ""cues"": {
            ""Step"": {""volume"": 0.5, ""max_distance"": 3000, ""root"": 0, ""distance_gains"": [1, 0.5, 0], ""nodes"": {
                ""0"": {""type"": ""Random"", ""children"": [1, 2], ""props"": {""Weights"": [0, 2]}},
                ""1"": {""type"": ""WavePlayer"", ""children"": [], ""wave"": {""file"": ""a"", ""duration"": 1}},
                ""2"": {""type"": ""Delay"", ""children"": [3], ""props"": {""DelayMin"": 0.5, ""DelayMax"": 0.5}},
                ""3"": {""type"": ""WavePlayer"", ""children"": [], ""wave"": {""file"": ""b"", ""duration"": 2}}}},
            ""Pair"": {""volume"": 1, ""max_distance"": 1000, ""root"": 0, ""nodes"": {
                ""0"": {""type"": ""Mixer"", ""children"": [1, 2], ""props"": {""InputVolume"": [0.5]}},
                ""1"": {""type"": ""WavePlayer"", ""children"": [], ""wave"": {""file"": ""a"", ""duration"": 1}},
                ""2"": {""type"": ""WavePlayer"", ""children"": [], ""wave"": {""file"": ""b"", ""duration"": 2}}}}}}";

        /// <summary>
        /// The walk rows are given in the order 0.6 then 0.1 to test sorting, and the music row has
        /// a text time so it must be skipped. The attack rows are filled in by each test.
        /// </summary>
        private static string Events(string rows) => @"{""clips"": {""walk_01"": [
            {""kind"": ""sound"", ""used_by_addon"": true, ""time"": 0.6, ""cue"": ""Step"", ""volume"": 1, ""pitch"": 1, ""side"": ""r""},
            {""kind"": ""sound"", ""used_by_addon"": true, ""time"": 0.1, ""cue"": ""Step"", ""volume"": 1, ""pitch"": 1, ""side"": ""l""},
            {""kind"": ""music"", ""time"": ""x""}],
            ""attack_kill_grab"": [" + rows + "]}}";

        /// <summary>
        /// By default the catch clip has a pickup at 0.5 s and damage at 2 s.
        /// </summary>
        private static Type05RawTables Tables(string rows = @"{""kind"": ""grab_pickup"", ""used_by_addon"": true, ""time"": 0.5}, {""kind"": ""damage"", ""used_by_addon"": true, ""time"": 2}")
            => Type05CueTables.Read(Cues, Events(rows));

        [Fact]
        public void CueTablesReadTheGraphsAndRefuseBadData()
        {
            var catalogue = new Type05CueCatalogue(Tables());
            Assert.True(catalogue.TryFindCue("Step", out int step));
            Assert.True(catalogue.TryFindCue("Pair", out int pair));
            // A random node plays one child, a mixer all of them; distances read in metres.
            Assert.Equal(1, catalogue.MaxLeaves(step));
            Assert.Equal(2, catalogue.MaxLeaves(pair));
            Assert.Equal(30f, catalogue.MaxDistance(step));
            // 5 m is 500 units, halfway between the 0 and 1000 steps, so the gain is halfway
            // between 1 and 0.5, which is 0.75.
            Assert.Equal(0.75f, catalogue.Gain(step, 3, 5f), 3);
            // A clip's sound events come in time order; other kinds are skipped.
            Type05ClipSoundEvent[] walk = catalogue.EventsFor(Type05Clip.Walk);
            Assert.Equal(new[] { 0.1f, 0.6f }, Array.ConvertAll(walk, e => e.Time));
            Assert.Equal(Type05FootSide.Left, walk[0].Side);
            // A clip value with no rows returns an empty array, not an exception.
            Assert.Empty(catalogue.EventsFor((Type05Clip)(-1)));

            // Bad data refused here: broken JSON, a zero max distance, and an unknown node type.
            Assert.Throws<Type05CueDataException>(() => Type05CueTables.Read("{", Events("")));
            Assert.Throws<Type05CueDataException>(() => Type05CueTables.Read(Cues.Replace("\"max_distance\": 3000", "\"max_distance\": 0"), Events("")));
            Assert.Throws<Type05CueDataException>(() => Type05CueTables.Read(Cues.Replace("Mixer", "Echo"), Events("")));
            // A child index that points to no node gets through Read and is refused only when the
            // catalogue is built.
            Assert.Throws<Type05CueDataException>(() => new Type05CueCatalogue(Type05CueTables.Read(Cues.Replace("\"children\": [3]", "\"children\": [9]"), Events(""))));
        }

        [Fact]
        public void DecodingFollowsThePicksAndHostDrawsOnlyWeightedOptions()
        {
            var catalogue = new Type05CueCatalogue(Tables());
            catalogue.TryFindCue("Step", out int step);
            var leaves = new List<Type05CueLeafChoice>();
            // Pick 1 selects the random node's second child, so the result is wave b after its 0.5
            // s delay, at the cue's volume of 0.5.
            catalogue.Decode(step, new[] { 1 }, 7, leaves);
            Type05CueLeafChoice leaf = Assert.Single(leaves);
            Assert.Equal("b", catalogue.FileName(leaf.File));
            Assert.Equal(0.5f, leaf.Delay);
            Assert.Equal(0.5f, leaf.Volume);
            leaves.Clear();
            // A pick of -1 selects no child, so nothing is decoded.
            catalogue.Decode(step, new[] { -1 }, 7, leaves);
            Assert.Empty(leaves);

            // The fixed seed makes the draws repeat run after run. In all 20 draws wave a never
            // comes up, because its weight is 0, and the seed returned is never 0.
            var host = new Type05CueHost(catalogue, new Random(3));
            for (int i = 0; i < 20; i++)
            {
                Assert.True(host.TryResolve(step, 0d, leaves, out ushort seed));
                Assert.NotEqual(0, seed);
                Assert.Equal("b", catalogue.FileName(Assert.Single(leaves).File));
            }
            // Event ids start at 1 and go up by one on each call.
            Assert.Equal(1UL, host.NextEventId());
            Assert.Equal(2UL, host.NextEventId());
        }

        [Fact]
        public void TheClipCursorReportsEachEventOncePerLoop()
        {
            var events = new[] { new Type05ClipSoundEvent(0.1f, 0, 1f, 1f, Type05FootSide.Left), new Type05ClipSoundEvent(0.6f, 0, 1f, 1f, Type05FootSide.Right) };
            var key = new Type05ClipKey(Type05Clip.Walk, Type05Phase.Walking, 10d);
            var cursor = new Type05ClipAudioCursor();
            var crossed = new List<Type05ClipCrossing>();
            // The loop is 1 s long and starts at 0.3 s, so the 0.1 s event of the first cycle has
            // already gone by. Running to 2.2 crosses 0.6 in cycle 0, 1.1 and 1.6 in cycle 1, and
            // 2.1 in cycle 2.
            cursor.Begin(key, events, 1f, true, 0.3);
            cursor.Advance(2.2, crossed);
            Assert.Equal(new[] { 0.6, 1.1, 1.6, 2.1 }, crossed.ConvertAll(c => Math.Round(c.Progress, 3)));
            Assert.Equal(new[] { 0, 1, 1, 2 }, crossed.ConvertAll(c => c.Cycle));
            // A clip that plays once reports each event once however far it runs.
            crossed.Clear();
            cursor.Begin(key, events, 1f, false, 0d);
            cursor.Advance(5d, crossed);
            Assert.Equal(2, crossed.Count);
            // Idle loops and Attacking plays once, which decides which way the cursor counts
            // events.
            Assert.True(Type05ClipAudio.Loops(Type05Phase.Idle) && !Type05ClipAudio.Loops(Type05Phase.Attacking));
        }

        [Fact]
        public void TheAudioPlayerRefusesRepeatsStoppedGroupsAndOverflow()
        {
            var catalogue = new Type05CueCatalogue(Tables());
            catalogue.TryFindCue("Pair", out int pair);
            var leaves = new List<Type05CueLeafChoice>();
            // Pair decodes to two leaves, wave a lasting 1 s and wave b lasting 2 s.
            catalogue.Decode(pair, Array.Empty<int>(), 1, leaves);
            var owner = new UnityEngine.GameObject("Owner").transform;
            var player = new Type05AudioPlayer(owner, catalogue, new UnityEngine.AudioClip[2], 3, 10f);
            Assert.True(player.Accept(5, pair, 0d, 1f, 1f, Type05CueGroup.Weld, leaves.ToArray(), 2, out _));
            // Reusing id 5 is refused even though its settings are the same.
            Assert.False(player.Accept(5, pair, 0d, 1f, 1f, Type05CueGroup.Weld, leaves.ToArray(), 2, out string repeat));
            Assert.Equal("event already played", repeat);
            // While event 5 holds its voices, event 6 finds none free.
            Assert.False(player.Accept(6, pair, 0d, 1f, 1f, Type05CueGroup.None, leaves.ToArray(), 2, out string full));
            Assert.Equal("no free voices", full);
            // Stopping Weld at id 8 frees the voices. A later Weld event with the lower id 7 is
            // then refused, because the stop came after it.
            player.StopGroup(8, Type05CueGroup.Weld);
            Assert.True(player.Idle);
            Assert.False(player.Accept(7, pair, 0d, 1f, 1f, Type05CueGroup.Weld, leaves.ToArray(), 2, out string stopped));
            Assert.Equal("group stopped after it", stopped);
            // Leaves start at their delay and end with their wave.
            Assert.True(player.Accept(9, pair, 0d, 1f, 1f, Type05CueGroup.None, leaves.ToArray(), 2, out _));
            // At 1.5 s wave b, which lasts 2 s, is still playing; by 2.5 s both waves have ended.
            player.Tick(1.5, UnityEngine.Vector3.zero);
            Assert.False(player.Idle);
            player.Tick(2.5, UnityEngine.Vector3.zero);
            Assert.True(player.Idle);
        }

        [Fact]
        public void CatchTimelinesCompileFromTheClipRowsOrSayWhy()
        {
            // The inline rows lack what the catch actions need, so Compile returns null.
            Type05CatchTimeline[] lines = Type05CatchTimeline.Compile(Type05CueTables.Read(Cues, Events(@"{""kind"": ""grab_pickup"", ""used_by_addon"": true, ""time"": 0.5}, {""kind"": ""damage"", ""used_by_addon"": true, ""time"": 2}")), out _);
            Assert.Null(lines);
            // The full cue and event files are read from the test's working directory.
            var shipped = Type05CueTables.Read(System.IO.File.ReadAllText("type05_cues.json"), System.IO.File.ReadAllText("type05_events.json"));
            lines = Type05CatchTimeline.Compile(shipped, out string error);
            Assert.Null(error);
            Type05CatchTimeline execute = lines[(int)Type05CatchAction.Execute];
            Assert.True(execute.TimeOf(Type05CatchEffect.Pickup) < execute.TimeOf(Type05CatchEffect.Kill));
            // 0.13 is the damage time for SlapLeft in the full event file.
            Assert.Equal(0.13f, lines[(int)Type05CatchAction.SlapLeft].TimeOf(Type05CatchEffect.Damage));
            // With the pickup row removed, Compile gives an error that says what is missing.
            Assert.Null(Type05CatchTimeline.Compile(Type05CueTables.Read(Cues, Events(@"{""kind"": ""damage"", ""used_by_addon"": true, ""time"": 2}")), out error));
            Assert.Contains("has no", error);

            // The victim's side takes a launch or a kill only after the pickup's control.
            var ledger = new Type05CatchLedger();
            // A kill before control is refused, and repeating the same effect is refused as well.
            Assert.False(ledger.TryApply(1, Type05CatchEffect.Kill, 1, Type05CatchStage.Held));
            Assert.True(ledger.TryApply(1, Type05CatchEffect.Control, 1, Type05CatchStage.Held));
            Assert.True(ledger.TryApply(1, Type05CatchEffect.Kill, 1, Type05CatchStage.Held));
            Assert.False(ledger.TryApply(1, Type05CatchEffect.Kill, 1, Type05CatchStage.Held));
        }

        /// <summary>
        /// Builds four bodies on the X axis at 0, 4, 9 and 2. Body 3 at x=2 is then marked removed,
        /// so although it is near many of the test points it must never be picked.
        /// </summary>
        private static Type05BodyLedger Ledger()
        {
            var ledger = new Type05BodyLedger();
            ledger.Begin(4, 0, 6f, 16f);
            ledger.SetPose(0, new Type05Point(0f, 0f, 0f), 0f);
            ledger.SetPose(1, new Type05Point(4f, 0f, 0f), 0f);
            ledger.SetPose(2, new Type05Point(9f, 0f, 0f), 0f);
            ledger.SetPose(3, new Type05Point(2f, 0f, 0f), 0f);
            ledger.MarkRemoved(3);
            return ledger;
        }

        [Fact]
        public void HandoverPicksTheNearestAbleSleeper()
        {
            Type05BodyLedger ledger = Ledger();
            // From x=1, body 0 is nearer, but the expected answer is body 1 three metres away, so
            // body 0 is not eligible here.
            Assert.Equal(1, Type05HandoverRules.NearestEligible(ledger, new Type05Point(1f, 0f, 0f), 0d));
            Assert.Equal(Type05BodyMode.Sleep, ledger.Record(1).Shown.Mode);
            var indices = new int[8];
            var squared = new float[8];
            // A noise by body 1 is its to hear, unless it cannot; one nearer the robot stays the robot's.
            Assert.Equal(1, Type05HandoverRules.PickHearer(ledger, new Type05Point(4f, 0f, 1f), new Type05Point(0f, 0f, 0f), 20f, 0d, indices, squared, b => true));
            Assert.Equal(2, Type05HandoverRules.PickHearer(ledger, new Type05Point(7f, 0f, 0f), new Type05Point(0f, 0f, 0f), 20f, 0d, indices, squared, b => b == 2));
            Assert.Equal(-1, Type05HandoverRules.PickHearer(ledger, new Type05Point(4f, 0f, 1f), new Type05Point(0f, 0f, 0f), 20f, 0d, indices, squared, b => false));
            Assert.Equal(0, Type05HandoverRules.PickHearer(ledger, new Type05Point(1f, 0f, 0f), new Type05Point(0f, 0f, 0f), 20f, 0d, indices, squared, b => true));
            // The hunted player's noise moves the hunt only to a body clearly nearer, that hears and can walk there.
            Assert.Equal(2, Type05HandoverRules.HuntedNoiseCandidate(ledger, new Type05Point(9f, 0f, 1f), 5f, 81f, 0d, b => true, b => true));
            Assert.Equal(-1, Type05HandoverRules.HuntedNoiseCandidate(ledger, new Type05Point(9f, 0f, 1f), 5f, 81f, 0d, b => true, b => false));
            Assert.Equal(-1, Type05HandoverRules.HuntedNoiseCandidate(ledger, new Type05Point(6f, 0f, 0f), 5f, 6f, 0d, b => true, b => true));
        }

        [Fact]
        public void SightPicksTheHighestRisingGaugeAsGlimpseOrClue()
        {
            var gauges = new Type05SightGauge[3];
            var samples = new Type05SightSample[3];
            gauges[0] = new Type05SightGauge { Value = 0.3f, Rated = true };
            gauges[1] = new Type05SightGauge { Value = 0.5f, Rated = true };
            gauges[2] = new Type05SightGauge { Value = 1f, Rated = false };
            // Gauge 2 is full but not rated, so it is ignored and the higher rated gauge, gauge 1,
            // wins as a glimpse.
            Assert.Equal(1, Type05Sight.Pick(gauges, samples, out bool clue, null));
            Assert.False(clue);
            gauges[2].Rated = true;
            // Once rated, the full gauge 2 wins and is reported as a clue.
            Assert.Equal(2, Type05Sight.Pick(gauges, samples, out clue, null));
            Assert.True(clue);
            // With gauge 1 weighted threefold, 0.5 scaled by 3 beats 1 scaled by 1.
            Assert.Equal(1, Type05Sight.Pick(gauges, samples, out _, new[] { 1f, 3f, 1f }));
            gauges[1].Value = gauges[2].Value = 0.2f;
            // With every gauge at 0.3 or less, nothing is picked.
            Assert.Equal(-1, Type05Sight.Pick(gauges, samples, out _, null));
        }

        // Two areas 5 m apart, open, reachable and in plain sight of each other.
        private sealed class TwoAreas : IType05SearchWorld
        {
            /// <summary>
            /// Points below x=2.5, the midpoint between the two areas, belong to area 0.
            /// </summary>
            public int NearestArea(Type05Point point, float radius, float maxRise) => point.X < 2.5f ? 0 : 1;
            public Type05Point AreaPoint(int area) => new(area * 5f, 0f, 0f);
            public int Neighbours(int area, int[] into) { into[0] = 1 - area; return 1; }
            public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped) { snapped = wanted; return Type05LeadReject.None; }
            public bool PathLength(Type05Point from, Type05Point to, out float metres) { metres = Type05Point.Distance(from, to); return true; }
            /// <summary>
            /// No hiding rays and no covers, so only distance and sight affect the plan.
            /// </summary>
            public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength) => 0;
            public int Covers(Type05Point origin, float radius, Type05Cover[] into) => 0;
            public bool Clear(Type05Point from, Type05Point to) => true;
        }

        [Fact]
        public void SearchKeepsATimedOutLeadOnCooldownAndRecentSamplesPastTheSlots()
        {
            var memory = new Type05SearchMemory();
            var plan = new Type05SearchPlan(new TwoAreas(), memory, new Type05Personality());
            var input = new Type05SearchInput { Now = 0d, WalkSpeed = 2f };
            plan.Plan(input);
            Assert.True(plan.NextLead(0d, out Type05Lead lead));
            // A walk to it timed out: the next plan within 20 s leaves it out.
            plan.ApproachFailed(lead.Point, false, true, 0d);
            input.Now = 1d;
            plan.Plan(input);
            Assert.False(plan.NextLead(1d, out _));
            // Eighteen points seen within 90 s: the seventeen newest still count as looked at.
            for (int k = 0; k < 18; k++) memory.RecordSeen(0, 0, new Type05Point(k * 2f, 0f, 0f), 1d);
            Assert.True(memory.Penalty(0, new Type05Point(2f, 0f, 0f), 1d) > 0f);
        }
    }
}
