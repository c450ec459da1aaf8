using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Replaces the base EnemyType combat cues with owned clips or a shared silent clip.
    /// The silent clip holds one sample rather than none.
    /// </summary>
    internal static class CreatureSfx
    {
        private static AudioClip _silent;
        internal static AudioClip Silent
        {
            get
            {
                if (_silent == null)
                {
                    // The clip is one sample of silence at 44.1 kHz mono, created once and shared.
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[] { 0f }, 0);
                    // DontUnloadUnusedAsset keeps the shared clip alive across
                    // Resources.UnloadUnusedAssets.
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _silent;
            }
        }

        internal static void Apply(EnemyType enemyType, EnemyAI ai, AudioClip stun = null, AudioClip hitVoice = null,
            AudioClip death = null)
        {
            AudioClip silent = Silent;
            // Cues without an owned clip fall back to the silent clip.
            enemyType.stunSFX = stun != null ? stun : silent;
            // The body-hit cue is silenced only when an owned hit voice exists; otherwise it is
            // nulled.
            enemyType.hitBodySFX = hitVoice != null ? silent : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silent;
            enemyType.deathSFX = death != null ? death : silent;
            // Keeps the AI's own death cue identical to the type's.
            if (ai != null) ai.dieSFX = enemyType.deathSFX;
        }
    }
}
