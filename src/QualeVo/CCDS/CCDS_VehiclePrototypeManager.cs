//Simple prototype testing system for vehicle showcase and testing

using UnityEngine;

using UnityEngine.UI;

using TMPro;

using System.Collections.Generic;

namespace QualeVo.CCDS
{

/// <summary>
/// Prototype manager for vehicle testing and showcase
/// Handles vehicle spawning and testing features
/// </summary>
[AddComponentMenu("ValvoLor Games/CCDS/Testing/Vehicle Prototype Manager")]
public class CCDS_VehiclePrototypeManager : MonoBehaviour
{
    /// <summary>
    /// Awake assigns this unconditionally, so if a scene holds more than one manager, the last one
    /// to run Awake is the one Instance returns.
    /// </summary>
    private static CCDS_VehiclePrototypeManager instance;
    public static CCDS_VehiclePrototypeManager Instance
    {
        get
        {
            // Unity's overloaded null check is also true for a destroyed manager, so a stale
            // reference triggers a fresh scene search.
            if (instance == null)
            {
                // FindAnyObjectByType returns an arbitrary active instance, which is then cached
                // until it is destroyed or replaced by Awake.
                instance = FindAnyObjectByType<CCDS_VehiclePrototypeManager>();
            }
            return instance;
        }
    }

    #region Inspector Fields
    [Header("Vehicle Spawning")]
    [Tooltip("Spawn position for vehicles")]
    public Transform spawnPoint;
    
    /// <summary>
    /// Whatever is assigned in the Inspector is cleared in Awake and replaced by the prefabs found
    /// under Resources, so this list's order defines dropdown and hotkey indices.
    /// </summary>
    [Tooltip("List of available vehicle prefabs")]
    public List<GameObject> vehiclePrefabs;
    
    [Header("Testing Configuration")]
    [Tooltip("Auto-spawn first vehicle on start")]
    public bool autoSpawnOnStart = true;
    
    [Tooltip("Enable debug overlay by default")]
    public bool showDebugOnStart = true;
    
    [Header("UI References")]
    [Tooltip("Vehicle selection dropdown")]
    public TMP_Dropdown vehicleDropdown;
    
    [Tooltip("Debug info panel")]
    public GameObject debugPanel;
    #endregion
    
    #region Private Fields
    /// <summary>
    /// These four references describe the one spawned vehicle; SpawnVehicle replaces them together,
    /// and the testing, debug and telemetry methods read them.
    /// </summary>
    private GameObject currentVehicle;
    private int currentVehicleIndex = 0;
    private RCCP_CarController currentController;
    private CCDS_VehicleTelemetry telemetry;
    private TextMeshProUGUI debugText;
    
    /// <summary>
    /// Carried from the destroyed vehicle to its replacement so that swapping mid-drive keeps
    /// momentum; reset to zero on the first spawn.
    /// </summary>
    private Vector3 savedVelocity = Vector3.zero;
    private Vector3 savedAngularVelocity = Vector3.zero;
    #endregion
    
    #region Unity Lifecycle
    void Awake()
    {
        instance = this;
        LoadVehiclePrefabs();
    }
    
    void Start()
    {
        // Runs after Awake has filled vehiclePrefabs, so dropdown option i corresponds to
        // vehiclePrefabs[i].
        SetupUI();
        
        if (autoSpawnOnStart && vehiclePrefabs.Count > 0)
        {
            SpawnVehicle(0);
        }
        
        // Only shows the panel; its text is filled each frame by UpdateDebugInfo once a controller
        // exists.
        if (showDebugOnStart && debugPanel != null)
        {
            ShowDebugInfo(true);
        }
    }
    
    void Update()
    {
        HandleKeyboardInput();
        // Runs after input handling, so a vehicle swapped this frame is already the one reported.
        UpdateDebugInfo();
    }
    #endregion
    
    #region Vehicle Loading
    void LoadVehiclePrefabs()
    {
        vehiclePrefabs.Clear();
        
        // LoadAll collects prefabs from every Resources folder's "Player Vehicles" subfolder; an
        // empty result leaves the list empty, and every spawn request is then rejected.
        GameObject[] prefabs = Resources.LoadAll<GameObject>("Player Vehicles");
        vehiclePrefabs.AddRange(prefabs);
        
        CCDS.DebugLog($"Loaded {vehiclePrefabs.Count} vehicle prefabs for prototype testing");
    }
    #endregion
    
