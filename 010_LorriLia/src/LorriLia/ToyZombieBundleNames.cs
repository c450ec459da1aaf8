/*
 * Holds the bundle file name, the asset paths and folders inside it, and other fixed names the mod
 * looks up by string. The paths must match the bundle's contents exactly as ToyZombieAssets asks
 * for them.
 */
namespace LorriLia
{
    internal static class ToyZombieBundleNames
    {
        internal const string BundleFileName = "lorrilia.bundle";
        internal const string RootPrefabPath = "Assets/ZENRIRIX/ToyZombies/Prefabs/ToyZombie.prefab";
        internal const string KindPrefabFolder = "Assets/ZENRIRIX/ToyZombies/Prefabs/Kinds/";
        internal const string PrefabExtension = ".prefab";
        internal const string MiniPulpPrefabPath = "Assets/ZENRIRIX/ToyZombies/Prefabs/MiniPulp.prefab";
        internal const string MannequinControllerPrefabPath = "Assets/ZENRIRIX/ToyZombies/Prefabs/MannequinController.prefab";
        /// <summary>
        /// ToyZombieAssets.Overlay joins this folder, a name and OverlayExtension, so noise_l
        /// resolves to .../Overlays/noise_l.png.
        /// </summary>
        internal const string OverlayFolder = "Assets/ZENRIRIX/ToyZombies/Textures/Overlays/";
        internal const string OverlayExtension = ".png";
        internal const string OverlayNoiseLeft = "noise_l";
        internal const string OverlayNoiseRight = "noise_r";
        internal const string OverlayNoiseDown = "noise_d";
        internal const string AudioFolder = "Assets/ZENRIRIX/ToyZombies/Audio/";

        internal const string VisualRoot = "VisualRoot";
        internal const string ScanNode = "ScanNode";
        internal const string MapDot = "MapDot";
        internal const string Collision = "Collision";
        internal const string BodyBounds = "BodyBounds";
        internal const string ToyLight = "ToyLight";
        internal const string BodygroupSeparator = "__";
        internal const string CameraAttachment = "tag_camera_attach";
        internal const string RagdollAttachment = "tag_ragdoll_attach";
        internal const string IdleState = "idle";
        internal const string FootstepEvent = "Footstep";
        internal const string MeleeEvent = "Melee";

        /// <summary>
        /// Builds folder + table name + .prefab, so a kind whose ToyKindTable name is X maps to
        /// .../Prefabs/Kinds/X.prefab.
        /// </summary>
        internal static string KindPrefabPath(ToyKind kind)
        {
            return KindPrefabFolder + ToyKindTable.Get(kind).Name + PrefabExtension;
        }
    }
}
