/*
 * Checks the doll's configuration against the shared hushdoll session. It covers spawn weight per
 * moon and interior, the sections written to the file, host values reaching a spawned doll, and
 * migration of older files. Tests that change live settings on Plugin.ModConfig put them back in
 * finally blocks, because every class in the "hushdoll" collection shares that config. Migration
 * tests build their own ConfigFile over a throwaway file, so the shared config stays untouched.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace SyroLix.Tests
{
    /// <summary>
    /// Shares one HushdollSession with the other "hushdoll" classes; xUnit does not run tests of
    /// one collection in parallel, and the shared mutable config depends on that.
    /// </summary>
    [Collection("hushdoll")]
    public class HushdollConfigTests
    {
        private readonly HushdollSession _s;
        public HushdollConfigTests(HushdollSession s) { _s = s; }

        /// <summary>
        /// Starts a zero-player round and reads the doll's rarity from the level's inside enemy
        /// list. Single throws if she is listed twice or not at all, so the Company case proves she
        /// is present with weight 0 rather than absent.
        /// </summary>
        private int Weight(string moon, string interior = "facility")
        {
            _s.Session.StartRound(moon, interior, players: 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.EnemyType).rarity;
        }

        private string NewFile(string text)
        {
            // A fresh GUID name per call keeps each migration case from reading another case's
            // file or backup.
            string path = Path.Combine(_s.ConfigDir, "case-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void InsideWeightFollowsMoonInteriorOverridesAndMultiplier()
        {
            Assert.Equal(1, Weight("Experimentation"));
            Assert.Equal(11, Weight("Titan"));
            Assert.Equal(14, Weight("Titan", "mansion"));
            Assert.Equal(6, Weight("Titan", "mineshaft"));
            Assert.Equal(0, Weight("Company"));
            Assert.DoesNotContain(_s.Session.Level.OutsideEnemies, e => e.enemyType == Plugin.EnemyType);
            try
            {
                // An override of 20 halved by the 0.5 multiplier gives 10, so the override
                // replaces Titan's base weight of 11 before the multiplier applies.
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:20";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 0.5f;
                Assert.Equal(10, Weight("Titan"));
                // Disabling forces weight 0 and, as the next assertion shows, leaves the session
                // with no spawned enemies.
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight("Titan"));
                Assert.Empty(_s.Session.Enemies);
            }
            finally
            {
                // Restores the stock values so later tests in the collection see the default
                // config.
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.Enabled.Value = true;
            }
        }

        [Fact]
        public void WritesEverySectionAndTheSpawnedDollKeepsTheHostValues()
        {
            string text = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.creepydoll.cfg"));
            foreach (string section in new[] { "[General]", "[Spawning]", "[Detection]", "[Movement]", "[Combat]", "[Darkness]", "[Audio and Presentation]", "[Diagnostics]", "[Internal]" })
            {
                Assert.Contains(section, text);
            }
            // The doll already spawned keeps 0.6 after WalkSpeedMin changes to 1.5; only the next
            // round's doll gets 1.5, so the value is taken at spawn.
            var (doll, _) = _s.Round(players: 0);
            try
            {
                Plugin.ModConfig.WalkSpeedMin.Value = 1.5f;
                _s.Session.Run(2f);
                Assert.Equal(0.6f, doll.agent.speed, 3);
                (doll, _) = _s.Round(players: 0);
                _s.Session.Run(2f);
                Assert.Equal(1.5f, doll.agent.speed, 3);
            }
            finally { Plugin.ModConfig.WalkSpeedMin.Value = 0.6f; }
        }

        [Fact]
        public void MigratesALegacyFileWithBackupRenamedKeysAndRetiredSettings()
        {
            // Legacy layout: numbered section names, the old SpawnWeight key, Stalk and Rush
            // speeds, NeckSlashRange, and a Head Tracking section.
            string path = NewFile("[Spawning]\nSpawnWeight = 20\n\n[40 - Movement]\nMoveSpeed = 1\nStalkSpeed = 1.2\nRushSpeed = 4\nRushRampSeconds = 2\n\n"
                + "[50 - Combat]\nNeckSlashRange = 3\n\n[Head Tracking]\nHeadSightRange = 25\nHeadTrackingRange = 40\n");
            int mark = _s.Mark;
            // Constructing the config runs the migration: it writes a .pre-dawn.bak copy beside
            // the file, then maps old keys to new ones.
            var config = new CreepyDollConfig(new ConfigFile(path, false));
            Assert.True(File.Exists(path + ".pre-dawn.bak"));
            // SpawnWeight 20 becomes multiplier 4, HeadSightRange becomes SightRange, StalkSpeed
            // becomes WalkSpeedMin, RushSpeed becomes CrawlSpeedMax, RushRampSeconds becomes
            // CrawlRampSeconds and NeckSlashRange becomes ContactRange.
            Assert.Equal(4f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(25f, config.SightRange.Value);
            Assert.Equal(1.2f, config.WalkSpeedMin.Value);
            Assert.Equal(4f, config.CrawlSpeedMax.Value);
            Assert.Equal(2f, config.CrawlRampSeconds.Value);
            Assert.Equal(3f, config.ContactRange.Value);
            // The rewritten file must not contain any old key, numbered prefix or the Head
            // Tracking section; dropped values are reported in the log instead.
            string text = File.ReadAllText(path);
            foreach (string gone in new[] { " - ", "StalkSpeed", "RushSpeed", "MoveSpeed", "NeckSlashRange", "Head Tracking" })
            {
                Assert.DoesNotContain(gone, text);
            }
            Assert.True(_s.Logged(mark, "Removed retired setting Movement.MoveSpeed = 1."));
            Assert.True(_s.Logged(mark, "not carried forward: Head Tracking.HeadTrackingRange"));
        }

        [Fact]
        public void RetunesOldStockDefaultsOnlyOnce()
        {
            // The file holds the old stock values: multiplier 1, WalkSpeedMax 2, WalkRampSeconds
            // 20 and ObstacleGraceSeconds 2.5.
            string path = NewFile("[Spawning]\nSpawnWeightMultiplier = 1\n\n[Movement]\nWalkSpeedMax = 2\nWalkRampSeconds = 20\n\n[Detection]\nObstacleGraceSeconds = 2.5\n");
            var config = new CreepyDollConfig(new ConfigFile(path, false));
            // The first load retunes these to 3, 10 and 3.5.
            Assert.Equal(3f, config.WalkSpeedMax.Value);
            Assert.Equal(10f, config.WalkRampSeconds.Value);
            Assert.Equal(3.5f, config.ObstacleGraceSeconds.Value);
            // Writing the old values back and reloading must keep them, so the retune happens once
            // per file and not whenever a value matches. This path writes no backup.
            config.WalkSpeedMax.Value = 2f;
            config.ObstacleGraceSeconds.Value = 2.5f;
            config = new CreepyDollConfig(new ConfigFile(path, false));
            Assert.Equal(2f, config.WalkSpeedMax.Value);
            Assert.Equal(2.5f, config.ObstacleGraceSeconds.Value);
            Assert.False(File.Exists(path + ".pre-dawn.bak"));
        }
    }
}