    #region Vehicle Spawning
    public void SpawnVehicle(int index)
    {
        // Also rejects every index when the list is empty, leaving currentVehicleIndex and the
        // existing vehicle untouched.
        if (index < 0 || index >= vehiclePrefabs.Count)
        {
            CCDS.DebugLogWarning($"Invalid vehicle index: {index}");
            return;
        }
        
        // Save current vehicle state if exists
        Vector3 spawnPosition;
        Quaternion spawnRotation;
        
        // A swap reuses the old vehicle's pose and velocity, so the replacement appears where the
        // old one was, moving the same way.
        if (currentVehicle != null)
        {
            // Save velocity from current vehicle
            Rigidbody currentRb;
            if (currentVehicle.TryGetComponent<Rigidbody>(out currentRb))
            {
                savedVelocity = currentRb.linearVelocity;
                savedAngularVelocity = currentRb.angularVelocity;
            }
            
            // Use current vehicle position/rotation for spawning new one
            spawnPosition = currentVehicle.transform.position;
            spawnRotation = currentVehicle.transform.rotation;
            
            // DestroyImmediate removes the old vehicle now instead of at the end of the frame, so
            // it never overlaps the replacement created at the same pose.
            DestroyImmediate(currentVehicle);
        }
        else
        {
            // First spawn - use spawn point or default
            spawnPosition = spawnPoint != null ? spawnPoint.position : new Vector3(0, 1, 0);
            // Without a spawn point, vehicles start at world (0, 1, 0) facing world forward.
            spawnRotation = spawnPoint != null ? spawnPoint.rotation : Quaternion.identity;
            
            // Reset velocity for first spawn
            savedVelocity = Vector3.zero;
            savedAngularVelocity = Vector3.zero;
        }
        
        currentVehicleIndex = index;
        GameObject prefab = vehiclePrefabs[index];
        currentVehicle = Instantiate(prefab, spawnPosition, spawnRotation);
        
        // Get components
        currentVehicle.TryGetComponent<RCCP_CarController>(out currentController);
        // If the prefab has no RCCP_CarController, currentController is null here and is still
        // passed on; the reset, flip, repair and damage methods then only log warnings.
        RCCP.RegisterPlayerVehicle(currentController);
        
        // Apply saved velocity to new vehicle
        Rigidbody rb;
        if (currentVehicle.TryGetComponent<Rigidbody>(out rb))
        {
            rb.linearVelocity = savedVelocity;
            rb.angularVelocity = savedAngularVelocity;
            
            // Pushes the new transform to the physics scene immediately rather than waiting for
            // the next simulation step.
            Physics.SyncTransforms();
        }
        
        // Ensure telemetry component exists
        if (!currentVehicle.TryGetComponent<CCDS_VehicleTelemetry>(out telemetry))
        {
            // Telemetry belongs to the spawned instance, so swapping vehicles destroys any
            // unexported recording along with the old object.
            telemetry = currentVehicle.AddComponent<CCDS_VehicleTelemetry>();
        }
        
        // Update dropdown
        if (vehicleDropdown != null)
        {
            // Without the notify-free setter, onValueChanged would call SpawnVehicle again,
            // because SetupUI binds it as the dropdown's listener.
            vehicleDropdown.SetValueWithoutNotify(index);
        }
        
        // Setup camera to follow new vehicle
        SetupCamera();
        
        CCDS.DebugLog($"Spawned vehicle: {prefab.name} (velocity preserved)");
    }
    
    public void SpawnVehicle(string vehicleName)
    {
        // Case-sensitive substring match in list order: the first prefab whose name contains
        // vehicleName wins.
        for (int i = 0; i < vehiclePrefabs.Count; i++)
        {
            if (vehiclePrefabs[i].name.Contains(vehicleName))
            {
                SpawnVehicle(i);
                return;
            }
        }
        
        CCDS.DebugLogWarning($"Vehicle not found: {vehicleName}");
    }
    
