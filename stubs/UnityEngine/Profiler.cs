// A stand-in for the game engine: the profiler's memory counters, read from the .NET runtime.
namespace UnityEngine.Profiling
{
    /// <summary>Memory counters of the running process.</summary>
    public static class Profiler
    {
        /// <summary>Bytes allocated and still held on the managed heap.</summary>
        public static long GetTotalAllocatedMemoryLong()
        {
            return System.GC.GetTotalMemory(false);
        }

        /// <summary>Bytes the runtime has reserved from the system.</summary>
        public static long GetTotalReservedMemoryLong()
        {
            return System.GC.GetGCMemoryInfo().TotalCommittedBytes;
        }
    }
}
