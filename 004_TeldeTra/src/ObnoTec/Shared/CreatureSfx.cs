/*
 * Fills an enemy type's stun, hit and death sound slots, and puts a shared silent clip in any slot
 * that has no clip given.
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
                    // Built lazily with one sample, one channel and 44100 Hz, and rebuilt if the
                    // cached clip has been destroyed.
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[1], 0);
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }

                return _silent;
            }
        }

        internal static void Apply(EnemyType enemyType, EnemyAI ai, AudioClip stun = null, AudioClip hitVoice = null, AudioClip death = null)
        {
            AudioClip silent = Silent;
            enemyType.stunSFX = stun != null ? stun : silent;
            // With a hit voice, the body-hit slot is silenced; without one, it is set to null.
            enemyType.hitBodySFX = hitVoice != null ? silent : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silent;
            enemyType.deathSFX = death != null ? death : silent;
            if (ai != null)
            {
                ai.dieSFX = enemyType.deathSFX;
            }
        }
    }
}
