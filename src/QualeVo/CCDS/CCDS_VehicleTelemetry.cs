//Tracks vehicle performance data for analysis and showcase

using UnityEngine;

using System.Collections.Generic;
using System.IO;

namespace QualeVo.CCDS
{

/// <summary>
/// Vehicle telemetry system for tracking performance metrics
/// Records speed, RPM, G-forces, and other data for analysis
/// </summary>
[AddComponentMenu("ValvoLor Games/CCDS/Testing/Vehicle Telemetry")]
public class CCDS_VehicleTelemetry : MonoBehaviour
{
    #region Inspector Fields
    /// <summary>
    /// Update checks only this flag, so setting it directly skips the clearing and timing reset
    /// done by StartRecording, and timestamps then count from the last start, or from 0 if there
    /// was none.
    /// </summary>
    [Header("Recording Settings")]
    [Tooltip("Is telemetry currently recording")]
    public bool isRecording = false;
    
    /// <summary>
    /// Update takes at most one sample per frame, so an interval shorter than the frame time yields
    /// one row per frame.
    /// </summary>
    [Tooltip("Record interval in seconds (lower = more data)")]
    [Min(0.001f)]
    public float recordInterval = 0.1f;
    
    /// <summary>
    /// Checked with a strict greater-than, e.g. a run started at t 10 with 300 stops on the first
    /// frame after t 310; reaching the limit stops recording but does not export.
    /// </summary>
    [Tooltip("Maximum recording duration in seconds (0 = unlimited)")]
    public float maxRecordDuration = 300f;
    
    [Header("Data Options")]
    [Tooltip("Record position data")]
    public bool recordPosition = true;
    
    [Tooltip("Record suspension travel data")]
    public bool recordSuspension = false;
    
    [Tooltip("Record individual wheel data")]
    public bool recordWheelData = false;
    #endregion
    
    #region Private Fields
    /// <summary>
    /// Taken from the same GameObject; if it is absent, Start disables this component and
    /// StartRecording refuses to begin.
    /// </summary>
    private RCCP_CarController controller;
    private List<TelemetryData> recordedData;
    private float nextRecordTime;
    private float recordingStartTime;
    #endregion
    
    #region Unity Lifecycle
    void Awake()
    {
        controller = GetComponent<RCCP_CarController>();
        recordedData = new List<TelemetryData>();
    }
    
    void Start()
    {
        if (controller == null)
        {
            CCDS.DebugLogError("CCDS_VehicleTelemetry requires RCCP_CarController component");
            enabled = false;
            return;
        }
    }
    
    void Update()
    {
        if (!isRecording || controller == null)
        {
            return;
        }
        
        // Check if max duration reached
        if (maxRecordDuration > 0 && (Time.time - recordingStartTime) > maxRecordDuration)
        {
            // The limit only stops recording; the frames stay in memory for a later export or
            // analysis.
            CCDS.DebugLog("Telemetry recording stopped - max duration reached");
            StopRecording();
            return;
        }
        
        // Record at specified interval
        if (Time.time >= nextRecordTime)
        {
            RecordFrame();
            // The next sample is scheduled from this frame's time, not from the previous schedule,
            // e.g. interval 0.1 with a frame at 0.13 schedules 0.23, so late frames push later
            // samples back.
            nextRecordTime = Time.time + recordInterval;
        }
    }
    #endregion
    
    #region Recording
    void RecordFrame()
    {
        // Get rigidbody for velocity
        Rigidbody rb;
        controller.TryGetComponent<Rigidbody>(out rb);
        // Same vehicle-space conversion and slip formula as the prototype manager's debug panel,
        // so both report matching angles.
        Vector3 localVelocity = transform.InverseTransformDirection(rb != null ? rb.linearVelocity : Vector3.zero);
        float slipAngle = localVelocity.x != 0 ? Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg : 0f;
        
        // driftAngle stores the unsigned slip angle while slipAngle keeps the sign of the sideways
        // motion; with recordPosition off, position is a zero vector, and the export chooses its
        // position columns from the flag's value at export time.
        TelemetryData data = new TelemetryData
        {
            timestamp = Time.time - recordingStartTime,
            speed = controller.speed,
            rpm = controller.engineRPM,
            gear = controller.currentGear,
            throttle = controller.throttleInput_V,
            brake = controller.brakeInput_V,
            steer = controller.steerInput_V,
            handbrake = controller.handbrakeInput_V,
            position = recordPosition ? transform.position : Vector3.zero,
            velocity = rb != null ? rb.linearVelocity : Vector3.zero,
            driftAngle = Mathf.Abs(slipAngle),
            engineTorque = controller.producedEngineTorque,
            slipAngle = slipAngle
        };
        
        recordedData.Add(data);
    }
    
