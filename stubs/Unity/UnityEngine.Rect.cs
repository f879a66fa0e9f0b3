// Stand-in for Unity's 2D layout types (UnityEngine): RectTransform, Rect, Canvas and the text enums; sizes come from anchors, nothing is drawn.
using System;

namespace UnityEngine
{
    public partial struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// Where the anchors put the pivot in the parent's space (anchoredPosition is measured from here).
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 a = AnchorReference + anchoredPosition;
            return new Vector3(a.x, a.y, localPositionValue.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
            localPositionValue = new Vector3(0f, 0f, value.z);
        }

        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public partial class Canvas : Behaviour
    {
        /// <summary>
        /// Nothing here sizes a root canvas's RectTransform to the screen, as Unity does for a
        /// screen-space overlay canvas, so it keeps whatever sizeDelta it was given.
        /// </summary>
        public RenderMode renderMode;
        public float scaleFactor = 1f;
        public bool overrideSorting;
        public int sortingOrder;

        public Canvas rootCanvas
        {
            get
            {
                Canvas[] all = gameObject.GetComponentsInParent<Canvas>(true);
                return all.Length > 0 ? all[all.Length - 1] : this;
            }
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public enum FontStyle
    {
        Normal = 0
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0
    }

    public enum VerticalWrapMode
    {
        Truncate = 0
    }
}
