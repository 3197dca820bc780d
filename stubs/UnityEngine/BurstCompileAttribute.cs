// A stand-in for the game engine: the Burst compiler's attribute (a marker; jobs run as plain .NET code).
using System;

namespace Unity.Burst
{
    /// <summary>Marks a job for the Burst compiler. The stand-in ignores it.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}
