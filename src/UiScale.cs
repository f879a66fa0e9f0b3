using Jotunn.Managers;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Keeps the mod's own screens and markers the same size relative to the game's UI, whatever the
    /// player's game scale is set to.
    ///
    /// Ours sit under <see cref="GUIManager.CustomGUIFront"/>, whose canvas doesn't follow the game's UI
    /// scale setting.
    /// </summary>
    internal static class UiScale
    {
        private const float MinScale = 0.25f;
        /// <summary>
        /// Scale is clamped to 0.25–4 so an odd canvas setup cannot shrink or blow up our screens
        /// without limit.
        /// </summary>
        private const float MaxScale = 4f;

        /// <summary>
        /// What the game's own UI elements are multiplied by right now, from the ratio of the two root
        /// canvases' scale factors, kept between 0.25 and 4.
        ///
        /// Falls back to 1 if either canvas can't be found.
        /// </summary>
        public static float MatchGame()
        {
            Canvas game = Hud.instance != null ? Hud.instance.GetComponentInParent<Canvas>() : null;
            GameObject panel = GUIManager.CustomGUIFront;
            Canvas ours = panel != null ? panel.GetComponentInParent<Canvas>() : null;

            if (game == null || ours == null)
            {
                return 1f;
            }

            // Nested canvases inherit the scale factor of their root, so only the roots are
            // compared.
            game = game.rootCanvas;
            ours = ours.rootCanvas;

            // Guards the division below against zero and negative scale factors.
            if (ours.scaleFactor <= 0f || game.scaleFactor <= 0f)
            {
                return 1f;
            }

            // A game factor of 1.5 over ours at 1 gives 1.5. A game factor of 3 over ours at 0.5
            // gives 6, which is clamped to 4.
            return Mathf.Clamp(game.scaleFactor / ours.scaleFactor, MinScale, MaxScale);
        }

        /// <summary>
        /// Scales the target by <paramref name="multiplier"/>, times <see cref="MatchGame"/> when
        /// <paramref name="matchGame"/> is set.
        /// </summary>
        public static void Apply(GameObject target, float multiplier, bool matchGame)
        {
            if (target == null)
            {
                return;
            }

            float scale = multiplier * (matchGame ? MatchGame() : 1f);
            // Z stays at 1, so depth is unaffected by the scale.
            target.transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