    public void SpawnNextVehicle()
    {
        // Wraps to the first prefab after the last; with an empty list this yields 0, which
        // SpawnVehicle rejects with a warning.
        int nextIndex = vehiclePrefabs.Count > 0 ? (currentVehicleIndex + 1) % vehiclePrefabs.Count : 0;
        SpawnVehicle(nextIndex);
    }
    
    public void SpawnPreviousVehicle()
    {
        // From index 0 this wraps to the last prefab; with an empty list it yields -1, which
        // SpawnVehicle rejects.
        int prevIndex = currentVehicleIndex - 1;
        if (prevIndex < 0)
        {
            prevIndex = vehiclePrefabs.Count - 1;
        }
        SpawnVehicle(prevIndex);
    }
    #endregion
    
    #region Vehicle Testing Features
    public void ResetVehiclePosition()
    {
        if (currentVehicle == null)
        {
            CCDS.DebugLogWarning("No vehicle to reset");
            return;
        }
        
        // Resets to the spawn point, not to where a swapped vehicle appeared, using the same (0,
        // 1, 0) fallback as the first spawn.
        Vector3 resetPosition = spawnPoint != null ? spawnPoint.position : new Vector3(0, 1, 0);
        Quaternion resetRotation = spawnPoint != null ? spawnPoint.rotation : Quaternion.identity;
        
        if (currentController != null)
        {
            RCCP.Transport(currentController, resetPosition, resetRotation, true);
        }
        else
        {
            CCDS.DebugLogWarning("No vehicle controller found for reset");
        }
        
        // Logged even when no controller was found and nothing moved.
        CCDS.DebugLog("Vehicle position reset");
    }
    
    public void FlipVehicle()
    {
        if (currentVehicle == null)
        {
            CCDS.DebugLogWarning("No vehicle to flip");
            return;
        }
        
        // Lifts the vehicle 2 units and applies the identity rotation, so it lands upright but
        // facing world forward, discarding its previous heading.
        Vector3 flippedPosition = currentVehicle.transform.position + Vector3.up * 2f;
        
        if (currentController != null)
        {
            RCCP.Transport(currentController, flippedPosition, Quaternion.identity, true);
        }
        else
        {
            CCDS.DebugLogWarning("No vehicle controller found for flip");
        }
        
        CCDS.DebugLog("Vehicle flipped");
    }
    
    public void RepairVehicle()
    {
        if (currentController == null)
        {
            CCDS.DebugLogWarning("No vehicle to repair");
            return;
        }
        
        if (currentController.Damage != null)
        {
            // Only the damage component's flags are changed here; the success message is logged as
            // soon as they are set.
            currentController.Damage.repaired = false;
            currentController.Damage.repairNow = true;
            CCDS.DebugLog("Vehicle repaired");
        }
        else
        {
            CCDS.DebugLogWarning("Vehicle does not have damage component");
        }
    }
    
    public void ToggleDamage()
    {
        if (currentController == null)
        {
            CCDS.DebugLogWarning("No vehicle controller found");
            return;
        }
        
        if (currentController.Damage != null)
        {
            // The flag belongs to the current vehicle's component, so a swapped-in vehicle starts
            // with its prefab's own setting.
            currentController.Damage.enabled = !currentController.Damage.enabled;
            CCDS.DebugLog($"Damage system: {(currentController.Damage.enabled ? "Enabled" : "Disabled")}");
        }
        else
        {
            CCDS.DebugLogWarning("Vehicle does not have damage component");
        }
    }
    #endregion
    
