// A stand-in for the game engine: Text, the UI's plain text graphic.
namespace UnityEngine.UI
{
    /// <summary>Plain UI text; the stand-in holds the string. Nothing is drawn.</summary>
    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";

        /// <summary>The text shown.</summary>
        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }
}
