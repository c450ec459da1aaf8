/*
 * Applies effects to the local player only, and each does nothing unless a living local player
 * exists: a black full-screen fade, a camera shake, damage, and forcing a flashlight on. The fade
 * is one FadeOverlay component kept in the static _fade. A new ScreenFade restarts its timeline
 * from the current alpha instead of stacking a second overlay. The component destroys itself when
 * its timeline ends, when the round ends or when the local player dies, and OnDestroy clears _fade
 * so the next call creates a fresh one.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace LorriLia
{
    internal static class ToyZombieLocalEffects
    {
        private static FadeOverlay _fade;

        internal static void ScreenFade(float fadeIn, float hold, float fadeOut)
        {
            if (LocalLivingPlayer() == null)
            {
                return;
            }

            if (_fade == null)
            {
                _fade = FadeOverlay.Create();
            }

            _fade.Begin(fadeIn, hold, fadeOut);
        }

        internal static void ScreenShake(ToyShake shake)
        {
            if (LocalLivingPlayer() == null || HUDManager.Instance == null)
            {
                return;
            }

            // Converts by member name, so every ToyShake name must exist in ScreenShakeType;
            // otherwise Enum.Parse throws ArgumentException.
            HUDManager.Instance.ShakeCamera(System.Enum.Parse<ScreenShakeType>(shake.ToString()));
        }

        internal static void TakeDamage(int damage)
        {
            PlayerControllerB local = LocalLivingPlayer();
            if (local == null)
            {
                return;
            }

            // Damage goes through the game's own player damage path with Mauling as the cause of
            // death.
            local.DamagePlayer(damage, true, true, CauseOfDeath.Mauling);
        }

        // Turns on the local player's held flashlight, or else a pocketed one as a helmet light.
        internal static void ForceFlashlightOn()
        {
            PlayerControllerB local = LocalLivingPlayer();
            if (local == null)
            {
                return;
            }

            FlashlightItem held = local.currentlyHeldObjectServer as FlashlightItem;
            // A flashlight held in hand is switched on only if it is off. In every case the pocket
            // and helmet logic is skipped.
            if (held != null && !held.isPocketed)
            {
                if (!held.isBeingUsed)
                {
                    held.UseItemOnClient(true);
                }
                return;
            }

            // A pocketed flashlight that is already on is left alone; without one, the inventory
            // is searched for a pocketed flashlight.
            FlashlightItem pocketed = local.pocketedFlashlight as FlashlightItem;
            if (pocketed != null && pocketed.isBeingUsed)
            {
                return;
            }

            // Here the pocketed flashlight is either missing or off. An off one is kept, and the
            // slots are searched only when there is none, taking the first pocketed flashlight
            // found.
            pocketed = local.pocketedFlashlight as FlashlightItem;
            if (pocketed == null && local.ItemSlots != null)
            {
                for (int i = 0; i < local.ItemSlots.Length; i++)
                {
                    FlashlightItem slotted = local.ItemSlots[i] as FlashlightItem;
                    if (slotted != null && slotted.isPocketed)
                    {
                        pocketed = slotted;
                        break;
                    }
                }
            }

            if (pocketed == null)
            {
                return;
            }

            // Only once the toggle has switched it on does the light move to the helmet.
            pocketed.UseItemOnClient(true);
            if (!pocketed.isBeingUsed)
            {
                return;
            }

            // The item's own bulb and glow are disabled and the player's helmet light of the same
            // type is lit. The player and item are then marked as using the helmet light, and the
            // pocketed, lit state is reported through the server RPC.
            pocketed.flashlightBulb.enabled = false;
            pocketed.flashlightBulbGlow.enabled = false;
            local.ChangeHelmetLight(pocketed.flashlightTypeID, true);
            local.pocketedFlashlight = pocketed;
            pocketed.usingPlayerHelmetLight = true;
            pocketed.PocketFlashlightServerRpc(true);
        }

        /// <summary>
        /// Unlike ToyZombieHud.LocalPlayerInRound, this does not check the ship phase or whether
        /// the player is controlled.
        /// </summary>
        private static PlayerControllerB LocalLivingPlayer()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            return local != null && !local.isPlayerDead ? local : null;
        }

        private sealed class FadeOverlay : MonoBehaviour
        {
            /// <summary>
            /// One above the noise overlay's fallback order of 649, so the fade covers the noise
            /// when neither has a HUD canvas.
            /// </summary>
            private const int FallbackSortingOrder = 650;

            private Image _image;
            /// <summary>
            /// Alpha at the moment Begin was called; the fade-in rises from here to full black.
            /// </summary>
            private float _startAlpha;
            private float _fadeIn;
            private float _hold;
            private float _fadeOut;
            /// <summary>
            /// Seconds since the last Begin; Apply derives the current phase from it.
            /// </summary>
            private float _elapsed;

            internal static FadeOverlay Create()
            {
                GameObject go = new GameObject("ToyZombie_ScreenFade");

                // Parent the fade under the game's HUD canvas when available, in front of its siblings.
                HUDManager hud = HUDManager.Instance;
                Canvas hudCanvas = hud != null && hud.playerScreenTexture != null
                    ? hud.playerScreenTexture.canvas
                    : null;
                if (hudCanvas != null)
                {
                    go.transform.SetParent(hudCanvas.transform, false);
                    go.transform.SetAsLastSibling();
                }
                else
                {
                    Canvas canvas = go.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = FallbackSortingOrder;
                }

                // The GameObject is created without a RectTransform, so one is added when
                // parenting hasn't provided it.
                RectTransform rect = go.GetComponent<RectTransform>();
                if (rect == null)
                {
                    rect = go.AddComponent<RectTransform>();
                }

                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;

                FadeOverlay fade = go.AddComponent<FadeOverlay>();
                fade._image = go.AddComponent<Image>();
                fade._image.raycastTarget = false;
                fade._image.color = new Color(0f, 0f, 0f, 0f);
                return fade;
            }

            /// <summary>
            /// Starting from the current alpha keeps a fade restarted midway from jumping. Example:
            /// at alpha 0.6 with fadeIn 0.5, the alpha is 0.8 after 0.25 s. Negative durations
            /// clamp to 0, and Apply runs at once so the first frame already shows the new state.
            /// </summary>
            internal void Begin(float fadeIn, float hold, float fadeOut)
            {
                _startAlpha = _image.color.a;
                _fadeIn = Mathf.Max(0f, fadeIn);
                _hold = Mathf.Max(0f, hold);
                _fadeOut = Mathf.Max(0f, fadeOut);
                _elapsed = 0f;
                Apply();
            }

            private void Update()
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.inShipPhase || LocalLivingPlayer() == null)
                {
                    Destroy(gameObject);
                    return;
                }

                // Scaled delta time, so the fade's timeline follows the game's time scale.
                _elapsed += Time.deltaTime;
                // The whole timeline is fadeIn + hold + fadeOut. Once it has passed, the object,
                // and with it the black image, is destroyed instead of being left at alpha 0.
                if (_elapsed >= _fadeIn + _hold + _fadeOut)
                {
                    Destroy(gameObject);
                    return;
                }

                Apply();
            }

            /// <summary>
            /// Example with fadeIn 0.5, hold 1 and fadeOut 2: at 2.5 s the fade-out is (2.5 - 1.5)
            /// / 2 = 0.5 through, giving alpha 0.5. A zero fadeIn never satisfies the first branch,
            /// so its division is never reached.
            /// </summary>
            private void Apply()
            {
                float alpha;
                if (_elapsed < _fadeIn)
                {
                    alpha = Mathf.Lerp(_startAlpha, 1f, _elapsed / _fadeIn);
                }
                else if (_elapsed < _fadeIn + _hold)
                {
                    alpha = 1f;
                }
                else
                {
                    alpha = _fadeOut <= 0f
                        ? 0f
                        : 1f - Mathf.Clamp01((_elapsed - _fadeIn - _hold) / _fadeOut);
                }

                _image.color = new Color(0f, 0f, 0f, alpha);
            }

            private void OnDestroy()
            {
                // Clears the static only if it still refers to this instance.
                if (_fade == this)
                {
                    _fade = null;
                }
            }
        }
    }
}
