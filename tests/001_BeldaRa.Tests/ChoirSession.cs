using System.Linq;
using System.Reflection;
using BeldaRa.Motion;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace BeldaRa.Tests
{
    /// <summary>
    /// The part loaded once, plus what the blank bundle cannot give: the capture box authored on
    /// the Choir's prefab.
    /// </summary>
    public sealed class ChoirSession : PartSession
    {
        public ChoirSession() : base(typeof(Plugin))
        {
            ChoirMotion motion = Plugin.EnemyType.enemyPrefab.GetComponent<ChoirMotion>();
            typeof(ChoirMotion).GetField("_captureCenter", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(motion, new Vector3(0f, 1f, 2.5f));
            typeof(ChoirMotion).GetField("_captureHalfExtents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(motion, new Vector3(1f, 1f, 1.5f));
        }

        /// <summary>The game's own Masked type, as the round's level lists it.</summary>
        public EnemyType Masked => Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Masked").enemyType;
    }

    [CollectionDefinition("choir")]
    public sealed class ChoirCollection : ICollectionFixture<ChoirSession> { }
}
