/*
 * Holds fixed measurements of the map screen: a layout check for the live mesh, the target aspect
 * and crop math for the picture, and the per-vertex tables from which ShipMonitorView builds the
 * two faces.
 */
namespace SydeRio.ShipDoor;

/// <summary>The ship's map monitor, measured off the ship's model.</summary>
internal static class ShipScreenGeometry
{
    internal const int MapSubmesh = 1;
    /// <summary>
    /// Matches requires subMeshCount above this, that is at least three, so both submesh indexes
    /// exist.
    /// </summary>
    internal const int SideSubmesh = 2;
    internal const int ScreenVertices = 8;
    /// <summary>
    /// In metres; ShipMonitorView divides it by the screen's largest scale before use.
    /// </summary>
    internal const float PushMeters = 0.004f;
    /// <summary>
    /// The target width over height that PictureCrop fits the picture to.
    /// </summary>
    internal const float MapAspect = 1.3141762f;

    /// <summary>
    /// Whether a mesh is laid out like the map screen: enough submeshes, the camera's material
    /// on the map submesh, and eight vertices on both faces.
    /// </summary>
    internal static bool Matches(int subMeshCount, int materialIndex, int mapVertices,
        int sideVertices) =>
        subMeshCount > SideSubmesh && materialIndex == MapSubmesh
        && mapVertices == ScreenVertices && sideVertices == ScreenVertices;

    /// <summary>Scale and offset for the picture's cover crop, one on each axis.</summary>
    internal static void PictureCrop(int width, int height, out float scaleU, out float scaleV,
        out float offsetU, out float offsetV)
    {
        // Where the picture cannot be read the whole of it stays.
        scaleU = 1f;
        scaleV = 1f;
        offsetU = 0f;
        offsetV = 0f;
        // Zero or negative sizes keep the identity crop.
        if (width <= 0 || height <= 0)
            return;
        float aspect = (float)width / height;
        // Wider pictures lose equal strips left and right: 1920 by 1080 (aspect 1.778) gives
        // scaleU 0.739 and offsetU 0.130.
        if (aspect > MapAspect)
        {
            scaleU = MapAspect / aspect;
            offsetU = (1f - scaleU) / 2f;
            return;
        }
        // Taller pictures lose equal strips top and bottom: 512 by 512 gives scaleV 0.761 and
        // offsetV 0.120. An exact match keeps the identity.
        if (aspect < MapAspect)
        {
            scaleV = aspect / MapAspect;
            offsetV = (1f - scaleV) / 2f;
        }
    }

    /// <summary>The map face's eight corners in the screen's local space.</summary>
    internal static readonly float[] MapPositions =
    [
        0.0561f, -0.1838f, -0.6608f,
        -0.0604f, -0.3978f, 0.3455f,
         0.0561f, -0.1838f, 0.5362f,
        -0.0604f, -0.3978f, -0.4701f,
        -0.2074f, -1.7348f, -0.6608f,
        -0.2457f, -1.4885f, 0.3455f,
        -0.2074f, -1.7348f, 0.5363f,
        -0.2457f, -1.4885f, -0.4701f,
    ];
    /// <summary>
    /// One normal per vertex, in the same order as MapPositions; ShipMonitorView normalises them
    /// before pushing.
    /// </summary>
    internal static readonly float[] MapNormals =
    [
        -0.922f, 0.344f, -0.176f,
        -0.947f, 0.283f, 0.153f,
        -0.922f, 0.344f, 0.176f,
        -0.947f, 0.283f, -0.153f,
        -0.985f, -0.019f, -0.173f,
        -0.987f, 0.049f, 0.154f,
        -0.985f, -0.019f, 0.173f,
        -0.987f, 0.049f, -0.154f,
    ];
    /// <summary>
    /// Two values per vertex, in the same vertex order.
    /// </summary>
    internal static readonly float[] MapUvs =
    [
        1f, 0f,
        0.8535f, 0.8408f,
        1f, 1f,
        0.8535f, 0.1593f,
        0f, 0f,
        0.1501f, 0.8408f,
        0f, 1f,
        0.1501f, 0.1593f,
    ];
    /// <summary>
    /// Thirty indexes make ten triangles, each index below ScreenVertices.
    /// </summary>
    internal static readonly int[] MapTriangles =
    [
        0, 1, 2, 0, 3, 1, 4, 3, 0, 2, 1, 5,
        3, 5, 1, 2, 5, 6, 6, 7, 4, 4, 7, 3,
        6, 5, 7, 3, 7, 5,
    ];

    /// <summary>
    /// The same layout as the map tables: eight vertices of three floats each.
    /// </summary>
    internal static readonly float[] SidePositions =
    [
        0.0375f, 0.1865f, -0.6608f,
        0.0375f, 0.1865f, 0.5362f,
        -0.1035f, 0.3853f, 0.3455f,
        -0.1035f, 0.3853f, -0.4701f,
        -0.4048f, 1.6753f, -0.6608f,
        -0.4145f, 1.4319f, 0.3455f,
        -0.4048f, 1.6753f, 0.5362f,
        -0.4145f, 1.4319f, -0.4701f,
    ];
    internal static readonly float[] SideNormals =
    [
        -0.87f, -0.45f, -0.18f,
        -0.87f, -0.45f, 0.18f,
        -0.91f, -0.39f, 0.15f,
        -0.91f, -0.39f, -0.15f,
        -0.98f, -0.1f, -0.18f,
        -0.97f, -0.16f, 0.15f,
        -0.98f, -0.1f, 0.18f,
        -0.97f, -0.16f, -0.15f,
    ];
    internal static readonly float[] SideUvs =
    [
        0f, 0f,
        0f, 1f,
        0.1486f, 0.8408f,
        0.1486f, 0.1593f,
        1f, 0f,
        0.8516f, 0.8408f,
        1f, 1f,
        0.8516f, 0.1593f,
    ];
    /// <summary>
    /// Also ten triangles over the side face's eight vertices.
    /// </summary>
    internal static readonly int[] SideTriangles =
    [
        0, 1, 2, 0, 2, 3, 4, 0, 3, 1, 5, 2,
        3, 2, 5, 1, 6, 5, 6, 4, 7, 4, 3, 7,
        6, 7, 5, 3, 5, 7,
    ];

    /// <summary>The monitor prefab's place under the screen</summary>
    internal const float EndRootX = 8.602f;
    internal const float EndRootY = -0.042f;
    internal const float EndRootZ = -7.215f;
    internal const float DropX = -1.194f;
    internal const float DropY = -1.969f;
    internal const float DropZ = -0.103f;
    internal const float Yaw = 258.69f;
}
