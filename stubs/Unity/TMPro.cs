// Stand-in for TextMesh Pro (TMPro): text components keep their values, nothing is drawn; the preferred size is an estimate.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.Object { }

    public partial class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public float characterSpacing;
        public float outlineWidth;
        public Color outlineColor = Color.black;

        /// No renderer: a character is taken as half the font size wide, a line as the font size high.
        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Vector2.zero;
            }
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            return new Vector2(longest * (fontSize * 0.5f + characterSpacing * fontSize / 100f), lines.Length * fontSize);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }

    [Flags]
    public enum FontStyles
    {
        Bold = 1
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097,
        MidlineRight = 4100
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }
}
