using UnityEngine;

/// <summary>
/// UI button that upgrades/applies a wheel preset on the player vehicle through its
/// <see cref="RCCP_VehicleUpgrade_WheelManager"/>.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Wheel Button")]
public class RCCP_UI_Wheel : RCCP_UIComponent
{

    [Tooltip("Index of the wheel preset to equip when this button is pressed.")]
    [Min(0f)] public int wheelIndex;

    /// <summary>
    /// Applies the selected wheel preset to the player vehicle.
    /// </summary>
    public void OnClick()
    {
        // Each check below returns silently, so a press does nothing without a player vehicle,
        // customizer or wheel manager.
        RCCP_CarController playerVehicle = RCCPSceneManager.activePlayerVehicle;

        if (!playerVehicle)
            return;

        if (!playerVehicle.Customizer)
            return;

        if (!playerVehicle.Customizer.WheelManager)
            return;

        // The index is not range-checked here; it is passed as is.
        playerVehicle.Customizer.WheelManager.UpdateWheel(wheelIndex);
    }

}
