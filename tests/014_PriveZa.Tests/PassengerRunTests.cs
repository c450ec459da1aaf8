using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using Parts.Tests;
using PriveZa;
using PriveZa.AI;
using UnityEngine;
using Xunit;

namespace PriveZa.Tests
{
    public sealed class PassengerSession : PartSession
    {
        public PassengerSession() : base(typeof(Plugin)) { }
    }

    [CollectionDefinition("passenger")]
    public sealed class PassengerCollection : ICollectionFixture<PassengerSession> { }

    [Collection("passenger")]
    public class PassengerRunTests
    {
        private readonly PassengerSession _s;
        public PassengerRunTests(PassengerSession s) { _s = s; }

        private PoltergeistAI Start(int players = 2, string moon = "Experimentation")
        {
            _s.Session.StartRound(moon, players: players);
            return (PoltergeistAI)_s.Session.Enemies.Single();
        }

        private int Weight(string moon, string interior)
        {
            _s.Session.StartRound(moon, interior, 0);
            return _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Passenger").rarity;
        }

        [Fact]
        public void LoadsRegistersWritesItsConfigAndWeighsEachMoon()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.poltergeist"));
            Assert.True(_s.Log.Contains("Registered as 'Passenger'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:passenger");
            string cfg = File.ReadAllText(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.poltergeist.cfg"));
            Assert.Contains("[Spawning]", cfg);
            Assert.True(cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")) > 140);
            Assert.Contains("zenririx.lethalcompany.poltergeist", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Jump_performed")).Owners);

            Assert.Equal(1, Weight("Experimentation", "facility"));
            Assert.Equal(11, Weight("Titan", "facility"));
            Assert.Equal(0, Weight("Company", "facility"));
            Assert.True(Weight("Titan", "mansion") > Weight("Titan", "mineshaft"));
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "passenger");
            Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:40";
            try { Assert.Equal(40, Weight("Titan", "facility")); }
            finally { Plugin.ModConfig.MoonWeightOverrides.Value = ""; }
        }

        [Fact]
        public void MigratesAnOldNumberedConfig()
        {
            string path = Path.Combine(_s.ConfigDir, "old", "poltergeist.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[10 - Spawning]\nSpawnWeight = 28\n\n[50 - Combat]\nAttackRange = 3\n");
            var config = new PoltergeistConfig(new ConfigFile(path, true));
            Assert.Equal(2f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(3f, config.StandOff.Value);
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("10 - Spawning", text);
            Assert.DoesNotContain("AttackRange", text);
        }

        [Fact]
        public void Roams_PhasesThroughWalls_WatchesAndLunges()
        {
            PoltergeistAI ghost = Start();
            PlayerControllerB player = _s.Session.Players[0];
            Vector3 spawn = ghost.transform.position;
            Assert.True(_s.RunUntil(() => ghost.currentBehaviourStateIndex == PoltergeistAI.StatePhasing, 3f));
            Assert.True(_s.RunUntil(() => Vector3.Distance(ghost.transform.position, spawn) > 3f, 20f));
            Assert.True(_s.RunUntil(() => _s.Log.Contains("Watcher shown"), 40f));
            Assert.True(_s.RunUntil(() => player.health < 100, 120f));
            Assert.True(_s.Log.Contains("Lunge swipe"));
        }
    }
}
