// A stand-in for the game engine: Light, a lamp that holds its settings; nothing is lit.
namespace UnityEngine
{
    /// <summary>A light source; the stand-in holds its values.</summary>
    public sealed class Light : Behaviour
    {
        /// <summary>The brightness (1 by default).</summary>
        public float intensity { get; set; } = 1f;
    }
}
