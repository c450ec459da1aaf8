/*
 * Names the sound cues the choir can play, including four numbered snap and chute variants.
 */
namespace BeldaRa;

internal enum ChoirCueClip
{
    SpotPlayer,
    StrikeWindup,
    StrikeSlamHit,
    StrikeSlamMiss,
    StumbleFall,
    StumbleRise,
    Snap1,
    Snap2,
    Snap3,
    Snap4,
    Gulp,
    SneezeInhale,
    Sneeze,
    Hit,
    Stun,
    Death,
    Chute1,
    Chute2,
    Chute3,
    Chute4
}
