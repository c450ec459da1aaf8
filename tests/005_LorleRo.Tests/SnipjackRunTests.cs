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

    public sealed class HitCounter : MonoBehaviour, IHittable
    {
        public int Count;
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { Count++; return true; }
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
            GameObject hazard = new GameObject("Hazard") { layer = LayerMask.NameToLayer("MapHazards") };
            hazard.transform.position = new Vector3(0f, -200f, 1f);
            hazard.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 2f);
            HitCounter hits = hazard.AddComponent<HitCounter>();
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            Assert.False(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 11f));
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateRushSnipping, 2f));
            Assert.True(_s.RunUntil(() => player.health < 100, 8f));
            Assert.Equal(65, player.health);
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 3f));
            Assert.Equal("snipkill", snipjack.creatureSFX.lastOneShot?.name);
            Assert.True(hits.Count > 0);
            Assert.True(_s.RunUntil(() => snipjack.isEnemyDead, 9f));
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Assert.True(player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Snipping, player.causeOfDeath);
        }
    }
}

namespace LorleRo.Tests
{
    [Collection("snipjack")]
    public class SnipjackBehaviourTests
    {
        private readonly SnipjackSession _s;
        public SnipjackBehaviourTests(SnipjackSession s) { _s = s; }

        private EnemyAI StartAlone()
        {
            _s.Session.StartRound("Experimentation", players: 0);
            return Assert.Single(_s.Session.Enemies);
        }

        [Fact]
        public void RoamsToNodesSlowlyAndWalksToLoudNoise()
        {
            EnemyAI snipjack = StartAlone();
            Vector3 start = snipjack.transform.position;
            _s.Session.Run(6f);
            float moved = Vector3.Distance(start, snipjack.transform.position);
            Assert.InRange(moved, 0.3f, 6f * 0.4f);
            Assert.Contains(_s.Session.Enemies, e => e.agent.hasPath);

            Vector3 noise = snipjack.transform.position + new Vector3(8f, 0f, 0f);
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 0.9f);
            Assert.True(_s.RunUntil(() => Vector3.Distance(snipjack.agent.destination, noise) < 1.5f, 6f));
            Assert.Equal(ScissorsCreatureAI.StateIdleWalk, snipjack.currentBehaviourStateIndex);
        }

        [Fact]
        public void ThreeHitsBreakItApartAndNoStateChangeFollows()
        {
            EnemyAI snipjack = StartAlone();
            _s.Session.Run(0.5f);
            for (int i = 0; i < 3; i++) snipjack.HitEnemy(1, null, true);
            Assert.True(_s.RunUntil(() => snipjack.isEnemyDead, 2f));
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Vector3 corpse = snipjack.transform.position;
            snipjack.SwitchToBehaviourStateOnLocalClient(ScissorsCreatureAI.StateIdleWalk);
            _s.Session.Run(1f);
            Assert.Equal(ScissorsCreatureAI.StateFallingApart, snipjack.currentBehaviourStateIndex);
            Assert.Equal(corpse, snipjack.transform.position);
            Assert.False(snipjack.agent.enabled);
        }

        [Fact]
        public void StunHoldsTheAgentAndItResumesAfterwards()
        {
            _s.Session.StartRound("Experimentation");
            EnemyAI snipjack = Assert.Single(_s.Session.Enemies);
            Assert.True(_s.RunUntil(() => snipjack.currentBehaviourStateIndex == ScissorsCreatureAI.StateWindupWalk, 3f));
            snipjack.SetEnemyStunned(true, 2f);
            _s.Session.Run(0.2f);
            Assert.True(snipjack.agent.isStopped);
            Vector3 held = snipjack.transform.position;
            _s.Session.Run(1f);
            Assert.Equal(held, snipjack.transform.position);
            Assert.True(_s.RunUntil(() => !snipjack.agent.isStopped, 3f));
            Assert.Equal(ScissorsCreatureAI.StateWindupWalk, snipjack.currentBehaviourStateIndex);
        }
    }
}
