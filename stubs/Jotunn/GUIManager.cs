// Stand-in for Jotunn's GUIManager: its front GUI canvas, input blocking, the game's fonts and colours, and the wood panel, text and button builders.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager instance;
        private static GameObject customGUIFront;
        private static int inputBlockers;
        private readonly Sprite woodpanel = new Sprite { name = "woodpanel_trophys" };
        private readonly Sprite buttonSprite = new Sprite { name = "button" };

        public static GUIManager Instance => instance ??= new GUIManager();

        /// The canvas Jotunn draws custom GUI on, in front of the game's own; made again when it has been destroyed.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (customGUIFront == null)
                {
                    customGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                    Canvas canvas = customGUIFront.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 2;
                }
                return customGUIFront;
            }
        }

        /// Each call with true blocks the player's input until a matching call with false.
        public static void BlockInput(bool state)
        {
            inputBlockers = state ? inputBlockers + 1 : Math.Max(0, inputBlockers - 1);
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        public Color ValheimBeige { get; } = new Color(1f, 0.888f, 0.641f, 1f);

        public Color ValheimYellow { get; } = new Color(1f, 0.827f, 0f, 1f);

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public Font Norse { get; } = new Font { name = "Norse" };

        public Font NorseBold { get; } = new Font { name = "Norsebold" };

        public TMP_FontAsset TMP_AveriaSansLibre { get; } = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };

        /// <summary>
        /// draggable is ignored in this stub; Jotunn adds a drag handler to the panel when it is
        /// true, so the window can be moved with the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            Image image = panel.GetComponent<Image>();
            image.sprite = woodpanel;
            image.type = Image.Type.Sliced;
            Place((RectTransform)panel.transform, anchorMin, anchorMax, position, width, height);
            return panel;
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored in this stub; Jotunn adds an
        /// Outline in outlineColor and a ContentSizeFitter to the text when those flags are set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var host = new GameObject("Text", typeof(RectTransform), typeof(Text));
            host.transform.SetParent(parent, false);
            Text label = host.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            Place((RectTransform)host.transform, anchorMin, anchorMax, position, width, height);
            return host;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var host = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
            host.transform.SetParent(parent, false);
            Image image = host.GetComponent<Image>();
            image.sprite = buttonSprite;
            image.type = Image.Type.Sliced;
            host.GetComponent<Button>().targetGraphic = image;
            Place((RectTransform)host.transform, anchorMin, anchorMax, position, width, height);

            var labelHost = new GameObject("Text", typeof(RectTransform), typeof(Text));
            labelHost.transform.SetParent(host.transform, false);
            RectTransform labelRect = (RectTransform)labelHost.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            Text label = labelHost.GetComponent<Text>();
            label.text = text;
            label.font = AveriaSerifBold;
            label.fontSize = 16;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleCenter;
            return host;
        }

        private static void Place(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
