/*
 * A debug-panel module that links UI controls to the player's current vehicle. At initialization
 * it fills a dropdown from the player vehicle list and attaches listeners to the assigned buttons,
 * sliders and toggles. Each listener reads debugPanel.CurrentVehicle or debugPanel.LocalPlayer at
 * the moment it fires and returns early, sometimes with a log line, when that is null. Every
 * update adds unscaled time and rebuilds the vehicle and physics text about four times a second.
 * Health, repair, invincibility and reset act on the player object; torque, fuel, nitrous and
 * flipping act on the car controller and its addons.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Vehicle debug module - controls vehicle settings, spawning, and modifications.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Debug/CCDS Debug Module - Vehicle")]
    public class CCDS_DebugModule_Vehicle : CCDS_DebugModule
    {
        [Tooltip("Dropdown for selecting vehicles to spawn.")]
        public TMP_Dropdown vehicleDropdown;

        [Tooltip("Button to spawn the selected vehicle.")]
        public Button spawnVehicleButton;

        [Tooltip("Button to reset vehicle to nearest spawn point.")]
        public Button resetPositionButton;

        [Tooltip("Slider to adjust vehicle health/damage.")]
        public Slider healthSlider;

        [Tooltip("Text displaying current health percentage.")]
        public TextMeshProUGUI healthText;

        [Tooltip("Button to fully repair the vehicle.")]
        public Button repairButton;

        [Tooltip("Toggle to make vehicle invincible.")]
        public Toggle invincibleToggle;

        [Tooltip("Slider to adjust engine power.")]
        public Slider torqueSlider;

        [Tooltip("Text displaying torque multiplier value.")]
        public TextMeshProUGUI torqueText;

        [Tooltip("Toggle for unlimited fuel.")]
        public Toggle unlimitedFuelToggle;

        [Tooltip("Toggle for unlimited nitrous.")]
        public Toggle unlimitedNosToggle;

        [Tooltip("Button to flip vehicle back on wheels.")]
        public Button flipVehicleButton;

        [Tooltip("Toggle to enable/disable shadows.")]
        public Toggle shadowsToggle;

        [Tooltip("Text displaying current vehicle information.")]
        public TextMeshProUGUI vehicleInfoText;

        [Tooltip("Text displaying physics information.")]
        public TextMeshProUGUI physicsInfoText;

        /// <summary>
        /// Holds unscaled seconds since the last text refresh and is set back to 0 after each
        /// refresh. Because it uses unscaled time, the readouts keep updating when Time.timeScale
        /// is 0.
        /// </summary>
        private float infoUpdateTimer = 0f;

        /// <summary>
        /// Initializes vehicle module.
        /// </summary>
        protected override void OnInitialize()
        {
            // The setup steps below skip every control that is not assigned, so the module works
            // with any subset of the UI filled in.
            moduleName = "Vehicle";
            SetupVehicleDropdown();
            SetupButtons();
            SetupSliders();
            SetupToggles();
        }

        /// <summary>
        /// Sets up vehicle dropdown.
        /// </summary>
        private void SetupVehicleDropdown()
        {
            // With no dropdown or no vehicle list, the options are left as they are and spawning
            // still uses whatever index the dropdown holds.
            if (vehicleDropdown == null || CCDS_PlayerVehicles.Instance == null)
                return;

            vehicleDropdown.ClearOptions();

            System.Collections.Generic.List<string> options = new System.Collections.Generic.List<string>();

            for (int i = 0; i < CCDS_PlayerVehicles.Instance.playerVehicles.Length; i++)
            {
                CCDS_PlayerVehicles.PlayerVehicle veh = CCDS_PlayerVehicles.Instance.playerVehicles[i];
                // Null entries and entries without a vehicle keep their place with an empty name, so
                // option indexes match playerVehicles.
                options.Add(veh != null && veh.vehicle != null ? veh.vehicle.name : "");
            }

            vehicleDropdown.AddOptions(options);
        }

        /// <summary>
        /// Sets up buttons.
        /// </summary>
        private void SetupButtons()
        {
            if (spawnVehicleButton != null)
            {
                // The dropdown value is read at click time, not when the listener is added, so the
                // current selection is always the one spawned.
                spawnVehicleButton.onClick.AddListener(() =>
                {
                    if (vehicleDropdown != null)
                    {
                        // The dropdown index is passed directly; every entry has an option.
                        debugPanel.SpawnVehicle(vehicleDropdown.value);
                    }
                });
            }

            if (resetPositionButton != null)
            {
                resetPositionButton.onClick.AddListener(() =>
                {
                    ResetVehiclePosition();
                });
            }

            if (repairButton != null)
            {
                repairButton.onClick.AddListener(() =>
                {
                    // Setting the slider to 100 afterwards fires its onValueChanged listener when
                    // the value changes. For example, at 40 the slider moves to 100,
                    // SetVehicleHealth(100) runs CCDS.RepairVehicle once more, and the text
                    // becomes "Health: 100%". If the slider is already at 100, no event fires and
                    // the text is left as it is.
                    RepairVehicle();
                    if (healthSlider != null)
                        healthSlider.value = 100f;
                });
            }

            if (flipVehicleButton != null)
            {
                flipVehicleButton.onClick.AddListener(() =>
                {
                    FlipVehicle();
                });
            }
        }

        /// <summary>
        /// Sets up sliders.
        /// </summary>
        private void SetupSliders()
        {
            if (healthSlider != null)
            {
                // The minimum of 1 means the slider never sends 0. The range and value are set
                // before the listener is added, so this initial value does not call
                // SetVehicleHealth, and healthText stays unchanged until the first change.
                healthSlider.minValue = 1f;
                healthSlider.maxValue = 100f;
                healthSlider.value = 100f;
                healthSlider.onValueChanged.AddListener((value) =>
                {
                    // Example: a value of 57.6 sets health to 57.6, and the text shows "Health:
                    // 58%" after rounding.
                    SetVehicleHealth(value);
                    if (healthText != null)
                        healthText.text = $"Health: {Mathf.RoundToInt(value)}%";
                });
            }

            if (torqueSlider != null)
            {
                // The multiplier runs from 0.5 to 3, starting at 1. It is assigned before the
                // listener exists, so torque is not touched at startup. A value of 2.46 shows as
                // "Torque: 2.5x".
                torqueSlider.minValue = 0.5f;
                torqueSlider.maxValue = 3f;
                torqueSlider.value = 1f;
                torqueSlider.onValueChanged.AddListener((value) =>
                {
                    SetTorqueMultiplier(value);
                    if (torqueText != null)
                        torqueText.text = $"Torque: {value:F1}x";
                });
            }
        }

        /// <summary>
        /// Sets up toggles.
        /// </summary>
        private void SetupToggles()
        {
            if (invincibleToggle != null)
            {
                // These toggles do not read the vehicle's current state. They start from their
                // scene value and only apply settings when the user changes them.
                invincibleToggle.onValueChanged.AddListener((value) =>
                {
                    SetInvincible(value);
                });
            }

            if (unlimitedFuelToggle != null)
            {
                unlimitedFuelToggle.onValueChanged.AddListener((value) =>
                {
                    SetUnlimitedFuel(value);
                });
            }

            if (unlimitedNosToggle != null)
            {
                unlimitedNosToggle.onValueChanged.AddListener((value) =>
                {
                    SetUnlimitedNos(value);
                });
            }

            if (shadowsToggle != null)
            {
                // isOn is synced before the listener is attached, so matching the current shadow
                // setting does not call SetShadows.
                shadowsToggle.isOn = CCDS.GetShadows();
                shadowsToggle.onValueChanged.AddListener((value) =>
                {
                    CCDS.SetShadows(value);
                });
            }
        }

        /// <summary>
        /// Called every frame.
        /// </summary>
        protected override void OnModuleUpdate()
        {
            infoUpdateTimer += Time.unscaledDeltaTime;
            // The refresh interval is 0.25 seconds, so with a 1/60 s frame the text is rebuilt
            // roughly every 15 frames.
            if (infoUpdateTimer >= 0.25f)
            {
                UpdateVehicleInfo();
                UpdatePhysicsInfo();
                infoUpdateTimer = 0f;
            }
        }

        /// <summary>
        /// Updates vehicle information display.
        /// </summary>
        private void UpdateVehicleInfo()
        {
            if (vehicleInfoText == null)
                return;

            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null)
            {
                // Clears stale text from the previous vehicle when none is active.
                vehicleInfoText.text = "No vehicle active";
                return;
            }

            // Fuel in litres is the tank capacity multiplied by its fill fraction. For example,
            // capacity 60 and fill 0.5 give "Fuel: 30.0L / 60.0L". Without an addon manager or
            // fuel tank, both numbers show 0.0L.
            string info = $"Vehicle: {currentVehicle.name}\n" +
                         $"Speed: {currentVehicle.speed:F1} km/h\n" +
                         $"RPM: {currentVehicle.engineRPM:F0} / {currentVehicle.maxEngineRPM:F0}\n" +
                         $"Gear: {currentVehicle.currentGear}\n" +
                         $"Fuel: {(currentVehicle.OtherAddonsManager != null && currentVehicle.OtherAddonsManager.FuelTank != null ? currentVehicle.OtherAddonsManager.FuelTank.fuelTankCapacity * currentVehicle.OtherAddonsManager.FuelTank.fuelTankFillAmount : 0f):F1}L / {(currentVehicle.OtherAddonsManager != null && currentVehicle.OtherAddonsManager.FuelTank != null ? currentVehicle.OtherAddonsManager.FuelTank.fuelTankCapacity : 0f):F1}L";

            vehicleInfoText.text = info;
        }

        /// <summary>
        /// Updates physics information display.
        /// </summary>
        private void UpdatePhysicsInfo()
        {
            if (physicsInfoText == null)
                return;

            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null || currentVehicle.Rigid == null)
            {
                // The panel is emptied rather than left showing the last vehicle's numbers.
                physicsInfoText.text = "";
                return;
            }

            // Velocity here is the rigidbody speed in m/s, while the vehicle text shows the
            // controller's speed in km/h, so the two readouts use different units.
            string physics = $"Mass: {currentVehicle.Rigid.mass:F0} kg\n" +
                           $"Velocity: {currentVehicle.Rigid.linearVelocity.magnitude:F1} m/s\n" +
                           $"Angular Velocity: {currentVehicle.Rigid.angularVelocity.magnitude:F1} rad/s\n" +
                           $"Grounded: {(currentVehicle.IsGrounded ? "Yes" : "No")}\n" +
                           $"Position: ({currentVehicle.transform.position.x:F1}, {currentVehicle.transform.position.y:F1}, {currentVehicle.transform.position.z:F1})";

            physicsInfoText.text = physics;
        }

        /// <summary>
        /// Flips vehicle back to upright position.
        /// </summary>
        private void FlipVehicle()
        {
            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null)
                return;

            // Raise vehicle slightly and rotate upright
            Vector3 flipPosition = currentVehicle.transform.position + Vector3.up * 2f;
            // Only the yaw is kept, and pitch and roll are zeroed. For example, Euler angles (170,
            // 45, 90) become (0, 45, 0), and the position is moved 2 units up in world space.
            Quaternion flipRotation = Quaternion.Euler(0, currentVehicle.transform.eulerAngles.y, 0);

            RCCP.Transport(currentVehicle, flipPosition, flipRotation);

            CCDS.DebugLog("Vehicle flipped upright");
        }

        /// <summary>
        /// Sets vehicle invincibility.
        /// </summary>
        private void SetInvincible(bool invincible)
        {
            CCDS_Player localPlayer = debugPanel.LocalPlayer;
            if (localPlayer == null)
            {
                CCDS.DebugLog("Cannot set invincibility - player not found");
                return;
            }

            // The flag is set on the player, not on a specific car, so it is not tied to whichever
            // vehicle is current.
            localPlayer.invincibleMode = invincible;
            CCDS.DebugLog("Vehicle invincibility: " + invincible);
        }

        /// <summary>
        /// Maps each controller to the first maximum torque read from its engine. The entry is
        /// never overwritten, so every slider change scales from that base instead of compounding.
        /// </summary>
        private System.Collections.Generic.Dictionary<RCCP_CarController, float> originalTorqueValues = new System.Collections.Generic.Dictionary<RCCP_CarController, float>();

        /// <summary>
        /// Sets torque multiplier for current vehicle.
        /// </summary>
        private void SetTorqueMultiplier(float multiplier)
        {
            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null || currentVehicle.Engine == null)
                return;

            // Example: a base of 400 Nm with the slider at 1.5 gives 600 Nm; moving it to 0.5 then
            // gives 200 Nm, not 300. A vehicle spawned later keeps its own torque until the slider
            // moves again.
            if (!originalTorqueValues.ContainsKey(currentVehicle))
            {
                originalTorqueValues[currentVehicle] = currentVehicle.Engine.maximumTorqueAsNM;
            }

            currentVehicle.Engine.maximumTorqueAsNM = originalTorqueValues[currentVehicle] * multiplier;

            CCDS.DebugLog("Torque multiplier set to: " + multiplier);
        }

        /// <summary>
        /// Sets unlimited fuel for current vehicle.
        /// </summary>
        private void SetUnlimitedFuel(bool unlimited)
        {
            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null || currentVehicle.OtherAddonsManager == null || currentVehicle.OtherAddonsManager.FuelTank == null)
                return;

            RCCP_FuelTank fuelTank = currentVehicle.OtherAddonsManager.FuelTank;

            if (unlimited)
            {
                // Turning this on fills the tank and zeroes both consumption rates. Turning it off
                // writes the fixed rates 1 and 25 rather than the tank's earlier values, and it
                // leaves the fill amount as it is.
                fuelTank.fuelTankFillAmount = 1f;
                fuelTank.baseLitersPerHour = 0f;
                fuelTank.maxLitersPerHour = 0f;
            }
            else
            {
                fuelTank.baseLitersPerHour = 1f;
                fuelTank.maxLitersPerHour = 25f;
            }

            CCDS.DebugLog("Unlimited fuel: " + unlimited);
        }

        /// <summary>
        /// Sets unlimited nitrous for current vehicle.
        /// </summary>
        private void SetUnlimitedNos(bool unlimited)
        {
            RCCP_CarController currentVehicle = debugPanel.CurrentVehicle;
            if (currentVehicle == null || currentVehicle.OtherAddonsManager == null || currentVehicle.OtherAddonsManager.Nos == null)
                return;

            RCCP_Nos nos = currentVehicle.OtherAddonsManager.Nos;

            if (unlimited)
            {
                // Turning this on sets the timer to the full duration and writes the regeneration
                // values. Turning it off writes the fixed values 2 and 1 rather than restoring the
                // earlier ones, and it leaves the timer as it is.
                nos.timer = nos.durationTime;
                nos.regenerateTime = 0f;
                nos.regenerateRate = 100f;
            }
            else
            {
                nos.regenerateTime = 2f;
                nos.regenerateRate = 1f;
            }

            CCDS.DebugLog("Unlimited NOS: " + unlimited);
        }

        /// <summary>
        /// Resets vehicle to spawn point.
        /// </summary>
        private void ResetVehiclePosition()
        {
            CCDS_Player localPlayer = debugPanel.LocalPlayer;
            if (localPlayer == null)
            {
                CCDS.DebugLog("No player vehicle found");
                return;
            }

            // The reset is delegated to the player's hard reset; this module does not choose a
            // position itself.
            localPlayer.HardResetVehicle();
            CCDS.DebugLog("Vehicle position reset to spawn point");
        }

        /// <summary>
        /// Repairs vehicle.
        /// </summary>
        private void RepairVehicle()
        {
            CCDS_Player localPlayer = debugPanel.LocalPlayer;
            if (localPlayer == null)
            {
                CCDS.DebugLog("Cannot repair vehicle - player not found");
                return;
            }

            // Uses the shared CCDS repair, the same path SetVehicleHealth takes at 100.
            CCDS.RepairVehicle(localPlayer);
        }

        /// <summary>
        /// Sets vehicle health.
        /// </summary>
        private void SetVehicleHealth(float health)
        {
            CCDS_Player localPlayer = debugPanel.LocalPlayer;
            if (localPlayer == null)
            {
                CCDS.DebugLog("No player vehicle found");
                return;
            }

            // Values from the slider are already between 1 and 100; the clamp bounds direct calls
            // to the range 0 to 100.
            health = Mathf.Clamp(health, 0f, 100f);

            // A value of 100 triggers a full repair rather than writing the number. Anything
            // lower, such as 72.3, is written straight to the player's health.
            if (health >= 100f)
            {
                CCDS.RepairVehicle(localPlayer);
            }
            else
            {
                localPlayer.health = health;
            }

            CCDS.DebugLog("Vehicle health set to: " + health);
        }
    }
}
