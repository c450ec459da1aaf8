/*
 * Checks that the plugin loads, registers with DawnLib and the terminal, and writes its config. It
 * also checks how per-moon spawn weight comes from defaults, moon overrides, a multiplier and the
 * Enabled switch, and how each spawn picks its kind. Weight starts a fresh round with no players
 * to read the toy's rarity on a moon. Every changed config value is restored in finally.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using Xunit;

namespace LorriLia.Tests
{
    [Collection("toys")]
    public class ToyStartTests
    {
        private readonly ToySession _s;
        public ToyStartTests(ToySession s) { _s = s; }

        /// <summary>
        /// Single throws unless the level lists the toy enemy type exactly once, so a moon with a
        /// rarity of 0 must still list it.
        /// </summary>
        private int Weight(string moon)
        {
            _s.Session.StartRound(moon, players: 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.ToyZombieEnemyType).rarity;
        }

        [Fact]
        public void LoadsRegistersAndWeighsEachMoon()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.toyzombies"));
            Assert.True(_s.Log.Contains("Registered as 'zenririx_monsters:toy_zombie'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:toy_zombie");
            // Titan's default weight is 7, while Company and Test get 0.
            Assert.Equal(7, Weight("Titan"));
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Toy Zombie" && n.displayText.Contains("Danger level: high"));
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "toy zombies");
            Assert.Equal(0, Weight("Company"));
            Assert.Equal(0, Weight("Test"));
            try
            {
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:20";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 0.5f;
                // The Titan override of 20 is scaled by the 0.5 multiplier to 10; Vow has no
                // override and must come out at 4.
                Assert.Equal(10, Weight("Titan"));
                Assert.Equal(4, Weight("Vow"));
                // Disabling the plugin drops every moon's weight to 0, even one with an override.
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight("Titan"));
            }
            finally
            {
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.Enabled.Value = true;
            }
        }

        [Fact]
        public void WritesEverySectionAndRetunesOnlyUntouchedOldDefaults()
        {
            string text = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.toyzombies.cfg"));
            // The generated file must contain 22 lines starting with "[", one per section.
            Assert.Equal(22, text.Split('\n').Count(l => l.StartsWith("[")));

            string path = Path.Combine(_s.ConfigDir, "old-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            // Each entry has a "# Default value" line. BearHits still equals its old default of 7,
            // so it is retuned to 5. MikeHits 12 and DamageMin 25 differ from their defaults, so
            // they are kept. ChancePercent 50 equals its old default, so it becomes 25 and is
            // written back to the file.
            File.WriteAllText(path, "[Health]\n# Default value: 7\nBearHits = 7\n# Default value: 9\nMikeHits = 12\n\n"
                + "[Combat]\n# Default value: 10\nDamageMin = 25\n\n[Revive]\n# Default value: 50\nChancePercent = 50\n");
            var config = new ToyZombieConfig(new ConfigFile(path, false));
            Assert.Equal(5, config.HitsFor(ToyKind.Bear));
            Assert.Equal(12, config.HitsFor(ToyKind.Mike));
            Assert.Equal(25, config.DamageMin.Value);
            Assert.Equal(25, config.ReviveChancePercent.Value);
            Assert.Contains("ChancePercent = 25", File.ReadAllText(path));
        }

        [Fact]
        public void EachSpawnRollsItsKindByWeightOrForceKind()
        {
            // ForceKind is trimmed and matched regardless of case, so " pulp " gives Pulp.
            Assert.Equal(ToyKind.Pulp, _s.Start(" pulp ", players: 0).Kind);
            float[] saved = Plugin.ModConfig.KindWeights.Select(w => w.Value).ToArray();
            try
            {
                // With every weight at 0 except Lionmion's, the weighted roll has only one
                // outcome, so an unknown ForceKind is seen falling back to the roll.
                foreach (var w in Plugin.ModConfig.KindWeights) w.Value = 0f;
                Plugin.ModConfig.KindWeights[(int)ToyKind.Lionmion].Value = 1f;
                Assert.Equal(ToyKind.Lionmion, _s.Start("Teddy", players: 0).Kind);
                Assert.True(_s.Log.Contains("ForceKind 'Teddy' names no toy kind"));
            }
            finally
            {
                for (int i = 0; i < saved.Length; i++) Plugin.ModConfig.KindWeights[i].Value = saved[i];
            }
        }
    }
}
