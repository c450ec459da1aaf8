/*
 * Drives simulated rounds through the shared ToySession fixture and follows one toy through a
 * chain of states per test: noticing, chasing, executing, flinching, stun and flight, peeking, and
 * death with revive. Start spawns a toy of the named kind, and RunUntil advances simulated time
 * until the condition holds or the given number of seconds runs out. Each test then checks what
 * the game objects show (player health, input locks, camera position, nav agent speed and
 * destination, audio) alongside the lines the AI writes to the shared log. Tests that change
 * config values set them back in finally blocks, because the next test sees the same config.
 */
using System.Linq;
using GameNetcodeStuff;
using LorriLia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LorriLia.Tests
{
    /// <summary>
    /// Every class in the "toys" collection gets the same ToySession instance and runs one after
    /// another, so spawned objects and config left by one test are still there for the next.
    /// </summary>
    [Collection("toys")]
    public class ToyRunTests
    {
        private readonly ToySession _s;
        public ToyRunTests(ToySession s) { _s = s; }

        [Fact]
        public void NoticesAWalkingPlayerChasesHitsThenExecutesHoldingViewAndInput()
        {
            // Start is called without walk: false here, and the test expects the player to wander
            // into the toy's view, so this first wait allows up to 30 simulated seconds.
            ToyZombieAI toy = _s.Start("BoBiGo");
            PlayerControllerB player = _s.Player;
            Assert.True(_s.RunUntil(() => toy.Target == player, 30f));
            Assert.Equal(ToyState.Chasing, toy.State);
            Assert.True(_s.RunUntil(() => player.health < 100, 5f));
            // The first hit must take the player from 100 down to between 80 and 90, so it deals
            // 10 to 20 damage.
            Assert.InRange(player.health, 80, 90);
            Assert.True(_s.RunUntil(() => toy.State == ToyState.Executing, 15f));
            Transform view = toy.Visual.Attachment("tag_camera_attach");
            // During an execution the player's camera is expected to reach the toy's
            // "tag_camera_attach" point, within 5 cm, inside half a second.
            Assert.True(_s.RunUntil(() => Vector3.Distance(player.gameplayCamera.transform.position, view.position) < 0.05f, 0.5f));
            Assert.True(player.disableMoveInput && player.disableLookInput);
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 3f));
            Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
            // Input must be locked while the execution runs and released again once the victim is
            // dead.
            Assert.False(player.disableMoveInput);
            Assert.True(_s.RunUntil(() => _s.Log.Contains("execution ended on Player0 (client 0): finished: the victim died"), 1f));
        }

        [Fact]
        public void PatrolsAndNoiseMarksAnUnseenPlayerOrIsInvestigated()
        {
            // walk: false keeps the player still, and the one idle second with no target shows
            // that only the noise below can draw the toy.
            ToyZombieAI toy = _s.Start("BoBiGo", players: 1, walk: false);
            _s.Session.Run(1f);
            Assert.Null(toy.Target);
            Vector3 noise = _s.Player.transform.position + new Vector3(1f, 0f, 0f);
            // The noise is 1 m from the player, with range 20 and loudness 1, so the toy should
            // mark that player without having seen them.
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 1f);
            Assert.True(_s.RunUntil(() => toy.Target == _s.Player, 2f));
            Assert.True(_s.Log.Contains("noticed (Marked)"));

            // With no players, the second toy has nothing to mark, so it must roam more than 2 m
            // in 4 s and then investigate a noise 10 m away, heading to a point within 1.5 m of
            // it.
            toy = _s.Start("BoBiGo", players: 0);
            Vector3 start = toy.transform.position;
            _s.Session.Run(4f);
            Assert.Equal(ToyState.Roaming, toy.State);
            Assert.True(Vector3.Distance(start, toy.transform.position) > 2f);
            noise = toy.transform.position + new Vector3(10f, 0f, 0f);
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 1f);
            Assert.True(_s.RunUntil(() => toy.State == ToyState.Investigating, 2f));
            Assert.True(Vector3.Distance(toy.agent.destination, noise) < 1.5f);
        }

        [Fact]
        public void FlinchesWhenHitAndALightSwitchedOnStunsItThenItFleesToHide()
        {
            ToyZombieAI toy = _s.Start("Toplush", players: 1, walk: false);
            PlayerControllerB player = _s.Player;
            // The test waits until the toy is moving before the hit, so the flinch shows up as
            // speed dropping to 0.
            Assert.True(_s.RunUntil(() => toy.agent.speed > 0f, 5f));
            toy.HitEnemy(1, player);
            Assert.True(_s.Log.Contains("flinched at Player0 (client 0)'s hit: holds 0.33 s, health 1 left"));
            // The hit holds the toy for 0.33 s: at 0.2 s it is still stopped, and by 0.5 s in
            // total it is moving again.
            _s.Session.Run(0.2f);
            Assert.Equal(0f, toy.agent.speed);
            Assert.True(_s.RunUntil(() => toy.agent.speed > 0f, 0.3f));

            // The light starts off, so switching it on is the only thing that can stun the toy.
            FlashlightItem light = ToySession.GiveLight(player, on: false);
            // The toy is placed 6 m from the player along +z.
            toy.agent.Warp(player.transform.position + new Vector3(0f, 0f, 6f));
            _s.Session.Run(0.1f);
            light.isBeingUsed = true;
            Assert.True(_s.RunUntil(() => toy.State == ToyState.Stunned, 0.5f));
            Assert.True(_s.RunUntil(() => ToySession.Played(toy, "tz_toplush_stun"), 0.2f));
            Vector3 held = toy.transform.position;
            _s.Session.Run(1.5f);
            // A stunned toy must not move at all during the 1.5 s, so the positions are compared
            // exactly.
            Assert.Equal(held, toy.transform.position);
            Assert.True(_s.RunUntil(() => toy.State == ToyState.Fleeing, 1f));
            // After the stun the toy flees to a hiding spot more than 10 m from the player.
            Assert.True(Vector3.Distance(toy.agent.destination, player.transform.position) > 10f);
        }

        [Fact]
        public void PeeksAroundTheWallEdgeAheadOfItsTargetAndIsPunishedWhenWatched()
        {
            ToyZombieAI toy = _s.Start("BoBiGo", players: 1, walk: false);
            PlayerControllerB player = _s.Player;
            // The player faces -z. The floor below has its top at y -200, and the wall spans x -30
            // to 2 and z -6.2 to -5.8, so its open end is at x 2.
            player.transform.rotation = Quaternion.LookRotation(Vector3.back);
            Wall(new Vector3(0f, -201f, 0f), new Vector3(80f, 2f, 80f));
            Wall(new Vector3(-14f, -198.25f, -6f), new Vector3(32f, 3.5f, 0.4f));
            // A 60 degree peek look angle is set for this test only and reset to 0 in the finally
            // block.
            Plugin.ModConfig.PeekLookAngle.Value = 60f;
            try
            {
                _s.Session.Run(0.5f);
                RoundManager.Instance.PlayAudibleNoise(player.transform.position, 20f, 1f);
                Assert.True(_s.RunUntil(() => toy.State == ToyState.Peeking, 2f));
                // Peeking means coming just past the wall's end: z beyond -6.2 with x between 2
                // and 3.
                Assert.True(_s.RunUntil(() => toy.transform.position.z < -6.2f, 1f));
                Assert.InRange(toy.transform.position.x, 2f, 3f);
                // The player is looking towards -z, the side the toy peeks out on, so it is
                // watched; the toy must drop its target and log "peek caught".
                Assert.True(_s.RunUntil(() => toy.Target == null, 4f));
                Assert.True(_s.Log.Contains("peek caught"));
            }
            finally { Plugin.ModConfig.PeekLookAngle.Value = 0f; }
        }

        /// <summary>
        /// Adds a bare BoxCollider at scale 1 with no renderer, so size is in world metres and the
        /// wall only blocks physics and sight checks.
        /// </summary>
        private static void Wall(Vector3 center, Vector3 size)
        {
            BoxCollider box = new GameObject("Wall").AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }

        [Fact]
        public void DiesLimpAndGetsUpAgainOnlyWhenTheReviveRollSucceeds()
        {
            ToyZombieAI toy = _s.Start("BoBiGo", players: 0);
            // The revive chance and delay are forced for the test, then reset in finally to 25 and
            // 15.
            Plugin.ModConfig.ReviveChancePercent.Value = 100;
            Plugin.ModConfig.ReviveDelaySeconds.Value = 1f;
            try
            {
                _s.Session.Run(0.5f);
                // Four 1-damage hits kill this toy; after reviving, its enemyHP is back at 4.
                for (int i = 0; i < 4; i++) toy.HitEnemy(1);
                Assert.True(_s.RunUntil(() => toy.isEnemyDead && toy.State == ToyState.Dead, 0.5f));
                // A disabled Animator is what leaves the body limp while it is dead.
                Assert.False(toy.Visual.Animator.enabled);
                Assert.True(_s.Log.Contains("against 100%: revives in 1 s"));
                Assert.True(_s.RunUntil(() => toy.State == ToyState.Roaming, 1.5f));
                Assert.False(toy.isEnemyDead);
                Assert.True(toy.Visual.Animator.enabled);
                Assert.Equal(4, toy.enemyHP);

                // A 0% roll must leave the toy dead even after 3 s, well past the 1 s delay.
                Plugin.ModConfig.ReviveChancePercent.Value = 0;
                for (int i = 0; i < 4; i++) toy.HitEnemy(1);
                Assert.True(_s.RunUntil(() => toy.State == ToyState.Dead, 0.5f));
                _s.Session.Run(3f);
                Assert.Equal(ToyState.Dead, toy.State);
                Assert.True(_s.Log.Contains("against 0%: stays dead"));
            }
            finally
            {
                Plugin.ModConfig.ReviveChancePercent.Value = 25;
                Plugin.ModConfig.ReviveDelaySeconds.Value = 15f;
            }
        }

        [Fact]
        public void TheHuntedPlayerSeesNoiseAtTheScreenEdgeHearsAmbienceAndTheHitScript()
        {
            ToyZombieAI toy = _s.Start("BoBiGo");
            Assert.True(_s.RunUntil(() => toy.Target == _s.Player, 30f));
            _s.Session.Run(0.5f);
            RawImage[] edges = Object.FindObjectsOfType<RawImage>();
            // The edge noise uses three RawImages named Down, Left and Right, and at least one
            // must be visible (alpha above 0) while the player is hunted.
            Assert.Equal(new[] { "Down", "Left", "Right" }, edges.Select(e => e.name).OrderBy(n => n));
            Assert.Contains(edges, e => e.color.a > 0f);
            AudioSource[] loops = Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying && a.loop).ToArray();
            Assert.Contains(loops, a => a.clip.name == "tz_ambiencefull_short");
            Assert.Contains(loops, a => a.clip.name == "wav_targetactor_ambience");
            Assert.True(_s.RunUntil(() => _s.Player.health < 100, 5f));
            // Within 0.2 s of the player losing health, one of the toy's child AudioSources must
            // have played a one-shot whose clip name starts with "attack_hit".
            Assert.True(_s.RunUntil(() => toy.GetComponentsInChildren<AudioSource>().Any(a => a.lastOneShot?.name.StartsWith("attack_hit") == true), 0.2f));
        }
    }
}
