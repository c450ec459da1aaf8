// Test helper: the part loaded once, and the ship's map monitor for the TV Locust (the start's
// round has the walled room at (0, -200, 40) that the TV is placed in).
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using Parts.Tests;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SydeRio.Tests
{
    public sealed class LocustSession : PartSession
    {
        public static readonly Vector3 Room = new Vector3(0f, -200f, 40f);

        public LocustSession() : base(typeof(Plugin)) { }

        public PlayerControllerB Player => Session.Players[0];

        /// <summary>A round with the room; the charge fills in `emerge` seconds; players stand still.</summary>
        public EnemyAI StartRound(float emerge = 10f, int players = 2, string switchOffs = "60,40,25,15", float nobodyInside = 60f)
        {
            Plugin.ModConfig.EmergeSeconds.Value = emerge;
            Plugin.ModConfig.SwitchOffSeconds.Value = switchOffs;
            Plugin.ModConfig.NobodyInsideSeconds.Value = nobodyInside;
            _mark = Log.Lines.Length;
            Session.StartRound("Experimentation", "facility", players);
            Session.PlayersWalk = false;
            return Session.Enemies[0];
        }

        public GameObject Tv => GameObject.Find("LocustTV (broadcast)");

        private int _mark;

        /// <summary>Whether the plug-ins logged this since the round started.</summary>
        public bool Logged(string text) => Log.Lines.Skip(_mark).Any(l => l.Contains(text));

        /// <summary>Runs until the Locust is out of its TV and roaming.</summary>
        public void RunUntilHunting(EnemyAI locust) => Assert.True(RunUntil(() => locust.currentBehaviourStateIndex == (int)LocustState.Roam, 30f));

        public void Stand(PlayerControllerB p, Vector3 at, Vector3 facing)
        {
            p.transform.position = at;
            p.transform.rotation = Quaternion.LookRotation(facing);
        }

        /// <summary>The ship at (0, 0, -30) with its map monitor laid out as the game's.</summary>
        public static void BuildShip()
        {
            var mesh = new Mesh();
            mesh.SetSubMesh(1, new SubMeshDescriptor { vertexCount = 8 });
            mesh.SetSubMesh(2, new SubMeshDescriptor { vertexCount = 8 });
            var screen = new GameObject("MapScreen");
            screen.AddComponent<MeshFilter>().sharedMesh = mesh;
            var camera = new GameObject("MapCamera").AddComponent<ManualCameraRenderer>();
            camera.mesh = screen.AddComponent<MeshRenderer>();
            camera.materialIndex = 1;
            StartOfRound.Instance.mapScreen = camera;
            StartOfRound.Instance.elevatorTransform = new GameObject("Ship").transform;
            StartOfRound.Instance.elevatorTransform.position = new Vector3(0f, 0f, -30f);
        }
    }

    [CollectionDefinition("locust")]
    public sealed class LocustCollection : ICollectionFixture<LocustSession> { }
}
