/*
 * Lets several named holders freeze one player's look and move input at once by keeping a static
 * list of holders per playerClientId. Acquire sets both input flags, and Release clears them only
 * when the last holder leaves, so releases may come in any order. A player whose flags are already
 * set while no holder is recorded is left alone.
 */
using System.Collections.Generic;
using GameNetcodeStuff;

namespace ObnoTec.Shared
{
    internal static class PlayerInputLock
    {
        /// <summary>
        /// Each list holds a holder name at most once, because Acquire checks Contains before
        /// adding.
        /// </summary>
        private static readonly Dictionary<ulong, List<string>> Holders = new Dictionary<ulong, List<string>>();

        internal static bool Acquire(PlayerControllerB player, string holder)
        {
            if (player == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            List<string> list = HoldersOf(player, true);
            // A holder acquiring again returns true and re-sets the flags without a second entry,
            // so one Release still undoes it.
            if (!list.Contains(holder))
            {
                // First holder while the player already has NON-ZERO flags means
                // another mod locked their input; never touch that state.
                if (list.Count == 0 && FlagsSet(player))
                {
                    return false;
                }

                list.Add(holder);
            }

            player.disableLookInput = true;
            player.disableMoveInput = true;
            return true;
        }

        internal static void Release(PlayerControllerB player, string holder)
        {
            if (player == null)
            {
                return;
            }

            List<string> list = HoldersOf(player, false);
            // An unknown holder, or a player never acquired, returns without touching the flags.
            if (list == null || !list.Remove(holder))
            {
                return;
            }

            if (list.Count > 0)
            {
                return;
            }

            player.disableLookInput = false;
            player.disableMoveInput = false;
        }

        internal static bool IsHeld(PlayerControllerB player, string holder)
        {
            List<string> list = player != null ? HoldersOf(player, false) : null;
            return list != null && list.Contains(holder);
        }

        internal static bool IsHeldExternally(PlayerControllerB player)
        {
            if (player == null || !FlagsSet(player))
            {
                return false;
            }

            List<string> list = HoldersOf(player, false);
            // True only when flags are set and no holder of this class is recorded for the player.
            return list == null || list.Count == 0;
        }

        internal static void ClearAll()
        {
            // Lists are emptied but their keys remain, and no player's flags are reset.
            foreach (List<string> list in Holders.Values)
            {
                list.Clear();
            }
        }

        private static bool FlagsSet(PlayerControllerB player)
        {
            return player.disableLookInput || player.disableMoveInput;
        }

        private static List<string> HoldersOf(PlayerControllerB player, bool create)
        {
            if (Holders.TryGetValue(player.playerClientId, out List<string> list))
            {
                return list;
            }

            if (!create)
            {
                return null;
            }

            list = new List<string>(2);
            Holders[player.playerClientId] = list;
            return list;
        }
    }
}