    public void StartRecording()
    {
        if (controller == null)
        {
            CCDS.DebugLogWarning("Cannot start recording - no controller found");
            return;
        }
        
        isRecording = true;
        // Starting always discards the previous run, exported or not.
        recordedData.Clear();
        recordingStartTime = Time.time;
        // Equal to the current time, so the first sample is taken by the next Update that runs.
        nextRecordTime = Time.time;
        
        CCDS.DebugLog("Telemetry recording started");
    }
    
    public void StopRecording()
    {
        // The recorded frames are kept for export and the analysis methods until StartRecording or
        // ClearData.
        isRecording = false;
        CCDS.DebugLog($"Telemetry recording stopped - {recordedData.Count} frames captured");
    }
    #endregion
    
    #region Export
    public void ExportToCSV()
    {
        if (recordedData.Count == 0)
        {
            CCDS.DebugLogWarning("No telemetry data to export");
            return;
        }
        
        // Build CSV string
        System.Text.StringBuilder csv = new System.Text.StringBuilder();
        
        // Header
        csv.Append("Timestamp,Speed,RPM,Gear,Throttle,Brake,Steer,Handbrake,");
        // Column order here must match the append order in the loop below, including the trailing
        // optional position columns.
        csv.Append("VelX,VelY,VelZ,DriftAngle,EngineTorque,SlipAngle");
        if (recordPosition)
        {
            csv.Append(",PosX,PosY,PosZ");
        }
        csv.AppendLine();
        
        // Data
        foreach (var frame in recordedData)
        {
            // The invariant culture keeps '.' as the decimal separator, so locales that use a
            // comma do not split numbers across CSV columns.
            csv.Append(System.FormattableString.Invariant($"{frame.timestamp:F3},"));
            csv.Append(System.FormattableString.Invariant($"{frame.speed:F2},"));
            csv.Append(System.FormattableString.Invariant($"{frame.rpm:F0},"));
            csv.Append(System.FormattableString.Invariant($"{frame.gear},"));
            csv.Append(System.FormattableString.Invariant($"{frame.throttle:F3},"));
            csv.Append(System.FormattableString.Invariant($"{frame.brake:F3},"));
            csv.Append(System.FormattableString.Invariant($"{frame.steer:F3},"));
            csv.Append(System.FormattableString.Invariant($"{frame.handbrake:F3},"));
            csv.Append(System.FormattableString.Invariant($"{frame.velocity.x:F2},{frame.velocity.y:F2},{frame.velocity.z:F2},"));
            csv.Append(System.FormattableString.Invariant($"{frame.driftAngle:F2},"));
            csv.Append(System.FormattableString.Invariant($"{frame.engineTorque:F2},"));
            csv.Append(System.FormattableString.Invariant($"{frame.slipAngle:F2}"));
            
            if (recordPosition)
            {
                csv.Append(System.FormattableString.Invariant($",{frame.position.x:F2},{frame.position.y:F2},{frame.position.z:F2}"));
            }
            
            csv.AppendLine();
        }
        
        // Save to file
        string vehicleName = controller.gameObject.name.Replace("(Clone)", "").Trim();
        // Local time to the second, so two exports of the same vehicle within one second produce
        // the same name, and the second write replaces the first.
        string fileName = $"Telemetry_{vehicleName}_{System.DateTime.Now:yyyyMMdd_HHmmss}.csv";
        // Application.dataPath is the project's Assets folder in the editor and the player's data
        // folder in builds.
        string dataPath = Path.Combine(Application.dataPath, "CCDS", "Telemetry");
        string fullPath = Path.Combine(dataPath, fileName);
        
        // Runs outside the try block, so a failure to create the folder propagates to the caller
        // instead of being logged.
        Directory.CreateDirectory(dataPath);
        
        try
        {
            File.WriteAllText(fullPath, csv.ToString());
            CCDS.DebugLog($"Telemetry exported: {fileName} ({recordedData.Count} frames)");
            CCDS.DebugLog($"Full path: {fullPath}");
        }
        catch (System.Exception e)
        {
            CCDS.DebugLog("Failed to export telemetry: " + e.Message);
        }
    }
    
