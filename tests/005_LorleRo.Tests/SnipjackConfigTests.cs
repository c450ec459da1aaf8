/*
 * Checks how ScissorsCreatureConfig reads, migrates and prunes BepInEx config files, using the
 * shared snipjack session, whose config folder already holds the plugin's own file. One test reads
 * that file as written at startup. The other two write a throwaway file with NewFile, bind a fresh
 * ConfigFile over it, and then check the bound values, the text rewritten to disk and the session
 * log.
 */
using System.IO;
using BepInEx.Configuration;
using Parts.Tests;
using Xunit;

namespace LorleRo.Tests
{
    [Collection("snipjack")]
    public class SnipjackConfigTests
    {
        private readonly SnipjackSession _s;
        public SnipjackConfigTests(SnipjackSession s) { _s = s; }

        /// <summary>
        /// Each call makes a uniquely named .cfg in the session's config folder, so tests sharing
        /// the collection never read each other's files.
        /// </summary>
        private string NewFile(string text)
        {
            string path = Path.Combine(_s.ConfigDir, "case-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void WritesEverySection()
        {
            string text = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.scissorscreature.cfg"));
            foreach (string section in new[] { "[General]", "[Spawning]", "[Core Stats]", "[Detection]", "[Movement]", "[Combat]" })
            {
                Assert.Contains(section, text);
            }
            Assert.Contains("WindupDuration = 12", text);
        }

        [Fact]
        public void MigratesTheOldLayoutResettingOldDefaults()
        {
            // Old layout: SpawnWeight 36 is expected to come back as a multiplier of 2, WalkSpeed
            // 1.43 as about 0.286, and WindupDuration 10 as 12, while RushSpeed 6 and
            // ChaseDuration 5 carry over unchanged.
            string path = NewFile("[Spawning]\nSpawnWeight = 36\n\n[Movement]\nWalkSpeed = 1.43\nRushSpeed = 6\nWindupMoveSpeed = 0.2\n\n[Combat]\nWindupDuration = 10\nChaseDuration = 5\n");
            var config = new ScissorsCreatureConfig(new ConfigFile(path, false));
            Assert.Equal(2f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(0.286f, config.WalkSpeed.Value, 3);
            Assert.Equal(6f, config.RushSpeed.Value);
            Assert.Equal(12f, config.WindupDuration.Value);
            Assert.Equal(5f, config.ChaseDuration.Value);
            // Migration is expected to leave a backup file beside the original and to drop
            // WindupMoveSpeed from the rewritten text.
            Assert.True(File.Exists(path + ".pre-dawn.bak"));
            Assert.DoesNotContain("WindupMoveSpeed", File.ReadAllText(path));
        }

        [Fact]
        public void RenamesNumberedSectionsAndRetiresRemovedKeys()
        {
            string path = NewFile("[10 - Spawning]\nSpawnWeightMultiplier = 3\n\n[50 - Combat]\nAttackDamage = 20\nRushSearchTimeout = 12\n\n[Abilities]\nWheelHoldTime = 0.7\n");
            var config = new ScissorsCreatureConfig(new ConfigFile(path, false));
            Assert.Equal(3f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(20, config.AttackDamage.Value);
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("10 - Spawning", text);
            Assert.DoesNotContain("RushSearchTimeout", text);
            Assert.DoesNotContain("WheelHoldTime", text);
            // WheelHoldTime is also gone from the file, but only the Combat key is expected to
            // produce a "Removed retired setting" log line; the Abilities one must not.
            Assert.True(_s.Log.Contains("Removed retired setting Combat.RushSearchTimeout = 12"));
            Assert.False(_s.Log.Contains("Removed retired setting Abilities.WheelHoldTime"));
        }
    }
}
