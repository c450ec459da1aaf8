using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Per-clip envelope cache. An envelope costs one pass over the decoded
    /// samples per clip. Only clips decompressed on load are read. Any other
    /// clip gets an empty envelope.
    /// </summary>
    internal static class JawEnvelopeClips
    {
        private static readonly Dictionary<AudioClip, float[]> Envelopes =
            new Dictionary<AudioClip, float[]>();

        /// <summary>
        /// The cached envelope, computing it on first read. firstRead tells
        /// the caller that this call computed it.
        /// </summary>
        internal static float[] Get(AudioClip clip, out bool firstRead)
        {
            firstRead = false;
            // A null clip is not cached, and firstRead stays false.
            if (clip == null) return Array.Empty<float>();
            if (Envelopes.TryGetValue(clip, out float[] cached)) return cached;
            firstRead = true;
            float[] envelope = Array.Empty<float>();
            // Clips that are streamed or compressed in memory give no data from GetData, so they
            // get an empty envelope.
            if (clip.loadType == AudioClipLoadType.DecompressOnLoad) {
                var samples = new float[clip.samples * clip.channels];
                if (clip.GetData(samples, 0))
                    envelope = JawEnvelope.Build(samples, clip.channels, clip.frequency);
            }
            // Empty results are cached too, so a clip that can't be read is not tried again.
            // Entries are never removed, so destroyed clips stay as keys.
            Envelopes[clip] = envelope;
            return envelope;
        }
    }
}
