// Test helper: the part loaded once, and what a round's interior and ship hold for the TV
// Locust: one walled room at (0, -200, 40) with its doorway east, out of the players' sight and
// far from the main entrance, an interact icon in the scene, and the ship's map monitor.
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
            BuildRoom();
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

        private static void BuildRoom()
        {
            var dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon = dungeon;
            var tile = new GameObject("Room").AddComponent<Tile>();
            tile.transform.SetParent(dungeon.transform);
            tile.Bounds = new Bounds(Room + Vector3.up * 2f, new Vector3(10f, 4f, 10f));
            var door = new GameObject("Doorway").AddComponent<Doorway>();
            door.transform.position = Room + new Vector3(5f, 0f, 0f);
            tile.UsedDoorways.Add(door);
            Wall(new Vector3(0f, 2f, -5f), new Vector3(10f, 4f, 0.2f));
            Wall(new Vector3(0f, 2f, 5f), new Vector3(10f, 4f, 0.2f));
            Wall(new Vector3(-5f, 2f, 0f), new Vector3(0.2f, 4f, 10f));
            Wall(new Vector3(5f, 2f, -3.25f), new Vector3(0.2f, 4f, 3.5f));
            Wall(new Vector3(5f, 2f, 3.25f), new Vector3(0.2f, 4f, 3.5f));
            var entrance = new GameObject("MainEntrance").AddComponent<EntranceTeleport>();
            entrance.transform.position = new Vector3(0f, -200f, -5f);
            new GameObject("Switch").AddComponent<InteractTrigger>().hoverIcon = Sprite.Create(null, default, default);
        }

        private static void Wall(Vector3 offset, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
            wall.transform.position = Room + offset;
            wall.AddComponent<BoxCollider>().size = size;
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