    #region Keyboard Input
    void HandleKeyboardInput()
    {
        // Vehicle selection hotkeys (1-9)
        for (int i = 1; i <= 9; i++)
        {
            // Alpha0 plus i gives the Alpha1 to Alpha9 key codes, so key 3 spawns
            // vehiclePrefabs[2]; keys beyond the list size are ignored, and only the first nine
            // prefabs have hotkeys.
            if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha0 + i)) && (i - 1) < vehiclePrefabs.Count)
            {
                SpawnVehicle(i - 1);
            }
        }
        
        // T - Previous vehicle
        if (Input.GetKeyDown(KeyCode.T))
        {
            SpawnPreviousVehicle();
        }
        
        // Y - Next vehicle
        if (Input.GetKeyDown(KeyCode.Y))
        {
            SpawnNextVehicle();
        }
        
        // R - Flip vehicle
        if (Input.GetKeyDown(KeyCode.R))
        {
            FlipVehicle();
        }
        
        // H - Repair vehicle
        if (Input.GetKeyDown(KeyCode.H))
        {
            RepairVehicle();
        }
        
        // K - Toggle damage
        if (Input.GetKeyDown(KeyCode.K))
        {
            ToggleDamage();
        }
        
        // Tab - Toggle debug info
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            ToggleDebugInfo();
        }
        
        // G - Toggle telemetry
        if (Input.GetKeyDown(KeyCode.G))
        {
            // The first press starts a recording; a second press stops it and writes a CSV file
            // through ToggleTelemetry.
            ToggleTelemetry();
        }
    }
    #endregion
    
    #region UI Setup
    void SetupUI()
    {
        if (vehicleDropdown != null)
        {
            vehicleDropdown.ClearOptions();
            List<string> options = new List<string>();
            foreach (var prefab in vehiclePrefabs)
            {
                // Cleans only the label, e.g. a prefab named "CCDS_Foo_Bar" is shown as "Foo Bar";
                // every prefab still gets exactly one option, so indices keep matching.
                options.Add(prefab.name.Replace("CCDS_", "").Replace("_", " "));
            }
            vehicleDropdown.AddOptions(options);
            // onValueChanged passes the chosen option index, which selects the int overload of
            // SpawnVehicle.
            vehicleDropdown.onValueChanged.AddListener(SpawnVehicle);
        }
        
        if (debugPanel != null && debugText == null)
        {
            // Cached once; UpdateDebugInfo retries the lookup if the panel had no text child at
            // this point.
            debugText = debugPanel.GetComponentInChildren<TextMeshProUGUI>();
        }
    }
    #endregion
    
    #region Debug Information
    public void ShowDebugInfo(bool show)
    {
        if (debugPanel != null)
        {
            debugPanel.SetActive(show);
        }
    }
    
    public void ToggleDebugInfo()
    {
        if (debugPanel != null)
        {
            debugPanel.SetActive(!debugPanel.activeSelf);
        }
    }
    
    void UpdateDebugInfo()
    {
        // Building the string is skipped entirely while the panel is hidden or no controller
        // exists.
        if (currentController == null || debugPanel == null || !debugPanel.activeSelf)
        {
            return;
        }
        
        if (debugText == null)
        {
            debugText = debugPanel.GetComponentInChildren<TextMeshProUGUI>();
            if (debugText == null) return;
        }
        
        // Get rigidbody for velocity
        Rigidbody rb;
        currentController.TryGetComponent<Rigidbody>(out rb);
        // Converts world velocity into vehicle space, so x is sideways and z is forward.
        Vector3 localVelocity = currentController.transform.InverseTransformDirection(rb != null ? rb.linearVelocity : Vector3.zero);
        // Angle between heading and travel, e.g. local (x 2, z 2) gives 45° and pure sideways (x
        // 3, z 0) gives 90°; any motion with x exactly 0, including straight reversing, reports 0.
        float slipAngle = localVelocity.x != 0 ? Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg : 0f;
        
        // Get gear display
        string gearDisplay = currentController.direction == -1 ? "R" : 
                             currentController.currentGear == -1 ? "N" :
                             currentController.currentGear.ToString();
        
        // Build debug string
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine("<b>VEHICLE DEBUG INFO</b>");
        // Instantiate appends "(Clone)" to the name, which is stripped for display.
        sb.AppendLine($"<color=#FFFF00>{currentVehicle.name.Replace("(Clone)", "").Trim()}</color>");
        sb.AppendLine();
        sb.AppendLine($"<color=#00FF00>Speed:</color> {currentController.speed:F1} km/h");
        sb.AppendLine($"<color=#00FF00>RPM:</color> {currentController.engineRPM:F0} / {currentController.maxEngineRPM:F0}");
        // Gear shows R whenever direction is -1, N for a currentGear of -1, otherwise the number;
        // with no Gearbox the null-conditional makes the total null, so it prints empty instead of
        // throwing.
        sb.AppendLine($"<color=#00FF00>Gear:</color> {gearDisplay} / {currentController.Gearbox?.gearRatios.Length + 1}");
        sb.AppendLine();
        sb.AppendLine($"<color=#00FF00>Throttle:</color> {currentController.throttleInput_V:F2}");
        sb.AppendLine($"<color=#00FF00>Brake:</color> {currentController.brakeInput_V:F2}");
        sb.AppendLine($"<color=#00FF00>Steer:</color> {currentController.steerInput_V:F2}");
        sb.AppendLine($"<color=#00FF00>Handbrake:</color> {currentController.handbrakeInput_V:F2}");
        sb.AppendLine();
        sb.AppendLine($"<color=#00FF00>Slip Angle:</color> {slipAngle:F1}°");
        sb.AppendLine($"<color=#00FF00>Engine Torque:</color> {currentController.producedEngineTorque:F0} Nm");
        
        if (rb != null)
        {
            sb.AppendLine($"<color=#00FF00>Velocity:</color> {rb.linearVelocity.magnitude:F1} m/s");
        }
        
        sb.AppendLine();
        sb.AppendLine("<color=#AAAAAA>Press Tab to hide</color>");
        
        // The whole text is rebuilt on every frame the panel is visible.
        debugText.text = sb.ToString();
    }
    #endregion
    
    #region Telemetry
    public void ToggleTelemetry()
    {
        if (telemetry == null)
        {
            CCDS.DebugLogWarning("No telemetry component found");
            return;
        }
        
        // Stopping through this toggle always exports, while starting clears the previous frames
        // via StartRecording.
        if (telemetry.isRecording)
        {
            telemetry.StopRecording();
            telemetry.ExportToCSV();
            CCDS.DebugLog("Telemetry recording stopped and exported");
        }
        else
        {
            telemetry.StartRecording();
            CCDS.DebugLog("Telemetry recording started");
        }
    }
    
    /// <summary>
    /// These wrappers do nothing when the current vehicle has no telemetry, and unlike
    /// ToggleTelemetry they neither warn nor export automatically.
    /// </summary>
    public void StartTelemetryRecording()
    {
        if (telemetry != null)
        {
            telemetry.StartRecording();
        }
    }
    
    public void StopTelemetryRecording()
    {
        if (telemetry != null)
        {
            telemetry.StopRecording();
        }
    }
    
    public void ExportTelemetry()
    {
        if (telemetry != null)
        {
            telemetry.ExportToCSV();
        }
    }
    #endregion
    
    #region Camera Management
    void SetupCamera()
    {
        // Looked up on every spawn rather than cached.
        RCCP_Camera rccpCamera = FindAnyObjectByType<RCCP_Camera>();
        
        if (rccpCamera == null)
        {
            CCDS.DebugLogWarning("RCCP_Camera not found in scene");
            return;
        }
        
        // Assign new vehicle to camera
        if (currentController != null)
        {
            // Restart camera coroutines to fix immediate detachment
            rccpCamera.StopAllCoroutines();
            
            // StopAllCoroutines above halts every coroutine running on the camera component, not
            // only those tied to the previous target, before the new target is set.
            rccpCamera.SetTarget(currentController);
            
            CCDS.DebugLog("Camera target set to spawned vehicle (coroutines stopped)");
        }
    }
    #endregion
    
    #region Utility Methods
    /// <summary>
    /// Reload current scene (useful for resetting spawn points, etc)
    /// </summary>
    void ReloadScene()
    {
        CCDS.DebugLog("Reloading scene...");
        // Reloads by name, so the scene is rebuilt and this manager's Awake and Start run again on
        // a new instance.
        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
    #endregion
    
    #region Public API
    public GameObject GetCurrentVehicle() => currentVehicle;
    public RCCP_CarController GetCurrentController() => currentController;
    public int GetVehicleCount() => vehiclePrefabs.Count;
    /// <summary>
    /// Updated only after a spawn passes validation, so a rejected index leaves the previous value.
    /// </summary>
    public int GetCurrentVehicleIndex() => currentVehicleIndex;
    #endregion
}

} // namespace QualeVo.CCDS
