using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Caches jaw envelopes per <see cref="AudioClip"/>, mined from raw PCM once and reused by
    /// every mouth instance. Only clips loaded with <see cref="AudioClipLoadType.DecompressOnLoad"/>
    /// are read; any other clip gets an empty envelope.
    /// </summary>
    internal static class JawEnvelopeClips
    {
        /// <summary>
        /// Keyed by clip reference and never cleared, so each clip is read at most once for the
        /// process lifetime.
        /// </summary>
        private static readonly Dictionary<AudioClip, float[]> Envelopes =
            new Dictionary<AudioClip, float[]>();

        /// <param name="firstRead">
        /// True only the first time this clip is mined, so the caller can log the result once.
        /// </param>
        internal static float[] Get(AudioClip clip, out bool firstRead)
        {
            firstRead = false;
            if (clip == null)
            {
                return Array.Empty<float>();
            }

            if (Envelopes.TryGetValue(clip, out float[] cached))
            {
                return cached;
            }

            firstRead = true;
            float[] envelope = Array.Empty<float>();
            // Other load types keep their PCM unavailable to GetData, so they get an empty
            // envelope rather than garbage.
            if (clip.loadType == AudioClipLoadType.DecompressOnLoad)
            {
                var samples = new float[clip.samples * clip.channels];
                if (clip.GetData(samples, 0))
                {
                    envelope = JawEnvelope.Build(samples, clip.channels, clip.frequency);
                }
            }

            // Failures and empty results are cached too, so a bad clip is not reread on every
            // play.
            Envelopes[clip] = envelope;
            return envelope;
        }
    }
}
