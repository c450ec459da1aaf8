using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Gives a creature's EnemyType its own sounds, with silence wherever the
    /// creature has no clip.
    /// </summary>
    internal static class CreatureSfx
    {
        private static AudioClip _silent;

        /// <summary>A one-sample clip of pure silence, made once and kept loaded.</summary>
        internal static AudioClip Silent
        {
            get
            {
                if (_silent == null) {
                    // HideFlags stops asset unloads between levels from freeing the shared clip.
                    // The null check also rebuilds it if it is destroyed.
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[1], 0);
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _silent;
            }
        }

        /// <summary>
        /// Fills the EnemyType's stun, hit and death sound slots with the
        /// creature's own clips. Slots without a clip get silence. The AI gets
        /// the same death sound.
        /// </summary>
        internal static void Apply(
            EnemyType enemyType, EnemyAI ai,
            AudioClip stun = null, AudioClip hitVoice = null, AudioClip death = null)
        {
            AudioClip silent = Silent;
            // Slots are never left null. A null slot could leave the game playing some other sound
            // or none.
            enemyType.stunSFX = stun != null ? stun : silent;
            // The body-hit slot gets silence when there is a voice clip. With no voice clip it is
            // left null.
            enemyType.hitBodySFX = hitVoice != null ? silent : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silent;
            enemyType.deathSFX = death != null ? death : silent;
            // This copies the resolved clip, so the AI also gets silence when no death clip was
            // given.
            if (ai != null) ai.dieSFX = enemyType.deathSFX;
        }
    }
}
