using GameNetcodeStuff;
using LorriLia;
using UnityEngine;
using Xunit;

namespace LorriLia.Tests
{
    [Collection("toys")]
    public class ToyRunTests
    {
        private readonly ToySession _s;
        public ToyRunTests(ToySession s) { _s = s; }

        [Fact]
        public void NoticesAWalkingPlayerChasesHitsThenExecutesHoldingViewAndInput()
        {
            ToyZombieAI toy = _s.Start("BoBiGo");
            PlayerControllerB player = _s.Player;
            Assert.True(_s.RunUntil(() => toy.Target == player, 30f));
            Assert.Equal(ToyState.Chasing, toy.State);
            Assert.True(_s.RunUntil(() => player.health < 100, 5f));
            Assert.InRange(player.health, 80, 90);
            Assert.True(_s.RunUntil(() => toy.State == ToyState.Executing, 15f));
            Transform view = toy.Visual.Attachment("tag_camera_attach");
            Assert.True(_s.RunUntil(() => Vector3.Distance(player.gameplayCamera.transform.position, view.position) < 0.05f, 0.5f));
            Assert.True(player.disableMoveInput && player.disableLookInput);
            Assert.True(_s.RunUntil(() => player.isPlayerDead, 3f));
            Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
            Assert.False(player.disableMoveInput);
            Assert.True(_s.Log.Contains("execution ended on Player0 (client 0): finished: the victim died"), string.Join("\n", _s.Log.Lines));
        }

        [Fact]
        public void UnseenStillPlayerIsMarkedByNoiseAndTheToyInvestigates()
        {
            ToyZombieAI toy = _s.Start("BoBiGo", players: 1, walk: false);
            _s.Session.Run(1f);
            Assert.Null(toy.Target);
            Vector3 noise = _s.Player.transform.position + new Vector3(1f, 0f, 0f);
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 1f);
            Assert.True(_s.RunUntil(() => toy.Target == _s.Player, 2f));
            Assert.True(_s.Log.Contains("noticed (Marked)"));
        }
    }
}
