namespace ObnoTec.Shared
{
    using System.Collections.Generic;
    using GameNetcodeStuff;

    /// <summary>
    /// Reference-counted ownership of a victim's look and move input. A single bool cannot be shared:
    /// two holders that disable on entry and enable on exit overwrite each other, so whichever one
    /// releases first hands control back to a player the other still considers captive.
    /// </summary>
    internal static class PlayerInputLock
    {
        /// <summary>
        /// Keyed by playerClientId, so holders follow the player slot rather than the connection.
        /// </summary>
        private static readonly Dictionary<ulong, List<string>> Holders = new Dictionary<ulong, List<string>>();

        internal static bool Acquire(PlayerControllerB player, string holder)
        {
            if (player == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            var owners = HoldersOf(player, create: true);
            if (!owners.Contains(holder))
            {
                // When nobody here holds the victim but its input is already disabled, something
                // else owns it; refusing avoids later re-enabling input this class never disabled.
                if (owners.Count == 0 && FlagsSet(player))
                {
                    return false;
                }

                owners.Add(holder);
            }

            // Both flags are set again even when the holder was already listed, which restores
            // them if something else cleared them.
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

            // A count, not a bool: two holders can hold the same victim at once, and a
            // release by the first must not hand back control the second still depends on.
            var owners = HoldersOf(player, create: false);
            // An unknown holder, or one that never acquired, leaves the flags untouched.
            if (owners == null || !owners.Remove(holder) || owners.Count > 0)
            {
                return;
            }

            player.disableLookInput = false;
            player.disableMoveInput = false;
        }

        internal static bool IsHeld(PlayerControllerB player, string holder)
        {
            var owners = player != null ? HoldersOf(player, create: false) : null;
            return owners != null && owners.Contains(holder);
        }

        /// <summary>True when input was already disabled by something other than this class's holders.</summary>
        internal static bool IsHeldExternally(PlayerControllerB player)
        {
            if (player == null || !FlagsSet(player))
            {
                return false;
            }

            var owners = HoldersOf(player, create: false);
            return owners == null || owners.Count == 0;
        }

        /// <summary>Empties every holder list without touching the players' input flags.</summary>
        internal static void ClearAll()
        {
            // The lists stay in the dictionary empty, so a later Acquire still sees a held player
            // with no owners as externally held.
            foreach (var owners in Holders.Values)
            {
                owners.Clear();
            }
        }

        private static bool FlagsSet(PlayerControllerB player)
        {
            return player.disableLookInput || player.disableMoveInput;
        }

        private static List<string> HoldersOf(PlayerControllerB player, bool create)
        {
            if (Holders.TryGetValue(player.playerClientId, out var owners))
            {
                return owners;
            }

            if (!create)
            {
                return null;
            }

            owners = new List<string>(2);
            Holders[player.playerClientId] = owners;
            return owners;
        }
    }
}
