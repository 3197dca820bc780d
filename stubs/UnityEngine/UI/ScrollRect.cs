// A stand-in for the game engine: ScrollRect, a view that scrolls its content.
namespace UnityEngine.UI
{
    /// <summary>
    /// Scrolls a content rect inside its own rect (the view). The normalized position is worked out from the
    /// content's and the view's rects as in the engine; setting it moves the content's anchored position.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField] private RectTransform m_Content;

        /// <summary>The rect that scrolls.</summary>
        public RectTransform content { get { return m_Content; } set { m_Content = value; } }

        /// <summary>0 at the bottom of the content, 1 at the top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (m_Content == null)
                    return 0f;
                Bounds(out float viewMin, out float viewSize, out float contentMin, out float contentSize);
                if (contentSize <= viewSize)
                    return viewMin > contentMin ? 1f : 0f;
                return (viewMin - contentMin) / (contentSize - viewSize);
            }
            set
            {
                if (m_Content == null)
                    return;
                Bounds(out float viewMin, out float viewSize, out float contentMin, out float contentSize);
                // Content shorter than the view is measured as if it filled the view, placed by its pivot.
                float excess = viewSize - contentSize;
                if (excess > 0f) {
                    float center = contentMin + contentSize * 0.5f - excess * (m_Content.pivot.y - 0.5f);
                    contentSize = viewSize;
                    contentMin = center - contentSize * 0.5f;
                }
                float hidden = contentSize - viewSize;
                float wantedMin = viewMin - value * hidden;
                Vector2 position = m_Content.anchoredPosition;
                float newY = position.y + wantedMin - contentMin;
                if (Mathf.Abs(position.y - newY) > 0.01f)
                    m_Content.anchoredPosition = new Vector2(position.x, newY);
            }
        }

        /// <summary>The vertical extents of the view and of the content, in the view's local space.</summary>
        private void Bounds(out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            RectTransform view = (RectTransform)transform;
            Rect viewRect = view.rect;
            viewMin = viewRect.y;
            viewSize = viewRect.height;
            Rect r = m_Content.rect;
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (Vector2 corner in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax) }) {
                float y = view.InverseTransformPoint(m_Content.TransformPoint(corner)).y;
                min = Mathf.Min(min, y);
                max = Mathf.Max(max, y);
            }
            contentMin = min;
            contentSize = max - min;
        }
    }
}
