/*
 * Holds shared colour constants for the interface, plus named anchor and pivot points in a
 * RectTransform's 0–1 space. All members are static readonly values or constants, so they need no
 * setup before use.
 */
using UnityEngine;

namespace DvergrRedux
{
    // The interface's paint: neutral surfaces, one accent, gold highlights.
    // Everything else sits back.
    internal static class Palette
    {
        /// <summary>
        /// Colours built without an alpha argument are fully opaque.
        /// </summary>
        internal static readonly Color Raised    = new Color(0.16f, 0.16f, 0.18f);
        internal static readonly Color GlassLine = new Color(1f, 1f, 1f, 0.12f);
        internal static readonly Color Dim       = new Color(0.7f, 0.7f, 0.73f);
        internal static readonly Color Mute      = new Color(0.55f, 0.55f, 0.58f);

        internal static readonly Color Accent     = new Color(0.13f, 0.84f, 0.49f);
        /// <summary>
        /// Same hue as Accent at alpha 0.14, matching JatifyStyle's soft accent fallback.
        /// </summary>
        internal static readonly Color AccentSoft = new Color(0.13f, 0.84f, 0.49f, 0.14f);
        internal static readonly Color DarkInk    = new Color(0.02f, 0.08f, 0.05f);
        internal static readonly Color IconBackdrop = new Color(0f, 0f, 0f, 0.25f);
        internal static readonly Color TabGold = new Color(1f, 0.718f, 0.36f);
        internal static readonly Color Gold    = new Color(1f, 0.78f, 0.39f);

        internal static readonly Color TrackerCard = new Color(0.055f, 0.055f, 0.063f, 0.55f);
        internal static readonly Color Bullet      = new Color(1f, 1f, 1f, 0.6f);
        internal static readonly Color TrackerLine = new Color(1f, 1f, 1f, 0.82f);

        /// <summary>
        /// Alpha levels kept as bare floats rather than as colours.
        /// </summary>
        internal const float StatusFillAlpha = 0.12f;
        internal const float StatusLineAlpha = 0.5f;
    }

    /// <summary>
    /// JatifyStyle's Card uses Centre as each card's pivot; the two Pivot-suffixed points name the
    /// right-hand corners.
    /// </summary>
    internal static class Anchor
    {
        internal static readonly Vector2 Centre     = new Vector2(0.5f, 0.5f);
        internal static readonly Vector2 TopLeft    = new Vector2(0f, 1f);
        internal static readonly Vector2 TopCentre  = new Vector2(0.5f, 1f);
        internal static readonly Vector2 MiddleLeft = new Vector2(0f, 0.5f);
        internal static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
        internal static readonly Vector2 BottomCentre     = new Vector2(0.5f, 0f);
        internal static readonly Vector2 TopRightPivot    = new Vector2(1f, 1f);
        internal static readonly Vector2 BottomRightPivot = new Vector2(1f, 0f);
    }
}
