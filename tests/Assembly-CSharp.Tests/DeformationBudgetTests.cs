/*
 * Runs the deformation budget in the demo with two more cars, one 12 m ahead and one 30 m behind,
 * and the budget forced on, then checks how it ranks cars into tiers, that the player's car is
 * never lowered, how a car climbs back one tier at a time, how the memory cap puts a car to sleep,
 * and how island builds are shared out per physics step. Budget, memory cap and enabled overrides
 * and the settings' build budget persist between tests, so Dispose resets each of them before the
 * scene is torn down. Wake injects a small downward impact above each car so its solver has work
 * to do and takes part in the ranking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>V4: the deformation budget tiers several cars, exempts the player's, limits builds and island memory.</summary>
public class DeformationBudgetTests : DemoTest, IDisposable
{
    private readonly RCCP_CarController near, behind;

    public DeformationBudgetTests()
    {
        near = Spawn(new Vector3(0f, 0.6f, 12f));
        behind = Spawn(new Vector3(0f, 0.6f, -30f));
        // Forces the budget on; Dispose passes null to drop the override.
        RCCP_DeformationBudget.SetEnabledOverride(true);
        EngineHost.Run(0.5f);
    }

    /// <summary>
    /// Hides the base Dispose so the overrides are reset first, then calls it.
    /// </summary>
    public new void Dispose()
    {
        // Dispose passes −1 to drop the budget and memory cap overrides.
        RCCP_DeformationBudget.SetBudgetOverride(-1f);
        RCCP_DeformationBudget.SetMemoryCapOverride(-1f);
        RCCP_DeformationBudget.SetEnabledOverride(null);
        // A build budget of 0 is the unlimited setting, as the last test shows.
        RCCP_Settings.Instance.deformationBuildBudget = 0;
        base.Dispose();
    }

    private static RCCP_CarController Spawn(Vector3 at)
    {
        return RCCP.SpawnRCC(Resources.Load<GameObject>(DemoScene.CarPath).GetComponent<RCCP_CarController>(), at, Quaternion.identity, false, false, true);
    }

    private static void Wake(params RCCP_CarController[] cars)
    {
        foreach (RCCP_CarController c in cars)
            c.DeformationSolver.InjectImpact(c.transform.position + Vector3.up * 1.05f, Vector3.down, 0.5f);
    }

    [Fact]
    public void CarsAreTieredByRankAndRecoverOneTierAtATime()
    {
        // A budget of 1.3 keeps the nearer, on-screen car at Full and drops the one behind, off
        // screen, to Legacy.
        RCCP_DeformationBudget.SetBudgetOverride(1.3f);
        Wake(near, behind);
        EngineHost.Run(0.03f);
        Assert.Equal(RCCP_DeformationTier.Full, near.DeformationSolver.CurrentTier);
        Assert.Equal("rank 1 of 2, on screen", near.DeformationSolver.TierReason);
        Assert.Equal(RCCP_DeformationTier.Legacy, behind.DeformationSolver.CurrentTier);
        Assert.Equal("rank 2 of 2, off screen", behind.DeformationSolver.TierReason);
        // The player's car is left out of the ranking and never lowered.
        Assert.Equal("player vehicle — never degraded", car.DeformationSolver.TierReason);

        float demoted = Time.fixedTime;
        // A large budget now leaves room for every car to return to Full.
        RCCP_DeformationBudget.SetBudgetOverride(100f);
        var tiers = new List<RCCP_DeformationTier> { RCCP_DeformationTier.Legacy };
        float lifted = 0f;
        // Each tier change over 90 steps is recorded so the test can show the car climbs one tier
        // at a time.
        for (int i = 0; i < 90; i++) {
            EngineHost.Step();
            RCCP_DeformationTier tier = behind.DeformationSolver.CurrentTier;
            if (tiers[tiers.Count - 1] != tier) {
                tiers.Add(tier);
                // Only the time of the first change is kept.
                lifted = lifted > 0f ? lifted : Time.fixedTime;
            }
        }
        Assert.Equal(new[] { RCCP_DeformationTier.Legacy, RCCP_DeformationTier.Softened, RCCP_DeformationTier.Full }, tiers);
        // The first step up comes at least 0.45 s after the car was lowered.
        Assert.True(lifted >= demoted + 0.45f);

        RCCP_DeformationBudget.SetEnabledOverride(false);
        // Turning the budget off shows in the tier reason at once.
        Assert.Equal("budget disabled", behind.DeformationSolver.TierReason);
    }

    [Fact]
    public void MemoryCapPutsAnOffScreenLegacyCarToSleepUntilItFitsAgain()
    {
        // Budget 0 keeps every ranked car at Legacy, and a tiny memory cap forces islands to be
        // released.
        RCCP_DeformationBudget.SetBudgetOverride(0f);
        RCCP_DeformationBudget.SetMemoryCapOverride(0.01f);
        Wake(near, behind);
        for (int i = 0; i < 360; i++) {
            // Waking the player's car every step keeps its particles awake throughout.
            Wake(car);
            EngineHost.Step();
        }
        Assert.True(car.DeformationSolver.CurrentTier == RCCP_DeformationTier.Full && car.DeformationSolver.AwakeParticleCount > 0);
        // The nearer car keeps its islands at Legacy while the one behind, off screen, is the one
        // released.
        Assert.True(near.DeformationSolver.CurrentTier == RCCP_DeformationTier.Legacy && near.DeformationSolver.IslandsBuilt);
        Assert.Equal(RCCP_DeformationTier.Dormant, behind.DeformationSolver.CurrentTier);
        Assert.Equal("memory cap — islands released", behind.DeformationSolver.TierReason);
        Assert.False(behind.DeformationSolver.IslandsBuilt);

        // With the cap set to 0, the released car is expected to rebuild and leave Dormant within
        // six seconds.
        RCCP_DeformationBudget.SetMemoryCapOverride(0f);
        EngineHost.Run(6f);
        Assert.True(behind.DeformationSolver.CurrentTier != RCCP_DeformationTier.Dormant && behind.DeformationSolver.IslandsBuilt);
    }

    [Fact]
    public void BuildSlotsAreAPoolPerPhysicsStep()
    {
        // One build slot per physics step.
        RCCP_Settings.Instance.deformationBuildBudget = 1;
        var spawned = new List<RCCP_CarController> { Spawn(new Vector3(-10f, 0.6f, 30f)), Spawn(new Vector3(0f, 0.6f, 30f)), Spawn(new Vector3(10f, 0.6f, 30f)) };
        int built = 0;
        for (int i = 0; i < 600 && built < 3; i++) {
            EngineHost.Step();
            int now = spawned.FindAll(c => c.DeformationSolver.IslandsBuilt).Count;
            // The count of cars with built islands never rises by more than one per step.
            Assert.InRange(now - built, 0, 1);
            built = now;
        }
        Assert.Equal(3, built);

        EngineHost.Run(0.05f);
        // After a fresh step, a claim for 3 slots gets the single slot and a second claim in the
        // same step gets none.
        Assert.Equal(1, RCCP_DeformationBudget.TryClaimBuildSlots(3));
        Assert.Equal(0, RCCP_DeformationBudget.TryClaimBuildSlots(1));
        RCCP_Settings.Instance.deformationBuildBudget = 0;
        // With the build budget at 0 every requested slot is granted.
        Assert.Equal(5, RCCP_DeformationBudget.TryClaimBuildSlots(5));
    }
}
