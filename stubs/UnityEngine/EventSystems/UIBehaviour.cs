// A stand-in for the game engine: UIBehaviour, the base of the UI's components.
namespace UnityEngine.EventSystems
{
    /// <summary>The base of the UI's components: a MonoBehaviour.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
