// A stand-in for the game engine: TMP_Text and TextMeshProUGUI, UI text with its style settings.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>How text is aligned in its rect (values as in the engine).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    /// <summary>Text styles, combinable.</summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    /// <summary>The base of text components: the text and how it is set. Nothing is drawn.</summary>
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        /// <summary>The text shown.</summary>
        public virtual string text { get { return m_text; } set { m_text = value; } }

        /// <summary>The font size in points.</summary>
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }

        /// <summary>The style (bold...).</summary>
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }

        /// <summary>How the text is aligned.</summary>
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
    }

    /// <summary>Text on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
