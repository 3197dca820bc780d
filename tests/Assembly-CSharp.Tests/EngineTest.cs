using System;
using Photon.StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The base of tests that run the engine and Photon stand-ins: each test starts from a fresh world and server.</summary>
public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        EngineHost.Reset();
        LoopbackServer.Reset();
    }

    public void Dispose()
    {
        EngineHost.Reset();
        LoopbackServer.Reset();
    }
}
