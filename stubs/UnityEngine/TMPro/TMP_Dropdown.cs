// A stand-in for the game engine: TMP_Dropdown, a control that picks one of a list of options.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A list of options and the index of the chosen one. Setting the value does nothing while there are no
    /// options or when it is the stored value; otherwise it is clamped to the options and onValueChanged is
    /// invoked (as in the engine, also when a value out of range clamps to the stored one). The list that
    /// opens on a click is not modelled: the host sets value.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        /// <summary>One option: its text.</summary>
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData() { }

            public OptionData(string text) { m_Text = text; }
        }

        /// <summary>The event of a change, with the new index.</summary>
        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        /// <summary>The options, in order.</summary>
        public List<OptionData> options { get { return m_Options; } set { m_Options = value; RefreshShownValue(); } }

        /// <summary>Invoked with the new index when the value is set.</summary>
        public DropdownEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        /// <summary>The index of the chosen option.</summary>
        public int value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        /// <summary>Sets the index without invoking onValueChanged.</summary>
        public void SetValueWithoutNotify(int input)
        {
            SetValue(input, false);
        }

        private void SetValue(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0)
                return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        /// <summary>Removes every option; the value goes back to 0 without an event.</summary>
        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>Adds options with the given texts; the value stays.</summary>
        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        /// <summary>Adds the options; the value stays.</summary>
        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        /// <summary>Shows the chosen option's text in the caption; the stand-in draws nothing, so nothing changes.</summary>
        public void RefreshShownValue()
        {
        }
    }
}
