// A stand-in for the game engine: SystemInfo, read from this machine where .NET can tell.
using System;

namespace UnityEngine
{
    /// <summary>Facts about the device.</summary>
    public static class SystemInfo
    {
        public static int processorCount { get { return Environment.ProcessorCount; } }

        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }

        public static string deviceModel { get { return Environment.MachineName; } }

        /// <summary>There is no graphics device: nothing is drawn.</summary>
        public static string graphicsDeviceName { get { return "Null Device"; } }

        /// <summary>The memory available to this process, in MB.</summary>
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
    }
}
