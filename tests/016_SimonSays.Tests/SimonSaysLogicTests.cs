/*
 * Tests for Simon Says that need little of the engine. They cover spawn weights under config,
 * migration of older config layouts, reading a player's state as one of four actions, the command
 * judge's edge counting, and packing a round into an int. They share one session through the simon
 * collection, so each config change is undone in finally.
 */
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using SimonSays.AI;
using UnityEngine;
using Xunit;

namespace SimonSays.Tests
{
    [Collection("simon")]
    public class SimonSaysLogicTests
    {
        private readonly SimonSession _s;
        public SimonSaysLogicTests(SimonSession s) { _s = s; }

        /// <summary>
        /// Starts an empty round and returns Simon's rarity in that level. Single fails unless
        /// Simon appears exactly once.
        /// </summary>
        private int Weight(string moon, string interior = "facility")
        {
            _s.Session.StartRound(moon, interior, players: 0);
            return System.Linq.Enumerable.Single(_s.Session.Level.Enemies, e => e.enemyType == Plugin.SimonSaysEnemy).rarity;
        }

        [Fact]
        public void SpawnWeightFollowsTheRowMultiplierOverridesAndEnabled()
        {
            // Base weights are 1 on Experimentation and 14 on Titan, with 11 and 6 in Titan's
            // mansion and mineshaft interiors.
            Assert.Equal(1, Weight("Experimentation"));
            Assert.Equal(14, Weight("Titan"));
            Assert.Equal(11, Weight("Titan", "mansion"));
            Assert.Equal(6, Weight("Titan", "mineshaft"));
            try
            {
                // A multiplier of 2 doubles Titan's 14 to 28.
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 2f;
                Assert.Equal(28, Weight("Titan"));
                // An override of 0 and a disabled plugin each give 0, and at 0 nothing spawns.
                Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:0";
                Assert.Equal(0, Weight("Titan"));
                Assert.Empty(_s.Session.Enemies);
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight("Titan"));
            }
            finally
            {
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 1f;
                Plugin.ModConfig.MoonWeightOverrides.Value = "";
                Plugin.ModConfig.Enabled.Value = true;
            }
        }

        private SimonSaysConfig Migrate(string text)
        {
            // Each case gets its own file. The second ConfigFile argument saves the file as soon
            // as it is created.
            string path = Path.Combine(_s.ConfigDir, System.Guid.NewGuid() + ".cfg");
            File.WriteAllText(path, text);
            return new SimonSaysConfig(new ConfigFile(path, true));
        }

        [Fact]
        public void LegacyLayoutPrefixedSectionsAndSpotlightIntensityMigrate()
        {
            // The legacy SpawnWeight of 60 becomes a multiplier of 2, RoundsPerEncounter 5 carries
            // over, and intensity 48 becomes 4000 lumens.
            SimonSaysConfig legacy = Migrate("[Spawning]\nSpawnWeight = 60\n\n[Encounter]\nRoundsPerEncounter = 5\n\n[Visuals]\nSpotlightIntensity = 48\n");
            Assert.Equal(2f, legacy.SpawnWeightMultiplier.Value);
            Assert.Equal(5, legacy.Rounds);
            Assert.Equal(4000f, legacy.SpotlightLumens.Value);
            // Numbered sections are read under their plain names, and RoundsPerEncounter 12 comes
            // out as 8.
            SimonSaysConfig prefixed = Migrate("[00 - General]\nEnabled = false\n\n[60 - Abilities]\nRoundsPerEncounter = 12\n");
            Assert.False(prefixed.Enabled.Value);
            Assert.Equal(8, prefixed.Rounds);
            // Intensity 24 maps to 2000, half of 48's 4000. But 300 gives 20000, not the 25000
            // that a straight line through those points would give.
            Assert.Equal(2000f, Migrate("[Audio and Presentation]\nSpotlightIntensity = 24\n").SpotlightLumens.Value);
            Assert.Equal(20000f, SimonSaysConfigMigration.MapSpotlightIntensityToLumens(300f));
        }

        [Fact]
        public void PlayerStateReadsAsTheFourActions()
        {
            // A fresh player does nothing. Falling from a jump, crouching and emoting read as
            // Jump, Crouch and Dance, while TurnAround stays false with no rotation. A null player
            // reads false.
            PlayerControllerB p = new GameObject("P").AddComponent<PlayerControllerB>();
            Assert.False(SimonSaysAI.IsPlayerDoingAction(p, ActionType.Jump));
            p.isFallingFromJump = p.isCrouching = p.performingEmote = true;
            Assert.True(SimonSaysAI.IsPlayerDoingAction(p, ActionType.Jump));
            Assert.True(SimonSaysAI.IsPlayerDoingAction(p, ActionType.Crouch));
            Assert.True(SimonSaysAI.IsPlayerDoingAction(p, ActionType.Dance));
            Assert.False(SimonSaysAI.IsPlayerDoingAction(p, ActionType.TurnAround));
            Assert.False(SimonSaysAI.IsPlayerDoingAction(null, ActionType.Crouch));
        }

        [Fact]
        public void JudgeCountsRisingEdgesOfNamedActionsInOrder()
        {
            var judge = new SimonCommandJudge();
            // "simon says crouch then dance", crouch already held: only new edges count.
            judge.Begin(1, 2, true, true, true, 1 << 1);
            judge.Activate(1); judge.Activate(2);
            // Both bits rise together, but bit 1 was already held, so it gives no new edge and the
            // command is not complete.
            judge.Observe(1 << 1 | 1 << 2);
            Assert.False(judge.Complete);
            // Dropping everything, then raising bit 1 and afterwards bit 2, gives both edges in
            // order and completes the command.
            judge.Observe(0); judge.Observe(1 << 1); judge.Observe(1 << 1 | 1 << 2);
            Assert.True(judge.Complete);
            // A trap: a named action violates once heard, an unnamed one does not.
            judge.Begin(0, 0, false, false, false, 0);
            // Bit 0 rising before Activate does not count. Afterwards, bit 3 rising is harmless,
            // and bit 0 rising again is a violation.
            judge.Observe(1 << 0);
            Assert.False(judge.Violated);
            judge.Activate(0);
            judge.Observe(0); judge.Observe(1 << 3); judge.Observe(1 << 3 | 1 << 0);
            Assert.True(judge.Violated);
        }

        [Fact]
        public void RoundPacksAndReadsBack()
        {
            var round = new SimonRound { SimonSaid = true, First = ActionType.Dance, Second = ActionType.Crouch, HasSecond = true, Connector = RoundConnector.Then };
            // The round packs to 55, and unpacking 55 gives the same text and an ordered round.
            Assert.Equal(55, round.Pack());
            SimonRound back = SimonRound.Unpack(55);
            Assert.Equal(round.ToString(), back.ToString());
            Assert.Equal("simon says dance then crouch", back.ToString());
            Assert.True(back.Ordered);
            // 2 | 3 << 3, which is 26, unpacks to an unordered round.
            Assert.False(SimonRound.Unpack(2 | 3 << 3).Ordered);
            Assert.Equal("turn around and jump", SimonRound.Unpack(2 | 3 << 3).ToString());
        }
    }
}
