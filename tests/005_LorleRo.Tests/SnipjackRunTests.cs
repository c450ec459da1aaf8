using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using LorleRo;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace LorleRo.Tests
{
    public sealed class SnipjackSession : PartSession
    {
        public SnipjackSession() : base(typeof(Plugin)) { }
    }

    [CollectionDefinition("snipjack")]
    public sealed class SnipjackCollection : ICollectionFixture<SnipjackSession> { }

    [Collection("snipjack")]
    public class SnipjackRunTests
    {
        private readonly SnipjackSession _s;
        public SnipjackRunTests(SnipjackSession s) { _s = s; }

        [Fact]
        public void LoadsRegistersAndPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.scissorscreature"));
            Assert.True(_s.Log.Contains("Registered as 'Snipjack'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:snipjack");
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourStateOnLocalClient)));
            Assert.Contains("zenririx.lethalcompany.scissorscreature", patched.Owners);

            _s.Session.StartRound("Experimentation");
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Snipjack");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "snipjack");
        }

        [Fact]
        public void SeesWindsUpRushesHurtsAndFallsApart()
        {
            _s.Session.StartRound("Experimentation");
            EnemyAI snipjack = Assert.Single(_s.Session.Enemies);
            PlayerControllerB player = _s.Session.Players[0];
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            Assert.False(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 11f));
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 2f));
            Assert.True(_s.RunUntil(() => player.health < 100, 8f));
            Assert.Equal(65, player.health);
            Assert.True(_s.RunUntil(() => snipjack.isEnemyDead, 9f));
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Assert.True(player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Snipping, player.causeOfDeath);
        }
    }
}
