// A stand-in for the game engine: Slider, a control for a value in a range.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A value between minValue and maxValue (rounded when wholeNumbers). Setting it clamps and rounds it, and
    /// invokes onValueChanged only when the stored value changes; changing the range or wholeNumbers re-clamps
    /// the value the same way. The fill rect stretches to the value and the handle sits at it (left to right).
    /// A left press (not on the handle) or a drag sets the value from the pointer's place along the handle's (or
    /// fill's) parent rect; a press on the handle keeps the pointer's offset from it during the drag.
    /// </summary>
    public class Slider : Selectable, IDragHandler
    {
        /// <summary>The event of a change, with the new value.</summary>
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();
        [NonSerialized] private float dragOffset;

        /// <summary>The rect stretched from the left to the value.</summary>
        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }

        /// <summary>The rect placed at the value.</summary>
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }

        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                if (m_MinValue == value)
                    return;
                m_MinValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                if (m_MaxValue == value)
                    return;
                m_MaxValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        /// <summary>Whether the value is kept to whole numbers.</summary>
        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set
            {
                if (m_WholeNumbers == value)
                    return;
                m_WholeNumbers = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        /// <summary>The value; setting it clamps (and rounds) it and invokes onValueChanged when it changes.</summary>
        public virtual float value
        {
            get { return m_WholeNumbers ? (float)Math.Round(m_Value, MidpointRounding.ToEven) : m_Value; }
            set { Set(value, true); }
        }

        /// <summary>Invoked with the new value when it changes.</summary>
        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        /// <summary>Sets the value (clamped and rounded) without invoking onValueChanged.</summary>
        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        /// <summary>The value as 0..1 along the range.</summary>
        private float NormalizedValue
        {
            get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); }
        }

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers)
                v = (float)Math.Round(v, MidpointRounding.ToEven);
            return v;
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback)
                m_OnValueChanged.Invoke(newValue);
        }

        private void OnEnable()
        {
            Set(m_Value, false);
            UpdateVisuals();
        }

        /// <summary>Stretches the fill rect to the value and puts the handle at it, along x.</summary>
        private void UpdateVisuals()
        {
            float n = NormalizedValue;
            if (m_FillRect != null) {
                m_FillRect.anchorMin = new Vector2(0f, m_FillRect.anchorMin.y);
                m_FillRect.anchorMax = new Vector2(n, m_FillRect.anchorMax.y);
            }
            if (m_HandleRect != null) {
                m_HandleRect.anchorMin = new Vector2(n, m_HandleRect.anchorMin.y);
                m_HandleRect.anchorMax = new Vector2(n, m_HandleRect.anchorMax.y);
            }
        }

        /// <summary>A left press also moves the value to the pointer.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
                return;
            base.OnPointerDown(eventData);
            dragOffset = 0f;
            if (m_HandleRect != null && RectTransformUtility.RectangleContains(m_HandleRect, eventData.position, eventData.pressEventCamera, out Vector2 onHandle))
                dragOffset = onHandle.x;
            else
                UpdateDrag(eventData);
        }

        /// <summary>Moves the value with the pointer.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
                return;
            UpdateDrag(eventData);
        }

        private bool MayDrag(PointerEventData eventData)
        {
            return isActiveAndEnabled && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;
        }

        /// <summary>Sets the value from where the pointer is along the handle's (or else the fill's) parent rect.</summary>
        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform clickRect = (m_HandleRect != null ? m_HandleRect.parent : m_FillRect != null ? m_FillRect.parent : null) as RectTransform;
            if (clickRect == null || clickRect.rect.width <= 0f)
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, eventData.pressEventCamera, out Vector2 local))
                return;
            float n = Mathf.Clamp01((local.x - clickRect.rect.x - dragOffset) / clickRect.rect.width);
            value = Mathf.Lerp(m_MinValue, m_MaxValue, n);
        }
    }
}
