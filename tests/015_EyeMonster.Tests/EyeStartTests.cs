/*
 * Startup and configuration tests for the eye monster plugin. They check that it loads and
 * registers, that its spawn weight per moon and interior responds to config, and that older config
 * files are migrated. Weight starts an empty round and reads the rarity the eye was given in that
 * level's enemy list. NewFile writes a throwaway config so migration runs on known text.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using Xunit;

namespace EyeMonster.Tests
{
    [Collection("eye")]
    public class EyeStartTests
    {
        private readonly EyeSession _s;
        public EyeStartTests(EyeSession s) { _s = s; }

        /// <summary>
        /// Starts a round with no players and returns the eye's rarity in the level. Single fails
        /// if the eye is listed twice or not at all.
        /// </summary>
        private int Weight(string moon, string interior = "facility")
        {
            _s.Session.StartRound(moon, interior, players: 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.EyeMonsterEnemy).rarity;
        }

        private string NewFile(string text)
        {
            // A random name keeps each migration case in its own file within the shared config
            // directory.
            string path = Path.Combine(_s.ConfigDir, "case-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadsRegistersAndWritesItsConfig()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.eyemonster"));
            Assert.True(_s.Log.Contains("ZENRIRIX Eye Monster v2.0.0 loaded."));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:eye_monster");
            _s.Session.StartRound("Experimentation", players: 0);
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Eye Monster");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "eye monster");
            string[] lines = File.ReadAllLines(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.eyemonster.cfg"));
            // The written file holds 31 settings. Each non-comment line containing " = " counts as
            // one key.
            Assert.Equal(31, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        }

        [Fact]
        public void WeightFollowsMoonInteriorOverridesAndMultiplier()
        {
            // Base weights are 3 on Experimentation, 13 on Titan and 10 for Titan's mansion
            // interior.
            Assert.Equal(3, Weight("Experimentation"));
            Assert.Equal(13, Weight("Titan"));
            Assert.Equal(10, Weight("Titan", "mansion"));
            try
            {
                // An override of 20 for Titan is still scaled by the 0.5 multiplier, giving 10.
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:20";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 0.5f;
                Assert.Equal(10, Weight("Titan"));
                // Disabling gives weight 0 and spawns nothing. The finally block restores the
                // defaults for the shared session.
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight("Titan"));
                Assert.Empty(_s.Session.Enemies);
            }
            finally
            {
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.Enabled.Value = true;
            }
        }

        [Fact]
        public void MigratesTheOldLayoutCarryingRenamedKeys()
        {
            // In the old layout, SpawnWeight 20 becomes a multiplier of 0.5. EnemyHP, AggroRange
            // and PlayerGazeAngle carry over under new names, and a .pre-dawn.bak copy is kept.
            // AttackRange is dropped and named in the log.
            string path = NewFile("[Spawning]\nSpawnWeight = 20\n\n[Combat]\nEnemyHP = 8\nAttackRange = 3\n\n[Detection]\nAggroRange = 15\nPlayerGazeAngle = 40\n");
            var config = new EyeMonsterConfig(new ConfigFile(path, false));
            Assert.Equal(0.5f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(8, config.Health.Value);
            Assert.Equal(15f, config.NoticeRange.Value);
            Assert.Equal(40f, config.GazeAngle.Value);
            Assert.True(File.Exists(path + ".pre-dawn.bak"));
            Assert.DoesNotContain("AttackRange = 3", File.ReadAllText(path));
            Assert.True(_s.Log.Contains("were not carried forward: Combat.AttackRange"));
        }

        [Fact]
        public void RenamesNumberedSectionsAndRetiresRemovedKeys()
        {
            // Numbered section names are renamed, and a kept key keeps its value of 2. Both Flee
            // keys are removed, though only Movement.FleeSpeed is logged as retired.
            string path = NewFile("[10 - Spawning]\nSpawnWeightMultiplier = 2\n\n[40 - Movement]\nFleeSpeed = 9\n\n[Abilities]\nFleeDuration = 6\n");
            var config = new EyeMonsterConfig(new ConfigFile(path, false));
            Assert.Equal(2f, config.SpawnWeightMultiplier.Value);
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("10 - Spawning", text);
            Assert.DoesNotContain("Flee", text);
            Assert.True(_s.Log.Contains("Removed retired setting Movement.FleeSpeed = 9"));
            Assert.False(_s.Log.Contains("Removed retired setting Abilities.FleeDuration"));
        }
    }
}
