/*
 * Voice-side types: which cue plays, who hears it, how it is mixed and placed, plus the state of
 * one jaw sample.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal enum PassengerCue : byte
    {
        ImpactHit = 0,
        ImpactVictim = 1,
        Hurt = 2,
        Death = 3,
        WatcherVanish = 4,
        ArmScrape = 5,
        LightOut = 6,
        FlickerTick = 7,
        BoneSnap = 8,
        GhostHaunt = 9,
        GhostStare = 10,
        Clutter = 11,
        ScareLift = 12,
        ScareLunge = 13,
        ScarePossess = 14
    }

    internal enum PassengerCueAudience : byte
    {
        Everyone = 0,
        VictimOnly = 1
    }

    internal enum PassengerCueMix : byte
    {
        Open = 0,
        HauntOccluded = 1,
        Local = 2,
        OpenDry = 3
    }

    internal enum PassengerCuePlacement : byte
    {
        Silent = 0,
        World = 1,
        Local = 2
    }

    internal struct PassengerJawSample
    {
        internal bool Playing;
        /// <summary>
        /// An array is a reference type, so copying this struct copies only the reference and both
        /// copies share one Envelope.
        /// </summary>
        internal float[] Envelope;
        internal float Time;
        internal float Volume;
        internal float NominalVolume;
        internal float Weight;
    }
}
