/*
 * Checks that the light cone budget's cutoff is taken from the distances reported in the previous
 * frame: with room for MaxVehicles vehicles, it is the farthest of that many nearest reports.
 */
using UnityEngine;
using Xunit;

/// <summary>V9: the per-frame light cone budget.</summary>
public class LightConeBudgetTests : EngineTest
{
    [Fact]
    public void CutoffComesFromThePreviousFramesNearestReports()
    {
        RCCP_LightConeBudget.Reset();
        RCCP_LightConeBudget.MaxVehicles = 2;
        EngineHost.Step();
        foreach (float d in new[] { 30f, 10f, 20f })
            RCCP_LightConeBudget.Report(d);
        // No frame has closed since Reset, so nothing is culled yet.
        Assert.True(float.IsPositiveInfinity(RCCP_LightConeBudget.CutoffDistance));

        EngineHost.Step();
        RCCP_LightConeBudget.Report(5f);
        // From 30, 10 and 20 the two nearest are 10 and 20, so the cutoff is 20. The 5 reported
        // now only counts from the next frame.
        Assert.Equal(20f, RCCP_LightConeBudget.CutoffDistance);

        RCCP_LightConeBudget.MaxVehicles = 0;
        EngineHost.Step();
        RCCP_LightConeBudget.Report(5f);
        // With a budget of zero the cutoff is negative infinity, so no distance is within it.
        Assert.True(float.IsNegativeInfinity(RCCP_LightConeBudget.CutoffDistance));
        RCCP_LightConeBudget.MaxVehicles = RCCP_LightConeBudget.DefaultMaxVehicles;
    }
}
