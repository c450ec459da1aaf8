/*
 * Fills an EnemyType's sound slots, putting a shared one-sample silent clip wherever no clip was
 * given.
 */
using UnityEngine;

namespace ObnoTec.Shared
{
    internal static class CreatureSfx
    {
        private static AudioClip _silent;

        internal static AudioClip Silent
        {
            get
            {
                if (_silent == null)
                {
                    // One zeroed sample, one channel, 44.1 kHz; DontUnloadUnusedAsset keeps the
                    // cached clip alive across unused-asset unloads.
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[1], 0);
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }

                return _silent;
            }
        }

        internal static void Apply(EnemyType enemyType, EnemyAI ai,
            AudioClip stun = null, AudioClip hitVoice = null, AudioClip death = null)
        {
            var silent = Silent;
            enemyType.stunSFX         = stun != null ? stun : silent;
            // With a hit voice, the body slot gets silence and the voice slot the clip; without
            // one, the body slot is null and the voice slot silent.
            enemyType.hitBodySFX      = hitVoice != null ? silent : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silent;
            enemyType.deathSFX        = death != null ? death : silent;

            if (ai != null)
                ai.dieSFX = enemyType.deathSFX;
        }
    }
}
