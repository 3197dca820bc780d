/*
 * The probe, cinematic, and showroom tests advance the engine host through simulated seconds or
 * single steps, then compare camera transforms with the car's transform or with the showroom spot.
 * Positions are checked against a small distance tolerance, facing against a dot product above
 * 0.999 (within about 2.6 degrees), and orbit yaw against a rate times elapsed time.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>V8 and V10: the camera mode probe, the cinematic camera with its FOV relay, and the showroom orbit.</summary>
public class CameraTests : DemoTest
{
    [Fact]
    public void ModeProbePassesEveryModeAndWritesItsReport()
    {
        // The probe's log and its report come back from CameraFrames.RunProbe together, so one run
        // is checked on both: the log must read eight passing cases and the report must hold
        // allPass true.
        string report = CameraFrames.RunProbe(() => new GameObject("Probe").AddComponent<RCCP_CameraModeProbe>().RunAll(), "RCCP_CameraModeProbe", "RCCP_CameraModeProbe: ", out string log);
        Assert.Contains("ALL PASS (8 cases)", log);
        Assert.Contains("\"allPass\": true", report);
    }

    [Fact]
    public void CinematicCameraWatchesTheCarFromAheadAndTakesTheRelayedFOV()
    {
        RCCP_CinematicCamera cinematic = RCCP_CinematicCamera.Instance;
        // With the car at yaw 90, its forward is world +x, so the expected spot and facing below
        // depend on the car's heading, not on world z.
        car.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        EngineHost.Run(3f);
        Vector3 ahead = car.transform.position + car.transform.forward * 10f;
        Assert.True(Vector3.Distance(ahead, cinematic.transform.position) < 0.1f, "at " + cinematic.transform.position);
        Assert.True(Vector3.Dot(cinematic.transform.forward, -car.transform.forward) > 0.999f);

        RCCP_FOVForCinematicCamera relay = cinematic.GetComponentInChildren<RCCP_FOVForCinematicCamera>();
        // Before any change, the relay's FOV already matches the camera's target FOV, and after
        // one step a new relay value has reached it.
        Assert.Equal(relay.FOV, cinematic.targetFOV);
        relay.FOV = 45f;
        EngineHost.Step();
        Assert.Equal(45f, cinematic.targetFOV);
    }

    [Fact]
    public void ShowroomCameraSnapsBesideTheCarThenOrbitsAtItsDistance()
    {
        var go = new GameObject("Showroom");
        // The component is added and given its target while the object is inactive, so the snap
        // checked below happens on activation with the target already set.
        go.SetActive(false);
        RCCP_CameraCarSelection orbit = go.AddComponent<RCCP_CameraCarSelection>();
        orbit.target = car.transform;
        go.SetActive(true);
        // The snap offset is along world axes: 5 units on z and 2.5 on x from the car, whatever
        // the car's heading.
        Vector3 snapped = car.transform.position + Vector3.forward * 5f + Vector3.right * 2.5f;
        Assert.True(Vector3.Distance(snapped, go.transform.position) < 0.01f, "snapped to " + go.transform.position);
        Assert.True(Vector3.Dot(go.transform.forward, (car.transform.position - snapped).normalized) > 0.999f);

        EngineHost.Step();
        float yaw = go.transform.eulerAngles.y;
        EngineHost.Run(2f);
        // The orbit turns at speed/2 degrees per second for 2 seconds; adding 360 and taking the
        // remainder folds a wrap, so a yaw going from 350 to 10 counts as 20, checked to one
        // decimal place.
        Assert.Equal(orbit.speed / 2f * 2f, (go.transform.eulerAngles.y - yaw + 360f) % 360f, 1);
        Assert.Equal(orbit.angle, go.transform.eulerAngles.x, 2);
        Assert.Equal(orbit.distance, Vector3.Distance(go.transform.position, car.transform.position), 2);
    }

    [Fact]
    public void TheSelectionCameraOrbitsTheShownCarOnItsOwnAndADragTurnsItFurther()
    {
        // The selection scene is loaded and given 3 seconds before the camera and the spot are
        // looked up by name.
        SceneManager.LoadScene("selection");
        EngineHost.Run(3f);
        Transform lens = GameObject.Find("Showroom Camera").transform, spot = GameObject.Find("Showroom").transform;
        Assert.True(Vector3.Distance(spot.position, Object.FindAnyObjectByType<RCCP_CarController>().transform.position) < 0.1f);
        RCCP_CameraCarSelection orbit = lens.GetComponent<RCCP_CameraCarSelection>();
        RCCP_ShowroomCamera showroom = lens.GetComponent<RCCP_ShowroomCamera>();
        float yaw = lens.eulerAngles.y;
        EngineHost.Run(2f);
        Assert.Equal(orbit.speed / 2f * 2f, (lens.eulerAngles.y - yaw + 360f) % 360f, 1);
        // In this scene the camera's distance from the spot matches the showroom component's
        // distance, not the orbit's.
        Assert.Equal(showroom.distance, Vector3.Distance(lens.position, spot.position), 2);

        yaw = lens.eulerAngles.y;
        // The drag starts at (960, 540) with a (10, 0) move over 4 steps; the next assert counts
        // this as 40 pixels of horizontal movement.
        Assert.True(PointerInput.Drag(GameObject.Find("Showroom Drag Area"), new Vector2(960f, 540f), new Vector2(10f, 0f), 4));
        EngineHost.Step();
        // Expected turn: 40 × dragSpeed from the drag, plus one frame of automatic orbit (speed/2
        // × deltaTime) from the step.
        Assert.Equal(40f * showroom.dragSpeed + orbit.speed / 2f * Time.deltaTime, (lens.eulerAngles.y - yaw + 360f) % 360f, 1);
        Assert.True(Vector3.Dot(lens.forward, (spot.position - lens.position).normalized) > 0.999f);
    }
}
