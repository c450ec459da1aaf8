/*
 * Checks the snipjack's spawn rarity per moon and interior, then how the config overrides, the
 * multiplier and the enabled switch change it. Weight starts a round with no players on the given
 * moon and interior and reads the level's rarity entry for Plugin.EnemyType.
 */
using System.Linq;
using Xunit;

namespace LorleRo.Tests
{
    [Collection("snipjack")]
    public class SnipjackSpawnTests
    {
        private readonly SnipjackSession _s;
        public SnipjackSpawnTests(SnipjackSession s) { _s = s; }

        private int Weight(string moon, string interior = "facility")
        {
            _s.Session.StartRound(moon, interior, players: 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.EnemyType).rarity;
        }

        [Fact]
        public void WeightFollowsMoonInteriorOverridesAndMultiplier()
        {
            // Defaults: Experimentation 2, Titan 12, Titan with the mansion interior 9, with the
            // mineshaft interior 6, Company 0; with a weight of 0, no enemy spawns.
            Assert.Equal(2, Weight("Experimentation"));
            Assert.Equal(12, Weight("Titan"));
            Assert.Equal(9, Weight("Titan", "mansion"));
            Assert.Equal(6, Weight("Titan", "mineshaft"));
            Assert.Equal(0, Weight("Company"));
            Assert.Empty(_s.Session.Enemies);
            try
            {
                // The override sets Titan to 20 and the multiplier halves it to 10; disabling the
                // mod drops it to 0. The config is static and shared, so the finally block
                // restores all three values.
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:20";
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 0.5f;
                Assert.Equal(10, Weight("Titan"));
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
    }
}
