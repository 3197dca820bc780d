// A stand-in for the game engine: Selectable, the base of the UI's controls, and ColorBlock.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The colours of a control's states for a colour-tint transition.</summary>
    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;

        /// <summary>The engine's defaults: white, and a light grey when highlighted.</summary>
        internal static ColorBlock defaultColorBlock
        {
            get
            {
                var c = new ColorBlock();
                c.m_NormalColor = Color.white;
                c.m_HighlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f);
                return c;
            }
        }

        public Color normalColor { get { return m_NormalColor; } set { m_NormalColor = value; } }

        public Color highlightedColor { get { return m_HighlightedColor; } set { m_HighlightedColor = value; } }
    }

    /// <summary>
    /// The base of the UI's controls: whether it can be used, how it shows its state, and selection. A press
    /// with the left button selects an interactable control in the current EventSystem.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>How a control shows its state.</summary>
        public enum Transition
        {
            None = 0,
            ColorTint = 1
        }

        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        /// <summary>How the control shows its state.</summary>
        public Transition transition { get { return m_Transition; } set { m_Transition = value; } }

        /// <summary>The colours of the colour-tint transition.</summary>
        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }

        /// <summary>The graphic the transition acts on.</summary>
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }

        /// <summary>Whether the control can be used; turning it off drops the EventSystem's selection of it.</summary>
        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable, and no enabled CanvasGroup above (or here) forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
                return false;
            for (Transform t = transform; t != null; t = t.parent) {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>()) {
                    if (group.enabled && !group.interactable)
                        return false;
                }
            }
            return true;
        }

        /// <summary>Makes this the current EventSystem's selected object (nothing without an EventSystem).</summary>
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
                return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>A left press selects the control when it is interactable.</summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>The press ends; nothing is drawn, so nothing changes.</summary>
        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        /// <summary>The pointer is over the control; nothing is drawn, so nothing changes.</summary>
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        /// <summary>The pointer left the control; nothing is drawn, so nothing changes.</summary>
        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }

        /// <summary>The control got the selection.</summary>
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        /// <summary>The control lost the selection.</summary>
        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }
}
