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
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.creepydoll"));
            Assert.True(_s.Log.Contains("Registered as 'Hushdoll'"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:hushdoll");
            var (doll, _) = _s.Round();
            Assert.Contains(_s.Session.Terminal.enemyFiles, n => n.creatureName == "Hushdoll");
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "hushdoll");
            Assert.False(doll.isOutside);
            Assert.False(Plugin.EnemyType.canDie);
            Assert.Equal(NavSizeLimit.SmallSpaces, Plugin.EnemyType.SizeLimit);
        }

        [Fact]
        public void NoticesStalksRushesIsStunnedSearchesAndRoams()
        {
            int mark = _s.Mark;
            var (doll, player) = _s.Round();
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            HushdollSession.Face(player, doll.transform.position, away: true);
            Assert.True(_s.WaitFor(mark, "Stalk -> Rush", 2f));
            doll.SetEnemyStunned(true, 1f, player);
            Assert.True(_s.WaitFor(mark, "Stunned -> Rush", 3f));
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 8f));
            Assert.True(_s.WaitFor(mark, "Search -> Roam", 15f));
            Assert.Equal(new[] { "Roam -> Notice", "Notice -> Stalk", "Stalk -> Rush", "Rush -> Stunned", "Stunned -> Rush", "Rush -> Search", "Search -> Roam" }, _s.Transitions(mark));
            Assert.True(_s.Logged(mark, "exec start #1 Catch"));
        }

        [Fact]
        public void WalkRampsWhileWatchedCrawlsAfterGraceAndInDarkness()
        {
            int mark = _s.Mark;
            var (doll, player) = _s.Round(metresAhead: 20f);
            Assert.True(_s.WaitFor(mark, "Notice -> Stalk", 3f));
            _s.Session.Run(0.5f);
            float early = doll.agent.speed;
            _s.Session.Run(4.5f);
            Assert.InRange(early, 0.6f, 0.9f);
            Assert.InRange(doll.agent.speed, 1.6f, 2.0f);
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
            RoundManager.Instance.powerOffPermanently = true;
            Assert.True(_s.WaitFor(mark, "Stalk -> Rush", 4f));
            Assert.True(_s.Logged(mark, "dark=true reason=power-off"));
            Assert.True(_s.Logged(mark, "watched=True, dark=True"));
        }

        [Fact]
        public void HushLocksTheWatchersViewAndInputThenKills()
        {
            int mark = _s.Mark;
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
            var (doll, player) = _s.Round(watching: false);
            bool Sidestep()
            {
                // Steps across her line of approach at 2.5 m/s, turning back each second.
                Vector3 across = Vector3.Cross(Vector3.up, doll.transform.position - player.transform.position).normalized;
                player.transform.position += across * (((int)Time.time % 2 == 0 ? 2.5f : -2.5f) * Time.deltaTime);
                return player.health < 100;
            }
            Assert.True(_s.RunUntil(Sidestep, 12f));
            Assert.True(player.health == 50, string.Join("\n", _s.Log.Lines.Skip(mark).Where(l => l.Contains("combat") || l.Contains("encounter"))));
            Assert.True(_s.Logged(mark, "claw hit applied: clientId=0, damage=50"));

            mark = _s.Mark;
            (doll, player) = _s.Round(watching: false);
            Assert.True(_s.RunUntil(() => Sidestep() || _s.Logged(mark, "slash windup"), 12f));
            doll.StopAllCoroutines();
            Assert.True(_s.WaitFor(mark, "slash latch watchdog: released a slash on player=0", 5f), string.Join("\n", _s.Log.Lines.Skip(mark).Where(l => l.Contains("combat") || l.Contains("encounter"))));
        }

        [Fact]
        public void HearsNoisesAndVoicesBehindHerAndInvestigates()
        {
            int mark = _s.Mark;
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
            Vector3 start = doll.transform.position;
            _s.Session.Run(6f);
            Assert.InRange(Vector3.Distance(start, doll.transform.position), 2.5f, 4f);
            Assert.Contains(RoundManager.Instance.insideAINodes, n => Vector3.Distance(n.transform.position, doll.agent.destination) < 1f);
        }
    }
}
