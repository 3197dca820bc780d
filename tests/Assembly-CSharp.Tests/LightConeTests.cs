/*
 * Checks the headlight cones on the demo car. Each lamp of a headlight or high-beam type that has
 * a Light gets a cone when the cones are built. A cone is only active while its lamp is lit, the
 * camera is within the cull distance and the light cone budget leaves room, and each change is
 * read after one frame. All cones are kept under one container object.
 */
using UnityEngine;
using Xunit;

/// <summary>V9: the car's headlight cones are built per headlight and shown only when lit, near the camera and within the budget.</summary>
public class LightConeTests : DemoTest
{
    private readonly RCCP_LightCones cones;

    public LightConeTests()
    {
        cones = car.GetComponent<RCCP_LightCones>();
    }

    [Fact]
    public void HeadlightsGetConesThatShowWhenLit()
    {
        int built = 0;
        foreach (Transform child in GameObject.Find("RCCP_LightConeVisuals").transform)
            built += child.name == "LightCone" ? 1 : 0;
        // The demo manager's warmed-up pool cars keep theirs (hidden while disabled) in the same container.
        Assert.Equal(System.Linq.Enumerable.Sum(Object.FindObjectsByType<RCCP_LightCones>(FindObjectsInactive.Include, FindObjectsSortMode.None), c => c.ConeCount), built);
        // The demo car has two lit headlights, so two cones are built and both are active.
        Assert.Equal(2, cones.ConeCount);
        Assert.Equal(2, cones.ActiveConeCount);

        // Turning the low beams off hides both cones after a frame. They stay built.
        car.Lights.lowBeamHeadlights = false;
        EngineHost.Step();
        Assert.Equal(0, cones.ActiveConeCount);
    }

    [Fact]
    public void OnlyHeadlightAndHighBeamLampsWithALightGetCones()
    {
        GameObject lights = car.Lights.gameObject;
        var high = new GameObject("HighBeam");
        high.transform.SetParent(lights.transform, false);
        high.AddComponent<Light>();
        high.AddComponent<RCCP_Light>().lightType = RCCP_Light.LightType.Headlight_HighBeam;
        var bare = new GameObject("NoLight");
        bare.transform.SetParent(lights.transform, false);
        bare.AddComponent<RCCP_Light>().lightType = RCCP_Light.LightType.Headlight;

        // Rebuild adds a cone for the high-beam lamp that has a Light and none for the bare one,
        // giving 3. The high beam's cone only shows once high beams are on.
        cones.Rebuild();
        EngineHost.Step();
        Assert.Equal(3, cones.ConeCount);
        Assert.Equal(2, cones.ActiveConeCount);
        car.Lights.highBeamHeadlights = true;
        EngineHost.Step();
        Assert.Equal(3, cones.ActiveConeCount);
    }

    [Fact]
    public void ConesHideBeyondTheCullDistanceAndPastTheBudget()
    {
        // With a 3 m cull distance the camera is too far away and no cone shows. At 70 m both show
        // again.
        cones.cullDistanceMeters = 3f;
        EngineHost.Step();
        Assert.Equal(0, cones.ActiveConeCount);
        cones.cullDistanceMeters = 70f;
        EngineHost.Step();
        Assert.Equal(2, cones.ActiveConeCount);

        try {
            // A budget of zero hides every cone even within range. The finally block restores the
            // static budget so later tests are not affected.
            RCCP_LightConeBudget.MaxVehicles = 0;
            EngineHost.Step();
            Assert.Equal(0, cones.ActiveConeCount);
        } finally {
            RCCP_LightConeBudget.MaxVehicles = RCCP_LightConeBudget.DefaultMaxVehicles;
        }
    }
}
