/*
 * Three flags describing a player for the haunt: alive, in the ship, and haunted by another.
 */
namespace RalraTec
{
    using GameNetcodeStuff;
    using Unity.Netcode;

    internal struct BoiledOneHauntPlayer
    {
        public bool Alive;
        public bool InShip;
        public bool HauntedByOther;
    }
}
