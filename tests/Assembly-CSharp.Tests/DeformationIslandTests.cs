/*
 * Builds a soft-body island from a grid mesh 2 m wide, injects a downward impact at its centre,
 * runs 30 solver steps with maximumDamage 0.05, then checks the dent stays within that cap, that
 * WriteBack moves mesh vertices down, that SnapToAuthored restores the authored shape and that
 * Dispose marks the island disposed.
 */
using UnityEngine;
using Xunit;

/// <summary>V3: a soft-body island dents under an impact, within its maximum damage, and snaps back.</summary>
public class DeformationIslandTests : EngineTest
{
    /// <summary>
    /// Fixed solver settings; only maximumDamage varies between calls.
    /// </summary>
    private static RCCP_DeformationIsland.SolveParams Solve(float maximumDamage)
    {
        return new RCCP_DeformationIsland.SolveParams {
            deltaTime = 0.02f, substeps = 2, iterations = 4, velocityDamping = 0.1f,
            anchorCompliance = 1f, anchorComplianceScale = 1f, stretchCompliance = 0.0001f, bendCompliance = 0.01f,
            plasticYield = 0.001f, plasticRate = 1f, maximumDamage = maximumDamage,
            sleepVelocity = 0.01f, settleTime = 0.5f, maxAwakeTime = 5f
        };
    }

    [Fact]
    public void ImpactDentsWithinMaximumDamageAndSnapRestores()
    {
        Mesh mesh = Meshes.Grid(6, 2f);
        MeshFilter filter = Meshes.Object("Panel", mesh).GetComponent<MeshFilter>();
        Vector3[] authored = mesh.vertices;
        RCCP_DeformationIsland island = RCCP_DeformationIsland.Build(filter, authored, mesh.vertices, RCCP_DeformationIsland.BuildParams.Default);
        Assert.NotNull(island);
        Assert.True(island.IsWithinAuthored(0.0001f));

        Assert.True(island.InjectImpact(Vector3.zero, Vector3.down, 1f, 200f, 0.01f));
        for (int i = 0; i < 30; i++)
            island.Step(Solve(0.05f));
        float dent = island.MaxDisplacementFromAuthored();
        // Thirty steps dent at least 4 cm, never past the 5 cm cap plus 1e-4.
        Assert.InRange(dent, 0.04f, 0.05f + 1e-4f);

        var written = new Vector3[mesh.vertexCount];
        Assert.True(island.WriteBack(written));
        Assert.True(written[14].y < -0.01f);

        Assert.True(island.SnapToAuthored());
        Assert.True(island.IsWithinAuthored(0.0001f));
        island.Dispose();
        Assert.True(island.IsDisposed);
    }
}
