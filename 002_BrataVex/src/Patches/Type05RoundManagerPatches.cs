using HarmonyLib;
using BrataVex.World;

namespace BrataVex.Patches;

// Bodies are placed once the level has finished generating.
[HarmonyPatch(typeof(RoundManager))]
static class Type05RoundManagerPatches
{
    [HarmonyPatch(nameof(RoundManager.FinishGeneratingLevel))]
    [HarmonyPostfix]
    static void FinishGeneratingLevelPostfix(RoundManager __instance)
    {
        // Runs on every peer; Place decides for itself what each side does.
        Type05Bodies.Place(__instance);
    }

    // When scene objects are unloaded early, the server resets the bodies.
    [HarmonyPatch(nameof(RoundManager.UnloadSceneObjectsEarly))]
    [HarmonyPostfix]
    static void UnloadSceneObjectsEarlyPostfix(RoundManager __instance)
    {
        if (__instance.IsServer)
            Type05Bodies.Reset("unload", true, false);
    }

    // The server ticks the wake every frame.
    [HarmonyPatch(nameof(RoundManager.Update))]
    [HarmonyPostfix]
    static void UpdatePostfix(RoundManager __instance)
    {
        // Runs on every frame the RoundManager updates, so Tick must stay cheap.
        if (__instance.IsServer)
            Type05Wake.Tick(__instance);
    }
}
