// A stand-in for the game engine: UnityAction, the delegates that UnityEvents call.
namespace UnityEngine.Events
{
    /// <summary>A listener with no argument.</summary>
    public delegate void UnityAction();

    /// <summary>A listener with one argument.</summary>
    public delegate void UnityAction<T0>(T0 arg0);
}
