/*
 * Draws three full-screen noise overlays (left, right and down) whose strength points the local
 * player toward the nearest toy that targets or has marked them. Each frame LocalFrame checks the
 * config switch and the local player, Scan finds the nearest hunter within HudRange, and the
 * hunter's offset is projected onto the camera's horizontal right and front axes.
 * ToyHudLogic.Overlays turns that into three alphas, which are applied before each strip advances
 * its animation frame. EnsureOverlay builds the UI lazily from textures looked up once. Hide only
 * deactivates the UI, while LocalStop destroys it but keeps the textures and frame counts.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace LorriLia
{
    internal static class ToyZombieHud
    {
        // Screen fades draw in the game's HUD canvas right after this overlay, so they paint over
        // the noise.
        private const string ScreenFadeRootName = "ToyZombie_ScreenFade";
        /// <summary>
        /// One below the fade's fallback order of 650, so without a HUD canvas the fade canvas
        /// still draws over the noise.
        /// </summary>
        private const int FallbackSortingOrder = 649;

        private static GameObject _root;
        private static RawImage _left;
        private static RawImage _right;
        private static RawImage _down;
        /// <summary>
        /// Last alpha written to each image, so SetAlpha can skip assigning an unchanged color.
        /// </summary>
        private static float _leftAlpha;
        private static float _rightAlpha;
        private static float _downAlpha;
        private static Texture2D _leftTexture;
        private static Texture2D _rightTexture;
        private static Texture2D _downTexture;
        /// <summary>
        /// Set before the lookup, so the textures are fetched only once; if all three are missing,
        /// EnsureOverlay keeps returning false without retrying.
        /// </summary>
        private static bool _texturesResolved;
        /// <summary>
        /// Animation frames per strip; 1 means the texture is shown whole and never animated.
        /// </summary>
        private static int _leftFrames = 1;
        private static int _rightFrames = 1;
        private static int _downFrames = 1;
        /// <summary>
        /// Frame currently shown by each strip; -1 matches no real frame, so the next ShowFrame
        /// always sets the uvRect.
        /// </summary>
        private static int _leftShownFrame = -1;
        private static int _rightShownFrame = -1;
        private static int _downShownFrame = -1;

        /// <summary>
        /// Returns null during the ship phase, without a round, or when the local player is dead or
        /// not controlled, so callers treat null as "show nothing".
        /// </summary>
        internal static PlayerControllerB LocalPlayerInRound()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.inShipPhase)
            {
                return null;
            }

            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled)
            {
                return null;
            }

            return local;
        }

        /// <summary>
        /// Returns true when any living toy with a kind is in range, even if none hunts the player.
        /// Only toys whose Target is the player or that marked them compete for nearestHunter.
        /// Example: a hunting toy at 5 m and a non-hunting one at 3 m give true with the 5 m toy as
        /// nearestHunter. shownHunter becomes true if any in-range hunter reports SkillIsShown, not
        /// only the nearest.
        /// </summary>
        internal static bool Scan(PlayerControllerB player, float range, out ToyZombieAI nearestHunter, out Vector3 hunterOffset, out float hunterDistance, out bool shownHunter)
        {
            nearestHunter = null;
            hunterOffset = Vector3.zero;
            hunterDistance = float.PositiveInfinity;
            shownHunter = false;
            bool anyToy = false;

            System.Collections.Generic.IReadOnlyList<ToyZombieAI> live = ToyZombieFamily.Live;
            Vector3 at = player.transform.position;
            for (int i = 0; i < live.Count; i++)
            {
                ToyZombieAI toy = live[i];
                if (toy == null || !toy.HasKind || toy.IsDead)
                {
                    continue;
                }

                Vector3 offset = toy.transform.position - at;
                float distance = offset.magnitude;
                if (!ToyHudLogic.InRange(distance, range))
                {
                    continue;
                }

                anyToy = true;
                if (toy.Target != player && !toy.IsMarked(player))
                {
                    continue;
                }

                shownHunter = shownHunter || toy.SkillIsShown();
                if (distance < hunterDistance)
                {
                    nearestHunter = toy;
                    hunterOffset = offset;
                    hunterDistance = distance;
                }
            }

            return anyToy;
        }

        internal static void LocalFrame()
        {
            ToyZombieConfig config = Plugin.ModConfig;
            if (config == null || !config.HudNoiseOverlays.Value)
            {
                Hide();
                return;
            }

            PlayerControllerB local = LocalPlayerInRound();
            if (local == null)
            {
                Hide();
                return;
            }

            ToyZombieAI nearestHunter;
            Vector3 hunterOffset;
            float hunterDistance;
            bool shownHunter;
            // Hides both when no toy is in range and when toys are near but none is hunting this
            // player.
            if (!Scan(local, config.HudRange.Value, out nearestHunter, out hunterOffset, out hunterDistance, out shownHunter) || nearestHunter == null)
            {
                Hide();
                return;
            }

            // "In front" is the player's horizontal camera heading.
            Vector3 front = Vector3.forward;
            Camera gameplayCamera = local.gameplayCamera;
            if (gameplayCamera != null)
            {
                front = gameplayCamera.transform.forward;
                front.y = 0f;
            }

            // A camera looking straight up or down leaves a near-zero horizontal vector, which
            // could not be normalized into a heading.
            if (gameplayCamera == null || front.sqrMagnitude < 0.000001f)
            {
                // Without a usable camera heading, fall back to the body's heading.
                front = local.transform.forward;
                front.y = 0f;
            }

            front.Normalize();
            // Turns the heading a quarter turn clockwise seen from above, giving the player's
            // right: front (0,0,1) yields right (1,0,0). A hunter 3 m to the right and 4 m ahead
            // yields side 3 and forward 4, with distance 5.
            Vector3 right = new Vector3(front.z, 0f, -front.x);
            ToyHudLogic.OverlayAlphas overlays = ToyHudLogic.Overlays(
                Vector3.Dot(hunterOffset, right), Vector3.Dot(hunterOffset, front), hunterDistance,
                config.HudOverlayIntensity.Value);

            // False only when all three textures are missing, and then nothing is shown.
            if (!EnsureOverlay())
            {
                return;
            }

            // Hide may have deactivated the root on an earlier frame.
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            SetAlpha(_left, ref _leftAlpha, overlays.Left);
            SetAlpha(_right, ref _rightAlpha, overlays.Right);
            SetAlpha(_down, ref _downAlpha, overlays.Down);

            // A noise strip is a flickering static screen; each strip plays its own baked frames.
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            ShowFrame(_left, _leftFrames, ref _leftShownFrame, now);
            ShowFrame(_right, _rightFrames, ref _rightShownFrame, now);
            ShowFrame(_down, _downFrames, ref _downShownFrame, now);
        }

        internal static void LocalStop()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            _root = null;
            _left = null;
            _right = null;
            _down = null;
            _leftShownFrame = -1;
            _rightShownFrame = -1;
            _downShownFrame = -1;
        }

        private static void Hide()
        {
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        private static void SetAlpha(RawImage image, ref float current, float alpha)
        {
            // A null image means its texture was missing, so that direction is simply skipped.
            if (image == null || current == alpha)
            {
                return;
            }

            current = alpha;
            image.color = new Color(1f, 1f, 1f, alpha);
        }

        private static void ShowFrame(RawImage image, int frameCount, ref int shownFrame, double time)
        {
            // A single-frame strip keeps the full uvRect set in CreateImage.
            if (image == null || frameCount <= 1)
            {
                return;
            }

            ToyHudLogic.FrameUv frame = ToyHudLogic.StripFrame(time, frameCount);
            if (frame.Frame == shownFrame)
            {
                return;
            }

            shownFrame = frame.Frame;
            // Shows one horizontal slice of the strip: X is the frame's left edge and Width is one
            // frame's share of the texture, at full height.
            image.uvRect = new Rect(frame.X, 0f, frame.Width, 1f);
        }

        /// <summary>
        /// A missing texture counts as one frame. When ToyHudLogic.UsableFrameCount yields 1 for a
        /// strip expected to have several frames, a warning keyed by the name is logged once and
        /// the whole texture is shown as a single frame.
        /// </summary>
        private static int ResolveFrames(Texture2D texture, string name, int expectedFrames)
        {
            if (texture == null)
            {
                return 1;
            }

            int frames = ToyHudLogic.UsableFrameCount(texture.width, expectedFrames);
            if (frames == 1 && expectedFrames > 1)
            {
                Plugin.WarningOnce("overlay-frames:" + name, "Overlay " + name + " is " + texture.width
                    + " px wide, not a multiple of its " + expectedFrames
                    + " frames; showing it as one frame.");
            }

            return frames;
        }

        private static bool EnsureOverlay()
        {
            if (_root != null)
            {
                return true;
            }

            if (!_texturesResolved)
            {
                _texturesResolved = true;
                _leftTexture = ToyZombieAssets.Overlay("noise_l");
                _rightTexture = ToyZombieAssets.Overlay("noise_r");
                _downTexture = ToyZombieAssets.Overlay("noise_d");
                _leftFrames = ResolveFrames(_leftTexture, "noise_l", 11);
                _rightFrames = ResolveFrames(_rightTexture, "noise_r", 10);
                _downFrames = ResolveFrames(_downTexture, "noise_d", 11);
            }

            // Any one present texture is enough to build the overlay; images for missing ones stay
            // null.
            if (_leftTexture == null && _rightTexture == null && _downTexture == null)
            {
                return false;
            }

            _root = CreateRoot();
            _left = CreateImage(_root.transform, "Left", _leftTexture);
            _right = CreateImage(_root.transform, "Right", _rightTexture);
            _down = CreateImage(_root.transform, "Down", _downTexture);
            // Cached alphas restart at 0 to match the transparent color the new images start with.
            _leftAlpha = 0f;
            _rightAlpha = 0f;
            _downAlpha = 0f;
            _leftShownFrame = -1;
            _rightShownFrame = -1;
            _downShownFrame = -1;
            return true;
        }

        /// <summary>
        /// Creates the overlay root inside the HUD canvas, or inside its own overlay canvas when no
        /// HUD canvas is available, and stretches it over the screen.
        /// </summary>
        private static GameObject CreateRoot()
        {
            GameObject go = new GameObject("ToyZombie_NoiseOverlays", typeof(RectTransform));

            // Parent under the game's HUD canvas when available so the overlay shares its draw order.
            HUDManager hud = HUDManager.Instance;
            Canvas hudCanvas = hud != null && hud.playerScreenTexture != null
                ? hud.playerScreenTexture.canvas
                : null;
            if (hudCanvas != null)
            {
                go.transform.SetParent(hudCanvas.transform, false);

                // Screen fades stay in front of the noise, so the overlay takes the fade's sibling slot.
                Transform flash = hudCanvas.transform.Find(ScreenFadeRootName);
                if (flash != null)
                {
                    // Taking the fade's index moves the fade one slot later, so it still draws
                    // after the noise. Without a fade yet, the noise goes last, and a fade created
                    // later is itself set as the last sibling.
                    go.transform.SetSiblingIndex(flash.GetSiblingIndex());
                }
                else
                {
                    go.transform.SetAsLastSibling();
                }
            }
            else
            {
                Canvas canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = FallbackSortingOrder;
            }

            Stretch(go.GetComponent<RectTransform>());
            return go;
        }

        private static RawImage CreateImage(Transform parent, string name, Texture2D texture)
        {
            if (texture == null)
            {
                return null;
            }

            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Stretch(go.GetComponent<RectTransform>());

            RawImage image = go.AddComponent<RawImage>();
            image.texture = texture;
            // Not a raycast target, so the overlay doesn't catch pointer input meant for the UI
            // underneath.
            image.raycastTarget = false;
            image.color = new Color(1f, 1f, 1f, 0f);
            image.uvRect = new Rect(0f, 0f, 1f, 1f);
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            // Anchors at both parent corners with zero offsets make the rect fill its parent
            // exactly.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }
    }
}
