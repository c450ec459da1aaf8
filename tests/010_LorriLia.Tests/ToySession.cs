using System.Linq;
using GameNetcodeStuff;
using LorriLia;
using Host;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace LorriLia.Tests
{
    public sealed class ToySession : PartSession
    {
        public ToySession() : base(typeof(Plugin)) { Plugin.ModConfig.DebugLogs.Value = true; }

        /// <summary>Lands with the kind pinned and returns the one toy the round spawned.</summary>
        public ToyZombieAI Start(string kind, int players = 2, bool walk = true)
        {
            Plugin.ModConfig.ForceKind.Value = kind;
            // One frame with the last round's lights put away, so none is still on record as lit.
            foreach (PlayerControllerB p in Session.Players) if (p != null) p.currentlyHeldObjectServer = null;
            Session.Run(GameSession.FrameSeconds);
            Session.PlayersWalk = walk;
            Session.StartRound("Experimentation", players: players);
            return (ToyZombieAI)Assert.Single(Session.Enemies);
        }

        public PlayerControllerB Player => Session.Players[0];

        /// <summary>Puts a lit flashlight in the player's hand.</summary>
        public static FlashlightItem GiveLight(PlayerControllerB player, bool on = true)
        {
            FlashlightItem light = new GameObject("Flashlight").AddComponent<FlashlightItem>();
            light.isHeld = true;
            light.playerHeldBy = player;
            light.isBeingUsed = on;
            player.currentlyHeldObjectServer = light;
            return light;
        }

        /// <summary>Whether a source on the toy or its children last played a clip of this name.</summary>
        public static bool Played(Component toy, string clip) =>
            toy.GetComponentsInChildren<AudioSource>(true).Any(s => s.clip?.name == clip || s.lastOneShot?.name == clip);
    }

    [CollectionDefinition("toys")]
    public sealed class ToyCollection : ICollectionFixture<ToySession> { }
}
