/*
 * Plays whole rounds in the shared hushdoll session to check the doll as a player meets her. It
 * covers registration, inside spawning, the encounter cycle, speed ramps, executions, claw hits,
 * hearing, head and body turning, ducking, peeking, eye glow, audio, insanity and network
 * ownership. Most tests take a log mark first and then wait for or search log lines after it, so
 * the log is the main thing observed and earlier rounds' lines are skipped. Round starts a fresh
 * round and returns the doll and a player; its named arguments set player count, distance ahead
 * and whether the player watches.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SyroLix.Tests
{
    [Collection("hushdoll")]
    public class HushdollRunTests
    {
        private readonly HushdollSession _s;
        public HushdollRunTests(HushdollSession s) { _s = s; }

        [Fact]
        public void LoadsRegistersAndSpawnsInside()
        {
            // The plugin GUID must be loaded by the BepInEx chainloader, and the enemy registered
            // under the namespaced hushdoll key.
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.creepydoll"));
            Assert.True(_s.Log.Contains("Registered as 'Hushdoll'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:hushdoll");
            // A round must also add her bestiary entry and the hushdoll keyword to the terminal.
            var (doll, _) = _s.Round();
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Hushdoll");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "hushdoll");
            Assert.False(doll.isOutside);
            // She cannot die, and she navigates with the small-spaces size limit.
            Assert.False(Plugin.EnemyType.canDie);
            Assert.Equal(NavSizeLimit.SmallSpaces, Plugin.EnemyType.SizeLimit);
        }

        [Fact]
        public void NoticesStalksRushesIsStunnedSearchesAndRoams()
        {
            // Walks the full cycle. She notices the watching player and stalks; turning away
            // starts the rush; a one-second stun resumes it; the catch kills the player; and with
            // no target she searches, then roams.
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            HushdollSession.Face(player, doll.transform.position, away: true);
            Assert.True(_s.WaitFor(mark, "Stalk -> Rush", 2f));
            doll.SetEnemyStunned(true, 1f, player);
            Assert.True(_s.WaitFor(mark, "Stunned -> Rush", 3f));
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 8f));
            Assert.True(_s.WaitFor(mark, "Search -> Roam", 15f));
            // The exact transition list fixes the order, so an extra or skipped state fails the
            // test. The kill must be logged as the first execution, of kind Catch.
            Assert.Equal(new[] { "Roam -> Notice", "Notice -> Stalk", "Stalk -> Rush", "Rush -> Stunned", "Stunned -> Rush", "Rush -> Search", "Search -> Roam" }, _s.Transitions(mark));
            Assert.True(_s.Logged(mark, "exec start #1 Catch"));
        }

        [Fact]
        public void WalkRampsWhileWatchedCrawlsAfterGraceAndInDarkness()
        {
            int mark = _s.Mark;
            // At 20 m with the player watching, the walk ramps: 0.5 s into Stalk the speed is 0.6
            // to 0.9, and about 5 s in it is 1.6 to 2.0.
            var (doll, player) = _s.Round(metresAhead: 20f);
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            _s.Session.Run(0.5f);
            float early = doll.agent.speed;
            _s.Session.Run(4.5f);
            Assert.InRange(early, 0.6f, 0.9f);
            Assert.InRange(doll.agent.speed, 1.6f, 2.0f);
            // Turning away must not trigger Rush within 0.3 s, but it must within the following
            // second. The crawl then reaches 2.5 or more and settles at 2.8 to 3.4 after another
            // 1.5 s.
            HushdollSession.Face(player, doll.transform.position, away: true);
            _s.Session.Run(0.3f);
            Assert.False(_s.Logged(mark, "Stalk -> Rush"));
            Assert.True(_s.WaitFor(mark, "Stalk -> Rush", 1f));
            Assert.True(_s.RunUntil(() => doll.agent.speed >= 2.5f, 1f));
            _s.Session.Run(1.5f);
            Assert.InRange(doll.agent.speed, 2.8f, 3.4f);

            mark = _s.Mark;
            (doll, player) = _s.Round(metresAhead: 20f);
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            // In the second round, cutting power permanently makes her dark, and that alone must
            // move Stalk to Rush while she is still watched; the reason and both flags are logged.
            RoundManager.Instance.powerOffPermanently = true;
            Assert.True(_s.WaitFor(mark, "Stalk -> Rush", 4f));
            Assert.True(_s.Logged(mark, "dark=true reason=power-off"));
            Assert.True(_s.Logged(mark, "watched=True, dark=True"));
        }

        [Fact]
        public void HushLocksTheWatchersViewAndInputThenKills()
        {
            int mark = _s.Mark;
            // At 6 m the watched doll reaches a Hush execution. The player is bound to her
            // animation with look and move input locked, dies of strangulation within 3 s, and
            // gets input back a tenth of a second later.
            var (doll, player) = _s.Round(metresAhead: 6f);
            Assert.True(_s.RunUntil(() => player.inAnimationWithEnemy == doll, 12f));
            Assert.True(player.disableLookInput && player.disableMoveInput);
            Assert.True(_s.Logged(mark, "exec start #1 Hush"));
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 3f));
            Assert.Equal(CauseOfDeath.Strangulation, player.causeOfDeath);
            _s.Session.Run(0.1f);
            Assert.False(player.disableLookInput || player.disableMoveInput);
        }

        [Fact]
        public void ClawsASidesteppingVictimForFiftyAndTheWatchdogFreesAStuckSlash()
        {
            int mark = _s.Mark;
            // With the player not watching, sidestepping makes her claw instead of catching: one
            // hit of 50 damage, logged for client 0.
            var (doll, player) = _s.Round(watching: false);
            bool Sidestep()
            {
                // Steps across her line of approach at 2.5 m/s, turning back each second.
                Vector3 across = Vector3.Cross(Vector3.up, doll.transform.position - player.transform.position).normalized;
                // The direction flips each whole second of game time, and the step is scaled by
                // deltaTime so the sidestep speed does not depend on frame rate.
                player.transform.position += across * (((int)Time.time % 2 == 0 ? 2.5f : -2.5f) * Time.deltaTime);
                return player.health < 100;
            }
            Assert.True(_s.RunUntil(Sidestep, 12f));
            Assert.Equal(50, player.health);
            Assert.True(_s.Logged(mark, "claw hit applied: clientId=0, damage=50"));

            mark = _s.Mark;
            (doll, player) = _s.Round(watching: false);
            Assert.True(_s.RunUntil(() => Sidestep() || _s.Logged(mark, "slash windup"), 12f));
            doll.StopAllCoroutines();
            Assert.True(_s.WaitFor(mark, "slash latch watchdog: released a slash on player=0", 5f));
        }

        [Fact]
        public void HearsNoisesAndVoicesBehindHerAndInvestigates()
        {
            int mark = _s.Mark;
            // She starts 8 m behind an unwatching player. A loud noise at the player must be
            // heard, lead through Notice to Search, and put her destination within 1 m of the
            // player.
            var (doll, player) = _s.Round(metresAhead: -8f, watching: false);
            _s.Session.Run(0.5f);
            RoundManager.Instance.PlayAudibleNoise(player.transform.position, 20f, 0.9f);
            Assert.True(_s.WaitFor(mark, "observation acquired: player=0, source=noise", 1f));
            Assert.True(_s.WaitFor(mark, "Notice -> Search", 2f));
            Assert.True(_s.RunUntil(() => Vector3.Distance(doll.agent.destination, player.transform.position) < 1f, 1f));

            mark = _s.Mark;
            (doll, player) = _s.Round(metresAhead: -8f, watching: false);
            _s.Session.Run(0.5f);
            player.speakingToWalkieTalkie = true;
            Assert.True(_s.WaitFor(mark, "observation acquired: player=0, source=voice", 2f));
            Assert.True(_s.WaitFor(mark, "Roam -> Notice: reason=heard", 1f));

            (doll, _) = _s.Round(players: 0);
            // With no players she roams: in 6 s she covers 2.5 to 4 m and heads for a spot within
            // 1 m of an inside AI node.
            Vector3 start = doll.transform.position;
            _s.Session.Run(6f);
            Assert.InRange(Vector3.Distance(start, doll.transform.position), 2.5f, 4f);
            Assert.Contains(RoundManager.Instance.insideAINodes, n => Vector3.Distance(n.transform.position, doll.agent.destination) < 1f);
        }
    }
}

namespace SyroLix.Tests
{
    /// <summary>
    /// Checks her visible and audible presence in live rounds in the same shared session.
    /// </summary>
    [Collection("hushdoll")]
    public class HushdollPresenceTests
    {
        private readonly HushdollSession _s;
        public HushdollPresenceTests(HushdollSession s) { _s = s; }

        private static float Off(Transform from, Vector3 to)
        {
            // Flattening both vectors to the ground plane makes the angle purely horizontal, so
            // height differences between head and player do not count.
            Vector3 a = from.forward, b = to - from.position;
            a.y = 0f; b.y = 0f;
            return Vector3.Angle(a, b);
        }

        [Fact]
        public void TurnsHerHeadToTheWatcherRecoversWhenStuckAndDucksUnderALintel()
        {
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            Transform head = HushdollSession.Rig(doll);
            // The player moves 10 m sideways and faces her. Within 2 s her head must be within 10
            // degrees of the player while her body stays more than 30 degrees off, so the head
            // turns on its own.
            player.transform.position += new Vector3(10f, 0f, 0f);
            HushdollSession.Face(player, doll.transform.position);
            Assert.True(_s.RunUntil(() => Off(head, player.transform.position) < 10f && Off(doll.transform, player.transform.position) > 30f, 2f));
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 2f));

            // Debug logs stay on only while she is pinned in place every frame, until the
            // no-progress repath is logged; the finally block turns them off even on failure.
            Plugin.ModConfig.DebugLogs.Value = true;
            try
            {
                Vector3 pin = doll.transform.position;
                Assert.True(_s.RunUntil(() => { doll.transform.position = pin; return _s.Logged(mark, "stage=repath, reason=no-progress"); }, 3f));
            }
            finally { Plugin.ModConfig.DebugLogs.Value = false; }

            // A 4 m beam on the Room layer, 3.3 m up and 30 percent of the way toward the player,
            // lies across her path. She must duck under it and then stand up.
            BoxCollider lintel = new GameObject("Lintel") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>();
            lintel.transform.position = Vector3.Lerp(doll.transform.position, player.transform.position, 0.3f) + Vector3.up * 3.3f;
            lintel.transform.rotation = Quaternion.LookRotation(player.transform.position - doll.transform.position);
            lintel.size = new Vector3(4f, 0.4f, 0.6f);
            Assert.True(_s.WaitFor(mark, "duck begin", 8f));
            Assert.True(_s.WaitFor(mark, "she stands up", 4f));
        }

        [Fact]
        public void PeeksOutOfTheRoomsDoorwayAtAPlayerWhoSlippedBehindTheJamb()
        {
            // The start's room at (0,-200,40): she rushes north along its east wall at the player's back;
            // as she nears the doorway the player slips out of it and stands behind its south jamb.
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            Transform head = HushdollSession.Rig(doll);
            // Warped to z 35.6 facing +z, with the player ahead at 44.5 facing away, she rushes.
            // Once she passes z 36.9 the player jumps to (8, 39), behind the jamb.
            doll.agent.Warp(new Vector3(4f, -200f, 35.6f));
            doll.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            player.transform.position = new Vector3(4f, -200f, 44.5f);
            HushdollSession.Face(player, doll.transform.position, away: true);
            Assert.True(_s.RunUntil(() => doll.transform.position.z >= 36.9f, 4f));
            player.transform.position = new Vector3(8f, -200f, 39f);
            // She must begin a wall-edge peek during Rush and lean. After 0.3 s she must still be
            // between z 37 and 38.5 with her head within 15 degrees of the player, and then she
            // must launch.
            Assert.True(_s.WaitFor(mark, "peek begin: player=0, state=Rush, wall edge", 1f));
            Assert.True(_s.WaitFor(mark, "peek lean", 1f));
            _s.Session.Run(0.3f);
            Assert.InRange(doll.transform.position.z, 37f, 38.5f);
            Assert.InRange(Off(head, player.transform.position), 0f, 15f);
            Assert.True(_s.WaitFor(mark, "peek launch", 2f));
        }

        [Fact]
        public void EyesFlareOnNoticeAndDimWhenStunned()
        {
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            Renderer eyes = doll.transform.Find("EyeGlow").GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            // Reads the red channel of the emissive colour from the eye renderer's first material
            // property block.
            float Glow() { eyes.GetPropertyBlock(block, 0); return block.GetColor(Shader.PropertyToID("_EmissiveColor")).r; }
            Assert.True(_s.WaitFor(mark, "Roam -> Notice", 1f));
            // On Notice the glow flares to exactly 3, and the block is cleared within 2 s. A stun
            // leaves it at 0.3 after 0.7 s.
            Assert.True(_s.RunUntil(() => Glow() == 3f, 0.5f));
            Assert.True(_s.RunUntil(() => !eyes.HasPropertyBlock(), 2f));
            doll.SetEnemyStunned(true, 1f, player);
            _s.Session.Run(0.7f);
            Assert.Equal(0.3f, Glow(), 3);
        }

        [Fact]
        public void TicsSingsHumsUnderAStareAndReactsToAStun()
        {
            // With loose audio installed and no players, she must play a tic_spark one-shot, then
            // a playing source with the first siren clip, and a stun must play stun_hit.
            _s.InstallLooseAudio();
            int mark = _s.Mark;
            var (doll, _) = _s.Round(players: 0);
            AudioSource sfx = doll.creatureSFX;
            Assert.True(_s.RunUntil(() => sfx.lastOneShot?.name == "tic_spark", 9f));
            Assert.True(_s.RunUntil(() => doll.GetComponentsInChildren<AudioSource>().Any(a => a.clip?.name == "hushdoll_siren_1" && a.isPlaying), 15f));
            doll.SetEnemyStunned(true, 1f);
            Assert.True(_s.RunUntil(() => sfx.lastOneShot?.name == "stun_hit", 1f));

            mark = _s.Mark;
            (doll, _) = _s.Round(metresAhead: 20f);
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            Assert.True(_s.RunUntil(() => doll.GetComponentsInChildren<AudioSource>().Any(a => a.clip?.name == "hushdoll_stalk_hum" && a.isPlaying && a.volume > 0f), 3f));
        }

        [Fact]
        public void RaisesInsanityDropsATeleportedTargetAndKeepsHostOwnership()
        {
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            // With the player marked as host, a stalk raises their insanity above 0.4. Teleporting
            // them outside and raising playerTeleportedEvent must drop the target and move her to
            // Search.
            player.isHostPlayerObject = true;
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            Assert.True(player.insanityLevel > 0.4f);
            player.isInsideFactory = false;
            player.transform.position = new Vector3(0f, 0f, -30f);
            StartOfRound.Instance.playerTeleportedEvent.Invoke(player);
            Assert.True(_s.WaitFor(mark, "Stalk -> Search: reason=target gone", 1f));

            // Handing her network object to client 1 must be logged and undone, leaving ownership
            // on client 0.
            doll.NetworkObject.ChangeOwnership(1);
            Assert.True(_s.WaitFor(mark, "owner moved to client 1; restoring server ownership", 1f));
            Assert.Equal(0ul, doll.OwnerClientId);
        }
    }
}
