/*
 * Effect sink with keyed streams that are opened on a pipe, pulsed by intensity and ended with a
 * reason, plus per-pipe cone bursts and stops.
 */
using UnityEngine;

namespace BeldaRa.AI;

internal interface IChoirDevourBloodSink
{
    bool BeginStream(int pipe, int key);
    bool PulseStream(int key, float intensity);
    void EndStream(int key, string reason);
    void BurstCone(int pipe, float intensity);
    void StopCone(int pipe, bool clear);
}
