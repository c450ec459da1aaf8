using System.Reflection;
using BeldaRa.Motion;
using Parts.Tests;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BeldaRa.Tests
{
    /// <summary>
    /// The part loaded once, plus what the blank bundle and the start cannot give: the game's own
    /// Masked enemy type, and the capture box authored on the Choir's prefab.
    /// </summary>
    public sealed class ChoirSession : PartSession
    {
        public ChoirSession() : base(typeof(Plugin))
        {
            EngineLoop.CreatingAssets = true;
            var masked = new GameObject("MaskedPlayerEnemy", typeof(NetworkObject), typeof(MaskedPlayerEnemy));
            EngineLoop.CreatingAssets = false;
            Masked = ScriptableObject.CreateInstance<EnemyType>();
            Masked.enemyName = "Masked";
            Masked.enemyPrefab = masked;
            Masked.MaxCount = 10;
            ChoirMotion motion = Plugin.EnemyType.enemyPrefab.GetComponent<ChoirMotion>();
            typeof(ChoirMotion).GetField("_captureCenter", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(motion, new Vector3(0f, 1f, 2.5f));
            typeof(ChoirMotion).GetField("_captureHalfExtents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(motion, new Vector3(1f, 1f, 1.5f));
        }

        public EnemyType Masked { get; }
    }

    [CollectionDefinition("choir")]
    public sealed class ChoirCollection : ICollectionFixture<ChoirSession> { }
}
