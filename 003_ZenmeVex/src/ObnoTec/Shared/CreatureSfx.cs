/*
 * Keeps one shared, single-sample, all-zero AudioClip that is built on first use, and fills the
 * sound fields of an enemy type and its AI.
 */
using UnityEngine;

namespace ObnoTec.Shared {
    // Assigns an enemy's stun, hit and death sounds, substituting a shared silent clip where none is given.
    internal static class CreatureSfx {
        private static AudioClip _silent;

        internal static AudioClip Silent {
            get {
                // A Unity object destroyed elsewhere compares equal to null, so the clip is
                // rebuilt in that case. DontUnloadUnusedAsset keeps unused-asset unloading from
                // freeing it.
                if (_silent == null) {
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[1], 0);
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }

                return _silent;
            }
        }

        internal static void Apply(EnemyType enemyType, EnemyAI ai,
            AudioClip stun = null, AudioClip hitVoice = null, AudioClip death = null) {
            AudioClip silence = Silent;
            enemyType.stunSFX = stun != null ? stun : silence;
            enemyType.hitBodySFX = hitVoice != null ? silence : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silence;
            enemyType.deathSFX = death != null ? death : silence;
            if (ai != null)
            {
                // The live AI's dieSFX is copied from the type, so both use the same clip, silence
                // included.
                ai.dieSFX = enemyType.deathSFX;
            }
        }
    }
}
