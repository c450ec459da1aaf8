/*
 * Derives a possession victim's role from two flags and answers which behaviours that role
 * enables.
 */
namespace PriveZa.AI;

// Maps a possession victim to its role and to what that role drives.
internal static class PossessionVictimPolicy
{
    /// <summary>
    /// Being the local player overrides the host-dummy flag. Role never returns Observer, so every
    /// role it produces drives the puppet.
    /// </summary>
    internal static PossessionVictimRole Role(bool isLocalPlayer, bool isHostDummy)
    {
        return !isLocalPlayer
            ? isHostDummy ? PossessionVictimRole.HostDummy : PossessionVictimRole.Remote
            : PossessionVictimRole.LocalHuman;
    }

    internal static bool DrivesPuppet(PossessionVictimRole role)
    {
        return role != PossessionVictimRole.Observer;
    }

    internal static bool AppliesHumanControls(PossessionVictimRole role)
    {
        return role == PossessionVictimRole.LocalHuman;
    }

    internal static bool PinsVanillaSyncTargets(PossessionVictimRole role)
    {
        return role == PossessionVictimRole.HostDummy;
    }
}
