// A stand-in for the game engine: TMP_InputField, a control for typed text.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Typed text. Setting text cuts it to characterLimit (when above 0). The host types with PointerInput.Type:
    /// the field is selected, its text set, then onSubmit is invoked with it, as for Enter.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        /// <summary>The event of a submit, with the text.</summary>
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();

        /// <summary>The text; setting it cuts it to characterLimit.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
            }
        }

        /// <summary>The most characters the text may hold; 0 for no limit. Text already there is kept.</summary>
        public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = value; } }

        /// <summary>Invoked with the text when the user submits it (Enter).</summary>
        public SubmitEvent onSubmit { get { return m_OnSubmit; } set { m_OnSubmit = value; } }

        /// <summary>Makes the field take typing; the stand-in has no caret or keyboard (the host types), so nothing changes.</summary>
        public void ActivateInputField()
        {
        }

        /// <summary>Stops the field taking typing; the stand-in has no caret or text selection, so nothing changes.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
        }

        /// <summary>
        /// Typing by the host: the field is selected, its text set, then (as for Enter) onSubmit is invoked.
        /// False when the field is not active and interactable.
        /// </summary>
        internal bool TypeAndSubmit(string typed)
        {
            if (!isActiveAndEnabled || !IsInteractable())
                return false;
            Select();
            text = typed;
            m_OnSubmit.Invoke(m_Text);
            return true;
        }
    }
}
