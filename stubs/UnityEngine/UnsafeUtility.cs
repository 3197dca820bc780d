// A stand-in for the game engine: low-level memory helpers for native containers.
namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>Low-level memory helpers.</summary>
    public static class UnsafeUtility
    {
        /// <summary>The size in bytes of one unmanaged value of type T.</summary>
        public static int SizeOf<T>() where T : struct
        {
            return System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        }
    }
}
