/*
 * Loads the registered prototype scene and steps one frame in the constructor. The tests then
 * drive its two singletons, the prototype runner and the vehicle prototype manager, with key
 * presses, each followed by one engine step. The runner test cycles vehicles while checking that
 * the selector follows, then repairs, flips and holds for slow motion. The manager test records
 * telemetry to a CSV file, switches vehicles while keeping the pose, and toggles damage. The last
 * test compares the telemetry statistics with the recorded samples.
 */
using System.IO;
using System.Linq;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>D8 and D9: the prototype scene's runner with its HUD, and the vehicle prototype manager with telemetry.</summary>
public class PrototypeTests : EngineTest
{
    private static CCDS_PrototypeRunner Runner => CCDS_PrototypeRunner.Instance;

    private static CCDS_VehiclePrototypeManager Manager => CCDS_VehiclePrototypeManager.Instance;

    public PrototypeTests()
    {
        // Scenes must be registered before LoadScene can find "prototype". One Step then runs a
        // frame, so the singletons are set up before any test reads them.
        Scenes.Register();
        SceneManager.LoadScene("prototype");
        EngineHost.Step();
    }

    /// <summary>
    /// Each press is followed by a frame, since key input is read during an update.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.Press(key);
        EngineHost.Step();
    }

    [Fact]
    public void TheRunnersKeysSpawnNextAndPreviousRepairFlipAndSlowDown()
    {
        Assert.Equal("City Car(Clone)", Runner.CurrentVehicle.name);
        // Equals spawns the next vehicle and Minus the previous one. The UI selector value must
        // follow the index, and the telemetry text must report the car intact.
        Press(KeyCode.Equals);
        Assert.Equal("City Sports Car(Clone)", Runner.CurrentVehicle.name);
        Assert.Equal(1, Object.FindAnyObjectByType<CCDS_PrototypeUI>().vehicleSelector.value);
        Press(KeyCode.Minus);
        Assert.Equal(0, Runner.CurrentIndex);
        Assert.Contains("Damage Status:</b> Intact", Object.FindAnyObjectByType<CCDS_PrototypeUI>().telemetryText.text);

        RCCP_CarController car = Runner.CurrentVehicle;
        // repaired is cleared by hand so the R press has something to restore. It is read after
        // one more frame.
        car.Damage.repaired = false;
        Press(KeyCode.R);
        EngineHost.Step();
        Assert.True(car.Damage.repaired);

        // The car is set upside down at 30° yaw. F must right it, keep the yaw to one decimal, and
        // lift it by more than 1.5 units.
        car.transform.rotation = Quaternion.Euler(0f, 30f, 180f);
        float y = car.transform.position.y;
        Press(KeyCode.F);
        Assert.True(Vector3.Dot(Vector3.up, car.transform.up) > 0.999f);
        Assert.Equal(30f, car.transform.eulerAngles.y, 1);
        Assert.True(car.transform.position.y > y + 1.5f);

        // Holding left shift gives a 0.3 time scale, and fixedDeltaTime becomes 0.006, which is
        // 0.3 × 0.02. Releasing the key restores a scale of 1.
        Input.Hold(KeyCode.LeftShift);
        EngineHost.Step();
        Assert.Equal(0.3f, Time.timeScale);
        Assert.Equal(0.006f, Time.fixedDeltaTime, 5);
        Input.Release(KeyCode.LeftShift);
        EngineHost.Step();
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void TheManagersKeysSwitchKeepingPoseAndRecordTelemetryToCsv()
    {
        GameObject first = Manager.GetCurrentVehicle();
        Assert.Equal(PrototypeScene.ManagerSpawnPosition, first.transform.position);
        // Up arrow is held across both G presses, so the car drives for the one second that
        // telemetry records.
        Input.Hold(KeyCode.UpArrow);
        Press(KeyCode.G);
        EngineHost.Run(1f);
        Press(KeyCode.G);
        Input.Release(KeyCode.UpArrow);
        CCDS_VehicleTelemetry telemetry = first.GetComponent<CCDS_VehicleTelemetry>();
        Assert.False(telemetry.isRecording);
        // Exactly one CSV named after the car must exist under
        // Application.dataPath/CCDS/Telemetry. It is deleted right after reading, so the next run
        // again finds a single file.
        string csv = Assert.Single(Directory.GetFiles(Path.Combine(Application.dataPath, "CCDS", "Telemetry"), "Telemetry_City Car_*.csv"));
        string[] lines = File.ReadAllLines(csv);
        File.Delete(csv);
        Assert.Equal("Timestamp,Speed,RPM,Gear,Throttle,Brake,Steer,Handbrake,VelX,VelY,VelZ,DriftAngle,EngineTorque,SlipAngle,PosX,PosY,PosZ", lines[0]);
        // The file has one header line plus one line per recorded frame, each with the 17 header
        // columns. Column 4 (Throttle) of the last row reads 1.000 because up was still held.
        Assert.Equal(telemetry.GetFrameCount() + 1, lines.Length);
        Assert.All(lines.Skip(1), l => Assert.Equal(17, l.Split(',').Length));
        Assert.Equal("1.000", lines[^1].Split(',')[4]);
        Assert.True(telemetry.GetMaxSpeed() > 5f);

        Vector3 position = first.transform.position;
        // Y switches to the next vehicle. The old one is destroyed, and the new one appears within
        // half a unit of where the first stood, with the dropdown and the debug panel updated.
        Press(KeyCode.Y);
        GameObject second = Manager.GetCurrentVehicle();
        Assert.Equal("City Sports Car(Clone)", second.name);
        Assert.True(first == null);
        Assert.True(Vector3.Distance(position, second.transform.position) < 0.5f);
        Assert.Equal(1, Manager.vehicleDropdown.value);
        string info = Manager.debugPanel.GetComponentInChildren<TextMeshProUGUI>().text;
        Assert.Contains("VEHICLE DEBUG INFO", info);
        Assert.Contains("Gear:</color> 0 / ", info);
        // K turns the damage component off, and T steps back to index 0.
        Press(KeyCode.K);
        Assert.False(Manager.GetCurrentController().Damage.enabled);
        Press(KeyCode.T);
        Assert.Equal(0, Manager.GetCurrentVehicleIndex());
    }

    [Fact]
    public void TelemetryStatisticsAreTheMaximaAndTheMeanOfTheSamples()
    {
        GameObject car = Manager.GetCurrentVehicle();
        CCDS_VehicleTelemetry telemetry = car.GetComponent<CCDS_VehicleTelemetry>();
        Assert.Equal(0f, telemetry.GetMaxSpeed());
        // The velocity of 3, 0, 12 has a sideways part, so the drift angle must come out above
        // zero. The statistics are then checked against LINQ maxima and the mean over the same
        // samples.
        car.GetComponent<Rigidbody>().linearVelocity = new Vector3(3f, 0f, 12f);
        telemetry.StartRecording();
        EngineHost.Run(1f);
        telemetry.StopRecording();

        var samples = telemetry.GetRecordedData();
        Assert.True(samples.Count >= 10);
        Assert.Equal(samples.Max(s => s.speed), telemetry.GetMaxSpeed());
        Assert.Equal(samples.Average(s => s.speed), telemetry.GetAverageSpeed(), 3);
        Assert.Equal(samples.Max(s => s.driftAngle), telemetry.GetMaxDriftAngle());
        Assert.True(telemetry.GetMaxSpeed() > telemetry.GetAverageSpeed() && telemetry.GetMaxDriftAngle() > 0f);
        // The recording duration equals the timestamp of the last sample.
        Assert.Equal(samples[^1].timestamp, telemetry.GetRecordingDuration());
    }
}
