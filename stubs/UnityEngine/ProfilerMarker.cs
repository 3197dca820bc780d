// A stand-in for the game engine: the profiler's named marker (it measures nothing).
namespace Unity.Profiling
{
    /// <summary>A named profiler sample. The stand-in keeps the name only.</summary>
    public struct ProfilerMarker
    {
        private readonly string name;

        /// <summary>Creates a marker with the given name.</summary>
        public ProfilerMarker(string name)
        {
            this.name = name;
        }
    }
}