    public string GetCSVData()
    {
        if (recordedData.Count == 0)
        {
            return string.Empty;
        }
        
        // A shorter layout than the file export: no velocity, slip angle or position, and coarser
        // decimals; it returns an empty string, without warning, when nothing is recorded.
        System.Text.StringBuilder csv = new System.Text.StringBuilder();
        
        // Header
        csv.AppendLine("Timestamp,Speed,RPM,Gear,Throttle,Brake,Steer,Handbrake,DriftAngle,EngineTorque");
        
        // Data
        foreach (var frame in recordedData)
        {
            csv.AppendLine(
                System.FormattableString.Invariant($"{frame.timestamp:F2},{frame.speed:F1},{frame.rpm:F0},{frame.gear},") +
                System.FormattableString.Invariant($"{frame.throttle:F2},{frame.brake:F2},{frame.steer:F2},{frame.handbrake:F2},") +
                System.FormattableString.Invariant($"{frame.driftAngle:F1},{frame.engineTorque:F1}")
            );
        }
        
        return csv.ToString();
    }
    #endregion
    
    #region Analysis
    public float GetMaxSpeed()
    {
        if (recordedData.Count == 0)
        {
            return 0f;
        }
        
        // Starting at 0 means a run whose speeds are all 0 or below reports 0.
        float maxSpeed = 0f;
        foreach (var frame in recordedData)
        {
            if (frame.speed > maxSpeed)
            {
                maxSpeed = frame.speed;
            }
        }
        
        return maxSpeed;
    }
    
    public float GetMaxRPM()
    {
        if (recordedData.Count == 0)
        {
            return 0f;
        }
        
        float maxRPM = 0f;
        foreach (var frame in recordedData)
        {
            if (frame.rpm > maxRPM)
            {
                maxRPM = frame.rpm;
            }
        }
        
        return maxRPM;
    }
    
    public float GetAverageSpeed()
    {
        if (recordedData.Count == 0)
        {
            return 0f;
        }
        
        float totalSpeed = 0f;
        foreach (var frame in recordedData)
        {
            totalSpeed += frame.speed;
        }
        
        // A per-sample mean, not weighted by time, so it equals the time average only while
        // samples are evenly spaced.
        return totalSpeed / recordedData.Count;
    }
    
    public float GetMaxDriftAngle()
    {
        if (recordedData.Count == 0)
        {
            return 0f;
        }
        
        float maxDrift = 0f;
        foreach (var frame in recordedData)
        {
            // driftAngle is stored as an absolute value, so this finds the largest unsigned slip
            // angle.
            if (Mathf.Abs(frame.driftAngle) > maxDrift)
            {
                maxDrift = Mathf.Abs(frame.driftAngle);
            }
        }
        
        return maxDrift;
    }
    
    public int GetFrameCount()
    {
        return recordedData.Count;
    }
    
    public float GetRecordingDuration()
    {
        if (recordedData.Count == 0)
        {
            return 0f;
        }
        
        // Timestamps are relative to the start, so the last sample's value is the length; e.g.
        // samples every 0.1 s from 0 to 4.9 give 4.9.
        return recordedData[recordedData.Count - 1].timestamp;
    }
    #endregion
    
    #region Data Management
    public void ClearData()
    {
        recordedData.Clear();
        CCDS.DebugLog("Telemetry data cleared");
    }
    
    public List<TelemetryData> GetRecordedData()
    {
        // A new list holding the same TelemetryData references; since TelemetryData is a class,
        // changing an entry changes the recorded data too, while adding or removing entries does
        // not.
        return new List<TelemetryData>(recordedData);
    }
    #endregion
    
    #region Telemetry Data Class
    /// <summary>
    /// One sample per recorded frame, with values as read at that moment and timestamp in seconds
    /// since recording started.
    /// </summary>
    [System.Serializable]
    public class TelemetryData
    {
        public float timestamp;
        public float speed;
        public float rpm;
        public int gear;
        public float throttle;
        public float brake;
        public float steer;
        public float handbrake;
        public Vector3 position;
        public Vector3 velocity;
        public float driftAngle;
        public float engineTorque;
        public float slipAngle;
    }
    #endregion
}

} // namespace QualeVo.CCDS
