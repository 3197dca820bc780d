/*
 * Checks the teleporter, reached by driving with the throttle held, and the replay clip's frame
 * timing: it rebases timestamps, interpolates between neighbouring frames and stops taking frames
 * once finalized.
 */
using QualeVo.CCDS;
using UnityEngine;
using Xunit;

/// <summary>V11 and P1: the teleporter sends the car to its spawn point; the replay clip keeps timed frames.</summary>
public class MiscTests : DemoTest
{
    [Fact]
    public void DrivingIntoTheTeleporterTransportsTheCarToItsSpawnPoint()
    {
        Transform spawn = GameObject.Find("Teleporter").GetComponent<RCCP_Teleporter>().spawnPoint;
        // The car faces +x with the throttle held. z falling below -40 is expected only from the
        // jump to the spawn point, which must then match the spawn point in position and heading
        // and leave the car at rest.
        car.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Input.Hold(KeyCode.UpArrow);
        Assert.True(CameraFrames.RunUntil(() => car.transform.position.z < -40f, 10f));
        Assert.True(Vector3.Distance(spawn.position, car.transform.position) < 0.01f, "at " + car.transform.position);
        Assert.True(Vector3.Dot(spawn.forward, car.transform.forward) > 0.9999f);
        Assert.Equal(Vector3.zero, car.Rigid.linearVelocity);
    }

    [Fact]
    public void ReplayClipRebasesFramesAndInterpolatesBetweenThem()
    {
        var clip = new CCDS_ReplayClip();
        // Three frames 0.1 s apart are rebased so the first is at 0, which gives a duration of
        // 0.2.
        foreach (float t in new[] { 12.5f, 12.6f, 12.7f })
            clip.AddFrame(new CCDS_ReplayFrame { timestamp = t });
        Assert.Equal(0f, clip.GetFrame(0).timestamp);
        Assert.Equal(0.2f, clip.Duration, 4);

        // 0.15 s lies between frame 1 (0.1) and frame 2 (0.2), so the blend is (0.15 - 0.1) / 0.1
        // = 0.5. At 0.05 s GetFrameAtTime returns frame 1.
        var (from, to, blend) = clip.GetInterpolationFrames(0.15f);
        Assert.Same(clip.GetFrame(1), from);
        Assert.Same(clip.GetFrame(2), to);
        Assert.Equal(0.5f, blend, 3);
        Assert.Same(clip.GetFrame(1), clip.GetFrameAtTime(0.05f));

        // After FinalizeRecording, a frame that is added is not kept: the count stays 3.
        clip.FinalizeRecording();
        clip.AddFrame(new CCDS_ReplayFrame { timestamp = 13f });
        Assert.Equal(3, clip.FrameCount);
    }
}
