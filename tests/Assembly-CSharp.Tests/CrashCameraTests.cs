/*
 * Exercises the crash camera's slow-motion shot in the demo scene: starting it by driving into the
 * wall, by RCCP.TriggerCrashCam or by EvaluateImpact, its "duration", "input" and "settled" exits,
 * and the easing of time back to its baseline afterwards. Each test steps the engine frame by
 * frame and polls the camera's state through CameraFrames.RunUntil, whose limit is counted in
 * unscaled real seconds, so a slowed time scale does not stretch the wait. CameraFrames.RunProbe
 * redirects Console output while a probe component runs, waits for its closing log line and
 * returns the single JSON report it wrote under persistentDataPath.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>V6: a hard impact on the player's car plays the crash camera's slow-motion shot, which ends and gives time and the camera back.</summary>
public class CrashCameraTests : DemoTest
{
    /// <summary>
    /// Read through Instance on every access, so each test sees the crash camera of the scene it
    /// loaded.
    /// </summary>
    private RCCP_CrashCamera crash => RCCP_CrashCamera.Instance;

    [Fact]
    public void DrivingIntoTheWallPlaysTheShotThenRestoresTimeAndCamera()
    {
        // Captured before the shot so the mode checks during and after it are made on the same
        // camera.
        RCCP_Camera cam = RCCP_SceneManager.Instance.activePlayerCamera;
        Input.Hold(KeyCode.UpArrow);
        // Holding UpArrow drives the car forward until an impact starts the shot, with ten real
        // seconds allowed.
        Assert.True(CameraFrames.RunUntil(() => crash.InSequence, 10f));
        Input.Release(KeyCode.UpArrow);
        Assert.Equal(RCCP_Camera.CameraMode.CRASH, cam.cameraMode);
        // Nothing had slowed time before the hit, so the baseline the shot records is 1.
        Assert.Equal(1f, crash.CapturedTimeScale);
        // Time scale and physics step both shrink by slowMotionScale from their baselines of 1 and
        // 0.02, so physics keeps the same number of steps per real second.
        Assert.Equal(1f * crash.slowMotionScale, Time.timeScale);
        Assert.Equal(0.02f * crash.slowMotionScale, Time.fixedDeltaTime);

        Assert.True(CameraFrames.RunUntil(() => !crash.InSequence, 5f));
        Assert.Equal("duration", crash.LastExitReason);
        Assert.Equal(RCCP_Camera.CameraMode.TPS, cam.cameraMode);
        // The fixed step is back at 0.02 as soon as the shot ends, while the time scale only
        // reaches 1 once the recovery eases out.
        Assert.Equal(0.02f, Time.fixedDeltaTime);
        Assert.True(CameraFrames.RunUntil(() => !crash.IsRecoveringTime, 2f));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void KeysHeldAtTheStartDoNotCancelButAFreshPressDoes()
    {
        crash.cancelOnInput = true;
        // With minimum and maximum both at 10 s, only an input cancel can end the shot within the
        // short waits below.
        crash.minimumDuration = crash.maximumDuration = 10f;
        Input.Hold(KeyCode.UpArrow);
        EngineHost.Run(0.5f);
        // UpArrow has been held for half a second before the shot starts, so it counts as a key
        // already down at the start.
        Assert.True(RCCP.TriggerCrashCam());

        EngineHost.Run(1f);
        Input.Release(KeyCode.UpArrow);
        EngineHost.Run(0.5f);
        // Releasing that key and waiting half a second must not cancel the shot.
        Assert.True(crash.InSequence);

        Input.Hold(KeyCode.UpArrow);
        // A new press of the same key ends the shot within half a second.
        Assert.True(CameraFrames.RunUntil(() => !crash.InSequence, 0.5f));
        Assert.Equal("input", crash.LastExitReason);
    }

    [Fact]
    public void SettledExitWaitsForTheMinimumAndForTheCrumpleToRest()
    {
        // A 30 s maximum keeps the duration rule out of the way, so only the settle rule can end
        // these shots.
        crash.maximumDuration = 30f;
        Assert.True(RCCP.TriggerCrashCam());
        // The triggered shot, with no dent behind it, is still running at 0.9 s and has ended by
        // 1.1 s, which brackets the minimum duration.
        EngineHost.Run(0.9f);
        Assert.True(crash.InSequence);
        EngineHost.Run(0.2f);
        Assert.Equal("settled", crash.LastExitReason);

        // A real dent: the shot must end once the crumple is at rest, long before the maximum.
        CameraFrames.RunUntil(() => !crash.IsRecoveringTime, 2f);
        // Skips the retrigger cooldown, which would otherwise block the second shot started so
        // soon after the first.
        crash.ResetCooldownForTesting();
        Input.Hold(KeyCode.UpArrow);
        Assert.True(CameraFrames.RunUntil(() => crash.InSequence, 10f));
        Input.Release(KeyCode.UpArrow);
        Assert.True(CameraFrames.RunUntil(() => !crash.InSequence, 20f), "the shot outlived the crumple");
        Assert.Equal("settled", crash.LastExitReason);
        // At a "settled" exit the deformation solver has no islands still moving.
        Assert.False(car.DeformationSolver.HasLiveIslands);
    }

    [Fact]
    public void RecoveryEasesAndANewShotDuringItKeepsTheOriginalBaseline()
    {
        Assert.True(RCCP.TriggerCrashCam());
        EngineHost.Run(0.5f);
        // Ending the shot after half a second starts the eased recovery of the time scale.
        crash.EndSequence();
        EngineHost.Run(crash.recoverDuration / 2f);
        Assert.True(crash.IsRecoveringTime);
        // Halfway through recoverDuration the scale lies between its slowed value and 1, shown by
        // the range 0.4 to 0.85.
        Assert.InRange(Time.timeScale, 0.4f, 0.85f);

        Assert.True(RCCP.TriggerCrashCam());
        // A shot started mid-recovery records 1, the baseline from before the first shot, not the
        // partly recovered scale.
        Assert.Equal(1f, crash.CapturedTimeScale);
        Assert.Equal(crash.slowMotionScale, Time.timeScale);
        crash.EndSequence();
        Assert.True(CameraFrames.RunUntil(() => !crash.IsRecoveringTime, 2f));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void ImpactsStartTheShotOnlyHardOnThePlayersCarOutsideCooldownAndPhotoMode()
    {
        // Impulse equals mass times change in velocity, so this impulse is twice the minimumDeltaV
        // threshold and a quarter of it is half the threshold.
        float hard = crash.minimumDeltaV * 2f * car.Rigid.mass;
        Vector3 point = car.transform.position + car.transform.forward * 3f;
        // A second car that is not the player's, to show impacts on other cars are ignored.
        RCCP_CarController other = RCCP.SpawnRCC(car, new Vector3(-20f, 0.6f, 0f), Quaternion.identity, false, false, false);

        Assert.False(crash.EvaluateImpact(car, hard / 4f, point, Vector3.back));
        Assert.False(crash.EvaluateImpact(other, hard, point, Vector3.back));
        RCCP.EnterPhotoMode();
        // In photo mode even a hard impact on the player's car is refused.
        Assert.False(crash.EvaluateImpact(car, hard, point, Vector3.back));
        RCCP.ExitPhotoMode();
        Assert.False(crash.InSequence);

        Assert.True(crash.EvaluateImpact(car, hard, point, Vector3.back));
        crash.EndSequence();
        EngineHost.Run(2f);
        // Two seconds after the first shot ends, the retrigger cooldown still refuses a hard
        // impact.
        Assert.False(crash.EvaluateImpact(car, hard, point, Vector3.back));
        EngineHost.Run(crash.retriggerCooldown);
        // Once retriggerCooldown more seconds have passed, the same impact is accepted again.
        Assert.True(crash.EvaluateImpact(car, hard, point, Vector3.back));
    }

    /// <summary>V7: the crash camera probe run in the demo passes all its checks and writes its report.</summary>
    [Fact]
    public void ProbePassesAllChecksAndWritesItsReport()
    {
        // Adds the probe to a new object and waits for its "DONE" line, reading its report from
        // the RCCP_CrashCamProbe folder.
        string report = CameraFrames.RunProbe(() => new GameObject("Probe").AddComponent<RCCP_CrashCamProbe>().RunAll(), "RCCP_CrashCamProbe", "RCCP_CrashCamProbe: DONE", out string log);
        Assert.Contains("DONE allPass=True", log);
        Assert.Contains("\"allPass\": true", report);
        // After its runs the probe leaves the car within 150 m of the origin along z.
        Assert.InRange(car.transform.position.z, -150f, 150f);
    }
}

/// <summary>Frame loops the camera tests share.</summary>
internal static class CameraFrames
{
    /// <summary>Runs frames until the condition holds, for at most the given real seconds.</summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        // The condition is checked before each step, and the deadline is measured in unscaled
        // time, so slow motion does not extend it.
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end; EngineHost.Step()) {
            if (condition())
                return true;
        }
        // One last check after the deadline, so a condition that became true on the final step
        // still counts.
        return condition();
    }

    /// <summary>Starts a probe (the test's persistentDataPath is fresh), runs until it logs lastLine; returns its one report.</summary>
    public static string RunProbe(Action start, string folder, string lastLine, out string log)
    {
        string dir = Application.persistentDataPath;
        // The current writer is kept so the finally block can put it back even when an assertion
        // throws.
        TextWriter console = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try {
            start();
            // Up to 120 real seconds for the probe to log lastLine; the assertions below use the
            // captured log as their message.
            RunUntil(() => captured.ToString().Contains(lastLine), 120f);
            log = captured.ToString();
            Assert.True(Directory.Exists(Path.Combine(dir, folder)), log);
            // Assert.Single fails unless the folder holds exactly one JSON file, and its text is
            // returned.
            return File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, folder), "*.json")));
        } finally {
            Console.SetOut(console);
        }
    }
}
