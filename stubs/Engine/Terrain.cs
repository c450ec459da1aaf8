// Stand-in for the engine's terrain (UnityEngine.Terrain, TerrainData): a blank terrain with no painted layers.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public static Terrain activeTerrain { get; set; }
        public TerrainData terrainData { get; set; }
    }

    public class TerrainData : Object
    {
        public int alphamapWidth { get; set; }
        public int alphamapHeight { get; set; }
        public int alphamapLayers { get; set; }
        public Vector3 size { get; set; }
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, alphamapLayers];
    }
}
