/*
 * Runs Program.Run with a scene name, a number and optional flags, plus a queue of text commands
 * (wait, press, lift, click, pick, drag). Each test then checks the player vehicle, the camera, a
 * saved setting or the error output. Program.Apply runs further single commands on the scene the
 * run left behind. Dispose turns the shared mobile-controller setting back off, so a run with the
 * mobile flag does not leave it on for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The start's host commands on the demo, as Program runs and applies them.</summary>
public class ProgramTests : EngineTest, IDisposable
{
    /// <summary>
    /// Hides the base Dispose with new. It resets the mobile-controller flag first and then lets
    /// the base teardown run.
    /// </summary>
    public new void Dispose()
    {
        RCCP_Settings.Instance.mobileControllerEnabled = false;
        base.Dispose();
    }

    private static RCCP_CarController Player { get { return RCCP_SceneManager.Instance.activePlayerVehicle; } }

    /// <summary>
    /// Every run must return exit code 0. The commands are passed as a queue, so they come out in
    /// the order written.
    /// </summary>
    private static void Run(string[] args, params string[] commands)
    {
        Assert.Equal(0, Program.Run(args, new Queue<string>(commands)));
    }

    [Fact]
    public void AMobileRunShowsThePedalsWhichPressAndLiftDrive()
    {
        // After a 1.5 s wait, the gas pedal is held for 2 s. By then the car must be past 20 speed
        // units with the throttle nearly full.
        Run(new[] { "demo", "4", "mobile" }, "wait 1.5", "press Gas Pedal", "wait 2");
        Assert.True(Player.speed > 20f && Player.throttleInput_V > 0.9f);
        // Apply works on the scene Run left behind. Half a second after the lift, the throttle
        // must be exactly zero.
        Program.Apply("lift Gas Pedal");
        Program.Apply("wait 0.5");
        Assert.Equal(0f, Player.throttleInput_V);
    }

    [Fact]
    public void InputWaitsForTheFirstFrameSoAVehicleClickDuringTheWarmUpLeavesTheCarOn()
    {
        // No wait comes before the click, so it arrives during the first frame's warm-up. The
        // player car must still be the active demo car afterwards.
        Run(new[] { "demo", "2" }, "click Button Vehicle 2");
        Assert.True(Player.gameObject.activeSelf && Player.name.StartsWith("Demo Car"));
    }

    [Fact]
    public void PickChoosesTheGaugeStyleWhichIsSaved()
    {
        // Picking option 2 of the gauge-style dropdown must both show the digital gauge and store
        // 2 under the RCCP_ModernGaugeStyle preference.
        Run(new[] { "demo", "0.5" }, "click Button Settings", "pick Dropdown Gauge Style 2");
        Assert.True(GameObject.Find("Gauge Digital").activeSelf);
        Assert.Equal(2, PlayerPrefs.GetInt("RCCP_ModernGaugeStyle", 0));
    }

    [Fact]
    public void DragFromTheCameraDragAreaTurnsTheCamera()
    {
        Run(new[] { "demo", "0.5" });
        Transform pivot = RCCP_SceneManager.Instance.activePlayerCamera.pivot.transform;
        Vector3 before = pivot.position;
        // A 200 px horizontal drag over the drag area is followed by 0.2 s for the camera to
        // follow. The pivot must then have moved more than half a unit.
        Program.Apply("drag Camera Drag Area 200 0");
        Program.Apply("wait 0.2");
        Assert.True(Vector3.Distance(before, pivot.position) > 0.5f);
    }

    [Fact]
    public void AWrongNameOrAnObjectThatTakesNoSuchInputPrintsAnErrorLineAndTheRunGoesOn()
    {
        // Console.Error is swapped for a StringWriter and restored in finally, so a failing run
        // cannot leave it redirected for later tests.
        TextWriter error = Console.Error;
        var written = new StringWriter();
        Console.SetError(written);
        try {
            // Sends one unknown object name and one pick aimed at a button. Each must produce
            // exactly one error line.
            Run(new[] { "demo", "1" }, "click No Such Button", "pick Button Settings 1");
        } finally {
            Console.SetError(error);
        }
        Assert.Equal(2, written.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        // Unscaled time past 0.98 shows the run kept going after the errors rather than stopping
        // at the first one.
        Assert.True(Time.unscaledTime > 0.98f);
    }
}
