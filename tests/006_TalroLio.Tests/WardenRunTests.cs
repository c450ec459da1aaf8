/*
 * Runs the warden in simulated rounds through its own PartSession fixture. The tests cover
 * registration and spawn weight, the video check on a still or walking player, the greeting, the
 * noise search, hunting a lost target, damage stages and the explosion, and the debug key and
 * public spawn API. StartWith starts Experimentation with the chosen player count, walking, and
 * whether the first player starts outside, then returns the single enemy or null. Tests that
 * change the static FlyingTVConfig put the value back in finally, because the session is shared.
 */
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
        /// <summary>
        /// Makes a videos folder in the session's config directory holding a 16-byte clip.mp4 and
        /// points VideoDirectory at it; the tests check only the chosen url, not what plays.
        /// </summary>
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

        private EnemyAI StartWith(int players = 2, bool walk = false, bool outsideFirst = false)
        {
            _s.Session.StartRound("Experimentation", players: players, outsideFirst: outsideFirst);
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
            // Rarity is 5 on Experimentation and 10 on Titan with the mansion interior.
            Assert.Equal(5, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Warden").rarity);
            _s.Session.StartRound("Titan", "mansion", 0);
            Assert.Equal(10, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Warden").rarity);
        }

        [Fact]
        public void ShowsAVideoFileToAStillPlayerThenLeaves()
        {
            // A 6 s playback keeps the test short; the finally block puts it back to 0.
            FlyingTVConfig.PlaybackDurationSeconds.Value = 6f;
            try
            {
                EnemyAI warden = StartWith();
                // Sequence: state 3 within 10 s, the warden's VideoPlayer playing clip.mp4, state
                // 5 within 10 s, then the object destroyed within 15 s, with the still player
                // never hurt.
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
            // Six seconds into state 3, the player is moved 10 units along -z. The warden must
            // then reach state 4 and strike once, leaving 75 health.
            _s.Session.Run(6f);
            player.transform.position += new Vector3(0f, 0f, -10f);
            Assert.True(_s.RunUntil(() => warden.currentBehaviourStateIndex == 4, 15f));
            Assert.True(_s.RunUntil(() => player.health < 100, 15f));
            Assert.Equal(75, player.health);
        }

        [Fact]
        public void GreetsThePlayerItApproachesBeforeItsCheck()
        {
            var warden = (FlyingTVAi)StartWith();
            // The greeting is detected through lastOneShot on creatureVoice and must play while
            // the warden is still in state 1 or 2.
            Assert.True(_s.RunUntil(() => warden.creatureVoice.lastOneShot == warden.greetingsClip, 10f));
            Assert.InRange(warden.currentBehaviourStateIndex, 1, 2);
        }

        [Fact]
        public void ARoamingWardenSearchesWhereItHeardANoise()
        {
            // Its one player is outside: nobody inside is seen.
            EnemyAI warden = StartWith(players: 1, outsideFirst: true);
            _s.Session.Run(1f);
            // A noise 16 units along -z at depth -200 with radius 25 must draw it to within 9
            // units within 8 s; FlatDistance ignores height, so hovering does not count against
            // it.
            Vector3 noise = new Vector3(warden.transform.position.x, -200f, warden.transform.position.z - 16f);
            RoundManager.Instance.PlayAudibleNoise(noise, 25f, 1f);
            Assert.True(_s.RunUntil(() => FlatDistance(warden.transform.position, noise) < 9f, 8f));
        }

        [Fact]
        public void AHuntThatLosesSightFliesToWhereItLastSawTheTarget()
        {
            EnemyAI warden = StartWith(players: 1);
            PlayerControllerB player = _s.Session.Players[0];
            _s.Session.Run(0.5f);
            // A hit from the player puts it in state 4 at once, before any simulation step.
            warden.HitEnemy(1, player, true);
            Assert.Equal(4, warden.currentBehaviourStateIndex);
            // The player slips into the room behind its walls.
            Vector3 lastSeen = player.transform.position;
            // With the player moved to (0, -200, 40), it must reach within 1.5 units of the last
            // seen point within 10 s and stay in state 4.
            player.transform.position = new Vector3(0f, -200f, 40f);
            Assert.True(_s.RunUntil(() => FlatDistance(warden.transform.position, lastSeen) < 1.5f, 10f));
            Assert.Equal(4, warden.currentBehaviourStateIndex);
        }

        private static float FlatDistance(Vector3 a, Vector3 b) => Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;

        [Fact]
        public void HitsRaiseItsSmokeThenSixMakeItExplodeKnockingBackTheLocalPlayer()
        {
            // Its one player is outside: it only roams.
            EnemyAI warden = StartWith(players: 1, outsideFirst: true);
            PlayerControllerB player = _s.Session.Players[0];
            AudioSource smoke = warden.transform.Find("FlyingTVSmokeLoop").GetComponent<AudioSource>();
            _s.Session.Run(0.5f);
            // Five hits, 0.4 s apart: after hit i the smoke loop plays at volume 0.2 + 0.1 i, so
            // 0.3 after the first hit and 0.7 after the fifth.
            for (int i = 1; i <= 5; i++)
            {
                warden.HitEnemy(1, null, true);
                _s.Session.Run(0.4f);
                // Each hit it survives raises its damage stage: the smoke loop plays louder.
                Assert.True(smoke.isPlaying);
                Assert.Equal(0.2f + 0.1f * i, smoke.volume, 3);
            }
            // The last hit lands with the local player 4 m east of it.
            player.transform.position = warden.transform.position + new Vector3(4f, 0f, 0f);
            // The sixth hit kills it: the player 4 units east gets externalForces with x above 20
            // and positive y, and the object is gone within 3 s.
            warden.HitEnemy(1, null, true);
            _s.Session.Run(0.4f);
            Assert.True(warden.isEnemyDead);
            Assert.True(player.externalForces.x > 20f && player.externalForces.y > 0f);
            Assert.True(_s.RunUntil(() => warden == null, 3f));
        }

        [Fact]
        public void DebugKeyAndApiSpawnOnePerInsidePlayer()
        {
            // A Company round with 2 players spawns nothing by itself; F10 spawns exactly one
            // warden, and SpawnForPlayer for the first player is then refused.
            _s.Session.StartRound("Company", players: 2);
            _s.Session.Run(0.1f);
            Assert.Empty(RoundManager.Instance.SpawnedEnemies);
            Input.Press(KeyCode.F10);
            _s.Session.Run(0.1f);
            Assert.Single(RoundManager.Instance.SpawnedEnemies);
            Assert.False(FlyingTVApi.SpawnForPlayer(_s.Session.Players[0]));

            // In a fresh round, SpawnForPlayer with a clip name and 20 s succeeds for the first
            // player but is refused for the second, and SpawnForAllLivingPlayers adds none,
            // leaving a single enemy.
            _s.Session.StartRound("Company", players: 2);
            _s.Session.Run(0.1f);
            Assert.True(FlyingTVApi.SpawnForPlayer(_s.Session.Players[0], "clip.mp4", 20f));
            Assert.False(FlyingTVApi.SpawnForPlayer(_s.Session.Players[1]));
            Assert.Equal(0, FlyingTVApi.SpawnForAllLivingPlayers());
            Assert.Single(RoundManager.Instance.SpawnedEnemies);
        }
    }
}
