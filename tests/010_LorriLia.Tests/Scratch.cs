using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace LorriLia.Tests
{
    internal struct PhysWorld : IPeekWorld
    {
        static Vector3 V(PeekVec3 p) => new Vector3(p.X, p.Y, p.Z);
        static PeekVec3 P(Vector3 v) => new PeekVec3(v.x, v.y, v.z);
        public bool Raycast(PeekVec3 from, PeekVec3 to, out PeekRayHit hit)
        {
            bool r = Physics.Linecast(V(from), V(to), out RaycastHit h, -1, QueryTriggerInteraction.Ignore);
            hit = new PeekRayHit { Point = P(h.point), Normal = P(h.normal) };
            return r;
        }
        public bool SampleNavMesh(PeekVec3 point, float maxDistance, out PeekVec3 onMesh) { onMesh = point; return true; }
        public bool Occupied(PeekVec3 point, float radius) => false;
    }

    [Collection("toys")]
    public class Scratch
    {
        private readonly ToySession _s; private readonly ITestOutputHelper _o;
        public Scratch(ToySession s, ITestOutputHelper o) { _s = s; _o = o; }
        [Fact]
        public void Probe()
        {
            _s.Start("BoBiGo", players: 1, walk: false);
            Wall(new Vector3(0f, -201f, 0f), new Vector3(80f, 2f, 80f));
            Wall(new Vector3(-14f, -198.25f, -6f), new Vector3(32f, 3.5f, 0.4f));
            var w = new PhysWorld();
            var st = new PeekCornerSettings { ForwardRange = 95f, SideOffset = 19f, BodyWidth = 0.69f, BodyHeight = 2.5f, StepForward = 1.04f, StepSide = 1.04f };
            var r = PeekCornerFinder.TryFind(ref w, new PeekVec3(0, -198.4f, 0), new PeekVec3(0, 0, -1), in st, out PeekCorner c);
            _o.WriteLine($"{r} exit {c.Exit.X},{c.Exit.Y},{c.Exit.Z} hidden {c.Hidden.X},{c.Hidden.Y},{c.Hidden.Z} face {c.HiddenFacing.X},{c.HiddenFacing.Z} right {c.OnRight}");
            Assert.Fail("x");
        }
        private static void Wall(Vector3 center, Vector3 size)
        {
            BoxCollider box = new GameObject("Wall").AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }
    }
}
