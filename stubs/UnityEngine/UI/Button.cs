// A stand-in for the game engine: Button, a control that invokes onClick when clicked.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A click with the left button invokes onClick, when the button is active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        /// <summary>The event of a click.</summary>
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        /// <summary>Invoked on each click.</summary>
        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (!isActiveAndEnabled || !IsInteractable())
                return;
            m_OnClick.Invoke();
        }
    }
}
