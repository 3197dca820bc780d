// A stand-in for the game engine: CanvasScaler and GraphicRaycaster, which only hold their settings.
namespace UnityEngine.UI
{
    /// <summary>How a canvas's UI is scaled with the screen. The stand-in holds the settings; its root canvas stays the screen size.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour
    {
        /// <summary>How the UI is scaled.</summary>
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; } }

        /// <summary>The resolution the UI was laid out for.</summary>
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }

        /// <summary>0 to match the width, 1 to match the height, or a blend.</summary>
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; } }
    }

    /// <summary>Lets the pointer hit a canvas's graphics; in the stand-in the host's pointer calls name their target instead.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
