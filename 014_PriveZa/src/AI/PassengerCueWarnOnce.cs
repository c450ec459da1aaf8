/*
 * Remembers, for each cue, whether its empty-pool warning has already been issued.
 */
using UnityEngine;
namespace PriveZa.AI
{
    /// <summary>
    /// An empty pool warns once per cue.
    /// </summary>
    internal sealed class PassengerCueWarnOnce
    {
        private readonly bool[] _warned = new bool[PassengerCueTable.CueCount];

        internal bool ShouldWarn(PassengerCue cue)
        {
            // An out-of-range cue never warns; each valid cue returns true only once.
            if ((byte)cue >= PassengerCueTable.CueCount || _warned[(byte)cue])
            {
                return false;
            }
            _warned[(byte)cue] = true;
            return true;
        }
    }
}
