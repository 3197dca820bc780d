// A stand-in for the game engine: a UI style sheet asset, held by reference only.
namespace UnityEngine.UIElements
{
    /// <summary>A UI style sheet asset.</summary>
    public class StyleSheet : ScriptableObject { }
}
