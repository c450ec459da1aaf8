/*
 * Checks the Crooked Choir config through the shared choir session: the file it writes, how a
 * legacy file's retired keys are dropped or carried over with bounds and ordered pairs, and the
 * weights it gives the enemy in a level's inside list. The session is shared across the
 * collection, so the weight test puts back every value it changes in a finally block.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace BeldaRa.Tests
{
    [Collection("choir")]
    public class ChoirConfigTests
    {
        private readonly ChoirSession _s;
        public ChoirConfigTests(ChoirSession s) { _s = s; }

        [Fact]
        public void WritesTenSectionsOfTwentyTwoKeys()
        {
            string text = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.crookedchoir.cfg"));
            // With Multiline, ^ matches only at line starts. Section headers begin with [, and key
            // lines begin with a word followed by " = ", so description lines are not counted.
            Assert.Equal(10, Regex.Matches(text, @"^\[", RegexOptions.Multiline).Count);
            Assert.Equal(22, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        }

        [Fact]
        public void RetiresOldKeysCarriesTheirValuesAndKeepsPairsOrdered()
        {
            string path = Path.Combine(_s.ConfigDir, "legacy.cfg");
            // Expected carry-overs: LungeSpeed 7 becomes StalkRunSpeed and RunSpeed 5 is dropped.
            // LungeCooldown 4 becomes StrikeCooldown, StrikeRange 12 is bounded to 3, and the
            // inverted delay pair 4/2 ends with its maximum raised to 4.
            File.WriteAllText(path, "[Movement]\nRunSpeed = 5\nLungeSpeed = 7\n\n[Combat]\nLungeCooldown = 4\nChargeRange = 10\nStrikeRange = 12\n\n[Eat]\nMaskedSpawnDelayMin = 4\nMaskedSpawnDelayMax = 2\n\n[Effects]\nBloodDelay = 0.5\n");
            var config = new CrookedChoirConfig(new ConfigFile(path, false));
            Assert.Equal(7f, config.StalkRunSpeed.Value);
            Assert.Equal(4f, config.StrikeCooldown.Value);
            Assert.Equal(3f, config.StrikeRange.Value);
            Assert.Equal(4f, config.MaskedSpawnDelayMax.Value);
            config.ChatterGapMin.Value = 9f;
            Assert.Equal(9f, config.ChatterGapMax.Value);
            string text = File.ReadAllText(path);
            // A newline is prepended so that a retired name inside a kept key, such as RunSpeed
            // inside StalkRunSpeed, does not match.
            foreach (string retired in new[] { "RunSpeed", "LungeSpeed", "LungeCooldown", "ChargeRange", "BloodDelay" })
                Assert.DoesNotContain("\n" + retired, text);
            Assert.True(_s.Log.Contains("dropped customized retired [Combat] ChargeRange=10"));
            Assert.True(_s.Log.Contains("[Combat] StrikeRange=12 bounded to 3"));
        }

        private int Weight(string moon, string interior = "facility")
        {
            _s.Session.StartRound(moon, interior, players: 0);
            // Single throws if the enemy is missing or listed twice, so even a disabled enemy must
            // keep exactly one entry, at weight 0.
            return _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.EnemyType).rarity;
        }

        [Fact]
        public void WeighsFifteenTimesInteriorAndMultiplierAndNoneWhenDisabled()
        {
            Assert.Equal(15, Weight("Experimentation"));
            Assert.Equal(20, Weight("Titan", "mansion"));
            Assert.Equal(10, Weight("Rend", "mineshaft"));
            try
            {
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 2f;
                Assert.Equal(30, Weight("Titan"));
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:8";
                // Titan's override of 8 times the multiplier of 2 gives 16, where the default of
                // 15 gave 30.
                Assert.Equal(16, Weight("Titan"));
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight("Titan"));
                Assert.Empty(_s.Session.Enemies);
            }
            finally
            {
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.Enabled.Value = true;
            }
        }
    }
}
