/*
 * Public entry points that pass spawn requests unchanged to FlyingTVManager and return its result.
 * Callers that give nothing send a null video name and a -1 duration.
 */
using GameNetcodeStuff;

namespace TalroLio
{
    public static class FlyingTVApi
    {
        public static int SpawnForAllLivingPlayers(string videoName = null, float durationSeconds = -1f)
        {
            return FlyingTVManager.SpawnForAllLivingPlayers(videoName, durationSeconds);
        }

        public static bool SpawnForPlayer(PlayerControllerB player, string videoName = null, float durationSeconds = -1f)
        {
            return FlyingTVManager.SpawnForPlayer(player, videoName, durationSeconds);
        }
    }
}
