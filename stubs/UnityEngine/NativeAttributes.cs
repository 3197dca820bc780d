// A stand-in for the game engine: the job-safety attributes on native container fields (markers).
using System;

namespace Unity.Collections
{
    /// <summary>Marks a container field that a job only reads.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    /// <summary>Marks a container field that a job only writes.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }
}
