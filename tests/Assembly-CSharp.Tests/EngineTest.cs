using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The base of tests that run the engine stand-in: each test starts from a fresh world.</summary>
public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        EngineHost.Reset();
    }

    public void Dispose()
    {
        EngineHost.Reset();
    }
}
