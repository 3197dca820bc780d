/*
 * Drives one performance upgrade button for the active player vehicle. OnEnable and OnClick both
 * walk from the vehicle to its Customizer and UpgradeManager, and stop quietly if any of them is
 * missing. OnClick runs the upgrade for the chosen stat and then calls RefreshUI. RefreshUI reads
 * that stat's level and feeds it to the level text, a read-only slider and the preview fill. It
 * also sets the stat text, which GetStatText builds from the vehicle's live value and the
 * projected value of the next level.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI button that upgrades a specific vehicle performance stat on the player vehicle through
/// its <see cref="RCCP_VehicleUpgrade_UpgradeManager"/>. Supports upgrade levels (0 - 5),
/// an optional result bar, and an optional text displaying the actual stat value of the
/// vehicle (engine torque, brake torque, max speed, or traction strength), along with the
/// value of the next upgrade level.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Upgrade Button")]
public class RCCP_UI_Upgrade : RCCP_UIComponent
{

    public enum UpgradeClass { Engine, Handling, Brake, Speed }

    /// <summary>
    /// Top level, used for the slider range, the preview fill fraction and the interpolation of the
    /// next value; a level of 5 counts as fully upgraded.
    /// </summary>
    private const int maximumLevel = 5;

    [Tooltip("Which vehicle performance stat this button upgrades.")]
    public UpgradeClass upgradeClass;

    [Tooltip("Text element displaying the current upgrade level for this stat.")]
    public Text levelText;

    [Tooltip("Optional slider displaying the current upgrade level (0 - 5).")]
    public Slider levelSlider;

    [Tooltip("Optional filled image displaying the next upgrade level as a ghost preview behind the slider fill. Image type must be 'Filled - Horizontal'.")]
    public Image previewFill;

    [Tooltip("Optional text displaying the actual stat value of the vehicle (engine torque, brake torque, max speed, or traction strength), along with the value of the next upgrade level.")]
    public TMP_Text statText;

    /// <summary>
    /// Refreshing on each enable shows the levels as they are when the panel opens.
    /// </summary>
    private void OnEnable()
    {
        RCCP_CarController playerVehicle = RCCPSceneManager.activePlayerVehicle;

        if (!playerVehicle)
            return;

        if (!playerVehicle.Customizer)
            return;

        if (!playerVehicle.Customizer.UpgradeManager)
            return;

        RefreshUI(playerVehicle.Customizer.UpgradeManager);
    }

    /// <summary>
    /// Upgrades the selected performance stat on the player vehicle.
    /// </summary>
    public void OnClick()
    {
        RCCP_CarController playerVehicle = RCCPSceneManager.activePlayerVehicle;

        if (!playerVehicle)
            return;

        if (!playerVehicle.Customizer)
            return;

        if (!playerVehicle.Customizer.UpgradeManager)
            return;

        switch (upgradeClass)
        {
            case UpgradeClass.Engine:
                playerVehicle.Customizer.UpgradeManager.UpgradeEngine();
                break;

            case UpgradeClass.Handling:
                playerVehicle.Customizer.UpgradeManager.UpgradeHandling();
                break;

            case UpgradeClass.Brake:
                playerVehicle.Customizer.UpgradeManager.UpgradeBrake();
                break;

            case UpgradeClass.Speed:
                playerVehicle.Customizer.UpgradeManager.UpgradeSpeed();
                break;
        }

        // Refreshing right after the upgrade shows the new level, but only this button's widgets
        // are updated.
        RefreshUI(playerVehicle.Customizer.UpgradeManager);
    }

    /// <summary>
    /// Updates the level text, slider, preview fill and stat text from the current levels.
    /// </summary>
    public void RefreshUI(RCCP_VehicleUpgrade_UpgradeManager upgradeManager)
    {
        if (!upgradeManager)
            return;

        // Stays 0 if upgradeClass matches no case.
        int currentLevel = 0;

        switch (upgradeClass)
        {
            case UpgradeClass.Engine:
                currentLevel = upgradeManager.EngineLevel;
                break;

            case UpgradeClass.Handling:
                currentLevel = upgradeManager.HandlingLevel;
                break;

            case UpgradeClass.Brake:
                currentLevel = upgradeManager.BrakeLevel;
                break;

            case UpgradeClass.Speed:
                currentLevel = upgradeManager.SpeedLevel;
                break;
        }

        if (levelText)
            levelText.text = currentLevel.ToString();

        if (levelSlider)
        {
            // The slider is display-only. Its range and whole-number stepping are set on each
            // refresh instead of relying on the Inspector, and SetValueWithoutNotify keeps its
            // onValueChanged silent.
            levelSlider.interactable = false;
            levelSlider.minValue = 0f;
            levelSlider.maxValue = maximumLevel;
            levelSlider.wholeNumbers = true;
            levelSlider.SetValueWithoutNotify(currentLevel);
        }

        if (previewFill)
        {
            // The preview shows the next level: at level 2 the fill is (2 + 1) / 5 = 0.6. At level
            // 5 the preview is hidden, and Clamp01 caps the fill at 1.
            previewFill.enabled = currentLevel < maximumLevel;
            previewFill.fillAmount = Mathf.Clamp01((currentLevel + 1f) / maximumLevel);
        }

        if (statText)
            statText.text = GetStatText(upgradeManager, currentLevel);
    }

    private string GetStatText(RCCP_VehicleUpgrade_UpgradeManager upgradeManager, int level)
    {
        // Reads the vehicle the upgrade manager belongs to, not the scene's active vehicle.
        RCCP_CarController playerVehicle = upgradeManager.CarController;

        if (!playerVehicle)
            return "";

        float currentValue = 0f;
        float defValue = -1f;
        float efficiency = 1f;
        string unit = "";

        switch (upgradeClass)
        {
            case UpgradeClass.Engine:
                if (playerVehicle.Engine && upgradeManager.Engine)
                {
                    currentValue = playerVehicle.Engine.maximumTorqueAsNM;
                    defValue = upgradeManager.Engine.defEngine;
                    efficiency = upgradeManager.Engine.efficiency;
                    unit = " Nm";
                }
                else
                    return "";
                break;

            case UpgradeClass.Handling:
                if (playerVehicle.Stability && upgradeManager.Handling)
                {
                    currentValue = playerVehicle.Stability.tractionHelperStrength;
                    defValue = upgradeManager.Handling.defHandling;
                    efficiency = upgradeManager.Handling.efficiency;
                    unit = "";
                }
                else
                    return "";
                break;

            case UpgradeClass.Brake:
                if (playerVehicle.FrontAxle && upgradeManager.Brake)
                {
                    // Brake torque is read from the front axle only.
                    currentValue = playerVehicle.FrontAxle.maxBrakeTorque;
                    defValue = upgradeManager.Brake.defBrake;
                    efficiency = upgradeManager.Brake.efficiency;
                    unit = " Nm";
                }
                else
                    return "";
                break;

            case UpgradeClass.Speed:
                if (playerVehicle.Engine && upgradeManager.Speed)
                {
                    currentValue = playerVehicle.Engine.maximumSpeed;
                    defValue = upgradeManager.Speed.defMaxSpeed;
                    efficiency = upgradeManager.Speed.efficiency;
                    unit = " km/h";
                }
                else
                    return "";
                break;
        }

        // A default of zero or less, including the -1 start value, makes the live value the base
        // of the projection.
        if (defValue <= 0f)
            defValue = currentValue;

        // The next level's value lies on a straight line from the default at level 0 to default
        // times efficiency at level 5. For example, default 300, efficiency 1.5 and level 2 give
        // Lerp(300, 450, 0.6) = 390, which shows as "300 > 390 Nm" when the engine is at 300.
        float nextValue = Mathf.Lerp(defValue, defValue * efficiency, (level + 1f) / maximumLevel);

        // Handling is shown as a percentage of its default. For example, default 0.5, current 0.5,
        // efficiency 2 and level 0 give "100 > 120%". With no positive default, the raw values are
        // shown with no unit.
        if (upgradeClass == UpgradeClass.Handling && defValue > 0f)
        {
            currentValue = currentValue / defValue * 100f;
            nextValue = nextValue / defValue * 100f;
            unit = "%";
        }

        // At the top level only the current value is shown, with no arrow.
        if (level >= maximumLevel)
            return FormatStatValue(currentValue) + unit;

        return FormatStatValue(currentValue) + " > " + FormatStatValue(nextValue) + unit;
    }

    private string FormatStatValue(float value)
    {
        // Values under 10 in size keep two decimals, so 3.456 becomes 3.46. Larger values are
        // rounded to whole numbers, so 389.6 becomes 390.
        if (Mathf.Abs(value) < 10f)
            return value.ToString("F2");

        return Mathf.RoundToInt(value).ToString();
    }

}
