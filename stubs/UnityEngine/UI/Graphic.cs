// A stand-in for the game engine: Graphic, the base of every UI element that is drawn.
namespace UnityEngine.UI
{
    /// <summary>A UI element that is drawn: a colour and whether the pointer can hit it. Nothing is drawn.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        /// <summary>The base colour.</summary>
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }

        /// <summary>Whether the pointer can hit this graphic.</summary>
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        /// <summary>The RectTransform of this object.</summary>
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}
