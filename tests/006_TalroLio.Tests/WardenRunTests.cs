using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using Parts.Tests;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace TalroLio.Tests
{
    public sealed class WardenSession : PartSession
    {
        public WardenSession() : base(typeof(Plugin))
        {
            string dir = Path.Combine(ConfigDir, "videos");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "clip.mp4"), new byte[16]);
            FlyingTVConfig.VideoDirectory.Value = dir;
        }
    }

    [CollectionDefinition("warden")]
    public sealed class WardenCollection : ICollectionFixture<WardenSession> { }

    [Collection("warden")]
    public class WardenRunTests
    {
        private readonly WardenSession _s;
        public WardenRunTests(WardenSession s) { _s = s; }

        private EnemyAI StartWith(int players = 2, bool walk = false)
        {
            _s.Session.StartRound("Experimentation", players: players);
            _s.Session.PlayersWalk = walk;
            return _s.Session.Enemies.SingleOrDefault();
        }

        [Fact]
        public void LoadsAndRegistersAsWarden()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.flyingtv"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:warden");
            StartWith(players: 0);
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "warden");
            Assert.Equal(5, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Warden").rarity);
            _s.Session.StartRound("Titan", "mansion", 0);
            Assert.Equal(10, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Warden").rarity);
        }

        [Fact]
        public void ShowsAVideoFileToAStillPlayerThenLeaves()
        {
            FlyingTVConfig.PlaybackDurationSeconds.Value = 6f;
            try
            {
                EnemyAI warden = StartWith();
                Assert.True(_s.RunUntil(() => warden.currentBehaviourStateIndex == 3, 10f));
                VideoPlayer video = warden.GetComponent<VideoPlayer>();
                Assert.True(_s.RunUntil(() => video != null && video.isPlaying, 2f));
                Assert.EndsWith("clip.mp4", video.url);
                Assert.True(_s.RunUntil(() => warden.currentBehaviourStateIndex == 5, 10f));
                Assert.True(_s.RunUntil(() => warden == null, 15f));
                Assert.Equal(100, _s.Session.Players[0].health);
            }
            finally
            {
                FlyingTVConfig.PlaybackDurationSeconds.Value = 0f;
            }
        }

        [Fact]
        public void WalkingAwayDuringTheVideoGetsAWarningThenStrikes()
        {
            EnemyAI warden = StartWith();
            PlayerControllerB player = _s.Session.Players[0];
            Assert.True(_s.RunUntil(() => warden.currentBehaviourStateIndex == 3, 10f));
            _s.Session.Run(6f);
            player.transform.position += new Vector3(0f, 0f, -10f);
            Assert.True(_s.RunUntil(() => warden.currentBehaviourStateIndex == 4, 15f));
            Assert.True(_s.RunUntil(() => player.health < 100, 15f));
            Assert.Equal(75, player.health);
        }

        [Fact]
        public void SixHitsMakeItExplodeAndDespawn()
        {
            EnemyAI warden = StartWith(players: 0);
            _s.Session.Run(0.5f);
            for (int i = 0; i < 6; i++)
            {
                warden.HitEnemy(1, null, true);
                _s.Session.Run(0.4f);
            }
            Assert.True(warden.isEnemyDead);
            Assert.True(_s.RunUntil(() => warden == null, 3f));
        }

        [Fact]
        public void DebugKeyAndApiSpawnOnePerInsidePlayer()
        {
            _s.Session.StartRound("Company", players: 2);
            _s.Session.Run(0.1f);
            Assert.Empty(RoundManager.Instance.SpawnedEnemies);
            Input.Press(KeyCode.F10);
            _s.Session.Run(0.1f);
            Assert.Single(RoundManager.Instance.SpawnedEnemies);
            Assert.False(FlyingTVApi.SpawnForPlayer(_s.Session.Players[0]));

            _s.Session.StartRound("Company", players: 2);
            _s.Session.Run(0.1f);
            Assert.True(FlyingTVApi.SpawnForPlayer(_s.Session.Players[0], "clip.mp4", 20f));
            Assert.False(FlyingTVApi.SpawnForPlayer(_s.Session.Players[1]));
            Assert.Equal(0, FlyingTVApi.SpawnForAllLivingPlayers());
            Assert.Single(RoundManager.Instance.SpawnedEnemies);
        }
    }
}
