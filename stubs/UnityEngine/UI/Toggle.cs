// A stand-in for the game engine: Toggle, an on/off control.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>An on/off control: a left click flips it; onValueChanged fires only when the value changes.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        /// <summary>The event of a change, with the new value.</summary>
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleEvent m_OnValueChanged = new ToggleEvent();

        /// <summary>Invoked with the new value when it changes.</summary>
        public ToggleEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        /// <summary>Whether the toggle is on; setting a new value invokes onValueChanged.</summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                m_OnValueChanged.Invoke(m_IsOn);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (!isActiveAndEnabled || !IsInteractable())
                return;
            isOn = !isOn;
        }
    }
}
