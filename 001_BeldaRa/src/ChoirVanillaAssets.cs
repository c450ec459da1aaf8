/*
 * Scans the loaded EnemyType assets once to keep the masked enemy type and the first non-empty
 * spider footstep set for later use.
 */
using UnityEngine;

namespace BeldaRa
{
    internal static class ChoirVanillaAssets
    {
        internal static EnemyType Masked { get; private set; }
        internal static AudioClip[] SpiderSteps { get; private set; }
        static bool _cached;

        internal static void Cache()
        {
            if (_cached) return;
            // The flag is set before scanning, so later calls return at once even when nothing was
            // found.
            _cached = true;
            var all = Resources.FindObjectsOfTypeAll<EnemyType>();
            for (int i = 0; i < all.Length; i++)
            {
                var p = all[i].enemyPrefab;
                if (p == null) continue;
                // The first match is kept and the loop goes on, since the other asset may still be
                // unfound.
                if (Masked == null && p.GetComponent<MaskedPlayerEnemy>() != null) Masked = all[i];
                if (SpiderSteps == null && p.TryGetComponent<SandSpiderAI>(out var spider) &&
                    spider.footstepSFX != null && spider.footstepSFX.Length > 0)
                    SpiderSteps = spider.footstepSFX;
            }
            if (Masked == null)
                Plugin.Log?.LogWarning("[CrookedChoir] Vanilla Masked EnemyType not found; sneeze cannot spawn an enemy.");
        }
    }
}
