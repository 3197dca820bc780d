/*
 * Records the player's car with the city's replay manager and plays it back. This is done both by
 * direct calls and through the R key, the F5–F7 keys and the replay panel's buttons, dropdown,
 * slider and clip list. RecordDrive is the shared setup: it waits out the first 3.1 s, holds up
 * arrow, and wraps a named recording around the given number of seconds. The checks cover how
 * playback takes control of the car and gives it back, pausing, clamped seeking, rewinding to the
 * start, interpolation between frames, clip names and labels, and which throttle value each input
 * mode records.
 */
using System;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>P1 and P2: the city's replay manager and replay UI, on the player's car.</summary>
public class ReplayTests : CityTest
{
    private CCDS_ReplayManager replays => CCDS_ReplayManager.Instance;

    private RCCP_CarController Car => player.CarController;

    /// <summary>
    /// Searches every Transform, including inactive ones, because the replay panel is hidden until
    /// toggled. An unmatched name gives null, and reading .gameObject from it throws.
    /// </summary>
    private static GameObject Named(string name)
    {
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include), t => t.name == name).gameObject;
    }

    /// <summary>Drives forward for the seconds with the clip being recorded; returns it.</summary>
    private CCDS_ReplayClip RecordDrive(float seconds)
    {
        // Every test in this class starts with this 3.1 s wait before driving or recording.
        EngineHost.Run(3.1f);
        Input.Hold(KeyCode.UpArrow);
        replays.StartRecording("Drive");
        EngineHost.Run(seconds);
        CCDS_ReplayClip clip = replays.StopRecording();
        // Throttle stays held until after StopRecording, so the last recorded frames still show
        // the car driving.
        Input.Release(KeyCode.UpArrow);
        EngineHost.Run(0.5f);
        return clip;
    }

    [Fact]
    public void ARecordedDriveIsKeptAndPlaysBackWithControlTakenThenGivenBack()
    {
        CCDS_ReplayClip clip = RecordDrive(2f);
        Assert.Same(clip, replays.GetClip("Drive"));
        Vector3 start = clip.GetFrame(0).vehicleData[0].position;
        Vector3 end = clip.GetFrame(clip.FrameCount - 1).vehicleData[0].position;
        Assert.True(Vector3.Distance(start, end) > 2f && clip.Duration > 1.9f);

        // Even after two starts in a row, the car must have lost control and sit at the first
        // frame's position.
        replays.StartPlayback(clip, 0f);
        replays.StartPlayback(clip, 0f);
        Assert.False(Car.canControl);
        Assert.Equal(start, Car.transform.position);
        EngineHost.Run(1f);
        // After the pause, one frame settles the pose. Over the next half second the car must move
        // less than 0.01 while IsPlaying stays true.
        replays.PausePlayback();
        EngineHost.Step();
        Vector3 held = Car.transform.position;
        EngineHost.Run(0.5f);
        Assert.True(replays.IsPlaying && Vector3.Distance(held, Car.transform.position) < 0.01f);
        replays.ResumePlayback();
        EngineHost.Run(0.9f);
        Assert.True(replays.IsPlaying);
        // Playback has run 1 s plus 0.9 s of a clip just over 1.9 s long, so up to 30 more frames
        // let it reach the end. The car must then be near the last frame, with control, external
        // control and the input override all released.
        for (int i = 0; i < 30 && replays.IsPlaying; i++)
            EngineHost.Step();
        Assert.False(replays.IsPlaying);
        Assert.True(Vector3.Distance(end, Car.transform.position) < 0.5f);
        Assert.True(Car.canControl && !Car.externalControl && !Car.Inputs.overridePlayerInputs);
    }

    [Fact]
    public void TheKeysAndThePanelRecordPlayPauseSeekRewindAndStop()
    {
        EngineHost.Run(3.1f);
        Input.Press(KeyCode.R);
        EngineHost.Step();
        Assert.True(Named("Replay Panel").activeSelf);
        Input.Hold(KeyCode.UpArrow);
        // F5 starts and stops a recording while up is held. The state text reads RECORDING
        // meanwhile, and the panel then lists one clip labelled "Replay 1 (2.0s)".
        Input.Press(KeyCode.F5);
        EngineHost.Run(2f);
        Assert.Contains("RECORDING", Named("Replay State Text").GetComponent<TextMeshProUGUI>().text);
        Input.Press(KeyCode.F5);
        EngineHost.Step();
        Input.Release(KeyCode.UpArrow);
        EngineHost.Step();
        Transform list = Named("Replay Clip List").transform;
        Assert.Equal(1, list.childCount);
        Assert.StartsWith("Replay 1 (2.0s)", list.GetChild(0).GetComponentInChildren<TextMeshProUGUI>().text);

        // After F6, half a second, F6 again and then F7, the manager must be Paused and the car
        // still out of the player's control.
        Input.Press(KeyCode.F6);
        EngineHost.Run(0.5f);
        Input.Press(KeyCode.F6);
        EngineHost.Step();
        Input.Press(KeyCode.F7);
        EngineHost.Step();
        Assert.Equal(CCDS_ReplayManager.ReplayState.Paused, replays.CurrentState);
        Assert.False(Car.canControl);

        // Dropdown option 4 must set the playback speed to 2.
        Named("Dropdown Replay Speed").GetComponent<TMP_Dropdown>().value = 4;
        Assert.Equal(2f, replays.playbackSpeed);
        Slider slider = Named("Replay Progress Slider").GetComponent<Slider>();
        var area = (RectTransform)Named("Fill Area").transform;
        Vector2 left = area.TransformPoint(new Vector3(area.rect.xMin, 0f, 0f));
        // Dragging a quarter of the fill area's width from its left edge must leave playback at
        // 0.75 of the total duration, to two decimals.
        Assert.True(PointerInput.Drag(slider.gameObject, left, new Vector2(area.rect.width * 0.25f, 0f), 3));
        Assert.Equal(0.75f * replays.TotalDuration, replays.CurrentPlaybackTime, 2);

        // Rewind must move back by more than 0.4 s within a quarter second. Stop then shows READY
        // and gives control back.
        Assert.True(PointerInput.Click(Named("Button Rewind")));
        EngineHost.Run(0.25f);
        Assert.Equal(CCDS_ReplayManager.ReplayState.Rewinding, replays.CurrentState);
        Assert.True(replays.CurrentPlaybackTime < 0.75f * replays.TotalDuration - 0.4f);
        Assert.True(PointerInput.Click(Named("Button Stop")));
        EngineHost.Step();
        Assert.Contains("READY", Named("Replay State Text").GetComponent<TextMeshProUGUI>().text);
        Assert.True(Car.canControl && !Car.externalControl);
    }

    [Fact]
    public void ClipsRecordedWithThePanelHiddenKeepTheirNamesAndTheButtonsReadTheState()
    {
        EngineHost.Run(3.1f);
        TextMeshProUGUI record = Named("Button Record Text").GetComponent<TextMeshProUGUI>(), pause = Named("Button Pause Text").GetComponent<TextMeshProUGUI>();
        // Two clips, of 1 s and 0.5 s, are recorded with F5 while the panel stays closed. The
        // record button reads "Stop Rec" during each. Opening the panel afterwards lists both
        // under their numbered default names and durations.
        foreach (float seconds in new[] { 1f, 0.5f }) {
            Input.Press(KeyCode.F5);
            EngineHost.Run(seconds);
            Assert.Equal("Stop Rec", record.text);
            Input.Press(KeyCode.F5);
            EngineHost.Run(0.2f);
        }
        Input.Press(KeyCode.R);
        EngineHost.Step();
        Transform list = Named("Replay Clip List").transform;
        Assert.Equal("Replay 1 (1.0s)", list.GetChild(0).GetComponentInChildren<TextMeshProUGUI>().text);
        Assert.Equal("Replay 2 (0.5s)", list.GetChild(1).GetComponentInChildren<TextMeshProUGUI>().text);
        // Clicking a list entry makes that clip current. F7 then pauses it, and the pause button
        // reads Resume.
        Assert.True(PointerInput.Click(list.GetChild(0).gameObject));
        Assert.Same(replays.GetClip("Replay 1"), replays.CurrentClip);
        Input.Press(KeyCode.F7);
        EngineHost.Step();
        Assert.Equal("Resume", pause.text);
    }

    [Fact]
    public void PlaybackInterpolatesBetweenFramesAtATime()
    {
        CCDS_ReplayClip clip = RecordDrive(1f);
        // 0.5 s lies strictly between two recorded frames. After seeking there while paused, the
        // car must sit at the lerp of those frames' positions, within 1e-4.
        var (from, to, t) = clip.GetInterpolationFrames(0.5f);
        Assert.True(t > 0f && t < 1f);
        replays.StartPlayback(clip, 0f);
        replays.PausePlayback();
        replays.SeekTo(0.5f);
        Vector3 expected = Vector3.Lerp(from.vehicleData[0].position, to.vehicleData[0].position, t);
        Assert.True(Vector3.Distance(expected, Car.transform.position) < 1e-4f);
    }

    [Fact]
    public void SeekingIsClampedToTheClipAndRewindStopsAtTheStart()
    {
        CCDS_ReplayClip clip = RecordDrive(1f);
        replays.StartPlayback(clip, 0f);
        // Seeks past either end clamp to Duration and to 0.
        replays.SeekTo(100f);
        Assert.Equal(clip.Duration, replays.CurrentPlaybackTime);
        replays.SeekTo(-5f);
        Assert.Equal(0f, replays.CurrentPlaybackTime);

        replays.SeekTo(0.3f);
        // Rewinding from 0.3 s for 0.5 s runs into the start. Time stops at 0, the state becomes
        // Paused, and the car is at frame 0's position.
        replays.StartRewind();
        EngineHost.Run(0.5f);
        Assert.Equal(0f, replays.CurrentPlaybackTime);
        Assert.Equal(CCDS_ReplayManager.ReplayState.Paused, replays.CurrentState);
        Assert.Equal(clip.GetFrame(0).vehicleData[0].position, Car.transform.position);
    }

    [Fact]
    public void TheInputRecordModePicksPlayerOrVehicleInputs()
    {
        EngineHost.Run(3.1f);
        foreach (var mode in new[] { CCDS_ReplayManager.InputRecordMode.PlayerInputs, CCDS_ReplayManager.InputRecordMode.VehicleInputs })
        {
            // Player and vehicle throttle get different values, 0.3 and 0.7. The first frame of a
            // recording stopped at once shows which of the two each mode keeps.
            Car.throttleInput_P = 0.3f;
            Car.throttleInput_V = 0.7f;
            replays.inputRecordMode = mode;
            replays.StartRecording(null);
            CCDS_ReplayClip clip = replays.StopRecording();
            float expected = mode == CCDS_ReplayManager.InputRecordMode.PlayerInputs ? 0.3f : 0.7f;
            Assert.Equal(expected, clip.GetFrame(0).vehicleData[0].inputs.throttle);
        }
    }
}
