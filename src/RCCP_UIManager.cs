using UnityEngine;
using TMPro;

/// <summary>
/// Base of the vehicle dashboards. Follows the player's vehicle every frame and shows its speed
/// (km/h, or MPH when the settings ask for it) and gear. Shows the mobile-only buttons while the
/// mobile controller is enabled, and toggles the settings panel on the options input.
/// </summary>
public class RCCP_UIManager : RCCP_UIComponent {

    /// <summary>
    /// The player's vehicle, read again every frame.
    /// </summary>
    public RCCP_CarController carController;

    [Tooltip("Text showing the vehicle's speed.")]
    public TMP_Text speedText;

    [Tooltip("Text showing the speed unit, KM/H or MPH.")]
    public TMP_Text speedUnitText;

    [Tooltip("Text showing the gear: N, R or D with the gear number.")]
    public TMP_Text gearText;

    [Tooltip("The settings panel.")]
    public GameObject settings;

    [Tooltip("The customization panel.")]
    public GameObject customization;

    [Tooltip("Buttons shown only while the mobile controller is enabled in the settings.")]
    public GameObject[] mobileButtons;

    /// <summary>
    /// Follows the player's vehicle and shows its speed and gear.
    /// </summary>
    protected virtual void LateUpdate() {

        carController = RCCPSceneManager.activePlayerVehicle;

        RefreshMobileDependentButtons();

        if (!carController)
            return;

        bool mph = RCCPSettings && RCCPSettings.useMPH;

        if (speedText)
            speedText.text = (mph ? carController.absoluteSpeed * 0.621371f : carController.absoluteSpeed).ToString("F0");

        if (speedUnitText)
            speedUnitText.text = mph ? "MPH" : "KM/H";

        if (gearText) {

            if (carController.direction != 1)
                gearText.text = "R";
            else
                gearText.text = carController.NGearNow ? "N" : "D" + (carController.currentGear + 1).ToString();

        }

    }

    /// <summary>
    /// Shows the mobile-only buttons while the mobile controller is enabled, hides them otherwise.
    /// </summary>
    public void RefreshMobileDependentButtons() {

        if (mobileButtons == null)
            return;

        bool mobile = RCCPSettings && RCCPSettings.mobileControllerEnabled;

        for (int i = 0; i < mobileButtons.Length; i++) {

            if (mobileButtons[i] && mobileButtons[i].activeSelf != mobile)
                mobileButtons[i].SetActive(mobile);

        }

    }

    /// <summary>
    /// Listens to the options input.
    /// </summary>
    protected virtual void OnEnable() {

        // Makes sure the options key is read in this scene.
        _ = RCCP_InputManager.Instance;

        RCCP_InputManager.OnOptions -= RCCP_InputManager_OnOptions;
        RCCP_InputManager.OnOptions += RCCP_InputManager_OnOptions;

    }

    /// <summary>
    /// Stops listening to the options input.
    /// </summary>
    protected virtual void OnDisable() {

        RCCP_InputManager.OnOptions -= RCCP_InputManager_OnOptions;

    }

    /// <summary>
    /// The options input: opens or closes the settings panel.
    /// </summary>
    protected virtual void RCCP_InputManager_OnOptions() {

        if (settings)
            settings.SetActive(!settings.activeSelf);

    }

}
