// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): components keep their values, nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public partial class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
    }

    public partial struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition
        {
            ColorTint = 1
        }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public ColorBlock colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
        };
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing here ever invokes onClick; in Unity, a pointer click or submit on an
        /// interactable button does.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Elastic = 1,
            Clamped = 2
        }

        /// <summary>
        /// These ScrollRect and Mask fields only hold values here, with no scrolling, dragging or
        /// clipping, unlike Unity's components.
        /// </summary>
        public RectTransform viewport;
        public RectTransform content;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float scrollSensitivity = 1f;
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial class GraphicRaycaster : MonoBehaviour { }
}
