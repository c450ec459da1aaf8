/*
 * Exercises the warden's configuration and its pure rule helpers. WardenConfigTests points the
 * static FlyingTVConfig at throwaway files to check migration, then binds it back to the plugin's
 * live ConfigFile. WardenRulesTests drives WardenComplianceGate and WardenHuntMemory tick by tick
 * with fixed deltas and checks the YouTube link helper.
 */
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace TalroLio.Tests
{
    [Collection("warden")]
    public class WardenConfigTests
    {
        private readonly WardenSession _s;
        public WardenConfigTests(WardenSession s) { _s = s; }

        [Fact]
        public void MigratesTheLegacyLayoutAndRetiresVisibleOnlyToTarget()
        {
            // Kept so the finally block can bind FlyingTVConfig back to the running plugin's file,
            // since each Bind points its static entries at a new file.
            ConfigFile live = Chainloader.PluginInfos["zenririx.lethalcompany.flyingtv"].Instance.Config;
            string legacy = Path.Combine(_s.ConfigDir, "legacy.cfg");
            // Legacy layout: SpawnWeight 50 is expected to come back as a multiplier of 2,
            // FollowDistance and the F9 key carry over, an [Encounter Rules] section appears, and
            // HoverHeight is dropped.
            File.WriteAllText(legacy, "[Spawning]\nSpawnWeight = 50\n\n[Movement]\nFollowDistance = 4\nHoverHeight = 1.9\n\n[Debug]\nSpawnForLivingPlayersKey = F9\n");
            string current = Path.Combine(_s.ConfigDir, "current.cfg");
            // Current layout with a numbered section: its value 42 is still read, and
            // VisibleOnlyToTarget is removed and logged as retired.
            File.WriteAllText(current, "[20 - Video]\nPlaybackDurationSeconds = 42\n\n[Encounter Rules]\nVisibleOnlyToTarget = false\n");
            try
            {
                FlyingTVConfig.Bind(new ConfigFile(legacy, false));
                Assert.Equal(2f, FlyingTVConfig.SpawnWeightMultiplier.Value);
                Assert.Equal(4f, FlyingTVConfig.FollowDistance.Value);
                Assert.Equal("F9", FlyingTVConfig.DebugSpawnKey.Value.ToString());
                string text = File.ReadAllText(legacy);
                Assert.Contains("[Encounter Rules]", text);
                Assert.DoesNotContain("HoverHeight", text);

                FlyingTVConfig.Bind(new ConfigFile(current, false));
                Assert.Equal(42f, FlyingTVConfig.PlaybackDurationSeconds.Value);
                Assert.DoesNotContain("VisibleOnlyToTarget", File.ReadAllText(current));
                Assert.True(_s.Log.Contains("Removed retired setting Encounter Rules.VisibleOnlyToTarget = false"));
            }
            finally
            {
                FlyingTVConfig.Bind(live);
            }
        }
    }

    public class WardenRulesTests
    {
        [Fact]
        public void ComplianceWarnsOnceThenAttacksOrForgives()
        {
            var gate = new WardenComplianceGate();
            // With third argument 1, offending ticks of 0.5 s warn only on the third, at 1.5 s in
            // all. A 1 s tick then repeats the warning, and one compliant tick cancels it. The
            // next offence reaches the same point as Reoffend instead of Warn.
            Assert.Equal(WardenComplianceEvent.None, gate.Tick(0.5f, true, 1f, 2f));
            Assert.Equal(WardenComplianceEvent.None, gate.Tick(0.5f, true, 1f, 2f));
            Assert.Equal(WardenComplianceEvent.Warn, gate.Tick(0.5f, true, 1f, 2f));
            Assert.Equal(WardenComplianceEvent.RepeatWarn, gate.Tick(1f, true, 1f, 2f));
            Assert.Equal(WardenComplianceEvent.Cancel, gate.Tick(0.1f, false, 1f, 2f));
            gate.Tick(0.5f, true, 1f, 2f);
            gate.Tick(0.5f, true, 1f, 2f);
            Assert.Equal(WardenComplianceEvent.Reoffend, gate.Tick(0.5f, true, 1f, 2f));

            // With third argument 0, the first 1 s offending tick already raises the warning; the
            // next two bring RepeatWarn and then Attack, 2 s after the warning, matching the
            // fourth argument.
            var patient = new WardenComplianceGate();
            patient.Tick(1f, true, 0f, 2f);
            Assert.True(patient.WarningActive);
            Assert.Equal(WardenComplianceEvent.RepeatWarn, patient.Tick(1f, true, 0f, 2f));
            Assert.Equal(WardenComplianceEvent.Attack, patient.Tick(1f, true, 0f, 2f));
        }

        [Fact]
        public void HuntLosesTracksSearchesReacquiresAndGivesUp()
        {
            // After Begin, a seen tick gives None and an unseen one LoseContact. Seeing again
            // gives None, and an unseen tick with the fourth flag starts Search. A seen tick with
            // the third flag gives Reacquire. Once sight is lost again, a 5 s unseen tick, equal
            // to the last argument, gives GiveUp.
            var hunt = new WardenHuntMemory();
            hunt.Begin();
            Assert.Equal(WardenHuntEvent.None, hunt.Tick(0.1f, true, false, false, 5f));
            Assert.Equal(WardenHuntEvent.LoseContact, hunt.Tick(0.1f, false, false, false, 5f));
            Assert.Equal(WardenHuntEvent.None, hunt.Tick(0.1f, true, false, false, 5f));
            Assert.Equal(WardenHuntEvent.Search, hunt.Tick(0.1f, false, false, true, 5f));
            Assert.Equal(WardenHuntPhase.Searching, hunt.Phase);
            Assert.Equal(WardenHuntEvent.Reacquire, hunt.Tick(0.1f, true, true, false, 5f));
            hunt.Tick(0.1f, false, false, false, 5f);
            Assert.Equal(WardenHuntEvent.GiveUp, hunt.Tick(5f, false, false, false, 5f));
        }

        [Fact]
        public void OnlyYoutubeLinksResolveAsYoutube()
        {
            // Short, full-site and shorts links count as YouTube; another host and the empty
            // string do not.
            Assert.True(YoutubeVideoResolver.IsYoutubeUrl("https://www.youtube.com/watch?v=abcdefghijk"));
            Assert.True(YoutubeVideoResolver.IsYoutubeUrl("https://youtu.be/abcdefghijk"));
            Assert.True(YoutubeVideoResolver.IsYoutubeUrl("https://youtube.com/shorts/abcdefghijk"));
            Assert.False(YoutubeVideoResolver.IsYoutubeUrl("https://example.com/watch?v=abcdefghijk"));
            Assert.False(YoutubeVideoResolver.IsYoutubeUrl(""));
            // Two calls with the same link return the same task object; in this test setup that
            // task is faulted.
            Assert.Same(YoutubeVideoResolver.ResolveAsync("https://youtu.be/abcdefghijk"), YoutubeVideoResolver.ResolveAsync("https://youtu.be/abcdefghijk"));
            Assert.True(YoutubeVideoResolver.ResolveAsync("https://youtu.be/abcdefghijk").IsFaulted);
        }
    }
}
