// Test fixture: the part loaded once through the loader stand-in, with the art the blank bundle
// lacks handed in as the bundle loads (the robot's animator clips, with walk clips that stride),
// an interior of rooms built as the level generates, for the bodies to stand in, with a one-exit
// cell behind a door, and the optional gore add-on among the plug-ins.
using System;
using System.Linq;
using BrataVex;
using HarmonyLib;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests
{
    public sealed class Type05Session : PartSession
    {
        // Runs before the base constructor loads the part.
        private readonly bool _art = TestArt.Install();

        public Type05Session() : base(typeof(Plugin)) { }
    }

    // The optional gore add-on, found by the loader among the plug-ins beside the part.
    [BepInEx.BepInPlugin("com.zenririx.bloodfx", "BloodFX", "1.0.0")]
    public sealed class BloodFxAddOn : BepInEx.BaseUnityPlugin { }

    [CollectionDefinition("type05")]
    public sealed class Type05Collection : ICollectionFixture<Type05Session> { }

    internal static class TestArt
    {
        private static bool s_Installed;

        internal static bool Install()
        {
            if (s_Installed) return true;
            s_Installed = true;
            var harmony = new Harmony("tests.type05.art");
            harmony.Patch(AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadAsset), new[] { typeof(string), typeof(Type) }),
                postfix: new HarmonyMethod(typeof(TestArt), nameof(Prefab)));
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel)),
                prefix: new HarmonyMethod(typeof(TestArt), nameof(Rooms)));
            return true;
        }

        // The robot's animator gets one clip per state; walks move the standing left foot back.
        private static void Prefab(UnityEngine.Object __result)
        {
            if (__result is not GameObject go || go.name != "Type05") return;
            Animator animator = go.transform.Find("VisualRoot").GetComponent<Animator>();
            if (animator.runtimeAnimatorController != null) return;
            var clips = new AnimationClip[Type05ClipPlan.ClipCount];
            for (int i = 0; i < clips.Length; i++)
            {
                var clip = (Type05Clip)i;
                clips[i] = new AnimationClip { name = Type05ClipPlan.StateName(clip), length = Length(clip) };
                if (!Type05ClipPlan.IsWalk(clip)) continue;
                foreach (string bone in new[] { "bone_leg_foot_heel_l", "bone_leg_toe_l_3" })
                    clips[i].SetCurve(bone, typeof(Transform), "localPosition.z", AnimationCurve.Linear(0f, 0.35f, clips[i].length, -0.35f));
                foreach (string bone in new[] { "bone_leg_foot_heel_r", "bone_leg_toe_r_3" })
                    clips[i].SetCurve(bone, typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0.1f, clips[i].length, 0.1f));
            }
            animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = clips };
        }

        private static float Length(Type05Clip clip) => clip switch
        {
            Type05Clip.KillGrab => 4.5f,
            Type05Clip.GrabThrow or Type05Clip.GrabLow => 2.6f,
            Type05Clip.Wake or Type05Clip.WakeReverse or Type05Clip.Shutdown => 2f,
            _ => 1.2f,
        };

        // Four rooms on the inside ring, their floors at the players' height, on one floor; beyond
        // the ring, a cell whose one doorway, with a door in it, opens north onto a hall.
        private static void Rooms(RoundManager __instance)
        {
            var dungeon = new GameObject("Dungeon").AddComponent<DunGen.Dungeon>();
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI / 2f + Mathf.PI / 4f;
                Tile(dungeon, "Room" + i, new Vector3(Mathf.Cos(a) * 16f, -200f, Mathf.Sin(a) * 16f));
            }
            DunGen.Tile cell = Tile(dungeon, "Cell", new Vector3(0f, -200f, -46f)), hall = Tile(dungeon, "Hall", new Vector3(0f, -200f, -36f));
            DunGen.Doorway inner = Doorway(cell, new Vector3(0f, -200f, -41f)), outer = Doorway(hall, inner.transform.position);
            inner.ConnectedDoorway = outer;
            outer.ConnectedDoorway = inner;
            Doorway(hall, new Vector3(0f, -200f, -31f));
            var leaf = new GameObject("Leaf").AddComponent<BoxCollider>();
            leaf.center = new Vector3(0f, 1.1f, 0f);
            leaf.size = new Vector3(1.2f, 2.2f, 0.1f);
            var door = new GameObject("CellDoor");
            door.transform.position = inner.transform.position;
            leaf.transform.SetParent(door.transform, false);
            door.AddComponent<Unity.Netcode.NetworkObject>();
            door.AddComponent<AnimatedObjectTrigger>().triggerAnimator = leaf.gameObject.AddComponent<Animator>();
            door.AddComponent<DoorLock>();
            door.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            __instance.dungeonGenerator.Generator.CurrentDungeon = dungeon;
            // The inside floor, on the room layer, for footprints to land on.
            var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>();
            floor.transform.SetParent(dungeon.transform, false);
            floor.transform.position = new Vector3(0f, -200.5f, 0f);
            floor.size = new Vector3(120f, 1f, 120f);
        }

        private static DunGen.Tile Tile(DunGen.Dungeon dungeon, string name, Vector3 at)
        {
            var tile = new GameObject(name).AddComponent<DunGen.Tile>();
            tile.transform.SetParent(dungeon.transform, false);
            tile.transform.position = at;
            tile.Bounds = new Bounds(at, new Vector3(10f, 4f, 10f));
            return tile;
        }

        private static DunGen.Doorway Doorway(DunGen.Tile tile, Vector3 at)
        {
            var doorway = new GameObject("Doorway").AddComponent<DunGen.Doorway>();
            doorway.transform.position = at;
            doorway.Tile = tile;
            tile.UsedDoorways.Add(doorway);
            return doorway;
        }
    }
}

namespace ZENRIRIXCompany.Experience.BloodFX
{
    // The add-on's gib call: it allows every limb and keeps whose head it was asked to crush.
    public static class BloodFXGibApi
    {
        public static GameNetcodeStuff.PlayerControllerB Crushed;
        public static int AuthorizedFixedLimbMask(string key) => -1;
        public static bool RequestGib(GameNetcodeStuff.PlayerControllerB player, string key, int kind)
        {
            Crushed = player;
            return true;
        }
    }
}
