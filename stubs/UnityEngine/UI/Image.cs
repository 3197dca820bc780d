// A stand-in for the game engine: Image, a UI graphic showing a sprite.
namespace UnityEngine.UI
{
    /// <summary>Shows a sprite; the stand-in holds the sprite and the fill amount.</summary>
    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;

        /// <summary>The sprite shown.</summary>
        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }

        /// <summary>How much of a filled image shows, clamped to 0..1.</summary>
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }
}
