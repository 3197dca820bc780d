/*
 * Drives a demo car through simulated key holds and time steps, then reads speed, heading, gear
 * and scene registration back from the car and the scene manager. Each test works on the inherited
 * car field; a key held with Input.Hold stays down across later EngineHost.Run calls until it is
 * released, so every assertion depends on the holds made before it.
 */
using UnityEngine;
using Xunit;

/// <summary>V1: the player's car drives on the keys or on overridden inputs; V2: the calls of RCCP.</summary>
public class VehicleTests : DemoTest
{
    [Fact]
    public void ArrowKeysDriveSteerBrakeAndReverseTheCar()
    {
        Input.Hold(KeyCode.UpArrow);
        EngineHost.Run(3f);
        // After 3 s of throttle the car should pass 40, run its engine above minimum RPM and be in
        // at least first gear.
        Assert.True(car.speed > 40f && car.engineRPM > car.minEngineRPM && car.currentGear >= 1);
        // An x within 0.1 of zero shows the car drove straight along +z while no steering key was
        // held.
        Assert.True(car.transform.position.z > 15f && Mathf.Abs(car.transform.position.x) < 0.1f);

        Input.Hold(KeyCode.RightArrow);
        EngineHost.Run(0.5f);
        // A yaw between 2 and 90 degrees means the car turned right.
        Assert.InRange(car.transform.eulerAngles.y, 2f, 90f);

        Input.Release(KeyCode.UpArrow);
        Input.Release(KeyCode.RightArrow);
        // Both keys are released first, and the speed is captured here so the braking can be
        // measured against it.
        float before = car.speed;
        Input.Hold(KeyCode.DownArrow);
        EngineHost.Run(1f);
        Assert.True(car.speed < before - 20f);
        EngineHost.Run(4f);
        // With Down held for about 5 s in total, the car first brakes, then stops and drives in
        // reverse, giving direction -1 and a negative speed.
        Assert.True(car.direction == -1 && car.speed < -3f);
    }

    [Fact]
    public void OverriddenInputsDriveACarThatTheKeysNoLongerControlUntilItsEngineStops()
    {
        RCCP.SetControl(car, false);
        Input.Hold(KeyCode.UpArrow);
        EngineHost.Run(1f);
        // With control turned off, holding Up for 1 s leaves the car below 1.
        Assert.True(car.speed < 1f);

        car.Inputs.OverrideInputs(new RCCP_Inputs { throttleInput = 1f, steerInput = -1f });
        EngineHost.Run(2f);
        Assert.True(car.speed > 15f);
        // A yaw from 180 to 358 degrees is a left turn wrapped below 360, coming from steerInput
        // -1.
        Assert.InRange(car.transform.eulerAngles.y, 180f, 358f);

        car.KillEngine();
        EngineHost.Run(0.2f);
        // After KillEngine, throttle and torque are zero even though the override still asks for
        // full throttle.
        Assert.True(car.throttleInput_V == 0f && car.producedEngineTorque == 0f);
    }

    [Fact]
    public void SpawnRegisterAndTransportVehicles()
    {
        RCCP_CarController second = RCCP.SpawnRCC(Resources.Load<GameObject>(DemoScene.CarPath).GetComponent<RCCP_CarController>(), new Vector3(10f, 0.6f, 0f), Quaternion.identity, false, true, true);
        EngineHost.Run(0.5f);
        RCCP_SceneManager scene = RCCP_SceneManager.Instance;
        // The spawned car joins allVehicles, but the first car stays the active player vehicle.
        Assert.True(scene.allVehicles.Contains(second) && scene.activePlayerVehicle == car);

        RCCP.RegisterPlayerVehicle(second);
        Assert.True(scene.activePlayerVehicle == second && scene.activePlayerCamera.cameraTarget.playerVehicle == second);
        Input.Hold(KeyCode.UpArrow);
        EngineHost.Run(1f);
        Assert.True(second.speed > 5f && Mathf.Abs(car.speed) < 1f);

        Quaternion east = Quaternion.Euler(0f, 90f, 0f);
        // The call with false keeps the car moving, while the call without it below sets position
        // and yaw and zeroes the velocity.
        RCCP.Transport(second, new Vector3(-20f, 0.6f, 5f), east, false);
        Assert.True(second.Rigid.linearVelocity.magnitude > 1f);
        RCCP.Transport(second, new Vector3(-20f, 0.6f, 5f), east);
        Assert.Equal(new Vector3(-20f, 0.6f, 5f), second.transform.position);
        Assert.Equal(90f, second.transform.eulerAngles.y, 3);
        Assert.Equal(Vector3.zero, second.Rigid.linearVelocity);

        RCCP.DeRegisterPlayerVehicle();
        Assert.True(scene.activePlayerVehicle == null && scene.activePlayerCamera.cameraTarget.playerVehicle == null);
        EngineHost.Run(1f);
        // Up is still held, yet the deregistered car slows below 1.
        Assert.True(second.speed < 1f);
    }

    [Fact]
    public void CrashCamPhotoModeAndMobileControllerCalls()
    {
        RCCP.SetMobileController(RCCP_Settings.MobileController.Joystick);
        Assert.Equal(RCCP_Settings.MobileController.Joystick, RCCP_Settings.Instance.mobileController);
        RCCP.SetMobileController(RCCP_Settings.MobileController.TouchScreen);

        Assert.True(RCCP.TriggerCrashCam());
        EngineHost.Run(0.2f);
        Assert.True(RCCP_CrashCamera.Instance.InSequence && Time.timeScale < 1f);

        RCCP.EnterPhotoMode();
        for (int i = 0; i < 60; i++) {
            EngineHost.Step();
            // Photo mode holds timeScale at 0 on every one of the 60 steps.
            Assert.Equal(0f, Time.timeScale);
        }
        RCCP.ExitPhotoMode();
        EngineHost.Run(2f);
        Assert.False(RCCP_CrashCamera.Instance.InSequence);
        Assert.Equal(1f, Time.timeScale);
    }
}
