/*
 * Runs a debug HUD for the prototype runner. At Start it fills a dropdown with the runner's prefab
 * names and subscribes to the runner's spawn event. Every frame it then reads hotkeys and rebuilds
 * a telemetry text block from the runner's current vehicle. Choosing a dropdown entry asks the
 * runner to spawn that index, and the spawn event pushes the index back into the dropdown
 * silently, so the two stay in step. A visibility flag, flipped by Tab, gates both the hotkeys and
 * the telemetry refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text;

namespace QualeVo.CCDS
{
    /// <summary>
    /// HUD layer for the CCDS prototype scene. Drives the vehicle dropdown and telemetry readout
    /// from the supplied <see cref="CCDS_PrototypeRunner"/>, plus a small
    /// debug input layer (vehicle cycle, repair, flip, slow-mo, visibility toggle).
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Testing/Prototype UI")]
    public class CCDS_PrototypeUI : MonoBehaviour
    {
        [Header("Runner Reference")]
        [Tooltip("Prototype runner driving this UI. Auto-resolved to CCDS_PrototypeRunner.Instance on Start if left null.")]
        public CCDS_PrototypeRunner runner;

        [Header("UI Components")]
        [Tooltip("Dropdown listing every vehicle prefab in the runner. Selection triggers a respawn with the chosen vehicle.")]
        public TMP_Dropdown vehicleSelector;
        [Tooltip("Text element used to display live vehicle telemetry (speed, RPM, gear, inputs, damage status).")]
        public TextMeshProUGUI telemetryText;
        [Tooltip("Text element used to show the input cheat-sheet (vehicle switch, repair, flip, slow-mo).")]
        public TextMeshProUGUI instructionsText;
        [Tooltip("Root GameObject toggled on/off with Tab to show/hide the entire prototype HUD without disabling this component.")]
        public GameObject rootCanvasObject;

        private void Start()
        {
            // Falls back to the singleton, which the runner assigns in its Awake, so it is already
            // set by the time any Start runs.
            if (runner == null)
                runner = CCDS_PrototypeRunner.Instance;

            if (runner == null)
            {
                CCDS.DebugLogError("PrototypeUI: No Runner found!");
                // Disabling stops Update, so the input and telemetry code never touch a null
                // runner.
                enabled = false;
                return;
            }

            SetupDropdown();
            // Subscribing here also catches the runner's default spawn if the runner's Start runs
            // after this one.
            runner.OnVehicleSpawned += HandleVehicleSpawned;
        }

        private void OnDestroy()
        {
            // Unhooks the handler so the runner's event no longer calls into this destroyed UI.
            if (runner != null)
                runner.OnVehicleSpawned -= HandleVehicleSpawned;
        }

        private void Update()
        {
            HandleInput();
            UpdateTelemetry();
        }

        private void SetupDropdown()
        {
            if (vehicleSelector == null) return;

            vehicleSelector.ClearOptions();
            var options = new System.Collections.Generic.List<string>();

            foreach (var prefab in runner.vehiclePrefabs)
            {
                // Null entries still get an option so that dropdown positions match prefab
                // indices.
                if (prefab != null)
                    options.Add(prefab.name);
                else 
                    options.Add("null");
            }

            vehicleSelector.AddOptions(options);
            // Set before the listener is attached, so this initial value does not trigger a
            // respawn.
            vehicleSelector.value = runner.CurrentIndex;
            
            // Add listener
            vehicleSelector.onValueChanged.AddListener((val) => 
            {
                runner.SpawnVehicle(val);
            });
        }

        private void HandleVehicleSpawned(RCCP_CarController vehicle, int index)
        {
            // SetValueWithoutNotify keeps onValueChanged from firing, so showing a spawn in the
            // dropdown does not spawn the same vehicle a second time.
            if (vehicleSelector != null)
            {
                // Update dropdown without triggering event loop
                vehicleSelector.SetValueWithoutNotify(index);
            }
        }

        bool isVisible = true;

        private void HandleInput()
        {
            // Toggle Visibility
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                isVisible = !isVisible;
                if (rootCanvasObject) rootCanvasObject.SetActive(isVisible);
            }

            // While hidden, every hotkey but Tab is ignored, including Shift, so the time scale
            // stays at its last value. Hiding the HUD while holding Shift leaves it at 0.3.
            if (!isVisible) return;

            // Cycle Vehicles
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                runner.SpawnNext();
            // SpawnPrevious wraps from index 0 to the last prefab. For example, with three
            // prefabs, index 0 goes to index 2.
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                runner.SpawnPrevious();

            // Actions
            if (Input.GetKeyDown(KeyCode.R))
                runner.RepairVehicle();

            if (Input.GetKeyDown(KeyCode.F))
                runner.FlipVehicle();

            // Respawn current
            if (Input.GetKeyDown(KeyCode.Space))
                runner.SpawnVehicle(runner.CurrentIndex);

            // Time Scale
            if (Input.GetKey(KeyCode.LeftShift))
                runner.SetTimeScale(0.3f);
            else
                runner.SetTimeScale(1.0f);
        }

        /// <summary>
        /// Reused across frames and cleared before each rebuild, so Update does not create a new
        /// builder every frame.
        /// </summary>
        StringBuilder sb = new StringBuilder(512);

        private void UpdateTelemetry()
        {
            if (!isVisible || telemetryText == null) return;
            
            // Also covers a spawn whose prefab had no car controller, because the runner then
            // reports a null vehicle.
            if (runner.CurrentVehicle == null)
            {
                telemetryText.text = "No Vehicle Selected";
                return;
            }

            var vehicle = runner.CurrentVehicle;
            // Optimize string building
            sb.Clear();
            sb.AppendLine($"<color=orange>{vehicle.name}</color>");
            sb.AppendLine($"<b>Speed:</b> {vehicle.speed:F0} km/h");
            sb.AppendLine($"<b>RPM:</b> {vehicle.engineRPM:F0}");
            sb.AppendLine($"<b>Gear:</b> {vehicle.currentGear}");
            sb.AppendLine($"<b>Throttle:</b> {vehicle.throttleInput_V:F2}");
            sb.AppendLine($"<b>Brake:</b> {vehicle.brakeInput_V:F2}");
            sb.AppendLine($"<b>Steer:</b> {vehicle.steerInput_V:F2}");
            sb.AppendLine($"<b>Clutch:</b> {vehicle.clutchInput_V:F2}");
            
            // Check Damage
            if (vehicle.Damage != null)
            {
                string status = vehicle.Damage.repaired? "Intact" : "Damaged";
                sb.AppendLine($"<b>Damage Status:</b> {status}");
            }

            telemetryText.text = sb.ToString();
        }
    }
}
