// A stand-in for the game engine: Animator, which takes the state to play; nothing is animated.
namespace UnityEngine
{
    /// <summary>Plays the animation states of an object; the stand-in animates nothing.</summary>
    public class Animator : Behaviour
    {
        /// <summary>Plays a state from its start.</summary>
        public void Play(int stateNameHash)
        {
        }
    }
}
