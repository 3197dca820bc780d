// A stand-in for the game engine: RectTransform, a UI element's rectangle laid out in its parent's rectangle.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The position and size of a UI element as a rectangle, anchored to its parent RectTransform's rectangle.
    /// The rect is worked out on demand from the anchors, pivot and sizeDelta and the parent's rect, so a child
    /// follows its parent's size at once; the local position follows the anchored position, as in the engine.
    /// A root canvas (a Canvas with no Canvas above it) covers the screen:
    /// Screen.width x Screen.height, its pivot at that point of the screen (world units are pixels).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        /// <summary>The normalized point of the parent's rect that the lower left corner is anchored to.</summary>
        public Vector2 anchorMin { get { return anchorMinValue; } set { anchorMinValue = value; } }

        /// <summary>The normalized point of the parent's rect that the upper right corner is anchored to.</summary>
        public Vector2 anchorMax { get { return anchorMaxValue; } set { anchorMaxValue = value; } }

        /// <summary>The pivot's position relative to the point between the anchors (kept in the stored local x and y).</summary>
        public Vector2 anchoredPosition
        {
            get { return StoredLocalPosition; }
            set { StoredLocalPosition = new Vector3(value.x, value.y, StoredLocalPosition.z); }
        }

        /// <summary>The size of this rect relative to the distance between the anchors; a root canvas's is the screen size.</summary>
        public Vector2 sizeDelta
        {
            get { return IsRootCanvas() ? ScreenSize() : sizeDeltaValue; }
            set { sizeDeltaValue = value; }
        }

        /// <summary>The normalized point in this rect that it rotates and scales around; setting it keeps the anchored position.</summary>
        public Vector2 pivot { get { return pivotValue; } set { pivotValue = value; } }

        /// <summary>The lower left corner's offset from the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Mul(sizeDelta, pivotValue); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDeltaValue -= offset;
                anchoredPosition += Mul(offset, Vector2.one - pivotValue);
            }
        }

        /// <summary>The upper right corner's offset from the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Mul(sizeDelta, Vector2.one - pivotValue); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDeltaValue += offset;
                anchoredPosition += Mul(offset, pivotValue);
            }
        }

        /// <summary>The rectangle in this transform's local space: its origin is the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvas()) {
                    size = ScreenSize();
                } else {
                    Rect parentRect = ParentRect();
                    size = new Vector2(parentRect.width * (anchorMaxValue.x - anchorMinValue.x), parentRect.height * (anchorMaxValue.y - anchorMinValue.y)) + sizeDeltaValue;
                }
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The local position: the anchor reference point in the parent's rect plus the anchored position.</summary>
        internal override Vector3 GetLocalPosition()
        {
            Vector3 stored = StoredLocalPosition;
            if (IsRootCanvas()) {
                Vector2 screen = ScreenSize();
                Vector3 world = new Vector3(screen.x * pivotValue.x, screen.y * pivotValue.y, 0f);
                return parentValue == null ? world : parentValue.InverseTransformPoint(world);
            }
            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + stored.x, reference.y + stored.y, stored.z);
        }

        /// <summary>Setting the local position sets the anchored position; a root canvas's position is driven and stays.</summary>
        internal override void SetLocalPosition(Vector3 value)
        {
            if (IsRootCanvas())
                return;
            Vector2 reference = AnchorReference();
            StoredLocalPosition = new Vector3(value.x - reference.x, value.y - reference.y, value.z);
        }

        /// <summary>The point, in the parent's local space, that the anchored position is measured from.</summary>
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            float ax = Mathf.Lerp(anchorMinValue.x, anchorMaxValue.x, pivotValue.x);
            float ay = Mathf.Lerp(anchorMinValue.y, anchorMaxValue.y, pivotValue.y);
            return new Vector2(parentRect.x + parentRect.width * ax, parentRect.y + parentRect.height * ay);
        }

        /// <summary>The parent RectTransform's rect; an empty rect at the origin under a plain Transform or none.</summary>
        private Rect ParentRect()
        {
            RectTransform parentRect = parentValue as RectTransform;
            return parentRect != null ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Whether a root canvas drives this rect: a Canvas here and no Canvas above.</summary>
        internal bool IsRootCanvas()
        {
            if (gameObjectValue == null)
                return false;
            if (gameObjectValue.GetComponent<Canvas>() == null)
                return false;
            for (Transform t = parentValue; t != null; t = t.parentValue) {
                if (t.gameObjectValue.GetComponent<Canvas>() != null)
                    return false;
            }
            return true;
        }

        private static Vector2 ScreenSize() { return new Vector2(Screen.width, Screen.height); }

        private static Vector2 Mul(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    }
}
