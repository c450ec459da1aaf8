using System;
using GameNetcodeStuff;
using Host;
using Parts.Tests;
using SelroDor;
using UnityEngine;
using Xunit;

namespace SelroDor.Tests
{
    /// <summary>
    /// The part loaded once through the loader stand-in, as the start does, from a config a user
    /// left behind: the two retired keys, one customised, and decision logging on.
    /// </summary>
    public sealed class CrestfowlSession : PartSession
    {
        public CrestfowlSession() : base(typeof(Plugin), "zenririx.lethalcompany.crestfowl.cfg",
            "[Abilities]\nCrouchCalmSeconds = 6\nCalmDurationSeconds = 90\n\n[Diagnostics]\nDebugLogs = true\n") { }

        /// <summary>A round outside with the given players standing still; the bird waits 8 m in front of Player0.</summary>
        public (CrestfowlAI Bird, PlayerControllerB Player) Round(int players = 1, float metres = 8f)
        {
            Session.PlayersWalk = false;
            Session.StartRound("Experimentation", "facility", players, 1234, true);
            var bird = (CrestfowlAI)Assert.Single(Session.Enemies);
            PlayerControllerB player = Session.Players[0];
            Place(player, bird, metres);
            return (bird, player);
        }

        /// <summary>The player walks (at a user's pace, not a teleport) to the given distance in front of the bird, facing it.</summary>
        public void Walk(PlayerControllerB player, CrestfowlAI bird, float metres, float speed = 1f)
        {
            Vector3 target = bird.transform.position + bird.transform.forward * metres;
            while (Vector3.Distance(player.transform.position, target) > 0.01f)
            {
                player.transform.position = Vector3.MoveTowards(player.transform.position, target, speed * GameSession.FrameSeconds);
                Session.Run(GameSession.FrameSeconds);
            }
            player.transform.rotation = Quaternion.LookRotation(bird.transform.position - player.transform.position);
        }

        /// <summary>Puts the player in front of the bird, facing it.</summary>
        public static void Place(PlayerControllerB player, CrestfowlAI bird, float metres)
        {
            player.transform.position = bird.transform.position + bird.transform.forward * metres;
            player.transform.rotation = Quaternion.LookRotation(bird.transform.position - player.transform.position);
        }

        /// <summary>Runs frames until the condition holds, pressing the keys before each; true if it held.</summary>
        public bool RunUntil(Func<bool> condition, float maxSeconds, params KeyCode[] held)
        {
            for (float t = 0f; t < maxSeconds; t += GameSession.FrameSeconds)
            {
                if (condition()) return true;
                foreach (KeyCode key in held) Input.Press(key);
                Session.Run(GameSession.FrameSeconds);
            }
            return condition();
        }
    }

    [CollectionDefinition("crestfowl")]
    public sealed class CrestfowlCollection : ICollectionFixture<CrestfowlSession> { }
}
