using System;
using Photon.StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The base of tests that run the engine and Photon stand-ins: each test starts from a fresh world, server and data folder.</summary>
public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-tests", Guid.NewGuid().ToString("N")));
        EngineHost.Reset();
        LoopbackServer.Reset();
    }

    public void Dispose()
    {
        EngineHost.Reset();
        LoopbackServer.Reset();
    }
}
